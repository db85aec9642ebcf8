/*
 * Retires the PTT, cancellation and cleanup work of one playback operation and turns what it left
 * into a final PlaybackResult. The observer methods await their tasks and fold any message or
 * fault into the pttRetirement and cancellation fields, each update made under owner.gate.
 * FinishedResult then snapshots those fields under the same lock, adds notes for unfinished work
 * and picks the final stage. Anything an observer records after FinishedResult runs is not in that
 * result.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
namespace NorreVio.Audio;
public sealed partial class AudioService
{
    private sealed partial class Operation
    {
        internal async Task ObservePttAsync(Task<string?> ptt)
        {
            // The preservation release is awaited before the PTT task, so a fault there means ptt
            // is never awaited here; the catch block below handles that case.
            try { string preserved = await preservationRelease.ConfigureAwait(false);
                string released = await ptt.ConfigureAwait(false);
                lock (owner.gate) { pttRetirementError = Combine(pttRetirementError, Combine(preserved, released));
                    pttRetirementPresentation = PlaybackResultPresentation.Join(pttRetirementPresentation,
                        PlaybackResultPresentation.Join(StringTaskPresentation.For(preservationRelease),
                            StringTaskPresentation.For(ptt))); } }
            catch (Exception cause)
            {
                RecordFault(cause);
                // The PTT task is still unawaited only when the preservation release is what
                // failed. If ptt threw instead, its fault is already recorded and it is not
                // awaited again.
                if (preservationRelease.IsFaulted || preservationRelease.IsCanceled)
                {
                    try { string released = await ptt.ConfigureAwait(false);
                        lock (owner.gate) { pttRetirementError = Combine(pttRetirementError, released);
                            pttRetirementPresentation = PlaybackResultPresentation.Join(pttRetirementPresentation,
                                StringTaskPresentation.For(ptt)); } }
                    catch (Exception pttCause) { RecordFault(pttCause); }
                }
            }

            // Records a fault twice, as plain text and as a presentation entry with the
            // exception's technical details, both under the shared gate.
            void RecordFault(Exception cause)
            {
                lock (owner.gate) { pttRetirementError = Combine(pttRetirementError, "PTT retirement: " + cause);
                    pttRetirementPresentation = PlaybackResultPresentation.Join(pttRetirementPresentation,
                        PresentationText.Text("Audio.Retirement.Ptt",
                            "PTT retirement: " + cause, [ExceptionPresentation.ForTechnical(cause)])); }
            }
        }
        /// <summary>Awaits client cancellation callbacks, recording any callback fault.</summary>
        internal async Task RetireCancelCallbacks()
        {
            try { await cancelCallbacks.ConfigureAwait(false); }
            catch (Exception cause)
            {
                // The fault is stored rather than rethrown, and FinishedResult folds it into the
                // result's error.
                lock (owner.gate) { cancellationError = Combine(cancellationError, "Cancellation callbacks: " + cause);
                    cancellationPresentation = PlaybackResultPresentation.Join(cancellationPresentation,
                        PresentationText.Text("Audio.Retirement.Cancellation",
                            "Cancellation callbacks: " + cause, [ExceptionPresentation.ForTechnical(cause)])); }
            }
        }
        /// <summary>
        /// Builds the terminal result from a snapshot of the retirement fields taken under the
        /// gate; pending marks retirement work as still outstanding.
        /// </summary>
        internal PlaybackResult FinishedResult(PlaybackStage outcome, string? detail, Task<string?> ptt, bool pending)
        {
            lock (owner.gate)
            {
                string? pttError = pttRetirementError; var pttPresentation = pttRetirementPresentation;
                // The unconfirmed-release note is added only when pending is set and the PTT task,
                // the preservation release or existing activation work has not completed.
                if (pending && (!ptt.IsCompleted || !preservationRelease.IsCompleted || activationWork?.IsCompleted == false))
                {
                    pttError = Combine(pttError, "PTT technical work remains pending; release is unconfirmed.");
                    pttPresentation = PlaybackResultPresentation.Join(pttPresentation,
                        PresentationText.Text(
                            "Audio.Retirement.PttPending",
                            "PTT technical work remains pending; release is unconfirmed."));
                }
                string? cleanupError = admittedCleanup is null ? null
                    : Combine(admittedCleanup.Detail, admittedCleanup.Cause);
                var cleanupPresentation = PlaybackResultPresentation.Join(
                    admittedCleanup is null ? null : PlaybackResultPresentation.OutputJoined(admittedCleanup),
                    pttPresentation);
                var cancellationCleanup = cancellationError;
                var cancellationCleanupPresentation = cancellationPresentation;
                string? error = Combine(Combine(cleanupError, pttError), cancellationCleanup);
                var presentation = PlaybackResultPresentation.Join(cleanupPresentation, cancellationCleanupPresentation);
                if (pending)
                {
                    error = Combine(error, "Attributable retirement work remains pending.");
                    presentation = PlaybackResultPresentation.Join(presentation, PresentationText.Text(
                        "Audio.Retirement.Pending",
                        "Attributable retirement work remains pending."));
                }
                // Any error outranks cancellation, which outranks the caller's outcome. For
                // example, a cancelled operation with no errors reports Cancelled whatever outcome
                // was passed, while one with a cleanup fault reports TechnicalFailed.
                var finalStage = error is not null ? PlaybackStage.TechnicalFailed
                    : cancelled ? PlaybackStage.Cancelled : outcome;
                var result = new PlaybackResult(Id, finalStage, selected,
                    outputStarted, 0,
                    Combine(detail, error), error, null, admittedCleanup,
                    pttError, admittedResult, pending);
                return PlaybackResultPresentation.Attach(result, presentation, pttPresentation);
            }
        }
    }
}
