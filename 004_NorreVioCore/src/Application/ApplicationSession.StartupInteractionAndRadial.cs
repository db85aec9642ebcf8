/*
 * Restores a saved Interaction or InactiveEditing profile at startup, and runs the Tactical radial
 * session that a held key opens during gameplay. Startup restoration claims a flag under `gate`,
 * can enter interaction and activate the profile, and snapshots several sequence counters. It then
 * inspects the workspace outside the lock and reopens it only if every snapshot still matches. The
 * private radial helpers take no lock themselves. `BeginRadial` creates the one `radial` session,
 * `NavigateTacticalPage` advances its page, and `RetireRadial`/`CancelRadial` clear it, record
 * consumed key cycles and republish the lock-free input view. `RegisterTacticalInput` and
 * `RetireTacticalInput` manage the single input source a session is bound to.
 */
namespace NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Every return of this method passes null as the third element. The first element is either
    /// the caller's evaluation or an `ExternalChange` evaluation that keeps its evidence.
    /// </summary>
    private async Task<(RestorationEvaluation, ApplicationCommandResult, ApplicationCommandResult)>
        RestoreStartupInteractionAsync(ApplicationSettings initial,
            RestorationContextToken context, RestorationEvaluation evaluated, Func<bool> current,
            CancellationToken cancellation)
    {
        var id = initial.RestoreIntent.ProfileId;
        // Claiming `restoringOperatingState` under the lock keeps a second restoration from
        // running at the same time. This early return comes before the `try`, so the `finally`
        // never clears a flag this call did not set.
        lock (gate)
        {
            if (restoringOperatingState || !current())
                return (new RestorationEvaluation(RestorationEligibility.ExternalChange, evaluated.Evidence),
                    null, null);
            restoringOperatingState = true;
        }

        try
        {
            // Interaction mode enters interaction state and activates the profile before the
            // workspace is reopened. InactiveEditing skips straight to the workspace step.
            if (initial.RestoreIntent.OperatingMode == ProfileOperatingMode.Interaction)
            {
                Task interaction;
                // The task is started under `gate` but awaited after the lock is released, because
                // C# does not allow `await` inside a `lock` block.
                lock (gate) interaction = SetInteractionStateCoreAsync(true, true);
                await interaction.ConfigureAwait(false);
                Task<bool> admission;
                lock (gate)
                {
                    // After the await, the restore proceeds only if the caller's `current` check
                    // still holds and interaction has settled as on.
                    if (!current() || !interactionState || interactionTransition)
                        return (new RestorationEvaluation(RestorationEligibility.ExternalChange,
                            evaluated.Evidence), null, null);
                    var request = ReserveActivationRequest();
                    admission = TrackInteraction(() => ActivateCoreAsync(
                        id, request, new StartupActivation(initial, context,
                        evaluated.Evidence, initial.RestoreIntent.OverlayVisible,
                        cancellation)));
                }
                // A refused activation ends the restore as `Rejected`. It reports
                // `activationDiagnostic` when one is set.
                if (!await admission.ConfigureAwait(false))
                    lock (gate)
                        return (evaluated, CommandResult(
                            ApplicationCommandDisposition.Rejected, id, context.ContextGeneration,
                            activationDiagnostic ?? "InteractionRestorationOwnerNotAdmitted"), null);
            }

            RestorationContextToken admittedContext;
            long admittedProfileIntent, admittedInteractionIntent, admittedWorkspaceVersion;
            // These four values are compared again after the workspace inspection below. A change
            // to any of them in the meantime aborts the restore as an external change.
            lock (gate)
            {
                admittedContext = restorationContext;
                admittedProfileIntent = profileIntentSequence;
                admittedInteractionIntent = interactionIntentSequence;
                admittedWorkspaceVersion = workspaceRequestGeneration;
            }
            // The inspection runs without the lock, so any other call may change session state
            // while it is in progress.
            var observation = await InspectProfileWorkspaceAsync(id, cancellation)
                .ConfigureAwait(false);
            Task<ProfileWorkspaceResult> opening;
            lock (gate)
            {
                // Each clause detects a different intervening change. For example, a profile whose
                // SHA-256 no longer equals the `RestoreIntent` hash, or an active profile other
                // than `id`, returns `ExternalChange`. Only InactiveEditing rechecks `current()`
                // here, because the Interaction path already checked it after activation.
                if (closing || cancellation.IsCancellationRequested || !ReferenceEquals(settings, initial)
                    || admittedContext != restorationContext || admittedProfileIntent != profileIntentSequence
                    || admittedInteractionIntent != interactionIntentSequence
                    || admittedWorkspaceVersion != workspaceRequestGeneration
                    || observation.Evidence.Sha256 != initial.RestoreIntent.ProfileSha256
                    || activeProfile is { } active && active != id
                    || initial.RestoreIntent.OperatingMode == ProfileOperatingMode.InactiveEditing && !current())
                    return (new RestorationEvaluation(RestorationEligibility.ExternalChange,
                        evaluated.Evidence), null, null);
                // The workspace is opened with the inspection's token and a fresh `Guid`, so it
                // binds to exactly the state that was just inspected.
                opening = OpenProfileWorkspaceAsync(id, observation.Token, Guid.NewGuid(),
                    cancellation);
            }

            var workspace = await opening.ConfigureAwait(false);
            // Interaction is resumed only when the open granted a workspace capability.
            if (workspace.Capability is { } admitted)
                await ResumeWorkspaceInteractionAsync(admitted).ConfigureAwait(false);
            lock (gate)
            {
                // For Interaction the restored profile must also be active. For InactiveEditing no
                // profile may be active. In both cases the workspace must still be current and
                // edit `id`, and interaction must be on and settled.
                var editingRestored = workspace.Capability is { } ownerToken &&
                    IsWorkspaceCurrent(ownerToken) && WorkspaceEditingProfile == id &&
                    interactionState && !interactionTransition &&
                    (initial.RestoreIntent.OperatingMode != ProfileOperatingMode.InactiveEditing
                        ? activeProfile == id
                        : activeProfile is null);
                restoringOperatingState = false;
                if (editingRestored) AcceptSettledInteraction();
                else restorationDiagnostic = "Editing restoration was not admitted: " + workspace.Detail;
                Publish();
                return (evaluated, CommandResult(
                    editingRestored ? ApplicationCommandDisposition.Success :
                    ApplicationCommandDisposition.Rejected, id,
                    context.ContextGeneration, editingRestored ?
                    "RestoredInteraction" : "InteractionRestorationFailed"), null);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            lock (gate)
            {
                restorationDiagnostic = "Editing restoration failed; Gameplay was not requested: " +
                    exception.Message;
                Publish();
                return (evaluated, CommandResult(ApplicationCommandDisposition.Rejected, id,
                    context.ContextGeneration, restorationDiagnostic), null);
            }
        }
        finally
        {
            // The `finally` runs on every exit from the `try`, including the early
            // `ExternalChange` returns. When a settled profile operation is still current, it
            // re-tracks the restoration intent for the current `restorationContext`.
            lock (gate)
            {
                restoringOperatingState = false;
                if (!closing && settledProfileOperation is { } settled &&
                    SettledOperationCurrent(settled))
                    TrackRestorationIntent(restorationContext);
            }
        }
    }

    /// <summary>
    /// True only when the active profile's complete document selects the Tactical style, OnDemand
    /// visibility and tactical mouse. It is false when there is no active profile or no complete
    /// document.
    /// </summary>
    private bool TacticalKeyMode
    {
        get
        {
            if (activeProfile is not { } id) return false;
            var document = Complete8(effectiveProfiles.GetValueOrDefault(id));
            return document is { } efficient
                && efficient.Appearance.SelectedStyle == OverlayStyle.Tactical
                && efficient.Behavior.Visibility == OverlayVisibility.OnDemand
                && efficient.Behavior.TacticalMouseEnabled;
        }
    }
    private bool TacticalConfigured
    {
        get
        {
            if (activeProfile is not { } profileId) return false;
            var document = Complete8(effectiveProfiles.GetValueOrDefault(profileId));
            return document is not null && AssessTacticalBindings(document).Status ==
                TacticalMouseConfigurationStatus.ConfigurationEligible;
        }
    }
    /// <summary>
    /// Returns the first failing reason in a fixed order, or null when a radial may start.
    /// `BeginRadial` treats any non-null value as a refusal.
    /// </summary>
    private string TacticalUnavailableLocked()
    {
        if (!TacticalConfigured) return "Tactical Mouse configuration is dormant or ineligible.";
        if (!tacticalMouseAvailable || tacticalInputSource is null)
            return tacticalInputDiagnostic ?? "Relative mouse Input is unavailable.";
        if (ReportingCommandsSuspended || interactionState || interactionTransition || closing ||
            OverlayEligibilityLocked() != OverlayEligibility.Eligible)
            return "Gameplay context is unavailable.";
        if (overlayHostToken is null || overlayHostAvailability != OverlayHostAvailability.Available ||
            PendingTerminalRetirement() is not null)
            return "Current Overlay host is unavailable.";
        return null;
    }
    /// <summary>
    /// Also checks the session's profile by reference. Replacing the effective document makes the
    /// session stale even when the profile id is unchanged.
    /// </summary>
    private bool RadialCurrent(RadialSession s) =>
        !ReportingCommandsSuspended && !closing && !interactionState && !interactionTransition &&
        !profileTransitionPending && TacticalConfigured && tacticalMouseAvailable &&
        tacticalInputSource == s.Start.Input.ObservationSource && activeProfile == s.Profile.Id &&
        ReferenceEquals(effectiveProfiles.GetValueOrDefault(s.Profile.Id), s.Profile) &&
        GameplayContext == s.Context && overlayHostToken == s.Host &&
        overlayHostAvailability == OverlayHostAvailability.Available &&
        OverlayEligibilityLocked() == OverlayEligibility.Eligible;
    private void FenceRadialContext()
    {
        if (radial is not null && !RadialCurrent(radial))
            CancelRadial("Radial Input/Profile/host/Gameplay context retired.");
    }
    /// <summary>
    /// A session that is no longer `radial` is ignored. Its final view is kept in `retiredRadial`
    /// as `SelectionReleased` or `Cancelled`.
    /// </summary>
    private void RetireRadial(RadialSession s, bool selected, string diagnostic)
    {
        if (!ReferenceEquals(radial, s)) return;
        retiredRadial = RadialViewLocked() with
        {
            Phase = selected ? RadialSessionPhase.SelectionReleased : RadialSessionPhase.Cancelled,
            Diagnostic = diagnostic
        };
        // Marks this hold press as used. If `ControlCycle` is 7, a later observation of the same
        // scan with `Cycle` 7 fails the `>= key.Cycle` check in `BeginRadial`, while cycle 8
        // passes.
        consumedModifierCycles[s.ControlScan] = s.ControlCycle;
        if (s.PrimaryHeld)
            reservedPageCycle = new ReservedPageCycle(s.Start.Input.ObservationSource!.Value,
                s.NavigationScan, s.PrimaryCycle);
        radial = null;
        // Bumping the generation and republishing lets lock-free readers see that the session
        // ended.
        radialInputGeneration++;
        PublishRadialInputView();
    }
    private void CancelRadial(string diagnostic)
    {
        if (radial is not { } session) return;
        RetireRadial(session, false, diagnostic);
        HideOrdinaryPresentation();
    }
    /// <summary>
    /// Only a fresh, non-repeated key-down from the registered tactical source, with a timestamp, a
    /// sequence and a positive cycle, can start a session.
    /// </summary>
    private bool BeginRadial(RadialKeyObservation key)
    {
        if (radial is not null || key is null || !key.Down || key.Input.Repeat ||
            TacticalUnavailableLocked() is not null || key.Input.ObservationSource != tacticalInputSource ||
            key.Input.AcquiredTimestamp is null || key.Input.ObservationSequence is null || key.Cycle <= 0)
            return false;
        // `activeProfile` is non-null here. When it is null, `TacticalConfigured` is false, so
        // `TacticalUnavailableLocked` returned a reason above.
        var profile = effectiveProfiles[activeProfile!.Value];
        PhysicalModifierCycle modifier = null;
        var control = OverlayKeyBindings.Tactical(profile).Hold;
        if (control is null || !OverlayKeyBindings.SameHeldKey(control, new Binding(key.Input.ScanCode)) ||
            consumedModifierCycles.GetValueOrDefault(key.Input.ScanCode) >= key.Cycle) return false;
        var category = OverlayKeyBindings.Category(control.ScanCode);
        // A hold key in a modifier category must arrive as a modifier observation. A plain hold
        // key must not; the `else` branch rejects that case.
        if (category != Modifiers.None)
        {
            if (!key.Modifier) return false;
            // When a Control- or Alt-category hold coincides with a cycled modifier of scan 57400
            // and the Control flag, the press is refused with its own diagnostic.
            if (category is Modifiers.Control or Modifiers.Alt && key.Modifiers.Any(m =>
                    m.ScanCode == 57400 && m.Cycle > 0) &&
                (key.Input.Modifiers & Modifiers.Control) != 0)
            {
                tacticalInputDiagnostic = "AltGr-like Control/right-Alt cannot establish an independent held key.";
                return false;
            }
            // Exactly one cycled member of the category may be present. It must be down, match the
            // key's scan and cycle, and it becomes the session's modifier.
            var members = key.Modifiers.Where(m => m.Category == category && m.Cycle > 0).ToArray();
            if (members.Length != 1 || !members[0].ObservedDown || members[0].ScanCode != key.Input.ScanCode ||
                members[0].Cycle != key.Cycle)
            {
                tacticalInputDiagnostic = "Held modifier member/cycle is not unambiguous.";
                return false;
            }
            modifier = members[0];
        }
        else if (key.Modifier) return false;
        radial = new(Guid.NewGuid(), profile, GameplayContext, overlayHostToken, key, modifier);
        radialInputGeneration++;
        RetireOrdinaryDeadline();
        ResetOrdinaryPage();
        PublishRadialInputView();
        // The visibility request is started without awaiting. Its result does not affect whether
        // the session began.
        _ = RequestOverlayVisibilityCoreAsync(profile.Id, GameplayContext,
            OverlayPresentationPurpose.OrdinaryOnDemand);
        return true;
    }

    private TriggerResult NavigateTacticalPage(RadialKeyObservation key)
    {
        // Only the first later press of the navigation key in a session pages it. Once
        // `PrimaryHeld` is set, further presses return `Unbound`, and so does a cycle not greater
        // than `PrimaryCycle`.
        if (radial is not { } session || session.Phase == RadialSessionPhase.Releasing ||
            key is null || key.Input.ObservationSource != session.Start.Input.ObservationSource ||
            key.Input.ScanCode != session.NavigationScan || key.Cycle <= session.PrimaryCycle ||
            session.PrimaryHeld) return new(TriggerDisposition.Unbound);
        session.PrimaryHeld = true;
        session.PrimaryCycle = key.Cycle;
        // Clearing the geometry makes the published view report no geometry generation and no
        // target until it is provided again.
        session.Geometry = null;
        session.Phase = RadialSessionPhase.Opening;
        AdvanceOrdinaryPage();
        Publish();
        return new(TriggerDisposition.Command) { PrincipalKeyConsumed = true };
    }

    /// <summary>Atomically cancels an Alt-controlled radial session on an observed Alt+Tab.</summary>
    public RadialShortcutDecision HandleRadialShortcut(RadialKeyObservation key,
        Func<bool> originCurrent = null)
    {
        lock (gate)
        {
            // Null means the shortcut is not handled. That happens when no live session is held by
            // an Alt-category modifier, or when the origin check fails.
            if (radial is not { Phase: RadialSessionPhase.Opening or RadialSessionPhase.Selecting or RadialSessionPhase.Releasing }
                || radial.Modifier is not { Category: Modifiers.Alt } shortcutModifier
                || !RadialCurrent(radial) || originCurrent is not null && !originCurrent())
                return null;
            // The key must be a genuine first press of scan 15 with Alt set, from the session's
            // source and epoch. Its sequence must come after the session start and after the last
            // shortcut taken from that source. It must have been acquired no earlier than the
            // start, not in the future and at most 50 ms ago. The same Alt press, matched by cycle
            // and `PhysicalStamp`, must still be down.
            if (key.Input.Injected || key.Input.Repeat || !key.Down || key.Modifier || key.Cycle <= 0 ||
                key.Input.ScanCode != 15 || (key.Input.Modifiers & Modifiers.Alt) == 0 ||
                key.Input.ObservationSource != radial.Start.Input.ObservationSource || key.Epoch != radial.Start.Epoch ||
                key.Input.ObservationSequence is not { } sequence || sequence <= radial.Start.Input.ObservationSequence ||
                key.Input.ObservationSource == radialKeySource && sequence <= radialKeySequence ||
                key.Input.AcquiredTimestamp is not { } acquired || acquired < radial.Start.Input.AcquiredTimestamp ||
                acquired > onDemandClock.GetTimestamp() ||
                onDemandClock.GetElapsedTime(acquired).TotalMilliseconds > 50 ||
                (int)(key.NativeTime - radial.Start.NativeTime) < 0 ||
                !key.Modifiers.Any(m => m.ScanCode == shortcutModifier.ScanCode && m.Category == Modifiers.Alt &&
                    m.Cycle == shortcutModifier.Cycle && m.ObservedDown && m.PhysicalStamp == shortcutModifier.PhysicalStamp))
                return null;
            var candidate = InputContextCurrent(key.Context)
                ? SelectInput(InputCandidates(), key.Input) as GlobalInputTarget
                : null;
            // Recording the source and sequence makes a replay of the same observation fail the
            // sequence check above.
            radialKeySource = key.Input.ObservationSource;
            radialKeySequence = sequence;
            // A cancelled native navigator can never settle the radial selection later.
            CancelRadial("Observed Alt+Tab cancelled the Alt-controlled radial session.");
            // A global action is returned only when the input context is current and both a
            // candidate and its relevance exist. Otherwise only the command disposition is
            // reported.
            var relevance = candidate is null ? null : InspectInputRelevance(InputContext, key.Input.ScanCode, false);
            return new(new(TriggerDisposition.Command),
                candidate is not null && relevance is not null
                    ? new RadialShortcutGlobal(this, key, candidate.Action, relevance)
                    : null);
        }
    }
    /// <summary>
    /// With no live session this returns the last retired view, which may be null. Radius falls
    /// back to 0 and DPI to 96 when there is no movement circle. A target is reported only while
    /// the ordinary page is eligible.
    /// </summary>
    private RadialSessionView RadialViewLocked()
    {
        var s = radial;
        if (s is null) return retiredRadial;
        var geometry = s.Geometry;
        return new(s.Id, s.Phase, s.Profile.Id, s.Profile.Revision, activePage, s.Context,
            pageContextGeneration, geometry?.GeometryGeneration, s.X, s.Y,
            s.MovementCircle?.UsableRadius ?? 0,
            OrdinaryPageEligible ? geometry?.TargetAt(s.X, s.Y) : null, s.Start.Input.ObservationSource,
            s.ControlScan, s.ControlCycle, s.NavigationScan, s.PrimaryCycle,
            s.PrimaryHeld, s.Release?.Input.ObservationSequence,
            s.Mouse?.ResponseDiagnostic ?? tacticalInputDiagnostic) { DisplayDpi = s.MovementCircle?.DisplayDpi ?? 96 };
    }
    /// <summary>
    /// `Volatile.Write` pairs with the `Volatile.Read` in `RadialInputView`, so readers that do not
    /// take `gate` get the latest published view reference.
    /// </summary>
    private void PublishRadialInputView() =>
        Volatile.Write(ref radialInputView, RadialViewLocked());

    public RadialSessionView GetRadialSession() { lock (gate) return RadialViewLocked(); }
    public RadialSessionView RadialInputView =>
        Volatile.Read(ref radialInputView);
    public void RegisterTacticalInput(Guid source, bool relativeMouseAvailable,
        string diagnostic = null)
    {
        lock (gate)
        {
            Open();
            // Re-registering the same source only updates availability and the diagnostic. A
            // different source must be retired first.
            if (tacticalInputSource is { } current && current != source)
                throw new InvalidOperationException(
                    "Retire the current Input source before registering its successor.");
            if (source == Guid.Empty)
                throw new ArgumentException("Input source identity is required.");
            // Consumed cycles belong to one source and are cleared only when the registered source
            // changes.
            if (tacticalInputSource != source) consumedModifierCycles.Clear();
            tacticalInputSource = source;
            tacticalMouseAvailable = relativeMouseAvailable;
            tacticalInputDiagnostic = diagnostic;
            Publish();
        }
    }
    public void RetireTacticalInput(Guid source, string diagnostic)
    {
        lock (gate)
        {
            // Retiring a source that is not the registered one does nothing.
            if (tacticalInputSource != source) return;
            tacticalInputSource = null;
            tacticalMouseAvailable = false;
            tacticalInputDiagnostic = diagnostic;
            CancelRadial(diagnostic);
            // Publishing is skipped while closing. The radial session is still cancelled.
            if (!closing) Publish();
        }
    }
    public void CancelTacticalInput(Guid source, string diagnostic)
    {
        // Cancelling ends the radial session but keeps the source registered.
        lock (gate)
            if (tacticalInputSource == source) CancelRadial(diagnostic);
    }

}
