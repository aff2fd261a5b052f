/*
 * Code-behind for the Activation page, navigable with ActivationViewModel at order 10 in the
 * Premium group, without badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "Activation",
    typeof(ActivationViewModel),
    "Nav.Activation",
    "✦",
    10,
    NavGroup.Premium,
    NavBadge.None)]
public partial class ActivationView : UserControl
{
    public ActivationView()
    {
        InitializeComponent();
    }
}
