/*
 * Helpers for ApplicationSession that settle a profile toggle and build edited profile documents.
 * The toggle deactivates the active profile if there is one, otherwise activates the candidate. It
 * reports every outcome through the supplied TaskCompletionSource instead of throwing, except an
 * OutOfMemoryException, which propagates. The other members mostly return new immutable documents
 * through `with` copies: placing a copied variant, removing a slot, and remapping variant assets
 * across pages, slots and independent slots. The rest are predicates for appearance-write
 * conflicts, WAV conversion eligibility and trim fit, plus release of held asset handles once
 * validation finishes.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Deactivation takes priority, so when both ids are present only the active one is used.
    /// Results go through TrySetResult, so a completion that is already set keeps its existing
    /// value.
    /// </summary>
    private async Task CompleteProfileToggleAsync(
        Guid? active,
        Guid? candidate,
        long context,
        TaskCompletionSource<ProfileToggleResult> completion)
    {
        try
        {
            if (active is Guid activeId)
            {
                DeactivateResult result = await RequestDeactivateProfileAndJoinAsync(CaptureDeactivateIntent(activeId, null), default)
                    .ConfigureAwait(false);
                // Success needs an Accepted disposition and a cleanup of None or Joined. Any other
                // cleanup state is reported as a failure carrying the diagnosis and detail.
                bool deactivated = result.Disposition == DeactivateDisposition.Accepted
                    && (result.Cleanup == DeactivateCleanup.None || result.Cleanup == DeactivateCleanup.Joined);
                string message = deactivated
                    ? "Profile deactivated."
                    : "The Profile could not finish deactivation. " + result.Diagnosis.ToString() + " " + result.Detail;
                completion.TrySetResult(ProfileTogglePresentation.Attach(
                    new ProfileToggleResult(deactivated, activeId, false, message),
                    deactivated
                        ? PresentationText.Text("Profile.Toggle.Deactivated", message)
                        : PresentationText.Text("Profile.Toggle.DeactivationFailed", message, result.Diagnosis.ToString(), DeactivationPresentation.For(result))));
            }
            else if (candidate is Guid candidateId)
            {
                // The context value is passed straight to activation, so a stale context can
                // surface here as a non-accepted disposition.
                ApplicationCommandResult activation = await ActivateProfileAsync(candidateId, context).ConfigureAwait(false);
                bool activated = activation.Disposition == ApplicationCommandDisposition.Accepted;
                string message = activated
                    ? "Profile activated."
                    : "The chosen Profile could not enter Gameplay. " + activation.DiagnosticCode;
                // The third result field is true only after a successful activation; the
                // deactivation branch always passes false.
                completion.TrySetResult(ProfileTogglePresentation.Attach(
                    new ProfileToggleResult(activated, candidateId, activated, message),
                    activated
                        ? PresentationText.Text("Profile.Toggle.Activated", message)
                        : PresentationText.Text("Profile.Toggle.ActivationFailed", message, activation.DiagnosticCode)));
            }
            else
            {
                completion.TrySetResult(ProfileTogglePresentation.Attach(
                    new ProfileToggleResult(false, null, false, "Select a Profile in Studio before using Toggle Active Profile."),
                    PresentationText.Text("Profile.Toggle.Select", "Select a Profile in Studio before using Toggle Active Profile.")));
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any exception other than OutOfMemoryException becomes a failed result naming
            // whichever id was in play, with the active id preferred over the candidate.
            completion.TrySetResult(ProfileTogglePresentation.Attach(
                new ProfileToggleResult(false, active ?? candidate, false, "The Profile transition could not finish. " + error.Message),
                PresentationText.Text("Profile.Toggle.Failed", "The Profile transition could not finish. " + error.Message, ExceptionPresentation.For(error))));
        }
    }

    /// <summary>
    /// Returns a closure that edits a profile later rather than editing one now. When add is false,
    /// variantId must already exist in the resolved slot, or First throws.
    /// </summary>
    private static Func<ProfileDocument, ProfileDocument> PlaceCopiedVariant(
        SlotTarget target,
        bool add,
        Guid variantId,
        CandidateAssetWrite copied)
        => profile =>
        {
            SlotDocument slot = SlotOwnership.ResolveSlot(profile, target);
            // Adding appends a variant named "New Variant" with empty settings. Replacing keeps
            // the existing variant's position and settings and swaps only its Asset.
            ImmutableArray<VariantDocument> variants = add
                ? slot.Variants.Add(new VariantDocument(variantId, "New Variant", copied.Asset, new VariantSettings(null)))
                : slot.Variants.SetItem(
                    ArraySearch.FindIndex(slot.Variants, v => v.Id == variantId),
                    slot.Variants.First(v => v.Id == variantId) with { Asset = copied.Asset });
            return ProfileWithSlot(profile, target, slot with { Variants = variants });
        };

    private ApplicationCommandResult ProfileCommandResult(
        ApplicationCommandDisposition disposition,
        Guid profileId,
        long contextGeneration,
        string reason)
        => CommandResult(disposition, profileId, contextGeneration, reason, null, null);

    /// <summary>
    /// Removes the first slot whose id equals target.SlotId, with the index from FindIndex passed
    /// straight to RemoveAt.
    /// </summary>
    private static PageDocument RemoveTargetSlot(PageDocument page, SlotTarget target)
        => page with { Slots = page.Slots.RemoveAt(ArraySearch.FindIndex(page.Slots, s => s.Id == target.SlotId)) };

    /// <summary>
    /// Clears the old trim along with the old asset. The new revision is derived from the old
    /// asset's revision, labelled with the profile and variant ids.
    /// </summary>
    private static VariantDocument ReplaceVariantAsset(VariantDocument variant, string path, SlotTarget target, Guid variantId)
        => variant with
        {
            Settings = variant.Settings with { Trim = null },
            Asset = new AssetReference(path, NextRevision(variant.Asset.Revision, $"Asset {target.ProfileId}/{variantId}")),
        };

    /// <summary>
    /// Only builds a deferred factory: nothing is saved until the returned delegate runs, and it
    /// runs with no cancellation token.
    /// </summary>
    private Func<Task<DocumentWrite>> SaveSettingsSnapshot(ApplicationSettings next)
        => () => SaveSettingsSnapshotAsync(next, default);

    /// <summary>
    /// Conflicts when the effective value moved away from the basis to something other than the
    /// written value, or the working copy moved away from the effective value likewise. For
    /// example, with basis 1, effective 2 and write 3 there is a conflict; with effective 3 there
    /// is none.
    /// </summary>
    private static bool ConflictsWithAppearanceWrite(
        AppearanceWrite write,
        CompleteApplicationProfile effective,
        ProfileAppearance basis,
        CompleteApplicationProfile working)
        => (!object.Equals(write.Read(effective.Appearance), write.Read(basis))
                && !object.Equals(write.Read(effective.Appearance), write.Value))
            || (!object.Equals(write.Read(working.Appearance), write.Read(effective.Appearance))
                && !object.Equals(write.Read(working.Appearance), write.Value));

    /// <summary>
    /// The finally block releases the held handles whether the work succeeds, faults or is
    /// cancelled.
    /// </summary>
    private static async Task<EffectiveAudioValidation> ReleaseAfterValidationAsync(
        Task<EffectiveAudioValidation> work,
        IDisposable[] held)
    {
        try { return await work.ConfigureAwait(false); }
        finally { ReleaseAssets(held); }
    }

    /// <summary>
    /// All four fields must match, so a validation for the same variant in another slot or location
    /// is not treated as this copy's.
    /// </summary>
    private static bool IsCopiedVariantValidation(
        EffectiveVariantValidation validation,
        Guid variantId,
        AssetReference copied,
        SlotTarget target)
        => validation.VariantId == variantId
            && validation.Asset == copied
            && validation.SlotId == target.SlotId
            && validation.Location == target.Location;

    /// <summary>
    /// Only WAV assets that carry an asset id qualify, and never a profile/asset pair already
    /// recorded in conversionFailures.
    /// </summary>
    private bool IsConvertibleWav(VariantDocument variant, Guid profileId)
        => variant.Asset.GetManagedFormat() == ManagedAudioFormat.Wav
            && variant.Asset.AssetId is Guid assetId
            && !conversionFailures.Contains((profileId, assetId));

    /// <summary>
    /// Variants whose asset is not a key in the map are returned unchanged.
    /// </summary>
    private static Func<VariantDocument, VariantDocument> RemapVariantAsset(Dictionary<AssetReference, AssetReference> map)
        => v => map.TryGetValue(v.Asset, out AssetReference replaced) ? v with { Asset = replaced } : v;

    /// <summary>
    /// The array is freshly built and held nowhere else, so wrapping it without a copy leaves no
    /// outside reference able to mutate the result.
    /// </summary>
    private static SlotDocument MapSlotVariants(SlotDocument slot, Func<VariantDocument, VariantDocument> map)
        => slot with { Variants = ImmutableCollectionsMarshal.AsImmutableArray(slot.Variants.Select(map).ToArray()) };

    private static PageDocument MapPageVariants(PageDocument page, Func<VariantDocument, VariantDocument> map)
        => page with { Slots = ImmutableCollectionsMarshal.AsImmutableArray(page.Slots.Select(s => MapSlotVariants(s, map)).ToArray()) };

    private static IndependentSlotDocument MapIndependentSlotVariants(IndependentSlotDocument independent, Func<VariantDocument, VariantDocument> map)
        => independent with { Slot = MapSlotVariants(independent.Slot, map) };

    /// <summary>
    /// The hold is disposed before retiring, and the returned candidate has Copied cleared, so
    /// callers no longer see the retired copy.
    /// </summary>
    private async Task<ConversionCandidate> RetireConversionCandidateAsync(
        IProfileAssetStore storage,
        Guid profileId,
        VariantDocument variant,
        AssetReference old,
        AssetReference copied,
        IDisposable? hold,
        string detail,
        bool cancelled = false)
    {
        hold?.Dispose();
        ConversionCandidate candidate = new(old, variant.Id, copied, null, detail, cancelled);
        await RetireConverted(storage, profileId, candidate).ConfigureAwait(false);
        return candidate with { Copied = null };
    }

    /// <summary>
    /// Applies only while the variant still points at the old asset. Frame counts above
    /// int.MaxValue count as not fitting before the int cast, so the cast never truncates.
    /// </summary>
    private static bool TrimNoLongerFits(VariantDocument variant, AssetReference old, OriginalAudioDuration geometry)
        => variant.Asset == old
            && variant.Settings.Trim is { } trim
            && (geometry.Frames > int.MaxValue || !trim.Fits((int)geometry.Frames));
}
