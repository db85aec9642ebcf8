/*
 * Turns one validated, complete endpoint entry and an optional durable intent into a versioned
 * migration document, fingerprinted by hashing the serialized source, user and intent. Import,
 * Serialize and Deserialize all pass through Restore, which checks the schema and the fingerprint
 * format and then builds a CanonicalCollection, so every collection rule is enforced. Import
 * returns an existing document unchanged when its fingerprint and user match. Deserialize first
 * rejects duplicate JSON property names, and then unknown members, before binding.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreVio.V38.Foundation;

/// <summary>Persisted form of a canonical collection migrated from a single source entry.</summary>
public sealed record CanonicalMigrationDocument(
    int SchemaVersion, string SourceFingerprint,
    ImmutableArray<CanonicalEndpointEntry> Entries, string UserId,
    ImmutableArray<UserIntent> Intents);

public static class CanonicalMigration
{
    /// <summary>
    /// Schema 2 belongs to the migration document, separate from the entry projection's schema 1.
    /// </summary>
    public const int SchemaVersion = 2;

    public static CanonicalMigrationDocument Import(CanonicalEndpointEntry source, string userId, UserIntent? durableIntent = null, CanonicalMigrationDocument? existing = null)
    {
        source.Validate();
        // Only an integrated entry with default Recovery and no incomplete reasons can migrate.
        Integrity.Require(source.Semantics.Integrated && source.Semantics.Recovery == default && source.IncompleteReasons.Length == 0,
            "Canonical migration requires complete committed authority; preserve incomplete source for recovery");
        // The fingerprint covers durableIntent even when it is null, so the same source with and
        // without an intent gives different fingerprints.
        var fingerprint = Integrity.Hash(JsonSerializer.Serialize(new { source, userId, durableIntent }));
        if (durableIntent is not null)
        {
            Integrity.Require(durableIntent.Authority == IntentAuthority.Current, "Historical intent is not current migration authority");
            Integrity.Require(durableIntent.IntegrationId == source.Key && durableIntent.DurableEvidence is not null, "Durable intent identity/evidence missing");
            durableIntent.DurableEvidence!.Validate();
            // The evidence content must be JSON with userId, integrationId and desiredUse. A
            // missing property throws KeyNotFoundException, and a value of the wrong kind throws
            // InvalidOperationException.
            using var evidence = JsonDocument.Parse(durableIntent.DurableEvidence.Content);
            var root = evidence.RootElement;
            Integrity.Require(
                root.GetProperty("userId").GetString() == userId &&
                root.GetProperty("integrationId").GetString() == source.Key &&
                root.GetProperty("desiredUse").GetBoolean() == durableIntent.DesiredUse,
                "Durable intent binding differs");
        }
        if (existing is not null)
        {
            // The existing document is validated first and then returned as it is; the new source
            // matters only through the fingerprint comparison.
            Restore(existing);
            Integrity.Require(existing.SourceFingerprint == fingerprint && existing.UserId == userId, "Different canonical migration source");
            return existing;
        }
        // With no durable intent, the default intent is keyed by source.Key, so its key matches
        // the entry as the collection requires; it starts enabled at revision 0 with no evidence.
        var document = new CanonicalMigrationDocument(SchemaVersion, fingerprint, [source], userId,
            [durableIntent ?? new UserIntent(source.Key, true, 0, "Canonical V37 migration default ON", null)]);
        Restore(document);
        return document;
    }

    public static CanonicalCollection Restore(CanonicalMigrationDocument document)
    {
        Integrity.Require(document.SchemaVersion == SchemaVersion, "Unsupported canonical migration schema");
        Integrity.HashValue(document.SourceFingerprint, "Migration source");
        return new CanonicalCollection(document.Entries, document.Intents, document.UserId);
    }

    public static string Serialize(CanonicalMigrationDocument document)
    {
        // Only a document that passes Restore is ever written out.
        Restore(document);
        return JsonSerializer.Serialize(document);
    }

    public static CanonicalMigrationDocument Deserialize(string json)
    {
        using var parsed = JsonDocument.Parse(json);
        // Without this check, System.Text.Json would bind the last value of a repeated property,
        // so the check runs on the parsed tree before binding.
        RejectDuplicateProperties(parsed.RootElement);
        // An unknown property throws JsonException, and a literal null document throws
        // AuthorityException.
        var document = JsonSerializer.Deserialize<CanonicalMigrationDocument>(json, new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow })
            ?? throw new AuthorityException("Missing canonical document");
        Restore(document);
        return document;
    }

    /// <summary>
    /// Recurses through objects and arrays and ignores scalars. Names are compared ordinally, so
    /// "id" and "Id" in one object are both allowed.
    /// </summary>
    internal static void RejectDuplicateProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                Integrity.Require(names.Add(property.Name), "Duplicate authority property");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
                RejectDuplicateProperties(item);
        }
    }
}
