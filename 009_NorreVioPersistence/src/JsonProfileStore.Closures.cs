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
    private sealed partial class at
    {
        public JsonProfileStore agt = null!;
        public Guid profileId;
        public bool targetEntered, receiptObserved;
        public byte[]? source, receipt, historical;
        public Profile6Document? source6;
        public ProfileRegistration? owner;
        public string receiptPath = "";
        public string? warning;
        public async Task<Profile7MigrationResult> ah(Profile7MigrationStatus status, string detail, ProfileMigrationIssue issue = ProfileMigrationIssue.None)
        {
            SafeProfile6Inspection? safe = null;
            if (!targetEntered && source is not null && source6 is not null && owner is not null)
            {
                try
                {
                    var current = await agt.MigrationOptional(receiptPath).ConfigureAwait(false);
                    if (current is null ? receiptObserved : receipt is null || !current.AsSpan().SequenceEqual(receipt)) throw new IOException("Receipt2 currentness changed.");
                    if (current is not null)
                    {
                        var evidence = Profile7MigrationReceiptCodec.Decode(current, profileId);
                        if (evidence.Receipt.Phase != "Prepared" || !evidence.Source.AsSpan().SequenceEqual(source)) throw new IOException("Receipt2 does not identify safe original6.");
                    }
                    await agt.Migration7VerifyCurrent(profileId, source, source6.Content, owner, current, historical, false).ConfigureAwait(false);
                    safe = new SafeProfile6Inspection(source6.Content, source6.Appearance, MigrationReceiptCodec.Hash(source), current is not null);
                }
                catch (MigrationFailure inspectionFailure)
                {
                    status = MapMigrationStatus(inspectionFailure.Status);
                    issue = inspectionFailure.Issue;
                    detail = JoinDetail(detail, "No safe current Profile6 inspection: " + inspectionFailure.Message);
                }
                catch (Exception inspectionFailure) when (inspectionFailure is not OutOfMemoryException)
                {
                    detail = JoinDetail(detail, "No safe current Profile6 inspection: " + inspectionFailure.Message);
                }
            }
            return new(status, null, issue, detail, warning, safe, null);
        }
    }

    private sealed class au
    {
        public at aha = null!;
        public ProfileDocument content = null!;
        public Profile7MigrationEvidence evidence = null!;
        public byte[]? verified;
        public Profile7Document? current;
        public bool ahb() => aha.agt.Migration7Approve(aha.profileId, aha.source, content, aha.owner, null, aha.historical);
        public bool ahc(byte[] bytes) => bytes.AsSpan().SequenceEqual(evidence.Source);
        public byte[] ahd() => evidence.Target;
        public bool ahe() => aha.agt.Migration7Approve(aha.profileId, evidence.Source, content, aha.owner, aha.receipt, aha.historical);
        public byte[] ahf() => verified!;
        public bool ahg() => aha.agt.Migration7Approve(aha.profileId, evidence.Target, current!.Content, aha.owner, aha.receipt, aha.historical);
        public Task<IDisposable> ahh() => aha.agt.Migration7Publication(aha.profileId, aha.historical, null, evidence.Target);
    }

    private sealed class aw
    {
        public AssetReference asset = null!;
        internal bool ahk(OwnedAsset a) => a.Id == asset.AssetId && !a.Retiring;
    }

    private sealed class ax
    {
        public JsonProfileStore ahl = null!;
        public CancellationToken cancellation;
        public ImmutableArray<PortabilityRecoveryEntry>.Builder entries = null!;
        public ImmutableArray<string>.Builder diagnostics = null!;

        internal async Task ahm(string directory, PortabilityRecoveryKind kind, Guid? owner = null)
        {
            try
            {
                ahl.files.CheckPath(directory);
                if (!Directory.Exists(directory)) return;
                using (new WindowsFiles.DirectoryPins(Path.Combine(directory, "observation"), false))
                {
                    foreach (var file in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        try
                        {
                            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var operation) || operation == Guid.Empty)
                                throw new JsonException("Noncanonical operation receipt name.");
                            var bytes = await ahl.files.ReadBytes(file, cancellation).ConfigureAwait(false);
                            Guid profileId;
                            string summary;
                            if (kind == PortabilityRecoveryKind.ProfileCover1)
                            {
                                var cover = CoverReceiptCodec.Decode(bytes);
                                if (cover.OperationId != operation || cover.OwnerProfileId != owner)
                                    throw new JsonException("Cover receipt identity mismatch.");
                                if (cover.Phase == CoverOperationPhase.Completed) continue;
                                profileId = cover.OwnerProfileId;
                                summary = "Cover · " + cover.Phase.ToString();
                            }
                            else if (kind == PortabilityRecoveryKind.Profile7Export)
                            {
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
                                if (copy.DestinationProfileId != operation || copy.SourceProfileId == Guid.Empty || !CvoPackage.ValidHash(copy.SourceSha256))
                                    throw new JsonException("Duplicate receipt identity mismatch.");
                                profileId = copy.SourceProfileId;
                                summary = "Duplicate · " + (copy.PreparedProfile == null ? "asset staging" : "prepared registration");
                            }
                            entries.Add(new PortabilityRecoveryEntry(kind, operation, profileId, CvoPackage.Hash(bytes), summary));
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception receiptFailure) when (receiptFailure is not OutOfMemoryException)
                        {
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
                diagnostics.Add(kind + " inventory unavailable: " + inventoryFailure.Message);
            }
        }
    }

    private sealed class ay
    {
        public ProfileCoverReference cover = null!;
        internal bool ahn(OwnedAsset a) => a.Id == cover.AssetId;
    }

    private sealed class bb
    {
        public ProfileRegistration owner = null!;
        public byte[] original = null!, encoded = null!;
        public HashSet<Guid?> ids = null!;
        public ba ahr = null!;
        public bool aht() { ahr.ahp.MigrationOwnerLocked(ahr.content.Id, ahr.content, owner); return true; }
        public bool ahu(byte[] bytes) => bytes.AsSpan().SequenceEqual(original);
        public byte[] ahv() => encoded;
        public Func<AssetReference, bool> ahs = null!;
        public bool ahw(AssetReference a) => !ids.Contains(a.AssetId);
    }

    private sealed class ba { public JsonProfileStore ahp = null!; public ProfileDocument content = null!; public Task<IDisposable> ahq() => ahp.Migration7Publication(content.Id, null, null, null); }

    private sealed class bf
    {
        public JsonProfileStore aid = null!;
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

        internal byte[]? aie() => receipt;
        internal Task<IDisposable> aif() => aid.Migration8Publication(id, null, receipt2, receipt1, source);
        internal Task<IDisposable> aig() => aid.Migration8Publication(id, receipt, receipt2, receipt1, null);
        internal void aih() => targetEntered = true;
        internal bool aii(byte[] b) => b.AsSpan().SequenceEqual(receipt);

        internal async Task<Profile8MigrationResult> aij(Profile8MigrationStatus status, string detail, ProfileMigrationIssue issue = ProfileMigrationIssue.None)
        {
            SafeProfile7Inspection? safe = null;
            if (!targetEntered && source is not null && source7 is not null && owner is not null)
            {
                try
                {
                    var current = await aid.MigrationOptional(receiptPath).ConfigureAwait(false);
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
                    using (await aid.Migration8Publication(id, current, receipt2, receipt1, source).ConfigureAwait(false))
                    {
                        aid.Migration8Approve(id, source, source7.Content, owner, current, receipt2, receipt1);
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

    private sealed class bg
    {
        public Dictionary<Guid, byte[]> coverPins = null!;
        public ProfileDocument content = null!;
        public Profile8MigrationEvidence evidence = null!;
        public byte[]? verified;
        public bf aik = null!;

        internal void ail()
        {
            var receipts = aik.aid.ReadCoverReceipts(aik.id).GetAwaiter().GetResult();
            if (receipts.Count != coverPins.Count || receipts.Any(aim))
                throw new IOException("Consumed cover operation authority changed during migration.");
        }
        internal bool aim(CoverOperationReceipt r) => !coverPins.TryGetValue(r.OperationId, out var pinned) || !CoverReceiptCodec.Encode(r).AsSpan().SequenceEqual(pinned);
        internal bool ain(byte[] bytes, byte[]? expectedReceipt)
        {
            ail();
            return aik.aid.Migration8Approve(aik.id, bytes, content, aik.owner, expectedReceipt, aik.receipt2, aik.receipt1);
        }
        internal bool aio() => ain(aik.source!, null);
        internal bool aip(byte[] b) => b.AsSpan().SequenceEqual(evidence.Source);
        internal byte[] aiq() => evidence.Target;
        internal bool air() => ain(evidence.Source, aik.receipt);
        internal byte[] ais() => verified!;
        internal bool ait() => ain(evidence.Target, aik.receipt);
        internal Task<IDisposable> aiu() => aik.aid.Migration8Publication(aik.id, null, aik.receipt2, aik.receipt1, evidence.Target);
    }

    private sealed class bm
    {
        public CompleteApplicationProfile? complete7;
        public Func<ProfileDocument, bool> approvePublication = null!;
        public Func<CompleteApplicationProfile, bool> approveComplete7 = null!;
        public byte[] profileBytes = null!;
        public List<IDisposable> held = null!;
        public ProfileDocument duplicate = null!;
        public ProfileCoverReference? copiedCover;
        public ProfileCopyDiagnostic? failureDiagnostic;

        internal byte[] aja() => profileBytes;
        internal bool ajb()
        {
            if (complete7 is null
                ? CopyProfileCurrent(held) && approvePublication(duplicate)
                : held.OfType<CopyProfile7Proof>().Single().Approve(copiedCover is not null, false) && approveComplete7(complete7.WithCover(duplicate, copiedCover)))
                return true;
            failureDiagnostic = ProfileCopyPresentation.Diagnostic("ProfileCopy.PublicationChanged", ProfileCopyIssue.PublicationChanged,
                "Captured source or duplicate-name applicability changed before registration.", null, null, null, null);
            return false;
        }
        internal IOException ajc(ProfileCopyIssue code, PresentationText message, AssetReference? asset = null)
        {
            failureDiagnostic = ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(code, message.Canonical, asset, null, null, null), message);
            return ExceptionPresentation.Attach(new IOException(message.Canonical), message);
        }
    }

    private sealed class bn
    {
        public (Dictionary<Guid, OwnedAsset>, ProfileCopyDiagnostic) capture;
        public Dictionary<Guid, Guid> plannedIds = null!;
        public ProfileRegistration current = null!;

        internal OwnedAsset ajd(AssetReference a) => capture.Item1[a.AssetId!.Value] with { Id = plannedIds[a.AssetId.Value] };
        internal bool aje(KeyValuePair<Guid, OwnedAsset> pair) =>
            !current.Assets.Any(a => a.Id == pair.Key && a.Sha256 == pair.Value.Sha256 && a.Length == pair.Value.Length);
    }

    private sealed class bp
    {
        public Dictionary<Guid, AssetReference> assets = null!;

        internal SlotDocument ajg(SlotDocument slot) =>
            slot with { Variants = slot.Variants.Select(v => v with { Asset = assets[v.Asset.AssetId!.Value] }).ToImmutableArray() };
        internal PageDocument aji(PageDocument p) => p with { Slots = p.Slots.Select(ajg).ToImmutableArray() };
        internal IndependentSlotDocument ajj(IndependentSlotDocument s) => s with { Slot = ajg(s.Slot) };
    }

    private sealed partial class bq
    {
        public JsonProfileStore ajk = null!;
        public PresentationText? detail;
    }
}
