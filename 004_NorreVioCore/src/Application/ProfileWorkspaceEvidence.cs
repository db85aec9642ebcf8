using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>
/// Resolves the already governed profile library and ordered inspections.
/// This probe performs no media, endpoint, process, or system mutation.
/// </summary>
public sealed record ProfileWorkspaceEvidence(
    RestorationProfileStatus Status,
    CompleteApplicationProfile Profile,
    string Sha256,
    int? FormatVersion,
    long? Revision,
    string Detail,
    ProfileCatalogSummary Summary,
    SafeProfile6Inspection? Safe6 = null,
    SafeProfile7Inspection? Safe7 = null);

/// <summary>A profile evidence snapshot paired with the exact token observed.</summary>
public sealed record ProfileWorkspaceObservation(
    ProfileCatalogToken Token,
    ProfileWorkspaceEvidence Evidence);
