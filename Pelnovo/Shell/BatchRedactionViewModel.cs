/*
 * Drives the batch redaction page: the user picks an input folder, the page counts its PDF files
 * and shows a time estimate, then RunAsync sends the selected field rules and parsed keywords to
 * the PDF service and shows counts, hits and failures. Scan sets PendingCount, whose change hook
 * rebuilds the pending and estimate texts. OnProgress divides reported progress by that same
 * count, so the bar is only as accurate as the last scan. Picking a folder, or toggling Recursive
 * once a folder is set, triggers a rescan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Invoices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;
using Pelnovo.Models;
using Pelnovo.ViewModels;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

/// <summary>
/// 批量脱敏子页：扫描文件并估算时长，显示进度、失败清单与输出目录。
/// </summary>
public sealed partial class BatchRedactionViewModel : FeatureLockViewModel
{
    /// <summary>
    /// Fixed per-file estimate; for example, 15 pending files are shown as 30 seconds.
    /// </summary>
    private const int SecondsPerFile = 2;

    [ObservableProperty]
    private string _inputDirectory = string.Empty;

    [ObservableProperty]
    private string _outputDirectory = string.Empty;

    [ObservableProperty]
    private bool _recursive;

    [ObservableProperty]
    private string _customKeywordText = string.Empty;

    [ObservableProperty]
    private int _pendingCount;

    [ObservableProperty]
    private string _pendingText = string.Empty;

    [ObservableProperty]
    private string _estimateText = string.Empty;

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private string _resultText = string.Empty;

    [ObservableProperty]
    private string _resultDirectory = string.Empty;

    [ObservableProperty]
    private bool _hasResultDirectory;

    [ObservableProperty]
    private string _hitDetailText = string.Empty;

    public BatchRedactionViewModel(
        INavigate navigate,
        LicenseViewModel license,
        FileDialogService dialogs,
        NotificationService notifier,
        IPdfService pdf,
        IRecentFilesStore recentFiles)
        : base(navigate, license, dialogs, notifier, pdf, recentFiles)
    {
        // FieldOptions must exist before RefreshText, which loops over it to fill each label;
        // UpdateEstimate then fills the texts for a count of zero.
        FieldOptions = BatchFieldOption.CreateDefaults();
        RefreshText();
        UpdateEstimate();
    }

    protected override FeatureCode Feature => FeatureCode.BatchRedaction;

    /// <summary>可选脱敏字段，默认勾选前三项。</summary>
    public IReadOnlyList<BatchFieldOption> FieldOptions { get; }

    public ObservableCollection<string> Failures { get; } = [];

    public bool HasFolder => !string.IsNullOrWhiteSpace(InputDirectory);

    /// <summary>
    /// Trailing separators are trimmed first, since GetFileName returns an empty string for a path
    /// such as "D:\Invoices\"; after trimming it yields "Invoices".
    /// </summary>
    public string FolderName => HasFolder
        ? Path.GetFileName(InputDirectory.TrimEnd(Path.DirectorySeparatorChar))
        : string.Empty;

    [RelayCommand]
    private void PickFolder()
    {
        var path = Dialogs.PickFolder(Localization.Localize("Batch.Crumb"));
        // A null path means the dialog was cancelled, so the current folder and count are kept.
        if (path is null)
        {
            return;
        }

        InputDirectory = path;
        Scan();
    }

    [RelayCommand]
    private void Scan()
    {
        if (!HasFolder)
        {
            ShowError("Batch.NoFolder");
            return;
        }

        try
        {
            var option = Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Only files matching "*.pdf" are counted, in subfolders too when Recursive is set.
            PendingCount = Directory.EnumerateFiles(InputDirectory, "*.pdf", option).Count();
        }
        catch (Exception ex)
        {
            // A missing or unreadable folder resets the count to zero, so the estimate does not
            // show a stale number.
            PendingCount = 0;
            Notifier.ShowError(ex.Message, Localization.Localize("Err.Title"));
        }

        // The generated setter skips its change hook when the value is equal, so this call
        // refreshes the texts even when the count is unchanged.
        UpdateEstimate();
    }

    [RelayCommand]
    private void PickOutput()
    {
        var path = Dialogs.PickFolder(Localization.Localize("Common.Output"));
        if (path is not null)
        {
            OutputDirectory = path;
        }
    }

    /// <summary>勾选字段对应的脱敏规则，去重。</summary>
    private List<SensitiveFieldRule> BuildFieldRules() => FieldOptions
        .Where(option => option.IsSelected)
        .Select(option => option.Rule)
        .Distinct()
        .ToList();

    /// <summary>关键词：多行 / 逗号 / 顿号 / 分号均可分隔，忽略大小写去重。</summary>
    private List<string> BuildKeywords() => CustomKeywordText
        .Split(['\n', '\r', ',', '，', '、', ';', '；'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>命中类别：勾选字段的名称加上自定义关键词。</summary>
    private List<string> BuildHitCategories() => FieldOptions
        .Where(option => option.IsSelected)
        .Select(option => option.Label)
        .Concat(BuildKeywords())
        .ToList();

    [RelayCommand]
    private async Task RunAsync()
    {
        if (!HasFolder)
        {
            ShowError("Batch.NoFolder");
            return;
        }

        // The unlock check comes after the folder check, so a missing folder is reported without
        // asking for a licence.
        if (!RequireUnlock())
        {
            return;
        }

        var fieldRules = BuildFieldRules();
        var keywords = BuildKeywords();
        // A run needs at least one rule or keyword; with neither, nothing would be redacted.
        if (fieldRules.Count == 0 && keywords.Count == 0)
        {
            Notifier.ShowWarning(Localization.Localize("Batch.NoKeyword"), Localization.Localize("Err.Title"));
            return;
        }

        IsBusy = true;
        // Earlier results, progress and failures are cleared before the call so they do not mix
        // with the new run.
        HasResult = false;
        ProgressPercent = 0;
        ProgressText = string.Empty;
        HitDetailText = string.Empty;
        Failures.Clear();

        // Progress<int> captures the synchronization context at creation, so OnProgress runs on
        // the thread that started the run and may set bound properties.
        var progress = new Progress<int>(OnProgress);
        try
        {
            var result = await Pdf.BatchRedactAsync(new BatchRedactionRequest
            {
                InputDirectory = InputDirectory,
                OutputDirectory = OutputDirectory,
                Keywords = keywords,
                FieldRules = fieldRules,
                Recursive = Recursive,
                ClearMetadata = true
            }, progress);

            if (!result.Success)
            {
                Notifier.ShowError(result.Message, Localization.Localize("Err.Title"));
                // Returning here still runs the finally block, so IsBusy is reset.
                return;
            }

            // The output folder is offered only when at least one file succeeded.
            HasResultDirectory = result.SucceededCount > 0;
            ResultDirectory = HasResultDirectory ? result.OutputDirectory : string.Empty;
            ResultText = result.TotalHitCount == 0
                ? Localization.Localize("Batch.ZeroHit")
                : Localization.LocalizeFormat("Batch.DoneHits", result.SucceededCount, result.SkippedCount, result.FailedCount,
                    result.TotalHitCount, result.OutputDirectory);
            HitDetailText = Localization.LocalizeFormat("Redact.HitDetail", result.TotalHitCount,
                string.Join("、", BuildHitCategories()));
            foreach (var failure in result.Failures)
            {
                Failures.Add(failure);
            }

            HasResult = true;
            if (result.TotalHitCount == 0)
            {
                Notifier.ShowWarning(Localization.Localize("Batch.ZeroHit"), Localization.Localize("Err.Title"));
            }
            else
            {
                Notifier.ShowInfo(ResultText, Localization.Localize("Common.Success"));
            }

            // The input folder is recorded only after a successful run, not after a service error
            // or exception.
            RecentFiles.Add(InputDirectory, "Batch.Crumb");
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

    protected override void RefreshLocalizedText()
    {
        RefreshText();
        // Both labels and the estimate come from localized resources, so both are rebuilt.
        UpdateEstimate();
    }

    private void RefreshText()
    {
        foreach (var option in FieldOptions)
        {
            option.Label = Localization.Localize(option.LabelKey);
        }
    }

    private void UpdateEstimate()
    {
        PendingText = $"{Localization.Localize("Batch.Pending")} {PendingCount}";
        // With no pending files the fixed seconds text is shown instead of a computed value.
        EstimateText = PendingCount == 0
            ? Localization.Localize("Batch.EstSeconds")
            : Localization.LocalizeFormat("Batch.Estimate", PendingCount * SecondsPerFile);
    }

    partial void OnInputDirectoryChanged(string value)
    {
        // HasFolder and FolderName are computed from InputDirectory, so their changes are raised
        // here.
        OnPropertyChanged(nameof(HasFolder));
        OnPropertyChanged(nameof(FolderName));
    }

    partial void OnRecursiveChanged(bool value)
    {
        // Without a folder Scan would show the no-folder error, so the toggle alone does not
        // rescan.
        if (HasFolder)
        {
            Scan();
        }
    }

    partial void OnPendingCountChanged(int value)
    {
        UpdateEstimate();
    }

    private void OnProgress(int done)
    {
        ProgressText = Localization.LocalizeFormat("Batch.Progress", done, PendingCount);
        // For example, 3 done out of 12 pending gives 25; a zero count gives 0 to avoid dividing
        // by zero.
        ProgressPercent = PendingCount == 0 ? 0 : done * 100d / PendingCount;
    }
}
