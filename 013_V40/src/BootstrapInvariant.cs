/*
 * Immutable records describe who owns an endpoint, the resources and shared revision it depends
 * on, files pinned by path and SHA-256 hash, and which endpoint fills a role in a flow.
 */
using System.Text.Json.Serialization;

namespace V40;
record FilePin(string Path,string Sha256);
record SharedRevision(string Id,string Parent,string DllPath,string DllHash,ProvenanceKind Provenance,FilePin[]Dependencies,string[]Consumers);
/// <summary>
/// When serialized with System.Text.Json, the last three fields are left out if null, but a null
/// CreatedDirectories is still written.
/// </summary>
record ResourceAuthority(string Path,ProvenanceKind Provenance,string StableHash,long Length,string PreservationReceipt,string[]? CreatedDirectories=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? FileIdentity=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]FilePin? CreationReceipt=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]string? CreatorOperation=null);
record EndpointOwner(string Endpoint,string Run,string Generation,bool Use,ContractProvenance Contract,ResourceAuthority[]Resources,SharedRevision Shared,string EffectHash,bool PermanentDisplacement=false);
record DefaultRoleBinding(string Flow,int Role,string Endpoint);
