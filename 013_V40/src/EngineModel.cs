/*
 * Records that pair each engine action with an allow flag and a reason; the extra permissions are
 * init-only and start denied unless the caller sets them.
 */
namespace V40;
// Prepared action permissions. Availability is evidence, never an editable capability web.
public record EnginePermission(bool Allowed,string Reason){[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public string? Code{get;init;}}
/// <summary>
/// The six positional permissions must be given at construction; any init-only property left out of
/// an object initializer keeps the default shown below.
/// </summary>
public record EngineActionAvailability(EnginePermission Integrate,EnginePermission Readapt,EnginePermission Remove,EnginePermission Replace,EnginePermission Formal,EnginePermission SetUse)
{
    /// <summary>
    /// These defaults deny with a fixed reason, and FormalMember stays false unless set.
    /// </summary>
    public EnginePermission FormalMembership{get;init;}=new(false,"Consumed membership facts awaiting reconciliation");
    public bool FormalMember{get;init;}
    /// <summary>
    /// This has no default, so it is null until set.
    /// </summary>
    public EnginePermission? IntegrateSelection{get;init;}
    public string IntegrationDisposition{get;init;}="Integrate";
    public EnginePermission ClassMigration{get;init;}=new(false,"No class-B installation in this composition");
    public EnginePermission Forget{get;init;}=new(false,"Endpoint is not integrated");
}
