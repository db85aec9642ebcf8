/*
 * Changes a Profile's cover through a two-phase store operation, and loads, selects, exports and
 * imports Profile packages. A cover change is admitted under the gate and marked in
 * coverAdmissions. It then normalizes the image, waits for the pending save, prepares and admits
 * the change in the Profile 8 or 7 store, and adopts the result only if the captured workspace is
 * still current. Import discovery does store I/O off the gate and applies its results under the
 * gate, dropping them if the session is closing. Export and import start background runs that are
 * tracked as asset or validation work.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Every check is taken against state read under the gate. The background task repeats those
    /// checks after each await before it changes anything.
    /// </summary>
    private Task<ProfileCoverEditResult> ChangeProfileCoverAsync(ProfileWorkspaceToken capability, long workingRevision,
        long effectiveRevision, ReadOnlyMemory<byte>? source, IProfileCoverCodec codec, CancellationToken cancellation)
    {
        Guid id;
        CompleteApplicationProfile working;
        lock (gate)
        {
            // Refuses unless the capability is the current workspace and Interaction is active and
            // not in transition.
            if (!IsWorkspaceCurrent(capability) || !interactionState || interactionTransition)
                return Task.FromResult(CoverResultPresentation.Edit(
                    new ProfileCoverEditResult(false, null, null, null, CoverFailure.None, "A current workspace and settled Interaction are required."),
                    "Cover.Edit.WorkspaceRequired"));
            id = capability.ProfileId;
            working = CompleteProfile(profiles.GetValueOrDefault(id));
            var effective = CompleteProfile(effectiveProfiles.GetValueOrDefault(id));
            // The working and effective Profiles must be the same complete object, and both
            // revisions must equal the caller's. Validation must be Accepted, with no pending
            // cover save and no cover request already in flight for this Profile.
            if (working is null || !ReferenceEquals(working, effective) || working.Content.Revision != workingRevision ||
                effectiveRevision != workingRevision || profilePublication[id].Validation != ProfileValidationStatus.Accepted ||
                HasPendingCoverSave(id) || coverAdmissions.Contains(id))
                return Task.FromResult(CoverResultPresentation.Edit(
                    new ProfileCoverEditResult(false, null, null, null, CoverFailure.None, "Resolve the current draft or prior cover operation before changing the cover."),
                    "Cover.Edit.DraftPending"));
            // Removing an absent cover succeeds without starting any work and reports the current
            // revision and save state.
            if (source is null && working.Cover is null)
                return Task.FromResult(CoverResultPresentation.Edit(
                    new ProfileCoverEditResult(true, null, working.Content.Revision, saves[id].State, CoverFailure.None, "The cover is already absent."),
                    "Cover.Edit.AlreadyAbsent"));
            // Admission is recorded before the task starts, so a second request for the same
            // Profile is refused until the finally block removes it.
            coverAdmissions.Add(id);
            var task = Task.Run(async () =>
            {
                Guid? operation = null;
                try
                {
                    // Both session shutdown and the caller's token cancel the operation.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
                    NormalizedProfileCover? image = null;
                    // A null source means remove the cover, and the image stays null for the
                    // store.
                    if (source is { } raw)
                    {
                        var normalized = await codec.NormalizeAsync(raw, linked.Token).ConfigureAwait(false);
                        // A codec failure returns before any store operation, so the result has no
                        // operation id.
                        if (normalized.Failure != CoverFailure.None || normalized.Image is null)
                            return CoverResultPresentation.Edit(
                                new ProfileCoverEditResult(false, null, null, null, normalized.Failure, normalized.Detail),
                                CoverResultPresentation.For(normalized));
                        image = normalized.Image;
                    }
                    Task joined;
                    // The join task is read under the gate but awaited outside it, so the gate is
                    // not held while the save completes.
                    lock (gate) joined = saves[id].Join();
                    await joined.ConfigureAwait(false);
                    lock (gate)
                        if (!CoverAdmissionCurrent(capability, working) || saves[id].State.State != SaveState.Clean)
                            return CoverResultPresentation.Edit(
                                new ProfileCoverEditResult(false, null, null, null, CoverFailure.None, "The captured complete draft or its durable save changed."),
                                "Cover.Edit.DraftChanged");
                    CompleteApplicationProfile adopted;
                    // A Profile 8 working copy uses the Profile 8 store. Otherwise the Profile 7
                    // store and document are used.
                    if (working.Profile8 is { } original8)
                    {
                        var storage = ApplicationStore8!;
                        var token8 = storage.CaptureProfileCoverRequest(original8, original8);
                        var prepared = await storage.PrepareProfileCoverChangeAsync(token8, original8, image, linked.Token).ConfigureAwait(false);
                        // The operation id is stored before the status is checked, so later
                        // failures and cancellation report it.
                        operation = prepared.OperationId;
                        if (prepared.Status != ProfileCoverChangeStatus.Prepared || operation is null || prepared.Target is not { } target8)
                            return CoverResultPresentation.Edit(
                                new ProfileCoverEditResult(false, operation, null, null, CoverFailure.None, prepared.Detail ?? prepared.Status.ToString()),
                                CoverResultPresentation.For(prepared) ?? PresentationText.Raw(prepared.Status.ToString()));
                        // Admission runs only after a successful prepare, on the prepared target.
                        var admitted = await storage.AdmitProfileCoverChangeAsync(id, operation.Value, target8, image, linked.Token).ConfigureAwait(false);
                        if (admitted.Status != ProfileCoverChangeStatus.Admitted)
                            return CoverResultPresentation.Edit(
                                new ProfileCoverEditResult(false, operation, null, null, CoverFailure.None, admitted.Detail ?? admitted.Status.ToString()),
                                CoverResultPresentation.For(admitted) ?? PresentationText.Raw(admitted.Status.ToString()));
                        adopted = new CompleteApplicationProfile(target8);
                    }
                    else
                    {
                        var storage = ApplicationStore7!;
                        var token7 = storage.CaptureProfileCoverRequest(working.Profile7!, working.Profile7!);
                        var prepared = await storage.PrepareProfileCoverChangeAsync(token7, working.Profile7!, image, linked.Token).ConfigureAwait(false);
                        operation = prepared.OperationId;
                        if (prepared.Status != ProfileCoverChangeStatus.Prepared || operation is null || prepared.Target is not { } target7)
                            return CoverResultPresentation.Edit(
                                new ProfileCoverEditResult(false, operation, null, null, CoverFailure.None, prepared.Detail ?? prepared.Status.ToString()),
                                CoverResultPresentation.For(prepared) ?? PresentationText.Raw(prepared.Status.ToString()));
                        var admitted = await storage.AdmitProfileCoverChangeAsync(id, operation.Value, target7, image, linked.Token).ConfigureAwait(false);
                        if (admitted.Status != ProfileCoverChangeStatus.Admitted)
                            return CoverResultPresentation.Edit(
                                new ProfileCoverEditResult(false, operation, null, null, CoverFailure.None, admitted.Detail ?? admitted.Status.ToString()),
                                CoverResultPresentation.For(admitted) ?? PresentationText.Raw(admitted.Status.ToString()));
                        adopted = new CompleteApplicationProfile(target7);
                    }
                    lock (gate)
                    {
                        // Checked again after admission: if cancelled or the intent changed, the
                        // admitted operation's id is returned but the adopted Profile is not
                        // applied.
                        if (linked.IsCancellationRequested || !CoverAdmissionCurrent(capability, working))
                            return CoverResultPresentation.Edit(
                                new ProfileCoverEditResult(false, operation, null, null, CoverFailure.None,
                                    "Cover assets admitted after the editing intent changed; exact recovery receipt retained."),
                                "Cover.Edit.IntentChanged");
                        // The adopted Profile becomes both working and effective, asset holds are
                        // refreshed, and a save is queued. Publication carries the new save state.
                        RememberComplete(adopted);
                        profiles[id] = adopted.Content;
                        AcceptEffective(adopted.Content, false);
                        RefreshAssetHolds(id, true);
                        EnqueueCoverProfileSave(adopted, operation.Value, working, image);
                        Publish(adopted.Content, null, null, saves[id].State, default, false);
                        return new ProfileCoverEditResult(true, operation, adopted.Content.Revision, saves[id].State, CoverFailure.None, null);
                    }
                }
                catch (OperationCanceledException)
                {
                    return CoverResultPresentation.Edit(
                        new ProfileCoverEditResult(false, operation, null, null, CoverFailure.Cancelled,
                            "Cover request cancelled; any entered operation retains its receipt."),
                        "Cover.Edit.Cancelled");
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    return CoverResultPresentation.Edit(new ProfileCoverEditResult(false, operation, null, null, CoverFailure.None, e.Message),
                        ExceptionPresentation.For(e));
                }
                finally { lock (gate) coverAdmissions.Remove(id); }
            });
            TrackAssetWork(task, id);
            return task;
        }
    }
    
    /// <summary>
    /// Compares every workspace token field with the session's current values. The captured
    /// complete Profile must still be the exact working and effective object.
    /// </summary>
    private bool CoverAdmissionCurrent(ProfileWorkspaceToken token, CompleteApplicationProfile original) =>
        !closing && token.SessionId == workspaceSessionId &&
        token.ProfileGeneration == ProfileContextGeneration(token.ProfileId) &&
        token.RequestGeneration == workspaceRequestGeneration && workspaceRequestId == token.RequestId &&
        workspaceResult?.Capability == token && interactionState && !interactionTransition &&
        ReferenceEquals(original, CompleteProfile(profiles.GetValueOrDefault(token.ProfileId))) &&
        ReferenceEquals(original, CompleteProfile(effectiveProfiles.GetValueOrDefault(token.ProfileId)));

    /// <summary>
    /// Null when the store does not implement the portability interface, which disables discovery
    /// and export.
    /// </summary>
    private IProfilePortabilityStore? Portability => store as IProfilePortabilityStore;
    /// <summary>
    /// Each of these accessors reads under the gate. ImportWork returns a completed task for an id
    /// with no import running.
    /// </summary>
    public ImmutableArray<ImportCandidate> ImportCandidates { get { lock (gate) return importCandidates.Values.ToImmutableArray(); } }
    public ImportCandidate? ImportCandidate(Guid id) { lock (gate) return importCandidates.GetValueOrDefault(id); }
    public Task ImportWork(Guid id) { lock (gate) return importWork.GetValueOrDefault(id) ?? Task.CompletedTask; }

    /// <summary>
    /// Discovery and document loads run without the gate. Their results are applied in one locked
    /// pass afterwards.
    /// </summary>
    private async Task LoadImportCandidatesAsync(CancellationToken cancellation, bool onlyMissing = false)
    {
        var storage = Portability;
        if (storage is null) return;
        var result = await storage.DiscoverImportCandidatesAsync(cancellation).ConfigureAwait(false);
        
        var registered6 = new Dictionary<Guid, Profile6Document>();
        var registered8 = new Dictionary<Guid, Profile8Document>();
        // With a Profile 8 store, only registered candidates with Profile 8 data are loaded, and
        // missing documents are skipped. Otherwise registered candidates with an appearance are
        // loaded through Portability6, if it exists.
        var current8 = ApplicationStore8;
        if (current8 is not null)
        {
            foreach (var candidate in result.Candidates.Where(c => c.Phase == ImportCandidatePhase.Registered && c.Profile8 is not null))
            {
                var document = (await current8.LoadProfile8ForPortabilityAsync(candidate.Profile.Id, cancellation).ConfigureAwait(false)).Document;
                if (document is not null) registered8[document.Content.Id] = document;
            }
        }
        else
        {
            var successor = Portability6;
            if (successor is not null)
                foreach (var candidate in result.Candidates.Where(c => c.Phase == ImportCandidatePhase.Registered && c.Appearance is not null))
                {
                    var document = (await successor.LoadProfile6ForPortabilityAsync(candidate.Profile.Id, cancellation).ConfigureAwait(false)).Document;
                    if (document is not null) registered6[document.Content.Id] = document;
                }
        }

        lock (gate)
        {
            // A session that began closing during the awaited I/O discards the whole result.
            if (closing) return;
            // A default diagnostics array is stored as empty.
            importCatalogDiagnostics = result.Diagnostics.IsDefault ? [] : result.Diagnostics;
            foreach (var candidate in result.Candidates)
            {
                // A registered candidate is published only when no Profile with its id is open.
                // Profile 8 is tried before Profile 6.
                if (candidate.Phase == ImportCandidatePhase.Registered)
                {
                    // Publish registered 8 Profile if not already open/published
                    if (!profiles.ContainsKey(candidate.Profile.Id) && registered8.TryGetValue(candidate.Profile.Id, out var d8)) 
                        PublishPortability8(d8, false);
                    
                    // Publish registered 6 Profile if not already open/published
                    if (!profiles.ContainsKey(candidate.Profile.Id) && registered6.TryGetValue(candidate.Profile.Id, out var d))
                        PublishPortability6(d, false);
                    
                    // Clean up approved Import if Profile is now published
                    if (profiles.ContainsKey(candidate.Profile.Id) && !importCandidates.ContainsKey(candidate.Id) &&
                        importApprovedProfiles.Remove(candidate.Profile.Id, out var approved)) 
                        duplicateNames.Remove(approved.Name);
                }
                else if (candidate.Phase != ImportCandidatePhase.Abandoned)
                {
                    if (!onlyMissing || !importCandidates.ContainsKey(candidate.Id)) 
                    {
                        importCandidates[candidate.Id] = candidate;
                        importDurableRevisions[candidate.Id] = candidate.Revision;
                    }
                }
            }
            // One publication covers all candidate changes from this pass.
            Publish(null, null, null, null, default, false);
        }
    }

    public void SelectImportCandidate(Guid id, Guid? pageId = null)
    {
        lock (gate)
        {
            Open();
            var candidate = importCandidates[id];
            // Without a page id the first page is chosen, or null if the candidate has no pages.
            // An explicit page must belong to the candidate.
            var page = pageId ?? candidate.Profile.Pages.FirstOrDefault()?.Id;
            if (page is not null && !candidate.Profile.Pages.Any(p => p.Id == page))
                throw new ArgumentException("Page is not in the import candidate.");
            // Raising the request generation and clearing the request id make any outstanding
            // workspace token stale, so a running cover change fails its CoverAdmissionCurrent
            // check. Checked arithmetic throws on overflow.
            workspaceRequestGeneration = checked(workspaceRequestGeneration + 1); workspaceRequestId = null;
            CancelPreviewLocked(PreviewStage.Stopped, false);
            editingImportCandidate = id;
            editingImportPage = page;
            Publish(null, null, null, null, default, false);
        }
    }

    public Task<ProfileExportResult> ExportProfileAsync(Guid profileId, string destination, bool overwrite = false,
        ImmutableArray<ProfileCopyDiagnostic> editorIssues = default, IProgress<ProfilePortabilityProgress>? progress = null,
        CancellationToken cancellation = default, ExportWithoutCoverConfirmation? exportWithoutCover = null,
        ProfileExportDestination? expectedDestination = null)
    {
        lock (gate)
        {
            // Recovery is scheduled before capture, whether or not the export turns out eligible.
            ScheduleAutomaticPortabilityRecovery();
            var capture = CaptureCopyLocked(profileId, editorIssues);
            if (!capture.Readiness.CanAssess || Portability is null)
            {
                // Held assets are released on the refusal path too. This matters when the capture
                // succeeded but the store lacks portability.
                ReleaseAssets(capture.Held);
                return Task.FromResult(new ProfileExportResult(capture.Readiness, PortabilityResultPresentation.Export(
                    new ProfileExportWrite(CommitOutcome.NotCommitted, null, "The selected Profile is not eligible for complete Export."),
                    "Portability.Export.Ineligible")));
            }
            var storage = Portability;
            // The run owns the capture from here and runs off the gate, tracked as asset work for
            // the Profile.
            var run = new ExportRun { session = this, storage = storage, capture = capture, destination = destination,
                expectedDestination = expectedDestination, exportWithoutCover = exportWithoutCover, overwrite = overwrite,
                progress = progress, cancellation = cancellation };
            var task = Task.Run(run.ExportAsync);
            TrackAssetWork(task, profileId);
            return task;
        }
    }

    public async Task<ImportCandidateWrite> ImportProfileAsync(string packagePath,
        IProgress<ProfilePortabilityProgress>? progress = null, CancellationToken cancellation = default)
    {
        // A Profile 8 store takes precedence, then a Profile 7 store. Only without either does the
        // generic portability path run.
        if (ApplicationStore8 is not null)
        {
            var imported8 = await ImportProfile8Async(packagePath, progress, cancellation).ConfigureAwait(false);
            return PortabilityResultPresentation.Import(new ImportCandidateWrite(
                imported8.Outcome, imported8.Candidate, imported8.Diagnostics, imported8.Detail)
            {
                Profile8 = imported8.Profile,
                OmittedCover = imported8.OmittedCover
            }, PortabilityResultPresentation.For(imported8));
        }
        if (ApplicationStore7 is not null)
        {
            var imported7 = await ImportProfile7Async(packagePath, progress, cancellation).ConfigureAwait(false);
            return PortabilityResultPresentation.Import(new ImportCandidateWrite(
                imported7.Outcome, imported7.Candidate, imported7.Diagnostics, imported7.Detail)
            {
                Profile7 = imported7.Profile,
                OmittedCover = imported7.OmittedCover
            }, PortabilityResultPresentation.For(imported7));
        }
        IProfilePortabilityStore storage;
        // The generic path needs a portability store and throws with a presentation text if there
        // is none.
        lock (gate)
        {
            Open();
            storage = Portability ?? throw ExceptionPresentation.Attach(
                new InvalidOperationException("This store does not support Profile Import."),
                PresentationText.Text("Portability.Import.UnsupportedStore", "This store does not support Profile Import."));
        }

        var task = Task.Run(async () =>
        {
            lock (gate)
            {
                Open();
                // Closing is checked again inside the task, so an import that starts after
                // shutdown returns NotCommitted.
                if (closing) return PortabilityResultPresentation.Import(
                    new ImportCandidateWrite(CommitOutcome.NotCommitted, null, default, "NorreVio is closing."),
                    PresentationText.Text("Portability.Import.Closing", "NorreVio is closing."));
            }
            return await new ImportCandidateScope { session = this, storage = storage, packagePath = packagePath,
                progress = progress, cancellation = cancellation }.CreateAsync().ConfigureAwait(false);
        });
        // Tracked as validation work with no Profile id before the caller awaits it.
        lock (gate) TrackValidation(task, null);
        return await task.ConfigureAwait(false);
    }


    public Task RecheckImportCandidateAsync(Guid id)
    {
        // Rescheduling cannot be cancelled by the caller.
        lock (gate) { Open(); return ScheduleImportLocked(id, CancellationToken.None); }
    }

    private void RecheckImportCandidatesLocked()
    {
        // Ids are copied to an array before scheduling, so scheduling may change importCandidates.
        // Ready candidates and those approved for publication are skipped.
        foreach (var id in importCandidates.Where(c => c.Value.Phase != ImportCandidatePhase.Ready &&
                                                      !importPublicationApproved.Contains(c.Key)).Select(c => c.Key).ToArray())
            ScheduleImportLocked(id, CancellationToken.None);
    }
}
