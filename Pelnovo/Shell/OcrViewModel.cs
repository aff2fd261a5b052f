/*
 * Drives an OCR screen where the user picks a PDF or image, chooses OCR languages and an output
 * format, and runs the PDF service to write either a searchable PDF or a plain-text file. The
 * constructor builds the language options from the service's list and wires two change handlers.
 * One handler keeps FreeTierText in step with the license. The other re-raises CanRun whenever
 * IsBusy changes. Run validates the input and asks for a save path before any work starts. It then
 * holds IsBusy for the service call and records a successful output in the recent-files store.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Invoices;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;
using Pelnovo.Models;
using Pelnovo.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

/// <summary>
/// View model — Searchable PDF (OCR + text layer).
/// </summary>
public sealed partial class OcrViewModel : FeatureLockViewModel
{
    public OcrViewModel(
        INavigate navigation,
        LicenseViewModel license,
        FileDialogService dialogs,
        NotificationService notifier,
        IPdfService pdf,
        IRecentFilesStore recentFiles)
        : base(navigation, license, dialogs, notifier, pdf, recentFiles)
    {
        // One option per language tag the PDF service offers, in its order.
        foreach (var language in pdf.OcrLanguages)
            Languages.Add(new OcrLanguageOption { Tag = language });

        // Computed once here. Later updates come from license property changes and from
        // RefreshLocalizedText.
        FreeTierText = ComputeFreeTierText();
        license.PropertyChanged += OnLicensePropertyChanged;
        // CanRun depends on IsBusy, which lives in the base class, so its change notification has
        // to be relayed by hand.
        PropertyChanged += OnSelfPropertyChanged;
    }

    protected override FeatureCode Feature => FeatureCode.LocalOcr;

    /// <summary>Whether the OCR model is available.</summary>
    public bool IsModelAvailable => Pdf.IsOcrAvailable;

    public bool IsModelMissing => !IsModelAvailable;

    public ObservableCollection<OcrLanguageOption> Languages { get; } = new();

    public bool IsPdfFormat
    {
        get => OutputFormat == OcrOutputFormat.SearchablePdf;
        set
        {
            // A false value is ignored. Unchecking one format option leaves OutputFormat alone,
            // and the other option's true value switches it.
            if (value)
                OutputFormat = OcrOutputFormat.SearchablePdf;
        }
    }

    public bool IsTextFormat
    {
        get => OutputFormat == OcrOutputFormat.PlainText;
        set
        {
            if (value)
                OutputFormat = OcrOutputFormat.PlainText;
        }
    }

    /// <summary>
    /// The text-layer choice only matters for PDF output. Run also forces ExportTextLayer to false
    /// for text output, whatever this checkbox holds.
    /// </summary>
    public bool ShowTextLayerOption => OutputFormat == OcrOutputFormat.SearchablePdf;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFile)), NotifyPropertyChangedFor(nameof(FileName))]
    private string _inputPath = string.Empty;

    [ObservableProperty]
    private bool _exportTextLayer;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPdfFormat)), NotifyPropertyChangedFor(nameof(IsTextFormat)), NotifyPropertyChangedFor(nameof(ShowTextLayerOption))]
    private OcrOutputFormat _outputFormat = OcrOutputFormat.SearchablePdf;

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private string _resultText = string.Empty;

    [ObservableProperty]
    private string _outputPath = string.Empty;

    [ObservableProperty] private string _freeTierText = string.Empty;

    public bool HasFile => !string.IsNullOrWhiteSpace(InputPath);

    /// <summary>
    /// CanRun does not check HasFile. Run reports a missing file itself.
    /// </summary>
    public bool CanRun => IsModelAvailable && !IsBusy;

    public string FileName => !HasFile ? string.Empty : Path.GetFileName(InputPath);

    [RelayCommand]
    private void PickFile()
    {
        // A null path means the dialog was cancelled, so the current input is kept.
        var path = Dialogs.PickPdfOrImageFile(Localization.Localize("Ocr.Crumb"));
        if (path is not null)
            InputPath = path;
    }

    [RelayCommand]
    private async Task Run()
    {
        if (!HasFile)
        {
            ShowError("Ocr.NoFile");
            return;
        }
        if (!IsModelAvailable)
        {
            Notifier.ShowWarning(Localization.Localize("Ocr.ModelMissing"), Localization.Localize("Err.Title"));
            return;
        }

        var isTextOutput = OutputFormat == OcrOutputFormat.PlainText;
        // For example, an input of "scan.pdf" gives the suggested name "scan_ocr". The dialog then
        // supplies the folder and extension.
        var defaultName = Path.GetFileNameWithoutExtension(InputPath) + "_ocr";
        var outputPath = isTextOutput
            ? Dialogs.SaveTextFile(Localization.Localize("Ocr.Start"), defaultName)
            : Dialogs.SavePdfFile(Localization.Localize("Ocr.Start"), defaultName);
        // Cancelling the save dialog ends Run before any state changes.
        if (outputPath is null)
            return;

        IsBusy = true;
        // Clears the previous result so it isn't shown for a run that fails.
        HasResult = false;

        try
        {
            var request = new OcrRequest
            {
                InputPath = InputPath,
                OutputPath = outputPath,
                Languages = Languages.Where(l => l.IsSelected).Select(l => l.Tag).ToList(),
                Format = OutputFormat,
                ExportTextLayer = !isTextOutput && ExportTextLayer
            };
            var result = await Pdf.RunOcrAsync(request);
            if (!result.Success)
            {
                Notifier.ShowError(result.Message, Localization.Localize("Err.Title"));
                return;
            }

            // Prefers the first path the service reports and falls back to the chosen save path
            // when that list is empty.
            OutputPath = result.OutputPaths.FirstOrDefault() ?? outputPath;
            ResultText = isTextOutput
                ? Localization.LocalizeFormat("Ocr.DoneText", OutputPath)
                : Localization.LocalizeFormat("Ocr.Done", Pdf.GetFileSize(OutputPath), OutputPath);
            HasResult = true;
            Notifier.ShowInfo(ResultText, Localization.Localize("Common.Success"));
            RecentFiles.Add(OutputPath, "Ocr.Crumb");
        }
        catch (Exception ex)
        {
            Notifier.ShowError(ex.Message, Localization.Localize("Err.Title"));
        }
        finally
        {
            // Runs on success, on a service failure that returns early, and after an exception, so
            // the screen never stays busy.
            IsBusy = false;
        }
    }

    protected override void RefreshLocalizedText() => FreeTierText = ComputeFreeTierText();

    /// <summary>
    /// Unlimited sessions get a fixed message. Otherwise the text is formatted with the free page
    /// limit.
    /// </summary>
    private string ComputeFreeTierText()
        => Session.IsUnlimitedPages
            ? Localization.Localize("Ocr.Opt3.Unlimited")
            : Localization.LocalizeFormat("Ocr.Opt3.Desc", LicenseViewModel.FreeMaxPages);

    private void OnLicensePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only activation and status changes affect the free-tier text, so other license
        // properties are ignored.
        if (e.PropertyName is nameof(LicenseViewModel.IsActivated) or nameof(LicenseViewModel.Status))
            FreeTierText = ComputeFreeTierText();
    }

    private void OnSelfPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IsBusy))
            OnPropertyChanged(nameof(CanRun));
    }
}
