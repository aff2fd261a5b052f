using App.Invoices;

namespace Pelnovo.Application.Contracts;

/// <summary>
/// 保密库状态快照 —— 驱动界面上的状态指示。
/// </summary>
public sealed class VaultStatus
{
    /// <summary>保密库当前状态枚举。</summary>
    public VaultState State { get; init; }

    /// <summary>保险柜内已加密保存的文件总数。</summary>
    public int EntryCount { get; init; }

    /// <summary>当前设备已失败的口令尝试次数。</summary>
    public int FailedAttempts { get; init; }

    /// <summary>当前剩余的宽限等待时间（秒），0 表示不受限。</summary>
    public int LockoutSeconds { get; init; }

    /// <summary>当前是否因连续失败被宽限等待锁住。</summary>
    public bool IsLockedOut => LockoutSeconds > 0;

    /// <summary>保密库是否已进入已解锁状态。</summary>
    public bool IsUnlocked => State == VaultState.Unlocked;

    /// <summary>构造一个表示"还没创建保密库"的状态快照。</summary>
    public static VaultStatus NotCreated() => new() { State = VaultState.NotCreated };
}

/// <summary>创建保密库的结果</summary>
public sealed class VaultCreationResult
{
    /// <summary>仅在创建流程返回一次的恢复助记词；调用方必须显示给用户，但不能再次读取。</summary>
    public string Mnemonic { get; init; } = string.Empty;

    /// <summary>创建后的保密库状态快照。</summary>
    public VaultStatus Status { get; init; } = VaultStatus.NotCreated();

    /// <summary>创建操作是否成功。</summary>
    public bool Success { get; init; }

    /// <summary>返回给界面或日志的提示消息。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>构造一个成功创建并附带助记词的结果。</summary>
    public static VaultCreationResult Ok(string mnemonic, VaultStatus status) =>
        new() { Success = true, Mnemonic = mnemonic, Status = status };

    /// <summary>构造一个创建失败结果。</summary>
    public static VaultCreationResult Fail(string message) =>
        new() { Success = false, Message = message };
}

/// <summary>解锁保密库的结果</summary>
public sealed class VaultUnlockResult
{
    /// <summary>解锁操作是否成功。</summary>
    public bool Success { get; init; }

    /// <summary>返回给界面或日志的提示消息。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>解锁结果对应的失败原因分类。</summary>
    public VaultFailureReason Reason { get; init; }

    /// <summary>助记词格式/校验的语义错误，桌面层经它绑定本地化词条。</summary>
    public MnemonicError MnemonicError { get; init; }

    /// <summary>解锁后的保密库状态快照。</summary>
    public VaultStatus Status { get; init; } = VaultStatus.NotCreated();

    /// <summary>失败时服务返回的剩余尝试次数。</summary>
    public int RemainingAttempts { get; init; }

    /// <summary>失败时服务返回的宽限等待时间（秒）。</summary>
    public int LockoutSeconds { get; init; }

    /// <summary>构造一个解锁成功结果。</summary>
    public static VaultUnlockResult Ok(VaultStatus status) =>
        new() { Success = true, Status = status };

    /// <summary>构造一个解锁失败结果；<paramref name="error"/> 携带助记词的语义错误，桌面层据此绑定词条。</summary>
    public static VaultUnlockResult Fail(string message, MnemonicError error, int remaining, int lockoutSeconds, VaultStatus status, VaultFailureReason reason = VaultFailureReason.Credential) =>
        new() { Success = false, Message = message, Reason = reason, MnemonicError = error, RemainingAttempts = remaining, LockoutSeconds = lockoutSeconds, Status = status };
}

/// <summary>保密库里的一个条目（对外视图：永不含明文 PDF 或保护口令）</summary>
public sealed class VaultEntryView
{
    /// <summary>保险柜条目的唯一标识。</summary>
    public Guid Id { get; init; }

    /// <summary>源文件名，供列表展示。</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>保险柜内部保存的源文件路径。</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>该条目的页数。</summary>
    public int PageCount { get; init; }

    /// <summary>条目加入保险柜的时间。</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>备注。</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>对外视图里的遮罩令牌占位值。</summary>
    public string MaskedSecret => "••••••••";

    /// <summary>是否额外保存了所有者口令。</summary>
    public bool HasOwnerSecret { get; init; }

    /// <summary>对外视图里的所有者口令占位值。</summary>
    public string MaskedOwnerSecret => "••••••••";
}

/// <summary>调用方传入的新条目参数（含明文令牌，只进不出）</summary>
public sealed class VaultEntryInput
{
    /// <summary>条目对应文件名。</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>条目对应文件路径。</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>文件打开口令或操作口令。</summary>
    public string Secret { get; init; } = string.Empty;

    /// <summary>所有者口令；空表示不保存。</summary>
    public string OwnerSecret { get; init; } = string.Empty;

    /// <summary>条目备注。</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>文件总页数。</summary>
    public int PageCount { get; init; }
}

/// <summary>保险柜写操作结果（保存 / 改备注 / 删除）</summary>
public sealed class VaultOperationResult
{
    /// <summary>写操作是否成功。</summary>
    public bool Success { get; init; }

    /// <summary>返回给界面或日志的提示消息。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>写操作后的保密库状态快照。</summary>
    public VaultStatus Status { get; init; } = VaultStatus.NotCreated();

    /// <summary>构造一个成功的保险柜写操作结果。</summary>
    public static VaultOperationResult Ok(string message, VaultStatus status) =>
        new() { Success = true, Message = message, Status = status };

    /// <summary>构造一个失败的保险柜写操作结果并附带当前状态快照。</summary>
    public static VaultOperationResult Fail(string message, VaultStatus status) =>
        new() { Success = false, Message = message, Status = status };
}
