namespace Reporting.Models;

/// <summary>
/// PDF 加密与权限选项。
/// </summary>
public sealed class PdfSecurityOptions
{
    /// <summary>
    /// 用户密码（打开文档所需）。
    /// </summary>
    public required string UserPassword { get; init; }

    /// <summary>
    /// 所有者密码（修改/管理文档）。
    /// </summary>
    public string OwnerPassword { get; init; } = string.Empty;

    /// <summary>
    /// 允许复制文本。
    /// </summary>
    public bool AllowCopy { get; init; } = true;

    /// <summary>
    /// 允许打印。
    /// </summary>
    public bool AllowPrint { get; init; } = true;

    /// <summary>
    /// 允许修改文档。
    /// </summary>
    public bool AllowEdit { get; init; } = true;

    /// <summary>
    /// 允许辅助功能访问（读屏器提取）。
    /// </summary>
    public bool AllowAccessibility { get; init; } = true;
}

/// <summary>
/// 脱敏处理结果。
/// </summary>
public sealed class RedactionReport
{
    /// <summary>
    /// 总页数（扫描范围）。
    /// </summary>
    public required int PageCount { get; init; }

    /// <summary>
    /// 命中页数。
    /// </summary>
    public required int HitCount { get; init; }

    /// <summary>
    /// 命中关键词集合。
    /// </summary>
    public required IReadOnlyList<string> HitKeywords { get; init; }

    /// <summary>
    /// 是否已清除元数据。
    /// </summary>
    public bool MetadataCleared { get; init; }

    /// <summary>
    /// 产物路径。
    /// </summary>
    public required string OutputPath { get; init; }
}
