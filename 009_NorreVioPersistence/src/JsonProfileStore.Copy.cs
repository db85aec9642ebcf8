/*
 * Checks a profile chosen for copying against its registered version, duplicates profiles and
 * handles the files a copy leaves behind. CaptureCopyAssets runs under a per-profile semaphore and
 * then the registry gate. It compares the stored bytes, revision and registration with the
 * requested source and returns the owned inventory entry for each referenced asset.
 * ValidateCopySourceCoreAsync then rehashes every asset file against that inventory. The duplicate
 * entry points hand off to DuplicateCoreAsync. CleanupDuplicateStaging deletes staged files only
 * while each still has its recorded length and hash, and the promotion helpers name attempt
 * directories and compare origin records byte for byte.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Persistence;

namespace NorreVio.Persistence;

/// <summary>Copy-time immutable proof, publication cleanup, and duplicate orchestration.</summary>
public sealed partial class JsonProfileStore
{
    /// <summary>
    /// Produces one diagnostic when the capture fails, or else one diagnostic per asset whose file
    /// is missing, unreadable or changed; when every asset matches, the issue list is empty.
    /// </summary>
    private async Task<ProfileCopySourceValidation> ValidateCopySourceCoreAsync(
        ProfileDocument source, ProfileAppearance? appearance, CancellationToken cancellation)
    {
        // Collects the proof and the per-asset retains made during capture, so they stay alive
        // through hashing; the finally block disposes them even when capture stopped partway.
        var held = new List<IDisposable>();
        try
        {
            var capture = await CaptureCopyAssets(source, held, cancellation, appearance).ConfigureAwait(false);
            // When the capture fails, its single diagnostic is returned and no file is hashed.
            if (capture.Item2 != null) return new([capture.Item2]);
            ImmutableArray<ProfileCopyDiagnostic>.Builder issues = ImmutableArray.CreateBuilder<ProfileCopyDiagnostic>();
            // DistinctBy AssetId hashes each file once, even when several slots or page actions
            // refer to it.
            foreach (AssetReference asset in Assets(source).DistinctBy(a => a.AssetId))
            {
                try
                {
                    using Stream input = OpenRead(asset);
                    OwnedAsset owned = capture.Item1![asset.AssetId!.Value];
                    // Convert.ToHexString yields uppercase hex, and the comparison below is
                    // ordinal, so a registered Sha256 matches only if it is stored in that same
                    // form.
                    string hash = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false));
                    // A length mismatch or a hash mismatch each produce the same single
                    // AssetIntegrity issue for that asset.
                    if (input.Length != owned.Length || hash != owned.Sha256)
                        issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.AssetIntegrity",
                            ProfileCopyIssue.AssetIntegrity,
                            "Owned audio differs from its registered SHA256 or byte length.", asset));
                }
                catch (OperationCanceledException) { throw; }
                catch (FileNotFoundException exception) { issues.Add(ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(ProfileCopyIssue.AssetMissing, exception.Message, asset), ExceptionPresentation.For(exception))); }
                catch (DirectoryNotFoundException exception) { issues.Add(ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(ProfileCopyIssue.AssetMissing, exception.Message, asset), ExceptionPresentation.For(exception))); }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // Per-asset failures are recorded rather than thrown, so one unreadable file
                    // does not stop the remaining assets from being checked.
                    issues.Add(ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(ProfileCopyIssue.AssetInaccessible, exception.Message, asset), ExceptionPresentation.For(exception)));
                }
            }
            return new ProfileCopySourceValidation(issues.ToImmutable());
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the lock waits or the hashing is returned as a Cancelled
            // diagnostic instead of being thrown to the caller.
            return new([ProfileCopyPresentation.Diagnostic("ProfileCopy.SourceValidationCancelled", ProfileCopyIssue.Cancelled, "Complete-copy source validation cancelled.")]);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any other failure, such as a failed profile read or decode during capture, is
            // reported as RecoveryBlocked.
            return new([ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(ProfileCopyIssue.RecoveryBlocked, exception.Message), ExceptionPresentation.For(exception))]);
        }
        finally
        {
            foreach (IDisposable item in held) item.Dispose();
        }
    }
    /// <summary>
    /// Returns either the asset map or a diagnostic, never both; a null appearance selects the
    /// Profile5 path and a non-null one selects Profile6. The locks are released before returning,
    /// but the proof and retains added to held outlive them.
    /// </summary>
    private async Task<(Dictionary<Guid, OwnedAsset>?, ProfileCopyDiagnostic?)> CaptureCopyAssets(
        ProfileDocument source, List<IDisposable> held, CancellationToken cancellation, ProfileAppearance? appearance = null)
    {
        // The Profile6 checks run before any lock is taken.
        if (appearance != null && (!Profile6PortabilityEnabled
            || Profile6Validation.Error(new Profile6Document(source, appearance)) != null))
            return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.Profile6Invalid", ProfileCopyIssue.SourceInvalid, "Complete Profile6 is invalid or successor portability is not enabled."));
        string? error = ConfigurationValidation.Error(source, ApplicationSettings.Empty);
        if (error != null)
            return (null, new ProfileCopyDiagnostic(ProfileCopyIssue.SourceInvalid, error));
        // The per-profile semaphore is always taken before the registry gate, and both are
        // released in the reverse order in the finally block.
        SemaphoreSlim order = ProfileOperation(source.Id);
        await order.WaitAsync(cancellation).ConfigureAwait(false);
        // This flag keeps the finally block from releasing the registry gate when its wait was
        // cancelled before acquiring it.
        bool registryAcquired = false;
        try
        {
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            registryAcquired = true;
            string? registryFailure = await InitializeRegistry(cancellation).ConfigureAwait(false);
            if (registryFailure != null) return (null, new ProfileCopyDiagnostic(ProfileCopyIssue.RecoveryBlocked, registryFailure));
            byte[] original = await files.ReadBytes(files.ProfilePath(source.Id), cancellation).ConfigureAwait(false);
            ProfileFormatVersion expected = appearance == null ? ProfileFormatVersion.Profile5 : ProfileFormatVersion.Profile6;
            // The stored format must equal the requested version, so a stored Profile6 cannot be
            // copied as Profile5 content only.
            if (ProfileCodecs.Identify(original) != expected)
                return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.Representation", ProfileCopyIssue.SourceInvalid,
                    "Complete-copy source representation must match the explicit Profile version; a Content-only downgrade is forbidden."));
            ProfileDocument current = appearance == null ? Profile5Codec.Decode(original) : Profile6Codec.Decode(original).Content;
            // Only a newer registered revision is rejected. With a source at revision 3, a stored
            // revision 4 fails here, while a stored 3 passes on to the content check.
            if (current.Id != source.Id || current.Revision > source.Revision)
                return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.RegisteredChanged", ProfileCopyIssue.RegisteredChanged, "Registered source identity or revision has changed."));
            byte[] requested = appearance == null ? Profile5Codec.Encode(source) : Profile6Codec.Encode(new Profile6Document(source, appearance));
            // Re-encoding the decoded Profile6 compares canonical encodings rather than raw file
            // bytes with a fresh encoding.
            byte[] registered = appearance == null ? Profile5Codec.Encode(current) : Profile6Codec.Encode(Profile6Codec.Decode(original));
            // Byte-level comparison happens for both versions at equal revision, where it catches
            // differences in content or appearance that did not raise the revision.
            if (current.Revision == source.Revision && !registered.AsSpan().SequenceEqual(requested))
                return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.RegisteredContentChanged", ProfileCopyIssue.RegisteredChanged,
                    "Equal-revision registered content or appearance differs from the captured source."));
            // The proof keeps the stored bytes, the requested encoding and the portability
            // receipt, and the caller disposes it along with the retains.
            byte[] proofBytes = await RequirePortabilityReceipt(source.Id, original, cancellation).ConfigureAwait(false);
            held.Add(new CopyProfileProof(this, source.Id, original, requested, proofBytes));
            // The lifetime gate guards the registry lookup and the inventory reads, so the
            // registration cannot change while assets are matched.
            lock (lifetimeGate)
            {
                if (!registry.TryGetValue(source.Id, out ProfileRegistration? registration) || registration.State != RegistrationState.Active)
                    return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.RegistrationRequired", ProfileCopyIssue.RegistrationMissing, "Complete-copy source must be an active officially registered Profile."));
                Dictionary<Guid, OwnedAsset> assets = [];
                // If a later asset fails here, the retains already added remain in held and are
                // disposed by the caller.
                foreach (AssetReference asset in Assets(source).Distinct())
                {
                    string? refError = ReferenceError(asset, source.Id);
                    if (refError != null)
                        return (null, new ProfileCopyDiagnostic(ProfileCopyIssue.AssetReferenceInvalid, refError, asset));
                    // Each referenced asset must appear in the registration's own owned inventory,
                    // matched by id.
                    OwnedAsset? owned = registration.Assets.FirstOrDefault(a => a.Id == asset.AssetId);
                    if (owned == null)
                        return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.InventoryMissing", ProfileCopyIssue.AssetReferenceInvalid,
                            "Required audio is absent from the source's explicit owned inventory.", asset));
                    held.Add(Retain(asset));
                    assets[owned.Id] = owned;
                }
                return (assets, null);
            }
        }
        finally
        {
            if (registryAcquired) registryGate.Release();
            order.Release();
        }
    }
    /// <summary>Creates an exclusively new unregistered profile from a complete proven source and reference-only settings.</summary>
    public Task<ProfileDuplicateWrite> DuplicateAsync(
        ProfileDocument source, Func<ProfileCopyNames> currentNames, Func<ProfileDocument, bool> approvePublication,
        IProgress<ProfileCopyProgress>? progress = null, CancellationToken cancellation = default)
        => DuplicateCoreAsync(source, null, currentNames, approvePublication, progress, cancellation);
    /// <summary>Duplicates a validated Profile6 through the selected draft portability barrier.</summary>
    public Task<ProfileDuplicateWrite> DuplicateAsync(
        Profile6Document source, Func<ProfileCopyNames> currentNames,
        Func<Profile6Document, bool> approvePublication,
        IProgress<ProfileCopyProgress>? progress = null, CancellationToken cancellation = default)
    {
        // When portability is disabled, a rolled-back result is returned without starting any copy
        // work.
        if (!Profile6PortabilityEnabled)
            return Task.FromResult(ProfileCopyPresentation.AttachWrite(new ProfileDuplicateWrite(
                CommitOutcome.RolledBack, null, "Profile6 portability composition is not enabled."),
                PresentationText.Text("ProfileCopy.Profile6Disabled",
                    "Profile6 portability composition is not enabled.")));
        // The appearance is passed through, and the approval callback rewraps each target with the
        // source's original appearance.
        return DuplicateCoreAsync(source.Content, source.Appearance, currentNames, target => approvePublication(
            new Profile6Document(target, source.Appearance)), progress, cancellation);
    }

    /// <summary>
    /// Builds the copy with a new id, revision 1 and the given name, and remaps every variant asset
    /// of the pages' and independent slots through the map keyed by the old asset id. A
    /// referenced id missing from the map throws KeyNotFoundException.
    /// </summary>
    private static ProfileDocument CopyDocument(
        ProfileDocument source, Guid id, string name, Dictionary<Guid, AssetReference> assets)
    {
        return source with
        {
            Id = id,
            Revision = 1,
            Name = name,
            Pages = source.Pages.Select(page => page with
            {
                Slots = page.Slots.Select(slot => CopySlot(slot, assets)).ToImmutableArray(),
            }).ToImmutableArray(),
            IndependentSlots = source.IndependentSlots.Select(slot => slot with { Slot = CopySlot(slot.Slot, assets) }).ToImmutableArray()
        };
    }
    private static SlotDocument CopySlot(SlotDocument slot, Dictionary<Guid, AssetReference> assets) =>
        slot with { Variants = slot.Variants.Select(v => v with { Asset = assets[v.Asset.AssetId!.Value] }).ToImmutableArray() };
    /// <summary>
    /// Deletes the profile file and then each staged file, but only after confirming its recorded
    /// length and hash; a mismatch throws, which stops the remaining deletions. Directory removal
    /// failures are collected into the returned detail instead of being thrown.
    /// </summary>
    private async Task<PresentationText?> CleanupDuplicateStaging(
        Guid id, List<(string Path, string Sha256, long Length)> staged, byte[]? profileBytes)
    {
        PresentationText? detail = null;
        Task Verified(string file, string expected, long length) => files.InvokeAsync(async () =>
        {
            // The length is checked first, so the whole file is read and hashed only when its size
            // still matches.
            if (new FileInfo(file).Length != length
                || Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(file).ConfigureAwait(false))) != expected)
                throw ExceptionPresentation.Attach<InvalidDataException>(new InvalidDataException(
                    "Duplicate removal changed before cleanup: " + file),
                    PresentationText.Text("ProfileCopy.CleanupChanged", "Duplicate removal changed before cleanup: " + file));
            File.Delete(file);
        });
        // When profileBytes is null, the profile file is left untouched.
        if (profileBytes != null)
            await Verified(files.ProfilePath(id), Convert.ToHexString(
                SHA256.HashData(profileBytes)), profileBytes.Length).ConfigureAwait(false);
        foreach (var file in staged) await Verified(file.Path, file.Sha256, file.Length).ConfigureAwait(false);
        // The audio subdirectory is tried first, because the profile directory can be removed only
        // once it is empty.
        foreach (string directory in new[] { Path.Combine(files.ProfileDirectory(id), "audio"), files.ProfileDirectory(id) })
        {
            try { files.CheckPath(directory); WindowsFiles.RemoveEmptyDirectory(directory); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                detail = ProfileCopyPresentation.JoinDetail(detail, PresentationText.Text(
                    "ProfileCopy.DirectoryRetained", "Unregistered staging directory retained; unknown or remaining children are protected: " + directory + ". " + exception.Message,
                    directory, ExceptionPresentation.For(exception)));
            }
        }
        // The joined detail is both logged through Diagnose and returned, so the caller can show
        // which directories were kept.
        if (detail != null) Diagnose(detail.Canonical);
        return detail;
    }

    /// <summary>
    /// Appends the attempt Guid in "N" format (32 hex digits, no hyphens); a candidate without an
    /// attempt throws IOException.
    /// </summary>
    private string PromotionDirectory(StoredImportCandidate candidate)
        => Path.Combine(CandidateDirectory(candidate.Id), "promotion-"
            + (candidate.PromotionAttempt ?? throw ExceptionPresentation.Attach<IOException>(new IOException(
                "Missing promotion attempt identity."),
                PresentationText.Text("Portability.Import.MissingAttempt", "Missing promotion attempt identity."))).ToString("N"));

    /// <summary>
    /// Uses the same serializer options every time, so the same candidate yields the same bytes,
    /// which the byte comparison in HasPromotionOrigin depends on.
    /// </summary>
    private static byte[] PromotionOrigin(StoredImportCandidate candidate)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = 1,
            candidate = candidate.Id,
            source = candidate.Document.Id,
            candidate.PromotionAttempt,
            packageSha256 = CvoPackage.Hash(candidate.PreparedBytes)
        }, CvoPackage.Json);

    private async Task<bool> HasPromotionOrigin(StoredImportCandidate candidate, string directory,
        CancellationToken cancellation)
    {
        string origin = Path.Combine(directory, "import-origin.json");
        try
        {
            // Returns true only for an exact byte match; a missing file or directory returns
            // false, and any other read failure propagates.
            return (await files.ReadBytes(origin, cancellation).ConfigureAwait(false))
                .AsSpan().SequenceEqual(PromotionOrigin(candidate));
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
}
