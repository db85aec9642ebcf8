using System.Diagnostics;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>Profile 7 application read evidence; rejected or consumed files remain non-actionable.</summary>
[DebuggerDisplay("{Status}")]
public sealed record Profile7ApplicationEvidence(
    RestorationProfileStatus Status,
    Profile7Document? Profile = null,
    string? Sha256 = null,
    int? FormatVersion = null,
    long? Revision = null,
    SafeProfile6Inspection? Safe6 = null,
    string? Detail = null) {
    public ProfileCatalogSummary? Summary { get; init; }
}

/// <summary>Desktop evidence bound to the exact profile snapshot and rendered cover observed.</summary>
[DebuggerDisplay("{ProfileId}:{Generation}:{WorkingRevision}:{EffectiveRevision}")]
public sealed record ProfileCoverChangeToken(
    Guid ProfileId,
    long Generation,
    long WorkingRevision,
    long EffectiveRevision);

/// <summary>Single-file Profile 7 cover operation and durable outcome evidence.</summary>
[DebuggerDisplay("{Status}")]
public sealed record ProfileCoverChangeResult(
    ProfileCoverChangeStatus Status,
    Guid? OperationId = null,
    Profile7Document? Target = null,
    string? TargetSha256 = null,
    string? Detail = null);

/// <summary>Bounded native Profile 7 application and per-file migration API.</summary>
public interface IProfile7ApplicationStore :
    IProfile6ApplicationStore, IProfilePortabilityStore, IProfile6PortabilityStore,
    IProfile7PortabilityStore {
    /// <summary>True only when the configured physical store implements the complete Profile 7 application contract.</summary>
    bool Profile7ApplicationEnabled { get; }

    /// <summary>Returns a bounded read result without deserializing the candidate image as trusted state.</summary>
    Task<Profile7ApplicationEvidence> ReadProfile7ApplicationEvidenceAsync(
        Guid id, CancellationToken cancellation = default);

    Task<DocumentLoad<Profile7Document>> LoadProfile7Async(Guid id,
        CancellationToken cancellation = default);

    Task<DocumentWrite> CreateProfile7Async(Profile7Document snapshot,
        CancellationToken cancellation = default);

    Task<DocumentWrite> SaveProfile7Async(Profile7Document snapshot,
        string expectedDurableSha256, CancellationToken cancellation = default);

    /// <summary>Deliberately performs the complete pristine Profile 7 registered migration.</summary>
    Task<Profile7MigrationResult> LoadRegisteredProfile7ForMigrationAsync(
        Guid profileId, CancellationToken cancellation = default);

    Task<Profile7MigrationResult> InspectRegisteredProfile7MigrationAsync(
        Guid profileId, CancellationToken cancellation = default);

    /// <summary>
    /// Loads the registered migration only when its current exact, pristine source is the caller's durable base.
    /// Any other concurrent state excludes conversion; unsatisfiable binding follows the consumer's deliberate-repair default.
    /// </summary>
    /// <remarks>A store that does not implement exact registered-source precondition evidence must not report successful migration.</remarks>
    Task<Profile7MigrationResult> LoadRegisteredProfile7ForMigrationAsync(
        Guid profileId, string expectedSourceSha256, CancellationToken cancellation = default)
        => Task.FromResult<Profile7MigrationResult>(new(
            Profile7MigrationStatus.ConflictingSource, null, ProfileMigrationIssue.None,
            "This store does not support an exact registered migration source precondition."));

    /// <summary>
    /// Pins the durable, integrity-verified, currently live single-file cover until disposed for one exact immutable snapshot and physical store instance.
    /// Enforcement that makes originals replacement- and deletion-retention-proof is store-owned atomically with cover replacement and deletion.
    /// </summary>
    IDisposable RetainProfileCover(Profile7Document document);

    /// <summary>Returns a copy of the current durable exact image already protected by an atomic retainer.</summary>
    Task<Stream?> OpenProfileCoverReadAsync(Profile7Document document, CancellationToken cancellation = default);

    /// <summary>
    /// Atomically opens and byte-authenticates the current durable cover for a protected, live, exact-compatible snapshot using its physical store's independent measured limit and supplied metadata limit.   
    /// Cancellation before the verified image is returned releases native cover authority.
    /// </summary>
    Task<CoverObservation> ObserveCoverAsync(Profile7Document document, IProfileCoverCodec codec,
        CancellationToken cancellation = default);

    /// <summary>Captures immutable typed persisted addresses for one desktop edit request.</summary>
    ProfileCoverChangeToken CaptureProfileCoverRequest(Profile7Document working, Profile7Document effective);

    /// <summary>
    /// Prepares at most one exact, never-managed single-file reference or current generation-zero root-and-identity cover operation.
    /// Legacy upgrade, migration, conversion, import, rename, lifecycle mutation, second operations, and redundantly incompatible immutable manifests are rejected or not admitted before operation authority exists.
    /// </summary>
    Task<ProfileCoverChangeResult> PrepareProfileCoverChangeAsync(ProfileCoverChangeToken token,
        Profile7Document expected, NormalizedProfileCover image,
        CancellationToken cancellation = default);

    /// <summary>Admits a fresh codec's verified exact managed cover for the same saved file and operation correlation only while its ownership snapshot is unchanged.</summary>
    Task<ProfileCoverChangeResult> AdmitProfileCoverChangeAsync(Guid owner,
        Guid operation, Profile7Document target, NormalizedProfileCover image,
        CancellationToken cancellation = default);

    /// <summary>
    /// Continues an already admitted exact cover file under a new explicit committed-edit correlation, retaining renderer-only application authority.
    /// </summary>
    Task<ProfileCoverChangeResult> ContinueProfileCoverChangeAsync(Guid owner, Guid operation,
        Profile7Document target, NormalizedProfileCover image,
        CancellationToken cancellation = default);

    /// <summary>Resumes one cover operation between the typed exact provided settings snapshots; those snapshots are never current-app evidence.</summary>
    Task<ProfileCoverChangeResult> ResumeProfileCoverChangeAsync(Guid operation,
        Profile7Document previous, Profile7Document target, NormalizedProfileCover image,
        CancellationToken cancellation = default);

    Task<ProfileCoverChangeResult> RecoverProfileCoverChangeAsync(Guid owner, Guid operation);

    /// <summary>Deletes exactly once; implementations must delay managed storage cleanup while retained.</summary>
    Task<DocumentWrite> DeleteProfile7Async(Profile7Document expected);
}

/// <summary>
/// Safe6 registration/content under a separately supplied Profile 7 document identity; it carries no Profile 6 physical file or atomic source provenance.
/// </summary>
public sealed record SafeProfile6Inspection(
    ProfileDocument Content,
    ProfileAppearance Appearance,
    string SourceSha256,
    bool ReceiptPresent);
