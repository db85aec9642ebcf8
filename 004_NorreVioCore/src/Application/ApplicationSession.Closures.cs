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
}
