using System.Runtime.CompilerServices;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// A string task may carry a presentation value for its exact completed string payload. The
/// map stores the value itself, with no cleanup obligation. Unknown payloads remain raw text.
/// </summary>
public static class StringTaskPresentation
{
    private static readonly ConditionalWeakTable<Task<string?>, Source> values = new();

    public static Task<string?> Attach(Task<string?> result, Source source)
    {
        if (!result.IsCompletedSuccessfully || result.Result is not null)
            values.Add(result, source);
        return result;
    }

    /// <summary>Unknown or abandoned payloads remain raw text.</summary>
    public static PresentationText? For(Task<string?> result)
    {
        if (!result.IsCompletedSuccessfully || result.Result is not { } text)
            return null;
        return values.TryGetValue(result, out var source)
            && source.Value is { } value
            && value.Canonical == text
                ? value
                : PresentationText.Raw(text);
    }

    public sealed class Source
    {
        public PresentationText? Value;
    }
}
