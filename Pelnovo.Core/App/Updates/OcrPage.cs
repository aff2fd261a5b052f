/*
 * Plain data for one recognized page: the source image, its size in points and in pixels, and the
 * text lines with boxes in pixel coordinates.
 */
using SkiaSharp;
using Pelnovo.Domain;

namespace App.Updates;

/// <summary>一行识别文字及其像素坐标（原图坐标系，左上为原点）。</summary>
internal sealed record OcrLine(string Text, double Left, double Top, double Right, double Bottom);

/// <summary>识别出的一"页"：原始图片 + 行级结果 + 页面尺寸与像素尺寸。</summary>
internal sealed record OcrPage
{
    public string? ImagePath { get; init; }
    /// <summary>
    /// Points are 1/72 inch; the writer maps the pixel boxes of each line onto this size.
    /// </summary>
    public required double PageWidth { get; init; }      // 点(pt)
    public required double PageHeight { get; init; }
    public required int PixelWidth { get; init; }
    public required int PixelHeight { get; init; }
    public required IReadOnlyList<OcrLine> Lines { get; init; }
}
