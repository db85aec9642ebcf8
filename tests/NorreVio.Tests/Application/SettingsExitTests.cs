/*
 * Drives the Studio's settings save and exit through a StudioRoute, and checks three things: the
 * session's Durability state, the ShutdownResult, and what a separately built settings store reads
 * back from disk. In the second test that separate store commits first, so the session's own save
 * fails and the exit has a settings conflict to inspect and resolve either way.
 */
using NorreVio.Core.Contracts;
using NorreVio.Persistence;

namespace NorreVio.Tests.Application;

/// <summary>The Studio's settings save, its summary (StudioShellViewModel.SettingsSaveSummary reads the session's
/// Durability) and the exit (DesktopLifetime joins the saves, then offers the settings conflict).</summary>
public sealed class SettingsExitTests
{
    // A second writer of the same settings file, composed as StudioProductComposition composes the Studio's.
    static JsonApplicationSettingsStore Writer(StudioRoute route) => new(route.SettingsRoot,
        enableSettings4: true, enableSettings5: true, enableSettings6: true, enableSettings7: true);

    [Fact]
    public async Task A_settings_change_is_saved_as_the_summary_reads_it_and_the_exit_joins_the_saves()
    {
        await using var route = await StudioRoute.OpenAsync();
        await Task.Run(() => route.Session.SetMasterGain(0.5f));

        // Polls every 50 ms, for up to StudioRoute.Patience, until the save is no longer in
        // progress; otherwise a TimeoutException ends the test.
        var saved = await StudioRoute.Until(() => route.Session.Durability(), d => d.State != SaveState.Saving);
        Assert.Equal(SaveState.Clean, saved.State);
        // Clean alone is not enough: the revision on disk must equal the session's current
        // revision.
        Assert.Equal(saved.CurrentRevision, saved.PersistedRevision);
        var exit = await route.CloseAsync();
        Assert.True(exit.Saved, string.Join("; ", exit.OperationErrors));
        Assert.All(exit.Documents, d => Assert.True(d.State is SaveState.Clean or SaveState.Deleted, d.State.ToString()));
        // The value is read through a fresh store, so it comes from the file and not from the
        // session's memory.
        Assert.Equal(0.5f, (await Writer(route).LoadAsync()).Document!.MasterGain);
    }

    [Theory]
    [InlineData(SettingsConflictChoice.Local, 0.5f)]
    [InlineData(SettingsConflictChoice.Remote, 0.25f)]
    public async Task A_second_writer_of_the_settings_is_offered_at_exit_and_resolved(SettingsConflictChoice choice, float kept)
    {
        await using var route = await StudioRoute.OpenAsync();
        var theirs = route.Session.Settings;
        // Before the session saves anything, the other writer commits a revision five ahead of the
        // session's, with a different gain.
        Assert.Equal(CommitOutcome.Committed, (await Writer(route).SaveAsync(theirs with { Revision = theirs.Revision + 5, MasterGain = 0.25f })).Outcome);
        await Task.Run(() => route.Session.SetMasterGain(0.5f));
        // The session's own save of 0.5 is then expected to end Failed rather than overwrite that
        // file.
        Assert.Equal(SaveState.Failed, (await StudioRoute.Until(() => route.Session.Durability(), d => d.State != SaveState.Saving)).State);

        var exit = await route.CloseAsync();
        Assert.False(exit.Saved);
        var conflict = await route.Session.InspectExitSettingsConflictAsync();
        Assert.NotNull(conflict);
        // As the inline data pairs them, Local keeps the session's 0.5 and Remote keeps the other
        // writer's 0.25.
        var resolved = await route.Session.ResolveExitSettingsConflictAsync(conflict, choice);
        Assert.True(resolved.Saved, string.Join("; ", resolved.OperationErrors));
        Assert.Equal(kept, (await Writer(route).LoadAsync()).Document!.MasterGain);
    }
}
