/*
 * Navigation for the main shell that turns ViewRegistry's registrations into two parallel lists.
 * One holds route entries for the base navigation (view key, view type, view model type and title
 * key). The other holds menu items whose titles are localized. InitView clears both lists before
 * filling them, so calling it again rebuilds them rather than duplicating entries. Menu queries
 * sort by each item's Order at call time.
 */
using System.Collections.Generic;
using System.Linq;
using Pelnovo.Models.Navigation;
using Pelnovo.Navigation;
using YoYo.Toolkit.Interfaces.Navigations;
using YoYo.Toolkit.Models.Navigations;
using YoYo.Toolkit.Navigations;

namespace Shell;

public sealed class MainNavigation(IGetService getService) : BaseNavigation(getService)
{
    private readonly List<NavigateModel> navigates = [];
    private readonly List<NavItemModel> menuItems = [];

    public override string NavigationName => MainNavigationNames.Main;

    public override List<NavigateModel> Navigates => navigates;

    public IReadOnlyList<NavItemModel> MenuItems => menuItems;

    public override void InitView()
    {
        navigates.Clear();
        menuItems.Clear();

        foreach (var registration in ViewRegistry.GetRegistrations())
        {
            navigates.Add(new NavigateModel
            {
                ViewType = registration.Declaration.ViewKey,
                Type = registration.ViewType,
                VMType = registration.Declaration.ViewModelType,
                Name = registration.Declaration.TitleKey
            });

            var item = registration.MenuItem;
            // RefreshTitles repeats this lookup for every item without rebuilding the lists.
            item.Title = Localization.Localize(item.TitleKey);
            menuItems.Add(item);
        }
    }

    public void RefreshTitles()
    {
        foreach (var item in menuItems)
        {
            item.Title = Localization.Localize(item.TitleKey);
        }
    }

    public IReadOnlyList<NavItemModel> GetMenuItemsByGroup(NavGroup group)
    {
        // Returns a new list. Items with equal Order keep registration order because OrderBy is
        // stable.
        return menuItems
            .Where(x => x.Group == group)
            .OrderBy(x => x.Order)
            .ToList();
    }

    /// <summary>
    /// Null when InitView has not run or found no registrations.
    /// </summary>
    public NavItemModel? FirstMenuItem => menuItems
        .OrderBy(x => x.Order)
        .FirstOrDefault();

    public NavItemModel? FindMenuItemByKey(string key)
    {
        // The key match ignores case, and the first match wins. Null means no item has that key.
        return menuItems.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public override void LogWrite(string text)
    {
    }

    public override void LogWrite(string text, Exception ex)
    {
    }
}
