/*
 * Nested helper types for ApplicationSession. ImportBatch prepares imports ahead of use within a
 * bounded window. PumpAsync walks paths in order, waits for a window slot before starting each
 * preparation and stores it in Prepared. Take claims a path, hands back its prepared entry
 * together with every earlier prepared entry, and frees their slots. When stopped, the pump marks
 * itself released, hands unclaimed preparations to the owner, unregisters itself and awaits
 * pending releases before disposing its token source. The remaining types are mutable state
 * holders for deactivation, retirement and gameplay tracking, plus EarlyKeyboardCapture, which
 * admits keyboard commands before normal dispatch.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private sealed partial class ImportBatch : IAsyncDisposable
    {
        /// <summary>
        /// The path is claimed first so the pump never starts it later. After release nothing is
        /// returned. Example: with entries prepared at indices 0, 1 and 3, taking the unprepared
        /// path at index 2 returns anchor null, releases 0 and 1, and frees two slots. A path not
        /// in the list gets index -1 and frees nothing earlier.
        /// </summary>
        internal (PreparedImport? Anchor, PreparedImport[] Releases) Take(string path)
        {
            Claimed.Add(path);
            if (released)
                return (null, []);
            Prepared.Remove(path, out var anchor);
            var index = anchor?.Index ?? Array.IndexOf(paths, path);
            var previous = index < 0
                ? []
                : Prepared.Where(p => p.Value.Index < index).ToArray();
            foreach (var release in previous)
                Prepared.Remove(release.Key);
            var slots = previous.Length + (anchor is null ? 0 : 1);
            if (slots > 0)
                window.Release(slots);
            return (anchor, previous.Select(e => e.Value).ToArray());
        }

        private async Task PumpAsync()
        {
            var abandonment = stopping.Token;
            Exception startup = null;
            try
            {
                for (var index = 0; index < paths.Length; index++)
                {
                    // Waiting for a slot bounds how many preparations exist at once; abandonment
                    // ends the loop instead of failing it.
                    try { await window.WaitAsync(abandonment).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (abandonment.IsCancellationRequested) { break; }
                    var path = paths[index];
                    lock (owner.gate)
                    {
                        if (abandonment.IsCancellationRequested || owner.closing)
                            break;
                        // A path already claimed or prepared returns its slot immediately, so the
                        // window count stays balanced.
                        if (Claimed.Contains(path) || Prepared.ContainsKey(path))
                        {
                            window.Release(); continue;
                        }
                        // Each preparation gets its own token source linked to the asset token,
                        // kept with the task so it can be cancelled on release.
                        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(assets);
                        Prepared[path] = new PreparedImport(index, Task.Run(() => importer.PrepareImportAsync(
                            path, cancellation.Token)), cancellation);
                    }
                }
                // Once every path is started, the pump idles until abandoned, so its cleanup runs
                // only when the batch stops.
                await Task.Delay(Timeout.Infinite, abandonment).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (abandonment.IsCancellationRequested) { }
            catch (Exception exception) { startup = exception; }
            finally
            {
                PreparedImport[] unclaimed;
                lock (owner.gate)
                {
                    // Setting released under the lock makes later Take calls return nothing. The
                    // batch unregisters only if the registry still points at this instance.
                    released = true;
                    unclaimed = Prepared.Values.ToArray();
                    Prepared.Clear();
                    if (owner.importBatches.TryGetValue(target.ProfileId, out var current) && ReferenceEquals(current, this))
                        owner.importBatches.Remove(target.ProfileId);
                }
                // Unclaimed preparations are released outside the lock.
                await owner.ReleasePreparedAsync(unclaimed).ConfigureAwait(false);
                Task[] releases;
                lock (owner.gate) releases = Releases.ToArray();
                // Observe every releaser before disposing the stopping token.
                try { await Task.WhenAll(releases).ConfigureAwait(false); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { }
                stopping.Dispose();
                if (startup is not null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(startup).Throw();
            }
        }

        /// <summary>
        /// Cancelling may find the source already disposed by the pump, which is ignored.
        /// Cancellation from the pump is swallowed, but a rethrown startup failure propagates to
        /// the caller.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try { await stopping.CancelAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { }
            try { await pump.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            Task[] releases;
            lock (owner.gate) releases = Releases.ToArray();
            await Task.WhenAll(releases).ConfigureAwait(false);
        }
    }

    private sealed class NoImportBatch : IAsyncDisposable
    {
        internal static readonly NoImportBatch Instance = new();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }


    /// <summary>
    /// Holds the mutable progress of one deactivation. Finished runs continuations asynchronously
    /// so completing it does not run waiters inline.
    /// </summary>
    private sealed class DeactivationRequest(DeactivateIntent intent, DeactivateResult result)
    {
        internal readonly DeactivateIntent Intent = intent;
        internal readonly TaskCompletionSource<DeactivateResult> Finished =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal DeactivateResult Result = result;
        internal ProfileTransitionClaim Claim;
        internal IAudioOperation[] Playback = [];
        internal IGameplayMonitoringOperation[] Monitoring = [];
        internal IPreviewOperation Preview;
        internal Task PreviewJoin;
        internal Task<RecordingResult> Recording;
        internal OverlayRetirementReceipt Host;
        internal PresentationText CancelError;
        internal bool CleanupObserved;
        internal Task<bool> CleanupObservation;
    }

    /// <summary>
    /// Admits a keyboard command before regular input handling, when the key is fresh and the
    /// session is in a matching state.
    /// </summary>
    private sealed class EarlyKeyboardCapture(ApplicationSession owner, RadialKeyObservation key,
        Func<bool> current, Func<KeyboardCommandAdmission, bool> publish)
    {
        private readonly ApplicationSession owner = owner;
        private readonly RadialKeyObservation key = key;
        private readonly Func<bool> current = current;
        private readonly Func<KeyboardCommandAdmission, bool> publish = publish;
        internal KeyboardCommandAdmission Accepted;

        internal TriggerResult Accept(Func<TriggerResult> execute, PlaybackRequest request)
        {
            // Admission needs no open radial or reserved page cycle, a page-local request on the
            // active page and profile, a current context, a suppressible and not yet seen key, and
            // acquisition at most 50 ms ago. Example: a key acquired 60 ms earlier returns
            // Unbound.
            if (!owner.EarlyKeyboardAvailable(key) || owner.radial is not null || owner.reservedPageCycle is not null
                || request.Location is not PageLocalLocation page || page.PageId != owner.activePage
                || request.ProfileId != owner.activeProfile || !current() || !owner.InputContextCurrent(key.Context)
                || !owner.CanSuppressPrincipal(key.Input.ScanCode) || !owner.NewInputObservation(key.Input)
                || key.Input.AcquiredTimestamp is not long admitted
                || owner.onDemandClock.GetElapsedTime(admitted).TotalMilliseconds > 50)
                return new(TriggerDisposition.Unbound);
            var command = new KeyboardCommandAdmission(owner, key, execute, request);
            return owner.EarlyOverlaySlotWindow() ? Retain(command) : new(TriggerDisposition.Unbound);
        }

        /// <summary>
        /// Hide requests skip the radial, page and profile checks but keep the freshness and 50 ms
        /// limits; the command dismisses the overlay.
        /// </summary>
        internal TriggerResult AcceptHide()
        {
            if (!owner.EarlyKeyboardAvailable(key) || !current() || !owner.InputContextCurrent(key.Context)
                || !owner.CanSuppressPrincipal(key.Input.ScanCode) || !owner.NewInputObservation(key.Input)
                || key.Input.AcquiredTimestamp is not long admitted
                || owner.onDemandClock.GetElapsedTime(admitted).TotalMilliseconds > 50)
                return new(TriggerDisposition.Unbound);
            var command = new KeyboardCommandAdmission(owner, key, owner.DismissOnDemandOverlay);
            return owner.EarlyOverlayHideWindow(key) ? Retain(command) : new(TriggerDisposition.Unbound);
        }

        private TriggerResult Retain(KeyboardCommandAdmission command)
        {
            // If the publish callback refuses, nothing is recorded and the key is left unbound.
            if (!publish(command)) return new(TriggerDisposition.Unbound);
            owner.AcceptInputObservation(key.Input);
            owner.radialKeySource = key.Input.ObservationSource;
            // A null observation sequence keeps the previously recorded sequence.
            owner.radialKeySequence = key.Input.ObservationSequence ?? owner.radialKeySequence;
            // The volatile write makes the pending admission visible to other threads only after
            // the fields above are written.
            Volatile.Write(ref owner.pendingKeyboardAdmission, command);
            Accepted = command;
            return new(TriggerDisposition.Admitted) { PrincipalKeyConsumed = true, AdmittedEarly = true };
        }
    }

    /// <summary>
    /// Mutable record of one effective-profile retirement; State takes a snapshot that includes the
    /// ids of the current playbacks and monitoring operations.
    /// </summary>
    private sealed class RetirementRequest
    {
        internal readonly Guid Id = Guid.NewGuid();
        internal readonly ProfileDocument Working;
        internal readonly ProfileDocument Effective;
        internal readonly RestorationContextToken Context;
        internal readonly long ProfileIntent;
        internal readonly ImmutableArray<Guid> RemovedPages;
        internal readonly ImmutableArray<Guid> RemovedIndependent;
        internal readonly CancellationTokenSource Cancellation = new();
        internal readonly TaskCompletionSource<EffectiveRetirementState> Finished =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal EffectiveRetirementStatus Status = EffectiveRetirementStatus.Started;
        internal string Detail;
        internal long ValidationGeneration;
        internal RestorationOperation Clear;
        internal ProfileTransitionClaim Claim;
        internal IAudioOperation[] Playbacks = [];
        internal IGameplayMonitoringOperation[] Monitoring = [];

        public RetirementRequest(ProfileDocument working, ProfileDocument effective, RestorationContextToken context,
            long profileIntent, ImmutableArray<Guid> removedPages, ImmutableArray<Guid> removedIndependent)
        {
            Working = working; Effective = effective; Context = context;
            ProfileIntent = profileIntent;
            RemovedPages = removedPages; RemovedIndependent = removedIndependent;
        }

        internal EffectiveRetirementState State => new(Id, Working.Id, Working.Revision, Effective.Revision,
            Context.ContextGeneration, ValidationGeneration, Status, Detail, Clear, RemovedPages, RemovedIndependent,
            Playbacks.Select(p => p.Id).ToImmutableArray(),
            Monitoring.Select(m => m.State.PlaybackId).ToImmutableArray());
    }

    /// <summary>
    /// The owner is identified by its target and context generation; the other fields are replaced
    /// as attempts, failures and terminals arrive.
    /// </summary>
    private sealed class GameplayOwner(SlotTarget target, long context)
    {
        internal readonly SlotTarget Target = target;
        internal readonly long Context = context;
        internal long Impulse;
        internal GameplayAttempt Latest;
        internal GameplayFailureEpisode Failure;
        internal GameplayDiagnosticSummary Diagnostics;
        internal GameplayTerminalEpisode Terminal;
    }

    /// <summary>
    /// Per-operation gameplay state; Facts only moves forward through ApplyGameplayFacts, and
    /// ActuallyRetired stays set once set.
    /// </summary>
    private sealed class GameplayPlayback(GameplayAttempt attempt, IAudioOperation operation, GameplayOwner owner)
    {
        internal readonly GameplayAttempt Attempt = attempt;
        internal readonly IAudioOperation Operation = operation;
        internal readonly GameplayOwner Owner = owner;
        internal PlaybackObservationSnapshot Facts;
        internal PlaybackResult Result;
        internal string ObservationError;
        internal string LastDiagnostic;
        internal bool ActuallyRetired;
    }

    private sealed record InactiveAppearance(ProfileWorkspaceToken Workspace, PageContextToken Page);


}
