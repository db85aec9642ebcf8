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

    private static ApplicationSettings Settings(long revision, float gain) =>
        ApplicationSettings.Empty with { Revision = revision, MasterGain = gain, SettingsSchemaRevision = 4 };

    private JsonApplicationSettingsStore Open() => new(root, enableSettings4: true);

    [Fact]
    public async Task A_change_behind_the_store_is_observed_and_resolved_for_the_local_settings()
    {
        var local = Open();
        Assert.Equal(CommitOutcome.Committed, (await local.SaveAsync(Settings(1, 0.5f))).Outcome);
        var other = Open();
        Assert.Equal(CommitOutcome.Committed, (await other.SaveAsync(Settings(2, 0.25f))).Outcome);

        var refused = await local.SaveAsync(Settings(2, 0.75f));
        Assert.NotEqual(CommitOutcome.Committed, refused.Outcome);
        Assert.Equal(SettingsVerificationStatus.UnknownRequired, refused.SettingsVerification!.Status);
        var observed = await local.ObserveSettingsConflictAsync();
        Assert.NotNull(observed);
        Assert.Equal(0.25f, observed.Saved.MasterGain);

        var resolved = await local.ResolveSettingsConflictAsync(Settings(2, 0.75f), observed, SettingsConflictChoice.Local);
        Assert.Equal(CommitOutcome.Committed, resolved.Write.Outcome);
        Assert.Equal(3, resolved.Settings!.Revision);
        var reopened = await Open().LoadAsync();
        Assert.Equal(0.75f, reopened.Document!.MasterGain);
        Assert.Equal(3, reopened.Document.Revision);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(root, "settings-conflicts")).Length);
        Assert.Equal(CommitOutcome.Committed, (await local.SaveAsync(resolved.Settings with { Revision = 4, MasterGain = 0.8f })).Outcome);
    }

    [Fact]
    public async Task A_change_behind_the_store_is_resolved_for_the_saved_settings()
    {
        var local = Open();
        await local.SaveAsync(Settings(1, 0.5f));
        await Open().SaveAsync(Settings(5, 0.25f));
        var remoteBytes = await File.ReadAllBytesAsync(Path.Combine(root, "settings.json"));

        Assert.NotEqual(CommitOutcome.Committed, (await local.SaveAsync(Settings(2, 0.75f))).Outcome);
        var observed = await local.ObserveSettingsConflictAsync();
        var resolved = await local.ResolveSettingsConflictAsync(Settings(2, 0.75f), observed!, SettingsConflictChoice.Remote);

        Assert.Equal(CommitOutcome.Committed, resolved.Write.Outcome);
        Assert.Equal(0.25f, resolved.Settings!.MasterGain);
        Assert.Equal(remoteBytes, await File.ReadAllBytesAsync(Path.Combine(root, "settings.json")));
        Assert.Equal(CommitOutcome.Committed, (await local.SaveAsync(Settings(6, 0.3f))).Outcome);
    }

    [Fact]
    public async Task A_resolution_is_refused_when_the_file_changed_again_after_it_was_observed()
    {
        var local = Open();
        await local.SaveAsync(Settings(1, 0.5f));
        var other = Open();
        await other.SaveAsync(Settings(2, 0.25f));
        var observed = await local.ObserveSettingsConflictAsync();
        await other.SaveAsync(Settings(3, 0.2f));

        var resolved = await local.ResolveSettingsConflictAsync(Settings(2, 0.75f), observed!, SettingsConflictChoice.Local);

        Assert.Equal(CommitOutcome.Failed, resolved.Write.Outcome);
        Assert.Equal(0.2f, (await Open().LoadAsync()).Document!.MasterGain);
    }
}
