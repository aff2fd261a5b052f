/*
 * Tests the PDF text pipeline on files built in a temporary folder. Pdf saves a document put
 * together by a callback, and Page draws on a new page through XGraphics. Object and Stream
 * assemble raw dictionaries for the fonts, encodings and form objects that XGraphics does not
 * write. Each test runs the redactor, extractor or engine on the saved file, then reopens the
 * result to check its text, geometry or catalog entries. The static constructor sets up font
 * resolution before any XFont is built, and Dispose removes every file the tests wrote.
 */
using A;
using App.Updates;
using Pelnovo.Domain.Enums;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Redaction.Patterns;
using Reporting.Models;

namespace Pelnovo.Tests;

/// <summary>
/// Text layer, redaction and the PDFsharp engine over PDFs drawn here: Latin text is WinAnsi
/// TrueType, Chinese text Type0/Identity-H with a ToUnicode CMap (what PDFsharp writes).
/// </summary>
public sealed class PdfTextLayerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and no test sees
    /// another's files.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("pelnovo-text").FullName;
    private readonly IPdfEngine engine = new PdfSharpEngine();

    /// <summary>
    /// Runs once, before the first instance is created, so fonts can be resolved by the time any
    /// test calls Font or Lines.
    /// </summary>
    static PdfTextLayerTests() => PdfSharpSetup.EnsureFontResolver();

    /// <summary>
    /// The recursive delete also removes subfolders such as "out" and "parts" that the engine
    /// created.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Redact_RemovesLatinAndChineseKeywordsAndKeepsTheirNeighbours()
    {
        // Lines puts the two lines at y 100 and 130, so neither one meets the split word drawn at
        // y 200.
        var input = Pdf("in.pdf", document => Page(document, g =>
        {
            Lines(g, "Invoice 12345 for Acme", "联系人 机密 张三");
            // "Secret" is shown by two operations that meet on the baseline.
            g.DrawString("Sec", Font("Sec"), XBrushes.Black, 50, 200);
            // The second run starts exactly where the measured "Sec" ends, on the same baseline.
            // The lowercase keyword "secret" can only match by joining the two operations and
            // ignoring case.
            g.DrawString("ret end", Font("ret"), XBrushes.Black, 50 + g.MeasureString("Sec", Font("Sec")).Width, 200);
        }));
        // The "out" subfolder does not exist yet, so Redact has to create the output directory
        // itself.
        var output = Path.Combine(dir, "out", "redacted.pdf");

        // "absent" occurs nowhere in the page. It adds no hit and is left out of HitKeywords.
        var report = PdfTextRedactor.Redact(input, output, ["12345", "机密", "secret", "absent"], false);

        // There are three hits, one per keyword found, and "secret" counts once even though it
        // spans two drawing operations.
        Assert.Equal((1, 3), (report.PageCount, report.HitCount));
        Assert.Equal(["12345", "机密", "secret"], report.HitKeywords);
        var text = PdfTextExtractor.ReadPages(output).Single().Text;
        Assert.DoesNotContain("12345", text);
        Assert.DoesNotContain("机密", text);
        // Checking for "Sec" shows that the first half of the split word was removed too, not only
        // the run that holds "ret".
        Assert.DoesNotContain("Sec", text);
        Assert.Contains("Invoice", text);
        Assert.Contains("for Acme", text);
        Assert.Contains("联系人", text);
        Assert.Contains("张三", text);
        Assert.Contains("end", text);
    }

    [Fact]
    public void Redact_MarkStartsAtTheHitNotAtTheLineStart()
    {
        // The line is drawn at x 50, y 100, so the hit starts after the measured width of "Contact
        // " with its trailing space.
        var input = Pdf("in.pdf", document => Page(document, g => Lines(g, "Contact 13712345678 (mobile)")));
        var output = Path.Combine(dir, "marked.pdf");
        // A measure context measures strings the same way the page graphics do, without needing a
        // page.
        using var measure = XGraphics.CreateMeasureContext(new XSize(100, 100), XGraphicsUnit.Point, XPageDirection.Downwards);
        // hitX is 50 plus the width of "Contact ". A mark that started at the line start would sit
        // near 50 instead and fail the range check below.
        var hitX = 50 + measure.MeasureString("Contact ", Font("Contact")).Width;

        PdfTextRedactor.Redact(input, output, ["13712345678"], false);

        // The mark is the last rectangle drawn on the page: "x y w h re".
        using var saved = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        var contents = saved.Pages[0].Contents;
        // The redactor's mark is read from the last content stream of the page. UnfilteredValue
        // gives the decompressed operators, which are ASCII.
        var mark = System.Text.Encoding.ASCII.GetString(contents.Elements.GetDictionary(contents.Elements.Count - 1)!.Stream.UnfilteredValue);
        // Everything before the last " re" is split on spaces and newlines, so the final four
        // tokens are the x, y, w and h operands.
        var operands = mark[..mark.LastIndexOf(" re", StringComparison.Ordinal)].Split(' ', '\n');
        // operands[^4] is x. The range allows the mark to start up to half a point before the hit
        // or one point after it.
        Assert.InRange(double.Parse(operands[^4], System.Globalization.CultureInfo.InvariantCulture), hitX - 0.5, hitX + 1);
        Assert.Contains("Contact", PdfTextExtractor.ReadPages(output).Single().Text);
    }

    [Fact]
    public void Redact_WithoutKeywords_Throws()
    {
        var input = Pdf("in.pdf", document => Page(document, g => Lines(g, "text")));

        // Keywords that are empty or only whitespace are dropped, which leaves none, so Redact
        // throws instead of writing a file.
        Assert.Throws<PdfProcessingException>(() => PdfTextRedactor.Redact(input, Path.Combine(dir, "out.pdf"), [" ", ""], false));
    }

    [Fact]
    public void ReadPages_ReturnsLinesTopDownPerPage_AndParsePageReportsRotation()
    {
        var input = Pdf("in.pdf", document =>
        {
            // The lower line is drawn first: lines follow the page, not the content order.
            Page(document, g => { g.DrawString("第二行", Font("第二行"), XBrushes.Black, 50, 200); Lines(g, "first line"); });
            // Page returns the PdfPage, so its rotation can be set after drawing.
            Page(document, g => Lines(g, "page two")).Rotate = 90;
        });

        var pages = PdfTextExtractor.ReadPages(input);

        Assert.Equal([1, 2], pages.Select(p => p.PageNumber));
        Assert.Equal(["first line", "第二行"], pages[0].Lines);
        // Text is the page's lines joined with a single "\n".
        Assert.Equal("first line\n第二行", pages[0].Text);
        Assert.Equal("page two", pages[1].Text);
        using var document = PdfTextExtractor.OpenDocument(input, PdfDocumentOpenMode.Import);
        Assert.Equal(90, new PdfTextExtractor().ParsePage(document.Pages[1], 2).Rotate);
        // NormalizeRotation maps any angle into 0 to 359: -90 gives 270, 450 gives 90 and 360
        // gives 0.
        Assert.Equal((270, 90, 0), (PdfTextExtractor.NormalizeRotation(-90), PdfTextExtractor.NormalizeRotation(450), PdfTextExtractor.NormalizeRotation(360)));
    }

    [Fact]
    public void ReadPages_DecodesDifferencesBfcharCodePageCMapsAndFormXObjects()
    {
        var input = Pdf("raw.pdf", document =>
        {
            // This page is not drawn through XGraphics. Its resources and content streams are set
            // by hand below.
            var page = document.AddPage();
            // F1: Type1 with /Differences (65 eacute, 66 uni4E2D) and a ToUnicode bfchar for 67.
            var toUnicode = Stream(document, "begincmap 1 begincodespacerange <00><FF> endcodespacerange 1 beginbfchar <43> <4E09> endbfchar endcmap");
            // The /Differences array starts at code 65, so code 65 ("A") takes the first glyph
            // name and code 66 ("B") the second. Code 67 ("C") is decoded through the ToUnicode
            // bfchar entry.
            var simple = Object(document, "/Font", ("/Subtype", new PdfName("/Type1")), ("/BaseFont", new PdfName("/Helvetica")), ("/ToUnicode", toUnicode.Reference!),
                ("/Encoding", Object(document, "/Encoding", ("/BaseEncoding", new PdfName("/WinAnsiEncoding")),
                    ("/Differences", new PdfArray(document, new PdfInteger(65), new PdfName("/eacute"), new PdfName("/uni4E2D")))).Reference!));
            // F2: Type0 over the predefined GBK-EUC-H CMap, no ToUnicode.
            var cjk = Object(document, "/Font", ("/Subtype", new PdfName("/Type0")), ("/BaseFont", new PdfName("/STSong-Light")), ("/Encoding", new PdfName("/GBK-EUC-H")),
                ("/DescendantFonts", new PdfArray(document, Object(document, "/Font", ("/Subtype", new PdfName("/CIDFontType0")), ("/DW", new PdfInteger(1000))).Reference!)));
            // F1 and F2 share one font dictionary, which serves both the page and the form below.
            var fonts = Object(document, null, ("/F1", simple.Reference!), ("/F2", cjk.Reference!));
            var form = Stream(document, "BT /F1 10 Tf 0 0 Td (xyz) Tj ET", ("/Type", new PdfName("/XObject")), ("/Subtype", new PdfName("/Form")),
                ("/Matrix", new PdfArray(document, new PdfInteger(1), new PdfInteger(0), new PdfInteger(0), new PdfInteger(1), new PdfInteger(100), new PdfInteger(100))),
                ("/Resources", Object(document, null, ("/Font", fonts.Reference!)).Reference!));
            // The page's /XObject dictionary names the form X1, which the second content stream
            // draws with Do.
            page.Elements["/Resources"] = Object(document, null, ("/Font", fonts.Reference!), ("/XObject", Object(document, null, ("/X1", form.Reference!)).Reference!)).Reference;
            // The page content is an array of two streams, so the extractor has to read both of
            // them, in order.
            page.Elements["/Contents"] = new PdfArray(document,
                Stream(document, "BT /F1 12 Tf 50 700 Td [(AB) -2000 (C)] TJ ET").Reference!,
                Stream(document, "BT /F2 12 Tf 50 680 Td <D6D0CEC4> Tj ET q 2 0 0 2 0 0 cm /X1 Do Q").Reference!);
        });

        // In the first line, -2000 in the TJ array moves the text 2000/1000 × 12 = 24 points
        // right, which reads as a space before the last character. The hex string holds two 2-byte
        // codes that the GBK-EUC-H CMap decodes. The form's text forms a third line.
        Assert.Equal(["é中 三", "中文", "xyz"], PdfTextExtractor.ReadPages(input).Single().Lines);
        using var document = PdfTextExtractor.OpenDocument(input, PdfDocumentOpenMode.Import);
        // The form is drawn last, so its run is the last one parsed.
        var formRun = new PdfTextExtractor().ParsePage(document.Pages[0], 1).Runs.Last();
        // Td 0 0 is mapped by the form /Matrix to (100, 100), and the 2× cm scale then gives (200,
        // 200). The font size of 10 is doubled to 20 the same way.
        Assert.Equal((200, 200, 20), (formRun.X, formRun.Y, formRun.FontSize));
    }

    [Fact]
    public void Merge_CountsPagesAndAddsBookmarksOnlyWhenAsked()
    {
        // File a has two pages and b has one, so the merged file should have three pages in input
        // order.
        var a = Pdf("a.pdf", document => { Page(document, g => Lines(g, "a1")); Page(document, g => Lines(g, "a2")); });
        var b = Pdf("b.pdf", document => Page(document, g => Lines(g, "b1")));
        string marked = Path.Combine(dir, "out", "marked.pdf"), plain = Path.Combine(dir, "out", "plain.pdf");

        // Without addBookmarks, the assertions below show one outline root whose children are
        // named after the input files without their extension.
        engine.Merge([a, b], marked);
        engine.Merge([a, b], plain, addBookmarks: false);

        Assert.Equal(3, engine.GetPageCount(marked));
        Assert.Equal(["a1", "a2", "b1"], engine.ReadPages(plain).Select(page => page.Text));
        using (var document = PdfReader.Open(marked, PdfDocumentOpenMode.Import))
            Assert.Equal(["a", "b"], document.Outlines.Single().Outlines.Select(outline => outline.Title));
        using (var document = PdfReader.Open(plain, PdfDocumentOpenMode.Import))
            Assert.Empty(document.Outlines);
    }

    [Fact]
    public void Split_WritesOnePartPerRangeNamedByTheTemplate()
    {
        var input = Pdf("doc.pdf", document => { foreach (var text in new[] { "p1", "p2", "p3" }) Page(document, g => Lines(g, text)); });

        // "1,2-3" gives two ranges. {name} becomes the input file name without ".pdf" and {range}
        // the range text, so the outputs are doc_1 and doc_2-3.
        var parts = engine.Split(input, PageRange.Parse("1,2-3", 3), Path.Combine(dir, "parts"), "{name}_{range}");

        Assert.Equal(["doc_1.pdf", "doc_2-3.pdf"], parts.Select(Path.GetFileName));
        Assert.Equal([["p1"], ["p2", "p3"]], parts.Select(part => engine.ReadPages(part).Select(page => page.Text)));
    }

    [Fact]
    public void Compress_BalancedIsSmallerThanNone_AndKeepsTheText()
    {
        // Twenty identical lines give the content stream enough repetition for compression to make
        // a difference.
        var input = Pdf("doc.pdf", document => Page(document, g => Lines(g, Enumerable.Repeat("the same line again", 20).ToArray())));
        string none = Path.Combine(dir, "none.pdf"), balanced = Path.Combine(dir, "balanced.pdf");

        engine.Compress(input, none, CompressionLevel.None);
        engine.Compress(input, balanced, CompressionLevel.Balanced);

        Assert.True(new FileInfo(balanced).Length < new FileInfo(none).Length);
        // All twenty lines must still read back after compression, not just one of them.
        Assert.Equal(20, engine.ReadPages(balanced).Single().Lines.Count(line => line == "the same line again"));
    }

    [Fact]
    public void CleanMetadata_EmptiesAuthorAndCreator_DropsTheLibraryProducerAndEmbeddedFiles()
    {
        var input = Pdf("doc.pdf", document =>
        {
            document.Info.Author = "Alice";
            document.Info.Creator = "Writer";
            document.Info.ModificationDate = new DateTime(2020, 5, 6, 7, 8, 9);
            var page = Page(document, g => Lines(g, "x"));
            // One file specification is referenced from two places, the /EmbeddedFiles name tree
            // and a /FileAttachment annotation, which is why the scan counts two.
            var file = Object(document, "/Filespec", ("/F", new PdfString("budget.txt")));
            file.Elements["/EF"] = new PdfDictionary { Elements = { ["/F"] = Stream(document, "42").Reference! } };
            var tree = new PdfDictionary { Elements = { ["/Names"] = new PdfArray(document, new PdfString("budget.txt"), file.Reference!) } };
            document.Internals.Catalog.Elements["/Names"] = new PdfDictionary { Elements = { ["/EmbeddedFiles"] = tree } };
            page.Elements["/Annots"] = new PdfArray(document, Object(document, "/Annot", ("/Subtype", new PdfName("/FileAttachment")), ("/FS", file.Reference!)).Reference!);
            var layer = Object(document, "/OCG", ("/Name", new PdfString("hidden")));
            // The layer is listed under /D /OFF, so it is hidden by default. This is what
            // HasHiddenLayers reports.
            document.Internals.Catalog.Elements["/OCProperties"] = new PdfDictionary
            {
                Elements = { ["/OCGs"] = new PdfArray(document, layer.Reference!), ["/D"] = new PdfDictionary { Elements = { ["/OFF"] = new PdfArray(document, layer.Reference!) } } }
            };
        });
        var output = Path.Combine(dir, "clean.pdf");

        engine.CleanMetadata(input, output);

        var (before, after) = (engine.ReadMetadata(input), engine.ReadMetadata(output));
        Assert.Equal(("Alice", "Writer", "PDFsharp 6.2.4"), (before.Author, before.Creator, before.Producer));
        // The scan reads the file's own date, not the time it was opened.
        Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), before.ModificationDate);
        // One file in the /EmbeddedFiles name tree, one /FileAttachment annotation.
        Assert.Equal((2, true), (before.EmbeddedObjectCount, before.HasHiddenLayers));
        Assert.Equal(("", ""), (after.Author, after.Creator));
        // PDFsharp writes its own name into an emptied Producer; the normalizer replaces it.
        Assert.Equal("Pelnovo", after.Producer.Trim());
        Assert.Equal(0, after.EmbeddedObjectCount);
        using var cleaned = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // /Names is kept but loses its /EmbeddedFiles entry, and the /Annots array below stays in
        // place but empty.
        Assert.False(cleaned.Internals.Catalog.Elements.GetDictionary("/Names")!.Elements.ContainsKey("/EmbeddedFiles"));
        Assert.Empty(cleaned.Pages[0].Elements.GetArray("/Annots")!.Elements);
    }

    /// <summary>
    /// Any character above 0x2E80, which covers the Chinese text used here, selects the
    /// Unicode-encoded font that PDFsharp writes as Type0/Identity-H. All other text gets a plain
    /// WinAnsi font.
    /// </summary>
    private static XFont Font(string text) => text.Any(c => c > 0x2E80)
        ? new XFont("SimSun", 12, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode))
        : new XFont("Arial", 12);

    /// <summary>Draws the lines top-down, 30 points apart; Chinese in a Unicode font, the rest WinAnsi.</summary>
    private static void Lines(XGraphics g, params string[] lines)
    {
        // Line i is drawn at x 50, y 100 + 30·i: 100, 130, 160 and so on.
        for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], Font(lines[i]), XBrushes.Black, 50, 100 + 30 * i);
    }

    private static PdfPage Page(PdfDocument document, Action<XGraphics> draw)
    {
        var page = document.AddPage();
        // The graphics are disposed when Page returns, after draw has run.
        using var g = XGraphics.FromPdfPage(page);
        draw(g);
        return page;
    }

    private static PdfDictionary Object(PdfDocument document, string? type, params (string Key, PdfItem Value)[] entries)
    {
        var dictionary = new PdfDictionary(document);
        if (type != null) dictionary.Elements["/Type"] = new PdfName(type);
        foreach (var (key, value) in entries) dictionary.Elements[key] = value;
        // AddObject makes the dictionary an indirect object, which gives it the Reference that
        // callers pass with "!".
        document.Internals.AddObject(dictionary);
        return dictionary;
    }

    private static PdfDictionary Stream(PdfDocument document, string content, params (string Key, PdfItem Value)[] entries)
    {
        var stream = Object(document, null, entries);
        // The content is stored as raw ASCII bytes with no filter, so the operators and CMap text
        // are read exactly as written.
        stream.CreateStream(System.Text.Encoding.ASCII.GetBytes(content));
        return stream;
    }

    private string Pdf(string name, Action<PdfDocument> build)
    {
        var path = Path.Combine(dir, name);
        using var document = new PdfDocument();
        build(document);
        // Save runs before the using block disposes the document, and the path is returned for the
        // code under test to open.
        document.Save(path);
        return path;
    }
}
