/*
 * Stages a .cvo package as an import candidate for a Profile 7 or Profile 8 target, and exposes
 * entry points that load or inspect a registered Profile 7 profile for migration. Staging opens
 * and pins the source, then reads and checks the package manifest and payloads. Under
 * candidateGate it writes a Staging candidate record, registers its membership and copies owned
 * audio into candidate storage. The gate is released while the caller's validation delegate runs
 * and is retaken afterwards. The candidate must then still be the same instance before an optional
 * cover is staged and the record is rewritten as Ready. Source pins pass to the result only on
 * success; on other paths they are disposed.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore :
    IProfileStore,
    IProfileAssetStore,
    IProfileCopyStore,
    IProfileDuplicateStore,
    IProfile6PortabilityStore,
    IProfilePortabilityStore,
    IPortabilityRecoveryObservationStore,
    IProfile6ApplicationStore,
    IRestorationProfileStore,
    IProfile7ApplicationStore,
    IProfile7PortabilityStore,
    IProfile8ApplicationStore,
    IProfile8PortabilityStore
{
    /// <summary>
    /// Failures come back as result values rather than exceptions, except OutOfMemoryException. On
    /// success the result carries the committed Ready candidate, the merged diagnostics, any cover
    /// omission and the source pins, which the caller then owns.
    /// </summary>
    private async Task<Profile7ImportStage> StageCompleteImportAsync(
        string packagePath,
        Func<ImportCandidate, CancellationToken, Task<ImmutableArray<ImportDiagnostic>>> validateRequired,
        IProgress<ProfilePortabilityProgress>? progress,
        CancellationToken cancellation,
        int targetVersion)
    {
        ArgumentNullException.ThrowIfNull(validateRequired);
        // These locals record what the catch and finally blocks must undo or report: the pins held
        // open, whether candidateGate is held, whether pin ownership moved to the result, the
        // staged record and whether it was registered.
        var pins = new List<IDisposable>();
        var gateHeld = false;
        var transferred = false;
        StoredImportCandidate? staged = null;
        var indexed = false;
        try
        {
            // Target 8 checks Profile8PortabilityEnabled and any other target checks
            // Profile7PortabilityEnabled. The source must also be an absolute path ending in .cvo,
            // compared case-insensitively.
            if ((targetVersion == 8 ? !Profile8PortabilityEnabled : !Profile7PortabilityEnabled) ||
                !Path.IsPathFullyQualified(packagePath) || !packagePath.EndsWith(".cvo", StringComparison.OrdinalIgnoreCase))
            {
                return new(CandidateFailure(ImportIssue.ProfileStorageUnavailable,
                    "Enabled Profile7 portability and an absolute .cvo source are required.",
                    PresentationText.Text("Portability.Import.EnabledSourceRequired",
                        "Enabled Profile7 portability and an absolute .cvo source are required.")));
            }
            // Each pin is added to the list as soon as it exists, so the finally block disposes it
            // on every failing path that follows.
            pins.Add(new WindowsFiles.DirectoryPins(packagePath));
            var source = WindowsFiles.OpenRead(packagePath); pins.Add(source);
            // Each files.At call marks a named stage with its path before the next step proceeds.
            await files.At(FileStage.PortabilitySourceOpened, packagePath).ConfigureAwait(false);
            using (var archive = CvoArchive.Open(source, cancellation))
            {
                await files.At(FileStage.PortabilityContainerValidated, packagePath).ConfigureAwait(false);
                var savedKind = await CvoProfile7Package.IdentifyManifestVersion(
                    archive, cancellation, targetVersion == 8).ConfigureAwait(false);
                CvoProfile7RequiredInspection? required = null;
                CompleteApplicationProfile external;
                CvoPayload2[] payloads;
                // Manifest kinds 2 through 7 go through the required inspection. Its version
                // argument is 8 for kinds 4 to 7 and the kind plus 5 otherwise, so kind 2 maps to
                // 7 and kind 3 maps to 8.
                if (savedKind is >= 2 and <= 7)
                {
                    required = await CvoProfile7Package.InspectRequired(
                        archive, cancellation, savedKind is >= 4 and <= 7 ? 8 : savedKind + 5).ConfigureAwait(false);
                    external = required.CompleteProfile;
                    payloads = required.Manifest.Files;
                }
                else
                {
                    // Any other kind is read as a historical package and converted. A payload
                    // named profile.json gets the Profile role and every other payload gets the
                    // Audio role.
                    var inspected = await CvoPackage.Inspect(
                        archive, cancellation, true).ConfigureAwait(false);
                    external = Profile7Portability.ConvertImport(inspected.Profile, inspected.Appearance);
                    payloads = [.. inspected.Manifest.Files.Select(static payload =>
                        new CvoPayload2(payload.Path, payload.Length, payload.Sha256, payload.Required, payload.Path == "profile.json" ? CvoPayloadRole.Profile : CvoPayloadRole.Audio))];
                    var present = archive.Entries.Select(static entry => entry.Path).ToHashSet(StringComparer.Ordinal);
                    // Only payloads actually present in the archive are hashed. The uppercase hex
                    // from Convert.ToHexString is compared ordinally with the manifest digest, and
                    // any difference throws ChecksumMismatch.
                    foreach (var payload in payloads.Where(payload => present.Contains(payload.Path)))
                    {
                        using var input = archive.OpenEntry(payload.Path, cancellation);
                        if (Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false)) != payload.Sha256)
                            throw ExceptionPresentation.Attach<PackageException>(
                                new(ImportIssue.ChecksumMismatch, "Historical required WAV digest differs."),
                                PresentationText.Text("Portability.Import.HistoricalAudioDigest",
                                    "Historical required WAV digest differs."));
                    }
                }
                // For target 8, a converted profile that still carries a Profile7 form is
                // converted once more.
                if (targetVersion == 8 && external.Profile7 is { } version7)
                    external = Profile8Portability.ConvertImport(version7);
                await files.At(FileStage.PortabilityPayloadValidated, packagePath).ConfigureAwait(false);
                var actualPaths = archive.Entries.Select(static entry => entry.Path).ToHashSet(StringComparer.Ordinal);
                // From here to the first release the code touches shared candidate state, so it
                // runs under candidateGate. gateHeld lets the finally block release the gate on
                // early returns.
                await candidateGate.WaitAsync(cancellation).ConfigureAwait(false); gateHeld = true;
                await InitializeCandidates(cancellation).ConfigureAwait(false);
                if (candidateIndexError is not null)
                    return new(CandidateFailure(ImportIssue.UnavailableApplicationStore, candidateIndexError));
                // The candidate and its owning profile get fresh ids, and each distinct source
                // asset id gets a new managed id. The references point the copied content at the
                // new managed paths, with revision 1 and WAV when no format is given.
                var candidateId = Guid.NewGuid(); var owner = Guid.NewGuid();
                var assets = Assets(external.Content).DistinctBy(static asset => asset.AssetId).ToArray();
                var ids = assets.ToDictionary(static asset => asset.AssetId!.Value, _ => Guid.NewGuid());
                var formats = assets.ToDictionary(static asset => asset.AssetId!.Value, static asset => asset.Format);
                var references = ids.ToDictionary(static pair => pair.Key, pair => new AssetReference(ManagedAudioPath.For(pair.Value, formats[pair.Key] ?? ManagedAudioFormat.Wav), 1) { OwnerProfileId = owner, AssetId = pair.Value });
                var content = CopyDocument(external.Content, owner, external.Content.Name, references);
                var local = external.WithCover(content, null);
                // Audio entries missing from the archive are skipped. inventory is built in the
                // same order as audio, so index i of both arrays describes the same payload in the
                // copy loop below.
                var audio = payloads.Where(payload => payload.Role == CvoPayloadRole.Audio && actualPaths.Contains(payload.Path)).ToArray();
                var inventory = audio.Select(payload => new OwnedAsset(
                    ids[OwnedAssetPath.AssetId(payload.Path)], payload.Sha256, payload.Length, false, OwnedAudio.Stored(formats[OwnedAssetPath.AssetId(payload.Path)] ?? ManagedAudioFormat.Wav))).ToArray();
                await files.At(FileStage.PortabilityIdsAllocated, CandidatePath(candidateId)).ConfigureAwait(false);
                // The stored version is 5 for target 8 and targetVersion minus 4 otherwise, so
                // target 7 gives 3. The format version is set only for target 8. The blocking
                // MigrationIncomplete diagnostic keeps the Staging record out of ordinary
                // registration until it is replaced.
                staged = new StoredImportCandidate(targetVersion == 8 ? 5 : targetVersion - 4, candidateId, 1,
                    StoredImportCandidate.EncodeProfile(local), ImportCandidatePhase.Staging,
                    [StoredImportDiagnostic.From(new ImportDiagnostic(ImportIssue.MigrationIncomplete,
                        "Required staging is incomplete; no ordinary registration is permitted.", ImportSeverity.Blocking))],
                    inventory, null, false, null, false, null,
                    ProfileFormatVersion: targetVersion == 8 ? 8 : null);
                var write = await WriteCandidate(staged, cancellation, true).ConfigureAwait(false);
                if (write.Outcome is not CommitOutcome.Committed)
                    return new(PortabilityResultPresentation.Import(new(write.Outcome, null, default, write.Detail), PortabilityResultPresentation.For(write)));
                // Membership is added only after the record write commits. indexed then lets the
                // catch block report a candidate it can actually point to.
                var reservation = await AddCandidateMembership(candidateId, cancellation).ConfigureAwait(false);
                if (reservation.Outcome is not CommitOutcome.Committed)
                    return new(PortabilityResultPresentation.Import(new(reservation.Outcome, null, default, reservation.Detail), PortabilityResultPresentation.For(reservation)));
                indexed = true;
                // Progress is reported after each copied file, so three audio payloads report 1 of
                // 3, 2 of 3 and then 3 of 3.
                for (var index = 0; index < audio.Length; index++)
                {
                    using var input = archive.OpenEntry(audio[index].Path, cancellation);
                    await CopyCandidateBytes(input, CandidateAssetPath(candidateId, inventory[index]), inventory[index], cancellation)
                        .ConfigureAwait(false);
                    progress?.Report(ProfileOperationProgressPresentation.Package(
                        "Portability.Progress.OwnedAudio", "Staging required owned audio", index + 1, audio.Length));
                }
                // The gate is released before the caller's validation delegate runs, so other
                // candidate operations can proceed in the meantime.
                candidateGate.Release(); gateHeld = false;
                var diagnostics = await validateRequired(staged.Public, cancellation).ConfigureAwait(false);
                // A default ImmutableArray means the delegate gave no result. The IOException
                // thrown here falls to the catch block's UnavailableApplicationStore case.
                if (diagnostics.IsDefault)
                    throw ExceptionPresentation.Attach<IOException>(new("Required readiness returned no complete diagnostic result."),
                        PresentationText.Text("Portability.Import.IncompleteReadiness",
                            "Required readiness returned no complete diagnostic result."));
                // Cover evaluation applies only to packages that went through the required
                // inspection. For historical packages, complete and omission stay null.
                var complete = required is null ? null : await CvoProfile7Package.EvaluateCover(
                    archive, required, portabilityCoverCodec, cancellation).ConfigureAwait(false);
                var omission = PublicOmission(complete?.CoverOmission);
                await candidateGate.WaitAsync(cancellation).ConfigureAwait(false); gateHeld = true;
                // After the gate is retaken, the record in importCandidates must be this very
                // staged instance. If another operation replaced or removed it, staging stops and
                // the record is left as it is.
                if (!importCandidates.TryGetValue(candidateId, out var current) || !ReferenceEquals(current, staged))
                    return new(CandidateFailure(ImportIssue.CandidateChanged, "Staging candidate changed during required validation; retained without publication.",
                        PresentationText.Text("Portability.Import.StagingChanged",
                            "Staging candidate changed during required validation; retained without publication.")));
                var cover = complete?.CompleteProfile.Cover;
                if (cover is not null && complete?.CoverPng is { } png)
                {
                    // A found cover gets a new asset id, an images path built from that id without
                    // hyphens, and revision 1. The record is rewritten to name the cover before
                    // the cover bytes are copied.
                    var assetId = Guid.NewGuid();
                    var descriptor = cover with { AssetId = assetId, Path = $"images/{assetId:N}.png", Revision = 1 };
                    local = local.WithCover(local.Content, descriptor);
                    staged = staged with { Profile = StoredImportCandidate.EncodeProfile(local), CoverAsset = new(assetId, cover.Sha256, cover.Length, false) };
                    write = await WriteCandidate(staged, cancellation, false).ConfigureAwait(false);
                    if (write.Outcome is not CommitOutcome.Committed)
                        return new(PortabilityResultPresentation.Import(new(write.Outcome, staged.Public, default, write.Detail), PortabilityResultPresentation.For(write)));
                    using var stream = new MemoryStream(png, writable: false);
                    await CopyCandidateBytes(stream, CandidateCoverPath(candidateId, descriptor), staged.CoverAsset!, cancellation)
                        .ConfigureAwait(false);
                    await files.At(FileStage.PortabilityCoverStaged, CandidateCoverPath(candidateId, descriptor)).ConfigureAwait(false);
                }
                // An omitted cover becomes a warning appended to the validation diagnostics rather
                // than a failure.
                if (omission is not null) diagnostics = diagnostics.Add(PortabilityResultPresentation.Diagnostic(new(
                    ImportIssue.UnsupportedCover, omission.Detail, ImportSeverity.Warning), PortabilityResultPresentation.For(omission)));
                // The Ready record replaces the staging diagnostics with the validated ones, which
                // drops the blocking MigrationIncomplete entry.
                var final = staged with { Phase = ImportCandidatePhase.Ready,
                    Diagnostics = [.. diagnostics.Select(StoredImportDiagnostic.From)] };
                write = await WriteCandidate(final, cancellation, false).ConfigureAwait(false);
                if (write.Outcome is not CommitOutcome.Committed)
                    return new(PortabilityResultPresentation.Import(new(write.Outcome, staged.Public, default, write.Detail), PortabilityResultPresentation.For(write)), omission);
                // Setting transferred hands the pins to the returned ImportSourcePins, so the
                // finally block does not dispose them.
                transferred = true;
                return new(new(CommitOutcome.Committed, final.Public, diagnostics, null), omission, new ImportSourcePins(pins));
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Known exception types map to their own import issues. Anything else, including the
            // IOException thrown for missing readiness, reports UnavailableApplicationStore. The
            // candidate is returned only once its membership was added.
            var issue = exception switch
            {
                PackageException packageFailure => packageFailure.Code,
                CvoArchiveException archiveFailure => archiveFailure.Code,
                OperationCanceledException => ImportIssue.FilesystemOperationCanceled,
                System.Text.Json.JsonException => ImportIssue.CorruptManifest,
                NotSupportedException => ImportIssue.UnsupportedManifestVersion,
                _ => ImportIssue.UnavailableApplicationStore
            };
            return new(PortabilityResultPresentation.Import(new(CommitOutcome.ImportFailed,
                indexed ? staged?.Public : null,
                [PortabilityResultPresentation.Diagnostic(new(issue, exception.Message, ImportSeverity.Blocking), ExceptionPresentation.For(exception))], exception.Message),
                ExceptionPresentation.For(exception)));
        }
        finally
        {
            // The gate is released here only if still held, since the method releases and retakes
            // it partway through.
            if (gateHeld) candidateGate.Release();
            if (!transferred) new ImportSourcePins(pins).Dispose();
        }
    }

    /// <summary>
    /// The receipt lives in the profile's own directory under a fixed file name.
    /// </summary>
    internal string Profile7MigrationReceiptPath(Guid id) =>
        Path.Combine(files.ProfileDirectory(id), "profile6-migration.json");

    public async Task<Profile7MigrationResult> LoadRegisteredProfile7ForMigrationAsync(
        Guid profileId, CancellationToken cancellation = default) =>
        await RegisteredProfile7MigrationCore(profileId, true, cancellation).ConfigureAwait(false);

    public Task<Profile7MigrationResult> LoadRegisteredProfile7ForMigrationAsync(
        Guid profileId, string expectedSourceSha256, CancellationToken cancellation = default)
    {
        // The expected digest must be exactly 64 hex characters, in either case. Anything else
        // returns SourceInvalid without reaching the shared core.
        if (expectedSourceSha256 is null || expectedSourceSha256.Length != 64 ||
            !expectedSourceSha256.All(Uri.IsHexDigit))
        {
            return Task.FromResult(new Profile7MigrationResult(
                Profile7MigrationStatus.SourceInvalid, null,
                ProfileMigrationIssue.None,
                "An exact registered source SHA-256 is required."));
        }
        return RegisteredProfile7MigrationCore(profileId, true, cancellation, expectedSourceSha256);
    }

    /// <summary>
    /// This shares the core with the load overloads but passes false where they pass true, and
    /// supplies no expected digest.
    /// </summary>
    public async Task<Profile7MigrationResult> InspectRegisteredProfile7MigrationAsync(
        Guid profileId, CancellationToken cancellation = default) =>
        await RegisteredProfile7MigrationCore(profileId, false, cancellation).ConfigureAwait(false);

}
