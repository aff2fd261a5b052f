/*
 * Source-generated regex that extracts labeled addresses from invoice text.
 */
using System.Text.RegularExpressions;

namespace App.Invoices;

public static partial class ContactAndDocumentDetectors
{
    /// <summary>
    /// The lazy capture stops before the next colon-labeled field, a line break or end.
    /// </summary>
    [GeneratedRegex(@"(?:地址|住址|经营地址|注册地址)\s*[:：]?\s*([^\n]{6,80}?)(?=\s*(?:联系电话|联系方式|电话|手机号|传真|邮编|开户行及账号|开户行|银行账号|账号|纳税人识别号|统一社会信用代码|税号|发票号码|价税合计|金额|日期|备注)\s*[:：]|[\r\n]|$)")]
    public static partial Regex AddressRegex();
}
