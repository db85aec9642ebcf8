/*
 * Folds one committed endpoint transaction, authorised by a CommitPermit from BatchProgress, into
 * a new IntegrationCollection. It first checks the caller's final shared resource list against the
 * prior collection, then confirms the stored endpoint still matches the authority the plan was
 * built from. Finally it removes the endpoint and its intent, or stores the revalidated canonical
 * result. The prior collection is left unchanged, and the result is a fresh collection with the
 * same user id.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace NorreVio.V38.Foundation;

public static class CollectionCommit
{
    public static IntegrationCollection Apply(IntegrationCollection prior, CommitPermit permit, EndpointAuthority? canonicalResult, IEnumerable<SharedResource> finalSharedResources)
    {
        // Each prior resource must appear exactly once in the final list, since SingleOrDefault
        // throws on duplicate ids. For resources not VerifiedCompatible, disposition, provenance
        // and pre-replacement state must be unchanged. Dependency edges other than this
        // integration's own Integration edges must match as sets.
        var input=permit.Item.Input; var finalShared=ImmutableArray.ToImmutableArray(finalSharedResources);
        // Validate that unrelated shared records are neither dropped nor given an unrelated dependency/provenance.
        foreach(var oldResource in prior.Resources.Values){ var n=finalShared.SingleOrDefault(r=>r.Id==oldResource.Id); Integrity.Require(n!=null,"Shared provenance records cannot disappear during endpoint commit"); if(oldResource.Condition!=ResourceCondition.VerifiedCompatible)Integrity.Require(n.Disposition==oldResource.Disposition&&n.Provenance==oldResource.Provenance&&n.BeforeReplacement==oldResource.BeforeReplacement,"Shared provenance changed outside endpoint authority"); var oldDependents=oldResource.Dependencies.Where(d=>d.IntegrationId!=input.IntegrationId||d.Kind!=DependencyKind.Integration).ToHashSet(); var newDependents=n.Dependencies.Where(d=>d.IntegrationId!=input.IntegrationId||d.Kind!=DependencyKind.Integration).ToHashSet(); Integrity.Require(oldDependents.SetEquals(newDependents),"Endpoint commit cannot change unrelated shared dependencies"); }
        var endpoints=prior.Endpoints; var intents=prior.Intents;
        // Authority is compared by serializing both sides with the persistence JSON options, so
        // any difference in a serialized field counts as a change since planning.
        if(input.CurrentAuthority!=null){ Integrity.Require(endpoints.TryGetValue(input.IntegrationId,out var a)&&JsonSerializer.Serialize(a,PersistenceModel.JsonOptions)==JsonSerializer.Serialize(input.CurrentAuthority,PersistenceModel.JsonOptions),"Collection authority changed since plan"); }
        else Integrity.Require(!endpoints.ContainsKey(input.IntegrationId),"New integration already exists");
        if(input.Action==StructuralAction.Remove){ Integrity.Require(canonicalResult==null,"Remove must not create a new generation"); endpoints=endpoints.Remove(input.IntegrationId); intents=intents.Remove(input.IntegrationId); }
        else
        {
            // Persisted behavior: only a revalidated concrete candidate, not raw pre-validation bytes.
            Integrity.Require(canonicalResult!=null,"Canonical result required"); canonicalResult.Validate(); Integrity.Require(canonicalResult.Integrated&&canonicalResult.Recovery==RecoveryKind.None&&canonicalResult.IntegrationId==input.IntegrationId&&canonicalResult.EndpointId==input.EndpointId&&canonicalResult.Generation==input.TargetGeneration&&canonicalResult.Contract==input.TargetContract&&canonicalResult.Validation.Status==ValidationStatus.Pending,"Canonical committed result mismatches target or claims premature sample validation");
            endpoints=endpoints.SetItem(input.IntegrationId,canonicalResult);
            // An existing intent is kept as it is; only a first integration gets a default enabled
            // intent.
            if(!intents.ContainsKey(input.IntegrationId)) intents=intents.Add(input.IntegrationId,new UserIntent(input.IntegrationId,true,0,"Successful integration default ON",null));
        }
        return new IntegrationCollection(endpoints.Values,finalShared,intents.Values,prior.UserId);
    }
}
