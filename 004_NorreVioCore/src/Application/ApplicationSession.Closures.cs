/*
 * Holds the values captured for the session's asynchronous work: an export run, a desktop
 * Appearance entry with its resume state, a name-match target, and frames that reorder and
 * transfer helpers take by reference. The two static helpers pass a frame's state on to
 * SafeReorderMembers.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Captured state of one complete-copy export run (see <c>ExportAsync</c>).</summary>
    private sealed partial class ExportRun
    {
        public ApplicationSession session = null!;
        public IProfilePortabilityStore storage = null!;
        public CopyCapture capture = null!;
        public string destination = null!;
        public ProfileExportDestination? expectedDestination;
        public ExportWithoutCoverConfirmation? exportWithoutCover;
        public bool overwrite;
        public IProgress<ProfilePortabilityProgress>? progress;
        public CancellationToken cancellation;
    }

    /// <summary>Captured state of one desktop Appearance entry (its continuation is <c>EditorOpening</c>).</summary>
    private sealed partial class DesktopAppearanceEntryRun
    {
        public ApplicationSession session = null!;
        public Guid profileId;
        public long contextGeneration;
        public DesktopAppearanceEntry captured = null!;
        public Task transition = null!;

        internal partial struct EditorOpening
        {
            /// <summary>
            /// These fields let the continuation resume between awaits. They hold the phase to
            /// resume at, the builder that completes the returned task, and the pending awaiters
            /// for the transition and the dispatch.
            /// </summary>
            public int phase;
            public AsyncTaskMethodBuilder<ApplicationCommandResult> builder;
            public DesktopAppearanceEntryRun run;
            public ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingTransition;
            public ConfiguredTaskAwaitable<ApplicationCommandResult>.ConfiguredTaskAwaiter pendingDispatch;
        }
    }

    private sealed partial class NameMatch
    {
        public ProfileDocument target = null!;
    }

    // Frames the reorder and transfer closures take by reference.
    private struct SelectionReorderFrame { public ApplicationSession session; }
    private struct VariantReorderFrame { public ApplicationSession session; }
    private struct SlotTransferFrame { public ProfileApplicationState state; }
    private struct TransferResultFrame { public ProfileApplicationState state; }

    /// <summary>
    /// The frame arrives by `ref` and its state is passed on by readonly reference, so the helper
    /// cannot reassign it.
    /// </summary>
    private static ImmutableArray<Guid> SlotTransferMembers(ReorderCollection collection, ref SlotTransferFrame a)
        => SafeReorderMembers(collection, in a.state);

    private static ImmutableArray<Guid> TransferResultMembers(ReorderCollection collection, ref TransferResultFrame a)
        => SafeReorderMembers(collection, in a.state);
}
