/*
 * Replaces sensitive substrings in log text with fixed placeholders. It runs six generated regexes
 * in a fixed order, each on the previous result, and returns an empty string for null or empty
 * input.
 */
using System.Text.RegularExpressions;

namespace Pelnovo.Support;

/// <summary>
/// 把日志文本里的路径、邮箱、授权码、长哈希与文件名替换成占位符。
/// </summary>
internal static partial class SensitiveDataRedactor
{
    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Paths go first so a whole path, file name included, becomes <path> before the file-name
        // rule runs. Placeholders contain no dot, so later rules leave them alone.
        var result = WindowsPathRegex().Replace(text, "<path>");
        result = BackslashPathRegex().Replace(result, "<path>");
        result = EmailRegex().Replace(result, "<email>");
        // Licence keys are replaced before the hex rule runs, so a key that contains a long hex
        // run is labelled <license>.
        result = DskKeyRegex().Replace(result, "<license>");
        result = HexHashRegex().Replace(result, "<hash>");
        result = FileNameRegex().Replace(result, "<file>");
        return result;
    }

    [GeneratedRegex("[A-Za-z]:[\\\\/][^\\s\"'<>,;|]*")]
    private static partial Regex WindowsPathRegex();

    [GeneratedRegex("\\\\\\\\[^\\s\"'<>,;|]+")]
    private static partial Regex BackslashPathRegex();

    [GeneratedRegex("[A-Za-z0-9._%+\\-]+@[A-Za-z0-9\\-]+(?:\\.[A-Za-z0-9\\-]+)+")]
    private static partial Regex EmailRegex();

    [GeneratedRegex("DSK[0-9]:[A-Za-z0-9+/=._\\-]{12,}")]
    private static partial Regex DskKeyRegex();

    [GeneratedRegex("\\b[0-9A-Fa-f]{32,}\\b")]
    private static partial Regex HexHashRegex();

    [GeneratedRegex("[^\\s\"'<>\\\\/:]{1,160}\\.(?:pdf|docx?|xlsx?|pptx?|txt|csv|tsv|png|jpe?g|tiff?|bmp|zip|rar|7z|json|xml|html?|md)\\b", RegexOptions.IgnoreCase)]
    private static partial Regex FileNameRegex();
}
