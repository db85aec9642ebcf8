/*
 * Validates an import candidate and promotes it to a durable profile. The candidate is captured
 * under gate, the async storage work runs outside the lock, and ImportCurrent is rechecked after
 * each await so stale results are dropped silently. A candidate in PreparingPromotion first tries
 * to recover an earlier registration, through Store8 recognition and then Store7 discovery.
 * Otherwise the candidate is validated with its assets held open. Non-preparing candidates are
 * durably saved as a repair before promotion. Promotion goes through the Store8, Store7 or plain
 * portability path, and the returned profile version decides how it is published. Failures,
 * cancellation and exceptions are recorded as import failures on the candidate.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private async Task ApproveImportProfileCoreAsync(Guid id, long generation, CancellationToken cancellation)
    {
        ImportCandidate captured;
        ApplicationSettings settings;
        long capturedRequestGeneration;
        lock (gate)
        {
            // A missing or superseded candidate ends the call without recording anything.
            if (!importCandidates.TryGetValue(id, out captured!) || !ImportCurrent(id, generation, captured.Profile)) return;
            settings = this.settings;
            capturedRequestGeneration = workspaceRequestGeneration;
        }
        // One scope is shared by every approval callback in this call, carrying the id,
        // generation, captured candidate and cancellation token.
        var scope = new PublicationScope { id = id, captured = captured, session = this, cancellation = cancellation, generation = generation };
        try
        {
            // PreparingPromotion means an earlier promotion may already have been registered.
            // Store8 recognition gets the first chance and ends the call when it handles the
            // candidate.
            if (captured.Phase == ImportCandidatePhase.PreparingPromotion && ApplicationStore8 is not null
                && await RecognizeRegisteredImport8Async(captured, generation, capturedRequestGeneration, cancellation).ConfigureAwait(false))
                return;
            if (captured.Phase == ImportCandidatePhase.PreparingPromotion && ApplicationStore7 is { } recoveryStore)
            {
                // Store7 recovery finds the registration by profile id and re-runs promotion on
                // it, so the earlier registration is completed rather than duplicated.
                var registered = (await recoveryStore.DiscoverImportCandidatesAsync(cancellation).ConfigureAwait(false)).Candidates.FirstOrDefault(item => item.Profile.Id == captured.Profile.Id);
                if (registered is not null)
                {
                    var recoveredWrite = await recoveryStore.PromoteImportCandidate7Async(registered, scope.CaptureNames, new PublicationApproval { scope = scope, snapshot = registered }.Approve7, cancellation).ConfigureAwait(false);
                    lock (gate)
                    {
                        if (!ImportCurrent(id, generation, captured.Profile)) return;
                        // Recovery counts only with success, RecoveredRegistration and a Profile7
                        // payload. All per-candidate bookkeeping is then cleared and the approved
                        // duplicate-name reservation is released.
                        if (recoveredWrite is { Success: true, RecoveredRegistration: true, Profile7: { } recovered })
                        {
                            importCandidates.Remove(id); importDurableRevisions.Remove(id);
                            importGenerations.Remove(id); importPublicationApproved.Remove(id);
                            if (importApprovedProfiles.Remove(captured.Profile.Id, out var original)) duplicateNames.Remove(original.Name);
                            // The imported profile is selected for editing only if the user still
                            // edits this candidate and no newer workspace request arrived since
                            // capture.
                            var currentRequest = editingImportCandidate == id && capturedRequestGeneration == workspaceRequestGeneration;
                            if (editingImportCandidate == id) editingImportCandidate = editingImportPage = null;
                            // A profile already known to the session only needs a republish;
                            // otherwise the recovered profile goes through the full Store7
                            // publication.
                            if (profiles.ContainsKey(recovered.Content.Id)) Publish();
                            else PublishPortability7(recovered, currentRequest);
                        }
                        else AddImportFailureLocked(id,
                            recoveredWrite.Detail ?? "Original registration remains unresolved.",
                            CommitOutcome.Uncertain, ImportIssue.StorageFailure,
                            PortabilityResultPresentation.For(recoveredWrite)
                            ?? PresentationText.Text("Portability.Import.OriginalRegistrationUnresolved", "Original registration remains unresolved."));
                    }
                    return;
                }
            }
            bool preserveAssetObligation = false;
            var streams = new List<IDisposable>();
            ImportCandidate snapshot;
            try
            {
                // Each distinct asset is opened for reading and held until the outer finally. An
                // asset that fails to open is skipped, while OutOfMemoryException still
                // propagates.
                foreach (var asset in Assets(captured.Profile).Select(item => item.Asset).Distinct())
                { try { streams.Add(ManagedAssets.OpenRead(asset)); } catch (Exception exception) when (exception is not OutOfMemoryException) { } }
                cancellation.ThrowIfCancellationRequested();
                EffectiveAudioValidation? capturedAudioProof = null;
                // Validation reports its audio proof through the callback, and the proof is handed
                // to the approval used at promotion.
                var diagnostics = await ValidateImportCandidateAsync(captured, settings, cancellation,
                    proof => capturedAudioProof = proof).ConfigureAwait(false);
                // A preparing candidate only has its diagnostics refreshed. Blocking issues
                // publish and stop before promotion.
                if (captured.Phase == ImportCandidatePhase.PreparingPromotion)
                {
                    lock (gate)
                    {
                        if (!ImportCurrent(id, generation, captured.Profile)) return;
                        snapshot = captured with { Diagnostics = diagnostics };
                        importCandidates[id] = snapshot;
                        if (snapshot.HasBlockingIssues) { Publish(); return; }
                    }
                }
                else
                {
                    // Other phases save the candidate as a repair with the revision after the last
                    // durable one, using Store8 for Profile8 payloads and portability otherwise.
                    long retainedRevision;
                    lock (gate)
                    {
                        if (!ImportCurrent(id, generation, captured.Profile)) return;
                        retainedRevision = importDurableRevisions[id];
                        snapshot = captured with
                        {
                            Revision = NextRevision(retainedRevision, "Import candidate"),
                            Diagnostics = diagnostics,
                            Phase = ImportCandidatePhase.Pending
                        };
                    }
                    var repair = snapshot.Profile8 is not null && ApplicationStore8 is { } repairStore
                        ? await repairStore.SaveProfile8ImportCandidateAsync(snapshot, retainedRevision, cancellation)
                            .ConfigureAwait(false)
                        : await Portability.SaveImportCandidateAsync(snapshot, retainedRevision, cancellation)
                            .ConfigureAwait(false);
                    lock (gate)
                    {
                        if (!repair.Success) { AddImportFailureLocked(id,
                            repair.Detail ?? "The candidate repair could not be durably retained.",
                            repair.Outcome, ImportIssue.StorageFailure,
                            PortabilityResultPresentation.For(repair)
                            ?? PresentationText.Text("Portability.Import.RepairNotRetained", "The candidate repair could not be durably retained.")); return; }
                        // The durable revision is recorded even when the candidate went stale. A
                        // current candidate takes the saved copy with the captured profile, and a
                        // stale one only adopts the new revision, so newer edits survive.
                        importDurableRevisions[id] = repair.Candidate.Revision;
                        if (!importCandidates.TryGetValue(id, out var current)) return;
                        importCandidates[id] = ImportCurrent(id, generation, captured.Profile)
                            ? repair.Candidate with { Profile = captured.Profile }
                            : current with { Revision = repair.Candidate.Revision };
                        if (!closing) Publish();
                        // Promotion continues only for a still-current candidate whose saved
                        // repair has no blocking issues.
                        if (!ImportCurrent(id, generation, captured.Profile) || repair.Candidate.HasBlockingIssues) return;
                        snapshot = importCandidates[id];
                    }
                }
                var approval = new PublicationApproval { scope = scope, snapshot = snapshot, capturedAudioProof = capturedAudioProof! };
                try
                {
                    // The promotion path follows the payload: Profile8 with Store8, then Profile7
                    // with Store7, else plain portability. The names callback takes gate on each
                    // call so the store sees current names.
                    var written = snapshot.Profile8 is not null && ApplicationStore8 is { } store8
                        ? await store8.PromoteImportCandidate8Async(
                            snapshot, () => { lock (gate) return PortabilityNamesLocked(); },
                            approval.Approve8, cancellation).ConfigureAwait(false)
                        : snapshot.Profile7 is not null && ApplicationStore7 is { } store7
                        ? await store7.PromoteImportCandidate7Async(
                            snapshot, () => { lock (gate) return PortabilityNamesLocked(); },
                            approval.Approve7, cancellation).ConfigureAwait(false)
                        : await Portability.PromoteImportCandidateAsync(
                            snapshot, () => { lock (gate) return PortabilityNamesLocked(); },
                            approval.Approve, cancellation).ConfigureAwait(false);
                    lock (gate)
                    {
                        // A write fails when it did not succeed, or when approval was not granted
                        // and no earlier registration was recovered. Reservations are preserved
                        // for preparing candidates, or when approval was given but the commit
                        // outcome is uncertain.
                        if (!written.Success || !approval.approved && !written.RecoveredRegistration)
                        {
                            preserveAssetObligation = captured.Phase == ImportCandidatePhase.PreparingPromotion
                                || approval.approved && written.Outcome == CommitOutcome.Uncertain;
                            AddImportFailureLocked(id, written.Detail ?? "The candidate was not durably registered; it remains available for repair.", written.Outcome, ImportIssue.StorageFailure,
                                PortabilityResultPresentation.For(written) ?? PresentationText.Text("Portability.Import.NotRegisteredRepairable", "The candidate was not durably registered; it remains available for repair.")); return;
                        }
                        var imported = written.Profile;
                        // On success all per-candidate bookkeeping is cleared before publishing.
                        // When closing, publication is skipped.
                        importCandidates.Remove(id); importDurableRevisions.Remove(id);
                        importGenerations.Remove(id); importPublicationApproved.Remove(id);
                        if (closing) return;
                        var currentRequest = editingImportCandidate == id && capturedRequestGeneration == workspaceRequestGeneration;
                        if (editingImportCandidate == id) editingImportCandidate = editingImportPage = null;
                        // Publication prefers the richest returned payload. With the Profile8
                        // lifecycle enabled, a plain republish suffices. The legacy branch
                        // registers the profile in every session map by hand.
                        if (written.Profile8 is { } imported8) { PublishPortability8(imported8, currentRequest); return; }
                        if (Profile8LifecycleEnabled) { Publish(); return; }
                        if (written.Profile7 is { } imported7) { PublishPortability7(imported7, currentRequest); return; }
                        if (written.Profile6 is { } imported6) { PublishPortability6(imported6, currentRequest); return; }
                        profiles.Add(imported.Id, imported);
                        saves.Add(imported.Id, NewQueue(imported.Id));
                        saves[imported.Id].Loaded(imported.Revision, written.Detail);
                        effectiveProfiles.Add(imported.Id, imported);
                        profilePublication.Add(imported.Id, new(imported.Revision, imported.Revision,
                            ProfileValidationStatus.Accepted, null, null));
                        RefreshAssetHolds(imported.Id, true);
                        Configure(imported, null);
                        if (currentRequest) SelectForEditing(imported.Id);
                        Publish(imported, null, null, saves[imported.Id].State);
                    }
                }
                finally
                {
                    // Unless preserved, the name reserved by approval, the approval mark and the
                    // approved profile's duplicate name are all released, whatever the outcome.
                    lock (gate)
                        if (!preserveAssetObligation)
                        {
                            if (approval.reserved is not null) duplicateNames.Remove(approval.reserved);
                            importPublicationApproved.Remove(id);
                            if (importApprovedProfiles.Remove(captured.Profile.Id, out var original)) duplicateNames.Remove(original.Name);
                        }
                }
            }
            finally { ReleaseAssets(streams); }
        }
        catch (OperationCanceledException)
        {
            // Cancellation anywhere above is recorded as NotCommitted with the Cancelled issue,
            // leaving the candidate available.
            lock (gate) AddImportFailureLocked(id, "Import validation was cancelled; the retained candidate remains available.",
                CommitOutcome.NotCommitted, ImportIssue.Cancelled,
                PresentationText.Text("Portability.Import.ValidationCancelled", "Import validation was cancelled; the retained candidate remains available."));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any other exception except OutOfMemoryException becomes a NotCommitted storage
            // failure carrying its message.
            lock (gate) AddImportFailureLocked(id, exception.Message, CommitOutcome.NotCommitted, ImportIssue.StorageFailure,
                ExceptionPresentation.For(exception));
        }
    }
}
