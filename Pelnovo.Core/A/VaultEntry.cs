/*
 * Holds one vault record with its plaintext secrets; every property except Id is fixed at
 * construction. Create assigns a fresh Guid, while Copy repeats every value, Id included.
 */
namespace A;

/// <summary>密码簿里的一条记录（含明文口令，只在解锁后的内存中）。</summary>
public sealed class VaultEntry
{
    public VaultEntry(Guid id, string fileName, string filePath, int pageCount, DateTime createdAt, string secret, string note,
        string ownerSecret)
    {
        Id = id;
        FileName = fileName;
        FilePath = filePath;
        PageCount = pageCount;
        CreatedAt = createdAt;
        Secret = secret;
        Note = note;
        OwnerSecret = ownerSecret;
    }

    public Guid Id { get; set; }

    public string FileName { get; }

    public string FilePath { get; }

    public int PageCount { get; }

    public DateTime CreatedAt { get; }

    public string Secret { get; }

    public string Note { get; }

    public string OwnerSecret { get; }

    /// <summary>
    /// A null or empty owner secret counts as absent.
    /// </summary>
    public bool HasOwnerSecret => !string.IsNullOrEmpty(OwnerSecret);

    /// <summary>
    /// Here secret comes before now, unlike the constructor, which takes createdAt before secret.
    /// </summary>
    public static VaultEntry Create(string fileName, string filePath, int pageCount, string secret, DateTime now, string note,
        string ownerSecret) => new(Guid.NewGuid(), fileName, filePath, pageCount, now, secret, note, ownerSecret);

    public VaultEntry Copy() => new(Id, FileName, FilePath, PageCount, CreatedAt, Secret, Note, OwnerSecret);
}
