/*
 * Code-behind for the permission and encryption page, navigable with PdfEncryptViewModel at order
 * 4, Primary group, Free badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "PermissionEncrypt",
    typeof(PdfEncryptViewModel),
    "Nav.PermissionEncrypt",
    "🔒",
    4,
    NavGroup.Primary,
    NavBadge.Free)]
public partial class EncryptView : UserControl
{
    public EncryptView()
    {
        InitializeComponent();
    }
}
