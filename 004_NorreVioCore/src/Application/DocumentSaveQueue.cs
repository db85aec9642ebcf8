/*
 * Sends successive document snapshots, and finally a delete, through one background worker, and
 * publishes a Durability snapshot after each transition. Enqueuing replaces the newest waiting
 * item unless it is a barrier, so only the latest non-barrier snapshot waits behind barriers; a
 * replaced item releases its held resources and is acknowledged Superseded. DrainAsync takes an
 * item under the shared gate, runs the save or delete outside it, then records the outcome under
 * the gate again. A delete request rejects everything pending, refuses later enqueues and ends the
 * worker after a single delete attempt.
 */
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

internal sealed class DocumentSaveQueue<T>
{
    private readonly object gate;
    private readonly Guid? profileId;
    private readonly Func<T, Task<DocumentWrite>> save;
    private readonly Func<Task<DocumentWrite>> delete;
    private readonly Action<Durability> publish;
    private readonly Func<T, IDisposable[]>? hold;
    private readonly LinkedList<Item> pending = new();
    /// <summary>
    /// DrainAsync resets this to a completed task just before leaving its loop, so the next
    /// EnsureWorker call starts a fresh drain.
    /// </summary>
    private Task worker = Task.CompletedTask;
    /// <summary>
    /// current is the newest enqueued revision; persisted is the last committed one; running is the
    /// revision in flight, or null; errorRevision is the revision whose write last failed.
    /// </summary>
    private long current;
    private long persisted;
    private long? running;
    private long? errorRevision;
    private string? error;
    /// <summary>Detail of the shared governed attachment cleanup, published independently of entity save status.</summary>
    private string? cleanupDetail;
    /// <summary>Presentation of an entity failure; its Detail remains the exact transport detail.</summary>
    private PresentationText? errorText;
    /// <summary>Typed presentation of the independently governed attachment cleanup.</summary>
    private PresentationText? cleanupText;
    private CommitOutcome? lastOutcome;
    private bool deleteRequested;
    private bool deleted;
    private Task deletePrerequisite = Task.CompletedTask;

    public DocumentSaveQueue(object gate, Guid? profileId, Func<T, Task<DocumentWrite>> save,
        Func<Task<DocumentWrite>> delete, Action<Durability> publish, Func<T, IDisposable[]>? retain = null)
    {
        this.gate = gate; this.profileId = profileId; this.save = save; this.delete = delete;
        this.publish = publish; hold = retain;
    }

    public Durability State
    {
        get
        {
            // Deleted takes precedence once a delete has committed. Otherwise the state is Saving
            // while an item runs, items wait, or a requested delete's worker has not finished, and
            // Clean or Failed by whether an error remains.
            SaveState state = deleted ? SaveState.Deleted
                : running is null && pending.Count == 0 && (!deleteRequested || worker.IsCompleted) ? (error is null ? SaveState.Clean : SaveState.Failed)
                : SaveState.Saving;
            Durability durability = new(profileId, current, persisted, running, pending.Last?.Value.Revision,
                errorRevision, error, state, lastOutcome) { CleanupDetail = cleanupDetail };
            return DurabilityPresentation.Attach(durability, errorText, cleanupText);
        }
    }

    /// <summary>Records a profile revision restored by an adapter before this queue is constructed.</summary>
    public void Loaded(long revision, string? detail = null)
    {
        current = persisted = revision;
        cleanupDetail = detail;
        cleanupText = null;
    }

    /// <summary>Accepts a surfaced external revision after the coordinator has reloaded and reprojected its state.</summary>
    public void ConfirmResolved(long revision)
    {
        // A running save would later overwrite persisted with its own older revision, so the queue
        // must be fully drained and not deleting.
        if (!worker.IsCompleted || pending.Count != 0 || deleteRequested)
        {
            throw new InvalidOperationException("Only a drained document can accept an explicit conflict resolution.");
        }
        current = persisted = revision;
        error = null;
        errorRevision = null;
        errorText = null;
        lastOutcome = CommitOutcome.Committed;
    }

    public void Enqueue(long revision, T snapshot) => Insert(revision, snapshot, barrier: false, null);

    public Task<DocumentSaveAcknowledgement> EnqueueAcknowledged(
        long revision,
        T snapshot,
        bool barrier = false,
        Func<Task<DocumentWrite>>? operation = null)
    {
        TaskCompletionSource<DocumentSaveAcknowledgement> acknowledgement = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Insert(revision, snapshot, barrier, acknowledgement, operation);
        return acknowledgement.Task;
    }

    private void Insert(
        long revision,
        T snapshot,
        bool barrier,
        TaskCompletionSource<DocumentSaveAcknowledgement>? acknowledgement,
        Func<Task<DocumentWrite>>? operation = null)
    {
        if (deleteRequested) { throw new InvalidOperationException("Deleted document cannot be saved."); }
        // Resources are acquired before the slot is chosen and stay with the item until it is
        // superseded, rejected, or has run.
        IDisposable[] held = hold?.Invoke(snapshot) ?? [];
        // Example: with pending [5 barrier, 6], enqueuing 7 drops 6 as Superseded, leaving [5
        // barrier, 7]; a barrier at the end is never replaced.
        if (pending.Last?.Value is { Barrier: false } latest)
        {
            Release(latest, SaveAcknowledgementStatus.Superseded);
            pending.RemoveLast();
        }
        current = revision;
        pending.AddLast(new Item(revision, snapshot, held, barrier, acknowledgement, operation));
        EnsureWorker();
    }

    public void Delete(Task? prerequisite = null)
    {
        if (deleteRequested) { return; }   // retains the first operation and its prerequisite exactly once
        deleteRequested = true;
        deletePrerequisite = prerequisite ?? Task.CompletedTask;
        // Waiting saves are acknowledged Rejected and their held resources disposed, so the delete
        // is the only remaining work.
        foreach (Item abandoned in pending) { Release(abandoned, SaveAcknowledgementStatus.Rejected); }
        pending.Clear();
        EnsureWorker();
    }

    private static void Release(Item item, SaveAcknowledgementStatus status)
    {
        foreach (IDisposable held in item.Held) { held.Dispose(); }
        item.Acknowledgement?.TrySetResult(new DocumentSaveAcknowledgement(item.Revision, status, null));
    }

    private void EnsureWorker() { if (worker.IsCompleted) { worker = Task.Run(DrainAsync); } }

    private async Task DrainAsync()
    {
        while (true)
        {
            DocumentWrite result;
            bool invoked = false;
            Item? item;
            bool removing;
            lock (gate)
            {
                item = pending.First?.Value;
                if (item is not null) { pending.RemoveFirst(); }
                // In delete mode the queue was cleared and Insert refuses new items, so the delete
                // runs against the newest revision, current.
                removing = deleteRequested;
                // With an empty queue and no delete requested, the worker marks itself finished
                // and stops.
                if (!removing && item is null) { worker = Task.CompletedTask; break; }
                running = removing ? current : item!.Revision;
                publish.Invoke(State);
            }
            try
            {
                // If the prerequisite throws, invoked is still false, so the failure is reported
                // Rejected instead of EffectUnknown.
                if (removing) { await deletePrerequisite.ConfigureAwait(false); }
                invoked = true;
                result = removing ? await delete().ConfigureAwait(false)
                    : item!.Save is { } specificSave ? await specificSave().ConfigureAwait(false)
                    : await save(item.Snapshot).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A thrown save is always Rejected; only a delete whose call actually began
                // becomes EffectUnknown.
                result = PortabilityResultPresentation.Document(
                    new DocumentWrite(removing && invoked ? CommitOutcome.EffectUnknown : CommitOutcome.Rejected, exception.Message),
                    ExceptionPresentation.For(exception));
            }
            finally { if (item is not null) { foreach (IDisposable held in item.Held) { held.Dispose(); } } }

            lock (gate)
            {
                lastOutcome = result.Outcome;
                if (result.Outcome == CommitOutcome.Committed)
                {
                    // Attachment cleanup is an independent terminal signal and never
                    // rewrites the already durable entity revision.
                    cleanupDetail = result.Detail;
                    // Cleanup detail comes from each committed result, whether it came from a save
                    // or a delete.
                    cleanupText = PortabilityResultPresentation.For(result);
                    if (removing) { deleted = true; }
                    else { persisted = item!.Revision; }
                    // Example: a failure recorded at revision 4 is cleared when revision 6
                    // commits; with errorRevision null the comparison is false and nothing
                    // changes.
                    if (errorRevision <= running) { error = null; errorRevision = null; errorText = null; }
                }
                else
                {
                    // A result without detail stores the outcome name, so error is non-null after
                    // every failure and State reports Failed.
                    error = result.Detail ?? result.Outcome.ToString();
                    errorRevision = running;
                    errorText = PortabilityResultPresentation.For(result);
                }
                running = null;
                // Completed carries the full result, so a waiting caller learns of a failed write
                // through the outcome rather than an exception.
                item?.Acknowledgement?.TrySetResult(new DocumentSaveAcknowledgement(item.Revision, SaveAcknowledgementStatus.Completed, result));
                // One delete attempt ends the loop whatever its outcome; after a failure deleted
                // stays false but deleteRequested keeps refusing saves.
                if (removing)
                {
                    worker = Task.CompletedTask;
                    publish.Invoke(State);
                    break;
                }
                publish.Invoke(State);
            }
        }
    }

    /// <summary>
    /// Returns the worker running at the time of the call; a later EnsureWorker may replace it with
    /// a new drain.
    /// </summary>
    public Task Join() => worker;

    /// <summary>
    /// Save, when present, replaces the queue's default save delegate for this one item.
    /// </summary>
    private sealed record Item(
        long Revision,
        T Snapshot,
        IDisposable[] Held,
        bool Barrier,
        TaskCompletionSource<DocumentSaveAcknowledgement>? Acknowledgement,
        Func<Task<DocumentWrite>>? Save);
}
