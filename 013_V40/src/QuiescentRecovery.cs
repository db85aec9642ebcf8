/*
 * Records for a read-only assessment of recovering one operation, covering observed registry
 * edits, created resources, file pins and reasons, with a default evidence class label.
 */
namespace V40;

internal record RecoveryEditObservation(string Path, string Name, string CurrentDisposition, bool DurableWriteResult);

internal record QuiescentRecoveryAssessment(string Operation, string Endpoint, string PlanHash, string Phase,
    bool MayBeDisabled, string CurrentStateHash, RecoveryEditObservation[] RegistryEdits,
    ResourceAuthority[] CreatedResources, FilePin[] Evidence, bool ExactRestorationCandidate, string[] Reasons,
    string EvidenceClass = "READ_ONLY_OPERATION_SCOPED_RECOVERY_NOT_OWNERSHIP_OR_EXECUTION");
