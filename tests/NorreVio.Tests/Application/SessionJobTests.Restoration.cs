using NorreVio.Core.Application;
using NorreVio.Core.Contracts;

namespace NorreVio.Tests.Application;

/// <summary>Restoration of a registered Profile8 whose document is gone by the next start.</summary>
public sealed partial class SessionJobTests
{
    [Fact]
    public async Task A_restoration_intent_for_a_profile8_whose_document_is_gone_is_reported_missing()
    {
        var (profileId, session) = await ActiveProfile8WithRestoreIntentAsync();
        await session.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(30));
        File.Delete(Path.Combine(Root, "profiles", profileId.ToString("N"), "profile.json"));

        var profiles = Profiles8();
        var restored = await ApplicationSession.OpenProfile8WithRestorationAsync(Audio(profiles), profiles, Settings3());

        Assert.Equal(RestorationEligibility.MissingRegisteredProfile, restored.Restoration.Status);
        Assert.Null(restored.Open.Session!.View.ActiveProfile);
        await restored.Open.Session.ShutdownAsync();
    }

    /// <summary>A Profile8 activated for gameplay, once the settings hold its restoration intent.</summary>
    async Task<(Guid ProfileId, ApplicationSession Session)> ActiveProfile8WithRestoreIntentAsync()
    {
        var profileId = await AuthoredProfile8();
        var session = (await OpenProfile8Async()).Session!;
        var activation = await session.ActivateProfileAsync(profileId, session.ContextGeneration);
        Assert.True(activation.Disposition == ApplicationCommandDisposition.Accepted, activation.DiagnosticCode);
        session.ConfirmGameplayAdmission(session.InputContext);
        for (var wait = 0; wait < 300 && session.Settings.RestoreIntent?.ProfileId != profileId; wait++)
            await Task.Delay(100);
        Assert.Equal(profileId, session.Settings.RestoreIntent?.ProfileId);
        return (profileId, session);
    }
}
