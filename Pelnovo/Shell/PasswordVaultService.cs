/*
 * Opens the vault unlock dialog modally and reports whether the vault ended up unlocked.
 */
using System;
using App.Invoices;
using Pelnovo.Views.Dialogs;

namespace Shell;

public sealed class PasswordVaultService : VaultServiceBase
{
    private readonly IVaultService _vault;
    private readonly NotificationService _dialogs;

    public PasswordVaultService(IVaultService vault, NotificationService dialogs)
    {
        _vault = vault;
        _dialogs = dialogs;
    }

    public bool ShowUnlockDialog()
    {
        var viewModel = new VaultViewModel(_vault, _dialogs);
        var window = new PasswordVaultDialog();

        var unlocked = false;
        window.DataContext = viewModel;
        window.Owner = System.Windows.Application.Current?.MainWindow;

        // Setting DialogResult throws InvalidOperationException when the window is not showing as
        // a dialog, so Close is used instead.
        viewModel.CloseRequested = result =>
        {
            unlocked = result;
            try
            {
                window.DialogResult = true;
            }
            catch (InvalidOperationException)
            {
                window.Close();
            }
        };

        window.ShowDialog();
        // Still true if the dialog closed without a result but the vault reports itself unlocked.
        return unlocked || _vault.GetStatus().IsUnlocked;
    }
}
