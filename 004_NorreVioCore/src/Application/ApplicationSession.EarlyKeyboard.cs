/*
 * Handles three jobs on the session's shared gate: summing up deactivation cleanup, admitting
 * keyboard commands early, and small profile and settings edits. RefreshDeactivationCleanup folds
 * the captured playback, Monitoring, preview, recording and overlay-host tasks into one
 * deactivation result. ObserveDeactivationCleanupAsync reruns it and publishes after each task
 * finishes. Early admission takes two steps: TryAdmitKeyboardCommand, or TryInspectEarlyKeyboard
 * for a read-only check, uses Monitor.TryEnter, so a busy gate means refusal instead of waiting.
 * An admitted command is later run or cancelled once, by CompleteKeyboardCommand. The setters take
 * the gate and pass a record copy to EditSlot, EditVariant, Commit, ConfigureSettings or
 * CommitSettings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using DomainModifiers = NorreVio.Core.Domain.Modifiers;
namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Recomputes the deactivation outcome from the current state of each captured task, and may
    /// run while tasks are still in flight. Faults, cancellations and per-operation results are
    /// collected into failures. The outcome is then FailedOrUncertain if anything was collected,
    /// else Joined when all tasks have finished, else Pending. Its callers here hold gate, and it
    /// writes request.CleanupObserved and request.Result.
    /// </summary>
    private void RefreshDeactivationCleanup(DeactivationRequest request)
    {
        var tasks = request.Playback.Select<IAudioOperation, Task>(o => o.Retirement)
            .Concat(request.Monitoring.Select<IGameplayMonitoringOperation, Task>(o => o.Retirement))
            .Concat(request.PreviewJoin is null ? [] : [request.PreviewJoin])
            .Concat(request.Recording is null ? [] : [request.Recording])
            .Concat(request.Host is null ? [] : [request.Host.Completion])
            .ToArray();
        var failures = new List<PresentationText>();
        if (request.CancelError is { } cancelError) failures.Add(cancelError);
        foreach (var task in tasks)
            if (task.IsFaulted || task.IsCanceled)
                failures.Add(task.Exception?.GetBaseException() is { } exception ? ExceptionPresentation.For(exception) : PresentationText.Text("Deactivation.Detail.TaskCancelled", "Owned cleanup task cancelled without a terminal result."));
        foreach (var operation in request.Playback)
        {
            // Prefers the retirement result and falls back to the completion result, so a finished
            // operation is inspected even while its retirement is still running. With neither task
            // finished, there is nothing to judge yet.
            var result = operation.Retirement.IsCompletedSuccessfully ? operation.Retirement.Result : operation.Completion.IsCompletedSuccessfully ? operation.Completion.Result : null;
            // RetirementPending counts as a failure only once the Retirement task itself has
            // completed.
            if (result is { } playback && (playback.CleanupError != null || playback.PttCleanupError != null || playback.OutputCleanup != null || (operation.Retirement.IsCompleted && playback.RetirementPending)))
            {
                // The canonical text takes the first error present, in order: cleanup,
                // push-to-talk cleanup, output cleanup.
                string? technical = playback.CleanupError ?? playback.PttCleanupError ?? playback.OutputCleanup?.ToString();
                var text = PlaybackResultPresentation.For(playback) ?? PresentationText.Text("Deactivation.Detail.PlaybackUnconfirmed", "actual retirement remains unconfirmed");
                failures.Add(PresentationText.Text("Deactivation.Detail.Playback", $"Playback {operation.Id}: {technical ?? "actual retirement remains unconfirmed"}", operation.Id.ToString(), text));
            }
        }
        foreach (var operation in request.Monitoring)
        {
            var result = operation.Retirement.IsCompletedSuccessfully ? operation.Retirement.Result : operation.Completion.IsCompletedSuccessfully ? operation.Completion.Result : null;
            // A Monitoring operation is reported when it was not retired, ended in the Failed
            // stage, or still holds a render that is not disposed.
            if (result is { } monitored && (!monitored.Retired || monitored.State.Stage == MonitoringStage.Failed || monitored.Render is { Disposed: false }))
            {
                var text = monitored.State.Detail is not null ? MonitoringResultPresentation.For(monitored) : monitored.Render?.Error is not null ? LocalRenderPresentation.For(monitored.Render) : PresentationText.Text("Deactivation.Detail.MonitoringUnconfirmed", "retirement unconfirmed");
                failures.Add(PresentationText.Text("Deactivation.Detail.Monitoring", $"Monitoring {operation.State.PlaybackId}: {monitored.State.Detail ?? monitored.Render?.Error ?? "retirement unconfirmed"}", operation.State.PlaybackId.ToString(), text));
            }
        }
        var hostCleanup = request.Host?.Completion;
        // A host completion that finishes with a non-null string carries a failure description; a
        // null result adds nothing.
        if (hostCleanup?.IsCompletedSuccessfully == true && hostCleanup.Result is { } hostFailure)
            failures.Add(PresentationText.Text("Deactivation.Detail.Overlay", "Overlay withdrawal: " + hostFailure, StringTaskPresentation.For(request.Host!.Completion) ?? PresentationText.Raw(hostFailure)));
        var recording = request.Recording;
        if (recording?.IsCompletedSuccessfully == true && recording.Result.TechnicalFailure is { } recordingFailure)
            failures.Add(PresentationText.Text("Deactivation.Detail.Recording", $"Recording {recording.Result.State.OperationId}: {recordingFailure}", recording.Result.State.OperationId.ToString(), RecordingResultPresentation.For(recording.Result)));
        // Faulted and cancelled tasks also count as completed, so joined can be true alongside
        // failures, and failures still win when the outcome is chosen below.
        bool joined = tasks.All(t => t.IsCompleted);
        request.CleanupObserved = joined;
        // Failures with the same canonical text are listed once, but the outcome branches test the
        // count before deduplication.
        var distinctFailures = failures.DistinctBy(e => e.Canonical).ToArray();
        var detail = failures.Count != 0 ? PresentationText.Text("Deactivation.Detail.CleanupFailed", "Profile is inactive; cleanup failed or is uncertain: " + string.Join("; ", distinctFailures.Select(e => e.Canonical)), new PresentationTextSequence("; ", [.. distinctFailures.Cast<object>()])) :
            joined ? PresentationText.Text("Deactivation.Detail.CleanupJoined", "Profile deactivated; captured cleanup operations joined.") : PresentationText.Text("Deactivation.Detail.CleanupPending", "Profile is inactive; captured playback, Monitoring or local cleanup remains pending.");
        request.Result = DeactivationPresentation.Attach(request.Result with { Cleanup = failures.Count != 0 ? DeactivateCleanup.FailedOrUncertain : joined ? DeactivateCleanup.Joined : DeactivateCleanup.Pending, Diagnosis = failures.Count != 0 ? DeactivateDiagnosis.CleanupFailed : joined ? DeactivateDiagnosis.Deactivated : DeactivateDiagnosis.CleanupPending, Detail = detail.Canonical }, detail);
    }
    /// <summary>
    /// Awaits the captured cleanup tasks one at a time and republishes the summary after each, so
    /// observers see partial progress. Task exceptions are swallowed because
    /// RefreshDeactivationCleanup reads faults from task state. Returns true only when the final
    /// outcome is Joined.
    /// </summary>
    private async Task<bool> ObserveDeactivationCleanupAsync(DeactivationRequest request)
    {
        // Collected into a set, so a task captured twice is awaited and removed once.
        var tasks = request.Playback.Select<IAudioOperation, Task>(o => o.Retirement)
            .Concat(request.Monitoring.Select<IGameplayMonitoringOperation, Task>(o => o.Retirement))
            .Concat(request.PreviewJoin is null ? [] : [request.PreviewJoin])
            .Concat(request.Recording is null ? [] : [request.Recording])
            .Concat(request.Host is null ? [] : [request.Host.Completion])
            .ToHashSet();
        while (tasks.Count != 0)
        {
            var completed = await Task.WhenAny(tasks).ConfigureAwait(false);
            try { await completed.ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
            tasks.Remove(completed);
            lock (gate)
            {
                RefreshDeactivationCleanup(request);
                Publish();
            }
        }
        // Runs once more after the loop, so an empty task set still gets a computed result.
        lock (gate) { RefreshDeactivationCleanup(request); Publish(); }
        return request.Result.Cleanup == DeactivateCleanup.Joined;
    }

    /// <summary>
    /// Returns null both when the gate is busy and when early handling is unavailable, so the two
    /// cases cannot be told apart.
    /// </summary>
    public InputRelevance? TryInspectEarlyKeyboard(RadialKeyObservation key)
    {
        if (!Monitor.TryEnter(gate)) return null;
        try { return EarlyKeyboardAvailable(key) ? InspectInputRelevance(key.Context, key.Input.ScanCode, false) : null; }
        finally { Monitor.Exit(gate); }
    }
    private bool EarlyOverlaySlotWindow()
    {
        if (!OrdinaryPageEligible || ordinaryPresentation is not { } presentation) return false;
        return EarlyOrdinaryDeadline(presentation);
    }
    /// <summary>
    /// Open only for the deadline recorded for this exact presentation object, when that deadline
    /// is not reset-only and still current. The window is half-open: with Start at timestamp S and
    /// a 500 ms duration, a key at S is inside and one exactly 500 ms later is outside. A
    /// non-positive timestamp frequency closes it.
    /// </summary>
    private bool EarlyOrdinaryDeadline(OrdinaryPresentation presentation)
    {
        if (ordinaryDeadline is not { } deadline || deadline.ResetOnlyStyle is not null ||
            !ReferenceEquals(presentation, deadline.Presentation) || !DeadlineCurrent(deadline) ||
            onDemandClock.TimestampFrequency <= 0) return false;
        long now = onDemandClock.GetTimestamp();
        return now >= deadline.Start &&
               onDemandClock.GetElapsedTime(deadline.Start, now).Ticks < deadline.DurationTicks;
    }
    /// <summary>
    /// Decides whether a key may be admitted early while the overlay is shown. Any listed blocker
    /// refuses, such as a pending profile transition, an open interaction, an appearance editor or
    /// an unavailable host. With no visibility request, it passes only when no presentation, radial
    /// or pending visibility remains.
    /// </summary>
    private bool EarlyOverlayHideWindow(RadialKeyObservation key)
    {
        if (profileTransitionPending || !OrdinaryOnDemand || interactionState || interactionTransition ||
            !overlayVisibilityKnown || !visibleConfirmed || appearanceEditor is not null ||
            OverlayEligibilityLocked() != OverlayEligibility.Eligible ||
            overlayHostAvailability != OverlayHostAvailability.Available) return false;
        if (!visibilityRequested)
            return ordinaryPresentation is null && radial is null && pendingVisibility is null;
        if (ordinaryPresentation is not { ShowAcknowledged: true } presentation ||
            !OrdinaryCurrent(presentation)) return false;
        // Without a radial session, the ordinary deadline window decides. With one, scan code 0x0F
        // with Alt held is refused when the radial's modifier category is Alt; otherwise the
        // radial must still be current.
        if (radial is not { } session) return EarlyOrdinaryDeadline(presentation);
        return (session.Modifier?.Category != DomainModifiers.Alt ||
                key.Input.ScanCode != 0x0F || (key.Input.Modifiers & DomainModifiers.Alt) == 0)
               && RadialCurrent(session);
    }
    /// <summary>
    /// Shared entry check for both early paths. The key must be a fresh key-down from the tactical
    /// source that is not injected, not a repeat and not a modifier, and carries an observation
    /// sequence. Its context must be current, suppression must be enabled, and no admission may be
    /// pending.
    /// </summary>
    private bool EarlyKeyboardAvailable(RadialKeyObservation key)
    {
        if (closing || !settings.PreventCommandKeyDelivery || pendingKeyboardAdmission is not null ||
            !key.Down || key.Modifier || key.Input.Injected || key.Input.Repeat ||
            key.Input.ObservationSource != tacticalInputSource ||
            key.Input.ObservationSequence is null || !CanSuppressPrincipal(key.Input.ScanCode) ||
            !InputContextCurrent(key.Context)) return false;
        // && binds tighter than ||, so either of two things is enough: no radial and no reserved
        // page cycle with the slot window open, or the hide window alone.
        return radial is null && reservedPageCycle is null && EarlyOverlaySlotWindow() ||
               EarlyOverlayHideWindow(key);
    }
    /// <summary>
    /// Runs normal key handling against an EarlyKeyboardCapture and returns true only if the
    /// capture accepted a command. The accepted command records the input winner and is later run
    /// or cancelled through CompleteKeyboardCommand.
    /// </summary>
    public bool TryAdmitKeyboardCommand(
        RadialKeyObservation key,
        Func<bool> current,
        Func<KeyboardCommandAdmission, bool> publish)
    {
        if (!Monitor.TryEnter(gate)) return false;
        try
        {
            if (!EarlyKeyboardAvailable(key) || !current()) return false;
            var capture = new EarlyKeyboardCapture(this, key, current, publish);
            var result = HandleObservedKeyCore(key, false, current, capture);
            if (capture.Accepted is not { } command) return false;
            command.Winner = result.InputWinner;
            return true;
        }
        finally { Monitor.Exit(gate); }
    }
    /// <summary>
    /// Decides from stored validation alone whether a slot's key may be suppressed early. The
    /// profile, page, publication and audio validation must all match the active, accepted,
    /// complete revision, and in push-to-talk mode a push-to-talk binding must exist.
    /// </summary>
    private bool KnownSlotForEarlySuppression(ProfileDocument profile, SlotTarget target, SlotDocument slot)
    {
        if (!EarlyOverlaySlotWindow()) return false;
        if (target.Location is not PageLocalLocation location ||
            activePage is not { } active || location.PageId != active ||
            activeProfile is not { } activeId || profile.Id != activeId ||
            slot.Variants.IsEmpty ||
            !ReferenceEquals(profiles.GetValueOrDefault(profile.Id), profile) ||
            profilePublication.GetValueOrDefault(profile.Id) is not { } publication ||
            publication.Validation != ProfileValidationStatus.Accepted ||
            publication.AudioValidation is not { Complete: true } validation ||
            publication.WorkingRevision != profile.Revision ||
            publication.PublishedValidationError is not null ||
            validation.ProfileId != profile.Id || validation.ProfileRevision != profile.Revision ||
            validation.Variants.IsDefaultOrEmpty ||
            preparingProfiles.GetValueOrDefault(profile.Id)?.Pending == true ||
            (settings.Voice == VoiceInputMode.PushToTalk &&
             !settings.Bindings.ContainsKey(GlobalAction.PushToTalk)))
            return false;
        // Each variant needs a matching validation entry with known eligibility, and at least one
        // must be Eligible. Variants rated Eligible and another known value qualify the slot; a
        // single missing or Unknown entry refuses it.
        bool eligible = false;
        foreach (var variant in slot.Variants)
        {
            var value = validation.Variants.FirstOrDefault(v =>
                v.Location == target.Location && v.SlotId == target.SlotId &&
                v.VariantId == variant.Id && v.Asset == variant.Asset);
            if (value is null || value.Eligibility == VariantGameplayEligibility.Unknown)
                return false;
            eligible |= value.Eligibility == VariantGameplayEligibility.Eligible;
        }
        return eligible;
    }
    /// <summary>
    /// Completes an early admission at most once. A command this session does not own, or no longer
    /// holds as pending, gets Unbound and changes nothing.
    /// </summary>
    public TriggerResult CompleteKeyboardCommand(KeyboardCommandAdmission command, Func<bool> current)
    {
        lock (gate)
        {
            if (!ReferenceEquals(command.Owner, this) || command.Completed ||
                !ReferenceEquals(pendingKeyboardAdmission, command))
                return new TriggerResult(TriggerDisposition.Unbound, null);
            // Marked complete and cleared before execution, so a repeated completion or a
            // CancelKeyboardCommand finds nothing pending.
            command.Completed = true;
            Volatile.Write(ref pendingKeyboardAdmission, null);
            // A closed session, a stale caller or a changed input context cancels the command, yet
            // the principal key is still reported consumed and the result is flagged as cancelled
            // after admission.
            if (closing || !current() || !InputContextCurrent(command.Key.Context))
            {
                PlaybackTrace?.Record(command.CommandId, "application.early-command-cancelled", ("winner", command.Winner));
                return new TriggerResult(TriggerDisposition.NoActiveContext, null) { PrincipalKeyConsumed = true, AdmittedEarly = true, CancelledAfterAdmission = true, InputWinner = command.Winner };
            }
            try { return TraceTrigger(command.Execute() with { PrincipalKeyConsumed = true, AdmittedEarly = true, InputWinner = command.Winner }, "application.early-command-executed"); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // An execution failure becomes the session's lifecycleError and is published; the
                // result still reports the key consumed, but without the cancelled flag.
                lifecycleError = exception.Message;
                Publish();
                PlaybackTrace?.Record(command.CommandId, "application.early-command-failed", ("winner", command.Winner), ("detail", exception.Message));
                return new TriggerResult(TriggerDisposition.NoActiveContext, null) { PrincipalKeyConsumed = true, AdmittedEarly = true, InputWinner = command.Winner };
            }
        }
    }
    /// <summary>
    /// Completing with a callback that always returns false forces the cancelled path. Monitor
    /// locks are reentrant, so the nested lock in CompleteKeyboardCommand does not block.
    /// </summary>
    public void CancelKeyboardCommand(Guid source)
    {
        lock (gate)
            if (pendingKeyboardAdmission is { Key.Input.ObservationSource: { } key } pending && key == source)
                CompleteKeyboardCommand(pending, static () => false);
    }
    public void RenameSlot(Guid profile, Guid page, Guid slot, string label)
    {
        lock (gate) EditSlot(profile, page, slot, s => s with { Label = label });
    }
    public void SetSelectionMode(Guid profile, Guid page, Guid slot, SelectionMode mode)
    {
        lock (gate) EditSlot(profile, page, slot, s => s with { Mode = mode });
    }
    public void SetProfileProcessing(Guid profile, ProfileProcessingField field, float value)
    {
        lock (gate)
        {
            var current = profiles[profile];
            // An unrecognized field throws before Commit, so nothing changes.
            var changed = current with { Processing = field switch { ProfileProcessingField.PitchSemitones => current.Processing with { PitchSemitones = value }, ProfileProcessingField.Speed => current.Processing with { Speed = value }, _ => throw new ArgumentOutOfRangeException(nameof(field)) } };
            Commit(changed);
        }
    }
    public void SetSlotGain(Guid profile, Guid page, Guid slot, float value)
    {
        lock (gate) EditSlot(profile, page, slot, s => s with { Defaults = new GainSettings(value) });
    }
    public void RenameVariant(Guid profile, Guid page, Guid slot, Guid variant, string label)
    {
        lock (gate) EditVariant(profile, page, slot, variant, v => v with { Label = label });
    }
    public void SetVariantGain(Guid profile, Guid page, Guid slot, Guid variant, float? value)
    {
        lock (gate) EditVariant(profile, page, slot, variant, v => v with { Settings = v.Settings with { Gain = value } });
    }
    /// <summary>
    /// Each of these two setters passes the other setting unchanged to ConfigureSettings.
    /// </summary>
    public void SetMasterGain(float value)
    {
        lock (gate) ConfigureSettings(value, settings.Voice);
    }
    public void SetVoiceMode(VoiceInputMode value)
    {
        lock (gate) ConfigureSettings(settings.MasterGain, value);
    }
    public void ClearGlobalBinding(GlobalAction action)
    {
        lock (gate)
        {
            Open();
            // Checked after Open and before any change, so an undefined value leaves settings
            // untouched.
            if (!Enum.IsDefined(action)) throw new ArgumentException("Invalid global action.", nameof(action));
            ConfigureSettings(settings.MasterGain, settings.Voice, settings.Bindings.Remove(action));
        }
    }
    public void SetMonitoringEnabled(bool value)
    {
        // Each of these setters replaces one field on a settings copy and hands the whole record
        // to CommitSettings.
        lock (gate) CommitSettings(settings with { MonitoringEnabled = value });
    }
    public void SetPreventCommandKeyDelivery(bool value)
    {
        lock (gate) CommitSettings(settings with { PreventCommandKeyDelivery = value });
    }
    public void SetKeepRunningInTray(bool value)
    {
        lock (gate) CommitSettings(settings with { KeepRunningInTray = value });
    }
    public void SetLocalOutput(LocalOutputPreference value)
    {
        lock (gate) CommitSettings(settings with { LocalOutput = value });
    }
    public void SetTransmissionEndpoints(ImmutableArray<EndpointIdentity> value)
    {
        lock (gate) CommitSettings(settings with { TransmissionEndpoints = value });
    }
    public void SetRecordingInput(EndpointIdentity value)
    {
        lock (gate) CommitSettings(settings with { RecordingInput = value });
    }
}
