namespace NorreVio.Core.Application;

/// <summary>
/// A long-running variant correction registered for graceful-shutdown
/// accounting; <see cref="Validation"/> completes with its structural health.
/// </summary>
public sealed record VariantEdit(
    Guid VariantId,
    Task<Contracts.AssetHealth> Validation);
