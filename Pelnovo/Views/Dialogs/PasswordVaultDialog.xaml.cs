/*
 * Window code-behind for the password vault dialog; it only loads its XAML.
 */
using System.Windows;

namespace Pelnovo.Views.Dialogs;

public partial class PasswordVaultDialog : Window
{
    public PasswordVaultDialog()
    {
        InitializeComponent();
    }
}
