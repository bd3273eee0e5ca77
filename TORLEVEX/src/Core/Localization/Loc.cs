namespace TORLEVEX.Core.Localization;

/// <summary>
/// Tiny i18n shim for the engine library.
///
/// Resolution order for a literal:
///   1. Existing per-language <c>Strings.Table</c> entry (highest priority).
///   2. <see cref="Translator"/> on the configured language (covers the long tail).
/// </summary>
public static class Loc
{
    public sealed record LanguageInfo(string Code, string Name);

    /// <summary>The set of supported languages. Order = display order in a picker.</summary>
    public static readonly IReadOnlyList<LanguageInfo> Languages = new[]
    {
        new LanguageInfo("en", "English"),
        new LanguageInfo("tr", "Türkçe"),
        new LanguageInfo("de", "Deutsch"),
        new LanguageInfo("bg", "Български"),
    };

    private static string _lang = "en";

    public static string Lang
    {
        get => _lang;
        // Unknown codes fall back to English, so _lang always holds a Languages code.
        set => _lang = Languages.Any(l => l.Code == value) ? value : "en";
    }

    public static bool IsEnglish => _lang == "en";

    /// <summary>
    /// Normalizes a persisted language value to a <see cref="Languages"/> entry
    /// code. Matches either the code or the display name (e.g. <c>"English"</c> /
    /// <c>"Türkçe"</c>), then the first two letters. Unknown or empty values fall
    /// back to English.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "en";
        }

        var trimmed = value.Trim();
        foreach (var lang in Languages)
        {
            if (string.Equals(lang.Code, trimmed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(lang.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return lang.Code;
            }
        }

        // Fallback on the first two letters, so "de-DE" becomes "de" and "EN_us" becomes "en". A
        // one-letter value stays as it is, fails the lookup and yields English.
        var twoLetter = trimmed.Length >= 2
            ? trimmed[..2].ToLowerInvariant()
            : trimmed.ToLowerInvariant();
        if (!Languages.Any(l => l.Code == twoLetter))
        {
            return "en";
        }

        return twoLetter;
    }

    /// <summary>
    /// Translates the Turkish source literal <paramref name="tr"/> to the current
    /// language. <c>Strings.Table</c> entries win over the translator.
    /// </summary>
    public static string T(string tr)
    {
        // Turkish is the source language, so its literals return unchanged without a table lookup.
        if (_lang == "tr" || string.IsNullOrEmpty(tr))
        {
            return tr;
        }

        // Strings.Table maps a Turkish literal to its English text. Without an entry, the Turkish
        // literal itself is used both as the English result and as the translator input.
        string? hand = Strings.Table.TryGetValue(tr, out var hit) ? hit : null;
        var en = hand ?? tr;

        if (_lang == "en")
        {
            return en;
        }

        // Other languages are translated from the English text, not from the Turkish source.
        return Auto(en);
    }

    /// <summary>
    /// Formats the translated Turkish literal with <paramref name="args"/>. The lookup
    /// table holds Turkish keys with `{0}` / `{1}` placeholders (e.g.
    /// "{0} satır analiz edildi").
    /// </summary>
    public static string T(string tr, params object[] args)
    {
        var translated = T(tr);
        // Formatting runs after translation, so the translated text must keep valid placeholders
        // for the given args, or string.Format throws FormatException.
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, translated, args);
    }

    /// <summary>
    /// English-source translation for code sites that bypass <see cref="T(string)"/>.
    /// </summary>
    public static string X(string en) => Auto(en);

    /// <summary>
    /// English-format string with placeholders, translated for the current language.
    /// </summary>
    public static string F(string en, params object[] args)
    {
        var translated = Auto(en);
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, translated, args);
    }

    /// <summary>
    /// Translates a runtime-supplied English string via <see cref="Translator"/>.
    /// Returns the input unchanged when the current language is English.
    /// </summary>
    public static string Auto(string en)
    {
        if (_lang == "en" || string.IsNullOrEmpty(en))
        {
            return en;
        }

        return Translator.Translate(_lang, en);
    }
}
