/*
 * Pins how the feature catalog maps codes to tiers and licence bits, and how it parses stored
 * feature keys.
 */
using App.Invoices;
using Pelnovo.Domain.Enums;

namespace Pelnovo.Tests;

public class FeatureCatalogTests
{
    [Fact]
    public void ParseKey_ReadsCodeNamesAndTheRedactionViewKey()
    {
        foreach (var code in Enum.GetValues<FeatureCode>().Where(c => c != FeatureCode.Unknown))
            Assert.Equal(code, FeatureCatalog.ParseKey(code.ToString()));

        // "Redaction" is an extra alias for TrueRedaction. Matching is case-sensitive, the name
        // "Unknown" maps to Unknown, and null gives Unknown instead of throwing.
        Assert.Equal(FeatureCode.TrueRedaction, FeatureCatalog.ParseKey("Redaction"));
        Assert.Equal(FeatureCode.Unknown, FeatureCatalog.ParseKey("Unknown"));
        Assert.Equal(FeatureCode.Unknown, FeatureCatalog.ParseKey("redaction"));
        Assert.Equal(FeatureCode.Unknown, FeatureCatalog.ParseKey(null!));
    }

    [Fact]
    public void PremiumCodes_NeedTheirOwnBit_FreeCodesNeedNone()
    {
        foreach (var code in Enum.GetValues<FeatureCode>())
        {
            var bit = FeatureCatalog.GetFeature(code);
            var premium = FeatureCatalog.GetTier(code) == FeatureTier.Premium;
            // A code is premium exactly when it has a non-zero bit. A free code is included even
            // with no licence features, a premium one only when its own bit is set, and
            // IncludesAllFeatures with true grants every code.
            Assert.Equal(premium, bit != LicenseFeature.None);
            Assert.Equal(!premium, FeatureCatalog.IncludesFeature(code, LicenseFeature.None));
            Assert.Equal(!premium, FeatureCatalog.IncludesFeature(code, LicenseFeature.All & ~bit));
            Assert.True(FeatureCatalog.IncludesFeature(code, bit));
            Assert.True(FeatureCatalog.IncludesAllFeatures(code, true));
            Assert.Equal(!premium, FeatureCatalog.IncludesAllFeatures(code, false));
        }

        Assert.Equal(FeatureTier.Premium, FeatureCatalog.GetTier(FeatureCode.TrueRedaction));
        Assert.True(FeatureCatalog.IsFreeTier(FeatureCode.MergeSplitCompress));
        Assert.Equal(LicenseFeature.All, FeatureCatalog.AllFeatures.Aggregate((a, b) => a | b));
        Assert.Equal(6, FeatureCatalog.AllFeatures.Distinct().Count());
    }
}
