/*
 * Backs the activation page: it shows this machine's code, activates a typed or store-retrieved
 * code, deactivates, and lists store products to buy. Display state is rebuilt by Build, which
 * reads the shared LicenseViewModel's status and machine code. Build runs at construction, on
 * navigation, after each successful activation, refresh or deactivation, on a language change, and
 * when the shared state reports a relevant property change. Store data comes from StoreClient:
 * products load silently on navigation, purchases open in the browser, and paid orders are polled
 * for a code that still passes local activation.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using A;
using App.Invoices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;
using Pelnovo.Models;
using Pelnovo.Support;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

/// <summary>个人授权页面：本机码展示、激活码输入与授权状态。</summary>
public sealed partial class ActivationViewModel :
    NavigableViewModel
{
    /// <summary>
    /// Placeholder shown as the price of the unactivated tier, which has no price.
    /// </summary>
    private const string NoPriceText = "—";
    private const string FreePriceText = "¥0";

    private readonly ILicenseService _service;
    private readonly ILicenseStore _licenseStore;
    private readonly NotificationService _notice;
    /// <summary>
    /// Shared license state: its Status and MachineCode drive Build, and ApplyStatus/Reload update
    /// it.
    /// </summary>
    private readonly LicenseViewModel _stateStore;
    private readonly StoreClient _storeCatalog;
    // 商店参考售价；未加载到商品时为空，回落到本地化文案。
    private string? _buyoutPriceText;

    [ObservableProperty]
    private string _machineCode = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isActivated;

    [ObservableProperty]
    private string _licensedEmail = string.Empty;

    [ObservableProperty]
    private string _expireText = string.Empty;

    [ObservableProperty]
    private string _codeInput = string.Empty;

    [ObservableProperty]
    private bool _isFullyLicensed;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasProducts;

    [ObservableProperty]
    private bool _isProductsLoading;

    [ObservableProperty]
    private string _storeMessage = string.Empty;

    [ObservableProperty]
    private bool _isRetrieving;

    /// <summary>构造激活视图模型，订阅多语言与授权状态变化。</summary>
    public ActivationViewModel(
        INavigate navigate,
        ILicenseService service,
        ILicenseStore licenseStore,
        NotificationService notice,
        LicenseViewModel stateStore,
        StoreClient storeCatalog)
        : base(navigate)
    {
        _service = service;
        _licenseStore = licenseStore;
        _notice = notice;
        _stateStore = stateStore;
        _storeCatalog = storeCatalog;

        // Build runs before the event subscriptions, so every display property is filled before
        // any handler can fire.
        Build();

        // Static event: a language switch re-localizes all Build-produced texts through
        // OnLanguageChanged.
        Localization.LanguageChanged += OnLanguageChanged;
        _stateStore.PropertyChanged += OnStatePropertyChanged;
    }

    /// <summary>是否已提供授权邮箱（无邮箱则不展示联系项）。</summary>
    public bool HasLicensedEmail => !string.IsNullOrWhiteSpace(LicensedEmail);

    // === 授权额度透明化 ===

    /// <summary>已授予（可用）的功能名称列表。</summary>
    public IReadOnlyList<string> GrantedFeatureNames { get; private set; } = [];

    /// <summary>未授予（缺失）的功能名称列表。</summary>
    public IReadOnlyList<string> MissingFeatureNames { get; private set; } = [];

    /// <summary>是否为部分授权（已授权但未包含全部功能）。</summary>
    public bool IsPartialLicense { get; private set; }

    /// <summary>当前档位说明列表：未激活档。</summary>
    public IReadOnlyList<string> UnactivatedFeatures { get; private set; } = [];

    /// <summary>当前档位说明列表：免费体验档。</summary>
    public IReadOnlyList<string> FreeFeatures { get; private set; } = [];

    /// <summary>当前档位说明列表：授权已购档。</summary>
    public IReadOnlyList<string> BuyoutFeatures { get; private set; } = [];

    /// <summary>未激活档的价格文案（无定价）。</summary>
    public string UnactivatedPriceText => NoPriceText;

    /// <summary>免费体验档的价格文案。</summary>
    public string FreePrice => FreePriceText;

    /// <summary>授权已购档的价格文案（商店参考价，未加载时为默认文案）。</summary>
    public string BuyoutPrice => _buyoutPriceText ?? Localization.Localize("Act.Plan.Buyout.Price");

    /// <summary>授权已购档的计费文案。</summary>
    public string BuyoutOnce => Localization.Localize("Act.Plan.Buyout.Once");

    /// <summary>当前是否处于免费体验档（未激活或未生效）。</summary>
    public bool IsFreePlanCurrent => !IsActivated;

    /// <summary>当前是否处于授权已购档（已激活且未过期）。</summary>
    public bool IsBuyoutPlanCurrent => IsActivated;

    // === 在线商店 ===

    /// <summary>加载到的可购商品列表。</summary>
    public ObservableCollection<StoreProductCard> Products { get; } = [];

    // === 命令 ===

    /// <inheritdoc />
    public override void NavigateIn()
    {
        // Rebuilt on every navigation, so the page reflects license changes made while it was
        // hidden.
        Build();
        // Fire-and-forget: LoadProductsSilentlyAsync swallows exceptions, so navigation never
        // waits on or fails because of the store.
        _ = LoadProductsSilentlyAsync();
    }

    /// <summary>激活命令。</summary>
    [RelayCommand]
    private void Activate()
    {
        // A blank code is rejected locally without calling the license service.
        if (string.IsNullOrWhiteSpace(CodeInput))
        {
            _notice.ShowWarning(Localization.Localize("Act.NeedCode"));
            return;
        }

        IsBusy = true;
        try
        {
            // Surrounding whitespace from pasting is trimmed before validation.
            var result = _service.Activate(CodeInput.Trim());
            if (!result.Success)
            {
                _notice.ShowError(FormatFailure(result.Reason), Localization.Localize("Err.Title"));
                return;
            }

            // 激活成功后更新授权状态并刷新本页。
            _stateStore.ApplyStatus(result.Status);
            // Build runs right after ApplyStatus so the status text, feature lists and tier flags
            // match the new status.
            Build();
            // The input is cleared only on success; after a failure the user can correct the code
            // in place.
            CodeInput = string.Empty;
            _notice.ShowInfo(Localization.Localize("Act.Success"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>复制本机码命令。</summary>
    [RelayCommand]
    private void CopyMachineCode()
    {
        try
        {
            // Clipboard access can throw, for example when another process holds it; the catch
            // below swallows that.
            System.Windows.Clipboard.SetText(MachineCode);
            _notice.ShowInfo(Localization.Localize("Act.MachineCodeCopied"));
        }
        catch (Exception)
        {
            // 剪贴板不可用时静默处理。
        }
    }

    /// <summary>刷新授权页命令。</summary>
    [RelayCommand]
    private void Refresh()
    {
        // Reload rereads the stored license into the shared state before the page is rebuilt from
        // it.
        _stateStore.Reload();
        Build();
    }

    /// <summary>取消激活命令（清空本机保存的激活，回到试用）。</summary>
    [RelayCommand]
    private void Deactivate()
    {
        // Deactivation needs explicit confirmation because it deletes the locally stored
        // activation.
        if (!_notice.AskQuestion(Localization.Localize("Act.DeactivateConfirm")))
        {
            return;
        }

        // Order matters: deleting first lets Reload observe the cleared store, and Build then
        // shows the free tier.
        _licenseStore.Delete();
        _stateStore.Reload();
        Build();
        _notice.ShowInfo(Localization.Localize("Act.Deactivated"));
    }

    /// <summary>加载在线商店商品（未配置时留空）。</summary>
    [RelayCommand]
    private async Task LoadProductsAsync()
    {
        // With no store configured nothing changes: Products, HasProducts and StoreMessage keep
        // their values.
        if (!_storeCatalog.IsConfigured)
        {
            return;
        }

        IsProductsLoading = true;
        StoreMessage = string.Empty;

        try
        {
            var result = await _storeCatalog.GetProductsAsync();
            // Cleared only after the request returns, so the previous cards stay visible while
            // loading; exceptions from the request propagate to the caller.
            Products.Clear();

            if (!result.Success)
            {
                // On failure the list stays empty and the service error, or a generic message, is
                // shown instead.
                HasProducts = false;
                StoreMessage = result.Error ?? Localization.Localize("Err.Unknown");
                return;
            }

            var invalidCount = 0;
            // One detail value is shared across the loop; DisabledReason is read right after
            // TryValidate for the same product, so it reflects that product's result.
            LicenseValidationError detail = default;
            foreach (var product in result.Items)
            {
                var buyable = LicenseValidator.TryValidate(product, out detail);
                if (!buyable)
                {
                    invalidCount++;
                }

                // DurationText: DurationDays of 0 or below reads as perpetual; 365 is formatted
                // through the days template.
                Products.Add(new StoreProductCard
                {
                    Product = product,
                    PriceText = FormatYuan(product.PriceCents),
                    DurationText = product.DurationDays <= 0
                        ? Localization.Localize("Act.Online.Perpetual")
                        : Localization.LocalizeFormat("Act.Online.Days", product.DurationDays),
                    FeatureNames = [.. LicenseValidator.GetFeatureNames(product.Features)
                        .Select(Localization.Localize)],
                    IsBuyable = buyable,
                    DisabledReason = buyable
                        ? null
                        : Localization.Localize(LicenseValidator.ErrorMessageFor(detail)),
                });
            }

            // The empty message and the invalid-count summary are exclusive: an empty list never
            // reports invalid cards.
            HasProducts = Products.Count > 0;
            if (!HasProducts)
            {
                StoreMessage = Localization.Localize("Act.Online.Empty");
            }
            else if (invalidCount > 0)
            {
                // 存在不可购买的卡片时给出一句汇总说明。
                StoreMessage = Localization.LocalizeFormat("Act.Online.InvalidSome", invalidCount);
            }

            // 参考售价回显到授权已购档卡片上。
            _buyoutPriceText = FormatYuan(result.Items);
            // BuyoutPrice is computed, so its change must be raised by hand for bindings to reread
            // it.
            OnPropertyChanged(nameof(BuyoutPrice));
        }
        finally
        {
            IsProductsLoading = false;
        }
    }

    /// <summary>打开购买页（在浏览器中完成付款）。</summary>
    /// <param name="card">当前行卡片（带档位与功能集）。</param>
    [RelayCommand]
    private void OpenBuyPage(StoreProductCard? card)
    {
        // The buy URL carries the machine code, so a purchase cannot be started without one.
        if (string.IsNullOrWhiteSpace(MachineCode))
        {
            _notice.ShowWarning(Localization.Localize("Act.MachineCodeMissing"));
            return;
        }

        // 带上当前商品编码（可为空）。
        var url = _storeCatalog.BuildBuyUrl(MachineCode, card?.Code);

        try
        {
            // UseShellExecute hands the URL to the system's default browser.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            _notice.ShowInfo(Localization.Localize("Act.Buy.Opened"));
        }
        catch (Exception)
        {
            try
            {
                // If the browser cannot be launched, copying the URL lets the user open it
                // manually; a second failure only shows a warning.
                System.Windows.Clipboard.SetText(url);
                _notice.ShowWarning(Localization.Localize("Act.Buy.OpenFailedCopied"));
            }
            catch (Exception)
            {
                _notice.ShowWarning(Localization.Localize("Act.Buy.OpenFailed"));
            }
        }
    }

    /// <summary>付款后取激活码并在本机激活。</summary>
    [RelayCommand]
    private async Task RetrieveCodeAsync()
    {
        // Re-entry guard: a second click while an order query is running is ignored.
        if (IsRetrieving)
        {
            return;
        }

        IsRetrieving = true;
        try
        {
            var result = await _storeCatalog.GetLatestOrderAsync(MachineCode);
            if (!result.Success)
            {
                _notice.ShowWarning(result.Error ?? Localization.Localize("Act.Retrieve.None"));
                return;
            }

            // A successful query can still return an unpaid order or one without a code yet; both
            // count as pending.
            if (!result.IsPaid || string.IsNullOrWhiteSpace(result.ActivationCode))
            {
                _notice.ShowInfo(result.Error ?? Localization.Localize("Act.Retrieve.Pending"));
                return;
            }

            // 取到的激活码仍走本地激活校验。
            var activation = _service.Activate(result.ActivationCode);
            if (!activation.Success)
            {
                // The retrieved code is placed in the input box so the user can see it or retry
                // through Activate.
                CodeInput = result.ActivationCode;
                _notice.ShowError(
                    Localization.LocalizeFormat("Act.Retrieve.ActivateFailed", FormatFailure(activation.Reason)),
                    Localization.Localize("Err.Title"));
                return;
            }

            // Same state update and rebuild as a manual activation.
            _stateStore.ApplyStatus(activation.Status);
            Build();
            _notice.ShowInfo(Localization.Localize("Act.Online.Activated"));
        }
        finally
        {
            IsRetrieving = false;
        }
    }

    /// <summary>后台加载商店商品，失败时静默。</summary>
    private async Task LoadProductsSilentlyAsync()
    {
        try
        {
            // Also catches exceptions from the request itself, which LoadProductsAsync does not
            // handle.
            await LoadProductsAsync();
        }
        catch (Exception)
        {
        }
    }

    // === 构建登记页 ===

    /// <summary>从授权状态与本机码服务重建授权页全部展示属性。</summary>
    private void Build()
    {
        var status = _stateStore.Status;
        // The machine code kept in the shared state wins; the license service supplies it only
        // when that is blank.
        MachineCode = string.IsNullOrWhiteSpace(_stateStore.MachineCode)
            ? _service.GetLicenseKey()
            : _stateStore.MachineCode;

        IsActivated = status.IsActivated;
        IsFullyLicensed = status.IsActivated && status.IsFullPackage;
        // Three cases: not activated gives the free text, full package the activated text,
        // otherwise a partial text with the granted feature count.
        StatusText = !IsActivated
            ? Localization.Localize("Act.Status.Free")
            : status.IsFullPackage
                ? Localization.Localize("Act.Status.Activated")
                : Localization.LocalizeFormat("Act.Status.Partial", _stateStore.GrantedFeatureCount);
        LicensedEmail = IsActivated ? status.Email : string.Empty;
        // DateTime.MinValue marks a missing expiry, which leaves the text empty.
        ExpireText = IsActivated && status.ExpireTime > DateTime.MinValue
            ? status.ExpireTime.ToString("yyyy-MM-dd")
            : string.Empty;

        IsPartialLicense = IsActivated && !status.IsFullPackage;
        // Features are listed in FeatureCatalog.AllFeatures order, filtered by the status, and
        // localized.
        GrantedFeatureNames = !IsActivated
            ? []
            : [.. FeatureCatalog.AllFeatures.Where(status.HasFeature).Select(FeatureName)];
        // Missing features are listed only for a partial license; a full license or no activation
        // gives an empty list.
        MissingFeatureNames = IsPartialLicense
            ? [.. FeatureCatalog.AllFeatures.Where(f => !status.HasFeature(f)).Select(FeatureName)]
            : [];
        // These properties are plain or computed rather than generated observables, so each change
        // is raised explicitly.
        OnPropertyChanged(nameof(GrantedFeatureNames));
        OnPropertyChanged(nameof(MissingFeatureNames));
        OnPropertyChanged(nameof(IsPartialLicense));
        OnPropertyChanged(nameof(HasLicensedEmail));
        OnPropertyChanged(nameof(IsFreePlanCurrent));
        OnPropertyChanged(nameof(IsBuyoutPlanCurrent));
        OnPropertyChanged(nameof(BuyoutPrice));
        OnPropertyChanged(nameof(BuyoutOnce));

        // The free-tier limits come from LicenseViewModel's static values and are formatted into
        // the free tier's descriptions.
        var freeMaxPages = LicenseViewModel.FreeMaxPages;
        var freeDailyOperations = LicenseViewModel.FreeDailyOperations;
        UnactivatedFeatures =
        [
            Localization.Localize("Act.Plan.Unactivated.F1"),
            Localization.Localize("Act.Plan.Unactivated.F2"),
            Localization.Localize("Act.Plan.Unactivated.F3"),
        ];
        FreeFeatures =
        [
            Localization.Localize("Act.Plan.Free.F1"),
            Localization.Localize("Act.Plan.Free.F2"),
            Localization.LocalizeFormat("Act.Plan.Free.F3", freeMaxPages),
            Localization.LocalizeFormat("Act.Plan.Free.F4", freeMaxPages, freeDailyOperations),
        ];
        BuyoutFeatures =
        [
            Localization.Localize("Act.Plan.Buyout.F1"),
            Localization.Localize("Act.Plan.Buyout.F2"),
            Localization.Localize("Act.Plan.Buyout.F3"),
            Localization.Localize("Act.Plan.Buyout.F4"),
        ];
        OnPropertyChanged(nameof(UnactivatedFeatures));
        OnPropertyChanged(nameof(FreeFeatures));
        OnPropertyChanged(nameof(BuyoutFeatures));
    }

    /// <summary>
    /// 把激活失败原因（<see cref="ActivationFailureReason"/>）译为本地化文案。
    /// </summary>
    private static string FormatFailure(ActivationFailureReason reason) => reason switch
    {
        ActivationFailureReason.Empty => Localization.Localize("Act.NeedCode"),
        ActivationFailureReason.BadSignature => Localization.Localize("Err.LicenseInvalid"),
        ActivationFailureReason.WrongMachine => Localization.Localize("Err.LicenseMachineMismatch"),
        ActivationFailureReason.BadFormat => Localization.Localize("Err.LicenseInvalid"),
        ActivationFailureReason.Expired => Localization.Localize("Err.LicenseExpired"),
        ActivationFailureReason.WrongApp => Localization.Localize("Err.LicenseWrongApp"),
        _ => Localization.Localize("Err.Unknown"),
    };

    /// <summary>按 Key 查功能的界面名称。</summary>
    private static string FeatureName(LicenseFeature feature) =>
        Localization.Localize(FeatureCatalog.GetFeatureKey(feature));

    /// <summary>取授权已购档的参考售价：优先最便宜的全功能商品，否则取功能最多者中最便宜的。</summary>
    private static string? FormatYuan(IReadOnlyList<LicenseDefinition> products)
    {
        // Free or zero-priced products and those with no feature bits are ignored; if none remain
        // the caller uses the default price text.
        var valid = products.Where(p => p.PriceCents > 0 && p.Features != 0).ToList();
        if (valid.Count == 0)
        {
            return null;
        }

        // A product counts as a full package only if its Features contain every bit of this mask.
        var fullPackage = 63;
        // Cheapest full-package product first; otherwise the highest Features value, cheapest on
        // ties. Example: A (mask features, 5000 cents) and B (mask plus an extra bit, 3000 cents)
        // both qualify, so B wins and gives ¥30.
        var pick = valid.Where(p => (p.Features & fullPackage) == fullPackage).OrderBy(p => p.PriceCents).FirstOrDefault()
            ?? valid.OrderByDescending(p => p.Features).ThenBy(p => p.PriceCents).First();
        // Whole yuan print without decimals (2000 cents gives ¥20); otherwise two decimals (1999
        // cents gives ¥19.99).
        return FormatYuan(pick.PriceCents);
    }

    /// <summary>分展示为人民币元。</summary>
    private static string FormatYuan(int cents) =>
        cents % 100 == 0 ? $"¥{cents / 100}" : $"¥{cents / 100m:0.00}";

    /// <summary>语言变更后重建授权页。</summary>
    private void OnLanguageChanged(AppLanguage obj) => Build();

    /// <summary>授权状态变更后重建授权页。</summary>
    private void OnStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only activation, status or machine-code changes rebuild the page; other changes on the
        // shared state are ignored.
        if (e.PropertyName is nameof(LicenseViewModel.IsActivated) or nameof(LicenseViewModel.Status)
            or nameof(LicenseViewModel.MachineCode))
        {
            Build();
        }
    }
}
