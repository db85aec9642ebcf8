using System.Collections.Immutable;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>Immediate disposition of an appearance edit request. Acceptance is not confirmation.</summary>
public sealed record AppearanceEditResult(AppearanceDisposition Disposition,AppearanceBase? Base=null,string? Detail=null);
/// <summary>Immediate disposition of a batch; no acceptance or durability implication.</summary>
public sealed record AppearancePatchResult(
    AppearanceDisposition Disposition,
    long RequestSequence,
    AppearanceBase? Base,
    AppearanceAcceptance? Acceptance,
    long PublicationSequence,
    string? Detail=null,
    ImmutableArray<AppearanceFieldPath> Conflicts=default);
/// <summary>Immutable candidate acceptance snapshot.</summary>
public sealed record AppearanceAcceptance(Guid ProfileId,long Sequence,long AcceptedProfileRevision,ProfileAppearance Appearance);
/// <summary>Mutable-independent appearance confirmation state.</summary>
public sealed record AppearanceDurability(
    AppearanceAcceptance Acceptance,
    AppearanceSaveStatus Status,
    bool LatestAppearanceConfirmed,
    long? ConfirmedProfileRevision,
    long ConfirmedAppearanceSequence,
    bool HasUnappliedWorkingContent,
    Durability ProfileDurability,
    string? ReconciliationDetail);
/// <summary>One immutable publication progress emission.</summary>
public sealed record AppearancePublication(
    long PublicationSequence,
    long ContextGeneration,
    CompleteApplicationProfile Effective,
    long WorkingRevision,
    ProfileValidationStatus WorkingValidation,
    AppearanceDurability Durability);
