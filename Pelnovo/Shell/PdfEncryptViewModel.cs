/*
 * Encrypts a list of chosen PDF files one after another, each with the same open password, an
 * optional owner password and three separate permission switches. Files are collected through the
 * pick and clear commands. ApplyAsync first checks the inputs, then hands each file to the PDF
 * service, writing the result into the output folder under a name that does not collide with an
 * existing file. When the user asks to remember the password and the vault can be unlocked, each
 * successful output is recorded in the vault. Files, the output folder and the permission flags
 * stay in place across navigations, and only the typed passwords and progress text are reset.
 */
using System.Collections.ObjectModel;
using System.IO;
using App.Invoices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnovo.Application.Contracts;
using Pelnovo.Models;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

/// <summary>
/// 加密工作区：给选中的 PDF 加打开密码，可选再加授权口令；"更改权限"一项拆成「禁止复制 / 禁止打印 / 禁止修改」三项可选，
/// 不要当成非要全选的整体，也要能按需单独拆开。
/// 多个文件时逐个顺序加密；加密成功的文件可以把口令记进密码保险箱。
/// </summary>
public sealed partial class PdfEncryptViewModel : NavigableViewModel
{
    /// <summary>
    /// Used both to read page counts when files are picked and to do the actual encryption.
    /// </summary>
    private readonly IPdfService _pdfOps;
    private readonly FileDialogService _fileDialogs;
    private readonly NotificationService _dialogs;
    private readonly IRecentFilesStore _recents;
    private readonly IVaultService _vault;
    /// <summary>
    /// Only opens the unlock or setup panel; all vault state is read through _vault, never from
    /// this object's return values.
    /// </summary>
    private readonly VaultServiceBase _vaultSetup;

    /// <summary>输出文件夹还没定下来时为 false：它只在选了文件或手动选过之后才有值。</summary>
    public bool HasOutputDirectory => !string.IsNullOrWhiteSpace(OutputDirectory);

    public PdfEncryptViewModel(
        INavigate navigate,
        IPdfService pdfOps,
        FileDialogService fileDialogs,
        NotificationService dialogs,
        IRecentFilesStore recents,
        IVaultService vault,
        VaultServiceBase vaultSetup) : base(navigate)
    {
        _pdfOps = pdfOps;
        _fileDialogs = fileDialogs;
        _dialogs = dialogs;
        _recents = recents;
        _vault = vault;
        _vaultSetup = vaultSetup;
        // Runs once here so HasVault and VaultStateText already have values before the first
        // NavigateIn.
        RefreshVaultDisplay();
    }

    public override void NavigateIn()
    {
        // 每次进这一页，上一次输过的口令和进度文字都清掉。
        UserPassword = string.Empty;
        // Clearing UserPassword also resets the strength score, because OnUserPasswordChanged
        // recomputes it from the empty string.
        ConfirmPassword = string.Empty;
        OwnerPassword = string.Empty;
        ProgressText = string.Empty;
        RefreshVaultDisplay();
    }

    /// <summary>
    /// Set only from OnUserPasswordChanged; the two dependent properties are raised with it, so a
    /// score of 0.6 shows as 60 percent and counts as strong.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasswordStrengthPercent))]
    [NotifyPropertyChangedFor(nameof(IsStrongPassword))]
    private double _passwordStrengthScore;

    [ObservableProperty] private bool _hasVault;
    [ObservableProperty] private bool _noCopy;
    [ObservableProperty] private bool _noPrint;
    [ObservableProperty] private bool _noEdit;
    [ObservableProperty] private bool _isBusy;

    /// <summary>待加密的文件。1 个就是先前那种单文件流程，2 个及以上走批量（只做顺序批量）。</summary>
    public ObservableCollection<DocumentInfo> Files { get; } = new();
    /// <summary>
    /// Computed from Files, so the view only learns about changes when RefreshFileSummary raises
    /// it.
    /// </summary>
    public bool HasFiles => Files.Count > 0;

    /// <summary>界面上写的那一行文字，方便地方（工作区外壳之类）想复用同一句话。</summary>
    public string SelectedFileName => Files.Count switch
    {
        0 => Localization.Localize("Common.SelectedFile"),
        1 => Files[0].FileName,
        _ => Localization.LocalizeFormat("Encrypt.FileCount", Files.Count),
    };

    /// <summary>列表下方那行小字：共几个文件、总大小。</summary>
    public string FileSummaryText
    {
        get
        {
            if (Files.Count == 0)
            {
                return Localization.Localize("Encrypt.NoFileYet");
            }

            // 读不到的文件不计入总大小。
            long totalBytes = 0;
            foreach (DocumentInfo file in Files)
            {
                // Sizes are read from disk on every get, so a file that has since been deleted
                // simply adds nothing to the total.
                try { totalBytes += new FileInfo(file.Path).Length; }
                catch (Exception) { }
            }

            return Localization.LocalizeFormat("Encrypt.FileSummary", Files.Count, ReadableSize(totalBytes));
        }
    }

    /// <summary>加密成功后，每个文件一份 <c>＊_encrypted.pdf</c>，都放这个文件夹里。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOutputDirectory))]
    private string _outputDirectory = string.Empty;

    /// <summary>用户打开密码——打开文档的人要输这个，不输看不了。写了它就算「开启文档密码保护」。</summary>
    [ObservableProperty]
    private string _userPassword = string.Empty;

    /// <summary>再输一遍，两次一致才能加密——抄错一个字母就是一个永远打不开的文件。</summary>
    [ObservableProperty] private string _confirmPassword = string.Empty;

    /// <summary>授权口令：能打开文档但 <b>不受上面那些禁止项约束</b> 的口令——真的要去掉或改这些限制得用它。</summary>
    [ObservableProperty] private string _ownerPassword = string.Empty;

    /// <summary>要不要把它记进密码保险箱（加密密码记录在文档保险箱，用于统一管理与日后验证）。</summary>
    [ObservableProperty] private bool _rememberPassword = true;

    /// <summary>
    /// The boundary is inclusive: a score of exactly 0.6 is already strong.
    /// </summary>
    public bool IsStrongPassword => PasswordStrengthScore >= 0.6;

    [ObservableProperty] private string _vaultStateText = string.Empty;
    [ObservableProperty] private string _progressText = string.Empty;

    public double PasswordStrengthPercent => PasswordStrengthScore * 100d;

    /// <summary>一个禁止项都没选时根本不用摸授权口令——硬塞一个进去反而显得这件事要紧得很，其实不是。</summary>
    public bool HasPermissionLimits => NoCopy || NoPrint || NoEdit;

    /// <summary>授权口令那行现在要不要出现：选了任何一条禁止项才要。</summary>
    public bool ShowOwnerPassword => HasPermissionLimits;

    partial void OnUserPasswordChanged(string value) => PasswordStrengthScore = PasswordStrengthEstimator.EstimateStrength(value);

    partial void OnNoCopyChanged(bool value) => RefreshOwnerRow();
    partial void OnNoPrintChanged(bool value) => RefreshOwnerRow();
    partial void OnNoEditChanged(bool value) => RefreshOwnerRow();

    /// <summary>
    /// The two derived properties have no backing field, so they must be raised by hand whenever
    /// any of the three checkboxes changes.
    /// </summary>
    private void RefreshOwnerRow()
    {
        OnPropertyChanged(nameof(HasPermissionLimits));
        OnPropertyChanged(nameof(ShowOwnerPassword));

        // 用户都没要限制了，上一次在框里填过的授权口令就别跟着走了——不然下一个文件会被悄悄加密，谁也不知道。
        if (!HasPermissionLimits)
        {
            OwnerPassword = string.Empty;
        }
    }

    [RelayCommand]
    private void PickFiles()
    {
        // A cancelled dialog returns an empty list, and nothing else is touched.
        IReadOnlyList<string> picked = _fileDialogs.PickPdfFiles(Localization.Localize("Encrypt.Crumb"));
        if (picked.Count == 0)
        {
            return;
        }

        foreach (string path in picked)
        {
            // 已经在列表里的同一路径不再添加。
            if (Files.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // A file that cannot be read is still added, with 0 pages and the corrupted-file text
            // as its detail.
            int pages = TryReadPageCount(path, out string detail);
            Files.Add(new DocumentInfo(path, detail, pages));
        }

        // 第一次挑文件的时候顺手把输出文件夹定下来，省得再来点一次「更改」。只会填一次，不会覆盖用户自己选过的位置。
        if (!HasOutputDirectory && Files.FirstOrDefault() is { } first
            && System.IO.Path.GetDirectoryName(first.Path) is { } dir && !string.IsNullOrWhiteSpace(dir))
        {
            OutputDirectory = dir;
        }

        RefreshFileSummary();
    }

    [RelayCommand]
    private void ClearFiles()
    {
        // The output folder is kept, so the next pick will not replace it.
        Files.Clear();
        RefreshFileSummary();
    }

    [RelayCommand]
    private void ChangeOutputFolder()
    {
        string? folder = _fileDialogs.PickFolder(Localization.Localize("Encrypt.PickFolder"));
        if (!string.IsNullOrWhiteSpace(folder))
        {
            OutputDirectory = folder;
        }
    }

    /// <summary>
    /// 逐个顺序加密，全部做完后一次性报告结果——没有什么"批量向导"。
    /// 先做成的文件已经写到输出文件夹里了，后面失败不会回退它们。
    /// </summary>
    [RelayCommand]
    private async Task ApplyAsync()
    {
        // The checks run in a fixed order, and each one shows one message and returns before
        // anything is written or the vault is prompted.
        if (!HasFiles)
        {
            _dialogs.ShowInfo(Localization.Localize("Encrypt.NoFile"));
            return;
        }

        // 空口令不算加了密的 PDF，直接拦下。
        if (string.IsNullOrEmpty(UserPassword))
        {
            _dialogs.ShowInfo(Localization.Localize("Encrypt.EmptyPassword"));
            return;
        }

        // An ordinal comparison, so a difference in letter case alone counts as a mismatch.
        if (!string.Equals(UserPassword, ConfirmPassword, StringComparison.Ordinal))
        {
            _dialogs.ShowInfo(Localization.Localize("Encrypt.PasswordMismatch"));
            return;
        }

        // The owner password is required only while at least one restriction is ticked, and
        // RefreshOwnerRow empties it otherwise.
        if (HasPermissionLimits && string.IsNullOrEmpty(OwnerPassword))
        {
            _dialogs.ShowInfo(Localization.Localize("Encrypt.OwnerRequired"));
            return;
        }

        if (!HasOutputDirectory)
        {
            _dialogs.ShowInfo(Localization.Localize("Encrypt.NeedFolder"));
            return;
        }

        if (!Directory.Exists(OutputDirectory))
        {
            // 手敲进来的路径：不检查就把一堆 IO 异常直接亮出来。
            _dialogs.ShowWarning(Localization.Localize("Encrypt.FolderGone"), Localization.Localize("Err.Title"));
            return;
        }

        // A snapshot, so edits to Files during the awaits below do not change the loop.
        var queue = Files.ToList();
        // The short-circuit means the unlock prompt only appears when remembering is on, and it
        // appears before IsBusy is set.
        bool toVault = RememberPassword && UnlockVaultWithPrompt();
        IsBusy = true;

        // 进度文字要让人看出来在干什么。
        int encryptedCount = 0, vaultMissed = 0;
        var failures = new List<string>();
        string? singleOutputName = null;

        try
        {
            for (int i = 0; i < queue.Count; i++)
            {
                DocumentInfo item = queue[i];
                // The position is one-based, so the third of five files shows 3 and 5.
                ProgressText = Localization.LocalizeFormat("Encrypt.Progress", i + 1, queue.Count);

                // 0 字节的文件没有内容可加密，不交给引擎，直接记为失败。
                if (IsEmptyFile(item.Path))
                {
                    failures.Add($"{item.FileName}：{Localization.Localize("Encrypt.EmptyFile")}");
                    continue;
                }

                // Each output name is worked out just before its own encryption, so two inputs
                // with the same name from different folders get report_encrypted.pdf and then
                // report_encrypted (2).pdf.
                string outputPath = UniqueOutputPath(item.Path);

                // 一次只处理一个文件——批量加密是顺序执行的，不并发。
                PdfOperationResult result = await _pdfOps.ProtectPdfAsync(new PdfSecurityRequest
                {
                    InputPath = item.Path,
                    OutputPath = outputPath,
                    UserPassword = UserPassword,
                    OwnerPassword = OwnerPassword,
                    AllowCopy = !NoCopy,
                    AllowPrint = !NoPrint,
                    AllowEdit = !NoEdit,
                });

                if (!result.Success)
                {
                    failures.Add($"{item.FileName}：{result.Message}");
                    continue;
                }

                encryptedCount++;
                // The file name is only kept for a single-file run; ReportResult uses it for the
                // one-file message.
                if (queue.Count == 1)
                {
                    singleOutputName = Path.GetFileName(outputPath);
                }

                // Only successful inputs go into the recent list, stored with the input path and
                // not the output.
                _recents.Add(item.Path, "Encrypt.Crumb");

                // 跟 PDF 一起存。保险箱那边是给「想起来文件都加密过了」用的，不存口令就是个空壳（保险箱是密码管理器，不是一个"已保护"标志位）。
                if (toVault && !RecordInVault(outputPath, item.PageCount))
                {
                    vaultMissed++;
                }
            }
        }
        finally
        {
            // This runs even if the service throws, but the exception still propagates, and then
            // no result is reported.
            IsBusy = false;
            ProgressText = string.Empty;
        }

        ReportResult(encryptedCount, failures, vaultMissed, singleOutputName, toVault);
    }

    /// <summary>都做完之后一次性说结果：全部成功就一句话，有失败就列出来。</summary>
    private void ReportResult(int encryptedCount, List<string> failures, int vaultMissed,
        string? singleOutputName, bool toVault)
    {
        // Full success means no failed file and no missed vault entry.
        if (failures.Count == 0 && vaultMissed == 0)
        {
            if (encryptedCount == 1 && singleOutputName is not null)
            {
                _dialogs.ShowInfo(
                    Localization.LocalizeFormat(toVault ? "Encrypt.DoneSaved" : "Encrypt.Done", singleOutputName));
            }
            else
            {
                _dialogs.ShowInfo(
                    Localization.LocalizeFormat(toVault ? "Encrypt.BatchDoneSaved" : "Encrypt.BatchDone", encryptedCount));
            }

            return;
        }

        // 成功的数量一定要在失败条目之前就声明：30 个里崩了 1 个，用户看到的不能只剩一长串报错。
        var text = new System.Text.StringBuilder();
        if (failures.Count > 0)
        {
            text.Append(Localization.LocalizeFormat("Encrypt.BatchPartial", encryptedCount, failures.Count));
            // Only the first six failures are listed: with 9 failures, six lines appear and then a
            // line saying 3 more.
            foreach (string line in failures.Take(6))
            {
                text.Append('\n').Append(Localization.LocalizeFormat("Encrypt.BatchFailLine", line));
            }

            if (failures.Count > 6)
            {
                text.Append('\n').Append(Localization.LocalizeFormat("Encrypt.BatchMoreFailures", failures.Count - 6));
            }
        }
        else
        {
            // Reached when every file was encrypted but some vault entries failed, so the vault
            // line below follows the normal done text.
            text.Append(Localization.LocalizeFormat("Encrypt.BatchDone", encryptedCount));
        }

        if (vaultMissed > 0)
        {
            text.Append('\n').Append(Localization.LocalizeFormat("Encrypt.BatchVaultFailed", vaultMissed));
        }

        _dialogs.ShowWarning(text.ToString(), Localization.Localize("Err.Title"));
    }

    /// <summary>把这份加密后的 PDF 登记进密码保险箱。成功或失败都别打断主流程。</summary>
    private bool RecordInVault(string outputPath, int pageCount)
    {
        // The owner secret is stored even when it is empty, which happens when no restriction was
        // chosen.
        VaultOperationResult result = _vault.AddEntry(new VaultEntryInput
        {
            FileName = Path.GetFileName(outputPath),
            FilePath = outputPath,
            PageCount = pageCount,
            Secret = UserPassword,
            OwnerSecret = OwnerPassword,
            Note = Localization.Localize("Encrypt.Vault.Note"),
        });

        // Refreshed after every entry so the unlocked text shows the new entry count.
        RefreshVaultDisplay();
        return result.Success;
    }

    /// <summary>要把口令写进保险箱之前才问：解锁住就不用再输。没解锁就打开保险箱面板；取消就这次不存、把加密先做了。</summary>
    private bool UnlockVaultWithPrompt()
    {
        // An already unlocked vault needs no prompt.
        if (_vault.GetStatus().IsUnlocked)
        {
            return true;
        }

        // 面板没走成（取消 / 本机未配置，那框里自己会讲明白）就这次不存。
        if (!_vaultSetup.ShowUnlockDialog())
        {
            RefreshVaultDisplay();
            return false;
        }

        // 面板走完了也不一定已经解锁，再看一次实际状态。
        RefreshVaultDisplay();
        // ShowUnlockDialog returning true is not treated as proof of an unlock. Only the current vault
        // state decides.
        return _vault.GetStatus().IsUnlocked;
    }

    private void RefreshVaultDisplay()
    {
        VaultStatus status = _vault.GetStatus();
        // A locked vault still counts as present; only NotCreated makes this false.
        HasVault = status.State is not VaultState.NotCreated;
        VaultStateText = status.State switch
        {
            VaultState.Locked => Localization.Localize("Encrypt.Vault.Locked"),
            VaultState.Unlocked => Localization.LocalizeFormat("Encrypt.Vault.Unlocked", status.EntryCount),
            _ => Localization.Localize("Encrypt.Vault.NotCreated"),
        };
    }

    /// <summary>打开保险箱面板——不改变任何加密结果。</summary>
    [RelayCommand]
    private void ManageVault()
    {
        // The result is ignored; only the refreshed state matters here.
        _vaultSetup.ShowUnlockDialog();
        RefreshVaultDisplay();
    }

    /// <summary>这个输入文件自己对应的输出路径：放在输出文件夹里，固定后缀「＊_encrypted.pdf」，撞名再加「 (2)」。</summary>
    private string UniqueOutputPath(string inputPath)
    {
        string stem = Path.GetFileNameWithoutExtension(inputPath);
        string path = Path.Combine(OutputDirectory, stem + OutputSuffix + ".pdf");

        // Tries the plain name first and then suffixes (2) up to (999), stopping at the first name
        // that does not exist.
        for (int i = 2; File.Exists(path) && i < 1000; i++)
        {
            path = Path.Combine(OutputDirectory, $"{stem}{OutputSuffix} ({i}).pdf");
        }

        // If all 999 names are taken, the current time in hours, minutes and seconds is used
        // instead of a number.
        if (File.Exists(path))
        {
            // 撞到 1000 了这里还不崩——几百个重名文件比死机更像"能用的工具"。
            path = Path.Combine(OutputDirectory, $"{stem}{OutputSuffix} {DateTime.Now:HHmmss}.pdf");
        }

        return path;
    }

    private static bool IsEmptyFile(string path)
    {
        // An unreadable file counts as not empty, so it goes on to the engine and fails there with
        // the engine's message.
        try { return new FileInfo(path).Length == 0; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Files raises its own collection events, but these three computed properties are raised here
    /// after every add or clear.
    /// </summary>
    private void RefreshFileSummary()
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(SelectedFileName));
        OnPropertyChanged(nameof(FileSummaryText));
    }

    /// <summary>「47 页 · 3.2 MB」那种。读不到文档就报「文件已损坏」、页数记 0。</summary>
    private int TryReadPageCount(string path, out string detail)
    {
        try
        {
            // Any exception from reading the file is caught, so one damaged file never stops the
            // rest of the pick.
            PdfFileInfo info = _pdfOps.GetFileInfo(path);
            detail = $"{info.PageCount} {Localization.Localize("Common.Pages")} · {info.ReadableSize}";
            return info.PageCount;
        }
        catch (Exception)
        {
            detail = Localization.Localize("Err.PdfCorrupted");
            return 0;
        }
    }

    /// <summary>字节数写成「B / KB / MB」。</summary>
    private static string ReadableSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024d:0.#} KB",
        _ => $"{bytes / 1048576d:0.##} MB",
    };

    /// <summary>输出文件名的固定后缀。</summary>
    private const string OutputSuffix = "_encrypted";
}
