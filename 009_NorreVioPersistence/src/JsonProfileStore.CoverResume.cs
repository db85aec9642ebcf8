/*
 * Finishes or recovers a recorded cover-image change for one profile, and resumes one from
 * snapshots the caller supplies. Recovery first proves that the stored profile document descends
 * from the receipt's target through the chain of receipts. It then confirms the new cover's
 * registry entry and file, and retires the old cover: flag it Retiring in the registry, advance
 * the receipt phase, re-check authority, delete the file, and drop the registry entry. Each phase
 * advance is published before the next step, so a later run picks up from the recorded phase.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore:IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
/// <summary>
/// This method does not take the per-profile order semaphore. It holds registryGate only around
/// registry reads and writes, and lifetimeGate only around the lease and deleting checks. Refusals
/// come back as results with a presentation key; failures of the I/O calls are not caught here.
/// </summary>
async Task<CoverOperationResult> RecoverCoverLocked(CoverOperationReceipt receipt)
{
    var owner=receipt.OwnerProfileId; var currentBytes=await files.ReadBytes(files.ProfilePath(owner)); var current=DecodeCoverDocument(currentBytes)!;
    if(current.Content.Id!=owner)
        return CoverOperationPresentation.Attach(new(CoverOperationStatus.Conflict,receipt,null,"Current owner mismatch."),"Cover.Operation.CurrentOwner");
    await RequireCoverMigration8(owner,current.FormatVersion);
    // Collects every document digest reachable from this receipt's target. A receipt whose
    // PreviousDocument digest is already in the set adds its TargetDocument digest. For example,
    // target A with receipts A→B and B→C gives {A,B,C}. The loop repeats until a pass adds
    // nothing, so the order of receipts does not matter.
    var all=await ReadCoverReceipts(owner); var digests=new HashSet<string>([receipt.TargetDocument.Sha256],StringComparer.Ordinal); bool again;
    do
    {
        again=false;
        foreach(var r in all)
            if(digests.Contains(r.PreviousDocument.Sha256)) again|=digests.Add(r.TargetDocument.Sha256);
    }
    while(again);
    // Only a stored document that is the target or a later descendant allows cleanup; otherwise
    // nothing is deleted. The comparison is Ordinal against the uppercase hex from
    // Convert.ToHexString.
    if(!digests.Contains(Convert.ToHexString(SHA256.HashData(currentBytes))))
        return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,receipt,null,"No verified target/descendant document; both old and new assets retained."),"Cover.Operation.NoDescendant");
    if(receipt.Phase<CoverOperationPhase.DocumentVerified)
    {
        if(receipt.NewCover is{ } n)
        {
            await registryGate.WaitAsync();
            try
            {
                await RefreshCoverRegistry();
                if(!CoverMatches(CoverOwner(owner).Assets.FirstOrDefault(a=>a.Id==n.AssetId),n,false))
                    return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,receipt,null,"Target cover admission is unproven."),"Cover.Operation.AdmissionUnproven");
                // The disposable returned by the file verification is released at once; only the
                // check made by the call is kept.
                using(await VerifyCoverFile(owner,n)){}
            }
            finally{registryGate.Release();}
        }
        // Both the old and the new receipt go to the publish call. The local receipt is then
        // replaced so later phase checks see DocumentVerified.
        var next=receipt with{Phase=CoverOperationPhase.DocumentVerified}; await PublishCoverReceipt(receipt,next); receipt=next;
    }
    if(receipt.OldCover is not{ } oldCover)
    {
        if(receipt.Phase!=CoverOperationPhase.Completed) {var next=receipt with{Phase=CoverOperationPhase.Completed}; await PublishCoverReceipt(receipt,next); receipt=next;}
        return new(CoverOperationStatus.Completed,receipt,current,null);
    }
    // The old image is kept while the stored document still uses it. It is also kept while another
    // operation not yet past DocumentVerified names it as its old or new cover, since that
    // operation may still publish it.
    if(current.Cover?.AssetId==oldCover.AssetId ||
        all.Any(r=>r.OperationId!=receipt.OperationId && r.Phase<CoverOperationPhase.DocumentVerified &&
            (r.OldCover?.AssetId==oldCover.AssetId || r.NewCover?.AssetId==oldCover.AssetId)))
        return CoverOperationPresentation.Attach(new(CoverOperationStatus.CleanupPending,receipt,current,"A durable or unresolved publication still references the old image."),"Cover.Operation.OldImageReferenced");
    (Guid,Guid) key=(owner,oldCover.AssetId);
    // The lease check and the deleting mark happen under one lifetimeGate lock, so no lease can be
    // counted between them. The outer finally removes the mark.
    lock(lifetimeGate)
        if(leases.GetValueOrDefault(key)!=0) return CoverOperationPresentation.Attach(new(CoverOperationStatus.CleanupPending,receipt,current,"Exact image/publication readers remain."),"Cover.Operation.ImageReaders");
        else deleting.Add(key);
    try
    {
        await registryGate.WaitAsync();
        try
        {
            var regBytes=await RefreshCoverRegistry(); var registration=CoverOwner(owner);
            var owned=registration.Assets.FirstOrDefault(a=>a.Id==oldCover.AssetId);
            // A missing registry entry counts as already cleaned only if the receipt reached
            // OldAssetRetiring and the file is gone, which is the state a prior run leaves after
            // removing both.
            if(owned is null)
            {
                files.CheckPath(CoverPath(owner,oldCover));
                if(receipt.Phase<CoverOperationPhase.OldAssetRetiring || File.Exists(CoverPath(owner,oldCover)))
                    return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,receipt,current,"Old cover ownership unavailable; descriptor and bytes preserved."),"Cover.Operation.OldOwnershipUnavailable");
            }
            else
            {
                if(!CoverMatches(owned,oldCover,true))
                    return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,receipt,current,"Old cover inventory mismatch preserved."),"Cover.Operation.OldInventoryMismatch");
                // Retirement runs in this order: the registry Retiring flag, the OldAssetRetiring
                // receipt phase, re-verification, deletion, then removal of the entry. The phase
                // checks above let a rerun continue from any of these points.
                if(!owned.Retiring)
                {
                    var following=new Dictionary<Guid,ProfileRegistration>(registry);
                    following[owner]=registration with{Assets=registration.Assets.Select(a=>a.Id==oldCover.AssetId?a with{Retiring=true}:a).ToArray()};
                    await WriteCoverRegistry(regBytes,following);
                }
                await files.At(FileStage.CoverRetiring,CoverPath(owner,oldCover));
                if(receipt.Phase<CoverOperationPhase.OldAssetRetiring)
                {
                    var next=receipt with{Phase=CoverOperationPhase.OldAssetRetiring}; await PublishCoverReceipt(receipt,next); receipt=next;
                }
                // Registry and profile bytes are read again after the awaits above. Any change to
                // the old entry, or to the document hashed at the start, stops cleanup.
                regBytes=await RefreshCoverRegistry(); registration=CoverOwner(owner);
                if(!CoverMatches(registration.Assets.FirstOrDefault(a=>a.Id==oldCover.AssetId),oldCover,true) ||
                    !(await files.ReadBytes(files.ProfilePath(owner))).SequenceEqual(currentBytes))
                    return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,receipt,current,"Ownership/document changed before exact cleanup."),"Cover.Operation.CleanupAuthorityChanged");
                // Deletion receives the expected length and SHA-256 together with the profile and
                // registry bytes just read. Any outcome other than Committed keeps the file.
                var deleted=await DeleteCoverResource(owner,CoverPath(owner,oldCover),currentBytes,regBytes,oldCover.Length,oldCover.Sha256);
                if(deleted.Outcome!=CommitOutcome.Committed)
                    return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,receipt,current,"Old file retained: "+deleted.Detail),"Cover.Operation.OldFileRetained",PortabilityResultPresentation.For(deleted));
                await files.At(FileStage.CoverFileDeleted,CoverPath(owner,oldCover));
                var following2=new Dictionary<Guid,ProfileRegistration>(registry);
                following2[owner]=registration with{Assets=registration.Assets.Where(a=>a.Id!=oldCover.AssetId).ToArray()};
                await WriteCoverRegistry(regBytes,following2);
                await files.At(FileStage.CoverRegistryRemoved,CoverPath(owner,oldCover));
            }
        }
        finally{registryGate.Release();}
        if(receipt.Phase!=CoverOperationPhase.Completed) {var next=receipt with{Phase=CoverOperationPhase.Completed}; await PublishCoverReceipt(receipt,next); receipt=next;}
        return new(CoverOperationStatus.Completed,receipt,current,null);
    }
    finally {lock(lifetimeGate) deleting.Remove(key);}
}
    /// <summary>
    /// Re-enters a recorded cover change under the per-profile order semaphore. It checks that the
    /// given previous and target profiles encode to the receipt's recorded digests. It also checks
    /// that no different in-process request token is registered for the profile, then records this
    /// token. The semaphore is released before ApplyCoverAsync runs. Any exception other than
    /// OutOfMemoryException during these checks becomes Unresolved with a null receipt.
    /// </summary>
    internal async Task<CoverOperationResult> ResumeCoverChangeAsync(Guid operation,CompleteApplicationProfile previous,CompleteApplicationProfile target,NormalizedProfileCover? image,CancellationToken cancellation=default)
    {
        var order=ProfileOperation(previous.Content.Id);
        await order.WaitAsync(cancellation);
        CoverOperationReceipt receipt;
        try
        {
            receipt=await ReadCoverReceipt(previous.Content.Id,operation);
            if(!receipt.PreviousDocument.Matches(EncodeCoverDocument(previous)) || !receipt.TargetDocument.Matches(EncodeCoverDocument(target)))
                return CoverOperationPresentation.Attach(new(CoverOperationStatus.Conflict,receipt,null,"Explicit continuation snapshots differ from original authority."),"Cover.Operation.ContinuationMismatch");
            // The token combines the request generation with the expected working and effective
            // revisions. If another request registered a token with any different value, the
            // result is Conflict.
            var token=new CoverRequestToken(receipt.OwnerProfileId,receipt.RequestGeneration,receipt.ExpectedWorkingRevision,receipt.ExpectedEffectiveRevision);
            lock(lifetimeGate)
                if(coverRequests.TryGetValue(token.ProfileId,out var known) && known!=token)
                    return CoverOperationPresentation.Attach(new(CoverOperationStatus.Conflict,receipt,null,"A newer in-process request exists."),"Cover.Operation.NewerRequest");
                else coverRequests[token.ProfileId]=token;
        }
        catch(Exception ex) when(ex is not OutOfMemoryException)
        {return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,ex.Message),ExceptionPresentation.For(ex));}
        finally{order.Release();}
        return await ApplyCoverAsync(receipt, target, image, true, cancellation);
    }


}
