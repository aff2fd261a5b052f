/*
 * Keeps the activation code, the payload fields it carried, a last-validation stamp and a failure
 * count, and answers expiry questions for a time the caller supplies. After Create, MarkValidated
 * is the only way to move the stamp. [JsonInclude] lets System.Text.Json restore the private
 * setter when LicenseStore loads the file.
 */
using System.Text.Json.Serialization;
using Pelnovo.Domain.Enums;
using Pelnovo.Domain.ValueObjects;

namespace A;

/// <summary>
/// 本机保存的激活记录：原始激活码、校验通过的载荷字段与最近校验时间。
/// </summary>
public sealed class LicenseRecord
{
    /// <summary>剩余天数不超过此值视为即将到期。</summary>
    private const int ExpiringSoonDays = 7;

    public string LicenseCode { get; init; } = string.Empty;

    public string MachineCode { get; init; } = string.Empty;

    public string Email { get; init; } = string.Empty;

    public DateTime StartTime { get; init; }

    public DateTime ExpireTime { get; init; }

    public string Version { get; init; } = "1.0.0";

    public LicenseFeature Features { get; init; }

    [JsonInclude]
    public DateTime LastValidatedAt { get; private set; }

    /// <summary>校验失败次数。</summary>
    public int FailedValidations { get; init; }

    public static LicenseRecord Create(string licenseCode, LicensePayload payload, DateTime now, int failedValidations) => new()
    {
        LicenseCode = licenseCode,
        MachineCode = payload.MachineCode,
        Email = payload.Email,
        StartTime = payload.StartTime,
        ExpireTime = payload.ExpireTime,
        Version = payload.Version,
        Features = payload.Features,
        LastValidatedAt = now,
        FailedValidations = failedValidations,
    };

    public void MarkValidated(DateTime now) => LastValidatedAt = now;

    /// <summary>
    /// Only a time strictly after ExpireTime counts as expired, the same as in
    /// LicenseCodeValidator. At exactly ExpireTime the record is still live, with 0 remaining days.
    /// </summary>
    public bool IsExpired(DateTime now) => now > ExpireTime;

    /// <summary>剩余天数（不足一天按一天计，已过期为 0）。</summary>
    public int GetRemainingDays(DateTime now) => IsExpired(now) ? 0 : (int)Math.Ceiling((ExpireTime - now).TotalDays);

    /// <summary>
    /// Example: 6.2 days left rounds up to 7 and counts as expiring soon; 7.5 days rounds up to 8
    /// and does not.
    /// </summary>
    public bool IsExpiringSoon(DateTime now) => !IsExpired(now) && GetRemainingDays(now) <= ExpiringSoonDays;
}
