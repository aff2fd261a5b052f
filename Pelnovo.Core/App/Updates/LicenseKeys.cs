namespace App.Updates;

/// <summary>
/// 客户端验签用的 RSA 公钥。
/// </summary>
public static class LicenseKeys
{
    /// <summary>
    /// Modulus（RSA-2048，Base64）。
    /// </summary>
    public const string Modulus =
        "160HN43TUTX0iI8rJlDzU0s6JfmDsyDLyadeStf67ZmC2zqm7Qj4XhpmhHPKEaIKFrE3A2nkszRCnFmmP4Nr3Y9RMNWJb3tyd6msVgap/txEUGvjRrnWtQ375nDk2ooZKmLRVJweIQyO1/eI+scX4HpRBtJPPauI08h7N46vLOx6HfdQaGZCzFjWiq/GsXbhp9sjDhxJj/kWzGmUs8lKhUTkPqGIi1gvqSEVWtv8hMq+yfyzp8vrffoxrp7QxB8uGGgjotJ597R4wPDEpOmMmOUKQNrmTzVRr33udL68IgsvSJnWV0iDBI7iti6G0PTCejgtY5HAAwTHkCbBLEZbbQ==";

    /// <summary>常见 65537（Base64）。</summary>
    public const string Exponent = "AQAB";
}
