using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Desktop.Studio;
using NorreVio.Persistence;

namespace NorreVio.Tests.Application;

/// <summary>The Studio's start: the session opened as StudioProductComposition opens it restores what the last run
/// left active (as StudioProductComposition.RestoreStartupAsync asks it), and the start reads the saved language
/// back (StudioStartupLanguage, as App and the splash read it).</summary>
public sealed class StartTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("norrevio-start-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task The_last_active_profile_and_the_language_come_back_after_a_restart()
    {
        var profileId = await LeaveActiveAsync(route => route.Session.SetLanguagePreference("en"));
        Assert.Equal("en", await StudioStartupLanguage.ReadPreferenceAsync(Path.Combine(root, "Settings")));

        await using var restarted = await StudioRoute.OpenAsync(root);
        var (evaluation, reactivation, _) = await restarted.Session.RestoreProfile8StartupAsync();

        Assert.True(reactivation?.Disposition == ApplicationCommandDisposition.Success, evaluation.Status + " " + reactivation?.DiagnosticCode);
        Assert.Equal(profileId, restarted.Session.View.ActiveProfile);
    }

    [Fact]
    public async Task A_restoration_intent_for_a_profile_whose_document_is_gone_is_reported_missing()
    {
        var profileId = await LeaveActiveAsync(_ => { });
        File.Delete(Path.Combine(root, "Profiles", "profiles", profileId.ToString("N"), "profile.json"));

        await using var restarted = await StudioRoute.OpenAsync(root);
        var (evaluation, reactivation, _) = await restarted.Session.RestoreProfile8StartupAsync();

        Assert.Equal(RestorationEligibility.MissingRegisteredProfile, evaluation.Status);
        Assert.Null(reactivation);
        Assert.Null(restarted.Session.View.ActiveProfile);
    }

    [Fact]
    public async Task An_earlier_installs_settings3_are_migrated_when_the_start_authorizes_it()
    {
        var earlier = new JsonApplicationSettingsStore(Path.Combine(root, "Settings"), true, true, true);
        var write = await earlier.SaveAsync(ApplicationSettings.Empty with { Revision = 1, MasterGain = 0.5f, SettingsSchemaRevision = 3 });
        Assert.True(write.Outcome == CommitOutcome.Committed, write.Detail);

        await using var route = await StudioRoute.OpenAsync(root, authorizeSettings3Migration: true);

        Assert.Equal((7, 0.5f), (route.Session.Settings.SettingsSchemaRevision, route.Session.Settings.MasterGain));
    }

    /// <summary>A run of the Studio that creates a Profile and takes it to Gameplay, waits until the settings hold its
    /// restoration intent, and exits.</summary>
    private async Task<Guid> LeaveActiveAsync(Action<StudioRoute> beforeExit)
    {
        await using var route = await StudioRoute.OpenAsync(root);
        var session = route.Session;
        var profileId = await session.CreateProfileAsync("Drums");
        await SessionJobTests.EnterGameplayAsync(session, profileId);
        await StudioRoute.Until(() => session.Settings.RestoreIntent, intent => intent.ProfileId == profileId);
        beforeExit(route);
        var shutdown = await route.CloseAsync();
        Assert.True(shutdown.Saved, string.Join("; ", shutdown.OperationErrors));
        return profileId;
    }
}
