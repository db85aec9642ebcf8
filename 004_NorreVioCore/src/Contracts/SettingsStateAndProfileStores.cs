/*
 * Holds result records for document saves and profile restoration. Restoration evidence can carry
 * a profile in one of three formats, and the evaluation record turns an eligibility status into
 * whether a profile or an overlay may be restored.
 */
using System.Diagnostics.CodeAnalysis;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record DocumentSaveAcknowledgement(
    long Revision,
    SaveAcknowledgementStatus Status,
    DocumentWrite? Write);

public sealed record RestorationProfileEvidence(
    RestorationProfileStatus Status,
    Profile6Document? Profile = null,
    string? Sha256 = null,
    string? Detail = null)
{
    public Profile7Document? Profile7 { get; init; }

    public Profile8Document? Profile8 { get; init; }

    public ProfileDocument? Content => Complete?.Content;

    public int? FormatVersion => Complete?.FormatVersion;

    /// <summary>
    /// Exactly one populated format yields a complete profile. None or several yield null, which
    /// also makes Content and FormatVersion null.
    /// </summary>
    public CompleteApplicationProfile? Complete => (Profile, Profile7, Profile8) switch
    {
        (null, null, { } profile8) => new CompleteApplicationProfile(profile8),
        (null, { } profile7, null) => new CompleteApplicationProfile(profile7),
        ({ } profile6, null, null) => new CompleteApplicationProfile(profile6),
        _ => null,
    };
}

public sealed record RestorationEvaluation(
    RestorationEligibility Status,
    RestorationProfileEvidence? Evidence = null)
{
    public bool ProfileEligible => Status is
        RestorationEligibility.ExactProfile6
        or RestorationEligibility.IndependentOnly
        or RestorationEligibility.HostUnavailable
        or RestorationEligibility.ExactProfile7
        or RestorationEligibility.ExactProfile8;

    /// <summary>
    /// ExactProfile8 qualifies only when the evidence's overlay is always visible. Missing Evidence
    /// or Profile8 makes that comparison false.
    /// </summary>
    public bool OverlayEligible => Status is RestorationEligibility.ExactProfile6
        or RestorationEligibility.ExactProfile7
        || (Status == RestorationEligibility.ExactProfile8 && Evidence?.Profile8?.Behavior.Visibility == OverlayVisibility.AlwaysVisible);
}

public sealed record RestorationContextToken(long ContextGeneration, Guid? ProfileId);
