/*
 * Stores one activation record as camel-cased, indented JSON at a fixed path, by default under the
 * roaming application-data folder. Load returns null for a missing or unreadable file, and Save
 * overwrites the file. UpdateLastValidated chains Load, MarkValidated and Save.
 */
using System.Text.Json;

namespace A;

/// <summary>
/// 激活记录文件：默认在 %APPDATA%\Pelnovo\license.json（与密码簿同目录）。
/// </summary>
public sealed class LicenseStore : ILicenseStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;

    public LicenseStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnovo", "license.json"))
    {
    }

    public LicenseStore(string path)
    {
        _path = path;
    }

    public LicenseRecord? Load()
    {
        try
        {
            // A file that holds the JSON literal null also yields null.
            return File.Exists(_path) ? JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(_path), SerializerOptions) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors are turned into null; any other exception reaches
            // the caller.
            return null;
        }
    }

    public void Save(LicenseRecord record)
    {
        App.Updates.PdfFileHelper.EnsureDirectory(_path);
        File.WriteAllText(_path, JsonSerializer.Serialize(record, SerializerOptions));
    }

    public void UpdateLastValidated(DateTime now)
    {
        var record = Load();
        // When no record is stored, nothing is written, so stamping never creates a file.
        if (record is null)
            return;

        record.MarkValidated(now);
        Save(record);
    }

    public void Delete()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }
}
