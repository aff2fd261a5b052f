/*
 * Immutable holder that pairs the key-derivation inputs with the wrapped key. VaultFileStore maps
 * it to and from its KeyDerivation record.
 */
namespace Pelnovo.Domain;

/// <summary>用口令派生密钥（盐 + 迭代次数）包裹的数据密钥。</summary>
public sealed class SecretEnvelope
{
    public SecretEnvelope(string salt, int iterations, EncryptedPayload wrappedKey)
    {
        Salt = salt;
        Iterations = iterations;
        WrappedKey = wrappedKey;
    }

    public string Salt { get; }

    public int Iterations { get; }

    public EncryptedPayload WrappedKey { get; }
}
