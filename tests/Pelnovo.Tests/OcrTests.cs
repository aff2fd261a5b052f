/*
 * Runs the OCR service on a rendered scan in three ways: as a searchable PDF, as UTF-8 text from
 * an image-only PDF, and against inputs it must refuse. Each test gets its own temp folder and OCR
 * instance, both released in Dispose. MakeScan draws the known words, and the checks search for
 * them ignoring case.
 */
using System.Text;
using App.Updates;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Redaction.Patterns;
using SkiaSharp;

namespace Pelnovo.Tests;

public class OcrTests : IDisposable
{
    /// <summary>
    /// These are the words that MakeScan draws; OCR output is only checked for containing them.
    /// </summary>
    private static readonly string[] Words = ["Quarterly", "Invoice", "Total", "Amount"];
    private readonly string dir = Directory.CreateTempSubdirectory("pelnovo-ocr-").FullName;
    private readonly OcrService ocr = new();

    public void Dispose()
    {
        ocr.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>A white scan with two printed lines in DejaVu Sans (Debian fonts-dejavu-core).</summary>
    private string MakeScan()
    {
        var path = Path.Combine(dir, "scan.png");
        // The image is 1200 by 400 pixels, with size-64 text on baselines 150 and 300, so both
        // lines sit inside the image.
        using var bitmap = new SKBitmap(1200, 400);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), 64))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("Quarterly Invoice", 80, 150, font, paint);
            canvas.DrawText("Total Amount 1250", 80, 300, font, paint);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void SearchablePdf_KeepsTheImageAndCarriesTheRecognizedWords()
    {
        // Precondition: the recognition engine must load in the test environment.
        Assert.True(ocr.IsAvailable);
        // The out subfolder does not exist yet, so the export must create it.
        var output = Path.Combine(dir, "out", "searchable.pdf");

        Assert.Equal(1, ocr.ExportSearchablePdf(MakeScan(), output, [], emitText: false));

        using (var document = PdfReader.Open(output, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(1, document.PageCount);
            // The page resources must still hold an Image XObject, showing the raster is kept.
            var xObjects = document.Pages[0].Elements.GetDictionary("/Resources")!.Elements.GetDictionary("/XObject")!;
            Assert.Contains(xObjects.Elements.Keys, k => xObjects.Elements.GetDictionary(k)!.Elements.GetName("/Subtype") == "/Image");
        }
        // Even with emitText off, text extraction must find every word.
        var text = PdfTextExtractor.ReadPages(output)[0].Text;
        Assert.All(Words, w => Assert.Contains(w, text, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void TextExport_FromAScannedPdf_WritesTheWordsAsUtf8()
    {
        var scanned = Path.Combine(dir, "scanned.pdf");
        using (var document = new PdfDocument())
        {
            var page = document.AddPage();
            using var gfx = XGraphics.FromPdfPage(page);
            using var image = XImage.FromFile(MakeScan());
            // The scan is stretched over the whole page, giving a PDF with no text layer.
            gfx.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
            document.Save(scanned);
        }
        var output = Path.Combine(dir, "text", "scan.txt");

        Assert.Equal(1, ocr.ExportText(scanned, output, []));

        // Decoding throws on invalid bytes, so this also proves the file is valid UTF-8.
        var text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(output));
        Assert.All(Words, w => Assert.Contains(w, text, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Refuses_APdfWithATextLayerAndAnUnsupportedExtension()
    {
        // This must run before the XFont below is created.
        PdfSharpSetup.EnsureFontResolver();
        var digital = Path.Combine(dir, "digital.pdf");
        using (var document = new PdfDocument())
        {
            using var gfx = XGraphics.FromPdfPage(document.AddPage());
            gfx.DrawString("This page already carries a searchable text layer", new XFont("Arial", 12), XBrushes.Black, 50, 100);
            document.Save(digital);
        }
        var tiff = Path.Combine(dir, "scan.tiff");
        // The message names the rejected extension.
        File.WriteAllBytes(tiff, [0x49, 0x49, 0x2A, 0]);

        var layered = Assert.Throws<TextRecognitionException>(() => ocr.ExportText(digital, Path.Combine(dir, "a.txt"), []));
        Assert.StartsWith("这个 PDF 里已经有可搜索文字层", layered.Message);
        var unsupported = Assert.Throws<TextRecognitionException>(() => ocr.ExportText(tiff, Path.Combine(dir, "b.txt"), []));
        Assert.StartsWith("不支持的文件类型 .tiff。", unsupported.Message);
    }
}
