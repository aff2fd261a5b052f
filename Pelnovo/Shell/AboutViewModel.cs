/*
 * Backs the About page. Each time the page is entered, Refresh takes a diagnostics snapshot from
 * the exporter and turns it into localized display strings. The other commands check for and
 * install updates, submit bug reports, and copy or export diagnostics. Updating takes two steps:
 * CheckUpdateAsync keeps any manifest it finds in _pendingManifest and sets HasPendingUpdate, and
 * InstallUpdateAsync runs only once that manifest exists. IsUpdateBusy keeps the check and both
 * install paths from overlapping, IsSubmitting does the same for feedback, and a successful
 * install shuts the WPF application down.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using A;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reporting.Models;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

public sealed partial class AboutViewModel : NavigableViewModel
{
    private const string FeedbackUrl = "https://www.pelnovo.example/#support";

    private readonly IDiagnosticsExporter _diagnostics;
    private readonly FileDialogService _fileDialog;
    private readonly NotificationService _notifications;
    private readonly ILogger _logger;
    private readonly IFeedbackClient _feedback;
    private readonly UpdateService _updates;
    /// <summary>
    /// Manifest from the last check that reported an update; InstallUpdateAsync reads it, and
    /// nothing in this class clears it.
    /// </summary>
    private UpdateManifest? _pendingManifest;

    /// <summary>
    /// The "—" placeholder stays visible until Refresh overwrites each text.
    /// </summary>
    [ObservableProperty] private string _versionText = "—";
    [ObservableProperty] private string _osText = "—";
    [ObservableProperty] private string _architectureText = "—";
    [ObservableProperty] private string _engineText = "—";
    [ObservableProperty] private string _ocrText = "—";
    [ObservableProperty] private string _licenseText = "—";
    [ObservableProperty] private string _logText = "—";
    [ObservableProperty] private string _lastErrorText = "—";
    [ObservableProperty] private bool _hasMissingComponent;
    [ObservableProperty] private string _logDirectory = string.Empty;
    /// <summary>
    /// Starts empty so the first Refresh can tell that no status has been set yet and show the idle
    /// message.
    /// </summary>
    [ObservableProperty] private string _updateStatus = string.Empty;
    [ObservableProperty] private bool _isUpdateBusy;
    [ObservableProperty] private bool _hasPendingUpdate;

    public AboutViewModel(
        INavigate navigate,
        IDiagnosticsExporter diagnostics,
        FileDialogService fileDialog,
        NotificationService notifications,
        ILogger logger,
        IFeedbackClient feedback,
        UpdateService updates) : base(navigate)
    {
        _diagnostics = diagnostics;
        _fileDialog = fileDialog;
        _notifications = notifications;
        _logger = logger;
        _feedback = feedback;
        _updates = updates;
    }

    /// <summary>是否已填写服务器地址，决定「检查更新」是否可用。</summary>
    public bool CanCheckUpdate => _updates.IsConfigured;

    /// <summary>
    /// Refreshes on every navigation in, so engine, OCR and license state are current rather than
    /// left from an earlier visit.
    /// </summary>
    public override void NavigateIn()
    {
        Refresh();
    }

    [RelayCommand]
    private void Refresh()
    {
        DiagnosticEnvironment info = _diagnostics.CollectDiagnostics();
        VersionText = "v" + info.AppVersion;
        // For example, WindowsVersion "10.0.19045" with Is64Bit true gives "Windows 10.0.19045（"
        // plus the localized 64-bit word plus "）", with full-width parentheses.
        OsText = $"Windows {info.WindowsVersion}（{(info.Is64Bit ? Localization.Localize("About.Bit64") : Localization.Localize("About.Bit32"))}）";
        ArchitectureText = info.Is64Bit ? "x64" : "x86";
        EngineText = info.EngineReady ? Localization.Localize("About.Ready") : Localization.Localize("About.Missing");
        OcrText = info.OcrReady ? Localization.Localize("About.Ready") : Localization.Localize("About.Missing");
        LicenseText = info.Activated ? Localization.Localize("About.Activated") : Localization.Localize("About.NotActivated");
        LogText = Localization.LocalizeFormat("About.LogLine", info.LogFileCount, info.LogLineCount);
        // LastErrorTime is shown verbatim when present; only null falls back to the localized
        // no-error text.
        LastErrorText = info.LastErrorTime ?? Localization.Localize("About.NoError");
        HasMissingComponent = !info.EngineReady || !info.OcrReady;
        LogDirectory = _diagnostics.LogDirectory;
        // Fills in the idle text only when the status is empty, so a refresh after a check keeps
        // that check's result or error instead of resetting it.
        if (string.IsNullOrEmpty(UpdateStatus))
        {
            UpdateStatus = Localization.Localize("About.UpdateIdle");
        }
    }

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        // Returns silently while a check or download is running, so a second click cannot start a
        // parallel request.
        if (IsUpdateBusy) return;
        IsUpdateBusy = true;
        // Cleared before checking so installing is not offered while the result is unknown; it is
        // set again only when a manifest is found.
        HasPendingUpdate = false;
        UpdateStatus = Localization.Localize("About.UpdateChecking");
        try
        {
            var check = await _updates.CheckAsync();
            if (!check.Success)
            {
                _logger.Warn($"[更新] 检查更新失败：{check.Error ?? "未知原因"}");
                // The service's own error text is shown as is; the generic localized message is
                // used only when it gives none.
                UpdateStatus = check.Error ?? Localization.Localize("Err.Unknown");
                return;
            }
            // An update reported without a manifest is treated as up to date, since installing
            // needs the manifest.
            if (!check.HasUpdate || check.Manifest is null)
            {
                UpdateStatus = Localization.LocalizeFormat("About.UpdateLatest", check.CurrentVersion);
                return;
            }
            _pendingManifest = check.Manifest;
            HasPendingUpdate = true;
            UpdateStatus = Localization.LocalizeFormat("About.UpdateAvailable", check.Manifest.Latest, check.Manifest.Notes);
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions from CheckAsync, so
            // the busy flag cannot stay set.
            IsUpdateBusy = false;
        }
    }

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        if (IsUpdateBusy || _pendingManifest is null) return;
        IsUpdateBusy = true;
        // Copied to a local so the progress callback and the download both use the manifest
        // captured at the start.
        var manifest = _pendingManifest;
        // Progress<T> posts callbacks to the synchronization context captured when it is
        // constructed; rate is a fraction, so 0.427 is shown as 43 percent.
        var progress = new Progress<double>(rate =>
            UpdateStatus = Localization.LocalizeFormat("About.UpdateDownloading", manifest.Latest, (int)Math.Round(rate * 100)));
        try
        {
            var download = await _updates.DownloadAsync(manifest, progress);
            // A success without a file path is treated as a failure, since ApplyUpdate needs the
            // file.
            if (!download.Success || download.FilePath is null)
            {
                _logger.Warn($"[更新] 下载失败：{download.Error ?? "未知原因"}");
                UpdateStatus = download.Error ?? Localization.Localize("Err.Unknown");
                return;
            }
            var install = _updates.ApplyUpdate(download.FilePath);
            if (!install.Success)
            {
                UpdateStatus = install.Error ?? Localization.Localize("Err.Unknown");
                return;
            }
            UpdateStatus = Localization.Localize("About.UpdateHandover");
            // Application.Current can be null outside a running WPF application, and then no
            // shutdown is requested.
            Application.Current?.Shutdown();
        }
        finally
        {
            // Also runs after Shutdown is requested, because requesting a shutdown does not end
            // this method.
            IsUpdateBusy = false;
        }
    }

    /// <summary>
    /// 从本机已下载好的完整安装包直接启动更新。
    /// </summary>
    [RelayCommand]
    private void UpdateFromFile()
    {
        // Skips while an online check or install is running.
        if (IsUpdateBusy)
        {
            return;
        }

        string? path = _fileDialog.PickUpdatePackage(Localization.Localize("About.UpdatePickTitle"));
        // A cancelled dialog, which gives a null or blank path, ends quietly.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        // Declining the confirmation leaves everything unchanged.
        if (!_notifications.AskQuestion(Localization.Localize("About.UpdateConfirm"), Localization.Localize("About.UpdateTitle")))
        {
            return;
        }

        // Failures on this path are shown in an error dialog rather than only in the status line.
        var result = _updates.ApplyUpdate(path);
        if (!result.Success)
        {
            _logger.Warn("[更新] 启动更新程序失败");
            _notifications.ShowError(result.Error ?? Localization.Localize("Err.Unknown"), Localization.Localize("Err.Title"));
            return;
        }
        UpdateStatus = Localization.Localize("About.UpdateHandover");
        System.Windows.Application.Current?.Shutdown();
    }

    [ObservableProperty] private string _feedbackEmail = string.Empty;
    [ObservableProperty] private string _feedbackSteps = string.Empty;
    [ObservableProperty] private string _feedbackExpect = string.Empty;
    /// <summary>
    /// Guards SubmitFeedbackAsync against double submission.
    /// </summary>
    [ObservableProperty] private bool _isSubmitting;

    /// <summary>宽松的邮箱格式检查：长度 5~128，且只含一个不在首尾的 @。</summary>
    private static bool IsValidEmail(string email)
    {
        // For example, "a@bcd" passes (5 characters, one inner @); "@ab.c" fails on the leading @,
        // and "a@@b.c" fails because the first and last @ positions differ; no dot is required.
        int length = email.Length;
        return length >= 5 && length <= 128
            && email.Contains('@')
            && !email.StartsWith('@')
            && !email.EndsWith('@')
            && email.IndexOf('@') == email.LastIndexOf('@');
    }

    /// <summary>是否已填写服务器地址，决定提交按钮是否可用。</summary>
    public bool CanSubmitFeedback => _feedback.IsConfigured;

    /// <summary>
    /// 只让用户填写邮箱、复现步骤和期望结果；版本、系统环境与诊断摘要自动附带。
    /// </summary>
    [RelayCommand]
    private async Task SubmitFeedbackAsync()
    {
        if (IsSubmitting) return;

        // Trimmed first so surrounding spaces count neither toward the 5 to 128 length nor in the
        // @ position checks.
        string email = FeedbackEmail.Trim();
        if (!IsValidEmail(email))
        {
            _notifications.ShowWarning(Localization.Localize("About.FbNeedEmail"));
            return;
        }
        string steps = FeedbackSteps.Trim();
        // Steps need at least 5 characters after trimming; the expected result is optional and is
        // sent even when empty.
        if (steps.Length < 5)
        {
            _notifications.ShowWarning(Localization.Localize("About.FbNeedSteps"));
            return;
        }
        IsSubmitting = true;
        try
        {
            // Version and Environment come from the texts Refresh produced, so "v1.2.3" is sent as
            // "1.2.3"; the diagnostic summary is built fresh at submit time.
            var request = new BugReport
            {
                Kind = Localization.Localize("About.FbKind"),
                Email = email,
                Version = VersionText.TrimStart('v', 'V'),
                Steps = steps,
                Expect = FeedbackExpect.Trim(),
                Diagnostic = _diagnostics.BuildSummaryText(),
                Environment = OsText
            };
            var result = await _feedback.SubmitAsync(request);
            if (!result.Success)
            {
                _logger.Warn($"[反馈] 提交失败：{result.Error ?? "未知原因"}");
                _notifications.ShowError(result.Error ?? Localization.Localize("Err.Unknown"), Localization.Localize("Err.Title"));
                return;
            }
            _logger.Info("[反馈] 已提交");
            // On success the email is kept for the next report and only steps and expectation are
            // cleared; on failure every field is kept so the user can retry.
            FeedbackSteps = string.Empty;
            FeedbackExpect = string.Empty;
            _notifications.ShowInfo(Localization.LocalizeFormat("About.FbDone", result.TicketNo));
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>打开官网反馈页。</summary>
    [RelayCommand]
    private void OpenWebsiteFeedback()
    {
        // The URL is started through the shell so the default handler opens it; any launch failure
        // is only logged and shown as a warning.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = FeedbackUrl,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            _logger.Warn("[反馈] 打开官网反馈页失败");
            _notifications.ShowWarning(Localization.Localize("About.OpenWebsiteFailed"));
        }
    }

    [RelayCommand]
    private void CopySummary()
    {
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard, and the catch
            // turns that into a warning.
            Clipboard.SetText(_diagnostics.BuildSummaryText());
            _logger.Info("[诊断] 已复制诊断摘要");
            _notifications.ShowInfo(Localization.Localize("About.CopyDone"));
        }
        catch (Exception)
        {
            _logger.Warn("[诊断] 复制诊断摘要失败，剪贴板不可用");
            _notifications.ShowWarning(Localization.Localize("About.CopyFailed"));
        }
    }

    [RelayCommand]
    private void ExportBundle()
    {
        // A cancelled folder dialog ends quietly.
        string? directory = _fileDialog.PickFolder(Localization.Localize("About.ExportPickTitle"));
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        try
        {
            // Export errors are logged with the exception and shown as a generic error; the
            // success message shows only the file name, not the full path.
            DiagnosticBundle result = _diagnostics.Export(directory);
            _notifications.ShowInfo(Localization.LocalizeFormat("About.ExportDone", Path.GetFileName(result.FilePath)));
            // RevealInFolder swallows its own failures, so a shell error here cannot turn a
            // successful export into the error dialog.
            RevealInFolder(result.FilePath);
        }
        catch (Exception ex)
        {
            _logger.Error("", ex);
            _notifications.ShowError(Localization.Localize("About.ExportFailed"));
        }
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            string directory = _diagnostics.LogDirectory;
            // Creating the folder does nothing if it already exists, and ensures the shell has a
            // folder to open even before any log is written.
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo
            {
                FileName = directory,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            _logger.Warn("[诊断] 打开日志目录失败");
            _notifications.ShowWarning(Localization.Localize("About.OpenFailed"));
        }
    }

    /// <summary>
    /// Starts Explorer with its /select switch so the exported file is highlighted; the path is
    /// quoted so spaces survive, and any failure is ignored because the export itself has already
    /// succeeded.
    /// </summary>
    private void RevealInFolder(string filePath)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{filePath}\"",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }
}
