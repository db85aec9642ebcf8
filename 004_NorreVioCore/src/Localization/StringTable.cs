/*
 * Loads each language's string table from an embedded JSON resource and caches one table per code
 * for the life of the process.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace NorreVio.Localization;

internal sealed class StringTable
{
    private static readonly ConcurrentDictionary<string, StringTable> tables = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Entry> entries;

    private StringTable(Dictionary<string, Entry> entries) => this.entries = entries;

    internal sealed record Entry(string Other, string? One);

    /// <summary>
    /// Under concurrent first use GetOrAdd may run Load more than once, but only one table per code
    /// is kept.
    /// </summary>
    internal static StringTable For(string code) => tables.GetOrAdd(code, Load);

    internal Entry? Find(string key) => entries.GetValueOrDefault(key);

    private static StringTable Load(string code)
    {
        var entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        using var stream = typeof(StringTable).Assembly.GetManifestResourceStream($"NorreVio.Localization.Strings.{code}.json");
        // A missing resource gives an empty table, which is also cached, so every lookup for that
        // code falls back.
        if (stream is null) return new(entries);
        using var document = JsonDocument.Parse(stream);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // A string value is the Other form; an object must hold "other" and may hold "one".
            // When a name repeats, the last value wins.
            entries[property.Name] = property.Value.ValueKind == JsonValueKind.Object
                ? new(property.Value.GetProperty("other").GetString()!, property.Value.TryGetProperty("one", out var one) ? one.GetString() : null)
                : new(property.Value.GetString()!, null);
        }
        return new(entries);
    }
}
