/*
 * Source-generated regexes find 18-character ID numbers, whether labeled, bare or split by
 * whitespace.
 */
using System.Text.RegularExpressions;

namespace App.Invoices;

public static partial class IdentityAndIdDetectors
{
    [GeneratedRegex(@"(?:身份证号码|身份证号|证件号码)\s*[:：]?\s*([0-9]{17}[0-9Xx])")]
    public static partial Regex LabeledIdCardRegex();

    /// <summary>
    /// The lookarounds reject matches inside longer runs of digits or X.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9Xx])([0-9]{17}[0-9Xx])(?![0-9Xx])")]
    public static partial Regex IdCardNumberRegex();

    /// <summary>
    /// Allows up to three whitespace characters between adjacent characters of the 18.
    /// </summary>
    [GeneratedRegex(@"(?:身份证号码|身份证号|证件号码)\s*[:：]?\s*([0-9](?:[ \t\r\n]{0,3}?[0-9]){16}[ \t\r\n]{0,3}?[0-9Xx])(?![0-9Xx])")]
    public static partial Regex SpacedLabeledIdCardRegex();
}
