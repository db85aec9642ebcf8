/*
 * Record of one lifecycle step, with its tick count and optional revision.
 */
namespace NorreVio.Core.Application;

public sealed record RecordingApplicationEvent(
    long Ticks, string Phase, long? Revision = null);
