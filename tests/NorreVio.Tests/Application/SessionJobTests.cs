/*
 * Drives Profile lifecycle jobs through an ApplicationSession that StudioRoute opens, using the
 * calls the Studio's view model and keyboard routing make. AuthoredAsync opens a route over Root,
 * authors a one-slot Profile bound to position 1, waits for it to persist, and stores its id in
 * profileId. Press builds key observations with an increasing sequence number and the session's
 * current input context. EnterGameplayAsync activates a Profile and returns to Gameplay in the
 * Studio's order, and other test classes share it.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Tests.Audio;

namespace NorreVio.Tests.Application;

/// <summary>The Studio's session jobs, on the session composed as the Studio composes it (StudioRoute) and driven by
/// the calls the Studio's view model and keyboard input make.</summary>
public sealed partial class SessionJobTests : IDisposable
{
    /// <summary>
    /// The source id every press in this class reports; the tests register it through
    /// RegisterTacticalInput before pressing.
    /// </summary>
    private static readonly Guid InputSource = Guid.NewGuid();
    /// <summary>
    /// The scan codes these tests bind to ToggleInteraction and ToggleActiveProfile.
    /// </summary>
    private const int F8 = 0x42;
    private const int F9 = 0x43;
    private readonly AudioInput input = new();
    /// <summary>
    /// Incremented before each press, so sequences start at 1 and never repeat within one instance.
    /// </summary>
    private long keySequence;
    /// <summary>
    /// Set only by AuthoredAsync; the tests that create their own Profile shadow it with a local.
    /// </summary>
    private Guid profileId;

    /// <summary>
    /// The Studio's data root; the delete test opens this same path again after closing.
    /// </summary>
    private string Root => Path.Combine(input.Root, "studio");

    public void Dispose() => input.Dispose();

    [Fact]
    public async Task An_active_profile_plays_on_its_key_stops_and_is_deactivated()
    {
        await using var route = await AuthoredAsync();
        var session = route.Session;
        await route.IntegrateAsync();
        session.RegisterTacticalInput(InputSource, false);
        // Before any Profile is active, the press on position 1 resolves to Unbound.
        Assert.Equal(TriggerDisposition.Unbound, Press(session).Disposition);

        await EnterGameplayAsync(session, profileId);
        var trigger = Press(session);
        Assert.Equal(TriggerDisposition.Admitted, trigger.Disposition);
        // Completion reports whether the take actually started, with its stage and detail for the
        // failure message.
        var played = await trigger.Operation!.Completion.WaitAsync(StudioRoute.Patience);
        Assert.True(played.Started, played.Stage + " " + played.Detail);
        await session.StopPlaybackAsync().WaitAsync(StudioRoute.Patience);

        // The intent is captured before the request; the call joins the deactivation, so its
        // result is final.
        var deactivation = await session.RequestDeactivateProfileAndJoinAsync(session.CaptureDeactivateIntent(profileId))
            .WaitAsync(StudioRoute.Patience);
        Assert.True(deactivation.Disposition == DeactivateDisposition.Accepted, deactivation.Diagnosis + " " + deactivation.Detail);
        Assert.Null(session.View.ActiveProfile);
        // Once deactivated, the same key resolves to Unbound again.
        Assert.Equal(TriggerDisposition.Unbound, Press(session).Disposition);
        var shutdown = await route.CloseAsync();
        // Shutdown must report a successful save, and its operation errors explain a failure.
        Assert.True(shutdown.Saved, string.Join("; ", shutdown.OperationErrors));
    }

    [Fact]
    public async Task Deleting_the_active_profile_retires_it_and_its_document()
    {
        // Declared outside the first route, so the reopened route can check that the kept id is
        // the only profile left.
        Guid kept;
        await using (var route = await StudioRoute.OpenAsync(Root))
        {
            var session = route.Session;
            kept = await session.CreateProfileAsync("Kept");
            var deleted = await session.CreateProfileAsync("Deleted");
            await EnterGameplayAsync(session, deleted);

            await session.DeleteProfileAsync(deleted).WaitAsync(StudioRoute.Patience);

            Assert.Null(session.View.ActiveProfile);
            Assert.Equal(kept, Assert.Single(session.View.Profiles));
            Assert.True((await route.CloseAsync()).Saved);
        }
        // Reopening shows that the deletion was persisted, not just dropped from the view.
        await using var reopened = await StudioRoute.OpenAsync(Root);
        Assert.Equal(kept, Assert.Single(reopened.Session.View.Profiles));
    }

    [Fact]
    public async Task A_profile_taken_to_interaction_and_back_is_deleted_once_inactive()
    {
        await using var route = await StudioRoute.OpenAsync(Root);
        var session = route.Session;
        var profileId = await session.CreateProfileAsync("Drums");
        // Toggle Interaction bound to F8 as the Studio's Settings confirm it; F8 in and out as KeyboardRouting delivers it.
        Assert.Equal(BindingConfirmation.Applied, session.ConfirmGlobalBinding(
            session.ReviewGlobalBinding(GlobalAction.ToggleInteraction, new Binding(F8)).Id, true));
        session.RegisterTacticalInput(InputSource, false);
        await EnterGameplayAsync(session, profileId);
        // The first F8 press enters interaction; its completion is awaited before the state is
        // read.
        await Press(session, F8).InteractionCompletion!.WaitAsync(StudioRoute.Patience);
        Assert.True(session.View.InteractionState);
        // The second press leaves interaction, and admission is then confirmed for the context
        // that results.
        await Press(session, F8).InteractionCompletion!.WaitAsync(StudioRoute.Patience);
        session.ConfirmGameplayAdmission(session.InputContext);
        var deactivation = await session.RequestDeactivateProfileAndJoinAsync(session.CaptureDeactivateIntent(profileId))
            .WaitAsync(StudioRoute.Patience);
        Assert.True(deactivation.Disposition == DeactivateDisposition.Accepted, deactivation.Diagnosis + " " + deactivation.Detail);
        // The "N" format gives the id as 32 hex digits without hyphens, matching the profile's
        // folder name.
        var folder = Path.Combine(route.ProfileRoot, "profiles", profileId.ToString("N"));
        Assert.True(Directory.Exists(folder));

        await session.DeleteProfileAsync(profileId).WaitAsync(StudioRoute.Patience);

        Assert.Empty(session.View.Profiles);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task Toggle_active_profile_enters_the_selected_profile_and_leaves_it_on_the_next_press()
    {
        await using var route = await StudioRoute.OpenAsync(Root);
        var session = route.Session;
        var profileId = await session.CreateProfileAsync("Drums");
        Assert.Equal(BindingConfirmation.Applied, session.ConfirmGlobalBinding(
            session.ReviewGlobalBinding(GlobalAction.ToggleActiveProfile, new Binding(F9)).Id, true));
        session.RegisterTacticalInput(InputSource, false);

        // KeyboardRouting hands the press's intent to StudioShellViewModel, which asks with the selected Profile.
        var entered = await session.ToggleActiveProfileAsync(Press(session, F9).ProfileToggle!, profileId)
            .WaitAsync(StudioRoute.Patience);
        Assert.True(entered.Activated, entered.Message);
        Assert.Equal(profileId, session.View.ActiveProfile);
        // Admission is confirmed between the toggles, so the second press comes from Gameplay.
        session.ConfirmGameplayAdmission(session.InputContext);
        var left = await session.ToggleActiveProfileAsync(Press(session, F9).ProfileToggle!, profileId)
            .WaitAsync(StudioRoute.Patience);
        // The second toggle succeeds and reports Activated false, meaning it left the Profile.
        Assert.True(left is { Succeeded: true, Activated: false }, left.Message);
        Assert.Null(session.View.ActiveProfile);
    }

    [Fact]
    public async Task A_deactivation_whose_settings_another_writer_changed_is_refused_not_uncertain()
    {
        await using var route = await StudioRoute.OpenAsync(Root);
        var session = route.Session;
        var profileId = await session.CreateProfileAsync("Drums");
        await EnterGameplayAsync(session, profileId);
        // Waits until no save is running or pending, so no session write follows the change below.
        await StudioRoute.Until(() => session.Durability(), d => d is { State: SaveState.Clean, RunningRevision: null, PendingRevision: null });
        // Appending a space to the only settings file changes its bytes without any write by the
        // session.
        File.AppendAllText(Assert.Single(Directory.GetFiles(route.SettingsRoot, "*.json")), " ");

        var deactivation = await session.RequestDeactivateProfileAndJoinAsync(session.CaptureDeactivateIntent(profileId))
            .WaitAsync(StudioRoute.Patience);

        Assert.True(deactivation.Disposition == DeactivateDisposition.Refused, deactivation.Diagnosis + " " + deactivation.Detail);
        // The diagnosis places the refusal on the settings rather than on the Profile.
        Assert.Equal(DeactivateDiagnosis.SettingsFailed, deactivation.Diagnosis);
    }

    /// <summary>Activate as the Studio's Gameplay button does (StudioShellViewModel.ActivateWorkspaceAsync), then the
    /// keyboard's return to Gameplay (KeyboardRouting confirms the Gameplay admission).</summary>
    internal static async Task EnterGameplayAsync(ApplicationSession session, Guid profileId)
    {
        var activation = await session.ActivateProfileAsync(profileId, session.ContextGeneration);
        Assert.True(activation.Disposition == ApplicationCommandDisposition.Accepted, activation.DiagnosticCode);
        await session.LeavePreviewContextAsync();
        await session.SetInteractionStateAsync(false);
        session.ConfirmGameplayAdmission(session.InputContext);
    }

    /// <summary>A press of the key bound to position 1 (scan code 2), or of <paramref name="scan"/>, as
    /// ProductKeyboardInput's observer hands it to the session (KeyboardRouting: HandleObservedKey).</summary>
    private TriggerResult Press(ApplicationSession session, int scan = 0x02) => session.HandleObservedKey(new RadialKeyObservation(
        new NormalizedInput(scan, Modifiers.None)
        {
            AcquiredTimestamp = TimeProvider.System.GetTimestamp(), ObservationSource = InputSource,
            ObservationSequence = ++keySequence,
        }, true, false, keySequence, 0, 0, session.InputContext, []));

    /// <summary>The Studio over <see cref="Root"/> with a Profile (<see cref="profileId"/>) authored in its workspace as
    /// the Studio's Edit, Add audio and key capture do: one Slot of one WAV take, bound to position 1.</summary>
    private async Task<StudioRoute> AuthoredAsync()
    {
        var route = await StudioRoute.OpenAsync(Root);
        var session = route.Session;
        profileId = await session.CreateProfileAsync("Drums");
        var observation = await session.InspectProfileWorkspaceAsync(profileId);
        var capability = (await session.OpenProfileWorkspaceAsync(profileId, observation.Token, Guid.NewGuid())).Capability!;
        // Workspace interaction is resumed before authoring, on the capability that was just
        // opened.
        await session.ResumeWorkspaceInteractionAsync(capability);
        WorkspaceAuthoringContext At(Guid page, SlotTarget? slot = null) =>
            new(capability, session.GetProfileState(profileId).Working.Content.Revision, page, slot);
        var page = session.GetProfileState(profileId).Working.Content.Pages[0].Id;
        // The slot is page-local (independent false), so its target uses the first page's
        // location.
        var slot = new SlotTarget(profileId, new PageLocalLocation(page), session.AddWorkspaceSlot(At(page), "Kick", false).AddedId!.Value);
        Assert.True((await session.AddWorkspaceVariantAsync(At(page, slot), "Hit", input.Wave("take.wav", 48_000, 1, 0.5, 0.4f))).Accepted);
        // Binds scan code 0x02 to position 1, the key that Press sends by default.
        Assert.True(session.SetWorkspaceBinding(At(page), WorkspaceBindingField.Position, new Binding(0x02), 1).Accepted);
        // Waits until the persisted revision matches the current one, so each test starts from a
        // saved Profile.
        await StudioRoute.Until(() => session.Durability(profileId), d => d.PersistedRevision == d.CurrentRevision);
        return route;
    }
}
