/*
 * Defines the menu groups and badges and two observable models, one for navigation menu entries
 * and one for home-page feature cards. Init-only properties fix each item's view key, localization
 * keys, glyph, badge and feature code when it is built. The generated observable properties hold
 * what changes later: localized text, selection and unlock state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnovo.Domain.Enums;

namespace Pelnovo.Models.Navigation;

/// <summary>导航菜单分组。</summary>
public enum NavGroup
{
    Primary,
    Foundation,
    Premium,
}

/// <summary>菜单项与卡片上的角标。</summary>
public enum NavBadge
{
    None,
    Free,
    Unlock,
}

/// <summary>菜单项：Key 是视图键，Feature 是授权检查用的功能代码。</summary>
public sealed partial class NavItemModel : ObservableObject
{
    public string Key { get; init; } = string.Empty;
    public string TitleKey { get; init; } = string.Empty;
    public string Glyph { get; init; } = string.Empty;
    public int Order { get; init; }
    public NavGroup Group { get; init; }
    public NavBadge Badge { get; init; }
    public FeatureCode Feature { get; init; }

    /// <summary>
    /// The toolkit generates public Title, IsSelected and IsUnlocked properties from these fields,
    /// and they raise PropertyChanged so bound menus update when the text or state is rewritten.
    /// </summary>
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isUnlocked;
}

/// <summary>首页功能卡片：Key 是视图键。</summary>
public sealed partial class FeatureCardModel : ObservableObject
{
    public string Key { get; init; } = string.Empty;
    public string TitleKey { get; init; } = string.Empty;
    public string DescKey { get; init; } = string.Empty;
    public string Glyph { get; init; } = string.Empty;
    public NavBadge Badge { get; init; }
    public FeatureCode Feature { get; init; }

    /// <summary>
    /// The home page writes Title and Description from TitleKey and DescKey on each language
    /// change, and sets IsUnlocked from the licence check on Feature.
    /// </summary>
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private bool _isUnlocked;
}
