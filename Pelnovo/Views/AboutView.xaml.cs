/*
 * Code-behind for the About page, listed for navigation with AboutViewModel at order 90,
 * Foundation group, Free badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "About",
    typeof(AboutViewModel),
    "Nav.About",
    "ⓘ",
    90,
    NavGroup.Foundation,
    NavBadge.Free)]
public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
