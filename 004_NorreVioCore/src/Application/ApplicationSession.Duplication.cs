using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>The caller's cancellation and progress for one duplicate run.</summary>
    private sealed record ProfileCopyWorkOrder(CancellationToken Cancellation, IProgress<ProfileCopyProgress>? Progress);

    private IProfileDuplicateStore duplicateStore => (IProfileDuplicateStore)store;
}
