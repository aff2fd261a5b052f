/*
 * Code-behind for the invoice dedup page, navigable with InvoiceRenameViewModel at order 9,
 * Premium group, Unlock badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "InvoiceDedup",
    typeof(InvoiceRenameViewModel),
    "Nav.InvoiceDedup",
    "⇩",
    9,
    NavGroup.Premium,
    NavBadge.Unlock)]
public partial class InvoiceDedupView : UserControl
{
    public InvoiceDedupView()
    {
        InitializeComponent();
    }
}
