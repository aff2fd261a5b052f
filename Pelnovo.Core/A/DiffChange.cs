/*
 * Describes one line of a document comparison. PdfService.CompareAsync counts these by Kind to
 * fill the DiffReport totals.
 */
namespace A;

/// <summary>差异行的类型。</summary>
public enum DiffChangeKind
{
    Added,
    Removed,
    Modified,
}

/// <summary>
/// 一行差异（行号从 1 开始，只统计非空行）；不适用的一侧保持 0 / ""。
/// </summary>
public sealed class DiffChange
{
    public DiffChangeKind Kind { get; init; }

    public int OriginalLineNumber { get; init; }

    public int RevisedLineNumber { get; init; }

    public string OriginalText { get; init; } = string.Empty;

    public string RevisedText { get; init; } = string.Empty;
}
