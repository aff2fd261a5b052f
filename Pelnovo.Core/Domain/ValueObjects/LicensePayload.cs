using Reporting.Models;
using Pelnovo.Domain.Enums;

namespace Pelnovo.Domain.ValueObjects;

/// <summary>
/// 授权校验结果（纯数据对象）。
/// </summary>
public sealed class LicenseValidationResult
{
    /// <summary>
    /// 是否校验通过。
    /// </summary>
    public bool IsValid { get; init; }
    /// <summary>
    /// Every factory sets this: Success uses a fixed text, and each failure passes its own message.
    /// </summary>
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Only Success sets Payload. It is null on every failure result.
    /// </summary>
    public LicensePayload? Payload { get; init; }

    /// <summary>
    /// 指示是否WrongMachine。
    /// </summary>
    public bool IsWrongMachine => this.Reason == ActivationFailureReason.WrongMachine;

    /// <summary>
    /// 指示是否Expired。
    /// </summary>
    public bool IsExpired => this.Reason == ActivationFailureReason.Expired;
    /// <summary>
    /// Success never sets Reason, so a valid result carries default(ActivationFailureReason). Check IsValid before
    /// reading Reason.
    /// </summary>
    public ActivationFailureReason Reason { get; init; }

    /// <summary>
    /// Success.
    /// </summary>
    /// <param name="payload">授权载荷。</param>
    public static LicenseValidationResult Success(LicensePayload payload) => new()
    {
        IsValid = true,
        Message = "授权成功",
        Payload = payload
    };

    /// <summary>
    /// Fail.
    /// </summary>
    /// <param name="reason">失败原因。</param>
    /// <param name="message">The message.</param>
    public static LicenseValidationResult Fail(ActivationFailureReason reason, string message) => new()
    {
        IsValid = false,
        Reason = reason,
        Message = message
    };

    /// <summary>
    /// EmptyCode.
    /// </summary>
    public static LicenseValidationResult EmptyCode() => Fail(ActivationFailureReason.Empty, "请输入激活码");

    /// <summary>
    /// InvalidCode.
    /// </summary>
    public static LicenseValidationResult InvalidCode() => Fail(ActivationFailureReason.BadSignature, "激活码无效或已损坏，请核对后重新输入");

    /// <summary>
    /// WrongMachine.
    /// </summary>
    public static LicenseValidationResult WrongMachine() => Fail(ActivationFailureReason.WrongMachine, "授权码与本机不匹配，请在目标电脑上重新获取机器码后申请授权");
    /// <summary>
    /// The start time is shown only to the minute, and seconds are dropped.
    /// </summary>
    public static LicenseValidationResult NotYetValid(DateTime startTime) => Fail(ActivationFailureReason.NotYetValid, $"激活码尚未生效（生效时间 {startTime:yyyy-MM-dd HH:mm}）");

    /// <summary>
    /// Expired.
    /// </summary>
    public static LicenseValidationResult Expired() => Fail(ActivationFailureReason.Expired, "授权码已过期");

    /// <summary>
    /// WrongApplication.
    /// </summary>
    public static LicenseValidationResult WrongApplication() => Fail(ActivationFailureReason.WrongApp, "该激活码属于其他软件的授权，不能在本软件激活");
}

/// <summary>
/// 授权载荷（所有字段，纯数据对象）。
/// </summary>
public sealed class LicensePayload
{
    /// <summary>
    /// This is a plain string rather than the MachineCode struct, so it can stay empty here even
    /// though the struct constructor rejects blank values.
    /// </summary>
    public string MachineCode { get; init; } = string.Empty;
    /// <summary>购买者/账号邮箱（写入授权，用于审计归因）。</summary>
    public string Email { get; init; } = string.Empty;
    /// <summary>
    /// IsEffective treats both bounds as inclusive, so now equal to ExpireTime still counts as
    /// effective.
    /// </summary>
    public DateTime StartTime { get; init; }
    public DateTime ExpireTime { get; init; }
    public string Version { get; init; } = "1.0.0";
    /// <summary>
    /// HasFeature needs every bit of the requested flag. A combined flag is true only when all of
    /// its bits are granted.
    /// </summary>
    public LicenseFeature Features { get; init; } = LicenseFeature.All;

    /// <summary>
    /// 授权所属产品标识。
    /// </summary>
    public string AppCode { get; init; } = "pelnovo";

    /// <summary>
    /// 是否在有效期内。
    /// </summary>
    public bool IsEffective(DateTime now) => now >= StartTime && now <= ExpireTime;

    /// <summary>
    /// HasFeature.
    /// </summary>
    /// <param name="feature">The 功能.</param>
    public bool HasFeature(LicenseFeature feature) => (Features & feature) == feature;
}
