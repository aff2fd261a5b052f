/*
 * Source-generated regexes that find phone numbers in text.
 */
using System.Text.RegularExpressions;

namespace App.Invoices;

internal static partial class PhoneMarker
{
    /// <summary>
    /// Eleven digits starting 1 then 3–9; lookarounds reject matches inside longer digit runs.
    /// </summary>
    [GeneratedRegex("(?<![0-9])(1[3-9][0-9]{9})(?![0-9])")]
    public static partial Regex MobileNumberRegex();

    /// <summary>
    /// Group 1 takes a digit plus 6–20 digits, hyphens or dashes after a label.
    /// </summary>
    [GeneratedRegex("(?:联系电话|联系方式|电话|手机号)\\s*[:：]?\\s*([0-9][0-9\\-—]{6,20})")]
    public static partial Regex PhoneNumberRegex();
}
