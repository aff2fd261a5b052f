/*
 * Provides a source-generated regex that captures an account-like run after an account or bank
 * label, allowing up to nine groups separated by spaces or tabs.
 */
using System.Text.RegularExpressions;

namespace App.Invoices;

internal static partial class BankAccountMarker
{
    [GeneratedRegex("(?:开户行及账号|开户行|银行账号|账号)\\s*[:：]?\\s*(?:[^\\s0-9]{0,12}\\s*)?([0-9A-Za-z*\\-—]{4,20}(?:[ \\t][0-9A-Za-z*\\-—]{2,12}){0,8})(?![0-9A-Za-z*\\-—])")]
    public static partial Regex BankAccountRegex();
}
