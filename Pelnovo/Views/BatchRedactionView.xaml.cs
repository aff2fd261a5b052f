/*
 * Code-behind for the batch redaction page, navigable with BatchRedactionViewModel at order 8,
 * Premium group, Unlock badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "BatchRedaction",
    typeof(BatchRedactionViewModel),
    "Nav.BatchRedaction",
    "▤",
    8,
    NavGroup.Premium,
    NavBadge.Unlock)]
public partial class BatchRedactionView : UserControl
{
    public BatchRedactionView()
    {
        InitializeComponent();
    }
}
