/*
 * Records describing profile import results: diagnostics with optional location and binding
 * details, candidates pairing a profile with its diagnostics, and a catalog adding catalog-level
 * diagnostics. A candidate builds typed profile documents from ProfileFormatVersion and which
 * optional parts are set.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record ImportDiagnostic(
    ImportIssue Code,
    string Detail,
    ImportSeverity Severity = ImportSeverity.Blocking,
    SlotLocation? Location = null,
    Guid? SlotId = null,
    Guid? VariantId = null,
    Guid? AssetId = null)
{
    public Binding? Binding { get; init; }
    public string? Assignment { get; init; }
    public string? ConflictingAssignment { get; init; }
    public int? Position { get; init; }
    public bool PageNavigation { get; init; }
    public bool TacticalHold { get; init; }
    public bool TacticalNavigation { get; init; }
    public bool HideOverlay { get; init; }
}

public sealed record ImportCandidate(
    Guid Id,
    long Revision,
    ProfileDocument Profile,
    ImportCandidatePhase Phase,
    ImmutableArray<ImportDiagnostic> Diagnostics)
{
    public int? CandidateFormatVersion { get; init; }
    public int? PreparedProfileFormatVersion { get; init; }
    public Guid? PromotionAttempt { get; init; }
    public ProfileAppearance? Appearance { get; init; }
    public int? ProfileFormatVersion { get; init; }
    public ProfileCoverReference? Cover { get; init; }
    public ProfileBehavior? Behavior { get; init; }
    /// <summary>
    /// Built anew on each read; needs version 8 plus both Appearance and Behavior, while Cover may
    /// be null.
    /// </summary>
    public Profile8Document? Profile8 => ProfileFormatVersion == 8 && Appearance is not null && Behavior is not null ? new Profile8Document(Profile, Appearance, Cover, Behavior) : null;
    /// <summary>
    /// Prefers the version 8 document and falls back to version 7, giving null otherwise, for
    /// example for version 6.
    /// </summary>
    public CompleteApplicationProfile? CompleteProfile => Profile8 is { } profile8
        ? new CompleteApplicationProfile(profile8)
        : Profile7 is { } profile7 ? new CompleteApplicationProfile(profile7) : null;
    /// <summary>
    /// Any other version, including null, yields a version 6 document whenever Appearance is set.
    /// </summary>
    public Profile6Document? Profile6 => ProfileFormatVersion is 7 or 8
        ? null
        : Appearance is null ? null : new Profile6Document(Profile, Appearance);
    public Profile7Document? Profile7 => ProfileFormatVersion == 7 && Appearance is not null ? new Profile7Document(Profile, Appearance, Cover) : null;
    /// <summary>
    /// A default Diagnostics array counts as blocking rather than as having no issues.
    /// </summary>
    public bool HasBlockingIssues => Diagnostics.IsDefault || Diagnostics.Any(d => d.Severity == ImportSeverity.Blocking);
}

public sealed record ImportCandidateCatalog(ImmutableArray<ImportCandidate> Candidates, ImmutableArray<ImportDiagnostic> Diagnostics);
