namespace Reporting.Models;

/// <summary>
/// 问题反馈内容。
/// </summary>
public sealed class BugReport
{
    /// <summary>
    /// 反馈类型。
    /// </summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>
    /// 提交人邮箱。
    /// </summary>
    public string Email { get; init; } = string.Empty;

    /// <summary>
    /// 应用版本。
    /// </summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// 复现步骤。
    /// </summary>
    public string Steps { get; init; } = string.Empty;

    /// <summary>
    /// 期望结果。
    /// </summary>
    public string Expect { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to empty rather than null, like the other fields, so readers can concatenate
    /// without null checks.
    /// </summary>
    public string Diagnostic { get; init; } = string.Empty;
    /// <summary>
    /// Inside BugReport this property hides System.Environment, so code in this class must fully
    /// qualify System.Environment to reach it.
    /// </summary>
    public string Environment { get; init; } = string.Empty;
}

/// <summary>
/// 支持单提交结果。
/// </summary>
public sealed class SubmitResult
{
    /// <summary>
    /// 提交成功。
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// 支持单号。
    /// </summary>
    public string TicketNo { get; init; } = string.Empty;

    /// <summary>
    /// 失败原因（成功时为空）。
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// 成功结果。
    /// </summary>
    public static SubmitResult CreateSuccess(string ticketNo) => new() { Success = true, TicketNo = ticketNo };

    /// <summary>
    /// 失败结果。
    /// </summary>
    public static SubmitResult CreateFailure(string reason) => new() { Success = false, Error = reason };
}
