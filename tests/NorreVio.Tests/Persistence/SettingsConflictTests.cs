/*
 * Two settings stores over the same folder act as competing writers to show that resolving a
 * conflict checks the file again. Local saves revision 1, other saves revision 2, and local
 * records that conflict. Other then saves revision 3, and local's resolution against the older
 * observation fails, leaving a master gain of 0.2 on disk.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Persistence;

namespace NorreVio.Tests.Persistence;

public sealed class SettingsConflictTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "norrevio-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>
    /// Schema revision 7 matches the newest settings version that Open enables.
    /// </summary>
    private static ApplicationSettings Settings(long revision, float gain) =>
        ApplicationSettings.Empty with { Revision = revision, MasterGain = gain, SettingsSchemaRevision = 7 };

    // The settings store as StudioProductComposition builds it; the conflict offered at exit is shown in SettingsExitTests.
    private JsonApplicationSettingsStore Open() => new(root,
        enableSettings4: true, enableSettings5: true, enableSettings6: true, enableSettings7: true);

    [Fact]
    public async Task A_resolution_is_refused_when_the_file_changed_again_after_it_was_observed()
    {
        var local = Open();
        await local.SaveAsync(Settings(1, 0.5f));
        var other = Open();
        await other.SaveAsync(Settings(2, 0.25f));
        var observed = await local.ObserveSettingsConflictAsync();
        await other.SaveAsync(Settings(3, 0.2f));

        // The observation describes the file at revision 2, but the file now holds revision 3.
        var resolved = await local.ResolveSettingsConflictAsync(Settings(2, 0.75f), observed!, SettingsConflictChoice.Local);

        Assert.Equal(CommitOutcome.Failed, resolved.Write.Outcome);
        Assert.Equal(0.2f, (await Open().LoadAsync()).Document!.MasterGain);
    }
}
