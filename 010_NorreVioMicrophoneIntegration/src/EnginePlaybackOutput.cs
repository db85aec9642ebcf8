/*
 * Translates the platform-neutral admitted-PCM contract into calls on a NorreVioEngine and turns
 * the engine's results back into contract types. Admit checks the clip format, unwraps the
 * predecessor handles, resolves the endpoint intent, asks the engine to admit playback, and wraps
 * the returned engine operation in the nested Operation class. An Operation converts the engine's
 * first-publication and completion tasks into contract results when it is built, and forwards
 * authorization and cancel calls to its engine handle. Optional tracing and ledger registration
 * hang off settable properties that are read during admission.
 */
#pragma warning disable CS1591
using NorreVio.Core.Contracts;
using V40;
using System.Collections.Immutable;

namespace NorreVio.MicrophoneIntegration;

/// <summary>Adapter from admitted PCM output to Engine playback.</summary>
public sealed class EnginePlaybackOutput : NorreVio.Core.Contracts.IAdmittedPcmOutput
{
    private readonly NorreVioEngine engine;
    /// <summary>
    /// Called once per Admit, so the endpoint list is resolved at admission time rather than at
    /// construction.
    /// </summary>
    private readonly Func<ImmutableArray<string>> endpointIntent;
    /// <summary>
    /// Values are copied from the engine's playback limits once, in the constructor.
    /// </summary>
    public AdmittedPcmLimits Limits { get; }

    /// <summary>
    /// Settable at any time, so Admit reads it more than once and an Operation keeps whatever value
    /// was set when it was created.
    /// </summary>
    public PlaybackTraceCapture? PlaybackTrace { get; set; }

    /// <summary>
    /// When set, each admitted engine operation's completion task and diagnostic callback are
    /// registered here.
    /// </summary>
    internal ManagedPlaybackLedger? Ledger { get; set; }

    public EnginePlaybackOutput(NorreVioEngine engine, ImmutableArray<string> endpointIntent) : this(engine, () => endpointIntent) { }

    /// <summary>
    /// Re-filters the engine's endpoints on every admission, keeping only those that are both
    /// integrated and in use, so endpoint changes between admissions take effect without rebuilding
    /// the adapter.
    /// </summary>
    public EnginePlaybackOutput(NorreVioEngine engine) : this(engine, () => ImmutableArray.ToImmutableArray(engine.GetEndpoints().Where(e => e.Integrated && e.Use).Select(e => e.Endpoint))) { }

    private EnginePlaybackOutput(NorreVioEngine engine, Func<ImmutableArray<string>> endpointIntent)
    {
        this.engine = engine;
        this.endpointIntent = endpointIntent;
        var limits = engine.PlaybackLimits;
        Limits = new AdmittedPcmLimits(limits.AuthorizationWait, limits.AuthorizedTransmission, limits.RetirementObservation, limits.CompletionNotificationMargin);
    }

    /// <summary>Returns the Engine diagnostic of an operation created by this adapter, or null.</summary>
    public static object? GetDiagnostic(IAdmittedPcmOperation operation) => operation is Operation value ? value.Handle.GetDiagnostic() : null;

    public PcmAdmission Admit(PcmClip clip, ImmutableArray<IAdmittedPcmOperation> replacePredecessors, CancellationToken operationLifetime)
    {
        // Only 48000 Hz single-channel clips are accepted. For example, a 44100 Hz or stereo clip
        // is refused here before the engine is contacted, with no operation and no superseded
        // handles.
        if (clip.SampleRate != 48000 || clip.Channels != 1)
            return new PcmAdmission(PcmAdmissionDisposition.DispatchFailure, null, "Output requires mono48k PCM.", ImmutableArray<IAdmittedPcmOperation>.Empty);
        // Predecessors that cannot be unwrapped also fail before any engine call, so a bad
        // replacement set never reaches the engine.
        if (!TryUnwrap(engine, replacePredecessors, out var predecessors))
            return new PcmAdmission(PcmAdmissionDisposition.DispatchFailure, null, "Predecessors must belong to the same Engine authority.", ImmutableArray<IAdmittedPcmOperation>.Empty);
        var intent = endpointIntent();
        var trace = PlaybackTrace;
        // Intent tracing writes one record per endpoint and only while the capture is collecting,
        // so an empty intent produces no intent records.
        if (trace is not null && trace.IsCollecting)
            foreach (var endpoint in intent)
                trace.Record(clip.PlaybackId, "engine.intent", ("endpoint", endpoint), ("frames", clip.Samples.Length), ("predecessors", predecessors.Length));
        var result = engine.AdmitPlayback(new EnginePlaybackRequest(clip.PlaybackId, intent, predecessors), clip.Samples.AsMemory(), operationLifetime);
        var operation = result.Operation;
        // Only operations the engine actually created are registered in the ledger. Dispositions
        // without an operation skip registration.
        if (operation is not null)
            Ledger?.Add(operation.Completion, operation.GetDiagnostic);
        PlaybackTrace?.Record(clip.PlaybackId, "engine.admission", ("disposition", result.Disposition), ("nativeOperation", result.Operation?.OperationId));
        // The trace property is read again because it may have been replaced during the engine
        // call.
        trace = PlaybackTrace;
        if (trace is not null && trace.IsCollecting)
            foreach (var exclusion in result.Exclusions)
                trace.Record(clip.PlaybackId, "engine.admission.excluded", ("endpoint", exclusion.Endpoint), ("consumer", exclusion.Consumer), ("reason", exclusion.Reason));
        // Each superseded engine handle is matched by reference to one of the caller's own
        // wrappers, so the caller gets back the same objects it passed in. If a superseded engine
        // operation was not among them, a new wrapper without tracing is created for it.
        return new PcmAdmission(Map(result.Disposition), result.Operation is null ? null : new Operation(engine, result.Operation, PlaybackTrace),
            result.DiagnosticReference, ImmutableArray.ToImmutableArray(result.SupersededReservations.Select(p => (IAdmittedPcmOperation)(replacePredecessors.FirstOrDefault(h => h is Operation op && ReferenceEquals(op.Handle, p)) ?? new Operation(engine, p, null)))))
        { Exclusions = ImmutableArray.ToImmutableArray(result.Exclusions.Select(e => new PcmExclusion(e.Endpoint, e.Consumer, e.Reason))) };
    }

    /// <summary>
    /// Succeeds only when every handle is an Operation built by this adapter type over the same
    /// engine instance. An empty array succeeds with an empty result, while a default
    /// (uninitialized) array fails.
    /// </summary>
    private static bool TryUnwrap(NorreVioEngine engine, ImmutableArray<IAdmittedPcmOperation> handles, out ImmutableArray<EnginePlaybackOperation> result)
    {
        result = ImmutableArray<EnginePlaybackOperation>.Empty;
        if (handles.IsDefault || handles.Any(h => h is not Operation value || !ReferenceEquals(value.Engine, engine)))
            return false;
        result = ImmutableArray.ToImmutableArray(handles.Select(h => ((Operation)h).Handle));
        return true;
    }

    private static async Task<PcmFirstPublication> First(Task<FirstPublicationResult> task)
    {
        var r = await task.ConfigureAwait(false);
        // Turns the engine's first-publication result into the contract shape, mapping only the
        // effect and passing the operation id, timestamp, frequency and cause through unchanged.
        return new PcmFirstPublication(Map(r.Effect), r.OperationId, r.Qpc, r.QpcFrequency, r.Cause);
    }

    private static async Task<PcmPlaybackCompletion> Last(Task<LogicalPlaybackResult> task)
    {
        var r = await task.ConfigureAwait(false);
        // A Complete transmission maps to Finished and an Indeterminate one to Uncertain. A
        // Retaining retirement becomes ObservedWithSafe and a Confirmed one becomes Complete. Any
        // other value faults the Completion task with InvalidOperationException.
        return new PcmPlaybackCompletion(r.OperationId, r.PlaybackId, Map(r.Effect), Map(r.Functional), Map(r.Reason), r.Transmission switch { TransmissionEnd.Complete => PcmTransmissionEnd.Finished, TransmissionEnd.Indeterminate => PcmTransmissionEnd.Uncertain, _ => throw new InvalidOperationException("Unknown transmission result."), }, r.CancellationRequested, r.ReplacementCommitted,
            new PcmCleanupEvidence(r.Cleanup.CompletionObserved, r.Cleanup.ManagedWorkJoined, r.Cleanup.NativeRetirement switch { EnginePlaybackRetirement.Retaining => PcmNativeRetirement.ObservedWithSafe, EnginePlaybackRetirement.Confirmed => PcmNativeRetirement.Complete, _ => throw new InvalidOperationException("Unknown retirement result."), }, r.Cleanup.FirstCause, r.Cleanup.UnresolvedCount, r.Cleanup.CountOverflowed), r.DiagnosticReference);
    }

    /// <summary>
    /// Each Map overload translates one engine enum into its contract counterpart and throws on any
    /// value it does not list, so new engine values surface as exceptions instead of silent
    /// defaults.
    /// </summary>
    private static PcmAdmissionDisposition Map(AdmissionDisposition value) => value switch { AdmissionDisposition.Admitted => PcmAdmissionDisposition.Accepted, AdmissionDisposition.Queued => PcmAdmissionDisposition.Queued, AdmissionDisposition.SkippedNoIntent => PcmAdmissionDisposition.SkippedNoIntent, AdmissionDisposition.SkippedCapability => PcmAdmissionDisposition.SkippedCapability, AdmissionDisposition.DispatchFailure => PcmAdmissionDisposition.DispatchFailure, AdmissionDisposition.Cancelled => PcmAdmissionDisposition.Cancelled, AdmissionDisposition.AllUnavailable => PcmAdmissionDisposition.AllUnavailable, _ => throw new InvalidOperationException("Unknown admission disposition.") };
    /// <summary>
    /// Some names differ between the two sides: AlreadyAuthorized maps to PreexistingTransmission,
    /// PublicationConditionChanged maps to RetryWhenObservationChanges, and AlreadyTerminal maps to
    /// Closed.
    /// </summary>
    private static PcmAuthorizationResult Map(AuthorizationResult value) => value switch { AuthorizationResult.Accepted => PcmAuthorizationResult.Authorized, AuthorizationResult.AlreadyAuthorized => PcmAuthorizationResult.PreexistingTransmission, AuthorizationResult.InvalidReplacementSet => PcmAuthorizationResult.InvalidReplacementSet, AuthorizationResult.PublicationConditionChanged => PcmAuthorizationResult.RetryWhenObservationChanges, AuthorizationResult.RejectedNoViableMember => PcmAuthorizationResult.AllUnavailable, AuthorizationResult.AlreadyTerminal => PcmAuthorizationResult.Closed, _ => throw new InvalidOperationException("Unknown authorization result.") };
    private static OutputEffect Map(PublicationEffect value) => value switch { PublicationEffect.Published => OutputEffect.Published, PublicationEffect.NotPublished => OutputEffect.NotPublished, PublicationEffect.Unknown => OutputEffect.Unknown, _ => throw new InvalidOperationException("Unknown publication effect.") };
    private static PcmFunctionalOutcome Map(FunctionalOutcome value) => value switch { FunctionalOutcome.NaturalEnd => PcmFunctionalOutcome.Success, FunctionalOutcome.Failed => PcmFunctionalOutcome.Failed, FunctionalOutcome.Cancelled => PcmFunctionalOutcome.Cancelled, FunctionalOutcome.NotPublished => PcmFunctionalOutcome.Skipped, _ => throw new InvalidOperationException("Unknown functional outcome.") };
    /// <summary>
    /// Several engine reasons collapse into one contract reason. CallerCancelled and UserStop both
    /// map to OwnedCancellation, and LifecycleFault and SessionClosing both map to ControlLoss.
    /// </summary>
    private static PcmEndReason Map(EndReason value) => value switch { EndReason.Natural => PcmEndReason.Natural, EndReason.CallerCancelled or EndReason.UserStop => PcmEndReason.OwnedCancellation, EndReason.Replaced => PcmEndReason.Preempted, EndReason.MembersFailed => PcmEndReason.AllUnavailable, EndReason.AuthorizationExpired => PcmEndReason.DispatchFailure, EndReason.LifecycleFault or EndReason.SessionClosing => PcmEndReason.ControlLoss, _ => throw new InvalidOperationException("Unknown end reason.") };

    private sealed class Operation : IAdmittedPcmOperation
    {
        /// <summary>
        /// Kept so TryUnwrap can reject handles that belong to a different engine instance.
        /// </summary>
        internal readonly NorreVioEngine Engine;
        internal readonly EnginePlaybackOperation Handle;
        private readonly PlaybackTraceCapture? trace;
        public Guid PlaybackId => Handle.PlaybackId;
        public Guid OperationId => Handle.OperationId;
        public Task<PcmFirstPublication> FirstPublication { get; }
        public Task<PcmPlaybackCompletion> Completion { get; }

        internal Operation(NorreVioEngine engine, EnginePlaybackOperation handle, PlaybackTraceCapture? trace = null)
        {
            Engine = engine;
            Handle = handle;
            this.trace = trace;
            // Both converted tasks are created once, at construction, so every caller awaits the
            // same task instances.
            FirstPublication = First(handle.FirstPublication);
            Completion = Last(handle.Completion);
            EnginePlaybackTrace.Observe(trace, engine, handle);
        }

        private PcmAuthorizationResult Observed(PcmAuthorizationResult result)
        {
            trace?.Record(PlaybackId, "engine.authorization", ("nativeOperation", OperationId), ("result", result));
            return result;
        }

        public PcmAuthorizationResult AuthorizePublication(ImmutableArray<IAdmittedPcmOperation> finalReplacePredecessors)
        {
            // A foreign or default predecessor set is answered with DispatchFailure without
            // calling the engine. Every result, success or not, passes through Observed so it is
            // traced.
            return !TryUnwrap(Engine, finalReplacePredecessors, out var predecessors) ? Observed(PcmAuthorizationResult.DispatchFailure) : Observed(Map(Handle.AuthorizePublication(predecessors)));
        }
        public PcmAuthorizationResult AuthorizePublication(ImmutableArray<IAdmittedPcmOperation> finalReplacePredecessors, ImmutableArray<NorreVio.Core.Contracts.PcmPublicationCondition> conditions)
        {
            // Every condition must name an Operation from the same engine and carry a defined
            // expected state. Otherwise the whole call fails with DispatchFailure before anything
            // is converted.
            if (!TryUnwrap(Engine, finalReplacePredecessors, out var predecessors) || conditions.IsDefault || conditions.Any(c => c is not { Operation: Operation value } || !ReferenceEquals(value.Engine, Engine) || !Enum.IsDefined(c.Expected)))
                return Observed(PcmAuthorizationResult.DispatchFailure);
            // Established maps to the engine's Published state and CancelledBeforeCommit maps to
            // NoEffect. Pending and Unknown keep their names.
            var engineConditions = ImmutableArray.ToImmutableArray(conditions.Select(c => new EnginePlaybackPublicationCondition(((Operation)c.Operation).Handle, c.Expected switch { PcmPublicationState.Pending => FirstPublicationState.Pending, PcmPublicationState.Established => FirstPublicationState.Published, PcmPublicationState.Unknown => FirstPublicationState.Unknown, PcmPublicationState.CancelledBeforeCommit => FirstPublicationState.NoEffect, _ => throw new InvalidOperationException("Unknown publication condition.") })));
            return Observed(Map(Handle.AuthorizePublication(predecessors, engineConditions)));
        }
        public void Cancel()
        {
            // The cancel request is traced before it is forwarded, so the record exists even if
            // the engine call throws.
            trace?.Record(PlaybackId, "engine.cancel-request", ("nativeOperation", OperationId));
            Handle.Cancel();
        }
    }
}
#pragma warning restore CS1591
