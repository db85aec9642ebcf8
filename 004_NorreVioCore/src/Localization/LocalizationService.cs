/*
 * Serves UI text from the resolved language's string table, falling back to the canonical table
 * and then to the key itself. The shared Current instance backs ShellText, LocalizedMessage and
 * UserMessage. ApplyPreference swaps the table and culture and raises change notifications so
 * bindings read their values again.
 */
using System.ComponentModel;
using System.Globalization;

namespace NorreVio.Localization;

public sealed class LocalizationService : INotifyPropertyChanged
{
    public static LocalizationService Current { get; } = new();

    /// <summary>
    /// Starts on the canonical table, and the constructor sets the matching language and culture,
    /// so a new instance uses English until ApplyPreference runs.
    /// </summary>
    private StringTable table = StringTable.For(LanguageCatalog.Canonical);

    public LocalizationService()
    {
        CurrentLanguage = LanguageCatalog.Canonical;
        Culture = CultureInfo.GetCultureInfo(CurrentLanguage);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CurrentLanguage { get; private set; }
    public CultureInfo Culture { get; private set; }
    public bool IsRightToLeft { get; private set; }
    public long Revision { get; private set; }

    public string this[string key] => Text(key);

    public static string ShellText(string key) => Current.Text(key);

    /// <summary>
    /// Revision rises by one on every call, even when the language stays the same; "Item[]" is the
    /// property name that tells bindings every indexer value may have changed.
    /// </summary>
    public void ApplyPreference(string? preference)
    {
        var code = LanguageCatalog.Resolve(preference);
        table = StringTable.For(code);
        CurrentLanguage = code;
        Culture = CultureInfo.GetCultureInfo(code);
        IsRightToLeft = Culture.TextInfo.IsRightToLeft;
        Revision++;
        Raise("Item[]");
        Raise(nameof(Revision));
        Raise(nameof(Culture));
        Raise(nameof(IsRightToLeft));
    }

    public string Text(string key, params object?[] args)
        => Lookup(key) is { } entry ? Format(entry.Other, args) : key;

    public string TextOrCanonical(string key, string canonical, params object?[] args)
        => Lookup(key) is { } entry ? Format(entry.Other, args) : canonical;

    public string Count(string key, long count, params object?[] args)
    {
        if (Lookup(key) is not { } entry) return key;
        // The count becomes argument {0} and the caller's arguments move up by one. The One
        // template is used only when the count is exactly 1 and One is defined, so "{0} file" with
        // count 1 gives "1 file".
        var template = count == 1 && entry.One is not null ? entry.One : entry.Other;
        return Format(template, [count, .. args]);
    }

    /// <summary>
    /// A key missing from the current table is looked up in the canonical table; the result is null
    /// only when both lack it.
    /// </summary>
    private StringTable.Entry? Lookup(string key)
        => table.Find(key) ?? StringTable.For(LanguageCatalog.Canonical).Find(key);

    private string Format(string template, object?[] args)
    {
        // Without arguments the template is returned as stored, so escaped braces such as {{ stay
        // doubled.
        if (args is not { Length: > 0 }) return template;
        var rendered = new object?[args.Length];
        for (var i = 0; i < args.Length; i++)
        {
            // Nested LocalizedMessage and LocalizedCountMessage arguments are rendered first,
            // recursively, in the current language.
            rendered[i] = args[i] switch
            {
                LocalizedMessage message => Text(message.Key, message.Arguments),
                LocalizedCountMessage message => Count(message.Key, message.Count, message.Arguments),
                var value => value,
            };
        }
        // Values are formatted with the active culture; a template that needs more placeholders
        // than there are arguments makes string.Format throw FormatException.
        return string.Format(Culture, template, rendered);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
