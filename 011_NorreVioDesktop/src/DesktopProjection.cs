/*
 * Keeps an immutable desktop-side snapshot of profiles, settings, asset health, durability,
 * completeness and publication state, built from a stream of publications. Seed builds the first
 * snapshot from a publication's initial data, and each later publication goes through Apply, which
 * returns a new snapshot and leaves the old one unchanged. Profile documents are settled first,
 * because health, completeness and publication entries are then pruned against the resulting
 * document set.
 */
using System.Collections.Immutable;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop;

/// <summary>
/// Per-profile maps are keyed by profile id, and health is keyed by the pair of profile and variant
/// id.
/// </summary>
public sealed record DesktopProjection(
    ApplicationView Application,
    ImmutableDictionary<Guid, ProfileDocument> Profiles,
    ApplicationSettings Settings,
    ImmutableDictionary<(Guid ProfileId, Guid VariantId), AssetHealth> Health,
    ImmutableDictionary<Guid, Durability> ProfileDurability,
    Durability SettingsDurability,
    ImmutableDictionary<Guid, ProfileCompleteness> Completeness,
    ImmutableDictionary<Guid, ProfilePublicationState> ProfilePublication)
{
    /// <summary>
    /// Replaced by a publication's overlay, or kept from the previous snapshot when the publication
    /// carries none.
    /// </summary>
    public OverlayView Overlay { get; init; }

    public static DesktopProjection Seed(Publication publication)
    {
        // A publication without initial data cannot seed a snapshot, so this throws instead of
        // building an empty one.
        var seed = publication.Initial ?? throw new InvalidOperationException("Missing coherent subscription seed.");
        // Portability profile content overrides a seed profile that has the same id.
        var documents = seed.Profiles.ToImmutableDictionary(p => p.Id)
            .SetItems(publication.Application.PortabilityProfiles6.Select(p => new KeyValuePair<Guid, ProfileDocument>(p.Key, p.Value.Content)));
        // Keeps a health report only if its variant's asset in the current document equals the
        // reported asset, so reports for replaced assets are dropped.
        var health = seed.Health.Where(h => documents.TryGetValue(h.ProfileId, out var profile)
            && SlotOwnership.EnumerateSlots(profile).SelectMany(x => x.Item2.Variants).FirstOrDefault(v => v.Id == h.VariantId)?.Asset == h.Asset)
            .ToImmutableDictionary(h => (h.ProfileId, h.VariantId));
        var profileDurability = seed.Durability.Where(d => d.ProfileId.HasValue).ToImmutableDictionary(d => d.ProfileId!.Value);
        // Single throws unless the seed holds exactly one durability entry without a profile id,
        // and that entry becomes the settings durability.
        return new DesktopProjection(publication.Application, documents, seed.Settings, health, profileDurability, seed.Durability.Single(d => !d.ProfileId.HasValue), seed.Completeness, seed.ProfilePublication) { Overlay = publication.Overlay };
    }

    public DesktopProjection Apply(Publication publication)
    {
        // Profiles that the application view no longer lists are dropped before any incoming
        // documents are applied.
        var documents = Profiles.RemoveRange(Profiles.Keys.Except(publication.Application.Profiles));
        documents = documents.SetItems(publication.Application.PortabilityProfiles6
            .Select(p => new KeyValuePair<Guid, ProfileDocument>(p.Key, p.Value.Content)));
        if (publication.Configuration is { } profile)
            documents = documents.SetItem(profile.Id, profile);

        // Later steps win: a changed profile overrides a configuration or portability document
        // with the same id; the IsDefault check avoids enumerating an uninitialized array, which
        // throws.
        if (!publication.ChangedProfiles.IsDefault)
            foreach (var changed in publication.ChangedProfiles)
                documents = documents.SetItem(changed.Id, changed);

        var health = Health;
        // Pruning runs only if a document was supplied or the profile count changed.
        if (publication.Configuration is not null || !publication.ChangedProfiles.IsDefault || documents.Count != Profiles.Count)
        {
            var replaced = new HashSet<Guid>();
            // A profile counts as replaced when its document was removed or is a different
            // instance than before; only profiles that have health entries are checked.
            foreach (var key in health.Keys)
                if (!documents.TryGetValue(key.ProfileId, out var current) || !ReferenceEquals(current, Profiles.GetValueOrDefault(key.ProfileId))) replaced.Add(key.ProfileId);
            if (replaced.Count > 0)
            {
                var assets = replaced.Where(documents.ContainsKey).Select(id => documents[id])
                    .SelectMany(p => SlotOwnership.EnumerateSlots(p).SelectMany(x => x.Item2.Variants).Select(v => (Key: (p.Id, v.Id), v.Asset)))
                    .ToDictionary(v => v.Key, v => v.Asset);
                // Example: if profile A's variant V1 still has asset X, its entry stays, but V2
                // moved to asset Y so it is removed; a deleted profile has no assets, so all its
                // entries go.
                health = health.RemoveRange(health.Where(ct => replaced.Contains(ct.Key.ProfileId) && (!assets.TryGetValue(ct.Key, out var asset) || asset != ct.Value.Asset)).Select(@do => @do.Key));
            }
        }

        // An incoming health report is compared with the asset of the variant it names, and is
        // ignored on a mismatch as stale.
        if (publication.Health is { } h)
        {
            var currentProfile = documents.GetValueOrDefault(h.ProfileId);
            var currentVariant = currentProfile is null ? null : SlotOwnership.EnumerateSlots(currentProfile).SelectMany(x => x.Item2.Variants).FirstOrDefault(v => v.Id == h.VariantId);
            if (currentVariant?.Asset == h.Asset) health = health.SetItem((h.ProfileId, h.VariantId), h);
        }

        var durability = ProfileDurability;
        var setting = SettingsDurability;
        if (publication.Durability is { } state)
        {
            if (state.ProfileId is { } id) durability = durability.SetItem(id, state);
            else
                setting = state;
        }

        // Batched document states are applied after the single durability state, so they win on
        // the same key.
        if (!publication.DocumentStates.IsDefault)
            foreach (var documentState in publication.DocumentStates)
                if (documentState.ProfileId is { } profileId) durability = durability.SetItem(profileId, documentState);
                else setting = documentState;
        var application = publication.Application;
        var currentProfiles = documents;
        var settings = publication.Settings ?? Settings;
        var currentHealth = health;
        var currentDurability = durability;
        var currentSettings = setting;
        // Entries are merged first, then old keys for profiles that are no longer present are
        // removed.
        var completeness = (publication.Completeness is {} c ? Completeness.SetItems(c) : Completeness).RemoveRange(Completeness.Keys.Except(documents.Keys));
        var profilePublication = (publication.ProfilePublication is { } p ? ProfilePublication.SetItems(p) : ProfilePublication).RemoveRange(ProfilePublication.Keys.Except(documents.Keys));
        return new(application, currentProfiles, settings, currentHealth, currentDurability, currentSettings, completeness, profilePublication) { Overlay = publication.Overlay ?? Overlay };
    }
}
