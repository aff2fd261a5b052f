using Pelnovo.Domain.Enums;
using Reporting.Models;
using System.Linq;

namespace Pelnovo.Application.Contracts;

/// <summary>
/// PDF 处理的统一结果模型。
///
/// 处理类接口（合并 / 拆分 / 压缩 / 脱敏）统一为 (成功?, 成品路径, 错误) 形态。 —— Result 形态替换异常控制流。
/// </summary>
public sealed class PdfOperationResult
{
    /// <summary>操作是否已达到预期业务目标。</summary>
    public bool Success { get; init; }

    /// <summary>成功时生成的输出文件路径列表；失败时为空。</summary>
    public IReadOnlyList<string> OutputPaths { get; init; } = [];

    /// <summary>返回给界面或日志的提示消息。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>本次处理的实际耗时（毫秒），0 表示未计量。</summary>
    public long ElapsedMilliseconds { get; init; }

    /// <summary>构造一个成功的处理结果，并携带输出文件与可选耗时。</summary>
    public static PdfOperationResult Ok(string message, IEnumerable<string>? outputs = null, long elapsed = 0) =>
        new() { Success = true, Message = message, OutputPaths = outputs?.ToList() ?? [], ElapsedMilliseconds = elapsed };

    /// <summary>构造一个失败的处理结果。</summary>
    public static PdfOperationResult Fail(string message) =>
        new() { Success = false, Message = message };
}

/// <summary>合并请求</summary>
public sealed class MergeRequest
{
    /// <summary>参与合并的 PDF 路径列表（按输入顺序，来自文件列表）。</summary>
    public IReadOnlyList<string> InputPaths { get; init; } = [];

    /// <summary>合并成品输出路径。</summary>
    public string OutputPath { get; init; } = string.Empty;

    /// <summary>是否在合并结果中附加书签。</summary>
    public bool AddBookmarks { get; init; }
}

/// <summary>拆分请求</summary>
public sealed class SplitRequest
{
    /// <summary>待拆分的源 PDF 路径。</summary>
    public string InputPath { get; init; } = string.Empty;

    /// <summary>拆分范围表达式（如 "1-3, 5"；留空表示逐页拆分）。</summary>
    public string RangeExpression { get; init; } = string.Empty;

    /// <summary>拆分结果的输出目录。</summary>
    public string OutputDirectory { get; init; } = string.Empty;

    /// <summary>拆分产出文件名的模板（如 "{name}_第{index}部分"）。</summary>
    public string FileNameTemplate { get; init; } = "{name}_第{index}部分";
}

/// <summary>压缩请求</summary>
public sealed class CompressRequest
{
    /// <summary>待压缩的源 PDF。</summary>
    public string InputPath { get; init; } = string.Empty;

    /// <summary>压缩后的输出路径。</summary>
    public string OutputPath { get; init; } = string.Empty;

    /// <summary>压缩级别（体积/画质权衡）。</summary>
    public CompressionLevel Level { get; init; } = CompressionLevel.Balanced;
}

/// <summary>清除元数据请求</summary>
public sealed class MetadataCleanRequest
{
    /// <summary>待清除元数据的源 PDF。</summary>
    public string InputPath { get; init; } = string.Empty;

    /// <summary>清理后的输出路径。</summary>
    public string OutputPath { get; init; } = string.Empty;
}

/// <summary>PDF 文件基本信息（用于文件管理视图）</summary>
public sealed class PdfFileInfo
{
    /// <summary>PDF 的绝对路径。</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>文件名，供列表展示。</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>页数。</summary>
    public int PageCount { get; init; }

    /// <summary>文件字节数。</summary>
    public long SizeBytes { get; init; }

    /// <summary>格式化后的文件大小（如 1.2 MB），便于界面展示。</summary>
    public string ReadableSize { get; init; } = "—";

    /// <summary>由文件列表项构造 Application 层的展示/传输 DTO（避免在两边重复搬运字段）。</summary>
    public static PdfFileInfo FromItem(PdfFileItem item) => new()
    {
        FilePath = item.FilePath, FileName = item.FileName,
        PageCount = item.PageCount, SizeBytes = item.SizeBytes, ReadableSize = item.ReadableSize,
    };
}

/// <summary>文件列表项（页数与大小已读出）。</summary>
public sealed class PdfFileItem
{
    public string FilePath { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public int PageCount { get; init; }

    public long SizeBytes { get; init; }

    public string ReadableSize { get; init; } = "—";
}

/// <summary>
/// 敏感内容脱敏请求。
///
/// 字段来自 UI 的关键词 + 字段规则组合选择，可能整体为空。
/// </summary>
public sealed class RedactionRequest
{
    /// <summary>用户指定的自定义关键词；空则只用字段规则识别的值。</summary>
    public IReadOnlyList<string> Keywords { get; init; } = [];

    /// <summary>
    /// 启用的语义脱敏字段规则。
    /// 规则是枚举而非字符串：编译期即可发现规则移除对调用点的破坏（open/closed）。
    /// </summary>
    public IReadOnlyList<SensitiveFieldRule> FieldRules { get; init; } = [];

    /// <summary>脱敏后是否清除元数据（作者/创建者/标题中可能残留真实姓名）。</summary>
    public bool ClearMetadata { get; init; } = true;

    /// <summary>源 PDF 路径。</summary>
    public string InputPath { get; init; } = string.Empty;

    /// <summary>脱敏后生成的输出路径。</summary>
    public string OutputPath { get; init; } = string.Empty;
}

/// <summary>脱敏结果</summary>
public sealed class RedactionResult
{
    /// <summary>脱敏操作是否成功完成。</summary>
    public bool Success { get; init; }

    /// <summary>成功时的脱敏结果视图；失败时为 null。</summary>
    public RedactionReport? Outcome { get; init; }

    /// <summary>返回给界面或日志的提示消息。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>构造一个成功结果并附带编排层返回的脱敏视图。</summary>
    public static RedactionResult Ok(RedactionReport outcome) =>
        new() { Success = true, Outcome = outcome, Message = "脱敏完成" };

    /// <summary>构造一个失败结果，例如预处理异常。</summary>
    public static RedactionResult Fail(string message) =>
        new() { Success = false, Message = message };
}

/// <summary>
/// PDF 安全保护请求。
///
/// 用户在"文件保护"区勾选操作、输入口令后填入。
///
/// 权限位采用 <b>C# 惯例的 positive naming</b>（AllowCopy 而不是 deny_copy）——
/// 字段语义对齐用户认知。
/// </summary>
public sealed class PdfSecurityRequest
{
    /// <summary>被保护或解除保护的源 PDF 路径。</summary>
    public string InputPath { get; init; } = string.Empty;

    /// <summary>保护或解密后的输出 PDF 路径。</summary>
    public string OutputPath { get; init; } = string.Empty;

    /// <summary>
    /// 用户口令 —— 打开文件时必须输入。加密操作可为空串（无需口令即可打开，
    /// 典型如"只禁止打印"的场景），解密操作必须提供正确口令。
    /// </summary>
    public string UserPassword { get; init; } = string.Empty;

    /// <summary>
    /// 所有者口令 —— 修改权限必须输入。
    /// </summary>
    public string OwnerPassword { get; init; } = string.Empty;

    /// <summary>允许用复制 / 剪贴板命令复制文字与图像。<see langword="true"/> 为宽松默认。</summary>
    public bool AllowCopy { get; init; } = true;

    /// <summary>允许打印。<see langword="true"/> 为宽松默认。</summary>
    public bool AllowPrint { get; init; } = true;

    /// <summary>允许修改内容（含添加或修改批注 / 表单字段）。<see langword="true"/> 为宽松默认。</summary>
    public bool AllowEdit { get; init; } = true;
}
