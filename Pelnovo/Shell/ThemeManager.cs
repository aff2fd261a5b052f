using System;
using System.Windows;

namespace Shell;

/// <summary>
/// Swaps the active palette by replacing the runtime palette ResourceDictionary in
/// <c>Application.Current.Resources.MergedDictionaries</c>.
///
/// Controls that reference palette brushes through <c>DynamicResource</c> pick up
/// the new palette after the swap. The palette dictionary is located by its
/// '<c>Palette.</c>'-prefixed file name.
/// </summary>
public static class ThemeManager
{
    private const string LightDictionaryUri = "Themes/Palette.Light.xaml";
    private const string DarkDictionaryUri = "Themes/Palette.Dark.xaml";

    /// <summary>The palette currently applied. Defaults to <see cref="AppTheme.Light"/>.</summary>
    public static AppTheme Current { get; private set; } = AppTheme.Light;

    /// <summary>Raised after the palette has been swapped.</summary>
    public static event Action<AppTheme>? ThemeChanged;

    /// <summary>Replaces the active palette with the one for <paramref name="theme"/>.</summary>
    public static void ApplyTheme(AppTheme theme)
    {
        // Null when there is no running Application; the theme is then left unchanged and no event
        // fires.
        var merged = Application.Current?.Resources.MergedDictionaries;
        if (merged is null)
        {
            return;
        }

        var uri = theme == AppTheme.Dark
            ? DarkDictionaryUri
            : LightDictionaryUri;

        var dictionary = new ResourceDictionary
        {
            Source = new Uri(uri, UriKind.Relative),
        };

        // Finds the first merged dictionary whose file name starts with "Palette.", whatever its
        // folder.
        var index = FindPaletteIndex(merged);

        // Replace in place so the palette slot keeps its merged-dictionary ordering
        if (index >= 0)
        {
            merged.RemoveAt(index);
            merged.Insert(index, dictionary);
        }
        else
        {
            // No palette in the merged list yet — insert it at the first slot
            merged.Insert(0, dictionary);
        }

        Current = theme;
        ThemeChanged?.Invoke(theme);
    }

    /// <summary>Toggles between Light and Dark palettes. Returns the new theme.</summary>
    public static AppTheme ToggleTheme()
    {
        // Any value other than Dark switches to Dark.
        var next = Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
        ApplyTheme(next);
        return next;
    }

    /// <summary>Parses a theme code leniently: anything unrecognized falls back to light.</summary>
    public static AppTheme ParseTheme(string? code)
    {
        // Only "Dark", in any case, gives Dark; null and unknown codes give Light.
        if (string.Equals(code, "Dark", StringComparison.OrdinalIgnoreCase))
        {
            return AppTheme.Dark;
        }

        return AppTheme.Light;
    }

    private static int FindPaletteIndex(IList<ResourceDictionary> merged)
    {
        for (var i = 0; i < merged.Count; i++)
        {
            // Dictionaries without a Source, such as inline ones, cannot match and are skipped.
            var source = merged[i].Source?.OriginalString;
            if (string.IsNullOrEmpty(source))
            {
                continue;
            }

            // Normalize separators so '\' and '/' compare alike. Match the
            // leading 'Palette.' token of the theme dictionary only.
            var normalized = source.Replace('\\', '/');
            var lastSlash = normalized.LastIndexOf('/');
            var fileName = lastSlash >= 0
                ? normalized[(lastSlash + 1)..]
                : normalized;

            if (fileName.StartsWith("Palette.", StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }
}
