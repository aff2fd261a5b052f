using System.Collections.ObjectModel;
using System.IO;
using A;
using App.Invoices;
using Pelnovo.Models;
using Pelnovo.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YoYo.Toolkit.Interfaces.Navigations;
using Pelnovo.Application.Contracts;

namespace Shell;

/// <summary>Drives the metadata stripper.</summary>
public sealed partial class MetadataViewModel : NavigableViewModel
{
    private const string CleanSuffix = "_cleaned";

    private readonly IPdfService _pdf;
    private readonly FileDialogService _dialogs;
    private readonly NotificationService _notifier;
    private readonly IRecentFilesStore _recentFiles;

    public MetadataViewModel(INavigate navigator, IPdfService pdf, FileDialogService dialogs, NotificationService notifier, IRecentFilesStore recentFiles) : base(navigator)
    {
        _pdf = pdf;
        _dialogs = dialogs;
        _notifier = notifier;
        _recentFiles = recentFiles;
    }

    /// <summary>The open file's name, shown in the heading's sub-line.</summary>
    public string SelectedFileName => HasFile ? Path.GetFileName(SelectedPath) : Localization.Localize("Common.SelectedFile");

    /// <summary>True once <see cref="SelectedPath"/> is set.</summary>
    public bool HasFile => !string.IsNullOrWhiteSpace(SelectedPath);

    /// <summary>The metadata-scan rows, replaced on every Scan.</summary>
    public ObservableCollection<MetadataReportRow> Rows { get; } = new();

    /// <summary>True once a scan has produced a report.</summary>
    [ObservableProperty] private bool _hasReport;

    /// <summary>Text shown when the report has no rows.</summary>
    [ObservableProperty] private string _reportEmptyText = string.Empty;

    /// <summary>Set once the cleaned file has been written and re-scanned.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResidual))]
    private bool _isCleaned;

    /// <summary>The post-clean verification rows.</summary>
    public ObservableCollection<MetadataReportRow> VerifiedRows { get; } = new();

    /// <summary>True when a cleaned file still contains metadata or embedded-object markers.</summary>
    public bool HasResidual => IsCleaned && VerifiedRows.Count > 0;

    /// <summary>True when the cleaned file reports no remaining metadata or embedded-object markers.</summary>
    public bool IsCleanConfirmed => IsCleaned && VerifiedRows.Count == 0;

    /// <summary>
    /// Each arrival on this screen drops the previous scan and clean results, but SelectedPath is
    /// kept, so the heading still names the last file while the result card returns to its empty
    /// state.
    /// </summary>
    public override void NavigateIn() => ResetResults();

    /// <summary>True while the clean runs.</summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>The open file's path. HasFile + SelectedFileName generate their change
    /// notifications from this [NotifyPropertyChangedFor] so their bindings recompute on change.</summary>
    [NotifyPropertyChangedFor(nameof(HasFile))]
    [NotifyPropertyChangedFor(nameof(SelectedFileName))]
    [ObservableProperty] private string _selectedPath = string.Empty;

    [RelayCommand]
    private void PickFile()
    {
        var path = _dialogs.PickPdfFile(Localization.Localize("Meta.Crumb"));
        if (string.IsNullOrWhiteSpace(path)) return;
        SelectedPath = path;
        // Results are reset before the scan so a failed read of the new file leaves no rows from
        // the previous file; Scan returns early on a read error without touching Rows.
        ResetResults();
        Scan();
    }

    /// <summary>Scans the open PDF. Sets <see cref="HasReport"/>, which swaps the empty state for the result card.</summary>
    [RelayCommand]
    private void Scan()
    {
        if (!HasFile) { _notifier.ShowWarning(Localization.Localize("Meta.NoFile"), null); return; }
        var meta = ScanMetadata(SelectedPath);
        // On an unreadable file the notification has already been shown by ScanMetadata, and the
        // existing rows and HasReport are left as they were.
        if (meta is null) return;
        Rows.Clear();
        FillRows(Rows, meta);
        ReportEmptyText = Localization.Localize("Meta.None");
        HasReport = true;
    }

    /// <summary>Removes metadata and embedded objects from the open PDF after prompting for a save location.</summary>
    [RelayCommand]
    private async Task CleanAsync()
    {
        if (!HasFile) { _notifier.ShowWarning(Localization.Localize("Meta.NoFile"), null); return; }
        // The suggested name is the input's base name plus CleanSuffix, e.g. "report.pdf" becomes
        // "report_cleaned.pdf" in the save dialog.
        var output = _dialogs.SavePdfFile(Localization.Localize("Meta.CleanAll"), Path.GetFileNameWithoutExtension(SelectedPath) + CleanSuffix + ".pdf");
        if (string.IsNullOrWhiteSpace(output)) return;

        IsBusy = true;
        try
        {
            var request = new MetadataCleanRequest { InputPath = SelectedPath, OutputPath = output };
            var result = await _pdf.CleanMetadataAsync(request);
            if (!result.Success) { _notifier.ShowError(result.Message, Localization.Localize("Err.Title")); return; }

            // Verify the saved file actually dropped the metadata, then switch the card to the clean verification.
            var verified = ScanMetadata(output);
            VerifiedRows.Clear();
            if (verified is not null) FillRows(VerifiedRows, verified);
            // HasResidual and IsCleanConfirmed read VerifiedRows.Count, which raises no
            // notification of its own, so both are raised by hand once the rows are final.
            // A re-scan that fails to read leaves the clean unverified, so no card claims it clean.
            IsCleaned = verified is not null;
            OnPropertyChanged(nameof(IsCleanConfirmed));
            OnPropertyChanged(nameof(HasResidual));

            // The recent-files entry records the input path, not the cleaned output.
            _recentFiles.Add(SelectedPath, "Meta.Crumb");
            _notifier.ShowInfo(Localization.LocalizeFormat("Meta.Done", Path.GetFileName(output)), null);
        }
        finally { IsBusy = false; }
    }

    private void ResetResults()
    {
        Rows.Clear();
        VerifiedRows.Clear();
        HasReport = false;
        IsCleaned = false;
        // IsCleanConfirmed has no generated notification, and HasResidual also depends on
        // VerifiedRows, so both are raised even when IsCleaned was already false.
        OnPropertyChanged(nameof(IsCleanConfirmed));
        OnPropertyChanged(nameof(HasResidual));
    }

    /// <summary>Reads the report — a corrupt/unreadable PDF throws inside the engine, surfaced as a notification
    /// rather than an uncaught exception.</summary>
    private PdfMetadata? ScanMetadata(string path)
    {
        try { return _pdf.ReadMetadata(path); }
        catch (Exception) { _notifier.ShowError(Localization.Localize("Err.PdfCorrupted"), Localization.Localize("Err.Title")); return null; }
    }

    private static void FillRows(ObservableCollection<MetadataReportRow> rows, PdfMetadata meta)
    {
        // FillRows always adds exactly four rows, one per category, even when every field is
        // empty, so a report always has rows and ReportEmptyText only shows if FillRows changes.
        var none = Localization.Localize("Common.None");
        var clean = Localization.Localize("Meta.Clean");
        var noNeed = Localization.Localize("Meta.NoNeed");  // empty-state tag when the field is already empty

        // The displayed value is the localized "none" text when Author is blank, while the tag
        // tests the raw Author so a blank value is never tagged for cleaning.
        var author = string.IsNullOrWhiteSpace(meta.Author) ? none : meta.Author;
        rows.Add(new MetadataReportRow
        {
            Title = Localization.Localize("Meta.Author"),
            Description = Localization.Localize("Meta.AuthorDesc"),
            Value = author,
            Severity = "High",
            SeverityText = Localization.Localize("Meta.SevHigh"),
            TagText = string.IsNullOrWhiteSpace(meta.Author) ? noNeed : clean,
        });

        // Blank parts are dropped before joining, e.g. Creator "Word" and an empty Producer give
        // "Word" with no separator.
        var device = string.Join(" / ", new[] { meta.Creator, meta.Producer }.Where(t => !string.IsNullOrWhiteSpace(t)));
        rows.Add(new MetadataReportRow
        {
            Title = Localization.Localize("Meta.Device"),
            Description = Localization.Localize("Meta.DeviceDesc"),
            Value = string.IsNullOrWhiteSpace(device) ? none : device,
            Severity = "High",
            SeverityText = Localization.Localize("Meta.SevHigh"),
            TagText = string.IsNullOrWhiteSpace(device) ? noNeed : clean,
        });

        // A missing date is null after the ?. call and is filtered out, so one date shows alone
        // and two show as "2020-01-02 10:00 / 2021-03-04 09:30".
        var dates = string.Join(" / ", new[]
        {
            meta.CreationDate?.ToString("yyyy-MM-dd HH:mm"),
            meta.ModificationDate?.ToString("yyyy-MM-dd HH:mm"),
        }.Where(t => !string.IsNullOrWhiteSpace(t)));
        rows.Add(new MetadataReportRow
        {
            Title = Localization.Localize("Meta.Time"),
            Description = Localization.Localize("Meta.TimeDesc"),
            Value = string.IsNullOrWhiteSpace(dates) ? none : dates,
            Severity = "Mid",
            SeverityText = Localization.Localize("Meta.SevMid"),
            TagText = string.IsNullOrWhiteSpace(dates) ? noNeed : clean,
        });

        // Hidden layers add one to the count whatever their number, e.g. 2 embedded objects plus
        // hidden layers shows 3.
        var embeddedCount = meta.EmbeddedObjectCount + (meta.HasHiddenLayers ? 1 : 0);
        rows.Add(new MetadataReportRow
        {
            Title = Localization.Localize("Meta.Embedded"),
            Description = Localization.Localize("Meta.EmbeddedDesc"),
            Value = embeddedCount == 0 ? none : $"{embeddedCount} {Localization.Localize("Common.Items")}",
            Severity = "Low",
            SeverityText = Localization.Localize("Meta.SevLow"),
            TagText = embeddedCount == 0 ? noNeed : clean,
        });
    }

}
