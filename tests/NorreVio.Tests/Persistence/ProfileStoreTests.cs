/*
 * Drives JsonProfileStore end to end on a fresh temporary folder: creating, saving, loading and
 * deleting format-8 profiles; exporting a CVO package and importing it through staging and
 * promotion; duplicating; migrating a format-7 profile; and refusing writes whose expected hash or
 * revision is stale. SavedTwoAssetProfile supplies the usual starting point. The audio comes from
 * CvoPackageTests.Wave, so read-back bytes can be compared exactly. Most checks reopen the folder
 * with a new store instance, so they see what reached disk rather than what one instance
 * remembers.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Persistence;

namespace NorreVio.Tests.Persistence;

public sealed class ProfileStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root and sees none of
    /// another test's files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "norrevio-store-" + Guid.NewGuid().ToString("N"));

    public ProfileStoreTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open does not fail a passing test;
        // the temporary folder is then left behind.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Stores default to root/data. Passing another directory gives an independent store, which the
    /// import tests use as the target.
    /// </summary>
    private JsonProfileStore Store(string? directory = null) =>
        new(directory ?? Path.Combine(root, "data"), null!, enableProfile7Application: true, enableProfile8Application: true);

    private string WaveFile(int tone)
    {
        // The file name carries the tone, so tones 1 and 2 become separate source files for the
        // store to copy.
        var path = Path.Combine(root, "source-" + tone + ".wav");
        File.WriteAllBytes(path, CvoPackageTests.Wave(tone));
        return path;
    }

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>Creates a registered format-8 profile and saves it with one slot of two copied audio assets.</summary>
    internal async Task<Profile8Document> SavedTwoAssetProfile(JsonProfileStore store)
    {
        var created = Profile8Document.Create(Guid.NewGuid(), Guid.NewGuid(), "Drums");
        // Creating registers the profile and returns the SHA-256 of the stored file, which the
        // later save presents as the state it replaces.
        var create = await store.CreateProfile8Async(created);
        Assert.True(create.Outcome == CommitOutcome.Committed, create.Outcome + " " + create.Detail);

        var variants = ImmutableArray.CreateBuilder<VariantDocument>();
        for (var tone = 1; tone <= 2; tone++)
        {
            // CopyAsync copies the source file into the store under the profile's id and returns
            // the AssetReference that the variant keeps.
            var copy = await store.CopyAsync(created.Content.Id, WaveFile(tone), ManagedAudioFormat.Wav);
            Assert.True(copy.Outcome == CommitOutcome.Committed && copy.Asset is not null, copy.Outcome + " " + copy.Detail);
            variants.Add(new VariantDocument(Guid.NewGuid(), "Hit " + tone, copy.Asset, new VariantSettings()));
        }
        var slot = new SlotDocument(Guid.NewGuid(), "Kick", SelectionMode.Sequential, new GainSettings(), variants.ToImmutable());
        var page = created.Content.Pages[0] with { Slots = [slot] };
        // The edit moves the revision from 1 to 2, and the save below passes the hash returned by
        // create as its expected current state.
        var edited = created with { Content = created.Content with { Revision = 2, Pages = [page] } };
        var save = await store.SaveProfile8Async(edited, create.Profile8TargetSha256!);
        Assert.True(save.Outcome == CommitOutcome.Committed, save.Outcome + " " + save.Detail);
        return edited;
    }

    [Fact]
    public async Task A_format8_profile_with_two_audio_assets_is_created_saved_loaded_and_deleted()
    {
        var store = Store();
        var saved = await SavedTwoAssetProfile(store);

        var reopened = Store();
        // A fresh store has to find the profile by discovery, which shows it was registered on
        // disk and not only held by the first instance.
        var catalog = await reopened.DiscoverAsync();
        Assert.True(catalog.Error is null, catalog.Error);
        Assert.Contains(catalog.Entries, entry => entry.ProfileId == saved.Content.Id);
        var load = await reopened.LoadProfile8Async(saved.Content.Id);
        Assert.Equal(LoadStatus.Loaded, load.Status);
        var slot = Assert.Single(load.Document!.Content.Pages[0].Slots);
        Assert.Equal(2, slot.Variants.Length);
        // Variant order and bytes must survive the store: index 0 holds tone 1 and index 1 holds
        // tone 2.
        for (var index = 0; index < 2; index++)
        {
            using var input = reopened.OpenRead(slot.Variants[index].Asset);
            using var bytes = new MemoryStream();
            await input.CopyToAsync(bytes);
            Assert.Equal(CvoPackageTests.Wave(index + 1), bytes.ToArray());
        }

        var delete = await reopened.DeleteProfile8Async(load.Document);
        Assert.True(delete.Outcome == CommitOutcome.Committed, delete.Outcome + " " + delete.Detail);
        // After the delete, a new store cannot load the id, and the folder data/profiles/<id as 32
        // hex digits> no longer exists.
        Assert.NotEqual(LoadStatus.Loaded, (await Store().LoadProfile8Async(saved.Content.Id)).Status);
        Assert.False(Directory.Exists(Path.Combine(root, "data", "profiles", saved.Content.Id.ToString("N"))));
    }

    /// <summary>
    /// Supplies empty name collections as the naming context that duplicate, import and promotion
    /// call for. With it, duplicating Drums yields the name Drums - Copia 1.
    /// </summary>
    private static ProfileCopyNames NoNames() => new(ImmutableDictionary<Guid, string>.Empty, []);

    private static async Task<byte[]> Bytes(JsonProfileStore store, AssetReference asset)
    {
        using var input = store.OpenRead(asset);
        using var bytes = new MemoryStream();
        await input.CopyToAsync(bytes);
        return bytes.ToArray();
    }

    /// <summary>
    /// AudioService needs an output; this one discards playback so the import runs without a
    /// device.
    /// </summary>
    private sealed class SilentOutput : NorreVio.Audio.IPcmConsumer
    {
        public Task ConsumeAsync(NorreVio.Audio.ControlledPlayback playback, CancellationToken cancellation) => Task.CompletedTask;
    }

    private async Task<string> ExportedPackage(JsonProfileStore source, Profile8Document saved, string name)
    {
        var package = Path.Combine(root, name);
        // Export must succeed, because the package path it writes is the input of every import
        // test.
        var export = await source.ExportAsync(saved, package, false, () => true);
        Assert.True(export.Success, export.Status + " " + export.Detail);
        return package;
    }

    [Fact]
    public async Task An_exported_cvo_imports_as_a_candidate_and_promotes_to_a_new_profile_with_the_same_pages_slots_and_audio()
    {
        var source = Store();
        var saved = await SavedTwoAssetProfile(source);
        var package = await ExportedPackage(source, saved, "drums.cvo");

        var data = Path.Combine(root, "other");
        var target = Store(data);
        // The target store and its decoder use a separate data folder, so the import cannot reuse
        // the source's files.
        var audio = new NorreVio.Audio.AudioService(new NorreVio.Audio.WaveAssetDecoder(data, target), new SilentOutput(), null, null);
        var service = new NorreVio.Core.Application.Profile8PortabilityService(target, target, audio, () => ApplicationSettings.Empty);
        // ImportAsync carries the package through staging and promotion in one call, unlike the
        // step-by-step tests below.
        var imported = await service.ImportAsync(package, NoNames, _ => true);
        Assert.True(imported.Outcome == CommitOutcome.Committed && imported.Profile is not null, imported.Outcome + " " + imported.Detail);

        var loaded = await target.LoadProfile8Async(imported.Profile.Content.Id);
        Assert.Equal(LoadStatus.Loaded, loaded.Status);
        // Loading through a fresh store over the same folder shows that the promoted profile was
        // written to disk.
        Assert.Equal(LoadStatus.Loaded, (await Store(data).LoadProfile8Async(imported.Profile.Content.Id)).Status);
        var profile = loaded.Document!.Content;
        // Promotion gives the profile a new id but keeps the name, the page ids, the slot and
        // variant labels, and the audio bytes.
        Assert.NotEqual(saved.Content.Id, profile.Id);
        Assert.Equal(saved.Content.Name, profile.Name);
        Assert.Equal(saved.Content.Pages.Select(p => p.Id), profile.Pages.Select(p => p.Id));
        var original = saved.Content.Pages[0].Slots.Single();
        var promoted = profile.Pages[0].Slots.Single();
        Assert.Equal(original.Label, promoted.Label);
        Assert.Equal(original.Variants.Select(v => v.Label), promoted.Variants.Select(v => v.Label));
        for (var index = 0; index < 2; index++)
            Assert.Equal(await Bytes(source, original.Variants[index].Asset), await Bytes(target, promoted.Variants[index].Asset));
    }

    private static async Task<ImportCandidate> Staged(JsonProfileStore target, string package)
    {
        // The diagnostics callback reports nothing, so staging can succeed. The stage result is
        // disposed on return while the candidate record is handed back to the caller.
        using var stage = await target.StageProfile8ImportAsync(package,
            (_, _) => Task.FromResult(ImmutableArray<ImportDiagnostic>.Empty));
        Assert.True(stage.Write.Success && stage.Write.Candidate is not null, stage.Write.Outcome + " " + stage.Write.Detail);
        return stage.Write.Candidate;
    }

    private static async Task<ImportCandidate> Intended(JsonProfileStore target, ImportCandidate candidate)
    {
        // Marks the candidate Pending at the next revision, passing the revision it replaces.
        // Promotion below acts only on a candidate in this state.
        var intent = await target.SaveProfile8ImportCandidateAsync(candidate with
        {
            Revision = candidate.Revision + 1, Phase = ImportCandidatePhase.Pending
        }, candidate.Revision);
        Assert.True(intent.Success && intent.Candidate is not null, intent.Outcome + " " + intent.Detail);
        return intent.Candidate;
    }

    [Fact]
    public async Task Promotion_registers_nothing_for_a_candidate_without_promotion_intent_or_with_changed_audio()
    {
        var source = Store();
        var package = await ExportedPackage(source, await SavedTwoAssetProfile(source), "drums.cvo");
        var data = Path.Combine(root, "other");
        var target = Store(data);

        var ready = await Staged(target, package);
        // A candidate still in its staged phase has no promotion intent, so promotion reports
        // NoChange.
        var refused = await target.PromoteImportCandidate8Async(ready, NoNames, _ => true);
        Assert.Equal(CommitOutcome.NoChange, refused.Outcome);

        var intended = await Intended(target, ready);
        // With the intent recorded but the callback answering false, promotion must not succeed.
        var declined = await target.PromoteImportCandidate8Async(intended, NoNames, _ => false);
        Assert.False(declined.Success);

        var changed = await Intended(target, await Staged(target, package));
        // Staged audio lives under imports/<candidate id>/audio. Altering the last byte of one
        // file makes it differ from what was staged, and promotion then fails.
        var staged = Directory.EnumerateFiles(Path.Combine(data, "imports", changed.Id.ToString("N"), "audio")).First();
        var bytes = await File.ReadAllBytesAsync(staged);
        bytes[^1] ^= 0x55;
        await File.WriteAllBytesAsync(staged, bytes);
        var failed = await target.PromoteImportCandidate8Async(changed, NoNames, _ => true);
        Assert.Equal(CommitOutcome.Failed, failed.Outcome);

        // intended is ready with a new revision and phase, so it shares ready's profile id and is
        // covered by this check.
        foreach (var candidate in new[] { ready, changed })
            Assert.NotEqual(LoadStatus.Loaded, (await Store(data).LoadProfile8Async(candidate.Profile.Id)).Status);
    }

    [Fact]
    public async Task A_duplicated_profile_is_a_new_registered_profile_with_its_own_copy_of_the_audio()
    {
        var store = Store();
        var saved = await SavedTwoAssetProfile(store);

        // Duplicate works within one store and must leave the original registered, as the last
        // assertion checks.
        var duplicate = await store.DuplicateAsync(saved, NoNames, _ => true);
        Assert.True(duplicate.Outcome == CommitOutcome.Committed && duplicate.Profile8 is not null, duplicate.Outcome + " " + duplicate.Detail);

        var loaded = await Store().LoadProfile8Async(duplicate.Profile8.Content.Id);
        Assert.Equal(LoadStatus.Loaded, loaded.Status);
        var copy = loaded.Document!.Content;
        Assert.NotEqual(saved.Content.Id, copy.Id);
        Assert.Equal("Drums - Copia 1", copy.Name);
        var original = saved.Content.Pages[0].Slots.Single();
        var copied = copy.Pages[0].Slots.Single();
        Assert.Equal(original.Label, copied.Label);
        for (var index = 0; index < 2; index++)
        {
            // Each copied asset belongs to the new profile, yet its bytes equal the original's.
            Assert.Equal(copy.Id, copied.Variants[index].Asset.OwnerProfileId);
            Assert.Equal(await Bytes(store, original.Variants[index].Asset), await Bytes(store, copied.Variants[index].Asset));
        }
        Assert.Equal(LoadStatus.Loaded, (await Store().LoadProfile8Async(saved.Content.Id)).Status);
    }

    [Fact]
    public async Task A_registered_format7_profile_migrates_to_format8_with_its_pages_slots_and_audio()
    {
        var data = Path.Combine(root, "data");
        // This store enables only format-7 application, so it creates and saves the profile in
        // format 7.
        var store7 = new JsonProfileStore(data, null!, enableProfile7Application: true);
        var created = Profile7Document.Create(Guid.NewGuid(), Guid.NewGuid(), "Voices");
        var create = await store7.CreateProfile7Async(created);
        Assert.True(create.Outcome == CommitOutcome.Committed, create.Outcome + " " + create.Detail);
        var variants = ImmutableArray.CreateBuilder<VariantDocument>();
        for (var tone = 1; tone <= 2; tone++)
        {
            var copy = await store7.CopyAsync(created.Content.Id, WaveFile(tone), ManagedAudioFormat.Wav);
            Assert.True(copy.Asset is not null, copy.Outcome + " " + copy.Detail);
            variants.Add(new VariantDocument(Guid.NewGuid(), "Line " + tone, copy.Asset, new VariantSettings()));
        }
        var slot = new SlotDocument(Guid.NewGuid(), "Hello", SelectionMode.Sequential, new GainSettings(), variants.ToImmutable());
        var edited = created with { Content = created.Content with { Revision = 2, Pages = [created.Content.Pages[0] with { Slots = [slot] }] } };
        var save = await store7.SaveProfile7Async(edited, create.Profile7TargetSha256!);
        Assert.True(save.Outcome == CommitOutcome.Committed, save.Outcome + " " + save.Detail);

        var store8 = Store();
        var inspected = await store8.InspectRegisteredProfile8MigrationAsync(created.Content.Id);
        // Before migration the registered profile is still format 7, so inspection for format 8
        // does not succeed.
        Assert.False(inspected.Success);
        // Migration keeps the profile id: the later load by created.Content.Id finds the format-8
        // document.
        var migration = await store8.LoadRegisteredProfile8ForMigrationAsync(created.Content.Id);
        Assert.True(migration.Status == Profile8MigrationStatus.Migrated && migration.Document is not null,
            migration.Status + " " + migration.Detail);

        var loaded = await Store().LoadProfile8Async(created.Content.Id);
        Assert.Equal(LoadStatus.Loaded, loaded.Status);
        Assert.Equal(edited.Content.Name, loaded.Document!.Content.Name);
        var migrated = loaded.Document.Content.Pages[0].Slots.Single();
        Assert.Equal(slot.Variants.Select(v => v.Label), migrated.Variants.Select(v => v.Label));
        for (var index = 0; index < 2; index++)
            Assert.Equal(CvoPackageTests.Wave(index + 1), await Bytes(store8, migrated.Variants[index].Asset));
        // After migration, inspection through a fresh store reports Current.
        Assert.Equal(Profile8MigrationStatus.Current, (await Store().InspectRegisteredProfile8MigrationAsync(created.Content.Id)).Status);
    }


    [Fact]
    public async Task Writes_against_stale_durable_evidence_are_refused_and_leave_the_profile_as_it_was()
    {
        var data = Path.Combine(root, "data");
        var store8 = Store();
        var saved = await SavedTwoAssetProfile(store8);
        // This hash is taken over the revision-1 encoding, while the stored file holds revision 2
        // from SavedTwoAssetProfile, so it cannot match.
        var stale = Convert.ToHexString(SHA256.HashData(Profile8Codec.Encode(saved with { Content = saved.Content with { Revision = 1 } })));
        var renamed = saved with { Content = saved.Content with { Revision = 3, Name = "Renamed" } };
        var save = await store8.SaveProfile8Async(renamed, stale);
        Assert.NotEqual(CommitOutcome.Committed, save.Outcome);
        // The refused save leaves the stored name as Drums.
        Assert.Equal("Drums", (await Store().LoadProfile8Async(saved.Content.Id)).Document!.Content.Name);

        var store7 = new JsonProfileStore(data, null!, enableProfile7Application: true);
        var created = Profile7Document.Create(Guid.NewGuid(), Guid.NewGuid(), "Voices");
        Assert.Equal(CommitOutcome.Committed, (await store7.CreateProfile7Async(created)).Outcome);
        // This migration must report Conflicted instead of migrating, and the format-7 profile
        // must still load afterwards.
        var migration = await Store().LoadRegisteredProfile8ForMigrationAsync(created.Content.Id, new string('0', 64));
        Assert.Equal(Profile8MigrationStatus.Conflicted, migration.Status);
        Assert.Equal(LoadStatus.Loaded, (await new JsonProfileStore(data, null!, enableProfile7Application: true).LoadProfile7Async(created.Content.Id)).Status);
    }

    [Fact]
    public async Task A_create_cancelled_by_its_caller_reports_cancellation_and_registers_nothing()
    {
        var store = new JsonProfileStore(Path.Combine(root, "data"), false);
        var profile = new ProfileDocument(Guid.NewGuid(), 1, "Drums",
            [new PageDocument(Guid.NewGuid(), "Page 1", ImmutableArray<SlotDocument>.Empty)],
            ImmutableDictionary<int, Binding>.Empty, null, PlaybackPolicy.IgnoreWhilePlaying);
        using var cancelled = new CancellationTokenSource();
        // The token is cancelled before the call, so CreateAsync must stop with
        // OperationCanceledException or a subclass such as TaskCanceledException.
        cancelled.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.CreateAsync(profile, cancelled.Token));
        // The same document created again without a token must then commit.
        var create = await store.CreateAsync(profile);
        Assert.True(create.Outcome == CommitOutcome.Committed, create.Outcome + " " + create.Detail);
    }

    [Fact]
    public async Task An_abandoned_candidate_leaves_the_catalog_and_its_staged_audio_is_removed()
    {
        var source = Store();
        var package = await ExportedPackage(source, await SavedTwoAssetProfile(source), "drums.cvo");
        var data = Path.Combine(root, "other");
        var target = Store(data);
        var candidate = await Staged(target, package);

        // Abandoning passes the candidate's revision as the one it replaces.
        var abandon = await target.AbandonImportCandidateAsync(candidate.Id, candidate.Revision);
        Assert.True(abandon.Outcome == CommitOutcome.Committed, abandon.Outcome + " " + abandon.Detail);
        // Waits for the asset work the store runs after the abandon, so the directory check below
        // does not race it.
        await target.JoinAssetWorkAsync();

        // A fresh store's candidate discovery shows that the removal reached disk.
        var catalog = await Store(data).DiscoverImportCandidatesAsync();
        Assert.DoesNotContain(catalog.Candidates, c => c.Id == candidate.Id);
        Assert.False(Directory.Exists(Path.Combine(data, "imports", candidate.Id.ToString("N"))));
    }
}
