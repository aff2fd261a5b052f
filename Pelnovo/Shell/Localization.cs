using System;
using System.Windows;

namespace Shell;

/// <summary>
/// Swaps the active UI language by replacing the localized resource dictionary
/// in <c>Application.Current.Resources.MergedDictionaries</c>.
///
/// The '<c>Lang.</c>'-prefixed dictionary is located by file name so repeated switches
/// replace it in place (keeping its ordering position).
///
/// Raises <see cref="LanguageChanged"/> after a successful swap.
/// </summary>
public static class Localization
{
    private const string ChineseDictionaryUri = "Locales/Lang.zh-CN.xaml";
    private const string EnglishDictionaryUri = "Locales/Lang.en-US.xaml";

    /// <summary>The language currently applied. Defaults to <see cref="AppLanguage.ZhCN"/>.</summary>
    public static AppLanguage Current { get; private set; } = AppLanguage.ZhCN;

    /// <summary>Raised after the language has been switched.</summary>
    public static event Action<AppLanguage>? LanguageChanged;

    /// <summary>Replaces the active localized dictionary with the one for <paramref name="language"/>.</summary>
    public static void ApplyLanguage(AppLanguage language)
    {
        // Null when there is no running Application; the call then does nothing, and Current and
        // the event stay unchanged.
        var merged = Application.Current?.Resources.MergedDictionaries;
        if (merged is null)
        {
            return;
        }

        // Every value other than EnUs loads the Chinese dictionary.
        var uri = language == AppLanguage.EnUs
            ? EnglishDictionaryUri
            : ChineseDictionaryUri;

        var dictionary = new ResourceDictionary
        {
            Source = new Uri(uri, UriKind.Relative),
        };

        // Finds the first merged dictionary whose file name starts with "Lang.", whatever its
        // folder.
        var index = FindLocalizedDictionaryIndex(merged);

        // Replace in place so the localized entry keeps its ordering slot
        if (index >= 0)
        {
            merged.RemoveAt(index);
            merged.Insert(index, dictionary);
        }
        else
        {
            // With no localized dictionary yet, it is appended last, so its keys take precedence
            // over earlier dictionaries.
            merged.Add(dictionary);
        }

        Current = language;
        LanguageChanged?.Invoke(language);
    }

    /// <summary>Toggles between zh-CN and en-US. Returns the new language.</summary>
    public static AppLanguage ToggleLanguage()
    {
        // Flips from the recorded Current, so a skipped apply with no Application leaves the next
        // toggle choosing the same target.
        var next = Current == AppLanguage.ZhCN ? AppLanguage.EnUs : AppLanguage.ZhCN;
        ApplyLanguage(next);
        return next;
    }

    /// <summary>
    /// Parses a culture code leniently: anything unrecognized falls back to
    /// <see cref="AppLanguage.ZhCN"/>.
    /// </summary>
    public static AppLanguage ParseLanguage(string? code)
    {
        // Accepts both the culture code and the enum name, ignoring case; null or anything else
        // gives ZhCN.
        if (string.Equals(code, "en-US", StringComparison.OrdinalIgnoreCase)
            || string.Equals(code, "EnUs", StringComparison.OrdinalIgnoreCase))
        {
            return AppLanguage.EnUs;
        }

        return AppLanguage.ZhCN;
    }

    /// <summary>Serializes a language to its IETF culture code.</summary>
    public static string GetCultureName(AppLanguage language) =>
        language == AppLanguage.EnUs ? "en-US" : "zh-CN";

    /// <summary>
    /// Resolves a localized string by resource key from the application
    /// resources. Falls back to the key itself when the key is missing so the
    /// UI never shows a blank label.
    /// </summary>
    public static string Localize(string key)
    {
        var value = Application.Current?.TryFindResource(key) as string;
        // An empty string or a non-string resource also falls back to the key.
        return string.IsNullOrEmpty(value) ? key : value;
    }

    /// <summary>
    /// Resolves a localized format template and applies it to the supplied
    /// arguments under the current culture.
    ///
    /// On a format mismatch (e.g. a translator changed the placeholder
    /// count) the raw template is returned so the UI degrades gracefully
    /// rather than throwing.
    /// </summary>
    public static string LocalizeFormat(string key, params object[] args)
    {
        var template = Localize(key);
        try
        {
            // With no template found, the key itself is used as the format string.
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                template,
                args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    private static int FindLocalizedDictionaryIndex(IList<ResourceDictionary> merged)
    {
        for (var i = 0; i < merged.Count; i++)
        {
            // Dictionaries with no Source, such as inline ones, are skipped.
            var source = merged[i].Source?.OriginalString;
            if (string.IsNullOrEmpty(source))
            {
                continue;
            }

            // Normalize separators so '\' and '/' compare alike
            var normalized = source.Replace('\\', '/');
            var lastSlash = normalized.LastIndexOf('/');
            // With no slash the whole string is the file name, e.g. "Lang.en-US.xaml".
            var fileName = lastSlash >= 0
                ? normalized[(lastSlash + 1)..]
                : normalized;

            // Match the leading 'Lang.' token of the localized dictionary only
            if (fileName.StartsWith("Lang.", StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }
}
