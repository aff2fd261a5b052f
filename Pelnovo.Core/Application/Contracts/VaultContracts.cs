/*
 * Enums for the vault's lifecycle state, the reasons a vault operation can fail, and the two ways
 * to unlock it.
 */
namespace Pelnovo.Application.Contracts;

public enum VaultState
{
    NotCreated,
    Locked,
    Unlocked
}

public enum VaultFailureReason
{
    None,
    NotCreated,
    Empty,
    Format,
    Credential,
    Corrupted,
    LockedOut
}

public enum VaultUnlockMode
{
    MasterPassword,
    Mnemonic
}
