using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>The reorder a retried or replayed move answers for.</summary>
    private readonly record struct ReorderReplayRequest(ReorderIntent Intent);

    /// <summary>A workspace whose working document has not yet reached durable storage.</summary>
    private readonly record struct UnsavedWorkspace(CompleteApplicationProfile? Working);

    private ReorderResult ReorderResponse(ReorderIntent intent, ReorderDisposition disposition, PresentationText reason,
        long? acceptedRevision)
        => WorkspaceMovePresentation.Attach(ReorderResponse(intent, disposition, reason.Canonical, acceptedRevision), reason);
}
