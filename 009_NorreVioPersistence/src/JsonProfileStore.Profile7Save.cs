/*
 * Saves Profile7 documents, manages cover holds and cover-change operations, deletes Profile7
 * profiles, and starts or recovers profile duplicates. A save checks the caller's expected durable
 * SHA-256 against migration evidence, then takes the per-profile order gate and holds every asset
 * the snapshot references. Under that gate it re-reads the stored bytes and writes the new
 * encoding only if they are unchanged, then re-reads the file to confirm it. It then releases the
 * gate and retires assets that only the old content referenced. Each public cover and delete entry
 * first checks Profile7ApplicationEnabled and maps internal results to Profile7 result types.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Returns Committed only after the new bytes are read back and match. A failure before the
    /// write returns Failed and leaves the stored bytes as they were. If the write may have
    /// happened but could not be confirmed, the result is Uncertain. Results after encoding carry
    /// Profile7TargetSha256.
    /// </summary>
    public async Task<DocumentWrite> SaveProfile7Async(Profile7Document snapshot, string expectedDurableSha256, CancellationToken cancellation = default)
    {
        if (!Profile7ApplicationEnabled) return Disabled7();
        var shapeError = Profile7Validation.Error(snapshot);
        if (shapeError is not null) return new(CommitOutcome.Failed, shapeError);
        // A SHA-256 digest is 32 bytes, so its hex form is 64 characters. Later comparisons ignore
        // case, so lowercase input matches the uppercase text that Hash7 produces.
        if (expectedDurableSha256 is null || expectedDurableSha256.Length != 64 || expectedDurableSha256.Any(c => !Uri.IsHexDigit(c)))
            return PortabilityResultPresentation.Document(new(CommitOutcome.Failed, "An exact durable SHA-256 is required."), "Persistence.ProfileWrite.ExactHash");
        var content = snapshot.Content;
        var order = ProfileOperation(content.Id);
        var ordered = false;
        var verified = false;
        var outcome = CommitOutcome.Failed;
        string? targetHash = null;
        var held = new List<IDisposable>();
        try
        {
            // Both receipts are captured before the gate is taken, so Current can later prove they
            // did not change while the write was prepared and published.
            var receiptBefore = await MigrationOptional(Profile7MigrationReceiptPath(content.Id), cancellation).ConfigureAwait(false);
            var historicalBefore = await MigrationOptional(MigrationReceiptPath(content.Id), cancellation).ConfigureAwait(false);
            var evidence = await InspectRegisteredProfile7MigrationAsync(content.Id, cancellation).ConfigureAwait(false);
            // This evidence check runs before waiting on the gate, so a caller with a stale hash
            // fails without queueing behind other operations on the profile.
            if (!evidence.Success || !string.Equals(evidence.DurableSha256, expectedDurableSha256, StringComparison.OrdinalIgnoreCase))
                return PortabilityResultPresentation.Document(new(CommitOutcome.Failed, "Profile7 durable evidence changed or requires explicit reconciliation. " + evidence.Detail), "Persistence.ProfileWrite.EvidenceChanged", ["7", evidence.Detail]);
            await order.WaitAsync(cancellation).ConfigureAwait(false);
            // The finally block uses this flag to release the gate exactly once. It is also
            // cleared after the early release further down.
            ordered = true;
            var registration = await MigrationOwner(content.Id, content, expected: null, cancellation).ConfigureAwait(false);
            // Distinct stops an asset that appears twice from being retained twice. Every hold is
            // disposed in finally, whether the save succeeds or fails.
            foreach (var asset in Assets(content).Distinct()) held.Add(Retain(asset));
            var path = files.ProfilePath(content.Id);
            var original = await files.ReadBytes(path, cancellation).ConfigureAwait(false);
            // Throws if the registered owner or either receipt differs from what was captured. It
            // returns true so it can serve as the Write afterMove callback. The receipt checks
            // block synchronously on their tasks.
            bool Current()
            {
                Migration7SameOwner(MigrationOwnerLocked(content.Id, content, registration), registration);
                Migration7RequireBytes(Profile7MigrationReceiptPath(content.Id), receiptBefore).GetAwaiter().GetResult();
                Migration7RequireBytes(MigrationReceiptPath(content.Id), historicalBefore).GetAwaiter().GetResult();
                return true;
            }
            // The evidence hash was checked before the gate was taken. This second check, on bytes
            // read under the gate, catches a change made in between.
            if (!string.Equals(Hash7(original), expectedDurableSha256, StringComparison.OrdinalIgnoreCase))
                return PortabilityResultPresentation.Document(new(CommitOutcome.Failed, "Profile7 durable bytes changed since reconciliation; current bytes retained."), "Persistence.ProfileWrite.BytesChanged", ["7"]);
            var registeredShape = Profile7Codec.Decode(original);
            // A stored revision newer than the snapshot means the snapshot is stale. For example,
            // stored 5 and snapshot 4 fails, while stored 5 and snapshot 6 proceeds.
            if (registeredShape.Content.Id != content.Id || registeredShape.Content.Revision > content.Revision)
                return PortabilityResultPresentation.Document(new(CommitOutcome.Failed, "Registered Profile7 identity/revision changed; current bytes retained."), "Persistence.ProfileWrite.IdentityChanged", ["7"]);
            if (ManagedError(registeredShape.Content) is { } legacyError) return new(CommitOutcome.Failed, legacyError);
            // Any cover difference, including adding or removing one, is refused here. Cover
            // changes go through the Prepare, Admit, Continue, Resume and Recover methods below.
            if (registeredShape.Cover != snapshot.Cover)
                return PortabilityResultPresentation.Document(new(CommitOutcome.Failed, "Cover changes require the official receipt-owned cover operation."), "Persistence.ProfileWrite.CoverOperation");
            var encoded = Profile7Codec.Encode(snapshot);
            // Set before the write, so every later return and the catch block can report the
            // intended hash.
            targetHash = Hash7(encoded);
            // With equal revisions, only a byte-identical re-save is accepted. Stored 5 and
            // snapshot 5 with different bytes is a conflict.
            if (registeredShape.Content.Revision == content.Revision && !original.AsSpan().SequenceEqual(encoded))
                return PortabilityResultPresentation.Document(new(CommitOutcome.Failed, "Equal Profile7 revision has conflicting bytes; current bytes retained."), "Persistence.ProfileWrite.EqualRevision", ["7"]);
            // Current is checked right before the write so that a change made while encoding
            // aborts before anything is moved.
            Current();
            // The predicate makes the write conditional: it goes ahead only if the file still
            // holds the bytes read under the gate. Current runs again after the move.
            var write = await files.Write(path, 7, current => current.AsSpan().SequenceEqual(original), () => encoded, cancellation,
                afterMove: Current, publication: () => Migration7Publication(content.Id, historicalBefore, receiptBefore, encoded)).ConfigureAwait(false);
            outcome = write.Outcome;
            if (outcome == CommitOutcome.NotCommitted)
                return PortabilityResultPresentation.Document(write with { Profile7TargetSha256 = targetHash }, PortabilityResultPresentation.For(write));
            // Publication is taken again and the file is re-read. If the write reported success
            // but the file does not hold the exact target bytes, the result is Uncertain rather
            // than Committed.
            using (await Migration7Publication(content.Id, historicalBefore, receiptBefore, encoded).ConfigureAwait(false))
            {
                Current();
                var observed = await files.ReadBytes(path).ConfigureAwait(false);
                if (!observed.AsSpan().SequenceEqual(encoded) || Profile7Codec.Decode(observed).Content.Id != content.Id)
                    return PortabilityResultPresentation.Document(new(CommitOutcome.Uncertain, "Profile7 publication was not independently confirmed as the exact target. " + write.Detail) { Profile7TargetSha256 = targetHash }, "Persistence.ProfileWrite.PublicationUnconfirmed", ["7", PortabilityResultPresentation.For(write)]);
            }
            // Set before releasing the gate, so any exception from asset retirement is still
            // reported as Committed, with a cleanup note.
            verified = true;
            // The gate is released before retirement, so retiring old assets does not hold up
            // other operations on this profile.
            order.Release();
            ordered = false;
            var detail = write.Detail;
            var detailText = PortabilityResultPresentation.For(write);
            var retainedAssets = Assets(content).Select(asset => asset.AssetId).ToHashSet();
            // Retires assets referenced only by the old content. For example, old A, B and new A,
            // C retire only B. DistinctBy retires each asset id once.
            foreach (var old in Assets(registeredShape.Content).DistinctBy(asset => asset.AssetId).Where(asset => !retainedAssets.Contains(asset.AssetId)))
            {
                var retired = await RetireAsync(content.Id, old).ConfigureAwait(false);
                // A failed retirement does not undo the save. Its outcome or detail is appended to
                // both the raw detail and the presentation text.
                if (retired.Outcome != CommitOutcome.Committed || retired.Detail is not null)
                {
                    detailText = ProfileCopyPresentation.JoinDetail(detailText, PresentationText.Text("Persistence.ProfileWrite.AssetRetirement", "Profile7 committed; asset retirement: " + (retired.Detail ?? retired.Outcome.ToString()), "7", PortabilityResultPresentation.For(retired) ?? PresentationText.Raw(retired.Outcome.ToString())));
                    detail = JoinDetail(detail, "Profile7 committed; asset retirement: " + (retired.Detail ?? retired.Outcome.ToString()));
                }
            }
            return PortabilityResultPresentation.Document(new(CommitOutcome.Committed, detail) { Profile7TargetSha256 = targetHash }, detailText);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // After verification, a failure is still reported as Committed, with a cleanup
            // message. If the write had committed but was not verified, it becomes Uncertain.
            // Otherwise the last recorded outcome is kept, which is Failed if no write happened.
            // OutOfMemoryException is not caught.
            return PortabilityResultPresentation.Document(new(verified ? CommitOutcome.Committed : outcome == CommitOutcome.Committed ? CommitOutcome.Uncertain : outcome,
                verified ? "Profile7 committed; cleanup: " + error.Message : error.Message) { Profile7TargetSha256 = targetHash },
                verified ? PresentationText.Text("Persistence.ProfileWrite.Cleanup", "Profile7 committed; cleanup: " + error.Message, "7", ExceptionPresentation.For(error)) : ExceptionPresentation.For(error));
        }
        finally
        {
            // Disposes the asset holds, and releases the gate only if it is still held.
            foreach (var item in held) item.Dispose();
            if (ordered) order.Release();
        }
    }
    /// <summary>
    /// Convert.ToHexString gives 64 uppercase hex characters for a SHA-256 digest.
    /// </summary>
    private static string Hash7(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static DocumentWrite Disabled7() => PortabilityResultPresentation.Document(new(CommitOutcome.Failed, "Profile7 Application composition is not enabled."), "Cover.Operation.Application7Unavailable");
    /// <summary>
    /// Counts holds per (profile id, cover asset id) pair. A document without a cover gets an empty
    /// lease. The cover is validated by wrapping it in a minimal document with revision 1 and no
    /// pages or bindings, so that only the cover's shape is checked.
    /// </summary>
    public IDisposable RetainProfileCover(Profile7Document document)
    {
        if (!Profile7ApplicationEnabled) throw ExceptionPresentation.Attach(new InvalidOperationException("Profile7 Application composition is not enabled."), PresentationText.Text("Cover.Operation.Application7Unavailable", "Profile7 Application composition is not enabled."));
        if (document?.Content is not { } content || content.Id == Guid.Empty) throw new ArgumentException("An exact Profile owner identity is required.");
        if (document.Cover is not { } cover) return new Profile7EmptyLease();
        var shapeError = Profile7Validation.Error(new(new(content.Id, 1, "Cover reference hold", ImmutableArray<PageDocument>.Empty, ImmutableDictionary<int, Binding>.Empty, null, PlaybackPolicy.FollowOutput), AppearancePresets.Create(), cover));
        if (shapeError is not null) throw new ArgumentException(shapeError);
        var key = (content.Id, cover.AssetId);
        // Checking the deleting set and incrementing the count under one lock keeps a new hold
        // from starting once cover deletion has entered.
        lock (lifetimeGate)
        {
            if (deleting.Contains(key)) throw new IOException("Exact cover deletion has already entered.");
            // checked makes the count throw OverflowException instead of wrapping at int.MaxValue.
            leases[key] = checked(leases.GetValueOrDefault(key) + 1);
            return new CoverLease(this, key);
        }
    }
    /// <summary>
    /// When disabled, this returns a faulted task rather than throwing synchronously, so the caller
    /// sees the error when awaiting.
    /// </summary>
    public Task<Stream> OpenProfileCoverReadAsync(Profile7Document document, CancellationToken cancellation = default)
        => Profile7ApplicationEnabled ? OpenCoverReadAsync(document, cancellation) : Task.FromException<Stream>(ExceptionPresentation.Attach(new InvalidOperationException("Profile7 Application composition is not enabled."), PresentationText.Text("Cover.Operation.Application7Unavailable", "Profile7 Application composition is not enabled.")));
    public ProfileCoverChangeToken CaptureProfileCoverRequest(Profile7Document working, Profile7Document effective)
    {
        if (!Profile7ApplicationEnabled) throw ExceptionPresentation.Attach(new InvalidOperationException("Profile7 Application composition is not enabled."), PresentationText.Text("Cover.Operation.Application7Unavailable", "Profile7 Application composition is not enabled."));
        var token = CaptureCoverRequest(working, effective);
        // Copies the four token fields into the public token type. Prepare rebuilds the internal
        // token from the same four fields.
        return new(token.ProfileId, token.Generation, token.WorkingRevision, token.EffectiveRevision);
    }
    public async Task<ProfileCoverChangeResult> PrepareProfileCoverChangeAsync(ProfileCoverChangeToken token, Profile7Document expected, NormalizedProfileCover image, CancellationToken cancellation = default)
        => Profile7ApplicationEnabled
            ? CoverResult7(await PrepareCoverChangeAsync(new(token.ProfileId, token.Generation, token.WorkingRevision, token.EffectiveRevision), expected, image, cancellation).ConfigureAwait(false))
            : DisabledCover7();
    /// <summary>
    /// Differs from Admit only by passing true to ApplyCoverAsync. Any exception, including a
    /// failed receipt read, becomes Indeterminate for this operation id.
    /// </summary>
    public async Task<ProfileCoverChangeResult> ContinueProfileCoverChangeAsync(Guid owner, Guid operation, Profile7Document target, NormalizedProfileCover image, CancellationToken cancellation = default)
    {
        if (!Profile7ApplicationEnabled) return DisabledCover7();
        try
        {
            var receipt = await ReadCoverReceipt(owner, operation).ConfigureAwait(false);
            return CoverResult7(await ApplyCoverAsync(receipt, target, image, true, cancellation).ConfigureAwait(false));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return CoverResultPresentation.Change7(new(ProfileCoverChangeStatus.Indeterminate, operation, null, null, error.Message), ExceptionPresentation.For(error));
        }
    }
    /// <summary>
    /// Same as Continue but passes false to ApplyCoverAsync.
    /// </summary>
    public async Task<ProfileCoverChangeResult> AdmitProfileCoverChangeAsync(Guid owner, Guid operation, Profile7Document target, NormalizedProfileCover image, CancellationToken cancellation = default)
    {
        if (!Profile7ApplicationEnabled) return DisabledCover7();
        try
        {
            var receipt = await ReadCoverReceipt(owner, operation).ConfigureAwait(false);
            return CoverResult7(await ApplyCoverAsync(receipt, target, image, false, cancellation).ConfigureAwait(false));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return CoverResultPresentation.Change7(new(ProfileCoverChangeStatus.Indeterminate, operation, null, null, error.Message), ExceptionPresentation.For(error));
        }
    }
    public async Task<ProfileCoverChangeResult> ResumeProfileCoverChangeAsync(Guid operation, Profile7Document previous, Profile7Document target, NormalizedProfileCover image, CancellationToken cancellation = default)
        => Profile7ApplicationEnabled
            ? CoverResult7(await ResumeCoverChangeAsync(operation, previous, target, image, cancellation).ConfigureAwait(false))
            : DisabledCover7();
    /// <summary>
    /// The argument 7 is passed to the shared recovery routine.
    /// </summary>
    public async Task<ProfileCoverChangeResult> RecoverProfileCoverChangeAsync(Guid owner, Guid operation)
        => Profile7ApplicationEnabled
            ? CoverResult7(await RecoverCoverOperationAsync(owner, operation, 7).ConfigureAwait(false))
            : DisabledCover7();
    public async Task<DocumentWrite> DeleteProfile7Async(Profile7Document expected)
    {
        if (!Profile7ApplicationEnabled) return Disabled7();
        var result = await DeleteCoverProfileAsync(expected).ConfigureAwait(false);
        // Completed maps to Committed, and Conflict or Failed maps to Failed. Any other status
        // maps to Uncertain, because the delete may have taken effect.
        return PortabilityResultPresentation.Document(new(result.Status == CoverOperationStatus.Completed ? CommitOutcome.Committed : result.Status is CoverOperationStatus.Conflict or CoverOperationStatus.Failed ? CommitOutcome.Failed : CommitOutcome.Uncertain, result.Detail), CoverOperationPresentation.For(result));
    }
    private static ProfileCoverChangeResult DisabledCover7() => CoverResultPresentation.Change7(new(ProfileCoverChangeStatus.Failed, default, null, null, "Profile7 Application composition is not enabled."), PresentationText.Text("Cover.Operation.Application7Unavailable", "Profile7 Application composition is not enabled."));
    /// <summary>
    /// Takes the operation id from the receipt and the Profile7 document from the target, and reads
    /// the target hash from the receipt's TargetDocument. Each is null when its source is null.
    /// </summary>
    private static ProfileCoverChangeResult CoverResult7(CoverOperationResult result) => CoverResultPresentation.Change7(new(result.Status.ChangeStatus(), result.Receipt?.OperationId, result.Target?.Profile7, result.Receipt?.TargetDocument.Sha256, result.Detail), CoverOperationPresentation.For(result));
    /// <summary>
    /// One receipt per destination profile, named by its id as 32 hex digits without hyphens.
    /// </summary>
    private string Copy7ReceiptPath(Guid id) => Path.Combine(files.Root, "copy-operations", id.ToString("N") + ".json");
    private async Task WriteCopy7Receipt(Copy7Receipt receipt, byte[]? previous, CancellationToken cancellation)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(receipt, CvoPackage.Json);
        // With no previous bytes, the write may create the file, and the predicate rejects any
        // existing content. Otherwise the write goes ahead only if the stored bytes equal the
        // previous bytes.
        var write = await files.Write(Copy7ReceiptPath(receipt.DestinationProfileId), 1, bytes2 => previous is not null && bytes2.AsSpan().SequenceEqual(previous), () => bytes, cancellation, allowMissing: previous is null).ConfigureAwait(false);
        var observed = await files.ReadBytes(Copy7ReceiptPath(receipt.DestinationProfileId), cancellation).ConfigureAwait(false);
        // The read-back, not the write outcome, decides success: if the file differs from the
        // serialized receipt, the method throws and includes the write outcome in the message.
        if (!observed.AsSpan().SequenceEqual(bytes)) throw new IOException("Duplicate operation receipt was not verified: " + write.Outcome);
    }
    /// <summary>
    /// Passes the source's content and appearance together with the full document, and a predicate
    /// that always returns false. Publication is approved only when the duplicate result has a
    /// Profile7 document and the caller's callback accepts it.
    /// </summary>
    public Task<ProfileDuplicateWrite> DuplicateAsync(Profile7Document source, Func<ProfileCopyNames> currentNames, Func<Profile7Document, bool> approvePublication, IProgress<ProfileCopyProgress>? progress = null, CancellationToken cancellation = default)
        => DuplicateCoreAsync(source.Content, source.Appearance, currentNames, _ => false, progress, cancellation, source, full => full.Profile7 is { } document && approvePublication(document));
    /// <summary>
    /// The argument 7 is passed to the shared duplicate recovery routine.
    /// </summary>
    public Task<ProfileDuplicateWrite> RecoverProfile7DuplicateAsync(Guid destinationProfileId, CancellationToken cancellation = default)
        => RecoverCompleteDuplicateAsync(destinationProfileId, 7, cancellation);
}
