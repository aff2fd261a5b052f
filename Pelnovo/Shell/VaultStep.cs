/*
 * Names the password-vault dialog's steps: create, mnemonic, unlock, browse, change password.
 */
namespace Shell;

/// <summary>密码库对话框的步骤。</summary>
public enum VaultStep
{
    Create,
    ShowMnemonic,
    Unlock,
    Browse,
    ChangePassword,
}
