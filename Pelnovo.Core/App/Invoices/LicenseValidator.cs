/*
 * Checks a license definition one field at a time and reports the first problem found as a
 * LicenseValidationError. It also expands a feature mask into the catalog keys of every feature
 * whose bits are all set, and maps each error to a localization key, falling back to
 * "Err.Unknown".
 */
using A;
using Pelnovo.Domain.Enums;
using System.Linq;

namespace App.Invoices;

/// <summary>
/// 授权定义的校验，以及把功能位掩码展开为功能词条键。
/// </summary>
public static class LicenseValidator
{
    /// <summary>校验授权定义；不通过时经 <paramref name="error"/> 给出原因。</summary>
    /// <param name="definition">待校验的授权定义。</param>
    /// <param name="error">校验结果。</param>
    public static bool TryValidate(LicenseDefinition definition, out LicenseValidationError error)
    {
        // Checks run in a fixed order and return at the first failure, so a blank code with a zero
        // price reports only MissingCode.
        if (string.IsNullOrWhiteSpace(definition.Code))
        {
            error = LicenseValidationError.MissingCode;
            return false;
        }

        if (definition.PriceCents <= 0)
        {
            error = LicenseValidationError.InvalidPrice;
            return false;
        }

        if (definition.Features == 0)
        {
            error = LicenseValidationError.EmptyFeatures;
            return false;
        }

        const int knownFeatureMask = 63;
        // Inverting the mask leaves only the bits outside it: Features 65 gives 65 & ~63 = 64,
        // which is nonzero, so UnknownFeatures; Features 5 gives 0 and passes.
        if ((definition.Features & ~knownFeatureMask) != 0)
        {
            error = LicenseValidationError.UnknownFeatures;
            return false;
        }

        // A duration of zero days passes; only negative durations fail.
        if (definition.DurationDays < 0)
        {
            error = LicenseValidationError.InvalidDuration;
            return false;
        }

        error = LicenseValidationError.None;
        return true;
    }

    /// <summary>列出掩码中包含的全部功能的词条键。</summary>
    /// <param name="mask">功能位掩码。</param>
    public static IReadOnlyList<string> GetFeatureNames(int mask)
        => [.. FeatureCatalog.AllFeatures
            .Where(feature => ((int)feature & mask) == (int)feature)
            .Select(FeatureCatalog.GetFeatureKey)];

    /// <summary>校验错误对应的本地化词条键。</summary>
    public static string ErrorMessageFor(LicenseValidationError error) => error switch
    {
        LicenseValidationError.MissingCode => "Shop.Invalid.MissingCode",
        LicenseValidationError.InvalidPrice => "Shop.Invalid.Price",
        LicenseValidationError.EmptyFeatures => "Shop.Invalid.EmptyFeatures",
        LicenseValidationError.UnknownFeatures => "Shop.Invalid.UnknownFeatures",
        LicenseValidationError.InvalidDuration => "Shop.Invalid.Duration",
        _ => "Err.Unknown",
    };
}
