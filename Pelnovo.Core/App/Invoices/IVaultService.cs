/*
 * Contract for a password vault. It is created with a master password, unlocked either by password
 * or by mnemonic, and locked again. Entries are added, searched, read and deleted by Guid.
 */
namespace App.Invoices;

using Pelnovo.Application.Contracts;
using System.Collections.Generic;

public interface IVaultService
{
    public VaultStatus GetStatus();

    public VaultCreationResult Create(string masterPassword);

    /// <summary>
    /// Depending on mode, secret is read as either the master password or the mnemonic.
    /// </summary>
    public VaultUnlockResult Unlock(string secret, VaultUnlockMode mode);

    public void Lock();

    public VaultOperationResult AddEntry(VaultEntryInput entry);

    public IReadOnlyList<VaultEntryView> SearchEntries(string keyword);

    /// <summary>
    /// The return type is nullable, so callers have to handle a null password.
    /// </summary>
    public string? GetEntryPassword(Guid id);

    public string? GetEntryOwnerSecret(Guid id);

    public VaultOperationResult DeleteEntry(Guid id);

    public VaultCreationResult ChangeMasterPassword(string newPassword);

    public VaultCreationResult RotateMnemonic();

    public void DestroyVault();
}
