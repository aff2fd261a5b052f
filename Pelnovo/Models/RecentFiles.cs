/*
 * Keeps a newest-first list of processed paths, each with the page key that handled it, and
 * persists it as JSON. The list is loaded once, when the store is constructed. Each Add rewrites
 * the whole file. GetAll hands out the live list, so callers see later additions, and display text
 * written onto an item stays on that same object.
 */
using System.IO;
using System.Text.Json;

namespace Pelnovo.Models;

/// <summary>最近处理的文件记录。</summary>
public interface IRecentFilesStore
{
    void Add(string path, string actionKey);

    IEnumerable<RecentFileModel> GetAll();
}

/// <summary>一条最近处理记录；ActionKey 是记录它的页面的词条键（如 "Ocr.Crumb"）。</summary>
public sealed class RecentFileModel
{
    public string Path { get; set; } = string.Empty;
    public string ActionKey { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }

    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>显示用，每次刷新时重写。</summary>
    public string ActionText { get; set; } = string.Empty;
    public string TimeText { get; set; } = string.Empty;
}

/// <summary>最近记录存于 %APPDATA%\Pelnovo\recent.json：新的在前，同文件同操作只留一条，最多 20 条。</summary>
public sealed class JsonRecentFilesStore : IRecentFilesStore
{
    private const int MaxItems = 20;

    private static readonly string FilePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnovo", "recent.json");

    /// <summary>
    /// The field initializer runs Load once per store instance, before any Add.
    /// </summary>
    private readonly List<RecentFileModel> _items = Load();

    public void Add(string path, string actionKey)
    {
        // Re-processing the same path with the same action moves it to the front rather than
        // duplicating it; path comparison is ordinal and case-sensitive.
        _items.RemoveAll(x => x.Path == path && x.ActionKey == actionKey);
        _items.Insert(0, new RecentFileModel { Path = path, ActionKey = actionKey, Timestamp = DateTime.Now });
        // With 21 items after the insert, RemoveRange(20, 1) drops only the oldest entry.
        if (_items.Count > MaxItems) _items.RemoveRange(MaxItems, _items.Count - MaxItems);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_items));
    }

    public IEnumerable<RecentFileModel> GetAll() => _items;

    /// <summary>文件缺失或损坏时从空列表开始。</summary>
    private static List<RecentFileModel> Load()
    {
        try
        {
            // A file whose JSON is the literal null also yields an empty list.
            return JsonSerializer.Deserialize<List<RecentFileModel>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception)
        {
            return [];
        }
    }
}
