/*
 * Converts each AppLanguage value to a short lowercase code for storage and to a name written in
 * that language for display, and parses codes back. RawValue and FromRawValue are exact inverses
 * for the six listed languages.
 */
namespace Taltenor.Core.Preferences;

public static class AppLanguageExtensions
{
    /// <summary>
    /// FromRawValue returns null rather than this value, so applying the fallback is left to the
    /// caller.
    /// </summary>
    public const AppLanguage Fallback = AppLanguage.En;

    public static string RawValue(this AppLanguage language) =>
        language switch
        {
            AppLanguage.En => "en",
            AppLanguage.De => "de",
            AppLanguage.Ru => "ru",
            AppLanguage.Es => "es",
            AppLanguage.It => "it",
            AppLanguage.Fr => "fr",
            _ => throw new ArgumentOutOfRangeException(nameof(language)),
        };

    /// <summary>
    /// Matching is exact and case-sensitive, so "EN", " en" or null all yield null.
    /// </summary>
    public static AppLanguage? FromRawValue(string? raw) =>
        raw switch
        {
            "en" => AppLanguage.En,
            "de" => AppLanguage.De,
            "ru" => AppLanguage.Ru,
            "es" => AppLanguage.Es,
            "it" => AppLanguage.It,
            "fr" => AppLanguage.Fr,
            _ => null,
        };

    public static string DisplayName(this AppLanguage language) =>
        language switch
        {
            AppLanguage.En => "English",
            AppLanguage.De => "Deutsch",
            AppLanguage.Ru => "\u0420\u0443\u0441\u0441\u043a\u0438\u0439",
            AppLanguage.Es => "Espa\u00f1ol",
            AppLanguage.It => "Italiano",
            AppLanguage.Fr => "Fran\u00e7ais",
            _ => throw new ArgumentOutOfRangeException(nameof(language)),
        };
}
