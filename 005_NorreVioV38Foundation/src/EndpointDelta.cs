namespace NorreVio.V38.Foundation;

/// <summary>One planned change of an exact endpoint field, from its before to its after fingerprint.</summary>
public sealed record EndpointDelta(
    string EndpointId,
    EndpointField Field,
    string BeforeFingerprint,
    string AfterFingerprint,
    bool Required,
    bool Privileged);
