/*
 * Code-behind for the diff compare page, navigable with DiffViewModel at order 2, Primary group,
 * Unlock badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "DiffCompare",
    typeof(DiffViewModel),
    "Nav.DiffCompare",
    "⇄",
    2,
    NavGroup.Primary,
    NavBadge.Unlock)]
public partial class DiffCompareView : UserControl
{
    public DiffCompareView()
    {
        InitializeComponent();
    }
}
