/*
 * These nested classes hold the state of an ApplicationSession's background runs: importing a
 * portability package, validating a profile's audio variants while it is prepared, a later audio
 * processing pass, and profile copying. Each run keeps a reference to the session and takes
 * session.gate whenever it reads or changes the session's shared maps, while package import, asset
 * validation and processing run outside the lock. An import waits on portabilityOrder before
 * writing and approves its target through a callback that reserves the name and id under the gate.
 * Preparation and processing runs check IsCurrent before touching the session, so work on a
 * deleted, restarted or closed profile is dropped.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Inputs for one package import; ReadSettings and ReadNames are the fallbacks used when no
    /// reader delegate was supplied, and ReadNames reads the names under session.gate.
    /// </summary>
    private sealed class PortabilityImport
    {
        public ApplicationSession session;
        public CancellationToken cancellation;
        public string packagePath;
        public IProgress<ProfilePortabilityProgress> progress;
        public Func<ApplicationSettings> settingsReader;
        public Func<ProfileCopyNames> namesReader;
        public PortabilityImport() { }
        internal ApplicationSettings ReadSettings() { return session.Settings; }
        internal ProfileCopyNames ReadNames() { lock (session.gate) { return session.PortabilityNamesLocked(); } }
    }
    private sealed class PortabilityImportRun
    {
        public IProfile8ApplicationStore storage;
        public long navigation;
        public PortabilityImport request;
        public PortabilityImportRun() { }
        /// <summary>
        /// The linked token cancels the import when the session's lifetime ends, the caller
        /// cancels, or portability stopping is signalled, whichever comes first.
        /// </summary>
        internal async Task<Profile8ImportWrite> RunAsync()
        {
            using System.Threading.CancellationTokenSource linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource([request.session.lifetime.Token, request.cancellation, request.session.portabilityStopping.Token]);
            PortabilityImportApproval approval = new() { import = this, linked = linked };
            bool orderHeld = false;
            // The ??= stores the fallback reader on the request, so later reads of the request see
            // the same delegate.
            Profile8PortabilityService service = new(storage, request.session.ManagedAssets, request.session.audio, request.settingsReader ??= request.ReadSettings);
            try
            {
                try
                {
                    // orderHeld is set only after the wait succeeds, so a cancelled wait never
                    // releases a slot it did not take.
                    await request.session.portabilityOrder.WaitAsync(linked.Token).ConfigureAwait(false);
                    orderHeld = true;
                    Profile8ImportWrite write = await service.ImportAsync(request.packagePath, request.namesReader ??= request.ReadNames, approval.TryApprove, request.progress, linked.Token).ConfigureAwait(false);
                    lock (request.session.gate)
                    {
                        // The second argument is true only if no newer workspace request arrived
                        // since this run captured its navigation generation.
                        if (!request.session.closing && write.Outcome == CommitOutcome.Committed && write.Profile is Profile8Document profile) request.session.PublishPortability8(profile, navigation == request.session.workspaceRequestGeneration);
                        // A candidate that has not reached Registered is recorded with its
                        // revision and published so it stays visible.
                        if (write.Candidate is { Phase: not ImportCandidatePhase.Registered } candidate) { request.session.importCandidates[candidate.Id] = candidate; request.session.importDurableRevisions[candidate.Id] = candidate.Revision; request.session.Publish(null, null, null, null); }
                        // Once the outcome is known, the name reservation and approved profile are
                        // released; on Uncertain they stay held so no other import can claim the
                        // same name or id.
                        if (write.Outcome is not CommitOutcome.Uncertain) { if (approval.reserved is not null) request.session.duplicateNames.Remove(approval.reserved); if (approval.approved is { } exact) request.session.importApprovedProfiles.Remove(exact); }
                    }
                    return write;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    lock (request.session.gate) { if (approval.approved is null && approval.reserved is not null) request.session.duplicateNames.Remove(approval.reserved); }
                    // The failure is reported as NotApplied when nothing was approved, and as
                    // Uncertain once approval happened, because the write may already have
                    // started.
                    return PortabilityResultPresentation.Import8(new Profile8ImportWrite(approval.approved is null ? CommitOutcome.NotApplied : CommitOutcome.Uncertain, null, null, default, null, exception.Message), ExceptionPresentation.For(exception));
                }
            }
            finally
            {
                if (orderHeld) request.session.portabilityOrder.Release();
                // Recovery is scheduled on every exit path, including failures and cancellation.
                request.session.ScheduleAutomaticPortabilityRecovery();
            }
        }
    }
    /// <summary>
    /// Approval callback handed to the import service; approved is set at most once per run.
    /// </summary>
    private sealed class PortabilityImportApproval
    {
        public System.Threading.CancellationTokenSource? linked;
        public Guid? approved;
        public string? reserved;
        public PortabilityImportRun import;
        public PortabilityImportApproval() { }
        /// <summary>
        /// Returns false to refuse the target, and true after reserving it for this run.
        /// </summary>
        internal bool TryApprove(Profile8Document target)
        {
            lock (import.request.session.gate)
            {
                // Validation runs on a copy whose TacticalKeys are recomputed, and that same copy
                // is what gets stored as approved.
                ProfileDocument tactical = target.Content with { TacticalKeys = OverlayKeyBindings.Tactical(target.Content) };
                // Refused when the session is closing, the run is cancelled, a target was already
                // approved, the id exists or is approved by another import, either validation
                // reports an error, or the name is already reserved.
                if (import.request.session.closing || linked!.IsCancellationRequested || approved is not null || import.request.session.profiles.ContainsKey(target.Content.Id) || import.request.session.importApprovedProfiles.ContainsKey(target.Content.Id) || ConfigurationValidation.Error(tactical, import.request.session.settings) is not null || Profile8Validation.Error(target) is not null || import.request.session.duplicateNames.Contains(target.Content.Name)) return false;
                // Checking and reserving under the same lock keeps two concurrent imports from
                // both approving the same name or id.
                approved = target.Content.Id; reserved = target.Content.Name; import.request.session.duplicateNames.Add(reserved); import.request.session.importApprovedProfiles[target.Content.Id] = tactical; return true;
            }
        }
    }
    private sealed class ProfilePreparationRun
    {
        public ApplicationSession session;
        public Guid id;
        public PreparingProfile preparation;
        public ProfileDocument profile;
        public IDisposable[] held;
        public Func<VariantDocument, CancellationToken, ValueTask>? variantValidator;
        public ProfilePreparationRun() { }
        /// <summary>
        /// True only while the session is open, the profile is not deleted, this exact preparation
        /// object is still registered for the id, and the profile's context generation matches the
        /// one it started with.
        /// </summary>
        internal bool IsCurrent()
        {
            return !session.closing && !session.deletedProfiles.Contains(id) && ReferenceEquals(session.preparingProfiles.GetValueOrDefault(id), preparation) && session.ProfileContextGeneration(id) == preparation.Context;
        }
        internal async Task RunAsync()
        {
            try
            {
                try
                {
                    // PreparationParallelism caps concurrent validations, and cancelling the
                    // preparation stops the loop.
                    ParallelOptions options = new() { MaxDegreeOfParallelism = PreparationParallelism, CancellationToken = preparation.Cancellation.Token };
                    // Every variant of every slot is validated; Item2 is the slot's content.
                    IEnumerable<VariantDocument> variants = SlotOwnership.EnumerateSlots(profile).SelectMany(slot => (IEnumerable<VariantDocument>)slot.Item2.Variants);
                    // The validator defaults to ValidateVariantAsync and is stored on first use.
                    await Parallel.ForEachAsync(variants, options, variantValidator ??= ValidateVariantAsync).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (preparation.Cancellation.IsCancellationRequested) { }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // The full exception text is kept, unlike the processing pass, which keeps
                    // only the message.
                    lock (session.gate) { preparation.Error = "Profile audio preparation failed: " + exception; }
                }
            }
            finally
            {
                // Held assets are released on every exit, before the gate is taken.
                ReleaseAssets(held);
                lock (session.gate)
                {
                    // Pending is cleared even for stale runs, but the follow-up steps run only
                    // while this preparation is current.
                    preparation.Pending = false;
                    if (IsCurrent())
                    {
                        session.ReevaluateAudioEvidence(id);
                        session.Publish(session.profiles.GetValueOrDefault(id), null, null, null);
                        // The processing pass starts only after preparation finished and health
                        // was re-evaluated.
                        session.StartProcessingPass(id, preparation);
                    }
                }
            }
        }
        /// <summary>
        /// The current check and request capture happen under the lock, the slow validation runs
        /// outside it, and the result is applied only if the run is still current.
        /// </summary>
        internal async ValueTask ValidateVariantAsync(VariantDocument variant, CancellationToken cancellation)
        {
            AssetValidationRequest request;
            lock (session.gate)
            {
                if (!IsCurrent()) return;
                preparation.Cancellation.Token.ThrowIfCancellationRequested();
                AssetHealth? known = session.health.GetValueOrDefault((id, variant.Id));
                // A variant whose known health is still current is skipped.
                if (known is not null && session.audio.IsCurrentHealth(known)) return;
                request = session.audio.CaptureValidation(id, variant.Id, variant.Asset);
            }
            AssetHealth health = await session.audio.ValidateAsync(request, preparation.Cancellation.Token).ConfigureAwait(false);
            lock (session.gate)
            {
                if (IsCurrent()) session.ApplyHealth(health);
            }
        }
    }
    private sealed class ProcessingPassRun
    {
        public ApplicationSession session;
        public Guid id;
        public PreparingProfile preparation;
        public ProfileDocument profile;
        public CancellationToken cancellation;
        public IDisposable[] held;
        public ProcessingPassRun() { }
        internal bool IsCurrent()
        {
            return !session.closing && !session.deletedProfiles.Contains(id) && ReferenceEquals(session.preparingProfiles.GetValueOrDefault(id), preparation) && session.ProfileContextGeneration(id) == preparation.Context;
        }
        internal async Task RunAsync()
        {
            EffectiveAudioValidation? validation = null;
            try
            {
                try
                {
                    // validation stays null on cancellation or failure, so the finally block
                    // publishes nothing.
                    validation = await session.audio.ProcessEffectiveAsync(profile, ProcessingPassParallelism, cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    lock (session.gate)
                    {
                        // ??= keeps an earlier error, such as one from preparation, rather than
                        // overwriting it.
                        if (IsCurrent()) preparation.Error ??= "Background audio processing failed: " + exception.Message;
                    }
                }
            }
            finally
            {
                ReleaseAssets(held);
                lock (session.gate)
                {
                    // Publishing happens only when the pass reveals a verdict that differs from
                    // what was known.
                    if (validation is not null && IsCurrent() && session.RevealsNewProcessingVerdict(id, validation))
                    {
                        session.ReevaluateAudioEvidence(id);
                        session.Publish(session.profiles.GetValueOrDefault(id), null, null, null);
                    }
                }
            }
        }
        /// <summary>
        /// Removes the task from both work sets, whichever of them holds it.
        /// </summary>
        internal void ForgetWork(Task task)
        {
            lock (session.gate)
            {
                session.validationWork.Remove(task);
                session.processingPassWork.Remove(task);
            }
        }
    }
    /// <summary>
    /// Inputs for copying one profile; ReadNames reads the current names under session.gate.
    /// </summary>
    private sealed class ProfileCopyRequest
    {
        public CancellationToken cancellation;
        public ApplicationSession session;
        public IProgress<ProfileCopyProgress>? progress;
        public Guid profileId;
        public ProfileCopyRequest() { }
        internal ProfileCopyNames ReadNames() { lock (session.gate) return session.PortabilityNamesLocked(); }
    }
    private sealed partial class ProfileCopyState
    {
        /// <summary>
        /// Working state for one copy, tying the captured data and duplicate store to the request.
        /// </summary>
        public CopyCapture capture;
        public IProfileDuplicateStore duplicateStore;
        public ProfileCopyRequest request;
        public ProfileCopyState() { }
    }
}
