/*
 * Runs covers, duplication, export, import and restart recovery through ApplicationSession on a
 * StudioRoute. AuthoredAsync builds a saved Profile with one slot and one take; SavedAsync waits
 * for durability and returns the copy intent that the cover, duplicate and export calls take. The
 * recovery tests export with an inline progress hook that copies the receipt during Writing, close
 * the route, rebuild an interrupted on-disk state by hand, and reopen over the same root to
 * inspect what automatic recovery did. The import tests push packages that fail validation into
 * the candidate repair path and check that the repaired Profile is registered.
 */
using System.Diagnostics;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Cover.Windows;
using NorreVio.Persistence;
using NorreVio.Tests.Audio;
using NorreVio.Tests.Persistence;
using SkiaSharp;

namespace NorreVio.Tests.Application;

/// <summary>Covers, duplicate, export and import through the session as the Studio calls it, on StudioRoute.</summary>
public sealed class PortabilityJobTests : IDisposable
{
    readonly AudioInput input = new();

    public void Dispose() => input.Dispose();

    /// <summary>The cover worker run on each picture as WindowsProfileCoverCodec launches it on Windows (image on
    /// standard input, reply read by the codec's own reader). The codec has no seam to launch it outside its
    /// AppContainer and Job object, which are Windows-only, so the Studio's codec is stood in for here.</summary>
    sealed class WorkerCodec : IProfileCoverCodec
    {
        /// <summary>
        /// Starts the worker under the current dotnet host, pipes the whole image into standard
        /// input, and collects standard output in memory. A non-zero exit fails the test and shows
        /// the worker's error output. The reply is then parsed by the codec's own ReadNormalized.
        /// </summary>
        public async Task<CoverCodecResult> NormalizeAsync(ReadOnlyMemory<byte> source, CancellationToken cancellation = default)
        {
            // DOTNET_HOST_PATH names the host running the tests when it is set; otherwise dotnet
            // is resolved from the path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NorreVio.Cover.Worker.dll"));
            using var worker = Process.Start(start)!;
            var output = new MemoryStream();
            // Reading starts before the input is written, so output the worker produces while
            // still reading is drained at once.
            Task reading = worker.StandardOutput.BaseStream.CopyToAsync(output, cancellation);
            await worker.StandardInput.BaseStream.WriteAsync(source, cancellation);
            // Closing standard input tells the worker its input is complete.
            worker.StandardInput.Close();
            await reading;
            await worker.WaitForExitAsync(cancellation);
            Assert.True(worker.ExitCode == 0, await worker.StandardError.ReadToEndAsync(cancellation));
            // Rewound so that ReadNormalized parses the reply from its first byte.
            output.Position = 0;
            // The only return path reports CoverFailure.None; a failing worker shows up as a
            // failed assertion or an exception instead.
            return new(CoverFailure.None, await WindowsProfileCoverCodec.ReadNormalized(output, (_, _) => { }, false, cancellation));
        }
    }

    /// <summary>Reports progress inline, as the store calls it, so that a test can act at that point.</summary>
    sealed class At(Action<ProfilePortabilityProgress> act) : IProgress<ProfilePortabilityProgress>
    {
        /// <summary>
        /// Runs the action synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured context. The test therefore acts before the store moves past the
        /// reported stage.
        /// </summary>
        public void Report(ProfilePortabilityProgress value) => act(value);
    }

    /// <summary>A new profile opened in Edit as the Studio does, with one slot of one WAV take, saved.</summary>
    async Task<WorkspaceCopyIntent> AuthoredAsync(ApplicationSession session)
    {
        var id = await session.CreateProfileAsync("Drums");
        var opened = await session.OpenProfileWorkspaceAsync(id, (await session.InspectProfileWorkspaceAsync(id)).Token, Guid.NewGuid());
        // IsType checks in one step that a capability came back and that it is a
        // ProfileWorkspaceToken.
        var capability = Assert.IsType<ProfileWorkspaceToken>(opened.Capability);
        var page = session.GetProfileState(id).Working.Content.Pages[0].Id;
        // Each authoring call reads the working revision just before it is made, so the take is
        // checked against the revision the slot addition left.
        var slot = session.AddWorkspaceSlot(new(capability, session.GetProfileState(id).Working.Content.Revision, page), "Kick");
        var take = await session.AddWorkspaceVariantAsync(new(capability, session.GetProfileState(id).Working.Content.Revision, page,
            new SlotTarget(id, new PageLocalLocation(page), slot.AddedId!.Value)), "Hit", input.Wave("hit.wav", 48_000, 1, 0.5, 0.4f));
        Assert.True(take.Accepted, string.Join("; ", take.Issues));
        return await SavedAsync(session, capability);
    }

    static async Task<WorkspaceCopyIntent> SavedAsync(ApplicationSession session, ProfileWorkspaceToken capability)
    {
        // Polls until saving is clean and the durable revision has caught up with the working one;
        // only then are the revisions below current.
        var state = await StudioRoute.Until(() => session.GetProfileState(capability.ProfileId),
            s => s.Save.State is SaveState.Clean && s.Durable.Content.Revision == s.Working.Content.Revision);
        // The intent pairs the working and effective revisions that later cover, duplicate and
        // export calls are checked against.
        return new(capability, state.Working.Content.Revision, state.Effective.Content.Revision);
    }

    async Task<string> ExportedAsync(ApplicationSession session, WorkspaceCopyIntent intent, IProgress<ProfilePortabilityProgress>? progress = null)
    {
        // Every call writes to the same path under the input root, so a later export in the same
        // test would replace the package.
        var package = Path.Combine(input.Root, "drums.cvo");
        // The destination is captured before the export and passed as its last argument.
        var export = await session.ExportProfileAsync(intent, package, false, default, progress, default, null,
            await session.CaptureProfileExportDestinationAsync(package));
        Assert.True(export.Success, export.Write.Outcome + " " + export.Write.Detail);
        return package;
    }

    /// <summary>An export whose receipt is kept as it stood while the package was being written, then the product closed.</summary>
    async Task<(string Package, string Receipt, byte[] Written)> ExportedThenClosedAsync(StudioRoute route)
    {
        // Both stay null until the Writing report arrives and the progress action fills them.
        string receipt = null!; byte[] written = null!;
        var package = await ExportedAsync(route.Session, await AuthoredAsync(route.Session), new At(p =>
        {
            // Only the Writing stage is acted on; at that point exactly one receipt must exist
            // under export-operations.
            if (p.Stage != "Writing") return;
            receipt = Assert.Single(Directory.GetFiles(Path.Combine(route.ProfileRoot, "export-operations")));
            // The receipt's bytes are copied now, so the tests can put the receipt back as it
            // stood while the package was being written.
            written = File.ReadAllBytes(receipt);
        }));
        await route.CloseAsync();
        return (package, receipt, written);
    }

    static byte[] Picture(SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(64, 48);
        // The canvas is disposed before encoding, so the clear has been applied to the bitmap that
        // is encoded.
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(SKColors.Teal);
        // Encodes the 64 by 48 bitmap at quality 90 in the requested format.
        return bitmap.Encode(format, 90).ToArray();
    }

    [Fact]
    public async Task A_png_and_then_a_jpeg_become_the_cover_and_the_cover_is_removed()
    {
        await using var route = await StudioRoute.OpenAsync();
        var session = route.Session;
        var intent = await AuthoredAsync(session);
        var codec = new WorkerCodec();

        foreach (var format in new[] { SKEncodedImageFormat.Png, SKEncodedImageFormat.Jpeg })
        {
            // The picture is normalized first, so the PNG handed to the session and the expected
            // Sha256 are both the codec's output; the same codec is passed to the session.
            var proposed = (await codec.NormalizeAsync(Picture(format))).Image!;
            var set = await session.SetProfileCoverAsync(intent.Workspace, intent.WorkingRevision, intent.EffectiveRevision, proposed.Png.ToArray(), codec);
            Assert.True(set.Accepted, set.Failure + " " + set.Detail);
            // Waits for the save and takes fresh revisions, because the next cover or the removal
            // is checked against them.
            intent = await SavedAsync(session, intent.Workspace);
            Assert.Equal(proposed.Sha256, session.GetProfileState(intent.Workspace.ProfileId).Durable.Cover?.Sha256);
        }
        // The removal uses the intent from the last loop pass, that is, after the JPEG was saved.
        var removed = await session.RemoveProfileCoverAsync(intent.Workspace, intent.WorkingRevision, intent.EffectiveRevision);

        Assert.True(removed.Accepted, removed.Failure + " " + removed.Detail);
        await SavedAsync(session, intent.Workspace);
        Assert.Null(session.GetProfileState(intent.Workspace.ProfileId).Durable.Cover);
    }

    [Fact]
    public async Task A_duplicate_leaves_no_recovery_entry()
    {
        await using var route = await StudioRoute.OpenAsync();
        var session = route.Session;

        var original = await AuthoredAsync(session);
        var duplicate = await session.DuplicateProfileAsync(original);

        Assert.True(duplicate.Success, duplicate.Outcome + " " + duplicate.Detail);
        // The copy is the single profile whose id differs from the original's.
        var copy = session.EffectiveProfile8(Assert.Single(session.View.Profiles, id => id != original.Workspace.ProfileId));
        Assert.Equal("Kick", Assert.Single(copy!.Content.Pages[0].Slots).Label);
        // Discovery finding no entries shows the duplicate left no portability operation pending.
        Assert.Empty((await session.DiscoverPortabilityRecoveryAsync()).Entries);
    }

    [Fact]
    public async Task An_export_interrupted_before_its_move_is_rolled_back_on_restart_leaving_no_entry()
    {
        await using var route = await StudioRoute.OpenAsync();
        var (package, receipt, written) = await ExportedThenClosedAsync(route);
        // What the export leaves when the process ends after its package is written and before the package moves.
        var temporary = package + "." + Path.GetFileNameWithoutExtension(receipt) + ".tmp";
        // Moving the finished package back to its temporary name and restoring the receipt
        // rebuilds the state described above.
        File.Move(package, temporary);
        File.WriteAllBytes(receipt, written);

        await using var reopened = await StudioRoute.OpenAsync(route.Root);
        // Recovery runs after reopening, so its completion is awaited before the results are read.
        await reopened.Session.AutomaticPortabilityRecoveryCompletion;

        var recovered = Assert.Single(reopened.Session.AutomaticPortabilityRecovery.Operations).Result;
        // NotCommitted means the export was rolled back rather than completed.
        Assert.True(recovered.Outcome == CommitOutcome.NotCommitted, recovered.Outcome + " " + recovered.Detail);
        // Rollback must remove the temporary, the destination and the receipt alike.
        Assert.False(File.Exists(temporary) || File.Exists(package) || File.Exists(receipt));
        Assert.Empty((await reopened.Session.DiscoverPortabilityRecoveryAsync()).Entries);
    }

    [Fact]
    public async Task An_interrupted_export_whose_destination_another_file_took_is_uncertain_on_restart()
    {
        await using var route = await StudioRoute.OpenAsync();
        var (package, receipt, written) = await ExportedThenClosedAsync(route);
        // The process ended while the package was being written; since then another file has taken the destination.
        File.WriteAllBytes(package, [1, 2, 3]);
        // With the receipt restored, the restart finds an open export whose destination now holds
        // bytes the export did not write.
        File.WriteAllBytes(receipt, written);

        await using var reopened = await StudioRoute.OpenAsync(route.Root);
        await reopened.Session.AutomaticPortabilityRecoveryCompletion;

        var recovered = Assert.Single(reopened.Session.AutomaticPortabilityRecovery.Operations).Result;
        // The recovery cannot tell whether to roll back or complete, so it reports Uncertain.
        Assert.True(recovered.Outcome == CommitOutcome.Uncertain, recovered.Outcome + " " + recovered.Detail);
    }

    [Fact]
    public async Task An_import_interrupted_while_staging_is_abandoned_leaving_no_candidate_and_a_usable_catalog()
    {
        await using var route = await StudioRoute.OpenAsync();
        var package = await ExportedAsync(route.Session, await AuthoredAsync(route.Session));
        // The process ends once the first audio is staged: cancelled there, the staging leaves what it wrote.
        using var interrupted = new CancellationTokenSource();
        // The progress action cancels on the first report, and because At reports inline, the
        // cancellation is seen at that point of staging.
        Assert.False((await route.Session.ImportProfileAsync(package, new At(_ => interrupted.Cancel()), interrupted.Token)).Success);
        await route.CloseAsync();
        await using (var reopened = await StudioRoute.OpenAsync(route.Root))
        {
            await reopened.Session.AutomaticPortabilityRecoveryCompletion;
            // The interrupted staging must surface as exactly one held candidate after restart.
            var held = Assert.Single(reopened.Session.ImportCandidates);

            // CaptureImportCandidate supplies the handle that abandoning requires.
            var abandoned = await reopened.Session.AbandonImportCandidateAsync(reopened.Session.CaptureImportCandidate(held.Id)!);

            Assert.True(abandoned.Outcome == CommitOutcome.Committed, abandoned.Detail);
            Assert.Empty(reopened.Session.ImportCandidates);
        }
        // A third open checks, across a restart, that the imports folder is empty and that the
        // same package now imports cleanly.
        await using var again = await StudioRoute.OpenAsync(route.Root);
        Assert.Empty(Directory.GetDirectories(Path.Combine(route.ProfileRoot, "imports")));
        Assert.True((await again.Session.ImportProfileAsync(package)).Success);
    }

    [Fact]
    public async Task An_exported_cvo_imports_as_a_new_profile_and_leaves_no_candidate_after_reopening()
    {
        await using var route = await StudioRoute.OpenAsync();
        var package = await ExportedAsync(route.Session, await AuthoredAsync(route.Session));

        var import = await route.Session.ImportProfileAsync(package);

        Assert.True(import.Success, import.Outcome + " " + import.Detail);
        // IsType checks that the import produced a Profile8 document and yields its new profile
        // id.
        var imported = Assert.IsType<Profile8Document>(import.Profile8).Content.Id;
        await route.CloseAsync();
        await using var reopened = await StudioRoute.OpenAsync(route.Root);
        await reopened.Session.AutomaticPortabilityRecoveryCompletion;
        // The slot label, read from the durable state after reopening, shows the import was
        // persisted.
        Assert.Equal("Kick", Assert.Single(reopened.Session.GetProfileState(imported).Durable.Content.Pages[0].Slots).Label);
        Assert.Empty(reopened.Session.ImportCandidates);
    }

    [Fact]
    public async Task A_candidate_whose_binding_is_global_where_it_is_imported_is_repaired_and_registered()
    {
        var key = new Binding(0x3C);
        await using var route = await StudioRoute.OpenAsync();
        var session = route.Session;
        var intent = await AuthoredAsync(session);
        // Tactical keys first: a Profile8 binding is saved only with both of them set.
        foreach (var (field, value) in new[] { (WorkspaceBindingField.TacticalHold, new Binding(42)),
            (WorkspaceBindingField.TacticalNavigation, new Binding(0x3B)), (WorkspaceBindingField.Position, key) })
            Assert.True(session.SetWorkspaceBinding(new(intent.Workspace,
                session.GetProfileState(intent.Workspace.ProfileId).Working.Content.Revision), field, value, 1).Accepted);
        // Saved first, so the package carries all three bindings.
        var package = await ExportedAsync(session, await SavedAsync(session, intent.Workspace));
        // Made global only after the export, so the imported Position binding collides with a
        // global action where the package is imported.
        Assert.Equal(BindingConfirmation.Applied, session.ConfirmGlobalBinding(session.ReviewGlobalBinding(GlobalAction.StopPlayback, key).Id, true));

        var import = await session.ImportProfileAsync(package);

        // The collision stops the import from succeeding directly and leaves a held candidate
        // instead.
        Assert.False(import.Success);
        var held = await StudioRoute.Until(() => session.ImportCandidate(import.Candidate!.Id), c => c.Phase == ImportCandidatePhase.Pending);
        Assert.Contains(held.Diagnostics, d => d.Position == 1 && d.Severity == ImportSeverity.Blocking);
        await session.EnterImportRepairAsync();
        // Removing position 1's binding clears the only blocking issue. The edit then registers
        // the candidate, which is why the list is empty right after.
        await session.EditImportCandidateAsync(session.CaptureImportCandidate(held.Id)!, p => p with { PositionBindings = p.PositionBindings.Remove(1) });
        Assert.Empty(session.ImportCandidates);
        Assert.Equal("Kick", Assert.Single(session.GetProfileState(held.Profile.Id).Durable.Content.Pages[0].Slots).Label);
    }

    [Fact]
    public async Task An_imported_profile_whose_take_is_not_decodable_is_repaired_by_replacing_the_take_and_plays_it()
    {
        await using var route = await StudioRoute.OpenAsync();
        var session = route.Session;
        var (profile, audio) = CvoPackageTests.TwoAssetProfile();
        // The first asset's bytes become text that starts like a RIFF header but holds no wave, so
        // the package builds while that take fails validation.
        audio[audio.Keys.First()] = "RIFF, and no wave after it"u8.ToArray();
        var package = Path.Combine(input.Root, "broken.cvo");
        await using (var output = File.Create(package))
            await CvoProfile7Package.WriteAsync(output, profile, [.. audio.Select(a => new CvoArchiveSource(a.Key, new MemoryStream(a.Value), a.Value.Length))]);

        var import = await session.ImportProfileAsync(package);

        Assert.False(import.Success);
        var held = await StudioRoute.Until(() => session.ImportCandidate(import.Candidate!.Id), c => c.Phase == ImportCandidatePhase.Pending);
        // Only the broken take is reported, and its location, slot id and variant id address the
        // replacement below.
        var broken = Assert.Single(held.Diagnostics);
        Assert.Equal((ImportIssue.AssetInvalid, ImportSeverity.Blocking), (broken.Code, broken.Severity));
        // "Review imported Profiles" enters repair (ProfilesCatalogView); the dialog's Replace audio on the finding's take.
        await session.EnterImportRepairAsync();
        var slot = new SlotTarget(held.Profile.Id, broken.Location!, broken.SlotId!.Value);
        await session.ReplaceImportAssetAsync(session.CaptureImportCandidate(held.Id)!, slot, broken.VariantId!.Value,
            input.Wave("new.wav", 48_000, 1, 0.5, 0.4f));
        // The replacement's edit validates the candidate and, with nothing left to repair, registers it.
        Assert.Empty(session.ImportCandidates);
        // A durable state existing means the repaired candidate was registered as a Profile.
        Assert.NotNull(session.GetProfileState(held.Profile.Id).Durable);

        using var microphone = await route.IntegrateAsync();
        await SessionJobTests.EnterGameplayAsync(session, held.Profile.Id);
        Assert.Equal(TriggerDisposition.Admitted, session.TriggerSlot(slot).Disposition);
        // Waits for the first recording on the microphone to be natural, meaning the take played
        // to its end.
        var recording = await StudioRoute.Until(() => route.Host.Recordings(StudioRoute.Microphone).FirstOrDefault(), r => r.Natural);
        // 0.5 seconds at 48 000 frames per second gives the 24 000 frames of the replacement.
        Assert.Equal(24_000, recording.TotalFrames); // the new take, first of the slot's sequence
        Assert.True(AudioInput.Rms(recording.Frames) > 0.2, "The new take did not arrive at the microphone.");
    }
}
