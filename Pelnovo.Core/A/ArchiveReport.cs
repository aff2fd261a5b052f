/*
 * Holds what the engine's CreateArchive returns: the conformance level, the output path and the
 * named checks. AllPassed is true when every check passed, and also when the list is empty.
 */
using Pelnovo.Domain.Enums;

namespace A;

/// <summary>PDF/A 归档报告。</summary>
public sealed class ArchiveReport
{
    public PdfAConformance Conformance { get; init; }

    public string OutputPath { get; init; } = string.Empty;

    public IReadOnlyList<ArchiveCheck> Checks { get; init; } = [];

    /// <summary>所有检查项都通过。</summary>
    public bool AllPassed => Checks.All(c => c.Passed);
}

/// <summary>归档检查项：词条键、是否通过、引擎给出的说明。</summary>
public sealed class ArchiveCheck
{
    public string NameKey { get; init; } = string.Empty;

    public bool Passed { get; init; }

    public string Detail { get; init; } = string.Empty;
}
