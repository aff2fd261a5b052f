/*
 * Defines three exception types for PDF processing, text recognition and document reading. Each
 * carries a message for the user and may carry the underlying cause; XlsxTextReader raises
 * DocumentReadException.
 */
namespace Redaction.Patterns;

/// <summary>PDF 处理失败，消息可直接展示给用户。</summary>
public sealed class PdfProcessingException : Exception
{
    public PdfProcessingException(string message) : base(message) { }

    /// <summary>
    /// This overload keeps the low-level cause available for diagnosis while Message stays readable
    /// for the user.
    /// </summary>
    public PdfProcessingException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>文字识别不可用或拒绝处理，消息可直接展示给用户。</summary>
public sealed class TextRecognitionException : Exception
{
    public TextRecognitionException(string message) : base(message) { }

    public TextRecognitionException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>文档读取失败（如 .docx 损坏），消息可直接展示给用户。</summary>
public sealed class DocumentReadException : Exception
{
    public DocumentReadException(string message) : base(message) { }

    public DocumentReadException(string message, Exception innerException) : base(message, innerException) { }
}
