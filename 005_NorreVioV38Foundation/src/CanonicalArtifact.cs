/*
 * Two self-validating records. An artifact must carry Base64 content whose SHA-256, written as hex
 * by Convert.ToHexString, equals its stored checksum. An endpoint entry validates its evidence and
 * artifacts, then requires its sealed observation content to equal the JSON payload rebuilt from
 * its own fields by Payload. Any code that seals a CanonicalObservation has to produce it with
 * Payload, or Validate rejects the entry.
 */
#nullable enable
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorreVio.V38.Foundation;

/// <summary>Base64-encoded artifact bound to its SHA-256 checksum.</summary>
public sealed record CanonicalArtifact(string Role, string Source, string Base64, string Sha256)
{
    public void Validate()
    {
        Integrity.Text(Role, "Artifact role");
        Integrity.Text(Source, "Artifact source");
        // Convert.ToHexString returns uppercase hex, and the string comparison is ordinal, so a
        // lowercase Sha256 value fails. Malformed Base64 makes FromBase64String throw
        // FormatException before any comparison is made.
        Integrity.Require(Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(Base64))) == Sha256, "Canonical artifact checksum mismatch: " + Source);
    }
}

/// <summary>Canonical projection of one endpoint, sealed by its observation evidence.</summary>
public sealed record CanonicalEndpointEntry(
    int SchemaVersion, CanonicalSemantics Semantics,
    ImmutableArray<CanonicalArtifact> Artifacts, Evidence CanonicalObservation,
    ImmutableArray<string> IncompleteReasons, Evidence CanonicalResult)
{
    /// <summary>
    /// Run wins whenever it is non-null, even when it is an empty string; EndpointId is used only
    /// when Run is null.
    /// </summary>
    public string Key => Semantics.Run ?? Semantics.EndpointId;

    public void Validate()
    {
        Integrity.Require(SchemaVersion == 1, "Unsupported canonical projection schema");
        Integrity.Text(Semantics.EndpointId, "Endpoint identity");
        CanonicalObservation.Validate();
        CanonicalResult.Validate();
        // A default ImmutableArray would throw on the Select and foreach below, so this check has
        // to come before them.
        Integrity.Require(!Artifacts.IsDefault && !IncompleteReasons.IsDefault, "Missing evidence collection");
        // Sources are compared ordinally, so "a.bin" and "A.bin" count as distinct artifacts.
        Integrity.Require(Artifacts.Select(a => a.Source).Distinct(StringComparer.Ordinal).Count() == Artifacts.Length, "Duplicate canonical artifact");
        foreach (var artifact in Artifacts)
            artifact.Validate();
        Integrity.Require(CanonicalObservation.Content == Payload(Semantics, Artifacts, IncompleteReasons, CanonicalResult), "Canonical projection differs from sealed observation");
    }

    /// <summary>
    /// Semantics enter only as a hash, and artifacts only as role, source and checksum; Base64 is
    /// left out because each artifact's own Validate binds it. The result is compared as a string,
    /// so renaming or reordering these members changes every payload and breaks observations that
    /// were already sealed.
    /// </summary>
    public static string Payload(CanonicalSemantics semantics, ImmutableArray<CanonicalArtifact> artifacts, ImmutableArray<string> incomplete, Evidence canonicalResult) =>
        JsonSerializer.Serialize(new
        {
            semantics = Integrity.Hash(JsonSerializer.Serialize(semantics)),
            artifacts = artifacts.Select(a => new { a.Role, a.Source, a.Sha256 }),
            incomplete,
            canonicalResult = canonicalResult.Sha256
        });
}
