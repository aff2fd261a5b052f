/*
 * Backs the main window shell. It builds the three navigation menu groups and passes navigation,
 * window, theme and language commands on to the objects behind them. It then mirrors their state
 * into observable properties for binding. The constructor sets the initial activation, status and
 * unlock state, then subscribes to view, window-state, license and language events. Those handlers
 * keep the selected menu item, the maximized flag, the status text and the per-item unlock flags
 * current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnovo.Models.Navigation;

namespace Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    private readonly MainNavigation m_navigation;
    private readonly ViewHost m_viewHost;
    private readonly WindowHostBase m_window;
    private readonly LicenseViewModel m_license;

    public ShellViewModel(
        MainNavigation navigation,
        ViewHost viewHost,
        LicenseViewModel license,
        WindowHostBase window)
    {
        m_navigation = navigation;
        m_viewHost = viewHost;
        m_license = license;
        m_window = window;

        PrimaryItems = navigation.GetMenuItemsByGroup(NavGroup.Primary);
        FoundationItems = navigation.GetMenuItemsByGroup(NavGroup.Foundation);
        PremiumItems = navigation.GetMenuItemsByGroup(NavGroup.Premium);
        // AllItems is built once, at construction, from the three groups in order. Selection and
        // unlock updates walk this list, so they reach items from every group.
        AllItems = PrimaryItems.Concat(FoundationItems).Concat(PremiumItems).ToList();

        // These values are set here, before any event arrives, so the bindings start with the
        // current license state.
        IsActivated = license.IsActivated;
        StatusText = ComputeStatusText();
        RefreshFeatureAccess();

        m_viewHost.ViewChanged += OnViewChanged;
        m_window.StateChanged += OnStateChanged;
        m_license.PropertyChanged += OnLicensePropertyChanged;
        Localization.LanguageChanged += OnLanguageChanged;
    }

    public IReadOnlyList<NavItemModel> PrimaryItems { get; }
    public IReadOnlyList<NavItemModel> FoundationItems { get; }
    public IReadOnlyList<NavItemModel> PremiumItems { get; }
    private IReadOnlyList<NavItemModel> AllItems { get; }

    [ObservableProperty] private FrameworkElement? m_workView;
    [ObservableProperty] private bool m_isMaximized;
    [ObservableProperty] private bool m_isActivated;
    [ObservableProperty] private bool m_isDarkTheme = ThemeManager.Current == AppTheme.Dark;

    /// <summary>
    /// The label is "EN" only for EnUs and the Chinese glyph for any other language;
    /// OnLanguageChanged repeats this expression, so both must change together.
    /// </summary>
    [ObservableProperty] private string m_languageLabel =
        Localization.Current == AppLanguage.EnUs ? "EN" : "中";

    [ObservableProperty] private string m_statusText;

    /// <summary>
    /// Being computed, this property gets no generated change notification;
    /// OnLicensePropertyChanged raises it by hand.
    /// </summary>
    public bool IsFullPackage => m_license.Status.IsFullPackage;

    [RelayCommand]
    private void Navigate(NavItemModel? item)
    {
        if (item is null) return;
        m_navigation.GoTo(item.Key);
    }

    [RelayCommand]
    private void OpenActivation()
    {
        m_navigation.GoTo("Activation");
    }

    [RelayCommand]
    private void Loaded()
    {
        NavItemModel? first = m_navigation.FirstMenuItem;
        if (first is not null)
        {
            m_navigation.GoTo(first.Key);
        }
    }

    private void OnViewChanged(FrameworkElement? view)
    {
        // WorkView is updated even when the view is null or unregistered; only the menu selection
        // depends on the checks below.
        WorkView = view;
        if (view is null) return;
        // Maps the shown view back to a menu key by exact runtime-type match against the
        // registrations, taking the ViewType of the first match.
        string? key = m_navigation.Navigates.FirstOrDefault(n => n.Type == view.GetType())?.ViewType;
        // With no matching registration, the existing selection is left unchanged.
        if (string.IsNullOrEmpty(key)) return;
        foreach (NavItemModel item in AllItems)
        {
            // Matching ignores case, so a key "settings" selects an item keyed "Settings", and
            // every other item is deselected.
            item.IsSelected = string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase);
        }
    }

    [RelayCommand]
    private void Minimize()
    {
        m_window.Minimize();
    }

    [RelayCommand]
    private void ToggleMaximize()
    {
        m_window.ToggleMaximize();
    }

    [RelayCommand]
    private void Close()
    {
        m_window.Close();
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        IsDarkTheme = ThemeManager.ToggleTheme() == AppTheme.Dark;
    }

    [RelayCommand]
    private void ToggleLanguage()
    {
        Localization.ToggleLanguage();
    }

    private string ComputeStatusText()
    {
        // Gives one of four texts: inactive-license or free when not activated, then activated for
        // the full package or partial with the granted feature count.
        if (!m_license.IsActivated)
        {
            return m_license.HadStoredLicense
                ? Localization.Localize("Act.Status.LicenseInactive")
                : Localization.Localize("Act.Status.Free");
        }

        return m_license.Status.IsFullPackage
            ? Localization.Localize("Act.Status.Activated")
            : Localization.LocalizeFormat("Act.Status.Partial", m_license.GrantedFeatureCount);
    }

    private void RefreshFeatureAccess()
    {
        foreach (NavItemModel item in AllItems)
        {
            item.IsUnlocked = m_license.IsFeatureGranted(item.Feature);
        }
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        IsMaximized = m_window.IsMaximized;
    }

    private void OnLicensePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other license property changes are ignored; these two drive the activation flag, the
        // status text, the full-package flag and the unlocks.
        if (e.PropertyName == nameof(LicenseViewModel.IsActivated)
            || e.PropertyName == nameof(LicenseViewModel.Status))
        {
            IsActivated = m_license.IsActivated;
            StatusText = ComputeStatusText();
            OnPropertyChanged(nameof(IsFullPackage));
            RefreshFeatureAccess();
        }
    }

    private void OnLanguageChanged(AppLanguage _)
    {
        m_navigation.RefreshTitles();
        // The status text is localized, so it is rebuilt in the new language along with the menu
        // titles.
        StatusText = ComputeStatusText();
        LanguageLabel = Localization.Current == AppLanguage.EnUs ? "EN" : "中";
    }
}
