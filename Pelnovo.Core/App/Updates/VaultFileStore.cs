/*
 * Stores a VaultHeader as indented camelCase JSON at one file path, by default under the roaming
 * application-data folder, and reads it back. Save maps the domain header into the private record
 * classes, writes them to a .tmp file and then moves that file over the target. Load does the
 * reverse mapping and returns null when the file is absent, unreadable or malformed. A missing
 * section in the JSON becomes an empty envelope or payload, so a partly filled file still yields a
 * header.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelnovo.Domain;

namespace App.Updates;

public sealed class VaultFileStore : IVaultStore
{
    /// <summary>
    /// Null properties are left out when writing. When reading, a missing property keeps the
    /// record's default, so a file without a version key loads as Version 1.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string vaultPath;

    public VaultFileStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pelnovo",
            "vault.json"))
    {
    }

    public VaultFileStore(string path)
    {
        this.vaultPath = path;
    }

    public bool Exists => File.Exists(this.vaultPath);

    public VaultHeader? Load()
    {
        if (!File.Exists(this.vaultPath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(this.vaultPath);
            // A JSON body that is the literal null deserializes to null and is reported as no
            // vault, just like a missing file.
            var record = JsonSerializer.Deserialize<VaultRecord>(json, SerializerOptions);
            if (record is null)
            {
                return null;
            }

            return VaultHeader.From(
                record.Version,
                FromRecord(record.Password),
                FromRecord(record.Mnemonic),
                FromRecord(record.Payload),
                record.FailedAttempts,
                record.LockoutUntil,
                record.CreatedAt,
                record.UpdatedAt);
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException or UnauthorizedAccessException)
        {
            // Only I/O, access, JSON and format errors are mapped to null here; any other
            // exception propagates to the caller.
            return null;
        }
    }

    public void Save(VaultHeader vault)
    {
        ArgumentNullException.ThrowIfNull(vault);

        var record = new VaultRecord
        {
            Version = vault.Version,
            Password = ToRecord(vault.PasswordEnvelope),
            Mnemonic = ToRecord(vault.MnemonicEnvelope),
            Payload = ToRecord(vault.Payload),
            FailedAttempts = vault.FailedAttempts,
            LockoutUntil = vault.LockoutUntil,
            CreatedAt = vault.CreatedAt,
            UpdatedAt = vault.UpdatedAt
        };

        var directory = Path.GetDirectoryName(this.vaultPath);
        // A bare file name has an empty directory part, so directory creation is skipped for it.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // If writing the temporary file throws, the move never runs and the existing vault file is
        // left as it was.
        var tempPath = this.vaultPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(record, SerializerOptions));
        File.Move(tempPath, this.vaultPath, overwrite: true);
    }

    public void Delete()
    {
        if (File.Exists(this.vaultPath))
        {
            File.Delete(this.vaultPath);
        }
    }

    private static SecretEnvelope FromRecord(KeyDerivation record)
    {
        if (record is null)
        {
            // A missing section becomes an empty salt, zero iterations and an empty payload, which
            // EncryptedPayload.IsEmpty reports as empty.
            return new SecretEnvelope(string.Empty, 0, EncryptedPayload.Empty);
        }

        return new SecretEnvelope(record.Salt ?? string.Empty, record.Iterations, FromRecord(record.WrappedKey));
    }

    private static KeyDerivation ToRecord(SecretEnvelope envelope)
    {
        return new KeyDerivation
        {
            Salt = envelope.Salt,
            Iterations = envelope.Iterations,
            WrappedKey = ToRecord(envelope.WrappedKey)
        };
    }

    private static EncryptedPayload FromRecord(AesGcmEnvelope record)
    {
        // Null parts are turned into empty strings, so a payload with a missing nonce, cipher or
        // tag reads back with IsEmpty true.
        return record is null
            ? EncryptedPayload.Empty
            : new EncryptedPayload(record.Nonce ?? string.Empty, record.Cipher ?? string.Empty, record.Tag ?? string.Empty);
    }

    private static AesGcmEnvelope ToRecord(EncryptedPayload payload)
    {
        return new AesGcmEnvelope
        {
            Nonce = payload.Nonce,
            Cipher = payload.Cipher,
            Tag = payload.Tag
        };
    }

    /// <summary>
    /// This class mirrors the JSON layout on disk and is kept apart from the domain types. Its
    /// property names, converted to camelCase, are the file's keys.
    /// </summary>
    private sealed class VaultRecord
    {
        public int Version { get; set; } = 1;
        public KeyDerivation Password { get; set; }
        public KeyDerivation Mnemonic { get; set; }
        public AesGcmEnvelope Payload { get; set; }
        public int FailedAttempts { get; set; }
        public DateTime? LockoutUntil { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    private sealed class KeyDerivation
    {
        public string Salt { get; set; }
        public int Iterations { get; set; }
        public AesGcmEnvelope WrappedKey { get; set; }
    }

    private sealed class AesGcmEnvelope
    {
        public string Nonce { get; set; }
        public string Cipher { get; set; }
        public string Tag { get; set; }
    }
}
