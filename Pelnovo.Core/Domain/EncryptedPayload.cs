/*
 * Holds the three Base64 parts of an AES-GCM result as an immutable value. Empty and IsEmpty let
 * callers treat a payload with any missing part as absent.
 */
namespace Pelnovo.Domain;

/// <summary>AES-GCM 密文：随机数、密文与认证标签，均为 Base64。</summary>
public sealed class EncryptedPayload
{
    public EncryptedPayload(string nonce, string cipher, string tag)
    {
        Nonce = nonce;
        Cipher = cipher;
        Tag = tag;
    }

    public static EncryptedPayload Empty { get; } = new(string.Empty, string.Empty, string.Empty);

    public string Nonce { get; }

    public string Cipher { get; }

    public string Tag { get; }

    /// <summary>任一部分为空即视为空。</summary>
    public bool IsEmpty => string.IsNullOrEmpty(Nonce) || string.IsNullOrEmpty(Cipher) || string.IsNullOrEmpty(Tag);
}
