/*
 * Bundles settings, restoration context, profile evidence, a visibility flag and a cancellation
 * token into one immutable startup-activation record.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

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
