/*
 * Checks how the line diff pairs deletions with insertions and how it treats whitespace, on short
 * and long inputs.
 */
using A;
using App.Invoices;

namespace Pelnovo.Tests;

public class LineDiffTests
{
    private static string Show(DiffChange c) =>
        $"{c.Kind} {c.OriginalLineNumber}:{c.OriginalText} {c.RevisedLineNumber}:{c.RevisedText}";

    [Fact]
    public void Diff_PairsDeletesWithInsertsPerRun_IgnoringIndentAndBlankLines()
    {
        var changes = LineDiff.Diff(
            ["title", "  keep  ", "", "old1", "old2", "old3", "mid", "gone", "end"],
            ["title", "keep", "new1", "mid", "", "end", "tail"]);

        Assert.Equal(
            ["Modified 3:old1 3:new1", "Removed 4:old2 0:", "Removed 5:old3 0:", "Removed 7:gone 0:", "Added 0: 6:tail"],
            changes.Select(Show));
        Assert.Empty(LineDiff.Diff(["a", " b"], ["a ", "", "b"]));
    }

    [Fact]
    public void Diff_OfLongTexts_ComparesLineByLine()
    {
        var before = Enumerable.Range(0, 5000).Select(i => $"line {i}").ToArray();
        var after = (string[])before.Clone();
        after[2500] = "changed";

        Assert.Equal(["Modified 2501:line 2500 2501:changed"], LineDiff.Diff(before, after).Select(Show));
    }
}
