/*
 * Runs the password vault dialog as a set of steps: create, show mnemonic, unlock, browse and
 * change password. Each command clears messages, checks its input, calls IVaultService, and on
 * success sets Step, whose change hook raises the step flags and Caption and clears messages
 * again. A newly issued mnemonic is held privately until the user confirms it was written down,
 * then dropped, and the remembered follow-up step is entered. Entries are rebuilt from the service
 * on entering browse, on unlock, on search changes and after a delete. StatusText reads the
 * service on each get, so commands raise its change themselves after altering vault state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnovo.Application.Contracts;
using App.Invoices;

namespace Shell;

// 密码保险柜的交互逻辑。
// 先创建或解锁保险柜;助记词由用户自己抄下。
// 输入的密码用过即清空。
public sealed partial class VaultViewModel : ObservableObject
{
    private readonly IVaultService _vault;
    private readonly NotificationService _dialogs;
    /// <summary>
    /// Holds the phrase between EnterMnemonicStep and MnemonicDone so CopyMnemonic can reach it;
    /// MnemonicDone resets it to empty.
    /// </summary>
    private string _mnemonic = string.Empty;
    /// <summary>
    /// Step entered once the mnemonic is confirmed; both current callers of EnterMnemonicStep pass
    /// Browse.
    /// </summary>
    private VaultStep _stepAfterMnemonic = VaultStep.Browse;

    [ObservableProperty]
    private VaultStep _step;

    [ObservableProperty]
    private string _masterPassword = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    private bool _useMnemonic;

    [ObservableProperty]
    private string _unlockPassword = string.Empty;

    [ObservableProperty]
    private string _mnemonicInput = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<string> _mnemonicGroups = Array.Empty<string>();

    [ObservableProperty]
    private bool _mnemonicConfirmed;

    [ObservableProperty]
    private string _searchKeyword = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfo))]
    private string _infoMessage = string.Empty;

    public VaultViewModel(IVaultService vault, NotificationService dialogs)
    {
        _vault = vault;
        _dialogs = dialogs;
        // Queries the service right away, so the view opens on the step that matches the vault's
        // current state.
        InitializeStep();
    }

    /// <summary>
    /// Receives whether the vault is unlocked at the moment the dialog closes.
    /// </summary>
    public Action<bool>? CloseRequested { get; set; }

    public ObservableCollection<VaultEntryViewModel> Entries { get; } = [];

    public bool IsCreateStep => Step == VaultStep.Create;

    public bool IsMnemonicStep => Step == VaultStep.ShowMnemonic;

    public bool IsUnlockStep => Step == VaultStep.Unlock;

    public bool IsBrowseStep => Step == VaultStep.Browse;

    public bool IsChangeStep => Step == VaultStep.ChangePassword;

    public string Caption =>
        Step switch
        {
            VaultStep.Create => Localization.Localize("Vault.Create.Title"),
            VaultStep.ShowMnemonic => Localization.Localize("Vault.Mnemonic.Title"),
            VaultStep.Unlock => Localization.Localize("Vault.Unlock.Title"),
            VaultStep.ChangePassword => Localization.Localize("Vault.Change.Title"),
            _ => Localization.Localize("Vault.Title")
        };

    /// <summary>
    /// Not cached: each read calls GetStatus, so anything that changes vault state must raise this
    /// property by hand.
    /// </summary>
    public string StatusText
    {
        get
        {
            var status = _vault.GetStatus();
            return status.State switch
            {
                VaultState.Unlocked => Localization.LocalizeFormat("Vault.Status.Unlocked", status.EntryCount),
                VaultState.Locked => Localization.Localize("Vault.Status.Locked"),
                _ => Localization.Localize("Vault.Status.NotCreated")
            };
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool HasInfo => !string.IsNullOrEmpty(InfoMessage);

    // 搜到为空时与「一条都没有」区分开说。
    public string EmptyHint => !string.IsNullOrWhiteSpace(SearchKeyword)
        ? Localization.Localize("Vault.Browse.NoResult")
        : Localization.Localize("Vault.Browse.Empty");

    public bool IsEntriesEmpty => Entries.Count == 0;

    public string EntryCountText => Localization.LocalizeFormat("Vault.Browse.Count", Entries.Count);

    [RelayCommand]
    private void CreateVault()
    {
        ClearMessages();
        // Both fields are trimmed before checking, so " abc " and "abc" count as the same
        // password.
        var password = MasterPassword.Trim();
        if (!VaultService.IsValidMasterPassword(password))
        {
            ErrorMessage = Localization.Localize("Vault.CreateTooShort");
            return;
        }

        // Ordinal comparison, so the two entries must match exactly, case included.
        if (!string.Equals(password, ConfirmPassword.Trim(), StringComparison.Ordinal))
        {
            ErrorMessage = Localization.Localize("Vault.PasswordMismatch");
            return;
        }

        var result = _vault.Create(password);
        if (!result.Success)
        {
            ErrorMessage = Localization.Localize("Vault.CreateFailed");
            return;
        }

        MasterPassword = string.Empty;
        ConfirmPassword = string.Empty;
        // If the service hands back an empty mnemonic, EnterMnemonicStep does nothing and the view
        // stays on Create with both fields already cleared.
        EnterMnemonicStep(result.Mnemonic, VaultStep.Browse);
        OnPropertyChanged(nameof(StatusText));
    }

    [RelayCommand]
    private void CopyMnemonic()
    {
        ClearMessages();
        try
        {
            System.Windows.Clipboard.SetText(_mnemonic);
            InfoMessage = Localization.Localize("Vault.Mnemonic.Copied");
        }
        catch (Exception)
        {
            // 剪贴板忙时不打扰;用户也可以手动抄。
        }
    }

    [RelayCommand]
    private void MnemonicDone()
    {
        ClearMessages();
        // EnterMnemonicStep resets this flag to false, so the user must tick it again for every
        // new phrase.
        if (!MnemonicConfirmed)
        {
            ErrorMessage = Localization.Localize("Vault.Mnemonic.NeedConfirm");
            return;
        }

        _mnemonic = string.Empty;
        // Setting Step runs OnStepChanged, which also clears messages.
        Step = _stepAfterMnemonic;
        if (Step == VaultStep.Browse) LoadEntries();
        OnPropertyChanged(nameof(StatusText));
    }

    [RelayCommand]
    private void Unlock()
    {
        ClearMessages();
        var useMnemonic = UseMnemonic;
        // Only the field for the chosen mode is used, trimmed; a secret made only of spaces is
        // rejected here before the service is called.
        var secret = (useMnemonic ? MnemonicInput : UnlockPassword).Trim();
        if (string.IsNullOrWhiteSpace(secret))
        {
            ErrorMessage = Localization.Localize(useMnemonic ? "Vault.MnemonicErr.Empty" : "Vault.Unlock.Empty");
            return;
        }

        var result = _vault.Unlock(
            secret,
            useMnemonic ? VaultUnlockMode.Mnemonic : VaultUnlockMode.MasterPassword);
        if (!result.Success)
        {
            ErrorMessage = FormatUnlockError(result);
            // Status is re-read even on failure, so the header shows whatever state the service
            // now reports.
            OnPropertyChanged(nameof(StatusText));
            return;
        }

        // Both inputs are cleared whichever mode was used.
        UnlockPassword = string.Empty;
        MnemonicInput = string.Empty;
        Step = VaultStep.Browse;
        LoadEntries();
        OnPropertyChanged(nameof(StatusText));
    }

    [RelayCommand]
    private void CopyEntry(VaultEntryViewModel? item)
    {
        if (item is null) return;
        ClearMessages();

        // A null or empty result is reported as the vault needing to be unlocked.
        var password = _vault.GetEntryPassword(item.Entry.Id);
        if (string.IsNullOrEmpty(password))
        {
            ErrorMessage = Localization.Localize("Vault.Browse.NeedUnlock");
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(password);
            InfoMessage = Localization.LocalizeFormat("Vault.Browse.Copied", item.FileName);
        }
        catch (Exception)
        {
            ErrorMessage = Localization.Localize("Vault.Browse.CopyFailed");
        }
    }

    [RelayCommand]
    private void CopyOwnerEntry(VaultEntryViewModel? item)
    {
        if (item is null) return;
        ClearMessages();

        var owner = _vault.GetEntryOwnerSecret(item.Entry.Id);
        if (string.IsNullOrEmpty(owner))
        {
            ErrorMessage = Localization.Localize("Vault.Browse.OwnerMissing");
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(owner);
            InfoMessage = Localization.LocalizeFormat("Vault.Browse.OwnerCopied", item.FileName);
        }
        catch (Exception)
        {
            ErrorMessage = Localization.Localize("Vault.Browse.CopyFailed");
        }
    }

    [RelayCommand]
    private void DeleteEntry(VaultEntryViewModel? item)
    {
        if (item is null) return;
        ClearMessages();

        // Declining the confirmation leaves the entry and the messages unchanged, with nothing
        // shown.
        if (!_dialogs.ConfirmDanger(Localization.Localize("Vault.Browse.DeleteConfirm"), null)) return;

        if (!_vault.DeleteEntry(item.Entry.Id).Success)
        {
            ErrorMessage = Localization.Localize("Vault.SaveFailed");
            return;
        }

        // Rebuilds the list with the current search keyword still applied.
        LoadEntries();
        InfoMessage = Localization.Localize("Vault.Browse.Deleted");
    }

    [RelayCommand]
    private void LockVault()
    {
        ClearMessages();
        _vault.Lock();
        // Clears the list at once so no entry data stays visible while locked.
        Entries.Clear();
        Step = VaultStep.Unlock;
        OnPropertyChanged(nameof(StatusText));
    }

    [RelayCommand]
    private void BeginChangePassword()
    {
        ClearMessages();
        MasterPassword = string.Empty;
        ConfirmPassword = string.Empty;
        Step = VaultStep.ChangePassword;
    }

    [RelayCommand]
    private void CancelChangePassword()
    {
        ClearMessages();
        MasterPassword = string.Empty;
        ConfirmPassword = string.Empty;
        Step = VaultStep.Browse;
    }

    [RelayCommand]
    private void SaveNewPassword()
    {
        ClearMessages();
        var password = MasterPassword.Trim();
        if (!VaultService.IsValidMasterPassword(password))
        {
            ErrorMessage = Localization.Localize("Vault.CreateTooShort");
            return;
        }

        if (!string.Equals(password, ConfirmPassword.Trim(), StringComparison.Ordinal))
        {
            ErrorMessage = Localization.Localize("Vault.PasswordMismatch");
            return;
        }

        // Only the new password is passed here; no current password is asked for at this layer.
        if (!_vault.ChangeMasterPassword(password).Success)
        {
            ErrorMessage = Localization.Localize("Vault.SaveFailed");
            return;
        }

        MasterPassword = string.Empty;
        ConfirmPassword = string.Empty;
        // Step is set before InfoMessage because the step change clears messages; in the opposite
        // order the success text would be wiped.
        Step = VaultStep.Browse;
        InfoMessage = Localization.Localize("Vault.Change.Done");
    }

    [RelayCommand]
    private void RotateMnemonic()
    {
        ClearMessages();
        if (!_dialogs.ConfirmDanger(Localization.Localize("Vault.Browse.RotateConfirm"), null)) return;

        var result = _vault.RotateMnemonic();
        if (!result.Success)
        {
            ErrorMessage = Localization.Localize("Vault.SaveFailed");
            return;
        }

        // If the new phrase comes back empty, EnterMnemonicStep is a no-op and the view stays in
        // Browse with no message.
        EnterMnemonicStep(result.Mnemonic, VaultStep.Browse);
    }

    [RelayCommand]
    private void DestroyVault()
    {
        ClearMessages();
        if (!_dialogs.ConfirmDanger(Localization.Localize("Vault.Browse.DestroyConfirm"), null)) return;

        // After destroying, the view returns to Create and the entry list is emptied.
        _vault.DestroyVault();
        Entries.Clear();
        Step = VaultStep.Create;
        OnPropertyChanged(nameof(StatusText));
    }

    [RelayCommand]
    private void Close()
    {
        // The listener receives the unlock state read at close time, not a value cached by this
        // class.
        CloseRequested?.Invoke(_vault.GetStatus().IsUnlocked);
    }

    /// <summary>
    /// Called by the toolkit's generated setter after Step changes; the computed step flags and
    /// Caption have no setters of their own, so their changes are raised here. Because messages are
    /// cleared here, any message set before a step change is lost.
    /// </summary>
    partial void OnStepChanged(VaultStep value)
    {
        OnPropertyChanged(nameof(IsCreateStep));
        OnPropertyChanged(nameof(IsMnemonicStep));
        OnPropertyChanged(nameof(IsUnlockStep));
        OnPropertyChanged(nameof(IsBrowseStep));
        OnPropertyChanged(nameof(IsChangeStep));
        OnPropertyChanged(nameof(Caption));
        ClearMessages();
    }

    /// <summary>
    /// Each change of the keyword reruns the search against the service.
    /// </summary>
    partial void OnSearchKeywordChanged(string value)
    {
        LoadEntries();
    }

    private void InitializeStep()
    {
        // Unlocked opens Browse, Locked opens Unlock, and every other state, including not
        // created, opens Create.
        Step = _vault.GetStatus().State switch
        {
            VaultState.Unlocked => VaultStep.Browse,
            VaultState.Locked => VaultStep.Unlock,
            _ => VaultStep.Create
        };

        // Entries are loaded here only in Browse; a locked vault has nothing to list.
        if (Step == VaultStep.Browse) LoadEntries();
    }

    private void EnterMnemonicStep(string mnemonic, VaultStep afterStep)
    {
        // An empty phrase leaves every field and the current step untouched.
        if (string.IsNullOrEmpty(mnemonic)) return;

        _mnemonic = mnemonic;
        _stepAfterMnemonic = afterStep;
        // Passes 4 as the group size for splitting the phrase for display; _mnemonic keeps the
        // full phrase for copying.
        MnemonicGroups = MnemonicWords.ChunkPhrase(mnemonic, 4);
        MnemonicConfirmed = false;
        Step = VaultStep.ShowMnemonic;
    }

    private void LoadEntries()
    {
        // The list is rebuilt from scratch instead of merged, so entries removed on the service
        // side disappear too.
        Entries.Clear();
        foreach (var entry in _vault.SearchEntries(SearchKeyword))
            Entries.Add(new VaultEntryViewModel(entry));

        // These three are computed from Entries.Count, and the collection's own change events do
        // not raise them.
        OnPropertyChanged(nameof(IsEntriesEmpty));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(EntryCountText));
    }

    private void ClearMessages()
    {
        ErrorMessage = string.Empty;
        InfoMessage = string.Empty;
    }

    private static string FormatUnlockError(VaultUnlockResult result)
    {
        // The default branch means a wrong secret. The remaining count is added only when it is 1
        // to 3: with 2 left the text is the wrong-secret message, a space, then the
        // remaining-attempts message; with 5 or 0 left only the wrong-secret message is shown.
        return result.Reason switch
        {
            VaultFailureReason.LockedOut => Localization.LocalizeFormat("Vault.Unlock.LockedOut", result.LockoutSeconds),
            VaultFailureReason.Empty => Localization.Localize("Vault.Unlock.Empty"),
            VaultFailureReason.Format =>
                Localization.Localize("Vault.Unlock.MnemonicFormat") + " " + FormatMnemonicError(result.MnemonicError),
            VaultFailureReason.Corrupted => Localization.Localize("Vault.Unlock.Corrupted"),
            VaultFailureReason.NotCreated => Localization.Localize("Vault.Status.NotCreated"),
            _ => result.RemainingAttempts switch
            {
                > 0 and <= 3 => Localization.Localize("Vault.Unlock.Wrong")
                    + " "
                    + Localization.LocalizeFormat("Vault.Unlock.Remaining", result.RemainingAttempts),
                _ => Localization.Localize("Vault.Unlock.Wrong")
            }
        };
    }

    private static string FormatMnemonicError(MnemonicError error)
    {
        // Any other value yields an empty string, so the Format message then ends in the
        // separating space alone.
        return error switch
        {
            MnemonicError.Empty => Localization.Localize("Vault.MnemonicErr.Empty"),
            MnemonicError.WrongWordCount => Localization.Localize("Vault.MnemonicErr.WordCount"),
            MnemonicError.UnknownWord => Localization.Localize("Vault.MnemonicErr.UnknownWord"),
            MnemonicError.ChecksumMismatch => Localization.Localize("Vault.MnemonicErr.Checksum"),
            _ => string.Empty
        };
    }
}
