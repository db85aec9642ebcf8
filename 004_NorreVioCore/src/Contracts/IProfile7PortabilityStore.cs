/*
 * Defines the profile-7 portability contract on top of the profile-6 store: loading a document,
 * checking it as a copy source, exporting, duplicating, staging an import package and promoting
 * the staged candidate, plus recovery of exports and duplicates. Callers supply callbacks such as
 * approval predicates and current-name providers, along with optional progress and cancellation.
 * The exact-destination, discovery and reconciliation members have default bodies. An implementer
 * that does not override them reports failure or uncertainty instead of acting: capture faults,
 * exact export reports NotCommitted, and duplicate recovery and reconciliation report Uncertain.
 */
using NorreVio.Core.Domain;
using System.Collections.Immutable;

namespace NorreVio.Core.Contracts;

public interface IProfile7PortabilityStore : IProfile6PortabilityStore
{
    bool Profile7PortabilityEnabled { get; }

    Task<DocumentLoad<Profile7Document>> LoadProfile7ForPortabilityAsync(
        Guid profileId,
        CancellationToken cancellation = default);

    Task<ProfileCopySourceValidation> ValidateCopySourceAsync(
        Profile7Document source,
        CancellationToken cancellation = default);

    Task<Profile7ExportWrite> ExportAsync(
        Profile7Document source,
        string destination,
        bool overwrite,
        Func<bool> approveSource,
        ExportWithoutCoverConfirmation? exportWithoutCover = null,
        IProgress<ProfilePortabilityProgress>? progress = null,
        CancellationToken cancellation = default);

    Task<Profile7ExportWrite> RecoverProfile7ExportAsync(
        Guid operationId,
        CancellationToken cancellation = default);

    Task<ProfileDuplicateWrite> DuplicateAsync(
        Profile7Document source,
        Func<ProfileCopyNames> currentNames,
        Func<Profile7Document, bool> approvePublication,
        IProgress<ProfileCopyProgress>? progress = null,
        CancellationToken cancellation = default);

    /// <summary>
    /// The caller supplies validateRequired, which receives the staged candidate and the token and
    /// returns its diagnostics.
    /// </summary>
    Task<Profile7ImportStage> StageProfile7ImportAsync(
        string packagePath,
        Func<ImportCandidate, CancellationToken, Task<ImmutableArray<ImportDiagnostic>>> validateRequired,
        IProgress<ProfilePortabilityProgress>? progress = null,
        CancellationToken cancellation = default);

    Task<ImportPromotionWrite> PromoteImportCandidate7Async(
        ImportCandidate snapshot,
        Func<ProfileCopyNames> currentNames,
        Func<Profile7Document, bool> approvePublication,
        CancellationToken cancellation = default);

    /// <summary>
    /// The default returns an already-faulted task instead of throwing, so the
    /// NotSupportedException appears only when the caller awaits it. The attached presentation text
    /// pairs a localizable key with the same English fallback.
    /// </summary>
    Task<ProfileExportDestination> CaptureProfile7ExportDestinationAsync(
        string destination,
        CancellationToken cancellation = default) =>
        Task.FromException<ProfileExportDestination>(ExceptionPresentation.Attach(
            new NotSupportedException("Exact export destination observation is unavailable."),
            PresentationText.Text("Portability.Export.ExactObservationUnavailable",
                "Exact export destination observation is unavailable.")));

    /// <summary>
    /// This overload takes a captured destination instead of a path and overwrite flag. By default
    /// it reports NotCommitted, tagged with its presentation key.
    /// </summary>
    Task<Profile7ExportWrite> ExportAsync(
        Profile7Document source,
        ProfileExportDestination destination,
        Func<bool> approveSource,
        ExportWithoutCoverConfirmation? exportWithoutCover = null,
        IProgress<ProfilePortabilityProgress>? progress = null,
        CancellationToken cancellation = default) =>
        Task.FromResult(PortabilityResultPresentation.Export7(new Profile7ExportWrite(
            Profile7ExportStatus.NotCommitted,
            Detail: "Exact destination export is unavailable."),
            "Portability.Export.ExactDestinationUnavailable"));

    Task<ProfileDuplicateWrite> RecoverProfile7DuplicateAsync(
        Guid destinationProfileId,
        CancellationToken cancellation = default) =>
        Task.FromResult(new ProfileDuplicateWrite(
            CommitOutcome.Uncertain,
            Detail: "Exact duplicate recovery is unavailable."));

    /// <summary>
    /// The default catalog has no entries and carries one message, which tells callers that
    /// discovery is unavailable rather than that nothing is retained.
    /// </summary>
    Task<PortabilityRecoveryCatalog> DiscoverPortabilityRecoveryAsync(
        CancellationToken cancellation = default) =>
        Task.FromResult(new PortabilityRecoveryCatalog([], ["Retained operation discovery unavailable."]));

    Task<PortabilityRecoveryResult> ReconcilePortabilityAsync(
        PortabilityRecoveryEntry entry,
        CancellationToken cancellation = default) =>
        Task.FromResult(new PortabilityRecoveryResult(
            CommitOutcome.Uncertain,
            "Retained operation reconciliation unavailable."));
}
