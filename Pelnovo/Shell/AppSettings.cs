/*
 * Stores user preferences as JSON in the roaming AppData folder. Load reads the file and falls
 * back to defaults on any read or parse error. Save overwrites the whole file with the public
 * properties. Theme and Language are kept as strings, not as the enums defined here.
 */
using System.IO;
using System.Text.Json;

namespace Shell;

/// <summary>界面主题。</summary>
public enum AppTheme
{
    Light,
    Dark,
}

/// <summary>界面语言。</summary>
public enum AppLanguage
{
    ZhCN,
    EnUs,
}

/// <summary>用户偏好，存于 %APPDATA%\Pelnovo\settings.json。</summary>
public sealed class AppSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnovo", "settings.json");

    /// <summary>"Light" / "Dark"。</summary>
    public string? Theme { get; set; }

    /// <summary>"zh-CN" / "en-US"。</summary>
    public string? Language { get; set; }

    public string? LastOutputDirectory { get; set; }

    /// <summary>文件缺失或损坏时返回默认值。</summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        // Creates the folder first, because WriteAllText throws when the directory does not exist
        // yet, as on a first save.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
