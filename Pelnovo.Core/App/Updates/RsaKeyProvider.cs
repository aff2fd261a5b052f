/*
 * Builds an RSA public key from base64 modulus and exponent constants; each call returns a new RSA
 * instance holding only public parameters, so it can verify signatures but not create them.
 */
using System.Security.Cryptography;

namespace App.Updates;

/// <summary>
/// 内置的 RSA 公钥，供校验更新包签名使用。
/// </summary>
internal static class RsaKeyProvider
{
    private const string ModulusBase64 =
        "8P06D/jtIvjAtEnvaFrNcS76KdjJnn6gVfICmftQAoj2sw7m2s23dDdsalmGP8+hyBbQc0VYMiahDlFnRoKi4Z51" +
        "KzpN9OCEkWINpH/JSGscNj13PG/4BpuaOcVH9DxNy17caEOb5SvQWy6H9i+oFNoDwfWjzdbd93a08xgvt5u9M0FA" +
        "52SE81aO7INHpJ/4CZgB7hysKV6TtTHyVGGPPhA4celDusB03C54EIzTuhKVMvxTWPlowQlCi+bjbai5A/9laqtx" +
        "5DGptsExv8R3gOkwtHqqxnotZcyTR3Gyx4mWSgmqpv2hFvG5uR0xE+IOkxRARUmn8Ao+YR2F0pcY6Q==";

    private const string ExponentBase64 = "AQAB";

    public static RSA CreateRsaKey()
    {
        // The caller owns the returned instance and should dispose it; FromBase64String throws
        // FormatException if a constant is not valid base64.
        return RSA.Create(new RSAParameters
        {
            Modulus = Convert.FromBase64String(ModulusBase64),
            Exponent = Convert.FromBase64String(ExponentBase64),
        });
    }
}
