/*
 * Classifies migration failures into issue kinds, passively reads which document holds Restoration
 * authority for a profile, and runs a one-time background cleanup of unreferenced assets captured
 * at startup. The cleanup and the authority read share the per-profile operation gate from
 * ProfileOperation, the registryGate and the lifetimeGate. Where both are held, the profile gate
 * is always taken first. The nested lease types decrement counters kept under lifetimeGate when
 * disposed. LeasedReadStream passes reads through to its inner stream and releases its pins and
 * lease when it is closed.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Maps stored failure text to an issue kind. Null means no issue. The greedy ^.* makes the
    /// regex capture the type from the last "(Type; HRESULT 0x…)" group, and only when that group
    /// ends the text or is followed by one of the two retention suffixes. For example, a detail
    /// ending in "(TaskCanceledException; HRESULT 0x" plus eight hex digits yields Uncertain.
    /// </summary>
    private static ProfileMigrationIssue MigrationIssue(string? detail)
    {
        if (detail is null)
        {
            return ProfileMigrationIssue.None;
        }

        var type = Regex.Match(
                detail,
                @"^.*\((?<type>\w+); HRESULT 0x[0-9A-F]{8}\)(?=$| Temporary retained at | Attempt-owned previous-document path retained for review if present:)",
                RegexOptions.Singleline | RegexOptions.CultureInvariant)
            .Groups["type"].Value;
        if (type is "OperationCanceledException" or "TaskCanceledException")
        {
            return ProfileMigrationIssue.Uncertain;
        }

        // Unlike the cancellation check, this scans the whole detail text. A mention of
        // UnauthorizedAccessException, or the access-denied HRESULT, anywhere in it yields
        // Filesystem.
        return detail.Contains("UnauthorizedAccessException", StringComparison.Ordinal) ||
               detail.Contains("0x80070005", StringComparison.Ordinal)
            ? ProfileMigrationIssue.Filesystem
            : ProfileMigrationIssue.Generic;
    }

    /// <summary>
    /// Cancellation is checked first, so a canceled operation with an access-denied cause is still
    /// Uncertain. Access-denied is checked before MigrationFailure, so a MigrationFailure with that
    /// HResult reports Filesystem instead of its own Issue.
    /// </summary>
    private static ProfileMigrationIssue MigrationIssue(Exception ex) =>
        ex is OperationCanceledException
            ? ProfileMigrationIssue.Uncertain
            : ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) ||
              ex.InnerException is System.ComponentModel.Win32Exception
                {
                    NativeErrorCode: 5
                }
                ? ProfileMigrationIssue.Filesystem
                : ex is MigrationFailure failure
                    ? failure.Issue
                    : ProfileMigrationIssue.Generic;

    /// <summary>Passively classifies current authority for Restoration.</summary>
    public async Task<RestorationProfileEvidence> ReadRestorationProfileAsync(
        Guid profileId,
        CancellationToken cancellation = default)
    {
        // An empty id returns MissingProfile before any gate is taken or any file is read.
        if (profileId == Guid.Empty)
        {
            return new RestorationProfileEvidence(RestorationProfileStatus.MissingProfile, null, null, null);
        }
        // With Profile8 enabled, the result comes entirely from the Profile8 reader. No
        // per-profile gate is taken here.
        if (Profile8ApplicationEnabled)
        {
            var profile8 = await ReadProfile8ApplicationEvidenceAsync(profileId, cancellation)
                .ConfigureAwait(false);
            return new RestorationProfileEvidence(profile8.Status, null, profile8.Sha256,
                profile8.Detail)
            {
                Profile8 = profile8.Profile
            };
        }

        var order = ProfileOperation(profileId);
        // acquired tells the finally block whether the gate still needs releasing. captured marks
        // that the owner was resolved with content, after which a MigrationFailure reports
        // VanishedBeforeCommit.
        var acquired = false;
        var captured = false;
        try
        {
            await order.WaitAsync(cancellation).ConfigureAwait(false);
            acquired = true;
            // The owner is checked once before the bytes are read, and again after decoding with
            // the profile content.
            await MigrationOwner(profileId, cancellation: cancellation).ConfigureAwait(false);
            var bytes = await files.ReadBytes(files.ProfilePath(profileId), cancellation)
                .ConfigureAwait(false);
            if (ProfileCodecs.Identify(bytes) == ProfileFormatVersion.Profile7)
            {
                // The gate is released before delegating, and acquired is cleared so the finally
                // block does not release it a second time.
                order.Release(); acquired = false;
                var profile7 = await ReadProfile7ApplicationEvidenceAsync(profileId,
                    cancellation).ConfigureAwait(false);
                return new RestorationProfileEvidence(profile7.Status, null,
                    profile7.Sha256, profile7.Detail){Profile7=profile7.Profile};
            }
            // The mere presence of a Profile7 migration receipt makes the result Ambiguous,
            // whatever the current bytes hold.
            if (await MigrationOptional(Profile7MigrationReceiptPath(profileId), cancellation)
                .ConfigureAwait(false) is not null)
            {
                return new RestorationProfileEvidence(RestorationProfileStatus.Ambiguous, null,
                    null, "Receipt2 requires explicit official reconciliation.");
            }
            var receipt = await MigrationOptional(MigrationReceiptPath(profileId), cancellation)
                .ConfigureAwait(false);
            MigrationEvidence? evidence = null;
            if (receipt is not null)
            {
                try
                {
                    // A receipt that fails to decode, or one still in the Prepared phase, gives
                    // Ambiguous rather than an error.
                    evidence = MigrationReceiptCodec.Decode(receipt, profileId);
                }
                catch (Exception ex) when (
                    ex is JsonException or NotSupportedException)
                {
                    return new RestorationProfileEvidence(
                        RestorationProfileStatus.Ambiguous, null, null, ex.Message);
                }
                if (evidence.Receipt.Phase == "Prepared")
                {
                    return new RestorationProfileEvidence(
                        RestorationProfileStatus.Ambiguous, null, null,
                        "Prepared migration requires explicit confirmed F2 recovery.");
                }
            }
            // Profile5 bytes with no receipt still need migration. The same bytes next to a
            // decoded receipt are Ambiguous.
            if (ProfileCodecs.Identify(bytes) == ProfileFormatVersion.Profile5)
            {
                return new RestorationProfileEvidence(
                    evidence is null
                        ? RestorationProfileStatus.LegacyRequiresMigration
                        : RestorationProfileStatus.Ambiguous, null, null, null);
            }

            // Anything that is neither Profile7 nor Profile5 is decoded as Profile6. Decode errors
            // of the three caught types become Unrecoverable.
            var profile = Profile6Codec.Decode(bytes);
            if (profile.Content.Id != profileId)
            {
                return new RestorationProfileEvidence(
                    RestorationProfileStatus.Unrecoverable, null, null,
                    "Registered identity mismatch.");
            }
            // Conflict rule: a receipt exists, the current bytes differ from its target, and the
            // revision has not advanced past the target. For example, target revision 4 with
            // different bytes at revision 4 gives Ambiguous. At revision 5 the check passes.
            if (evidence is not null &&
                !bytes.AsSpan().SequenceEqual(evidence.Target) &&
                profile.Content.Revision <= evidence.Receipt.TargetRevision)
            {
                return new RestorationProfileEvidence(
                    RestorationProfileStatus.Ambiguous, null, null,
                    "Current Profile conflicts with Verified migration authority.");
            }

            var owner = await MigrationOwner(profileId, profile.Content,
                cancellation: cancellation).ConfigureAwait(false);
            captured = true;
            // Stage hook, reached after the owner is captured and before the current state is
            // re-verified.
            await files.At(FileStage.RestorationProfileRecheck, files.ProfilePath(profileId))
                .ConfigureAwait(false);
            await MigrationVerifyCurrent(profileId, bytes, profile.Content, owner, receipt)
                .ConfigureAwait(false);
            await Migration7RequireBytes(Profile7MigrationReceiptPath(profileId), null)
                .ConfigureAwait(false);
            // The hash is the uppercase hex SHA-256 of the bytes read at the start, the same bytes
            // that were verified.
            return new RestorationProfileEvidence(RestorationProfileStatus.Profile6Current, profile,
                Convert.ToHexString(SHA256.HashData(bytes)), null);
        }
        catch (MigrationFailure ex)
        {
            // A MigrationFailure after capture means the authority changed during the recheck.
            // Before capture, ExactIdentityMissing means MissingProfile, and any other status
            // means Unrecoverable.
            return new RestorationProfileEvidence(
                captured ? RestorationProfileStatus.VanishedBeforeCommit
                : ex.Status == ProfileMigrationStatus.ExactIdentityMissing ? RestorationProfileStatus.MissingProfile :
                    RestorationProfileStatus.Unrecoverable, null, null, ex.Message);
        }
        catch (Exception ex) when (ex is
            System.Text.Json.JsonException or NotSupportedException
            or ArgumentException)
        {
            return new RestorationProfileEvidence(
                RestorationProfileStatus.Unrecoverable, null, null, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            OperationCanceledException)
        {
            // I/O, access and cancellation errors give Inconclusive. Cancellation inside WaitAsync
            // leaves acquired false, so nothing is released.
            return new RestorationProfileEvidence(
                RestorationProfileStatus.Inconclusive, null, null, ex.Message);
        }
        finally
        {
            if (acquired)
            {
                order.Release();
            }
        }
    }

    private void CaptureStartupInventory()
    {
        // ??= snapshots only on the first call. Recovery later sets the field to an empty array,
        // not null, so later calls never recapture. Each pair is a profile id and an asset id from
        // an Active registration.
        startupInventory ??= registry.Values
            .Where(owner => owner.State == RegistrationState.Active)
            .SelectMany(owner => owner.Assets.Select(asset => (owner.Id, asset.Id)))
            .ToArray();
    }

    /// <summary>Starts bounded lifecycle-scoped cleanup and returns immediately.</summary>
    public Task RecoverStartupInventoryAsync()
    {
        // The work runs on the thread pool and stays in assetWork under lifetimeGate until it
        // finishes. The core catches every exception except OutOfMemoryException.
        var work = Task.Run(RecoverStartupInventoryCore);
        lock (lifetimeGate)
        {
            assetWork.Add(work);
        }
        // The removal continuation ignores cancellation and runs synchronously on the completing
        // thread, so finished work leaves assetWork promptly.
        _ = work.ContinueWith(done =>
        {
            lock (lifetimeGate)
            {
                assetWork.Remove(done);
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return work;
    }

    private async Task RecoverStartupInventoryCore()
    {
        try
        {
            await RecoverStartupInventoryGroups().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Diagnose($"Startup inventory recovery retained: {ex.Message}");
        }
    }

    private async Task RecoverStartupInventoryGroups()
    {
        (Guid Profile, Guid Asset)[] captured;
        // Registry initialization runs under registryGate. A non-null result ends recovery without
        // touching the captured inventory.
        await registryGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (await InitializeRegistry(CancellationToken.None).ConfigureAwait(false) is not null)
            {
                return;
            }
            lock (lifetimeGate)
            {
                // Taking the snapshot and replacing it with an empty array under lifetimeGate
                // means each captured pair is processed by at most one recovery run.
                captured = startupInventory ?? [];
                startupInventory = [];
            }
        }
        finally
        {
            registryGate.Release();
        }
        foreach (var group in captured.GroupBy(c => c.Profile))
        {
            // Gates are taken per profile, the profile gate before registryGate, and released in
            // reverse order in the finally block.
            var order = ProfileOperation(group.Key);
            await order.WaitAsync().ConfigureAwait(false);
            var registryAcquired = false;
            try
            {
                await registryGate.WaitAsync().ConfigureAwait(false);
                registryAcquired = true;
                // A registry error ends the whole recovery (return, not continue). The finally
                // block still releases both gates.
                if (registryError is not null)
                {
                    return;
                }
                // Profiles removed or deactivated since capture are skipped, and their assets are
                // left as they are.
                if (!registry.TryGetValue(group.Key, out var owner) ||
                    owner.State != RegistrationState.Active)
                {
                    continue;
                }
                // If the profile does not load, or loads with another id, the whole group is
                // retained.
                var read = await ReadCleanupProfile(group.Key).ConfigureAwait(false);
                if (read.Status != LoadStatus.Loaded || read.Document.Id != group.Key)
                {
                    continue;
                }
                // Asset ids referenced by the current document. Null AssetIds are dropped by
                // OfType<Guid>.
                var referenced = Assets(read.Document)
                    .Select(asset => asset.AssetId)
                    .OfType<Guid>().ToHashSet();
                foreach (var (_, assetId) in group)
                {
                    if (registryError is not null)
                    {
                        return;
                    }
                    if (referenced.Contains(assetId))
                    {
                        continue;
                    }
                    // The live registry is consulted, not the capture, so assets already removed
                    // since startup are skipped.
                    var owned = registry[group.Key].Assets.FirstOrDefault(a => a.Id == assetId);
                    if (owned is null)
                    {
                        continue;
                    }
                    // Only assets that ProvableAudio confirms are cleaned. Others stay and get a
                    // diagnostic.
                    if (!await ProvableAudio(group.Key, owned).ConfigureAwait(false))
                    {
                        Diagnose($"Startup recovery retained unreferenced asset {assetId} of Profile {group.Key}: its type cannot be proven.");
                        continue;
                    }
                    lock (lifetimeGate)
                    {
                        audioIdentities.Add((group.Key, assetId));
                    }
                    // The Retiring mark is written to a copied dictionary first. If that registry
                    // write does not commit, the asset is left uncleaned. An asset already marked
                    // Retiring goes straight to cleanup.
                    if (!owned.Retiring)
                    {
                        var retiring = new Dictionary<Guid, ProfileRegistration>(registry)
                        {
                            [group.Key] = registry[group.Key] with
                            {
                                Assets = registry[group.Key].Assets.Select(a =>
                                    a.Id == assetId ? a with { Retiring = true } : a).ToArray()
                            }
                        };
                        if ((await WriteRegistry(retiring).ConfigureAwait(false)).Outcome !=
                            CommitOutcome.Committed)
                        {
                            continue;
                        }
                    }
                    await CleanupAsset((group.Key, assetId), true).ConfigureAwait(false);
                }
                // Once no asset of this profile is still Retiring, the retained-inventory notice
                // is dropped. diagnostics is reassigned because Remove returns a new collection.
                if (!registry[group.Key].Assets.Any(a => a.Retiring))
                {
                    lock (lifetimeGate)
                    {
                        diagnostics = diagnostics.Remove(RetainedInventoryNotice(group.Key));
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failure in one profile group is diagnosed, and recovery moves on to the next
                // group.
                Diagnose($"Startup inventory recovery retained: {ex.Message}");
            }
            finally
            {
                if (registryAcquired)
                {
                    registryGate.Release();
                }
                order.Release();
            }
        }
    }

    /// <summary>
    /// Removal looks this text up by value, so it must stay identical to the notice that was added.
    /// </summary>
    private static string RetainedInventoryNotice(Guid profile) =>
        $"Profile {profile} retains cleanup inventory; no startup cleanup executed.";

    /// <summary>
    /// Slot and variant counts come from two separate EnumerateSlots passes. The variant count sums
    /// Variants.Length over every slot.
    /// </summary>
    internal static ProfileCatalogSummary Summarize(ProfileDocument content,
        int format) =>
        new(content.Id, content.Name, content.Pages.Length,
            SlotCount: content.EnumerateSlots().Count(),
            VariantCount: content.EnumerateSlots().Sum(static s => s.Slot.Variants.Length),
            format, content.Revision);

    /// <summary>
    /// Same computation as Summarize. Only the entry point differs.
    /// </summary>
    internal static ProfileCatalogSummary SummarizeProfile7(ProfileDocument content,
        int format) =>
        new(content.Id, content.Name, content.Pages.Length,
            SlotCount: content.EnumerateSlots().Count(),
            VariantCount: content.EnumerateSlots().Sum(static s => s.Slot.Variants.Length),
            format, content.Revision);

    /// <summary>
    /// Interlocked.Exchange makes only the first Dispose decrement the count. The entry is removed
    /// at zero, so leases holds only positive counts, and the key must be present when disposing.
    /// </summary>
    private sealed class CoverLease : IDisposable
    {
        private readonly (Guid Profile, Guid Asset) key;
        private JsonProfileStore? owner;

        public CoverLease(JsonProfileStore store, (Guid Profile, Guid Asset) key)
        {
            this.key = key;
            owner = store;
        }

        public void Dispose()
        {
            var store = Interlocked.Exchange(ref owner, null);
            if (store is null)
            {
                return;
            }
            lock (store.lifetimeGate)
            {
                var remaining = store.leases[key] - 1;
                if (remaining == 0)
                {
                    store.leases.Remove(key);
                }
                else
                {
                    store.leases[key] = remaining;
                }
            }
        }
    }

    /// <summary>
    /// Disposes the pinned stream before releasing the parent-directory hold.
    /// </summary>
    private sealed class CoverPublicationRegistry : IDisposable
    {
        private readonly FileStream pin;
        private readonly IDisposable parents;

        public CoverPublicationRegistry(FileStream pin, IDisposable parents)
        {
            this.pin = pin;
            this.parents = parents;
        }

        public void Dispose()
        {
            pin.Dispose();
            parents.Dispose();
        }
    }

    /// <summary>
    /// Counts like CoverLease. After releasing the lock it schedules candidate cleanup, so that
    /// cleanup starts outside lifetimeGate.
    /// </summary>
    private sealed class CandidateReadLease : IDisposable
    {
        private readonly (Guid Profile, Guid Candidate) key;
        private JsonProfileStore? current;

        public CandidateReadLease(JsonProfileStore owner, (Guid Profile, Guid Candidate) key)
        {
            this.key = key;
            current = owner;
        }

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref current, null);
            if (owner is null)
            {
                return;
            }
            lock (owner.lifetimeGate)
            {
                var remaining = owner.candidateReads[key] - 1;
                if (remaining == 0)
                {
                    owner.candidateReads.Remove(key);
                }
                else
                {
                    owner.candidateReads[key] = remaining;
                }
            }
            owner.ScheduleCandidateCleanup(key.Profile);
        }
    }

    private sealed class AssetLease : IDisposable
    {
        private readonly (Guid Profile, Guid Asset) key;
        private JsonProfileStore? current;

        public AssetLease(JsonProfileStore owner, (Guid Profile, Guid Asset) key)
        {
            this.key = key;
            current = owner;
        }

        /// <summary>
        /// Exchange makes Release run at most once per lease, however many times Dispose is called.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref current, null)?.Release(key);
    }

    /// <summary>Owns pinned parent directories for one authority-asset artifact.</summary>
    private sealed class LeasedReadStream : Stream
    {
        /// <summary>
        /// Read-only pass-through: reads and seeks go to the inner stream, while writes and
        /// SetLength throw NotSupportedException.
        /// </summary>
        private readonly Stream stream;
        private readonly IDisposable directories;
        private readonly IDisposable? candidateRead;
        private IDisposable? retained;

        public LeasedReadStream(Stream stream, IDisposable lease,
            IDisposable directories, IDisposable? candidateRead = null)
        {
            this.stream = stream;
            this.directories = directories;
            this.candidateRead = candidateRead;
            retained = lease;
        }

        public override bool CanRead => stream.CanRead;
        public override bool CanSeek => stream.CanSeek;
        public override bool CanWrite => false;
        public override long Length => stream.Length;
        public override long Position { get => stream.Position; set => stream.Position = value; }
        public override void Flush() => stream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);
        public override int Read(Span<byte> buffer) => stream.Read(buffer);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            stream.ReadAsync(buffer, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => stream.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// The inner stream is closed first. The finally block still releases the directories, the
        /// candidate read and the retained lease if that throws. retained is exchanged, so the
        /// lease is released once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    stream.Dispose();
                }
                finally
                {
                    directories.Dispose();
                    candidateRead?.Dispose();
                    Interlocked.Exchange(ref retained, null)?.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Mirrors Dispose(bool) without calling the base, so it suppresses finalization itself.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            try
            {
                await stream.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                directories.Dispose();
                candidateRead?.Dispose();
                Interlocked.Exchange(ref retained, null)?.Dispose();
            }
            GC.SuppressFinalize(this);
        }
    }

    private sealed partial record PortabilityObservation(
        int FormatVersion,
        PortabilityRecoveryKind Kind,
        Guid OperationId,
        Guid ProfileId,
        string ReceiptSha256,
        CommitOutcome Outcome,
        string Detail);
}
