/*
 * Small state-holding classes that carry the captured state of profile migration,
 * recovery-inventory, save, copy and duplicate work, and expose it as callbacks and predicates.
 * The migration run objects keep the source bytes, receipt bytes and owner captured during a run,
 * so that their Fail methods can try to prove the untouched original is still current before
 * reporting failure. The matching Writes objects give each write step (receipt, document,
 * acknowledgment) an approval callback that compares bytes against the decoded migration evidence.
 * RecoveryInventory scans receipt directories into shared entry and diagnostic builders, recording
 * per-file problems instead of stopping. The remaining classes are asset predicates, remapping
 * projections and duplicate-publication state.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore,
    IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore,
    IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore,
    IProfile8ApplicationStore, IProfile8PortabilityStore
{
    private sealed partial class Profile7MigrationRun
    {
        /// <summary>
        /// State of one Profile7 migration attempt. Once targetEntered is set, Fail stops trying a
        /// safe inspection of the original. When receiptObserved is set, a receipt missing at
        /// receiptPath during Fail counts as a change.
        /// </summary>
        public JsonProfileStore store = null!;
        public Guid profileId;
        public bool targetEntered, receiptObserved;
        public byte[]? source, receipt, historical;
        public Profile6Document? source6;
        public ProfileRegistration? owner;
        public string receiptPath = "";
        public string? warning;
        /// <summary>
        /// Builds the failure result with the caller's status and detail. A SafeProfile6Inspection
        /// is attached only when the target was not entered, source, source6 and owner were all
        /// captured, and the current receipt and profile still verify. Otherwise the reason is
        /// appended to detail.
        /// </summary>
        public async Task<Profile7MigrationResult> Fail(Profile7MigrationStatus status, string detail, ProfileMigrationIssue issue = ProfileMigrationIssue.None)
        {
            SafeProfile6Inspection? safe = null;
            if (!targetEntered && source is not null && source6 is not null && owner is not null)
            {
                try
                {
                    // Re-reads the receipt file so the check below compares against what is on
                    // disk now, not what the run captured earlier.
                    var current = await store.MigrationOptional(receiptPath).ConfigureAwait(false);
                    // Three cases. If no receipt is on disk but one was observed earlier, it
                    // changed. If one is on disk but the run holds none or different bytes, it
                    // changed. If neither exists and none was observed, inspection proceeds
                    // without a receipt.
                    if (current is null ? receiptObserved : receipt is null || !current.AsSpan().SequenceEqual(receipt)) throw new IOException("Receipt2 currentness changed.");
                    if (current is not null)
                    {
                        var evidence = Profile7MigrationReceiptCodec.Decode(current, profileId);
                        // An existing receipt only supports the safe inspection while it is still
                        // in the Prepared phase and names exactly the captured source bytes as its
                        // source.
                        if (evidence.Receipt.Phase != "Prepared" || !evidence.Source.AsSpan().SequenceEqual(source)) throw new IOException("Receipt2 does not identify safe original6.");
                    }
                    // Checks the durable profile, owner, receipt and historical state against the
                    // captured source before anything is reported as safe.
                    await store.Migration7VerifyCurrent(profileId, source, source6.Content, owner, current, historical, false).ConfigureAwait(false);
                    // The final flag records whether a Prepared receipt existed at inspection
                    // time.
                    safe = new SafeProfile6Inspection(source6.Content, source6.Appearance, MigrationReceiptCodec.Hash(source), current is not null);
                }
                catch (MigrationFailure inspectionFailure)
                {
                    // A MigrationFailure replaces the caller's status and issue with its own.
                    // Other exceptions below keep them.
                    status = MapMigrationStatus(inspectionFailure.Status);
                    issue = inspectionFailure.Issue;
                    detail = JoinDetail(detail, "No safe current Profile6 inspection: " + inspectionFailure.Message);
                }
                catch (Exception inspectionFailure) when (inspectionFailure is not OutOfMemoryException)
                {
                    // Only detail changes here; OutOfMemoryException is not caught and propagates.
                    detail = JoinDetail(detail, "No safe current Profile6 inspection: " + inspectionFailure.Message);
                }
            }
            // No migrated document is returned on failure. Only the diagnostics, the run's warning
            // and the optional safe inspection are carried.
            return new(status, null, issue, detail, warning, safe, null);
        }
    }

    /// <summary>
    /// Approval and byte callbacks for the Profile7 write steps. The receipt write is approved
    /// against the run's original source with no expected receipt. The document write is approved
    /// against evidence.Source with the run's receipt. The acknowledgment is approved against
    /// evidence.Target and the current Profile7 content.
    /// </summary>
    private sealed class Profile7MigrationWrites
    {
        public Profile7MigrationRun run = null!;
        public ProfileDocument content = null!;
        public Profile7MigrationEvidence evidence = null!;
        /// <summary>
        /// Must be assigned before Verified is called; the null-forgiving accessor would otherwise
        /// hand back null.
        /// </summary>
        public byte[]? verified;
        public Profile7Document? current;
        public bool ApproveReceiptWrite() => run.store.Migration7Approve(run.profileId, run.source, content, run.owner, null, run.historical);
        public bool IsSource(byte[] bytes) => bytes.AsSpan().SequenceEqual(evidence.Source);
        public byte[] Target() => evidence.Target;
        public bool ApproveDocumentWrite() => run.store.Migration7Approve(run.profileId, evidence.Source, content, run.owner, run.receipt, run.historical);
        public byte[] Verified() => verified!;
        /// <summary>
        /// Reads current!.Content, so current must be set before acknowledgment is approved.
        /// </summary>
        public bool ApproveAcknowledgment() => run.store.Migration7Approve(run.profileId, evidence.Target, current!.Content, run.owner, run.receipt, run.historical);
        /// <summary>
        /// The acknowledgment publication is keyed only by the target bytes, with no receipt.
        /// </summary>
        public Task<IDisposable> AcknowledgmentPublication() => run.store.Migration7Publication(run.profileId, run.historical, null, evidence.Target);
    }

    /// <summary>
    /// Matches only a non-retiring owned asset with the same id, so assets being retired are
    /// treated as unavailable.
    /// </summary>
    private sealed class LiveAssetMatch
    {
        public AssetReference asset = null!;
        internal bool Matches(OwnedAsset a) => a.Id == asset.AssetId && !a.Retiring;
    }

    /// <summary>
    /// One instance serves several Add calls, one per recovery kind and directory. All of them
    /// append to the same entry and diagnostic builders.
    /// </summary>
    private sealed class RecoveryInventory
    {
        public JsonProfileStore store = null!;
        public CancellationToken cancellation;
        public ImmutableArray<PortabilityRecoveryEntry>.Builder entries = null!;
        public ImmutableArray<string>.Builder diagnostics = null!;

        /// <summary>
        /// Lists unfinished operation receipts of one kind in one directory. A missing directory
        /// adds nothing. A failing file adds a diagnostic and the scan continues. A failure of the
        /// directory itself adds one diagnostic for the kind.
        /// </summary>
        internal async Task Add(string directory, PortabilityRecoveryKind kind, Guid? owner = null)
        {
            try
            {
                // The path check runs before the existence test, so a rejected path becomes an
                // inventory diagnostic rather than a silent skip.
                store.files.CheckPath(directory);
                if (!Directory.Exists(directory)) return;
                // Pins the directory's observation subfolder for the whole enumeration and
                // releases it when the scan ends.
                using (new WindowsFiles.DirectoryPins(Path.Combine(directory, "observation"), false))
                {
                    // Only .json files directly in the directory are read; subdirectories are not
                    // searched.
                    foreach (var file in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        try
                        {
                            // The file name must be a GUID in "N" form (32 hex digits, no hyphens)
                            // and must not be Guid.Empty. That GUID is the operation id checked
                            // against the receipt contents.
                            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var operation) || operation == Guid.Empty)
                                throw new JsonException("Noncanonical operation receipt name.");
                            var bytes = await store.files.ReadBytes(file, cancellation).ConfigureAwait(false);
                            Guid profileId;
                            string summary;
                            if (kind == PortabilityRecoveryKind.ProfileCover1)
                            {
                                var cover = CoverReceiptCodec.Decode(bytes);
                                // OwnerProfileId is a plain Guid, so when owner is null this
                                // comparison never holds. Every cover receipt then becomes a
                                // diagnostic rather than an entry.
                                if (cover.OperationId != operation || cover.OwnerProfileId != owner)
                                    throw new JsonException("Cover receipt identity mismatch.");
                                // Completed cover operations need no recovery and are skipped
                                // without an entry or a diagnostic.
                                if (cover.Phase == CoverOperationPhase.Completed) continue;
                                profileId = cover.OwnerProfileId;
                                summary = "Cover · " + cover.Phase.ToString();
                            }
                            else if (kind == PortabilityRecoveryKind.Profile7Export)
                            {
                                // Unsupported receipt versions are rejected before decoding, so
                                // they surface as diagnostics.
                                if (Representation.VersionStatus(bytes, 2, 1, null) != LoadStatus.Loaded)
                                    throw new JsonException("Unsupported operation receipt.");
                                var export = DecodeExport7Receipt(bytes);
                                if (export.OperationId != operation || export.ProfileId == Guid.Empty || !CvoPackage.ValidHash(export.SourceSha256))
                                    throw new JsonException("Export receipt identity mismatch.");
                                profileId = export.ProfileId;
                                summary = "Export · retained destination observation";
                            }
                            else
                            {
                                if (Representation.VersionStatus(bytes, 1, null, null) != LoadStatus.Loaded)
                                    throw new JsonException("Unsupported operation receipt.");
                                var copy = JsonSerializer.Deserialize<Copy7Receipt>(bytes, CvoPackage.Json) ?? throw new JsonException("Null duplicate receipt.");
                                // Duplicate receipts are named after the destination profile, but
                                // the entry is filed under the source profile id.
                                if (copy.DestinationProfileId != operation || copy.SourceProfileId == Guid.Empty || !CvoPackage.ValidHash(copy.SourceSha256))
                                    throw new JsonException("Duplicate receipt identity mismatch.");
                                profileId = copy.SourceProfileId;
                                summary = "Duplicate · " + (copy.PreparedProfile == null ? "asset staging" : "prepared registration");
                            }
                            // The entry carries a hash of the exact receipt bytes read, tying the
                            // recovery entry to that file content.
                            entries.Add(new PortabilityRecoveryEntry(kind, operation, profileId, CvoPackage.Hash(bytes), summary));
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown so it ends the whole inventory instead of
                            // being recorded as a diagnostic.
                            throw;
                        }
                        catch (Exception receiptFailure) when (receiptFailure is not OutOfMemoryException)
                        {
                            // The receipt file is left in place; only a message naming the kind is
                            // recorded.
                            diagnostics.Add(kind + " receipt retained: " + receiptFailure.Message);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception inventoryFailure) when (inventoryFailure is not OutOfMemoryException)
            {
                // Entries added before the failure stay in the builder; the rest of this directory
                // is skipped.
                diagnostics.Add(kind + " inventory unavailable: " + inventoryFailure.Message);
            }
        }
    }

    /// <summary>
    /// Unlike LiveAssetMatch, this matches by id alone, so a retiring asset still counts as the
    /// cover's asset.
    /// </summary>
    private sealed class CoverAssetMatch
    {
        public ProfileCoverReference cover = null!;
        internal bool Matches(OwnedAsset a) => a.Id == cover.AssetId;
    }

    private sealed class ProfileSaveWrite
    {
        public ProfileRegistration owner = null!;
        public byte[] original = null!, encoded = null!;
        public HashSet<Guid?> ids = null!;
        public ProfileSaveRun run = null!;
        /// <summary>
        /// Always returns true, so a rejected owner can only stop the save by MigrationOwnerLocked
        /// throwing.
        /// </summary>
        public bool ApproveOwner() { run.store.MigrationOwnerLocked(run.content.Id, run.content, owner); return true; }
        public bool IsOriginal(byte[] bytes) => bytes.AsSpan().SequenceEqual(original);
        public byte[] Encoded() => encoded;
        public Func<AssetReference, bool> unlistedFilter = null!;
        /// <summary>
        /// ids holds Guid? values, so a reference with a null AssetId is unlisted unless null was
        /// added to ids.
        /// </summary>
        public bool IsUnlisted(AssetReference a) => !ids.Contains(a.AssetId);
    }

    /// <summary>
    /// The save publication is keyed by the profile id alone, with no historical state, receipt or
    /// source bytes.
    /// </summary>
    private sealed class ProfileSaveRun { public JsonProfileStore store = null!; public ProfileDocument content = null!; public Task<IDisposable> Publication() => store.Migration7Publication(content.Id, null, null, null); }

    /// <summary>
    /// State of one Profile8 migration attempt. The snapshots in receipt, receipt2 and receipt1 are
    /// passed to every publication and approval call. targetEntered and receiptObserved gate Fail
    /// as in the Profile7 run.
    /// </summary>
    private sealed class Profile8MigrationRun
    {
        public JsonProfileStore store = null!;
        public Guid id;
        public ProfileRegistration? owner;
        public byte[]? receipt2;
        public byte[]? receipt1;
        public byte[]? receipt;
        public byte[]? source;
        public bool targetEntered;
        public Profile7Document? source7;
        public string receiptPath = "";
        public bool receiptObserved;
        public string? warning;

        internal byte[]? Receipt() => receipt;
        /// <summary>
        /// The source publication passes the source bytes and no current receipt; the receipt
        /// publication below does the reverse.
        /// </summary>
        internal Task<IDisposable> SourcePublication() => store.Migration8Publication(id, null, receipt2, receipt1, source);
        internal Task<IDisposable> ReceiptPublication() => store.Migration8Publication(id, receipt, receipt2, receipt1, null);
        internal void EnterTarget() => targetEntered = true;
        internal bool IsReceipt(byte[] b) => b.AsSpan().SequenceEqual(receipt);

        /// <summary>
        /// Unlike the Profile7 Fail, every inspection exception, including migration failures, only
        /// extends detail. Status and issue stay as the caller gave them.
        /// </summary>
        internal async Task<Profile8MigrationResult> Fail(Profile8MigrationStatus status, string detail, ProfileMigrationIssue issue = ProfileMigrationIssue.None)
        {
            SafeProfile7Inspection? safe = null;
            if (!targetEntered && source is not null && source7 is not null && owner is not null)
            {
                try
                {
                    var current = await store.MigrationOptional(receiptPath).ConfigureAwait(false);
                    // An on-disk receipt must equal the captured receipt, be in the Prepared phase
                    // and name the exact captured source.
                    if (current is not null)
                    {
                        var evidence = Profile8MigrationReceiptCodec.Decode(current, id);
                        if (receipt is null || !current.AsSpan().SequenceEqual(receipt) || evidence.Receipt.Phase != "Prepared" || !evidence.Source.AsSpan().SequenceEqual(source))
                            throw new IOException("Receipt3 does not identify the exact safe original7.");
                    }
                    else if (receiptObserved && receipt is not null)
                    {
                        throw new IOException("Consumed Receipt3 disappeared.");
                    }
                    // Approval and the safe inspection both happen while the publication is held;
                    // the handle is released on leaving the block.
                    using (await store.Migration8Publication(id, current, receipt2, receipt1, source).ConfigureAwait(false))
                    {
                        store.Migration8Approve(id, source, source7.Content, owner, current, receipt2, receipt1);
                        safe = new SafeProfile7Inspection(source7, Hash7(source), current is not null);
                    }
                }
                catch (Exception inspectionFailure) when (inspectionFailure is not OutOfMemoryException)
                {
                    detail = JoinDetail(detail, "Safe7 unavailable: " + inspectionFailure.Message);
                }
            }
            return new(status, null, issue, detail, warning, safe, null);
        }
    }

    private sealed class Profile8MigrationWrites
    {
        /// <summary>
        /// Maps each cover operation id to the encoded receipt bytes consumed at migration start.
        /// </summary>
        public Dictionary<Guid, byte[]> coverPins = null!;
        public ProfileDocument content = null!;
        public Profile8MigrationEvidence evidence = null!;
        public byte[]? verified;
        public Profile8MigrationRun run = null!;

        internal void RequireCoverAuthority()
        {
            // Blocks synchronously because the approval callbacks that call this return bool
            // rather than a task.
            var receipts = run.store.ReadCoverReceipts(run.id).GetAwaiter().GetResult();
            // Example: two pins and three receipts on disk fail on count. Two of each fail if
            // either receipt's id is unpinned or its re-encoded bytes differ from the pinned
            // bytes.
            if (receipts.Count != coverPins.Count || receipts.Any(CoverPinChanged))
                throw new IOException("Consumed cover operation authority changed during migration.");
        }
        internal bool CoverPinChanged(CoverOperationReceipt r) => !coverPins.TryGetValue(r.OperationId, out var pinned) || !CoverReceiptCodec.Encode(r).AsSpan().SequenceEqual(pinned);
        internal bool Approve(byte[] bytes, byte[]? expectedReceipt)
        {
            // Every write approval first requires that the cover receipts are unchanged.
            RequireCoverAuthority();
            return run.store.Migration8Approve(run.id, bytes, content, run.owner, expectedReceipt, run.receipt2, run.receipt1);
        }
        internal bool ApproveReceiptWrite() => Approve(run.source!, null);
        internal bool IsSource(byte[] b) => b.AsSpan().SequenceEqual(evidence.Source);
        internal byte[] Target() => evidence.Target;
        internal bool ApproveDocumentWrite() => Approve(evidence.Source, run.receipt);
        internal byte[] Verified() => verified!;
        internal bool ApproveAcknowledgment() => Approve(evidence.Target, run.receipt);
        internal Task<IDisposable> AcknowledgmentPublication() => run.store.Migration8Publication(run.id, null, run.receipt2, run.receipt1, evidence.Target);
    }

    /// <summary>
    /// State for registering a duplicate. Without complete7 the plain current-source check and
    /// publication approval apply. With complete7 the copy proof held in held must approve, and the
    /// complete profile is approved with the copied cover applied.
    /// </summary>
    private sealed class DuplicatePublication
    {
        public CompleteApplicationProfile? complete7;
        public Func<ProfileDocument, bool> approvePublication = null!;
        public Func<CompleteApplicationProfile, bool> approveComplete7 = null!;
        public byte[] profileBytes = null!;
        public List<IDisposable> held = null!;
        public ProfileDocument duplicate = null!;
        public ProfileCoverReference? copiedCover;
        public ProfileCopyDiagnostic? failureDiagnostic;

        internal byte[] ProfileBytes() => profileBytes;
        internal bool ApprovePublication()
        {
            // Single() requires exactly one CopyProfile7Proof among the held disposables on the
            // complete7 path.
            if (complete7 is null
                ? CopyProfileCurrent(held) && approvePublication(duplicate)
                : held.OfType<CopyProfile7Proof>().Single().Approve(copiedCover is not null, false) && approveComplete7(complete7.WithCover(duplicate, copiedCover)))
                return true;
            // Any rejection records a PublicationChanged diagnostic for the caller and returns
            // false.
            failureDiagnostic = ProfileCopyPresentation.Diagnostic("ProfileCopy.PublicationChanged", ProfileCopyIssue.PublicationChanged,
                "Captured source or duplicate-name applicability changed before registration.", null, null, null, null);
            return false;
        }
        /// <summary>
        /// Records the diagnostic and returns, rather than throws, an IOException carrying the same
        /// presentation text.
        /// </summary>
        internal IOException Fail(ProfileCopyIssue code, PresentationText message, AssetReference? asset = null)
        {
            failureDiagnostic = ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(code, message.Canonical, asset, null, null, null), message);
            return ExceptionPresentation.Attach(new IOException(message.Canonical), message);
        }
    }

    private sealed class DuplicateAssetPlan
    {
        public (Dictionary<Guid, OwnedAsset>, ProfileCopyDiagnostic) capture;
        public Dictionary<Guid, Guid> plannedIds = null!;
        public ProfileRegistration current = null!;

        /// <summary>
        /// Gives a captured asset its planned new id and keeps the other properties. The
        /// reference's AssetId must be present in both dictionaries.
        /// </summary>
        internal OwnedAsset Planned(AssetReference a) => capture.Item1[a.AssetId!.Value] with { Id = plannedIds[a.AssetId.Value] };
        /// <summary>
        /// Counts an asset as missing unless the current registration has one with the same id,
        /// hash and length.
        /// </summary>
        internal bool IsMissing(KeyValuePair<Guid, OwnedAsset> pair) =>
            !current.Assets.Any(a => a.Id == pair.Key && a.Sha256 == pair.Value.Sha256 && a.Length == pair.Value.Length);
    }

    /// <summary>
    /// Each variant asset must have a non-null AssetId with an entry in assets, or remapping
    /// throws.
    /// </summary>
    private sealed class AssetRemap
    {
        public Dictionary<Guid, AssetReference> assets = null!;

        internal SlotDocument RemapSlot(SlotDocument slot) =>
            slot with { Variants = slot.Variants.Select(v => v with { Asset = assets[v.Asset.AssetId!.Value] }).ToImmutableArray() };
        internal PageDocument RemapPage(PageDocument p) => p with { Slots = p.Slots.Select(RemapSlot).ToImmutableArray() };
        internal IndependentSlotDocument RemapIndependentSlot(IndependentSlotDocument s) => s with { Slot = RemapSlot(s.Slot) };
    }

    private sealed partial class DuplicateStagingCleanup
    {
        /// <summary>
        /// Store and optional detail text available to the cleanup logic.
        /// </summary>
        public JsonProfileStore store = null!;
        public PresentationText? detail;
    }
}
