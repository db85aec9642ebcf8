using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Persistence;

namespace NorreVio.Tests.Application;

/// <summary>Activation over a settings store that writes Settings3 schema 3 (no Settings4 composition).</summary>
public sealed partial class SessionJobTests
{
    [Fact]
    public async Task A_profile8_is_activated_and_deactivated_over_a_schema3_settings_store()
    {
        var profileId = await AuthoredProfile8();
        var profiles = Profiles8();
        var session = (await ApplicationSession.OpenProfile8Async(Audio(profiles), profiles,
            new JsonApplicationSettingsStore(Root, true, true, true), discoverImportCandidates: false)).Session!;

        var activation = await session.ActivateProfileAsync(profileId, session.ContextGeneration);
        Assert.True(activation.Disposition == ApplicationCommandDisposition.Accepted, activation.DiagnosticCode);
        for (var wait = 0; wait < 300 && session.Settings.RestoreIntent?.ProfileId != profileId; wait++)
            await Task.Delay(100);
        Assert.Equal(profileId, session.Settings.RestoreIntent?.ProfileId);
        Assert.Equal(3, session.Settings.SettingsSchemaRevision);

        var deactivation = await session.RequestDeactivateProfileAsync(session.CaptureDeactivateIntent(profileId))
            .WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(deactivation.Disposition == DeactivateDisposition.Accepted, deactivation.Diagnosis + " " + deactivation.Detail);
        Assert.Null(session.View.ActiveProfile);
        var shutdown = await session.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(shutdown.Saved, string.Join("; ", shutdown.OperationErrors));
    }
}
