/*
 * Carries the fields InvoiceParser reads from one PDF. PdfService keeps items with IsInvoice set,
 * finds duplicate InvoiceNumber values ignoring case, and checks IsRecognized before renaming.
 */
namespace A;

/// <summary>
/// 从一份 PDF 文本中抽取的发票字段；非发票只带文件路径。
/// </summary>
public sealed class InvoiceData
{
    public string FilePath { get; init; } = string.Empty;

    public string? InvoiceNumber { get; init; }

    public string? Seller { get; init; }

    public decimal? Amount { get; init; }

    public DateTime? IssueDate { get; init; }

    public bool IsInvoice { get; init; }

    /// <summary>是发票且识别出了发票号。</summary>
    public bool IsRecognized => IsInvoice && InvoiceNumber is not null;
}
