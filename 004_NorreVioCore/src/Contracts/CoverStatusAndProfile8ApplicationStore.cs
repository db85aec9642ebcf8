/*
 * Status enumerations for profile cover images: failure causes, observed health and reasons a
 * cover was omitted. Alongside them is the store contract for format 8 Profiles. The store
 * interface extends the format 6 and 7 application stores and the portability, copy and
 * restoration stores. On top of those it adds format 8 loading, creation, saving, deletion,
 * migration inspection and portability reconciliation. Cover handling covers retaining and reading
 * the image, observing it through a codec, and a change sequence keyed by a captured token or by
 * owner and operation ids.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public enum CoverFailure
{
	None,
	UnsupportedFormat,
	InvalidData,
	InputLimit,
	UnsupportedColor,
	OutputLimit,
	WorkerUnavailable,
	ResourceProtectionUnavailable,
	WorkerFailed,
	TimedOut,
	Cancelled,
	Superseded,
	Ambiguous,
	WorkerFault,
	Unsupported,
	WorkerFrame,
	WorkerExited,
	Platform,
	OperationSuperseded,
	OperationCancelled,
	Io,
	BudgetExceeded
}

public enum CoverHealth
{
	Absent,
	Unknown,
	Available,
	Missing,
	Unreadable,
	OwnershipUnavailable,
	Damaged,
	InvalidMetadata,
	Unavailable,
	Corrupt,
	Valid,
	Unsupported,
	Oversized
}

public enum CoverOmissionReason
{
	Missing,
	LengthMismatch,
	HashMismatch,
	InvalidPng,
	DimensionsMismatch,
	CodecUnavailable,
	DecoderFailure,
	ResourceRefused,
	OwnershipUnavailable,
	Unreadable,
	CodecUnresponsive,
	Corrupt
}

/// <summary>
/// One interface aggregates every earlier store role, so a single implementation serves format 6, 7
/// and 8 callers.
/// </summary>
public interface IProfile8ApplicationStore : IProfile7ApplicationStore,
	IProfile6ApplicationStore, IProfileStore, IProfile6PortabilityStore,
	IProfilePortabilityStore, IProfileCopyStore, IRestorationProfileStore,
	IProfile7PortabilityStore, IProfile8PortabilityStore
{
	bool Profile8ApplicationEnabled { get; }
	Task<PortabilityRecoveryResult> ReconcileProfile8PortabilityAsync(
		PortabilityRecoveryEntry entry,
		CancellationToken cancellation = default);
	Task<Profile8ApplicationEvidence> ReadProfile8ApplicationEvidenceAsync(
		Guid id, CancellationToken cancellation = default);
	Task<DocumentLoad<Profile8Document>> LoadProfile8Async(Guid id,
		CancellationToken cancellation = default);
	Task<DocumentWrite> CreateProfile8Async(Profile8Document snapshot,
		CancellationToken cancellation = default);
	/// <summary>
	/// Saving takes the expected durable SHA-256 alongside the snapshot, tying the write to a known
	/// durable content.
	/// </summary>
	Task<DocumentWrite> SaveProfile8Async(Profile8Document snapshot,
		string expectedDurableSha256,
		CancellationToken cancellation = default);
	Task<Profile8MigrationResult> LoadRegisteredProfile8ForMigrationAsync(Guid id,
		CancellationToken cancellation = default);
	/// <summary>
	/// This overload additionally carries the expected source SHA-256 for the registered Profile
	/// being migrated.
	/// </summary>
	Task<Profile8MigrationResult> LoadRegisteredProfile8ForMigrationAsync(Guid id,
		string expectedSourceSha256,
		CancellationToken cancellation = default);
	Task<Profile8MigrationResult> InspectRegisteredProfile8MigrationAsync(Guid id,
		CancellationToken cancellation = default);
	Task<DocumentWrite> DeleteProfile8Async(Profile8Document expected);
	/// <summary>
	/// Returns a handle whose disposal releases the retention it represents.
	/// </summary>
	IDisposable RetainProfileCover(Profile8Document document);
	Task<System.IO.Stream> OpenProfileCoverReadAsync(
		Profile8Document document,
		CancellationToken cancellation = default);
	Task<CoverObservation> ObserveCoverAsync(Profile8Document document,
		IProfileCoverCodec codec,
		CancellationToken cancellation = default);

	/// <summary>
	/// The token is captured from the working and effective documents and is the input that
	/// PrepareProfileCoverChangeAsync accepts.
	/// </summary>
	ProfileCoverChangeToken CaptureProfileCoverRequest(
		Profile8Document working, Profile8Document effective);
	Task<Profile8CoverChangeResult> PrepareProfileCoverChangeAsync(
		ProfileCoverChangeToken token, Profile8Document expected,
		NormalizedProfileCover image, CancellationToken cancellation = default);
	Task<Profile8CoverChangeResult> AdmitProfileCoverChangeAsync(Guid owner,
		Guid operation, Profile8Document target, NormalizedProfileCover image,
		CancellationToken cancellation = default);
	Task<Profile8CoverChangeResult> ContinueProfileCoverChangeAsync(Guid owner,
		Guid operation, Profile8Document target, NormalizedProfileCover image,
		CancellationToken cancellation = default);
	Task<Profile8CoverChangeResult> ResumeProfileCoverChangeAsync(Guid operation,
		Profile8Document previous, Profile8Document target,
		NormalizedProfileCover image, CancellationToken cancellation = default);
	/// <summary>
	/// Unlike the other change methods, recovery takes only the owner and operation ids, with no
	/// document or image.
	/// </summary>
	Task<Profile8CoverChangeResult> RecoverProfile8CoverChangeAsync(Guid owner,
		Guid operation);
}
