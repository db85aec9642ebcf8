using NorreVio.Core.Application;
using NorreVio.Core.Contracts;

namespace NorreVio.Tests.Application;

/// <summary>Export and import of a complete profile through the session, over the same composition.</summary>
public sealed partial class SessionJobTests
{
    [Fact]
    public async Task An_exported_profile_is_imported_through_the_session_as_a_new_profile()
    {
        var session = (await OpenAsync()).Session!;
        var profileId = await session.CreateProfileAsync("Drums");
        var pageId = session.Profile(profileId).Pages[0].Id;
        var slotId = session.AddSlot(profileId, pageId, "Kick");
        await session.AddVariantAsync(profileId, pageId, slotId, "Hit", input.Wave("hit.wav", 48_000, 1, 0.5, 0.4f));
        var package = Path.Combine(input.Root, "drums.cvo");
        for (var wait = 0; wait < 300 && session.GetProfileState(profileId).Save?.State is not SaveState.Clean; wait++)
            await Task.Delay(100);
        var export = await session.ExportProfileAsync(profileId, package);
        Assert.True(export.Success, export.Write.Outcome + " " + export.Write.Detail);
        await session.DeleteProfileAsync(profileId).WaitAsync(TimeSpan.FromSeconds(30));

        var import = await session.ImportProfileAsync(package).WaitAsync(TimeSpan.FromSeconds(60));

        var candidate = Assert.IsType<ImportCandidate>(import.Candidate);
        Assert.True(candidate.Phase == ImportCandidatePhase.Registered,
            candidate.Phase + " " + string.Join("; ", candidate.Diagnostics.Select(d => d.ToString())));
        Assert.Empty(session.ImportCandidates);
        var imported = session.Profile(Assert.Single(session.View.Profiles));
        Assert.NotEqual(profileId, imported.Id);
        var slot = Assert.Single(Assert.Single(imported.Pages).Slots);
        Assert.Equal(("Drums", "Kick", "Hit"), (imported.Name, slot.Label, Assert.Single(slot.Variants).Label));
        await session.ShutdownAsync();
    }

    [Fact]
    public async Task A_profile8_export_through_the_session_succeeds()
    {
        var profileId = await AuthoredProfile8();
        var session = (await OpenProfile8Async()).Session!;
        var package = Path.Combine(input.Root, "drums8.cvo");

        var export = await session.ExportProfileAsync(profileId, package).WaitAsync(TimeSpan.FromSeconds(60));

        Assert.True(export.Success, export.Write.Outcome + " " + export.Profile8?.Status + " " + export.Write.Detail);
        Assert.True(export.Profile8!.Success);
        Assert.True(new FileInfo(package).Length > 0);
        await session.ShutdownAsync();
    }

    [Fact]
    public async Task A_profile_duplicated_through_the_session_is_a_new_profile_with_its_slots()
    {
        var session = (await OpenAsync()).Session!;
        var profileId = await session.CreateProfileAsync("Drums");
        var pageId = session.Profile(profileId).Pages[0].Id;
        var slotId = session.AddSlot(profileId, pageId, "Kick");
        await session.AddVariantAsync(profileId, pageId, slotId, "Hit", input.Wave("hit.wav", 48_000, 1, 0.5, 0.4f));

        var duplicate = await session.DuplicateProfileAsync(profileId).WaitAsync(TimeSpan.FromSeconds(60));

        Assert.True(duplicate.Success, duplicate.Outcome + " " + duplicate.Detail);
        var copy = session.Profile(Assert.Single(session.View.Profiles, id => id != profileId));
        var slot = Assert.Single(Assert.Single(copy.Pages).Slots);
        Assert.Equal(("Kick", "Hit"), (slot.Label, Assert.Single(slot.Variants).Label));
        await session.ShutdownAsync();
    }
}
