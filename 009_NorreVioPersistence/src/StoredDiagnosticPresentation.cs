using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorreVio.Core.Contracts;

namespace NorreVio.Persistence;

/// <summary>
/// Keeps the presentation text of stored import diagnostics and receipts: carried across the stored form in memory,
/// written beside it as bounded JSON nodes, and read back when the node is intact.
/// </summary>
internal static class StoredDiagnosticPresentation
{
    private const int MaximumDepth = 16;
    private const int MaximumNodes = 4096;
    private static readonly ConditionalWeakTable<StoredImportDiagnostic, PresentationText> carried = new();
    private static int dropped;

    /// <summary>How many presentations could not be kept; their canonical text stands in for them.</summary>
    internal static int Dropped => Volatile.Read(ref dropped);

    internal static void Report() => Interlocked.Increment(ref dropped);

    internal static StoredImportDiagnostic Carry(ImportDiagnostic diagnostic, StoredImportDiagnostic stored)
    {
        if (PortabilityResultPresentation.TryFor(diagnostic, out var text)) carried.AddOrUpdate(stored, text);
        return stored;
    }

    internal static ImportDiagnostic Restore(StoredImportDiagnostic stored, ImportDiagnostic diagnostic) =>
        carried.TryGetValue(stored, out var text) ? PortabilityResultPresentation.Diagnostic(diagnostic, text) : diagnostic;

    /// <summary>One node per stored diagnostic, in order; null where a diagnostic carries no presentation.</summary>
    internal static JsonNode Encode(StoredImportCandidate record)
    {
        var budget = 0;
        var nodes = new JsonArray();
        foreach (var diagnostic in record.Diagnostics)
            nodes.Add(carried.TryGetValue(diagnostic, out var text) ? EncodeNode(text, 0, ref budget) : null);
        return nodes;
    }

    /// <summary>Reattaches the presentations <see cref="Encode"/> wrote to the diagnostics they belong to.</summary>
    internal static void Decode(StoredImportCandidate record)
    {
        if (record.DiagnosticPresentation is not { ValueKind: JsonValueKind.Array } nodes) return;
        try
        {
            if (nodes.GetArrayLength() != record.Diagnostics.Length) throw new FormatException("Presentation count differs from diagnostics.");
            var budget = 0;
            var index = 0;
            foreach (var node in nodes.EnumerateArray())
            {
                var diagnostic = record.Diagnostics[index++];
                if (node.ValueKind == JsonValueKind.Null) continue;
                if (DecodeNode(node, 0, ref budget) is PresentationText text && text.Canonical == diagnostic.Detail)
                    carried.AddOrUpdate(diagnostic, text);
                else Report();
            }
        }
        catch (Exception error) when (error is InvalidOperationException or KeyNotFoundException or FormatException or
                                          ArgumentException or OverflowException)
        {
            Report();
        }
    }

    internal static JsonNode? EncodeNode(object? value, int depth, ref int budget)
    {
        if (depth > MaximumDepth || ++budget > MaximumNodes) throw new InvalidOperationException("Presentation exceeds its stored bounds.");
        switch (value)
        {
            case null: return null;
            case string text: return JsonValue.Create(text);
            case bool flag: return JsonValue.Create(flag);
            case int or long or short or byte or uint or ushort: return JsonValue.Create(Convert.ToInt64(value));
            case float or double or decimal: return JsonValue.Create(Convert.ToDouble(value));
            case PresentationText text:
            {
                var arguments = new JsonArray();
                foreach (var argument in text.Arguments.IsDefault ? [] : text.Arguments) arguments.Add(EncodeNode(argument, depth + 1, ref budget));
                return new JsonObject { ["key"] = text.Key, ["canonical"] = text.Canonical, ["arguments"] = arguments };
            }
            case PresentationTextSequence sequence:
            {
                var values = new JsonArray();
                foreach (var item in sequence.Values) values.Add(EncodeNode(item, depth + 1, ref budget));
                return new JsonObject { ["separator"] = sequence.Separator, ["values"] = values };
            }
            case PresentationTextLimit limit:
                return new JsonObject { ["maximumLength"] = limit.MaximumLength, ["value"] = EncodeNode(limit.Value, depth + 1, ref budget) };
            default:
                throw new ArgumentException("Unsupported presentation argument: " + value.GetType().Name);
        }
    }

    internal static object? DecodeNode(JsonElement value, int depth, ref int budget)
    {
        if (depth > MaximumDepth || ++budget > MaximumNodes) throw new InvalidOperationException("Presentation exceeds its stored bounds.");
        switch (value.ValueKind)
        {
            case JsonValueKind.Null: return null;
            case JsonValueKind.String: return value.GetString();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Number: return value.TryGetInt64(out var whole) ? whole : value.GetDouble();
            case JsonValueKind.Object when value.TryGetProperty("canonical", out var canonical):
            {
                var arguments = new List<object>();
                foreach (var argument in value.GetProperty("arguments").EnumerateArray())
                    arguments.Add(DecodeNode(argument, depth + 1, ref budget)!);
                var key = value.GetProperty("key");
                return key.ValueKind == JsonValueKind.Null
                    ? PresentationText.Raw(canonical.GetString()!) with { Arguments = [.. arguments] }
                    : PresentationText.Text(key.GetString()!, canonical.GetString()!, [.. arguments]);
            }
            case JsonValueKind.Object when value.TryGetProperty("separator", out var separator):
            {
                var values = ImmutableArray.CreateBuilder<object>();
                foreach (var item in value.GetProperty("values").EnumerateArray()) values.Add(DecodeNode(item, depth + 1, ref budget)!);
                return new PresentationTextSequence(separator.GetString()!, values.ToImmutable());
            }
            case JsonValueKind.Object when value.TryGetProperty("maximumLength", out var maximum):
                return new PresentationTextLimit(maximum.GetInt32(),
                    DecodeNode(value.GetProperty("value"), depth + 1, ref budget) as PresentationText ?? throw new FormatException("A limited presentation needs a text."));
            default:
                throw new FormatException("Unsupported stored presentation node.");
        }
    }
}
