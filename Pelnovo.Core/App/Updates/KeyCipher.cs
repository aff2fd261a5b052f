/*
 * Derives or generates 32-byte keys and seals byte arrays with AES-GCM, carrying nonce, ciphertext
 * and tag as Base64 strings in an EncryptedPayload. A caller makes a salt with NewSaltBase64 and
 * turns a secret into a key with DeriveKey, or takes random bytes from GenerateKeyBytes, then uses
 * that same key for Encrypt and Decrypt. Encrypt throws on null input, while Decrypt returns null
 * for bad input, malformed Base64 or a failed tag check.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Pelnovo.Domain;

namespace App.Updates;

public sealed class KeyCipher : ICryptoService
{
    public const int DefaultIterationCount = 310_000;
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int KeyLength = 32;
    private const int TagLength = 16;

    public int DefaultIterations { get; } = DefaultIterationCount;

    public string NewSaltBase64()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(SaltLength));
    }

    public byte[] DeriveKey(string secret, string saltBase64, int iterations)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        ArgumentException.ThrowIfNullOrEmpty(saltBase64);

        var salt = Convert.FromBase64String(saltBase64);
        // Zero or negative falls back to 310,000 rounds, so re-deriving the same key needs the
        // same secret, salt and effective count.
        var iterationsToUse = iterations > 0 ? iterations : DefaultIterationCount;
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(secret),
            salt,
            iterationsToUse,
            HashAlgorithmName.SHA256,
            KeyLength);
    }

    public byte[] GenerateKeyBytes()
    {
        return RandomNumberGenerator.GetBytes(KeyLength);
    }

    public EncryptedPayload Encrypt(byte[] key, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);

        // A fresh random nonce per call makes two encryptions of one value differ; GCM output
        // matches the plaintext length.
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var encrypted = new byte[value.Length];
        var tag = new byte[TagLength];

        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(nonce, value, encrypted, tag);

        return new EncryptedPayload(
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(encrypted),
            Convert.ToBase64String(tag));
    }

    public byte[] Decrypt(byte[] key, EncryptedPayload payload)
    {
        if (key is null || payload is null || payload.IsEmpty)
        {
            return null;
        }

        try
        {
            var nonce = Convert.FromBase64String(payload.Nonce);
            var cipher = Convert.FromBase64String(payload.Cipher);
            var tag = Convert.FromBase64String(payload.Tag);

            if (nonce.Length != NonceLength || tag.Length != TagLength)
            {
                return null;
            }

            var plaintext = new byte[cipher.Length];
            using var aes = new AesGcm(key, TagLength);
            // A wrong key or altered cipher, nonce or tag fails the tag check and throws
            // CryptographicException, which the filter below turns into null.
            aes.Decrypt(nonce, cipher, tag, plaintext);
            return plaintext;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
