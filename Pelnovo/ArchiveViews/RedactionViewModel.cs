/*
 * Drives a single-file PDF redaction page. Picking a file runs recognition through the PDF
 * service, which fills the invoice preview rows and records whether the text came from a text
 * layer or from OCR. Export builds a redaction request from the checked field rules and the typed
 * keywords. The shared `_documentTextSource` field and `IsImagePdf` decide whether export is
 * allowed: non-.pdf paths and OCR-recognized documents are refused. The same field checkboxes
 * drive both the preview rows and the export rules, so toggling one re-notifies every row.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using A;
using App.Invoices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;
using Pelnovo.Models;
using Pelnovo.ViewModels;
using Shell;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Pelnovo.ArchiveViews;

/// <summary>
/// 脱敏独立页 ViewModel：文件、关键词、发票预览与导出。
/// </summary>
public sealed partial class RedactionViewModel : FeatureLockViewModel
{
    /// <summary>
    /// Built once in the constructor and never replaced, so the PropertyChanged subscriptions made
    /// there stay attached to the options the view shows.
    /// </summary>
    private readonly IReadOnlyList<BatchFieldOption> _fieldOptions;

    [ObservableProperty]
    private bool _hasInvoicePreview;

    [ObservableProperty]
    private bool _hasPreviewMessage;

    /// <summary>
    /// Plain field, not observable: `PreviewSourceText` mirrors it only after
    /// `RefreshPreviewSourceText` runs. It is reset to None for non-PDF paths, exceptions and a
    /// cleared path, and `ExportAsync` reads it to refuse OCR documents.
    /// </summary>
    private DocumentTextSource _documentTextSource;

    [ObservableProperty]
    private bool _hasResult;

    /// <summary>
    /// True only after a successful recognition whose source is OCR. `CanExport` depends on it, and
    /// preview rows get no option in that case.
    /// </summary>
    [ObservableProperty]
    private bool _isImagePdf;

    [ObservableProperty]
    private string _inputPath = string.Empty;

    [ObservableProperty]
    private string _previewSourceText = string.Empty;

    [ObservableProperty]
    private string _previewMessage = string.Empty;

    [ObservableProperty]
    private string _keywordText = string.Empty;

    [ObservableProperty]
    private bool _clearMetadata = true;

    [ObservableProperty]
    private string _hitDetail = string.Empty;

    [ObservableProperty]
    private string _outputPath = string.Empty;

    /// <inheritdoc />
    protected override FeatureCode Feature => FeatureCode.TrueRedaction;

    /// <summary>初始化 ViewModel。</summary>
    public RedactionViewModel(
        INavigate navigate,
        LicenseViewModel license,
        FileDialogService dialogs,
        NotificationService notifier,
        IPdfService pdf,
        IRecentFilesStore recentFiles)
        : base(navigate, license, dialogs, notifier, pdf, recentFiles)
    {
        // Options must exist and carry localized labels before the loop below subscribes to them
        // and bindings read them.
        _fieldOptions = BatchFieldOption.CreateDefaults();
        RefreshFieldOptionLabels();

        foreach (var option in FieldOptions)
        {
            // Any checkbox change must refresh the preview rows, which show redaction state per
            // option.
            option.PropertyChanged += FieldOption_PropertyChanged;
        }

        // `CanExport` is computed, so changes to its inputs are forwarded as a change to it.
        PropertyChanged += ViewModelPropertyChanged;
    }

    /// <summary>批量字段复选项（发票预览脱敏开关复用）。</summary>
    public IReadOnlyList<BatchFieldOption> FieldOptions => _fieldOptions;

    /// <summary>发票预览行。</summary>
    public ObservableCollection<InvoicePreviewRow> InvoiceRows { get; } = [];

    /// <summary>当前是否选择了文件。</summary>
    public bool HasFile => !string.IsNullOrWhiteSpace(InputPath);

    /// <summary>当前文件名（与批处理一致）。</summary>
    public string FileName => HasFile ? Path.GetFileName(InputPath) : string.Empty;

    /// <summary>是否可执行导出脱敏。</summary>
    public bool CanExport => !IsImagePdf && !IsBusy;

    /// <summary>选择单个 PDF 文件。</summary>
    [RelayCommand]
    private async Task PickFileAsync()
    {
        // A null result means the dialog was cancelled, and the current file and preview are left
        // as they were.
        var selectedFile = Dialogs.PickPdfFile(Localization.Localize("Redact.Crumb"));
        if (selectedFile is null)
        {
            return;
        }

        // Assigning fires `OnInputPathChanged`, which updates `HasFile` and `FileName` before
        // recognition starts.
        InputPath = selectedFile;
        // Busy while the new file is recognized, so export (CanExport) waits for its own text
        // source instead of using the previous file's.
        IsBusy = true;
        try
        {
            await PreviewCurrentFileAsync(selectedFile);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>导出已脱敏的 PDF。</summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        if (!HasFile)
        {
            ShowError("Redact.NoFile");
            return;
        }

        // When `RequireUnlock` returns false the export stops here, before any dialog opens.
        if (!RequireUnlock())
        {
            return;
        }

        // The extension is checked again here, because `InputPath` is not guaranteed to be a PDF
        // even after preview warned about it.
        if (!string.Equals(Path.GetExtension(InputPath), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            Notifier.ShowWarning(Localization.Localize("Redact.ImageExportUnsupported"), Localization.Localize("Err.Title"));
            return;
        }

        // Matches the image-PDF prompt shown in preview: documents whose text came from OCR are
        // not exported.
        if (_documentTextSource == DocumentTextSource.Ocr)
        {
            Notifier.ShowWarning(Localization.Localize("Redact.OcrExportUnsupported"), Localization.Localize("Err.Title"));
            return;
        }

        var rules = GetSelectedFieldRules();
        var keywords = GetManualKeywords();
        // Either checked field rules or typed keywords are enough. Only both being empty blocks
        // the export.
        if (rules.Count == 0 && keywords.Count == 0)
        {
            Notifier.ShowWarning(Localization.Localize("Redact.NoKeyword"), Localization.Localize("Err.Title"));
            return;
        }

        // For example, "invoice.pdf" suggests "invoice_redacted".
        var suggestedFileName = $"{Path.GetFileNameWithoutExtension(InputPath)}_redacted";
        var savePath = Dialogs.SavePdfFile(Localization.Localize("Redact.Export"), suggestedFileName);
        if (savePath is null)
        {
            return;
        }

        IsBusy = true;
        // Cleared before the call so a failed export does not leave the previous result on screen.
        HasResult = false;
        try
        {
            var result = await Pdf.RedactAsync(new RedactionRequest
            {
                InputPath = InputPath,
                OutputPath = savePath,
                Keywords = keywords,
                FieldRules = rules,
                ClearMetadata = ClearMetadata
            });

            // A missing outcome is treated like a failure and reported with the service's message.
            // The finally block still clears `IsBusy`.
            if (!result.Success || result.Outcome is null)
            {
                Notifier.ShowError(result.Message, Localization.Localize("Err.Title"));
                return;
            }

            var outcome = result.Outcome;
            OutputPath = outcome.OutputPath;
            // Lists what was requested, not what matched. Two checked options plus keyword "abc"
            // join as "Label1、Label2、abc".
            HitDetail = Localization.LocalizeFormat("Redact.HitDetail",
                outcome.HitCount, string.Join("、", GetSelectedValueLabels()));
            HasResult = true;

            // A zero-hit export still produces an output path and is added to recent files, but it
            // warns instead of reporting success.
            if (outcome.HitCount == 0)
            {
                Notifier.ShowWarning(Localization.Localize("Batch.ZeroHit"), Localization.Localize("Err.Title"));
            }
            else
            {
                Notifier.ShowInfo(Localization.LocalizeFormat("Redact.Done",
                    outcome.OutputPath, outcome.PageCount, outcome.HitCount), Localization.Localize("Common.Success"));
            }

            RecentFiles.Add(outcome.OutputPath, "Redact.Crumb");
        }
        catch (Exception ex)
        {
            // Exceptions from the service are shown as an error. `IsBusy` is cleared in every
            // path, including the early return above.
            Notifier.ShowError(ex.Message, Localization.Localize("Err.Title"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>预览当前 PDF 识别到的文件元信息（只读）。</summary>
    [RelayCommand]
    private void PreviewMetadata()
    {
        if (!HasFile)
        {
            ShowError("Redact.NoFile");
            return;
        }

        try
        {
            // Runs synchronously on the calling thread; blank or missing values are shown as "—"
            // by the `Display` overloads.
            var metadata = Pdf.ReadMetadata(InputPath);
            var lines = new List<string>
            {
                $"{Localization.Localize("Meta.Author")}: {Display(metadata.Author)}",
                $"{Localization.Localize("Meta.Device")}: {Display(metadata.Creator)} / {Display(metadata.Producer)}",
                $"{Localization.Localize("Meta.Time")}: {Display(metadata.CreationDate)} / {Display(metadata.ModificationDate)}",
                $"{Localization.Localize("Meta.Embedded")}: {metadata.EmbeddedObjectCount}"
            };
            Notifier.ShowInfo(string.Join(Environment.NewLine, lines), Localization.Localize("Redact.PreviewMeta"));
        }
        catch (Exception ex)
        {
            Notifier.ShowError(ex.Message, Localization.Localize("Err.Title"));
        }
    }

    /// <summary>预览当前 PDF 识别到的关键词。</summary>
    [RelayCommand]
    private void PreviewValues()
    {
        if (!HasFile)
        {
            ShowError("Redact.NoFile");
            return;
        }

        // Unlike export, only checked field rules count here, and typed keywords are not
        // previewed.
        var rules = GetSelectedFieldRules();
        if (rules.Count == 0)
        {
            Notifier.ShowWarning(Localization.Localize("Redact.NoKeyword"), Localization.Localize("Err.Title"));
            return;
        }

        try
        {
            var values = Pdf.GetFieldValues(InputPath, rules);
            if (values.Count == 0)
            {
                Notifier.ShowWarning(Localization.Localize("Redact.NoValueFound"), Localization.Localize("Err.Title"));
                return;
            }

            // At most 20 values are listed. With 35 values, the first 20 are joined and a second
            // line "… 35" plus the localized items word is added.
            var lines = string.Join("、", values.Take(20));
            if (values.Count > 20)
            {
                lines += $"{Environment.NewLine}… {values.Count} {Localization.Localize("Common.Items")}";
            }

            Notifier.ShowInfo(lines, Localization.Localize("Redact.PreviewValues"));
        }
        catch (Exception ex)
        {
            Notifier.ShowError(ex.Message, Localization.Localize("Err.Title"));
        }
    }

    /// <summary>跳转到归档页。</summary>
    [RelayCommand]
    private void OpenArchive()
    {
        Navigate.GoTo("PdfArchive");
    }

    /// <summary>
    /// Rebuilds text produced in code rather than bound to resources: option labels, preview row
    /// labels and the source caption.
    /// </summary>
    protected override void RefreshLocalizedText()
    {
        RefreshFieldOptionLabels();
        InvoicePreviewRow.RefreshLabels(InvoiceRows);
        RefreshPreviewSourceText();
    }

    private async Task PreviewCurrentFileAsync(string filePath)
    {
        // A non-PDF path resets all preview state to None and warns. Export later refuses it by
        // extension as well.
        if (!string.Equals(Path.GetExtension(filePath), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            InvoiceRows.Clear();
            HasInvoicePreview = false;
            IsImagePdf = false;
            _documentTextSource = DocumentTextSource.None;
            PreviewMessage = Localization.Localize("Redact.OnlyPdf");
            HasPreviewMessage = true;
            RefreshPreviewSourceText();
            Notifier.ShowWarning(PreviewMessage, Localization.Localize("Err.Title"));
            return;
        }

        try
        {
            // Every rule that has an option is requested, whether checked or not, so all preview
            // rows can be filled regardless of the checkboxes. `Distinct` covers options that
            // share a rule.
            var rules = FieldOptions.Select(option => option.Rule).Distinct().ToList();
            var recognition = await Pdf.RecognizeDocumentAsync(filePath, rules);
            // Stored before `Success` is checked, so a failed recognition still keeps the source
            // it reported.
            _documentTextSource = recognition.Source;
            // Rows are cleared only after the await, so the old preview stays visible until the
            // new result arrives.
            InvoiceRows.Clear();

            if (!recognition.Success)
            {
                HasInvoicePreview = false;
                IsImagePdf = false;
                PreviewMessage = recognition.Message;
                HasPreviewMessage = !string.IsNullOrWhiteSpace(recognition.Message);
                RefreshPreviewSourceText();
                if (HasPreviewMessage)
                {
                    Notifier.ShowWarning(recognition.Message, Localization.Localize("Err.Title"));
                }
                return;
            }

            foreach (var row in ToInvoicePreviewRows(recognition))
            {
                InvoiceRows.Add(row);
            }

            HasInvoicePreview = true;
            // Three cases. OCR shows the image prompt and disables export. A text-layer file that
            // is not an invoice shows a prompt but can still be exported. An invoice shows the
            // service message only if it is non-blank.
            if (recognition.Source == DocumentTextSource.Ocr)
            {
                IsImagePdf = true;
                PreviewMessage = Localization.Localize("Redact.ImagePdfPrompt");
                HasPreviewMessage = true;
            }
            else if (!recognition.IsInvoice)
            {
                IsImagePdf = false;
                PreviewMessage = Localization.Localize("Redact.NotInvoicePrompt");
                HasPreviewMessage = true;
            }
            else
            {
                IsImagePdf = false;
                PreviewMessage = recognition.Message;
                HasPreviewMessage = !string.IsNullOrWhiteSpace(recognition.Message);
            }

            RefreshPreviewSourceText();
        }
        catch (Exception ex)
        {
            // Any exception resets state the same way as a non-PDF path, but the message appears
            // only inline, without a notifier popup.
            InvoiceRows.Clear();
            HasInvoicePreview = false;
            IsImagePdf = false;
            _documentTextSource = DocumentTextSource.None;
            PreviewMessage = ex.Message;
            HasPreviewMessage = true;
            RefreshPreviewSourceText();
        }
    }

    private List<InvoicePreviewRow> ToInvoicePreviewRows(DocumentRecognition recognition)
    {
        // When no invoice was parsed, an empty invoice stands in so that rows with a rule fall
        // back to the recognized field values.
        var invoice = recognition.Invoice ?? new InvoiceData { FilePath = InputPath };

        // Returns null when recognition found nothing for the rule. The row then receives null.
        string? Value(SensitiveFieldRule rule) =>
            recognition.FieldValues.TryGetValue(rule, out var value) ? value : null;

        // Seller and date rows pass no rule, so they never get an option. A non-null amount is
        // formatted like 1234.5 → "¥1,234.50", and a null amount falls back to the recognized raw
        // text.
        var rows = new List<InvoicePreviewRow>
        {
            InvoicePreviewRow.Create(
                "Home.Invoice.Number",
                invoice.InvoiceNumber ?? Value(SensitiveFieldRule.InvoiceNumber),
                SensitiveFieldRule.InvoiceNumber),
            InvoicePreviewRow.Create("Home.Invoice.Seller", invoice.Seller),
            InvoicePreviewRow.Create(
                "Home.Invoice.Amount",
                invoice.Amount is null ? Value(SensitiveFieldRule.MonetaryAmount) : $"¥{invoice.Amount.Value:#,##0.00}",
                SensitiveFieldRule.MonetaryAmount),
            InvoicePreviewRow.Create(
                "Home.Invoice.Date",
                invoice.IssueDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture)),
            InvoicePreviewRow.Create(
                "Home.Invoice.TaxNo",
                Value(SensitiveFieldRule.TaxIdentifier),
                SensitiveFieldRule.TaxIdentifier),
            InvoicePreviewRow.Create(
                "Home.Invoice.Bank",
                Value(SensitiveFieldRule.BankAccountNumber),
                SensitiveFieldRule.BankAccountNumber),
            InvoicePreviewRow.Create(
                "Home.Invoice.Phone",
                Value(SensitiveFieldRule.ContactPhone),
                SensitiveFieldRule.ContactPhone),
        };

        // For OCR documents, every row's option is null, which detaches the rows from the
        // redaction checkboxes.
        var isImagePdf = recognition.Source == DocumentTextSource.Ocr;
        foreach (var row in rows)
        {
            row.Option = isImagePdf ? null : FindFieldOption(row.Rule);
        }

        return rows;
    }

    private void RefreshPreviewSourceText()
    {
        // Any other source, such as None, yields an empty caption.
        PreviewSourceText = _documentTextSource switch
        {
            DocumentTextSource.TextLayer => Localization.Localize("Redact.Source.TextLayer"),
            DocumentTextSource.Ocr => Localization.Localize("Redact.Source.Ocr"),
            _ => string.Empty
        };
    }

    private BatchFieldOption? FindFieldOption(SensitiveFieldRule? rule)
    {
        // A null rule gives null. Otherwise the first option with that rule wins when several
        // share it.
        return rule is null
            ? null
            : FieldOptions.FirstOrDefault(option => option.Rule == rule);
    }

    private void FieldOption_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes affect how rows display redaction, so all other property changes
        // are ignored.
        if (e.PropertyName != nameof(BatchFieldOption.IsSelected))
        {
            return;
        }

        foreach (var row in InvoiceRows)
        {
            row.NotifyRedactionChanged();
        }
    }

    private List<SensitiveFieldRule> GetSelectedFieldRules()
    {
        // Duplicate rules from options that share one are removed, so the request lists each rule
        // once.
        return FieldOptions
            .Where(option => option.IsSelected)
            .Select(option => option.Rule)
            .Distinct()
            .ToList();
    }

    private List<string> GetManualKeywords()
    {
        // Splits on line breaks, ASCII and full-width commas and semicolons, and the ideographic
        // comma. Entries are trimmed, blanks are dropped, and duplicates are removed
        // case-insensitively, keeping the first. "Foo，foo; bar\n" becomes ["Foo", "bar"].
        return KeywordText
            .Split(
                ['\n', '\r', ',', '，', '、', ';', '；'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private List<string> GetSelectedValueLabels()
    {
        var options = FieldOptions
            .Where(option => option.IsSelected)
            .Select(option => option.Label);

        // Option labels come first, then keywords. The two lists are not deduplicated against each
        // other.
        return options
            .Concat(GetManualKeywords())
            .ToList();
    }

    private void RefreshFieldOptionLabels()
    {
        foreach (var option in FieldOptions)
        {
            option.Label = Localization.Localize(option.LabelKey);
        }
    }

    private static string Display(string? value)
        => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Missing dates show as "—", otherwise as "yyyy-MM-dd HH:mm" using the current culture.
    /// </summary>
    private static string Display(DateTime? value)
        => value?.ToString("yyyy-MM-dd HH:mm") ?? "—";

    /// <summary>
    /// `HasFile` and `FileName` are computed from `InputPath`, so they are notified here. Only a
    /// blank path resets the preview. A new non-blank path keeps the old preview until
    /// `PreviewCurrentFileAsync` replaces it.
    /// </summary>
    partial void OnInputPathChanged(string value)
    {
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(FileName));
        if (string.IsNullOrWhiteSpace(value))
        {
            InvoiceRows.Clear();
            HasInvoicePreview = false;
            IsImagePdf = false;
            _documentTextSource = DocumentTextSource.None;
            PreviewSourceText = string.Empty;
            PreviewMessage = string.Empty;
            HasPreviewMessage = false;
        }
    }

    private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Either name matches, because both feed the computed `CanExport`.
        if (e.PropertyName is nameof(IsBusy) or nameof(IsImagePdf))
        {
            OnPropertyChanged(nameof(CanExport));
        }
    }
}
