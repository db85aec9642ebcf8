/*
 * Tracks the single captured desktop Appearance entry. An entry stays current only while the
 * Profile intent, activation request, interaction intent and Overlay host values it captured still
 * match the session's. Retiring clears the entry only if it is still the captured instance.
 * Opening builds a run scope and starts its editor-opening state machine by hand, returning that
 * machine's task.
 */
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>True while nothing the captured desktop Appearance entry relied on has moved on.</summary>
    private bool OrdinaryOverlayEntryCurrent(DesktopAppearanceEntry captured)
        => captured.ProfileIntent == profileIntentSequence &&
           captured.ActivationRequest == activationRequestSequence &&
           captured.Host == overlayHostToken &&
           captured.InteractionIntent == interactionIntentSequence;

    /// <summary>
    /// Called under `gate` by `RetireDesktopAppearanceEntry` below.
    /// </summary>
    private void RetireDesktopAppearanceEntryLocked() => desktopAppearanceEntry = null;

    private void RetireDesktopAppearanceEntry(DesktopAppearanceEntry captured, bool continueClosing)
    {
        lock (gate)
        {
            // The reference check makes a late retire a no-op once a newer entry has replaced the
            // captured one.
            if (!ReferenceEquals(desktopAppearanceEntry, captured)) return;
            RetireDesktopAppearanceEntryLocked();
            // Publishes only when the caller asks to continue and the session is not already
            // closing.
            if (continueClosing && !closing) Publish();
        }
    }

    /// <summary>Opens the Appearance editor for a captured desktop entry; the continuation is <see cref="DesktopAppearanceEntryRun.EditorOpening"/>.</summary>
    private Task<ApplicationCommandResult> OpenCapturedDesktopAppearanceLocked(DesktopAppearanceEntry captured,
        ApplicationSession session, Guid profileId, long contextGeneration)
    {
        // `transition` starts as an already completed task.
        var scope = new DesktopAppearanceEntryRun
        {
            session = session, profileId = profileId, contextGeneration = contextGeneration, captured = captured,
            transition = Task.CompletedTask,
        };
        // `AsyncTaskMethodBuilder.Start` runs the machine's first step synchronously on the
        // calling thread, up to its first incomplete await; the returned task completes when the
        // machine sets its result.
        var machine = new DesktopAppearanceEntryRun.EditorOpening { run = scope, builder = AsyncTaskMethodBuilder<ApplicationCommandResult>.Create(), phase = -1 };
        machine.builder.Start(ref machine);
        return machine.builder.Task;
    }
}
