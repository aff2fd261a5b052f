/*
 * Carries navigation metadata for one class: view key, view model type, title resource key, glyph,
 * sort order, group and badge. ToNavItemModel turns it into the NavItemModel used for the
 * navigation list.
 */
using System;
using App.Invoices;
using Pelnovo.Models.Navigation;

namespace Shell;

/// <summary>
/// A class gets at most one entry, and a subclass does not inherit its base class's entry.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class NavigationItemAttribute : Attribute
{
    private readonly string _viewKey;
    private readonly Type _viewModelType;
    private readonly string _titleKey;
    private readonly string _glyph;
    private readonly int _order;
    private readonly NavGroup _group;
    private readonly NavBadge _badge;

    public NavigationItemAttribute(
        string viewKey,
        Type viewModelType,
        string titleKey,
        string glyph,
        int order,
        NavGroup group = NavGroup.Primary,
        NavBadge badge = NavBadge.None)
    {
        _viewKey = viewKey;
        _viewModelType = viewModelType;
        _titleKey = titleKey;
        _glyph = glyph;
        _order = order;
        _group = group;
        _badge = badge;
    }

    public string ViewKey => _viewKey;

    public Type ViewModelType => _viewModelType;

    public string TitleKey => _titleKey;

    public string Glyph => _glyph;

    public int Order => _order;

    public NavGroup Group => _group;

    public NavBadge Badge => _badge;

    /// <summary>
    /// Feature is not stored; each call derives it from ViewKey. ViewModelType is not copied into
    /// the model.
    /// </summary>
    public NavItemModel ToNavItemModel() => new()
    {
        Key = ViewKey,
        TitleKey = TitleKey,
        Glyph = Glyph,
        Order = Order,
        Group = Group,
        Badge = Badge,
        Feature = FeatureCatalog.ParseKey(ViewKey),
    };
}
