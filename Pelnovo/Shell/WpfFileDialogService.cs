/*
 * Wraps the Win32 open, folder and save dialogs with fixed filters. Each method builds a fresh
 * dialog and maps a cancel to null, or to an empty array for multi-select. Save dialogs start in
 * DefaultOutputDirectory, which comes from the settings' LastOutputDirectory or falls back to
 * Documents. Saving a file or picking a folder writes that directory back through
 * RememberDirectory. Open-file pickers neither read nor change it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Shell;

public sealed class WpfFileDialogService : FileDialogService
{
    /// <summary>
    /// Filters are "label|pattern" pairs, with several patterns joined by ';'. The first pair is
    /// shown by default.
    /// </summary>
    private const string PdfFilter = "PDF 文件 (*.pdf)|*.pdf|所有文件 (*.*)|*.*";

    /// <summary>
    /// The first pair combines PDFs and images, so both appear without switching filters.
    /// </summary>
    private const string AnyInputFilter =
        "PDF 或图片|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|PDF 文件 (*.pdf)|*.pdf|图片 (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|所有文件 (*.*)|*.*";

    private const string TextFilter =
        "文本文件 (*.txt)|*.txt|Markdown (*.md)|*.md|所有文件 (*.*)|*.*";

    // 提取文本：默认展示文档、表格与纯文本格式，用户仍可选择任意文件
    private const string ExtractFilter =
        "全部支持的格式|*.pdf;*.docx;*.docm;*.xlsx;*.xlsm;*.txt;*.md;*.csv;*.tsv;*.json;*.xml;*.html;*.htm;*.log" +
        "|PDF 文件 (*.pdf)|*.pdf" +
        "|Word 文档 (*.docx)|*.docx;*.docm" +
        "|Excel 工作簿 (*.xlsx)|*.xlsx;*.xlsm" +
        "|纯文本 (*.txt;*.md;*.csv;*.json;*.xml;*.html;*.log)|*.txt;*.md;*.csv;*.tsv;*.json;*.xml;*.html;*.htm;*.log" +
        "|所有文件 (*.*)|*.*";

    /// <summary>
    /// Holds the remembered output directory, which is read and written here.
    /// </summary>
    private readonly AppSettings _settings;

    public WpfFileDialogService(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>当前首选的默认输出目录（有效则用，否则回退到"文档"目录）。</summary>
    public string DefaultOutputDirectory
    {
        get
        {
            var last = _settings.LastOutputDirectory;
            // A blank path, or one that no longer exists, falls back to the user's Documents
            // folder.
            if (string.IsNullOrWhiteSpace(last) || !System.IO.Directory.Exists(last))
            {
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            }

            return last;
        }
    }

    public string? PickPdfFile(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = PdfFilter,
            CheckFileExists = true,
            Multiselect = false,
        };

        // ShowDialog returns a nullable bool, and only true means the user confirmed.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public IReadOnlyList<string> PickPdfFiles(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = PdfFilter,
            CheckFileExists = true,
            Multiselect = true,
        };

        // On cancel an empty array is returned, so callers can loop over the result without a null
        // check.
        return dialog.ShowDialog() == true ? dialog.FileNames : Array.Empty<string>();
    }

    public string? PickPdfOrImageFile(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = AnyInputFilter,
            CheckFileExists = true,
            Multiselect = false,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickDocumentFile(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = ExtractFilter,
            CheckFileExists = true,
            Multiselect = false,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false,
        };

        var result = dialog.ShowDialog() == true ? dialog.FolderName : null;
        // The chosen folder also becomes the default output directory. A cancel passes null, which
        // RememberDirectory ignores.
        RememberDirectory(result);
        return result;
    }

    public string? PickUpdatePackage(string title)
    {
        // Uses an inline zip filter rather than a shared constant.
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "更新包 (*.zip)|*.zip|所有文件 (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SavePdfFile(string title, string suggestedFileName)
    {
        // Starts in the remembered output folder and asks before replacing an existing file.
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = PdfFilter,
            DefaultExt = ".pdf",
            FileName = suggestedFileName,
            InitialDirectory = DefaultOutputDirectory,
            OverwritePrompt = true,
        };

        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        // Remembers the folder of the chosen file, so the next save starts there. A root path
        // gives null, which is ignored.
        RememberDirectory(System.IO.Path.GetDirectoryName(dialog.FileName));
        return dialog.FileName;
    }

    public string? SaveTextFile(string title, string suggestedFileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = TextFilter,
            DefaultExt = ".txt",
            FileName = suggestedFileName,
            InitialDirectory = DefaultOutputDirectory,
            OverwritePrompt = true,
        };

        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        RememberDirectory(System.IO.Path.GetDirectoryName(dialog.FileName));
        return dialog.FileName;
    }

    /// <summary>有效目录才记忆，并保存设置。</summary>
    private void RememberDirectory(string? directory)
    {
        // Rejects blank or non-existent paths, so the remembered value only ever changes to a
        // folder that exists.
        if (string.IsNullOrWhiteSpace(directory) || !System.IO.Directory.Exists(directory))
        {
            return;
        }

        _settings.LastOutputDirectory = directory;
        // Save runs after every accepted change, not in a batch.
        _settings.Save();
    }
}
