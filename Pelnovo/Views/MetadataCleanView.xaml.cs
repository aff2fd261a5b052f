/*
 * Code-behind for the metadata cleaning page, navigable with MetadataViewModel at order 5, Primary
 * group, Free badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "MetadataClean",
    typeof(MetadataViewModel),
    "Nav.MetadataClean",
    "⚙",
    5,
    NavGroup.Primary,
    NavBadge.Free)]
public partial class MetadataCleanView : UserControl
{
    public MetadataCleanView()
    {
        InitializeComponent();
    }
}
