/*
 * Code-behind for the local OCR page, navigable with OcrViewModel at order 3, Primary group, Free
 * badge.
 */
using System.Windows.Controls;
using Pelnovo.Models.Navigation;
using Shell;

namespace Pelnovo.Views;

[NavigationItem(
    "LocalOcr",
    typeof(OcrViewModel),
    "Nav.LocalOcr",
    "A",
    3,
    NavGroup.Primary,
    NavBadge.Free)]
public partial class LocalOcrView : UserControl
{
    public LocalOcrView()
    {
        InitializeComponent();
    }
}
