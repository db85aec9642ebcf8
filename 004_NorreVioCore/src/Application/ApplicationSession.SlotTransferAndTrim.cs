/*
 * Moves a Slot between a Page's slot list and the independent slot list, and sets or clears a
 * reversible trim on a Variant's audio. All of this happens against the session's profile
 * documents under `gate`. `TransferWorkspaceSlot` runs a chain of optimistic-concurrency and shape
 * checks, then rebuilds the document immutably. It validates the whole `Profile8` before `Commit`.
 * When source and destination are the same collection, it hands off to `ReorderWorkspace`.
 * `SetWorkspaceTrimAsync` captures the asset under the lock, inspects its waveform outside the
 * lock, checks admission again, and then publishes through `WorkspaceEdit`.
 */
using System.Collections.Immutable;
using System.Linq;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Atomic stateful move of one exact Slot between Page-local and independent ownership.</summary>
    public SlotTransferResult TransferWorkspaceSlot(SlotTransferIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        lock (gate)
        {
            var profileId = intent.Context.Workspace.ProfileId;
            // An empty request id is refused; source and destination must belong to the
            // workspace's own profile.
            if (intent.RequestId == Guid.Empty || intent.Source.ProfileId != profileId || intent.Destination.ProfileId != profileId)
                return Transfer(ReorderDisposition.Contradiction, MoveText(
                    "TransferRequest", "A transfer must identify one exact Profile and operation."));
            var fence = WorkspaceAdmission(intent.Context);
            // A read-only fence is reported as `UnsupportedObject` and any other fence as `Stale`;
            // the first issue's detail is shown.
            if (fence is not null)
                return Transfer(fence.Disposition == WorkspaceAuthoringDisposition.ReadOnly
                        ? ReorderDisposition.UnsupportedObject : ReorderDisposition.Stale,
                    NorreVio.Core.Contracts.PresentationText.Raw(fence.Issues[0].Detail));
            var document = profiles[profileId];
            var extended = CompleteProfile(document)?.Profile8;
            if (extended is null)
                return Transfer(ReorderDisposition.UnsupportedObject,
                    MoveText("TransferWorkspace", "Slot transfers require the current native Profile8 workspace."));
            // The effective revision captured with the intent must still be current, otherwise the
            // move is stale.
            if (effectiveProfiles.GetValueOrDefault(profileId)?.Revision != intent.EffectiveRevision)
                return Transfer(ReorderDisposition.Stale,
                    MoveText("EffectiveChanged", "The Effective Profile changed after this move was captured."));
            try
            {
                var source = TransferTarget(intent.Source, intent.SlotId);
                var destination = TransferTarget(intent.Destination, intent.SlotId);
                // The authoring context must point at exactly the computed source Slot, with no
                // Variant selected.
                if (intent.Context.Slot != source || intent.Context.VariantId is not null)
                    return Transfer(ReorderDisposition.UnsupportedObject,
                        MoveText("TransferSourceMismatch", "The exact source Slot and authoring context must match."));
                var sourceMembers = ReorderMembers(document, intent.Source);
                var destinationMembers = ReorderMembers(document, intent.Destination);
                // Default arrays are refused first, because enumerating a default `ImmutableArray`
                // throws. Both member lists must then match the live order exactly.
                if (intent.SourceMembers.IsDefault || intent.DestinationMembers.IsDefault
                    || !sourceMembers.SequenceEqual(intent.SourceMembers)
                    || !destinationMembers.SequenceEqual(intent.DestinationMembers))
                    return Transfer(ReorderDisposition.Stale,
                        MoveText("TransferMembersChanged", "Source or destination membership/order changed. Start a new move."));
                var moved = SlotOwnership.FindSlot(document, source);
                if (moved is null)
                    return Transfer(ReorderDisposition.Stale,
                        MoveText("TransferSlotGone", "The Slot no longer belongs to the captured source."));
                // Same collection: undo and redo replay one deterministic member order instead
                // of relying on drag-time before/after destination semantics.
                if (intent.Source == intent.Destination)
                {
                    var ordered = ReorderWorkspace(new ReorderIntent(intent.RequestId,
                        intent.Context.Workspace, intent.Context.WorkingRevision, intent.EffectiveRevision,
                        intent.Source, intent.SlotId, intent.Position, sourceMembers));
                    return Transfer(ordered.Disposition, WorkspaceMovePresentation.For(ordered),
                        ordered.Durability.AcceptedRevision);
                }
                // Example: with destination members [A, B, C], `AtStart` gives 0, `Before A` gives
                // 0, `After B` gives 2 and `AtEnd` gives 3. An anchor that is not present gives
                // -1.
                var insertion = intent.Position switch
                {
                    ReorderDestination.AtStart => 0,
                    ReorderDestination.AtEnd => destinationMembers.Length,
                    ReorderDestination.Before before when destinationMembers.Contains(before.AnchorId)
                        => destinationMembers.IndexOf(before.AnchorId),
                    ReorderDestination.After after when destinationMembers.Contains(after.AnchorId)
                        => destinationMembers.IndexOf(after.AnchorId) + 1,
                    _ => -1
                };
                if (insertion < 0)
                    return Transfer(ReorderDisposition.UnsupportedObject,
                        MoveText("TransferPositionGone", "The exact destination position is unavailable."));
                // Moves are refused while the profile's publication is not `Accepted`, while the
                // effective revision lags the document, or while the effective profile is
                // unavailable.
                if (profilePublication.GetValueOrDefault(profileId)?.Validation != ProfileValidationStatus.Accepted
                    || effectiveProfiles.GetValueOrDefault(profileId)?.Revision != document.Revision
                    || unavailableEffectiveProfiles.Contains(profileId))
                    return Transfer(ReorderDisposition.UnsupportedObject,
                        MoveText("TransferPendingEdits",
                            "Resolve pending or invalid Profile edits before moving Slots. Your draft is retained."));
                // A page that already holds 12 Slots rejects another under the Tactical style;
                // independent destinations are not capped here.
                if (intent.Destination.Kind == ReorderCollectionKind.PageSlots
                    && extended.Appearance.SelectedStyle == OverlayStyle.Tactical
                    && destinationMembers.Length >= 12)
                    return Transfer(ReorderDisposition.UnsupportedObject,
                        MoveText("TacticalFull", "Tactical allows at most 12 Slots on each Page. This Page is full."));
                var updated = document;
                // The removal index comes from `sourceMembers`, whose order was just verified. The
                // insertion index was computed before removal, which is sound because the two
                // collections differ here.
                if (source.Location is PageLocalLocation sourcePage)
                {
                    var index = ArraySearch.FindIndex(updated.Pages, p => p.Id == sourcePage.PageId);
                    var page = updated.Pages[index];
                    updated = updated with
                    {
                        Pages = updated.Pages.SetItem(index, page with
                        {
                            Slots = page.Slots.RemoveAt(sourceMembers.IndexOf(moved.Id))
                        })
                    };
                }
                else
                {
                    updated = updated with
                    {
                        IndependentSlots = updated.IndependentSlots.RemoveAt(sourceMembers.IndexOf(moved.Id))
                    };
                }
                if (intent.Destination.Kind == ReorderCollectionKind.PageSlots)
                {
                    var index = ArraySearch.FindIndex(updated.Pages, p => p.Id == intent.Destination.PageId);
                    var page = updated.Pages[index];
                    updated = updated with
                    {
                        Pages = updated.Pages.SetItem(index, page with { Slots = page.Slots.Insert(insertion, moved) })
                    };
                }
                else
                {
                    // An independent Slot is wrapped in `IndependentSlotDocument` with a null
                    // second value.
                    updated = updated with
                    {
                        IndependentSlots = updated.IndependentSlots.Insert(insertion, new IndependentSlotDocument(moved, null))
                    };
                }
                // The whole extended profile is validated with the new content before anything is
                // committed; on error the document stays unchanged.
                var error = Profile8Validation.Error(extended with { Content = updated });
                if (error is not null)
                    return Transfer(ReorderDisposition.UnsupportedObject, NorreVio.Core.Contracts.PresentationText.Raw(error));
                Commit(updated);
                // The disposition reflects the publication validation state after `Commit`; the
                // reported revision is read back from `profiles`.
                return Transfer(profilePublication[profileId].Validation switch
                {
                    ProfileValidationStatus.Accepted => ReorderDisposition.Applied,
                    ProfileValidationStatus.Pending => ReorderDisposition.PendingValidation,
                    _ => ReorderDisposition.Refused
                }, profilePublication[profileId].Detail is { } detail
                    ? NorreVio.Core.Contracts.PresentationText.Raw(detail)
                    : MoveText("SlotApplied", "Slot moved. Saving is reported separately."),
                    profiles[profileId].Revision);
            }
            catch (Exception exception) when (AuthoringRefusal(exception))
            {
                // Refusals recognised by `AuthoringRefusal` become `UnsupportedObject`; any other
                // failure except `OutOfMemoryException` becomes `StateUnavailable`.
                return Transfer(ReorderDisposition.UnsupportedObject,
                    NorreVio.Core.Contracts.ExceptionPresentation.For(exception));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return Transfer(ReorderDisposition.StateUnavailable,
                    NorreVio.Core.Contracts.ExceptionPresentation.For(exception));
            }
        }

        SlotTransferResult Transfer(ReorderDisposition disposition, NorreVio.Core.Contracts.PresentationText reason,
            long? accepted = null)
        {
            // Every outcome reads fresh profile state, so the result carries the current members
            // of both collections and the save state alongside the optional accepted revision.
            var state = GetProfileState(intent.Context.Workspace.ProfileId);
            return NorreVio.Core.Contracts.WorkspaceMovePresentation.Attach(new SlotTransferResult(intent.RequestId,
                disposition, reason.Canonical, intent, SafeReorderMembers(intent.Source, in state),
                SafeReorderMembers(intent.Destination, in state), state, new ReorderDurability(intent.RequestId, accepted,
                    state.Save, state.Durable?.Content.Revision, state.DurableSha256)), reason);
        }
    }
    /// <summary>
    /// A Page collection needs a `PageId` and an Independent collection must have none; neither may
    /// name a Slot. Any other shape throws.
    /// </summary>
    private static SlotTarget TransferTarget(ReorderCollection collection, Guid slot) =>
        collection switch
        {
            { Kind: ReorderCollectionKind.PageSlots, PageId: { } page, Slot: null }
                => new SlotTarget(collection.ProfileId, new PageLocalLocation(page), slot),
            { Kind: ReorderCollectionKind.IndependentSlots, PageId: null, Slot: null }
                => new SlotTarget(collection.ProfileId, new IndependentLocation(), slot),
            _ => throw MoveArgument("TransferCollection", "A Slot transfer requires an exact Page or Independent collection.")
        };

    /// <summary>
    /// A null `trim` clears the trim without inspecting the waveform.
    /// </summary>
    public async Task<WorkspaceAuthoringResult> SetWorkspaceTrimAsync(
        WorkspaceAuthoringContext context, VariantTrim? trim, CancellationToken cancellation = default)
    {
        AssetReference asset;
        lock (gate)
        {
            var fence = WorkspaceAdmission(context, AuthoringField.AudioAsset);
            if (fence is not null) return fence;
            if (Complete8(profiles[context.Workspace.ProfileId]) is null)
                return RefuseWorkspace(context, AuthoringField.AudioAsset,
                    new InvalidOperationException("Reversible trim requires extended Profile8."));
            // The asset is captured here so publication can later confirm it did not change while
            // the waveform was inspected.
            asset = SlotOwnership.ResolveSlot(profiles[context.Workspace.ProfileId], RequireSlot(context))
                .Variants.First(v => v.Id == RequireVariant(context)).Asset;
        }
        if (trim is not null)
        {
            var wave = await InspectWorkspaceWaveformAsync(
                RequireSlot(context), RequireVariant(context), asset, cancellation).ConfigureAwait(false);
            lock (gate)
            {
                // Admission is checked again after the await, because the workspace may have
                // changed while inspection ran outside the lock.
                var fence = WorkspaceAdmission(context, AuthoringField.AudioAsset);
                if (fence is not null) return fence;
                if (!wave.Decodable || !trim.Fits(wave.Frames))
                    return RefuseWorkspace(context, AuthoringField.AudioAsset,
                        new ArgumentException(wave.Error ?? "Choose at least one frame inside the original audio."));
                // A trim spanning the full audio is stored as null; for example, start 0 and end
                // 48000 on a 48000-frame wave clears the trim.
                if (trim.StartFrame == 0 && trim.EndFrame == wave.Frames)
                    trim = null;
            }
        }
        cancellation.ThrowIfCancellationRequested();
        return WorkspaceEdit(context, AuthoringField.AudioAsset, () =>
        {
            var variant = SlotOwnership.ResolveSlot(profiles[context.Workspace.ProfileId], RequireSlot(context))
                .Variants.First(v => v.Id == RequireVariant(context));
            // The publish step fails if the Variant's asset was replaced since it was captured,
            // and it edits only when the trim actually differs.
            if (variant.Asset != asset)
                throw new InvalidOperationException("The original asset changed before trim publication.");
            if (variant.Settings.Trim != trim)
                EditVariant(RequireSlot(context), RequireVariant(context), v =>
                    v with { Settings = v.Settings with { Trim = trim } });
            return null;
        });
    }

    public Task<AudioWaveform> InspectWorkspaceWaveformAsync(SlotTarget target, Guid variantId,
        AssetReference expectedAsset, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            Open();
            // The call throws if the profile was deleted or is missing, or if the Variant no
            // longer uses `expectedAsset`.
            if (deletedProfiles.Contains(target.ProfileId)
                || !profiles.TryGetValue(target.ProfileId, out var document)
                || SlotOwnership.FindSlot(document, target)?.Variants
                    .FirstOrDefault(v => v.Id == variantId)?.Asset != expectedAsset)
                throw new InvalidOperationException("The selected audio source changed.");
            // Without an `IAudioWaveform` implementation, a completed zero-frame waveform with an
            // explanation is returned, and no assets are held.
            if (audio is not IAudioWaveform inspector)
                return Task.FromResult(WaveformPresentation.Attach(
                    new AudioWaveform(expectedAsset, 0, GameplayAudioLimits.SampleRate,
                        null, [], "Waveform inspection is unavailable in this composition."),
                    NorreVio.Core.Contracts.PresentationText.Text(
                        "Audio.Waveform.Unavailable", "Waveform inspection is unavailable in this composition.")));
            // The asset is held and a linked token created so that either session shutdown or the
            // caller can cancel. Both are released in `InspectAsync`'s `finally`.
            var held = HoldAssets([expectedAsset]);
            var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
            var operation = InspectAsync();
            // The running inspection is registered against the profile through `TrackValidation`.
            TrackValidation(operation, target.ProfileId);
            return operation;

            async Task<AudioWaveform> InspectAsync()
            {
                try { return await inspector.InspectWaveformAsync(expectedAsset, linked.Token).ConfigureAwait(false); }
                finally { linked.Dispose(); ReleaseAssets(held); }
            }
        }
    }
    /// <summary>
    /// Half the processor count, clamped to 1–4: 12 processors give 6, which becomes 4, and 2
    /// processors give 1.
    /// </summary>
    private static readonly int PreparationParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
    /// <summary>
    /// A quarter of the processor count, clamped to 1–2: 4 processors give 1, and 16 give 4, which
    /// becomes 2.
    /// </summary>
    private static readonly int ProcessingPassParallelism = Math.Clamp(Environment.ProcessorCount / 4, 1, 2);

    /// <summary>
    /// Builds an appearance result stamped with the session's current `revision`.
    /// </summary>
    private AppearancePatchResult Appearance(long requestSequence, AppearanceDisposition disposition, string? detail = null, ImmutableArray<AppearanceFieldPath> conflicts = default, NorreVio.Core.Contracts.PresentationText? presentation = null) =>
        AppearanceResultPresentation.Attach(new(disposition, requestSequence, null, null, revision, detail, conflicts), presentation);
    private static void AddAppearanceWrite<T>(ICollection<AppearanceWrite> writes, AppearanceField field, Func<ProfileAppearance, T> read, Func<ProfileAppearance, T, ProfileAppearance> apply, T value, OverlayStyle? style = null)
    {
        // The write captures `value` in its apply closure and keys it by field plus the optional
        // style.
        writes.Add(new AppearanceWrite(new AppearanceFieldPath(field, style), document => read(document), document => apply(document, value), value!));
    }
    /// <summary>
    /// An undefined style is `Invalid`. If basis, effective and working appearances do not all
    /// select `style`, a `SelectedStyle` conflict is returned; otherwise the result is null.
    /// </summary>
    private static AppearanceProblem? AppearanceLineage(OverlayStyle style, ProfileAppearance basis, ProfileAppearance effective, ProfileAppearance working)
    {
        if (!Enum.IsDefined(style)) return new(AppearanceDisposition.Invalid, "Unknown style.", default, NorreVio.Core.Contracts.PresentationText.Text("Appearance.Reason.UnknownStyle", "Unknown style."));
        return basis.SelectedStyle == style && effective.SelectedStyle == style && working.SelectedStyle == style ? null
            : new(AppearanceDisposition.Conflict, "Selected style changed; obtain a current base.",
                [new AppearanceFieldPath(AppearanceField.SelectedStyle, null)],
                NorreVio.Core.Contracts.PresentationText.Text(
                    "Appearance.Reason.SelectedStyleChanged", "Selected style changed; obtain a current base."));
    }
    /// <summary>
    /// Scopes a write to one style's aesthetics: it reads that style's block and replaces only that
    /// block on apply.
    /// </summary>
    private static void Write<T>(ICollection<AppearanceWrite> writes, OverlayStyle style, AppearanceField field, Func<StyleAesthetics, T> read, Func<StyleAesthetics, T, StyleAesthetics> apply, T value) =>
        AddAppearanceWrite(writes, field, b => read(Style(b, style)), (c, v) => WithStyle(c, style, apply(Style(c, style), v)), value, style);
}
