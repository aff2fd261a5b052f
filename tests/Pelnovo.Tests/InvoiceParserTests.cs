/*
 * Feeds invoice text to the invoice parser as numbered pages and checks which fields it takes,
 * which fallbacks it uses and when it declines.
 */
using App.Invoices;
using Reporting.Models;

namespace Pelnovo.Tests;

public class InvoiceParserTests
{
    /// <summary>
    /// Page numbers are 1-based, and Lines splits each text on newlines only.
    /// </summary>
    private static IReadOnlyList<DocumentPage> Pages(params string[] texts) =>
        [.. texts.Select((t, i) => new DocumentPage { PageNumber = i + 1, Text = t, Lines = t.Split('\n') })];

    [Fact]
    public void Parse_TakesLabelledNumberNameFieldTotalAndChineseDateAcrossPages()
    {
        var invoice = InvoiceParser.Parse("a.pdf", Pages(
            "电子发票（普通发票）\n机器编号：499099012345678901\n发票号码：24442000000012345678\n开票日期：2024年3月5日\n单价 ¥99.00",
            "销售方 名称：上海某某科技有限公司 纳税人识别号：91310000MA1FL8XQ2K\n价税合计（大写）壹仟贰佰叁拾肆元伍角 （小写）¥1,234.50"));

        Assert.True(invoice.IsRecognized);
        Assert.Equal("a.pdf", invoice.FilePath);
        Assert.Equal("24442000000012345678", invoice.InvoiceNumber);
        Assert.Equal("上海某某科技有限公司", invoice.Seller);
        Assert.Equal(1234.50m, invoice.Amount);
        Assert.Equal(new DateTime(2024, 3, 5), invoice.IssueDate);
    }

    [Fact]
    public void Parse_FallsBackToBareNumberSellerFieldYenAmountAndNumericDate()
    {
        var invoice = InvoiceParser.Parse("b.pdf", Pages(
            "INVOICE\n销售方：Acme Trading Ltd 地址：北京\nRef 12345678\nNo 123456789012345678901\nDate 2024/1/9\nTotal ¥88.8"));

        Assert.Equal("123456789012345678901", invoice.InvoiceNumber);
        Assert.Equal("Acme Trading Ltd", invoice.Seller);
        Assert.Equal(88.8m, invoice.Amount);
        Assert.Equal(new DateTime(2024, 1, 9), invoice.IssueDate);
    }

    [Fact]
    public void Parse_LeavesNonInvoiceTextUnrecognized()
    {
        // Digits and a yen amount alone are not enough: without invoice wording, the number and
        // amount stay null.
        var result = InvoiceParser.Parse("c.pdf", Pages("会议纪要 123456789012345678901 ¥88.8"));

        Assert.False(result.IsInvoice);
        Assert.Null(result.InvoiceNumber);
        Assert.Null(result.Amount);
    }
}
