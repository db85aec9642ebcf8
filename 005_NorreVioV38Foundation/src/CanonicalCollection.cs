/*
 * Holds ordinal-sorted, immutable maps of validated entries and intents. The constructor enforces
 * one entry per key, one key per endpoint id, and an intent key set exactly matching the entry
 * keys. SetUse returns a new instance built through the same constructor, so every check runs
 * again. Participation turns an entry's semantics and its intent into blocking reasons, passes
 * them to EffectiveRuntimeModel.Evaluate, and adds the model's reason when the result is not On.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace NorreVio.V38.Foundation;

/// <summary>Validated set of canonical endpoint entries and the user's intent for each.</summary>
public sealed class CanonicalCollection
{
    public ImmutableSortedDictionary<string, CanonicalEndpointEntry> Entries { get; }
    public ImmutableSortedDictionary<string, UserIntent> Intents { get; }
    public string UserId { get; }

    public CanonicalCollection(IEnumerable<CanonicalEndpointEntry> entries, IEnumerable<UserIntent> intents, string userId)
    {
        Integrity.Text(userId, "User identity");
        UserId = userId;
        var entryBuilder = ImmutableSortedDictionary.CreateBuilder<string, CanonicalEndpointEntry>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            entry.Validate();
            // A second entry whose Run, or else EndpointId, matches an existing key makes TryAdd
            // return false.
            Integrity.Require(entryBuilder.TryAdd(entry.Key, entry), "Duplicate canonical authority");
        }
        Entries = entryBuilder.ToImmutable();
        // Distinct keys can still share an EndpointId; for example, entries keyed "r1" and "r2"
        // with EndpointId "e" give 1 distinct id against 2 entries and are rejected.
        Integrity.Require(Entries.Values.Select(v => v.Semantics.EndpointId).Distinct(StringComparer.Ordinal).Count() == Entries.Count, "Ambiguous endpoint binding");
        var intentBuilder = ImmutableSortedDictionary.CreateBuilder<string, UserIntent>(StringComparer.Ordinal);
        foreach (var intent in intents)
        {
            // A negative Revision and a repeated IntegrationId fail the same check; an intent
            // without durable evidence skips validation on the next line.
            Integrity.Require(intent.Revision >= 0 && intentBuilder.TryAdd(intent.IntegrationId, intent), "Invalid/duplicate user intent");
            intent.DurableEvidence?.Validate();
        }
        Intents = intentBuilder.ToImmutable();
        // Both key sequences are ordinal-sorted, so an in-order comparison catches any missing or
        // extra intent.
        Integrity.Require(Entries.Keys.SequenceEqual(Intents.Keys), "Intent membership differs");
    }

    public CanonicalCollection SetUse(string key, bool desired)
    {
        // An unknown key throws KeyNotFoundException from the indexer.
        var current = Intents[key];
        Integrity.Require(current.Authority == IntentAuthority.Current, "Current-generation user intent required");
        // Setting the value it already has returns the intent unchanged with the same revision.
        // Otherwise the revision goes up through checked arithmetic, which throws
        // OverflowException at int.MaxValue. DurableEvidence is cleared, because Import compares
        // that evidence's desiredUse with the intent.
        var updated = current.DesiredUse == desired
            ? current
            : current with { DesiredUse = desired, Revision = checked(current.Revision + 1), Source = "User", DurableEvidence = null };
        // Rebuilding validates every entry again, including all artifact hashes, on each call.
        return new CanonicalCollection(Entries.Values, Intents.SetItem(key, updated).Values, UserId);
    }

    public Participation Participation(string key, bool runtimeAuthorityCurrent = true, bool intentAuthorityCurrent = true, bool availabilityAuthorityCurrent = true)
    {
        var semantics = Entries[key].Semantics;
        var intent = Intents[key];
        var reasons = ImmutableArray.CreateBuilder<string>();
        if (!semantics.Integrated) reasons.Add("Not integrated");
        // "Disabled by user" is reported only when the intent is current-generation; a stale
        // intent gives just the authority reason.
        if (intent.Authority != IntentAuthority.Current) reasons.Add("Current-generation user intent required");
        else if (!intent.DesiredUse) reasons.Add("Disabled by user");
        // The binding fails if it is unavailable, associated, or owned by a different endpoint id.
        if (!semantics.Available || semantics.Associated || semantics.OwnerEndpointId != semantics.EndpointId) reasons.Add("Current exact binding unavailable");
        if (semantics.Recovery != default) reasons.Add("Canonical recovery required");
        if (semantics.ContractChanged) reasons.Add("Re-adapt required");
        if (semantics.ForeignOwner is not null || semantics.Superseded) reasons.Add("Foreign authority");
        // An empty reason list is the readiness flag. Intent authority counts only when the stored
        // intent is Current and the caller's flag is also true.
        var effective = EffectiveRuntimeModel.Evaluate(
            semantics.EndpointId, semantics.Run, semantics.Generation, semantics.Integrated, intent.DesiredUse,
            intent.Authority == IntentAuthority.Current && intentAuthorityCurrent, reasons.Count == 0,
            semantics.RuntimeCapability, reasons.ToImmutable(), runtimeAuthorityCurrent,
            EffectiveRuntimeModel.Unavailable(semantics.Available, availabilityAuthorityCurrent));
        // The model's reason is appended only when it is not already in the list, so an Off state
        // never repeats a reason.
        if (effective.State != EffectiveState.On && !reasons.Contains(effective.Reason))
            reasons.Add(effective.Reason);
        return new Participation(semantics.Integrated, intent.DesiredUse, effective, reasons.ToImmutable());
    }
}
