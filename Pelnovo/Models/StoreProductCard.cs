/*
 * Holds display data for one activation-page product card; the creator sets every value once, and
 * Code reads through to Product.
 */
using A;

namespace Pelnovo.Models;

/// <summary>激活页上的一张商品卡片。</summary>
public sealed class StoreProductCard
{
    public LicenseDefinition Product { get; init; } = new();

    /// <summary>商品编码，用于购买页地址。</summary>
    public string Code => Product.Code;

    public string PriceText { get; init; } = string.Empty;

    public string DurationText { get; init; } = string.Empty;

    public IReadOnlyList<string> FeatureNames { get; init; } = [];

    public bool IsBuyable { get; init; }

    public string? DisabledReason { get; init; }
}
