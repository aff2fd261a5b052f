/*
 * Code-behind for the redaction page, navigable with RedactionViewModel at order 1, Primary group,
 * Unlock badge, under the Nav.TrueRedaction key.
 */
using System.Windows.Controls;
using Pelnovo.ArchiveViews;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "Redaction",
    typeof(RedactionViewModel),
    "Nav.TrueRedaction",
    "▒",
    1,
    NavGroup.Primary,
    NavBadge.Unlock)]
public partial class RedactionView : UserControl
{
    public RedactionView()
    {
        InitializeComponent();
    }
}
