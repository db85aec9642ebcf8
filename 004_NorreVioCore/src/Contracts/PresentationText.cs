/*
 * Records describing text to present: keyed text with canonical fallback and arguments, a
 * separator-joined sequence, and a length-capped value.
 */
namespace NorreVio.Core.Contracts;

using System.Collections.Immutable;

public sealed record PresentationText(
    string Key,
    string Canonical,
    ImmutableArray<object> Arguments)
{
    public string DefinitionFingerprint { get; init; }

    public static PresentationText Raw(string canonical) =>
        new(null, canonical, ImmutableArray<object>.Empty);

    /// <summary>
    /// Copies the arguments, so later edits to the caller's array leave the stored text unchanged.
    /// </summary>
    public static PresentationText Text(string key, string canonical, params object[] arguments) =>
        new(key, canonical, arguments.ToArray().ToImmutableArray());
}

public sealed record PresentationTextSequence(string Separator, ImmutableArray<object> Values);

public sealed record PresentationTextLimit(int MaximumLength, PresentationText Value);
