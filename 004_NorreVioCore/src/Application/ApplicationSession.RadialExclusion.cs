/*
 * Pairs a source id with a primary value and cycle number.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private sealed record ReservedPageCycle(Guid Source, int Primary, long Cycle);
}
