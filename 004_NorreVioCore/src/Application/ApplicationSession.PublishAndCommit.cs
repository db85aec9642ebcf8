/*
 * Serializes subscriptions, publications, profile commits, creation and deletion for the session,
 * all under the shared `gate`. A subscriber first gets a seed message with the full editor state,
 * then one trimmed or full `Publication` per `Publish` call. `CommitCore` runs every lifecycle,
 * structural, binding and recording check before it changes anything. It then bumps the revision,
 * stores the profile, updates related state and publishes. Save queues share `gate`; deletion
 * captures its stores and durable preimages under the lock, then calls storage outside it.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>Serializes all commands and publications for one live configuration session.</summary>
public sealed partial class ApplicationSession
{
    public StateSubscription Subscribe()
    {
        // The seed is built and written under `gate`, and the shown callers of `Publish` also hold
        // it, so the seed is the first item a subscriber reads.
        lock (gate)
        {
            Open();
            var subscription = new StateSubscription(
                s =>
                {
                    lock (gate)
                    {
                        subscriptions.Remove(s);
                        s.Channel.Writer.TryComplete();
                    }
                },
                false,
                false);
            // The seed carries every profile, health entry and save state (plus the settings save
            // state), completeness per profile and the publication map.
            var initial = new EditorInitialState(
                [.. profiles.Values],
                settings,
                [.. health.Values],
                [.. saves.Values.Select(s => s.State), settingsSave.State],
                profiles.Keys.ToImmutableDictionary(id => id, Completeness),
                profilePublication.ToImmutableDictionary());
            var gameplay = GameplayPresentationLocked();
            subscriptions.Add(subscription);
            subscription.Channel.Writer.TryWrite(new(ViewLocked(), Initial: initial)
            {
                Appearance = AppearancePublicationLocked(),
                Gameplay = gameplay, GameplaySeed = true, Overlay = OverlayViewLocked(gameplay), OverlaySeed = true
            });
            return subscription;
        }
    }

    private void Open()
    {
        if (closing)
        {
            throw new InvalidOperationException("Session is shutting down.");
        }
    }

    /// <summary>
    /// Every call fences the appearance, overlay and radial contexts, refreshes input views and
    /// compacts history before the revision increments.
    /// </summary>
    private void Publish(
        ProfileDocument? profile = null,
        ApplicationSettings? applicationSettings = null,
        AssetHealth? assetHealth = null,
        Durability? durability = null,
        ImmutableArray<ProfileDocument> changedProfiles = default,
        bool radialMotionOnly = false)
    {
        var radialContentBefore = overlayContentRevision;
        FenceAppearanceContexts();
        FenceOverlayContexts();
        FenceRadialContext();
        PublishInputContext(!radialMotionOnly);
        PublishRadialInputView();
        CompactGameplayHistory();
        revision++;
        // A radial-motion-only publication stays motion-only only if the fencing steps did not
        // change `overlayContentRevision` and a radial exists. Otherwise the overlay content
        // revision catches up, e.g. from 40 to the new revision 42.
        radialMotionOnly = radialMotionOnly && radialContentBefore == overlayContentRevision && radial is not null;
        if (!radialMotionOnly) overlayContentRevision = revision;
        // Affected profiles are the changed ones, the given profile and the active profile,
        // deduplicated by id.
        var affected = (changedProfiles.IsDefault ? [] : changedProfiles.AsEnumerable())
            .Append(profile).Where(p => p is not null).Cast<ProfileDocument>();
        if (activeProfile is Guid active && profiles.TryGetValue(active, out var activeDocument))
            affected = affected.Append(activeDocument);
        var affectedProfiles = affected.DistinctBy(p => p.Id).ToImmutableDictionary(
            p => p.Id, p => Completeness(p.Id));
        // Durabilities cover only changed and given profiles, not the active one; each must have a
        // save queue and a publication entry, since both are indexed directly.
        var durabilities = (changedProfiles.IsDefault ? [] : changedProfiles.AsEnumerable())
            .Concat(profile is null ? [] : [profile]).DistinctBy(p => p.Id).Select(p => saves[p.Id].State);
        if (applicationSettings is not null) durabilities = durabilities.Append(settingsSave.State);
        var gameplay = GameplayPresentationLocked();
        var overlay = OverlayViewLocked(gameplay);
        var publication = new Publication(
            ViewLocked(), profile, applicationSettings, assetHealth, durability,
            changedProfiles, affectedProfiles, null, durabilities.ToImmutableArray(),
            (changedProfiles.IsDefault ? [] : changedProfiles.AsEnumerable())
                .Concat(profile is null ? [] : [profile])
                .DistinctBy(p => p.Id)
                .ToImmutableDictionary(p => p.Id, p => profilePublication[p.Id]))
        { Appearance = AppearancePublicationLocked(), Gameplay = gameplay, Overlay = overlay, RadialMotionOnly = radialMotionOnly };
        // `TryWrite` never blocks; gameplay-only subscribers get only the application view and
        // gameplay, and overlay-only subscribers also get the overlay.
        foreach (var subscription in subscriptions)
            subscription.Channel.Writer.TryWrite(subscription.GameplayOnly
                ? new(publication.Application) { Gameplay = gameplay, RadialMotionOnly = radialMotionOnly }
                : subscription.OverlayOnly
                    ? new(publication.Application) { Gameplay = gameplay, Overlay = overlay, RadialMotionOnly = radialMotionOnly }
                    : publication);
    }

    private DocumentSaveQueue<ProfileSaveSnapshot> NewQueue(Guid id)
    {
        // The queue shares `gate`, so its callbacks see the same locked state as the session.
        return new(
            gate,
            id,
            SaveProfileSnapshotAsync,
            () => DeleteProfileSnapshotAsync(id),
            durability => ProfileSaveChanged(id, durability),
            HoldProfileSnapshot);
    }

    private async Task<DocumentWrite> DeleteProfileSnapshotAsync(Guid id)
    {
        IProfile7ApplicationStore? successor7;
        IProfile8ApplicationStore? successor8;
        Profile7Document? expectedPreimage;
        Profile8Document? expectedPreimage8;
        // Stores and preimages are captured and the profile's persistence and cover holds are
        // released under the lock, before any awaited storage call.
        lock (gate)
        {
            successor8 = ApplicationStore8;
            expectedPreimage8 = profile6Persistence.GetValueOrDefault(id)?.Durable.Profile8;
            successor7 = ApplicationStore7;
            expectedPreimage = profile6Persistence.GetValueOrDefault(id)?.Durable.Profile7;
            ReleaseProfilePersistenceHolds(id);
            ReleaseApplicationCoverHolds(id);
        }
        // The Profile8 store takes precedence. Without a cached durable preimage it reads the
        // stored evidence, and anything other than a loaded profile returns NotCommitted without
        // deleting.
        if (successor8 is not null)
        {
            if (expectedPreimage8 is null)
            {
                var evidence = await successor8.ReadProfile8ApplicationEvidenceAsync(id).ConfigureAwait(false);
                if (evidence is not { Status: RestorationProfileStatus.Loaded, Profile: { } authoritative })
                    return new(CommitOutcome.NotCommitted, evidence.Detail ?? "The exact registered Profile8 deletion preimage is unavailable.");
                expectedPreimage8 = authoritative;
            }
            return await successor8.DeleteProfile8Async(expectedPreimage8).ConfigureAwait(false);
        }
        // Without a Profile7 store, or with its lifecycle disabled, deletion falls back to the
        // basic store.
        if (successor7 is null || !Profile7LifecycleEnabled)
            return await store.DeleteAsync(id).ConfigureAwait(false);
        if (expectedPreimage is null)
        {
            var evidence = await successor7.ReadProfile7ApplicationEvidenceAsync(id).ConfigureAwait(false);
            if (evidence is not { Status: RestorationProfileStatus.Loaded, Profile: { } authoritative })
                return new(CommitOutcome.NotCommitted, evidence.Detail ?? "The exact registered Profile7 deletion preimage is unavailable.");
            expectedPreimage = authoritative;
        }
        return await successor7.DeleteProfile7Async(expectedPreimage).ConfigureAwait(false);
    }

    /// <summary>
    /// Brings audio and health in line with a profile change. A previous variant whose asset
    /// changed or disappeared loses its health entry, e.g. variant V moving from asset A to B.
    /// Slots that are gone are removed from audio, or the whole profile is removed when `profile`
    /// is null. Each remaining slot is then reconfigured.
    /// </summary>
    private void Configure(ProfileDocument? profile, ProfileDocument? previous = null)
    {
        var slots = profile is null
            ? []
            : NorreVio.Core.Domain.SlotOwnership.EnumerateSlots(profile).Select(s => s.Slot).ToArray();
        var variants = slots.SelectMany(s => s.Variants).ToDictionary(v => v.Id, v => v.Asset);
        if (previous is not null)
        {
            foreach (var variant in NorreVio.Core.Domain.SlotOwnership.EnumerateSlots(previous)
                         .SelectMany(s => s.Slot.Variants))
            {
                if (variants.GetValueOrDefault(variant.Id) != variant.Asset) health.Remove((previous.Id, variant.Id));
            }
            if (profile is null) audio.RemoveProfile(previous.Id);
            else
            {
                var current = slots.Select(s => s.Id).ToHashSet();
                foreach (var member in NorreVio.Core.Domain.SlotOwnership.EnumerateSlots(previous))
                {
                    var slot = member.Slot;
                    if (!current.Contains(slot.Id)) audio.RemoveSlot(previous.Id, slot.Id);
                }
            }
        }
        foreach (var slot in slots)
            audio.Configure(new AudioSlot(profile!.Id, slot));
        if (profile is not null && preparingProfiles.ContainsKey(profile.Id))
            PrepareProfileAudio(profile.Id, false);
        if (profile is null && previous is not null) CancelProfilePreparation(previous.Id);
    }

    /// <summary>
    /// The `checked` addition turns overflow at `long.MaxValue` into an `InvalidOperationException`
    /// naming the field.
    /// </summary>
    private static long NextRevision(long current, string field)
    {
        try { return checked(current + 1); }
        catch (OverflowException error) { throw new InvalidOperationException($"{field} revision is exhausted; edit rejected.", error); }
    }

    private void Commit(ProfileDocument changed, Guid? deletedPage = null)
        => CommitCore(changed, deletedPage, null);

    private void CommitCore(
        ProfileDocument changed,
        Guid? deletedPage,
        EffectiveAudioValidation? validatedRecording,
        long? admittedGeneration = null,
        Guid? deletedPageSuccessor = null)
    {
        Open();
        // Without an admitted generation the normal mutation rules apply; with one, the generation
        // must still match the profile's current context.
        if (admittedGeneration is null) RequireProfileMutation(changed.Id);
        else if (admittedGeneration != ProfileContextGeneration(changed.Id))
            throw new InvalidOperationException("The captured authoring context is obsolete.");
        if (deletedProfiles.Contains(changed.Id)) throw new InvalidOperationException("Profile deletion is in progress.");
        // Throws `KeyNotFoundException` for an unregistered id.
        var current = profiles[changed.Id];
        if (ConfigurationValidation.StructuralError(changed, ApplicationSettings.Empty) is { } error)
            throw new ArgumentException(error);
        RequireCompatibleMutation(changed);

        // Tactical keys are checked only when they changed: the hold key through the global
        // conflict rule, the navigation key by exact match.
        if (changed.TacticalKeys != current.TacticalKeys)
        {
            if ((changed.TacticalKeys?.Hold is { } heldKey
                    && settings.Bindings.Values.Any(global => OverlayKeyBindings.ConflictsWithGlobal(heldKey, global)))
                || (changed.TacticalKeys?.Navigation is { } navigation
                    && settings.Bindings.Values.Contains(navigation)))
                throw new ArgumentException("The Tactical key conflicts with a global shortcut.");
        }

        // Only newly assigned bindings are checked against global shortcuts. A binding already
        // equal to a global one passes unchanged; changing a binding to that value throws.
        if (changed.PositionBindings.Any(binding =>
                current.PositionBindings.GetValueOrDefault(binding.Key) != binding.Value &&
                settings.Bindings.Values.Contains(binding.Value)) ||
            (changed.NextPageBinding != current.NextPageBinding &&
                changed.NextPageBinding is { } page &&
                settings.Bindings.Values.Contains(page)) ||
            (changed.HideOverlayBinding != current.HideOverlayBinding &&
                changed.HideOverlayBinding is { } hide &&
                settings.Bindings.Values.Contains(hide)) ||
            changed.IndependentSlots.Any(member => member.DirectBinding is { } binding
                && (current.IndependentSlots.FirstOrDefault(s => s.Slot.Id == member.Slot.Id)?.DirectBinding
                        != binding)
                && settings.Bindings.Values.Contains(binding)))
        {
            throw new ArgumentException("New global binding conflict requires reviewed takeover.");
        }

        // An edit equal to the current document changes nothing: no revision bump and no
        // publication.
        if (changed == current)
        {
            return;
        }

        // The revision is assigned before the recording check, so a validated take must target
        // this new revision.
        changed = changed with { Revision = NextProfileRevision(current.Id, 1) };
        if (validatedRecording is not null
            && (validatedRecording.ProfileId != changed.Id
                || validatedRecording.ProfileRevision != changed.Revision
                || !validatedRecording.Valid
                || !audio.IsCurrentEffectiveValidation(validatedRecording)))
        {
            throw new InvalidOperationException("Recording validation changed before publication; the take was discarded.");
        }
        // Without an explicit successor, the editor moves to the page now at the removed page's
        // old index, clamped to the last page. Example: [A,B,C] with C removed becomes [A,B], and
        // min(2,1)=1 selects B. With no pages left the result is null.
        var successor = deletedPageSuccessor ?? (deletedPage is { } removed && !changed.Pages.IsEmpty
            ? changed.Pages[Math.Min(
                ArraySearch.FindIndex(current.Pages, p => p.Id == removed),
                changed.Pages.Length - 1)].Id
            : null);
        InheritAppearance(changed, current);
        PrepareWorkingRetirement(changed, current);

    profiles[changed.Id] = changed;
    RefreshAssetHolds(changed.Id, true);
        // Previews and recordings are retired unless the edit counts as a protected empty edit.
        if (!IsProtectedEmptyEdit(changed))
        {
            RetireChangedPreview(changed);
            RetireChangedRecording(changed);
        }
        // The editing page moves only when the deleted page was the one open in this profile.
        if (deletedPage is not null && editingProfile == changed.Id && editingPage == deletedPage)
            editingPage = successor;
        EvaluateWorking(changed, validatedRecording);
        Publish(changed, durability: saves[changed.Id].State);
    }

    public Guid CreateProfile(string name)
    {
        // When any managed or application store is configured, creation blocks on the async path.
        if (ManagedAssets is not null || ApplicationStore7 is not null || ApplicationStore8 is not null)
            return CreateProfileAsync(name).GetAwaiter().GetResult();
        lock (gate)
        {
            Open();
            var profile = NewProfile(name);
            profiles.Add(profile.Id, profile);
            saves.Add(profile.Id, NewQueue(profile.Id));
            EvaluateWorking(profile, null);
            Publish(profile, durability: saves[profile.Id].State);
            return profile.Id;
        }
    }

    public void RenameProfile(Guid id, string name)
    {
        lock (gate)
        {
            // The rename goes through `Commit`, so names are subject to the same structural
            // validation and revision bump as other edits.
            Commit(profiles[id] with { Name = name });
        }
    }

    public void SelectForEditing(Guid profileId, Guid? pageId = null)
        => SelectForEditingCore(profileId, pageId, true);
}
