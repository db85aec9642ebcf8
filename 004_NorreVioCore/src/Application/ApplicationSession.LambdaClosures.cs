/*
 * Closure classes whose fields carry captured values and whose methods are passed as delegates in
 * profile editing, transfers, reordering, waveform inspection and playback bookkeeping.
 * LambdaCache holds stateless selectors and predicates, and the other classes are created empty
 * with public fields that must be assigned before their methods run.
 * SelectionRemovalClosure.Remove does the main work here: it deletes the selected members from one
 * collection of a profile, picks a page to move to when the edited page goes, and commits the
 * result.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private sealed partial class LambdaCache
    {
        /// <summary>
        /// Returns the dictionary's live Values view rather than a copy.
        /// </summary>
        internal IEnumerable<System.IDisposable> PlaybackReservationValues(System.Collections.Generic.Dictionary<System.ValueTuple<System.Guid, NorreVio.Core.Domain.AssetReference>, System.IDisposable> p) { return p.Values; }

        /// <summary>
        /// Checks IsCompletedSuccessfully before reading Result, so unfinished or faulted tasks
        /// give false instead of blocking or throwing.
        /// </summary>
        internal bool HasCleanupError(System.Threading.Tasks.Task<NorreVio.Core.Contracts.PlaybackResult> t) { return t.IsCompletedSuccessfully && t.Result.CleanupError != null; }

        /// <summary>
        /// Reads Result with no state check, so it must only be given tasks that passed
        /// HasCleanupError.
        /// </summary>
        internal string? CleanupError(System.Threading.Tasks.Task<NorreVio.Core.Contracts.PlaybackResult> t) { return t.Result.CleanupError; }

        /// <summary>
        /// Uses the same guard; IsOutputOnlyCleanup decides which results count.
        /// </summary>
        internal bool HasOutputOnlyCleanup(System.Threading.Tasks.Task<NorreVio.Core.Contracts.PlaybackResult> t) { return t.IsCompletedSuccessfully && ApplicationSession.IsOutputOnlyCleanup(t.Result); }

        /// <summary>
        /// Reads the same CleanupError field as CleanupError above, with no state check.
        /// </summary>
        internal string? OutputCleanupError(System.Threading.Tasks.Task<NorreVio.Core.Contracts.PlaybackResult> t) { return t.Result.CleanupError; }

        internal bool HasRecordingFailure(System.Threading.Tasks.Task<RecordingResult> t) { return t.IsCompletedSuccessfully && t.Result.TechnicalFailure != null; }

        /// <summary>
        /// Reads Result with no state check, so it must only be given tasks that passed
        /// HasRecordingFailure.
        /// </summary>
        internal string RecordingFailureText(System.Threading.Tasks.Task<RecordingResult> t) { return $"Recording {t.Result.State.OperationId}: {t.Result.TechnicalFailure}"; }

        /// <summary>
        /// IsCompleted is also true for faulted and cancelled tasks, so only a retirement that has
        /// not finished at all counts as pending.
        /// </summary>
        internal bool IsRetirementPending(NorreVio.Core.Contracts.IAudioOperation o) { return !o.Retirement.IsCompleted; }

        internal NorreVio.Core.Contracts.Durability QueueDurability(DocumentSaveQueue<ApplicationSession.ProfileSaveSnapshot> s) { return s.State; }

        /// <summary>
        /// Returns true for the Clean and Deleted states, the same test as IsNotPersisted.
        /// </summary>
        internal bool IsUnsavedOrDeleted(NorreVio.Core.Contracts.Durability d)
        {
            var state = d.State;
            return state == SaveState.Clean || state == SaveState.Deleted;
        }

        /// <summary>
        /// Only these three load statuses are accepted; any other status returns false.
        /// </summary>
        internal bool IsLoadable(NorreVio.Core.Contracts.CatalogEntry e)
        {
            var status = e.Status;
            return status == LoadStatus.Loaded || status == LoadStatus.MigrationPending || status == LoadStatus.CommittedCleanupPendingOrRepair;
        }

        internal Guid AudioOperationId(NorreVio.Core.Contracts.IAudioOperation o) { return o.Id; }

        /// <summary>
        /// Keys a monitoring operation by the playback id in its state, not by an id of its own.
        /// </summary>
        internal Guid MonitoringPlaybackId(NorreVio.Core.Contracts.IGameplayMonitoringOperation o) { return o.State.PlaybackId; }

        internal bool IsNotPersisted(NorreVio.Core.Contracts.Durability d)
        {
            var state = d.State;
            return state == SaveState.Clean || state == SaveState.Deleted;
        }

        internal bool IsWarning(NorreVio.Core.Contracts.ImportDiagnostic d) { return d.Severity == ImportSeverity.Warning; }

        internal bool IsWarningDiagnostic(NorreVio.Core.Contracts.ImportDiagnostic d) { return d.Severity == ImportSeverity.Warning; }

        /// <summary>
        /// The state must be a CancellationTokenSource, otherwise the cast throws.
        /// </summary>
        internal void CancelSource(object state) { ((System.Threading.CancellationTokenSource)state).Cancel(); }

        /// <summary>
        /// Casts the slot's Variants to a sequence of variant documents.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<NorreVio.Core.Domain.VariantDocument> SlotVariants(System.ValueTuple<NorreVio.Core.Domain.SlotLocation, NorreVio.Core.Domain.SlotDocument> s) { return (System.Collections.Generic.IEnumerable<NorreVio.Core.Domain.VariantDocument>)s.Item2.Variants; }

        internal NorreVio.Core.Domain.AssetReference VariantAsset(NorreVio.Core.Domain.VariantDocument v) { return v.Asset; }

        internal System.Collections.Generic.IEnumerable<NorreVio.Core.Domain.VariantDocument> SlotVariantsForRelease(System.ValueTuple<NorreVio.Core.Domain.SlotLocation, NorreVio.Core.Domain.SlotDocument> s) { return (System.Collections.Generic.IEnumerable<NorreVio.Core.Domain.VariantDocument>)s.Item2.Variants; }

        internal NorreVio.Core.Domain.AssetReference VariantAssetForRelease(NorreVio.Core.Domain.VariantDocument v) { return v.Asset; }

        internal NorreVio.Core.Domain.AssetReference OldAsset(ApplicationSession.ConversionCandidate r) { return r.Old; }

        internal NorreVio.Core.Domain.AssetReference CopiedAsset(ApplicationSession.ConversionCandidate r) { return r.Copied; }

        internal System.Collections.Generic.IEnumerable<NorreVio.Core.Domain.VariantDocument> SlotVariantsForCopy(System.ValueTuple<NorreVio.Core.Domain.SlotLocation, NorreVio.Core.Domain.SlotDocument> s) { return (System.Collections.Generic.IEnumerable<NorreVio.Core.Domain.VariantDocument>)s.Item2.Variants; }

        internal string? OperationDiagnostic(NorreVio.Core.Contracts.GameplayOperationPresentation o) { return o.Diagnostic; }

        internal string ProfileName(System.ValueTuple<NorreVio.Core.Domain.ProfileDocument, string?> p) { return p.Item1.Name; }

        internal Guid ProfileId(System.ValueTuple<NorreVio.Core.Domain.ProfileDocument, string?> p) { return p.Item1.Id; }

        /// <summary>
        /// The third argument is true exactly when the profile's string is null. The string itself
        /// is passed through as the fourth argument.
        /// </summary>
        internal NorreVio.Core.Contracts.OverlayProfileChoice ProfileChoice(System.ValueTuple<NorreVio.Core.Domain.ProfileDocument, string?> p) { return new NorreVio.Core.Contracts.OverlayProfileChoice(p.Item1.Id, p.Item1.Name, p.Item2 is null, p.Item2); }

        internal System.Collections.Generic.IEnumerable<NorreVio.Core.Domain.VariantDocument> SlotVariantsForImport(System.ValueTuple<NorreVio.Core.Domain.SlotLocation, NorreVio.Core.Domain.SlotDocument> s) { return (System.Collections.Generic.IEnumerable<NorreVio.Core.Domain.VariantDocument>)s.Item2.Variants; }

        /// <summary>
        /// Returns false for every document.
        /// </summary>
        internal bool NeverSelected(NorreVio.Core.Domain.Profile7Document a) { return false; }

        internal NorreVio.Core.Domain.AssetReference AssetOf(System.ValueTuple<System.Guid, NorreVio.Core.Domain.AssetReference> a) { return a.Item2; }

        internal bool IsBlocking(NorreVio.Core.Contracts.ImportDiagnostic d) { return d.Severity == ImportSeverity.Blocking; }

        /// <summary>
        /// Watcher, runner and failure maps all store tasks as keys with a profile id as value.
        /// Each of these three selectors returns the task.
        /// </summary>
        internal System.Threading.Tasks.Task WatcherTask(System.Collections.Generic.KeyValuePair<System.Threading.Tasks.Task, System.Guid> p) { return p.Key; }

        internal System.Threading.Tasks.Task RunnerTask(System.Collections.Generic.KeyValuePair<System.Threading.Tasks.Task, System.Guid> p) { return p.Key; }

        internal System.Threading.Tasks.Task FailureTask(System.Collections.Generic.KeyValuePair<System.Threading.Tasks.Task, System.Guid> p) { return p.Key; }

        internal bool IsRunning(System.Threading.Tasks.Task t) { return !t.IsCompleted; }

        /// <summary>
        /// Wraps the slot with a null second argument.
        /// </summary>
        internal NorreVio.Core.Domain.IndependentSlotDocument ToIndependentSlot(NorreVio.Core.Domain.SlotDocument s) { return new NorreVio.Core.Domain.IndependentSlotDocument(s, null); }

        internal System.Guid VariantId(NorreVio.Core.Domain.VariantDocument v) { return v.Id; }

        internal System.Guid VariantIdForOrder(NorreVio.Core.Domain.VariantDocument v) { return v.Id; }

        internal System.Guid PageId(NorreVio.Core.Domain.PageDocument p) { return p.Id; }

        internal System.Guid SlotId(NorreVio.Core.Domain.SlotDocument s) { return s.Id; }

        internal System.Guid IndependentSlotId(NorreVio.Core.Domain.IndependentSlotDocument s) { return s.Slot.Id; }

        internal System.Guid VariantIdForTransfer(NorreVio.Core.Domain.VariantDocument v) { return v.Id; }
    }

    private sealed class SettingsSaveClosure
    {
        public ApplicationSession session = null!;
        public System.Threading.CancellationToken cancellation;
        public NorreVio.Core.Domain.ApplicationSettings next = null!;

        public SettingsSaveClosure()
        {
        }

        /// <summary>
        /// Passes the captured token through, so the save can be cancelled.
        /// </summary>
        internal System.Threading.Tasks.Task<NorreVio.Core.Contracts.DocumentWrite> Save() { return session.SaveSettingsSnapshotAsync(next, cancellation); }
    }

    private sealed class UncancellableSettingsSaveClosure
    {
        public ApplicationSession session = null!;
        public NorreVio.Core.Domain.ApplicationSettings next = null!;

        public UncancellableSettingsSaveClosure()
        {
        }

        /// <summary>
        /// Passes a default token, so the save cannot be cancelled through this closure.
        /// </summary>
        internal System.Threading.Tasks.Task<NorreVio.Core.Contracts.DocumentWrite> Save() { return session.SaveSettingsSnapshotAsync(next, default); }
    }

    private sealed class PageIdClosure
    {
        public System.Guid pageId;

        public PageIdClosure()
        {
        }

        internal bool Matches(NorreVio.Core.Domain.PageDocument p) { return p.Id == pageId; }
    }

    private sealed class SelectionRemovalClosure
    {
        public ApplicationSession session = null!;
        public WorkspaceSelectionIntent intent;
        public System.Func<NorreVio.Core.Domain.PageDocument, bool>? pageMatch;

        public SelectionRemovalClosure()
        {
        }

        /// <summary>
        /// Looks up the profile by the workspace's profile id and checks the selection is current
        /// before anything is removed. Builds the updated profile for the collection kind, commits
        /// it, and always returns null.
        /// </summary>
        internal System.Nullable<System.Guid> Remove()
        {
            var extra = new RemovedSelectionClosure();
            var document = session.profiles[intent.Context.Workspace.ProfileId];
            session.RequireSelectionCurrent(document, intent);
            extra.removed = intent.Selected.ToHashSet();
            System.Nullable<System.Guid> checkpoint = null;
            System.Nullable<System.Guid> requestedPage = null;
            NorreVio.Core.Domain.ProfileDocument updated;
            var currentPage = new CurrentPageClosure();
            switch (intent.Collection.Kind)
            {
                case NorreVio.Core.Application.ReorderCollectionKind.Pages:
                    // The checkpoint is the edited page if it is being removed, and otherwise the
                    // first selected member.
                    if (session.editingProfile == document.Id && session.editingPage is { } current && extra.removed.Contains(current))
                        checkpoint = current;
                    else
                        checkpoint = intent.Selected[0];
                    if (session.editingProfile == document.Id && session.editingPage is { } editedPage)
                    {
                        currentPage.current = editedPage;
                        // The next page is the first kept page after the removed one, else the
                        // last kept page before it, else null. Example: pages A, B, C, D, editing
                        // B and removing B and C: the search starts at index 2, skips C and picks
                        // D. Removing C and D while editing D finds nothing after it, so B is
                        // chosen.
                        if (extra.removed.Contains(currentPage.current))
                        {
                            var removedIndex = ArraySearch.FindIndex<NorreVio.Core.Domain.PageDocument>(document.Pages, currentPage.IsCurrent);
                            var following = document.Pages.Skip(removedIndex + 1).FirstOrDefault(extra.IsKeptPage);
                            if (following is null)
                                requestedPage = (document.Pages.Take(removedIndex).LastOrDefault(extra.IsKeptPageBefore) is { } preceding ? preceding.Id : null);
                            else
                                requestedPage = following.Id;
                        }
                    }
                    updated = document with { Pages = document.Pages.RemoveAll(extra.IsRemovedPage) };
                    break;
                case NorreVio.Core.Application.ReorderCollectionKind.PageSlots:
                    // ??= builds the page predicate once and reuses it on later calls.
                    var pageIndex = ArraySearch.FindIndex<NorreVio.Core.Domain.PageDocument>(document.Pages, pageMatch ??= IsSelectedPage);
                    var page = document.Pages[pageIndex];
                    updated = document with { Pages = document.Pages.SetItem(pageIndex, page with { Slots = page.Slots.RemoveAll(extra.IsRemovedSlot) }) };
                    break;
                case NorreVio.Core.Application.ReorderCollectionKind.IndependentSlots:
                    updated = document with { IndependentSlots = document.IndependentSlots.RemoveAll(extra.IsRemovedIndependentSlot) };
                    break;
                case NorreVio.Core.Application.ReorderCollectionKind.Variants:
                    var slot = NorreVio.Core.Domain.SlotOwnership.ResolveSlot(document, intent.Collection.Slot);
                    // The variants are removed from the resolved slot, and ProfileWithSlot puts
                    // the slot back into the profile.
                    updated = ApplicationSession.ProfileWithSlot(document, intent.Collection.Slot, slot with { Variants = slot.Variants.RemoveAll(extra.IsRemovedVariant) });
                    break;
                default:
                    // Any other collection kind throws instead of committing.
                    throw ApplicationSession.MoveArgument("OwnerMismatch", "The collection kind and exact owner do not match. Transfers between owners are not supported.");
            }
            // The checkpoint and requested page found above are passed on, and the other two
            // arguments are null.
            session.CommitCore(updated, checkpoint, null, null, requestedPage);
            return null;
        }

        internal bool IsSelectedPage(NorreVio.Core.Domain.PageDocument p) { return p.Id == intent.Collection.PageId; }
    }

    private sealed class RemovedSelectionClosure
    {
        /// <summary>
        /// One set of Guids feeds every predicate below, whatever the collection kind.
        /// </summary>
        public HashSet<Guid> removed = null!;

        public RemovedSelectionClosure()
        {
        }

        internal bool IsKeptPage(NorreVio.Core.Domain.PageDocument p) { return !removed.Contains(p.Id); }

        internal bool IsKeptPageBefore(NorreVio.Core.Domain.PageDocument p) { return !removed.Contains(p.Id); }

        internal bool IsRemovedPage(NorreVio.Core.Domain.PageDocument p) { return removed.Contains(p.Id); }

        internal bool IsRemovedSlot(NorreVio.Core.Domain.SlotDocument s) { return removed.Contains(s.Id); }

        internal bool IsRemovedIndependentSlot(NorreVio.Core.Domain.IndependentSlotDocument s) { return removed.Contains(s.Slot.Id); }

        internal bool IsRemovedVariant(NorreVio.Core.Domain.VariantDocument v) { return removed.Contains(v.Id); }
    }

    private sealed class CurrentPageClosure
    {
        public Guid current;

        public CurrentPageClosure()
        {
        }

        internal bool IsCurrent(NorreVio.Core.Domain.PageDocument p) { return p.Id == current; }
    }

    private sealed class SelectionReorderClosure
    {
        public ReorderIntent reorder = null!;
        public HashSet<Guid> selected = null!;

        public SelectionReorderClosure()
        {
        }

        /// <summary>
        /// Reads the session from the frame passed by reference, and keeps the presentation reason
        /// alongside the canonical text in the result.
        /// </summary>
        internal ReorderResult Respond(ReorderDisposition disposition, PresentationText reason, [System.Runtime.InteropServices.Optional] long? accepted, ref SelectionReorderFrame a) { return WorkspaceMovePresentation.Attach(a.session.ReorderResponse(reorder, disposition, reason.Canonical, accepted), reason); }

        internal bool IsUnselected(System.Guid m) { return !selected.Contains(m); }
    }

    private sealed class SlotTransferClosure
    {
        public ApplicationSession session = null!;
        public WorkspaceSelectionIntent intent;
        public NorreVio.Core.Application.ReorderCollection destination;

        public SlotTransferClosure()
        {
        }

        internal bool IsSourcePage(NorreVio.Core.Domain.PageDocument p) { return p.Id == intent.Collection.PageId; }

        internal bool IsDestinationPage(NorreVio.Core.Domain.PageDocument p) { return p.Id == destination.PageId; }
    }

    private sealed class SlotTransferResponseClosure
    {
        public System.Guid id;
        public SlotTransferIntent summary = null!;
        public NorreVio.Core.Domain.ProfileDocument profile = null!;
        public ApplicationSession.SlotTransferClosure transfer = null!;

        public SlotTransferResponseClosure()
        {
        }

        internal SlotTransferResult Respond(ReorderDisposition disposition, PresentationText reason, long? accepted = null)
        {
            ApplicationSession.SlotTransferFrame a;
            a.state = transfer.session.GetProfileState(id);
            // The profile state is read fresh when the response is built, so the source and
            // destination members and the durability data show the profile as it is at that
            // moment.
            return WorkspaceMovePresentation.Attach(new SlotTransferResult(transfer.intent.RequestId, disposition, reason.Canonical, summary, ApplicationSession.SlotTransferMembers(transfer.intent.Collection, ref a), ApplicationSession.SlotTransferMembers(transfer.destination, ref a), a.state, new ReorderDurability(transfer.intent.RequestId, accepted, a.state.Save, a.state.Durable?.Content.Revision, a.state.DurableSha256)), reason);
        }

        /// <summary>
        /// Looks the slot up in the captured profile and throws TransferSlotGone when the captured
        /// source no longer holds it.
        /// </summary>
        internal NorreVio.Core.Domain.SlotDocument ResolveSourceSlot(System.Guid s) { return NorreVio.Core.Domain.SlotOwnership.FindSlot(profile, ApplicationSession.TransferTarget(transfer.intent.Collection, s)) ?? throw ApplicationSession.MoveInvalidOperation("TransferSlotGone", "The Slot no longer belongs to the captured source."); }
    }

    private sealed class MovingSlotsClosure
    {
        public HashSet<System.Guid> moving = null!;

        public MovingSlotsClosure()
        {
        }

        internal bool IsMovingSlot(NorreVio.Core.Domain.SlotDocument s) { return moving.Contains(s.Id); }

        internal bool IsMovingIndependentSlot(NorreVio.Core.Domain.IndependentSlotDocument s) { return moving.Contains(s.Slot.Id); }
    }

    private sealed class VariantReorderClosure
    {
        public ReorderIntent reorder = null!;
        public NorreVio.Core.Domain.SlotDocument sourceSlot = null!;

        public VariantReorderClosure()
        {
        }

        internal ReorderResult Respond(ReorderDisposition disposition, PresentationText reason, [System.Runtime.InteropServices.Optional] long? accepted, ref VariantReorderFrame a) { return WorkspaceMovePresentation.Attach(a.session.ReorderResponse(reorder, disposition, reason.Canonical, accepted), reason); }

        /// <summary>
        /// Single throws when no variant or more than one variant has the id.
        /// </summary>
        internal NorreVio.Core.Domain.VariantDocument FindVariant(System.Guid v) { return sourceSlot.Variants.Single((NorreVio.Core.Domain.VariantDocument x) => { return x.Id == v; }); }
    }

    private sealed class MovingVariantsClosure
    {
        public HashSet<System.Guid> moving = null!;

        public MovingVariantsClosure()
        {
        }

        internal bool IsMovingVariant(NorreVio.Core.Domain.VariantDocument v) { return moving.Contains(v.Id); }
    }

    private sealed class OrderClosure
    {
        public ImmutableArray<Guid> order;
        public ReorderCollection collection;

        public OrderClosure()
        {
        }

        /// <summary>
        /// The output follows the order, and items whose ids are not in it are dropped. Each id
        /// must match exactly one item, or Single throws. Example: items [a, b, c] with order [c,
        /// a] gives [c, a].
        /// </summary>
        internal ImmutableArray<T> Reorder<T>(ImmutableArray<T> items, Func<T, Guid> id) { return order.Select((Guid member) => { return items.Single((T item) => { return id(item) == member; }); }).ToImmutableArray(); }

        internal bool IsCollectionPage(NorreVio.Core.Domain.PageDocument p) { return p.Id == collection.PageId; }
    }

    private sealed class TransferResultClosure
    {
        public ApplicationSession session = null!;
        public SlotTransferIntent intent;

        public TransferResultClosure()
        {
        }

        internal SlotTransferResult Respond(ReorderDisposition disposition, PresentationText reason, long? accepted = null)
        {
            ApplicationSession.TransferResultFrame a;
            // Reads the profile state by the workspace's profile id when the response is built.
            a.state = session.GetProfileState(intent.Context.Workspace.ProfileId);
            return WorkspaceMovePresentation.Attach(new SlotTransferResult(intent.RequestId, disposition, reason.Canonical, intent, ApplicationSession.TransferResultMembers(intent.Source, ref a), ApplicationSession.TransferResultMembers(intent.Destination, ref a), a.state, new ReorderDurability(intent.RequestId, accepted, a.state.Save, a.state.Durable?.Content.Revision, a.state.DurableSha256)), reason);
        }

        internal bool IsDestinationPage(NorreVio.Core.Domain.PageDocument p) { return p.Id == intent.Destination.PageId; }
    }

    private sealed class SourcePageClosure
    {
        public NorreVio.Core.Domain.PageLocalLocation from;

        public SourcePageClosure()
        {
        }

        internal bool IsSourcePage(NorreVio.Core.Domain.PageDocument p) { return p.Id == from.PageId; }
    }

    private sealed class VariantClosure
    {
        public System.Guid variantId;
        public NorreVio.Core.Domain.AssetReference? expectedAsset;

        public VariantClosure()
        {
        }

        internal bool Matches(NorreVio.Core.Domain.VariantDocument v) { return v.Id == variantId; }
    }

    private sealed class WaveformInspectionClosure
    {
        public NorreVio.Core.Contracts.IAudioWaveform inspector = null!;
        public System.Threading.CancellationTokenSource linked = null!;
        public System.IDisposable[] held = null!;
        public ApplicationSession.VariantClosure variant = null!;

        public WaveformInspectionClosure()
        {
        }

        /// <summary>
        /// The finally block disposes the linked source and releases the held assets whether the
        /// inspection succeeds, fails or is cancelled.
        /// </summary>
        internal async System.Threading.Tasks.Task<NorreVio.Core.Contracts.AudioWaveform> InspectAsync()
        {
            try
            {
                return await inspector.InspectWaveformAsync(variant.expectedAsset, linked.Token).ConfigureAwait(false);
            }
            finally
            {
                linked.Dispose();
                ApplicationSession.ReleaseAssets(held);
            }
        }
    }

    /// <summary>
    /// Holds a profile id for the predicates that pick that profile's watchers, runners, failures,
    /// tasks and playback operations.
    /// </summary>
    private sealed class ProfileClosure
    {
        public ApplicationSession session = null!;
        public Guid id;
        public Func<KeyValuePair<Task, Guid>, bool> watcherMatch = null!;

        public ProfileClosure()
        {
        }

        internal bool IsProfileWatcher(System.Collections.Generic.KeyValuePair<System.Threading.Tasks.Task, System.Guid> w) { return w.Value == id; }

        /// <summary>
        /// Looks the operation's profile up in playbackProfiles and compares it with the captured
        /// id.
        /// </summary>
        internal bool IsProfilePlayback(NorreVio.Core.Contracts.IAudioOperation o) { return session.playbackProfiles.GetValueOrDefault(o) == id; }

        internal bool IsProfileRunner(System.Collections.Generic.KeyValuePair<System.Threading.Tasks.Task, System.Guid> w) { return w.Value == id; }

        internal bool IsProfileFailure(System.Collections.Generic.KeyValuePair<System.Threading.Tasks.Task, System.Guid> w) { return w.Value == id; }

        internal bool IsProfileTask(System.Collections.Generic.KeyValuePair<System.Threading.Tasks.Task, System.Guid> w) { return w.Value == id; }
    }

    private sealed class ProfileDeletionClosure
    {
        /// <summary>
        /// Only carries data captured for a profile deletion; it has no methods.
        /// </summary>
        public bool active;
        public NorreVio.Core.Application.ProfileTransitionClaim? deletionClaim;
        public RestorationContextToken? capturedContext;
        public ProfileDocument capturedWorking = null!;
        public ProfileDocument capturedEffective = null!;
        public ApplicationSession.ProfileClosure profile = null!;

        public ProfileDeletionClosure()
        {
        }
    }

    private sealed partial class ReadyClosure
    {
        public ApplicationSession.ProfileDeletionClosure deletion = null!;
        public System.Threading.Tasks.TaskCompletionSource ready = null!;

        public ReadyClosure()
        {
        }
    }
}
