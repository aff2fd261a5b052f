/*
 * Contract for reading, saving, stamping and deleting the local activation record; LicenseStore
 * implements it over a JSON file.
 */
namespace A;

/// <summary>本机激活记录的存取。</summary>
public interface ILicenseStore
{
    /// <summary>读取激活记录；文件不存在或无法读取时为 null。</summary>
    public LicenseRecord? Load();

    public void Save(LicenseRecord record);

    public void UpdateLastValidated(DateTime now);

    public void Delete();
}
