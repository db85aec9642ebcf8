/*
 * Validates a reorder intent captured from a presented order against the live session state under
 * the gate, then applies it through the per-collection move methods. The checks run in a fixed
 * order: request identity, read-only access, token currency, a complete format 7 or 8 Profile,
 * both revisions, and exact membership and order. After these come destination resolution and
 * pending-edit checks. ReorderMembers derives the ordered id list of one collection and is shared
 * by the intent check, the response presentations and CaptureWorkspaceSelection. ReorderResponse
 * builds every result, attaching the current working and effective orders and a durability
 * snapshot.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Applies one complete scoped move captured from a presented order. The same
    /// mutation and validation path as ordinary authoring is used; durable state,
    /// titles, slot keys, command links and other identity never change.
    /// </summary>
    public ReorderResult ReorderWorkspace(ReorderIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Every check and the mutation run inside one lock, so the state that was validated is the
        // state that is moved.
        lock (gate)
        {
            var profileId = intent.Collection.ProfileId;
            if (intent.RequestId == Guid.Empty || intent.Workspace.ProfileId != profileId)
                return ReorderResponse(intent, ReorderDisposition.Refused,
                    MoveText("Request", "The request must identify one exact Profile and operation."), null);
            // The access refusal applies only when the cached workspace result belongs to this
            // same Profile.
            if (workspaceResult?.ProfileId == profileId
                && workspaceResult.Access is ProfileWorkspaceAccess.ReadOnly8
                    or ProfileWorkspaceAccess.Unsupported
                    or ProfileWorkspaceAccess.RecoveryRequired
                    or ProfileWorkspaceAccess.ReadOnly7)
                return ReorderResponse(intent, ReorderDisposition.ReadOnly,
                    MoveText("ReadOnly", "This Profile has no current editable capability."), null);
            if (closing || !IsWorkspaceCurrent(intent.Workspace))
                return ReorderResponse(intent, ReorderDisposition.Stale,
                    MoveText("StaleCapability", "The captured editing capability is no longer current."), null);
            // A missing Profile, or a complete form that is null or not format 7 or 8, is reported
            // as ReadOnly rather than Stale.
            if (!profiles.TryGetValue(profileId, out var profile)
                || CompleteProfile(profile)?.FormatVersion is not (7 or 8))
                return ReorderResponse(intent, ReorderDisposition.ReadOnly,
                    MoveText("WorkspaceRequired", "A current complete Profile workspace is required."), null);
            // Both the working and the effective revision must equal the captured ones; either
            // differing means the user saw an older order.
            if (profile.Revision != intent.WorkingRevision || effectiveProfiles.GetValueOrDefault(profileId)?.Revision
                != intent.EffectiveRevision)
                return ReorderResponse(intent, ReorderDisposition.Stale,
                    MoveText("ProfileChanged", "The Profile changed after the move was captured. Review the current order and retry."),
                    null);
            ImmutableArray<Guid> members;
            // Ownership failures raised while resolving the collection, such as another Profile, a
            // vanished Page or a mismatched owner, become Refused.
            try { members = ReorderMembers(profile, intent.Collection); }
            catch (ArgumentException refused)
            {
                return ReorderResponse(intent, ReorderDisposition.Refused,
                    NorreVio.Core.Contracts.ExceptionPresentation.For(refused), null);
            }
            // A default array counts as stale, and the sequences must match element by element, so
            // the same ids in another order are also refused.
            if (intent.OrderedMembers.IsDefault || !members.SequenceEqual(intent.OrderedMembers))
                return ReorderResponse(intent, ReorderDisposition.Stale,
                    MoveText("MembersChanged", "The exact collection membership or order changed."), null);
            var from = members.IndexOf(intent.MovingId);
            if (from < 0)
                return ReorderResponse(intent, ReorderDisposition.Stale,
                    MoveText("ItemGone", "The moving item no longer belongs to this collection."), null);
            // Only Before and After carry an anchor; AtStart and AtEnd resolve to null here.
            Guid? destinationId = intent.Destination switch
            {
                ReorderDestination.Before before => before.AnchorId,
                ReorderDestination.After after => after.AnchorId,
                _ => null
            };
            if (destinationId is { } anchor && !members.Contains(anchor))
                return ReorderResponse(intent, ReorderDisposition.Stale,
                    MoveText("DestinationGone", "The destination is no longer a member of this collection."), null);
            if (intent.Destination is not (ReorderDestination.Before or ReorderDestination.After
                    or ReorderDestination.AtStart or ReorderDestination.AtEnd))
                return ReorderResponse(intent, ReorderDisposition.Refused,
                    MoveText("UnknownDestination", "Unknown reorder destination."), null);
            // Placing an item before or after itself leaves it where it is.
            if (destinationId == intent.MovingId)
                return ReorderResponse(intent, ReorderDisposition.NoChange,
                    MoveText("NoChange", "The item already occupies this position."), null);
            // The target index refers to the list with the moving item removed. For members
            // [A,B,C,D], moving B after D gives from 1, withoutMoving [A,C,D], IndexOf(D) 2 plus 1
            // = 3, so the result is [A,C,D,B].
            var withoutMoving = members.RemoveAt(from);
            var to = intent.Destination switch
            {
                ReorderDestination.Before before => withoutMoving.IndexOf(before.AnchorId),
                ReorderDestination.After after => withoutMoving.IndexOf(after.AnchorId) + 1,
                ReorderDestination.AtStart => 0,
                ReorderDestination.AtEnd => withoutMoving.Length,
                _ => throw new InvalidOperationException()
            };
            // For example, moving A before B in [A,B,C] gives from 0, withoutMoving [B,C] and to
            // 0, so nothing moves.
            if (from == to)
                return ReorderResponse(intent, ReorderDisposition.NoChange,
                    MoveText("NoChange", "The item already occupies this position."), null);
            // The order may change only when publication is Accepted, the effective revision
            // equals the working one and the Profile is not marked unavailable. Otherwise the
            // draft is left untouched.
            if (profilePublication.GetValueOrDefault(profileId) is not { Validation: ProfileValidationStatus.Accepted }
                || effectiveProfiles.GetValueOrDefault(profileId)?.Revision != profile.Revision
                || unavailableEffectiveProfiles.Contains(profileId))
                return ReorderResponse(intent, ReorderDisposition.Refused,
                    MoveText("PendingEdits", "Resolve the current pending or invalid Profile edits before changing order. Your draft is retained."),
                    null);
            try
            {
                switch (intent.Collection.Kind)
                {
                    case ReorderCollectionKind.Pages:
                        MovePage(profileId, intent.MovingId, to);
                        break;
                    case ReorderCollectionKind.PageSlots:
                        // PageId is known to be present because ReorderMembers above accepted
                        // PageSlots only with a page id.
                        MoveSlot(new SlotTarget(profileId, new PageLocalLocation(intent.Collection.PageId!.Value),
                            intent.MovingId), to);
                        break;
                    case ReorderCollectionKind.IndependentSlots:
                        MoveIndependentSlot(profileId, intent.MovingId, to);
                        break;
                    case ReorderCollectionKind.Variants:
                        MoveVariant(intent.Collection.Slot, intent.MovingId, to);
                        break;
                }
                // Publication state is read again after the move, because the mutation path
                // revalidates. Accepted maps to Applied, Pending to PendingValidation and anything
                // else to Refused.
                var pending = profilePublication[profileId];
                var mutationDisposition = pending.Validation switch
                {
                    ProfileValidationStatus.Accepted => ReorderDisposition.Applied,
                    ProfileValidationStatus.Pending => ReorderDisposition.PendingValidation,
                    _ => ReorderDisposition.Refused
                };
                // A publication detail, when present, replaces the default message, and the
                // revision reported is the Profile's revision after the move.
                return ReorderResponse(intent, mutationDisposition,
                    pending.Detail is { } detail ? NorreVio.Core.Contracts.PresentationText.Raw(detail)
                        : MoveText("OrderApplied", "Order applied. Saving is reported separately."),
                    profiles[profileId].Revision);
            }
            catch (Exception refused) when (AuthoringRefusal(refused))
            {
                return ReorderResponse(intent, ReorderDisposition.Refused,
                    NorreVio.Core.Contracts.ExceptionPresentation.For(refused), null);
            }
            catch (Exception failed) when (failed is not OutOfMemoryException)
            {
                // Any other failure except OutOfMemoryException is reported as IntegrityRejected;
                // OutOfMemoryException propagates to the caller.
                return ReorderResponse(intent, ReorderDisposition.IntegrityRejected,
                    NorreVio.Core.Contracts.ExceptionPresentation.For(failed), null);
            }
        }
    }

    /// <summary>
    /// acceptedRevision is null for every outcome that did not mutate the Profile.
    /// </summary>
    private ReorderResult ReorderResponse(ReorderIntent intent, ReorderDisposition disposition, string reason,
        long? acceptedRevision)
    {
        var state = GetProfileState(intent.Collection.ProfileId);
        return new ReorderResult(intent.RequestId, disposition, reason, intent.Collection,
            CollectionPresentation(state.Working?.Content), CollectionPresentation(state.Effective?.Content), state,
            new ReorderDurability(intent.RequestId, acceptedRevision, state.Save, state.Durable?.Content.Revision,
                state.DurableSha256));

        // Returns an empty list when the Profile is absent or the collection no longer resolves,
        // so building a response never throws for a vanished owner.
        ImmutableArray<Guid> CollectionPresentation(ProfileDocument? profile)
        {
            if (profile is null) return [];
            try { return ReorderMembers(profile, intent.Collection); }
            catch (ArgumentException) { return []; }
        }
    }

    /// <summary>
    /// The tuple match requires exactly the owner field its kind needs, with the others null. Pages
    /// with a PageId set, or Variants whose slot names another Profile, therefore fall through to
    /// OwnerMismatch.
    /// </summary>
    private static ImmutableArray<Guid> ReorderMembers(ProfileDocument profile, ReorderCollection collection)
    {
        if (profile.Id != collection.ProfileId)
            throw MoveArgument("OtherProfile", "The collection belongs to another Profile.");
        return (collection.Kind, collection.PageId, collection.Slot) switch
        {
            (ReorderCollectionKind.Pages, null, null) => [.. profile.Pages.Select(p => p.Id)],
            (ReorderCollectionKind.PageSlots, { } pageId, null) =>
                [.. (profile.Pages.FirstOrDefault(p => p.Id == pageId)
                        ?? throw MoveArgument("PageGone", "The owning Page no longer exists.")).Slots.Select(s => s.Id)],
            (ReorderCollectionKind.IndependentSlots, null, null) => [.. profile.IndependentSlots.Select(s => s.Slot.Id)],
            (ReorderCollectionKind.Variants, null, { } slot) when slot.ProfileId == profile.Id =>
                [.. SlotOwnership.ResolveSlot(profile, slot).Variants.Select(v => v.Id)],
            _ => throw MoveArgument("OwnerMismatch",
                "The collection kind and exact owner do not match. Transfers between owners are not supported.")
        };
    }

    /// <summary>
    /// Throws instead of returning a disposition. An admission refusal throws
    /// InvalidOperationException with its first issue's detail, and an empty selection or any
    /// non-member throws through MoveArgument.
    /// </summary>
    public WorkspaceSelectionIntent CaptureWorkspaceSelection(WorkspaceAuthoringContext context,
        ReorderCollection collection, IEnumerable<Guid> selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        lock (gate)
        {
            var workspaceRefusal = WorkspaceAdmission(context, null);
            if (workspaceRefusal != null)
                throw new InvalidOperationException(workspaceRefusal.Issues[0].Detail);
            if (collection.ProfileId != context.Workspace.ProfileId)
                throw MoveArgument("OtherProfile", "The collection belongs to another Profile.");
            var members = ReorderMembers(profiles[collection.ProfileId], collection);
            // Duplicates collapse, and the result keeps collection order rather than input order:
            // selecting [C,A,C] from [A,B,C] yields [A,C].
            var chosen = selected.Distinct().ToHashSet();
            if (chosen.Count == 0 || !chosen.All(members.Contains))
                throw MoveArgument("SelectionMembers", "Select one or more items of this collection.");
            return new WorkspaceSelectionIntent(Guid.NewGuid(), context,
                effectiveProfiles.GetValueOrDefault(collection.ProfileId)?.Revision, collection,
                [.. members.Where(chosen.Contains)], members);
        }
    }
}
