/*
 * Manages the overlay host's lifecycle and the overlay-facing view of the session. Retiring a host
 * stamps the request with the next host sequence and runs the host call in a tracked task. That
 * call is bounded by a one-second deadline linked to the shared cleanup token, and its outcome is
 * settled under gate as a diagnostic or a return to ordinary visibility. Closing detaches the
 * host, clears pending visibility and editor state, and cancels the cleanup token after two
 * seconds, so queued cleanups get a bounded window. Snapshot, resynchronize and subscribe all read
 * state under gate. Page navigation accepts a caller's token only while it equals the one rebuilt
 * from current state.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Expects gate held. The checked increment throws on overflow. The stamped sequence lets
    /// completion tell whether this request is still the latest: with the counter at 7 this request
    /// gets 8, and if a later request raises it to 9, the hide-after-close branch below is skipped.
    /// </summary>
    private void QueueHostRetirement(OverlayHostRequest request, IOverlayHost host)
    {
        // Callers establish this value under the same lock that publishes terminal lifecycle state.
        OverlayHostRequest stamped = request with { RequestSequence = checked(hostRequestSequence + 1) };
        hostRequestSequence = stamped.RequestSequence;
        request = stamped;
        // Captured before the task starts, so a later CancelAfter on the cleanup source in
        // CloseOverlayHostLocked also ends this cleanup.
        CancellationToken cancellation = overlayCleanupCancellation.Token;
        var presentation = new StringTaskPresentation.Source();
        Task<string?> cleanup = TrackInteraction(async () =>
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The deadline fires after one second or when cleanup is cancelled. WaitAsync makes
            // the await end even if the host ignores the token.
            deadline.CancelAfter(TimeSpan.FromSeconds(1));
            OverlayHostResult? acknowledged = null;
            string? failure;
            try
            {
                OverlayHostResult result = await host.ExecuteAsync(request, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
                acknowledged = result;
                bool mismatch = result.RequestId != request.RequestId
                    || result.Host != request.Host
                    || result.ProfileId != request.ProfileId
                    || result.ContextGeneration != request.ContextGeneration;
                // Retirement and editor close must provide exact confirmation of every
                // observable closed aspect.  An unknown visibility acknowledgement is not closed.
                bool visible = result.ActualEditorOpen || ((request.Operation == OverlayHostOperation.Retire
                    || request.HideAfterEditorClose) && (!result.ActualVisibilityKnown || result.ActualVisibility));
                failure = mismatch ? "Host cleanup acknowledgement identity differs from its request."
                    : result.FailureReason ?? (visible ? "Host did not confirm retired window/editor closure." : null);
                presentation.Value = mismatch ? PresentationText.Text("Overlay.Retirement.AcknowledgementMismatch", failure)
                    : result.FailureReason is not null ? OverlayResultPresentation.For(result)
                    : visible ? PresentationText.Text("Overlay.Retirement.ClosureUnconfirmed", failure) : null;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                failure = exception.Message;
                presentation.Value = ExceptionPresentation.For(exception);
            }

            lock (gate)
            {
                // A failure is forgiven only for Retire or CloseEditor on a host already in
                // confirmedRetiredHosts. It is cleared only when the captured acknowledgement
                // matches the request's identity and reports both the window and the editor
                // closed. A thrown call leaves acknowledged null, so its failure always stands.
                bool confirmed = failure is not null && confirmedRetiredHosts.Contains(request.Host)
                    && request.Operation is OverlayHostOperation.Retire or OverlayHostOperation.CloseEditor;
                // The acknowledged host/profile/context must exactly match the retirement
                // request; a delayed stale confirmation cannot clear the failure.
                if (confirmed && acknowledged is { } confirmedResult
                    && confirmedResult.RequestId == request.RequestId
                    && confirmedResult.Host == request.Host
                    && confirmedResult.ProfileId == request.ProfileId
                    && confirmedResult.ContextGeneration == request.ContextGeneration
                    && !confirmedResult.ActualVisibility && !confirmedResult.ActualEditorOpen)
                {
                    failure = null;
                    presentation.Value = null;
                }
                // A failure overwrites the single diagnostic string, so only the latest failed
                // cleanup is kept. Without a failure, visibility is reset only if this is still
                // the current host and the newest request, the context is unchanged, and no
                // appearance editor is open.
                if (failure is not null)
                {
                    retiredOverlayHostDiagnostic = $"Retired host {request.Host.WindowGeneration}/{request.Host.RegistrationId} context {request.ContextGeneration} cleanup: {failure}";
                }
                else if (request.HideAfterEditorClose && request.Host == overlayHostToken
                    && request.RequestSequence == hostRequestSequence
                    && request.ContextGeneration == GameplayContext && appearanceEditor is null)
                {
                    // This returns the terminal carrier to only ordinary overlay visibility.
                    visibilityRequested = visibleConfirmed = false;
                    overlayVisibilityKnown = true;
                    // Only an inactive appearance belonging to the request's profile is dropped.
                    if (inactiveAppearance?.Page.ProfileId == request.ProfileId) inactiveAppearance = null;
                }
                // Publication is skipped once the session is closing.
                if (!closing) Publish();
            }
            return failure;
        });
        // Each call replaces lastQueuedHostRetirement; terminalHostRetirement is updated only for
        // Retire requests.
        lastQueuedHostRetirement = new(request, StringTaskPresentation.Attach(cleanup, presentation));
        if (request.Operation == OverlayHostOperation.Retire) terminalHostRetirement = lastQueuedHostRetirement;
    }

    /// <summary>Detaches the current overlay host. Callers must hold gate.</summary>
    private void DetachOverlayHostLocked(bool ownedWindowsRetired = false)
    {
        // Passing ownedWindowsRetired true skips queuing a retirement. A missing observed profile
        // is sent as Guid.Empty.
        RetireOrdinaryPresentation();
        if (!ownedWindowsRetired && overlayHost is { } retiredHost && overlayHostToken is { } retiredToken)
        {
            QueueHostRetirement(new(Guid.NewGuid(), retiredToken, observedOverlayProfile ?? Guid.Empty,
                observedOverlayContext, OverlayHostOperation.Retire, hostEditorToken), retiredHost);
        }
        // The cancellation is tracked rather than awaited because gate is held.
        TrackValidation(overlayHostCancellation.CancelAsync());
    }

    /// <summary>Terminal custody releases host/editor handles. Callers hold gate.</summary>
    private void CloseOverlayHostLocked()
    {
        // Must run before the fields are nulled below, because detaching reads overlayHost,
        // overlayHostToken and hostEditorToken to build the retirement request.
        DetachOverlayHostLocked();
        pendingVisibility = pendingEditor = null;
        visibleConfirmed = editorOpenConfirmed = false; visibilityRequested = false;
        RetireAppearanceEditing();
        hostEditorToken = null; overlayHost = null; overlayHostToken = null;
        overlayHostAvailability = OverlayHostAvailability.Unavailable;
        // Queued cleanups each carry their own one-second deadline. This two-second limit ends any
        // that are still running after that.
        overlayCleanupCancellation.CancelAfter(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Starts the state change under gate and awaits it outside gate. The result is then re-read
    /// under gate: Stale if the context moved, Changed if the state now equals the request,
    /// otherwise Failed. A request that matches the current state returns NoChange, unless a
    /// transition is in flight.
    /// </summary>
    public async Task<ApplicationCommandResult> ChangeInteractionAsync(bool interaction, long contextGeneration)
    {
        Task publish;
        Guid? target;
        lock (gate)
        {
            target = activeProfile;
            if (closing || GameplayContext != contextGeneration) return CommandResult(ApplicationCommandDisposition.Stale, target, contextGeneration, "StaleContext");
            if (interactionState == interaction && !interactionTransition) return CommandResult(ApplicationCommandDisposition.NoChange, target, contextGeneration, "InteractionUnchanged");
            publish = SetInteractionStateAsync(interaction);
        }
        try { await publish.ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            lock (gate) return CommandResult(ApplicationCommandDisposition.Failed, target, contextGeneration, "InteractionFailed: " + exception.Message);
        }
        lock (gate) return CommandResult(GameplayContext != contextGeneration ? ApplicationCommandDisposition.Stale : interactionState == interaction ? ApplicationCommandDisposition.Changed : ApplicationCommandDisposition.Failed, target, contextGeneration, interactionState == interaction ? "InteractionChanged" : "InteractionNotCompleted");
    }

    public OverlayView GetOverlaySnapshot() { lock (gate) return OverlayViewLocked(); }

    public OverlayView ResynchronizeOverlay()
    {
        lock (gate)
        {
            // Iterates over a copy of the playbacks, so recovery can change the collection without
            // breaking the loop.
            Open();
            foreach (GameplayPlayback playback in gameplayPlaybacks.Values.ToArray())
                RecoverGameplay(playback.Operation);
            Publish();
            return OverlayViewLocked();
        }
    }

    public StateSubscription SubscribeOverlay()
    {
        lock (gate)
        {
            Open();
            // Disposal removes the subscription and completes its channel under gate. The initial
            // publication is written immediately, so a new subscriber sees current state. One
            // gameplay presentation is computed and used for both the Gameplay and Overlay fields
            // so they agree.
            StateSubscription subscription = new(subscription =>
            {
                lock (gate)
                {
                    subscriptions.Remove(subscription);
                    subscription.Channel.Writer.TryComplete();
                }
            }, overlayOnly: true);
            subscriptions.Add(subscription);
            GameplayPresentation gameplayPresentation = GameplayPresentationLocked();
            subscription.Channel.Writer.TryWrite(new Publication(ViewLocked(), null, null, null, null, default, null, null, default, null) { Gameplay = gameplayPresentation, Overlay = OverlayViewLocked(gameplayPresentation) });
            return subscription;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins; for example, a closing session with no
    /// profile reports Closing.
    /// </summary>
    private OverlayEligibility OverlayEligibilityLocked()
    {
        if (closing) return OverlayEligibility.Closing;
        if (profileTransitionPending) return OverlayEligibility.TransitionPending;
        if (OverlayProfile is not { } profileId) return OverlayEligibility.NoActiveProfile;
        if (!effectiveProfiles.TryGetValue(profileId, out ProfileDocument? profile) || unavailableEffectiveProfiles.Contains(profileId)) return OverlayEligibility.NoEffectiveProfile;
        return OverlayPage is { } pageId && profile.Pages.Any(p => p.Id == pageId) ? OverlayEligibility.Eligible : OverlayEligibility.NoPages;
    }

    /// <summary>
    /// Produced only for the Tactical style with at least two pages, and cached by profile id and
    /// revision. Slot positions are 1-based by index, so the first slot on every page shows the
    /// binding for position 1.
    /// </summary>
    private ImmutableArray<OverlaySizingPage> SizingPagesLocked(ProfileDocument? profile, OverlayStyle? style)
    {
        if (profile is null || style != OverlayStyle.Tactical || profile.Pages.Length < 2) return [];
        if (sizingPages is { } cached && cached.ProfileId == profile.Id && cached.Revision == profile.Revision) return cached.Pages;
        ImmutableArray<OverlaySizingPage> pages = [.. profile.Pages.Select(page => new OverlaySizingPage(page.Name, [.. page.Slots.Select((slot, index) =>
        {
            Binding binding = profile.PositionBindings.GetValueOrDefault(index + 1);
            return new OverlaySlot(slot.Id, slot.Label, index + 1, BindingPresentation.Format(binding), binding, []);
        })]))];
        sizingPages = (profile.Id, profile.Revision, pages);
        return pages;
    }

    /// <summary>
    /// Yields a token only when every condition holds. The token includes pageContextGeneration, so
    /// any bump of that counter makes older tokens unequal.
    /// </summary>
    private PageContextToken? InteractionPageNavigationLocked(ProfileDocument? profile, OverlayEligibility eligibility)
        => !interactionState || interactionTransition || eligibility != OverlayEligibility.Eligible || inactiveAppearance is not null || activeProfile is not { } profileId || profile?.Id != profileId || profile.Pages.Length <= 1 || activePage is not { } pageId ? null : new(profileId, pageId, GameplayContext, pageContextGeneration);

    public ApplicationCommandResult NavigateInteractionPage(PageContextToken page, bool forward)
    {
        lock (gate)
        {
            ProfileDocument? profile = activeProfile is { } id ? effectiveProfiles.GetValueOrDefault(id) : null;
            // The caller's token is compared with a freshly computed one; any difference,
            // including a changed page generation, returns Stale.
            if (closing || InteractionPageNavigationLocked(profile, OverlayEligibilityLocked()) != page || profile is null) return CommandResult(ApplicationCommandDisposition.Stale, page.ProfileId, page.ContextGeneration, "StaleInteractionPage");
            if (appearanceEditor is not null) return CommandResult(ApplicationCommandDisposition.Blocked, page.ProfileId, page.ContextGeneration, "AppearanceEditorOpen");
            int current = ArraySearch.FindIndex(profile.Pages, p => p.Id == page.PageId);
            // Wraps in both directions. With 3 pages, forward from index 2 gives (2+1)%3=0, and
            // backward from 0 adds 2 to give index 2.
            Guid next = profile.Pages[(current + (forward ? 1 : profile.Pages.Length - 1)) % profile.Pages.Length].Id;
            // This deliberately does not advance ContextGeneration.
            if (SuccessorLifecycleEnabled) pageContextGeneration = checked(pageContextGeneration + 1);
            activePage = next;
            Publish();
            return CommandResult(ApplicationCommandDisposition.Changed, page.ProfileId, page.ContextGeneration, "InteractionPageChanged");
        }
    }
}
