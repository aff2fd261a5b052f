using System.Collections.ObjectModel;
using System.IO;
using A;
using App.Invoices;
using Pelnovo.Models;
using Pelnovo.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YoYo.Toolkit.Interfaces.Navigations;
using Pelnovo.Domain.Enums;
using Pelnovo.Application.Contracts;
using Shell;

namespace Pelnovo.ArchiveViews;

/// <summary>
/// Drives the Archive card: pick a PDF/A conformance level, run the conversion, and
/// render the passed/failed checklist.
/// </summary>
public sealed partial class ArchiveViewModel : FeatureLockViewModel
{
    private readonly IReadOnlyList<ArchiveLevelOption> _levels;
    /// <summary>
    /// Raw checks from the last run are kept so the checklist can be rebuilt with new labels on a
    /// culture switch.
    /// </summary>
    private IReadOnlyList<ArchiveCheck> _lastChecks = Array.Empty<ArchiveCheck>();

    public ArchiveViewModel(INavigate navigator, LicenseViewModel license, FileDialogService dialogs, NotificationService notifier, IPdfService pdf, IRecentFilesStore recentFiles) : base(navigator, license, dialogs, notifier, pdf, recentFiles)
    {
        _levels = new ReadOnlyCollection<ArchiveLevelOption>(new[]
        {
            new ArchiveLevelOption(PdfAConformance.PdfA1b, OnLevelToggled),
            new ArchiveLevelOption(PdfAConformance.PdfA2b, OnLevelToggled),
            new ArchiveLevelOption(PdfAConformance.PdfA3b, OnLevelToggled),
        });
        // Labels are filled before the default selection so the first render already shows
        // localized text.
        RelocalizeLevels();
        // Selecting the first option runs OnLevelToggled, which also sets Conformance; without it
        // Conformance keeps the enum's default value.
        Levels[0].IsSelected = true;          // default level: PDF/A-1b
    }

    protected override FeatureCode Feature => FeatureCode.PdfArchive;

    /// <summary>The three selectable PDF/A conformance levels (A-1b / A-2b / A-3b), single-select.</summary>
    public IReadOnlyList<ArchiveLevelOption> Levels => _levels;

    /// <summary>The pass/fail checklist rendered after a run.</summary>
    public ObservableCollection<ArchiveCheckModel> Checks { get; } = new();

    /// <summary>The open PDF's path; empty until one is picked.</summary>
    [ObservableProperty] private string _inputPath = string.Empty;

    /// <summary>The conformance level the next run targets.</summary>
    [ObservableProperty] private PdfAConformance _conformance;

    /// <summary>True once a PDF/A conversion has produced a checklist to show; gates the empty vs. result view.</summary>
    [ObservableProperty] private bool _hasResult;

    /// <summary>The conformance headline shown under the card title.</summary>
    [ObservableProperty] private string _summaryText = string.Empty;

    /// <summary>Where the converted PDF/A file was written; empty until a run completes.</summary>
    [ObservableProperty] private string _outputPath = string.Empty;

    /// <summary>True when a PDF has been picked; gates the Archive action.</summary>
    public bool HasFile => !string.IsNullOrWhiteSpace(InputPath);

    /// <summary>The picked file's name, or empty when none is picked.</summary>
    public string FileName => HasFile ? Path.GetFileName(InputPath) : string.Empty;

    partial void OnInputPathChanged(string value)
    {
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(FileName));
    }

    [RelayCommand]
    private void PickFile()
    {
        var path = Dialogs.PickPdfFile(Localization.Localize("Archive.Crumb"));
        // Unlike the metadata screen, an empty string passed back here is stored as the path;
        // HasFile then stays false.
        if (path is not null) InputPath = path;
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (!HasFile) { ShowError("Archive.NoFile"); return; }
        // The file check runs before the unlock check, so a missing file is reported even when the
        // feature is locked.
        if (!RequireUnlock()) return;

        // The suggested name has no ".pdf" extension here, e.g. "report.pdf" becomes
        // "report_archived".
        var outputPath = Dialogs.SavePdfFile(Localization.Localize("Archive.Export"), Path.GetFileNameWithoutExtension(InputPath) + "_archived");
        if (outputPath is null) return;

        IsBusy = true;
        // The previous result is hidden for the whole run, so a failed run leaves the empty view
        // rather than stale checks.
        HasResult = false;
        try
        {
            var result = await Pdf.ArchiveAsync(new ArchiveRequest
            {
                InputPath = InputPath,
                OutputPath = outputPath,
                Conformance = Conformance,
            });
            // A success flag without an outcome is treated as a failure, since the checklist and
            // output path come only from the outcome.
            if (!result.Success || result.Outcome is null)
            {
                Notifier.ShowError(result.Message, Localization.Localize("Err.Title"));
                return;
            }

            var outcome = result.Outcome;
            OutputPath = outcome.OutputPath;
            _lastChecks = outcome.Checks;
            ReloadChecks();
            SummaryText = Localization.Localize(outcome.AllPassed ? "Archive.AllPassed" : "Archive.NotAllPassed");
            HasResult = true;

            Notifier.ShowInfo(Localization.LocalizeFormat("Archive.Done", outcome.OutputPath), Localization.Localize("Common.Success"));
            // Here the recent-files entry is the converted output, not the input.
            RecentFiles.Add(outcome.OutputPath, "Archive.Crumb");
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

    /// <summary>Re-applies the active locale to the level labels, the checklist and the headline (culture-switch in place).</summary>
    protected override void RefreshLocalizedText()
    {
        RelocalizeLevels();
        ReloadChecks();
        if (HasResult) SummaryText = Localization.Localize(_lastChecks.All(c => c.Passed) ? "Archive.AllPassed" : "Archive.NotAllPassed");
    }

    /// <summary>
    /// Clearing the other options gives single-select; the loop is skipped for the selected option
    /// by reference.
    /// </summary>
    private void OnLevelToggled(ArchiveLevelOption selected)
    {
        foreach (var level in Levels)
            if (!ReferenceEquals(level, selected)) level.IsSelected = false;
        // Conformance follows the option reported to the callback, whatever state its IsSelected
        // ends in.
        Conformance = selected.Conformance;
    }

    private void RelocalizeLevels()
    {
        foreach (var level in Levels) level.Label = Localization.Localize(level.LabelKey);
    }

    private void ReloadChecks()
    {
        Checks.Clear();
        // Names are localized at rebuild time from NameKey, while Detail is shown as the engine
        // supplied it.
        foreach (var c in _lastChecks)
            Checks.Add(new ArchiveCheckModel { Name = Localization.Localize(c.NameKey), Detail = c.Detail, Passed = c.Passed });
    }
}
