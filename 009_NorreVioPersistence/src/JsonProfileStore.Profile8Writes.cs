/*
 * Profile8 write paths and cover entry points of the profile store. Create encodes and hashes the
 * snapshot, then takes the catalog gate and the registry gate. It writes the profile file, reopens
 * it, registers it, and reopens it again before reporting Committed. Save checks the caller's
 * durable hash twice, once before and once after taking the per-profile operation semaphore, holds
 * leases on the profile's assets while writing, verifies the published bytes under publication
 * pins, and retires removed assets after releasing the semaphore. The cover methods check the
 * Application flag and hand the work to shared cover routines, turning exceptions from receipt
 * reads into Indeterminate results. Cover leases are counted per (profile id, asset id) pair under
 * a shared lock.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using Microsoft.Win32.SafeHandles;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Create only accepts a first revision with no cover and no audio assets; anything else is
    /// AcknowledgedFalse before any lock or file is touched.
    /// </summary>
    public async Task<DocumentWrite> CreateProfile8Async(Profile8Document snapshot, CancellationToken cancellation = default)
    {
        if (!Profile8ApplicationEnabled) return Disabled8();
        var invalid = Profile8Validation.Error(snapshot);
        if (invalid != null) return new(CommitOutcome.AcknowledgedFalse, invalid);
        if (snapshot.Content.Revision != 1 || snapshot.Cover != null || Assets(snapshot.Content).Any())
            return PortabilityResultPresentation.Document(new(CommitOutcome.AcknowledgedFalse, "Official Profile8 Create requires revision1, no audio assets and null cover."), "Persistence.ProfileWrite.CreateShape", "8");
        bool catalogHeld = false, registryHeld = false;
        string? hash = null;
        var outcome = CommitOutcome.AcknowledgedFalse;
        try
        {
            var encoded = Profile8Codec.Encode(snapshot);
            // Encoding and hashing happen before the gates, so every later result, including
            // failures, can report the target hash.
            hash = Hash8(encoded);
            // The catalog gate is taken before the registry gate, and finally releases them in the
            // reverse order.
            await catalogPublicationGate.WaitAsync(cancellation).ConfigureAwait(false); catalogHeld = true;
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false); registryHeld = true;
            var init = await InitializeRegistry(cancellation).ConfigureAwait(false);
            if (init != null) return new(CommitOutcome.AcknowledgedFalse, init);
            var registryBytes = await MigrationOptional(files.RegistryPath, cancellation).ConfigureAwait(false);
            // The cover registry is refreshed only when MigrationOptional returned bytes for the
            // registry path.
            if (registryBytes != null) await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
            if (registry.ContainsKey(snapshot.Content.Id)) return PortabilityResultPresentation.Document(new(CommitOutcome.AcknowledgedFalse, "Profile identity is already registered."), "Persistence.ProfileWrite.Registered");
            await files.CreateProfileDirectory(snapshot.Content.Id).ConfigureAwait(false);
            // The profile file is written before registration, so a failed registry write leaves
            // an unregistered but complete file, which the result message reports.
            var write = await files.Write(files.ProfilePath(snapshot.Content.Id), 8, _ => false, () => encoded, cancellation).ConfigureAwait(false);
            if (write.Outcome != CommitOutcome.Committed) return PortabilityResultPresentation.Document(write with { Profile8TargetSha256 = hash }, PortabilityResultPresentation.For(write));
            // Reopening and comparing bytes turns a write that reported success but reads back
            // differently into Uncertain rather than Committed.
            if (!(await files.ReadBytes(files.ProfilePath(snapshot.Content.Id), default).ConfigureAwait(false)).SequenceEqual(encoded))
                return PortabilityResultPresentation.Document(new(CommitOutcome.Uncertain, "Created Profile8 could not be independently reopened."){ Profile8TargetSha256 = hash }, "Persistence.ProfileWrite.ReopenCreated", "8");
            var candidate = new Dictionary<Guid, ProfileRegistration>(registry) { [snapshot.Content.Id] = new(snapshot.Content.Id, RegistrationState.Active, []) };
            // The new entry is added to a copy of the in-memory registry. The registry bytes read
            // earlier, or an empty array when there were none, are passed along with the copy.
            var registered = await WriteRegistry(candidate, cancellation, null, registryBytes ?? []).ConfigureAwait(false);
            outcome = registered.Outcome;
            if (outcome != CommitOutcome.Committed) return PortabilityResultPresentation.Document(new(outcome, "Complete Profile8 retained without confirmed official registration. " + registered.Detail){ Profile8TargetSha256 = hash }, "Persistence.ProfileWrite.RegistrationUnconfirmed", "8", PortabilityResultPresentation.For(registered));
            MigrationOwnerLocked(snapshot.Content.Id, snapshot.Content, null);
            // A second read after registration catches the file changing between the first reopen
            // and the acknowledgement.
            if (!(await files.ReadBytes(files.ProfilePath(snapshot.Content.Id), default).ConfigureAwait(false)).SequenceEqual(encoded))
                return PortabilityResultPresentation.Document(new(CommitOutcome.Uncertain, "Created Profile8 changed before registered acknowledgement."){ Profile8TargetSha256 = hash }, "Persistence.ProfileWrite.CreatedChanged", "8");
            return PortabilityResultPresentation.Document(new(CommitOutcome.Committed, JoinDetail(write.Detail, registered.Detail)){ Profile8TargetSha256 = hash }, ProfileCopyPresentation.JoinDetail(PortabilityResultPresentation.For(write), PortabilityResultPresentation.For(registered)));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Once registration has committed, a later exception becomes Uncertain instead of a
            // failure, because the profile may already be live. Before that point the current
            // outcome, AcknowledgedFalse, is kept. OutOfMemoryException is not caught.
            return PortabilityResultPresentation.Document(new(outcome == CommitOutcome.Committed ? CommitOutcome.Uncertain : outcome, exception.Message){ Profile8TargetSha256 = hash }, ExceptionPresentation.For(exception));
        }
        finally
        {
            if (registryHeld) registryGate.Release();
            if (catalogHeld) catalogPublicationGate.Release();
        }
    }

    /// <summary>
    /// Save is a compare-and-swap against expectedDurableSha256, which must be exactly 64 hex
    /// characters and is compared without regard to case.
    /// </summary>
    public async Task<DocumentWrite> SaveProfile8Async(Profile8Document snapshot, string expectedDurableSha256, CancellationToken cancellation = default)
    {
        if (!Profile8ApplicationEnabled) return Disabled8();
        var invalid = Profile8Validation.Error(snapshot);
        if (invalid != null) return new(CommitOutcome.AcknowledgedFalse, invalid);
        if (expectedDurableSha256 is null || expectedDurableSha256.Length != 64 || expectedDurableSha256.Any(c => !Uri.IsHexDigit(c))) return PortabilityResultPresentation.Document(new(CommitOutcome.AcknowledgedFalse, "An exact durable SHA-256 is required."), "Persistence.ProfileWrite.ExactHash");
        var content = snapshot.Content;
        var order = ProfileOperation(content.Id);
        bool ordered = false, verified = false;
        CommitOutcome outcome = CommitOutcome.AcknowledgedFalse;
        string? targetHash = null;
        var held = new List<IDisposable>();
        try
        {
            var current = await InspectRegisteredProfile8MigrationAsync(content.Id, cancellation).ConfigureAwait(false);
            if (!current.Success || !string.Equals(current.DurableSha256, expectedDurableSha256, StringComparison.OrdinalIgnoreCase))
                return PortabilityResultPresentation.Document(new(CommitOutcome.AcknowledgedFalse, "Profile8 durable evidence changed or requires explicit reconciliation. " + current.Detail), "Persistence.ProfileWrite.EvidenceChanged", "8", current.Detail);
            await order.WaitAsync(cancellation).ConfigureAwait(false); ordered = true;
            var owner = await MigrationOwner(content.Id, content, null, cancellation).ConfigureAwait(false);
            // Leases on each distinct asset are held until finally, so assets referenced by the
            // new content stay retained through the write.
            foreach (var asset in Assets(content).Distinct()) held.Add(Retain(asset));
            var path = files.ProfilePath(content.Id); var original = await files.ReadBytes(path, cancellation).ConfigureAwait(false);
            if (!string.Equals(Hash8(original), expectedDurableSha256, StringComparison.OrdinalIgnoreCase))
                return PortabilityResultPresentation.Document(new(CommitOutcome.AcknowledgedFalse, "Profile8 durable bytes changed since reconciliation; current bytes retained."), "Persistence.ProfileWrite.BytesChanged", "8");
            var previous = Profile8Codec.Decode(original);
            // Stored revision may not exceed the snapshot's. Stored 5 with snapshot 4 is refused,
            // stored 5 with snapshot 5 must be byte-identical, and snapshot 6 may proceed.
            if (previous.Content.Id != content.Id || previous.Content.Revision > content.Revision)
                return PortabilityResultPresentation.Document(new(CommitOutcome.AcknowledgedFalse, "Registered Profile8 identity/revision changed; current bytes retained."), "Persistence.ProfileWrite.IdentityChanged", "8");
            var managedError = ManagedError(previous.Content);
            if (managedError != null) return new(CommitOutcome.AcknowledgedFalse, managedError);
            // Cover changes are refused here and must go through the cover operation methods.
            if (previous.Cover != snapshot.Cover) return PortabilityResultPresentation.Document(new(CommitOutcome.AcknowledgedFalse, "Cover changes require the official receipt-owned cover operation."), "Persistence.ProfileWrite.CoverOperation");
            var encoded = Profile8Codec.Encode(snapshot); targetHash = Hash8(encoded);
            if (previous.Content.Revision == content.Revision && !original.SequenceEqual(encoded))
                return PortabilityResultPresentation.Document(new(CommitOutcome.AcknowledgedFalse, "Equal Profile8 revision has conflicting bytes; current bytes retained."), "Persistence.ProfileWrite.EqualRevision", "8");
            AssertProfile8Target(path, content);
            // The write accepts existing bytes only when they equal the original read, and the
            // target assertion is repeated inside the write callbacks as well as before the call.
            var write = await files.Write(path, 8, source => source.SequenceEqual(original), () => { AssertProfile8Target(path, content); return encoded; }, cancellation, null, false, () => { AssertProfile8Target(path, content); return true; }, () => Migration7Publication(content.Id, null, null, null)).ConfigureAwait(false);
            outcome = write.Outcome;
            // Only NotCommitted returns immediately. Any other outcome goes on to the re-read,
            // where exact target bytes with the right id produce Committed.
            if (outcome == CommitOutcome.NotCommitted) return PortabilityResultPresentation.Document(write with { Profile8TargetSha256 = targetHash }, PortabilityResultPresentation.For(write));
            using (await Migration7Publication(content.Id, null, null, encoded).ConfigureAwait(false))
            {
                AssertProfile8Target(path, content);
                var actual = await files.ReadBytes(path, default).ConfigureAwait(false);
                if (!actual.SequenceEqual(encoded) || Profile8Codec.Decode(actual).Content.Id != content.Id)
                    return PortabilityResultPresentation.Document(new(CommitOutcome.Uncertain, "Profile8 publication was not independently confirmed as the exact target. " + write.Detail){ Profile8TargetSha256 = targetHash }, "Persistence.ProfileWrite.PublicationUnconfirmed", "8", PortabilityResultPresentation.For(write));
            }
            verified = true;
            // The semaphore is released once publication is verified, so asset retirement runs
            // outside the per-profile lock. Clearing ordered stops finally from releasing it a
            // second time.
            order.Release(); ordered = false;
            string detail = write.Detail; PresentationText detailText = PortabilityResultPresentation.For(write);
            var after = new HashSet<Guid?>(Assets(content).Select(a => a.AssetId));
            // Assets present before but whose AssetId is absent from the new content are retired
            // once each. For example, previous {A,B} and new {B} retires only A.
            foreach (var removed in Assets(previous.Content).DistinctBy(a => a.AssetId).Where(a => !after.Contains(a.AssetId)))
            {
                var retirement = await RetireAsync(content.Id, removed).ConfigureAwait(false);
                // A failed or commented retirement is appended to the detail, but the save still
                // reports Committed because the profile bytes are already verified.
                if (retirement.Outcome != CommitOutcome.Committed || retirement.Detail != null)
                {
                    detailText = ProfileCopyPresentation.JoinDetail(detailText, PresentationText.Text("Persistence.ProfileWrite.AssetRetirement", "Profile8 committed; asset retirement: " + (retirement.Detail ?? retirement.Outcome.ToString()), "8", PortabilityResultPresentation.For(retirement) ?? PresentationText.Raw(retirement.Outcome.ToString())));
                    detail = JoinDetail(detail, "Profile8 committed; asset retirement: " + (retirement.Detail ?? retirement.Outcome.ToString()));
                }
            }
            return PortabilityResultPresentation.Document(new(CommitOutcome.Committed, detail){ Profile8TargetSha256 = targetHash }, detailText);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // After verification any exception is reported as Committed with a cleanup note.
            // Before verification, an outcome the write reported as Committed becomes Uncertain,
            // and any other outcome is passed through.
            return PortabilityResultPresentation.Document(new(verified ? CommitOutcome.Committed : outcome == CommitOutcome.Committed ? CommitOutcome.Uncertain : outcome, verified ? "Profile8 committed; cleanup: " + exception.Message : exception.Message){ Profile8TargetSha256 = targetHash }, verified ? PresentationText.Text("Persistence.ProfileWrite.Cleanup", "Profile8 committed; cleanup: " + exception.Message, "8", ExceptionPresentation.For(exception)) : ExceptionPresentation.For(exception));
        }
        finally { foreach (var lease in held) lease.Dispose(); if (ordered) order.Release(); }
    }

    /// <summary>
    /// Produces uppercase hex; callers compare hashes case-insensitively, so lowercase expected
    /// values still match.
    /// </summary>
    private static string Hash8(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    private static DocumentWrite Disabled8() => PortabilityResultPresentation.Document(new(CommitOutcome.AcknowledgedFalse, "Profile8 Application composition is not enabled."), "Cover.Operation.Application8Unavailable");

    /// <summary>
    /// Returns a lease that keeps the exact cover referenced while it is held. A document without a
    /// cover gets a lease over nothing.
    /// </summary>
    public IDisposable RetainProfileCover(Profile8Document document)
    {
        if (!Profile8ApplicationEnabled) throw ExceptionPresentation.Attach<InvalidOperationException>(new("Profile8 Application composition is not enabled."), PresentationText.Text("Cover.Operation.Application8Unavailable", "Profile8 Application composition is not enabled."));
        if (document?.Content is null || document.Content.Id == Guid.Empty) throw new ArgumentException("An exact Profile owner identity is required.");
        var cover = document.Cover;
        if (cover is null) return new Profile8EmptyLease();
        // Validation wraps the cover in a placeholder Profile7 document with revision 1, no pages,
        // no bindings and default appearance, so any error comes from the cover itself.
        var validation = Profile7Validation.Error(new(new(document.Content.Id, 1, "Cover reference hold", ImmutableArray<PageDocument>.Empty, ImmutableDictionary<int, Binding>.Empty, null, default(PlaybackPolicy)), AppearancePresets.Create(), cover));
        if (validation != null) throw new ArgumentException(validation);
        var key = (document.Content.Id, cover.AssetId);
        lock (lifetimeGate)
        {
            // Once deletion of this exact profile and asset pair has started, new leases are
            // refused with IOException.
            if (deleting.Contains(key)) throw new IOException("Exact cover deletion has already entered.");
            // The count per key goes up by one on each call; for example, two retains of the same
            // cover give 2. checked makes overflow throw instead of wrapping.
            leases[key] = checked(leases.GetValueOrDefault(key) + 1);
            return new CoverLease(this, key);
        }
    }
    /// <summary>
    /// When disabled, the failure is returned as a faulted task instead of being thrown
    /// synchronously.
    /// </summary>
    public Task<Stream> OpenProfileCoverReadAsync(Profile8Document document, CancellationToken cancellation = default) => Profile8ApplicationEnabled ? OpenCoverReadAsync(document, cancellation) : Task.FromException<Stream>(ExceptionPresentation.Attach<InvalidOperationException>(new("Profile8 Application composition is not enabled."), PresentationText.Text("Cover.Operation.Application8Unavailable", "Profile8 Application composition is not enabled.")));
    /// <summary>
    /// Copies the shared token's profile id, generation and working and effective revisions into
    /// the Profile8 token; PrepareProfileCoverChangeAsync rebuilds the shared token from those same
    /// four fields.
    /// </summary>
    public ProfileCoverChangeToken CaptureProfileCoverRequest(Profile8Document working, Profile8Document effective)
    {
        if (!Profile8ApplicationEnabled) throw ExceptionPresentation.Attach<InvalidOperationException>(new("Profile8 Application composition is not enabled."), PresentationText.Text("Cover.Operation.Application8Unavailable", "Profile8 Application composition is not enabled."));
        var token = CaptureCoverRequest(working, effective);
        return new(token.ProfileId, token.Generation, token.WorkingRevision, token.EffectiveRevision);
    }
    public async Task<Profile8CoverChangeResult> PrepareProfileCoverChangeAsync(ProfileCoverChangeToken token, Profile8Document expected, NormalizedProfileCover image, CancellationToken cancellation = default) => Profile8ApplicationEnabled ? CoverResult8(await PrepareCoverChangeAsync(new(token.ProfileId, token.Generation, token.WorkingRevision, token.EffectiveRevision), expected, image, cancellation).ConfigureAwait(false)) : DisabledCover8();
    /// <summary>
    /// Reads the stored receipt for the owner and operation, then applies the cover with the flag
    /// set to true. Failures from reading or applying become Indeterminate with the operation id
    /// kept.
    /// </summary>
    public async Task<Profile8CoverChangeResult> ContinueProfileCoverChangeAsync(Guid owner, Guid operation, Profile8Document target, NormalizedProfileCover image, CancellationToken cancellation = default)
    {
        if (!Profile8ApplicationEnabled) return DisabledCover8();
        try
        {
            var receipt = await ReadCoverReceipt(owner, operation).ConfigureAwait(false);
            return CoverResult8(await ApplyCoverAsync(receipt, target, image, true, cancellation).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return CoverResultPresentation.Change8(new(ProfileCoverChangeStatus.Indeterminate, operation, null, null, exception.Message), ExceptionPresentation.For(exception));
        }
    }
    /// <summary>
    /// Identical to ContinueProfileCoverChangeAsync except that the apply flag is false.
    /// </summary>
    public async Task<Profile8CoverChangeResult> AdmitProfileCoverChangeAsync(Guid owner, Guid operation, Profile8Document target, NormalizedProfileCover image, CancellationToken cancellation = default)
    {
        if (!Profile8ApplicationEnabled) return DisabledCover8();
        try
        {
            var receipt = await ReadCoverReceipt(owner, operation).ConfigureAwait(false);
            return CoverResult8(await ApplyCoverAsync(receipt, target, image, false, cancellation).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return CoverResultPresentation.Change8(new(ProfileCoverChangeStatus.Indeterminate, operation, null, null, exception.Message), ExceptionPresentation.For(exception));
        }
    }
    /// <summary>
    /// Unlike Continue and Admit, these two have no catch, so exceptions from the shared routines
    /// fault the returned task.
    /// </summary>
    public async Task<Profile8CoverChangeResult> ResumeProfileCoverChangeAsync(Guid operation, Profile8Document previous, Profile8Document target, NormalizedProfileCover image, CancellationToken cancellation = default) => Profile8ApplicationEnabled ? CoverResult8(await ResumeCoverChangeAsync(operation, previous, target, image, cancellation).ConfigureAwait(false)) : DisabledCover8();
    public async Task<Profile8CoverChangeResult> RecoverProfile8CoverChangeAsync(Guid owner, Guid operation) => Profile8ApplicationEnabled ? CoverResult8(await RecoverCoverOperationAsync(owner, operation, 8).ConfigureAwait(false)) : DisabledCover8();
}
