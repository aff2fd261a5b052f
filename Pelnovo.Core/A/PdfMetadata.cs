/*
 * Returned by the engine's ReadMetadata and passed on unchanged by PdfService.ReadMetadata. Text
 * fields default to empty strings, while the two dates are nullable.
 */
namespace A;

/// <summary>PDF 文档信息字典与文件概况。</summary>
public sealed class PdfMetadata
{
    public string FilePath { get; init; } = string.Empty;

    public int PageCount { get; init; }

    public long SizeBytes { get; init; }

    public string Author { get; init; } = string.Empty;

    public string Creator { get; init; } = string.Empty;

    public string Producer { get; init; } = string.Empty;

    public DateTime? CreationDate { get; init; }

    public DateTime? ModificationDate { get; init; }

    public bool HasHiddenLayers { get; init; }

    public int EmbeddedObjectCount { get; init; }
}
