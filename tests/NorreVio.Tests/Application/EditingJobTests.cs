/*
 * Drives profile editing end to end through ApplicationSession on a route opened by StudioRoute. A
 * workspace is inspected, opened with the inspection's token and resumed, and every edit then
 * carries the capability and the content revision current at that moment. The first test builds
 * pages, slots, takes and bindings, saves, and reopens on the same root to check what was read
 * back; it then plays a bound key through gameplay to the microphone. The second records a take
 * into a slot and plays both of its variants by key. The third round-trips tactical keys with a
 * null member through Profile8Codec.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.LocalCapture;
using NorreVio.Persistence;
using NorreVio.Tests.Audio;

namespace NorreVio.Tests.Application;

/// <summary>Editing a Profile as the Studio does: Edit opens its workspace, each button calls the session with the
/// workspace's capability, and the bound key plays through the engine after a restart.</summary>
public sealed class EditingJobTests : IDisposable
{
    /// <summary>
    /// Static bindings shared by the edits and by the assertions on what was read back, which
    /// compare them with Assert.Equal.
    /// </summary>
    static readonly Binding F1 = new(0x3B), F2 = new(0x3C), F5 = new(0x3F), F8 = new(0x42), Shift = new(42);
    /// <summary>
    /// Source of the wave files fed to the session; xUnit builds a new instance per test and calls
    /// Dispose after it, so each test gets its own AudioInput.
    /// </summary>
    readonly AudioInput input = new();

    public void Dispose() => input.Dispose();

    [Fact]
    public async Task A_profile_edited_in_its_workspace_is_saved_read_back_and_its_bound_key_plays_its_slot()
    {
        // await using disposes the route when the test ends; this first route is also closed
        // explicitly before the restart below.
        await using var route = await StudioRoute.OpenAsync();
        var session = route.Session;
        var profileId = await session.CreateProfileAsync("Drums");
        // StudioShellViewModel.EnterWorkspaceEditingAsync
        var observation = await session.InspectProfileWorkspaceAsync(profileId);
        // The token from the inspection just made is passed back, so the inspection has to come
        // before the open; the Guid is generated fresh for this open.
        var opened = await session.OpenProfileWorkspaceAsync(profileId, observation.Token, Guid.NewGuid());
        // IsType both asserts the capability's type and casts it for the workspace calls below.
        var capability = Assert.IsType<ProfileWorkspaceToken>(opened.Capability);
        await session.ResumeWorkspaceInteractionAsync(capability);
        // CaptureAuthoringContext
        WorkspaceAuthoringContext At(Guid? page = null, SlotTarget? slot = null) =>
            new(capability, session.GetProfileState(profileId).Working.Content.Revision, page, slot);
        // Fails the test with the disposition and every issue's detail when an edit is refused;
        // otherwise returns the id the edit added, or Guid.Empty for edits that add nothing, such
        // as a rename or a binding.
        Guid Applied(WorkspaceAuthoringResult result)
        {
            Assert.True(result.Accepted, result.Disposition + ": " + string.Join("; ", result.Issues.Select(i => i.Detail)));
            return result.AddedId ?? Guid.Empty;
        }
        // Adds a slot to the given page, or an independent slot when page is null (the third
        // argument is then true), and a variant only when a wave name is given. The wave runs at
        // 48 000 frames per second, so the 0.3 s Snare take is 0.3 × 48 000 = 14 400 frames, the
        // count checked at the microphone.
        async Task<SlotTarget> Slot(Guid? page, string label, string? wave = null, double seconds = 0.25)
        {
            var slot = new SlotTarget(profileId, page is { } id ? new PageLocalLocation(id) : new IndependentLocation(),
                Applied(session.AddWorkspaceSlot(At(page), label, page is null)));
            if (wave is not null) // ProfileWorkspaceView's Add audio names the Variant after its file.
                Applied(await session.AddWorkspaceVariantAsync(At(page, slot), wave, input.Wave(wave + ".wav", 48_000, 1, seconds, 0.4f)));
            return slot;
        }

        Applied(session.SetWorkspaceText(At(), WorkspaceTextField.ProfileName, "Kit"));
        // The new profile already has one page, whose id is read from the working content rather
        // than from an edit result.
        var first = session.GetProfileState(profileId).Working.Content.Pages[0].Id;
        // AddWorkspacePage reports the new page's id through AddedId.
        var second = Applied(session.AddWorkspacePage(At(), "Second"));
        var kick = await Slot(first, "Kick", "kick");
        var snare = await Slot(first, "Snare", "snare", 0.3);
        await Slot(second, "Clap", "clap");
        // Spare gets no variant; it is deleted below, leaving the second page as Clap then Kick.
        var spare = await Slot(second, "Spare");
        // A null page makes Horn an independent slot, later bound directly to F5.
        var horn = await Slot(null, "Horn", "horn");

        // ProfileWorkspaceView drags: Snare to the start of its Page, Kick onto the second Page, then Spare deleted.
        var reorder = session.CaptureWorkspaceReorder(At(), new(profileId, ReorderCollectionKind.PageSlots, first), snare.SlotId, new ReorderDestination.AtStart());
        Assert.True(session.ReorderWorkspace(reorder).Accepted);
        // A transfer starts from a reorder capture of Kick in its source collection, then names
        // the second page's slots and their end as the destination.
        var moving = session.CaptureWorkspaceReorder(At(), new(profileId, ReorderCollectionKind.PageSlots, first), kick.SlotId, new ReorderDestination.AtStart());
        var moved = session.TransferWorkspaceSlot(session.CaptureWorkspaceSlotTransfer(moving,
            new(profileId, ReorderCollectionKind.PageSlots, second), new ReorderDestination.AtEnd()));
        // After the transfer the second page holds Clap, Spare, Kick, and the first holds only
        // Snare.
        Assert.True(moved.Accepted, moved.Reason);
        // Deleting Spare leaves Clap, Kick, the order asserted after the restart.
        Applied(session.DeleteWorkspaceSlot(At(second, spare)));

        // StudioShellViewModel.Core: a captured key is assigned with the capture's field and position.
        Applied(session.SetWorkspaceBinding(At(first), WorkspaceBindingField.Position, F1, 1));
        Applied(session.SetWorkspaceBinding(At(first), WorkspaceBindingField.Position, F2, 2));
        // Waits until the persisted revision catches up with the current one, so the position
        // bindings are on disk before the remaining edits are made.
        await StudioRoute.Until(() => session.Durability(profileId), d => d.PersistedRevision == d.CurrentRevision); // saved
        // Horn's direct binding, which makes F5 taken when it is tried as position 3 below.
        Applied(session.SetWorkspaceBinding(At(null, horn), WorkspaceBindingField.IndependentSlot, F5));
        Applied(session.SetWorkspaceBinding(At(), WorkspaceBindingField.PageNavigation, new Binding(0x0F, Modifiers.Control)));
        Applied(session.SetWorkspaceBinding(At(), WorkspaceBindingField.TacticalHold, Shift));
        Applied(session.SetWorkspaceBinding(At(), WorkspaceBindingField.TacticalNavigation, F8));
        // F5 already belongs to Horn, so this edit must be refused with a single BindingConflict
        // issue.
        var conflict = session.SetWorkspaceBinding(At(first), WorkspaceBindingField.Position, F5, 3);
        Assert.Equal(WorkspaceAuthoringDisposition.Refused, conflict.Disposition);
        Assert.Equal(AuthoringIssueCode.BindingConflict, Assert.Single(conflict.Issues).Code);
        // Closing reports whether the session saved, with its operation errors as the failure
        // message.
        var shutdown = await route.CloseAsync();
        Assert.True(shutdown.Saved, string.Join("; ", shutdown.OperationErrors));

        // Reopening on the first route's Root means the assertions below read what the restarted
        // session loads, not the closed session's memory.
        await using var restarted = await StudioRoute.OpenAsync(route.Root);
        session = restarted.Session;
        // The inspection's evidence carries the profile content as loaded after the restart.
        var saved = (await session.InspectProfileWorkspaceAsync(profileId)).Evidence.Profile.Content;
        Assert.Equal("Kit", saved.Name);
        // Page and slot order as left by the reorder, transfer and delete: Snare alone, then Clap
        // and Kick.
        Assert.Equal([["Snare"], ["Clap", "Kick"]], saved.Pages.Select(p => p.Slots.Select(s => s.Label).ToArray()).ToArray());
        Assert.Equal((F5, "Horn"), (saved.IndependentSlots[0].DirectBinding, saved.IndependentSlots[0].Slot.Label));
        Assert.Equal((F1, F2, new Binding(0x0F, Modifiers.Control)), (saved.PositionBindings[1], saved.PositionBindings[2], saved.NextPageBinding));
        Assert.Equal(new TacticalKeyBindings(Shift, F8), saved.TacticalKeys);

        // Activate (StudioShellViewModel.ActivateWorkspaceAsync, KeyboardRouting.ReturnToGameplay), then F1 as
        // ProductKeyboardInput delivers a key to the session.
        await restarted.IntegrateAsync();
        // Activation is stamped with the session's current ContextGeneration.
        var activation = await session.ActivateProfileAsync(profileId, session.ContextGeneration);
        Assert.True(activation.Disposition == ApplicationCommandDisposition.Accepted, activation.DiagnosticCode);
        // These three steps move the session out of the workspace into gameplay before any key is
        // fed.
        await session.LeavePreviewContextAsync();
        await session.SetInteractionStateAsync(false);
        session.ConfirmGameplayAdmission(session.InputContext);
        // F1 without modifiers; the admitted trigger plays position 1 of the active page.
        var trigger = session.HandleInput(new NormalizedInput(F1.ScanCode, Modifiers.None));
        Assert.Equal(TriggerDisposition.Admitted, trigger.Disposition);
        // Polls until the microphone has a recording marked Natural and returns it.
        var recording = await StudioRoute.Until(() => restarted.Host.Recordings(StudioRoute.Microphone).FirstOrDefault(), r => r.Natural);
        Assert.Equal(14_400, recording.TotalFrames); // Snare's take, first on the first Page
        // An RMS above 0.1 separates the played take from silence.
        Assert.True(AudioInput.Rms(recording.Frames) > 0.1, "The bound Slot's take did not arrive at the microphone.");
    }

    [Fact]
    public async Task A_take_recorded_in_the_workspace_is_published_as_a_variant_and_its_slots_key_plays_it_and_the_others()
    {
        // The capture is built over a 0.5 s wave; the recorded take plays back as 24 000 frames,
        // beside the 12 000 frames (0.25 × 48 000) of the hello variant.
        var capture = new Capture(input.Wave("voice.wav", 48_000, 1, 0.5, 0.4f));
        await using var route = await StudioRoute.OpenAsync(recording: capture);
        var session = route.Session;
        var profileId = await session.CreateProfileAsync("Voices");
        var observation = await session.InspectProfileWorkspaceAsync(profileId);
        var capability = Assert.IsType<ProfileWorkspaceToken>((await session.OpenProfileWorkspaceAsync(profileId, observation.Token, Guid.NewGuid())).Capability);
        await session.ResumeWorkspaceInteractionAsync(capability);
        WorkspaceAuthoringContext At(SlotTarget? slot = null) => new(capability, session.GetProfileState(profileId).Working.Content.Revision, null, slot);
        // true marks the slot independent; Value throws if the add returned no id, which fails the
        // test.
        var slot = new SlotTarget(profileId, new IndependentLocation(), session.AddWorkspaceSlot(At(), "Hello", true).AddedId!.Value);
        Assert.True((await session.AddWorkspaceVariantAsync(At(slot), "hello", input.Wave("hello.wav", 48_000, 1, 0.25, 0.4f))).Accepted);
        Assert.True(session.SetWorkspaceBinding(At(slot), WorkspaceBindingField.IndependentSlot, F5).Accepted);
        session.SetRecordingInput(Capture.Input.Id); // Microphones → Recording input

        // ProfileWorkspaceView: Record prepares; Start (RecordingPrimary) starts an active Ready take of its Slot; Finish take
        // (StudioShellViewModel.StopRecordingTake) stops it once it captures.
        Assert.True((await session.PrepareWorkspaceRecordingAsync(At(slot))).Accepted);
        var prepared = session.Recording;
        // The prepared take must be active, Ready and aimed at this slot; the failure message
        // prints the whole recording state.
        Assert.True(prepared is { IsActive: true, Stage: RecordingStage.Ready } && prepared.Target == slot, prepared.ToString());
        // Left unawaited: the test waits for Capturing, stops the take by its operation id, and
        // only then awaits the result, bounded by Patience.
        var started = session.StartPreparedWorkspaceRecordingAsync(At(slot), prepared.OperationId);
        await StudioRoute.Until(() => session.Recording, r => r is { IsActive: true, Stage: RecordingStage.Capturing });
        session.StopRecording(prepared.OperationId);
        var recorded = await started.WaitAsync(StudioRoute.Patience);
        Assert.True(recorded.Accepted, recorded.Disposition + ": " + string.Join("; ", recorded.Issues.Select(i => i.Detail)));
        // The finished take's variant id, which must now be among the independent slot's variants.
        var take = Assert.IsType<Guid>(session.Recording.VariantId);
        Assert.Contains(session.GetProfileState(profileId).Working.Content.IndependentSlots.Single().Slot.Variants, v => v.Id == take);

        await route.IntegrateAsync();
        await SessionJobTests.EnterGameplayAsync(session, profileId);
        for (var press = 0; press < 2; press++) // Sequential: the first take, then the recorded one
        {
            // Each press waits for completion and then retirement before the next, so the two
            // plays do not overlap.
            var trigger = session.HandleInput(new NormalizedInput(F5.ScanCode, Modifiers.None));
            Assert.Equal(PlaybackStage.Completed, (await trigger.Operation!.Completion.WaitAsync(StudioRoute.Patience)).Stage);
            await trigger.Operation.Retirement.WaitAsync(StudioRoute.Patience);
        }
        var played = route.Host.Recordings(StudioRoute.Microphone);
        // Ordered because the test does not fix which play is recorded first: 12 000 frames for
        // hello, 24 000 for the recorded take.
        Assert.Equal([12_000, 24_000], played.Select(r => r.TotalFrames).Order());
        Assert.All(played, r => Assert.True(AudioInput.Rms(r.Frames) > 0.1, "A take of the Slot did not arrive at the microphone."));
    }

    [Fact]
    public void Tactical_keys_with_an_unassigned_member_survive_the_profile8_codec()
    {
        // Only the tactical keys are swapped in by the with-expressions; encoding then decoding
        // must give an equal value with the null navigation key kept.
        var created = Profile8Document.Create(Guid.NewGuid(), Guid.NewGuid(), "Keys");
        // null! places a null navigation key past the nullable annotation.
        var keys = new TacticalKeyBindings(Shift, null!);
        Assert.Equal(keys, Profile8Codec.Decode(Profile8Codec.Encode(created with { Content = created.Content with { TacticalKeys = keys } })).Content.TacticalKeys);
    }
}
