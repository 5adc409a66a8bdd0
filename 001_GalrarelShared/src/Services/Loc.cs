using System.Globalization;

namespace Galrarel.Shared.Services;

/// <summary>
/// UI text lookup. Each program hands in its own catalog, whose columns follow
/// <see cref="UiLanguage"/> order (En Ja Ko ZhHans ZhHant Fr De It Es).
/// </summary>
public static class Loc
{
    static Dictionary<string, string[]> _catalog = new();

    /// <summary>The language the texts are shown in; never "system", always a concrete one.</summary>
    public static UiLanguage Current { get; private set; } = UiLanguage.En;

    public static void UseCatalog(Dictionary<string, string[]> catalog) => _catalog = catalog;

    /// <summary>
    /// The text of <paramref name="key"/> in the current language. A missing or empty column falls
    /// back to English, and a key the catalog lacks comes back as itself.
    /// </summary>
    public static string T(string key)
    {
        if (!_catalog.TryGetValue(key, out var row) || row.Length == 0)
            return key;
        var i = (int)Current;
        return i < row.Length && !string.IsNullOrEmpty(row[i]) ? row[i] : row[0];
    }

    public static string Tf(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// Selects the language from a settings code: "zh" is Simplified and "zh-TW" Traditional
    /// Chinese; "", null or an unknown code follows the Windows display language.
    /// </summary>
    public static void Apply(string? code) => Current = Resolve(code, CultureInfo.CurrentUICulture);

    internal static UiLanguage Resolve(string? code, CultureInfo ui)
    {
        switch ((code ?? "").Trim().ToLowerInvariant())
        {
            case "en": return UiLanguage.En;
            case "ja": return UiLanguage.Ja;
            case "ko": return UiLanguage.Ko;
            case "zh": return UiLanguage.ZhHans;
            case "zh-tw": return UiLanguage.ZhHant;
            case "fr": return UiLanguage.Fr;
            case "de": return UiLanguage.De;
            case "it": return UiLanguage.It;
            case "es": return UiLanguage.Es;
        }
        var name = ui.Name;
        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            var traditional = name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("-TW", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("-HK", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("-MO", StringComparison.OrdinalIgnoreCase);
            return traditional ? UiLanguage.ZhHant : UiLanguage.ZhHans;
        }
        return ui.TwoLetterISOLanguageName.ToLowerInvariant() switch
        {
            "ja" => UiLanguage.Ja,
            "ko" => UiLanguage.Ko,
            "fr" => UiLanguage.Fr,
            "de" => UiLanguage.De,
            "it" => UiLanguage.It,
            "es" => UiLanguage.Es,
            _ => UiLanguage.En,
        };
    }
}
