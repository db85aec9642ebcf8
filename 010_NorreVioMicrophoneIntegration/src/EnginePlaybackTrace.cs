/*
 * Writes playback diagnostics as key/value records on a PlaybackTraceCapture, each tagged with a
 * playback attempt Guid. The snapshot and endpoint helpers check IsCollecting first, and any
 * failure becomes a single error record instead of propagating. Observe reserves the capture's
 * observer slot and then runs a background task over the operation's lifetime. That task records
 * endpoints and diagnostic snapshots, polls FirstPublication and then Completion about once a
 * second, and records each result.
 */
using NorreVio.Core.Contracts;
using V40;

namespace NorreVio.MicrophoneIntegration;

/// <summary>
/// Forensic projection of retained playback diagnostics.  The observer only
/// reads immutable snapshots, endpoint ownership/readiness snapshots, and the
/// existing replay completions, and every record is a no-PII K=v payload.
/// </summary>
internal static class EnginePlaybackTrace
{
    /// <summary>Projects one immutable retained diagnostic snapshot.</summary>
    internal static void Snapshot(
        PlaybackTraceCapture trace,
        Guid attempt,
        string phase,
        Func<EnginePlaybackDiagnostic?> read)
    {
        try
        {
            // Checking before calling read means the diagnostic is never fetched while the capture
            // is not collecting.
            if (trace.IsCollecting)
            {
                Snapshot(trace, attempt, phase, read());
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Exceptions from read or from projecting its result end up here; only the exception
            // type name and the phase are kept, and OutOfMemoryException still propagates.
            trace.Record(attempt, "diagnostic.snapshot-error", ("type", ex.GetType().Name), ("phase", phase));
        }
    }

    /// <summary>Projects physical endpoint identity without transport dimensions.</summary>
    internal static void Endpoints(PlaybackTraceCapture trace, Guid attempt, NorreVioEngine engine)
    {
        try
        {
            if (trace.IsCollecting)
            {
                // Writes one engine.endpoint-observed record per endpoint returned, so an empty
                // endpoint set writes nothing.
                foreach (EngineEndpointState endpoint in engine.GetEndpoints())
                {
                    trace.Record(
                        attempt,
                        "engine.endpoint-observed",
                        ("endpoint", endpoint.Endpoint),
                        ("revision", endpoint.Revision),
                        ("run", endpoint.Run),
                        ("generation", endpoint.Generation),
                        ("current", endpoint.Current),
                        ("integrated", endpoint.Integrated),
                        ("use", endpoint.Use),
                        ("availability", endpoint.Availability),
                        ("structuralReady", endpoint.StructuralReady),
                        ("transportReady", endpoint.TransportReady),
                        ("ownership", endpoint.Ownership),
                        ("recovery", endpoint.Recovery));
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An exception partway through the enumeration leaves the records already written and
            // adds this one, which carries only the exception type name.
            trace.Record(attempt, "diagnostic.endpoint-error", ("type", ex.GetType().Name));
        }
    }

    internal static void Snapshot(
        PlaybackTraceCapture trace, Guid attempt, string phase, EnginePlaybackDiagnostic? diagnostic)
    {
        // A null diagnostic is treated as nothing to report rather than as an error.
        if (!trace.IsCollecting || diagnostic is null)
        {
            return;
        }
        // The header record carries the row counts, so the detail records below can be checked
        // against it; for phase engine.final with two contributions and one exclusion, four
        // records are written in total.
        trace.Record(
            attempt, phase,
            ("nativeOperation", diagnostic.OperationId),
            ("contributions", diagnostic.Contributions.Length),
            ("exclusions", diagnostic.Exclusions.Length));
        // Each contribution row repeats the native operation id so a row can be matched to its
        // header on its own; note the lane key takes its value from Slot.
        foreach (EnginePlaybackContribution row in diagnostic.Contributions)
        {
            trace.Record(
                attempt,
                phase + ".endpoint",
                ("nativeOperation", diagnostic.OperationId),
                ("endpoint", row.Endpoint),
                ("instance", row.Instance),
                ("consumer", row.Consumer),
                ("epoch", row.Epoch),
                ("lane", row.Slot),
                ("wirePlayback", row.WirePlayback),
                ("state", row.State),
                ("effect", row.Effect),
                ("publishedFrames", row.PublishedFrames),
                ("observedReadFrames", row.ObservedReadFrames),
                ("natural", row.Natural),
                ("retired", row.Retired),
                ("cause", row.Cause));
        }
        // Exclusion rows are written under the phase name plus .excluded and carry only endpoint,
        // consumer and reason.
        foreach (EnginePlaybackExclusion exclusion in diagnostic.Exclusions)
        {
            trace.Record(
                attempt,
                phase + ".excluded",
                ("endpoint", exclusion.Endpoint),
                ("consumer", exclusion.Consumer),
                ("reason", exclusion.Reason));
        }
    }

    /// <summary>
    /// Starts the one post-return observer.  Its deadline is intentionally
    /// start-to-completion so no synchronous path above this call can add a
    /// second per-phase budget to the completion deadline.
    /// </summary>
    internal static void Observe(
        PlaybackTraceCapture trace,
        NorreVioEngine engine,
        EnginePlaybackOperation? handle)
    {
        // Returns without observing when there is no trace or when TryReserveObserver refuses, so
        // a second call for the same capture starts no second task.
        if (trace is null || !trace.TryReserveObserver())
        {
            return;
        }
        // The task is discarded and not awaited, so Observe returns immediately; failures inside
        // the try are reported only as trace records.
        _ = Task.Run(async () =>
        {
            Guid id = handle!.PlaybackId;
            try
            {
                Endpoints(trace, id, engine);
                Snapshot(trace, id, "engine.observed", handle.GetDiagnostic());
                // Polls at most ten times, each wait lasting up to one second, and stops early
                // once collection ends or the first publication completes.
                for (int attempts = 0;
                     attempts < 10 && trace.IsCollecting &&
                     !handle.FirstPublication.IsCompleted; attempts++)
                {
                    await Task.WhenAny(
                        handle.FirstPublication,
                        Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false);
                    // Records a pending snapshot and the endpoints only after a wait that the
                    // one-second delay won, not after one the publication won.
                    if (!handle.FirstPublication.IsCompleted)
                    {
                        Snapshot(trace, id, "engine.pending-first", handle.GetDiagnostic());
                        Endpoints(trace, id, engine);
                    }
                }
                // The final wait is limited by trace.Remaining; if that budget runs out, WaitAsync
                // throws a TimeoutException, which the catch below records as the observer ending.
                FirstPublicationResult first =
                    await handle.FirstPublication
                        .WaitAsync(trace.Remaining)
                        .ConfigureAwait(false);
                trace.Record(
                    id, "engine.first",
                    ("nativeOperation", first.OperationId),
                    ("effect", first.Effect),
                    ("sourceQpc", first.Qpc),
                    ("sourceFrequency", first.QpcFrequency),
                    ("cause", first.Cause));
                Snapshot(trace, id, "engine.first.snapshot", handle.GetDiagnostic());
                // Same bounded polling as above for Completion, but each still-pending wake
                // records only a progress snapshot, without endpoints.
                for (int attempts = 0;
                     attempts < 10 && trace.IsCollecting &&
                     !handle.Completion.IsCompleted; attempts++)
                {
                    await Task.WhenAny(
                        handle.Completion,
                        Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false);
                    if (!handle.Completion.IsCompleted)
                    {
                        Snapshot(trace, id, "engine.progress", handle.GetDiagnostic());
                    }
                }
                // If the first-publication wait already used up the budget, this wait gets
                // whatever is left of trace.Remaining.
                LogicalPlaybackResult completed =
                    await handle.Completion
                        .WaitAsync(trace.Remaining)
                        .ConfigureAwait(false);
                trace.Record(
                    id, "engine.completed",
                    ("nativeOperation", completed.OperationId),
                    ("effect", completed.Effect),
                    ("functional", completed.Functional),
                    ("reason", completed.Reason),
                    ("transmission", completed.Transmission),
                    ("cancelRequested", completed.CancellationRequested),
                    ("replacement", completed.ReplacementCommitted),
                    ("retirement", completed.Cleanup.NativeRetirement),
                    ("unresolved", completed.Cleanup.UnresolvedCount),
                    ("cause", completed.Cleanup.FirstCause));
                // A closing snapshot and endpoint pass capture the state after completion, for
                // comparison with the engine.observed records.
                Snapshot(trace, id, "engine.final", handle.GetDiagnostic());
                Endpoints(trace, id, engine);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Catches timeouts, faulted publication or completion tasks, and recording errors
                // alike, so the observer always ends with either engine.completed or this record.
                trace.Record(id, "diagnostic.observer-ended", ("type", ex.GetType().Name));
            }
        });
    }
}
