/*
 * Static helpers for six-element affine matrices: building them, composing two with Multiply,
 * applying one to a point, and mapping a point for a page rotation; every call returns a new array
 * or tuple.
 */
namespace App.Updates;

/// <summary>
/// 2D affine CTM. PDF uses the 6-element matrix [a b c d e f] which maps
/// (x, y, 1) ↦ (a*x + c*y + e, b*x + d*y + f).
/// </summary>
internal static class PdfMatrix
{
    public static double[] Identity => [1, 0, 0, 1, 0, 0];

    public static double[] Translation(double tx, double ty)
    {
        return [1.0, 0.0, 0.0, 1.0, tx, ty];
    }

    public static double[] FromElements(double a, double b, double c, double d, double e, double f)
    {
        return [a, b, c, d, e, f];
    }

    /// <summary>
    /// Applying the result equals applying left first and then right; e.g. Translation(5, 0) times
    /// a matrix that scales by 2 maps (0, 0) to (10, 0).
    /// </summary>
    public static double[] Multiply(double[] left, double[] right)
    {
        return [left[0] * right[0] + left[1] * right[2], left[0] * right[1] + left[1] * right[3], left[2] * right[0] + left[3] * right[2], left[2] * right[1] + left[3] * right[3], left[4] * right[0] + left[5] * right[2] + right[4], left[4] * right[1] + left[5] * right[3] + right[5]];
    }

    public static (double x, double y) Transform(double[] matrix, double x, double y)
    {
        return (matrix[0] * x + matrix[2] * y + matrix[4], matrix[1] * x + matrix[3] * y + matrix[5]);
    }

    /// <summary>
    /// When the normalized rotation is not 90, 180 or 270, the method only flips y against the
    /// height, e.g. (10, 20) with height 100 gives (10, 80).
    /// </summary>
    public static (double x, double y) RotatePoint(double x, double y, double width, double height, int rotation)
    {
        switch (NormalizeRotation(rotation))
        {
            case 90:
                return (y, x);
            case 180:
                return (width - x, y);
            case 270:
                return (height - y, width - x);
            default:
                return (x, height - y);
        }
    }

    private static int NormalizeRotation(int rotation)
    {
        return PdfTextExtractor.NormalizeRotation(rotation);
    }
}
