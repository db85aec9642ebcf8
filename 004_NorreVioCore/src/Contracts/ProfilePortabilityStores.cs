/*
 * Store contracts for copying, exporting, duplicating and importing profiles in two document
 * generations, Profile6 and Profile8. Each generation has an enabling flag, a loader by profile
 * id, a copy-source validator, and export and duplicate methods that take approval callbacks
 * alongside optional progress and cancellation. The Profile8 store builds on the Profile7,
 * Profile6 and base contracts and adds recovery of exports and duplicates, capture of an export
 * destination, staging of an import package with a validation callback, and promotion or
 * revision-checked saving of an import candidate.
 */
using System;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IProfile6PortabilityStore : IProfilePortabilityStore,
	IProfileCopyStore
{
	bool Profile6PortabilityEnabled { get; }

	Task<DocumentLoad<Profile6Document>> LoadProfile6ForPortabilityAsync(
		Guid profileId, CancellationToken cancellation = default);

	Task<ProfileCopySourceValidation> ValidateCopySourceAsync(Profile6Document source,
		CancellationToken cancellation = default);

	/// <summary>
	/// approveSource is a function rather than a bool, so its answer reflects state at the moment
	/// it is invoked, not when ExportAsync is called.
	/// </summary>
	Task<ProfileExportWrite> ExportAsync(Profile6Document source,
		string destination, bool overwrite,
		Func<bool> approveSource,
		IProgress<ProfilePortabilityProgress>? progress = null,
		CancellationToken cancellation = default);

	/// <summary>
	/// currentNames is likewise a function, so the names it yields can differ from those at call
	/// time; approvePublication returns a bool for a given Profile6Document.
	/// </summary>
	Task<ProfileDuplicateWrite> DuplicateAsync(Profile6Document source,
		Func<ProfileCopyNames> currentNames,
		Func<Profile6Document, bool> approvePublication,
		IProgress<ProfileCopyProgress>? progress = null,
		CancellationToken cancellation = default);
}

/// <summary>
/// IProfile6PortabilityStore is listed directly; naming IProfilePortabilityStore and
/// IProfileCopyStore again is legal and still requires a single implementation of each.
/// </summary>
public interface IProfile8PortabilityStore : IProfile7PortabilityStore,
	IProfile6PortabilityStore, IProfilePortabilityStore, IProfileCopyStore
{
	bool Profile8PortabilityEnabled { get; }

	Task<DocumentLoad<Profile8Document>> LoadProfile8ForPortabilityAsync(
		Guid profileId, CancellationToken cancellation = default);

	/// <summary>
	/// ValidateCopySourceAsync, ExportAsync and DuplicateAsync are overloaded by document type, so
	/// the argument's static type picks the Profile6 or Profile8 member.
	/// </summary>
	Task<ProfileCopySourceValidation> ValidateCopySourceAsync(Profile8Document source,
		CancellationToken cancellation = default);

	/// <summary>
	/// Path-based export with an overwrite flag; exportWithoutCover is optional and defaults to
	/// null.
	/// </summary>
	Task<Profile8ExportWrite> ExportAsync(Profile8Document source,
		string destination, bool overwrite,
		Func<bool> approveSource,
		ExportWithoutCoverConfirmation? exportWithoutCover = null,
		IProgress<ProfilePortabilityProgress>? progress = null,
		CancellationToken cancellation = default);

	/// <summary>
	/// Destination-based export; CaptureProfile8ExportDestinationAsync turns a path string into the
	/// ProfileExportDestination this overload takes.
	/// </summary>
	Task<Profile8ExportWrite> ExportAsync(Profile8Document source,
		ProfileExportDestination destination,
		Func<bool> approveSource,
		ExportWithoutCoverConfirmation? exportWithoutCover = null,
		IProgress<ProfilePortabilityProgress>? progress = null,
		CancellationToken cancellation = default);

	/// <summary>
	/// Export recovery is keyed by operation id.
	/// </summary>
	Task<Profile8ExportWrite> RecoverProfile8ExportAsync(Guid operationId,
		CancellationToken cancellation = default);

	Task<ProfileExportDestination> CaptureProfile8ExportDestinationAsync(
		string destination, CancellationToken cancellation = default);

	Task<ProfileDuplicateWrite> DuplicateAsync(Profile8Document source,
		Func<ProfileCopyNames> currentNames,
		Func<Profile8Document, bool> approvePublication,
		IProgress<ProfileCopyProgress>? progress = null,
		CancellationToken cancellation = default);

	/// <summary>
	/// Duplicate recovery is keyed by the destination profile's id, unlike export recovery.
	/// </summary>
	Task<ProfileDuplicateWrite> RecoverProfile8DuplicateAsync(
		Guid destinationProfileId, CancellationToken cancellation = default);

	/// <summary>
	/// validateRequired is async and cancellable and returns its diagnostics as an immutable array
	/// for each candidate.
	/// </summary>
	Task<Profile8ImportStage> StageProfile8ImportAsync(string packagePath,
		Func<ImportCandidate, CancellationToken,
			Task<ImmutableArray<ImportDiagnostic>>> validateRequired,
		IProgress<ProfilePortabilityProgress>? progress = null,
		CancellationToken cancellation = default);

	/// <summary>
	/// Promotion takes the candidate snapshot plus the same name and approval callback shapes that
	/// Profile8 duplication uses.
	/// </summary>
	Task<ImportPromotionWrite> PromoteImportCandidate8Async(ImportCandidate snapshot,
		Func<ProfileCopyNames> currentNames,
		Func<Profile8Document, bool> approvePublication,
		CancellationToken cancellation = default);

	/// <summary>
	/// Saving passes the revision the caller expects the stored candidate to hold.
	/// </summary>
	Task<ImportCandidateWrite> SaveProfile8ImportCandidateAsync(ImportCandidate snapshot,
		long expectedRevision, CancellationToken cancellation = default);
}
