/*
 * Records for the results of engine actions: one endpoint's result, and batch members that pair it
 * with an outcome and a reason.
 */
namespace V40;

public record EngineActionResult(string Endpoint, string Operation, string Status, bool DirectEffect, bool Usable, string EvidenceDirectory);

public record EngineBatchTarget(NorreVioEngine Engine, string Endpoint);
public record EngineBatchExecutionMember(string Endpoint, string Operation, string Outcome, string Reason, EngineActionResult Result);
/// <summary>
/// Members is redeclared as a settable property seeded from the parameter, so the list can be
/// swapped after construction.
/// </summary>
public record EngineBatchExecution(string Batch, System.Collections.Generic.IReadOnlyList<EngineBatchExecutionMember> Members) { public System.Collections.Generic.IReadOnlyList<EngineBatchExecutionMember> Members { get; set; } = Members; }
public record EngineBatchMember(string Endpoint, string Outcome, string Reason, EngineActionResult Action, EngineIntegrationOutcome Integration)
{
    public string Disposition { get; init; }
    /// <summary>
    /// JsonIgnore leaves PostAction out when these records are serialized or read with
    /// System.Text.Json.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public EngineOperationalPostAction PostAction { get; init; }
}
