/*
 * Abstracts where the vault header is kept; VaultFileStore implements it over a JSON file.
 */
namespace Pelnovo.Domain;

/// <summary>密码簿文件的存取。</summary>
public interface IVaultStore
{
    public bool Exists { get; }

    /// <summary>读取文件头；文件不存在或已损坏时为 null。</summary>
    public VaultHeader? Load();

    public void Save(VaultHeader vault);

    public void Delete();
}
