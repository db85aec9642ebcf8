/*
 * Moves a user's selection of members inside a Profile, either reordering it within one collection
 * or transferring Slots from one collection to another of the same Profile. Both entry points hold
 * the session's `gate` lock and run their checks in a fixed order: request identity, workspace
 * admission, a usable Profile, a matching effective revision, and an exact match between captured
 * and current membership. Only a move that would change the document then passes the pending-edits
 * check, builds the new `ProfileDocument` and hands it to `Commit`. The final disposition and
 * revision are read back from the session's `profilePublication` and `profiles` maps. Refusals and
 * caught exceptions come back as result values, so callers branch on the disposition rather than
 * on errors.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Moves the selected members as one contiguous block, in the order they appear in
    /// `intent.Selected`, to the destination inside the same collection.
    /// </summary>
    public ReorderResult MoveWorkspaceSelection(WorkspaceSelectionIntent intent, ReorderDestination destination)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(destination);
        lock (gate)
        {
            Guid requestId = intent.RequestId;
            ProfileWorkspaceToken token = intent.Context.Workspace;
            long expected = intent.Context.WorkingRevision;
            long? effective = intent.EffectiveRevision;
            ReorderCollection source = intent.Collection;
            // An empty selection still yields a summary by using `Guid.Empty`, so the refusal
            // below can echo the request.
            Guid firstSelected = intent.Selected.IsDefaultOrEmpty
                ? Guid.Empty
                : intent.Selected[0];
            // Built before any check so that every returned result, refused or applied, carries
            // the same summary of what was asked.
            ReorderIntent reorder = new(
                requestId,
                token,
                expected,
                effective,
                source,
                firstSelected,
                destination,
                intent.OrderedMembers);
            Guid profileId = intent.Collection.ProfileId;
            // A request needs a non-empty id, a workspace on the same Profile as the collection
            // and at least one selected member.
            if (intent.RequestId == Guid.Empty ||
                intent.Context.Workspace.ProfileId != profileId ||
                intent.Selected.IsDefaultOrEmpty)
            {
                return ReorderResult(ReorderDisposition.Refused,
                    MoveText("Request","The request must identify one exact Profile and operation."),
                    null,
                    new(reorder));
            }
            // A non-null admission result means the workspace cannot author right now. ReadOnly
            // maps to BlockingIssue, any other disposition maps to ReResolutionRequired, and only
            // the first issue's detail is shown.
            WorkspaceAuthoringResult? admission = WorkspaceAdmission(intent.Context);
            if (admission is not null)
            {
                return ReorderResult(admission.Disposition == WorkspaceAuthoringDisposition.ReadOnly
                        ? ReorderDisposition.BlockingIssue
                        : ReorderDisposition.ReResolutionRequired,
                    PresentationText.Raw(admission.Issues[0].Detail),
                    null,
                    new(reorder));
            }
            // Only a Profile present in `profiles` whose complete form has format version 7 or 8
            // can be reordered.
            if (!profiles.TryGetValue(profileId,out ProfileDocument? document) ||
                CompleteProfile(document) is not
                { FormatVersion: 7 or 8 })
                return ReorderResult(ReorderDisposition.BlockingIssue,
                    MoveText("WorkspaceRequired","A current complete Profile workspace is required."),
                    null,
                    new(reorder));
            // Uses a lifted nullable comparison, so a missing effective profile matches an intent
            // captured with a null revision, while any differing value forces the caller to
            // re-resolve.
            if (effectiveProfiles.GetValueOrDefault(profileId)?.Revision!=effective)
                return ReorderResult(ReorderDisposition.ReResolutionRequired,
                    MoveText("ProfileChanged","The Profile changed after the move was captured. Review the current order and retry."),null,new(reorder));
            ImmutableArray<Guid> current;
            try
            {
                // Reads the collection's current order from the stored document. An
                // `ArgumentException` from the lookup becomes a refusal rather than a failure.
                current=ReorderMembers(document,intent.Collection);
            }
            catch(ArgumentException raised)
            {
                return ReorderResult(ReorderDisposition.Refused,
                    ExceptionPresentation.For(raised),
                    null,
                    new(reorder));
            }
            // The captured order must equal the current order element by element, and each
            // selected id must still be a member. Otherwise the user acted on a stale view.
            if(!current.SequenceEqual(intent.OrderedMembers) ||
                !intent.Selected.All(current.Contains))
                return ReorderResult(ReorderDisposition.ReResolutionRequired,
                    MoveText("MembersChanged","The exact collection membership or order changed."),
                    null,
                    new(reorder));
            // Only Before and After carry an anchor. AtStart, AtEnd and unknown kinds yield null
            // here, and unknown kinds are refused next.
            Guid? anchor=destination is ReorderDestination.Before before
                ? before.AnchorId
                : destination is ReorderDestination.After after
                    ? after.AnchorId
                    : null;
            if(destination is not
                (ReorderDestination.Before or
                 ReorderDestination.After or
                 ReorderDestination.AtStart or
                 ReorderDestination.AtEnd))
                return ReorderResult(ReorderDisposition.Refused,
                    MoveText("UnknownDestination","Unknown reorder destination."),
                    null,
                    new(reorder));
            // An anchor that has left the collection cannot place the block, so the caller must
            // re-resolve.
            if(anchor is { } absentCheck &&
                !current.Contains(absentCheck))
                return ReorderResult(ReorderDisposition.ReResolutionRequired,
                    MoveText("DestinationGone","The destination is no longer a member of this collection."),
                    null,
                    new(reorder));
            // Dropping onto one of the moving items has no defined position and is reported as
            // NoChange rather than as an error.
            if(anchor is { } selectedCheck &&
                intent.Selected.Contains(selectedCheck))
                return ReorderResult(ReorderDisposition.NoChange,
                    MoveText("SelectionAnchor","Drop outside the selected items to move them."),
                    null,
                    new(reorder));
            // Worked example: current [A,B,C,D], selected [D,B], Before C gives remainder [A,C]
            // and index 1, so the final order is [A,D,B,C]. AtEnd gives index 2 and the final
            // order [A,C,D,B].
            HashSet<Guid> selected=[.. intent.Selected];
            ImmutableArray<Guid> remainder=[.. current.Where(id=>!selected.Contains(id))];
            // The anchor was checked to be a member and not selected, so it is always in
            // `remainder` and `IndexOf` is never -1 for Before or After.
            int index=destination switch
            {
                ReorderDestination.Before beforeAnchor=>remainder.IndexOf(beforeAnchor.AnchorId),
                ReorderDestination.After afterAnchor=>remainder.IndexOf(afterAnchor.AnchorId)+1,
                ReorderDestination.AtStart=>0,
                _=>remainder.Length
            };
            ImmutableArray<Guid> final=remainder.InsertRange(index,intent.Selected);
            // For example, current [A,B,C] with B moved After A gives remainder [A,C], index 1 and
            // final [A,B,C], so nothing would change.
            if(final.SequenceEqual(current))
                return ReorderResult(ReorderDisposition.NoChange,
                    MoveText("NoChange","The item already occupies this position."),
                    null,
                    new(reorder));
            // Runs only after a real change is known, so a no-op move still reports NoChange while
            // edits are pending. Publication must be Accepted, the effective revision must equal
            // the stored document revision, and the Profile must not be marked unavailable.
            if(profilePublication.GetValueOrDefault(profileId) is not { Validation: ProfileValidationStatus.Accepted } ||
                    effectiveProfiles.GetValueOrDefault(profileId)?.Revision!=document.Revision ||
                    unavailableEffectiveProfiles.Contains(profileId))
                return ReorderResult(ReorderDisposition.Refused,
                    MoveText("PendingEdits","Resolve the current pending or invalid Profile edits before changing order. Your draft is retained."),null,new(reorder));
            try
            {
                // `Commit` updates session state. The publication state and the revision read
                // afterwards describe the committed document, and a publication detail replaces
                // the default message.
                ProfileDocument next=Reordered(document,intent.Collection,final);
                Commit(next,null);
                ProfilePublicationState published=profilePublication[profileId];
                return ReorderResult(published.Validation switch
                {
                    ProfileValidationStatus.Accepted=>ReorderDisposition.Applied,
                    ProfileValidationStatus.Pending=>ReorderDisposition.PendingValidation,
                    _=>ReorderDisposition.Refused
                },published.Detail is null
                    ? MoveText("OrderApplied","Order applied. Saving is reported separately.")
                    : PresentationText.Raw(published.Detail),
                    profiles[profileId].Revision,
                    new(reorder));
            }
            catch (Exception raised) when (AuthoringRefusal(raised))
            {
                // Exceptions that `AuthoringRefusal` classifies are reported as Refused. Nothing
                // has been returned as applied at this point.
                return ReorderResult(ReorderDisposition.Refused,
                    ExceptionPresentation.For(raised),null,new(reorder));
            }
            catch (Exception raised) when (raised is not OutOfMemoryException)
            {
                // Any other exception except `OutOfMemoryException` is reported as Failed.
                // `OutOfMemoryException` propagates to the caller.
                return ReorderResult(ReorderDisposition.Failed,
                    ExceptionPresentation.For(raised),null,new(reorder));
            }
        }
    }

    /// <summary>
    /// Moves the selected Slots out of `intent.Collection` and inserts them at `position` in
    /// `destination`. `destinationMembers` is the caller's captured order of the destination
    /// collection.
    /// </summary>
    public SlotTransferResult TransferWorkspaceSelection(
        WorkspaceSelectionIntent intent,
        ReorderCollection destination,
        ReorderDestination position,
        ImmutableArray<Guid> destinationMembers)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(position);
        lock (gate)
        {
            // The Profile id comes from the workspace context, and both collections must belong to
            // that Profile.
            Guid profileId = intent.Context.Workspace.ProfileId;
            Guid first = intent.Selected.IsDefaultOrEmpty ? Guid.Empty : intent.Selected[0];
            SlotTransferIntent summary = new(
                intent.RequestId,
                intent.Context,
                intent.EffectiveRevision,
                intent.Collection,
                destination,
                first,
                position,
                intent.OrderedMembers,
                destinationMembers);
            // Unlike a reorder, the transfer checks both the source and the destination collection
            // against the workspace's Profile.
            if(intent.RequestId == Guid.Empty ||
                intent.Collection.ProfileId != profileId ||
                destination.ProfileId != profileId ||
                intent.Selected.IsDefaultOrEmpty)
                return Transfer(ReorderDisposition.Refused,
                    MoveText("TransferRequest","A transfer must identify one exact Profile and operation."),
                    null,summary);
            WorkspaceAuthoringResult? admission = WorkspaceAdmission(intent.Context);
            if(admission is not null)
                return Transfer(admission.Disposition==WorkspaceAuthoringDisposition.ReadOnly
                        ? ReorderDisposition.BlockingIssue
                        : ReorderDisposition.ReResolutionRequired,
                    PresentationText.Raw(admission.Issues[0].Detail),
                    null,summary);
            ProfileDocument document=profiles[profileId];
            // A transfer requires the complete Profile's Profile8 content, which is also used
            // below for the Tactical limit and for validation.
            Profile8Document? profile8=CompleteProfile(document)?.Profile8;
            if(profile8 is null)
                return Transfer(ReorderDisposition.BlockingIssue,
                    MoveText("TransferWorkspace","Slot transfers require the current native Profile8 workspace."),
                    null,summary);
            // Uses the same lifted nullable comparison as the reorder: equal values or two nulls
            // pass.
            if(effectiveProfiles.GetValueOrDefault(profileId)?.Revision!=intent.EffectiveRevision)
                return Transfer(ReorderDisposition.ReResolutionRequired,
                    MoveText("EffectiveChanged","The Effective Profile changed after this move was captured."),
                    null,summary);
            try
            {
                // Each selected Slot is checked against both collections before any change. The
                // results are discarded, and anything thrown is handled by the catch clauses
                // below.
                foreach(Guid slot in intent.Selected)
                {
                    TransferTarget(intent.Collection,slot);
                    TransferTarget(destination,slot);
                }
                ImmutableArray<Guid> sourceCurrent=ReorderMembers(document,intent.Collection);
                ImmutableArray<Guid> targetCurrent=ReorderMembers(document,destination);
                // A default `destinationMembers` array counts as stale. Both orders must match
                // exactly, and every selected Slot must still be in the source.
                if(destinationMembers.IsDefault ||
                        !sourceCurrent.SequenceEqual(intent.OrderedMembers) ||
                        !targetCurrent.SequenceEqual(destinationMembers) ||
                        !intent.Selected.All(sourceCurrent.Contains))
                    return Transfer(ReorderDisposition.ReResolutionRequired,
                        MoveText("TransferMembersChanged","Source or destination membership/order changed. Start a new move."),
                        null,summary);
                // Moving within one collection belongs to `MoveWorkspaceSelection`, so a transfer
                // whose destination equals its source is refused.
                if(intent.Collection==destination)
                    return Transfer(ReorderDisposition.Refused,
                        MoveText("SelectionSameCollection","Use a position in the same list to reorder these items."),
                        null,summary);
                // The index is taken in the destination's current order. The source and
                // destination differ, so removing Slots from the source does not shift it. An
                // anchor that is gone yields -1.
                int index=position switch
                {
                    ReorderDestination.AtStart=>0,
                    ReorderDestination.AtEnd=>targetCurrent.Length,
                    ReorderDestination.Before before when targetCurrent.Contains(before.AnchorId)=>targetCurrent.IndexOf(before.AnchorId),
                    ReorderDestination.After after when targetCurrent.Contains(after.AnchorId)=>targetCurrent.IndexOf(after.AnchorId)+1,
                    _=>-1
                };
                if(index<0)
                    return Transfer(ReorderDisposition.ReResolutionRequired,
                        MoveText("TransferPositionGone","The exact destination position is unavailable."),
                        null,summary);
                if(profilePublication.GetValueOrDefault(profileId) is not { Validation: ProfileValidationStatus.Accepted } ||
                        effectiveProfiles.GetValueOrDefault(profileId)?.Revision!=document.Revision ||
                        unavailableEffectiveProfiles.Contains(profileId))
                    return Transfer(ReorderDisposition.Refused,
                        MoveText("TransferPendingEdits","Resolve pending or invalid Profile edits before moving Slots. Your draft is retained."),
                        null,summary);
                // The Tactical limit is 12 Slots per Page. For example, 10 existing plus 3 moving
                // is 13 and is refused, while 9 plus 3 is allowed.
                if(destination.Kind==ReorderCollectionKind.PageSlots &&
                    profile8.Appearance.SelectedStyle==OverlayStyle.Tactical &&
                    targetCurrent.Length+intent.Selected.Length>12)
                    return Transfer(ReorderDisposition.Refused,
                        MoveText("TacticalFullSelection",
                            "Tactical allows at most 12 Slots on each Page. These Slots do not fit on this Page."),
                        null,summary);
                HashSet<Guid> moving=[.. intent.Selected];
                // Resolves each moving Slot's document from the unchanged `document`. A Slot that
                // no longer resolves throws, and the catch clauses below handle it.
                SlotDocument ResolveSourceSlot(Guid s)=>SlotOwnership.FindSlot(document,TransferTarget(intent.Collection,s))
                    ?? throw MoveInvalidOperation("TransferSlotGone","The Slot no longer belongs to the captured source.");
                // Captured before removal, in selection order, so the inserted block keeps the
                // user's selection order.
                ImmutableArray<SlotDocument> selectedDocuments=[.. intent.Selected.Select(ResolveSourceSlot)];
                ProfileDocument next=document;
                if(intent.Collection.Kind==ReorderCollectionKind.PageSlots)
                {
                    // Finds the source page by id. The filter below removes the moving Slots by
                    // id.
                    int page=Array.FindIndex(next.Pages.ToArray(),p=>p.Id==intent.Collection.PageId);
                    PageDocument source=next.Pages[page];
                    next=next with{Pages=next.Pages.SetItem(page,source with
                    {
                        Slots=source.Slots.RemoveAll(slot=>moving.Contains(slot.Id))
                    })};
                }
                else
                {
                    // Independent Slots are wrapped, so they are matched through the inner Slot's
                    // id.
                    next=next with
                    {
                        IndependentSlots=next.IndependentSlots.RemoveAll(
                            slot=>moving.Contains(slot.Slot.Id))
                    };
                }
                if(destination.Kind==ReorderCollectionKind.PageSlots)
                {
                    // Looks up the page again in `next`, which already has the source removal
                    // applied.
                    int page=Array.FindIndex(next.Pages.ToArray(),p=>p.Id==destination.PageId);
                    PageDocument target=next.Pages[page];
                    next=next with{Pages=next.Pages.SetItem(page,target with
                    {
                        Slots=target.Slots.InsertRange(index,selectedDocuments)
                    })};
                }
                else
                {
                    // Moved Slots become independent entries with null as the wrapper's second
                    // argument.
                    next=next with
                    {
                        IndependentSlots=next.IndependentSlots.InsertRange(
                            index,
                            selectedDocuments.Select(
                                slot=>new IndependentSlotDocument(slot,null)))
                    };
                }
                // Validates the candidate Profile8 with its content replaced. Any error string
                // refuses the move before `Commit`, so the stored document stays unchanged.
                string? transferred=Profile8Validation.Error(profile8 with{Content=next});
                if(transferred is not null)
                    return Transfer(ReorderDisposition.Refused,
                        PresentationText.Raw(transferred),null,summary);
                Commit(next,null);
                ProfilePublicationState published=profilePublication[profileId];
                // Maps the post-commit publication state the same way the reorder does: Accepted,
                // Pending, and anything else as Refused.
                ReorderDisposition disposition=published.Validation==ProfileValidationStatus.Accepted
                    ? ReorderDisposition.Applied
                    : published.Validation==ProfileValidationStatus.Pending
                        ? ReorderDisposition.PendingValidation
                        : ReorderDisposition.Refused;
                return Transfer(disposition,
                    published.Detail is null
                        ? MoveText("SelectionTransferred","Slots moved. Saving is reported separately.")
                        : PresentationText.Raw(published.Detail),
                    profiles[profileId].Revision,
                    summary);
            }
            catch(Exception raised) when(AuthoringRefusal(raised))
            {
                return Transfer(ReorderDisposition.Refused,
                    ExceptionPresentation.For(raised),
                    null,summary);
            }
            catch(Exception raised) when(raised is not OutOfMemoryException)
            {
                return Transfer(ReorderDisposition.Failed,
                    ExceptionPresentation.For(raised),
                    null,summary);
            }
        }

        // Builds every transfer result from a fresh Profile state, so both member lists and the
        // durability fields reflect whatever has been committed. The accepted revision is null
        // unless the move was committed.
        SlotTransferResult Transfer(ReorderDisposition disposition, PresentationText reason, long? accepted,
            SlotTransferIntent summary)
        {
            var state = GetProfileState(intent.Context.Workspace.ProfileId);
            return WorkspaceMovePresentation.Attach(new SlotTransferResult(intent.RequestId, disposition,
                reason.Canonical, summary, SafeReorderMembers(intent.Collection, in state),
                SafeReorderMembers(destination, in state), state, new ReorderDurability(intent.RequestId, accepted,
                    state.Save, state.Durable?.Content.Revision, state.DurableSha256)), reason);
        }
    }
}
