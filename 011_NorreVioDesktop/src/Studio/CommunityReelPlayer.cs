using System.Collections.Immutable;
using NorreVio.Audio;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;

// Sequential playback down a Profile viewer reel: one sound at a time, an
// explicit stop, and a single local output selection.
//
// A second Play supersedes the first rather than overlapping it: the run that
// is playing is stopped, and awaited, before a new one starts.
internal sealed class CommunityReelPlayer : IAsyncDisposable
{
    private readonly IAudioPreview audio;
    private readonly Func<(float Volume, LocalOutputPreference Output)> settings;
    private readonly ImmutableArray<CommunityReelEntry> reel;
    private readonly Guid profileId;
    private readonly long revision;

    internal event Action<long, int, PreviewStage>? Changed;
    internal event Action<long>? Finished;

    private readonly object gate = new();
    private IPreviewOperation? current;
    private Task join = Task.CompletedTask;
    private long run;

    internal CommunityReelPlayer(
        IAudioPreview audio, Guid profileId, long revision,
        ImmutableArray<CommunityReelEntry> reel, Func<(float Volume, LocalOutputPreference Output)> settings)
    {
        this.audio = audio;
        this.profileId = profileId;
        this.revision = revision;
        this.reel = reel;
        this.settings = settings;
    }

    internal long CurrentRun => Interlocked.Read(ref run);
    internal int? Playing { get; private set; }

    internal static AudioService CreateAudio(CommunityPreviewRenderer renderer) => new(
        new WaveAssetDecoder(null, null), new CommunityPreviewUnavailableGameplay(), null, null)
    { PreviewRenderer = renderer };

    internal void Play(int from)
    {
        Stop();
        // The sequence number is the run's identity: an event still draining out
        // of a cancelled run must compare unequal and be told to be ignored.
        var mine = ++run;
        join = PlayAsync(from, mine, join);
    }

    private async Task PlayAsync(int from, long mine, Task previous)
    {
        try { await previous.ConfigureAwait(false); } catch (Exception exception) when (exception is not OutOfMemoryException) { }
        var completed = Task.CompletedTask;
        for (var i = from; i < reel.Length && mine == Interlocked.Read(ref run); i++)
        {
            var entry = reel[i];
            var (volume, output) = settings();
            // The user may change their own picks while a community sound is
            // playing; every sound is started with what is asked of it now.
            var request = new PreviewRequest(
                Guid.NewGuid(), profileId, revision, entry.Location, entry.Slot.Id,
                entry.Variant, volume, entry.Processing, output);
            var index = i;
            IPreviewOperation operation;
            lock (gate)
            {
                if (mine != run) break;
                Playing = index;
                operation = current = audio.CreatePreview(request, completed, state =>
                {
                    var changed = Changed;
                    changed?.Invoke(mine, index, state.Stage);
                });
            }
            var result = await operation.Completion.ConfigureAwait(false);
            completed = operation.Completion;
            Changed?.Invoke(mine, index, result.State.Stage);
            // A failed or cancelled sound stops the reel rather than walking the
            // community's picks past whatever just went wrong.
            if (result.State.Stage is PreviewStage.Failed or PreviewStage.Cancelled || index == reel.Length - 1)
            {
                lock (gate) if (mine == run) Playing = null;
                Finished?.Invoke(mine);
                break;
            }
        }
    }

    internal void Stop()
    {
        lock (gate)
        {
            Interlocked.Increment(ref run);
            current?.Cancel(PreviewStage.Cancelled);
            // Stop is the authority over which sound is playing: without this
            // the outgoing run - which normally clears only its own last entry
            // on exit - would leave its pick showing after the reel stopped.
            Playing = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        try { await join.ConfigureAwait(false); } catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }
}
