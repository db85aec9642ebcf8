/*
 * Two immutable records bundle profile state: one carries the Profile8 working, effective and
 * durable documents with status fields, the other the Profile7 copy inputs.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>
/// A with-expression copy keeps every unnamed field, so replacing Durable leaves DurableSha256
/// unchanged.
/// </summary>
public sealed record Profile8ApplicationState(
    Guid ProfileId,
    Guid? SelectedProfileId,
    Guid? ActiveProfileId,
    Profile8Document Working,
    Profile8Document Effective,
    Profile8Document Durable,
    string DurableSha256,
    ProfilePublicationState Validation,
    Durability Save,
    CoverObservation Cover,
    long ProfileGeneration,
    ProfileWorkspaceResult? Workspace);

/// <summary>
/// IsCurrent runs on every call, not once at construction.
/// </summary>
public sealed record Profile7CopyContext(
    Profile7Document Working,
    Profile7Document Effective,
    ProfileValidationStatus WorkingStatus,
    Durability Durability,
    System.Collections.Immutable.ImmutableArray<ProfileCopyDiagnostic> EditorIssues,
    Func<bool> IsCurrent);
