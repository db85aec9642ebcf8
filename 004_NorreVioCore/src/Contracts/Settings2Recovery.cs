/*
 * Records what a settings write asked for against what was later observed, and extends the
 * settings store with optional schema members.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record SettingsVerification(
    long RequestedGeneration,
    long RequestedRevision,
    string ExpectedSha256,
    CommitOutcome? WriteOutcome,
    SettingsVerificationStatus Status,
    long? ObservedRevision = null,
    long? ObservedGeneration = null,
    string? ObservedSha256 = null);

public interface ISettings3Store : IApplicationSettingsStore
{
    bool Settings3Enabled { get; }
    int SettingsSchemaRevision => 1;
    /// <summary>
    /// Implementers that don't override this report no target hash.
    /// </summary>
    string? SettingsTargetSha256(ApplicationSettings snapshot) => null;
}
