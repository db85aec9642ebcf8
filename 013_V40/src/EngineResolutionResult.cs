namespace V40;

/// <summary>The presented result of resolving one endpoint's current contract.</summary>
public sealed record EngineResolutionResult(string Endpoint, string Status, string Source, string Reason,
    string Fingerprint, string? RecipeId, bool TechnicalDiscovery);

/// <summary>The persisted last resolution results, sealed by their digest.</summary>
internal sealed record ResolutionPresentationSnapshot(int Schema, EngineResolutionResult[] Results, string Hash);

/// <summary>One ranked candidate of an endpoint's resolution search.</summary>
public sealed record EngineCandidateSummary(string Id, int Rank, string Outcome, string Reason);
