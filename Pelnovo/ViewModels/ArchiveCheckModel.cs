/*
 * Holds one immutable archive check result; Mark shows a tick when Passed, otherwise a cross.
 */
namespace Pelnovo.ViewModels;

public sealed class ArchiveCheckModel
{
    public required string Name { get; init; }
    public required bool Passed { get; init; }
    public string Detail { get; init; } = string.Empty;
    public string Mark => Passed ? "✓" : "✕";
}
