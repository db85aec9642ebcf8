/*
 * Reads and writes .cvo profile packages in which manifest.json declares each payload's path,
 * role, length and SHA-256 next to profile.json, audio entries and an optional cover image.
 * Inspect first runs InspectRequired, which throws a PackageException carrying presentation text
 * for any required defect, then passes that result to EvaluateCover on the same reader. Cover
 * defects do not throw; they yield a result whose profile has the cover removed and an omission
 * record. WriteAsync builds the manifest from a profile and its sources, choosing the manifest
 * version that InspectRequired's feature gates will accept.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

/// <summary>Reads and writes Profile7 packages: a 7z archive with manifest.json, profile.json and validated declared audio.</summary>
internal static class CvoProfile7Package
{
    /// <summary>
    /// Accepts a manifest whose version check reports Loaded for the allowed set and returns its
    /// formatVersion. With allowProfile8 false, only versions 2 and 1 are tried. With it true, 6,
    /// 5, 4, 7, 3, 2 and 1 are tried. Strict UTF-8 is checked first, so bad bytes surface as a
    /// JsonException and not as a version error.
    /// </summary>
    internal static async Task<int> IdentifyManifestVersion(CvoArchiveReader archive, CancellationToken cancellation = default, bool allowProfile8 = false)
    {
        byte[] bytes = await CvoPackage.ReadMetadata(archive, "manifest.json", cancellation).ConfigureAwait(false);
        // The decoder is built with throwOnInvalidBytes set, so counting chars validates the whole
        // buffer without keeping any decoded text.
        try { new UTF8Encoding(false, true).GetCharCount(bytes); }
        catch (DecoderFallbackException exception) { throw ExceptionPresentation.Attach(new JsonException("Invalid UTF-8 package manifest.", exception), PresentationText.Text("Package.Manifest.Utf8", "Invalid UTF-8 package manifest.")); }
        // The first branch admits the Profile8-only manifest versions. The second branch checks
        // the legacy pair, and adds version 1 only when Profile8 is allowed.
        if (!(allowProfile8 && (Representation.VersionStatus(bytes, 6, 5, 4) is LoadStatus.Loaded ||
                Representation.VersionStatus(bytes, 7) is LoadStatus.Loaded)) &&
            Representation.VersionStatus(bytes, allowProfile8 ? 3 : 2, allowProfile8 ? 2 : 1, allowProfile8 ? 1 : null) is not LoadStatus.Loaded)
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "Unsupported .cvo manifest version."), PresentationText.Text("Package.Manifest.AnyVersion", "Unsupported .cvo manifest version."));
        using JsonDocument manifest = JsonDocument.Parse(bytes);
        // Parsed only after the version check passes, so the property lookup runs on a manifest
        // already recognised as versioned.
        return manifest.RootElement.GetProperty("formatVersion").GetInt32();
    }

    /// <summary>
    /// Accepts only images/ plus 32 hex digits plus .png, which is 7 + 32 + 4 = 43 characters. The
    /// GUID must be non-empty. The final comparison re-formats the GUID in lowercase "N" form, so a
    /// path with uppercase hex digits is rejected.
    /// </summary>
    internal static bool CoverPath(string path) => path.Length == 43 && path.StartsWith("images/", StringComparison.Ordinal) &&
        path.EndsWith(".png", StringComparison.Ordinal) && Guid.TryParseExact(path.AsSpan(7, 32), "N", out Guid id) && id != Guid.Empty && path == $"images/{id:N}.png";

    /// <summary>
    /// Cover evaluation needs the exact reader object that passed the required checks, so the same
    /// reference is threaded through both stages.
    /// </summary>
    internal static async Task<CvoProfile7Inspection> Inspect(CvoArchiveReader archive, IProfileCoverCodec? codec, CancellationToken cancellation = default, int expectedProfileFormat = 7)
    {
        CvoArchiveReader sourceIdentity = archive;
        CvoProfile7RequiredInspection required = await InspectRequired(archive, cancellation, expectedProfileFormat).ConfigureAwait(false);
        return await EvaluateCover(sourceIdentity, required, codec, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates everything except the cover image in this order: the manifest version and markers,
    /// each declaration, archive membership, profile.json integrity, feature and version gates, the
    /// audio set and the cover descriptor, and audio hashes. Each failure throws. The cover's bytes
    /// are only read here, and are judged later by EvaluateCover.
    /// </summary>
    internal static async Task<CvoProfile7RequiredInspection> InspectRequired(CvoArchiveReader archive, CancellationToken cancellation = default, int expectedProfileFormat = 7)
    {
        // ToDictionary throws on two archive entries with the same ordinal path, so duplicate
        // members never reach the checks below.
        Dictionary<string, CvoArchiveEntry> actual = archive.Entries.ToDictionary(e => e.Path, StringComparer.Ordinal);
        byte[] bytes = await CvoPackage.ReadMetadata(archive, "manifest.json", cancellation).ConfigureAwait(false);
        try { new UTF8Encoding(false, true).GetCharCount(bytes); }
        catch (DecoderFallbackException exception) { throw ExceptionPresentation.Attach(new JsonException("Invalid UTF-8 manifest2.", exception), PresentationText.Text("Package.Manifest2.Utf8", "Invalid UTF-8 manifest2.")); }
        // Only profile formats 7 and 8 are handled. Subtracting 5 maps them to manifest 2 or 3.
        // Profile 8 also admits manifests 4, 5, 6 and 7, but profile 7 admits only 2.
        if (expectedProfileFormat is not (7 or 8) || (Representation.VersionStatus(bytes, expectedProfileFormat - 5,
                expectedProfileFormat == 8 ? 4 : null, expectedProfileFormat == 8 ? 5 : null) is not LoadStatus.Loaded &&
            (expectedProfileFormat != 8 || (Representation.VersionStatus(bytes, 6) is not LoadStatus.Loaded &&
                 Representation.VersionStatus(bytes, 7) is not LoadStatus.Loaded))))
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "The Profile7 reader requires manifest2."), PresentationText.Text("Package.Manifest2.Reader", "The Profile7 reader requires manifest2."));
        CvoManifest2 manifest = JsonSerializer.Deserialize<CvoManifest2>(bytes, CvoPackage.Json) ?? throw ExceptionPresentation.Attach(new JsonException("Null manifest2."), PresentationText.Text("Package.Manifest2.Null", "Null manifest2."));
        // Both the header's profile version and the caller's expected format must agree, and a
        // zero package id is refused.
        if (manifest.PackageType is not "NorreVio.Profile" || manifest.ProfileFormatVersion != expectedProfileFormat || manifest.PackageId == Guid.Empty || manifest.Container is not "7z" || manifest.Compression is not "LZMA2")
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "Unsupported manifest2/Profile version or package marker."), PresentationText.Text("Package.Manifest2.Marker", "Unsupported manifest2/Profile version or package marker."));
        // Between 1 and 65535 declarations with no null slots, which matches the writer's cap of
        // 65534 assets plus profile.json.
        if (manifest.Files is null || manifest.Files.Length is <= 0 or >= 65536 || manifest.Files.Any(f => f is null))
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Corrupt, "Missing or oversized manifest2 payload table."), PresentationText.Text("Package.Manifest2.PayloadTable", "Missing or oversized manifest2 payload table."));
        // Case-insensitive, so two declared paths that differ only in letter case count as a
        // duplicate.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        long aggregate = 0;
        foreach (CvoPayload2 declared in manifest.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            // Per role: the profile must be exactly profile.json and required. Audio must be
            // required, and may use a compressed path only in manifest 7. A cover must pass
            // CoverPath, be optional and declare 1 byte to 8 MiB. Any other role fails.
            if (declared.Path is null || !names.Add(declared.Path) || declared.Length is < 0 or > 64L * 1024 * 1024 || !CvoPackage.ValidHash(declared.Sha256) ||
                !(declared.Role switch { CvoPayloadRole.Profile => declared.Path is "profile.json" && declared.Required, CvoPayloadRole.Audio => (CvoPackage.AudioPath(declared.Path) || (manifest.FormatVersion == 7 && CvoPackage.CompressedAudioPath(declared.Path))) && declared.Required, CvoPayloadRole.Cover => CoverPath(declared.Path) && !declared.Required && declared.Length is > 0 and <= 8L * 1024 * 1024, _ => false }))
                throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Corrupt, "Invalid or ambiguous manifest2 role/path/required declaration."), PresentationText.Text("Package.Manifest2.Declaration", "Invalid or ambiguous manifest2 role/path/required declaration."));
            // Each length is at most 64 MiB and there are fewer than 65536 entries, so the sum
            // stays far below the long range. The 8 GiB ceiling is what actually bounds it.
            aggregate = checked(aggregate + declared.Length);
            if (aggregate > 8L * 1024 * 1024 * 1024) throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Limit, "Declared manifest2 payload exceeds the aggregate ceiling."), PresentationText.Text("Package.Manifest2.AggregateLimit", "Declared manifest2 payload exceeds the aggregate ceiling."));
            // Length mismatches are fatal only for non-cover entries that exist in the archive. A
            // declared entry that is absent from the archive is not rejected here.
            if (actual.TryGetValue(declared.Path, out CvoArchiveEntry? actualEntry) && actualEntry.Length != declared.Length && declared.Role != CvoPayloadRole.Cover)
                throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Integrity, "Required payload length differs from manifest2: " + declared.Path), PresentationText.Text("Package.Manifest2.RequiredLength", "Required payload length differs from manifest2: " + declared.Path, declared.Path));
            if (declared.Role == CvoPayloadRole.Cover && actualEntry is not null && actualEntry.Length > 8L * 1024 * 1024)
                throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Limit, "Advertised cover output exceeds the 8 MiB cover ceiling."), PresentationText.Text("Package.Manifest2.CoverLimit", "Advertised cover output exceeds the 8 MiB cover ceiling."));
        }
        // Every archive entry except manifest.json must be declared, ignoring case. A declared
        // entry may still be missing from the archive.
        if (manifest.Files.Count(f => f.Role == CvoPayloadRole.Profile) != 1 || actual.Keys.Any(path => path != "manifest.json" && !names.Contains(path)))
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Corrupt, "Archive membership differs from manifest2."), PresentationText.Text("Package.Manifest2.Membership", "Archive membership differs from manifest2."));
        byte[] profileBytes = await CvoPackage.ReadMetadata(archive, "profile.json", cancellation).ConfigureAwait(false);
        CvoPayload2 declaredProfile = manifest.Files.Single(f => f.Role == CvoPayloadRole.Profile);
        // An ordinal string comparison, so the declared hash must match the exact hex form that
        // CvoPackage.Hash produces.
        if (profileBytes.Length != declaredProfile.Length || CvoPackage.Hash(profileBytes) != declaredProfile.Sha256)
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Integrity, "Profile7 length or SHA-256 differs from manifest2."), PresentationText.Text("Package.Manifest2.ProfileIntegrity", "Profile7 length or SHA-256 differs from manifest2."));
        // The manifest's claim is not trusted alone; the payload itself must also report Loaded
        // for the expected profile format.
        if (Representation.VersionStatus(profileBytes, expectedProfileFormat) is not LoadStatus.Loaded)
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "Manifest2 requires an actual Profile7 payload."), PresentationText.Text("Package.Manifest2.ProfilePayload", "Manifest2 requires an actual Profile7 payload."));
        CompleteApplicationProfile profile = CompleteProfilePortability.Decode(profileBytes, expectedProfileFormat, true);
        // Each feature needs a minimum manifest version. For example, trims need 4+, Tactical keys
        // 5+ and Hide Overlay 6+. Manifest 6 must carry Hide Overlay, and manifest 7 must carry
        // compressed audio. WriteAsync picks versions to satisfy exactly these gates.
        if (VariantTrimming.HasTrims(profile.Content) && manifest.FormatVersion is not (4 or 5 or 6 or 7))
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "Reversible trim requires CVO manifest4."), PresentationText.Text("Package.Manifest2.TrimVersion", "Reversible trim requires CVO manifest4."));
        if (profile.Content.TacticalKeys is not null && manifest.FormatVersion is not (5 or 6 or 7))
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "Explicit Tactical keys require CVO manifest5."), PresentationText.Text("Package.Manifest2.TacticalVersion", "Explicit Tactical keys require CVO manifest5."));
        CompleteProfilePortability.RequireAddressable(profile);
        if (profile.Content.HideOverlayBinding is not null && manifest.FormatVersion is not (6 or 7))
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "Hide Overlay requires CVO manifest6."), PresentationText.Text("Package.Manifest.AnyVersion", "Unsupported .cvo manifest version."));
        if (manifest.FormatVersion == 6 && profile.Content.HideOverlayBinding is null) throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "CVO manifest6 requires an explicit Hide Overlay binding."), PresentationText.Text("Package.Manifest.AnyVersion", "Unsupported .cvo manifest version."));
        if (manifest.FormatVersion == 7 && !manifest.Files.Any(f => f.Role == CvoPayloadRole.Audio && CvoPackage.CompressedAudioPath(f.Path))) throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "CVO manifest7 requires compressed audio."), PresentationText.Text("Package.Manifest.AnyVersion", "Unsupported .cvo manifest version."));
        // The set of asset paths used by every slot variant must equal the set of Audio
        // declarations. Duplicates were already excluded, so set equality means a one-to-one
        // match.
        if (!SlotOwnership.EnumerateSlots(profile.Content).SelectMany(s => s.Slot.Variants).Select(v => v.Asset.Path).ToHashSet(StringComparer.Ordinal).SetEquals(manifest.Files.Where(f => f.Role == CvoPayloadRole.Audio).Select(f => f.Path)))
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Corrupt, "Manifest2 must declare exactly the referenced required audio."), PresentationText.Text("Package.Manifest2.RequiredAudio", "Manifest2 must declare exactly the referenced required audio."));
        CvoPayload2[] covers = manifest.Files.Where(f => f.Role == CvoPayloadRole.Cover).ToArray();
        // The ternary binds looser than ||. Without a cover reference, no Cover declaration is
        // allowed. With one, there must be exactly one, matching it in path, length and hash.
        if (profile.Cover is null ? covers.Length > 0 : covers.Length != 1 || covers[0].Path != profile.Cover.Path || covers[0].Length != profile.Cover.Length || covers[0].Sha256 != profile.Cover.Sha256)
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Corrupt, "Cover declaration differs from complete Profile7 metadata."), PresentationText.Text("Package.Manifest2.CoverDeclaration", "Cover declaration differs from complete Profile7 metadata."));
        // Streams each present audio entry through SHA-256 instead of buffering it. Lengths were
        // already checked against the declarations.
        foreach (CvoPayload2 declared in manifest.Files.Where(f => f.Role == CvoPayloadRole.Audio))
        {
            cancellation.ThrowIfCancellationRequested();
            if (actual.ContainsKey(declared.Path))
            {
                using Stream input = archive.OpenEntry(declared.Path, cancellation);
                // Convert.ToHexString yields uppercase hex, and the comparison is ordinal.
                if (Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false)) != declared.Sha256)
                    throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Integrity, "Required audio SHA-256 differs from manifest2: " + declared.Path), PresentationText.Text("Package.Manifest2.AudioHash", "Required audio SHA-256 differs from manifest2: " + declared.Path, declared.Path));
            }
        }
        byte[]? coverBytes = null;
        // An absent cover leaves coverBytes null, which EvaluateCover reports as Missing rather
        // than failing the package.
        if (profile.Cover is not null && actual.ContainsKey(profile.Cover.Path))
        {
            using Stream input = archive.OpenEntry(profile.Cover.Path, cancellation);
            using MemoryStream buffer = new(); await input.CopyToAsync(buffer, cancellation).ConfigureAwait(false); coverBytes = buffer.ToArray();
        }
        // The reader itself is stored so EvaluateCover can demand the identical instance.
        return new(manifest, profile, archive, coverBytes);
    }

    /// <summary>
    /// Never throws for cover defects except cancellation. Each check that fails returns Omit, so
    /// the package still loads without its cover.
    /// </summary>
    internal static async Task<CvoProfile7Inspection> EvaluateCover(CvoArchiveReader archive, CvoProfile7RequiredInspection required, IProfileCoverCodec? codec, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Reference identity, not equality. A different reader might hold different cover bytes
        // than the ones whose required integrity was proven.
        if (!ReferenceEquals(archive, required.SourceArchive))
            throw ExceptionPresentation.Attach(new InvalidOperationException("Optional evaluation must use the exact reader that established required integrity."), PresentationText.Text("Package.Cover.ReaderIdentity", "Optional evaluation must use the exact reader that established required integrity."));
        CvoManifest2 manifest = required.Manifest;
        CompleteApplicationProfile profile = required.CompleteProfile;
        ProfileCoverReference? cover = profile.Cover;
        // The omitted result keeps the original profile but pairs it with a copy that has the
        // cover cleared, and records the reason, detail, failure and worker id alongside the
        // presentation text.
        CvoProfile7Inspection Omit(CvoCoverOmissionReason reason, string key, string detail, CoverFailure? failure = null, Guid? workerOperation = null, params object[] arguments) =>
            new(manifest, profile, profile.WithCover(profile.Content, null), null,
                CvoCoverOmission.WithPresentation(new(reason, detail, failure, workerOperation), PresentationText.Text(key, detail, arguments)));
        // No cover reference means nothing to evaluate, so both profile fields stay the same
        // instance.
        if (cover is null) return new(manifest, profile, profile, null);
        byte[]? png = required.CoverBytes;
        if (png is null) return Omit(CvoCoverOmissionReason.Missing, "Package.Cover.Missing", "The optional member is missing.");
        if (png.Length != cover.Length) return Omit(CvoCoverOmissionReason.LengthMismatch, "Package.Cover.Length", "The optional member length disagrees with its descriptor.");
        if (CvoPackage.Hash(png) != cover.Sha256) return Omit(CvoCoverOmissionReason.HashMismatch, "Package.Cover.Hash", "The optional member SHA-256 disagrees with its descriptor.");
        // A local structural PNG check against the declared dimensions runs before the bytes reach
        // the external codec.
        if (!ManagedCoverPng.Verify(png, cover.PixelWidth, cover.PixelHeight)) return Omit(CvoCoverOmissionReason.InvalidPng, "Package.Cover.InvalidPng", "The optional member is not the declared bounded managed PNG.");
        if (codec is null) return Omit(CvoCoverOmissionReason.CodecUnavailable, "Package.Cover.CodecUnavailable", "The optional image codec is unavailable.");
        CoverCodecResult normalized = await codec.NormalizeAsync(png, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        // Cancellation and supersession propagate as exceptions rather than omissions, so a
        // stopped operation is never reported as a bad image.
        if (normalized.Failure is CoverFailure.OperationCancelled or CoverFailure.OperationSuperseded)
            throw ExceptionPresentation.Attach(new OperationCanceledException("Optional image processing was cancelled or superseded.", cancellation), PresentationText.Text("Package.Cover.Cancelled", "Optional image processing was cancelled or superseded."));
        if (normalized.Failure is not CoverFailure.None)
            return Omit(CvoCoverOmissionReason.DecodeFailed, "Package.Cover.DecoderRefused", "The bounded optional image decoder refused the image: " + normalized.Failure, normalized.Failure, normalized.WorkerOperationId, normalized.Failure.ToString());
        NormalizedProfileCover? image = normalized.Image;
        // The codec's output is checked again: dimensions, non-empty bytes, 8 MiB limit, the
        // managed PNG check and a recomputed SHA-256 against the hash the codec reported.
        if (image is null || image.PixelWidth != cover.PixelWidth || image.PixelHeight != cover.PixelHeight || image.Png.IsDefaultOrEmpty || image.Length > 8L * 1024 * 1024 ||
            !ManagedCoverPng.Verify(image.Png.AsSpan(), cover.PixelWidth, cover.PixelHeight) || Convert.ToHexString(SHA256.HashData(image.Png.AsSpan())) != image.Sha256)
            return Omit(CvoCoverOmissionReason.DecodeFailed, "Package.Cover.DecoderResult", "The optional decoder result disagrees with its declared image.");
        // Returns the archived bytes. The normalized image only served to confirm that they
        // decode.
        return new(manifest, profile, profile, png);
    }

    /// <summary>
    /// The caller must supply exactly the audio and cover sources the profile references, each as a
    /// seekable stream of exactly its stated length. Entries are written as manifest.json,
    /// profile.json, then the sources in the caller's order.
    /// </summary>
    internal static async Task WriteAsync(Stream output, CompleteApplicationProfile profile, IReadOnlyList<CvoArchiveSource> assets, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(assets);
        // Caps sources at 65534 so the declaration table, at sources plus one, stays below the
        // reader's 65536 limit.
        if (assets.Count > 65534)
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Limit, "Full7 output exceeds the archive entry ceiling."), PresentationText.Text("Package.Writer.EntryLimit", "Full7 output exceeds the archive entry ceiling."));
        byte[] portable = CompleteProfilePortability.Encode(profile);
        if (portable.Length > 16 * 1024 * 1024)
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Limit, "Portable Profile7 exceeds the 16 MiB metadata ceiling."), PresentationText.Text("Package.Writer.ProfileLimit", "Portable Profile7 exceeds the 16 MiB metadata ceiling."));
        HashSet<string> referenced = SlotOwnership.EnumerateSlots(profile.Content).SelectMany(s => s.Slot.Variants).Select(v => v.Asset.Path).ToHashSet(StringComparer.Ordinal);
        if (profile.Cover is not null) referenced.Add(profile.Cover.Path);
        // The count comparison catches duplicate source paths, which SetEquals alone would ignore.
        if (assets.Count != referenced.Count || !referenced.SetEquals(assets.Select(a => a.Path)))
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Corrupt, "Full7 writer requires exactly every referenced audio and cover source."), PresentationText.Text("Package.Writer.Membership", "Full7 writer requires exactly every referenced audio and cover source."));
        // Starts from the profile size so the 8 GiB ceiling covers profile.json as well.
        long aggregate = portable.Length;
        foreach (CvoArchiveSource asset in assets)
        {
            CvoMetadata.ValidatePath(asset.Path);
            if (!asset.Content.CanRead || !asset.Content.CanSeek || asset.Length is < 0 or > 64L * 1024 * 1024 || asset.Content.Length != asset.Length)
                throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Limit, "Full7 writer requires exact bounded seekable source streams."), PresentationText.Text("Package.Writer.SourceStream", "Full7 writer requires exact bounded seekable source streams."));
            aggregate = checked(aggregate + asset.Length);
            if (aggregate > 8L * 1024 * 1024 * 1024) throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Limit, "Full7 output exceeds the archive aggregate ceiling."), PresentationText.Text("Package.Writer.AggregateLimit", "Full7 output exceeds the archive aggregate ceiling."));
        }
        List<CvoPayload2> payloads = [new CvoPayload2("profile.json", portable.Length, CvoPackage.Hash(portable), true, CvoPayloadRole.Profile)];
        foreach (CvoArchiveSource source in assets)
        {
            // Position is reset before hashing and again after, so the archive writer reads each
            // source from its start.
            cancellation.ThrowIfCancellationRequested(); source.Content.Position = 0;
            string sha = Convert.ToHexString(await SHA256.HashDataAsync(source.Content, cancellation).ConfigureAwait(false)); source.Content.Position = 0;
            bool cover = profile.Cover?.Path == source.Path;
            if (cover && (profile.Cover!.Length != source.Length || profile.Cover.Sha256 != sha))
                throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Integrity, "Configured cover bytes differ from the captured complete Profile7."), PresentationText.Text("Package.Writer.CoverIntegrity", "Configured cover bytes differ from the captured complete Profile7."));
            // Only the cover source is optional. Every other source is declared as required audio.
            payloads.Add(new(source.Path, source.Length, sha, !cover, cover ? CvoPayloadRole.Cover : CvoPayloadRole.Audio));
        }
        bool compressed = profile.FormatVersion == 8 && payloads.Any(p => p.Role == CvoPayloadRole.Audio && CvoPackage.CompressedAudioPath(p.Path));
        if (profile.FormatVersion != 8 && payloads.Any(p => p.Role == CvoPayloadRole.Audio && CvoPackage.CompressedAudioPath(p.Path)))
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.VersionUnsupported, "Compressed audio requires a Profile8 package."), PresentationText.Text("Package.Manifest.AnyVersion", "Unsupported .cvo manifest version."));
        // The version is picked by the strongest feature present. For example, a Profile8 with
        // Tactical keys and trims but no Hide Overlay or compressed audio gets 5. Without those
        // features, 7 becomes 2 and 8 becomes 3.
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new CvoManifest2("NorreVio.Profile",
            compressed ? 7 : profile.FormatVersion == 8 && profile.Content.HideOverlayBinding is not null ? 6 : profile.FormatVersion == 8 &&
            profile.Content.TacticalKeys is not null ? 5 : profile.FormatVersion == 8 && VariantTrimming.HasTrims(profile.Content) ? 4 :
            profile.FormatVersion - 5,
            profile.FormatVersion, Guid.NewGuid(), "7z", "LZMA2", [.. payloads]), CvoPackage.Json);
        if (manifest.Length > 16 * 1024 * 1024) throw ExceptionPresentation.Attach(new PackageException(ImportIssue.Limit, "Manifest2 exceeds the 16 MiB metadata ceiling."), PresentationText.Text("Package.Writer.ManifestLimit", "Manifest2 exceeds the 16 MiB metadata ceiling."));
        using MemoryStream manifestStream = new(manifest, false);
        using MemoryStream profileStream = new(portable, false);
        // The in-memory manifest and profile streams are disposed only when the method ends, after
        // the archive write has consumed them.
        List<CvoArchiveSource> entries = [new("manifest.json", manifestStream, manifest.Length), new("profile.json", profileStream, portable.Length), .. assets];
        await CvoArchive.WriteAsync(output, entries, cancellation).ConfigureAwait(false);
    }
}
