/*
 * Finds sensitive values in plain text for a set of field rules and leaves the text unchanged. For
 * each distinct rule, the precise regexes run first, and the last group of each match is
 * normalized. The flexible regexes, which allow whitespace inside a value, run next, and each
 * capture is split into pieces. Every candidate then goes through Push, which drops short values
 * and case-insensitive repeats.
 */
using System.Text.RegularExpressions;
using Pelnovo.Domain.Enums;
using System.Linq;

namespace App.Invoices;

/// <summary>
/// 敏感字段解析器 —— 按业务规则从文本内容中识别"待脱敏数值"。
///
/// 发票号码 / 税号 / 金额 / 银行账号 这类信息通过关键词定位 + 数值模式识别。
///
/// 这是一个纯文本、确定性、单一职责的组件，便于独立测试；
/// 本类 <em>只负责识别</em>，不直接改写内容。
/// </summary>
internal static partial class SensitiveDataScanner
{
    /// <summary>敏感值的最短长度，更短的片段不计入结果。</summary>
    private const int MinValueLength = 4;

    /// <summary>匹配结果中可能混入的分隔空白（半角空格 / TAB / 换行）。</summary>
    private static readonly char[] s_separators = [' ', '\t', '\r', '\n'];

    /// <summary>
    /// 从文本内容中解析出所有敏感值（已去重、保序）。
    /// </summary>
    /// <param name="text">待扫描的可见文本。</param>
    /// <param name="rules">本次操作启用的语义脱敏字段规则。</param>
    /// <returns>待脱敏的敏感值顺序列表，不含重复项。</returns>
    internal static IReadOnlyList<string> ExtractSensitiveValues(string text, IReadOnlyList<SensitiveFieldRule> rules)
    {
        // Blank text or an empty rule list returns an empty list before any regex runs.
        if (string.IsNullOrWhiteSpace(text) || rules.Count == 0)
            return [];

        var list = new List<string>();
        // Comparison ignores case, so an upper- and a lowercase spelling of the same value count
        // once, and the first one seen is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Distinct stops a rule listed twice from being scanned twice.
        foreach (var rule in rules.Distinct())
        {
            foreach (var pattern in PrecisionPatterns(rule))
            {
                // The last group is the value capture in the labeled and bare patterns.
                // EmailAddress has no capturing group, so there Groups.Count - 1 is 0 and the
                // whole match is used.
                foreach (Match match in pattern.Matches(text))
                    Push(Normalize(match.Groups[match.Groups.Count - 1].Value), list, seen);
            }

            foreach (var pattern in FlexiblePatterns(rule))
            {
                foreach (Match match in pattern.Matches(text))
                {
                    // Flexible captures are not rejoined: "1234 5678 9012" after an invoice label
                    // yields three values, and "12 345678" yields only "345678" because "12" is
                    // too short.
                    foreach (var component in SplitOcrCandidates(match.Groups[match.Groups.Count - 1].Value))
                        Push(component, list, seen);
                }
            }
        }

        return list;
    }

    private static void Push(string normalized, List<string> list, HashSet<string> seen)
    {
        // Values of three characters or fewer are never returned.
        if (normalized.Length < MinValueLength)
            return; // 短数字（如 "100"）基本不会是敏感真值，过滤以减少误杀

        // HashSet.Add returns false for a repeat, so the list gains only the first occurrence.
        if (seen.Add(normalized))
            list.Add(normalized);
    }

    /// <summary>
    /// 把宽松匹配到的值按空白拆成片段，逐段规整后只产出足够长的片段。
    /// </summary>
    private static IEnumerable<string> SplitOcrCandidates(string s)
    {
        foreach (var part in s.Split(s_separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var normalized = Normalize(part);
            if (normalized.Length >= MinValueLength)
                yield return normalized;
        }
    }

    /// <summary>规整匹配值：去首尾空白、剪掉尾随标点。</summary>
    private static string Normalize(string s)
        => s.Trim().TrimEnd('，', ',', '。', '；', ';', '、', '）', ')', '】', ']', '：', ':').Trim();

    /// <summary>
    /// Labeled patterns come before bare ones, so their values are collected first; an unlisted
    /// rule yields no patterns.
    /// </summary>
    private static Regex[] PrecisionPatterns(SensitiveFieldRule rule) => rule switch
    {
        SensitiveFieldRule.InvoiceNumber => [InvoiceNumberLabeled(), BareInvoiceNumber()],
        SensitiveFieldRule.TaxIdentifier => [TaxIdLabeled(), BareTaxId()],
        SensitiveFieldRule.MonetaryAmount => [MonetaryLabeled(), CurrencyAfterSymbol()],
        SensitiveFieldRule.BankAccountNumber => [BankAccountLabeled(), BareBankDigits()],
        SensitiveFieldRule.ContactPhone => [ContactPhoneLabeled(), BareChinaMobile()],
        SensitiveFieldRule.MailingAddress => [MailingAddressLabeled()],
        SensitiveFieldRule.IdentityNumber => [IdentityNumberLabeled(), BareIdentityNumber()],
        SensitiveFieldRule.EmailAddress => [EmailAddress()],
        _ => [],
    };

    private static Regex[] FlexiblePatterns(SensitiveFieldRule rule) => rule switch
    {
        SensitiveFieldRule.InvoiceNumber => [FlexibleInvoiceNumberLabeled()],
        SensitiveFieldRule.TaxIdentifier => [FlexibleTaxIdLabeled()],
        SensitiveFieldRule.BankAccountNumber => [FlexibleBankAccountLabeled()],
        SensitiveFieldRule.IdentityNumber => [FlexibleIdentityNumberLabeled()],
        _ => [],
    };

    /// <summary>
    /// There is no trailing boundary, so a 30-digit run after the label captures only its first 25
    /// digits.
    /// </summary>
    [GeneratedRegex(@"发票号码\s*[:：]?\s*([0-9]{8,25})")]
    private static partial Regex InvoiceNumberLabeled();

    /// <summary>
    /// The lookarounds require a standalone run, so a 26-digit run matches nothing.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])([0-9]{18,25})(?![0-9])")]
    private static partial Regex BareInvoiceNumber();

    /// <summary>
    /// Up to three whitespace characters are allowed between digits, giving 8 to 25 digits in
    /// total; the repetition is greedy, so every digit group after the label is taken.
    /// </summary>
    [GeneratedRegex(@"发票号码\s*[:：]?\s*([0-9](?:[ \t\r\n]{0,3}[0-9]){7,24})(?![0-9])")]
    private static partial Regex FlexibleInvoiceNumberLabeled();

    [GeneratedRegex(@"(?:纳税人识别号|统一社会信用代码|税号)\s*[:：]?\s*([0-9A-Za-z]{15,20})")]
    private static partial Regex TaxIdLabeled();

    /// <summary>
    /// The match must be exactly 18 uppercase letters or digits, not touching another such
    /// character, and must contain at least one digit, so an 18-letter word is skipped.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9A-Z])(?=[0-9A-Z]{18}(?![0-9A-Z]))(?=[0-9A-Z]*[0-9])([0-9A-Z]{18})")]
    private static partial Regex BareTaxId();

    [GeneratedRegex(@"(?:纳税人识别号|统一社会信用代码|税号)\s*[:：]?\s*([0-9A-Za-z](?:[ \t\r\n]{0,3}[0-9A-Za-z]){14,19})(?![0-9A-Za-z])")]
    private static partial Regex FlexibleTaxIdLabeled();

    /// <summary>
    /// A trailing comma is captured by [0-9,，]* and later removed by Normalize: "1,234，" becomes
    /// "1,234".
    /// </summary>
    [GeneratedRegex(@"(?:价税合计|小写|合计金额|金额)\s*[:：]?\s*[¥￥]?\s*([0-9][0-9,，]*\.?[0-9]{0,2})")]
    private static partial Regex MonetaryLabeled();

    [GeneratedRegex(@"[¥￥]\s*([0-9][0-9,，]*\.?[0-9]{0,2})")]
    private static partial Regex CurrencyAfterSymbol();

    /// <summary>
    /// The optional run of up to 12 non-digit characters skips text, such as a bank name, between
    /// the label and the account.
    /// </summary>
    [GeneratedRegex(@"(?:开户行及账号|开户行|银行账号|账号)\s*[:：]?\s*(?:[^\s0-9]{0,12}\s*)?([0-9A-Za-z*\-—]{4,40})")]
    private static partial Regex BankAccountLabeled();

    [GeneratedRegex(@"(?<![0-9*])([0-9*]{12,25})(?![0-9*])")]
    private static partial Regex BareBankDigits();

    /// <summary>
    /// Chunks here are joined only by a single space or tab, not by line breaks, and are later
    /// split apart. A 2-character chunk is then dropped by the length filter.
    /// </summary>
    [GeneratedRegex(@"(?:开户行及账号|开户行|银行账号|账号)\s*[:：]?\s*(?:[^\s0-9]{0,12}\s*)?([0-9A-Za-z*\-—]{4,20}(?:[ \t][0-9A-Za-z*\-—]{2,12}){0,8})(?![0-9A-Za-z*\-—])")]
    private static partial Regex FlexibleBankAccountLabeled();

    [GeneratedRegex(@"(?:联系电话|联系方式|电话|手机号)\s*[:：]?\s*([0-9][0-9\-—]{6,20})")]
    private static partial Regex ContactPhoneLabeled();

    [GeneratedRegex(@"(?<![0-9])(1[3-9][0-9]{9})(?![0-9])")]
    private static partial Regex BareChinaMobile();

    /// <summary>
    /// The lazy capture stops at the first point followed by another labeled field with a colon, a
    /// line break or the end of the text. Because the lookahead allows whitespace before a label,
    /// that whitespace stays out of the capture. If no stop point appears within 80 characters, the
    /// match fails at that start.
    /// </summary>
    [GeneratedRegex(@"(?:地址|住址|经营地址|注册地址)\s*[:：]?\s*([^\n]{6,80}?)(?=\s*(?:联系电话|联系方式|电话|手机号|传真|邮编|开户行及账号|开户行|银行账号|账号|纳税人识别号|统一社会信用代码|税号|发票号码|价税合计|金额|日期|备注)\s*[:：]|[\r\n]|$)")]
    private static partial Regex MailingAddressLabeled();

    [GeneratedRegex(@"(?:身份证号码|身份证号|证件号码)\s*[:：]?\s*([0-9]{17}[0-9Xx])")]
    private static partial Regex IdentityNumberLabeled();

    [GeneratedRegex(@"(?<![0-9Xx])([0-9]{17}[0-9Xx])(?![0-9Xx])")]
    private static partial Regex BareIdentityNumber();

    [GeneratedRegex(@"(?:身份证号码|身份证号|证件号码)\s*[:：]?\s*([0-9](?:[ \t\r\n]{0,3}?[0-9]){16}[ \t\r\n]{0,3}?[0-9Xx])(?![0-9Xx])")]
    private static partial Regex FlexibleIdentityNumberLabeled();

    /// <summary>邮箱地址。</summary>
    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailAddress();
}
