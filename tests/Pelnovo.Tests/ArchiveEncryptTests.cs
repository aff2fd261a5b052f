using App.Updates;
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

    private string MakePdf(Action<PdfDocument>? edit = null)
    {
        var path = Path.Combine(dir, "in.pdf");
        using var document = new PdfDocument();
        using (var gfx = XGraphics.FromPdfPage(document.AddPage()))
            gfx.DrawRectangle(XBrushes.SteelBlue, 50, 50, 200, 100);
        edit?.Invoke(document);
        document.Save(path);
        return path;
    }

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

        Assert.ThrowsAny<Exception>(() => PdfReader.Open(output, PdfDocumentOpenMode.Import).Dispose());
        using (var opened = PdfReader.Open(output, "open-me", PdfDocumentOpenMode.Import))
            Assert.Equal(1, opened.PageCount);

        Assert.Equal(0, QpdfTool.Locate().Run(["--show-encryption", "--password=open-me", output], out var shown, out _));
        var lines = shown.Split('\n').Select(l => l.Trim()).ToList();
        string Allowed(bool on) => on ? "allowed" : "not allowed";
        Assert.Contains("print high resolution: " + Allowed(print), lines);
        Assert.Contains("modify anything: " + Allowed(edit), lines);
        Assert.Contains("extract for any purpose: " + Allowed(copy), lines);
    }

    [Fact]
    public void Encrypt_RefusesAnEmptyUserPasswordAndAMissingInput()
    {
        var input = MakePdf();
        var output = Path.Combine(dir, "locked.pdf");

        var empty = Assert.Throws<EmptyPageListException>(() =>
            PdfEncryptor.Encrypt(input, output, new PdfSecurityOptions { UserPassword = "" }));
        Assert.Equal("请设置打开密码。", empty.Message);

        var missing = Assert.Throws<EmptyPageListException>(() =>
            PdfEncryptor.Encrypt(Path.Combine(dir, "nope.pdf"), output, new PdfSecurityOptions { UserPassword = "x" }));
        Assert.StartsWith("找不到要加密的文件：", missing.Message);
        Assert.False(File.Exists(output));
    }
}
