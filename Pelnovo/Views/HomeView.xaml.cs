/*
 * Code-behind for the Home page, navigable with HomePageViewModel at order 0 in the Primary group,
 * without badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "Home",
    typeof(HomePageViewModel),
    "Nav.Home",
    "⌂",
    0,
    NavGroup.Primary,
    NavBadge.None)]
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
