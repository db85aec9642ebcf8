/*
 * Runs one trigger scenario per playback policy, from start to finish. Each run opens its own
 * route and microphone, then authors and activates a Profile with two independent slots. It starts
 * a take on one slot and, while that take plays, triggers the same slot and then the other. The
 * three triggers are turned into words (ignored, cut, whole) and compared with the expected string
 * for the policy. The number of whole outcomes must also match the natural recordings the host
 * captured on the microphone. A last trigger, made after every operation has retired, checks that
 * the slot is admitted again.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Tests.Audio;

namespace NorreVio.Tests.Application;

/// <summary>Gameplay playback on the Studio's route: a Profile authored through the workspace calls the Studio makes,
/// activated, and its slot triggered into the integrated microphone of the engine over stubs/EngineHost.</summary>
public sealed class PlaybackJobTests : IDisposable
{
    /// <summary>
    /// Supplies the WAV takes for every run of the theory and is released once, in Dispose.
    /// </summary>
    readonly AudioInput input = new();

    public void Dispose() => input.Dispose();

    /// <summary>Authors two independent slots of one take each under <paramref name="policy"/> and activates the Profile.</summary>
    async Task<(SlotTarget, SlotTarget)> ActiveSlotsAsync(ApplicationSession session, PlaybackPolicy policy, double seconds)
    {
        // Set before any take is added, so the variant calls below run with the Decoders folder
        // that sits next to the test binaries.
        AudioInput.Decoders(Path.Combine(AppContext.BaseDirectory, "Decoders"));
        var id = await session.CreateProfileAsync("Board");
        var observation = await session.InspectProfileWorkspaceAsync(id);
        // Opening takes the token from the inspection just made, and the capability it returns
        // authorises every authoring call below.
        var capability = (await session.OpenProfileWorkspaceAsync(id, observation.Token, Guid.NewGuid())).Capability!;
        // Reads the working revision again on each call rather than capturing it once, so each
        // authoring step carries the revision left by the step before it.
        WorkspaceAuthoringContext Context(SlotTarget? slot = null) => new(capability, session.GetProfileState(id).Working!.Content.Revision, null, slot);
        async Task<SlotTarget> Slot(string label)
        {
            // An independent slot is addressed through IndependentLocation below rather than
            // through a page.
            var added = session.AddWorkspaceSlot(Context(), label, independent: true);
            // The message carries the disposition and issues, so a refused slot explains itself in
            // the failure.
            Assert.True(added.AddedId is not null, added.Disposition + " " + string.Join("; ", added.Issues));
            var slot = new SlotTarget(id, new IndependentLocation(), added.AddedId.Value);
            var variant = await session.AddWorkspaceVariantAsync(Context(slot), "Take", input.Wave(label + ".wav", 48_000, 1, seconds, 0.4f));
            Assert.True(variant.AddedId is not null, variant.Disposition + " " + string.Join("; ", variant.Issues));
            return slot;
        }
        // The tuple awaits Horn before Bell, so the two slots are authored one after the other
        // against successive revisions.
        var slots = (await Slot("Horn"), await Slot("Bell"));
        var set = session.SetWorkspacePlaybackPolicy(Context(), policy);
        // NoChange is accepted as well, since the policy passed may already be the Profile's
        // setting.
        Assert.True(set.Disposition is WorkspaceAuthoringDisposition.Applied or WorkspaceAuthoringDisposition.NoChange, set.Disposition + " " + string.Join("; ", set.Issues));
        // Activation is requested under the session's current context generation.
        var activation = await session.ActivateProfileAsync(id, session.ContextGeneration);
        Assert.True(activation.Disposition == ApplicationCommandDisposition.Accepted, activation.DiagnosticCode);
        // KeyboardRouting.ReturnToGameplay, as the Studio's activation ends.
        await session.LeavePreviewContextAsync();
        await session.SetInteractionStateAsync(false);
        // Admission is confirmed last, for the input context the session holds after the two calls
        // above.
        session.ConfirmGameplayAdmission(session.InputContext);
        return slots;
    }

    /// <summary>While a take of one slot plays, the same slot and then another are triggered: each trigger is ignored, cut
    /// short, or heard whole, as the Profile's policy says; once all has ended, the slot plays again.</summary>
    [Theory]
    [InlineData("whole ignored ignored", PlaybackPolicy.IgnoreWhilePlaying)]
    [InlineData("cut ignored whole", PlaybackPolicy.RestartIfDifferentOtherwiseIgnore)]
    [InlineData("whole whole whole", PlaybackPolicy.Concurrent)]
    [InlineData("cut cut whole", PlaybackPolicy.Replace, PlaybackPolicy.InterruptGroup, PlaybackPolicy.InterruptBoth)]
    public async Task A_trigger_while_a_take_plays_follows_the_profiles_policy(string expected, params PlaybackPolicy[] policies)
    {
        // Each policy in a row gets its own route, microphone and Profile, so recordings from one
        // policy cannot leak into the next policy's count.
        foreach (var policy in policies)
        {
            await using var route = await StudioRoute.OpenAsync();
            using var microphone = await route.IntegrateAsync();
            var session = route.Session;
            // Takes of 1.5 seconds leave time to issue both later triggers while the first take is
            // still playing.
            var (horn, bell) = await ActiveSlotsAsync(session, policy, 1.5);
            var first = session.TriggerSlot(horn);
            // first.Operation is re-read on each poll until it reports Playing, so the next two
            // triggers land while a take plays.
            await StudioRoute.Until(() => first.Operation, o => o.Stage == PlaybackStage.Playing);
            Assert.Contains(session.View.Playbacks, p => p.Id == first.Operation!.Id);
            // The first trigger stays in the array, so its outcome becomes the first word of the
            // compared string.
            TriggerResult[] triggers = [first, session.TriggerSlot(horn), session.TriggerSlot(bell)];

            // An ignored trigger has no operation to wait on. Every other trigger waits for its
            // Completion, where Completed counts as whole and any other final stage counts as cut.
            // Under IgnoreWhilePlaying, for example, the first take completes and both later
            // triggers are ignored, which gives "whole ignored ignored".
            var outcomes = new List<string>();
            foreach (var trigger in triggers)
                outcomes.Add(trigger.Disposition == TriggerDisposition.IgnoredWhilePlaying ? "ignored"
                    : (await trigger.Operation!.Completion.WaitAsync(StudioRoute.Patience)).Stage == PlaybackStage.Completed ? "whole" : "cut");
            // The policy sits on both sides, so a failing row names the policy that broke it.
            Assert.Equal((policy, expected), (policy, string.Join(" ", outcomes)));
            // Each take heard whole must leave exactly one natural recording, so cut takes must
            // leave none.
            Assert.Equal(outcomes.Count(o => o == "whole"), route.Host.Recordings(StudioRoute.Microphone).Count(r => r.Natural));

            // Retirement of every started operation is awaited, not just its completion, before
            // the final trigger is checked for admission.
            foreach (var trigger in triggers.Where(t => t.Operation is not null))
                await trigger.Operation!.Retirement.WaitAsync(StudioRoute.Patience);
            Assert.Equal(TriggerDisposition.Admitted, session.TriggerSlot(horn).Disposition);
        }
    }
}
