/*
 * Exercises PdfAArchiver, PdfEncryptor and PdfProducerNormalizer on small PDFs built with PDFsharp
 * inside a temporary folder that the constructor creates and Dispose deletes. xUnit builds a fresh
 * instance per test, so each test gets its own folder. Outputs are checked by reopening them with
 * PdfReader and by running qpdf through QpdfTool for structure and encryption details.
 */
using System.Text;
using App.Updates;
using Pelnovo.Domain.Enums;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Redaction.Patterns;
using Reporting.Models;

namespace Pelnovo.Tests;

public class ArchiveEncryptTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("pelnovo-ae-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Saves a one-page PDF holding a single filled rectangle to in.pdf, so each call overwrites
    /// the previous file. The optional edit runs before saving, and the default brush is opaque
    /// SteelBlue.
    /// </summary>
    private string MakePdf(Action<PdfDocument>? edit = null, XBrush? brush = null)
    {
        var path = Path.Combine(dir, "in.pdf");
        using var document = new PdfDocument();
        using (var gfx = XGraphics.FromPdfPage(document.AddPage()))
            gfx.DrawRectangle(brush ?? XBrushes.SteelBlue, 50, 50, 200, 100);
        edit?.Invoke(document);
        document.Save(path);
        return path;
    }

    [Fact]
    public void Archive_RemovesJavaScriptAndReportsTheSixChecksAsTheFileIs()
    {
        // Plants an /OpenAction JavaScript action, a /Names JavaScript tree and a page /AA
        // dictionary, all of which the archive output must be free of.
        var input = MakePdf(document =>
        {
            var script = new PdfDictionary(document);
            script.Elements.SetName("/S", "/JavaScript");
            script.Elements.SetString("/JS", "app.alert('hi')");
            document.Internals.Catalog.Elements["/OpenAction"] = script;
            var names = new PdfDictionary(document);
            names.Elements["/JavaScript"] = new PdfDictionary(document);
            document.Internals.Catalog.Elements["/Names"] = names;
            document.Pages[0].Elements["/AA"] = new PdfDictionary(document);
        });
        // The "archive" subfolder does not exist yet, so the test also relies on CreateArchive
        // creating it.
        var output = Path.Combine(dir, "archive", "a.pdf");

        var report = PdfAArchiver.CreateArchive(input, output, PdfAConformance.PdfA2b);

        Assert.Equal(output, report.OutputPath);
        // The checks come back in this fixed order, and the later asserts index them by position:
        // 1 is XMP, 2 fonts, 3 transparency and 4 JavaScript.
        Assert.Equal(["Archive.Check.Encryption", "Archive.Check.Xmp", "Archive.Check.Fonts", "Archive.Check.Transparency",
            "Archive.Check.JavaScript", "Archive.Check.Metadata"], report.Checks.Select(c => c.NameKey));
        using var saved = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        var catalog = saved.Internals.Catalog;
        Assert.False(catalog.Elements.ContainsKey("/OpenAction") || catalog.Elements.ContainsKey("/AA")
            || saved.Pages[0].Elements.ContainsKey("/AA") || catalog.Elements.GetDictionary("/Names")!.Elements.ContainsKey("/JavaScript"));
        Assert.Equal("Pelnovo PDF/A Export", saved.Info.Producer.TrimEnd());
        Assert.All(report.Checks, c => Assert.True(c.Passed, c.Detail));
        Assert.True(report.AllPassed);
        Assert.Equal("未检测到 JavaScript 或自动执行动作。", report.Checks[4].Detail);
        // MakePdf draws only a rectangle and no text, so no font objects exist for this check to
        // find.
        Assert.StartsWith("页面资源里没有字体对象", report.Checks[2].Detail);

        // The catalog's /Metadata holds the archiver's pdfaid packet, not PDFsharp's, at every level.
        Assert.Contains("<pdfaid:part>2</pdfaid:part>", Xmp(saved));
        Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", Xmp(saved));
        Assert.Equal("XMP 已声明 pdfaid:part=2、conformance=B。", report.Checks[1].Detail);
        // Reuses the same output path for each level, overwriting it; PdfA1b must declare part 1
        // and PdfA3b part 3, in the exact packet layout with the newline and six-space indent.
        foreach (var (level, part) in new[] { (PdfAConformance.PdfA1b, 1), (PdfAConformance.PdfA3b, 3) })
        {
            PdfAArchiver.CreateArchive(input, output, level);
            using var other = PdfReader.Open(output, PdfDocumentOpenMode.Import);
            Assert.Contains($"<pdfaid:part>{part}</pdfaid:part>\n      <pdfaid:conformance>B</pdfaid:conformance>", Xmp(other));
        }
        // qpdf exits 2 on errors (3 is only its warning about PDFsharp's page content stream).
        Assert.NotEqual(2, QpdfTool.Locate().Run(["--check", output], out _, out _));
    }

    /// <summary>
    /// Decodes the catalog's /Metadata stream as UTF-8. If /Metadata is absent, the cast throws and
    /// the test errors instead of failing an assertion.
    /// </summary>
    private static string Xmp(PdfDocument document) =>
        Encoding.UTF8.GetString(((PdfDictionary)document.Internals.Catalog.Elements.GetObject("/Metadata")!).Stream.UnfilteredValue);

    [Fact]
    public void Archive_TransparencyFailsPdfA1bButPassesPdfA2b()
    {
        // An alpha of 128 out of 255 gives roughly 50% opacity, which is expected to reach the
        // output as an ExtGState named GS0.
        var input = MakePdf(brush: new XSolidBrush(XColor.FromArgb(128, 0, 0, 255)));

        var a1 = PdfAArchiver.CreateArchive(input, Path.Combine(dir, "a1.pdf"), PdfAConformance.PdfA1b).Checks[3];
        var a2 = PdfAArchiver.CreateArchive(input, Path.Combine(dir, "a2.pdf"), PdfAConformance.PdfA2b).Checks[3];

        Assert.False(a1.Passed);
        Assert.Contains("ExtGState GS0 的透明度小于 1），PDF/A-1 不允许透明", a1.Detail);
        Assert.True(a2.Passed);
        Assert.Contains("ExtGState GS0 的透明度小于 1），当前归档级别允许透明", a2.Detail);
    }

    /// <summary>
    /// Each row turns off exactly one permission, so every flag is verified in its disallowed state
    /// while the other two stay allowed.
    /// </summary>
    [Theory]
    [InlineData(false, true, true)]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    public void Encrypt_OpensOnlyWithThePasswordAndKeepsTheChosenPermissions(bool print, bool edit, bool copy)
    {
        var output = Path.Combine(dir, "out", "locked.pdf");
        PdfEncryptor.Encrypt(MakePdf(), output, new PdfSecurityOptions
        {
            UserPassword = "open-me", OwnerPassword = "owner-1", AllowPrint = print, AllowEdit = edit, AllowCopy = copy
        });

        // Opening without the password must throw; ThrowsAny accepts any exception type.
        Assert.ThrowsAny<Exception>(() => PdfReader.Open(output, PdfDocumentOpenMode.Import).Dispose());
        using (var opened = PdfReader.Open(output, "open-me", PdfDocumentOpenMode.Import))
            Assert.Equal(1, opened.PageCount);

        Assert.Equal(0, QpdfTool.Locate().Run(["--show-encryption", "--password=open-me", output], out var shown, out _));
        // Trim also strips any '\r' left over after splitting on '\n', so the Contains checks
        // compare clean lines.
        var lines = shown.Split('\n').Select(l => l.Trim()).ToList();
        // Maps a flag to qpdf's wording; for example, print=false expects "print high resolution:
        // not allowed".
        string Allowed(bool on) => on ? "allowed" : "not allowed";
        Assert.Contains("print high resolution: " + Allowed(print), lines);
        Assert.Contains("modify anything: " + Allowed(edit), lines);
        Assert.Contains("extract for any purpose: " + Allowed(copy), lines);
    }

    [Fact]
    public void Encrypt_InPlaceReplacesTheInputWithTheLockedFile()
    {
        var input = MakePdf();

        // Input and output are the same path, so the plain file must end up replaced by its
        // encrypted form.
        PdfEncryptor.Encrypt(input, input, new PdfSecurityOptions { UserPassword = "open-me" });

        Assert.ThrowsAny<Exception>(() => PdfReader.Open(input, PdfDocumentOpenMode.Import).Dispose());
        using var opened = PdfReader.Open(input, "open-me", PdfDocumentOpenMode.Import);
        Assert.Equal(1, opened.PageCount);
    }

    [Fact]
    public void ProducerNormalizer_KeepsTheOriginalProducersEscapesAndLetters()
    {
        // The producer holds parentheses and a backslash, which PDF literal strings escape, plus a
        // non-ASCII é; normalizing must keep all of them.
        var input = MakePdf(document => document.Info.Elements.SetString("/Producer", @"Acme :) \ Café"));

        PdfProducerNormalizer.Normalize(input);

        using var saved = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        Assert.Equal(@"Acme :) \ Café", saved.Info.Producer.TrimEnd());
    }

    [Fact]
    public void Encrypt_RefusesAnEmptyUserPasswordAndAMissingInput()
    {
        var input = MakePdf();
        var output = Path.Combine(dir, "locked.pdf");

        // An empty user password is rejected before any work is done, with the message the UI
        // shows.
        var empty = Assert.Throws<PdfProcessingException>(() =>
            PdfEncryptor.Encrypt(input, output, new PdfSecurityOptions { UserPassword = "" }));
        Assert.Equal("请设置打开密码。", empty.Message);

        var missing = Assert.Throws<PdfProcessingException>(() =>
            PdfEncryptor.Encrypt(Path.Combine(dir, "nope.pdf"), output, new PdfSecurityOptions { UserPassword = "x" }));
        Assert.StartsWith("找不到要加密的文件：", missing.Message);
        // A missing input must not leave a partial output file behind.
        Assert.False(File.Exists(output));
    }
}
