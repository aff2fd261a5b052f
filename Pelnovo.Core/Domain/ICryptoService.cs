/*
 * Declares the vault's crypto operations: generating random salts and keys, deriving a key from a
 * secret, a salt and an iteration count, and AES-GCM encryption into an EncryptedPayload and back.
 */
namespace Pelnovo.Domain;

/// <summary>密码簿的密钥派生与 AES-GCM 加解密。</summary>
public interface ICryptoService
{
    public int DefaultIterations { get; }

    public string NewSaltBase64();

    public byte[] DeriveKey(string secret, string saltBase64, int iterations);

    public byte[] GenerateKeyBytes();

    public EncryptedPayload Encrypt(byte[] key, byte[] value);

    /// <summary>密钥不对或密文被改动时为 null。</summary>
    public byte[]? Decrypt(byte[] key, EncryptedPayload payload);
}
