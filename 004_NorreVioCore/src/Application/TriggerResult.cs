namespace NorreVio.Core.Application;

using NorreVio.Core.Contracts;

/// <summary>The outcome of handling one input trigger.</summary>
public sealed record TriggerResult(
    TriggerDisposition Disposition,
    IAudioOperation? Operation = null)
{
    /// <summary>
    /// Presentation-only, listen keys and buttons: the principal key belongs
    /// to a configured rebind group and was discarded with its median
    /// trigger, so a pressed-key reader must NOT observe it. False otherwise.
    /// </summary>
    public bool PrincipalKeyConsumed { get; init; }

    /// <summary>
    /// Progress, repeat, or question admitted from a never-pressed voice on
    /// simultaneous clock evidence. The UI observes one state change and
    /// never reorders it.
    /// </summary>
    public bool AdmittedEarly { get; init; }

    /// <summary>
    /// Late opposite evidence turned an admitted double into a deliberate
    /// single; the cancelled operation's pending listen presentation OR the
    /// intent persisted before admission (an expired intent is lost —
    /// presentation already emitted is observed, never reordered).
    /// </summary>
    public bool CancelledAfterAdmission { get; init; }
    public string? InputWinner { get; init; }

    /// <summary>
    /// The current gameplay attempt, epoch, and selection fingerprint as of
    /// this trigger — stamped even when no operation starts (selection or
    /// menu hotkey), because the shell recognizes channel NEW attempts by
    /// these exact stamps in the emitted Snapshot.
    /// </summary>
    public GameplayAttempt? Attempt { get; init; }

    /// <summary>
    /// Completion of the interaction work this trigger STARTED
    /// (post-completion persist, immediate or earned deliberate), when one
    /// was started; null otherwise. Faulted only when that work crashed — a
    /// correct rejection or a genuine (possibly unpersisted) finish both
    /// complete. THIS is what graceful shutdown awaits — a FRESH read of the
    /// access path's CURRENT completion reference, so a second start replaces
    /// what shutdown waits for before it can wait — never <see cref="Operation"/>. Independent
    /// of the operation's own audio progress, so a slow audio pass cannot
    /// stall the durability tick.
    /// </summary>
    public Task? InteractionCompletion { get; init; }

    /// <summary>
    /// The profile-cycle target this trigger resolved to, when it was a
    /// cycle press. A cycle that resolved to nothing (no eligible candidate)
    /// carries Disposition=Unavailable and null here — never play new
    /// profile material or persist it then.
    /// </summary>
    public ProfileToggleIntent? ProfileToggle { get; init; }
}
