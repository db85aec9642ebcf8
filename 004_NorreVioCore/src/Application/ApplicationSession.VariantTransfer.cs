/*
 * Moves selected Variants from one Slot to another Slot of the same Profile in a single committed
 * revision, and captures Slot relocation intents without mutating anything.
 * TransferWorkspaceVariants runs its checks in a fixed order under the session gate: request
 * shape, workspace admission, complete Profile8, effective revision, distinct Slots, exact source
 * and destination order, and accepted publication. It then removes the Variants from the source,
 * appends them to the destination, validates the candidate and commits it. Every exit, success
 * included, builds its result through the local Refuse helper. Reordered rebuilds one collection
 * in a captured order, and RequireSelectionCurrent and CaptureWorkspaceSlotTransfer throw when
 * captured members no longer match.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>The only mutable core application state: one immutable, current Application epoch.</summary>
public sealed partial class ApplicationSession
{
    /// <summary>App-orchestrated transfer: withdraw the selected Variants from their
    /// source Slot—anchored by the captured relative placement—and insert them at <paramref name="destination"/>,
    /// in one immutable revision. Every Slot of the Profile is resolved through absolute ownership admission,
    /// so a foreign or replaced Slot is refused, never corrupted.</summary>
    public ReorderResult TransferWorkspaceVariants(
        WorkspaceSelectionIntent intent, SlotTarget destination, ImmutableArray<Guid> destinationVariants)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(destination);
        // All reads of profiles, effectiveProfiles and profilePublication, and the commit, happen
        // inside one hold of gate, so no other session call can change the Profile between the
        // checks and the mutation.
        lock (gate)
        {
            // The ReorderIntent is built before any check so that every refusal can echo the
            // request. MovingId is the first selected id, or Guid.Empty when nothing is selected.
            // The destination is AtEnd because a transfer always appends.
            var reorder = new ReorderIntent(
                intent.RequestId, intent.Context.Workspace, intent.Context.WorkingRevision,
                intent.EffectiveRevision, intent.Collection, intent.Selected.IsDefaultOrEmpty ? Guid.Empty : intent.Selected[0],
                new ReorderDestination.AtEnd(), intent.OrderedMembers);
            var profileId = intent.Context.Workspace.ProfileId;
            // Shape check: a non-empty request id, a collection and destination in the workspace's
            // Profile, at least one selected id, and a Variants collection that names a Slot. The
            // final pattern also binds that Slot as sourceTarget.
            if (intent.RequestId == Guid.Empty || intent.Collection.ProfileId != profileId
                || destination.ProfileId != profileId || intent.Selected.IsDefaultOrEmpty
                || intent.Collection.Kind != ReorderCollectionKind.Variants || intent.Collection.Slot is not { } sourceTarget)
            {
                return Refuse(reorder, ReorderDisposition.InvalidArgument,
                    MoveText("Request", "The request must identify one exact Profile and operation."));
            }

            var workspaceRefusal = WorkspaceAdmission(intent.Context);
            if (workspaceRefusal is not null)
            {
                // Only a ReadOnly admission stays ReadOnly; every other admission refusal is
                // reported as Stale, with the first issue's detail as its text.
                return Refuse(reorder, workspaceRefusal.Disposition == WorkspaceAuthoringDisposition.ReadOnly
                    ? ReorderDisposition.ReadOnly : ReorderDisposition.Stale,
                    NorreVio.Core.Contracts.PresentationText.Raw(workspaceRefusal.Issues[0].Detail));
            }
            // Needs the working Profile and its complete Profile8 form. profile8 is reused later
            // as the base for validating the candidate content.
            if (!profiles.TryGetValue(profileId, out var workingProfile)
                || CompleteProfile(workingProfile)?.Profile8 is not { } profile8)
            {
                return Refuse(reorder, ReorderDisposition.ReadOnly,
                    MoveText("WorkspaceRequired", "A current complete Profile workspace is required."));
            }
            // A missing effective entry yields null, which never equals the captured revision, so
            // it is also reported as Stale.
            if (effectiveProfiles.GetValueOrDefault(profileId)?.Revision != intent.EffectiveRevision)
            {
                return Refuse(reorder, ReorderDisposition.Stale,
                    MoveText("ProfileChanged", "The Profile changed after the move was captured. Review the current order and retry."));
            }
            // Dropping on the source Slot is reported as NoChange before either Slot is resolved.
            if (sourceTarget.SlotId == destination.SlotId)
            {
                return Refuse(reorder, ReorderDisposition.NoChange,
                    MoveText("VariantTransferSameSlot", "These Variants are already in this Slot. Drop them on another Slot."));
            }
            // FindSlot can return null, for example when a Slot belongs to another Profile or has
            // been replaced. Each Slot is checked separately below.
            var sourceSlot = SlotOwnership.FindSlot(workingProfile, sourceTarget);
            var destinationSlot = SlotOwnership.FindSlot(workingProfile, destination);
            if (destinationSlot is null)
            {
                return Refuse(reorder, ReorderDisposition.Stale,
                    MoveText("VariantTransferTargetGone", "The destination Slot is no longer in this Profile."));
            }
            // Membership must match exactly as captured. The source ids must equal OrderedMembers
            // in order, every selected id must be one of them, and the destination ids must equal
            // destinationVariants in order. Example: captured [A,B,C] while the Slot now holds
            // [A,C,B] gives Stale.
            if (sourceSlot is null
                || !sourceSlot.Variants.Select(v => v.Id).SequenceEqual(intent.OrderedMembers)
                || !intent.Selected.All(intent.OrderedMembers.Contains)
                || destinationVariants.IsDefault
                || !destinationSlot.Variants.Select(v => v.Id).SequenceEqual(destinationVariants))
            {
                return Refuse(reorder, ReorderDisposition.Stale,
                    MoveText("TransferMembersChanged", "Source or destination membership/order changed. Start a new move."));
            }
            // Refuses while edits are unsettled: publication must be Accepted, the effective
            // revision must equal the working revision, and the Profile must not be listed as
            // unavailable.
            if (profilePublication.GetValueOrDefault(profileId) is not { Validation: ProfileValidationStatus.Accepted }
                || effectiveProfiles.GetValueOrDefault(profileId)?.Revision != workingProfile.Revision
                || unavailableEffectiveProfiles.Contains(profileId))
            {
                return Refuse(reorder, ReorderDisposition.PendingValidation,
                    MoveText("VariantTransferPendingEdits", "Resolve pending or invalid Profile edits before moving Variants. Your draft is retained."));
            }

            try
            {
                // Set used for the removal lookups.
                var moving = intent.Selected.ToHashSet();
                // Single throws when an id is absent or repeated. The membership check above
                // ensures each selected id is present in the source.
                VariantDocument Variant(Guid id) => sourceSlot.Variants.Single(v => v.Id == id);
                // The withdrawn Variants keep selection order, not source order. Example: source
                // [A,B,C] with selection [C,A] withdraws C then A.
                var withdrawn = intent.Selected.Select(Variant).ToImmutableArray();
                // First pass: remove every moving Variant from the source Slot.
                var afterSource = ProfileWithSlot(workingProfile, sourceTarget, sourceSlot with
                {
                    Variants = sourceSlot.Variants.RemoveAll(v => moving.Contains(v.Id)),
                });
                // The destination is resolved again from the edited Profile so that the second
                // edit builds on the first. The two Slot ids differ (checked above), so removing
                // Variants does not drop the destination.
                var afterDestination = SlotOwnership.FindSlot(afterSource, destination);
                afterSource = ProfileWithSlot(afterSource, destination, afterDestination! with
                {
                    // Example: destination [X,Y] plus withdrawn [C,A] becomes [X,Y,C,A].
                    Variants = afterDestination!.Variants.AddRange(withdrawn),
                });
                // The candidate is validated as Profile8 before commit. A non-null message refuses
                // the transfer and nothing is committed.
                var validation = Profile8Validation.Error(profile8 with { Content = afterSource });
                if (validation is not null)
                {
                    return Refuse(reorder, ReorderDisposition.InvalidArgument, NorreVio.Core.Contracts.PresentationText.Raw(validation));
                }
                Commit(afterSource);
                // Publication is read after Commit so the reported disposition reflects the
                // committed revision.
                var publication = profilePublication[profileId];
                var disposition = publication.Validation switch
                {
                    ProfileValidationStatus.Accepted => ReorderDisposition.Applied,
                    ProfileValidationStatus.Pending => ReorderDisposition.PendingValidation,
                    _ => ReorderDisposition.Refused
                };
                // Only this path passes an accepted revision, taken from the Profile just
                // committed. A publication detail replaces the default success text.
                return Refuse(reorder, disposition, publication.Detail is null
                    ? MoveText("VariantsTransferred", "Variants moved to the other Slot. Saving is reported separately.")
                    : NorreVio.Core.Contracts.PresentationText.Raw(publication.Detail), profiles[profileId].Revision);
            }
            catch (Exception exception) when (AuthoringRefusal(exception))
            {
                // Exceptions classified by AuthoringRefusal become InvalidArgument; any other
                // exception except OutOfMemoryException becomes RevisionError below.
                return Refuse(reorder, ReorderDisposition.InvalidArgument, NorreVio.Core.Contracts.ExceptionPresentation.For(exception));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return Refuse(reorder, ReorderDisposition.RevisionError, NorreVio.Core.Contracts.ExceptionPresentation.For(exception));
            }
        }

        // Builds every result of the transfer: the response takes the canonical text and the
        // presentation text is attached to it.
        ReorderResult Refuse(ReorderIntent request, ReorderDisposition disposition,
            NorreVio.Core.Contracts.PresentationText reason, long? accepted = null)
            => NorreVio.Core.Contracts.WorkspaceMovePresentation.Attach(
                ReorderResponse(request, disposition, reason.Canonical, accepted), reason);
    }

    /// <summary>
    /// Throws when the effective revision moved, when the collection's current members differ in
    /// order from the captured ones, or when nothing is selected.
    /// </summary>
    private void RequireSelectionCurrent(ProfileDocument profile, WorkspaceSelectionIntent intent)
    {
        if (effectiveProfiles.GetValueOrDefault(profile.Id)?.Revision != intent.EffectiveRevision
            || !ReorderMembers(profile, intent.Collection).SequenceEqual(intent.OrderedMembers)
            || intent.Selected.IsDefaultOrEmpty)
        {
            throw MoveInvalidOperation("SelectionChanged", "The selection or its collection changed. Select the items again.");
        }
    }

    /// <summary>
    /// Rebuilds exactly one collection in the given order and leaves the rest of the Profile
    /// unchanged.
    /// </summary>
    private static ProfileDocument Reordered(ProfileDocument profile, ReorderCollection collection, ImmutableArray<Guid> order)
    {
        switch (collection.Kind)
        {
            case ReorderCollectionKind.Pages:
                return profile with { Pages = Reorder(profile.Pages, p => p.Id) };
            case ReorderCollectionKind.PageSlots:
            {
                // The Page is found by the collection's PageId, and only that Page's Slots are
                // reordered.
                var index = ArraySearch.FindIndex(profile.Pages, p => p.Id == collection.PageId);
                var page = profile.Pages[index];
                return profile with { Pages = profile.Pages.SetItem(index, page with { Slots = Reorder(page.Slots, s => s.Id) }) };
            }
            case ReorderCollectionKind.IndependentSlots:
                return profile with { IndependentSlots = Reorder(profile.IndependentSlots, s => s.Slot.Id) };
            case ReorderCollectionKind.Variants:
            {
                // The Slot is resolved from the collection's Slot target and rewritten in place
                // through ProfileWithSlot.
                var slot = SlotOwnership.ResolveSlot(profile, collection.Slot!);
                return ProfileWithSlot(profile, collection.Slot!, slot with { Variants = Reorder(slot.Variants, v => v.Id) });
            }
            default:
                // Any other collection kind throws. ArgumentException-type failures count as
                // authoring refusals for callers.
                throw MoveArgument("OwnerMismatch", "The collection kind and exact owner do not match. Transfers between owners are not supported.");
        }

        // The result follows order, not items. Example: items [A,B,C] with order [C,A] gives
        // [C,A], and B is dropped. Single throws when an id in order matches no item or more than
        // one.
        ImmutableArray<T> Reorder<T>(ImmutableArray<T> items, Func<T, Guid> id)
            => [.. order.Select(member => items.Single(item => id(item) == member))];
    }

    /// <summary>Captures one Slot relocation as an immutable intent: the Variants travel with it.
    /// No mutation—the App submits the value.</summary>
    public SlotTransferIntent CaptureWorkspaceSlotTransfer(ReorderIntent source, ReorderCollection destination,
        ReorderDestination position)
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (gate)
        {
            // Resolves the Slot being moved from the source collection and its moving id. Its
            // page-local location, when present, supplies the context's PageId.
            var target = TransferTarget(source.Collection, source.MovingId);
            var context = new WorkspaceAuthoringContext(
                source.Workspace, source.WorkingRevision, (target.Location as PageLocalLocation)?.PageId, target, null);
            // Capture does not return a refusal result; an admission refusal is thrown with its
            // first issue's detail.
            if (WorkspaceAdmission(context) is { } refusal)
            {
                throw new InvalidOperationException(refusal.Issues[0].Detail);
            }
            var profile = profiles[target.ProfileId];
            if (CompleteProfile(profile)?.FormatVersion != 8)
            {
                throw MoveArgument("TransferNative", "Slot transfers require native Profile8.");
            }
            if (destination.ProfileId != target.ProfileId)
            {
                throw MoveArgument("TransferSameProfile", "Slots can move only within the same Profile.");
            }
            // Called only for its checks on the destination; its return value is ignored.
            TransferTarget(destination, source.MovingId);
            // The source must still be at the captured effective revision and hold the captured
            // members in order.
            if (effectiveProfiles.GetValueOrDefault(target.ProfileId)?.Revision != source.EffectiveRevision
                || !ReorderMembers(profile, source.Collection).SequenceEqual(source.OrderedMembers))
            {
                throw MoveInvalidOperation("TransferSourceChanged", "The captured source changed. Start a new move.");
            }
            // A new request id is issued, and the destination's current members are recorded so
            // that a later submission can detect changes to them.
            return new SlotTransferIntent(Guid.NewGuid(), context, source.EffectiveRevision,
                source.Collection, destination, source.MovingId, position,
                source.OrderedMembers, ReorderMembers(profile, destination));
        }
    }
}
