/*
 * Checks SensitiveDataScanner.ExtractSensitiveValues one rule at a time on Chinese invoice-style
 * text. It covers labelled values, values broken by spaces or line breaks, the invoice-number
 * context pattern, and empty inputs. Expected values are packed into one string and split on '|'.
 */
using App.Invoices;
using Pelnovo.Application.Support;
using Pelnovo.Domain.Enums;

namespace Pelnovo.Tests;

public class SensitiveDataScannerTests
{
    [Theory]
    [InlineData(SensitiveFieldRule.InvoiceNumber, "发票号码：12345678 单价 100", "12345678")]
    [InlineData(SensitiveFieldRule.InvoiceNumber, "No. 244420000000123456 页 1", "244420000000123456")]
    [InlineData(SensitiveFieldRule.TaxIdentifier, "纳税人识别号：91310000MA1FL8XQ2K ABCDEFGHIJKLMNOPQR", "91310000MA1FL8XQ2K")]
    [InlineData(SensitiveFieldRule.MonetaryAmount, "数量 100 价税合计 ¥1,234.50 税额 ￥56.78", "1,234.50|56.78")]
    [InlineData(SensitiveFieldRule.BankAccountNumber, "开户行及账号：招商银行 6225880212345678", "6225880212345678")]
    [InlineData(SensitiveFieldRule.ContactPhone, "电话：021-12345678 手机 13812345678", "021-12345678|13812345678")]
    [InlineData(SensitiveFieldRule.MailingAddress, "地址：上海市浦东新区世纪大道100号 电话：021-12345678", "上海市浦东新区世纪大道100号")]
    [InlineData(SensitiveFieldRule.IdentityNumber, "身份证号：11010519491231002X", "11010519491231002X")]
    [InlineData(SensitiveFieldRule.EmailAddress, "邮箱 Zhang.San@example.com。", "Zhang.San@example.com")]
    public void EachRule_FindsItsValuesOnce(SensitiveFieldRule rule, string text, string expected)
    {
        // Both the text and the rule are doubled, yet each value must appear once, in order of
        // first appearance. So results are deduplicated across repeated text and repeated rules.
        // For MonetaryAmount, the quantity "100" is not returned and the currency signs are not
        // part of the values.
        Assert.Equal(expected.Split('|'), SensitiveDataScanner.ExtractSensitiveValues(text + " " + text, [rule, rule]));
    }

    [Theory]
    [InlineData(SensitiveFieldRule.InvoiceNumber, "发票号码：1234\n5678 9012 合计", "1234|5678|9012")]
    [InlineData(SensitiveFieldRule.TaxIdentifier, "税号 9131 0000 MA1F L8XQ 2K34", "9131|0000|MA1F|L8XQ|2K34")]
    [InlineData(SensitiveFieldRule.BankAccountNumber, "账号：6222 0212 3456 7890 123", "6222|0212|3456|7890")]
    [InlineData(SensitiveFieldRule.IdentityNumber, "身份证号 110105 19491231 002X", "110105|19491231|002X")]
    public void SplitValues_AreFoundAsPiecesOfFourOrMore(SensitiveFieldRule rule, string text, string expected)
    {
        // In the bank-account case the trailing "123" has fewer than four characters and is
        // dropped, while the four-digit groups before it are kept.
        Assert.Equal(expected.Split('|'), SensitiveDataScanner.ExtractSensitiveValues(text, [rule]));
    }

    [Fact]
    public void InvoiceNumberContext_TakesEveryDigitGroup() =>
        Assert.Equal("1234 5678 9012", InvoiceNumberContextRegex.InvoiceNumberContextPattern().Match("发票号码：1234 5678 9012 合计").Groups[1].Value);

    [Fact]
    public void NoRulesOrBlankText_FindNothing()
    {
        // An empty rule list finds nothing even when the text holds a labelled value, and text
        // that is only whitespace finds nothing for any rule.
        Assert.Empty(SensitiveDataScanner.ExtractSensitiveValues("发票号码：12345678", []));
        Assert.Empty(SensitiveDataScanner.ExtractSensitiveValues("  ", [SensitiveFieldRule.InvoiceNumber]));
    }
}
