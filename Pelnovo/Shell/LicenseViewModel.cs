/*
 * Holds the licence state shared across the app. Reload fills MachineCode from the licence
 * service, revalidates to get Status and sets HadStoredLicense, and the feature queries then read
 * Status. Changing Status also raises IsActivated.
 */
using A;
using App.Invoices;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;

namespace Shell;

/// <summary>
/// 全程序共用的授权状态。状态经 <see cref="ILicenseService.Revalidate"/> 重新校验得来，
/// 手改过的授权文件不会通过。
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    /// <summary>免费档每个文件的页数上限。</summary>
    public const int FreeMaxPages = FeatureCatalog.BasicPageLimit;

    /// <summary>免费档每日可处理次数（套餐说明中显示）。</summary>
    public const int FreeDailyOperations = 10;

    private readonly ILicenseService _license;
    private readonly ILicenseStore _store;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActivated))]
    private LicenseStatus _status = LicenseStatus.Unactivated();

    [ObservableProperty] private string _machineCode = string.Empty;

    public LicenseViewModel(ILicenseService license, ILicenseStore store)
    {
        _license = license;
        _store = store;
        // Runs at construction, so Status and MachineCode are filled before any binding reads
        // them.
        Reload();
    }

    public bool IsActivated => Status.IsActivated;

    /// <summary>有本地授权记录但它当前无效（过期、换机、被改动）。</summary>
    public bool HadStoredLicense { get; private set; }

    public int GrantedFeatureCount => FeatureCatalog.AllFeatures.Count(Status.HasFeature);

    public bool IsUnlimitedPages => Status.HasFeature(LicenseFeature.UnlimitedPages);

    /// <summary>免费功能恒为 true；付费功能需有效授权包含它。</summary>
    public bool IsFeatureGranted(FeatureCode code) =>
        FeatureCatalog.IncludesFeature(code, Status.IsActivated ? Status.GrantedFeatures : 0);

    /// <summary>
    /// Takes the given status as it is, without revalidating and without touching MachineCode or
    /// HadStoredLicense.
    /// </summary>
    public void ApplyStatus(LicenseStatus status) => Status = status;

    public void Reload()
    {
        MachineCode = _license.GetLicenseKey();
        var status = _license.Revalidate();
        // Set before Status so that handlers reacting to the Status change already see the new
        // value. It is true only when revalidation fails but the store still loads a record.
        HadStoredLicense = !status.IsActivated && _store.Load() is not null;
        Status = status;
    }
}
