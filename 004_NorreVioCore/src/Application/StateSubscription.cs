namespace NorreVio.Core.Application;

using System.Threading.Channels;

/// <summary>
/// One consumer of published snapshots. Gameplay and overlay subscribers read
/// from a one-slot, drop-oldest channel and so only ever see the latest
/// publication; the first publication they receive is marked as a seed. All
/// other subscribers receive every publication in order.
/// </summary>
public sealed class StateSubscription : IDisposable
{
    internal readonly Channel<Publication> Channel;
    internal readonly bool GameplayOnly;
    internal readonly bool OverlayOnly;
    // Next publication to deliver carries GameplaySeed; consumed by the first
    // delivery, whether through TryRead or ReadAllAsync.
    private int gameplaySeed;
    private readonly Action<StateSubscription> remove;

    internal StateSubscription(
        Action<StateSubscription> remove,
        bool gameplayOnly = false,
        bool overlayOnly = false)
    {
        this.remove = remove;
        this.GameplayOnly = gameplayOnly;
        this.OverlayOnly = overlayOnly;
        this.gameplaySeed = gameplayOnly || overlayOnly ? 1 : 0;
        this.Channel = gameplayOnly || overlayOnly
            ? System.Threading.Channels.Channel.CreateBounded<Publication>(
                new BoundedChannelOptions(1)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    AllowSynchronousContinuations = false,
                })
            : System.Threading.Channels.Channel.CreateUnbounded<Publication>(
                new UnboundedChannelOptions { AllowSynchronousContinuations = false });
    }

    private Publication Delivered(Publication item) =>
        (this.GameplayOnly || this.OverlayOnly)
        && Interlocked.Exchange(ref this.gameplaySeed, 0) == 1
            ? item with { GameplaySeed = true, OverlaySeed = this.OverlayOnly }
            : item;

    /// <summary>Every publication matching this subscription, ending when the channel completes.</summary>
    public async IAsyncEnumerable<Publication> ReadAllAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation = default)
    {
        await foreach (Publication publication in this.Channel.Reader
            .ReadAllAsync(cancellation).ConfigureAwait(false))
        {
            yield return this.Delivered(publication);
        }
    }

    /// <summary>
    /// Non-blocking, synchronous read of the next publication, if one is available.
    /// </summary>
    public bool TryRead(out Publication publication)
    {
        if (!this.Channel.Reader.TryRead(out publication))
        {
            return false;
        }

        publication = this.Delivered(publication);
        return true;
    }

    public void Dispose()
    {
        this.remove(this);
    }
}
