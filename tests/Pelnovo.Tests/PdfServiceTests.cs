/*
 * Drives the PDF service end to end on files generated per test. It covers redaction and batch
 * redaction, comparison across PDF, DOCX, text and XLSX, and OCR. It also covers password
 * protection, metadata cleaning, archiving, merge, split and compress, and invoice scanning and
 * renaming. Pdf and Workbook write inputs into a temp folder that Dispose removes. Text reads a
 * PDF back through a separate engine, and Reports records progress synchronously. Operations
 * report failure through Success and Message, which the last test checks for missing inputs.
 */
using System.IO.Compression;
using System.Security;
using App.Invoices;
using App.Updates;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace Pelnovo.Tests;

public sealed class PdfServiceTests : IDisposable
{
    /// <summary>
    /// This 18-digit value is matched by the invoice-number field rule.
    /// </summary>
    private const string Number = "123456789012345678";
    /// <summary>
    /// xUnit builds a fresh instance for each test, so each test has its own folder and service.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pdfservice").FullName;
    private readonly PdfService _service = new(new PdfSharpEngine(), new OcrService());

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Redact_RemovesKeywordsAndRuleValues()
    {
        var input = Pdf("in.pdf", ["Customer Alice", $"Reference {Number}"]);
        // The rule finds the number in the text layer before anything is redacted.
        Assert.Equal([Number], _service.GetFieldValues(input, [SensitiveFieldRule.InvoiceNumber]));

        var result = await _service.RedactAsync(new RedactionRequest
        {
            InputPath = input, OutputPath = Path.Combine(_dir, "out.pdf"),
            Keywords = ["Alice"], FieldRules = [SensitiveFieldRule.InvoiceNumber],
        });

        Assert.True(result.Success, result.Message);
        // There are two hits: one keyword occurrence and one rule value.
        Assert.Equal(2, result.Outcome!.HitCount);
        var text = Text(result.Outcome.OutputPath);
        Assert.DoesNotContain("Alice", text);
        Assert.DoesNotContain(Number, text);
    }

    [Fact]
    public async Task BatchRedact_CountsEachFileAndDefaultsTheOutputBesideTheInput()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "in")).FullName;
        // A name with a subfolder resolves under the test folder, and that subfolder must already
        // exist.
        Pdf("in/a.pdf", ["Customer Alice"]);
        Pdf("in/b.pdf", ["Customer Bob"]);
        // A .pdf that is not a PDF makes one file fail without stopping the batch.
        File.WriteAllText(Path.Combine(folder, "broken.pdf"), "not a pdf");
        var progress = new Reports();

        var result = await _service.BatchRedactAsync(new BatchRedactionRequest { InputDirectory = folder, Keywords = ["Alice"] }, progress);

        Assert.True(result.Success, result.Message);
        // With no output folder given, results go to a sibling folder named after the input folder
        // plus _redacted.
        Assert.Equal(Path.Combine(_dir, "in_redacted"), result.OutputDirectory);
        // Two good files succeed and the broken one fails, with one hit in total, since only a.pdf
        // holds the keyword.
        Assert.Equal((2, 1, 1), (result.SucceededCount, result.FailedCount, result.TotalHitCount));
        Assert.Contains("broken.pdf", Assert.Single(result.Failures));
        Assert.DoesNotContain("Alice", Text(Path.Combine(result.OutputDirectory, "a.pdf")));
        // There is one report per file, failures included, counting up to 3.
        Assert.Equal([1, 2, 3], progress.Values);

        var empty = Directory.CreateDirectory(Path.Combine(_dir, "empty")).FullName;
        // A folder with no PDFs is a failed result, not an empty success.
        Assert.False((await _service.BatchRedactAsync(new BatchRedactionRequest { InputDirectory = empty, Keywords = ["Alice"] })).Success);
    }

    [Fact]
    public async Task Compare_PdfAgainstDocx_ReportsLineChanges()
    {
        var original = Pdf("a.pdf", ["First line", "Second line", "Third line"]);
        var revised = Path.Combine(_dir, "b.docx");
        using (var zip = ZipFile.Open(revised, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
        {
            // The text is escaped so it stays valid inside the XML element.
            var paragraphs = string.Concat(new[] { "First line", "Second line changed", "Third line", "Fourth line" }
                .Select(line => $"<w:p><w:r><w:t>{SecurityElement.Escape(line)}</w:t></w:r></w:p>"));
            writer.Write($"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>{paragraphs}</w:body></w:document>");
        }

        var result = await _service.CompareAsync(new DiffRequest { OriginalPath = original, RevisedPath = revised });

        Assert.True(result.Success, result.Message);
        var report = result.Outcome!;
        Assert.Equal((DocumentKind.Pdf, DocumentKind.Docx), (report.Original.Kind, report.Revised.Kind));
        // Only the second line changed and the fourth is new, so there is one Modified, one Added
        // and no Removed.
        Assert.Equal((1, 0, 1), (report.AddedCount, report.RemovedCount, report.ModifiedCount));
        Assert.Equal("Second line changed", report.Changes.Single(c => c.Kind == A.DiffChangeKind.Modified).RevisedText);
        // Comparing a file with itself marks the report identical.
        Assert.True((await _service.CompareAsync(new DiffRequest { OriginalPath = original, RevisedPath = original })).Outcome!.IsIdentical);
    }

    [Fact]
    public async Task Compare_TextFilesAndWorkbooks_ReportLineChanges()
    {
        File.WriteAllLines(Path.Combine(_dir, "a.txt"), ["alpha", "beta line", "gamma", "delta"]);
        File.WriteAllLines(Path.Combine(_dir, "b.txt"), ["alpha", "beta line changed", "delta", "epsilon"]);
        var text = (await _service.CompareAsync(new DiffRequest { OriginalPath = Path.Combine(_dir, "a.txt"), RevisedPath = Path.Combine(_dir, "b.txt") })).Outcome!;
        // Between the shared alpha and delta, beta line pairs with its changed form as Modified
        // and gamma is Removed. Epsilon, after delta, is Added.
        Assert.Equal((DocumentKind.Text, 1, 1, 1), (text.Revised.Kind, text.AddedCount, text.RemovedCount, text.ModifiedCount));

        // Shared strings, inline strings and numbers; an empty row is skipped; the workbook lists
        // sheet2.xml first.
        string Row(params string[] cells) => "<row>" + string.Concat(cells) + "</row>";
        const string Name = "<c t=\"s\"><v>0</v></c>", Bob = "<c t=\"s\"><v>1</v></c>";
        string Inline(string value) => $"<c t=\"inlineStr\"><is><t>{value}</t></is></c>";
        string Number(int value) => $"<c><v>{value}</v></c>";
        var original = Workbook("a.xlsx", Row(Name, Number(1)) + Row(Inline("Alice"), Number(2)) + "<row><c/></row>", Row(Bob));
        var revised = Workbook("b.xlsx", Row(Name, Number(1)) + Row(Inline("Alice"), Number(3)), Row(Bob) + Row(Inline("Carol")));
        var sheets = (await _service.CompareAsync(new DiffRequest { OriginalPath = original, RevisedPath = revised })).Outcome!;
        // Cells in a row join with a tab, the sheet listed first in the workbook comes first, and
        // the empty row yields no line.
        Assert.Equal(["Name\t1", "Alice\t2", "Bob"], sheets.Original.Lines);
        // Only the second row's number and the extra row on the second sheet differ, giving one
        // Modified and one Added.
        Assert.Equal((DocumentKind.Xlsx, 1, 0, 1), (sheets.Revised.Kind, sheets.AddedCount, sheets.RemovedCount, sheets.ModifiedCount));

        File.WriteAllText(Path.Combine(_dir, "c.xlsx"), "not a zip");
        var broken = await _service.CompareAsync(new DiffRequest { OriginalPath = original, RevisedPath = Path.Combine(_dir, "c.xlsx") });
        // A non-zip .xlsx comes back as a failed result whose message names the file, not as an
        // exception.
        Assert.Equal("「c.xlsx」不是有效的 .xlsx 文件（可能是改了后缀的旧版 .xls）。", broken.Message);
    }

    [Fact]
    public async Task Ocr_MakesAScanSearchableExportsPlainTextAndReadsAScannedPdf()
    {
        // Precondition: OCR must be available in this environment.
        Assert.True(_service.IsOcrAvailable);
        var image = Path.Combine(_dir, "scan.png");
        using (var bitmap = new SKBitmap(900, 200))
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), 48))
        using (var paint = new SKPaint { Color = SKColors.Black })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("Quarterly Report 2024", 40, 120, font, paint);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(image, data.ToArray());
        }

        // The first run uses the default format with the service's own language list. The second
        // asks for plain text with no languages set.
        var pdf = await _service.RunOcrAsync(new OcrRequest { InputPath = image, OutputPath = Path.Combine(_dir, "scan.pdf"), Languages = _service.OcrLanguages });
        var txt = await _service.RunOcrAsync(new OcrRequest { InputPath = image, OutputPath = Path.Combine(_dir, "scan.txt"), Format = OcrOutputFormat.PlainText });

        Assert.True(pdf.Success, pdf.Message);
        Assert.Contains("Report", Text(pdf.OutputPaths[0]));
        // For a file of this size, the formatted size is given in KB.
        Assert.EndsWith("KB", _service.GetFileSize(pdf.OutputPaths[0]));
        Assert.True(txt.Success, txt.Message);
        Assert.Contains("Report", File.ReadAllText(txt.OutputPaths[0]));

        var scanned = Path.Combine(_dir, "scanned.pdf");
        using (var document = new PdfDocument())
        using (var picture = XImage.FromFile(image))
        {
            using (var graphics = XGraphics.FromPdfPage(document.AddPage()))
                graphics.DrawImage(picture, 0, 0, 450, 100);
            document.Save(scanned);
        }
        var recognition = await _service.RecognizeDocumentAsync(scanned, [SensitiveFieldRule.InvoiceNumber]);
        // With no text layer, recognition falls back to OCR and reports one page.
        Assert.Equal((true, DocumentTextSource.Ocr, 1), (recognition.Success, recognition.Source, recognition.PageCount));
    }

    [Fact]
    public async Task Protect_NeedsThePasswordToOpen()
    {
        var output = Path.Combine(_dir, "locked.pdf");

        var result = await _service.ProtectPdfAsync(new PdfSecurityRequest
        {
            InputPath = Pdf("in.pdf", ["Secret"]), OutputPath = output, UserPassword = "open-sesame", AllowPrint = false,
        });

        Assert.True(result.Success, result.Message);
        // Without the password, even counting pages fails.
        Assert.ThrowsAny<Exception>(() => _service.GetPageCount(output));
        using var document = PdfReader.Open(output, "open-sesame", PdfDocumentOpenMode.Import);
        Assert.Equal(1, document.PageCount);
    }

    [Fact]
    public async Task CleanMetadata_DropsTheAuthor()
    {
        var input = Pdf("in.pdf", "Alice", [["Body"]]);
        var result = await _service.CleanMetadataAsync(new MetadataCleanRequest { InputPath = input, OutputPath = Path.Combine(_dir, "clean.pdf") });

        Assert.True(result.Success, result.Message);
        // The input keeps its author; only the output is cleaned, down to an empty string.
        Assert.Equal("Alice", _service.ReadMetadata(input).Author);
        Assert.Equal(string.Empty, _service.ReadMetadata(result.OutputPaths[0]).Author);
    }

    [Fact]
    public async Task Archive_WritesTheChosenConformance()
    {
        var result = await _service.ArchiveAsync(new ArchiveRequest { InputPath = Pdf("in.pdf", ["Archive me"]), OutputPath = Path.Combine(_dir, "a.pdf") });

        Assert.True(result.Success, result.Message);
        // The request sets no conformance, so this is the service's default.
        Assert.Equal(PdfAConformance.PdfA2b, result.Outcome!.Conformance);
        Assert.Contains("Archive me", Text(result.Outcome.OutputPath));
    }

    [Fact]
    public async Task MergeSplitCompress()
    {
        var one = Pdf("one.pdf", ["Page one"]);
        var two = Pdf("two.pdf", ["Page two"], ["Page three"]);

        foreach (var bookmarks in new[] { true, false })
        {
            // one.pdf has one page and two.pdf has two, so every merge has three.
            var merged = await _service.MergeAsync(new MergeRequest { InputPaths = [one, two], OutputPath = Path.Combine(_dir, $"m{bookmarks}.pdf"), AddBookmarks = bookmarks });
            Assert.True(merged.Success, merged.Message);
            Assert.Equal(3, _service.GetFileInfo(merged.OutputPaths[0]).PageCount);
            using var document = PdfReader.Open(merged.OutputPaths[0], PdfDocumentOpenMode.Import);
            // Outlines exist only when bookmarks are requested.
            Assert.Equal(bookmarks, document.Outlines.Count > 0);
        }

        // Without a range, the split writes one file per page.
        var perPage = await _service.SplitAsync(new SplitRequest { InputPath = two, OutputDirectory = Path.Combine(_dir, "split") });
        Assert.Equal(2, perPage.OutputPaths.Count);
        // Range 2 is the second page of two.pdf, which holds "Page three".
        var ranged = await _service.SplitAsync(new SplitRequest { InputPath = two, RangeExpression = "2", OutputDirectory = Path.Combine(_dir, "ranged") });
        Assert.Contains("Page three", Text(Assert.Single(ranged.OutputPaths)));
        // Unparseable text and a range past the last page both return failed results instead of
        // throwing.
        foreach (var bad in new[] { "x", "1-5" })
            Assert.False((await _service.SplitAsync(new SplitRequest { InputPath = two, RangeExpression = bad, OutputDirectory = _dir })).Success);

        var compressed = await _service.CompressAsync(new CompressRequest { InputPath = two, OutputPath = Path.Combine(_dir, "small.pdf") });
        Assert.True(compressed.Success, compressed.Message);
        // Compression keeps both pages.
        Assert.Equal(2, _service.GetPageCount(compressed.OutputPaths[0]));
    }

    [Fact]
    public async Task ScanAndRenameInvoices()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "invoices")).FullName;
        // The number and amount sit on lines of their own. These lines have no character above
        // U+2E80, so they are drawn in the Latin font, since the CJK font has no digits.
        string[] invoice = ["电子发票（普通发票）", "发票号码：", "24110000000012345", "销售方：北京示例科技有限公司", "价税合计（小写）", "¥1,280.50"];
        var first = Pdf("invoices/first.pdf", invoice);
        Pdf("invoices/second.pdf", invoice);
        Pdf("invoices/notes.pdf", ["Meeting notes"]);

        var recognition = await _service.RecognizeDocumentAsync(first, [SensitiveFieldRule.InvoiceNumber, SensitiveFieldRule.EmailAddress]);
        Assert.Equal((DocumentTextSource.TextLayer, true), (recognition.Source, recognition.IsInvoice));
        // Only the invoice number matches; the email rule finds nothing.
        Assert.Equal("24110000000012345", Assert.Single(recognition.FieldValues).Value);

        var scan = await _service.ScanInvoicesAsync(new InvoiceScanRequest { InputDirectory = folder });
        Assert.True(scan.Success, scan.Message);
        // notes.pdf is not an invoice and is excluded. The two copies share a number, which is
        // listed once as a duplicate.
        Assert.Equal((2, 1), (scan.Invoices.Count, scan.ExcludedCount));
        Assert.Equal(["24110000000012345"], scan.DuplicateNumbers);

        var renamed = await _service.RenameInvoicesAsync(scan, new InvoiceRenameRequest());
        Assert.True(renamed.Success, renamed.Message);
        // Each invoice is named from seller, number and amount to two decimals, behind the same
        // prefix. The second copy gets _2 so the names do not clash, and notes.pdf keeps its name.
        // Ordinal order puts the ASCII name first.
        Assert.Equal(["notes.pdf", "重复_北京示例科技有限公司_24110000000012345_1280.50.pdf", "重复_北京示例科技有限公司_24110000000012345_1280.50_2.pdf"],
            Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task MissingInput_FailsWithAMessage()
    {
        var missing = Path.Combine(_dir, "missing.pdf");

        // The synchronous file-info call throws, while the async operations below return failed
        // results with a message.
        Assert.ThrowsAny<Exception>(() => _service.GetFileInfo(missing));
        var merge = await _service.MergeAsync(new MergeRequest { InputPaths = [missing, missing], OutputPath = Path.Combine(_dir, "m.pdf") });
        var recognition = await _service.RecognizeDocumentAsync(missing, [SensitiveFieldRule.InvoiceNumber]);
        var scan = await _service.ScanInvoicesAsync(new InvoiceScanRequest { InputDirectory = Path.Combine(_dir, "nowhere") });

        Assert.All(new[] { (merge.Success, merge.Message), (recognition.Success, recognition.Message), (scan.Success, scan.Message) }, r =>
        {
            Assert.False(r.Success);
            Assert.NotEmpty(r.Message);
        });
    }

    /// <summary>A PDF with one page per argument; lines with Chinese use the CJK font, which has no digits.</summary>
    private string Pdf(string name, params string[][] pages) => Pdf(name, null, pages);

    private string Pdf(string name, string? author, string[][] pages)
    {
        // This must run before any XFont is created.
        PdfSharpSetup.EnsureFontResolver();
        using var document = new PdfDocument();
        if (author is not null) document.Info.Author = author;
        foreach (var lines in pages)
        {
            using var graphics = XGraphics.FromPdfPage(document.AddPage());
            // Lines start at y 80 and step down 24 points each, so the third line of a page sits
            // at 128.
            for (int i = 0; i < lines.Length; i++)
                graphics.DrawString(lines[i], new XFont(lines[i].Any(c => c > 0x2E80) ? "Droid Sans Fallback" : "Arial", 14), XBrushes.Black, 50, 80 + i * 24);
        }
        var path = Path.Combine(_dir, name);
        document.Save(path);
        return path;
    }

    /// <summary>A workbook whose first sheet (stored as sheet2.xml) and second sheet hold the given rows.</summary>
    private string Workbook(string name, string firstSheet, string secondSheet)
    {
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Part(string part, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(part).Open());
            writer.Write(xml);
        }
        // Sheet One points to rId1 and so to sheet2.xml, which makes it the first sheet even
        // though its file number is higher.
        Part("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
            + "<sheets><sheet name=\"One\" r:id=\"rId1\"/><sheet name=\"Two\" r:id=\"rId2\"/></sheets></workbook>");
        // One target is relative to xl/ and the other is absolute from the package root; both must
        // resolve to their sheets.
        Part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Target=\"worksheets/sheet2.xml\"/><Relationship Id=\"rId2\" Target=\"/xl/worksheets/sheet1.xml\"/></Relationships>");
        // Index 0 is plain text. Index 1 splits its text over two runs and adds a phonetic run,
        // and the expected lines show the runs joined without the phonetic text.
        Part("xl/sharedStrings.xml", $"<sst xmlns=\"{Main}\"><si><t>Name</t></si><si><r><t>Bo</t></r><r><t>b</t></r><rPh><t>ボブ</t></rPh></si></sst>");
        Part("xl/worksheets/sheet2.xml", $"<worksheet xmlns=\"{Main}\"><sheetData>{firstSheet}</sheetData></worksheet>");
        Part("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{Main}\"><sheetData>{secondSheet}</sheetData></worksheet>");
        return path;
    }

    /// <summary>
    /// Joins every page's text with newlines, read by a fresh engine rather than the service under
    /// test.
    /// </summary>
    private string Text(string path) => string.Join('\n', new PdfSharpEngine().ReadPages(path).Select(p => p.Text));

    /// <summary>
    /// Records each value as Report is called. Progress&lt;T&gt; posts its callbacks
    /// asynchronously, but this does not, so Values is complete once the awaited call returns.
    /// </summary>
    private sealed class Reports : IProgress<int>
    {
        public List<int> Values { get; } = [];

        public void Report(int value) => Values.Add(value);
    }
}
