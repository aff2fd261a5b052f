using Pelnovo.Domain.Enums;

namespace Pelnovo.Application.Contracts;

/// <summary>激活结果</summary>
public sealed class ActivationResult
{
    /// <summary>操作是否成功（生成授权或激活）。</summary>
    public bool Success { get; init; }

    /// <summary>
    /// 失败的语义原因。
    /// 用枚举而不是在这层硬编码成品文案。<br/>
    /// 成功的路径保持默认值（成功态由调用方走 <see cref="Ok"/>，无需带因）。
    /// </summary>
    public ActivationFailureReason Reason { get; init; }

    /// <summary>返回给调用方 / 日志的消息（自然语言 zh、en 均可，调用方决定是否再经 I18n 再翻）。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>当前授权状态快照</summary>
    public LicenseStatus Status { get; init; } = LicenseStatus.Unactivated();

    /// <summary>构造一个成功结果。<paramref name="message"/> 应是最终展示文案，不要依赖其他上下文。</summary>
    /// <param name="message">成功时的自然语言说明。</param>
    /// <param name="status">当前授权状态快照。</param>
    public static ActivationResult Ok(string message, LicenseStatus status) =>
        new() { Success = true, Message = message, Status = status };

    /// <summary>构造一个失败结果，用枚举原因而不是在应用层塞入具体自然语言文案。</summary>
    public static ActivationResult Fail(string message, ActivationFailureReason reason) =>
        new() { Success = false, Message = message, Reason = reason };
}

/// <summary>授权状态快照（UI 渲染所需的只读数据）</summary>
public sealed class LicenseStatus
{
    /// <summary>授权状态枚举。</summary>
    public LicenseState State { get; init; }

    /// <summary>本机临时机器码，供授权请求单使用。</summary>
    public string MachineCode { get; init; } = string.Empty;

    /// <summary>当前授权邮箱。</summary>
    public string Email { get; init; } = string.Empty;

    /// <summary>授权起始时间。</summary>
    public DateTime StartTime { get; init; }

    /// <summary>授权到期时间。</summary>
    public DateTime ExpireTime { get; init; }

    /// <summary>剩余天数（未激活为 0）。</summary>
    public int RemainingDays { get; init; }

    /// <summary>即将到期</summary>
    public bool IsExpiringSoon { get; init; }

    /// <summary>授权匹配的应用版本号。</summary>
    public string Version { get; init; } = "1.0.0";

    /// <summary>该授权实际授予的功能集。</summary>
    public LicenseFeature GrantedFeatures { get; init; }

    /// <summary>是否已激活（仅授权有效时为 true）。</summary>
    public bool IsActivated => State == LicenseState.Authorized;

    /// <summary>授权是否包含指定能力点（未激活恒为 false）。</summary>
    /// <param name="feature">要检查的功能点。</param>
    public bool HasFeature(LicenseFeature feature) => IsActivated && (GrantedFeatures & feature) == feature;

    /// <summary>授权是否包含全套能力（用于 UI 展示"完整授权"）。</summary>
    public bool IsFullPackage => IsActivated && ((int)GrantedFeatures & 63) == 63;

    /// <summary>构造未激活状态快照。</summary>
    public static LicenseStatus Unactivated() => new() { State = LicenseState.Unactivated };

    /// <summary>人类可读的状态摘要（用于状态栏）。</summary>
    public string RemainingText => State switch
    {
        // 剩余 > 10 年（3650 天）视为永久授权
        LicenseState.Authorized when RemainingDays > 3650 => "已授权 · 永久有效",
        LicenseState.Authorized => $"已授权 · 剩余 {RemainingDays} 天",
        _ => "免费版 · 通用功能可用",
    };
}
