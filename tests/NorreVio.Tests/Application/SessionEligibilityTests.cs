/*
 * Checks that Eligibility agrees with activation itself. A new Profile may activate while nothing
 * is active; once another Profile is in Gameplay, the second is refused as AnotherProfileActive
 * and a real activation is not accepted either. The active Profile stays eligible, and an unknown
 * id is not.
 */
using NorreVio.Core.Contracts;

namespace NorreVio.Tests.Application;

/// <summary>ApplicationSession.Eligibility, which the Studio reads before it offers Activate.</summary>
public sealed class SessionEligibilityTests
{
    [Fact]
    public async Task Eligibility_refuses_activation_as_the_session_does_while_another_profile_is_active()
    {
        await using var route = await StudioRoute.OpenAsync();
        var session = route.Session;
        var first = await session.CreateProfileAsync("First");
        var second = await session.CreateProfileAsync("Second");
        Assert.True(session.Eligibility(second).CanActivate, session.Eligibility(second).Detail);

        await SessionJobTests.EnterGameplayAsync(session, first);

        var refused = session.Eligibility(second);
        Assert.False(refused.CanActivate);
        Assert.Equal("AnotherProfileActive", refused.Detail);
        Assert.NotEqual(ApplicationCommandDisposition.Accepted, (await session.ActivateProfileAsync(second, session.ContextGeneration)).Disposition);
        Assert.True(session.Eligibility(first).CanActivate, session.Eligibility(first).Detail);
        Assert.False(session.Eligibility(Guid.NewGuid()).CanActivate);
    }
}
