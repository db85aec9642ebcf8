/*
 * Links review presentation text to microphone review members through a weak side table. Text can
 * be carried from one member to a copy of it. A lookup with no entry falls back to raw text built
 * from the member's own fields. Such misses are counted, and a warning is traced the first time.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace NorreVio.Core.Contracts;


public sealed record MicrophoneReviewPresentation(
    PresentationText Change,
    PresentationText Preservation,
    PresentationText Activation,
    PresentationText Restoration,
    PresentationText RecoveryConsequence)
{
    /// <summary>
    /// Keyed by member reference, not value equality, so copies need Carry to keep their text.
    /// </summary>
    private static readonly ConditionalWeakTable<MicrophoneReviewMember, MicrophoneReviewPresentation> values = [];
    private static long missing = 0;

    /// <summary>
    /// Interlocked.Read keeps the 64-bit counter from tearing on 32-bit platforms.
    /// </summary>
    public static long MissingPresentationCount
        => Interlocked.Read(ref missing);

    public static MicrophoneReviewMember Attach(
        MicrophoneReviewMember member,
        MicrophoneReviewPresentation presentation)
    {
        values.Add(member, presentation);
        return member;
    }

    public static MicrophoneReviewMember Carry(
        MicrophoneReviewMember source,
        MicrophoneReviewMember copy)
    {
        // The reference check skips a same-instance call, which would otherwise make Add throw on
        // an existing key. A source with no entry leaves the copy without one.
        if (!ReferenceEquals(source, copy)
            && values.TryGetValue(source, out MicrophoneReviewPresentation presentation))
            values.Add(copy, presentation);
        return copy;
    }

    public static MicrophoneReviewPresentation For(
        MicrophoneReviewMember member)
    {
        if (values.TryGetValue(member, out MicrophoneReviewPresentation presentation))
            return presentation;
        // Only the miss that moves the counter from 0 to 1 traces; later misses are just counted.
        if (Interlocked.Increment(ref missing) == 1)
            Trace.TraceWarning(
                "L10N:microphone-review-presentation-missing; canonical review retained.");
        // The fallback is never stored, so each later lookup for the same member counts as another
        // miss.
        return new(
            PresentationText.Raw(member.Change),
            PresentationText.Raw(member.Preservation),
            PresentationText.Raw(member.Activation),
            PresentationText.Raw(member.Restoration),
            PresentationText.Raw(member.RecoveryConsequence));
    }
}
