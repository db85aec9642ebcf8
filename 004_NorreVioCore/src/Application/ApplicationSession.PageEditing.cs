/*
 * Edits the stored profile documents under gate. Page, slot, variant, binding and policy changes
 * build a new immutable document with `with` and hand it to Commit. Deleting a profile clears
 * every per-profile map and cancels its pending validations before publishing. A recheck validates
 * a variant only while its working asset equals the published one. It runs audio validation in a
 * background task that holds the asset, and applies the result only if it is still current. Input
 * entry points share one handler, which traces its decision unless an early keyboard capture is
 * supplied.
 */
namespace NorreVio.Core.Application;

using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Expects gate held; does nothing when the id is not in profiles. Deleting the active profile
    /// clears the active page and starts a new gameplay group. Under the successor lifecycle it
    /// also drops the restoration context and bumps the page generation, so outstanding page tokens
    /// go stale.
    /// </summary>
    void DeleteProfileLocked(Guid id)
    {
        if (!profiles.Remove(id, out _))
        {
            return;
        }

        if (activeProfile == id)
        {
            if (SuccessorLifecycleEnabled)
            {
                AcceptRestorationContext(null);
                pageContextGeneration = checked(pageContextGeneration + 1);
                TrackRestorationIntent(restorationContext);
            }
            activeProfile = activePage = null;
            gameplayGroup = Guid.NewGuid();
        }
        if (editingProfile == id)
        {
            editingProfile = editingPage = null;
        }
        if (workspaceResult?.Capability?.ProfileId == id)
        {
            workspaceResult = workspaceResult with { Capability = null };
        }
        // The removed effective document is passed to Configure after every per-profile entry has
        // been dropped.
        effectiveProfiles.Remove(id, out var removedEffective);
        profilePublication.Remove(id);
        RetireAppearanceEditing(id);
        RefreshAssetHolds(id, false);
        unavailableEffectiveProfiles.Remove(id);
        effectiveValidationGeneration.Remove(id);
        // Candidate and published validations are cancelled without waiting; the cancellation
        // tasks are tracked instead.
        if (effectiveValidationCancellation.Remove(id, out var candidateCancellation))
        {
            TrackValidation(CancelValidation(candidateCancellation));
        }
        if (publishedValidationCancellation.Remove(id, out var publishedCancellation))
        {
            TrackValidation(CancelValidation(publishedCancellation));
        }

        Configure(null, removedEffective);
        // Publishes with the save state still stored under the deleted id.
        Publish(null, null, null, saves[id].State);
    }
    /// <summary>
    /// The new page starts with no slots and is appended after the existing pages.
    /// </summary>
    public Guid AddPage(Guid profileId, string name)
    {
        lock (gate)
        {
            var profile = profiles[profileId];
            var page = new PageDocument(Guid.NewGuid(), name, []);
            Commit(profile with { Pages = profile.Pages.Add(page) });
            return page.Id;
        }
    }
    public void RenamePage(Guid profileId, Guid pageId, string name)
    {
        lock (gate) EditPage(profileId, pageId, page => page with { Name = name });
    }
    /// <summary>
    /// A page id not in the profile gives index -1, which Move rejects with
    /// ArgumentOutOfRangeException.
    /// </summary>
    public void MovePage(Guid profileId, Guid pageId, int position)
    {
        lock (gate)
        {
            var profile = profiles[profileId];
            Commit(profile with
            {
                Pages = Move(profile.Pages, profile.Pages.FindIndex(x => x.Id == pageId), position)
            });
        }
    }
    public void DeletePage(Guid profileId, Guid pageId)
    {
        lock (gate)
        {
            Open();
            var profile = profiles[profileId];
            var index = profile.Pages.FindIndex(x => x.Id == pageId);
            if (index < 0)
            {
                throw new ArgumentException("Page not in Profile.");
            }

            var remainingPages = profile.Pages.RemoveAt(index);
            // The removed page's id is passed to Commit together with the shortened document.
            Commit(profile with { Pages = remainingPages }, pageId);
        }
    }
    public void NavigatePage(Guid pageId)
    {
        lock (gate)
        {
            Open();
            // The page must belong to the published (effective) profile, not the working copy.
            if (!activeProfile.HasValue || !effectiveProfiles[activeProfile.Value].Pages.Any(p => p.Id == pageId))
            {
                throw new ArgumentException("Page not active Profile's published member.");
            }
            // Re-selecting the current page returns without bumping the generation or publishing.
            if (activePage == pageId)
            {
                return;
            }
            if (SuccessorLifecycleEnabled)
            {
                pageContextGeneration = checked(pageContextGeneration + 1);
            }
            activePage = pageId;
            Publish();
        }
    }
    public Guid AddSlot(Guid profileId, Guid pageId, string label)
    {
        lock (gate)
        {
            // Under the successor lifecycle, a complete candidate holding a placeholder slot with
            // an empty id is checked by RequireCompatibleMutation first. If that throws, nothing
            // is committed. Replace swaps the first element equal to the page.
            if (SuccessorLifecycleEnabled)
            {
                var currentProfile = profiles[profileId];
                var page = currentProfile.Pages.First(p => p.Id == pageId);
                var candidate = new SlotDocument(Guid.Empty, label, SelectionMode.Random, new(1), []);
                var replacement = page with { Slots = page.Slots.Add(candidate) };
                var completeCandidate = currentProfile with { Pages = currentProfile.Pages.Replace(page, replacement) };
                RequireCompatibleMutation(completeCandidate);
            }
            // New slots default to Random selection, gain settings built from 1, and no variants.
            var slot = new SlotDocument(Guid.NewGuid(), label, SelectionMode.Random, new(1), []);
            EditPage(profileId, pageId, page => page with { Slots = page.Slots.Add(slot) });
            return slot.Id;
        }
    }
    public void MoveSlot(Guid profileId, Guid pageId, Guid slotId, int position) => MoveSlot(new(profileId, new PageLocalLocation(pageId), slotId), position);
    public void DeleteSlot(Guid profileId, Guid pageId, Guid slotId) => DeleteSlot(new(profileId, new PageLocalLocation(pageId), slotId));
    public void ConfigureSlot(Guid profileId, Guid pageId, Guid slotId, string label, SelectionMode mode, GainSettings defaults)
    {
        lock (gate) EditSlot(profileId, pageId, slotId,
            s => s with { Label = label, Mode = mode, Defaults = defaults });
    }
    public void SetPositionBinding(Guid profileId, int position, Binding? binding)
    {
        lock (gate)
        {
            var profile = profiles[profileId];
            // Positions are 1-based; 0 or less throws. The profile lookup above runs before this
            // check.
            if (position < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            // An equal binding returns without a commit; a null binding removes the position's
            // entry instead of storing null.
            if (profile.PositionBindings.GetValueOrDefault(position) == binding)
            {
                return;
            }
            Commit(profile with
            {
                PositionBindings = binding is null
                    ? profile.PositionBindings.Remove(position)
                    : profile.PositionBindings.SetItem(position, binding)
            });
        }
    }
    public void SetPageBinding(Guid profileId, Binding? binding)
    {
        lock (gate)
        {
            var profile = profiles[profileId];
            if (profile.NextPageBinding == binding)
            {
                return;
            }
            // TacticalKeys are regenerated from the profile as it was before this change, and only
            // when Complete8 returns non-null; otherwise the existing keys are kept.
            Commit(profile with
            {
                NextPageBinding = binding,
                TacticalKeys = Complete8(profile) is null ? profile.TacticalKeys : OverlayKeyBindings.Tactical(profile)
            });
        }
    }
    public void ConfigureSettings(float masterGain, VoiceInputMode voice,
        ImmutableDictionary<GlobalAction, Binding>? bindings = null)
    {
        lock (gate)
        {
            Open();
            // Passing null bindings keeps the current ones.
            var candidate = ForSettingsMutation(settings with
            {
                MasterGain = masterGain,
                Voice = voice,
                Bindings = bindings ?? settings.Bindings
            });
            // Only keys present in the candidate whose value differs count as changes, so an
            // unchanged binding never blocks on catalog completeness.
            var bindingChanges = candidate.Bindings
                .Where(b => settings.Bindings.GetValueOrDefault(b.Key) != b.Value).ToArray();
            if (!catalogComplete && bindingChanges.Length != 0)
            {
                throw new InvalidOperationException(
                    "Global binding changes require a completely inspected configured Profile catalog.");
            }
            // Rejects the whole candidate if validation reports an error or any changed binding
            // has at least one conflict.
            if (ConfigurationValidation.Error(candidate) is not null || bindingChanges.Any(b => Conflicts(b.Value).Length > 0))
                throw new ArgumentException("Invalid or conflicting settings. Use reviewed global takeover for Profile conflicts.");
            CommitSettings(candidate);
        }
    }
    public void SetPlaybackPolicy(Guid profileId, PlaybackPolicy policy)
    {
        lock (gate)
        {
            Commit(profiles[profileId] with { Policy = policy });
        }
    }
    public VariantEdit AddVariant(Guid profileId, Guid pageId, Guid slotId,
        string label, string path, VariantSettings? variantSettings = null) =>
        AddVariant(new(profileId, new PageLocalLocation(pageId), slotId), label, path, variantSettings);
    public Task<AssetHealth> ReplaceAsset(Guid profileId, Guid pageId, Guid slotId,
        Guid variantId, string path) =>
        ReplaceAsset(new(profileId, new PageLocalLocation(pageId), slotId), variantId, path);
    public void ConfigureVariant(Guid profileId, Guid pageId, Guid slotId, Guid variantId,
        string label, VariantSettings value)
    {
        lock (gate) EditVariant(profileId, pageId, slotId, variantId,
            v => v with { Label = label, Settings = value });
    }
    public void MoveVariant(Guid profileId, Guid pageId, Guid slotId, Guid variantId, int position)
    {
        lock (gate) EditSlot(profileId, pageId, slotId, s => s with
        {
            Variants = Move(s.Variants, s.Variants.FindIndex(v => v.Id == variantId), position)
        });
    }
    public void DeleteVariant(Guid profileId, Guid pageId, Guid slotId, Guid variantId)
    {
        lock (gate) EditSlot(profileId, pageId, slotId, s =>
            s with { Variants = s.Variants.Remove(s.Variants.First(v => v.Id == variantId)) });
    }
    public Task<AssetHealth> Recheck(Guid profileId, Guid variantId)
    {
        lock (gate)
        {
            Open();
            // Rechecks are refused while the profile's deletion is in progress. The variant is
            // looked up in the working profile.
            if (deletedProfiles.Contains(profileId))
            {
                throw new InvalidOperationException("Profile deletion is in progress.");
            }
            var variant = FindVariant(profileId, variantId)
                ?? throw new ArgumentException("Variant not found.");
            return ValidateLocked(profileId, variant);
        }
    }
    /// <summary>
    /// Searches every slot the profile owns and returns the first variant with the id, or null for
    /// a null profile.
    /// </summary>
    static VariantDocument? FindVariant(ProfileDocument? profile, Guid id) => profile is null
        ? null
        : SlotOwnership.EnumerateSlots(profile).SelectMany(s => s.Slot.Variants)
            .FirstOrDefault(v => v.Id == id);
    VariantDocument? FindVariant(Guid profileId, Guid id) =>
        FindVariant(profiles.GetValueOrDefault(profileId), id);
    Task<AssetHealth> ValidateLocked(Guid profileId, VariantDocument variant)
    {
        var currentReference = FindVariant(effectiveProfiles.GetValueOrDefault(profileId), variant.Id)?.Asset;
        // When the working asset differs from the published one, the result is Unknown and audio
        // validation is never started.
        if (currentReference != variant.Asset)
        {
            return Task.FromResult(new AssetHealth(profileId, variant.Id, variant.Asset, HealthStatus.Unknown, null,
                "Working asset is not in the published Profile; correct Profile validation before Recheck."));
        }
        var request = audio.CaptureValidation(profileId, variant.Id, variant.Asset);
        // The asset stays held until the finally block, whether validation succeeds, is cancelled
        // or throws.
        var held = HoldAssets([variant.Asset]);
        // Uses the session lifetime token when no managed assets exist, otherwise a per-profile
        // token.
        var token = ManagedAssets is null ? lifetime.Token : AssetToken(profileId);
        var task = Task.Run(async () =>
        {
            try
            {
                var result = await audio.ValidateAsync(request, token).ConfigureAwait(false);
                lock (gate) ApplyHealth(result);
                return result;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return new AssetHealth(profileId, variant.Id, variant.Asset, HealthStatus.Unknown, null,
                    "Audio validation cancelled by its owner.");
            }
            finally
            {
                ReleaseAssets(held);
            }
        });
        TrackValidation(task, profileId);
        return task;
    }
    void ApplyHealth(AssetHealth result)
    {
        // Results are dropped when the session is closing, the profile is being deleted, the
        // published asset changed, or audio reports the result as no longer current.
        if (closing || deletedProfiles.Contains(result.ProfileId) ||
            FindVariant(effectiveProfiles.GetValueOrDefault(result.ProfileId), result.VariantId)?.Asset != result.Asset ||
            !audio.IsCurrentHealth(result))
        {
            return;
        }
        health[(result.ProfileId, result.VariantId)] = result;
        // Evidence reevaluation waits while the profile is preparing; the health entry and
        // publication still happen.
        if (preparingProfiles.GetValueOrDefault(result.ProfileId)?.Pending != true)
        {
            ReevaluateAudioEvidence(result.ProfileId);
        }
        Publish(profiles.GetValueOrDefault(result.ProfileId), null, result);
    }
    void EditVariant(Guid profile, Guid page, Guid slot, Guid variant,
        Func<VariantDocument, VariantDocument> edit)
    {
        EditVariant(new(profile, new PageLocalLocation(page), slot), variant, edit);
    }
    void EditSlot(Guid profile, Guid page, Guid slot, Func<SlotDocument, SlotDocument> edit)
    {
        EditSlot(new(profile, new PageLocalLocation(page), slot), edit);
    }
    void EditPage(Guid profile, Guid page, Func<PageDocument, PageDocument> edit)
    {
        var document = profiles[profile];
        // A missing page throws before the edit runs. An edit that returns an equal page commits
        // nothing.
        var target = document.Pages.FindIndex(x => x.Id == page);
        if (target < 0)
        {
            throw new ArgumentException("Page not in Profile.");
        }

        var updated = edit(document.Pages[target]);
        if (updated != document.Pages[target])
        {
            Commit(document with { Pages = document.Pages.SetItem(target, updated) });
        }
    }
    static ImmutableArray<T> Move<T>(ImmutableArray<T> source, int from, int to)
    {
        // Example: [A,B,C] moving from 0 to 2 removes A to give [B,C], then inserts A at 2 to give
        // [B,C,A]. The target may go up to Length-1 because the removal frees a slot.
        if (from < 0 || to < 0 || to >= source.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(to));
        }
        return from == to ? source : source.RemoveAt(from).Insert(to, source[from]);
    }
    public TriggerResult HandleInput(NormalizedInput input) =>
        HandleInput(input, false);
    public TriggerResult HandleInteractionInput(NormalizedInput input) =>
        HandleInput(input, true);
    TriggerResult HandleInput(NormalizedInput input, bool interactionOnly, RadialKeyObservation? key = null,
        EarlyKeyboardCapture? early = null)
    {
        // With an early keyboard capture, the decision is returned without tracing.
        if (early is not null)
        {
            return HandleInputDecision(input, interactionOnly, key, early);
        }
        return TraceTrigger(HandleInputDecision(input, interactionOnly, key, null), "application.input-result");
    }
}
