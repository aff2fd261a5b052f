/*
 * Checks page-range parsing against a page count.
 */
using Reporting.Models;

namespace Pelnovo.Tests;

public class PageRangeTests
{
    [Fact]
    public void Parse_ReadsSinglesRangesAndFullWidthSeparators()
    {
        // Full-width comma, semicolon and dash are accepted like their ASCII forms. Single pages
        // print as one number and ranges as first-last.
        var ranges = PageRange.Parse("1，3；5－8", 10);

        Assert.Equal(["1", "3", "5-8"], ranges.Select(r => r.ToString()));
    }

    [Fact]
    public void Parse_RejectsBadTextReversedRangesAndPagesPastTheEnd()
    {
        // Bad text throws FormatException, while reversed or past-the-end ranges throw
        // ArgumentOutOfRangeException. Blank input gives an empty list.
        Assert.Throws<FormatException>(() => PageRange.Parse("1,x", 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => PageRange.Parse("8-5", 10));
        Assert.Throws<ArgumentOutOfRangeException>(() => PageRange.Parse("4-6", 5));
        Assert.Empty(PageRange.Parse("  ", 5));
    }
}
