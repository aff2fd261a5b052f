namespace Redaction.Patterns;

/// <summary>PDF 处理失败，消息可直接展示给用户。</summary>
public sealed class EmptyPageListException : Exception
{
    public EmptyPageListException(string message) : base(message) { }

    public EmptyPageListException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>文字识别不可用或拒绝处理，消息可直接展示给用户。</summary>
public sealed class FontNotFoundException : Exception
{
    public FontNotFoundException(string message) : base(message) { }

    public FontNotFoundException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>文档读取失败（如 .docx 损坏），消息可直接展示给用户。</summary>
public sealed class DocumentReadException : Exception
{
    public DocumentReadException(string message) : base(message) { }

    public DocumentReadException(string message, Exception innerException) : base(message, innerException) { }
}
