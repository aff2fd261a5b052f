/*
 * Base view model for a screen gated behind one licensed feature, which each subclass names
 * through Feature. It exposes the lock state and localized lock and status text, and refreshes
 * them when the license session reports an activation or status change, when the language changes,
 * and on navigating in. Subclasses call RequireUnlock before gated work and may override
 * RefreshLocalizedText to update their own text after a language switch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Shell;

public abstract partial class FeatureLockViewModel : NavigableViewModel
{
    private readonly LicenseViewModel _session;

    private readonly FileDialogService _dialogs;

    private readonly NotificationService _notifier;

    private readonly App.Invoices.IPdfService _pdf;

    private readonly Pelnovo.Models.IRecentFilesStore _recentFiles;

    [ObservableProperty] private string _statusText;

    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private double _progressPercent;

    protected abstract Pelnovo.Domain.Enums.FeatureCode Feature { get; }

    protected FeatureLockViewModel(YoYo.Toolkit.Interfaces.Navigations.INavigate navigate,
                LicenseViewModel session,
                FileDialogService dialogs,
                NotificationService notifier,
                App.Invoices.IPdfService pdf,
                Pelnovo.Models.IRecentFilesStore recentFiles)
        : base(navigate)
    {
        _session = session;
        _dialogs = dialogs;
        _notifier = notifier;
        _pdf = pdf;
        _recentFiles = recentFiles;

        // Assigned through the field, so no change notification fires during construction.
        // BuildStatusText reads Session, so _session must already be set.
        _statusText = BuildStatusText();
        session.PropertyChanged += OnSessionPropertyChanged;
        Localization.LanguageChanged += OnLanguageChanged;
    }

    protected LicenseViewModel Session => _session;

    protected FileDialogService Dialogs => _dialogs;

    protected NotificationService Notifier => _notifier;

    protected App.Invoices.IPdfService Pdf => _pdf;

    protected Pelnovo.Models.IRecentFilesStore RecentFiles => _recentFiles;

    /// <summary>
    /// Evaluated on every read and not cached, so bindings only see a new value when
    /// RefreshLicenseState raises a notification for it.
    /// </summary>
    public bool IsUnlocked => Session.IsFeatureGranted(Feature);

    public bool IsLocked => !IsUnlocked;

    public string FeatureName => Localization.Localize(App.Invoices.FeatureCatalog.GetPointKey(Feature));

    public string LockBarText => Localization.LocalizeFormat("Common.LockBar.Feature", FeatureName);

    [RelayCommand]
    private void OpenActivation()
        => Navigate.GoTo("Activation");

    public override void NavigateIn()
        => RefreshLicenseState();

    protected virtual void RefreshLocalizedText()
    {
    }

    /// <summary>
    /// Returns true when the feature is granted; otherwise asks the user and opens Activation only
    /// if Notifier.AskQuestion returns true, then returns false either way.
    /// </summary>
    protected bool RequireUnlock()
    {
        if (IsUnlocked)
        {
            return true;
        }

        if (Notifier.AskQuestion(LockBarText, Localization.Localize("Act.UnlockTitle")))
        {
            Navigate.GoTo("Activation");
        }

        return false;
    }

    protected void ShowError(string key)
    {
        Notifier.ShowError(Localization.Localize(key), Localization.Localize("Err.Title"));
    }

    private void RefreshLicenseState()
    {
        OnPropertyChanged(nameof(IsUnlocked));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(FeatureName));
        OnPropertyChanged(nameof(LockBarText));
        StatusText = BuildStatusText();
    }

    /// <summary>
    /// Picks one of three texts. For example, a session that is activated with 3 granted features
    /// but no full package gets "Home.Status.Partial" formatted with 3.
    /// </summary>
    private string BuildStatusText()
    {
        if (!Session.IsActivated)
        {
            return Localization.Localize("Home.Status.Free");
        }

        if (!Session.Status.IsFullPackage)
        {
            return Localization.LocalizeFormat("Home.Status.Partial", Session.GrantedFeatureCount);
        }

        return Localization.Localize("Home.Status.Activated");
    }

    private void OnSessionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two property names trigger a refresh. A null or empty PropertyName matches
        // neither, so it is ignored.
        if (e.PropertyName is nameof(LicenseViewModel.IsActivated) or nameof(LicenseViewModel.Status))
        {
            RefreshLicenseState();
        }
    }

    /// <summary>
    /// Lock state is not re-raised here because only wording changed. RefreshLocalizedText runs
    /// last, so subclass overrides see the updated base text.
    /// </summary>
    private void OnLanguageChanged(AppLanguage language)
    {
        StatusText = BuildStatusText();
        OnPropertyChanged(nameof(FeatureName));
        OnPropertyChanged(nameof(LockBarText));
        RefreshLocalizedText();
    }
}
