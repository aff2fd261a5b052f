/*
 * Code-behind for the merge, split and compress page, navigable with MergeViewModel at order 7,
 * Foundation group, Free badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "MergeSplitCompress",
    typeof(MergeViewModel),
    "Nav.MergeSplitCompress",
    "⛓",
    7,
    NavGroup.Foundation,
    NavBadge.Free)]
public partial class PdfToolsView : UserControl
{
    public PdfToolsView()
    {
        InitializeComponent();
    }
}
