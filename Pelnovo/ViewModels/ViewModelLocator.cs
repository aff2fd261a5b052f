/*
 * Gives bindings one property per page view model, and each read resolves that type again from the
 * default Ioc container.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Pelnovo.ArchiveViews;
using Shell;

namespace Pelnovo.ViewModels;

/// <summary>
/// 各页面视图模型的取用入口：通过 <c>Ioc.Default</c> 从容器解析。
/// </summary>
public sealed class ViewModelLocator
{
    /// <summary>
    /// Bindings must use these property names, which do not always match the type; for example,
    /// PdfToolsView resolves MergeViewModel.
    /// </summary>
    public ShellViewModel MainView => Resolve<ShellViewModel>();
    public HomePageViewModel HomeView => Resolve<HomePageViewModel>();
    public RedactionViewModel RedactionView => Resolve<RedactionViewModel>();
    public DiffViewModel DiffCompareView => Resolve<DiffViewModel>();
    public OcrViewModel LocalOcrView => Resolve<OcrViewModel>();
    public PdfEncryptViewModel EncryptView => Resolve<PdfEncryptViewModel>();
    public MetadataViewModel MetadataCleanView => Resolve<MetadataViewModel>();
    public ArchiveViewModel PdfArchiveView => Resolve<ArchiveViewModel>();
    public MergeViewModel PdfToolsView => Resolve<MergeViewModel>();
    public BatchRedactionViewModel BatchRedactionView => Resolve<BatchRedactionViewModel>();
    public InvoiceRenameViewModel InvoiceDedupView => Resolve<InvoiceRenameViewModel>();
    public ActivationViewModel ActivationView => Resolve<ActivationViewModel>();
    public AboutViewModel AboutView => Resolve<AboutViewModel>();

    /// <summary>
    /// GetRequiredService throws if the type is not registered. Whether repeated reads return the
    /// same instance depends on the lifetime it was registered with.
    /// </summary>
    private static T Resolve<T>() where T : class =>
        Ioc.Default.GetRequiredService<T>();
}
