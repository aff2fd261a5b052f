/*
 * Turns an image or a scanned PDF into recognized text lines, then writes either a searchable PDF
 * or a plain-text file. Both exports go through RunRecognition, which checks the models, lazily
 * loads the shared native engine, renders PDF pages into a per-call temporary directory and builds
 * the page list and a line-by-line text report. The export then writes its output and deletes that
 * directory in a finally block. Every engine call, initialization and Dispose are serialized on
 * the gate lock, and engine, initTried and initFailure are the state they share.
 */
using System.IO;
using System.Text;
using A;
using Reporting.Models;
using Redaction.Patterns;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RapidOcrNet;
using SkiaSharp;

namespace App.Updates;

/// <summary>
/// 完全离线的文字识别：一次调用完成「导入文件 → 识别 → 出可检索 PDF（或纯文本）」。
///
/// 识别内核是 RapidOcrNet（PaddleOCR v5 模型），进程内加载、推理在本机完成，<b>不联网</b>。
/// 模型随程序自带（tools\rapidocr\models）。
/// </summary>
public sealed class OcrService : IEngineStatus, IDisposable
{
    // 模型文件：检测 / 识别 / 方向分类，外加字典。
    private const string DetectionModel = "ch_PP-OCRv5_det_mobile.onnx";
    private const string RecognitionModel = "ch_PP-OCRv5_rec_mobile.onnx";
    private const string ClassifierModel = "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx";
    private const string KeysFile = "ppocrv5_dict.txt";

    /// <summary>
    /// Matching ignores case, so .PNG or .Jpg are treated as images; any other extension except
    /// .pdf is rejected in RunRecognition.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp" };

    /// <summary>
    /// Serializes engine loading, every Detect call and Dispose on the single native instance.
    /// </summary>
    private readonly object gate = new();
    private RapidOcr? engine;        // 原生引擎不可并发调用——以 gate 为界
    /// <summary>
    /// Makes loading a one-shot: once set, a failed load is never retried, and initFailure keeps
    /// its message for the error text.
    /// </summary>
    private bool initTried;
    private string? initFailure;

    /// <summary>磁盘上的模型文件与 OCR 运行时是否齐全（不代表已完成预热、也不代表能用）。</summary>
    public bool IsTextRecognitionAvailable
    {
        get
        {
            // Any exception while probing the disk reports the engine as unavailable instead of
            // propagating.
            try
            {
                var dir = ModelDirectory;
                return File.Exists(Path.Combine(dir, DetectionModel))
                    && File.Exists(Path.Combine(dir, RecognitionModel))
                    && File.Exists(Path.Combine(dir, ClassifierModel))
                    && File.Exists(Path.Combine(dir, KeysFile))
                    && HasNativeRuntime();
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Mirrors the file check only; it does not load or test the engine.
    /// </summary>
    public bool IsAvailable => IsTextRecognitionAvailable;

    /// <summary>识别的是印刷体汉字与英文（同一套模型），调用方不必关心语言。</summary>
    public IReadOnlyList<string> AvailableLanguages =>
        IsTextRecognitionAvailable ? new[] { "zh", "en" } : Array.Empty<string>();

    /// <summary>主入口：把扫描件变成可检索 PDF。</summary>
    public int ExportSearchablePdf(string inputPath, string outputPath, IReadOnlyList<string> languageTags, bool emitText)
    {
        // The output path is checked before recognition so no engine work is done for an unusable
        // destination.
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new PdfProcessingException("请先选择输出文件位置。");

        // On success the temporary directory still exists and holds rendered page images that the
        // writer reads, so it is removed only in the finally below.
        var (pages, textReport, workDir) = RunRecognition(inputPath, languageTags);
        try
        {
            PdfWriter.WritePdf(outputPath, pages);
            // Rereads the written file so a page-count mismatch or a missing text layer becomes an
            // exception instead of a returned count.
            VerifyOutput(outputPath, pages);

            if (emitText)
                File.WriteAllText(Path.ChangeExtension(outputPath, ".txt"), textReport, new UTF8Encoding(false));

            // An image input counts as one page; a PDF counts every rendered page.
            return pages.Count;
        }
        finally
        {
            CleanupTemporary(workDir);
        }
    }

    /// <summary>只输出识别出的纯文本，不生成 PDF。</summary>
    public int ExportText(string inputPath, string outputPath, IReadOnlyList<string> languageTags)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new PdfProcessingException("请先选择输出文件位置。");

        var (pages, textReport, workDir) = RunRecognition(inputPath, languageTags);
        try
        {
            var destination = Path.GetDirectoryName(outputPath);
            // Only this export creates the destination directory; a bare file name has no
            // directory part and is written relative to the working directory.
            if (!string.IsNullOrEmpty(destination)) Directory.CreateDirectory(destination);
            File.WriteAllText(outputPath, textReport, new UTF8Encoding(false));
            return pages.Count;
        }
        finally
        {
            CleanupTemporary(workDir);
        }
    }

    /// <summary>识别输入文件（图片或扫描 PDF），返回逐页结果、文字汇总与临时目录。</summary>
    private (List<OcrPage> Pages, string TextReport, string WorkDir) RunRecognition(string inputPath, IReadOnlyList<string> languageTags)
    {
        // Checks run in this order: model files and runtime, then the input file, then engine
        // loading, so a missing model is reported before a missing input.
        if (!IsTextRecognitionAvailable)
            throw new TextRecognitionException("本机尚未安装离线识别模型，暂时无法进行 OCR。确认 tools\\rapidocr\\models 下的模型文件完整后即可断网使用。");

        if (!File.Exists(inputPath))
            throw new FileNotFoundException("找不到待识别的文件。", inputPath);

        var engine = EnsureEngine()
            ?? throw new TextRecognitionException("本地 OCR 初始化失败：" + (initFailure ?? "未知原因"));

        PdfSharpSetup.RegisterCodePages();

        // The GUID in "N" format (32 hex digits) gives every call its own directory, so concurrent
        // calls never share rendered images.
        var workDir = Path.Combine(Path.GetTempPath(), "Pelnovo", "ocr", Guid.NewGuid().ToString("N"));
        var pages = new List<OcrPage>();
        var textReport = new StringBuilder();
        try
        {
            var extension = Path.GetExtension(inputPath);
            if (ImageExtensions.Contains(extension))
            {
                // Image inputs give exactly one page whose ImagePath is the caller's own file,
                // outside workDir, so cleanup never deletes the input.
                pages.Add(RecognizeImage(engine, inputPath, textReport));
            }
            else if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // Any page with at least 20 letters or digits counts as searchable, and the whole
                // PDF is refused so its vector text is not flattened into images.
                if (HasSearchableText(inputPath))
                    throw new TextRecognitionException("这个 PDF 里已经有可搜索文字层（电子版页面，或此前做过 OCR）。为免把原本清晰的矢量文字压成图片，本次没有输出；如需单独识别其中的扫描页，请把扫描页拆分出来或改用原始扫描图片。");

                // int.MaxValue as the page limit renders every page into workDir.
                var scannedPages = PdfImageExtractor.ExtractPageImages(inputPath, workDir, int.MaxValue);
                if (scannedPages.Count == 0)
                    throw new PdfProcessingException("这个 PDF 没有可识别的页面。");

                // All-or-nothing: if any page has no image, nothing is recognized; the page
                // numbers are joined with "、", e.g. pages 2 and 5 give "第 2、5 页".
                var failedPages = scannedPages.Where(p => p.ImagePath == null).Select(p => p.PageNumber).ToList();
                if (failedPages.Count > 0)
                    throw new TextRecognitionException("第 " + string.Join("、", failedPages) + " 页无法取出可识别的内容（PDF 可能加密、损坏，或该页渲染失败）。其余页没有输出——不会产出缺页或搜不到的结果。");

                foreach (var scanned in scannedPages)
                {
                    // The caller's language tags are passed through, but DetectTextBlocks does not
                    // read them; one model set covers Chinese and English.
                    var lines = DetectTextBlocks(engine, scanned.ImagePath!, languageTags);
                    AppendText(textReport, lines);
                    pages.Add(new OcrPage
                    {
                        ImagePath = scanned.ImagePath,
                        PageWidth = scanned.PageWidth,
                        PageHeight = scanned.PageHeight,
                        PixelWidth = scanned.PixelWidth,
                        PixelHeight = scanned.PixelHeight,
                        Lines = lines,
                    });
                }
            }
            else
            {
                throw new TextRecognitionException("不支持的文件类型 " + extension + "。可识别的输入：PDF 扫描件，或 PNG / JPG / BMP 图片。");
            }

            return (pages, textReport.ToString(), workDir);
        }
        catch
        {
            // Any failure removes the temporary directory and rethrows the original exception
            // unchanged.
            CleanupTemporary(workDir);
            throw;
        }
    }

    /// <summary>识别一张图片，只返回文字、不做任何落盘。</summary>
    /// <remarks>读不出字时返回空串，由调用方决定如何报告。</remarks>
    public string RecognizeText(string imagePath, IReadOnlyList<string> languageTags)
    {
        if (!File.Exists(imagePath))
            throw new FileNotFoundException("找不到待识别的图片。", imagePath);

        var engine = EnsureEngine()
            ?? throw new TextRecognitionException("本地 OCR 初始化失败：" + (initFailure ?? "未知原因"));
        lock (gate)
        {
            // Returns the engine's whole-image string rather than boxed lines; a null result
            // becomes an empty string.
            return engine.Detect(imagePath, RapidOcrOptions.Default).StrRes ?? string.Empty;
        }
    }

    /// <summary>只识别一张图片、返回带坐标的行级结果。</summary>
    private OcrPage RecognizeImage(RapidOcr engine, string imagePath, StringBuilder textReport)
    {
        var lines = DetectTextBlocks(engine, imagePath, AvailableLanguages);
        AppendText(textReport, lines);

        // The image is opened only to read its pixel size and resolution and is disposed when the
        // method returns.
        using var image = XImage.FromFile(imagePath);
        var (pageWidth, pageHeight) = ComputePageSize(image);
        return new OcrPage
        {
            ImagePath = imagePath,
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PixelWidth = image.PixelWidth,
            PixelHeight = image.PixelHeight,
            Lines = lines,
        };
    }

    // 页面尺寸 = 像素 ÷ DPI × 72；图片没有可用的分辨率元数据时按 150 DPI 计，
    // 长边超过上限时等比缩小。
    private const double FallbackDpi = 150d;
    /// <summary>
    /// Cap on the longer side in points. Example: a 3000×2000 px image without DPI metadata gives
    /// 3000/150×72 = 1440 by 960 pt; 1440 exceeds 1190, so both sides scale by 0.826 to about 1190
    /// by 793 pt.
    /// </summary>
    private const double MaxPageDimension = 1190d;

    private static (double Width, double Height) ComputePageSize(XImage image)
    {
        // A resolution of 1 or less is treated as missing metadata.
        var hDpi = image.HorizontalResolution > 1d ? image.HorizontalResolution : FallbackDpi;
        var vDpi = image.VerticalResolution > 1d ? image.VerticalResolution : FallbackDpi;

        double w = image.PixelWidth / hDpi * 72d;
        double h = image.PixelHeight / vDpi * 72d;

        var longEdge = Math.Max(w, h);
        if (longEdge > MaxPageDimension)
        {
            var scale = MaxPageDimension / longEdge;
            w *= scale;
            h *= scale;
        }

        // The 1 pt floor keeps a tiny image from producing a zero-sized page.
        return (Math.Max(w, 1d), Math.Max(h, 1d));
    }

    /// <summary>识别一张图片上的文字行；没有文字框时按行拆分整段结果，给出占位坐标。</summary>
    private List<OcrLine> DetectTextBlocks(RapidOcr engine, string imagePath, IReadOnlyList<string> languageTags)
    {
        OcrResult result;
        lock (gate)
        {
            // Only the native call is held under the lock; converting the result runs outside it.
            result = engine.Detect(imagePath, RapidOcrOptions.Default);
        }

        var lines = new List<OcrLine>();
        var blocks = result.TextBlocks;
        if (blocks != null && blocks.Length > 0)
        {
            foreach (var block in blocks)
            {
                if (string.IsNullOrWhiteSpace(block.Text)) continue;

                var points = block.BoxPoints;
                if (points == null || points.Length == 0) continue;

                // The box's corner points are reduced to an axis-aligned rectangle in pixels, e.g.
                // (10,5), (110,7), (109,30), (9,28) give left 9, right 110, top 5, bottom 30.
                int left = points.Min(p => p.X);
                int right = points.Max(p => p.X);
                int top = points.Min(p => p.Y);
                int bottom = points.Max(p => p.Y);
                // Boxes with no width or no height are dropped along with their text.
                if (right > left && bottom > top)
                    lines.Add(new OcrLine(block.Text.Trim(), left, top, right, bottom));
            }
        }
        else if (!string.IsNullOrWhiteSpace(result.StrRes))
        {
            // There are no boxes here, so lines are stacked 20 units apart from (8, 8) to a right
            // edge at 600, which keeps the text searchable but not aligned with the image. For
            // example, row index 2 spans top 48 to bottom 68.
            var rows = result.StrRes.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            const double rowHeight = 20d;
            for (int i = 0; i < rows.Length; i++)
                lines.Add(new OcrLine(rows[i], 8d, 8d + i * rowHeight, 600d, 8d + (i + 1) * rowHeight));
        }

        return lines;
    }

    /// <summary>
    /// The report has one line per OcrLine in the engine's block order, with no separator between
    /// pages.
    /// </summary>
    private static void AppendText(StringBuilder textReport, IReadOnlyList<OcrLine> lines)
    {
        foreach (var line in lines)
            textReport.AppendLine(line.Text);
    }

    private static void VerifyOutput(string outputPath, IReadOnlyList<OcrPage> pages)
    {
        int actual;
        try
        {
            // Opening in Import mode is enough to count pages; any open failure is wrapped as a
            // processing error.
            using var doc = PdfReader.Open(outputPath, PdfDocumentOpenMode.Import);
            actual = doc.PageCount;
        }
        catch (Exception exception)
        {
            throw new PdfProcessingException("识别结果无法重新打开：" + exception.Message, exception);
        }

        if (actual != pages.Count)
            throw new PdfProcessingException($"识别结果页数（{actual}）与源文件（{pages.Count}）不一致，已终止。");

        // 页数一致只证明「没丢页」；这里再核一次文字层真的被写进了输出。
        var extracted = PdfTextExtractor.ReadPages(outputPath);
        // Fails only when at least one page had recognized lines yet no extracted page contains a
        // letter or digit; an input with no text at all passes.
        var recognized = pages.Count(p => p.Lines.Count > 0);
        var textualPages = extracted.Count(p => p.Text.Any(char.IsLetterOrDigit));
        if (recognized > 0 && textualPages == 0)
            throw new PdfProcessingException("文字层写入校验未通过：识别结果里读不到任何文字，已终止以免交付一个搜不到的 PDF。");
    }

    // ---------------------------------------------------------------------
    // 引擎
    // ---------------------------------------------------------------------

    /// <summary>
    /// 按需加载识别引擎；只尝试一次，失败后记下原因并返回 null。
    /// </summary>
    private RapidOcr? EnsureEngine()
    {
        // Lock-free fast path; both checks are repeated under the lock so concurrent first callers
        // load the engine only once.
        if (engine is not null) return engine;
        if (initTried) return null;

        lock (gate)
        {
            if (engine is not null) return engine;
            if (initTried) return null;
            // Set before loading, so a throwing load still counts as the one attempt.
            initTried = true;
            try
            {
                var dir = ModelDirectory;
                var instance = new RapidOcr();
                // The model paths are passed as detection, classifier, recognition, then keys,
                // which differs from the order the constants are declared in.
                instance.InitModels(
                    Path.Combine(dir, DetectionModel),
                    Path.Combine(dir, ClassifierModel),
                    Path.Combine(dir, RecognitionModel),
                    Path.Combine(dir, KeysFile),
                    0);
                // The field is assigned only after InitModels succeeds, so a half-initialized
                // engine is never visible to other callers.
                engine = instance;
                return instance;
            }
            catch (Exception exception)
            {
                // 优先取内部异常的原因，界面不该丢掉它。
                initFailure = exception.InnerException?.Message ?? exception.Message;
                return null;
            }
        }
    }

    /// <summary>PDF 是否已带可搜索文字层（有任一页含至少 20 个字母或数字）。</summary>
    private static bool HasSearchableText(string pdfPath)
    {
        try
        {
            // A reading error counts as having no text, so an unreadable PDF moves on to image
            // extraction and its failure report.
            return PdfTextExtractor.ReadPages(pdfPath).Any(p => p.Text.Count(char.IsLetterOrDigit) >= 20);
        }
        catch
        {
            return false;
        }
    }

    private static void CleanupTemporary(string workDir)
    {
        try
        {
            // Errors are swallowed so cleanup never hides the exception that triggered it.
            if (Directory.Exists(workDir))
                Directory.Delete(workDir, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resolved against the application's base directory, not the current working directory.
    /// </summary>
    private static string ModelDirectory =>
        Path.Combine(AppContext.BaseDirectory, "tools", "rapidocr", "models");

    /// <summary>原生 ONNX Runtime 是否随程序目录自带（程序目录、或 runtimes\&lt;rid&gt;\native；Windows 为 onnxruntime.dll，Linux 为 libonnxruntime.so）。</summary>
    private static bool HasNativeRuntime()
    {
        var baseDir = AppContext.BaseDirectory;
        var library = OperatingSystem.IsWindows() ? "onnxruntime.dll" : "libonnxruntime.so";
        // Any non-Windows OS is treated as Linux; the runtime identifier is built like win-x64 or
        // linux-arm64 from the lowercased process architecture.
        var rid = (OperatingSystem.IsWindows() ? "win-" : "linux-") + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        return File.Exists(Path.Combine(baseDir, library))
            || File.Exists(Path.Combine(baseDir, "runtimes", rid, "native", library));
    }

    public void Dispose()
    {
        // initTried stays true after this, so EnsureEngine then returns null and later recognition
        // calls throw the initialization-failure error.
        lock (gate)
        {
            engine?.Dispose();
            engine = null;
        }
    }
}
