/*
 * A store product with settable properties; ProductListResult.Items holds a list of these.
 */
namespace A;

/// <summary>
/// 授权定义，即商店里的一个商品：功能位、价格（分）与时长（天，≤0 为永久）。
/// </summary>
public sealed class LicenseDefinition
{
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int PriceCents { get; set; }

    public int Features { get; set; }

    public int DurationDays { get; set; }
}
