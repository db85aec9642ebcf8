using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Immutable, opaque identity of an input context.
/// </summary>
public sealed class InputContextToken
{
    public Guid Identity { get; } = Guid.NewGuid();
    internal InputContextToken() { }
}

/// <summary>
/// Relevance of an input within a context. The opaque token is session-only.
/// </summary>
public sealed record InputRelevance(
    InputContextToken Context, int Primary, Modifiers Modifiers, bool InteractionOnly);
