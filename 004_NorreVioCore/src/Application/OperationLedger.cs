/*
 * Declares two immutable records, one per profile document type, each bundling working, effective
 * and durable document copies with a DurableSha256 string, status fields and a generation counter.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using Profile7 = NorreVio.Core.Domain.Profile7Document;

namespace NorreVio.Core.Application;

/// <summary>
/// Profile7 here is the alias for Profile7Document.
/// </summary>
public sealed record Profile7ApplicationState(
    Guid ProfileId,
    Guid? SelectedProfileId,
    Guid? ActiveProfileId,
    Profile7 Working,
    Profile7 Effective,
    Profile7 Durable,
    string DurableSha256,
    ProfilePublicationState Validation,
    Durability Save,
    CoverObservation Cover,
    long ProfileGeneration,
    ProfileWorkspaceResult Workspace);

/// <summary>
/// Same fields and order as the record above, with CompleteApplicationProfile documents.
/// </summary>
public sealed record ProfileApplicationState(
    Guid ProfileId,
    Guid? SelectedProfileId,
    Guid? ActiveProfileId,
    CompleteApplicationProfile Working,
    CompleteApplicationProfile Effective,
    CompleteApplicationProfile Durable,
    string DurableSha256,
    ProfilePublicationState Validation,
    Durability Save,
    CoverObservation Cover,
    long ProfileGeneration,
    ProfileWorkspaceResult Workspace);
