/*
 * Reports the current stage and the bytes completed, where TotalBytes may be absent.
 */
namespace NorreVio.Core.Contracts;

public sealed record ProfilePortabilityProgress(
    string Stage,
    long CompletedBytes = 0,
    long? TotalBytes = null);
