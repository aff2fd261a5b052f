/*
 * Accepts an activation code only when its RSA signature verifies over the decoded payload bytes
 * and the payload matches this app, this machine and the current time window. Any problem with
 * format, Base64, signature or JSON collapses into one InvalidCode result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using App.Updates;
using Pelnovo.Domain.ValueObjects;
using Reporting.Models;

namespace App.Invoices;

/// <summary>
/// 激活码校验。激活码形如 "DSK1:" + Base64(载荷 JSON) + "." + Base64(签名)，
/// 签名为载荷字节的 RSA-SHA256（PKCS#1 v1.5），用 <see cref="LicenseKeys"/> 的公钥验证。
/// </summary>
public sealed class LicenseCodeValidator
{
    private const string Prefix = "DSK1:";

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>依次检查：空码、签名、所属软件、机器码、生效时间、到期时间。</summary>
    public LicenseValidationResult Validate(string licenseCode, string machineCode, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(licenseCode))
            return LicenseValidationResult.EmptyCode();

        // Surrounding whitespace is trimmed, so a pasted code with a trailing newline still
        // parses.
        var payload = ReadSignedPayload(licenseCode.Trim());
        if (payload is null)
            return LicenseValidationResult.InvalidCode();

        if (!AppIdentity.IsAppCode(payload.AppCode))
            return LicenseValidationResult.WrongApplication();

        // Case is ignored, so an uppercase machine code matches a lowercase one in the payload.
        if (!string.Equals(payload.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase))
            return LicenseValidationResult.WrongMachine();

        // Both ends of the window are inclusive: a time equal to StartTime or to ExpireTime is
        // accepted.
        if (now < payload.StartTime)
            return LicenseValidationResult.NotYetValid(payload.StartTime);

        if (now > payload.ExpireTime)
            return LicenseValidationResult.Expired();

        return LicenseValidationResult.Success(payload);
    }

    /// <summary>格式不对、签名不符或载荷无法解析时为 null。</summary>
    private static LicensePayload? ReadSignedPayload(string code)
    {
        // A missing prefix gives zero parts. Base64 never contains '.', so a well-formed code
        // splits into exactly a payload and a signature; three segments fail.
        var parts = code.StartsWith(Prefix, StringComparison.Ordinal) ? code[Prefix.Length..].Split('.') : [];
        if (parts.Length != 2)
            return null;

        try
        {
            var data = Convert.FromBase64String(parts[0]);
            var signature = Convert.FromBase64String(parts[1]);
            // Only the modulus and exponent are set, so this key can verify signatures but cannot
            // sign.
            using var rsa = RSA.Create(new RSAParameters
            {
                Modulus = Convert.FromBase64String(LicenseKeys.Modulus),
                Exponent = Convert.FromBase64String(LicenseKeys.Exponent),
            });
            // JSON is parsed only after the signature holds. Web defaults read camelCase names
            // case-insensitively, and a literal null payload also yields null.
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? JsonSerializer.Deserialize<LicensePayload>(data, SerializerOptions)
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }
}
