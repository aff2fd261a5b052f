/*
 * Keeps a password book of per-file secrets encrypted under one random data key that exists only
 * in memory while unlocked. That key is wrapped twice, once under a key derived from the master
 * password and once under one derived from a generated mnemonic, and both envelopes plus the
 * encrypted entry list are saved together as one header through the store. Unlock derives a key
 * from whichever secret is given, unwraps the data key, then decrypts and deserializes the
 * entries, and only after all of that succeeds are header, key and list cached. Lock and
 * DestroyVault zero the key and clear all three fields, and every public member runs under one
 * lock, with each change to entries or envelopes rewriting the whole header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using A;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain;

namespace App.Invoices;

/// <summary>
/// 本地加密密码簿服务。
/// 数据库密钥只存在于解锁后的内存；落盘仅保留外层加密的密文与防爆破元数据，
/// 任何主密码、助记密码或记录密码本身永不写盘。
/// </summary>
public sealed class VaultService : IVaultService
{
    public const int MinPasswordLength = 8;

    /// <summary>
    /// The same options serialize and deserialize EntryRecord lists, so stored property names are
    /// camelCase; changing the policy would stop names already on disk from matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly IVaultStore dataFile;
    private readonly ICryptoService crypto;
    /// <summary>
    /// Guards meta, dbKey and entries together; AddEntry and DeleteEntry call GetStatus while
    /// holding it, which works because Monitor locks are re-entrant.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Header cache, filled lazily by GetStatus or Unlock and cleared by LockCore so the next call
    /// reloads from the store.
    /// </summary>
    private VaultHeader? meta;
    /// <summary>
    /// The unwrapped data key; dbKey and entries both non-null is what every method treats as
    /// unlocked.
    /// </summary>
    private byte[]? dbKey;
    private List<VaultEntry>? entries;

    public VaultService(IVaultStore dataFile, ICryptoService crypto)
    {
        this.dataFile = dataFile;
        this.crypto = crypto;
    }

    /// <summary>
    /// Three checks: not null or whitespace, trimmed length at least 8, and at least two distinct
    /// characters; "aaaaaaaa" fails the last, and " abcdefg " fails the length check with 7
    /// characters after trimming.
    /// </summary>
    public static bool IsValidMasterPassword(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && value.Trim().Length >= MinPasswordLength
               && value.Distinct().Count() > 1;
    }

    public VaultStatus GetStatus()
    {
        lock (gate)
        {
            // If the file is gone while a key is still held, the in-memory state is dropped so
            // status and storage agree.
            if (!dataFile.Exists)
            {
                if (dbKey is not null)
                {
                    LockCore();
                }

                return VaultStatus.NotCreated();
            }

            if (dbKey is not null && entries is not null)
            {
                return AsUnlocked();
            }

            // A null from Load means there is no readable header, which is reported the same as a
            // missing file.
            var current = meta ??= dataFile.Load();
            if (current is null)
            {
                return VaultStatus.NotCreated();
            }

            var now = DateTime.Now;
            return new VaultStatus
            {
                State = VaultState.Locked,
                FailedAttempts = current.FailedAttempts,
                LockoutSeconds = current.RemainingLockoutSeconds(now)
            };
        }
    }

    public VaultCreationResult Create(string masterPassword)
    {
        lock (gate)
        {
            if (dataFile.Exists)
            {
                return VaultCreationResult.Fail("本机已存在密码簿。");
            }

            if (!IsValidMasterPassword(masterPassword))
            {
                return VaultCreationResult.Fail("主密码至少 8 位，且不能是同一个字符重复。");
            }

            var now = DateTime.Now;
            // Generated before the try so the catch can zero it when saving fails.
            var key = crypto.GenerateKeyBytes();
            try
            {
                var mnemonic = MnemonicWords.GenerateMnemonic();
                // Both envelopes wrap the same key, and the payload starts as an encrypted empty
                // JSON array, so either secret opens a vault with zero entries.
                var created = VaultHeader.Create(
                    WrapDataKey(masterPassword, key, isMnemonic: false),
                    WrapDataKey(mnemonic, key, isMnemonic: true),
                    crypto.Encrypt(key, Serialize(Array.Empty<VaultEntry>())),
                    now);
                dataFile.Save(created);

                // The cache is set only after Save returns, so a failed write leaves the service
                // locked.
                meta = created;
                dbKey = key;
                entries = new List<VaultEntry>();
                return VaultCreationResult.Ok(mnemonic, AsUnlocked());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                CryptographicOperations.ZeroMemory(key);
                return VaultCreationResult.Fail("无法写入密码簿文件，请检查磁盘权限与剩余空间。");
            }
        }
    }

    public VaultUnlockResult Unlock(string secret, VaultUnlockMode mode)
    {
        lock (gate)
        {
            // The lockout check runs before any key derivation, so while locked out no attempt is
            // evaluated and the failure count is not touched.
            var current = meta ??= dataFile.Load();
            if (current is null)
            {
                return VaultUnlockResult.Fail("本机还没有密码簿。", MnemonicError.None, 0, 0,
                    VaultStatus.NotCreated(), VaultFailureReason.NotCreated);
            }

            var now = DateTime.Now;
            if (current.IsLockedOut(now))
            {
                return VaultUnlockResult.Fail("尝试次数过多，请稍后再试。",
                    MnemonicError.None, 0, current.RemainingLockoutSeconds(now),
                    CreateLockedStatus(current, now), VaultFailureReason.LockedOut);
            }

            string normalized;
            if (mode == VaultUnlockMode.Mnemonic)
            {
                // A malformed mnemonic is rejected before derivation and is not counted as a
                // failed attempt; the MnemonicError says which check failed.
                if (!MnemonicWords.TryParseMnemonic(secret, out normalized, out var rejection))
                {
                    return VaultUnlockResult.Fail("助记密码格式不正确。", rejection, RemainingAttempts(current), 0,
                        CreateLockedStatus(current, now), VaultFailureReason.Format);
                }
            }
            else
            {
                // Only null or empty is rejected here; a whitespace-only password goes on to
                // derivation and counts as a failure if wrong.
                if (string.IsNullOrEmpty(secret))
                {
                    return VaultUnlockResult.Fail("请输入主密码。", MnemonicError.None, RemainingAttempts(current), 0,
                        CreateLockedStatus(current, now), VaultFailureReason.Empty);
                }

                // WrapDataKey applies the same NFC normalization, so the same typed password
                // derives the same key whether it was composed or decomposed.
                normalized = NormalizePassword(secret, isMnemonic: false);
            }

            var envelope = mode == VaultUnlockMode.Mnemonic ? current.MnemonicEnvelope : current.PasswordEnvelope;
            // For a mnemonic, normalized is the single-space form that NormalizePassword also
            // produced at wrap time. A null key, from a wrong secret or an unusable envelope, is
            // the only path that registers a failure.
            var key = UnwrapDataKey(envelope, normalized);
            if (key is null)
            {
                return RegisterFailure(current, now, MnemonicError.None);
            }

            // A key that unwraps but cannot open the payload is reported as Corrupted; the key is
            // zeroed and the failure count stays as it was.
            var loaded = LoadEntries(current, key);
            if (loaded is null)
            {
                CryptographicOperations.ZeroMemory(key);
                return VaultUnlockResult.Fail(VaultCorruptedMessage, MnemonicError.None,
                    RemainingAttempts(current), 0, CreateLockedStatus(current, now), VaultFailureReason.Corrupted);
            }

            // The save result is not checked here, so unlock still completes if writing the header
            // fails.
            current.RegisterSuccess(now);
            PersistMeta(current);

            meta = current;
            dbKey = key;
            entries = loaded;
            return VaultUnlockResult.Ok(AsUnlocked());
        }
    }

    public void Lock()
    {
        lock (gate)
        {
            LockCore();
        }
    }

    public VaultOperationResult AddEntry(VaultEntryInput input)
    {
        lock (gate)
        {
            // Both fields are required because the entry is added to the list and the list is
            // re-encrypted with the key.
            if (dbKey is null || entries is null)
            {
                return VaultOperationResult.Fail("请先解锁密码簿。", GetStatus());
            }

            if (string.IsNullOrEmpty(input.Secret))
            {
                return VaultOperationResult.Fail("密码不能为空。", AsUnlocked());
            }

            var now = DateTime.Now;
            var entry = VaultEntry.Create(input.FileName, input.FilePath, input.PageCount, input.Secret, now,
                input.Note, input.OwnerSecret);

            // 同一 PDF 再次保存时覆盖原记录（保留原始 Id），避免重复堆积同一文件的记录。
            var existing = entries.FindIndex(stored =>
                !string.IsNullOrEmpty(input.FilePath)
                && string.Equals(stored.FilePath, input.FilePath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(stored.FileName, input.FileName, StringComparison.OrdinalIgnoreCase));
            // A match needs a non-empty input path and equal path and file name ignoring case; the
            // replacement keeps the stored Id but takes the new CreatedAt, so it moves to the top
            // of search results.
            if (existing >= 0)
            {
                var replacement = entry.Copy();
                replacement.Id = entries[existing].Id;
                entries[existing] = replacement;
            }
            else
            {
                entries.Add(entry);
            }

            // The whole list is re-encrypted and the header rewritten; on failure the in-memory
            // list still holds the change.
            return PersistEntries(now)
                ? VaultOperationResult.Ok("已保存到本地密码簿。", AsUnlocked())
                : VaultOperationResult.Fail("密码簿写入失败，请检查磁盘权限。", AsUnlocked());
        }
    }

    public IReadOnlyList<VaultEntryView> SearchEntries(string? keyword)
    {
        lock (gate)
        {
            if (entries is null)
            {
                return Array.Empty<VaultEntryView>();
            }

            // Newest first; views carry no secrets, so searching never looks at passwords.
            var views = entries
                .OrderByDescending(entry => entry.CreatedAt)
                .Select(AsView);
            // A null or blank keyword returns every entry; otherwise a case-insensitive substring
            // match in name, path or note is enough.
            var trimmed = keyword?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return views.ToList();
            }

            return views.Where(view =>
                Contains(view.FileName, trimmed)
                || Contains(view.FilePath, trimmed)
                || Contains(view.Note, trimmed)).ToList();
        }
    }

    public string? GetEntryPassword(Guid id)
    {
        lock (gate)
        {
            if (entries is null)
            {
                return null;
            }

            // Null when locked or when the id is unknown.
            return entries.FirstOrDefault(entry => entry.Id == id)?.Secret;
        }
    }

    public string? GetEntryOwnerSecret(Guid id)
    {
        lock (gate)
        {
            if (entries is null)
            {
                return null;
            }

            var ownerSecret = entries.FirstOrDefault(entry => entry.Id == id)?.OwnerSecret;
            // An empty owner secret is reported as null.
            return string.IsNullOrEmpty(ownerSecret) ? null : ownerSecret;
        }
    }

    public VaultOperationResult DeleteEntry(Guid id)
    {
        lock (gate)
        {
            if (dbKey is null || entries is null)
            {
                return VaultOperationResult.Fail("请先解锁密码簿。", GetStatus());
            }

            // Every entry with this id is removed; zero removed means nothing is written.
            var removed = entries.RemoveAll(entry => entry.Id == id);
            if (removed == 0)
            {
                return VaultOperationResult.Fail("该记录已不存在。", AsUnlocked());
            }

            return PersistEntries(DateTime.Now)
                ? VaultOperationResult.Ok("记录已删除。", AsUnlocked())
                : VaultOperationResult.Fail("密码簿写入失败，请检查磁盘权限。", AsUnlocked());
        }
    }

    public VaultCreationResult ChangeMasterPassword(string newPassword)
    {
        lock (gate)
        {
            // meta is required as well because the new envelope is written into it.
            if (dbKey is null || meta is null)
            {
                return VaultCreationResult.Fail("请先解锁密码簿。");
            }

            if (!IsValidMasterPassword(newPassword))
            {
                return VaultCreationResult.Fail("主密码至少 8 位，且不能是同一个字符重复。");
            }

            var now = DateTime.Now;
            // Only the password envelope changes; the data key, payload and mnemonic envelope
            // stay, so entries need no re-encryption and the current mnemonic still opens the
            // vault.
            meta.ReplacePasswordEnvelope(WrapDataKey(newPassword, dbKey, isMnemonic: false), now);
            return PersistMeta(meta)
                ? VaultCreationResult.Ok(string.Empty, AsUnlocked())
                : VaultCreationResult.Fail("密码簿写入失败，请检查磁盘权限。");
        }
    }

    public VaultCreationResult RotateMnemonic()
    {
        lock (gate)
        {
            if (dbKey is null || meta is null)
            {
                return VaultCreationResult.Fail("请先解锁密码簿。");
            }

            var now = DateTime.Now;
            // Once saved, the previous mnemonic no longer unwraps the key; the new one is returned
            // only in the result.
            var mnemonic = MnemonicWords.GenerateMnemonic();
            meta.ReplaceMnemonicEnvelope(WrapDataKey(mnemonic, dbKey, isMnemonic: true), now);
            return PersistMeta(meta)
                ? VaultCreationResult.Ok(mnemonic, AsUnlocked())
                : VaultCreationResult.Fail("密码簿写入失败，请检查磁盘权限。");
        }
    }

    public void DestroyVault()
    {
        lock (gate)
        {
            // The stored file is deleted before the in-memory key is cleared.
            dataFile.Delete();
            LockCore();
        }
    }

    /// <summary>
    /// Each wrap gets a fresh salt, and the iteration count is stored in the envelope so unwrapping
    /// uses the count in force when it was wrapped. The derived key is zeroed in finally.
    /// </summary>
    private SecretEnvelope WrapDataKey(string secret, byte[] key, bool isMnemonic)
    {
        var salt = crypto.NewSaltBase64();
        var iterations = crypto.DefaultIterations;
        var master = crypto.DeriveKey(NormalizePassword(secret, isMnemonic), salt, iterations);
        try
        {
            return new SecretEnvelope(salt, iterations, crypto.Encrypt(master, key));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(master);
        }
    }

    private byte[]? UnwrapDataKey(SecretEnvelope envelope, string normalized)
    {
        // A missing salt or empty wrapped key is treated like a wrong secret, so Unlock counts it
        // as a failed attempt.
        if (string.IsNullOrEmpty(envelope.Salt) || envelope.WrappedKey.IsEmpty)
        {
            return null;
        }

        byte[] master;
        try
        {
            // A FormatException from derivation is turned into a null key rather than propagating.
            master = crypto.DeriveKey(normalized, envelope.Salt!, envelope.Iterations);
        }
        catch (FormatException)
        {
            return null;
        }

        try
        {
            var key = crypto.Decrypt(master, envelope.WrappedKey);
            // Only a 32-byte result is accepted; a null or any other length yields null.
            return key is { Length: 32 } ? key : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(master);
        }
    }

    private List<VaultEntry>? LoadEntries(VaultHeader current, byte[] key)
    {
        // The plaintext JSON is zeroed in finally after deserializing; a JSON null becomes an
        // empty list.
        var json = crypto.Decrypt(key, current.Payload);
        if (json is null)
        {
            return null;
        }

        try
        {
            var records = JsonSerializer.Deserialize<List<EntryRecord>>(json, JsonOptions) ?? new List<EntryRecord>();
            return records.Select(AsEntry).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    private bool PersistEntries(DateTime now)
    {
        if (dbKey is null || entries is null || meta is null)
        {
            return false;
        }

        // The entire list is re-encrypted under the unchanged data key, and the header is then
        // saved.
        meta.ReplaceEncryptedBlob(crypto.Encrypt(dbKey, Serialize(entries)), now);
        return PersistMeta(meta);
    }

    private VaultUnlockResult RegisterFailure(VaultHeader current, DateTime now, MnemonicError rejection)
    {
        // The failure is recorded on the header and saved before the result is built, so the
        // remaining attempts and lockout seconds reflect this attempt.
        current.RegisterFailure(now);
        PersistMeta(current);
        return VaultUnlockResult.Fail(MasterPasswordRejectedMessage, rejection, RemainingAttempts(current),
            current.RemainingLockoutSeconds(now), CreateLockedStatus(current, now),
            VaultFailureReason.Credential);
    }

    /// <summary>
    /// Only I/O and access errors become false; any other exception propagates to the caller.
    /// </summary>
    private bool PersistMeta(VaultHeader current)
    {
        try
        {
            dataFile.Save(current);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The key array is zeroed in place before the reference is dropped.
    /// </summary>
    private void LockCore()
    {
        if (dbKey is not null)
        {
            CryptographicOperations.ZeroMemory(dbKey);
        }

        dbKey = null;
        entries = null;
        meta = null;
    }

    private VaultStatus AsUnlocked()
    {
        return new VaultStatus { State = VaultState.Unlocked, EntryCount = entries?.Count ?? 0 };
    }

    private static VaultStatus CreateLockedStatus(VaultHeader current, DateTime now)
    {
        return new VaultStatus
        {
            State = VaultState.Locked,
            FailedAttempts = current.FailedAttempts,
            LockoutSeconds = current.RemainingLockoutSeconds(now)
        };
    }

    private const string MasterPasswordRejectedMessage = "主密码或助记密码不正确。";
    private const string VaultCorruptedMessage = "密码簿数据已损坏或被外部修改，无法解开。";

    /// <summary>
    /// Clamped at zero: with a limit of 5 and 7 recorded failures it returns 0, not -2.
    /// </summary>
    private static int RemainingAttempts(VaultHeader current)
    {
        return Math.Max(0, VaultHeader.MaxFailedAttempts - current.FailedAttempts);
    }

    /// <summary>
    /// Secret and OwnerSecret are left out; callers see only HasOwnerSecret and fetch secrets by
    /// id.
    /// </summary>
    private static VaultEntryView AsView(VaultEntry entry)
    {
        return new VaultEntryView
        {
            Id = entry.Id,
            FileName = entry.FileName,
            FilePath = entry.FilePath,
            PageCount = entry.PageCount,
            CreatedAt = entry.CreatedAt,
            HasOwnerSecret = entry.HasOwnerSecret,
            Note = entry.Note
        };
    }

    private static bool Contains(string? text, string keyword)
    {
        return !string.IsNullOrEmpty(text) && text.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    // 仅做输入侧规范化。
    // 主密码做 NFC 规范化（兼容不同输入法下 é 等组合字符的编码差异）；
    // 助记密码能解析时统一为单个空格分隔的形式，否则仅去除首尾空白。
    private static string NormalizePassword(string value, bool isMnemonic)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (isMnemonic)
        {
            // A parseable mnemonic becomes its single-space form, so comma- or run-together input
            // wraps to the same key; anything else is only trimmed.
            return MnemonicWords.TryParseMnemonic(value, out var mnemonic, out _) ? mnemonic : value.Trim();
        }

        return value.Normalize(NormalizationForm.FormC);
    }

    private static byte[] Serialize(IReadOnlyList<VaultEntry> source)
    {
        return JsonSerializer.SerializeToUtf8Bytes(source.Select(AsRecord).ToList(), JsonOptions);
    }

    /// <summary>
    /// A stored empty Guid gets a new Id on each load, and null strings become empty.
    /// </summary>
    private static VaultEntry AsEntry(EntryRecord record)
    {
        return new VaultEntry(record.Id == Guid.Empty ? Guid.NewGuid() : record.Id,
            record.FileName ?? string.Empty,
            record.FilePath ?? string.Empty,
            record.PageCount,
            record.CreatedAt,
            record.Secret ?? string.Empty,
            record.Note ?? string.Empty,
            record.OwnerSecret ?? string.Empty);
    }

    private static EntryRecord AsRecord(VaultEntry entry)
    {
        return new EntryRecord
        {
            Id = entry.Id,
            FileName = entry.FileName,
            FilePath = entry.FilePath,
            PageCount = entry.PageCount,
            CreatedAt = entry.CreatedAt,
            Secret = entry.Secret,
            OwnerSecret = entry.OwnerSecret,
            Note = entry.Note
        };
    }

    /// <summary>
    /// JSON shape of one stored entry; all fields have setters so the serializer can fill them.
    /// </summary>
    private sealed class EntryRecord
    {
        public Guid Id { get; set; }

        public string? FileName { get; set; }

        public string? FilePath { get; set; }

        public int PageCount { get; set; }

        public DateTime CreatedAt { get; set; }

        public string? Secret { get; set; }

        public string? OwnerSecret { get; set; }

        public string? Note { get; set; }
    }
}
