/*
 * Holds an immutable, validated snapshot of integration endpoints, shared resources and
 * per-integration user intents, and checks the links between them when it is built. The collection
 * builds ordinal-sorted maps and rejects duplicate keys or endpoint ids. It then validates each
 * resource and endpoint, and checks endpoint-to-resource links in both directions with matching
 * generations. SetUse returns a new collection instead of mutating, so every change reruns all of
 * these checks. RuntimeCapabilityFact records an observed runtime state and can test whether it
 * belongs to a given endpoint, run and generation.
 */
namespace NorreVio.V38.Foundation;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

public sealed record SharedResource(string Id, long Revision, ResourceCondition Condition, ResourceDisposition Disposition, string CandidateFingerprint, string ExpectedFingerprint, string ObservedFingerprint, Evidence Provenance, Evidence? BeforeReplacement, ImmutableArray<ResourceDependency> Dependencies)
{
    public void Validate()
    {
        Integrity.Text(Id,"Id");
        Integrity.Require(Revision>=0,"Negative shared revision");
        Integrity.HashValue(CandidateFingerprint,"CandidateFingerprint"); Integrity.HashValue(ExpectedFingerprint,"ExpectedFingerprint"); Integrity.HashValue(ObservedFingerprint,"ObservedFingerprint");
        Provenance.Validate(); BeforeReplacement?.Validate();
        Integrity.Require(Enum.IsDefined(Condition)&&Enum.IsDefined(Disposition),"Unknown shared state");
        Integrity.Require(!Dependencies.IsDefault,"Missing dependency set");
        Integrity.Require(Dependencies.Distinct().Count()==Dependencies.Length,"Duplicate shared dependency");
        foreach(var d in Dependencies){Integrity.Text(d.IntegrationId,"Dependency integration");Integrity.Text(d.Generation,"Dependency generation");Integrity.Text(d.AuthorityId,"Dependency authority");Integrity.Require(Enum.IsDefined(d.Kind),"Unknown dependency kind");}
        if(Disposition==ResourceDisposition.Replaced)Integrity.Require(BeforeReplacement!=null,"Replaced resource lacks original authority");
        // Only the VerifiedCompatible condition requires the expected and observed fingerprints to
        // match; other conditions may carry differing ones.
        if(Condition==ResourceCondition.VerifiedCompatible)Integrity.Require(ExpectedFingerprint==ObservedFingerprint,"Shared compatible evidence hash mismatch");
    }
}
public sealed class IntegrationCollection
{
    public ImmutableSortedDictionary<string,EndpointAuthority> Endpoints{get;}
    public ImmutableSortedDictionary<string,SharedResource> Resources{get;}
    public ImmutableSortedDictionary<string,UserIntent> Intents{get;}
    public string UserId {get;}
    public IntegrationCollection(IEnumerable<EndpointAuthority> endpoints,IEnumerable<SharedResource> resources,IEnumerable<UserIntent> intents,string userId)
    {
        Integrity.Text(userId,"userId"); UserId=userId;
        Endpoints=Unique(endpoints,e=>e.IntegrationId); Resources=Unique(resources,r=>r.Id); Intents=Unique(intents,i=>i.IntegrationId);
        Integrity.Require(Endpoints.Values.Select(e=>e.EndpointId).Distinct(StringComparer.Ordinal).Count()==Endpoints.Count,"Two lineages cannot own the same exact endpoint");
        // Both maps are sorted with the ordinal comparer, so equal key sequences mean equal key
        // sets; endpoints {a,b} with intents {a} fail here.
        Integrity.Require(Endpoints.Keys.SequenceEqual(Intents.Keys),"Intent set must match collection");
        foreach(var r in Resources.Values) r.Validate();
        // Forward link check: every resource id an endpoint lists must exist and carry a
        // dependency naming that endpoint's integration and current generation.
        foreach(var e in Endpoints.Values){e.Validate();foreach(var id in e.ResourceIds){Integrity.Require(Resources.TryGetValue(id,out var r)&&r.Dependencies.Any(d=>d.IntegrationId==e.IntegrationId&&d.Generation==e.Generation),"Missing exact shared dependency for "+e.IntegrationId+"/"+id);}}
        // Reverse link check, for Integration-kind dependencies only: the named endpoint must
        // exist, have the same generation, and list this resource back.
        foreach(var r in Resources.Values)foreach(var d in r.Dependencies.Where(d=>d.Kind==DependencyKind.Integration)){Integrity.Require(Endpoints.TryGetValue(d.IntegrationId,out var o)&&o.Generation==d.Generation&&o.ResourceIds.Contains(r.Id),"Orphan/mismatched integration dependency");}
        foreach(var i in Intents.Values){Integrity.Require(i.Revision>=0,"Invalid intent revision");Integrity.Text(i.Source,"Intent source");i.DurableEvidence?.Validate();}
    }
    static ImmutableSortedDictionary<string,T> Unique<T>(IEnumerable<T> values,Func<T,string> key)
    {
        var b=ImmutableSortedDictionary.CreateBuilder<string,T>(StringComparer.Ordinal);
        // A repeated key makes the check fail instead of overwriting the earlier entry. For
        // example, two intents with IntegrationId "x" stop construction.
        foreach(var v in values)Integrity.Require(b.TryAdd(key(v),v),"Duplicate collection identity: "+key(v));
        return b.ToImmutable();
    }
    public IntegrationCollection SetUse(string id,bool desired)
    {var current=Intents[id];var next=current with{DesiredUse=desired,Revision=checked(current.Revision+1),Source="User",DurableEvidence=null};return new(Endpoints.Values,Resources.Values,Intents.SetItem(id,next).Values,UserId);}
}

public sealed record RuntimeCapabilityFact(string Endpoint,string Run,string Generation,string Incarnation,EffectiveState State,string? Proof,string? ProofSha256,string? Reason)
{
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? Source{get;init;}
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public DateTime? AvailableSinceUtc{get;init;}
    /// <summary>
    /// Needs exact string matches plus non-blank run, generation, incarnation, proof and proof
    /// hash. A fact built by Pending has a null proof, so it is never bound.
    /// </summary>
    public bool BoundTo(string endpoint,string run,string generation)=>Endpoint==endpoint&&Run==run&&Generation==generation&&!String.IsNullOrWhiteSpace(Run)&&!String.IsNullOrWhiteSpace(Generation)&&!String.IsNullOrWhiteSpace(Incarnation)&&!String.IsNullOrWhiteSpace(Proof)&&!String.IsNullOrWhiteSpace(ProofSha256);
    public static RuntimeCapabilityFact Pending(string endpoint,string run,string generation,string incarnation,string reason)=>new(endpoint,run,generation,incarnation,EffectiveState.Pending,null,null,reason);
}
