/*
 * Two small helpers: one creates the parent directory of a file path if it has one, the other
 * writes bytes as uppercase hex inside angle brackets.
 */
using System.Text;

namespace App.Updates;

internal static class PdfFileHelper
{
    public static void EnsureDirectory(string path)
    {
        string directoryName = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
    }

    /// <summary>
    /// Example: bytes 0x0A, 0xFF give the ASCII bytes of "&lt;0AFF&gt;"; an empty array gives
    /// "&lt;&gt;".
    /// </summary>
    public static byte[] ToAngleHexBytes(byte[] bytes)
    {
        StringBuilder sb = new StringBuilder(bytes.Length * 2 + 2);
        sb.Append('<');
        foreach (byte value in bytes)
        {
            sb.Append(value.ToString("X2"));
        }
        sb.Append('>');
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
