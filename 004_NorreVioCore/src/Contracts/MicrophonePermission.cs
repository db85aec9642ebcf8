/*
 * Result of a microphone permission check, with a reason and optional display text.
 */
namespace NorreVio.Core.Contracts;

public sealed record MicrophonePermission(bool Allowed, string Reason)
{
    public PresentationText Display { get; init; }
}
