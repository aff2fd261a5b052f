/*
 * Carries one row of a diff side list, holding a text and its line number.
 */
namespace Pelnovo.ViewModels;

public sealed class DiffLineModel
{
    public required string Text { get; init; }
    public int LineNumber { get; init; }
}
