/*
 * Implements IPdfService on top of the engine port, the OCR service and the text scanners. Long
 * operations go through Run, which moves the work to the thread pool and turns any exception
 * except cancellation into the request's failure result, carrying the exception message. The few
 * synchronous members let exceptions escape. Document text for recognition and invoice scanning
 * comes from the private ReadPages, which prefers the text layer and falls back to OCR on
 * extracted page images. RenameInvoicesAsync works on the result of ScanInvoicesAsync, so the scan
 * must run first.
 */
using System.Globalization;
using A;
using App.Updates;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;
using Reporting.Models;

namespace App.Invoices;

/// <summary>
/// PDF 服务：各 PDF 页面的唯一入口，经引擎端口、OCR 与文本规则完成工作；预期内的失败以结果对象的消息返回。
/// </summary>
public sealed class PdfService(IPdfEngine engine, OcrService ocr) : IPdfService
{
    public int GetPageCount(string inputPath) => engine.GetPageCount(inputPath);

    /// <summary>
    /// Not wrapped in Run: the engine reads the page count before the file length is read, and
    /// errors from either reach the caller directly.
    /// </summary>
    public PdfFileInfo GetFileInfo(string inputPath)
    {
        var file = new FileInfo(inputPath);
        return new PdfFileInfo
        {
            FilePath = inputPath, FileName = file.Name, PageCount = engine.GetPageCount(inputPath),
            SizeBytes = file.Length, ReadableSize = ReadableSize(file.Length),
        };
    }

    public string GetFileSize(string inputPath) => ReadableSize(new FileInfo(inputPath).Length);

    public bool IsTextRecognitionAvailable => ocr.IsTextRecognitionAvailable;

    public bool IsOcrAvailable => ocr.IsAvailable;

    public IReadOnlyList<string> OcrLanguages => ocr.AvailableLanguages;

    public Task<DocumentRecognition> RecognizeDocumentAsync(string inputPath, IReadOnlyList<SensitiveFieldRule> selectedRules, CancellationToken ct = default) =>
        Run(() =>
        {
            var (pages, source) = ReadPages(inputPath);
            // The failure carries IsOcrAvailable when the document has no text layer and OCR is
            // unavailable.
            if (source == DocumentTextSource.None)
                return DocumentRecognition.Fail("这个 PDF 没有文字层，本机也没有可用的 OCR 模型，无法识别。", IsOcrAvailable);

            var text = JoinText(pages);
            var values = new Dictionary<SensitiveFieldRule, string>();
            // Each distinct rule is scanned on its own so its first match can be stored; rules
            // that find nothing are left out of the dictionary.
            foreach (var rule in selectedRules.Distinct())
            {
                var found = SensitiveDataScanner.ExtractSensitiveValues(text, [rule]);
                if (found.Count > 0) values[rule] = found[0];
            }
            // Invoice fields are parsed from the same pages, whether they came from the text layer
            // or from OCR.
            return DocumentRecognition.Ok(InvoiceParser.Parse(inputPath, pages), values, source, pages.Count, IsOcrAvailable);
        }, message => DocumentRecognition.Fail(message, IsOcrAvailable), ct);

    public Task<PdfOperationResult> MergeAsync(MergeRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            engine.Merge(request.InputPaths, request.OutputPath, request.AddBookmarks);
            return PdfOperationResult.Ok($"已合并 {request.InputPaths.Count} 个文件", [request.OutputPath]);
        }, PdfOperationResult.Fail, ct);

    /// <summary>范围表达式留空时逐页拆分。</summary>
    public Task<PdfOperationResult> SplitAsync(SplitRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            int pageCount = engine.GetPageCount(request.InputPath);
            // A blank expression yields one single-page range per page; for example, 3 pages give
            // 1-1, 2-2 and 3-3. Otherwise PageRange.Parse receives the page count.
            var ranges = string.IsNullOrWhiteSpace(request.RangeExpression)
                ? Enumerable.Range(1, pageCount).Select(page => new PageRange(page, page)).ToList()
                : PageRange.Parse(request.RangeExpression, pageCount);
            var outputs = engine.Split(request.InputPath, ranges, request.OutputDirectory, request.FileNameTemplate);
            return PdfOperationResult.Ok($"已拆分为 {outputs.Count} 个文件", outputs);
        }, PdfOperationResult.Fail, ct);

    public Task<PdfOperationResult> CompressAsync(CompressRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            engine.Compress(request.InputPath, request.OutputPath, request.Level);
            return PdfOperationResult.Ok("压缩完成", [request.OutputPath]);
        }, PdfOperationResult.Fail, ct);

    public PdfMetadata ReadMetadata(string inputPath) => engine.ReadMetadata(inputPath);

    public Task<PdfOperationResult> CleanMetadataAsync(MetadataCleanRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            engine.CleanMetadata(request.InputPath, request.OutputPath);
            return PdfOperationResult.Ok("元数据已清除", [request.OutputPath]);
        }, PdfOperationResult.Fail, ct);

    public Task<PdfOperationResult> ProtectPdfAsync(PdfSecurityRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            // The request's passwords and permission flags are copied field by field into the
            // engine's options.
            engine.Encrypt(request.InputPath, request.OutputPath, new PdfSecurityOptions
            {
                UserPassword = request.UserPassword, OwnerPassword = request.OwnerPassword,
                AllowCopy = request.AllowCopy, AllowPrint = request.AllowPrint, AllowEdit = request.AllowEdit,
            });
            return PdfOperationResult.Ok("加密完成", [request.OutputPath]);
        }, PdfOperationResult.Fail, ct);

    /// <summary>遮盖关键词与所选字段规则在文档文字中找到的值。</summary>
    public Task<RedactionResult> RedactAsync(RedactionRequest request, CancellationToken ct = default) =>
        Run(() => RedactionResult.Ok(engine.Redact(request.InputPath, request.OutputPath,
                RedactionTerms(request.InputPath, request.Keywords, request.FieldRules), request.ClearMetadata)),
            RedactionResult.Fail, ct);

    public IReadOnlyList<string> FindSensitiveMatches(string text, IReadOnlyList<SensitiveFieldRule> rules) =>
        SensitiveDataScanner.ExtractSensitiveValues(text, rules);

    /// <summary>文件文字中所选规则找到的值；读不出文件时抛出异常。</summary>
    public IReadOnlyList<string> GetFieldValues(string inputPath, IReadOnlyList<SensitiveFieldRule> rules) =>
        SensitiveDataScanner.ExtractSensitiveValues(JoinText(engine.ReadPages(inputPath)), rules);

    public Task<DiffResult> CompareAsync(DiffRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            // Each side is read according to its extension, so a PDF can be compared with a .docx,
            // .xlsx or text file.
            var original = ReadContent(request.OriginalPath);
            var revised = ReadContent(request.RevisedPath);
            // The totals below are recomputed from the change list, with one pass per kind.
            var changes = LineDiff.Diff(original.Lines, revised.Lines);
            return DiffResult.Ok(new DiffReport
            {
                Original = original, Revised = revised, Changes = changes,
                AddedCount = changes.Count(c => c.Kind == DiffChangeKind.Added),
                RemovedCount = changes.Count(c => c.Kind == DiffChangeKind.Removed),
                ModifiedCount = changes.Count(c => c.Kind == DiffChangeKind.Modified),
            });
        }, DiffResult.Fail, ct);

    public Task<ArchiveResult> ArchiveAsync(ArchiveRequest request, CancellationToken ct = default) =>
        Run(() => ArchiveResult.Ok(engine.CreateArchive(request.InputPath, request.OutputPath, request.Conformance)), ArchiveResult.Fail, ct);

    /// <summary>
    /// 逐个脱敏文件夹里的 PDF，进度报告已处理的文件数；未指定输出文件夹时用输入文件夹旁的「名称_redacted」。
    /// 没有任何遮盖词的文件算跳过，单个文件的失败记入 Failures。
    /// </summary>
    public Task<BatchRedactionResult> BatchRedactAsync(BatchRedactionRequest request, IProgress<int>? progress = null, CancellationToken ct = default) =>
        Run(() =>
        {
            var files = PdfFiles(request.InputDirectory, request.Recursive);
            // An empty folder fails the whole batch instead of returning zero counts.
            if (files.Count == 0) return BatchRedactionResult.Fail("文件夹里没有 PDF 文件。");

            // Trimming the trailing separator lets GetDirectoryName and GetFileName see the folder
            // itself. For example, C:\docs\in\ becomes C:\docs\in, so the default output folder is
            // C:\docs\in_redacted.
            var input = Path.GetFullPath(request.InputDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var outputDir = string.IsNullOrWhiteSpace(request.OutputDirectory)
                ? Path.Combine(Path.GetDirectoryName(input)!, Path.GetFileName(input) + "_redacted")
                : request.OutputDirectory;
            int succeeded = 0, skipped = 0, hits = 0;
            var failures = new List<string>();
            for (int i = 0; i < files.Count; i++)
            {
                // Cancellation is checked between files. It escapes Run as a cancelled task, so
                // the counts gathered so far are not returned.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var terms = RedactionTerms(files[i], request.Keywords, request.FieldRules);
                    // A file with no keywords and no rule matches is counted as skipped and gets
                    // no output file.
                    if (terms.Count == 0) skipped++;
                    else
                    {
                        // The path relative to the input folder is kept, so subfolders are
                        // mirrored under the output folder in recursive mode.
                        var output = Path.Combine(outputDir, Path.GetRelativePath(input, files[i]));
                        hits += engine.Redact(files[i], output, terms, request.ClearMetadata).HitCount;
                        succeeded++;
                    }
                }
                catch (Exception ex)
                {
                    // Any per-file exception, including a failed text read, is recorded with the
                    // file name, and the loop goes on.
                    failures.Add($"{Path.GetFileName(files[i])}：{ex.Message}");
                }
                // Progress counts every file handled, including skipped and failed ones, so it
                // ends at files.Count.
                progress?.Report(i + 1);
            }
            return BatchRedactionResult.Ok(outputDir, succeeded, skipped, failures.Count, hits, failures);
        }, BatchRedactionResult.Fail, ct);

    /// <summary>读出文件夹里每个 PDF 的发票字段；非发票（含读不出的文件）只计入 ExcludedCount。</summary>
    public Task<InvoiceScanResult> ScanInvoicesAsync(InvoiceScanRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            var invoices = new List<InvoiceData>();
            int excluded = 0;
            foreach (var file in PdfFiles(request.InputDirectory, request.Recursive))
            {
                ct.ThrowIfCancellationRequested();
                InvoiceData data;
                try
                {
                    // This uses the OCR-capable ReadPages, unlike the redaction path, which reads
                    // only the text layer.
                    data = InvoiceParser.Parse(file, ReadPages(file).Pages);
                }
                catch (Exception)
                {
                    data = new InvoiceData { FilePath = file };
                }
                if (data.IsInvoice) invoices.Add(data);
                else excluded++;
            }
            // Invoices without a number are left out. The rest are grouped ignoring case, so ab12
            // and AB12 count as one duplicated number, listed once under the first key seen.
            var duplicates = invoices.Where(i => i.InvoiceNumber is not null)
                .GroupBy(i => i.InvoiceNumber!, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            return InvoiceScanResult.Ok(invoices, duplicates, excluded);
        }, InvoiceScanResult.Fail, ct);

    /// <summary>
    /// 按模板（{销售方} {发票号} {金额}）在原文件夹内重命名；重复号码加「重复_」前缀，
    /// 与已有文件同名时加序号。
    /// </summary>
    public Task<PdfOperationResult> RenameInvoicesAsync(InvoiceScanResult scanResult, InvoiceRenameRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            // This uses the same case-insensitive comparison as the duplicate grouping in
            // ScanInvoicesAsync.
            var duplicates = new HashSet<string>(scanResult.DuplicateNumbers, StringComparer.OrdinalIgnoreCase);
            var outputs = new List<string>();
            foreach (var invoice in scanResult.Invoices)
            {
                // Without SkipUnrecognized, an invoice that lacks a number or a seller is still
                // renamed, with empty placeholders.
                if (request.SkipUnrecognized && !invoice.IsRecognized) continue;

                // Amounts use two decimals and the invariant culture; for example, 1234.5 becomes
                // 1234.50 whatever the locale.
                var name = request.Template
                    .Replace("{销售方}", invoice.Seller ?? string.Empty)
                    .Replace("{发票号}", invoice.InvoiceNumber ?? string.Empty)
                    .Replace("{金额}", invoice.Amount?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty);
                // Splitting on invalid file-name characters and joining the pieces removes those
                // characters; for example, A/B becomes AB.
                name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
                if (request.PrefixDuplicates && invoice.InvoiceNumber is not null && duplicates.Contains(invoice.InvoiceNumber))
                    name = "重复_" + name;

                var folder = Path.GetDirectoryName(invoice.FilePath)!;
                var target = Path.Combine(folder, name + ".pdf");
                // Suffixes start at _2 and climb while another file holds the name: if name.pdf is
                // taken, the next try is name_2.pdf, then name_3.pdf. The loop stops once the
                // candidate is the invoice's own path, ignoring case.
                for (int n = 2; File.Exists(target) && !string.Equals(target, invoice.FilePath, StringComparison.OrdinalIgnoreCase); n++)
                    target = Path.Combine(folder, $"{name}_{n}.pdf");
                // The move is skipped only when the target string equals the current path exactly,
                // case included.
                if (target != invoice.FilePath) File.Move(invoice.FilePath, target);
                // Files left in place are still listed, so the count includes them.
                outputs.Add(target);
            }
            return PdfOperationResult.Ok($"已重命名 {outputs.Count} 个文件", outputs);
        }, PdfOperationResult.Fail, ct);

    /// <summary>可搜索 PDF（可带 .txt 文字层副本）或纯文本。</summary>
    public Task<PdfOperationResult> RunOcrAsync(OcrRequest request, CancellationToken ct = default) =>
        Run(() =>
        {
            // The page count in the message is the OCR service's return value. The text-layer flag
            // applies only to searchable PDF output.
            int pages = request.Format == OcrOutputFormat.SearchablePdf
                ? ocr.ExportSearchablePdf(request.InputPath, request.OutputPath, request.Languages, request.ExportTextLayer)
                : ocr.ExportText(request.InputPath, request.OutputPath, request.Languages);
            return PdfOperationResult.Ok($"已识别 {pages} 页", [request.OutputPath]);
        }, PdfOperationResult.Fail, ct);

    /// <summary>在后台线程执行；异常（取消除外）变成带消息的失败结果。</summary>
    private static async Task<T> Run<T>(Func<T> work, Func<string, T> fail, CancellationToken ct)
    {
        try
        {
            // Task.Run with the token does not start work that is already cancelled. Cancellation,
            // whether from the token or from work calling ThrowIfCancellationRequested, propagates
            // instead of becoming a failure.
            return await Task.Run(work, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception message reaches the caller; the exception object itself is
            // dropped.
            return fail(ex.Message);
        }
    }

    /// <summary>文字层优先；没有文字层且 OCR 可用时识别页面图像；都不行时来源为 None。</summary>
    private (IReadOnlyList<DocumentPage> Pages, DocumentTextSource Source) ReadPages(string path)
    {
        var pages = engine.ReadPages(path);
        // One page with text is enough to use the whole text layer, even if other pages have none.
        if (pages.Any(p => p.HasText)) return (pages, DocumentTextSource.TextLayer);
        // Without OCR the textless pages are still returned, tagged None.
        if (!ocr.IsAvailable) return (pages, DocumentTextSource.None);

        var images = engine.ExtractImages(path);
        try
        {
            // Page numbers follow image order starting at 1, and the OCR text is split into lines
            // on '\n'.
            var recognized = images.Select((image, i) =>
            {
                var text = ocr.RecognizeText(image, ocr.AvailableLanguages);
                return new DocumentPage { PageNumber = i + 1, Text = text, Lines = text.Split('\n') };
            }).ToList();
            return (recognized, DocumentTextSource.Ocr);
        }
        finally
        {
            // 页面图像在引擎新建的临时文件夹里，用完即删。
            if (images.Count > 0) Directory.Delete(Path.GetDirectoryName(images[0])!, true);
        }
    }

    private DocumentContent ReadContent(string path)
    {
        // Extension matching is case-insensitive; any other extension, .pdf included, goes to the
        // engine.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".docx" or ".docm":
                return DocxTextReader.ExtractText(path);
            case ".xlsx" or ".xlsm":
                return XlsxTextReader.ExtractText(path);
            case ".txt" or ".md" or ".csv" or ".tsv" or ".json" or ".xml" or ".html" or ".htm" or ".log":
                // Plain-text formats are read as UTF-8 lines.
                return DocumentContent.Create(DocumentKind.Text, File.ReadAllLines(path, System.Text.Encoding.UTF8));
        }

        var pages = engine.ReadPages(path);
        // Lines from all pages are flattened in page order for the line diff.
        return new DocumentContent { Kind = DocumentKind.Pdf, Pages = pages, Lines = pages.SelectMany(p => p.Lines).ToList() };
    }

    /// <summary>
    /// With no rules the file is never opened, so keyword-only redaction skips the text read.
    /// Values that repeat between keywords and found matches are not removed.
    /// </summary>
    private List<string> RedactionTerms(string path, IReadOnlyList<string> keywords, IReadOnlyList<SensitiveFieldRule> rules) =>
        rules.Count == 0 ? [.. keywords] : [.. keywords, .. GetFieldValues(path, rules)];

    /// <summary>
    /// Pages are joined in order with a single newline between them.
    /// </summary>
    private static string JoinText(IEnumerable<DocumentPage> pages) => string.Join('\n', pages.Select(p => p.Text));

    /// <summary>
    /// The files are collected into a list so the batch knows the total before it starts.
    /// </summary>
    private static List<string> PdfFiles(string folder, bool recursive) =>
        Directory.EnumerateFiles(folder, "*.pdf", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();

    /// <summary>
    /// Examples: 512 gives 512 B, 1536 gives 1.5 KB, and 5,500,000 gives 5.25 MB. Numbers use the
    /// current culture's decimal separator.
    /// </summary>
    private static string ReadableSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024d:0.#} KB",
        _ => $"{bytes / 1048576d:0.##} MB",
    };
}
