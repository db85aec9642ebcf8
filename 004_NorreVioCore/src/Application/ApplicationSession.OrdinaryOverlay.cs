/*
 * Runs the On Demand ("ordinary") overlay. It decides whether a shown presentation is still
 * current, cycles its pages, arms timeout deadlines on `onDemandClock`, reacts to host Show
 * acknowledgements, and hides or retires the overlay. It also records the settled operating state
 * used for restoration and freezes it for process exit, and it filters input by per-source
 * observation freshness. Private helpers here take no lock themselves. The public entry points and
 * the deadline timer callback take `gate` before calling them. Identity checks compare
 * `ReferenceEquals` on presentations, deadlines, pages and bindings, so any replacement object
 * makes older state stale.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// True only for an ISettings3Store whose schema revision is 4 through 7. For example, revision
    /// 3 or revision 8 gives false.
    /// </summary>
    bool Settings4Enabled => settingsStore is ISettings3Store { SettingsSchemaRevision: >= 4 and <= 7 };

    void AcceptSettledOperatingState(Guid? id, ProfileOperatingMode mode)
    {
        // Settings-3-only Sessions retain their Revision 3 mutation/proof machinery.
        if (!Settings4Enabled || operatingStateExitFrozen || closing) return;
        // Captures the current `restorationContext` with the state, so `SettledOperationCurrent`
        // can later reject it once the context has moved on.
        settledProfileOperation = new(id, mode, restorationContext);
        TrackRestorationIntent(restorationContext);
    }

    // Input coordination proves gameplay admission before either producer can
    // observe activeProfile. Route from that already-owned edge; polling the
    // producer here would accept a stale or synthetic source identity.
    public void ConfirmGameplayAdmission(InputContextToken context)
    {
        lock (gate)
        {
            // A token that is not the very instance of the current InputContext is ignored. So is
            // any call made during interaction or while a transition is pending.
            if (closing || !ReferenceEquals(context, InputContext) ||
                interactionState || interactionTransition || profileTransitionPending) return;
            // With no active Profile the settled mode is Administration. Otherwise it is Gameplay.
            AcceptSettledOperatingState(activeProfile,
                activeProfile is null ? ProfileOperatingMode.Administration : ProfileOperatingMode.Gameplay);
        }
    }

    void AcceptSettledInteraction()
    {
        if (!interactionState || interactionTransition || profileTransitionPending) return;
        // An active Profile settles as Interaction. With no active Profile, a workspace editing
        // Profile settles as InactiveEditing. With neither, nothing is recorded.
        if (activeProfile is Guid id) AcceptSettledOperatingState(id, ProfileOperatingMode.Interaction);
        else if (WorkspaceEditingProfile is Guid editing)
            AcceptSettledOperatingState(editing, ProfileOperatingMode.InactiveEditing);
    }

    bool SettledOperationCurrent(SettledProfileOperation state)
    {
        // The mode is tested only after the context matches and no transition is pending.
        bool current = state.Context == restorationContext &&
            !profileTransitionPending && !interactionTransition;
        if (current)
            current = state.Mode switch
            {
                ProfileOperatingMode.Gameplay => activeProfile == state.ProfileId && !interactionState,
                ProfileOperatingMode.Interaction => activeProfile == state.ProfileId && interactionState,
                ProfileOperatingMode.InactiveEditing =>
                    activeProfile is null && WorkspaceEditingProfile == state.ProfileId,
                _ => state.ProfileId is null && activeProfile is null && WorkspaceEditingProfile is null,
            };
        return current;
    }

    // Snapshot only the state whose submission was already admitted. A settlement accepted
    // afterward may no longer masquerade as the process-exit intent.
    public void FreezeOperatingStateForExit()
    {
        lock (gate)
        {
            if (!Settings4Enabled || operatingStateExitFrozen) return;
            // The copy is taken at freeze time. After the flag is set,
            // `AcceptSettledOperatingState` returns early, so a settlement made later never
            // reaches the exit write.
            exitProfileOperation = settledProfileOperation;
            operatingStateExitFrozen = true;
            // Checked arithmetic: the increment throws on overflow instead of wrapping.
            restorationRefreshSequence = checked(restorationRefreshSequence + 1);
        }
    }

    async Task<string?> PersistExitOperatingStateAsync()
    {
        // Returns null, meaning no message, when Settings 4 is off or nothing was frozen.
        if (!Settings4Enabled || exitProfileOperation is not { } operation) return null;
        var operationResult = await RecordRestorationIntentAsync(restorationContext, rememberedOverlayVisibility,
            true, operatingState: operation, joinedExit: true).ConfigureAwait(false);
        if (operationResult is null)
            return "Last operating state could not be pinned to confirmed durable Profile data; prior Settings intent retained.";
        var acknowledgement = await operationResult.Completion.ConfigureAwait(false);
        // Success needs all three conditions together: the save completed, the write committed,
        // and the settings were confirmed current. Success returns null. Otherwise the method
        // returns the write detail, or the fallback text when there is no detail.
        return acknowledgement is { Status: SaveAcknowledgementStatus.Completed, Write.Outcome: CommitOutcome.Committed,
            Write.SettingsVerification.Status: SettingsVerificationStatus.ConfirmedCurrent }
            ? null : acknowledgement.Write?.Detail ?? "Last operating state was not durably acknowledged.";
    }

    /// <summary>
    /// False when there is no active Profile, when the effective Profile is missing, or when
    /// `Complete8` yields null.
    /// </summary>
    bool OrdinaryOnDemand => activeProfile is { } id &&
        Complete8(effectiveProfiles.GetValueOrDefault(id))?.Behavior.Visibility == OverlayVisibility.OnDemand;

    /// <summary>
    /// The presentation must match the active Profile, the gameplay context and the current host
    /// token, and the host must be available.
    /// </summary>
    bool OrdinaryCurrent(OrdinaryPresentation p) => OrdinaryOnDemand &&
        !closing && !interactionState && !interactionTransition &&
        OverlayEligibilityLocked() is OverlayEligibility.Eligible &&
        p.Profile == activeProfile && p.Context == GameplayContext &&
        p.Host == overlayHostToken &&
        overlayHostAvailability == OverlayHostAvailability.Available;

    bool OrdinaryPageEligible
    {
        get
        {
            // Reads the field once, so every check below tests the same presentation.
            var p = ordinaryPresentation;
            // The reference checks mean an edit that replaces the page or binding objects blocks
            // page input until `ConfirmOrdinaryPage` records the new objects. The indexer is
            // reached only after `OrdinaryCurrent` has matched the Profile to `activeProfile`.
            return p is { ShowAcknowledged: true } && OrdinaryCurrent(p) &&
                visibilityRequested && overlayVisibilityKnown && visibleConfirmed &&
                p.Page == activePage && p.PageGeneration == pageContextGeneration &&
                ReferenceEquals(p.Content, effectiveProfiles[p.Profile].Pages.FirstOrDefault(page => page.Id == activePage)) &&
                ReferenceEquals(p.Bindings, effectiveProfiles[p.Profile].PositionBindings);
        }
    }

    /// <summary>
    /// Input outside On Demand is always eligible. Under On Demand, the acquisition time must be
    /// strictly after InputAfter and not in the future, and a null time fails. For example, with
    /// InputAfter at 1000, 1000 is rejected and 1001 is accepted.
    /// </summary>
    bool PageInputEligible(long? acquired) => OrdinaryOnDemand
        ? OrdinaryPageEligible && acquired is { } at && at > ordinaryPresentation!.InputAfter &&
          at <= onDemandClock.GetTimestamp()
        : true;

    // Carriage freshness belongs to the authenticated principal source, not to
    // every producer. Keyboard, controller, and direct Core calls have different
    // time and ordering semantics; mixing them in one sequence would reject
    // unrelated input merely because another source ran first.
    bool NewInputObservation(NormalizedInput input) =>
        input.ObservationSource is not { } source || input.ObservationSequence is not { } sequence ||
        inputObservationSource != source || sequence > inputObservationSequence;

    bool AcceptInputObservation(NormalizedInput input)
    {
        // Untagged input is accepted and leaves the tracked pair unchanged.
        if (input.ObservationSource is not { } source || input.ObservationSequence is not { } sequence)
            return true;
        if (!NewInputObservation(input)) return false;
        // A new source replaces the tracked pair. So after K5 and then C1, an input K3 is accepted
        // again.
        inputObservationSource = source;
        inputObservationSequence = sequence;
        return true;
    }

    void RetireOrdinaryDeadline()
    {
        // The deadline is cleared as well as the timer being disposed, so a callback already
        // firing finds no reference match and does nothing.
        ordinaryDeadline = null;
        ordinaryTimer?.Dispose();
        ordinaryTimer = null;
    }

    void RetireOrdinaryPresentation()
    {
        RetireOrdinaryDeadline();
        ordinaryPresentation = null;
    }

    void ResetOrdinaryPage()
    {
        RetireOrdinaryDeadline();
        // The first page of the active Profile. It is null when there is no active Profile, the
        // Profile is missing, or it has no pages.
        Guid? first = activeProfile is { } id && effectiveProfiles.GetValueOrDefault(id) is { } p
            ? p.Pages.FirstOrDefault()?.Id : null;
        if (activePage == first) return;
        // The page generation moves only when the successor lifecycle is on, and only when the
        // page actually changes.
        if (SuccessorLifecycleEnabled) pageContextGeneration = checked(pageContextGeneration + 1);
        activePage = first;
    }

    void AdvanceOrdinaryPage()
    {
        if (activeProfile is not { } id || effectiveProfiles[id].Pages is not { IsEmpty: false } pages) return;
        int index = ArraySearch.FindIndex(pages, p => p.Id == activePage);
        // The modulo wraps the last page back to the first. With 3 pages, index 2 gives 0. An
        // index of -1 would also give page 0.
        var next = pages[(index + 1) % pages.Length].Id;
        // A single-page Profile maps back onto itself, so nothing changes.
        if (activePage == next) return;
        if (SuccessorLifecycleEnabled) pageContextGeneration = checked(pageContextGeneration + 1);
        activePage = next;
    }

    TriggerResult NavigateOrdinaryPage()
    {
        if (profileTransitionPending) return new(TriggerDisposition.UnsupportedOverlap);
        if (activeProfile is not { } id || OverlayEligibilityLocked() is not OverlayEligibility.Eligible)
            return new(TriggerDisposition.Command);
        // Outside On Demand, the page advances and `RenewVisiblePageDeadline` may arm a timer that
        // later returns to the first page instead of hiding.
        if (!OrdinaryOnDemand)
        {
            var beforePage = activePage;
            var beforeDeadline = ordinaryDeadline;
            AdvanceOrdinaryPage();
            RenewVisiblePageDeadline();
            Publish();
            // The key is consumed only if the page or the deadline actually changed and the
            // overlay is confirmed visible.
            return new TriggerResult(TriggerDisposition.Command)
            {
                PrincipalKeyConsumed = (activePage != beforePage ||
                    !ReferenceEquals(ordinaryDeadline, beforeDeadline)) &&
                    overlayHostAvailability == OverlayHostAvailability.Available &&
                    visibilityRequested && overlayVisibilityKnown && visibleConfirmed
            };
        }
        // A host retirement that is still pending blocks navigation.
        if (PendingTerminalRetirement() is not null) return new(TriggerDisposition.UnsupportedOverlap);
        if (ordinaryPresentation is { } presentation && OrdinaryCurrent(presentation))
        {
            var beforePage = activePage;
            var beforeDeadline = ordinaryDeadline;
            AdvanceOrdinaryPage();
            // The deadline is renewed only once Show is acknowledged and a deadline already
            // exists.
            if (presentation.ShowAcknowledged && ordinaryDeadline is not null)
                RenewOrdinaryDeadline(presentation);
            Publish();
            return new TriggerResult(TriggerDisposition.Command)
            {
                PrincipalKeyConsumed = (activePage != beforePage ||
                    !ReferenceEquals(ordinaryDeadline, beforeDeadline)) &&
                    presentation.ShowAcknowledged && visibleConfirmed
            };
        }
        // With no current presentation, the first press resets to the first page and requests a
        // Show. The key is not marked as consumed.
        ResetOrdinaryPage();
        RequestOverlayVisibilityCoreAsync(id, GameplayContext,
            OverlayPresentationPurpose.OrdinaryOnDemand);
        return new(TriggerDisposition.Command);
    }

    void BeginOrdinaryPresentation(OverlayHostRequest request)
    {
        // The old presentation and its deadline are retired before the next generation number is
        // taken.
        RetireOrdinaryPresentation();
        ordinaryDiagnostic = null;
        ordinaryPresentation = new(request.ProfileId, request.ContextGeneration,
            request.Host, checked(++ordinaryGeneration));
    }

    void RenewOrdinaryDeadline(OrdinaryPresentation presentation)
    {
        RetireOrdinaryDeadline();
        // No deadline runs while a radial is active. Because retirement ran first, none is left
        // behind.
        if (radial is not null) return;
        // The timeout is milliseconds converted to ticks. For example, 5000 ms gives 50,000,000
        // ticks, and checked overflow throws.
        long seconds = Complete8(effectiveProfiles[presentation.Profile]).Behavior.OnDemandTimeoutMilliseconds;
        var deadline = new OrdinaryDeadline(presentation, checked(++ordinaryRenewal),
            onDemandClock.GetTimestamp(), checked(seconds * TimeSpan.TicksPerMillisecond));
        ordinaryDeadline = deadline;
        ScheduleOrdinaryDeadline(deadline);
    }

    void RenewVisiblePageDeadline()
    {
        RetireOrdinaryDeadline();
        // This reset-only deadline applies only to an On Demand Profile with a style from 0 to 3,
        // away from its first page, with a host token present.
        if (activeProfile is not { } id || Complete8(effectiveProfiles[id]) is not { } profile ||
            profile.Behavior.Visibility != OverlayVisibility.OnDemand ||
            (int)profile.Appearance.SelectedStyle is < 0 or > 3 ||
            activePage == profile.Content.Pages.FirstOrDefault()?.Id || overlayHostToken is null) return;
        var presentation = new OrdinaryPresentation(id, GameplayContext, overlayHostToken, checked(++ordinaryGeneration));
        var deadline = new OrdinaryDeadline(presentation, checked(++ordinaryRenewal), onDemandClock.GetTimestamp(),
            checked(profile.Behavior.OnDemandTimeoutMilliseconds * TimeSpan.TicksPerMillisecond),
            profile.Appearance.SelectedStyle, pageContextGeneration);
        // A deadline that is already stale at creation is dropped before it is stored or
        // scheduled.
        if (!DeadlineCurrent(deadline)) return;
        ordinaryDeadline = deadline;
        ScheduleOrdinaryDeadline(deadline);
    }

    /// <summary>
    /// A reset-only deadline is checked against the live session state, including the same style
    /// and page generation, without `ordinaryPresentation`. Any other deadline must belong to the
    /// current presentation by reference.
    /// </summary>
    bool DeadlineCurrent(OrdinaryDeadline deadline) => deadline.ResetOnlyStyle is { } expectedStyle
        ? (!closing && !interactionState && !interactionTransition && !profileTransitionPending &&
            appearanceEditor is null && radial is null && activeProfile == deadline.Presentation.Profile &&
            deadline.Presentation.Context == GameplayContext && deadline.Presentation.Host == overlayHostToken &&
            overlayHostAvailability == OverlayHostAvailability.Available &&
            OverlayEligibilityLocked() is OverlayEligibility.Eligible &&
            pageContextGeneration == deadline.PageGeneration && visibilityRequested &&
            Complete8(effectiveProfiles.GetValueOrDefault(deadline.Presentation.Profile)) is { } profile &&
            profile.Behavior.Visibility == OverlayVisibility.OnDemand &&
            profile.Appearance.SelectedStyle == expectedStyle)
        : ReferenceEquals(ordinaryPresentation, deadline.Presentation) && OrdinaryCurrent(deadline.Presentation);

    void ExpireOrdinaryDeadline(OrdinaryDeadline deadline)
    {
        // Reset-only expiry returns to the first page and leaves the overlay shown. Any other
        // deadline expiry hides the presentation.
        if (deadline.ResetOnlyStyle is not null) { ResetOrdinaryPage(); Publish(); }
        else HideOrdinaryPresentation();
    }

    void ScheduleOrdinaryDeadline(OrdinaryDeadline deadline)
    {
        // Int128 keeps the subtraction and the later multiplication from overflowing.
        var elapsedInt = (Int128)onDemandClock.GetTimestamp() - deadline.Start;
        // A clock that runs backwards or a non-positive frequency expires the deadline at once,
        // with a diagnostic.
        if (elapsedInt < 0 || onDemandClock.TimestampFrequency <= 0)
        { ordinaryDiagnostic = "Monotonic clock discontinuity; ordinary deadline retired."; ExpireOrdinaryDeadline(deadline); return; }
        // Converts clock units to TimeSpan ticks. At a frequency of 1,000,000,000, an elapsed
        // value of 2,000,000,000 gives 20,000,000 ticks, which is 2 s.
        var elapsed = elapsedInt * TimeSpan.TicksPerSecond / (Int128)onDemandClock.TimestampFrequency;
        var remainingInt = (Int128)deadline.DurationTicks - elapsed;
        if (remainingInt <= 0) { ExpireOrdinaryDeadline(deadline); return; }
        // Capped at one day. A 30 h deadline fires at 24 h, reschedules with 6 h left, and expires
        // on the next pass.
        var remaining = TimeSpan.FromTicks((long)Int128.Min(remainingInt, TimeSpan.TicksPerDay));
        ordinaryTimer?.Dispose();
        // A one-shot timer. The callback does not expire the deadline directly; it rechecks under
        // `gate` and reschedules, which expires the deadline once nothing remains.
        ordinaryTimer = onDemandClock.CreateTimer(_ =>
        {
            lock (gate)
            {
                if (!ReferenceEquals(ordinaryDeadline, deadline) || !DeadlineCurrent(deadline)) return;
                ScheduleOrdinaryDeadline(deadline);
            }
        }, null, remaining, Timeout.InfiniteTimeSpan);
    }

    void ConfirmOrdinaryPage(OrdinaryPresentation presentation, Guid? page, long generation)
    {
        // Confirmation is ignored unless Show was acknowledged, the page and generation match the
        // live values, and the presentation is current.
        if (!presentation.ShowAcknowledged || page != activePage || generation != pageContextGeneration ||
            !OrdinaryCurrent(presentation)) return;
        var profile = effectiveProfiles[presentation.Profile];
        var content = profile.Pages.First(p => p.Id == page);
        // Changes are recorded only when something differs. Resetting InputAfter to now makes
        // `PageInputEligible` reject input acquired before this page was shown.
        if (presentation.Page != page || presentation.PageGeneration != generation ||
            !ReferenceEquals(presentation.Content, content) || !ReferenceEquals(presentation.Bindings, profile.PositionBindings))
        {
            presentation.Page = page;
            presentation.PageGeneration = generation;
            presentation.InputAfter = onDemandClock.GetTimestamp();
            presentation.Content = content;
            presentation.Bindings = profile.PositionBindings;
        }
        // An existing deadline is kept as it is. A deadline is started only when there is none.
        if (ordinaryDeadline is null) RenewOrdinaryDeadline(presentation);
    }

    void OrdinaryHostAcknowledged(OverlayHostRequest request, OverlayHostResult result)
    {
        // Acknowledgements for any other purpose, operation, host, Profile or context are ignored.
        if (request.Purpose != OverlayPresentationPurpose.OrdinaryOnDemand ||
            request.Operation != OverlayHostOperation.Show ||
            ordinaryPresentation is not { } presentation || presentation.Host != request.Host ||
            presentation.Profile != request.ProfileId || presentation.Context != request.ContextGeneration) return;
        // Any failure reason, or a visibility that is unknown or false, counts as failure.
        if (result.FailureReason is not null || !result.ActualVisibilityKnown || !result.ActualVisibility)
        {
            ordinaryDiagnostic = result.FailureReason ?? "Ordinary Show was not confirmed.";
            if (radial is { } retiring) RetireRadial(retiring, false, ordinaryDiagnostic);
            RetireOrdinaryPresentation(); visibilityRequested = false;
            // When the host reports the overlay visible despite a failure, an explicit Hide
            // follows.
            if (result.ActualVisibilityKnown && result.ActualVisibility) HideOrdinaryPresentation();
            return;
        }
        presentation.ShowAcknowledged = true;
        // The timeout counts from the acknowledgement, not from the request.
        RenewOrdinaryDeadline(presentation);
        // The page is confirmed only when the host presented the current Profile revision.
        if (result.PresentedProfileRevision == effectiveProfiles[presentation.Profile].Revision)
            ConfirmOrdinaryPage(presentation, result.PresentedPageId, result.PresentedPageGeneration);
    }

    TriggerResult DismissOnDemandOverlay()
    {
        if (profileTransitionPending) return new(TriggerDisposition.UnsupportedOverlap);
        // Nothing happens outside On Demand, during interaction, or while an editor is open. It
        // also does nothing when nothing was requested or presented and visibility is pending,
        // unknown or unconfirmed.
        if (!OrdinaryOnDemand || interactionState || interactionTransition || appearanceEditor is not null ||
            (!(visibilityRequested || ordinaryPresentation is not null || radial is not null) &&
            (pendingVisibility is not null || !overlayVisibilityKnown || !visibleConfirmed)))
            return new(TriggerDisposition.Command);
        // An active radial is cancelled instead of hidden.
        if (radial is not null) CancelRadial("Profile Hide Overlay command dismissed the On Demand session.");
        else HideOrdinaryPresentation();
        return new(TriggerDisposition.Command);
    }

    void HideOrdinaryPresentation(bool resetPage = true)
    {
        RetireOrdinaryPresentation();
        if (resetPage) ResetOrdinaryPage();
        visibilityRequested = false; pendingVisibility = null;
        // Local state is cleared first. Without an eligible Profile or an available host, only a
        // publish follows.
        if (activeProfile is not { } profile || OverlayEligibilityLocked() is not OverlayEligibility.Eligible ||
            overlayHost is null || overlayHostToken is null ||
            overlayHostAvailability != OverlayHostAvailability.Available) { Publish(); return; }
        // Editor state is dropped before the Hide goes out.
        pendingEditor = null; hostEditorToken = null; editorOpenConfirmed = false; RetireAppearanceEditing();
        var hide = new OverlayHostRequest(Guid.NewGuid(), overlayHostToken, profile,
            GameplayContext, OverlayHostOperation.Hide) { RequestSequence = ++hostRequestSequence,
                Purpose = OverlayPresentationPurpose.OrdinaryOnDemand };
        // Set before publishing, so the snapshot already shows the Hide as pending.
        pendingVisibility = hide;
        Publish();
        DispatchHostLocked(hide, overlayHost);
    }

    Task<string?> RetireOrdinaryInteractionPresentation()
    {
        // Unlike Hide, this path queues a Retire request that carries the retained editor token
        // rather than dispatching it.
        RetireOrdinaryPresentation(); ResetOrdinaryPage();
        visibilityRequested = false; pendingVisibility = pendingEditor = null;
        var retainedEditor = hostEditorToken; hostEditorToken = null; editorOpenConfirmed = false;
        if (activeProfile is not { } profile || overlayHost is null || overlayHostToken is null)
            return Task.FromResult<string?>(null);
        QueueHostRetirement(new OverlayHostRequest(Guid.NewGuid(), overlayHostToken, profile,
            GameplayContext, OverlayHostOperation.Retire, retainedEditor)
            { Purpose = OverlayPresentationPurpose.ContextRetirement }, overlayHost);
        return lastQueuedHostRetirement!.Completion;
    }

    void ConsumeOrdinarySelection()
    {
        // The radial selection is consumed first in every case.
        ConsumeRadialSelection();
        if (OrdinaryOnDemand)
        {
            // Under On Demand, a shown or requested overlay is hidden. Otherwise only the page is
            // reset.
            if (ordinaryPresentation is not null || visibilityRequested) HideOrdinaryPresentation();
            else ResetOrdinaryPage();
            return;
        }
        // A non-OnDemand successor Profile never owns retained On Demand state. This resets ordinary
        // Pages membership/order to its default without changing any durable profile or page bytes.
        if (Profile8LifecycleEnabled) ResetOrdinaryPage();
    }
}
