using NorreVio.Core.Audio;
using NorreVio.Core.Contracts;
using NorreVio.Core.Diagnostics;
using NorreVio.Core.Domain;
using NorreVio.Core.Hotkeys;
using NorreVio.Core.Lifecycle;
using NorreVio.Core.Persistence;
using NorreVio.Core.Platform;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private sealed record StartupActivation(
        ApplicationSettings Settings,
        RestorationContextToken Context,
        RestorationProfileEvidence Evidence,
        bool Visibility,
        CancellationToken Cancellation);
}
