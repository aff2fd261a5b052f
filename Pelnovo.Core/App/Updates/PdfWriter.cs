using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace App.Updates;

/// <summary>
/// 把识别结果写成可检索 PDF：每页铺满原图，识别出的每一行以不可见文字（渲染模式 3）压在原位。
/// </summary>
internal static class PdfWriter
{
    public static void WritePdf(string outputPath, IReadOnlyList<OcrPage> pages)
    {
        PdfSharpSetup.EnsureFontResolver();
        PdfFileHelper.EnsureDirectory(outputPath);

        using var document = new PdfDocument();
        foreach (var ocrPage in pages)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(ocrPage.PageWidth);
            page.Height = XUnit.FromPoint(ocrPage.PageHeight);

            using var gfx = XGraphics.FromPdfPage(page);
            using (var image = XImage.FromFile(ocrPage.ImagePath!))
                gfx.DrawImage(image, 0, 0, ocrPage.PageWidth, ocrPage.PageHeight);

            // Text state set once for the page: every line below is neither filled nor stroked.
            gfx.Internals.ContentStringBuilder!.Append("3 Tr\n");

            // Pixel boxes of the original image map onto the page in points.
            double sx = ocrPage.PageWidth / ocrPage.PixelWidth, sy = ocrPage.PageHeight / ocrPage.PixelHeight;
            foreach (var line in ocrPage.Lines)
            {
                double width = (line.Right - line.Left) * sx, height = (line.Bottom - line.Top) * sy;
                // Chinese lines take a CJK face; the font resolver maps both names onto installed files.
                var font = new XFont(line.Text.Any(c => c >= 0x2E80) ? "SimHei" : "Arial", height);
                var measured = gfx.MeasureString(line.Text, font).Width;
                if (measured <= 0) continue;

                // The line is sized to the box height and stretched to the box width.
                var state = gfx.Save();
                gfx.TranslateTransform(line.Left * sx, line.Bottom * sy);
                gfx.ScaleTransform(width / measured, 1);
                gfx.DrawString(line.Text, font, XBrushes.Black, 0, 0, XStringFormats.BaseLineLeft);
                gfx.Restore(state);
            }
        }

        document.Save(outputPath);
        PdfProducerNormalizer.Normalize(outputPath);
    }
}
