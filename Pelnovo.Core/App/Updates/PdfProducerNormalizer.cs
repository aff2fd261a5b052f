using System.Text;
using System.Text.RegularExpressions;

namespace App.Updates;

/// <summary>PDFsharp 在文档 Info 的 Producer 里写的水印，保存后覆盖掉。</summary>
internal static class PdfProducerNormalizer
{
    /// <summary>
    /// Matches the PDFsharp producer prefix ("PDFsharp 6.2.4", with or without its site marker in
    /// parentheses), plus any trailing whitespace, so only the text after it is kept.
    /// </summary>
    private static readonly Regex PDFSHARP = new Regex(@"^PDFsharp \d[\d.]*( \(www\.pdfsharp\.com\))?\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private const string Pelnovo = "Pelnovo";

    public static void Normalize(string path)
    {
        var bytes = File.ReadAllBytes(path);

        // A file with no /Producer string literal is left unchanged; only the first occurrence is
        // rewritten.
        int valueStart = IndexOfProducerValue(bytes);
        if (valueStart < 0) return;

        int close = FindClosingParen(bytes, valueStart);
        if (close < 0) return;

        int length = close - valueStart;
        if (length <= 0) return;

        var sb = new StringBuilder(length);
        // Each raw byte becomes one char, so the span is read as Latin-1 style text and its length
        // equals the byte count.
        for (int i = 0; i < length; i++) sb.Append((char)bytes[valueStart + i]);
        string old = Unescape(sb.ToString());
        string cleaned = Clean(old);

        // Skipping an unchanged value avoids rewriting the file at all.
        if (cleaned == old) return;

        // Escaped again as a string literal, and padded with trailing spaces so the string keeps its
        // byte length and no offset in the file moves
        string replacement = cleaned.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").PadRight(length);

        // Latin-1 writes each char back as the byte it was read from. PDFsharp escapes every
        // parenthesis and backslash it writes, so the escaped text stays within the span.
        var repBytes = Encoding.Latin1.GetBytes(replacement);
        for (int i = 0; i < length; i++) bytes[valueStart + i] = repBytes[i];

        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Returns the text after the PDFsharp prefix, unwraps an "(Original: ...)" wrapper, and falls
    /// back to Pelnovo when nothing remains.
    /// </summary>
    private static string Clean(string value)
    {
        var match = PDFSHARP.Match(value);
        if (!match.Success) return value;

        var rest = value.Substring(match.Length).Trim();
        if (rest.StartsWith("(Original:", StringComparison.Ordinal))
        {
            var inner = rest.Substring("(Original:".Length).Trim();
            if (inner.EndsWith(")")) inner = inner.Substring(0, inner.Length - 1).Trim();
            return string.IsNullOrWhiteSpace(inner) ? Pelnovo : inner;
        }

        return string.IsNullOrWhiteSpace(rest) ? Pelnovo : rest;
    }

    /// <summary>
    /// Only the \( \) and \\ escapes are undone; octal and other escapes stay as written.
    /// </summary>
    private static string Unescape(string value)
    {
        if (value.IndexOf('\\') < 0) return value;

        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                char next = value[i + 1];
                if (next == '(' || next == ')' || next == '\\') { sb.Append(next); i++; continue; }
            }
            sb.Append(value[i]);
        }

        return sb.ToString();
    }

    private static int IndexOfProducerValue(byte[] bytes)
    {
        // The +1 keeps room for at least one byte after the key.
        for (int i = 0; i + "/Producer".Length + 1 <= bytes.Length; i++)
        {
            if (!StartsAt(bytes, i, "/Producer")) continue;
            int p = i + "/Producer".Length;
            while (p < bytes.Length && (bytes[p] == ' ' || bytes[p] == '\t')) p++;
            if (p < bytes.Length && bytes[p] == '(') return p + 1;
        }
        return -1;
    }

    private static bool StartsAt(byte[] bytes, int start, string token)
    {
        for (int j = 0; j < token.Length; j++)
            if (bytes[start + j] != (byte)token[j]) return false;
        return true;
    }

    private static int FindClosingParen(byte[] bytes, int start)
    {
        // Depth starts at 1 because the opening parenthesis lies just before start.
        int depth = 1;
        for (int i = start; i < bytes.Length; i++)
        {
            // An escaped byte is skipped so \( and \) do not change the nesting depth.
            if (bytes[i] == '\\') { i++; continue; }
            if (bytes[i] == '(') depth++;
            else if (bytes[i] == ')')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }
}
