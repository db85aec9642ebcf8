namespace NorreVio.Core.Contracts;

using System.Collections.Immutable;
using NorreVio.Core.Domain;

/// <summary>Privacy-safe result of the startup recovery sweep.</summary>
/// <param name="Outcome">Recovery fact; Committed means the journal is complete.</param>
/// <param name="Detail">Privacy-safe recovery summary.</param>
/// <param name="Profile">Active Profile supplied to disclosure recovery.</param>
/// <param name="Cover">Referenced Disclosure cover summary.</param>
/// <param name="Export">Export publish result.</param>
/// <param name="Duplicate">Disclosure duplicate recovery result.</param>
public sealed record PortabilityRecoveryResult(CommitOutcome Outcome, string Detail,
    Profile7Document? Profile = null, ProfileCoverChangeResult? Cover = null,
    Profile7ExportWrite? Export = null, ProfileDuplicateWrite? Duplicate = null)
{
    /// <summary>Profile 8 duplicate/rename recovery result.</summary>
    public Profile8Document? Profile8 { get; init; }
    /// <summary>Profile 8 cover summary.</summary>
    public Profile8CoverChangeResult? Cover8 { get; init; }
    /// <summary>Profile 8 export recovery result.</summary>
    public Profile8ExportWrite? Export8 { get; init; }
}

/// <summary>Structured no-write result for an optional omitted export cover.</summary>
/// <param name="AttemptId">Unique export attempt identity.</param>
/// <param name="ProfileId">Disclosure the attempt belongs to.</param>
/// <param name="Revision">Revision captured by the attempt.</param>
/// <param name="SourceSha256">Lowercase source package hash.</param>
/// <param name="Destination">Requested package file name.</param>
/// <param name="Overwrite">Whether this attempt authorized replacing an existing package.</param>
/// <param name="Failure">Structured omission or the missing package.</param>
public sealed record ExportWithoutCoverConfirmation(System.Guid AttemptId, System.Guid ProfileId,
    long Revision, string SourceSha256, string Destination, bool Overwrite, CoverOmission Failure);

/// <summary>Structured write-safe export outcome without a silent cover omission.</summary>
/// <param name="Status">Publication outcome.</param>
/// <param name="Path">Published package path on success.</param>
/// <param name="OmissionAvailable">Structured no-write confirmation object for the broader operation layer.</param>
/// <param name="OmittedCover">Structured omission already acknowledged by the caller.</param>
/// <param name="Detail">Privacy-safe operator detail.</param>
public sealed record Profile7ExportWrite(Profile7ExportStatus Status, string? Path = null,
    ExportWithoutCoverConfirmation? OmissionAvailable = null, CoverOmission? OmittedCover = null,
    string? Detail = null)
{
    /// <summary>Whether a package exists at the destination.</summary>
    public bool Success => Status == Profile7ExportStatus.Success && Path is not null;
    /// <summary>Unique operation identity recorded by the export.</summary>
    public System.Guid? OperationId { get; init; }
}

/// <summary>Staged package with an optional explicitly acknowledged cover omission.</summary>
/// <param name="Outcome">Staging outcome.</param>
/// <param name="Profile">Validated package copy.</param>
/// <param name="Candidate">Inactive candidate bound to the source file identity.</param>
/// <param name="Diagnostics">Neutral validation diagnostics.</param>
/// <param name="OmittedCover">Structured omitted cover that will not be invented.</param>
/// <param name="Detail">Privacy-safe display text.</param>
public sealed record Profile7ImportWrite(CommitOutcome Outcome, Profile7Document? Profile = null,
    ImportCandidate? Candidate = null, ImmutableArray<ImportDiagnostic> Diagnostics = default,
    CoverOmission? OmittedCover = null, string? Detail = null);

/// <summary>
/// Disposable immutable authority from one staged package snapshot. The lease keeps the
/// eventual destination-attachment source file open so its packaged bytes cannot be replaced;
/// see ISharedImportCandidateStore.StageAsync.
/// </summary>
public sealed class Profile7ImportStage : System.IDisposable
{
    private System.IDisposable? lease;

    /// <summary>Creates an immutable stage with its source-file lease.</summary>
    /// <param name="write">Validated staging result.</param>
    /// <param name="omittedCover">Structured omitted cover copied from staging.</param>
    /// <param name="sourceLease">Disposable source-file handle; must be held while destination
    /// profile/cover attachment runs.</param>
    public Profile7ImportStage(ImportCandidateWrite write, CoverOmission? omittedCover = null,
        System.IDisposable? sourceLease = null)
    {
        lease = sourceLease;
        Write = write;
        OmittedCover = omittedCover;
    }

    /// <summary>Staged profile, candidate, and diagnostics.</summary>
    public ImportCandidateWrite Write { get; }
    /// <summary>Optional omitted cover that will not be invented.</summary>
    public CoverOmission? OmittedCover { get; }

    /// <inheritdoc />
    public void Dispose() => System.Threading.Interlocked.Exchange(ref lease, null)?.Dispose();
}
