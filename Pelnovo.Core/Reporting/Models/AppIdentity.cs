/*
 * Holds this product's fixed identifier constants and checks whether a license's product code
 * belongs to this product, ignoring case and surrounding spaces.
 */
namespace Reporting.Models;

/// <summary>
/// 软件产品身份（唯一来源）。通过它区分授权码属于哪款软件。
/// </summary>
public static class AppIdentity
{
    /// <summary>本软件的授权标识（写入每个激活码，激活时强制校验）。</summary>
    public const string AppCode = "pelnovo";

    /// <summary>产品名称。</summary>
    public const string AppName = "pelnovo";

    /// <summary>产品标识。</summary>
    public const string AppId = "pelnovo";

    /// <summary>判断某激活码的产品标识是否属于本软件。</summary>
    public static bool IsAppCode(string? appCode)
    {
        // A null or blank code is treated as this product's own code, so it matches.
        var v = string.IsNullOrWhiteSpace(appCode) ? AppCode : appCode!.Trim();
        return string.Equals(v, AppCode, StringComparison.OrdinalIgnoreCase);
    }
}
