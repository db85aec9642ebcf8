/*
 * Names the eight PCM admission outcomes, beginning with Accepted and Queued.
 */
namespace NorreVio.Core.Contracts;

public enum PcmAdmissionDisposition
{
    Accepted,
    Queued,
    Busy,
    SkippedNoIntent,
    SkippedCapability,
    AllUnavailable,
    DispatchFailure,
    Cancelled
}
