/*
 * Defines the OCR request with its output format and languages, plus the result of recognizing a
 * document's text. The recognition result records whether the text came from an existing text
 * layer or from OCR, and may include invoice data and values matched by field rules. Ok and Fail
 * always report whether OCR is available, so callers can see that even after a failure.
 */
using Pelnovo.Domain.Enums;
using A;

namespace Pelnovo.Application.Contracts;
/// <summary>
/// OCR 输出形态。
/// </summary>
public enum OcrOutputFormat
{
    SearchablePdf,
    PlainText
}

/// <summary>
/// OCR 请求：可搜索 PDF 或纯文本。
/// </summary>
public sealed class OcrRequest
{
    public string InputPath { get; init; } = string.Empty;

    public string OutputPath { get; init; } = string.Empty;

    /// <summary>
    /// Empty by default, and the request itself applies no language fallback.
    /// </summary>
    public IReadOnlyList<string> Languages { get; init; } = [];

    /// <summary>
    /// Defaults to a searchable PDF, the format the ExportTextLayer flag applies to.
    /// </summary>
    public OcrOutputFormat Format { get; init; } = OcrOutputFormat.SearchablePdf;

    /// <summary>可搜索 PDF 是否写入文字层。</summary>
    public bool ExportTextLayer { get; init; } = true;
}

/// <summary>
/// 文字识别文本来源。
/// </summary>
public enum DocumentTextSource
{
    /// <summary>
    /// None is value 0 and the default, and Fail sets it explicitly so that no source is reported.
    /// </summary>
    None = 0,
    TextLayer,
    Ocr
}
/// <summary>
/// 文档文字识别结果。
/// </summary>
public sealed class DocumentRecognition
{
    public bool Success { get; init; }
    public DocumentTextSource Source { get; init; }
    public int PageCount { get; init; }
    public InvoiceData? Invoice { get; init; }
    public bool IsInvoice { get; init; }
    public bool OcrAvailable { get; init; }

    /// <summary>
    /// Values are keyed by the rule that matched them, and the default is an empty dictionary so
    /// the property is never null unless a caller sets it.
    /// </summary>
    public IReadOnlyDictionary<SensitiveFieldRule, string> FieldValues { get; init; }
        = new Dictionary<SensitiveFieldRule, string>();

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// IsInvoice is derived from the invoice itself: a null invoice gives false, so it can never be
    /// true without invoice data. Message stays empty on success.
    /// </summary>
    public static DocumentRecognition Ok(
        InvoiceData? invoice,
        IReadOnlyDictionary<SensitiveFieldRule, string> fieldValues,
        DocumentTextSource source,
        int pageCount,
        bool ocrAvailable) =>
        new()
        {
            Success = true,
            Invoice = invoice,
            IsInvoice = invoice?.IsInvoice ?? false,
            FieldValues = fieldValues,
            Source = source,
            PageCount = pageCount,
            OcrAvailable = ocrAvailable
        };

    /// <summary>
    /// Invoice is left null, PageCount zero and FieldValues empty, but OcrAvailable is still passed
    /// through.
    /// </summary>
    public static DocumentRecognition Fail(string message, bool ocrAvailable) =>
        new()
        {
            Success = false,
            Message = message,
            Source = DocumentTextSource.None,
            OcrAvailable = ocrAvailable
        };
}
