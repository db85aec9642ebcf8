/*
 * Runs three portability flows: exporting a captured Profile copy, creating import candidates from
 * a package, and approving an import candidate for publication. Export holds the session's
 * portabilityOrder slot, reassesses the capture, and gives the store a CopyCurrent callback that
 * rechecks source and audio under gate while writing. Import calls the store outside the lock,
 * registers the candidate under gate and, for a pending candidate, awaits scheduling before
 * reporting the candidate's latest state. Approval succeeds at most once: under gate it checks
 * currency, revision, blocking diagnostics and id and name uniqueness, then reserves the name and
 * moves the candidate to PreparingPromotion.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private sealed partial class ExportRun
    {
        /// <summary>
        /// The linked token ends the run on either the capture's token or the caller's. granted
        /// records whether the portability slot was acquired, so finally releases only what was
        /// taken.
        /// </summary>
        internal async Task<ProfileExportResult> ExportAsync()
        {
            System.Threading.CancellationTokenSource linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(capture.Token, cancellation);
            ProfileCopyReadiness readiness = capture.Readiness;
            bool granted = false;
            try
            {
                await session.portabilityOrder.WaitAsync(linked.Token).ConfigureAwait(false);
                granted = true;
                // With an expected destination, the requested path must resolve,
                // case-insensitively, to the observed path, and an observed existing file (a
                // recorded hash) requires explicit overwrite; otherwise nothing is written.
                if (expectedDestination is not null &&
                    (!StringComparer.OrdinalIgnoreCase.Equals(
                            Path.GetFullPath(destination), expectedDestination.Path) ||
                        expectedDestination.PreviousSha256 is not null && !overwrite))
                    return new ProfileExportResult(readiness,
                        PortabilityResultPresentation.Export(
                            new ProfileExportWrite(CommitOutcome.NotCommitted, null,
                                "The destination observation does not match the requested path or explicit overwrite permission."),
                            "Portability.Export.ObservationMismatch"));
                // Readiness is reassessed after the slot is held, since the capture may have gone
                // stale while waiting; this fresh readiness is what every later result reports.
                readiness = await session.AssessCapturedCopyAsync(capture, linked.Token).ConfigureAwait(false);
                if (!readiness.Ready) return new ProfileExportResult(readiness,
                    PortabilityResultPresentation.Export(
                        new ProfileExportWrite(CommitOutcome.NotCommitted, null,
                            "Correct the complete-copy diagnostics before exporting."),
                        "Portability.Export.CorrectDiagnostics"));
                // Given to the store as a callback; true only while the run is not cancelled and
                // both the source and the captured audio still match, evaluated under gate on each
                // call.
                bool CopyCurrent()
                {
                    lock (session.gate)
                    {
                        return !linked.IsCancellationRequested && session.CopySourceCurrent(readiness.Source)
                                                               && session.CopyAudioCurrent(capture);
                    }
                }
                // The first non-null source wins: Profile8, then Profile7, then Profile6, then the
                // generic storage export.
                if (readiness.Source8 is not null)
                {
                    Profile8ExportWrite r = expectedDestination is null
                        ? await session.ApplicationStore8.ExportAsync(readiness.Source8, destination,
                            overwrite, CopyCurrent, exportWithoutCover, progress,
                            linked.Token).ConfigureAwait(false)
                        : await session.ApplicationStore8.ExportAsync(readiness.Source8,
                            expectedDestination, CopyCurrent, exportWithoutCover, progress, linked.Token).ConfigureAwait(false);
                    // Store statuses map to commit outcomes: Exported (Success for Profile7) is
                    // Committed, Uncertain stays Uncertain, and any other status is NotCommitted;
                    // the raw store result is attached as well.
                    return new ProfileExportResult(readiness,
                        PortabilityResultPresentation.Export(
                            new ProfileExportWrite(r.Status is Profile8ExportStatus.Exported ? CommitOutcome.Committed :
                                    r.Status is Profile8ExportStatus.Uncertain ? CommitOutcome.Uncertain : CommitOutcome.NotCommitted,
                                r.Path, r.Detail), PortabilityResultPresentation.For(r)))
                    { Profile8 = r };
                }
                if (readiness.Source7 is not null)
                {
                    Profile7ExportWrite r = expectedDestination is null
                        ? await session.ApplicationStore7.ExportAsync(readiness.Source7, destination,
                            overwrite, CopyCurrent, exportWithoutCover, progress,
                            linked.Token).ConfigureAwait(false)
                        : await session.ApplicationStore7.ExportAsync(readiness.Source7,
                            expectedDestination, CopyCurrent, exportWithoutCover, progress, linked.Token).ConfigureAwait(false);
                    return new ProfileExportResult(readiness,
                        PortabilityResultPresentation.Export(
                            new ProfileExportWrite(r.Status is Profile7ExportStatus.Success ? CommitOutcome.Committed :
                                    r.Status is Profile7ExportStatus.Uncertain ? CommitOutcome.Uncertain : CommitOutcome.NotCommitted,
                                r.Path, r.Detail), PortabilityResultPresentation.For(r)))
                    { Profile7 = r };
                }
                if (readiness.Source6 is not null)
                {
                    ProfileExportWrite r = await session.Portability6.ExportAsync(
                        readiness.Source6, destination, overwrite, CopyCurrent,
                        progress, linked.Token).ConfigureAwait(false);
                    return new ProfileExportResult(readiness, r);
                }
                ProfileExportWrite write = await storage.ExportAsync(readiness.Source,
                        destination, overwrite, CopyCurrent, progress, linked.Token)
                    .ConfigureAwait(false);
                return new ProfileExportResult(readiness, write);
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                return new ProfileExportResult(readiness,
                    PortabilityResultPresentation.Export(
                        new ProfileExportWrite(CommitOutcome.NotCommitted, null, "Export cancelled."),
                        "Portability.Export.Cancelled"));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return new ProfileExportResult(readiness,
                    PortabilityResultPresentation.Export(
                        new ProfileExportWrite(CommitOutcome.NotCommitted, null, exception.Message),
                        ExceptionPresentation.For(exception)));
            }
            finally
            {
                // Runs on every path: releases the slot if held, releases the capture's read and
                // held assets, schedules automatic portability recovery and disposes the linked
                // source.
                if (granted) session.portabilityOrder.Release();
                ReleaseAssets(capture.Reads);
                ReleaseAssets(capture.Held);
                session.ScheduleAutomaticPortabilityRecovery();
                linked.Dispose();
            }
        }
    }
    private sealed class ImportCandidateScope
    {
        public ApplicationSession session = null!;
        public CancellationToken cancellation;
        public IProfilePortabilityStore storage = null!;
        public string packagePath = null!;
        public IProgress<ProfilePortabilityProgress>? progress;
        /// <summary>
        /// The store import runs outside gate under a token linked to the session lifetime and the
        /// caller. A null candidate, a closing session or a phase other than Ready or Pending
        /// returns the store result unchanged without registering anything.
        /// </summary>
        internal async Task<ImportCandidateWrite> CreateAsync()
        {
            CancellationTokenSource linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(session.lifetime.Token, cancellation);
            try
            {
                ImportCandidateWrite write = await storage.ImportAsync(packagePath, progress, linked.Token).ConfigureAwait(false);
                var candidate = write.Candidate;
                if (candidate is null) return write;
                Task schedule;
                lock (session.gate)
                {
                    if (session.closing) return write;
                    if (candidate.Phase is not (ImportCandidatePhase.Ready or ImportCandidatePhase.Pending))
                        return write;
                    // Dictionary.Add throws if this id is already registered. The new candidate
                    // becomes the one being edited, starting at its first page, or no page when it
                    // has none.
                    session.importCandidates.Add(candidate.Id, candidate);
                    session.importDurableRevisions.Add(candidate.Id, candidate.Revision);
                    session.editingImportCandidate = candidate.Id;
                    session.editingImportPage = candidate.Profile.Pages.FirstOrDefault()?.Id;
                    session.Publish();
                    // Only a Pending candidate is scheduled; the schedule task is awaited outside
                    // gate.
                    schedule = candidate.Phase == ImportCandidatePhase.Pending
                        ? session.ScheduleImportLocked(candidate.Id, linked.Token) : Task.CompletedTask;
                }
                await schedule.ConfigureAwait(false);
                lock (session.gate)
                {
                    // with { } copies the store result, so only the copy carries the updated
                    // candidate.
                    ImportCandidateWrite published = write with { };
                    // The candidate may leave importCandidates while scheduling runs. The outcome
                    // is then rebuilt: a Profile6 portability entry with the same Profile id gives
                    // Registered with its content and appearance, else an existing working Profile
                    // gives Registered with that document, else the candidate is reported
                    // Abandoned with a blocking Cancelled diagnostic.
                    ImportCandidate? latest = session.importCandidates.GetValueOrDefault(candidate.Id);
                    if (latest is null)
                    {
                        if (!session.portabilityProfiles6.TryGetValue(candidate.Profile.Id, out Profile6Document? v6))
                        {
                            if (session.profiles.TryGetValue(candidate.Profile.Id, out ProfileDocument? v5))
                                latest = candidate with
                                {
                                    Profile = v5,
                                    Phase = ImportCandidatePhase.Registered,
                                    Diagnostics = ImmutableArray<ImportDiagnostic>.Empty
                                };
                            else latest = candidate with
                            {
                                Phase = ImportCandidatePhase.Abandoned,
                                Diagnostics = [PortabilityResultPresentation.Diagnostic(
                                    new ImportDiagnostic(ImportIssue.Cancelled,
                                        "The candidate was retired before Import completed.",
                                        ImportSeverity.Blocking),
                                    "Portability.Import.RetiredBeforeCompletion")]
                            };
                        }
                        else latest = candidate with
                        {
                            Profile = v6.Content,
                            Appearance = v6.Appearance,
                            Phase = ImportCandidatePhase.Registered,
                            Diagnostics = ImmutableArray<ImportDiagnostic>.Empty
                        };
                    }
                    published = published with { Candidate = latest };
                    return PortabilityResultPresentation.Import(published,
                        PortabilityResultPresentation.For(write));
                }
            }
            finally { linked.Dispose(); }
        }
    }
    /// <summary>
    /// Holds what a publication run captured: the candidate id, the candidate as first seen, the
    /// session and the import generation used in currency checks.
    /// </summary>
    private sealed class PublicationScope
    {
        public Guid id;
        public ImportCandidate captured = null!;
        public ApplicationSession session = null!;
        public CancellationToken cancellation;
        public long generation;
        /// <summary>
        /// True only for the same candidate and Profile ids, in Registered phase, with a Profile7
        /// document present.
        /// </summary>
        internal bool MatchesRegisteredCandidate(ImportCandidate c) => c.Id == id && c.Profile.Id == captured.Profile.Id &&
            c.Phase == ImportCandidatePhase.Registered && c.Profile7 is not null;
        /// <summary>
        /// CaptureNames and RecaptureNames each return the portability names read under gate at the
        /// moment of the call.
        /// </summary>
        internal ProfileCopyNames CaptureNames()
        {
            lock (session.gate) return session.PortabilityNamesLocked();
        }
        internal ProfileCopyNames RecaptureNames()
        {
            lock (session.gate) return session.PortabilityNamesLocked();
        }
    }
    private sealed class PublicationApproval
    {
        public EffectiveAudioValidation capturedAudioProof = null!;
        public ImportCandidate snapshot = null!;
        public bool approved;
        public string reserved = null!;
        public PublicationScope scope = null!;
        internal void CaptureAudioProof(EffectiveAudioValidation proof)
        {
            capturedAudioProof = proof;
        }
        /// <summary>
        /// For a Profile8 snapshot the published document gets tactical keys derived from the
        /// target. Approval is refused if already approved, cancelled, no longer current, a
        /// Profile8 audio proof is missing or not current, the candidate revision moved, blocking
        /// issues or blocking configuration diagnostics exist, the id differs from the captured
        /// one, the id is already used, an effective name matches case-insensitively, or the name
        /// is already in duplicateNames.
        /// </summary>
        internal bool Approve(ProfileDocument target)
        {
            lock (scope.session.gate)
            {
                ProfileDocument publishedProfile = snapshot.Profile8 is null ? target
                    : target with { TacticalKeys = OverlayKeyBindings.Tactical(target) };
                if (approved || scope.cancellation.IsCancellationRequested ||
                    !scope.session.ImportCurrent(scope.id, scope.generation, scope.captured.Profile) ||
                    (snapshot.Profile8 is not null && (capturedAudioProof is null ||
                        !scope.session.audio.IsCurrentEffectiveValidation(capturedAudioProof))) ||
                    scope.session.importCandidates[scope.id].Revision != snapshot.Revision ||
                    scope.session.importCandidates[scope.id].HasBlockingIssues ||
                    ApplicationSession.ImportConfigurationDiagnostics(
                        publishedProfile, scope.session.settings, snapshot.Appearance).Any(
                        d => d.Severity == ImportSeverity.Blocking) ||
                    target.Id != scope.captured.Profile.Id ||
                    scope.session.profiles.ContainsKey(target.Id) ||
                    scope.session.portabilityProfiles6.ContainsKey(target.Id) ||
                    scope.session.PortabilityNamesLocked().EffectiveNames.Values.Any(
                        name => StringComparer.OrdinalIgnoreCase.Equals(
                            name, target.Name)) ||
                    scope.session.duplicateNames.Contains(target.Name))
                    return false;
                // On success the name is reserved in duplicateNames, the approved document is
                // stored by Profile id and the candidate moves to PreparingPromotion; nothing is
                // published while the session is closing.
                approved = true; reserved = target.Name;
                scope.session.duplicateNames.Add(target.Name);
                scope.session.importPublicationApproved.Add(scope.id);
                scope.session.importApprovedProfiles[target.Id] = publishedProfile;
                scope.session.importCandidates[scope.id] =
                    scope.session.importCandidates[scope.id] with
                        { Phase = ImportCandidatePhase.PreparingPromotion };
                if (!scope.session.closing) scope.session.Publish();
                return true;
            }
        }
        /// <summary>
        /// Profile8 approval also requires the target to pass Profile8 validation and to keep the
        /// snapshot's appearance, behavior and cover, compared with ==, before the shared content
        /// approval runs.
        /// </summary>
        internal bool Approve8(Profile8Document target) =>
            Profile8Validation.Error(target) is null && target.Appearance == snapshot.Appearance &&
            target.Behavior == snapshot.Behavior && target.Cover == snapshot.Cover && Approve(target.Content);
        internal bool Approve7(Profile7Document target) => Approve(target.Content);
    }
}
