/*
 * Contract for exporting profiles and importing packages as import candidates. Candidates can be
 * discovered, saved against an expected revision, given copied assets, validated, then promoted
 * into a profile or abandoned. Exports and imports can report progress and be cancelled.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IProfilePortabilityStore : IProfileCopyStore
{
    Task<ProfileExportWrite> ExportAsync(
        ProfileDocument source,
        string destination,
        bool overwrite,
        Func<bool> approveSource,
        IProgress<ProfilePortabilityProgress>? progress = null,
        CancellationToken cancellation = default);

    Task<ImportCandidateWrite> ImportAsync(
        string packagePath,
        IProgress<ProfilePortabilityProgress>? progress = null,
        CancellationToken cancellation = default);

    Task<ImportCandidateCatalog> DiscoverImportCandidatesAsync(CancellationToken cancellation = default);

    Task<ImportCandidateWrite> SaveImportCandidateAsync(
        ImportCandidate snapshot,
        long expectedRevision,
        CancellationToken cancellation = default);

    Task<CandidateAssetWrite> CopyImportAssetAsync(
        Guid candidateId,
        string sourcePath,
        CancellationToken cancellation = default);

    /// <summary>
    /// Lets implementations write only the format-less copy. Any format other than WAV throws
    /// NotSupportedException before anything is copied, and WAV is forwarded to the three-argument
    /// overload.
    /// </summary>
    Task<CandidateAssetWrite> CopyImportAssetAsync(
        Guid candidateId,
        string sourcePath,
        ManagedAudioFormat format,
        CancellationToken cancellation = default)
    {
        if (format is not ManagedAudioFormat.Wav)
            throw new NotSupportedException("This portability store accepts only WAV managed audio.");

        return CopyImportAssetAsync(candidateId, sourcePath, cancellation);
    }

    Task<ProfileCopySourceValidation> ValidateImportAssetsAsync(
        ImportCandidate candidate,
        CancellationToken cancellation = default);

    /// <summary>
    /// Current names and publication approval arrive as callbacks rather than fixed values, so they
    /// hold whatever the caller returns at the moment the implementation invokes them.
    /// </summary>
    Task<ImportPromotionWrite> PromoteImportCandidateAsync(
        ImportCandidate snapshot,
        Func<ProfileCopyNames> currentNames,
        Func<ProfileDocument, bool> approvePublication,
        CancellationToken cancellation = default);

    Task<DocumentWrite> AbandonImportCandidateAsync(
        Guid candidateId,
        long expectedRevision,
        CancellationToken cancellation = default);
}
