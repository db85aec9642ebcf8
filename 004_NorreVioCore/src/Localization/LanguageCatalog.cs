/*
 * Lists the UI languages, holding only the canonical English entry, and resolves a language
 * preference to one of their codes.
 */
using System.Globalization;

namespace NorreVio.Localization;

public sealed record LanguageDefinition(string Code, string NativeName, string Flag);

public static class LanguageCatalog
{
    internal const string Canonical = "en";

    public static IReadOnlyList<LanguageDefinition> Languages { get; } =
    [
        new(Canonical, "English", "gb"),
    ];

    /// <summary>
    /// An exact, case-sensitive match on the preference wins. Otherwise the UI culture and its
    /// parents are tried without regard to case, so en-GB falls back to en, and anything still
    /// unmatched gets Canonical.
    /// </summary>
    public static string Resolve(string? preference)
    {
        if (Languages.Any(l => l.Code == preference)) return preference!;
        for (var culture = CultureInfo.CurrentUICulture; !Equals(culture, CultureInfo.InvariantCulture); culture = culture.Parent)
        {
            if (Languages.FirstOrDefault(l => string.Equals(l.Code, culture.Name, StringComparison.OrdinalIgnoreCase)) is { } match)
                return match.Code;
        }
        return Canonical;
    }
}
