/*
 * Declares the private helper types the session uses for appearance editing, for the targets an
 * observed input can resolve to, and for batches of audio imports prepared ahead of use. An
 * ImportBatch copies the caller's path list and links its own stop source to the profile's asset
 * token. Start runs the batch's pump on the thread pool and registers that task with the owning
 * session under the target's profile id. Prepared and Claimed compare paths ordinally, so paths
 * that differ only in letter case are separate entries.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace NorreVio.Core.Application;

using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

/// <summary>
/// Owns in-memory application state and admits, orders, rejects, and retains transactions.
/// </summary>
public sealed partial class ApplicationSession {
    /// <summary>
    /// Token, profile intent and monitor are fixed when the editor is created. Base, LastSequence,
    /// LastRequest and LastResult are plain mutable fields that change as the edit proceeds.
    /// </summary>
    private sealed class AppearanceEditor {
        internal readonly AppearanceEditToken Token;
        internal readonly long ProfileIntent;
        internal readonly PreferredMonitor Monitor;
        internal AppearanceBase Base;
        internal long LastSequence;
        internal AppearancePatchRequest? LastRequest;
        internal AppearancePatchResult? LastResult;

        public AppearanceEditor(AppearanceEditToken token, long profileIntent, AppearanceBase basis, PreferredMonitor monitor) {
            Token = token;
            ProfileIntent = profileIntent;
            Monitor = monitor;
            Base = basis;
        }
    }

    /// <summary>
    /// Pairs one appearance field path with a reader and an applier over ProfileAppearance. Value
    /// is typed as object, so a single record type covers fields of any type.
    /// </summary>
    private sealed record AppearanceWrite(AppearanceFieldPath Path, Func<ProfileAppearance, object> Read, Func<ProfileAppearance, ProfileAppearance> Apply, object Value);


    /// <summary>
    /// Every concrete target is a sealed record, so targets carrying equal data compare equal.
    /// </summary>
    private abstract record InputTarget;

    private sealed record GlobalInputTarget(GlobalAction Action) : InputTarget;

    private sealed record PositionInputTarget(int Position) : InputTarget;

    private sealed record NavigationInputTarget : InputTarget;

    private sealed record HideOverlayInputTarget : InputTarget;

    private sealed record TacticalHoldInputTarget : InputTarget;

    private sealed record TacticalNavigationInputTarget : InputTarget;

    private sealed record IndependentInputTarget(SlotTarget Slot) : InputTarget;

    /// <summary>
    /// Ties a path's position in the batch to the task preparing it and to the source that can
    /// cancel that task.
    /// </summary>
    private sealed class PreparedImport {
        internal readonly int Index;
        internal readonly Task<IPreparedAudioSource> Work;
        internal readonly CancellationTokenSource Cancellation;

        public PreparedImport(int index, Task<IPreparedAudioSource> work, CancellationTokenSource cancellation) {
            Index = index;
            Work = work;
            Cancellation = cancellation;
        }
    }

    private sealed partial class ImportBatch : IAsyncDisposable {
        private readonly ApplicationSession owner;
        private readonly SlotTarget target;
        private readonly IAudioSourceImporter importer;
        private readonly string[] paths;
        private readonly CancellationToken assets;
        private readonly CancellationTokenSource stopping;
        /// <summary>
        /// The semaphore starts with a count of two, so at most two holders can be inside the
        /// window at the same time.
        /// </summary>
        private readonly SemaphoreSlim window = new(2);
        private bool released;
        internal readonly Dictionary<string, PreparedImport> Prepared = new(StringComparer.Ordinal);
        internal readonly HashSet<string> Claimed = new(StringComparer.Ordinal);
        internal readonly List<Task> Releases = [];
        /// <summary>
        /// Starts as an already completed task, so awaiting the pump before Start has run does not
        /// hang.
        /// </summary>
        private Task pump = Task.CompletedTask;

        internal ImportBatch(
            ApplicationSession owner,
            SlotTarget target,
            IAudioSourceImporter importer,
            IReadOnlyList<string> paths,
            CancellationToken assets) {
            this.owner = owner;
            this.target = target;
            this.importer = importer;
            // The spread builds a new array, so later changes to the caller's list do not reach
            // the batch.
            this.paths = [.. paths];
            this.assets = assets;
            // Cancelling the profile's asset token also stops the batch, but the batch can be
            // stopped on its own without cancelling the asset token.
            this.stopping = CancellationTokenSource.CreateLinkedTokenSource(assets);
        }

        internal SlotTarget Target => target;

        internal void Start() {
            // TrackImportBatch adds the pump task to importBatchWork and validationWork until it
            // finishes, keyed by the target's profile id.
            pump = Task.Run(PumpAsync);
            owner.TrackImportBatch(pump, target.ProfileId);
        }
    }
}
