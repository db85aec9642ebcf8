/*
 * Handles profile cover images next to audio assets in the JSON profile store. It encodes and
 * decodes complete Profile7/Profile8 documents and keeps cover and audio asset identities apart in
 * shared maps and sets guarded by lifetimeGate. It also hands out checked read access to cover
 * files. A read takes registryGate, refreshes the registry from disk, takes a lease through
 * RetainCover, pins parent directories and verifies length, SHA-256 and PNG shape; the returned
 * stream then owns the lease and the pins. Cover requests are ordered by a per-profile generation,
 * so a newer capture makes older tokens stale.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore,
    IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore,
    IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore,
    IProfile8PortabilityStore
{
    private const int ExportPresentationBudget = 65536;
    /// <summary>
    /// The registry fields below are set by RefreshCoverRegistry and WriteCoverRegistry in this
    /// part.
    /// </summary>
    private bool candidatesInitialized;
    private string? candidateIndexError;
    private readonly DocumentFiles files;
    private bool registryInitialized;
    private string? registryError;
    private readonly IProfileCoverCodec portabilityCoverCodec;
    private (Guid Profile, Guid Operation)[]? startupInventory;

    /// <summary>
    /// A non-8 format only needs the Profile8 migration receipt bytes to be present. Format 8 runs
    /// the registered migration check and accepts only a Current status; any other status throws
    /// with the status and detail in both the exception and the presentation text.
    /// </summary>
    private async Task RequireCoverMigration8(Guid owner, int format, CancellationToken cancellation = default)
    {
        if (format != 8)
        {
            await Migration7RequireBytes(Profile8MigrationReceiptPath(owner)).ConfigureAwait(false);
            return;
        }

        var result = await RegisteredProfile8MigrationCore(owner, false, cancellation, preserveRecoveryMarker: true).ConfigureAwait(false);
        if (result.Status != Profile8MigrationStatus.Current)
            throw ExceptionPresentation.Attach(new IOException("Official Profile8 migration must be verified before cover mutation: " + result.Status + ". " + result.Detail),
                PresentationText.Text("Cover.Operation.MigrationRequired", "Official Profile8 migration must be verified before cover mutation: " + result.Status + ". " + result.Detail, result.Status.ToString(), result.Detail));
    }

    public Task<CoverObservation> ObserveCoverAsync(Profile7Document document, IProfileCoverCodec codec,
        CancellationToken cancellation = default) => ObserveCompleteCoverAsync(document, codec, cancellation);

    /// <summary>
    /// When Profile8 storage is disabled, no exception is thrown: an already-completed Unavailable
    /// observation is returned instead.
    /// </summary>
    public Task<CoverObservation> ObserveCoverAsync(Profile8Document document, IProfileCoverCodec codec,
        CancellationToken cancellation = default) => Profile8PortabilityEnabled
            ? ObserveCompleteCoverAsync(document, codec, cancellation)
            : Task.FromResult(CoverResultPresentation.Observation(new CoverObservation(CoverHealth.Unavailable, "Unavailable",
                "Profile8 storage capability is not enabled."),
                PresentationText.Text("Cover.Operation.Storage8Unavailable", "Profile8 storage capability is not enabled.")));

    /// <summary>
    /// Profile8 wins if both are set. A document with neither throws NotSupportedException.
    /// </summary>
    private static byte[] EncodeCoverDocument(CompleteApplicationProfile value) => value.Profile8 is not null
        ? Profile8Codec.Encode(value.Profile8)
        : value.Profile7 is { } profile7
            ? Profile7Codec.Encode(profile7)
            : throw ExceptionPresentation.Attach(new NotSupportedException("This operation requires a complete7 or complete8 cover-capable document."),
                PresentationText.Text("Cover.Operation.CompleteRequired", "This operation requires a complete7 or complete8 cover-capable document."));

    /// <summary>
    /// Profile7 bytes are always decoded. Profile8 bytes are decoded only while Profile8
    /// portability is enabled; anything else throws.
    /// </summary>
    private CompleteApplicationProfile DecodeCoverDocument(byte[] bytes) =>
        ProfileCodecs.IdentifyComplete(bytes) is ProfileFormatVersion.Profile7
            ? new CompleteApplicationProfile(Profile7Codec.Decode(bytes))
            : ProfileCodecs.IdentifyComplete(bytes) is ProfileFormatVersion.Profile8 && Profile8PortabilityEnabled
                ? new CompleteApplicationProfile(Profile8Codec.Decode(bytes))
                : throw ExceptionPresentation.Attach(new NotSupportedException("This composition does not support the exact cover document format."),
                    PresentationText.Text("Cover.Operation.UnsupportedDocument", "This composition does not support the exact cover document format."));

    /// <summary>
    /// The cover is checked before the audio list, so an id used by both resolves as Cover. Null
    /// means the id belongs to neither; an invalid owner throws ArgumentException.
    /// </summary>
    public static ManagedAssetResolution? ResolveAssetReference(CompleteApplicationProfile owner, Guid assetId)
    {
        var invalid = owner.ValidationError();
        if (invalid is not null) throw new ArgumentException(invalid);
        if (owner.Cover is { } cover && cover.AssetId == assetId)
            return new ManagedAssetResolution(ManagedAssetKind.Cover, owner.Content.Id, assetId, null, cover);
        if (Assets(owner.Content).FirstOrDefault(asset => asset.AssetId == assetId) is { } audioAsset)
            return new ManagedAssetResolution(ManagedAssetKind.Audio, owner.Content.Id, assetId, audioAsset, null);
        return null;
    }

    /// <summary>
    /// Fast path under the lock: a known cover identity throws, and a cached audio identity returns
    /// at once. Otherwise the profile file is read synchronously and the audio ids it proves are
    /// cached.
    /// </summary>
    private void RequireAudioIdentity((Guid Owner, Guid Asset) key)
    {
        lock (lifetimeGate)
        {
            if (coverIdentities.ContainsKey(key))
                throw ExceptionPresentation.Attach(new IOException("Cover identity cannot be consumed through audio APIs."),
                    PresentationText.Text("Cover.Asset.NotAudio", "Cover identity cannot be consumed through audio APIs."));
            if (audioIdentities.Contains(key)) return;
        }
        var representation = files.ProfilePath(key.Owner);
        try
        {
            var bytes = files.ReadBytes(representation).GetAwaiter().GetResult();
            // The complete-format identifier is used only when Profile8 is enabled, so otherwise
            // only the plain identifier decides the format.
            var format = Profile8PortabilityEnabled ? ProfileCodecs.IdentifyComplete(bytes) : ProfileCodecs.Identify(bytes);
            if (format is not (ProfileFormatVersion.Profile7 or ProfileFormatVersion.Profile8))
            {
                // For formats other than 7 and 8, every valid managed reference of the owner is
                // cached as audio, with no cover filtering, because these formats carry no cover.
                var content = format is ProfileFormatVersion.Profile6 ? Profile6Codec.Decode(bytes).Content : Representation.Profile(bytes);
                if (content.Id != key.Owner) throw ExceptionPresentation.Attach(new IOException("Audio owner identity mismatch."),
                    PresentationText.Text("Cover.Asset.AudioOwner", "Audio owner identity mismatch."));
                lock (lifetimeGate) foreach (var asset in Assets(content).Where(a => a.IsValidManagedReference(key.Owner)))
                        audioIdentities.Add((key.Owner, asset.AssetId!.Value));
                return;
            }
            var complete = DecodeCoverDocument(bytes);
            if (complete.Content.Id != key.Owner)
                throw ExceptionPresentation.Attach(new IOException("Profile ownership mismatch."), PresentationText.Text("Cover.Asset.ProfileOwner", "Profile ownership mismatch."));
            if (complete.Cover?.AssetId == key.Asset)
                throw ExceptionPresentation.Attach(new IOException("Cover identity cannot be consumed through audio APIs."),
                    PresentationText.Text("Cover.Asset.NotAudio", "Cover identity cannot be consumed through audio APIs."));
            // The cover receipts are loaded before the lock so that coverIdentities is rechecked
            // below. An asset known as a cover there is refused even if the document no longer
            // names it.
            ReadCoverReceipts(key.Owner).GetAwaiter().GetResult();
            lock (lifetimeGate)
            {
                if (coverIdentities.ContainsKey(key) || !Assets(complete.Content).Any(a => a.AssetId == key.Asset))
                    throw ExceptionPresentation.Attach(new IOException("Complete Profile7 does not identify this as audio."),
                        PresentationText.Text("Cover.Asset.NotIdentifiedAudio", "Complete Profile7 does not identify this as audio."));
                // The document's own cover id and any recorded cover identity are kept out of the
                // audio set.
                foreach (var asset in Assets(complete.Content).Where(a => a.IsValidManagedReference(key.Owner)))
                    if (asset.AssetId is { } id && id != complete.Cover?.AssetId && !coverIdentities.ContainsKey((key.Owner, id)))
                        audioIdentities.Add((key.Owner, id));
            }
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    internal async Task<Stream> OpenCoverReadAsync(CompleteApplicationProfile owner, CancellationToken cancellation = default)
    { if (owner.ValidationError() is not null || owner.Cover is null) throw ExceptionPresentation.Attach(new IOException("Valid non-null cover required."), PresentationText.Text("Cover.Asset.Required", "Valid non-null cover required."));
      IDisposable? lease = null; IDisposable? parents = null; FileStream? input = null;
      try { await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            // The lease is taken while still holding registryGate, right after the refresh, so it
            // is granted against the registry just read.
            try { await RefreshCoverRegistry(cancellation).ConfigureAwait(false); lease = RetainCover(owner.Content.Id, owner.Cover); }
            finally { registryGate.Release(); }
            parents = new WindowsFiles.DirectoryPins(CoverPath(owner.Content.Id, owner.Cover), false);
            input = await VerifyCoverFile(owner.Content.Id, owner.Cover).ConfigureAwait(false);
            // From here the stream owns the file, the lease and the pins, and disposing it
            // releases all three.
            return new LeasedReadStream(input, lease, parents); }
      catch { input?.Dispose(); parents?.Dispose(); lease?.Dispose(); throw; }
    }
    internal CoverRequestToken CaptureCoverRequest(CompleteApplicationProfile working, CompleteApplicationProfile effective)
    { var invalid = working.ValidationError(); if (invalid is not null) throw new ArgumentException(invalid);
      // The encoded comparison needs byte-identical Working and Effective documents with equal id
      // and revision, so a token is never issued across differing snapshots.
      if (working.Content.Id != effective.Content.Id || working.Content.Revision != effective.Content.Revision || !EncodeCoverDocument(working).AsSpan().SequenceEqual(EncodeCoverDocument(effective))) throw ExceptionPresentation.Attach(new ArgumentException("I02 requires matching complete valid Working/Effective snapshots; no cover rebase."),
             PresentationText.Text("Cover.Asset.NoRebase", "I02 requires matching complete valid Working/Effective snapshots; no cover rebase."));
      // The generation counts captures per profile: 1 for the first, then prior+1 with overflow
      // checked. Storing the token replaces the earlier one, so after a second capture (generation
      // 2) the generation-1 token fails Current.
      lock (lifetimeGate) { var id = working.Content.Id; var prior = coverRequests.GetValueOrDefault(working.Content.Id); var token = new CoverRequestToken(id, prior is null ? 1 : checked(prior.Generation + 1), working.Content.Revision, effective.Content.Revision); coverRequests[token.ProfileId] = token; return token; } }
    private bool Current(CoverRequestToken token) { lock (lifetimeGate) return coverRequests.GetValueOrDefault(token.ProfileId) == token; }
    /// <summary>
    /// The asset id is formatted as "N": 32 hex digits without hyphens, under the profile's images
    /// folder.
    /// </summary>
    private string CoverPath(Guid owner, ProfileCoverReference descriptor) => Path.Combine(files.ProfileDirectory(owner), "images", descriptor.AssetId.ToString("N") + ".png");
    private string CoverReceiptPath(Guid owner, Guid operation) => Path.Combine(files.ProfileDirectory(owner), "cover-operations", operation.ToString("N") + ".json");
    /// <summary>
    /// A null asset never matches. Id, hash and length must all agree, and a retiring asset matches
    /// only when allowRetiring is set.
    /// </summary>
    private static bool CoverMatches(OwnedAsset? asset, ProfileCoverReference cover, bool allowRetiring = false) => asset is not null && asset.Id == cover.AssetId && asset.Sha256 == cover.Sha256 && asset.Length == cover.Length && (allowRetiring || !asset.Retiring);
    /// <summary>
    /// The whole in-memory registry is replaced (ToDictionary throws on duplicate ids). The raw
    /// bytes are returned so a later WriteCoverRegistry can use them as its expected content.
    /// </summary>
    private async Task<byte[]> RefreshCoverRegistry(CancellationToken cancellation = default)
    { var raw = await files.ReadBytes(files.RegistryPath, cancellation).ConfigureAwait(false); var decoded = RegistryRepresentation.Decode(raw); lock (lifetimeGate) { registry = decoded.Profiles.ToDictionary(p => p.Id); registryInitialized = true; registryError = null; } return raw; }
    private async Task WriteCoverRegistry(byte[] expected, Dictionary<Guid, ProfileRegistration> next)
    { var bytes = RegistryRepresentation.Encode(next.Values);
      // The write runs only if the current file still equals expected, so a registry changed since
      // the last read is not overwritten.
      var write = await files.Write(files.RegistryPath, 1, b => b.AsSpan().SequenceEqual(expected), () => bytes).ConfigureAwait(false);
      // The file is read back whatever the write outcome, and memory is reloaded from what is
      // actually on disk before checking that the intended bytes landed.
      var observed = await files.ReadBytes(files.RegistryPath).ConfigureAwait(false); lock (lifetimeGate) { registry = RegistryRepresentation.Decode(observed).Profiles.ToDictionary(p => p.Id); registryInitialized = true; }
      if (!observed.AsSpan().SequenceEqual(bytes)) throw ExceptionPresentation.Attach(new IOException("Registry publication not verified: " + write.Outcome + ". " + write.Detail),
          PresentationText.Text("Cover.Asset.RegistryUnverified", "Registry publication not verified: " + write.Outcome + ". " + write.Detail, write.Outcome.ToString(), PortabilityResultPresentation.For(write))); }
    private ProfileRegistration CoverOwner(Guid owner) { if (!registry.TryGetValue(owner, out var value) || value.State != RegistrationState.Active) throw ExceptionPresentation.Attach(new IOException("Exact active owner registration unavailable."), PresentationText.Text("Cover.Asset.OwnerUnavailable", "Exact active owner registration unavailable.")); return value; }
    /// <summary>
    /// A cover descriptor is fixed per (owner, asset). Recording an equal one again is allowed, and
    /// a different one throws. RetainCover calls this while already inside lifetimeGate, which
    /// works because Monitor locks are re-entrant.
    /// </summary>
    private void RememberCover(Guid owner, ProfileCoverReference? cover) { if (cover is null) return; lock (lifetimeGate) { var key = (owner, cover.AssetId); if (coverIdentities.TryGetValue(key, out var prior) && prior != cover) throw ExceptionPresentation.Attach(new IOException("Immutable cover identity changed."), PresentationText.Text("Cover.Asset.ImmutableIdentity", "Immutable cover identity changed.")); coverIdentities[key] = cover; } }
    internal IDisposable RetainCover(Guid owner, ProfileCoverReference cover)
    { using var _ = new WindowsFiles.DirectoryPins(files.RegistryPath, false); using var input = WindowsFiles.OpenRead(files.RegistryPath, false);
      using var raw = new MemoryStream(); input.CopyTo(raw); var latest = RegistryRepresentation.Decode(raw.ToArray()).Profiles.FirstOrDefault(p => p.Id == owner);
      // The hold is refused while the asset is pending deletion, the owner is not Active, or the
      // stored asset differs or is retiring. The per-key lease count is incremented with overflow
      // checking.
      lock (lifetimeGate) { if (deleting.Contains((owner, cover.AssetId)) || latest is not { State: RegistrationState.Active } || !CoverMatches(latest.Assets.FirstOrDefault(a => a.Id == cover.AssetId), cover)) throw ExceptionPresentation.Attach(new IOException("Cover ownership does not permit a new hold."), PresentationText.Text("Cover.Asset.HoldRefused", "Cover ownership does not permit a new hold.")); RememberCover(owner, cover); var key = (owner, cover.AssetId); leases[key] = checked(leases.GetValueOrDefault(key) + 1); return new CoverLease(this, key); }
    }
    private async Task<FileStream> VerifyCoverFile(Guid owner, ProfileCoverReference cover)
    { var path = CoverPath(owner, cover); files.CheckPath(path); using var parents = new WindowsFiles.DirectoryPins(path, false); var stream = WindowsFiles.OpenRead(path, false);
      // Length is compared first, so a wrong-sized file is never hashed. Convert.ToHexString
      // yields uppercase hex, and the ordinal comparison therefore needs cover.Sha256 in
      // uppercase.
      try { if (stream.Length != cover.Length || Convert.ToHexString(await SHA256.HashDataAsync(stream).ConfigureAwait(false)) != cover.Sha256) throw ExceptionPresentation.Attach(new InvalidDataException("Cover length/hash mismatch."), PresentationText.Text("Cover.Asset.Integrity", "Cover length/hash mismatch."));
        // The cast throws for covers over int.MaxValue bytes. The stream is rewound before the PNG
        // check read and again before it is returned, so the caller reads from the start.
        stream.Position = 0; var bytes = new byte[checked((int)cover.Length)]; await stream.ReadExactlyAsync(bytes).ConfigureAwait(false); if (!ManagedCoverPng.Verify(bytes, cover.PixelWidth, cover.PixelHeight)) throw ExceptionPresentation.Attach(new InvalidDataException("Managed PNG envelope mismatch."), PresentationText.Text("Cover.Asset.PngEnvelope", "Managed PNG envelope mismatch.")); stream.Position = 0; return stream; }
      catch { stream.Dispose(); throw; } }
}
