/*
 * Maps each feature code to a tier, a required license bit and a text key, and turns string keys
 * back into codes. Lookups never throw on unregistered codes. Such codes count as Free, need no
 * license bit, and get the "FeaturePoint.Unknown" key. IncludesFeature combines GetFeature with a
 * granted bit mask. IncludesAllFeatures feeds it either the full six-bit mask or zero.
 * LicenseValidator.GetFeatureNames walks AllFeatures and calls GetFeatureKey for each bit set in a
 * mask.
 */
using Pelnovo.Domain.Enums;

namespace App.Invoices;

/// <summary>
/// 功能点目录：功能代码与功能档位、授权功能位、词条键之间的映射。
/// </summary>
public static class FeatureCatalog
{
    public const int ProPageLimit = 10;

    public const int BasicPageLimit = 5;

    /// <summary>
    /// Same six-bit mask as knownFeatureMask in LicenseValidator; the two must change together.
    /// </summary>
    private const int AllFeatureBits = 63;

    /// <summary>
    /// Four codes are Free and five are Premium. FeatureCode.Unknown has no entry, so GetTier
    /// reports it as Free. A new premium code must be added here, or GetTier silently treats it as
    /// Free.
    /// </summary>
    private static readonly IReadOnlyDictionary<FeatureCode, FeatureTier> s_tierByCode = new Dictionary<FeatureCode, FeatureTier>
    {
        [FeatureCode.TrueRedaction] = FeatureTier.Premium,
        [FeatureCode.DiffCompare] = FeatureTier.Premium,
        [FeatureCode.PdfArchive] = FeatureTier.Premium,
        [FeatureCode.BatchRedaction] = FeatureTier.Premium,
        [FeatureCode.InvoiceDedup] = FeatureTier.Premium,
        [FeatureCode.LocalOcr] = FeatureTier.Free,
        [FeatureCode.MergeSplitCompress] = FeatureTier.Free,
        [FeatureCode.PermissionEncrypt] = FeatureTier.Free,
        [FeatureCode.MetadataClean] = FeatureTier.Free,
    };

    /// <summary>
    /// Only the five premium codes need a license bit. Free codes miss this table, so GetFeature
    /// gives them 0 and IncludesFeature allows them under any grant. UnlimitedPages has no feature
    /// code here, so no code needs it.
    /// </summary>
    private static readonly IReadOnlyDictionary<FeatureCode, LicenseFeature> s_featureByCode = new Dictionary<FeatureCode, LicenseFeature>
    {
        [FeatureCode.TrueRedaction] = LicenseFeature.TrueRedaction,
        [FeatureCode.DiffCompare] = LicenseFeature.DiffCompare,
        [FeatureCode.PdfArchive] = LicenseFeature.PdfArchive,
        [FeatureCode.BatchRedaction] = LicenseFeature.BatchRedaction,
        [FeatureCode.InvoiceDedup] = LicenseFeature.InvoiceDedup,
    };

    // Keys are the FeatureCode names plus the view key "Redaction" of the redaction page.
    private static readonly IReadOnlyDictionary<string, FeatureCode> s_codeByKey =
        Enum.GetValues<FeatureCode>().Where(c => c != FeatureCode.Unknown).ToDictionary(c => c.ToString())
            .Append(new KeyValuePair<string, FeatureCode>("Redaction", FeatureCode.TrueRedaction))
            .ToDictionary();

    /// <summary>
    /// The order here sets the order of the keys that GetFeatureNames returns. A LicenseFeature bit
    /// missing from this list never appears in those names, even when it is set in the mask.
    /// </summary>
    public static readonly IReadOnlyList<LicenseFeature> AllFeatures =
    [
        LicenseFeature.TrueRedaction,
        LicenseFeature.DiffCompare,
        LicenseFeature.PdfArchive,
        LicenseFeature.BatchRedaction,
        LicenseFeature.InvoiceDedup,
        LicenseFeature.UnlimitedPages,
    ];

    /// <summary>功能代码所属档位；未登记的视为免费档。</summary>
    public static FeatureTier GetTier(FeatureCode code)
    {
        // Codes with no entry fall back to Free instead of throwing an exception.
        if (!s_tierByCode.TryGetValue(code, out var tier))
            return FeatureTier.Free;

        return tier;
    }

    /// <summary>功能代码是否属于免费档。</summary>
    public static bool IsFreeTier(FeatureCode code) => GetTier(code) == FeatureTier.Free;

    /// <summary>功能代码需要的授权功能位；未登记的不需要任何功能位。</summary>
    public static LicenseFeature GetFeature(FeatureCode code)
    {
        // Unregistered codes return default (0), which IncludesFeature treats as requiring no
        // bits.
        if (!s_featureByCode.TryGetValue(code, out var feature))
            return default;

        return feature;
    }

    /// <summary>由键解析功能代码；无法识别时返回 <see cref="FeatureCode.Unknown"/>。</summary>
    public static FeatureCode ParseKey(string key)
    {
        // A null key is checked first, because TryGetValue on a dictionary throws for a null key.
        if (key is null || !s_codeByKey.TryGetValue(key, out var code))
            return FeatureCode.Unknown;

        // Lookup uses the default string comparer, so it is case-sensitive. For example,
        // "trueredaction" gives Unknown, while both "TrueRedaction" and "Redaction" give
        // TrueRedaction. The string "Unknown" is not a key, so it also ends in Unknown, via the
        // miss path.
        return code;
    }

    /// <summary>授权功能位对应的词条键。</summary>
    public static string GetFeatureKey(LicenseFeature feature) => feature switch
    {
        LicenseFeature.TrueRedaction => "FeaturePoint.TrueRedaction",
        LicenseFeature.DiffCompare => "FeaturePoint.DiffCompare",
        LicenseFeature.PdfArchive => "FeaturePoint.PdfArchive",
        LicenseFeature.BatchRedaction => "FeaturePoint.BatchRedaction",
        LicenseFeature.InvoiceDedup => "FeaturePoint.InvoiceDedup",
        LicenseFeature.UnlimitedPages => "FeaturePoint.UnlimitedPages",
        _ => "FeaturePoint.Unknown",
    };

    /// <summary>功能代码对应的词条键。</summary>
    public static string GetPointKey(FeatureCode code) => code switch
    {
        FeatureCode.TrueRedaction => "FeaturePoint.TrueRedaction",
        FeatureCode.DiffCompare => "FeaturePoint.DiffCompare",
        FeatureCode.PdfArchive => "FeaturePoint.PdfArchive",
        FeatureCode.BatchRedaction => "FeaturePoint.BatchRedaction",
        FeatureCode.InvoiceDedup => "FeaturePoint.InvoiceDedup",
        FeatureCode.LocalOcr => "FeaturePoint.LocalOcr",
        FeatureCode.MergeSplitCompress => "FeaturePoint.MergeSplitCompress",
        FeatureCode.PermissionEncrypt => "FeaturePoint.PermissionEncrypt",
        FeatureCode.MetadataClean => "FeaturePoint.MetadataClean",
        _ => "FeaturePoint.Unknown",
    };

    /// <summary>已授予的功能位是否覆盖该功能代码所需的功能位。</summary>
    public static bool IncludesFeature(FeatureCode code, LicenseFeature granted)
    {
        // Example: for code DiffCompare with granted = TrueRedaction | PdfArchive, (granted &
        // required) is 0, which is not equal to required, so the result is false.
        // IncludesAllFeatures with true passes the full mask, which covers every registered bit.
        // With false it passes 0, so only codes needing no bit pass.
        var required = GetFeature(code);
        // Every required bit must be granted; a code that requires 0 is always allowed.
        return required == 0 || (granted & required) == required;
    }

    /// <summary>按"全部功能 / 无功能"判断该功能代码是否可用。</summary>
    public static bool IncludesAllFeatures(FeatureCode code, bool allGranted)
        => IncludesFeature(code, allGranted ? (LicenseFeature)AllFeatureBits : 0);
}
