/*
 * Defers lookup: ToString resolves the key against LocalizationService.Current at call time, so
 * the text follows later language changes.
 */
namespace NorreVio.Localization;

public sealed record LocalizedMessage(string Key, params object?[] Arguments)
{
    public override string ToString() => LocalizationService.Current.Text(Key, Arguments);
}

public sealed record LocalizedCountMessage(string Key, long Count, params object?[] Arguments)
{
    public override string ToString() => LocalizationService.Current.Count(Key, Count, Arguments);
}
