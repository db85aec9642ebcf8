/*
 * Builds the input candidates from the global bindings and the active Profile, picks a target for
 * a normalized input by the most specific unambiguous modifier match, and reports which modifier
 * bits matter for a key. `InputContextNow` reduces the session state to an `InputContextState`
 * record, and a new `InputContextToken` is published only when that record changes. Callers
 * validate a token under `gate` before they act. Settings language mutation, asset diagnostics and
 * slot edit helpers live here too.
 */
using System.Collections.Immutable;
using System.Numerics;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
namespace NorreVio.Core.Application;
public sealed partial class ApplicationSession {
    /// <summary>Current input semantics; superseded immutable contexts cannot claim relevance.</summary>
    public InputContextToken InputContext => Volatile.Read(ref inputContextToken);
    public bool CommandKeySuppressionEnabled => Volatile.Read(ref settings).PreventCommandKeyDelivery;
    /// <summary>
    /// Read without the lock. Returns false when suppression is off (the exclusion set is null),
    /// when the key is excluded, or when a pending keyboard admission uses it as a push-to-talk
    /// key.
    /// </summary>
    public bool CanSuppressPrincipal(int scan) => Volatile.Read(ref suppressionExcludedKeys) is { } excluded && !excluded.Contains(scan) &&
        !(Volatile.Read(ref pendingKeyboardAdmission) is { } admission && admission.PttKeys.Contains(scan));
    /// <summary>Gate-held snapshot of the current input candidates.</summary>
    List<(Binding Binding, InputTarget Target)> InputCandidates() {
        // Global bindings come first, followed by the active Profile's position, navigation,
        // hide-overlay, independent and tactical bindings.
        List<(Binding Binding, InputTarget Target)> candidates = [..settings.Bindings.Select(b => (b.Value, (InputTarget)new GlobalInputTarget(b.Key)))];
        if (activeProfile is Guid id) {
            ProfileDocument active = effectiveProfiles[id];
            candidates.AddRange(active.PositionBindings.Select(b => (b.Value, (InputTarget)new PositionInputTarget(b.Key))));
            // The ordinary next-Page binding is left out while tactical key mode is on.
            if (!TacticalKeyMode && active.NextPageBinding is not null) candidates.Add((active.NextPageBinding, new NavigationInputTarget()));
            if (active.HideOverlayBinding is not null) candidates.Add((active.HideOverlayBinding, new HideOverlayInputTarget()));
            candidates.AddRange(active.IndependentSlots.Where(s => s.DirectBinding is not null).Select(s =>
                (s.DirectBinding!, (InputTarget)new IndependentInputTarget(new(id, new IndependentLocation(), s.Slot.Id)))));
            if (TacticalConfigured && OverlayKeyBindings.Tactical(active) is { } tactical) {
                if (tactical.Hold is not null) candidates.AddRange(OverlayKeyBindings.PhysicalHolds(tactical.Hold).Select(h => (h, (InputTarget)new TacticalHoldInputTarget())));
                // With a radial present, the tactical navigation target replaces ordinary
                // navigation and any position or independent binding equal to it, so only one
                // target claims that binding.
                if (radial is not null && tactical.Navigation is { } navigation) {
                    candidates.RemoveAll(c => c.Target is NavigationInputTarget ||
                        (c.Binding == navigation && c.Target is PositionInputTarget or IndependentInputTarget));
                    candidates.Add((navigation, new TacticalNavigationInputTarget()));
                }
            }
        }
        return candidates;
    }
    /// <summary>
    /// A candidate matches when its scan code is equal and all of its modifiers are held; extra
    /// held modifiers are allowed. Groups are ordered by modifier count, most first. The first
    /// group holding exactly one candidate wins, and an ambiguous group is skipped. Example: with
    /// Ctrl+Shift+K held and bindings K, Ctrl+K and Shift+K, the one-modifier group has two matches
    /// and is skipped, so K is selected.
    /// </summary>
    static InputTarget? SelectInput(IEnumerable<(Binding Binding, InputTarget Target)> candidates, NormalizedInput input) {
        var groups = candidates.Where(c => c.Binding.ScanCode == input.ScanCode &&
            (c.Binding.Modifiers & input.Modifiers) == c.Binding.Modifiers)
            .GroupBy(c => BitOperations.PopCount((uint)c.Binding.Modifiers))
            .OrderByDescending(g => g.Key);
        foreach (var group in groups) if (group.Count() == 1) return group.Single().Target;
        return null;
    }
    /// <summary>Precise non-escalating modifier relevance for a primary input in the current immutable snapshot.</summary>
    public InputRelevance? InspectInputRelevance(InputContextToken context, int primary, bool interactionOnly) {
        lock (gate) {
            // Returns null when reporting is suspended or the token is stale.
            if (ReportingCommandsSuspended || !InputContextCurrent(context)) return null;
            var candidates = InputCandidates().Where(c => c.Binding.ScanCode == primary).ToArray();
            // One decision for each of the 16 combinations of the four modifier bits.
            var decisions = new (InputTarget? Target, bool Intent)[16];
            for (int modifiers = 0; modifiers < 16; modifiers++) {
                var input = new NormalizedInput(primary, (Modifiers)modifiers, false, false);
                var target = SelectInput(candidates, input);
                // During interaction, a matched target becomes an intent with a null target,
                // except for the two paste actions, which stay as targets.
                bool intent = target is not null && (interactionOnly || interactionState || interactionTransition) &&
                    target is not GlobalInputTarget { Action: GlobalAction.PasteProfiles or GlobalAction.PasteAssets };
                decisions[modifiers] = (intent ? null : target, intent);
            }
            var relevant = Modifiers.None;
            // A bit is relevant when flipping it changes the decision for at least one mask.
            // Example: if the only binding on this key is bare K, every mask selects it, so the
            // result is None.
            for (int bit = 1; bit < 16; bit <<= 1) for (int mask = 0; mask < 16; mask++)
                if ((mask & bit) == 0 && decisions[mask] != decisions[mask | bit]) { relevant |= (Modifiers)bit; break; }
            return new(context, primary, relevant, interactionOnly);
        }
    }
    public bool TryReconcileInput(InputContextToken context, Func<bool> repair) => TryReconcileInput(context, repair, out _);
    /// <summary>
    /// Never blocks. If `gate` is held elsewhere it returns false with `contended` set and does not
    /// call `repair`. Otherwise `repair` runs under the lock, and only for a current context.
    /// </summary>
    public bool TryReconcileInput(InputContextToken context, Func<bool> repair, out bool contended) {
        contended = !Monitor.TryEnter(gate, 0);
        if (contended) return false;
        try { return InputContextCurrent(context) && repair(); }
        finally { Monitor.Exit(gate); }
    }
    public SettingsMutationOperation SetLanguagePreference(string preference) {
        lock (gate) {
            Open();
            // Language selection needs a settings store at schema revision 6 or 7.
            if (settingsStore is not (ISettings3Store { SettingsSchemaRevision: 6 or 7 }))
                throw new InvalidOperationException("Language selection requires Settings6 composition.");
            // Preference identity may change between ordinary supported
            // composition codecs; otherwise a same-value write preserves the
            // loaded authority instead of forcing an unrequested migration.
            var next = settings.LanguagePreference == preference &&
                settings.SettingsSchemaRevision == ((ISettings3Store)settingsStore).SettingsSchemaRevision ? settings :
                ForSettingsMutation(settings with {
                    Revision = NextRevision(settings.Revision, "Settings"), LanguagePreference = preference
                });
            // Validation happens before enqueueing, so an invalid preference throws with settings
            // and the save queue untouched.
            if (ConfigurationValidation.Error(next) is { } error) throw new ArgumentException(error, nameof(preference));
            string expected = SettingsTargetHash(next);
            var operation = new SettingsMutationOperation(Guid.NewGuid(), next,
                settingsSave.EnqueueAcknowledged(next.Revision, next, false,
                    () => SaveSettingsSnapshotAsync(next))) { ExpectedSha256 = expected };
            // The in-memory settings change only after the save is enqueued, and the returned
            // operation carries the expected hash.
            settings = next;
            Publish(null, settings, null, settingsSave.State); return operation;
        }
    }
    IProfileAssetStore? ManagedAssets => store as IProfileAssetStore;
    /// <summary>Retained browser diagnostics are a session-owned UI state snapshot.</summary>
    public ImmutableArray<string> AssetCleanupDiagnostics { get { lock (gate)
        return [.. assetDiagnostics.Concat(ManagedAssets?.CleanupDiagnostics ?? ImmutableArray<string>.Empty).Distinct()]; } }
    /// <summary>
    /// De-duplicates by exact text. Only entries flagged as errors go to `assetErrors`. Publishing
    /// is skipped while the session is closing.
    /// </summary>
    void RecordAssetDiagnostic(string detail, bool error = true) {
        lock (gate) { if (!assetDiagnostics.Contains(detail)) assetDiagnostics.Add(detail); if (error && !assetErrors.Contains(detail)) assetErrors.Add(detail); if (!closing) Publish(); }
    }
    /// <summary>
    /// Yields only managed assets, each paired with its Variant id; a null Profile yields nothing.
    /// </summary>
    static IEnumerable<(Guid VariantId, AssetReference Asset)> Assets(ProfileDocument? profile) => profile is null ? [] :
        NorreVio.Core.Domain.SlotOwnership.EnumerateSlots(profile).SelectMany(s => s.Slot.Variants)
            .Where(v => v.Asset.IsManaged).Select(v => (v.Id, v.Asset));
    /// <summary>
    /// Throws when the Variant is not in the slot. An edit that returns an equal record leaves the
    /// slot unchanged, so no commit follows.
    /// </summary>
    void EditVariant(SlotTarget target, Guid variant, Func<VariantDocument, VariantDocument> edit) => EditSlot(target, slot => {
        int index = slot.Variants.FindIndex(v => v.Id == variant); if (index < 0) throw new ArgumentException("Variant not in specified Slot.");
        var changed = edit(slot.Variants[index]); return changed == slot.Variants[index] ? slot : slot with { Variants = slot.Variants.SetItem(index, changed) };
    });
    void EditSlot(SlotTarget target, Func<SlotDocument, SlotDocument> edit) {
        ProfileDocument profile = profiles[target.ProfileId];
        SlotDocument existing = SlotOwnership.ResolveSlot(profile, target), changed = edit(existing);
        // No commit occurs when the edit returns an equal slot.
        if (changed == existing) return; Commit(ProfileWithSlot(profile, target, changed));
    }
    /// <summary>
    /// Resolves the target first, then rebuilds the Profile with the slot replaced at its position,
    /// either inside its Page or inside its independent entry.
    /// </summary>
    static ProfileDocument ProfileWithSlot(ProfileDocument profile, SlotTarget target, SlotDocument changed) {
        SlotOwnership.ResolveSlot(profile, target);
        return target.Location is PageLocalLocation page
            ? profile with {
                Pages = profile.Pages.SetItem(
                    profile.Pages.FindIndex(p => p.Id == page.PageId),
                    profile.Pages[
                        profile.Pages.FindIndex(p => p.Id == page.PageId)] with { Slots =
                        profile.Pages[
                            profile.Pages.FindIndex(p => p.Id == page.PageId)
                        ].Slots.SetItem(
                            profile.Pages[
                                profile.Pages.FindIndex(p => p.Id == page.PageId)
                            ].Slots.FindIndex(s => s.Id == target.SlotId), changed) })
            }
            : profile with { IndependentSlots = profile.IndependentSlots.SetItem(
                profile.IndependentSlots.FindIndex(s => s.Slot.Id == target.SlotId),
                profile.IndependentSlots[profile.IndependentSlots.FindIndex(s => s.Slot.Id == target.SlotId)] with { Slot = changed }) };
    }
    /// <summary>
    /// With command-key prevention on, the exclusion set is the required push-to-talk observation
    /// keys plus the push-to-talk binding's keys. With it off, the set is null, which disables
    /// `CanSuppressPrincipal`.
    /// </summary>
    void PublishInputContext(bool refreshSuppression = true) {
        if (refreshSuppression) Volatile.Write(ref suppressionExcludedKeys, settings.PreventCommandKeyDelivery
            ? [..RequiredPttObservationKeys, ..settings.Bindings.TryGetValue(GlobalAction.PushToTalk, out var b)
                ? PlaybackCoordinator.BindingKeys(b) : []] : null);
        var context = InputContextNow();
        // A recomputed state equal to the last one keeps the existing token, so callers holding it
        // stay valid.
        if (inputContextState == context) return;
        inputContextState = context;
        Volatile.Write(ref inputContextToken, new InputContextToken());
    }
    /// <summary>
    /// A token is current only while it is the same object as the published token, the session is
    /// not closing, and a fresh state equals the stored one.
    /// </summary>
    bool InputContextCurrent(InputContextToken context) => context is not null &&
        ReferenceEquals(context, inputContextToken) && !closing && inputContextState == InputContextNow();
    InputContextState InputContextNow() {
        var active = activeProfile is Guid id ? effectiveProfiles.GetValueOrDefault(id) : null;
        // The semantics string is rebuilt only when the bindings collection or the active Profile
        // object changes by reference, or when the radial generation or Page eligibility differ
        // from the last state.
        if (!ReferenceEquals(inputBindingsSource, settings.Bindings) || !ReferenceEquals(inputProfileSource, active) ||
            inputContextState?.RadialGeneration != radialInputGeneration || inputContextState?.PageEligible != OrdinaryPageEligible) {
            // The entries are sorted so candidate order does not change the string. The Page and
            // slot ids are appended so that layout changes also change the semantics.
            inputSemantics = string.Join('|', InputCandidates().Select(
                c => $"{c.Binding.ScanCode}:{(int)c.Binding.Modifiers}:{c.Target}")
                .Order()) + "|pages=" + string.Join(';', active?.Pages.Select(p =>
                    p.Id + ":" + string.Join(',', p.Slots.Select(s => s.Id))) ?? []);
            inputBindingsSource = settings.Bindings;
            inputProfileSource = active;
        }
        // Behavior and style come from `Complete8` for the active Profile and are null when it
        // returns null.
        var host = Complete8(active);
        return new(inputSemantics, activeProfile, activePage, gameplayGroup, pageContextGeneration,
            profileIntentSequence, interactionIntentSequence, interactionState,
            interactionTransition, profileTransitionPending,
            activeProfile is Guid unavailableCurrent && unavailableEffectiveProfiles.Contains(unavailableCurrent),
            closing, radialInputGeneration,
            host?.Behavior, host?.Appearance.SelectedStyle, overlayHostToken,
            overlayHostAvailability, hostRequestSequence, OrdinaryPageEligible,
            tacticalInputSource, tacticalMouseAvailable, ReportingCommandsSuspended);
    }
}
