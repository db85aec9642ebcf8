/*
 * Lists pending import candidates and works out whether a candidate or a registered profile owns a
 * given audio asset. Discovery takes the candidate gate and then the registry gate. It checks each
 * loaded candidate against the registry and upgrades older candidate formats when portability
 * composition allows. It then schedules cleanup for retired candidates before it returns the
 * visible set. Most problems become warning diagnostics in the catalog rather than exceptions.
 * Candidate state in importCandidates and candidateIds is shared with the other partial files, and
 * this file changes importCandidates under lifetimeGate.
 */
using System.Buffers;
using System.Text.Json;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore,
    IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore,
    IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore,
    IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore,
    IProfile8PortabilityStore
{
    /// <summary>
    /// Holds candidateGate for the whole call and registryGate only for the reconciliation pass,
    /// always in that order. The returned catalog holds only candidates that are listed in
    /// candidateIds, were not marked unavailable and have not reached ProfileCommitted.
    /// </summary>
    public async Task<ImportCandidateCatalog> DiscoverImportCandidatesAsync(CancellationToken cancellation = default)
    {
        await candidateGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await InitializeCandidates(cancellation).ConfigureAwait(false);
            // Copies the load diagnostics gathered by InitializeCandidates into an immutable
            // array, so the warnings added below never change the shared list.
            var issues = candidateLoadDiagnostics.ToImmutableArray();
            // Candidates whose authority could not be settled are collected here and are left out
            // of both the conversion pass and the returned catalog.
            var unavailable = new HashSet<Guid>();
            // A catalog that failed to load still yields a result, with the stored error reported
            // as a warning instead of failing discovery.
            if (candidateIndexError != null)
                issues = issues.Add(new(ImportIssue.AttemptResidue,
                    candidateIndexError, ImportSeverity.Warning));

            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            // Holds the pins and open handles kept from reading the registry file; they stay held
            // while candidates are judged against that registry and are disposed in the finally
            // block.
            var recoveryPins = new List<IDisposable>();
            try
            {
                // With Profile7 composition the registry is reread from disk and its file stays
                // pinned through recoveryPins. Otherwise the cached registry is initialized, and
                // any non-null failure string it returns becomes a warning.
                if (Profile7PortabilityEnabled)
                    await RefreshCandidateRegistry7(cancellation, recoveryPins).ConfigureAwait(false);
                else if (await InitializeRegistry(cancellation).ConfigureAwait(false) is { } registryFailure)
                    issues = issues.Add(new(ImportIssue.AttemptResidue, registryFailure, ImportSeverity.Warning));
                // Walks a copy of the values because the loop replaces entries in
                // importCandidates, both directly and through WriteCandidate on commit.
                foreach (var record in importCandidates.Values.ToArray())
                {
                    // Under Profile7, a promoting candidate whose target is missing from the
                    // registry is only reported; it is neither recognized, converted nor listed.
                    if (Profile7PortabilityEnabled && record.Phase is ImportCandidatePhase.Promoting &&
                        !registry.ContainsKey(record.Document.Id))
                    {
                        unavailable.Add(record.Id);
                        issues = issues.Add(new(ImportIssue.AttemptResidue,
                            "Registered candidate has no current Registry1 membership; original authority retained: " + record.Id,
                        ImportSeverity.Warning));
                        continue;
                    }
                    // Committed candidates are skipped in this pass, and so are promoting ones
                    // when Profile6 is off.
                    if (record.Phase == ImportCandidatePhase.ProfileCommitted) continue;
                    if (record.Phase == ImportCandidatePhase.Promoting && !Profile6PortabilityEnabled)
                        continue;
                    // A target already present in the registry is passed to
                    // RecognizeRegisteredCandidate. That call returns the record to store, or null
                    // when the registry entry carries different authority.
                    if (registry.ContainsKey(record.Document.Id))
                    {
                        try
                        {
                            var registered = await RecognizeRegisteredCandidate(
                                record, cancellation, Profile7PortabilityEnabled ? recoveryPins : null).ConfigureAwait(false);
                            if (registered is null)
                            {
                                unavailable.Add(record.Id);
                                issues = issues.Add(new(ImportIssue.AttemptResidue,
                                    "Candidate target has different Registry1 authority; retained for review: " + record.Id, ImportSeverity.Warning));
                                continue;
                            }
                            // A write that does not commit only adds a warning; the recognized
                            // record is put into memory either way.
                            var write = await WriteCandidate(registered, cancellation, false).ConfigureAwait(false);
                            if (write.Outcome != CommitOutcome.Committed)
                                issues = issues.Add(new(ImportIssue.AttemptResidue,
                                    "Registry1 already owns imported Profile; candidate retirement metadata could not be saved: "
                                    + write.Detail, ImportSeverity.Warning));
                            lock (lifetimeGate) importCandidates[record.Id] = registered;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e) when (e is not OutOfMemoryException)
                        {
                            // Any other failure for this one candidate marks it unavailable and
                            // lets the loop continue with the rest.
                            unavailable.Add(record.Id);
                            issues = issues.Add(new(ImportIssue.AttemptResidue,
                                "Registered target/candidate authority is preserved but unavailable: "
                                + record.Id + ". " + e.Message, ImportSeverity.Warning));
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // If the registry itself cannot be read or decoded, every loaded candidate is
                // withheld because none could be checked against it.
                foreach (var record in importCandidates.Values) unavailable.Add(record.Id);
                issues = issues.Add(new(ImportIssue.AttemptResidue,
                    "Current candidate Registry1 authority is unavailable and retained: " + e.Message, ImportSeverity.Warning));
            }
            finally
            {
                // Releases the retained handles in reverse order of acquisition, so each file
                // handle closes before the directory pins taken ahead of it. Other registry work
                // is let in only after that.
                foreach (var pin in recoveryPins.AsEnumerable().Reverse()) pin.Dispose();
                registryGate.Release();
            }

            // Which candidates are converted depends on the enabled composition: with Profile8,
            // any FormatVersion below 4; with Profile7, any below 3; with only Profile6, version 1
            // alone. For example, a version-3 candidate is converted only when Profile8 is on.
            // Promoting and unavailable candidates are never converted.
            if (Profile6PortabilityEnabled)
                foreach (var record in importCandidates.Values.ToArray().Where(candidate =>
                    (Profile8PortabilityEnabled
                        ? candidate.FormatVersion < 4
                        : Profile7PortabilityEnabled ? candidate.FormatVersion < 3 : candidate.FormatVersion == 1) &&
                    candidate.Phase != ImportCandidatePhase.Promoting && !unavailable.Contains(candidate.Id)))
                {
                    try
                    {
                        // An uncommitted candidate with a prepared target must have that target
                        // cleared first. If clearing cannot be confirmed, the candidate keeps its
                        // old format and a warning is added.
                        if (record.PreparedProfile.HasValue && (record.Phase != ImportCandidatePhase.ProfileCommitted))
                        {
                            if (!await ClearPreparedCandidate(record).ConfigureAwait(false))
                            {
                                issues = issues.Add(new(ImportIssue.AttemptResidue,
                                    "Legacy prepared authority remains unresolved: " + record.Id,
                                    ImportSeverity.Warning));
                                continue;
                            }
                        }
                        // The flag passed to each converter is true unless the candidate is
                        // already committed. With UpgradeCandidate7, a committed candidate
                        // therefore keeps its prepared, promotion and destination fields.
                        var upgraded = Profile8PortabilityEnabled
                            ? UpgradeCandidate8(record, record.Phase != ImportCandidatePhase.ProfileCommitted)
                            : Profile7PortabilityEnabled
                                ? UpgradeCandidate7(record, record.Phase != ImportCandidatePhase.ProfileCommitted)
                                : UpgradeCandidate(record, record.Phase != ImportCandidatePhase.ProfileCommitted);
                        // A conversion that does not commit leaves the original record and bytes
                        // in memory, because WriteCandidate updates its caches only on commit.
                        var write = await WriteCandidate(upgraded, cancellation, false).ConfigureAwait(false);
                        if (write.Outcome != CommitOutcome.Committed)
                            issues = issues.Add(new(ImportIssue.AttemptResidue,
                                "Candidate1 successor conversion retained original authority: " + write.Detail,
                                ImportSeverity.Warning));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        issues = issues.Add(new(ImportIssue.AttemptResidue,
                            "Candidate1 preserved without conversion: " + record.Id + ". " + e.Message,
                            ImportSeverity.Warning));
                    }
                }

            // Only ids still listed in the membership index are scheduled for cleanup or returned;
            // ScheduleCandidateCleanup itself ignores candidates that are not retired.
            var membership = candidateIds.ToHashSet();
            foreach (var record in importCandidates.Values.Where(candidate =>
                membership.Contains(candidate.Id) && !unavailable.Contains(candidate.Id)))
                ScheduleCandidateCleanup(record.Id);
            // Projects each remaining stored record to its Public form for the caller.
            return new(importCandidates.Values.Where(candidate => membership.Contains(candidate.Id) &&
                !unavailable.Contains(candidate.Id) && candidate.Phase != ImportCandidatePhase.ProfileCommitted)
                .Select(c => c.Public).ToImmutableArray(), issues);
        }
        finally { candidateGate.Release(); }
    }

    /// <summary>
    /// Ordinary save path; the false flag selects the non-Profile8 handling in
    /// SaveImportCandidateCore.
    /// </summary>
    public Task<ImportCandidateWrite> SaveImportCandidateAsync(ImportCandidate snapshot,
        long expectedRevision, CancellationToken cancellation = default)
        => SaveImportCandidateCore(snapshot, expectedRevision, false, cancellation);

    /// <summary>
    /// Returns an already-completed failed result, not an exception, when Profile8 composition is
    /// off or the snapshot carries no Profile8 data.
    /// </summary>
    public Task<ImportCandidateWrite> SaveProfile8ImportCandidateAsync(
        ImportCandidate snapshot, long expectedRevision,
        CancellationToken cancellation = default) => Profile8PortabilityEnabled && snapshot.Profile8 is not null
        ? SaveImportCandidateCore(snapshot, expectedRevision, true, cancellation)
        : Task.FromResult(CandidateFailure(ImportIssue.Refused,
            "Explicit complete Candidate4 repair is required.",
            PresentationText.Text("Portability.Import.ExplicitRepairRequired",
                "Explicit complete Candidate4 repair is required.")));

    /// <summary>
    /// Wraps a single warning diagnostic in a Failed write with no candidate; AsImmutableArray
    /// reuses the one-element array without copying it.
    /// </summary>
    private static ImportCandidateWrite CandidateFailure(ImportIssue issue, string detail,
        PresentationText? presentation = null) => PortabilityResultPresentation.Import(
        new ImportCandidateWrite(CommitOutcome.Failed, null,
            ImmutableCollectionsMarshal.AsImmutableArray(new[]
            {
                PortabilityResultPresentation.Diagnostic(
                    new ImportDiagnostic(issue, detail, ImportSeverity.Warning), presentation)
            }), detail), presentation);

    /// <summary>
    /// Rebuilds a stored candidate as format 3 with a Profile7 conversion of its document and
    /// appearance. The revision rises by one, checked, so a revision at long.MaxValue throws
    /// OverflowException. With clearPrepared true, a Staging candidate at revision 4 becomes Source
    /// at revision 5 with no prepared profile, promotion attempt or destination. Cover fields are
    /// reset in every case.
    /// </summary>
    private static StoredImportCandidate UpgradeCandidate7(StoredImportCandidate record,
        bool clearPrepared)
    {
        var profile = Profile7Portability.ConvertImport(record.Document, record.Appearance);
        var output = record with
        {
            FormatVersion = 3, Revision = checked(record.Revision + 1),
            Profile = StoredImportCandidate.EncodeProfile(profile),
            Phase = clearPrepared && record.Phase == ImportCandidatePhase.Staging
                ? ImportCandidatePhase.Source : record.Phase,
            PreparedProfile = clearPrepared ? null : record.PreparedProfile,
            PreparedProfileFormatVersion = clearPrepared ? null : record.PreparedVersion,
            PromotionAttempt = clearPrepared ? null : record.PromotionAttempt,
            DestinationCreated = !clearPrepared && record.DestinationCreated, CoverAsset = null,
            CoverRetired = false
        };
        return output;
    }

    // A candidate has durable owner authority before its directory exists.
    private StoredImportCandidate? CandidateOwner(Guid profileId) => importCandidates.Values.FirstOrDefault(candidate =>
        candidate.Document.Id == profileId &&
        (candidate.Phase is ImportCandidatePhase.Source or ImportCandidatePhase.Staging ||
         candidate.FormatVersion is >= 1 and <= 5 && candidate.Phase is ImportCandidatePhase.Pending or ImportCandidatePhase.Ready));

    /// <summary>
    /// True when the profile's current candidate owner lists the asset in its stored inventory or
    /// among the assets that Assets returns for its document; false when no owner qualifies.
    /// </summary>
    private bool HasCandidateAsset((Guid ProfileId, Guid AssetId) key)
    {
        var owner = CandidateOwner(key.ProfileId);
        return owner is not null && (owner.Assets.Any(a => a.Id == key.AssetId) ||
            Assets(owner.Document).Any(a => a.AssetId == key.AssetId));
    }

    // Caller owns candidateRead and must dispose it after copying or parsing audio.
    private string ResolveOwnedAssetPath((Guid ProfileId, Guid AssetId) key, out IDisposable? candidateRead)
    {
        // The registry is checked first, so a registered profile's audio path takes precedence
        // over any candidate, and no read lease is handed out for it.
        lock (lifetimeGate)
        {
            candidateRead = null;
            if (registry.TryGetValue(key.ProfileId, out var registered) &&
                registered.Assets.FirstOrDefault(a => a.Id == key.AssetId) is { } current)
                return Path.Combine(files.ProfileDirectory(key.ProfileId), "audio", OwnedAudio.AudioFileName(current));
            // Without a registered match, a candidate owner is required and the asset must appear
            // in its own inventory; document references alone do not qualify here, unlike in
            // HasCandidateAsset.
            var owner = CandidateOwner(key.ProfileId) ?? throw new IOException("No current registered or candidate ownership.");
            var asset = owner.Assets.FirstOrDefault(a => a.Id == key.AssetId) ?? throw new FileNotFoundException("Required candidate audio is missing.");
            // The read count is keyed by the candidate id rather than the profile id, matching the
            // directory the returned path points into; the checked increment throws instead of
            // wrapping.
            var readKey = (owner.Id, key.AssetId);
            candidateReads[readKey] = checked(candidateReads.GetValueOrDefault(readKey) + 1);
            candidateRead = new CandidateReadLease(this, readKey);
            return CandidateAssetPath(owner.Id, asset);
        }
    }
}
