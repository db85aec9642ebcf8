/*
 * Attaches presentation text to reorder and slot-transfer results through weak tables, so each
 * entry lives only as long as its result. A lookup with nothing attached falls back to the
 * result's raw reason and increases a shared counter.
 */
namespace NorreVio.Core.Contracts;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using NorreVio.Core.Application;

public static class WorkspaceMovePresentation
{
    private static readonly ConditionalWeakTable<ReorderResult, PresentationText> orders = new();
    private static readonly ConditionalWeakTable<SlotTransferResult, PresentationText> transfers = new();
    /// <summary>
    /// Shared by both lookup kinds; reads go through Interlocked so the 64-bit value is never torn.
    /// </summary>
    private static long missing;
    public static long MissingPresentationCount => Interlocked.Read(ref missing);

    public static ReorderResult Attach(ReorderResult result, PresentationText reason)
    {
        orders.Add(result, reason);
        return result;
    }

    public static SlotTransferResult Attach(SlotTransferResult result, PresentationText reason)
    {
        transfers.Add(result, reason);
        return result;
    }

    public static PresentationText For(ReorderResult result)
        => orders.TryGetValue(result, out PresentationText? text) ? text : Unknown(result.Reason);

    public static PresentationText For(SlotTransferResult result)
        => transfers.TryGetValue(result, out PresentationText? text) ? text : Unknown(result.Reason);

    private static PresentationText Unknown(string? canonical)
    {
        // Only the first fallback in the process traces a warning; later fallbacks just raise the
        // count.
        if (Interlocked.Increment(ref missing) == 1) Trace.TraceWarning("L10N:workspace-move-presentation-missing; canonical diagnostic retained.");
        return PresentationText.Raw(canonical);
    }
}
