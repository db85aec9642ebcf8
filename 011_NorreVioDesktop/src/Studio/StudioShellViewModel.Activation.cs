/*
 * Drives the studio shell's profile lifecycle: the language preference, switching between gameplay
 * and interaction input modes, activating and deactivating the selected workspace, and the status
 * text shown for each. The public request methods check dispatcher access and then set a pending
 * flag and call Notify. They await a session or Keyboard operation, then clear the flag and notify
 * again unless disposed. BeginLifecycleObservation resets the per-request lifecycle fields before
 * a request starts, and ObserveLifecycleProblem marks a failure against the current context
 * generation. Each deactivation stores its captured intent in lastDeactivateIntent, so that
 * DeactivationResult and LifecycleCopy can tie session results to the latest request.
 */
using System.ComponentModel;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Input;
using NorreVio.Localization;
using NorreVio.MicrophoneIntegration;
using NorreVio.Persistence;
using NorreVio.Audio;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Accepts "auto" or a code listed in LanguageCatalog and throws ArgumentException for anything
    /// else. Writes are chained through languagePreferenceWork so they reach the session in call
    /// order. For example, if "de" and then "fr" are requested quickly, the "fr" work waits for the
    /// "de" work, and the session ends on "fr".
    /// </summary>
    public async Task SetLanguagePreferenceAsync(string preference)
    {
        dispatcher.VerifyAccess();
        if (disposed) return;
        if (preference != "auto" && !LanguageCatalog.Languages.Any(l => l.Code == preference))
            throw new ArgumentException("Unsupported language selection.", nameof(preference));
        var previous = languagePreferenceWork;
        var work = Task.Run(async () =>
        {
            // A failure of the earlier write is ignored here because that write's own caller
            // reports it; ignoring it keeps one failure from blocking every later preference
            // change.
            try { await previous.ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
            session.SetLanguagePreference(preference);
        });
        // The task is stored before it is awaited so the next call chains onto it, and
        // settingsWork tracks it as in-flight work until the finally block removes it.
        languagePreferenceWork = work;
        settingsWork.Add(work);
        try
        {
            await work;
            // Applies the value the session now holds rather than the argument, so the UI follows
            // the stored setting after chained writes.
            if (!disposed) LocalizationService.Current.ApplyPreference(session.Settings.LanguagePreference);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!disposed)
            {
                SettingsTechnicalDetails = ex.ToString();
                settingsStatus = new("Settings.Language.Failed");
                // A null property name tells listeners that every property may have changed, so
                // all bindings refresh along with the failure status.
                PropertyChanged?.Invoke(this, new(null));
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        finally { settingsWork.Remove(work); }
    }
    /// <summary>
    /// Clears the previous request's message, detail and problem flag, and records the profile and
    /// context generation that later problems are reported against.
    /// </summary>
    private void BeginLifecycleObservation(Guid? profile = null)
    {
        lifecycleProblem = false;
        activationDetail = null;
        lifecycleMessage = null;
        lifecycleProblemProfile = profile;
        lifecycleProblemContext = session.View.ContextGeneration;
    }
    private void ObserveLifecycleProblem()
    {
        lifecycleProblem = true;
        // Takes the context generation again at failure time, because it may have moved while the
        // request was awaited.
        lifecycleProblemContext = session.View.ContextGeneration;
    }
    public string InputModeStatus
    {
        get
        {
            var o = session.GetOverlaySnapshot();
            // The checks run in priority order: deactivation, then pending activation, then an
            // overlay mode change, then the settled state. A pending deactivation shows
            // "Deactivating…" even while a mode change is also underway.
            string state = deactivationRequestPending || session.View.ProfileTransition?.Reason == ProfileTransitionReason.Deactivation ? "Deactivating…" :
                session.View.ProfileTransitionPending || activationRequestPending ? "Pending activation" :
                o.InteractionTransition ? "Changing mode…" :
                session.View.InteractionState ? "Interaction · gameplay bindings paused" : session.View.ActiveProfile is null ? "Inactive" : Keyboard.GameplayEnabled ? "Gameplay · bindings enabled" : "Gameplay unavailable · input paused";
            // The overlay suffix is added only when gameplay bindings are enabled and the overlay
            // is eligible and set to always visible but not confirmed shown. The suffix then names
            // the likeliest reason: no host, a visibility request not yet confirmed, or not shown.
            if (Keyboard.GameplayEnabled && o.OverlayEligibility == OverlayEligibility.Eligible &&
                o.VisibilityPreference == OverlayVisibility.AlwaysVisible && !o.VisibleConfirmed)
                state += o.HostAvailability is not OverlayHostAvailability.Available
                    ? " · Overlay unavailable" : o.VisibilityRequested && !o.ActualVisibilityKnown
                    ? " · Overlay visibility unconfirmed" : " · Overlay not shown";
            // Audio readiness uses the active profile and falls back to the workspace's profile
            // when nothing is active; any status other than Ready or NeedsAttention shows progress
            // such as "(3/8)".
            var profile = session.View.ActiveProfile ?? Workspace?.ProfileId;
            if (profile is { } id && session.AudioPreparation(id) is { } audio)
                state += audio.Status switch
                {
                    ProfileAudioReadiness.Ready => " · Profile audio ready",
                    ProfileAudioReadiness.NeedsAttention => " · Audio needs attention; Review Issues",
                    _ => $" · Preparing Profile ({audio.Validated}/{audio.Total})",
                };
            return state;
        }
    }
    public string InputModeAction => session.View.InteractionState ? "Enter Gameplay" : "Edit Profile";
    public async Task ChangeInputModeAsync()
    {
        dispatcher.VerifyAccess();
        // Calls BeginLifecycleObservation with the profile that is active when the mode change
        // starts.
        if (!CanChangeInputMode) return;
        BeginLifecycleObservation(session.View.ActiveProfile);
        inputModeRequestPending = true;
        Notify();
        try
        {
            if (!Keyboard.GameplayEnabled)
            {
                // Takes a snapshot of the workspace request version, navigation generation, active
                // profile and context generation. The predicate passed to ReturnToGameplay returns
                // false once any of them changes or the view model is disposed.
                long workspaceVersion = session.WorkspaceRequestVersion, navigation = navigationGeneration;
                Guid? profile = session.View.ActiveProfile;
                long context = session.View.ContextGeneration;
                await Keyboard.ReturnToGameplay(() => !disposed && navigation == navigationGeneration &&
                    session.WorkspaceRequestVersion == workspaceVersion && profile == session.View.ActiveProfile &&
                    context == session.View.ContextGeneration);
            }
            else if (session.Workspace?.Capability is { } token) await Keyboard.EnterWorkspaceEditing(token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failure is recorded as status text rather than rethrown; the finally block still
            // clears inputModeRequestPending.
            ObserveLifecycleProblem();
            activationDetail = ex.ToString();
            lifecycleMessage = IssueCopy.Text("Lifecycle.ModeFailed", "The input mode could not be changed. Review Issues before trying again.");
        }
        finally { inputModeRequestPending = false; if (!disposed) Notify(); }
    }

    /// <summary>
    /// Returns the projection's result when no intent exists or when its request id matches the
    /// latest intent. Otherwise it uses the session's result for that request only after the
    /// applied projection has caught up to it. For example, if the session view reports current
    /// generation 12 and the projection is at 11, this returns null.
    /// </summary>
    public DeactivateResult? DeactivationResult
    {
        get
        {
            var intent = lastDeactivateIntent;
            if (intent is null) return Projection?.Application.Deactivation;
            var projected = Projection?.Application.Deactivation;
            if (projected?.RequestId == intent.RequestId) return projected;
            var view = session.Deactivation(intent.RequestId);
            return view is not null && Projection is { } applied && applied.Application.ContextGeneration >= view.CurrentContextGeneration ? view : null;
        }
    }
    public bool IsWorkspaceActive => Workspace is { } selected && Projection?.Application.ActiveProfile == selected.ProfileId;
    /// <summary>
    /// True only while the projection shows a deactivation transition aimed at this workspace's
    /// profile in the current context generation; it drives the "Deactivating…" label.
    /// </summary>
    private bool WorkspaceDeactivationClearing =>
        IsWorkspaceActive && Projection?.Application.ProfileTransition is { Reason: ProfileTransitionReason.Deactivation } clearing &&
        clearing.TargetProfileId == Workspace?.ProfileId && clearing.ContextGeneration == Projection.Application.ContextGeneration;
    /// <summary>
    /// Pending requests take priority over the settled state; an active workspace offers the
    /// opposite of its current input mode.
    /// </summary>
    public string WorkspaceActivationLabel => deactivationRequestPending ? "Deactivating…" :
        activationRequestPending ? "Activating…" : inputModeRequestPending ? "Changing mode…" : !IsWorkspaceActive ? "Activate" :
        Keyboard.GameplayEnabled ? "Edit Profile" : "Enter Gameplay";
    public string WorkspaceIdentityStatus =>
        Workspace is { } selected ? $"Selected: {selected.Name} · {WorkspacePresentation.Title}" + (IsWorkspaceActive || session.View.ActiveProfile is null ? "" : " · Active: " + ActiveProfileName) : "No selected Profile";
    /// <summary>
    /// Deactivation is offered for an active workspace, or for an inactive one whose profile is
    /// being edited, and only while no other request or profile transition is pending.
    /// </summary>
    public bool CanDeactivateWorkspace => !disposed && !deactivationRequestPending &&
        (IsWorkspaceActive || (Workspace?.ProfileId == session.WorkspaceEditingProfile && session.WorkspaceEditingProfile is not null)) &&
        !activationRequestPending && !inputModeRequestPending && !session.View.ProfileTransitionPending;
    public string WorkspaceDeactivateLabel => WorkspaceDeactivationClearing ? "Deactivating…" : "Deactivate";
    /// <summary>
    /// Activation requires a settled UI. No request may be pending, no key capture may be running,
    /// and no overlay mode change may be underway. The selected card must match the workspace and
    /// be fully opened. An inactive profile must be eligible and have no gameplay admission
    /// diagnostic. Any pending transition must be a deactivation of some other profile.
    /// </summary>
    public bool CanRequestWorkspaceActivation => !IsIsolatedReview && !disposed && !deactivationRequestPending &&
        Workspace is { } selected && !activationRequestPending && !inputModeRequestPending && Projection is not null &&
        SelectedProfile?.IsOpening != true && SelectedProfile?.ProfileId == selected.ProfileId &&
        !Keyboard.Capturing && !Keyboard.CaptureScopeRequested && !session.GetOverlaySnapshot().InteractionTransition &&
        (IsWorkspaceActive || session.Eligibility(selected.ProfileId).CanActivate) &&
        ((IsWorkspaceActive && !session.View.InteractionState) ||
        session.GameplayAdmissionDiagnostic(selected.ProfileId) is null) && (Projection.Application.ProfileTransition is null ||
        (!IsWorkspaceActive && Projection.Application.ProfileTransition.Reason is ProfileTransitionReason.Deactivation));
    /// <summary>
    /// Reports the first blocker found, in this order: the profile is still opening, then
    /// validation is pending, then validation is invalid, then a save has failed. The admission
    /// diagnostic, when present, replaces the default English text.
    /// </summary>
    internal IssueCopy? WorkspaceReadinessCopy
    {
        get
        {
            if (Workspace is not { } selected) return null;
            var diagnostic = session.GameplayAdmissionDiagnostic(selected.ProfileId);
            if (SelectedProfile?.IsOpening == true)
                return new("Opening the selected Profile Workspace.", ProfileText.T("Card.Opening"));
            var state = session.GetProfileState(selected.ProfileId);
            if (state.Validation?.Validation == ProfileValidationStatus.Pending)
                return new(diagnostic ?? "Current Profile validation is pending.", WorkspaceText.T("ValidationChecking"));
            if (state.Validation?.Validation == ProfileValidationStatus.Invalid)
                return new(diagnostic ?? "Current Profile changes are invalid.", WorkspaceText.T("ValidationInvalid"));
            var durability = state.Save;
            // A failed save whose last commit outcome was uncertain uses the Save.Uncertain text
            // instead of Save.Failed.
            return durability is { State: SaveState.Failed }
                ? new(diagnostic ?? durability.Error ?? "The Profile save failed.", WorkspaceText.T(
                    durability.LastOutcome == CommitOutcome.Uncertain ? "Save.Uncertain" : "Save.Failed"))
                : null;
        }
    }
    /// <summary>
    /// Retry is offered only after a failure or an uncertain result. The projection must still show
    /// the intended target active, in the context generation the intent expected, with no
    /// transition pending.
    /// </summary>
    public bool CanRetryDeactivation => !disposed && !deactivationRequestPending &&
        lastDeactivateIntent is { } intent && DeactivationResult?.Disposition is DeactivateDisposition.FailedBeforeRetirement or
        DeactivateDisposition.Uncertain && Projection is { } applied && !applied.Application.ProfileTransitionPending &&
        applied.Application.ActiveProfile == intent.TargetProfileId && applied.Application.ContextGeneration == intent.ExpectedContextGeneration;

    public string? LifecycleStatus => LifecycleCopy?.Canonical;
    internal IssueCopy? LifecycleCopy
    {
        get
        {
            var result = DeactivationResult;
            if (result is null) return lifecycleMessage;
            // An accepted, fully joined result is treated as old once a different context is
            // active. Only the observed message is shown so that earlier result does not describe
            // the current profile.
            if (result.Disposition == DeactivateDisposition.Accepted && result.Cleanup == DeactivateCleanup.Joined &&
                session.View.ActiveProfile is not null && session.View.ContextGeneration != result.CurrentContextGeneration)
                return lifecycleMessage;
            // Prefers the name captured when deactivation was requested, then the card name for
            // the target, then "Profile".
            var profile = deactivateTargetName ?? (result.TargetProfileId is { } target && cards.TryGetValue(target, out var card) ? card.Name : null) ?? "Profile";
            var outcome = result.Disposition switch
            {
                DeactivateDisposition.Clearing when result.TargetProfileId is not null && Projection is { } restoring &&
                    restoring.Application.ActiveProfile == result.TargetProfileId && restoring.Application.ContextGeneration == result.OriginalContextGeneration =>
                    IssueCopy.Text("Lifecycle.Clearing", "Clearing restoration intent; Profile remains active until durable confirmation."),
                DeactivateDisposition.Clearing => IssueCopy.Text("Lifecycle.WaitingOriginal",
                    $"Waiting for the original restoration operation. Current active Profile: {ActiveProfileName}.",
                    Projection?.Application.ActiveProfileName is { } activeName ? WorkspaceText.Name(activeName) : new LocalizedMessage("Studio.NoActiveProfile")),
                DeactivateDisposition.Accepted when result.Cleanup == DeactivateCleanup.Pending =>
                    IssueCopy.Text("Lifecycle.CleanupPending", "Deactivated; cleanup pending. Transmission has not been confirmed stopped."),
                DeactivateDisposition.Accepted when result.Cleanup == DeactivateCleanup.FailedOrUncertain =>
                    IssueCopy.Text("Lifecycle.CleanupUncertain", "Deactivated; cleanup failed or is uncertain. Stop playback and inspect the details."),
                DeactivateDisposition.Accepted when result.Cleanup == DeactivateCleanup.Joined =>
                    IssueCopy.Text("Lifecycle.CleanupJoined", "Deactivated; playback and resource cleanup finished."),
                DeactivateDisposition.Accepted => IssueCopy.Text("Lifecycle.NoCleanup", "Deactivated; no owned cleanup."),
                DeactivateDisposition.AlreadyInactive => IssueCopy.Text("Lifecycle.AlreadyInactive", "Already inactive; startup restoration has been cleared."),
                DeactivateDisposition.FailedBeforeRetirement => IssueCopy.Text("Lifecycle.RetirementFailed", "The Profile could not be deactivated and remains active. Retry or Stop playback."),
                DeactivateDisposition.Uncertain => IssueCopy.Text("Lifecycle.ClearUncertain", "Restoration clear is uncertain; active context retained. Retry or Stop playback."),
                DeactivateDisposition.Stale => IssueCopy.Text("Lifecycle.Superseded", "Deactivate request superseded; current active context is unchanged by this result."),
                DeactivateDisposition.Unavailable => IssueCopy.Text("Lifecycle.Unavailable", "Deactivate is unavailable."),
                _ => IssueCopy.Text("Lifecycle.Refused", "Deactivate refused.")
            };
            var projected = Projection?.Application;
            // The outcome counts as current when the projection still shows the original target
            // and context. After a logical retirement it also counts when the projection matches
            // the result's current profile and context. Any other outcome is labelled as coming
            // from an earlier request.
            bool sameClearTarget = projected is not null && projected.ContextGeneration == result.OriginalContextGeneration && projected.ActiveProfile == result.TargetProfileId;
            bool sameCurrent = result.LogicalRetirementOccurred && projected is not null && projected.ContextGeneration == result.CurrentContextGeneration &&
                projected.ActiveProfile == result.CurrentProfileId;
            // A localized fallback name is used when no captured name or known card supports the
            // profile text.
            object profileName = deactivateTargetName is not null || result.TargetProfileId is { } projectedTarget &&
                cards.ContainsKey(projectedTarget) ? WorkspaceText.Name(profile) : new LocalizedMessage("Lifecycle.ProfileFallback");
            var profileCopy = sameClearTarget || sameCurrent ? new IssueCopy(profile, profileName) : IssueCopy.Text("Lifecycle.EarlierRequest", "Earlier request for " + profile, profileName);
            var outcomeLine = IssueCopy.Text("Lifecycle.AttributedStatus", profileCopy.Canonical + ": " + outcome.Canonical, profileCopy.Display, outcome.Display);
            // A message observed during the request comes first, followed by the attributed
            // outcome.
            return lifecycleMessage is { } observed ? IssueCopy.Join(" ", observed, outcomeLine) : outcomeLine;
        }
    }
    /// <summary>
    /// Combines the exception or diagnostic detail with the request, operation and context
    /// identifiers of the result; with no result it falls back to the detail or message alone.
    /// </summary>
    public string? LifecycleDetails => DeactivationResult is { } result
        ? $"{(activationDetail is null ? "" : activationDetail + " ")}Request {result.RequestId} · operation {result.OperationId} · captured context {result.OriginalContextGeneration} · {result.Disposition} · cleanup {result.Cleanup} · {result.Diagnosis}. {result.Detail}"
        : activationDetail ?? lifecycleMessage?.Canonical;
    public Task RequestWorkspaceActivationAsync()
    {
        dispatcher.VerifyAccess();
        if (Workspace is not { } selected || Projection is not { } applied) return Task.CompletedTask;
        // A refused activation still produces visible feedback: a named failure message plus the
        // admission diagnostic as detail.
        if (!CanRequestWorkspaceActivation)
        {
            BeginLifecycleObservation(selected.ProfileId);
            lifecycleMessage = IssueCopy.Text("Lifecycle.NamedGameplayFailed", $"{selected.Name} could not enter Gameplay. Review its current issues before retrying.", WorkspaceText.Name(selected.Name));
            activationDetail = session.GameplayAdmissionDiagnostic(selected.ProfileId);
            Notify(); return Task.CompletedTask;
        }
        // An active workspace toggles input mode; an inactive one is activated against the context
        // generation the projection shows now.
        return IsWorkspaceActive ? ChangeInputModeAsync() : ActivateWorkspaceAsync(selected.ProfileId, selected.Name, applied.Application.ContextGeneration);
    }
    public Task RequestWorkspaceDeactivationAsync()
    {
        dispatcher.VerifyAccess();
        if (!CanDeactivateWorkspace || Workspace is not { } selected) return Task.CompletedTask;
        // An inactive workspace that is being edited only needs its editing session ended, and no
        // deactivate intent is captured for it.
        if (!IsWorkspaceActive && session.Workspace?.Capability is { } editingToken) return ExitInactiveEditingAsync(editingToken);
        // The intent is captured and stored before the request starts, so DeactivationResult
        // matches results to this request from the start.
        var intent = session.CaptureDeactivateIntent(selected.ProfileId);
        lastDeactivateIntent = intent;
        deactivateTargetName = selected.Name;
        activationDetail = null;
        lifecycleMessage = null;
        return DeactivateAsync(intent);
    }
    public Task RetryDeactivationAsync()
    {
        dispatcher.VerifyAccess();
        if (!CanRetryDeactivation || lastDeactivateIntent is not { } old) return Task.CompletedTask;
        // A fresh intent is captured for the same target; deactivateTargetName and the previous
        // message are kept.
        var intent = session.CaptureDeactivateIntent(old.TargetProfileId);
        lastDeactivateIntent = intent;
        return DeactivateAsync(intent);
    }
    public Task StopPlaybackAsync()
    {
        dispatcher.VerifyAccess();
        return StopPlaybackCoreAsync();
    }
    private async Task DeactivateAsync(DeactivateIntent intent)
    {
        BeginLifecycleObservation(intent.TargetProfileId);
        deactivationRequestPending = true; Notify();
        // Notify runs again once the session call has started, before it is awaited. Gameplay
        // observations are retired only after the deactivation completes without throwing.
        try { var task = session.RequestDeactivateProfileAndJoinAsync(intent); Notify(); await task; Keyboard.RetireGameplayObservations(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // After disposal the failure is not recorded; the finally block still clears
            // deactivationRequestPending.
            if (disposed) return;
            ObserveLifecycleProblem();
            activationDetail = ex.ToString();
            lifecycleMessage = IssueCopy.Text("Lifecycle.DeactivationFailed", "Deactivation could not be completed. Check current status and Review Issues before retrying.");
        }
        finally { deactivationRequestPending = false; if (!disposed) Notify(); }
    }
    /// <summary>
    /// Shares deactivationRequestPending with DeactivateAsync, so both show as "Deactivating…" and
    /// block other requests.
    /// </summary>
    private async Task ExitInactiveEditingAsync(ProfileWorkspaceToken token)
    {
        BeginLifecycleObservation(token.ProfileId);
        deactivationRequestPending = true; Notify();
        try
        {
            var result = await session.ExitWorkspaceEditingAsync(token);
            Keyboard.RetireGameplayObservations();
            lifecycleMessage = result.Disposition == ApplicationCommandDisposition.Accepted
                ? IssueCopy.Text("Lifecycle.EditingEnded", "Editing ended. Profile is inactive.")
                : IssueCopy.Text("Lifecycle.EditingEndRefused", "Editing could not be ended. Review Issues before retrying.");
            activationDetail = result.ToString();
            // A superseded exit is not marked as a problem, although its message is the refusal
            // text.
            if (result.Disposition is not (ApplicationCommandDisposition.Accepted or ApplicationCommandDisposition.Superseded))
                ObserveLifecycleProblem();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An exception records a failure even though editing may not have ended.
            ObserveLifecycleProblem();
            activationDetail = ex.ToString();
            lifecycleMessage = IssueCopy.Text("Lifecycle.EditingEndFailed", "Editing could not be ended. Check the current Profile and Review Issues.");
        }
        finally { deactivationRequestPending = false; if (!disposed) Notify(); }
    }
}
