/*
 * For each page, up to maxPages, finds the largest image XObject reachable from the page resources
 * and writes it into workDir as a file. Forms are followed into their own resources. JPEG streams
 * are copied byte for byte. Images with Flate or no compression are expanded to RGBA and encoded
 * as PNG with SkiaSharp, but only if they are 1-bit gray, 8-bit gray or 8-bit RGB. Every other
 * image gives a null path. Each page yields a ScannedPage with the page size in points and the
 * pixel size of the written image, or 0 × 0 when nothing was written.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace App.Updates;

/// <summary>扫描件 PDF 的一页：取出的页面图像（取不出时为 null）、页面尺寸（点）与像素尺寸。</summary>
internal sealed record ScannedPage(int PageNumber, string? ImagePath, double PageWidth, double PageHeight, int PixelWidth, int PixelHeight);

/// <summary>
/// 从扫描件 PDF 逐页取出页面图像（每页最大的图像 XObject，含表单里嵌套的）。
/// 不渲染页面：JPEG 原样写出，Flate/未压缩的灰度与 RGB 图像转成 PNG，其余给 null。
/// </summary>
internal static class PdfImageExtractor
{
    public static IReadOnlyList<ScannedPage> ExtractPageImages(string pdfPath, string workDir, int maxPages)
    {
        // Created first so that WriteImage can write straight into it. Files are named page1,
        // page2 and so on by 1-based page number, so running again over the same folder replaces
        // files with the same name.
        Directory.CreateDirectory(workDir);
        var pages = new List<ScannedPage>();
        using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        for (int i = 0; i < document.PageCount && i < maxPages; i++)
        {
            var page = document.Pages[i];
            var image = LargestImage(page.Elements.GetDictionary("/Resources"), 0);
            // WriteImage adds the extension, so the path is page3.jpg or page3.png for the third
            // page.
            var path = image is null ? null : WriteImage(image, Path.Combine(workDir, "page" + (i + 1)));
            pages.Add(new ScannedPage(i + 1, path, page.Width.Point, page.Height.Point,
                path is null ? 0 : image!.Elements.GetInteger("/Width"), path is null ? 0 : image!.Elements.GetInteger("/Height")));
        }

        return pages;
    }

    /// <summary>
    /// Gives the image dictionary with the largest Width × Height among the direct images of these
    /// resources. Each form counts through the largest image found in that form's own resources.
    /// </summary>
    private static PdfDictionary? LargestImage(PdfDictionary? resources, int depth)
    {
        // Forms are followed down to depth 6, which also stops self-referencing forms.
        if (depth > 6 || resources?.Elements.GetDictionary("/XObject") is not { } xObjects) return null;

        PdfDictionary? best = null;
        foreach (var key in xObjects.Elements.Keys)
        {
            var xObject = xObjects.Elements.GetDictionary(key);
            var candidate = xObject?.Elements.GetName("/Subtype") switch
            {
                "/Image" => xObject,
                "/Form" => LargestImage(xObject.Elements.GetDictionary("/Resources"), depth + 1),
                _ => null
            };
            // The comparison is strictly greater, so among images of equal area the first one met
            // is kept.
            if (candidate != null && (best is null || Area(candidate) > Area(best))) best = candidate;
        }

        return best;
    }

    /// <summary>
    /// The multiplication is done in long so that large scans cannot overflow int; for example,
    /// 50000 × 50000 does not fit in an int.
    /// </summary>
    private static long Area(PdfDictionary image) => (long)image.Elements.GetInteger("/Width") * image.Elements.GetInteger("/Height");

    /// <summary>写出图像文件并返回路径；解不了的编码或颜色空间返回 null。</summary>
    private static string? WriteImage(PdfDictionary image, string basePath)
    {
        // A filter array with one entry counts as that single filter.
        var filter = image.Elements.GetValue("/Filter") is PdfArray { Elements.Count: 1 } filters
            ? filters.Elements.GetName(0)
            : image.Elements.GetName("/Filter");
        if (filter == "/DCTDecode")
        {
            File.WriteAllBytes(basePath + ".jpg", image.Stream.Value);
            return basePath + ".jpg";
        }

        // An empty filter name means the stream has no filter. Any filter other than DCT or Flate
        // cannot be expanded here.
        if (filter is not ("" or "/FlateDecode")) return null;

        int width = image.Elements.GetInteger("/Width"), height = image.Elements.GetInteger("/Height");
        int bits = image.Elements.GetInteger("/BitsPerComponent");
        // ICCBased colour spaces take their component count from the profile's /N entry. Any
        // colour space not matched here gives 0, which is rejected below.
        int components = image.Elements.GetValue("/ColorSpace") switch
        {
            PdfName { Value: "/DeviceGray" } => 1,
            PdfName { Value: "/DeviceRGB" } => 3,
            PdfArray { Elements.Count: 2 } icc when icc.Elements.GetName(0) == "/ICCBased" =>
                (icc.Elements.GetObject(1) as PdfDictionary)?.Elements.GetInteger("/N") ?? 0,
            _ => 0
        };
        // Each row is rounded up to whole bytes. For example, width 10 at 1 bit per component
        // gives (10 + 7) / 8 = 2 bytes per row.
        int stride = (width * components * bits + 7) / 8;
        var data = image.Stream.UnfilteredValue;
        // Only 1-bit gray, 8-bit gray and 8-bit RGB pass this check. The decoded data must cover
        // every row, so short or truncated streams give null rather than reading past the end.
        if (width <= 0 || height <= 0 || components is not (1 or 3) || bits is not (1 or 8) || bits == 1 && components != 1
            || data.Length < stride * height) return null;

        var rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int row = y * stride, o = (y * width + x) * 4;
            // In 1-bit images the most significant bit comes first: pixel x sits in byte x / 8 at
            // bit 7 − x % 8. A set bit becomes 255.
            if (bits == 1) rgba[o] = rgba[o + 1] = rgba[o + 2] = (byte)((data[row + x / 8] >> (7 - x % 8) & 1) * 255);
            else if (components == 1) rgba[o] = rgba[o + 1] = rgba[o + 2] = data[row + x];
            else (rgba[o], rgba[o + 1], rgba[o + 2]) = (data[row + 3 * x], data[row + 3 * x + 1], data[row + 3 * x + 2]);
            rgba[o + 3] = 255;
        }

        // Alpha is always 255, so the bitmap is declared opaque.
        using var bitmap = SKImage.FromPixelCopy(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque), rgba);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(basePath + ".png", png.ToArray());
        return basePath + ".png";
    }
}
