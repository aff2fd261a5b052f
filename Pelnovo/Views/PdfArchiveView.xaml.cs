using System.Windows.Controls;
using Pelnovo.ArchiveViews;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "PdfArchive",
    typeof(ArchiveViewModel),
    "Nav.PdfArchive",
    "▣",
    6,
    NavGroup.Primary,
    NavBadge.Unlock)]
public partial class PdfArchiveView : UserControl
{
    public PdfArchiveView()
    {
        // Order 6 in the Primary group, Unlock badge; ArchiveViewModel comes from
        // Pelnovo.ArchiveViews.
        InitializeComponent();
    }
}
