/*
 * Declares two positional records for a resource operation's intent and its creation result, both
 * carrying Operation, PlanHash and Endpoint.
 */
namespace V40;

/// <summary>
/// Record equality compares the Directories array by reference, so two intents with equal-content
/// arrays are still unequal.
/// </summary>
internal record ResourceIntent(string Operation, string PlanHash, string ReviewHash, string Endpoint, string Path, string Type, ProvenanceKind IntendedProvenance, bool PriorExists, FilePin Payload, string SecurityPolicy, DirectoryObservation[] Directories, DateTime Utc);
/// <summary>
/// Callers who omit the last two arguments get EvidenceClass "RECORDED_CREATION" and a null
/// ReconstructionEvidence.
/// </summary>
internal record ResourceCreationResult(string Operation, string PlanHash, string Endpoint, ResourceAuthority Authority, DirectoryObservation[] Directories, string Security, DateTime Utc, string EvidenceClass = "RECORDED_CREATION", FilePin[] ReconstructionEvidence = null);
