/*
 * Records for a post-activation check: an invariant set, per-invariant results, observed drift
 * entries and the actual state, with compatibility derived from whether every check is satisfied.
 */
namespace V40;

using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
internal record PostActivationInvariantSet(int Version, InvariantBinding[] Bindings, string Policy);
internal record InvariantResult(string Name, bool Satisfied, string Reason);
internal record ObservedDrift(string Path, string Name, string Kind, string Before, string ExpectedAfter,
    string After, string BeforeHash, string AfterHash, string FirstKnownPhase, bool NorreVioWrote,
    DependencyUse Role, bool IntersectsInvariant, string Disposition, string Writer = "UNKNOWN");
internal record PostActivationResult(string Operation, string Endpoint, string Phase, int ExpectedState,
    PostActivationInvariantSet Invariants, InvariantResult[] Checks, ObservedDrift[] Drift, CurrentState Actual,
    string EvidenceClass = "STRUCTURAL_COMPATIBILITY_NOT_PROCESSING_PROOF") {
    /// <summary>
    /// True only when every check is satisfied; an empty Checks array also yields true.
    /// </summary>
    public bool Compatible => Checks.All(c => c.Satisfied);
    /// <summary>
    /// The message lists only failed checks as "Name: Reason" joined by "; ", e.g. two failures
    /// give "A: x; B: y".
    /// </summary>
    internal void RequireCompatible() => Evidence.Require(Compatible,
        string.Join("; ", Checks.Where(c => !c.Satisfied).Select(c => c.Name + ": " + c.Reason)));
}
