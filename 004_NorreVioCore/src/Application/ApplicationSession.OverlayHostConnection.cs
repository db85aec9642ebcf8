/*
 * Manages the session's link to an overlay host window and the visibility, editor and activation
 * commands sent through it. Connecting or disconnecting swaps the host token and clears any
 * confirmed visibility or editor state. Each host request carries the host token, a request
 * sequence, the profile and the context generation. Hosts can therefore ask whether a request
 * still matches the session before acting. Commands snapshot sequence values under the gate, do
 * their asynchronous work outside it, then re-enter the gate to classify the outcome as Accepted,
 * Stale or Refused. Toggling interaction either reuses a pending gameplay return, activates a
 * picked workspace profile, or changes interaction state. On entry it then opens a read-only
 * workspace and requests visibility.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Applies only to an ordinary on-demand Show on the current host, profile and context that
    /// reported a visible window. Nothing may want the overlay shown any more: no visibility
    /// request, no interaction or transition, no editor, and the session is not closing.
    /// </summary>
    private void CompensateObsoleteOrdinaryShow(OverlayHostRequest request, OverlayHostResult result)
    {
        bool current = request.Purpose == OverlayPresentationPurpose.OrdinaryOnDemand &&
            request.Operation == OverlayHostOperation.Show &&
            request.Host == overlayHostToken &&
            request.ProfileId == activeProfile &&
            request.ContextGeneration == GameplayContext &&
            result.ActualVisibility &&
            !visibilityRequested && !interactionState && !interactionTransition && appearanceEditor is null && !closing;
        if (!current) return;
        // Visibility is marked unknown because the host's reported state contradicts what the
        // session asked for, and a Hide is then issued.
        overlayVisibilityKnown = false;
        ordinaryDiagnostic = "Obsolete Show reported a visible effect after cancellation; compensating Hide requested.";
        HideOrdinaryPresentation(true);
    }

    /// <summary>
    /// Returns true only when the active profile's visibility setting changed since it was last
    /// observed for that same profile.
    /// </summary>
    private bool FenceOrdinaryContext(bool replaced, bool ineligible)
    {
        // A deadline with a reset-only style is retired once it is no longer current.
        if (ordinaryDeadline is { ResetOnlyStyle: not null } deadline && !DeadlineCurrent(deadline))
            RetireOrdinaryDeadline();
        if (replaced || ineligible)
            RetireOrdinaryPresentation();
        OverlayVisibility? current = activeProfile is { } active
            ? Complete8(effectiveProfiles.GetValueOrDefault(active))?.Behavior.Visibility
            : null;
        // A profile switch only records the new profile and setting. For example, profile A moving
        // from AlwaysVisible to OnDemand counts as changed, but switching from A to B does not.
        bool changed = observedBehaviorProfile == activeProfile
            && observedVisibility is { } visibility && visibility != current;
        observedBehaviorProfile = activeProfile;
        observedVisibility = current;
        if (!changed) return false;
        RetireOrdinaryPresentation();
        // After a change to OnDemand outside interaction, the ordinary presentation is hidden.
        if (current == OverlayVisibility.OnDemand && !interactionState && !interactionTransition)
            HideOrdinaryPresentation(true);
        return true;
    }

    private ProfileDocument BindingAssignments(ProfileDocument profile)
    {
        // Tactical keys are filled only when the profile, or the stored profile with its id,
        // completes to a version 8 document; otherwise it is returned unchanged.
        var complete = Complete8(profile) ?? Complete8(profiles.GetValueOrDefault(profile.Id));
        return complete is null ? profile : profile with { TacticalKeys = OverlayKeyBindings.Tactical(profile) };
    }

    private TacticalMouseConfiguration AssessTacticalBindings(Profile8Document profile)
    {
        // An assessment that is not ConfigurationEligible is returned as is. Otherwise a binding
        // conflict involving any action named with the "Tactical " prefix overrides it.
        var assessment = Profile8Validation.AssessTacticalMouse(profile);
        if (assessment.Status != TacticalMouseConfigurationStatus.ConfigurationEligible)
            return assessment;
        var conflicts = ConfigurationValidation.BindingConflicts(
            profile.Content with { TacticalKeys = OverlayKeyBindings.Tactical(profile.Content) },
            settings);
        return conflicts.Any(c => c.Assignment.Action.StartsWith("Tactical ", StringComparison.Ordinal) ||
            c.Other.Action.StartsWith("Tactical ", StringComparison.Ordinal))
            ? new TacticalMouseConfiguration(
                TacticalMouseConfigurationStatus.BindingConflict,
                new Profile8Diagnostic("tacticalKeys", "Tactical keys conflict with an existing assignment. Choose another key; existing bindings are preserved."))
            : assessment;
    }

    /// <summary>
    /// Every result carries the current overlay view; each caller here builds it while holding the
    /// gate.
    /// </summary>
    private ApplicationCommandResult CommandResult(
        ApplicationCommandDisposition disposition, Guid? target, long captured, string diagnostic,
        Guid? request = null, AppearanceBase? basis = null)
        => new(disposition, target, captured, diagnostic, OverlayViewLocked(), request, basis);

    public OverlayHostToken ConnectOverlayHost(IOverlayHost host, long windowGeneration)
    {
        ArgumentNullException.ThrowIfNull(host);
        lock (gate) {
            Open();
            // Window generations must strictly increase: with 3 already seen, connecting with 3
            // throws and 4 succeeds.
            if (windowGeneration <= highestWindowGeneration)
                throw new ArgumentOutOfRangeException(nameof(windowGeneration));
            // The previous host is detached before its token is replaced, so requests made for it
            // stop counting as current.
            DetachOverlayHostLocked(false);
            inactiveAppearance = null;
            overlayHostCancellation = new();
            highestWindowGeneration = windowGeneration;
            overlayHost = host;
            // A fresh token with a new id distinguishes this connection even from another with the
            // same window generation.
            overlayHostToken = new(Guid.NewGuid(), windowGeneration);
            overlayHostAvailability = OverlayHostAvailability.Available;
            pendingVisibility = pendingEditor = null;
            visibleConfirmed = editorOpenConfirmed = false;
            overlayVisibilityKnown = false;
            // Appearance editing from the previous host is retired, and nothing is assumed visible
            // until the new host confirms.
            RetireAppearanceEditing();
            hostEditorToken = null;
            overlayHostDiagnostic = overlayPresentationDiagnostic = null;
            Publish();
            // Runs after publishing, so an AlwaysVisible profile is requested visible on the new
            // host.
            RequestAutomaticGameplayVisibilityLocked();
            return overlayHostToken;
        }
    }

    public bool IsOverlayHostRequestCurrent(OverlayHostRequest request)
    {
        lock (gate) {
            // A request is current only when every identity value matches: host token, latest
            // request sequence, overlay profile, context generation, and an Eligible overlay.
            if (closing || request.Host != overlayHostToken || request.RequestSequence != hostRequestSequence ||
                request.ProfileId != OverlayProfile || request.ContextGeneration != GameplayContext ||
                OverlayEligibilityLocked() != OverlayEligibility.Eligible)
                return false;
            // Show and Hide must be the pending visibility request with no inactive appearance
            // held. OpenEditor must be the pending editor request for a live, current editor with
            // the same token. CloseEditor must be the pending editor request after the editor is
            // gone. Any other operation is not current.
            return request.Operation switch {
                OverlayHostOperation.Show or OverlayHostOperation.Hide =>
                    inactiveAppearance is null && pendingVisibility == request,
                OverlayHostOperation.OpenEditor =>
                    pendingEditor == request && appearanceEditor is { } editor &&
                    editor.Token == request.EditorToken && AppearanceEditorCurrent(editor),
                OverlayHostOperation.CloseEditor =>
                    pendingEditor == request && appearanceEditor is null,
                _ => false,
            };
        }
    }

    public bool IsOverlayEditorCleanupCurrent(OverlayHostRequest request)
    {
        // Unlike the general check, this one ignores overlay eligibility, so editor cleanup stays
        // current even when the overlay has become ineligible.
        lock (gate)
            return !closing && request.Operation == OverlayHostOperation.CloseEditor &&
                request.Host == overlayHostToken && request.RequestSequence == hostRequestSequence &&
                request.ProfileId == OverlayProfile && request.ContextGeneration == GameplayContext &&
                appearanceEditor is null;
    }

    public bool ReportOverlayPresentationDiagnostic(OverlayHostToken host, long publicationSequence, string? diagnostic)
    {
        lock (gate) {
            // A diagnostic is accepted only from the current host and for the publication whose
            // sequence equals the current revision.
            if (closing || host != overlayHostToken || publicationSequence != revision)
                return false;
            // An unchanged diagnostic is accepted without publishing again.
            if (overlayPresentationDiagnostic == diagnostic)
                return true;
            overlayPresentationDiagnostic = diagnostic;
            Publish();
            return true;
        }
    }

    public ApplicationCommandResult DisconnectOverlayHost(OverlayHostToken token, string? failure = null, bool ownedWindowsRetired = false)
    {
        lock (gate) {
            // A token other than the current one is answered Stale and changes nothing.
            if (token != overlayHostToken)
                return CommandResult(ApplicationCommandDisposition.Stale, activeProfile, GameplayContext, "StaleHost");
            // A clean disconnect whose windows were retired records the token, which lets later
            // cleanup for that host drop its failures.
            if (ownedWindowsRetired && failure is null)
                confirmedRetiredHosts.Add(token);
            DetachOverlayHostLocked(ownedWindowsRetired);
            inactiveAppearance = null;
            overlayHost = null;
            overlayHostToken = null;
            // Availability becomes Failed when a failure text is given and Absent otherwise, and
            // that text becomes the host diagnostic.
            overlayHostAvailability = failure is null ? OverlayHostAvailability.Absent : OverlayHostAvailability.Failed;
            overlayHostDiagnostic = failure;
            overlayPresentationDiagnostic = null;
            visibleConfirmed = editorOpenConfirmed = false;
            overlayVisibilityKnown = false;
            pendingVisibility = pendingEditor = null;
            RetireAppearanceEditing();
            hostEditorToken = null;
            Publish();
            return CommandResult(ApplicationCommandDisposition.Accepted, activeProfile, GameplayContext, "HostDisconnected");
        }
    }

    public async Task<ApplicationCommandResult> ActivateProfileAsync(Guid profileId, long expectedContextGeneration)
    {
        long operationIntent;
        long workspaceVersion;
        long interactionIntent;
        Task<bool> operation;
        lock (gate) {
            // The closing and context checks come before any activation request is reserved.
            if (closing)
                return CommandResult(ApplicationCommandDisposition.Closing, profileId, expectedContextGeneration, "Closing");
            if (GameplayContext != expectedContextGeneration)
                return CommandResult(ApplicationCommandDisposition.Stale, profileId, expectedContextGeneration, "StaleContext");
            // The reserved request, workspace generation and interaction intent captured here are
            // compared after activation to detect a newer activation.
            operationIntent = ReserveActivationRequest();
            workspaceVersion = workspaceRequestGeneration;
            interactionIntent = interactionIntentSequence;
            operation = TrackInteraction(() => ActivateCoreAsync(profileId, operationIntent, null, workspaceVersion, interactionIntent));
        }
        bool activated;
        try {
            activated = await operation.ConfigureAwait(false);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            // A thrown activation becomes a Failed result; OutOfMemoryException still propagates.
            lock (gate)
                return CommandResult(ApplicationCommandDisposition.Failed, profileId, expectedContextGeneration,
                    "ActivationFailed: " + exception.Message);
        }
        // Accepted needs activation to succeed and this profile to remain active. The accepted
        // request must be the one reserved here, and the accepted intent must equal the accepted
        // profile intent. A successful but superseded activation is Stale; otherwise it is
        // Refused.
        lock (gate)
            return CommandResult(activated && activeProfile == profileId &&
                    acceptedActivationRequest == operationIntent && acceptedActivationIntent == acceptedProfileIntent
                    ? ApplicationCommandDisposition.Accepted
                    : activated ? ApplicationCommandDisposition.Stale : ApplicationCommandDisposition.Refused,
                profileId, expectedContextGeneration,
                activated && activeProfile == profileId &&
                    acceptedActivationRequest == operationIntent && acceptedActivationIntent == acceptedProfileIntent
                    ? "ProfileActivated"
                    : activationDiagnostic ?? lifecycleError ?? "ActivationRefusedOrSuperseded");
    }

    public async Task<ShowProfileResult> ShowProfileAsync(Guid profileId, long expectedContextGeneration)
    {
        var activation = await ActivateProfileAsync(profileId, expectedContextGeneration).ConfigureAwait(false);
        // Visibility is requested only after activation is Accepted, using the context generation
        // from the activation result.
        if (activation.Disposition != ApplicationCommandDisposition.Accepted)
            return new(activation, null);
        var visibility = await RequestOverlayVisibilityAsync(profileId, activation.Current.ContextGeneration)
            .ConfigureAwait(false);
        return new(activation, visibility);
    }

    public Task<ApplicationCommandResult> RequestOverlayVisibilityAsync(Guid profileId, long contextGeneration)
        => RequestOverlayVisibilityCoreAsync(profileId, contextGeneration, OverlayPresentationPurpose.ExplicitVisibility);

    private void RequestAutomaticGameplayVisibilityLocked()
    {
        // Only an AlwaysVisible, eligible active profile outside interaction gets an automatic
        // request, and only when the Profile 8 lifecycle is enabled. No Show may be pending, and
        // the overlay must not already be confirmed and known visible.
        if (!Profile8LifecycleEnabled || closing || interactionState || interactionTransition ||
            activeProfile is not { } profile || OverlayEligibilityLocked() != OverlayEligibility.Eligible ||
            Complete8(effectiveProfiles.GetValueOrDefault(profile))?.Behavior.Visibility != OverlayVisibility.AlwaysVisible ||
            pendingVisibility?.Operation == OverlayHostOperation.Show ||
            (pendingVisibility is null && visibleConfirmed && overlayVisibilityKnown)) return;
        // The returned task is not awaited; its outcome reaches the session through the host
        // dispatch.
        RequestOverlayVisibilityAsync(profile, GameplayContext);
    }

    private Task ToggleOverlayInteractionLocked()
    {
        // A gameplay return still running for the same workspace and activation request is
        // returned as is, so a repeated toggle does not start a second one.
        if (interactionGameplayReturn is { Task.IsCompleted: false } returning &&
            returning.WorkspaceRequest == workspaceRequestGeneration &&
            returning.ActivationRequest == activationRequestSequence &&
            returning.ActivationRequest > activationRequestFence)
            return returning.Task;
        var target = activeProfile;
        var context = GameplayContext;
        bool entering = !interactionState;
        // This branch is taken when leaving interaction with no active profile while the workspace
        // edits the profile it is capable of editing.
        if (!entering && activeProfile is null && workspaceResult?.Capability is { } capability && WorkspaceEditingProfile == capability.ProfileId) {
            // Without a gameplay return, or with a workspace that is no longer current, leaving
            // exits workspace editing instead of activating.
            if (!workspaceResult.InteractionGameplayReturn || !IsWorkspaceCurrent(capability))
                return ExitWorkspaceEditingCoreAsync(capability, true);
            var activation = ActivateProfileAsync(capability.ProfileId, context);
            // The picked Profile returns to gameplay: interaction is left once it is active.
            var ordinary = TrackInteraction(async () => {
                if ((await activation.ConfigureAwait(false)).Disposition == ApplicationCommandDisposition.Accepted)
                    await SetInteractionStateAsync(false).ConfigureAwait(false);
                return true;
            });
            interactionGameplayReturn = (ordinary, workspaceRequestGeneration, activationRequestSequence);
            return ordinary;
        }
        // The intent advances only on entry, so an entry continuation below can detect that a
        // newer entry started; checked throws on overflow.
        if (entering)
            interactionIntentSequence = checked(interactionIntentSequence + 1);
        var transition = SetInteractionStateAsync(entering);
        long intent = interactionIntentSequence;
        return TrackInteraction(async () => {
            await transition.ConfigureAwait(false);
            Task<ApplicationCommandResult>? ordinaryVisibility = null;
            lock (gate) {
                // Conditions are re-checked after the transition because the profile, context or
                // interaction state may have moved on meanwhile.
                if (entering && !closing && intent == interactionIntentSequence && activeProfile == target &&
                    GameplayContext == context && interactionState && !interactionTransition && target is { } home) {
                    var complete = CompleteProfile(profiles.GetValueOrDefault(home));
                    // The workspace opens only for a complete profile whose format version matches
                    // the lifecycle, version 8 when enabled and 7 otherwise, and whose transition
                    // is not blocked.
                    if (complete is not null && complete.FormatVersion == (Profile8LifecycleEnabled ? 8 : 7) &&
                        !ProfileTransitionBlocked(home)) {
                        // Advancing the workspace request generation makes any older workspace
                        // request outdated.
                        long expiredWorkspace = checked(++workspaceRequestGeneration);
                        var id = Guid.NewGuid();
                        workspaceRequestId = id;
                        workspaceResult = AdmitWorkspaceLocked(
                            new(Profile8LifecycleEnabled ? ProfileWorkspaceAccess.ReadOnly8 : ProfileWorkspaceAccess.ReadOnly7,
                                home, id, null, complete, null, null, null),
                            id, expiredWorkspace);
                        Publish();
                    }
                }
                // Visibility is requested after the gate is released by awaiting it, and only
                // while the overlay is still Eligible.
                if (entering && !closing && intent == interactionIntentSequence && activeProfile == target &&
                    GameplayContext == context && interactionState && !interactionTransition && target is { } eligibleHome &&
                    OverlayEligibilityLocked() == OverlayEligibility.Eligible)
                    ordinaryVisibility = RequestOverlayVisibilityAsync(eligibleHome, context);
            }
            if (ordinaryVisibility is not null) await ordinaryVisibility.ConfigureAwait(false);
            return true;
        });
    }

    private Task<ApplicationCommandResult> RequestOverlayVisibilityCoreAsync(Guid profileId, long contextGeneration, OverlayPresentationPurpose purpose)
    {
        lock (gate) {
            // A pending terminal retirement is awaited first, and the request is handled after it.
            var retirement = PendingTerminalRetirement();
            if (retirement is not null) return AfterRetirementAsync(retirement, profileId, contextGeneration, false, false);
            var failure = CheckOverlayTarget(profileId, contextGeneration);
            if (failure is not null) return Task.FromResult(failure);
            // An on-demand profile outside interaction is not shown by an explicit request; the
            // caller gets NoChange.
            if (OrdinaryOnDemand && purpose != OverlayPresentationPurpose.OrdinaryOnDemand && !interactionState)
                return Task.FromResult(CommandResult(ApplicationCommandDisposition.NoChange, profileId, contextGeneration, "OnDemandRequiresPageReveal"));
            if (purpose == OverlayPresentationPurpose.OrdinaryOnDemand && (!OrdinaryOnDemand || interactionState || interactionTransition))
                return Task.FromResult(CommandResult(ApplicationCommandDisposition.Refused, profileId, contextGeneration, "OrdinaryRevealIneligible"));
            // A second ordinary reveal while one is still current answers Pending instead of
            // sending another Show.
            if (purpose == OverlayPresentationPurpose.OrdinaryOnDemand && ordinaryPresentation is { } pending && OrdinaryCurrent(pending))
                return Task.FromResult(CommandResult(ApplicationCommandDisposition.Pending, profileId, contextGeneration, "OrdinaryRevealAlreadyPending"));
            // The request is recorded before the host check and is published even when no host is
            // available.
            visibilityRequested = true;
            if (overlayHostAvailability != OverlayHostAvailability.Available || overlayHost is null || overlayHostToken is null) {
                Publish();
                return Task.FromResult(CommandResult(ApplicationCommandDisposition.Unavailable, profileId, contextGeneration, "OverlayHostUnavailable"));
            }
            // An already confirmed overlay with nothing pending needs no new Show, except for
            // ordinary on-demand reveals.
            if (purpose != OverlayPresentationPurpose.OrdinaryOnDemand && visibleConfirmed && pendingVisibility is null)
                return Task.FromResult(CommandResult(ApplicationCommandDisposition.NoChange, profileId, contextGeneration, "OverlayAlreadyVisible"));
            // Clearing the desktop entry makes any editor opening still in flight see its captured
            // entry as Stale.
            desktopAppearanceEntry = null;
            // An editor request the host has not confirmed is retired and overlay contexts are
            // fenced before the Show replaces it.
            if (pendingEditor is not null && !editorOpenConfirmed) {
                RetireAppearanceEditing();
                FenceOverlayContexts();
            }
            pendingVisibility = pendingEditor = null;
            // The incremented sequence makes every earlier request no longer current.
            var request = new OverlayHostRequest(Guid.NewGuid(), overlayHostToken, profileId, contextGeneration,
                OverlayHostOperation.Show) { RequestSequence = checked(++hostRequestSequence), Purpose = purpose };
            if (purpose == OverlayPresentationPurpose.OrdinaryOnDemand)
                BeginOrdinaryPresentation(request);
            pendingVisibility = request;
            Publish();
            return DispatchHostLocked(request, overlayHost);
        }
    }

    /// <summary>
    /// Returns null when the target passes. Closing is reported first; a mismatched profile or
    /// context is Stale, and an ineligible overlay is Refused.
    /// </summary>
    private ApplicationCommandResult? CheckOverlayTarget(Guid profileId, long contextGeneration)
        => !closing && OverlayProfile == profileId && GameplayContext == contextGeneration
            ? OverlayEligibilityLocked() == OverlayEligibility.Eligible ? null : CommandResult(ApplicationCommandDisposition.Refused, profileId, contextGeneration, "OverlayIneligible")
            : CommandResult(closing ? ApplicationCommandDisposition.Closing : ApplicationCommandDisposition.Stale, profileId, contextGeneration, closing ? "Closing" : "StaleContext");

    public Task<ApplicationCommandResult> OpenAppearanceFromDesktopAsync(Guid profileId, long contextGeneration)
        => OpenAppearanceAsync(profileId, contextGeneration);

    /// <summary>
    /// The interaction entry supplies the profile and context from its page and is passed along
    /// with the flag set to true.
    /// </summary>
    public Task<ApplicationCommandResult> OpenAppearanceFromInteractionAsync(InteractionAppearanceEntry entry)
        => OpenAppearanceAsync(entry.Page.ProfileId, entry.Page.ContextGeneration, true, entry);
}
