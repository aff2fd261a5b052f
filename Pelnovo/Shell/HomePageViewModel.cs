/*
 * Runs the home page: a fixed set of feature cards and a list of recently processed items, all
 * shown in the current language. The constructor builds the cards once and fills every text, then
 * listens for license and language changes. After that the same card objects are only updated in
 * place. Each time the page is entered, card lock state and the recent list are read again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnovo.Domain.Enums;
using Pelnovo.Models;
using Pelnovo.Models.Navigation;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

/// <summary>导航首页。卡片点击进入对应功能页，免费功能直接可用。</summary>
public sealed partial class HomePageViewModel : NavigableViewModel
{
    private readonly LicenseViewModel _activation;
    private readonly IRecentFilesStore _recentFiles;
    /// <summary>
    /// Readonly and never rebuilt, so bindings to each card see lock and text updates on the same
    /// objects.
    /// </summary>
    private readonly IReadOnlyList<FeatureCardModel> _cards;

    public HomePageViewModel(INavigate navigate, LicenseViewModel activation, IRecentFilesStore recentFiles)
        : base(navigate)
    {
        _activation = activation;
        _recentFiles = recentFiles;
        // Cards and the recent-files store must be set before ApplyLocale, which loops over
        // FeatureCards and calls RefreshRecent.
        _cards = BuildCards();
        ApplyLocale();
        _activation.PropertyChanged += OnActivationChanged;
        Localization.LanguageChanged += OnLanguageChanged;
    }

    public IReadOnlyList<FeatureCardModel> FeatureCards => _cards;

    /// <summary>最近处理——点击进入对应功能页。</summary>
    public ObservableCollection<RecentFileModel> RecentFiles { get; } = [];

    [ObservableProperty] private string _heroTitle = string.Empty;
    [ObservableProperty] private string _heroDesc = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;

    public bool IsActivated => _activation.IsActivated;

    /// <summary>
    /// Activation may have changed elsewhere and new items may have been recorded since the last
    /// visit, so both are re-read on every entry.
    /// </summary>
    public override void NavigateIn()
    {
        RefreshCardLocks();
        RefreshRecent();
        // 从激活页返回时刷新激活态绑定
        OnPropertyChanged(nameof(IsActivated));
    }

    [RelayCommand]
    private void OpenFeature(FeatureCardModel? card)
    {
        if (card is null) return;
        // 付费功能未激活时同样进入对应页
        Navigate.GoTo(card.Key);
    }

    [RelayCommand]
    private void OpenActivation() => Navigate.GoTo("Activation");

    [RelayCommand]
    private void OpenRecent(RecentFileModel? item)
    {
        if (item is null) return;
        // Keys not in the map are used as they are, so a record that already holds a view key
        // still navigates; "Ocr.Crumb" becomes "LocalOcr", while "LocalOcr" passes through
        // unchanged.
        Navigate.GoTo(s_viewKeyByCrumb.GetValueOrDefault(item.ActionKey, item.ActionKey));
    }

    /// <summary>记录里存的是页面的词条键（"Ocr.Crumb"），导航要用视图键。</summary>
    private static readonly Dictionary<string, string> s_viewKeyByCrumb = new()
    {
        ["Redact.Crumb"] = "Redaction", ["Diff.Crumb"] = "DiffCompare", ["Ocr.Crumb"] = "LocalOcr",
        ["Encrypt.Crumb"] = "PermissionEncrypt", ["Meta.Crumb"] = "MetadataClean", ["Archive.Crumb"] = "PdfArchive",
        ["Merge.Crumb"] = "MergeSplitCompress", ["Batch.Crumb"] = "BatchRedaction", ["Invoice.Crumb"] = "InvoiceDedup",
    };

    private void RefreshRecent()
    {
        // The list is refilled from the store rather than diffed. Each item is given its localized
        // action text and relative time here, so the time is only as fresh as the last refresh.
        RecentFiles.Clear();
        foreach (var item in _recentFiles.GetAll())
        {
            item.ActionText = Localization.Localize(item.ActionKey);
            item.TimeText = RelativeTime(item.Timestamp);
            RecentFiles.Add(item);
        }
    }

    private void RefreshCardLocks()
    {
        // Lock state comes from each card's own feature grant, not from IsActivated, so a partial
        // license unlocks only its granted features.
        foreach (var card in FeatureCards)
            card.IsUnlocked = _activation.IsFeatureGranted(card.Feature);
    }

    private void ApplyLocale()
    {
        HeroTitle = Localization.Localize("Home.HeroTitle");
        HeroDesc = Localization.Localize("Home.HeroDesc");
        RefreshStatus();
        foreach (var card in FeatureCards)
        {
            card.Title = Localization.Localize(card.TitleKey);
            card.Description = Localization.Localize(card.DescKey);
        }
        RefreshRecent();
    }

    private void RefreshStatus()
    {
        // Not activated shows the free status, and a full package shows the activated status. Any
        // other license shows the partial status formatted with the granted feature count.
        StatusText = !_activation.IsActivated
            ? Localization.Localize("Home.Status.Free")
            : _activation.Status.IsFullPackage
                ? Localization.Localize("Home.Status.Activated")
                : Localization.LocalizeFormat("Home.Status.Partial", _activation.GrantedFeatureCount);
    }

    private void OnActivationChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties can change lock state or status text, so other changes are
        // ignored.
        if (e.PropertyName is nameof(LicenseViewModel.IsActivated) or nameof(LicenseViewModel.Status))
        {
            RefreshCardLocks();
            RefreshStatus();
            OnPropertyChanged(nameof(IsActivated));
        }
    }

    private void OnLanguageChanged(AppLanguage _) => ApplyLocale();

    private static string RelativeTime(DateTime timestamp)
    {
        // The age is truncated into buckets: 45 seconds gives "<1 min", 90 minutes gives "1 h", 36
        // hours gives "1 d", and 40 days gives the date. A future timestamp gives a negative span
        // and so also "<1 min".
        var span = DateTime.Now - timestamp;
        if (span.TotalMinutes < 1) return "<1 min";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} h";
        if (span.TotalDays < 30) return $"{(int)span.TotalDays} d";
        return timestamp.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Each Key is the view key passed to the navigator, and Feature is what RefreshCardLocks
    /// checks, separately from the Badge shown.
    /// </summary>
    private static IReadOnlyList<FeatureCardModel> BuildCards() =>
    [
        new()
        {
            Key = "Redaction", TitleKey = "Feature.TrueRedaction.Title",
            DescKey = "Feature.TrueRedaction.Desc", Glyph = "▒",
            Badge = NavBadge.Unlock, Feature = FeatureCode.TrueRedaction
        },
        new()
        {
            Key = "DiffCompare", TitleKey = "Feature.DiffCompare.Title",
            DescKey = "Feature.DiffCompare.Desc", Glyph = "⇄",
            Badge = NavBadge.Unlock, Feature = FeatureCode.DiffCompare
        },
        new()
        {
            Key = "LocalOcr", TitleKey = "Feature.LocalOcr.Title",
            DescKey = "Feature.LocalOcr.Desc", Glyph = "A",
            Badge = NavBadge.Free, Feature = FeatureCode.LocalOcr
        },
        new()
        {
            Key = "PermissionEncrypt", TitleKey = "Feature.PermissionEncrypt.Title",
            DescKey = "Feature.PermissionEncrypt.Desc", Glyph = "🔒",
            Badge = NavBadge.Free, Feature = FeatureCode.PermissionEncrypt
        },
        new()
        {
            Key = "MetadataClean", TitleKey = "Feature.MetadataClean.Title",
            DescKey = "Feature.MetadataClean.Desc", Glyph = "⚙",
            Badge = NavBadge.Free, Feature = FeatureCode.MetadataClean
        },
        new()
        {
            Key = "PdfArchive", TitleKey = "Feature.PdfArchive.Title",
            DescKey = "Feature.PdfArchive.Desc", Glyph = "▣",
            Badge = NavBadge.Unlock, Feature = FeatureCode.PdfArchive
        }
    ];
}
