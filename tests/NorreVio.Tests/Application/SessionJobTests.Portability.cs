using NorreVio.Core.Contracts;

namespace NorreVio.Tests.Application;

/// <summary>Export, import and duplicate of a Profile from the Studio's catalog, through the session.</summary>
public sealed partial class SessionJobTests
{
    [Fact]
    public async Task An_exported_profile_is_imported_through_the_session_as_a_new_profile()
    {
        await using var route = await AuthoredAsync();
        var session = route.Session;
        var package = Path.Combine(input.Root, "drums.cvo");
        var export = await session.ExportInspectedProfileAsync(session.InspectProfileCopy(profileId), package)
            .WaitAsync(StudioRoute.Patience);
        Assert.True(export.Success, export.Write.Outcome + " " + export.Profile8?.Status + " " + export.Write.Detail);
        await session.DeleteProfileAsync(profileId).WaitAsync(StudioRoute.Patience);

        var import = await session.ImportProfileAsync(package).WaitAsync(StudioRoute.Patience);

        Assert.True(import.Outcome == CommitOutcome.Committed, import.Outcome + " " + import.Detail);
        var imported = session.EffectiveProfile8(Assert.Single(session.View.Profiles));
        Assert.Equal(import.Profile8!.Content.Id, imported!.Content.Id);
        Assert.NotEqual(profileId, imported.Content.Id);
        var slot = Assert.Single(Assert.Single(imported.Content.Pages).Slots);
        Assert.Equal(("Drums", "Kick", "Hit"), (imported.Content.Name, slot.Label, Assert.Single(slot.Variants).Label));
    }

    [Fact]
    public async Task A_profile_duplicated_through_the_session_is_a_new_profile_with_its_slots()
    {
        await using var route = await AuthoredAsync();
        var session = route.Session;

        var duplicate = await session.DuplicateProfileAsync(profileId).WaitAsync(StudioRoute.Patience);

        Assert.True(duplicate.Success, duplicate.Outcome + " " + duplicate.Detail);
        var copy = session.EffectiveProfile8(Assert.Single(session.View.Profiles, id => id != profileId));
        var slot = Assert.Single(Assert.Single(copy!.Content.Pages).Slots);
        Assert.Equal(("Kick", "Hit"), (slot.Label, Assert.Single(slot.Variants).Label));
    }
}
