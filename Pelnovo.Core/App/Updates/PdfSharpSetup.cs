using System.Text;
using System.Threading;
using PdfSharp.Fonts;

namespace App.Updates;

/// <summary>
/// PDFsharp needs the .NET legacy code page provider to read documents whose text is in
/// GB2312 / Shift-JIS. The provider is registered once per process.
/// </summary>
internal static class PdfSharpSetup
{
    /// <summary>
    /// Holds 1 once the provider has been registered.
    /// </summary>
    private static int _registered;

    private static readonly object FontLock = new();

    internal static void RegisterCodePages()
    {
        // Exchange makes registration happen once even with concurrent callers.
        if (Interlocked.Exchange(ref _registered, 1) == 1) return;

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Registers the code pages and, once per process, gives PDFsharp a font resolver over the
    /// system font folders, so that text can be drawn on Windows and on Linux alike.
    /// </summary>
    internal static void EnsureFontResolver()
    {
        RegisterCodePages();
        lock (FontLock)
        {
            GlobalFontSettings.FontResolver ??= new SystemFontResolver();
        }
    }

    /// <summary>
    /// Maps a family name onto a font file of the system font folders by file name
    /// (Windows: arial.ttf/arialbd.ttf; Linux: DejaVuSans.ttf/DejaVuSans-Bold.ttf). Families that are
    /// not installed fall back to a sans, serif, mono or CJK face that is.
    /// </summary>
    private sealed class SystemFontResolver : IFontResolver
    {
        private static readonly string[] Sans = ["arial", "dejavusans", "liberationsans", "notosans"];
        private static readonly string[] Serif = ["times", "dejavuserif", "liberationserif", "notoserif"];
        private static readonly string[] Mono = ["cour", "dejavusansmono", "liberationmono", "notosansmono"];
        private static readonly string[] Cjk = ["simhei", "deng", "droidsansfallbackfull", "msyh", "simsun", "notosanscjk"];

        private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);

        public SystemFontResolver()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] folders = [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts",
                "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts")];
            foreach (var folder in folders.Where(f => f.Length > 0 && Directory.Exists(f)).Distinct())
                foreach (var file in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true }))
                    if (Path.GetExtension(file).ToLowerInvariant() is ".ttf" or ".otf" or ".ttc")
                        _files.TryAdd(Path.GetFileNameWithoutExtension(file).Replace(" ", ""), file);
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var key = familyName.Replace(" ", "").ToLowerInvariant();
            string[] family = key switch
            {
                _ when key.Contains("mono") || key.Contains("courier") || key.Contains("consolas") => Mono,
                _ when key.Contains("times") || key.Contains("serif") && !key.Contains("sans") || key.Contains("georgia") => Serif,
                _ when key.Any(c => c > 0x2E80) || Cjk.Any(key.StartsWith) || key.Contains("yahei") || key.Contains("droidsansfallback")
                    || key.Contains("song") || key.Contains("hei") || key.Contains("kai") || key.Contains("cjk") => Cjk,
                _ => Sans,
            };
            string[] styled = (isBold, isItalic) switch
            {
                (true, true) => ["bi", "z", "-bolditalic", "-boldoblique"],
                (true, false) => ["bd", "b", "-bold"],
                (false, true) => ["i", "-italic", "-oblique"],
                _ => ["", "-regular"],
            };
            foreach (var name in family.Prepend(key))
            {
                foreach (var suffix in styled)
                    if (_files.TryGetValue(name + suffix, out var path)) return new FontResolverInfo(path);
                foreach (var suffix in new[] { "", "-regular" })
                    if (_files.TryGetValue(name + suffix, out var path)) return new FontResolverInfo(path, isBold, isItalic);
            }
            var any = _files.Values.FirstOrDefault();
            return any is null ? null : new FontResolverInfo(any, isBold, isItalic);
        }

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}
