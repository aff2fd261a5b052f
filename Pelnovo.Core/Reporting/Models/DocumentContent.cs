/*
 * Models text extracted from a document as pages of lines and parses a user's page selection into
 * inclusive 1-based ranges. Create wraps a flat line list as a single page. PageRange.Parse splits
 * the expression on ASCII or full-width commas and semicolons and reads each part as one page or a
 * dash-separated span. It then rejects any range that falls outside the document.
 */
using Pelnovo.Domain.Enums;

namespace Reporting.Models;

/// <summary>
/// 文档内容载荷（LibreOffice 抽出）。
/// </summary>
public sealed class DocumentContent
{
    /// <summary>
    /// 文档类型（Writer/Calc/Draw/Impress）。
    /// </summary>
    public required DocumentKind Kind { get; init; }
    /// <summary>所有页（Draw/Impress 为多页，Writer/Calc 为单页）。</summary>
    public required IReadOnlyList<DocumentPage> Pages { get; init; }

    /// <summary>全部行（向后兼容，等同于第一页或所有页按分页符拼接的 Lines）。</summary>
    public required IReadOnlyList<string> Lines { get; init; }

    /// <summary>页数。</summary>
    public int PageCount => Pages.Count;

    /// <summary>行数。</summary>
    public int LineCount => Lines.Count;

    /// <summary>创建单页文档（Writer/Calc 等无分页概念的类型）。</summary>
    public static DocumentContent Create(DocumentKind kind, IReadOnlyList<string>? lines)
    {
        // A null line list becomes an empty one, so the result is one page with empty Text rather
        // than no pages.
        IReadOnlyList<string> l = lines ?? [];
        // The page and the document share the same list, so Lines and Pages[0].Lines always match;
        // for example, lines "a" and "b" give Text "a\nb".
        return new DocumentContent { Kind = kind, Pages = [new DocumentPage { PageNumber = 1, Text = string.Join('\n', l), Lines = l }], Lines = l };
    }
}

/// <summary>
/// 一页的数据（按 LibreOffice 分页符换页）。
/// </summary>
public sealed class DocumentPage
{
    /// <summary>
    /// 页码（从 1 开始）。
    /// </summary>
    public required int PageNumber { get; init; }
    /// <summary>本页纯文本。</summary>
    public required string Text { get; init; }

    /// <summary>本页行数组（空行保留）。</summary>
    public required IReadOnlyList<string> Lines { get; init; }

    /// <summary>本页是否有可见文本内容。</summary>
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
}

/// <summary>
/// 一个页码范围（含端点，1-based）。
/// </summary>
public readonly record struct PageRange
{
    /// <summary>起始页码（1-based，含）。</summary>
    public int Start { get; }

    /// <summary>结束页码（1-based，含）。</summary>
    public int End { get; }

    /// <summary>
    /// Rejects a start below 1 or an end before the start, so any range built here has a Count of
    /// at least 1.
    /// </summary>
    public PageRange(int start, int end)
    {
        if (start < 1) throw new ArgumentOutOfRangeException(nameof(start), "起始页必须 ≥ 1");
        if (end < start) throw new ArgumentOutOfRangeException(nameof(end), "结束页不能小于起始页");
        Start = start;
        End = end;
    }

    /// <summary>
    /// 页数。
    /// </summary>
    public int Count => this.End - this.Start + 1;

    /// <summary>
    /// 是否落在文档页数范围内。
    /// </summary>
    public bool IsWithin(int pageCount) => this.Start >= 1 && this.End <= pageCount;
    /// <summary>
    /// Prints a single page as "3" and a span as "5-8", which is the same syntax Parse accepts.
    /// </summary>
    public override string ToString() => this.Start == this.End ? $"{this.Start}" : $"{this.Start}-{this.End}";

    /// <summary>
    /// 解析页码范围表达式（如"1,3,5-8"）。
    /// </summary>
    /// <param name="expression">页码范围表达式。</param>
    /// <param name="pageCount">文档页数。</param>
    public static IReadOnlyList<PageRange> Parse(string expression, int pageCount)
    {
        var list = new List<PageRange>();
        if (string.IsNullOrWhiteSpace(expression)) return list;

        var parts = expression.Split([',', '，', ';', '；'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in parts)
        {
            var p = raw.Trim();
            if (p.Length == 0) continue;
            // A dash at position 0 does not start a range: "-3" parses as page -3, and the
            // PageRange constructor then throws.
            var dash = p.IndexOfAny(['-', '~', '－', '—']);
            if (dash > 0)
            {
                var a = p[..dash].Trim();
                var b = p[(dash + 1)..].Trim();
                // A side that is not an integer, such as "5-" or "a-3", raises FormatException; a
                // reversed span like "8-5" parses but makes the constructor throw.
                if (!int.TryParse(a, out var s) || !int.TryParse(b, out var e)) throw new FormatException($"无法解析页码范围：{p}");
                list.Add(new PageRange(s, e));
            }
            else
            {
                if (!int.TryParse(p, out var n)) throw new FormatException($"无法解析页码：{p}");
                list.Add(new PageRange(n, n));
            }
        }
        // Bounds are checked only after every part has parsed, so with pageCount 5 the input "1,7"
        // throws for 7; duplicates and overlaps are kept as given.
        foreach (var r in list)
        {
            if (!r.IsWithin(pageCount)) throw new ArgumentOutOfRangeException(nameof(expression), $"页码 {r} 超出文档页数（共 {pageCount} 页）");
        }
        return list;
    }
}
