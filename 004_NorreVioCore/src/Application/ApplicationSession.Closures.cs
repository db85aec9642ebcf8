using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Captured state of one complete-copy export run (see <c>ExportAsync</c>).</summary>
    private sealed partial class im
    {
        public ApplicationSession edh = null!;
        public IProfilePortabilityStore storage = null!;
        public CopyCapture capture = null!;
        public string destination = null!;
        public ProfileExportDestination? expectedDestination;
        public ExportWithoutCoverConfirmation? exportWithoutCover;
        public bool overwrite;
        public IProgress<ProfilePortabilityProgress>? progress;
        public CancellationToken cancellation;
    }

    /// <summary>Captured state of one desktop Appearance entry (its continuation is <c>qn</c>).</summary>
    private sealed partial class hc
    {
        public ApplicationSession eae = null!;
        public Guid profileId;
        public long contextGeneration;
        public DesktopAppearanceEntry captured = null!;
        public Task transition = null!;

        internal partial struct qn
        {
            public int fuu;
            public AsyncTaskMethodBuilder<ApplicationCommandResult> fuv;
            public hc fuw;
            public ConfiguredTaskAwaitable.ConfiguredTaskAwaiter fux;
            public ConfiguredTaskAwaitable<ApplicationCommandResult>.ConfiguredTaskAwaiter fuy;
        }
    }

    private sealed partial class NameMatch
    {
        public ProfileDocument target = null!;
    }

    // Frames the closures in ApplicationSession.47.cs take by reference.
    private struct bi { public ApplicationSession dpw; }
    private struct bo { public ApplicationSession dqh; }
    private struct bm { public ProfileApplicationState state; }
    private struct bw { public ProfileApplicationState state; }

    private static ImmutableArray<Guid> bxa(ReorderCollection collection, ref bm a)
        => SafeReorderMembers(collection, in a.state);

    private static ImmutableArray<Guid> bxb(ReorderCollection collection, ref bw a)
        => SafeReorderMembers(collection, in a.state);
}
