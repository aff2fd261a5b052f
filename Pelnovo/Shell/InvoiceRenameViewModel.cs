/*
 * Lets the user pick a folder, scan its top level for invoice details, review the results in a
 * table with duplicates marked, and rename the files by a template. A successful scan is stored in
 * _scan, which is the only thing ApplyAsync renames from. Every scan first clears both the table
 * and that stored result. Both commands go through the base class's unlock check, and a rename
 * ends by rescanning so the table shows the new names.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using A;
using App.Invoices;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;
using Pelnovo.Models;
using Pelnovo.ViewModels;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

/// <summary>发票批量命名：识别号码/金额/日期，按模板重命名。</summary>
public sealed partial class InvoiceRenameViewModel : FeatureLockViewModel
{
    protected override FeatureCode Feature => FeatureCode.InvoiceDedup;
    private const string DefaultTemplate = "{销售方}_{发票号}_{金额}";

    [ObservableProperty] private string _template = DefaultTemplate;
    [ObservableProperty] private bool _highlightDuplicates = true;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _duplicateCountText = string.Empty;
    [ObservableProperty] private string _excludedCountText = string.Empty;
    [ObservableProperty] private string _emptyHintText = string.Empty;

    /// <summary>
    /// Null until a scan succeeds and reset at the start of every scan; ApplyAsync will not run
    /// while it is null or holds no invoices.
    /// </summary>
    private InvoiceScanResult? _scan;

    public InvoiceRenameViewModel(INavigate navigate, LicenseViewModel activation, FileDialogService dialogs, NotificationService notifier, IPdfService pdf, IRecentFilesStore recent)
        : base(navigate, activation, dialogs, notifier, pdf, recent)
    {
        Template = DefaultTemplate;
    }

    public ObservableCollection<InvoiceRowModel> Invoices { get; } = [];
    public bool HasFolder => !string.IsNullOrWhiteSpace(InputDirectory);
    /// <summary>
    /// The trailing separator is trimmed first because Path.GetFileName returns an empty string for
    /// a path ending in one; a folder path ending in "Scans" plus a separator then shows "Scans".
    /// </summary>
    public string FolderName => HasFolder ? Path.GetFileName(InputDirectory.TrimEnd(Path.DirectorySeparatorChar)) : string.Empty;

    [ObservableProperty]
    private string _inputDirectory = string.Empty;

    /// <summary>
    /// HasFolder and FolderName are computed from InputDirectory and have no change events of their
    /// own, so their bindings are notified here.
    /// </summary>
    partial void OnInputDirectoryChanged(string value)
    {
        OnPropertyChanged(nameof(HasFolder));
        OnPropertyChanged(nameof(FolderName));
    }

    [RelayCommand] private void SetTemplate(string template) => Template = template;

    [RelayCommand]
    private void PickFolder()
    {
        var folder = Dialogs.PickFolder(Localization.Localize("Invoice.Crumb"));
        if (folder is not null) InputDirectory = folder;
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        // The folder is checked before the unlock, so a missing folder is reported even when the
        // feature is locked.
        if (!HasFolder) { ShowError("Invoice.NoFolder"); return; }
        if (!RequireUnlock()) return;

        IsBusy = true;
        HasResult = false;
        // Old rows and the old scan are cleared before scanning so a failed scan never leaves
        // stale results on screen or for ApplyAsync.
        Invoices.Clear();
        _scan = null;
        try
        {
            var result = await Pdf.ScanInvoicesAsync(new InvoiceScanRequest { InputDirectory = InputDirectory, Recursive = false });
            if (!result.Success) { Notifier.ShowError(result.Message, Localization.Localize("Err.Title")); return; }

            // Stored only on success; after a failed scan ApplyAsync has nothing to rename.
            _scan = result;
            // Numbers are matched ignoring case, so rows whose numbers differ only in letter case
            // are all marked as duplicates.
            var dupSet = new HashSet<string>(result.DuplicateNumbers, StringComparer.OrdinalIgnoreCase);
            foreach (var invoice in result.Invoices)
                Invoices.Add(ToRow(invoice, dupSet));

            DuplicateCountText = Localization.LocalizeFormat("Invoice.DuplicateCount", result.DuplicateNumbers.Count);
            // At zero the text stays empty, so no excluded-count line is shown.
            ExcludedCountText = result.ExcludedCount > 0
                ? Localization.LocalizeFormat("Invoice.ExcludedCount", result.ExcludedCount)
                : string.Empty;
            EmptyHintText = result.Invoices.Count == 0 ? Localization.Localize("Invoice.NoInvoice") : string.Empty;
            HasResult = true;
            // The home page maps this crumb key back to the "InvoiceDedup" view when the recent
            // item is clicked.
            RecentFiles.Add(InputDirectory, "Invoice.Crumb");
        }
        catch (Exception ex)
        {
            Notifier.ShowError(ex.Message, Localization.Localize("Err.Title"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // An empty scan is treated like no scan and gets the same no-folder message.
        if (_scan is null || _scan.Invoices.Count == 0)
        {
            ShowError("Invoice.NoFolder");
            return;
        }
        if (!RequireUnlock()) return;

        IsBusy = true;
        try
        {
            // Unrecognized files are always skipped, and duplicates get a prefix only when the
            // highlight option is on.
            var request = new InvoiceRenameRequest
            {
                Template = Template,
                SkipUnrecognized = true,
                PrefixDuplicates = HighlightDuplicates
            };
            var result = await Pdf.RenameInvoicesAsync(_scan, request);
            if (!result.Success)
            {
                Notifier.ShowError(result.Message, Localization.Localize("Err.Title"));
                return;
            }
            Notifier.ShowInfo(
                Localization.LocalizeFormat("Invoice.Done", result.OutputPaths.Count, _scan.DuplicateNumbers.Count),
                Localization.Localize("Common.Success"));
            // The rescan reads InputDirectory again and replaces both _scan and the rows, and it
            // reports errors from the scan itself.
            await ScanAsync(); // 重扫反映新文件名
        }
        catch (Exception ex)
        {
            Notifier.ShowError(ex.Message, Localization.Localize("Err.Title"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static InvoiceRowModel ToRow(InvoiceData info, HashSet<string> dupSet)
    {
        // A missing number is never counted as a duplicate.
        var isDup = info.InvoiceNumber is not null && dupSet.Contains(info.InvoiceNumber);
        // The status text puts duplicate before recognized before unrecognized. ShowRecognized is
        // false for duplicates, while an unrecognized duplicate still sets ShowUnrecognized. An
        // amount of 1234.5 shows as "¥1234.50".
        return new InvoiceRowModel
        {
            FileName = Path.GetFileName(info.FilePath),
            InvoiceNumber = OrDash(info.InvoiceNumber),
            // 解析未知就显示 "—"，不把未知当已知
            AmountText = info.Amount is { } amount ? $"¥{amount:0.00}" : "—",
            DateText = info.IssueDate?.ToString("yyyy-MM-dd") ?? "—",
            SellerText = OrDash(info.Seller),
            IsDuplicate = isDup,
            ShowRecognized = info.IsRecognized && !isDup,
            ShowUnrecognized = !info.IsRecognized,
            StatusText = Localization.Localize(isDup ? "Invoice.Duplicate" : info.IsRecognized ? "Invoice.Recognized" : "Invoice.Unrecognized")
        };
    }

    /// <summary>
    /// Whitespace-only values count as missing, just like null and empty ones.
    /// </summary>
    private static string OrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
}
