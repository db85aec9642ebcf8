/*
 * Runs one admitted PCM output attempt for a playback operation and turns what the output reports
 * into a stage, an error text and a retry flag. It takes the output turn, confirms the selection
 * is still reserved, admits the clip together with the predecessors' handles, and captures the
 * FirstPublication and Completion tasks plus the operation identity. A loop then wakes on the
 * phase deadline, cancellation, activation, either output task or a listener-absence recheck,
 * requesting authorization once activation succeeds, until both tasks are observed or a stop is
 * forced. ObserveOutput reads task results under observationGate and FlushPcmOutput copies them
 * into the shared observation and admitted result under owner.gate. ObservedAdmission keeps
 * watching the output after the result is returned, and a never-published, never-transmitted
 * attempt with complete retirement can hand the cycle a replacement variant and ask the caller to
 * retry.
 */
using System.Collections.Immutable;
using System.Runtime.Versioning;
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

public sealed partial class AudioService : IAudioService, IAudioPreview, IAudioSampleListening, IManagedAudioCompressor, IAudioSourceImporter, IAudioWaveform
{
    private sealed partial class Operation : IAudioOperation
    {
        /// <summary>
        /// Retry is true only on the sequential reprepare path, which returns Prepared with a null
        /// error after the cycle was given a replacement variant and the per-attempt fields were
        /// reset; every other path returns false.
        /// </summary>
        public async Task<(PlaybackStage Stage, string? Error, bool Retry)> RunAsync(
            VariantDocument variant, PcmClip clip, ImmutableArray<Guid> eligible)
        {
            // phaseTimer cancels the authorization and transmission deadline delays, and
            // deadlineCanceller cancels the listener-absence rechecks; the finally block cancels
            // and disposes both, which ends any delay still pending.
            var phaseTimer = new CancellationTokenSource();
            var deadlineCanceller = new CancellationTokenSource();
            // Becomes true only after the selection passed its second reservation check right
            // before Admit; while it is false the method returns Cancelled or Failed and skips all
            // post-admission handling.
            bool admitted = false;
            ImmutableArray<IAdmittedPcmOperation> initialHandles = ImmutableArray<IAdmittedPcmOperation>.Empty;
            PcmAdmission? admission = null;
            PcmAuthorizationResult? authorization = null;
            Task<PcmFirstPublication>? firstTask = null;
            Task<PcmPlaybackCompletion>? terminalTask = null;
            PcmFirstPublication? first = null;
            PcmPlaybackCompletion? terminal = null;
            // Set from the terminal's Transmission, or from the consumption probe when the end is
            // uncertain or native retirement is incomplete.
            bool notTransmitted = false;
            Guid? nativeOperation = null;
            string? failure = null;
            string? error = null;
            PresentationText? failurePresentation = null;
            bool refused = false;
            bool unheardRefusal = false;
            // Moves to Consumed when the output publishes or to NotAccepted on refusal; the final
            // value is stored in the AdmittedPcmResult.
            var consumption = PcmConsumption.ExactConsume;
            bool firstObserved = false, terminalObserved = false;
            bool listenerStopIssued = false;
            bool reprepare = false;
            // ObserveOutput runs from this loop, from ObservedAdmission and through the
            // observeOutput delegate, so this lock makes each task result be read once and keeps
            // terminal and notTransmitted consistent with each other.
            object observationGate = new();

            // Diagnostics accumulate through Combine, while ??= keeps only the first presentation,
            // so the earliest failure decides what is shown.
            void FailPcmOutput(string diagnostic, PresentationText presentation)
            {
                failure = Combine(failure, diagnostic);
                failurePresentation ??= presentation;
            }

            void CapturePcmOutputFailure(string context, string key, Exception exception)
            {
                string diagnostic = $"{context}: {exception.Message}";
                FailPcmOutput(diagnostic, PresentationText.Text(key, diagnostic));
            }

            void ObserveOutput()
            {
                lock (observationGate)
                {
                    // A task counts as observed as soon as it completes, even when faulted or
                    // cancelled; then first or terminal stays null and the fault is captured later
                    // by Task.WhenAll in ObservedAdmission.
                    if (!firstObserved && firstTask is { IsCompleted: true })
                    {
                        firstObserved = true;
                        if (firstTask.IsCompletedSuccessfully)
                        {
                            first = firstTask.Result;
                        }
                    }

                    if (!terminalObserved && terminalTask is { IsCompleted: true })
                    {
                        terminalObserved = true;
                        if (terminalTask.IsCompletedSuccessfully)
                        {
                            terminal = terminalTask.Result;
                            notTransmitted = terminal?.Transmission == PcmTransmissionEnd.NotTransmitted;
                            // An end the output cannot confirm is not transmitted when every consumer that read it
                            // confirmed its end and the others never read it.
                            if (terminal is { Cleanup: { CompletionObserved: true, ManagedWorkJoined: true, CountOverflowed: false } }
                                && (terminal.Transmission == PcmTransmissionEnd.Uncertain || terminal.Cleanup.NativeRetirement != PcmNativeRetirement.Complete)
                                && owner.ConsumptionProbe is { } probe && admittedOperation is not null)
                            {
                                // A null answer from the probe counts as false, and any exception
                                // except OutOfMemoryException also leaves notTransmitted false, so
                                // an end the probe cannot confirm is treated as transmitted.
                                try { notTransmitted = probe(admittedOperation).GetValueOrDefault(); }
                                catch (Exception exception) when (exception is not OutOfMemoryException) { notTransmitted = false; }
                                if (notTransmitted) owner.PlaybackTrace?.Record(Id, "audio.not-transmitted", ("nativeOperation", terminal.OperationId), ("reason", terminal.Reason));
                            }
                        }
                    }
                }
            }

            // Records the observed admission, publication and completion as this attempt's result,
            // and consumes the selection once the output published it.
            void FlushPcmOutput()
            {
                // Runs under owner.gate because it writes the observation, the selection state and
                // the admitted result that the rest of the operation reads under the same lock.
                lock (owner.gate)
                {
                    firstObservationPending = firstTask is not null && !firstObserved;
                    if (first is not null && observation.FirstPublication is null)
                    {
                        // The flag passed here is true only when native authorization held and the
                        // operation was not cancelled, closed, retiring or completed when the
                        // publication was recorded.
                        Observe(observation with { FirstPublication = new FirstPublicationObserved(observation.NativeAttempt,
                            first.OperationId, first.Effect, first.Qpc, first.QpcFrequency,
                            nativeAuthorized && !cancelled && !transmissionClosed && !retiring && !completion.Task.IsCompleted,
                            first.Cause) });
                        // outputStarted makes the selection get consumed at most once, and Playing
                        // is published only while the operation is still live; a first publication
                        // without effect releases the selection instead.
                        if (first.Effect == OutputEffect.Published && !outputStarted)
                        {
                            ConsumeSelection(variant.Id, VariantPublicationBranch.Selected);
                            outputStarted = true;
                            consumption = PcmConsumption.Consumed;
                            if (!cancelled && !transmissionClosed && !retiring && !completion.Task.IsCompleted)
                            {
                                this.stage = PlaybackStage.Playing;
                                owner.Publish(new PlaybackEvent(Id, this.stage, variant.Id));
                                localMonitoring?.Published(first);
                            }
                        }
                        else if (first.Effect != OutputEffect.Published) ReleaseSelection();
                    }
                    // An unread end is a published attempt whose end was not transmitted, with no
                    // failure and no cancel failure; it is recorded as NotTransmitted with
                    // NotTransmittedDiagnostic prefixed to the cause, and it counts as clean
                    // cleanup below.
                    var unread = notTransmitted && first is not null
                        && failure is null && admittedCancelFailure is null;
                    if (terminal is not null && observation.Terminal is null)
                        Observe(observation with { Terminal = new TransmissionTerminalObserved(observation.NativeAttempt,
                            terminal.OperationId, terminal.Reason, terminal.Functional, unread ? PcmTransmissionEnd.NotTransmitted : terminal.Transmission,
                            terminal.CancellationRequested, unread ? NotTransmittedDiagnostic + terminal.Cleanup.FirstCause : terminal.Cleanup.FirstCause) });
                    // There is no admitted result to build until Admit has returned.
                    if (admission is null) return;
                    admittedResult = new AdmittedPcmResult(admission, authorization, first!, terminal!, consumption,
                        failure, admittedCancelFailure, activationResult) { PreviousAttempts = previousAttempts };
                    // Stays null when the output refused, the end was unread, or both results
                    // arrived with a certain transmission end and a cleanup report showing
                    // observed completion, joined managed work, zero unresolved count, no overflow
                    // and complete native retirement; otherwise it holds a cleanup failure joining
                    // the recorded failure, the cancel failure and the cleanup's first cause.
                    admittedCleanup = refused || unread || first is not null && terminal is not null
                        && terminal.Transmission != PcmTransmissionEnd.Uncertain
                        && terminal.Cleanup is { CompletionObserved: true, ManagedWorkJoined: true, UnresolvedCount: 0, CountOverflowed: false }
                        && terminal.Cleanup.NativeRetirement == PcmNativeRetirement.Complete
                        ? null
                        : PlaybackResultPresentation.Output(new OutputCleanupFailure(null!,
                            "Admitted output observation or retirement is unresolved.",
                            Combine(Combine(failure, admittedCancelFailure), terminal?.Cleanup.FirstCause)!,
                            terminal?.Cleanup.CompletionObserved == true, terminal?.Cleanup.ManagedWorkJoined == true,
                            terminal?.Cleanup.NativeRetirement == PcmNativeRetirement.Complete),
                            PresentationText.Text("Audio.Retirement.Unresolved", "Admitted output observation or retirement is unresolved."),
                            PlaybackResultPresentation.Join(PlaybackResultPresentation.Join(failurePresentation,
                                PlaybackResultPresentation.Raw(admittedCancelFailure)), PlaybackResultPresentation.Raw(terminal?.Cleanup.FirstCause)));
                }
            }

            // Observes the admitted operation to its end after the logical result, then releases the selection.
            async Task ObservedAdmission()
            {
                // Only captured tasks are awaited; with neither captured, Task.WhenAll of the
                // empty list completes at once.
                var pending = new List<Task>();
                if (firstTask is not null) pending.Add(firstTask);
                if (terminalTask is not null) pending.Add(terminalTask);
                // This runs detached after RunAsync returned (it is stored in
                // admittedObservation), so a fault of either task is recorded as a failure and
                // never thrown.
                try { await Task.WhenAll(pending).ConfigureAwait(false); }
                catch (Exception exception) { CapturePcmOutputFailure("Admitted observation", "Audio.Retirement.AdmittedObservation", exception); }
                ObserveOutput();
                FlushPcmOutput();
                lock (owner.gate)
                {
                    // admittedPending is cleared and the selection released only after both output
                    // tasks have settled, so the selection stays held while the native operation
                    // may still run.
                    admittedPending = false;
                    ReleaseSelection();
                }
            }

            // A completion that arrived before the FirstPublication it must follow keeps its credit
            // until the publication is observed.
            bool TerminalCreditRetentionRequired()
                => terminalTask is { IsCompleted: true } && firstTask is not null && !firstObserved;

            // Takes the output turn again, so authorization is serialized with other admissions;
            // it returns null without asking the output when the operation was cancelled, its
            // completion has already arrived or its selection is lost.
            async Task<PcmAuthorizationResult?> AwaitAuthorizationAsync()
            {
                await outputTurn.WaitAsync(cancellation.Token).ConfigureAwait(false);
                try
                {
                    Operation[] predecessors;
                    ImmutableArray<IAdmittedPcmOperation> resources;
                    lock (owner.gate)
                    {
                        if (cancelled || terminalTask?.IsCompleted == true || !SelectionReservedLocked()) return null;
                        predecessors = Predecessors();
                        // Authorization covers the handles captured at admission plus the handles
                        // of the current predecessors, without duplicates, because the set of
                        // predecessors can change after admission.
                        resources = [.. initialHandles.Concat(Handles(predecessors)).Distinct()];
                    }
                    preservation?.Include([.. predecessors.Select(o => o.request)]);
                    // Set before AuthorizePublication is called; the loop treats a first
                    // publication seen while this is still false as an early publication and fails
                    // the attempt.
                    lock (owner.gate) authorizationHandedOff = true;
                    PcmAuthorizationResult result;
                    // If authorization throws, this operation and every predecessor are cancelled
                    // under the gate, then the exception reaches the activation catch in the loop,
                    // which records it and begins stopping.
                    try { result = admittedOperation!.AuthorizePublication(resources); }
                    catch
                    {
                        lock (owner.gate)
                        {
                            foreach (var predecessor in predecessors) predecessor.CancelLocked();
                            CancelLocked();
                        }
                        throw;
                    }
                    lock (owner.gate)
                    {
                        // Authorized and PreexistingTransmission both count as native
                        // authorization, but only a fresh Authorized on a non-preview request
                        // cancels the predecessors and the replaced monitoring and marks the
                        // operation committed.
                        nativeAuthorized = result is PcmAuthorizationResult.Authorized or PcmAuthorizationResult.PreexistingTransmission;
                        if (nativeAuthorized) localMonitoring?.Authorized();
                        if (result == PcmAuthorizationResult.Authorized && !request.Preview)
                        {
                            foreach (var predecessor in predecessors) predecessor.CancelLocked();
                            owner.CancelReplacedMonitoring(request);
                            committed = true;
                        }
                    }
                    RecordConsumption("Validated gameplay PCM; Engine authorization: " + result);
                    return result;
                }
                finally
                {
                    // The turn and the preservation are released on every path, including the
                    // early null return and a thrown authorization.
                    outputTurn.Release();
                    ReleasePreservation();
                }
            }

            // Lets code outside this method trigger the same observation step; the reprepare path
            // clears it again.
            observeOutput = ObserveOutput;

            try
            {
                // The limits are read once and used for every deadline of this attempt, including
                // the reprepare wait.
                admittedLimits = owner.admittedOutput.Limits;
                // Both reservation checks, the replacement preservation and Admit run while this
                // turn is held; it is released in the matching finally before the output tasks are
                // captured.
                await outputTurn.WaitAsync(cancellation.Token).ConfigureAwait(false);
                try
                {
                    Operation[] admissionPredecessors;
                    lock (owner.gate)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        // The selection is checked before and again after PreserveReplacement,
                        // because that call runs outside the gate and the selection can retire in
                        // between.
                        if (!SelectionReservedLocked())
                        {
                            throw ExceptionPresentation.Attach(new InvalidOperationException(
                                    "Prepared selection no longer belongs to this playback."),
                                PresentationText.Text("Audio.Retirement.SelectionLost",
                                    "Prepared selection no longer belongs to this playback."));
                        }

                        admissionPredecessors = Predecessors();
                        initialHandles = Handles(admissionPredecessors);
                    }

                    // Only the Replace policy asks activation to preserve the predecessors'
                    // requests.
                    if (request.Policy == PlaybackPolicy.Replace)
                    {
                        preservation = activation?.PreserveReplacement(request,
                            admissionPredecessors.Select(o => o.request).ToImmutableArray(),
                            cancellation.Token);
                    }

                    lock (owner.gate)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        if (!SelectionReservedLocked())
                        {
                            throw ExceptionPresentation.Attach(
                                new InvalidOperationException(
                                    "Prepared selection retired before admission."),
                                PresentationText.Text("Audio.Retirement.SelectionRetired",
                                    "Prepared selection retired before admission."));
                        }

                        // admittedPending is set before Admit and cleared only by
                        // ObservedAdmission once the output has settled.
                        admittedPending = true;
                        admitted = true;
                    }

                    try
                    {
                        admission = owner.admittedOutput.Admit(clip, initialHandles,
                            cancellation.Token);
                    }
                    catch
                    {
                        lock (owner.gate)
                        {
                            // On an Admit failure, only predecessors that were admitted but not
                            // yet natively authorized are cancelled, along with this operation;
                            // authorized predecessors keep running.
                            foreach (var operation in admissionPredecessors.Where(o =>
                                         o.admittedOperation is not null && !o.nativeAuthorized))
                            {
                                operation.CancelLocked();
                            }

                            CancelLocked();
                        }

                        throw;
                    }

                    lock (owner.gate)
                    {
                        // The handle is stored even for a non-Accepted disposition, so the refusal
                        // checks below can tell a clean refusal from a refusal that still returned
                        // a handle.
                        admittedOperation = admission.Operation;
                        if (admission.Disposition == PcmAdmissionDisposition.Accepted)
                        {
                            foreach (var predecessor in admissionPredecessors.Where(o =>
                                         o.admittedOperation is not null && !o.nativeAuthorized))
                            {
                                predecessor.CancelLocked();
                            }
                        }
                    }
                }
                finally
                {
                    outputTurn.Release();
                }

                if (admittedOperation is not null)
                {
                    // Each capture has its own try, so a missing FirstPublication does not stop
                    // Completion or the identity from being captured; each failure goes through
                    // FailPcmOutput and later makes the loop begin stopping.
                    try { firstTask = admittedOperation.FirstPublication ?? throw ExceptionPresentation.Attach(
                            new InvalidOperationException("Missing FirstPublication task."),
                            PresentationText.Text("Audio.Retirement.MissingFirst",
                                "Missing FirstPublication task.")); }
                    catch (Exception exception) { CapturePcmOutputFailure("Capture FirstPublication", "Audio.Retirement.CaptureFirst", exception); }
                    try { terminalTask = admittedOperation.Completion ?? throw ExceptionPresentation.Attach(
                            new InvalidOperationException("Missing Completion task."),
                            PresentationText.Text("Audio.Retirement.MissingCompletion",
                                "Missing Completion task.")); }
                    catch (Exception exception) { CapturePcmOutputFailure("Capture Completion", "Audio.Retirement.CaptureCompletion", exception); }
                    try
                    {
                        nativeOperation = admittedOperation.OperationId;
                        // The admitted operation must carry this playback's Id and a non-empty
                        // operation id.
                        if (admittedOperation.PlaybackId != Id || nativeOperation == Guid.Empty)
                        {
                            throw ExceptionPresentation.Attach(new InvalidOperationException(
                                    "Admitted operation identity does not match the captured playback."),
                                PresentationText.Text("Audio.Retirement.AdmissionIdentity",
                                    "Admitted operation identity does not match the captured playback."));
                        }
                    }
                    catch (Exception exception) { CapturePcmOutputFailure("Capture identity", "Audio.Retirement.CaptureIdentity", exception); }
                }

                // A task that could not be captured counts as already observed, so the loop can
                // end on the other task alone.
                firstObserved = firstTask is null;
                terminalObserved = terminalTask is null;

                lock (owner.gate)
                {
                    // Each admission opens a new native attempt and clears earlier publication and
                    // terminal observations; with NativeAttempt 0 before the call, both the
                    // attempt and the AdmissionObserved record carry 1.
                    Observe(observation with
                    {
                        NativeAttempt = observation.NativeAttempt + 1,
                        Admission = new AdmissionObserved(observation.NativeAttempt + 1,
                            nativeOperation, admission.Disposition),
                        FirstPublication = null,
                        Terminal = null,
                        ObservationDiagnostic = failure
                    });
                }

                // A refusal is a non-Accepted disposition with no handle; it releases the
                // selection at once, and no loop, activation or authorization follows.
                refused = admission.Disposition != PcmAdmissionDisposition.Accepted &&
                    admittedOperation is null;
                if (refused)
                {
                    RecordConsumption($"Validated gameplay PCM; Engine admission: {admission.Disposition}");
                    consumption = PcmConsumption.NotAccepted;
                    lock (owner.gate)
                    {
                        ReleaseSelection();
                    }

                    error = $"Output admission: {admission.Disposition}";
                    // When the owner counts this refusal as unheard, the method ends Completed or
                    // Cancelled rather than Failed, provided no failure was recorded.
                    unheardRefusal = owner.UnheardRefusal(this, admission);
                    if (unheardRefusal)
                    {
                        owner.PlaybackTrace?.Record(Id, "audio.listener-absent-refused",
                            ("disposition", admission.Disposition));
                    }
                }
                else if (admittedOperation is null)
                {
                    FailPcmOutput("Admitted output returned no operation handle.",
                        PresentationText.Text("Audio.Retirement.MissingHandle",
                            "Admitted output returned no operation handle."));
                }
                else if (admission.Disposition != PcmAdmissionDisposition.Accepted)
                {
                    FailPcmOutput("Refused output unexpectedly returned an owned operation.",
                        PresentationText.Text("Audio.Retirement.RefusedHandle",
                            "Refused output unexpectedly returned an owned operation."));
                }

                if (!refused)
                {
                    if (admission.Disposition == PcmAdmissionDisposition.Accepted)
                    {
                        localMonitoring?.Admitted();
                    }

                    ObserveOutput();
                    // Activation starts only with no failure, no observed completion and the
                    // selection still reserved; Continuous voice needs no activation, a missing
                    // activation fails with a message, and otherwise ActivateAsync receives
                    // SelectionReservedLocked so it can keep checking the reservation.
                    if (failure is null && !terminalObserved && SelectionReservedLocked())
                    {
                        activationWork = request.Voice == VoiceInputMode.Continuous
                            ? Task.FromResult(new StartActivation(true, null))
                            : activation is null
                                ? Task.FromResult(new StartActivation(false, "Input/PTT output is not configured."))
                                : activation.ActivateAsync(request, SelectionReservedLocked, cancellation.Token);
                    }

                    var limits = admittedLimits;
                    // Each phase gets its own limit plus this cleanup bound; for example,
                    // AuthorizationWait 2s, RetirementObservation 1s and
                    // CompletionNotificationMargin 0.5s give a first deadline of 3.5s.
                    var cleanupBound = limits.RetirementObservation + limits.CompletionNotificationMargin;
                    Task deadline = Task.CompletedTask;
                    bool stopping = false;

                    // Replaces the deadline task without cancelling the earlier delay; phaseTimer
                    // cancels all of them when the method leaves the try.
                    void StartDeadline(TimeSpan limit)
                    {
                        deadline = Task.Delay(limit, owner.timeProvider, phaseTimer.Token);
                    }

                    // stopping is never reset: once set, the loop stops waiting on cancellation,
                    // activation and listener rechecks, and waits only for the output tasks or the
                    // deadline.
                    void BeginStopping()
                    {
                        stopping = true;
                    }

                    // Returns true only when the listener is unheard, no completion was observed
                    // and the cancel returned a successful proof; a thrown or unproven stop
                    // records a failure, begins stopping and returns false.
                    async Task<bool> StopIfListenerAbsentAsync()
                    {
                        bool unheard;
                        lock (owner.gate)
                        {
                            unheard = !terminalObserved && owner.ListenerUnheardAt(this);
                        }

                        if (!unheard)
                        {
                            return false;
                        }

                        listenerStopIssued = true;
                        CleanupResult stop;
                        try
                        {
                            stop = await admittedOperation!.CancelAsync(
                                $"Operation {Id}: listener absent after {owner.ListenerAbsenceGrace}.").ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            CapturePcmOutputFailure("Listener-absence stop",
                                "Audio.Retirement.ListenerAbsenceStop", exception);
                            BeginStopping();
                            return false;
                        }

                        if (!stop.Success)
                        {
                            string diagnostic = $"Listener-absence stop returned no complete proof: {stop.Diagnostic}";
                            FailPcmOutput(diagnostic,
                                PresentationText.Text("Audio.Retirement.ListenerAbsenceFailed", diagnostic));
                            BeginStopping();
                            return false;
                        }

                        lock (owner.gate)
                        {
                            listenerAbsentEnd = true;
                        }

                        return true;
                    }

                    // The first deadline covers the wait for activation and authorization.
                    StartDeadline(limits.AuthorizationWait + cleanupBound);

                    // With no activation work, activation counts as received, so authorization is
                    // never requested and stays null.
                    bool activationReceived = activationWork is null;
                    string phase = "authorization";
                    var phasePresentation = PresentationText.Text("Audio.Retirement.AuthorizationPhase",
                        "authorization");
                    bool listenerAbsenceScheduled = false;
                    Task? listenerAbsentRecheck = null;
                    while (true)
                    {
                        ObserveOutput();
                        FlushPcmOutput();
                        // Each pass refreshes the observations first; stopping begins on
                        // cancellation, an observed completion, a completion still waiting for its
                        // publication, or any recorded failure.
                        if (cancelled || terminalObserved || TerminalCreditRetentionRequired() || failure is not null)
                        {
                            BeginStopping();
                        }

                        // A first publication without effect ends the attempt, and one seen before
                        // the authorization handoff is recorded as a failure.
                        if (first is not null && first.Effect != OutputEffect.Published)
                        {
                            BeginStopping();
                        }
                        else if (first is not null && !authorizationHandedOff)
                        {
                            FailPcmOutput("FirstPublication preceded the required authorization handoff.",
                                PresentationText.Text("Audio.Retirement.EarlyPublication",
                                    "FirstPublication preceded the required authorization handoff."));
                            BeginStopping();
                        }

                        // Runs once, when activation completes; a successful activation requests
                        // authorization, and only Authorized moves to the transmission phase with
                        // a fresh AuthorizedTransmission deadline.
                        if (!stopping && !activationReceived && activationWork!.IsCompleted)
                        {
                            activationReceived = true;
                            try
                            {
                                var activationResult = await activationWork.ConfigureAwait(false);
                                owner.PlaybackTrace?.Record(Id, "audio.activation-result",
                                    ("success", activationResult.Success),
                                    ("error", activationResult.Error));
                                lock (owner.gate)
                                {
                                    this.activationResult = activationResult;
                                }

                                if (!activationResult.Success)
                                {
                                    error = activationResult.Error ?? "Start permission retired.";
                                }
                                else
                                {
                                    localMonitoring?.PttReady();
                                    authorization = await AwaitAuthorizationAsync().ConfigureAwait(false);
                                    if (authorization == PcmAuthorizationResult.Authorized)
                                    {
                                        phase = "authorized transmission";
                                        phasePresentation = PresentationText.Text(
                                            "Audio.Retirement.TransmissionPhase",
                                            "authorized transmission");
                                        localMonitoring?.Start(clip, variant.Id, "Authorization");
                                        StartDeadline(
                                            limits.AuthorizedTransmission + cleanupBound);
                                    }
                                }

                                if (authorization != PcmAuthorizationResult.Authorized)
                                {
                                    // ??= keeps an activation error; otherwise, for example, a
                                    // PreexistingTransmission result gives "Output authorization:
                                    // PreexistingTransmission" and a null result gives "Output
                                    // authorization: not requested".
                                    error ??= $"Output authorization: {authorization?.ToString() ?? "not requested"}";
                                    BeginStopping();
                                }
                            }
                            catch (Exception exception)
                            {
                                CapturePcmOutputFailure("Activation or authorization",
                                    "Audio.Retirement.Activation", exception);
                                BeginStopping();
                            }

                            // Restarts the pass at once, because authorization can take long and
                            // the output tasks may have completed in the meantime.
                            continue;
                        }

                        // Scheduled at most once, after an authorized and published output, for
                        // the clip duration plus the grace; a 3s clip with a 2s grace gives a
                        // first check 5s after the publication is seen.
                        if (!stopping && !listenerAbsenceScheduled &&
                            owner.ListenerAbsenceProbe is not null && admittedOperation is not null &&
                            authorization == PcmAuthorizationResult.Authorized &&
                            first is { Effect: OutputEffect.Published } && !terminalObserved)
                        {
                            listenerAbsenceScheduled = true;
                            listenerAbsentRecheck = Task.Delay(
                                ClipDuration(clip) + owner.ListenerAbsenceGrace,
                                owner.timeProvider, deadlineCanceller.Token);
                        }

                        // A successful absence stop leaves the loop without waiting for the
                        // completion, a failed stop continues in stopping mode, and otherwise the
                        // check repeats every ListenerAbsenceRecheck.
                        if (!stopping && listenerAbsentRecheck is not null && listenerAbsentRecheck.IsCompleted)
                        {
                            listenerAbsentRecheck = null;
                            if (await StopIfListenerAbsentAsync().ConfigureAwait(false))
                            {
                                break;
                            }

                            if (stopping)
                            {
                                continue;
                            }

                            listenerAbsentRecheck = Task.Delay(
                                ListenerAbsenceRecheck,
                                owner.timeProvider, deadlineCanceller.Token);
                            continue;
                        }

                        // Normal exit: both output tasks are observed.
                        if (firstObserved && terminalObserved)
                        {
                            break;
                        }

                        // A passed deadline records a failure and begins stopping; the deadline
                        // stays completed, so the next pass breaks unless both tasks were observed
                        // first.
                        if (deadline.IsCompleted)
                        {
                            FailPcmOutput(
                                $"Admitted {phase} observation bound exceeded; actual work remains retained.",
                                PresentationText.Text("Audio.Retirement.ObservationBound",
                                    $"Admitted {phase} observation bound exceeded; actual work remains retained.",
                                    phasePresentation));
                            if (stopping)
                            {
                                break;
                            }

                            BeginStopping();
                            continue;
                        }

                        // The deadline is always awaited; the completion is left out while its
                        // credit is retained, so an early completion does not wake the loop
                        // repeatedly before its publication arrives.
                        var wakes = new List<Task> { deadline };
                        if (!stopping)
                        {
                            wakes.Add(cancelledSignal.Task);
                        }

                        if (!activationReceived && !stopping)
                        {
                            wakes.Add(activationWork!);
                        }

                        if (!firstObserved && firstTask is not null)
                        {
                            wakes.Add(firstTask);
                        }

                        if (!terminalObserved && terminalTask is not null && !TerminalCreditRetentionRequired())
                        {
                            wakes.Add(terminalTask);
                        }

                        if (!stopping && listenerAbsentRecheck is not null)
                        {
                            wakes.Add(listenerAbsentRecheck);
                        }

                        // WhenAny never throws for a faulted task; each pass re-reads all state
                        // instead.
                        await Task.WhenAny(wakes).ConfigureAwait(false);
                    }

                    lock (owner.gate)
                    {
                        // Reprepare requires no cancellation, no failure, a NotPublished first
                        // publication, an untransmitted end and a replacement candidate among the
                        // eligible variants.
                        reprepare = !cancelled && failure is null &&
                            first is { Effect: OutputEffect.NotPublished } &&
                            notTransmitted && cycle.ReplacementCandidate(eligible.ToHashSet()) is not null;
                    }

                    if (!reprepare)
                    {
                        // CloseTransmission is called here and again after the try, which covers
                        // paths where an exception skipped this line.
                        CloseTransmission();
                    }
                }
            }
            catch (OperationCanceledException) when (cancelled)
            {
                // Only a cancellation exception after this playback was cancelled ends as
                // "Playback cancelled."; any other cancellation is recorded below as an output
                // failure.
                error = "Playback cancelled.";
            }
            catch (Exception exception)
            {
                CapturePcmOutputFailure("Admitted output", "Audio.Retirement.Admitted", exception);
            }
            finally
            {
                phaseTimer.Cancel();
                phaseTimer.Dispose();
                deadlineCanceller.Cancel();
                deadlineCanceller.Dispose();
                ReleasePreservation();
            }

            // Without admission there is no output to settle, so the result comes straight from
            // the cancelled flag and the texts collected so far.
            if (!admitted)
            {
                return (cancelled ? PlaybackStage.Cancelled : PlaybackStage.Failed,
                    Combine(error, failure), false);
            }

            if (!refused)
            {
                if (!reprepare)
                {
                    CloseTransmission();
                }

                // An admitted operation whose completion never arrived is cancelled here.
                if (terminal is null)
                {
                    CancelAdmitted();
                }
            }

            // The final flush records anything that arrived during closing, and a failure is
            // written into the observation's diagnostic.
            FlushPcmOutput();
            lock (owner.gate)
            {
                if (failure is not null)
                {
                    Observe(observation with { ObservationDiagnostic = failure });
                }
            }

            // Started without being awaited; it keeps observing the output and releases the
            // selection after this method returns.
            admittedObservation = ObservedAdmission();
            // Before switching variant, the terminal cleanup must show observed completion, joined
            // work, complete native retirement and no unresolved or overflowed counts.
            if (reprepare && !cancelled && failure is null && notTransmitted && first is
                { Effect: OutputEffect.NotPublished } && terminal is
                { Cleanup:
                { CompletionObserved: true, ManagedWorkJoined: true, NativeRetirement:
                    PcmNativeRetirement.Complete, UnresolvedCount: 0, CountOverflowed: false } })
            {
                // PTT retirement and the preservation release must both finish within
                // RetirementObservation plus CompletionNotificationMargin and report only null
                // release results before a replacement is assigned.
                var pttRelease = RetirePtt();
                var replacementRelease = Task.WhenAll(pttRelease, preservationRelease);
                var replacementLimit = new CancellationTokenSource();
                try
                {
                    await Task.WhenAny(replacementRelease,
                        Task.Delay(
                            admittedLimits.RetirementObservation +
                            admittedLimits.CompletionNotificationMargin,
                            owner.timeProvider, replacementLimit.Token)).ConfigureAwait(false);
                    replacementLimit.Cancel();
                    if (replacementRelease.IsCompletedSuccessfully &&
                        replacementRelease.Result.All(release => release is null))
                    {
                        lock (owner.gate)
                        {
                            // Cancellation and the candidate are checked again under the gate,
                            // because both can change during the wait.
                            if (!cancelled && cycle.ReplacementCandidate(eligible.ToHashSet()) is { } replacement)
                            {
                                // This attempt's result is archived with an empty history of its
                                // own, so the list stays flat while each later result carries all
                                // earlier attempts.
                                previousAttempts = previousAttempts.Add(admittedResult! with
                                {
                                    PreviousAttempts = ImmutableArray<AdmittedPcmResult>.Empty
                                });
                                cycle.AssignReplacement(Id, replacement);

                                // Every per-attempt field is reset so the next RunAsync starts
                                // from a fresh admission.
                                admittedOperation = null;
                                admittedResult = null;
                                admittedCleanup = null;
                                admittedCancelFailure = null;
                                admittedCancelAttempted = false;
                                admittedPending = false;
                                authorizationHandedOff = false;
                                nativeAuthorized = false;
                                listenerAbsentEnd = false;
                                activationWork = null;
                                activationResult = null;
                                pttRetirement = null;
                                observeOutput = null;
                                return (PlaybackStage.Prepared, null, true);
                            }
                        }
                    }

                    // Any other outcome of the reprepare wait is recorded as a failure and flushed
                    // into the admitted result.
                    FailPcmOutput("Sequential reprepare retirement is unresolved.",
                        PresentationText.Text("Audio.Retirement.Reprepare",
                            "Sequential reprepare retirement is unresolved."));
                    FlushPcmOutput();
                }
                finally
                {
                    replacementLimit.Dispose();
                }
            }

            // The earlier closes were skipped for reprepare, so a reprepare that did not return
            // closes transmission here.
            if (reprepare)
            {
                CloseTransmission();
            }

            bool unheardCompleted;
            // The lock is needed because ObservedAdmission may still be updating terminal and
            // notTransmitted.
            lock (observationGate)
            {
                // A successful absence stop before any terminal, or an issued stop whose end was
                // not transmitted, counts as finished unheard when no error or failure was
                // recorded.
                unheardCompleted = failure is null && error is null &&
                    (listenerAbsentEnd && terminal is null ||
                        listenerStopIssued && terminal is not null &&
                        (notTransmitted || terminal.Transmission == PcmTransmissionEnd.NotTransmitted));
            }

            if (unheardCompleted)
            {
                return (cancelled ? PlaybackStage.Cancelled : PlaybackStage.Completed, null, false);
            }

            if (refused && unheardRefusal && failure is null)
            {
                return (cancelled ? PlaybackStage.Cancelled : PlaybackStage.Completed, null, false);
            }

            // A non-success output outcome adds its reason; for example, Functional Cancelled with
            // reason R appends "Output Cancelled: R".
            error = Combine(error, failure);
            if (terminal is not null && terminal.Functional != PcmFunctionalOutcome.Success)
            {
                error = Combine(error, $"Output {terminal.Functional}: {terminal.Reason}");
            }

            PlaybackStage stage;
            if (terminal is { Functional: PcmFunctionalOutcome.Success } &&
                failure is null && error is null)
            {
                stage = PlaybackStage.Completed;
            }
            else
            {
                // Cancelled requires the output to report Cancelled, no failure, an activation
                // that did not fail and an authorization that was never requested or was
                // Authorized; an error text can still accompany Cancelled, and any other case is
                // Failed.
                bool cancelledOutcome = terminal is { Functional: PcmFunctionalOutcome.Cancelled } &&
                    failure is null &&
                    (activationResult?.Success ?? true) &&
                    (!authorization.HasValue || authorization == PcmAuthorizationResult.Authorized);
                stage = cancelledOutcome ? PlaybackStage.Cancelled : PlaybackStage.Failed;
            }

            return (stage, error, false);
        }
    }
}
