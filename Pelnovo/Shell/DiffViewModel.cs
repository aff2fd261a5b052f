/*
 * Lets the user pick an original and a revised document, compares them through the PDF service,
 * and shows the result as two side lists with added, removed and changed counts. The feature is
 * gated by the base class's unlock check. A successful compare stores the report in current and
 * the compared paths in comparedPaths. SyncMetrics and the text export both read these two fields,
 * so nothing can be exported or counted until a compare has succeeded.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using A;
using App.Invoices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnovo.Domain.Enums;
using Pelnovo.Models;
using Pelnovo.ViewModels;
using Reporting.Models;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

public sealed partial class DiffViewModel : FeatureLockViewModel
{
    protected override FeatureCode Feature => FeatureCode.DiffCompare;
    [ObservableProperty] private string _originalPath = string.Empty;
    [ObservableProperty] private string _revisedPath = string.Empty;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private bool _isIdentical;
    /// <summary>
    /// Stays null until the first successful compare. SyncMetrics shows zero counts while it is
    /// null, and ExportReport refuses to run.
    /// </summary>
    private DiffReport? current;
    /// <summary>The two files the shown result compares; the pickers may name others since.</summary>
    private (string Original, string Revised) comparedPaths;
    private readonly ObservableCollection<DiffLineModel> originalChanges = new();
    private readonly ObservableCollection<DiffLineModel> revisedChanges = new();
    [ObservableProperty] private string _addedText = string.Empty;
    [ObservableProperty] private string _removedText = string.Empty;
    [ObservableProperty] private string _modifiedText = string.Empty;
    [ObservableProperty] private string _progressText = string.Empty;

    /// <summary>
    /// Refreshing the labels here fills the count and progress texts with their empty-state values
    /// before any compare.
    /// </summary>
    public DiffViewModel(INavigate router, LicenseViewModel license, FileDialogService dialogs, NotificationService notifier, IPdfService pdf, IRecentFilesStore recentFiles) : base(router, license, dialogs, notifier, pdf, recentFiles)
    {
        RefreshLocalizedText();
    }

    public ObservableCollection<DiffLineModel> OriginalChanges => originalChanges;
    public ObservableCollection<DiffLineModel> RevisedChanges => revisedChanges;
    public bool HasBothFiles => HasOriginal && HasRevised;
    /// <summary>
    /// A path made only of whitespace counts as missing, so HasBothFiles stays false for it.
    /// </summary>
    public bool HasOriginal => !string.IsNullOrWhiteSpace(OriginalPath);
    public bool HasRevised => !string.IsNullOrWhiteSpace(RevisedPath);
    public string OriginalName => NameOf(OriginalPath);
    public string RevisedName => NameOf(RevisedPath);

    [RelayCommand]
    private void PickOriginal()
    {
        var file = Dialogs.PickDocumentFile(Localization.Localize("Diff.Original"));
        // A null result from the picker leaves the earlier path in place.
        if (file is not null) { OriginalPath = file; }
    }

    [RelayCommand]
    private void PickRevised()
    {
        var file = Dialogs.PickDocumentFile(Localization.Localize("Diff.Modified"));
        if (file is not null) { RevisedPath = file; }
    }

    [RelayCommand]
    private async Task CompareAsync()
    {
        // The file check comes before the unlock check, so a missing file is reported without
        // touching the licence gate.
        if (!HasBothFiles) { ShowError("Diff.NoFile"); return; }
        if (!RequireUnlock()) { return; }

        IsBusy = true;
        // Hides the old result while the compare runs. If the compare fails, current still holds
        // the previous report, so ExportReport can still write it.
        HasResult = false;
        try
        {
            // Captured before the await so that comparedPaths records exactly the pair sent to the
            // service, even if the pickers change meanwhile.
            var compared = (OriginalPath, RevisedPath);
            var response = await Pdf.CompareAsync(new() { OriginalPath = compared.OriginalPath, RevisedPath = compared.RevisedPath });
            // Returning here leaves comparedPaths and current paired with the last successful
            // compare.
            if (!response.Success || response.Outcome is null) { Notifier.ShowError(response.Message, Localization.Localize("Err.Title")); return; }

            comparedPaths = compared;
            Render(response.Outcome);
            Notifier.ShowInfo(Localization.LocalizeFormat("Diff.Done", response.Outcome.AddedCount, response.Outcome.RemovedCount, response.Outcome.ModifiedCount), Localization.Localize("Common.Success"));
            RecentFiles.Add(RevisedPath, "Diff.Crumb");
        }
        catch (Exception ex) { Notifier.ShowError(ex.Message, Localization.Localize("Err.Title")); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void ExportReport()
    {
        if (current is null) { ShowError("Diff.NoFile"); return; }

        try
        {
            Directory.CreateDirectory(Dialogs.DefaultOutputDirectory);
            // The timestamp has one-second resolution, and WriteAllText replaces an existing file.
            // Two exports within the same second therefore end up in one file.
            var file = Path.Combine(Dialogs.DefaultOutputDirectory, $"DiffReport_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(file, Build(current), Encoding.UTF8);
            Notifier.ShowInfo(Localization.LocalizeFormat("Diff.ExportDone", file), Localization.Localize("Common.Success"));
        }
        catch (Exception ex) { Notifier.ShowError(ex.Message, Localization.Localize("Err.Title")); }
    }

    /// <summary>
    /// After a language switch, the labels are rebuilt from current, so the counts carry over.
    /// </summary>
    protected override void RefreshLocalizedText() => SyncMetrics();

    /// <summary>
    /// An Added change goes only to the revised list and a Removed change only to the original
    /// list. A Modified change goes to both. For example, the changes [Removed, Modified, Added]
    /// give two original rows and two revised rows.
    /// </summary>
    private void Render(DiffReport outcome)
    {
        current = outcome;
        IsIdentical = outcome.IsIdentical;
        OriginalChanges.Clear();
        RevisedChanges.Clear();

        foreach (var change in outcome.Changes)
        {
            if (change.Kind is DiffChangeKind.Removed or DiffChangeKind.Modified)
            {
                OriginalChanges.Add(new DiffLineModel { Text = change.OriginalText, LineNumber = change.OriginalLineNumber });
            }
            if (change.Kind is DiffChangeKind.Added or DiffChangeKind.Modified)
            {
                RevisedChanges.Add(new DiffLineModel { Text = change.RevisedText, LineNumber = change.RevisedLineNumber });
            }
        }

        // This runs after current is assigned, so the counts and progress text reflect the new
        // report.
        SyncMetrics();
        // Set last so the view shows the result only once both lists and the labels are complete.
        HasResult = true;
    }

    private void SyncMetrics()
    {
        var outcome = current;
        var added = outcome?.AddedCount ?? 0;
        var removed = outcome?.RemovedCount ?? 0;
        var modified = outcome?.ModifiedCount ?? 0;
        AddedText = $"{Localization.Localize("Diff.Added")} {added}";
        RemovedText = $"{Localization.Localize("Diff.Removed")} {removed}";
        ModifiedText = $"{Localization.Localize("Diff.Changed")} {modified}";
        ProgressText = outcome is null ? Localization.Localize("Diff.Progress") : Localization.LocalizeFormat("Diff.Progress.Detail", Describe(outcome.Original), Describe(outcome.Revised));
    }

    /// <summary>
    /// A PDF is described by its page count and any other kind by its line count, e.g. "12"
    /// followed by the page unit.
    /// </summary>
    private static string Describe(DocumentContent snapshot)
        => snapshot.Kind == DocumentKind.Pdf ? $"{snapshot.PageCount} {Localization.Localize("Diff.Unit.Page")}" : $"{snapshot.LineCount} {Localization.Localize("Diff.Unit.Line")}";

    /// <summary>
    /// The header takes its paths from comparedPaths rather than from the pickers. The count line
    /// reuses the labels built by SyncMetrics. An identical result ends right after the identical
    /// notice, with no change list.
    /// </summary>
    private string Build(DiffReport outcome)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Localization.Localize("Diff.Report.Title"));
        sb.AppendLine($"{Localization.Localize("Diff.Original")}: {comparedPaths.Original}");
        sb.AppendLine($"{Localization.Localize("Diff.Modified")}: {comparedPaths.Revised}");
        sb.AppendLine(Localization.LocalizeFormat("Diff.Progress.Detail", Describe(outcome.Original), Describe(outcome.Revised)));
        sb.AppendLine($"{AddedText}    {RemovedText}    {ModifiedText}");
        sb.AppendLine();
        if (outcome.IsIdentical) { sb.AppendLine(Localization.Localize("Diff.Identical")); return sb.ToString(); }

        foreach (var change in outcome.Changes)
        {
            // Any kind other than Added or Removed is labelled as changed.
            var kind = change.Kind switch
            {
                DiffChangeKind.Added => Localization.Localize("Diff.Added"),
                DiffChangeKind.Removed => Localization.Localize("Diff.Removed"),
                _ => Localization.Localize("Diff.Changed")
            };
            // Both line numbers are printed for every kind, even where one side has no text.
            sb.AppendLine($"[{kind}] {change.OriginalLineNumber} → {change.RevisedLineNumber}");
            // Blank or whitespace-only texts are left out, so an added line shows only its "+"
            // row.
            if (!string.IsNullOrWhiteSpace(change.OriginalText)) { sb.AppendLine($"- {change.OriginalText}"); }
            if (!string.IsNullOrWhiteSpace(change.RevisedText)) { sb.AppendLine($"+ {change.RevisedText}"); }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string NameOf(string path) => string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileName(path);
    /// <summary>
    /// The generated hook raises change notifications for the computed properties, which bindings
    /// would otherwise never see update.
    /// </summary>
    partial void OnOriginalPathChanged(string value) { OnPropertyChanged(nameof(HasBothFiles)); OnPropertyChanged(nameof(HasOriginal)); OnPropertyChanged(nameof(OriginalName)); }
    partial void OnRevisedPathChanged(string value) { OnPropertyChanged(nameof(HasBothFiles)); OnPropertyChanged(nameof(HasRevised)); OnPropertyChanged(nameof(RevisedName)); }
}
