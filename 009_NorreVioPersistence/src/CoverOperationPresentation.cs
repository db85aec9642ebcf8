/*
 * Keeps presentation text beside command results in a side table, so For returns the attached text
 * or falls back to the raw detail.
 */
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;

namespace NorreVio.Persistence;

/// <summary>Attach presentation to a command result without exposing adapter state.</summary>
internal static class CoverOperationPresentation
{
    /// <summary>
    /// Keyed by result reference, and an entry lives only as long as its result does.
    /// </summary>
    private static readonly ConditionalWeakTable<CoverOperationResult, PresentationText> details = new();

    internal static CoverOperationResult Attach(CoverOperationResult result, PresentationText? text)
    {
        // Attaching to the same result twice throws, because the table rejects duplicate keys.
        if (result.Detail is not null && text is not null) details.Add(result, text);
        return result;
    }

    internal static CoverOperationResult Attach(CoverOperationResult result, string key, params object[] arguments)
        => Attach(result, result.Detail is null ? null : PresentationText.Text(key, result.Detail, arguments));

    internal static PresentationText? For(CoverOperationResult result)
        => result.Detail is null ? null
            : details.TryGetValue(result, out var text) ? text : PresentationText.Raw(result.Detail);
}
