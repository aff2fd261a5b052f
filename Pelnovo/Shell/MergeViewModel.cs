/*
 * One view model drives three PDF tools: merge, split and compress. Mode picks the tool, and the
 * three Is*Mode flags follow it for the view. Each tool works the same way. A pick command fills a
 * path or the merge queue, then runs a free-tier page check that only warns. An export command
 * checks the input and calls the PDF service while IsBusy is set. On success it adds the inputs to
 * the recent-files store and shows how many outputs were made. A language change rebuilds the
 * limit text and the merge-queue metadata.
 */
using App.Invoices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnovo.Application.Contracts;
using Pelnovo.Models;
using Pelnovo.ViewModels;
using Pelnovo.Domain.Enums;
using System.Collections.ObjectModel;
using System.IO;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

/// <summary>
/// 合并 / 拆分 / 压缩 三合一 ViewModel。
/// 模式切换由 <see cref="Mode"/> 驱动。
/// </summary>
public sealed partial class MergeViewModel : NavigableViewModel
{
	/// <summary>
	/// Added to the first queued file's name to suggest the merged output name, so "report.pdf"
	/// becomes "report_merged.pdf".
	/// </summary>
	private const string MergedSuffix = "_merged";
	/// <summary>
	/// Starting value of FileNameTemplate; it goes to the split request unchanged.
	/// </summary>
	private const string DefaultSplitNameTemplate = "{name}_第{index}部分";

	private readonly IPdfService _pdfService;
	private readonly FileDialogService _filePicker;
	private readonly NotificationService _toast;
	private readonly IRecentFilesStore _recentStore;
	/// <summary>
	/// Only IsUnlimitedPages is read from this instance. The page and daily-operation limits come
	/// from static members of LicenseViewModel.
	/// </summary>
	private readonly LicenseViewModel _freeTierService;

	/// <summary>当前工具模式。</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(IsMergeMode))] [NotifyPropertyChangedFor(nameof(IsSplitMode))] [NotifyPropertyChangedFor(nameof(IsCompressMode))]
	private ToolMode _mode = ToolMode.Merge;

	/// <summary>合并时是否添加文件名书签。</summary>
	[ObservableProperty] private bool _addBookmarks;

	/// <summary>合并队列，顺序即输出顺序。</summary>
	public ObservableCollection<PdfToolFile> MergeFiles { get; } = [];

	/// <summary>待拆分文件路径。</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(SplitFileName))]
	private string _splitPath = string.Empty;

	/// <summary>拆分页码范围表达式。</summary>
	[ObservableProperty] private string _rangeExpression = string.Empty;

	/// <summary>拆分输出目录。</summary>
	[ObservableProperty] private string _outputDirectory = string.Empty;

	/// <summary>命名模板，支持 {name} {index}。</summary>
	[ObservableProperty] private string _fileNameTemplate = DefaultSplitNameTemplate;

	/// <summary>待压缩文件路径。</summary>
	[ObservableProperty] [NotifyPropertyChangedFor(nameof(CompressFileName))]
	private string _compressPath = string.Empty;

	/// <summary>压缩级别。</summary>
	[ObservableProperty] private CompressionLevel _compressLevel = CompressionLevel.Balanced;

	/// <summary>免费版限制提示文本。</summary>
	[ObservableProperty] private string _limitText = string.Empty;

	/// <summary>当前是否处于一次性的加载/写入状态。</summary>
	[ObservableProperty] private bool _isBusy;

	public MergeViewModel(INavigate navigate, IPdfService pdfService, FileDialogService filePicker, NotificationService toast, IRecentFilesStore recentStore, LicenseViewModel freeTierService)
		: base(navigate)
	{
		_pdfService = pdfService;
		_filePicker = filePicker;
		_toast = toast;
		_recentStore = recentStore;
		_freeTierService = freeTierService;
		// Starts with the picker's default folder, so a split can run without picking a folder
		// first.
		OutputDirectory = _filePicker.DefaultOutputDirectory;
		RefreshLimitText();
		Localization.LanguageChanged += OnLanguageChanged;
	}

	public bool IsMergeMode => Mode == ToolMode.Merge;
	public bool IsSplitMode => Mode == ToolMode.Split;
	public bool IsCompressMode => Mode == ToolMode.Compress;

	/// <summary>拆分横幅显示的文件名。</summary>
	public string SplitFileName => !string.IsNullOrWhiteSpace(SplitPath) ? Path.GetFileName(SplitPath) : Localization.Localize("Common.SelectedFile");

	/// <summary>压缩横幅显示的文件名。</summary>
	public string CompressFileName => !string.IsNullOrWhiteSpace(CompressPath) ? Path.GetFileName(CompressPath) : Localization.Localize("Common.SelectedFile");

	public override void NavigateIn()
	{
		// Rebuilt on each entry. An output folder chosen earlier is kept, and only a blank one is
		// reset.
		RefreshLimitText();
		// 输出目录为空时回退到默认目录。
		OutputDirectory = string.IsNullOrWhiteSpace(OutputDirectory) ? _filePicker.DefaultOutputDirectory : OutputDirectory;
	}

	/// <summary>
	/// Adds the picked PDFs to the merge queue and skips paths already queued, ignoring case. If
	/// "a.pdf" is queued, picking "A.pdf" adds nothing. Repeats within one pick are skipped too,
	/// because each Add is visible to the next check.
	/// </summary>
	[RelayCommand]
	private void AddFiles()
	{
		var paths = _filePicker.PickPdfFiles(Localization.Localize("Merge.AddFiles"));
		if (paths.Count == 0)
		{
			return;
		}

		foreach (var path in paths)
		{
			if (MergeFiles.Any(f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase)))
			{
				continue;
			}
			MergeFiles.Add(new PdfToolFile { FilePath = path, FileName = Path.GetFileName(path) });
		}
		// Rebuilds the metadata for the whole queue, not just new entries, so every add reads each
		// queued file's info again.
		RefreshMergeFileMeta();
		RefreshIndexes();
		// Checks all picked paths, including ones skipped as duplicates.
		EnforceFreeTier(paths);
	}

	/// <summary>移除条目。</summary>
	[RelayCommand]
	private void RemoveFile(PdfToolFile? file)
	{
		if (file is null)
		{
			return;
		}

		MergeFiles.Remove(file);
		RefreshIndexes();
	}

	/// <summary>上移一位。</summary>
	[RelayCommand]
	private void MoveUp(PdfToolFile? file)
	{
		MoveBy(file, -1);
	}

	/// <summary>下移一位。</summary>
	[RelayCommand]
	private void MoveDown(PdfToolFile? file)
	{
		MoveBy(file, 1);
	}

	/// <summary>
	/// Merges the queue in its displayed order into one file the user names.
	/// </summary>
	[RelayCommand]
	private async Task MergeExportAsync()
	{
		// The empty case and the one-file case are checked apart so each gets its own warning.
		if (MergeFiles.Count == 0)
		{
			_toast.ShowWarning(Localization.Localize("Merge.NoFile"));
			return;
		}

		if (MergeFiles.Count < 2)
		{
			_toast.ShowWarning(Localization.Localize("Merge.NeedTwo"));
			return;
		}

		var suggested = Path.GetFileNameWithoutExtension(MergeFiles[0].FileName) + MergedSuffix + ".pdf";
		var output = _filePicker.SavePdfFile(Localization.Localize("Merge.MergeExport"), suggested);
		if (string.IsNullOrWhiteSpace(output))
		{
			return;
		}

		// IsBusy is cleared in finally, so it resets on a failed result and on an exception. An
		// exception from the service still reaches the caller.
		IsBusy = true;
		try
		{
			var result = await _pdfService.MergeAsync(new MergeRequest
			{
				InputPaths = MergeFiles.Select(f => f.FilePath).ToList(),
				OutputPath = output,
				AddBookmarks = AddBookmarks
			});

			if (!result.Success)
			{
				_toast.ShowError(result.Message, Localization.Localize("Err.Title"));
				return;
			}

			// Inputs are recorded only after a successful merge, all under the same crumb key.
			foreach (var file in MergeFiles)
			{
				_recentStore.Add(file.FilePath, "Merge.Crumb");
			}
			_toast.ShowInfo(Localization.LocalizeFormat("Merge.Done", result.OutputPaths.Count));
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private void PickSplitFile()
	{
		var path = _filePicker.PickPdfFile(Localization.Localize("Merge.SplitByRange"));
		if (string.IsNullOrWhiteSpace(path))
		{
			return;
		}

		SplitPath = path;
		EnforceFreeTier([path]);
	}

	[RelayCommand]
	private void PickOutputFolder()
	{
		var folder = _filePicker.PickFolder(Localization.Localize("Common.PickFolder"));
		if (!string.IsNullOrWhiteSpace(folder))
		{
			OutputDirectory = folder;
		}
	}

	/// <summary>
	/// The range expression is passed on without checks, even when empty. Any problem comes back
	/// through the result message.
	/// </summary>
	[RelayCommand]
	private async Task SplitAsync()
	{
		if (string.IsNullOrWhiteSpace(SplitPath))
		{
			_toast.ShowWarning(Localization.Localize("Merge.NoFile"));
			return;
		}

		// Can only fail if the folder was cleared, since the constructor and NavigateIn fill it
		// with the default.
		if (string.IsNullOrWhiteSpace(OutputDirectory))
		{
			_toast.ShowWarning(Localization.Localize("Merge.NeedFolder"));
			return;
		}

		IsBusy = true;
		try
		{
			var result = await _pdfService.SplitAsync(new SplitRequest
			{
				InputPath = SplitPath,
				RangeExpression = RangeExpression,
				OutputDirectory = OutputDirectory,
				FileNameTemplate = FileNameTemplate
			});

			if (!result.Success)
			{
				_toast.ShowError(result.Message, Localization.Localize("Err.Title"));
				return;
			}

			_recentStore.Add(SplitPath, "Merge.Crumb");
			_toast.ShowInfo(Localization.LocalizeFormat("Merge.Done", result.OutputPaths.Count));
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private void PickCompressFile()
	{
		var path = _filePicker.PickPdfFile(Localization.Localize("Merge.CompressOnly"));
		if (string.IsNullOrWhiteSpace(path))
		{
			return;
		}

		CompressPath = path;
		EnforceFreeTier([path]);
	}

	[RelayCommand]
	private async Task CompressAsync()
	{
		if (string.IsNullOrWhiteSpace(CompressPath))
		{
			_toast.ShowWarning(Localization.Localize("Merge.NoFile"));
			return;
		}

		// Suggests a name next to the input's name, so "scan.pdf" becomes "scan_compressed.pdf".
		var suggested = Path.GetFileNameWithoutExtension(CompressPath) + "_compressed.pdf";
		var output = _filePicker.SavePdfFile(Localization.Localize("Merge.CompressOnly"), suggested);
		if (string.IsNullOrWhiteSpace(output))
		{
			return;
		}

		IsBusy = true;
		try
		{
			var result = await _pdfService.CompressAsync(new CompressRequest
			{
				InputPath = CompressPath,
				OutputPath = output,
				Level = CompressLevel
			});

			if (!result.Success)
			{
				_toast.ShowError(result.Message, Localization.Localize("Err.Title"));
				return;
			}

			_recentStore.Add(CompressPath, "Merge.Crumb");
			_toast.ShowInfo(Localization.LocalizeFormat("Merge.Done", result.OutputPaths.Count));
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Shared by MoveUp and MoveDown.
	/// </summary>
	private void MoveBy(PdfToolFile? file, int delta)
	{
		if (file is null)
		{
			return;
		}

		var index = MergeFiles.IndexOf(file);
		var target = index + delta;
		// IndexOf gives -1 for a file no longer in the queue. The bounds check also makes it a
		// no-op to move the first item up or the last down. With 3 items, moving index 2 down
		// gives target 3, which is not less than 3, so it returns.
		if (index < 0 || target < 0 || target >= MergeFiles.Count)
		{
			return;
		}

		// After Move, the position labels are renumbered because every item between the old and
		// new spots has shifted.
		MergeFiles.Move(index, target);
		RefreshIndexes();
	}

	private void RefreshIndexes()
	{
		for (var i = 0; i < MergeFiles.Count; i++)
		{
			// One-based labels: the first queued file shows "1".
			MergeFiles[i].IndexText = (i + 1).ToString();
		}
	}

	private void RefreshMergeFileMeta()
	{
		foreach (var file in MergeFiles)
		{
			file.MetaText = FormatPdfMeta(file.FilePath);
		}
	}

	private string FormatPdfMeta(string path)
	{
		// Any failure to read the file turns into a localized corrupted-file text. One bad file
		// then shows in its row and does not stop the other rows from refreshing.
		try
		{
			var info = _pdfService.GetFileInfo(path);
			return $"{info.PageCount} {Localization.Localize("Common.Pages")} · {info.ReadableSize}";
		}
		catch (Exception)
		{
			return Localization.Localize("Err.PdfCorrupted");
		}
	}

	/// <summary>免费版：文件超过页数上限时提示。</summary>
	private void EnforceFreeTier(IReadOnlyList<string> paths)
	{
		// Unlimited licenses skip the check. Otherwise a call gives at most one warning, at the
		// first file over FreeMaxPages. No file is removed and no command is blocked.
		if (_freeTierService.IsUnlimitedPages)
		{
			return;
		}

		foreach (var path in paths)
		{
			try
			{
				var info = _pdfService.GetFileInfo(path);
				// Only page count is checked here, even though the warning text also states the
				// daily operation limit.
				if (info.PageCount > LicenseViewModel.FreeMaxPages)
				{
					_toast.ShowWarning(Localization.LocalizeFormat("Err.FreeTier", LicenseViewModel.FreeMaxPages, LicenseViewModel.FreeDailyOperations));
					return;
				}
			}
			catch (Exception)
			{
				// 读取失败不在此阻断。
			}
		}
	}

	private void RefreshLimitText()
	{
		// Shows the static free-tier limits whatever the license state.
		LimitText = Localization.LocalizeFormat("Merge.FreeLimit", LicenseViewModel.FreeMaxPages, LicenseViewModel.FreeDailyOperations);
	}

	private void OnLanguageChanged(AppLanguage language)
	{
		// Only these two are rebuilt, because they hold localized text. File names and position
		// labels don't depend on language.
		RefreshLimitText();
		RefreshMergeFileMeta();
	}
}
