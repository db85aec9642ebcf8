/*
 * Captures a complete Profile7 or Profile8 profile as a copy source, and opens its cover image for
 * portability export. Capture validates the source, then holds the profile's operation semaphore
 * and afterwards the registry gate. For format 8 it requires a verified migration and snapshots
 * three receipt files. It then re-reads the durable profile to confirm it matches the captured
 * source, and collects the non-retiring owned assets it references. Retention handles and a final
 * proof are appended to the caller's held list. Cover opening turns cover health problems and file
 * exceptions into omissions instead of errors.
 */
using System.Linq;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Returns either the owned assets keyed by id or a diagnostic, never both. Handles appended to
    /// held stay there even on an early return, for the caller to dispose.
    /// </summary>
    private async Task<(Dictionary<Guid, OwnedAsset>?, ProfileCopyDiagnostic?)> CaptureCopySourceAsync(CompleteApplicationProfile source, List<IDisposable> held, CancellationToken cancellation)
    {
        // Format 8 needs Profile8 portability and format 7 needs Profile7 portability. Any other
        // version, or a source with a validation error, is rejected.
        if (!(source.FormatVersion == 8 ? Profile8PortabilityEnabled : source.FormatVersion == 7 && Profile7PortabilityEnabled) || source.ValidationError() != null)
        {
            return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.Profile7Invalid", ProfileCopyIssue.InvalidSource, "Complete Profile7 is invalid or portability is not enabled.", null, null, null, null));
        }

        SemaphoreSlim operation = ProfileOperation(source.Content.Id);
        bool registryEntered = false;
        // The per-profile semaphore is taken before the registry gate, and both are released in
        // the finally block.
        await operation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            Profile8MigrationResult? migration = null;
            Dictionary<string, byte[]>? receipts = null;
            if (source.FormatVersion == 8)
            {
                // Runs the migration reconciliation for the stored profile without holding the
                // registry gate yet; only a Current status allows the copy.
                migration = await RegisteredProfile8MigrationCore(source.Content.Id, false, cancellation, null, true).ConfigureAwait(false);
                if (migration.Status != Profile8MigrationStatus.Current)
                {
                    return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.MigrationRequired", ProfileCopyIssue.SourceChanged, "Official migration must be verified before complete8 copy: " + migration.Status.ToString(), null, null, null, null, migration.Status.ToString()));
                }

                receipts = new Dictionary<string, byte[]>();
                // Records the Profile8, Profile7 and earlier migration receipt bytes, or null for
                // any that is absent, for the copy proof.
                foreach (string path in new[] { Profile8MigrationReceiptPath(source.Content.Id), Profile7MigrationReceiptPath(source.Content.Id), MigrationReceiptPath(source.Content.Id) })
                {
                    receipts.Add(path, await MigrationOptional(path, cancellation).ConfigureAwait(false));
                }
            }

            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            registryEntered = true;
            await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
            ProfileRegistration registration = CoverOwner(source.Content.Id);
            byte[] durable = await files.ReadBytes(files.ProfilePath(source.Content.Id), cancellation).ConfigureAwait(false);
            // Rejects the copy if the durable file's hash differs from the one the migration
            // reported, meaning it changed in between.
            if (migration != null && CvoPackage.Hash(durable) != migration.DurableSha256)
            {
                return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.MigrationChanged", ProfileCopyIssue.SourceChanged, "Complete8 changed after migration reconciliation.", null, null, null, null));
            }

            CompleteApplicationProfile registered = CompleteProfilePortability.Decode(durable, source.FormatVersion, false);
            // Example: registered revision 5 against source 4 is rejected. Equal revisions must
            // also encode to identical bytes. A registered revision 3 against source 4 passes this
            // check.
            if (registered.Content.Id != source.Content.Id || registered.Content.Revision > source.Content.Revision || registered.Content.Revision == source.Content.Revision && !CompleteProfilePortability.Encode(registered, false).AsSpan().SequenceEqual(CompleteProfilePortability.Encode(source, false)))
            {
                return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.Registered7Changed", ProfileCopyIssue.SourceChanged, "Complete registered Profile7 differs from the captured source.", null, null, null, null));
            }

            Dictionary<Guid, OwnedAsset> owned = new();
            // Each asset id is checked once even when several variants share it.
            foreach (AssetReference asset in Assets(source.Content).DistinctBy(a => a.AssetId))
            {
                string? error = ReferenceError(asset, source.Content.Id);
                if (error != null)
                {
                    return (null, new ProfileCopyDiagnostic(ProfileCopyIssue.AudioUnavailable, error, asset, null, null, null));
                }

                // Retiring assets are excluded, so an asset being retired makes the copy fail as
                // unavailable.
                OwnedAsset? available = registration.Assets.FirstOrDefault(a => a.Id == asset.AssetId && !a.Retiring);
                if (available == null)
                {
                    return (null, ProfileCopyPresentation.Diagnostic("ProfileCopy.OwnedAudioUnavailable", ProfileCopyIssue.AudioUnavailable, "Required owned audio is unavailable.", asset, null, null, null));
                }

                // Each asset is retained before the proof is added, so the proof follows all
                // retention handles in held.
                held.Add(Retain(asset));
                owned.Add(available.Id, available);
            }

            held.Add(new CopyProfile7Proof(this, source, durable, owned, receipts));
            return (owned, null);
        }
        finally
        {
            if (registryEntered)
            {
                registryGate.Release();
            }

            operation.Release();
        }
    }

    /// <summary>
    /// Returns an open stream or an omission; both are null when the profile has no cover.
    /// </summary>
    public async Task<(Stream? Stream, CoverOmission? Omission)> OpenCoverForPortabilityAsync(CompleteApplicationProfile source, CancellationToken cancellation)
    {
        if (source.Cover == null) return (null, null);
        if (portabilityCoverCodec == null) return (null, PortabilityResultPresentation.Omission(new CoverOmission(CoverOmissionReason.CodecUnavailable,
        "Optional image codec unavailable.",
        null), "Portability.Export.CodecUnavailable"));
        CoverObservation observation = await ObserveCompleteCoverAsync(source, portabilityCoverCodec, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        // Missing, corrupt and unsupported covers map to matching omission reasons; any other
        // non-valid health is reported as unreadable.
        if (observation.Health != CoverHealth.Valid) return (null,
        PortabilityResultPresentation.Omission(new CoverOmission(observation.Health switch
        {
            CoverHealth.Missing => CoverOmissionReason.Missing,
            CoverHealth.Corrupt => CoverOmissionReason.Corrupt,
            CoverHealth.Unsupported => CoverOmissionReason.DecoderFailure,
            _ => CoverOmissionReason.Unreadable
        }, observation.Detail ?? observation.Diagnostic ?? observation.Health.ToString(), null), CoverResultPresentation.For(observation) ?? PresentationText.Raw(observation.Diagnostic ?? observation.Health.ToString())));
        try
        {
            // A file can still fail to open after a valid observation, so open errors are mapped
            // below.
            return (await OpenCoverReadAsync(source, cancellation).ConfigureAwait(false), null);
        }
        catch (FileNotFoundException exception)
        {
            return (null, PortabilityResultPresentation.Omission(new CoverOmission(CoverOmissionReason.Missing, exception.Message, null), NorreVio.Core.Contracts.ExceptionPresentation.For(exception)));
        }
        catch (DirectoryNotFoundException exception)
        {
            return (null, PortabilityResultPresentation.Omission(new CoverOmission(CoverOmissionReason.Missing, exception.Message, null), NorreVio.Core.Contracts.ExceptionPresentation.For(exception)));
        }
        catch (InvalidDataException exception)
        {
            return (null, PortabilityResultPresentation.Omission(new CoverOmission(CoverOmissionReason.Corrupt,
exception.Message, null), NorreVio.Core.Contracts.ExceptionPresentation.For(exception)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Other IO and access errors are reported as unreadable; remaining exception types
            // propagate.
            return (null, PortabilityResultPresentation.Omission(new CoverOmission(CoverOmissionReason.Unreadable,
exception.Message, null), NorreVio.Core.Contracts.ExceptionPresentation.For(exception)));
        }
    }
}
