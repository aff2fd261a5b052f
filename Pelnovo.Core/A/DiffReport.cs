/*
 * Bundles both compared documents with their changes and per-kind totals, which
 * PdfService.CompareAsync fills by counting Changes. IsIdentical depends only on Changes, not on
 * the totals.
 */
using Reporting.Models;

namespace A;

/// <summary>两份文档的差异报告。</summary>
public sealed class DiffReport
{
    public required DocumentContent Original { get; init; }

    public required DocumentContent Revised { get; init; }

    public IReadOnlyList<DiffChange> Changes { get; init; } = [];

    public int AddedCount { get; init; }

    public int RemovedCount { get; init; }

    public int ModifiedCount { get; init; }

    public bool IsIdentical => Changes.Count == 0;
}
