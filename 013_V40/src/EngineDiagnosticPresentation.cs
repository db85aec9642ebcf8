namespace V40;

/// <summary>Typed diagnostic presentation: state, reason and evidence without raw identity/endpoint text.</summary>
public record EngineDiagnosticPresentation(
        string State,
        string Reason,
        string EvidenceClass,
        string EvidencePath,
        string EvidenceHash);
