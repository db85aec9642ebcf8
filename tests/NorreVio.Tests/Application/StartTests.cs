/*
 * Runs the Studio twice over one temporary root to check what survives a restart: the last active
 * Profile through its restoration intent, the saved language, and an earlier install's settings
 * migrated at start. LeaveActiveAsync performs the first run: it creates a Profile, enters
 * Gameplay and waits for the intent to be saved before a clean exit. Each test then reopens the
 * same root with StudioRoute.OpenAsync(root) and inspects the restored session or the files.
 * Because the root is passed in, StudioRoute does not delete it; Dispose here does.
 */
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
        // The language is set in the hook, after the restoration intent is saved and before the
        // exit, so the same shutdown persists both.
        var profileId = await LeaveActiveAsync(route => route.Session.SetLanguagePreference("en"));
        Assert.Equal("en", await StudioStartupLanguage.ReadPreferenceAsync(Path.Combine(root, "Settings")));

        await using var restarted = await StudioRoute.OpenAsync(root);
        var (evaluation, reactivation, _) = await restarted.Session.RestoreProfile8StartupAsync();

        // The failure message carries the evaluation status and the diagnostic code, so a failed
        // reactivation says why.
        Assert.True(reactivation?.Disposition == ApplicationCommandDisposition.Success, evaluation.Status + " " + reactivation?.DiagnosticCode);
        Assert.Equal(profileId, restarted.Session.View.ActiveProfile);
    }

    [Fact]
    public async Task A_restoration_intent_for_a_profile_whose_document_is_gone_is_reported_missing()
    {
        var profileId = await LeaveActiveAsync(_ => { });
        // Removes only the Profile's document, found by its Guid in N form (32 hex digits, no
        // dashes); the intent in the settings still names that Profile.
        File.Delete(Path.Combine(root, "Profiles", "profiles", profileId.ToString("N"), "profile.json"));

        await using var restarted = await StudioRoute.OpenAsync(root);
        var (evaluation, reactivation, _) = await restarted.Session.RestoreProfile8StartupAsync();

        // The intent is still evaluated, but no reactivation is attempted, so no Profile becomes
        // active.
        Assert.Equal(RestorationEligibility.MissingRegisteredProfile, evaluation.Status);
        Assert.Null(reactivation);
        Assert.Null(restarted.Session.View.ActiveProfile);
    }

    [Fact]
    public async Task An_earlier_installs_settings3_are_migrated_by_the_shipped_start_and_a_changed_setting_is_saved()
    {
        // Only the first three flags are set on this store, which writes the settings at schema
        // revision 3, as an earlier install left them.
        var earlier = new JsonApplicationSettingsStore(Path.Combine(root, "Settings"), true, true, true);
        var write = await earlier.SaveAsync(ApplicationSettings.Empty with { Revision = 1, MasterGain = 0.5f, SettingsSchemaRevision = 3 });
        Assert.True(write.Outcome == CommitOutcome.Committed, write.Detail);
        // The shipped runtime file beside the program, read as App reads it.
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repository.FullName, "NorreVio.sln"))) repository = repository.Parent!;
        var runtime = Path.Combine(root, "norrevio.runtime.json");
        // The runtime file is copied into the test root from the repository, which is found by
        // walking up from the test binaries to NorreVio.sln.
        File.Copy(Path.Combine(repository.FullName, "011_NorreVioDesktop", "src", "norrevio.runtime.json"), runtime);

        // The migration runs only if the shipped options authorise it; StudioRoute then migrates
        // Settings3 to 4 before opening and asserts that the commit happened.
        await using var route = await StudioRoute.OpenAsync(root, ProductStartupOptions.Load(runtime).AuthorizeSettings3Migration);
        // The start brings the document to schema revision 7 and keeps the gain of 0.5 written at
        // revision 3.
        Assert.Equal((7, 0.5f), (route.Session.Settings.SettingsSchemaRevision, route.Session.Settings.MasterGain));
        await Task.Run(() => route.Session.SetMasterGain(0.25f));

        Assert.Equal(SaveState.Clean, (await StudioRoute.Until(() => route.Session.Durability(), d => d.State != SaveState.Saving)).State);
        var exit = await route.CloseAsync();
        Assert.True(exit.Saved, string.Join("; ", exit.OperationErrors));
        Assert.Equal(0.25f, (await route.Settings.LoadAsync()).Document!.MasterGain);
    }

    /// <summary>A run of the Studio that creates a Profile and takes it to Gameplay, waits until the settings hold its
    /// restoration intent, and exits.</summary>
    private async Task<Guid> LeaveActiveAsync(Action<StudioRoute> beforeExit)
    {
        await using var route = await StudioRoute.OpenAsync(root);
        var session = route.Session;
        var profileId = await session.CreateProfileAsync("Drums");
        await SessionJobTests.EnterGameplayAsync(session, profileId);
        // Waits up to StudioRoute.Patience for the settings to hold an intent naming this Profile,
        // so that the exit below saves it.
        await StudioRoute.Until(() => session.Settings.RestoreIntent, intent => intent.ProfileId == profileId);
        beforeExit(route);
        var shutdown = await route.CloseAsync();
        Assert.True(shutdown.Saved, string.Join("; ", shutdown.OperationErrors));
        return profileId;
    }
}
