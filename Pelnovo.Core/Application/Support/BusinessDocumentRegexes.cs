/*
 * Holds source-generated regular expressions that pull dates, invoice numbers and tax identifiers
 * out of document text, one static partial class per pattern, with no shared state.
 */
using System.Text.RegularExpressions;

namespace Pelnovo.Application.Support;

internal static partial class TaxDateRegex
{
    [GeneratedRegex(@"(\d{4})[-/](\d{1,2})[-/](\d{1,2})", RegexOptions.Compiled)]
    internal static partial Regex TaxDatePattern();
}

internal static partial class InvoiceNumberRegex
{
    [GeneratedRegex(@"发票号码\s*[:：]?\s*([0-9]{8,25})")]
    internal static partial Regex InvoiceNumberDirectPattern();
}

internal static partial class LongDigitRegex
{
    [GeneratedRegex(@"(?<![0-9])([0-9]{18,25})(?![0-9])")]
    internal static partial Regex LongDigitPattern();
}

internal static partial class InvoiceNumberContextRegex
{
    /// <summary>
    /// Allows up to three whitespace characters between digits, so a wrapped 8-to-25-digit number
    /// still matches, and the lookahead stops a match from ending mid-number.
    /// </summary>
    [GeneratedRegex(@"发票号码\s*[:：]?\s*([0-9](?:[ \t\r\n]{0,3}[0-9]){7,24})(?![0-9])")]
    internal static partial Regex InvoiceNumberContextPattern();
}

internal static partial class TaxIdentifierRegex
{
    [GeneratedRegex(@"(?:纳税人识别号|统一社会信用代码|税号)\s*[:：]?\s*([0-9A-Za-z]{15,20})")]
    internal static partial Regex TaxIdentifierPattern();
}

internal static partial class RawTaxIdentifierRegex
{
    /// <summary>
    /// Matches exactly 18 uppercase letters or digits not bordered by others, and the second
    /// lookahead requires at least one digit, rejecting all-letter words.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9A-Z])(?=[0-9A-Z]{18}(?![0-9A-Z]))(?=[0-9A-Z]*[0-9])([0-9A-Z]{18})")]
    internal static partial Regex RawTaxIdentifierPattern();
}
