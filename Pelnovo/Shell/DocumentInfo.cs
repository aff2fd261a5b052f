/*
 * Holds a read-only description of one document: its path, a meta text and a page count, with the
 * file name taken from the path.
 */
namespace Shell;

public sealed class DocumentInfo
{
    public DocumentInfo(string path, string meta, int pageCount)
    {
        this.Path = path;
        MetaText = meta;
        PageCount = pageCount;
    }

    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);
    public string MetaText { get; }
    public int PageCount { get; }
}
