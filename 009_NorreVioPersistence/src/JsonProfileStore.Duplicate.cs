/*
 * Duplicates a profile under a newly generated profile id. It copies each required owned audio
 * file and, for complete sources, the cover, checking byte length and SHA-256 at each stage.
 * Source handles collect in held and destination pins and read handles in published; both keep
 * files fixed until the finally block. After the copies, catalogPublicationGate and then
 * registryGate are taken, source ownership is checked again, and a free name is chosen. The
 * profile document is then written and verified, and the registry write with its approval callback
 * decides the outcome. If that outcome is NotCommitted the staged tree is cleaned up; if it is
 * Uncertain the tree is kept.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore,
    IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore,
    IProfile6ApplicationStore, IRestorationProfileStore,
    IProfile7ApplicationStore, IProfile7PortabilityStore,
    IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Marked Windows-only; it uses WindowsFiles directory pins and read handles. complete7 selects
    /// the complete-profile path, which also uses approveComplete7, a cover copy and a Copy7
    /// receipt. Without complete7, the document is encoded as format 5, or as format 6 when
    /// appearance is given.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task<ProfileDuplicateWrite> DuplicateCoreAsync(ProfileDocument source, ProfileAppearance? appearance,
        Func<ProfileCopyNames> currentNames, Func<ProfileDocument, bool> approvePublication,
        IProgress<ProfileCopyProgress>? progress, CancellationToken cancellation,
        CompleteApplicationProfile? complete7 = null, Func<CompleteApplicationProfile, bool>? approveComplete7 = null)
    {
        // These throw before any file or lock is taken.
        ArgumentNullException.ThrowIfNull(currentNames);
        ArgumentNullException.ThrowIfNull(approvePublication);
        // Source-side handles, released last in the finally.
        var held = new List<IDisposable>();
        // Destination pins and read handles for published copies. They are released first, in
        // reverse order, so the staged files can be cleaned.
        var published = new List<IDisposable>();
        // Every file this attempt created, with its verified hash and length, for
        // CleanupDuplicateStaging. Each temp entry is replaced by its target after the move.
        var committed = new List<(string Path, string Sha256, long Length)>();
        // Maps each source asset id to its new reference; passed to CopyDocument to build the
        // duplicate.
        var copied = new Dictionary<Guid, AssetReference>();
        var ownedCopies = new List<OwnedAsset>();
        var destination = Guid.NewGuid();
        var createdDirectory = false;
        var releaseAssets = false;
        var releaseRegistry = false;
        ProfileDocument? duplicate = null;
        byte[]? profileBytes = null;
        // Stays NotCommitted unless the registry write returns another outcome; staged cleanup
        // runs only in that state.
        var commitOutcome = CommitOutcome.NotCommitted;
        PresentationText? detail = null;
        ProfileCopyDiagnostic? failureDiagnostic = null;
        AssetReference? lastAsset = null;
        ProfileCoverReference? copiedCover = null;
        Copy7Receipt? copy7Receipt = null;
        Stream? coverStream = null;
        // Registry bytes from the refresh on the complete path, passed to the registry write as
        // expectedBytes.
        byte[]? deletedRegistryBytes = null;
        try
        {
            try
            {
                cancellation.ThrowIfCancellationRequested();
                (Dictionary<Guid, OwnedAsset>, ProfileCopyDiagnostic?) capture;
                // The legacy path captures from the document and appearance, and the complete path
                // from the complete profile. Both return the captured owned inventory keyed by
                // source asset id, or a diagnostic.
                if (complete7 is null)
                    capture = await CaptureCopyAssets(source, held, cancellation, appearance)
                        .ConfigureAwait(false);
                else
                    capture = await CaptureCopySourceAsync(complete7, held, cancellation)
                        .ConfigureAwait(false);
                var captureFailure = capture.Item2;
                if (captureFailure is not null)
                {
                    var failure = new ProfileDuplicateWrite(CommitOutcome.NotCommitted, null, captureFailure.Detail)
                    {
                        Diagnostics = ImmutableCollectionsMarshal.AsImmutableArray(new[] { captureFailure })
                    };
                    return ProfileCopyPresentation.AttachWrite(
                        failure,
                        ProfileCopyPresentation.For(captureFailure));
                }
                // An asset referenced more than once is copied once.
                var required = Assets(source).DistinctBy(a => a.AssetId).ToArray();
                // On the complete path each source asset gets its new id in advance; the legacy
                // path draws a fresh Guid per asset at copy time.
                IReadOnlyDictionary<Guid, Guid>? plannedIds = complete7 is null
                    ? null
                    : required.ToDictionary(a => a.AssetId!.Value, _ => Guid.NewGuid());
                if (complete7 is not null)
                {
                    (coverStream, var coverFailure) = await OpenCoverForPortabilityAsync(complete7, cancellation).ConfigureAwait(false);
                    if (coverFailure is not null)
                    {
                        return ProfileCopyPresentation.AttachWrite(
                            new ProfileDuplicateWrite(CommitOutcome.NotCommitted, null, coverFailure.Detail)
                            {
                                Diagnostics = ImmutableCollectionsMarshal.AsImmutableArray(new[]
                                {
                                    ProfileCopyPresentation.Diagnostic(
                                        "ProfileCopy.CoverBlocks",
                                        ProfileCopyIssue.CoverBlocksCopy,
                                        $"Configured cover prevents complete duplication: {coverFailure.Detail}",
                                        null, null, null, null,
                                        PortabilityResultPresentation.For(coverFailure))
                                })
                            },
                            PortabilityResultPresentation.For(coverFailure));
                    }
                    // The cover stream joins held, so it is released with the source handles.
                    if (coverStream is not null) held.Add(coverStream);
                    if (complete7.Cover is not null)
                    {
                        var copiedId = Guid.NewGuid();
                        // The copied cover gets a new id, a path of images/<id>.png with the id in
                        // N format (32 hex digits, no hyphens), and revision 1.
                        copiedCover = complete7.Cover with
                        {
                            AssetId = copiedId,
                            Path = $"images/{copiedId:N}.png",
                            Revision = 1
                        };
                    }
                    // Written before the destination directory exists, the receipt records the
                    // destination, the source id, the hash of the encoded source, the captured
                    // assets and the copied cover. The prepared profile stays null until encoding.
                    copy7Receipt = new Copy7Receipt(
                        1, destination, source.Id, CvoPackage.Hash(CompleteProfilePortability.Encode(complete7)),
                        required.Select(asset => capture.Item1[asset.AssetId!.Value]).ToArray(), copiedCover, null!);
                    await WriteCopy7Receipt(copy7Receipt, null, cancellation).ConfigureAwait(false);
                }
                progress?.Report(ProfileOperationProgressPresentation.Copy(
                    "Portability.Progress.Preparing", "Preparing owned copy", 0, required.Length));
                // createdDirectory is set only after creation returns, so cleanup runs only for a
                // directory this call created.
                await files.CreateProfileDirectory(destination).ConfigureAwait(false);
                createdDirectory = true;

                foreach (var asset in required)
                {
                    // Kept for diagnostics, then reset to null after the loop so later failures
                    // are not blamed on an asset.
                    lastAsset = asset;
                    cancellation.ThrowIfCancellationRequested();
                    var owned = capture.Item1[asset.AssetId!.Value];
                    var source_stream = OpenRead(asset);
                    held.Add(source_stream);
                    var publishedId = plannedIds?.GetValueOrDefault(owned.Id) ?? Guid.NewGuid();
                    var target = Path.Combine(files.ProfileDirectory(destination), "audio",
                        ManagedAudioPath.FileName(publishedId, OwnedAudio.AudioFormat(owned)));
                    files.CheckPath(target);
                    // Pinned with requireHardLinkFree true while the audio directory is created;
                    // the later publish pin passes false.
                    using (new WindowsFiles.DirectoryPins(target, true))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    }
                    // A unique temp name next to the target. FileMode.CreateNew makes an existing
                    // file fail instead of being overwritten.
                    var temp = $"{target}.{Guid.NewGuid():N}.tmp";
                    await files.At(FileStage.BeforeAssetCopy, target).ConfigureAwait(false);
                    files.CheckPath(temp);
                    var wrote = false;
                    var identified = false;
                    try
                    {
                        using (new WindowsFiles.DirectoryPins(temp, false))
                        {
                            await using (var staged = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                       ExportPresentationBudget, FileOptions.Asynchronous))
                            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                            {
                                // wrote marks that the temp file exists, and identified that its
                                // hash is known. Together they decide whether the catch reports an
                                // unidentified temp file.
                                wrote = true;
                                var buffer = new byte[ExportPresentationBudget];
                                long copiedBytes = 0;
                                int chunk;
                                while ((chunk = await source_stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                                {
                                    await staged.WriteAsync(buffer.AsMemory(0, chunk), cancellation).ConfigureAwait(false);
                                    hash.AppendData(buffer, 0, chunk);
                                    // checked turns an overflow of the byte count into
                                    // OverflowException.
                                    copiedBytes = checked(copiedBytes + chunk);
                                    await files.At(FileStage.AssetChunkWritten, target).ConfigureAwait(false);
                                }
                                await files.At(FileStage.BeforeFlush, target).ConfigureAwait(false);
                                // The stream is flushed through to disk before its hash is
                                // recorded as the temp file's identity.
                                staged.Flush(true);
                                var stagedSha = Convert.ToHexString(hash.GetHashAndReset());
                                // Recorded before the integrity check, so cleanup knows this temp
                                // file's exact bytes even if the check throws.
                                committed.Add((temp, stagedSha, copiedBytes));
                                identified = true;
                                // The copy must match the registered inventory in bytes copied,
                                // source stream length and SHA-256. For example, a registered
                                // asset of 1,000 bytes that reads as 999 bytes fails.
                                if (copiedBytes != owned.Length || source_stream.Length != owned.Length ||
                                    stagedSha != owned.Sha256)
                                    throw Failure(ProfileCopyIssue.AssetIntegrity,
                                        PresentationText.Text(
                                            "ProfileCopy.RequiredAssetIntegrity",
                                            $"Required owned audio differs from its registered SHA256 or byte length: {asset.Path}",
                                            asset.Path),
                                        asset);
                            }
                            await files.At(FileStage.BeforeAssetPublish, target).ConfigureAwait(false);
                            cancellation.ThrowIfCancellationRequested();
                            files.CheckPath(temp);
                            files.CheckPath(target);
                            using (new WindowsFiles.DirectoryPins(target, requireHardLinkFree: false))
                            {
                                // File.Move without overwrite throws if the target already exists.
                                File.Move(temp, target);
                                committed.RemoveAt(committed.Count - 1);
                                committed.Add((target, owned.Sha256, owned.Length));
                                // The published file is pinned and held open, then hashed again
                                // from disk to prove that the move produced the registered bytes.
                                published.Add(new WindowsFiles.DirectoryPins(target, requireHardLinkFree: false));
                                var published_stream = WindowsFiles.OpenRead(target);
                                published.Add(published_stream);
                                if (published_stream.Length != owned.Length ||
                                    Convert.ToHexString(await SHA256.HashDataAsync(published_stream, cancellation)
                                        .ConfigureAwait(false)) != owned.Sha256)
                                    throw Failure(ProfileCopyIssue.StagedProfileChanged,
                                        PresentationText.Text(
                                            "ProfileCopy.StagedAssetChanged",
                                            $"Staged owned audio changed before registration: {target}",
                                            target),
                                        asset);

                                // The new reference points at the destination owner and the new
                                // asset id, at revision 1.
                                copied.Add(owned.Id, new AssetReference(AssetPath(publishedId, OwnedAudio.AudioFormat(owned)), 1)
                                {
                                    OwnerProfileId = destination,
                                    AssetId = publishedId
                                });
                                // The copy's inventory entry is not Retiring and keeps the source
                                // hash, length and format.
                                ownedCopies.Add(new OwnedAsset(publishedId, owned.Sha256, owned.Length, false, owned.Format));
                                progress?.Report(ProfileOperationProgressPresentation.Copy(
                                    "Portability.Progress.CopyingAudio", "Copying required audio",
                                    ownedCopies.Count, required.Length));
                            }
                        }
                    }
                    catch
                    {
                        // A temp file that was created but never hashed is not in committed. It is
                        // reported and kept rather than cleaned.
                        if (wrote && !identified)
                        {
                            var retained = $"Incomplete attempt-owned audio retained; complete byte identity was not established: {temp}";
                            detail = ProfileCopyPresentation.JoinDetail(detail,
                                PresentationText.Text("ProfileCopy.IncompleteAudioRetained", retained, temp));
                            Diagnose(retained);
                        }
                        throw;
                    }
                }
                lastAsset = null;

                // The cover is copied from the held cover stream, reopened and hashed again like
                // the audio, and then added to the inventory.
                if (copiedCover is not null)
                {
                    var cover_path = CoverPath(destination, copiedCover);
                    var owned_cover = new OwnedAsset(copiedCover.AssetId, copiedCover.Sha256, copiedCover.Length, false);
                    await CopyCandidateBytes(coverStream!, cover_path, owned_cover, cancellation).ConfigureAwait(false);
                    committed.Add((cover_path, copiedCover.Sha256, copiedCover.Length));
                    published.Add(new WindowsFiles.DirectoryPins(cover_path, false));
                    var published_cover = WindowsFiles.OpenRead(cover_path);
                    published.Add(published_cover);
                    if (published_cover.Length != copiedCover.Length ||
                        Convert.ToHexString(await SHA256.HashDataAsync(published_cover, cancellation).ConfigureAwait(false)) != copiedCover.Sha256)
                        throw Failure(ProfileCopyIssue.CoverBlocksCopy,
                            PresentationText.Text("ProfileCopy.CopiedCoverChanged",
                                "Copied cover differs from its exact owned bytes."),
                            null);
                    ownedCopies.Add(owned_cover);
                }
                // The gates are taken in this order, and each flag is set right after its gate is
                // acquired, so the finally releases only what is held.
                await catalogPublicationGate.WaitAsync(cancellation).ConfigureAwait(false);
                releaseAssets = true;
                await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
                releaseRegistry = true;
                if (complete7 is not null)
                    deletedRegistryBytes = await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
                // A recorded registry error stops the work before any registration.
                if (registryError is not null) throw new IOException(registryError);
                // Fails when the source is no longer registered as Active. It also fails when any
                // captured asset has no registered asset that matches it in id, SHA-256, length
                // and format together.
                if (!registry.TryGetValue(source.Id, out var currentRegistration) ||
                    currentRegistration.State != RegistrationState.Active ||
                    capture.Item1.Any(owned => currentRegistration.Assets.All(asset => asset.Id != owned.Key || asset.Sha256 != owned.Value.Sha256 || asset.Length != owned.Value.Length || asset.Format != owned.Value.Format)))
                    throw Failure(ProfileCopyIssue.SourceOwnershipChanged,
                        PresentationText.Text("ProfileCopy.SourceOwnershipChanged",
                            "Captured source ownership changed before duplicate registration."),
                        null);
                var before = currentNames();
                // The names already in use are compared case-insensitively. They are the names the
                // caller reserves, plus each active profile's effective name from the caller, or
                // else its committed catalog name. A blank name stops the copy, because then no
                // name can be shown to be free.
                var already_used = new HashSet<string>(before.ReservedNames, StringComparer.OrdinalIgnoreCase);
                foreach (var existing in registry.Values.Where(p => p.State == RegistrationState.Active))
                {
                    if (before.EffectiveNames.TryGetValue(existing.Id, out var accepted_name))
                    {
                        if (string.IsNullOrWhiteSpace(accepted_name))
                            throw new IOException($"Accepted catalog name is unavailable: {existing.Id}")
                                .Attach(PresentationText.Text(
                                    "ProfileCopy.AcceptedNameUnavailable",
                                    $"Accepted catalog name is unavailable: {existing.Id}", existing.Id.ToString()));
                        already_used.Add(accepted_name);
                        continue;
                    }
                    var committed_profile = await ReadPortabilityCatalogProfile(existing.Id, cancellation).ConfigureAwait(false);
                    if (committed_profile.Id != existing.Id || string.IsNullOrWhiteSpace(committed_profile.Name)) throw new IOException($"Cannot establish a free duplicate name while an official catalog name is unavailable: {existing.Id}.")
                        .Attach(PresentationText.Text(
                            "ProfileCopy.CatalogNameUnavailable",
                            $"Cannot establish a free duplicate name while an official catalog name is unavailable: {existing.Id}.",
                            existing.Id.ToString()));
                    already_used.Add(committed_profile.Name);
                }
                // Takes the first unused suffix. For a source named "Bass" with "Bass - Copia 1"
                // taken, the result is "Bass - Copia 2". checked guards the counter.
                long copy = 1;
                string name;
                do { name = $"{source.Name} - Copia {checked(copy++)}"; } while (already_used.Contains(name));
                duplicate = CopyDocument(source, destination, name, copied);
                // The encoding follows the path: the complete profile with the copied cover,
                // otherwise format 5 without appearance or format 6 with it. The version passed to
                // the write matches this choice.
                profileBytes = complete7 is not null
                    ? CompleteProfilePortability.Encode(complete7.WithCover(duplicate, copiedCover))
                    : appearance is null
                        ? Profile6Portability.EncodeV5(duplicate)
                        : Profile6Portability.EncodeV6(new Profile6Document(duplicate, appearance));
                if (copy7Receipt is not null)
                {
                    // The previous receipt bytes are serialized before PreparedProfile is filled
                    // in, and both are passed to the rewrite.
                    var receiptBytes = JsonSerializer.SerializeToUtf8Bytes(copy7Receipt, CvoPackage.Json);
                    copy7Receipt = copy7Receipt with { PreparedProfile = Convert.ToBase64String(profileBytes) };
                    await WriteCopy7Receipt(copy7Receipt, receiptBytes, cancellation).ConfigureAwait(false);
                }
                progress?.Report(ProfileOperationProgressPresentation.Copy(
                    "Portability.Progress.Publishing", "Publishing complete Profile", required.Length, required.Length));
                var committedProfile = await files.Write(files.ProfilePath(destination),
                    complete7?.FormatVersion ?? (appearance is null ? 5 : 6),
                    _ => false, () => profileBytes, cancellation).ConfigureAwait(false);
                detail = ProfileCopyPresentation.JoinDetail(detail, ProfileCopyPresentation.RawDetail(committedProfile.Detail));
                if (committedProfile.Outcome != CommitOutcome.Committed)
                    throw new IOException($"Complete duplicate configuration did not commit: {committedProfile.Outcome}. {committedProfile.Detail}")
                        .Attach(PresentationText.Text(
                            "ProfileCopy.ConfigurationNotCommitted",
                            $"Complete duplicate configuration did not commit: {committedProfile.Outcome}. {committedProfile.Detail}",
                            committedProfile.Outcome.ToString(), committedProfile.Detail));

                // The written profile is pinned, held open and hashed again; a different length or
                // hash fails before registration.
                var staged_profile = files.ProfilePath(destination);
                files.CheckPath(staged_profile);
                published.Add(new WindowsFiles.DirectoryPins(staged_profile, false));
                var staged_profile_stream = WindowsFiles.OpenRead(staged_profile);
                published.Add(staged_profile_stream);
                var staged_profile_bytes = await SHA256.HashDataAsync(staged_profile_stream, cancellation).ConfigureAwait(false);
                if (staged_profile_stream.Length != profileBytes.Length ||
                    !SHA256.HashData(profileBytes).AsSpan().SequenceEqual(staged_profile_bytes))
                    throw Failure(ProfileCopyIssue.StagedProfileChanged,
                        PresentationText.Text(
                            "ProfileCopy.StagedProfileChanged",
                            $"Staged Profile configuration changed before registration: {staged_profile}",
                            staged_profile),
                        null);

                cancellation.ThrowIfCancellationRequested();
                // The new registration is Active and owns exactly the copies made here.
                var registrations = new Dictionary<Guid, ProfileRegistration>(registry)
                {
                    [destination] = new(destination, RegistrationState.Active, ownedCopies.ToArray())
                };
                progress?.Report(ProfileOperationProgressPresentation.Copy(
                    "Portability.Progress.Registering", "Registering owned copy", required.Length, required.Length));
                // WriteRegistry receives an approval callback. On the legacy path it requires the
                // copy proof and the caller's approvePublication. On the complete path it requires
                // the single CopyProfile7Proof in held (Single throws otherwise) and
                // approveComplete7.
                var registryWrite = await WriteRegistry(registrations, cancellation,
                        approvePublication: () => complete7 is null
                            ? CopyProfileCurrent(held) && approvePublication(duplicate!)
                            : held.OfType<CopyProfile7Proof>().Single().Approve(copiedCover is not null, false) && approveComplete7!(complete7.WithCover(duplicate!, copiedCover!)),
                        expectedBytes: deletedRegistryBytes)
                    .ConfigureAwait(false);
                commitOutcome = registryWrite.Outcome;
                // On commit, the receipt file is deleted only if it still holds exactly the last
                // bytes written.
                if (commitOutcome == CommitOutcome.Committed && copy7Receipt is not null)
                {
                    var finalReceipt = JsonSerializer.SerializeToUtf8Bytes(copy7Receipt, CvoPackage.Json);
                    await files.DeleteVerified(Copy7ReceiptPath(destination),
                        input => DocumentFiles.EqualBytes(input, finalReceipt), true).ConfigureAwait(false);
                }
                detail = ProfileCopyPresentation.JoinDetail(detail, ProfileCopyPresentation.RawDetail(registryWrite.Detail));
                // A diagnostic already set by Failure is kept.
                if (commitOutcome != CommitOutcome.Committed && failureDiagnostic is null)
                    failureDiagnostic = registryWrite.Detail is null
                        ? ProfileCopyPresentation.Diagnostic(
                            "ProfileCopy.RegistrationNotCommitted",
                            ProfileCopyIssue.RegistrationNotCommitted,
                            "Duplicate registration did not commit.")
                        : new ProfileCopyDiagnostic(ProfileCopyIssue.RegistrationNotCommitted, registryWrite.Detail);
                // An Uncertain outcome is not NotCommitted, so the finally keeps the tree; the
                // detail names its directory.
                if (commitOutcome == CommitOutcome.Uncertain)
                {
                    var uncertainDetail = $"Duplicate registry publication is uncertain; exact complete owned tree retained for review: {files.ProfileDirectory(destination)}";
                    detail = ProfileCopyPresentation.JoinDetail(detail,
                        PresentationText.Text(
                            "ProfileCopy.UncertainTreeRetained",
                            uncertainDetail,
                            files.ProfileDirectory(destination)));
                    Diagnose(uncertainDetail);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation replaces any earlier diagnostic and names the asset being copied,
                // if there is one.
                failureDiagnostic = ProfileCopyPresentation.Diagnostic(
                    "ProfileCopy.RegistrationCancelled",
                    ProfileCopyIssue.CaptureCancelled,
                    "Profile duplication cancelled before registration.",
                    lastAsset);
                detail = ProfileCopyPresentation.JoinDetail(detail,
                    ProfileCopyPresentation.For(failureDiagnostic));
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // Keeps a diagnostic already set by Failure. Otherwise the issue is
                // RegistrationNotCommitted when no asset is current, MissingAsset for a missing
                // file or directory, and AssetUnreadable for anything else.
                failureDiagnostic ??= ProfileCopyPresentation.Attach(
                    new ProfileCopyDiagnostic(
                            lastAsset is null ? ProfileCopyIssue.RegistrationNotCommitted :
                            failure is FileNotFoundException or DirectoryNotFoundException ?
                                ProfileCopyIssue.MissingAsset : ProfileCopyIssue.AssetUnreadable,
                            failure.Message, lastAsset),
                        ExceptionPresentation.For(failure));
                detail = ProfileCopyPresentation.JoinDetail(detail,
                    ExceptionPresentation.For(failure));
            }
        }
        finally
        {
            // Destination handles are released before cleanup so the staged files can be removed.
            foreach (var handle in published.AsEnumerable().Reverse())
                handle.Dispose();
            // Cleanup works from the committed list and the prepared profile bytes, and its result
            // is added to the detail.
            if (commitOutcome == CommitOutcome.NotCommitted && createdDirectory)
            {
                var cleanup = await CleanupDuplicateStaging(destination, committed, profileBytes).ConfigureAwait(false);
                detail = ProfileCopyPresentation.JoinDetail(detail, cleanup);
            }
            // Gates are released in the reverse order of acquisition, and then the source handles.
            if (releaseRegistry) registryGate.Release();
            if (releaseAssets) catalogPublicationGate.Release();
            foreach (var handle in held) handle.Dispose();
        }

        // The duplicate document is returned only on commit, and DestinationProfileId only on the
        // complete path. Profile6 is filled only on the legacy path with appearance; Profile7 and
        // Profile8 follow the matching variant of the complete source.
        var result = new ProfileDuplicateWrite(
            commitOutcome,
            commitOutcome == CommitOutcome.Committed ? duplicate : null,
            detail?.Canonical)
        {
            DestinationProfileId = copy7Receipt is null ? null : destination,
            Diagnostics = failureDiagnostic is null
                ? ImmutableArray<ProfileCopyDiagnostic>.Empty
                : ImmutableCollectionsMarshal.AsImmutableArray(new[] { failureDiagnostic }),
            Profile6 = commitOutcome == CommitOutcome.Committed && appearance is not null && complete7 is null
                ? new Profile6Document(duplicate!, appearance)
                : null,
            Profile7 = commitOutcome == CommitOutcome.Committed && complete7?.Profile7 is not null
                ? new Profile7Document(duplicate!, complete7.Appearance, copiedCover)
                : null,
            Profile8 = commitOutcome == CommitOutcome.Committed && complete7?.Profile8 is not null
                ? new Profile8Document(duplicate!, complete7.Appearance, copiedCover, complete7.Behavior)
                : null
        };
        return ProfileCopyPresentation.AttachWrite(result, detail);

        // Records the diagnostic and returns the exception for the caller to throw. Because the
        // catch uses ??=, this more specific diagnostic is kept.
        Exception Failure(ProfileCopyIssue issue, PresentationText text, AssetReference? asset)
        {
            failureDiagnostic = ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(issue, text.Canonical, asset), text);
            return new IOException(text.Canonical).Attach(text);
        }
    }

}
