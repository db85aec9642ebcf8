using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Persistence;

namespace NorreVio.Tests.Application;

/// <summary>A format-5 profile opened by the successor composition is migrated on first contact.</summary>
public sealed partial class SessionJobTests
{
    [Fact]
    public async Task A_format5_profile_is_migrated_on_first_contact_and_opens_for_editing()
    {
        var first = (await OpenAsync()).Session!;
        var profileId = await first.CreateProfileAsync("Drums");
        var pageId = first.Profile(profileId).Pages[0].Id;
        first.AddSlot(profileId, pageId, "Kick");
        Assert.True((await first.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(30))).Saved);

        var profiles = new JsonProfileStore(Root, true, true);
        var opened = await ApplicationSession.OpenSuccessorWithRestorationAsync(Audio(profiles), profiles,
            new JsonApplicationSettingsStore(Root, true, true, true), profiles.LoadRegisteredProfile6ForMigrationAsync);
        var session = opened.Open.Session!;

        Assert.Equal(ProfileMigrationStatus.Applied, opened.Migrations[profileId].Status);
        Assert.Contains(profileId, session.View.Profiles);
        Assert.Equal("Kick", Assert.Single(session.Profile(profileId).Pages[0].Slots).Label);
        await session.ShutdownAsync();
    }

    [Fact]
    public async Task A_profile6_created_in_the_successor_composition_is_registered_and_reopens()
    {
        var profiles = new JsonProfileStore(Root, true, true);
        var session = (await ApplicationSession.OpenSuccessorAsync(Audio(profiles), profiles,
            new JsonApplicationSettingsStore(Root, true, true, true))).Session!;

        var profileId = await session.CreateProfileAsync("Drums");

        Assert.Contains(profileId, session.View.Profiles);
        Assert.True((await session.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(30))).Saved);
        var reopened = new JsonProfileStore(Root, true, true);
        Assert.Equal(LoadStatus.Loaded, (await reopened.LoadProfile6Async(profileId)).Status);
    }
}
