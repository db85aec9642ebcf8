namespace NorreVio.Core.Application;

/// <summary>None/open, current-profile, and all-global StableProfile suppression.</summary>
public sealed record DeactivateIntent(
    Guid RequestId,
    Guid? TargetProfileId,
    long ExpectedContextGeneration,
    long ExpectedProfileIntentSequence,
    Guid SessionId);
