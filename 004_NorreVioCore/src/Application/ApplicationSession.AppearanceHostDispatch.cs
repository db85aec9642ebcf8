/*
 * Coordinates the appearance editor and overlay visibility with an external overlay host. Open and
 * close requests are checked under gate and turned into OverlayHostRequest records carrying an
 * increasing request sequence, then dispatched with a one-second deadline. ReportOverlayHostResult
 * accepts a result only when it matches the pending request and the live profile, context and
 * host, then updates confirmed visibility and editor state and queues close or retire requests for
 * whatever the host left open. FenceOverlayContexts clears that state when the overlay profile or
 * gameplay context changes or eligibility is lost, and an unfinished terminal retirement is
 * awaited before a new open runs.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>
/// Owns versioned profile/page coordination, last-good configuration projection,
/// and the single presentation decision consumed by a hosted overlay service.
/// </summary>
public sealed partial class ApplicationSession
{
    /// <summary>
    /// Opens a page-bound editor when the page profile is effective, valid, and eligible.
    /// Presentation becomes active only after host acknowledgement.
    /// </summary>
    public Task<ApplicationCommandResult> OpenAppearanceAsync(Guid profileId, long contextGeneration) =>
        OpenAppearanceAsync(profileId, contextGeneration, false);

    /// <summary>
    /// The interaction variant requires a settled interaction state and an entry captured against
    /// the current host, intent and page; the plain variant switches interaction on itself.
    /// </summary>
    public Task<ApplicationCommandResult> OpenAppearanceAtInteractionAsync(
        Guid profileId, long contextGeneration, InteractionAppearanceEntry? entry = null) =>
        OpenAppearanceAsync(profileId, contextGeneration, true, entry);

    private Task<ApplicationCommandResult> OpenAppearanceAsync(
        Guid profileId, long contextGeneration, bool requireInteraction,
        InteractionAppearanceEntry? entry = null)
    {
        lock (gate)
        {
            // With requireInteraction every part of the entry must still match live state. Any
            // mismatch, a missing entry included, returns Stale without changing state.
            if (requireInteraction && (closing || !interactionState || interactionTransition ||
                inactiveAppearance != null || OverlayProfile != profileId ||
                GameplayContext != contextGeneration ||
                entry == null || entry.Host != overlayHostToken ||
                entry.InteractionIntent != interactionIntentSequence ||
                !AppearancePageCurrent(entry.Page)))
                return Task.FromResult(CommandResult(
                    ApplicationCommandDisposition.Stale, profileId, contextGeneration,
                    "SettledCurrentInteractionRequired"));
            // An unfinished terminal retirement is awaited first, and the whole open is then
            // attempted again from the start.
            var retiring = PendingTerminalRetirement();
            if (retiring != null)
                return AfterRetirementAsync(retiring, profileId, contextGeneration, true,
                    requireInteraction, entry);
            // Under the Profile8 lifecycle, a profile that is neither active nor on the
            // interaction workspace page goes through the inactive appearance path.
            if (Profile8LifecycleEnabled && activeProfile != profileId &&
                InteractionWorkspacePage?.ProfileId != profileId)
                return OpenInactiveAppearanceLocked(profileId, contextGeneration);
            // A non-null result means the target is fenced and is returned as is.
            var fenced = CheckOverlayTarget(profileId, contextGeneration);
            if (fenced != null) return Task.FromResult(fenced);
            // The indexer throws KeyNotFoundException for an id that has no effective profile.
            var profile = effectiveProfiles[profileId];
            if (deletedProfiles.Contains(profileId) ||
                ConfigurationValidation.Error(profile, settings) != null ||
                SuccessorEligibilityError(profile) != null)
                return Task.FromResult(CommandResult(ApplicationCommandDisposition.Stale, profileId,
                    contextGeneration, "AppearanceProfileIneligible"));
            // Eligibility is judged before host availability, so an ineligible profile reports
            // Stale even with no host. A missing host reports Unavailable before the lifecycle
            // check does.
            if (overlayHostAvailability != OverlayHostAvailability.Available ||
                overlayHost == null || overlayHostToken == null)
                return Task.FromResult(CommandResult(ApplicationCommandDisposition.Unavailable,
                    profileId, contextGeneration,
                    "Overlay appearance editor is not available in this version."));
            if (!SuccessorLifecycleEnabled)
                return Task.FromResult(CommandResult(
                    ApplicationCommandDisposition.Unavailable, profileId, contextGeneration,
                    "Profile6 appearance authoring is unavailable in this composition."));
            // An editor that is confirmed open and still current is reported as Ignored together
            // with its base, so a repeated open does not start a second editor.
            if (editorOpenConfirmed && appearanceEditor is AppearanceEditor existing &&
                AppearanceEditorCurrent(existing))
            {
                return Task.FromResult(CommandResult(
                    ApplicationCommandDisposition.Ignored, profileId, contextGeneration,
                    "EditorAlreadyOpen", null, existing.Base));
            }
            // Captures the page context, profile intent, activation request, host token and
            // interaction intent as they are now. The continuation below compares the stored entry
            // with this capture by reference to notice that a newer open has taken over.
            var captured = new DesktopAppearanceEntry(
                new PageContextToken(profileId, OverlayPage!.Value, contextGeneration,
                    pageContextGeneration), profileIntentSequence, activationRequestSequence,
                overlayHostToken, interactionIntentSequence);
            // When the stored entry equals this capture and its opening task has not completed,
            // that task is returned instead of starting another.
            if (desktopAppearanceEntry == captured && desktopAppearanceOpening is { IsCompleted: false })
                return desktopAppearanceOpening;
            desktopAppearanceEntry = captured;
            // The plain variant must first switch interaction on; the interaction variant already
            // has it and proceeds at once.
            var transition = requireInteraction
                ? Task.CompletedTask
                : SetInteractionStateAsync(true);
            // The tracked task is stored so that a duplicate request can join it.
            return desktopAppearanceOpening = TrackInteraction(async () =>
            {
                await transition.ConfigureAwait(false);
                Task<ApplicationCommandResult> answer;
                lock (gate)
                {
                    // After the await a newer open may have replaced desktopAppearanceEntry. Only
                    // the owner of the current entry retires it, so a late continuation does not
                    // clear a newer entry.
                    if (!ReferenceEquals(desktopAppearanceEntry, captured) || !AppearancePageCurrent(captured.Page) ||
                        !OrdinaryOverlayEntryCurrent(captured))
                    {
                        if (ReferenceEquals(desktopAppearanceEntry, captured))
                            RetireDesktopAppearanceEntryLocked();
                        return CommandResult(ApplicationCommandDisposition.Stale, profileId,
                            contextGeneration, "StaleInteractionTransition");
                    }
                    // Without required interaction, opening just shows the overlay: visibility is
                    // requested, remembered and published, and the entry is retired once the show
                    // finishes, whatever its outcome.
                    if (!requireInteraction)
                    {
                        visibilityRequested = true;
                        rememberedOverlayVisibility = true;
                        Publish();
                        var shown = RequestOverlayVisibilityAsync(profileId, contextGeneration);
                        _ = shown.ContinueWith(_ => RetireDesktopAppearanceEntry(
                            captured, continueClosing: true),
                            TaskScheduler.Default);
                        answer = shown;
                    }
                    else
                    {
                        // With interaction the captured entry is handed to the editor open.
                        // Retirement is chained only while that open is still running; an answer
                        // that has already completed gets no continuation.
                        answer = OpenCapturedDesktopAppearanceLocked(
                            captured, this, profileId, contextGeneration);
                        if (!answer.IsCompleted)
                            _ = answer.ContinueWith(
                                _ => RetireDesktopAppearanceEntry(captured, continueClosing: true));
                    }
                }
                // The answer is awaited outside gate.
                return await answer.ConfigureAwait(false);
            });
        }
    }

    /// <summary>
    /// Closes the current editor and asks the host to close it. A token that no longer
    /// names the current editor is reported as stale.
    /// </summary>
    public Task<ApplicationCommandResult> CloseEditAppearanceAsync(AppearanceEditToken token)
    {
        lock (gate)
        {
            // A token is current only when it is the live editor's token and that editor still
            // passes AppearanceEditorCurrent.
            if (appearanceEditor?.Token != token || !AppearanceEditorCurrent(appearanceEditor))
                return Task.FromResult(CommandResult(ApplicationCommandDisposition.Stale,
                    token.PageContext.ProfileId, token.PageContext.ContextGeneration,
                    "StaleEditor"));
            desktopAppearanceEntry = null;
            // For an on-demand ordinary presentation outside interaction, closing the editor also
            // drops the ordinary presentation, its page and the visibility request.
            if (OrdinaryOnDemand && !interactionState)
            {
                RetireOrdinaryPresentation();
                ResetOrdinaryPage();
                visibilityRequested = false;
            }
            // Local editor state is ended and cleared before the host is checked, so it is cleared
            // even when no host is available.
            EndAppearanceEdit(token);
            editorOpenConfirmed = false;
            hostEditorToken = null;
            pendingEditor = pendingVisibility = null;
            if (overlayHost == null || overlayHostToken == null)
            {
                Publish();
                return Task.FromResult(CommandResult(ApplicationCommandDisposition.Unavailable,
                    token.PageContext.ProfileId, token.PageContext.ContextGeneration,
                    "HostUnavailableEditorFenced"));
            }
            // The close takes a new request id and the next request sequence, which makes the
            // result of any earlier pending request stale. It also asks the host to hide when the
            // editor belonged to an inactive appearance, or when an on-demand profile is outside
            // interaction.
            var close = new OverlayHostRequest(Guid.NewGuid(), overlayHostToken,
                token.PageContext.ProfileId, token.PageContext.ContextGeneration,
                OverlayHostOperation.CloseEditor, token)
            {
                RequestSequence = ++hostRequestSequence,
                Purpose = OverlayPresentationPurpose.AppearanceEditor,
                HideAfterEditorClose = inactiveAppearance != null || (!interactionState &&
                    Complete8(effectiveProfiles.GetValueOrDefault(token.PageContext.ProfileId))?
                        .Behavior.Visibility == OverlayVisibility.OnDemand)
            };
            // The request is recorded as the pending editor request so that the host's answer can
            // be matched to it by request id.
            pendingEditor = close;
            Publish();
            return DispatchHostLocked(close, overlayHost);
        }
    }

    private Task<ApplicationCommandResult> DispatchHostLocked(
        OverlayHostRequest request, IOverlayHost host)
    {
        // The cancellation token is taken when the request is dispatched, so cancelling that
        // source also ends this request.
        var cancellation = overlayHostCancellation.Token;
        return TrackInteraction(async () =>
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The linked source adds a one-second deadline. WaitAsync stops waiting at that
            // deadline even when the host ignores the token.
            deadline.CancelAfter(TimeSpan.FromSeconds(1));
            try
            {
                var result = await host.ExecuteAsync(request, deadline.Token)
                    .WaitAsync(deadline.Token).ConfigureAwait(false);
                // The result passes the same stale checks as any reported result. A stale outcome
                // also lets CompensateObsoleteOrdinaryShow act on the obsolete result under gate.
                var reported = ReportOverlayHostResult(result);
                if (reported.Disposition == ApplicationCommandDisposition.Stale)
                    lock (gate)
                        CompensateObsoleteOrdinaryShow(request, result);
                return reported;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Every exception except OutOfMemoryException, the deadline's cancellation
                // included, becomes a failed result with unknown visibility. The report path then
                // marks the host faulted and queues a retire request.
                return ReportOverlayHostResult(new OverlayHostResult(
                    request.RequestId, request.Host, request.ProfileId, request.ContextGeneration,
                    false, false, FailureReason: "Host operation failed; actual visibility is unknown: " +
                        exception.Message) { ActualVisibilityKnown = false });
            }
        });
    }
    /// <summary>
    /// Reports a host result only if it still names the current context/request.
    /// Delayed success is fail-closed.
    /// </summary>
    public ApplicationCommandResult ReportOverlayHostResult(OverlayHostResult result)
    {
        lock (gate)
        {
            // The result is matched by request id, first to the pending visibility request and
            // then to the pending editor request.
            var request = pendingVisibility?.RequestId == result.RequestId ? pendingVisibility :
                pendingEditor?.RequestId == result.RequestId ? pendingEditor : null;
            var editorRequest = request?.Operation is OverlayHostOperation.OpenEditor
                or OverlayHostOperation.CloseEditor;
            // The request must carry the latest sequence, and host, profile and context must match
            // both the request and the live state. No profile transition may be pending and the
            // overlay must be eligible. An editor open must still name the current editor, and an
            // editor close is stale while any editor exists. A stale result changes no state.
            if (closing || request == null || request.RequestSequence != hostRequestSequence ||
                result.Host != overlayHostToken || request.Host != result.Host ||
                result.ProfileId != request.ProfileId ||
                OverlayProfile != result.ProfileId ||
                request.ContextGeneration != result.ContextGeneration ||
                GameplayContext != result.ContextGeneration || profileTransitionPending ||
                OverlayEligibilityLocked() != default ||
                (editorRequest && request.Operation == OverlayHostOperation.OpenEditor &&
                    (appearanceEditor == null || appearanceEditor.Token != request.EditorToken ||
                    !AppearanceEditorCurrent(appearanceEditor))) ||
                (editorRequest && request.Operation == OverlayHostOperation.CloseEditor &&
                    appearanceEditor != null))
                return CommandResult(ApplicationCommandDisposition.Stale, result.ProfileId,
                    result.ContextGeneration, "StaleHostResult", result.RequestId);
            // Only the matching pending slot is cleared.
            if (editorRequest) pendingEditor = null; else pendingVisibility = null;
            // Each check below sets FailureReason only when none is set yet, so the first reason
            // is kept.
            if (request.Operation == OverlayHostOperation.Show && !result.ActualVisibility)
                result = result with { FailureReason = result.FailureReason ??
                    "Host did not confirm requested visibility." };
            if (editorRequest && request.Operation == OverlayHostOperation.OpenEditor &&
                (result.EditorGeneration != request.EditorToken!.EditorGeneration ||
                    !result.ActualVisibility || !result.ActualEditorOpen))
                result = result with { FailureReason = result.FailureReason ??
                    "Host did not confirm the requested editor generation." };
            if (request.Operation == OverlayHostOperation.CloseEditor && result.ActualEditorOpen)
                result = result with { FailureReason = result.FailureReason ??
                    "Host did not confirm editor closure." };
            // A hide, or a close that was meant to hide as well, fails while the host still
            // reports the overlay visible.
            if ((request.Operation == OverlayHostOperation.Hide ||
                    request.HideAfterEditorClose) && result.ActualVisibility)
                result = result with { FailureReason = result.FailureReason ??
                    "Host did not confirm temporary presentation hidden." };
            overlayHostDiagnostic = result.FailureReason;
            overlayVisibilityKnown = result.ActualVisibilityKnown;
            // Visibility counts as confirmed only when the host knows it and reports it visible;
            // unknown visibility marks the host faulted.
            visibleConfirmed = result.ActualVisibilityKnown && result.ActualVisibility;
            if (!result.ActualVisibilityKnown)
                overlayHostAvailability = OverlayHostAvailability.Faulted;
            if ((request.Operation == OverlayHostOperation.Hide ||
                    request.HideAfterEditorClose) &&
                result.ActualVisibilityKnown && !result.ActualVisibility)
                visibilityRequested = false;
            // Without confirmed visibility, appearance editing is retired whatever the operation
            // was.
            if (!visibleConfirmed) { RetireAppearanceEditing(); editorOpenConfirmed = false; }
            if (editorRequest)
            {
                // An editor request that did not succeed cleanly queues a close for whatever the
                // host still shows, ends the edit for the token and forgets the host editor token.
                editorOpenConfirmed = result.FailureReason == null && result.ActualEditorOpen;
                if (!editorOpenConfirmed)
                {
                    if ((result.ActualEditorOpen || (request.TemporaryPresentation &&
                            result.ActualVisibility)) && overlayHost is { } owner)
                        QueueHostRetirement(request with {
                            RequestId = Guid.NewGuid(),
                            Operation = OverlayHostOperation.CloseEditor,
                            HideAfterEditorClose = request.TemporaryPresentation
                        }, owner);
                    if (request.EditorToken is { } failedToken)
                        EndAppearanceEdit(failedToken);
                    hostEditorToken = null;
                }
            }
            // When the host cannot report visibility, a Retire for the same context is queued on
            // the host.
            if (!result.ActualVisibilityKnown && overlayHost is { } fenced)
                QueueHostRetirement(request with { RequestId = Guid.NewGuid(),
                    Operation = OverlayHostOperation.Retire,
                    Purpose = OverlayPresentationPurpose.ContextRetirement }, fenced);
            // Only a clean Show or OpenEditor updates the requested visibility. Remembered
            // visibility changes only for the active profile, and under Profile8 only through a
            // Show of an always-visible profile.
            if (result.FailureReason == null &&
                (request.Operation == OverlayHostOperation.Show ||
                    request.Operation == OverlayHostOperation.OpenEditor))
            {
                visibilityRequested = result.ActualVisibility;
                if (activeProfile == result.ProfileId && (!Profile8LifecycleEnabled ||
                    request.Operation == OverlayHostOperation.Show &&
                    Complete8(effectiveProfiles.GetValueOrDefault(result.ProfileId))?
                        .Behavior.Visibility == OverlayVisibility.AlwaysVisible))
                {
                    rememberedOverlayVisibility = result.ActualVisibility;
                    if (SuccessorLifecycleEnabled)
                        TrackRestorationIntent(restorationContext);
                }
            }
            OrdinaryHostAcknowledged(request, result);
            if (inactiveAppearance != null && editorRequest && !editorOpenConfirmed)
                inactiveAppearance = null;
            Publish();
            // Acceptance needs no failure reason, and a Show also needs actual visibility; the
            // editor base is returned only while the editor is confirmed open.
            var acknowledged = result.FailureReason == null &&
                (request.Operation != OverlayHostOperation.Show || result.ActualVisibility);
            return CommandResult(acknowledged ? ApplicationCommandDisposition.Accepted :
                ApplicationCommandDisposition.Failed, result.ProfileId,
                result.ContextGeneration, acknowledged ? "HostAcknowledged" :
                result.FailureReason ?? "VisibilityNotConfirmed", result.RequestId,
                editorOpenConfirmed ? appearanceEditor?.Base : null);
        }
    }

    private void FenceOverlayContexts()
    {
        // A query switch means the overlay profile or the gameplay context differs from what the
        // previous call observed.
        var querySwitch = observedOverlayProfile != OverlayProfile ||
            observedOverlayContext != GameplayContext;
        // A pending activation or license-session-clear transition for the active profile in the
        // current context does not count as eligibility loss.
        var transition = !closing && !querySwitch && activeProfile is Guid active &&
            activePage is not null && !unavailableEffectiveProfiles.Contains(active) &&
            currentProfileTransition is { Reason:
            ProfileTransitionReason.Activation or ProfileTransitionReason.LicenseSessionClear
        } claim && claim.TargetProfileId == active && claim.ContextGeneration == GameplayContext;
        var eligibilityLost = OverlayEligibilityLocked() != default && !transition;
        var switched = FenceOrdinaryContext(querySwitch, eligibilityLost);
        // On a switch or a real eligibility loss, a Retire is queued on the old host for the
        // previously observed profile and context if anything may be shown, and then all request
        // and editor state is cleared.
        if (querySwitch || eligibilityLost)
        {
            if (visibleConfirmed || visibilityRequested || pendingVisibility != null || hostEditorToken != null)
            {
                if (observedOverlayProfile is Guid hostProfile && overlayHost is { } oldHost &&
                    overlayHostToken is { } oldToken)
                    QueueHostRetirement(new OverlayHostRequest(Guid.NewGuid(), oldToken,
                        hostProfile, observedOverlayContext, OverlayHostOperation.Retire,
                        hostEditorToken), oldHost);
            }
            pendingVisibility = pendingEditor = null;
            editorOpenConfirmed = visibleConfirmed = visibilityRequested = false;
            hostEditorToken = null;
            RetireAppearanceEditing();
            // A switch forgets remembered visibility. Eligibility loss forgets it only when the
            // active profile has no page, and then records the changed restoration intent.
            if (querySwitch)
                rememberedOverlayVisibility = false;
            else if (activeProfile != null && activePage == null && rememberedOverlayVisibility)
            {
                rememberedOverlayVisibility = false;
                if (SuccessorLifecycleEnabled) TrackRestorationIntent(restorationContext);
            }
        }
        else if (!transition && hostEditorToken is { } stale && appearanceEditor?.Token != stale)
        {
            // With no switch or loss, a host editor token that no longer names the current editor
            // is cleared and a close is queued for it. The close also hides when that profile is
            // no longer the overlay profile, or when it is on demand outside interaction.
            pendingEditor = null;
            editorOpenConfirmed = false;
            hostEditorToken = null;
            if (overlayHost is { } owner && overlayHostToken is { } hostToken)
                QueueHostRetirement(new OverlayHostRequest(Guid.NewGuid(), hostToken,
                    stale.PageContext.ProfileId, stale.PageContext.ContextGeneration,
                    OverlayHostOperation.CloseEditor, stale)
                {
                    Purpose = OverlayPresentationPurpose.AppearanceEditor,
                    HideAfterEditorClose = stale.PageContext.ProfileId != OverlayProfile ||
                        (!interactionState && Complete8(
                            effectiveProfiles.GetValueOrDefault(stale.PageContext.ProfileId))?
                                .Behavior.Visibility == OverlayVisibility.OnDemand)
                }, owner);
        }
        // The observed values are updated last, so the next call compares against this state.
        observedOverlayProfile = OverlayProfile;
        observedOverlayContext = GameplayContext;
        // A context switch that kept eligibility requests automatic gameplay visibility for the
        // new context.
        if (switched && !eligibilityLost)
            RequestAutomaticGameplayVisibilityLocked();
    }

    private OverlayRetirementReceipt? PendingTerminalRetirement()
    {
        var receipt = terminalHostRetirement;
        // A receipt blocks new opens while its completion runs, or once it has completed for the
        // current host with a non-null result. A completion for another host, or with a null
        // result, blocks nothing.
        return receipt == null || (receipt.Completion.IsCompleted &&
            (receipt.Request.Host != overlayHostToken || receipt.Completion.Result == null)) ? null : receipt;
    }

    private async Task<ApplicationCommandResult> AfterRetirementAsync(
        OverlayRetirementReceipt retiring, Guid profileId, long context, bool editor,
        bool requireInteraction = false, InteractionAppearanceEntry? entry = null)
    {
        // A non-null completion carries the failure text; null means the retirement was confirmed.
        var failure = await retiring.Completion.ConfigureAwait(false);
        ApplicationCommandResult current;
        // On failure the open is refused as Unavailable. Otherwise the original editor open or
        // visibility request runs again and passes all of its checks anew.
        if (failure != null) lock (gate) current = CommandResult(
            ApplicationCommandDisposition.Unavailable, profileId, context,
            "HostRetirementUnconfirmed: " + failure);
        else current = await (editor
            ? OpenAppearanceAsync(profileId, context, requireInteraction, entry)
            : RequestOverlayVisibilityAsync(profileId, context)).ConfigureAwait(false);
        return current;
    }
}
