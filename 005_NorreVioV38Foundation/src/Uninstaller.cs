namespace NorreVio.V38.Foundation;

/// <summary>
/// Shared infrastructure is removed only when every dependency has a restoration
/// proof in the same reviewed uninstall plan.
/// </summary>
public static class SharedCleanup
{
    public static CleanupKind Evaluate(SharedResource resource, IEnumerable<ResourceDependency> provenRetired)
    {
        resource.Validate();
        if (resource.Condition == ResourceCondition.Absent) return CleanupKind.Retain;
        if (resource.Condition != ResourceCondition.VerifiedCompatible || resource.Disposition == ResourceDisposition.PreExistingIncompatible)
            return CleanupKind.Blocked;
        var retired = provenRetired.ToHashSet();
        if (resource.Dependencies.Any(d => !retired.Contains(d))) return CleanupKind.Retain;
        return resource.Disposition switch
        {
            ResourceDisposition.Created => CleanupKind.DeleteCreated,
            ResourceDisposition.Replaced => CleanupKind.RestoreReplaced,
            _ => CleanupKind.Retain,
        };
    }
}

// ── Exact endpoint uninstall without ambiguous automatic rollback ───────────

public sealed record UninstallObservation(string EndpointId, ExposedSystemState State, Evidence Observation);
