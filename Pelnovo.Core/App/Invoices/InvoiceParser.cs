/*
 * Decides whether page text is an invoice and pulls out the invoice number, seller name, total
 * amount and issue date. Parse joins all pages into one string and checks it with IsInvoiceText.
 * It then runs each extractor on the whole text, and each one is independent of the others. Every
 * extractor tries a labelled pattern first and falls back to a looser one. An extractor returns
 * null when nothing usable matches. Text that is not an invoice yields a record holding only the
 * file path, with IsInvoice left at its default.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using A;
using Reporting.Models;

namespace App.Invoices;

/// <summary>
/// 发票文本识别与字段抽取：发票号码、销售方、价税合计、开票日期。
/// </summary>
internal static partial class InvoiceParser
{
    /// <summary>
    /// IsInvoiceText accepts the text as soon as any one of these substrings appears anywhere in
    /// it.
    /// </summary>
    private static readonly string[] InvoiceKeywords =
        ["发票", "增值税", "普通发票", "专用发票", "电子发票", "数电票", "全电发票", "机动车销售", "二手车销售"];

    /// <summary>
    /// These labels mark where the seller block ends; ExtractSeller cuts the section at whichever
    /// of them occurs first after the seller label.
    /// </summary>
    private static readonly string[] SellerSectionTerminators =
        ["购买方", "价税合计", "备注", "收款人", "复核", "开票人"];

    /// <summary>
    /// These labels can follow the seller name on the same line, so CleanSellerName cuts the name
    /// before each one it finds.
    /// </summary>
    private static readonly string[] SellerNameTerminators =
        ["纳税人识别号", "统一社会信用代码", "税号", "开户行", "地址", "电话", "账号"];

    /// <summary>
    /// Matches the invoice-number label, an optional ASCII or full-width colon, and then 8 to 25
    /// digits.
    /// </summary>
    [GeneratedRegex(@"发票号码\s*[:：]?\s*([0-9]{8,25})", RegexOptions.Compiled)]
    private static partial Regex InvoiceNumberRegex();

    [GeneratedRegex(@"([0-9]{8,25})", RegexOptions.Compiled)]
    private static partial Regex DigitSequenceRegex();

    [GeneratedRegex(@"名称\s*[:：]\s*([^\r\n]{2,80})", RegexOptions.Compiled)]
    private static partial Regex NameFieldRegex();

    [GeneratedRegex(@"销售方\s*[:：]\s*([^\r\n]{2,80})", RegexOptions.Compiled)]
    private static partial Regex SellerRegex();

    /// <summary>
    /// Allows up to 12 characters that are neither digits nor yen signs between the label and the
    /// number. For example, "价税合计（小写）¥1,234.50" captures "1,234.50".
    /// </summary>
    [GeneratedRegex(@"(?:价税合计|小写)[^\d¥￥]{0,12}[¥￥]?\s*([0-9][0-9,，]*\.?[0-9]{0,2})", RegexOptions.Compiled)]
    private static partial Regex TotalAmountRegex();

    [GeneratedRegex(@"[¥￥]\s*([0-9][0-9,，]*\.?[0-9]{0,2})", RegexOptions.Compiled)]
    private static partial Regex AmountRegex();

    [GeneratedRegex(@"(\d{4})\s*年\s*(\d{1,2})\s*月\s*(\d{1,2})\s*日", RegexOptions.Compiled)]
    private static partial Regex ChineseDateRegex();

    [GeneratedRegex(@"(\d{4})[-/](\d{1,2})[-/](\d{1,2})", RegexOptions.Compiled)]
    private static partial Regex NumericDateRegex();

    /// <summary>
    /// 判断文本是否为发票内容。
    /// </summary>
    internal static bool IsInvoiceText(string text)
    {
        // Null, empty or whitespace-only text is never treated as an invoice.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        foreach (var keyword in InvoiceKeywords)
        {
            if (text.Contains(keyword))
                return true;
        }

        // Falls back to the English word, matched without regard to case.
        return text.IndexOf("invoice", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// 合并各页文本并抽取发票字段；非发票文本只返回文件路径。
    /// </summary>
    internal static InvoiceData Parse(string filePath, IReadOnlyList<DocumentPage> pages)
    {
        // Pages are joined with newlines, so the name patterns, which stop at line breaks, cannot
        // read across a page boundary.
        var text = string.Join('\n', pages.Select(page => page.Text));
        if (!IsInvoiceText(text))
            return new InvoiceData { FilePath = filePath };

        return new InvoiceData
        {
            FilePath = filePath,
            InvoiceNumber = ExtractInvoiceNumber(text),
            Seller = ExtractSeller(text),
            Amount = ExtractAmount(text),
            IssueDate = ExtractIssueDate(text),
            IsInvoice = true,
        };
    }

    private static string? ExtractInvoiceNumber(string text)
    {
        // A labelled number takes priority over any bare digit run.
        var labelled = InvoiceNumberRegex().Match(text);
        if (labelled.Success)
            return labelled.Groups[1].Value;

        // 无标签时取 18–25 位的数字串
        foreach (Match match in DigitSequenceRegex().Matches(text))
        {
            var digits = match.Groups[1].Value;
            // The first qualifying run in text order wins; shorter runs, such as an 8-digit code,
            // are skipped and the scan continues.
            if (digits.Length >= 18 && digits.Length <= 25)
                return digits;
        }

        return null;
    }

    private static string? ExtractSeller(string text)
    {
        // Finds the first seller label by ordinal search; if the label is absent, the seller is
        // null.
        var start = text.IndexOf("销售方", StringComparison.Ordinal);
        if (start < 0)
            return null;

        var end = text.Length;
        foreach (var terminator in SellerSectionTerminators)
        {
            // The search starts inside the seller label, so terminators that appear earlier in the
            // text are ignored, and the nearest one after it sets the end of the section.
            var index = text.IndexOf(terminator, start + 2, StringComparison.Ordinal);
            if (index >= 0 && index < end)
                end = index;
        }

        // The section always begins at the seller label and runs to the first terminator, or to
        // the end of the text if none is found.
        var section = text.Substring(start, end - start);
        var candidates = new List<string>(2);

        // The "名称" field is added to the candidates before the inline "销售方：" form, so it wins when
        // both clean up to a usable name.
        var nameMatch = NameFieldRegex().Match(section);
        if (nameMatch.Success)
            candidates.Add(nameMatch.Groups[1].Value);

        var sellerMatch = SellerRegex().Match(section);
        if (sellerMatch.Success)
            candidates.Add(sellerMatch.Groups[1].Value);

        foreach (var candidate in candidates)
        {
            if (candidate is null)
                continue;

            var cleaned = CleanSellerName(candidate);
            // Rejects names shorter than two characters and the bare label "名称".
            if (!string.IsNullOrWhiteSpace(cleaned) && cleaned.Length >= 2 && cleaned != "名称")
                return cleaned;
        }

        return null;
    }

    private static string CleanSellerName(string value)
    {
        var result = value.Trim();
        foreach (var terminator in SellerNameTerminators)
        {
            var index = result.IndexOf(terminator, StringComparison.Ordinal);
            // Uses index > 0 so a value that starts with a terminator is not cut down to nothing.
            // Each cut applies to the already shortened string; for example, "甲公司 纳税人识别号：123"
            // becomes "甲公司".
            if (index > 0)
                result = result.Substring(0, index);
        }

        return result.Trim();
    }

    private static decimal? ExtractAmount(string text)
    {
        // Tries the total label first and then any yen-prefixed amount; if the first one matches
        // but fails to parse, the second is still tried.
        foreach (var regex in new[] { TotalAmountRegex(), AmountRegex() })
        {
            var match = regex.Match(text);
            // ASCII and full-width commas are removed and the number is parsed with invariant
            // culture, so "1,234.50" becomes 1234.50.
            if (match.Success &&
                decimal.TryParse(
                    match.Groups[1].Value.Replace(",", string.Empty).Replace("，", string.Empty),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var amount))
                return amount;
        }

        return null;
    }

    private static DateTime? ExtractIssueDate(string text)
    {
        var chinese = ChineseDateRegex().Match(text);
        // If the Chinese-form match is not a real date, null is returned and the numeric form is
        // not tried.
        if (chinese.Success)
            return BuildDate(chinese.Groups[1].Value, chinese.Groups[2].Value, chinese.Groups[3].Value);

        var numeric = NumericDateRegex().Match(text);
        if (numeric.Success)
            return BuildDate(numeric.Groups[1].Value, numeric.Groups[2].Value, numeric.Groups[3].Value);

        return null;
    }

    private static DateTime? BuildDate(string year, string month, string day)
    {
        // The "yyyy-M-d" format accepts one- or two-digit months and days; impossible dates such
        // as month 13 give null instead of throwing.
        if (!DateTime.TryParseExact(
                $"{year}-{month}-{day}",
                "yyyy-M-d",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
            return null;

        return date;
    }
}
