/*
 * Models the vault header and its counter against repeated wrong guesses. From rebuilds a header
 * exactly as it was stored. Create starts a version-1 header with no failures, no lockout, and
 * equal created and updated times. Each mutator stamps UpdatedAt with the now value the caller
 * passes, so all time checks depend on the caller's clock.
 */
namespace Pelnovo.Domain;

/// <summary>
/// 密码簿文件头：主密码与助记密码各包裹一份数据密钥、加密的条目块，以及防爆破计数。
/// </summary>
public sealed class VaultHeader
{
    /// <summary>连续失败达到此次数即锁定。</summary>
    public const int MaxFailedAttempts = 5;

    /// <summary>
    /// This is the fixed lock window applied once the failure count reaches MaxFailedAttempts.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);

    public int Version { get; private set; }

    public SecretEnvelope PasswordEnvelope { get; private set; }

    public SecretEnvelope MnemonicEnvelope { get; private set; }

    public EncryptedPayload Payload { get; private set; }

    public int FailedAttempts { get; private set; }

    public DateTime? LockoutUntil { get; private set; }

    public DateTime CreatedAt { get; private set; }

    public DateTime UpdatedAt { get; private set; }

    public static VaultHeader From(int version, SecretEnvelope password, SecretEnvelope mnemonic, EncryptedPayload payload,
        int failedAttempts, DateTime? lockoutUntil, DateTime createdAt, DateTime updatedAt) => new()
    {
        Version = version,
        PasswordEnvelope = password,
        MnemonicEnvelope = mnemonic,
        Payload = payload,
        FailedAttempts = failedAttempts,
        LockoutUntil = lockoutUntil,
        CreatedAt = createdAt,
        UpdatedAt = updatedAt,
    };

    public static VaultHeader Create(SecretEnvelope password, SecretEnvelope mnemonic, EncryptedPayload payload, DateTime now)
        => From(1, password, mnemonic, payload, 0, null, now, now);

    /// <summary>
    /// A null LockoutUntil makes this lifted comparison false, so a header that was never locked is
    /// not locked out.
    /// </summary>
    public bool IsLockedOut(DateTime now) => LockoutUntil > now;

    public int RemainingLockoutSeconds(DateTime now)
        => IsLockedOut(now) ? (int)Math.Ceiling((LockoutUntil!.Value - now).TotalSeconds) : 0;

    public void RegisterSuccess(DateTime now)
    {
        FailedAttempts = 0;
        LockoutUntil = null;
        UpdatedAt = now;
    }

    /// <summary>记一次失败；上一次锁定已过期时重新计数，满 <see cref="MaxFailedAttempts"/> 次锁定。</summary>
    public void RegisterFailure(DateTime now)
    {
        // With a null LockoutUntil this comparison is false, so the count resets only once a real
        // lockout has expired. For example, five failures lock until now plus 5 minutes, and the
        // first failure after that restarts the count at 1.
        if (LockoutUntil <= now)
        {
            FailedAttempts = 0;
            LockoutUntil = null;
        }

        FailedAttempts++;
        // A failure during an active lockout still counts, and it pushes LockoutUntil out to now
        // plus five minutes again.
        if (FailedAttempts >= MaxFailedAttempts)
            LockoutUntil = now + LockoutDuration;

        UpdatedAt = now;
    }

    public void ReplacePasswordEnvelope(SecretEnvelope envelope, DateTime now)
    {
        PasswordEnvelope = envelope;
        UpdatedAt = now;
    }

    public void ReplaceMnemonicEnvelope(SecretEnvelope envelope, DateTime now)
    {
        MnemonicEnvelope = envelope;
        UpdatedAt = now;
    }

    public void ReplaceEncryptedBlob(EncryptedPayload payload, DateTime now)
    {
        Payload = payload;
        UpdatedAt = now;
    }
}
