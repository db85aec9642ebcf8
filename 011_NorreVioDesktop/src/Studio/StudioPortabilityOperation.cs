using NorreVio.Core.Application;
using NorreVio.Core.Contracts;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// One pending portability request's bounded observable result. File paths,
/// streams, credentials, and task handles are intentionally outside this type.
/// </summary>
public sealed class StudioPortabilityOperation
{
    private IssueCopy status;

    public StudioPortabilityOperation(string kind, string target)
    {
        RequestId = Guid.NewGuid();
        Kind = kind;
        Target = target;
        status = PortabilityText.C("Status.Validating", "Validating");
        Pending = true;
        Cancellation = new CancellationTokenSource();
    }

    public Guid RequestId { get; }

    public string Kind { get; }

    public string Target { get; }

    public string Status { get => status.Canonical; internal set => status = (IssueCopy)value; }

    internal IssueCopy StatusCopy { get => status; set => status = value; }

    internal object KindDisplay => PortabilityText.Operation(Kind);

    public bool Pending { get; internal set; }

    public CancellationTokenSource Cancellation { get; }

    public ProfileCoverEditResult? Cover { get; internal set; }

    public ProfileExportResult? Export { get; internal set; }

    public ProfileDuplicateResult? Duplicate { get; internal set; }

    public ImportCandidateWrite? Import { get; internal set; }

    /// <summary>
    /// First concrete local or unexpected fault.
    /// </summary>
    public Exception? Failure { get; internal set; }

    public bool Deleted { get; internal set; }

    public bool Cancelled { get; internal set; }

    public bool CandidateActionCompleted { get; internal set; }

    public bool CandidateNeedsRepair { get; internal set; }

    public ImportCandidate? CandidateAfterAction { get; internal set; }

    public PortabilityRecoveryResult? Recovery { get; internal set; }

    public Guid? ProfileId { get; internal set; }

    /// <summary>
    /// Prior operation whose result is still uncertain. Null is valid when no
    /// such operation is known.
    /// </summary>
    public StudioPortabilityOperation? UnresolvedPrior { get; internal set; }

    public bool Uncertain =>
        Recovery is not null
            ? Recovery.Outcome == CommitOutcome.Uncertain
            : UnresolvedPrior is not null ||
              Export?.Write.Outcome == CommitOutcome.Uncertain ||
              Duplicate?.Outcome == CommitOutcome.Uncertain ||
              Import?.Outcome == CommitOutcome.Uncertain;

    /// <summary>
    /// True once this operation has its own observed result.
    /// </summary>
    public bool HasResult =>
        Cover is not null ||
        Export is not null ||
        Duplicate is not null ||
        Import is not null ||
        Deleted ||
        CandidateActionCompleted ||
        Recovery is not null;

    /// <summary>
    /// True when a completed operation did not prove domain success: an
    /// uncertain outcome, a local fault, no result without cancellation, a
    /// candidate needing repair, a failed export, duplicate or import, a
    /// rejected cover, or a recovery that did not converge cleanly.
    /// </summary>
    public bool NeedsAttention =>
        !Pending &&
        Recovery is not { Outcome: CommitOutcome.Committed } &&
        (Uncertain ||
        Failure is not null ||
        (!Cancelled && !HasResult) ||
        CandidateNeedsRepair ||
        Export is not null and not { Success: true } ||
        Duplicate is not null and not { Success: true } ||
        Import is not null and { Profile: null } ||
        Cover is not null and not { Accepted: true } ||
        Recovery is not null and not { Outcome: CommitOutcome.Committed });

    public string Summary => SummaryCopy.Canonical;

    internal IssueCopy SummaryCopy => Pending
        ? PortabilityText.C("Summary.Pending", Kind + " in progress…", KindDisplay)
        : Uncertain
            ? PortabilityText.C("Summary.Uncertain", Kind + " could not be confirmed. NorreVio checks automatically; check the selected file or your library before trying again.", KindDisplay)
            : NeedsAttention
                ? PortabilityText.C("Summary.Attention", Kind + " needs attention. Check the selected file or affected Profile and Review Issues.", KindDisplay)
                : Cancelled
                    ? PortabilityText.C("Summary.Cancelled", Kind + " was canceled.", KindDisplay)
                    : PortabilityText.C("Summary.Finished", Kind + " finished.", KindDisplay);

    /// <summary>
    /// Candidate identity of the unresolved prior operation, or else of this
    /// operation's import.
    /// </summary>
    internal Guid? UnresolvedCandidateId =>
        UnresolvedPrior?.UnresolvedCandidateId ?? Import?.Candidate?.Id;
}
