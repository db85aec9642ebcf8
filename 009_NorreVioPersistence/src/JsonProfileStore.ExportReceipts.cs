/*
 * Deletes a profile owner and everything it owns, and writes export receipts. The deletion runs
 * under the owner's operation gate, then the candidate and registry gates. Before anything is
 * removed, it checks migration receipts, the document preimage, reader leases, cover receipts and
 * the registry inventory. Removal then goes in a fixed order: assets one at a time, then the
 * profile document, migration and cover receipts, the imported origin, empty directories, and last
 * the registry entry. Every step writes its progress to the registry, so a later call can resume
 * an interrupted deletion. The export half sends both document kinds to one core and adds an
 * optional, size-limited presentation to a canonical receipt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
namespace NorreVio.Persistence;
public sealed partial class JsonProfileStore:NorreVio.Core.Contracts.IProfileStore,NorreVio.Core.Contracts.IProfileAssetStore,NorreVio.Core.Contracts.IProfileCopyStore,NorreVio.Core.Contracts.IProfileDuplicateStore,NorreVio.Core.Contracts.IProfile6PortabilityStore,NorreVio.Core.Contracts.IProfilePortabilityStore,NorreVio.Core.Contracts.IPortabilityRecoveryObservationStore,NorreVio.Core.Contracts.IProfile6ApplicationStore,NorreVio.Core.Contracts.IRestorationProfileStore,NorreVio.Core.Contracts.IProfile7ApplicationStore,NorreVio.Core.Contracts.IProfile7PortabilityStore,NorreVio.Core.Contracts.IProfile8ApplicationStore,NorreVio.Core.Contracts.IProfile8PortabilityStore{
/// <summary>
/// Any failure returns a non-Completed status and leaves the remaining resources in place.
/// Exceptions other than OutOfMemoryException become Unresolved results. The finally block clears
/// this owner's deleting marks and releases only the gates that were acquired.
/// </summary>
internal async Task<CoverOperationResult> DeleteCoverProfileAsync(NorreVio.Core.Domain.CompleteApplicationProfile expected){Guid owner=expected.Content.Id;
// The two flags record which global gates were taken, so the finally block releases exactly those.
var order=ProfileOperation(owner);await order.WaitAsync().ConfigureAwait(false);bool held=false,candidateHeld=false;
try{
var invalid=expected.ValidationError();if(invalid!=null)return new(CoverOperationStatus.Failed,null,null,invalid);
// Migration and cover receipts are read before the document. A missing document is tolerated here
// because an earlier attempt may already have deleted it.
var migration=await CaptureMigrationClosure(owner).ConfigureAwait(false);var receipts=await ReadCoverReceipts(owner).ConfigureAwait(false);
byte[] expectedBytes=EncodeCoverDocument(expected);
byte[]? current=null;
try{current=await files.ReadBytes(files.ProfilePath(owner),default).ConfigureAwait(false);}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
// With the document still present, a migration problem means nothing was changed yet, so it is a
// Conflict. Without the document, deletion was already partway done, so it is Unresolved.
if(migration.Error!=null)return current!=null?CoverOperationPresentation.Attach(new(CoverOperationStatus.Conflict,null,null,migration.Error+" Retained migration receipts require an explicit authority closure before Profile deletion; no resources were changed."),"Cover.Operation.MigrationBeforeDelete"):CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,migration.Error+" An earlier deletion attempt already removed the Profile document; the receipt is kept and the deletion remains unfinished."),"Cover.Operation.MissingDocument");
// The stored bytes must equal the caller's expected document encoded the same way. Any drift
// aborts before any resource is touched.
if(current!=null&&!current.AsSpan().SequenceEqual(expectedBytes))return CoverOperationPresentation.Attach(new(CoverOperationStatus.Conflict,null,null,"Profile deletion preimage changed."),"Cover.Operation.DeletePreimage");
lock(lifetimeGate){if(leases.Keys.Any(k=>k.Item1==owner))
return CoverOperationPresentation.Attach(new(CoverOperationStatus.CleanupPending,null,null,"Profile readers/publication holds remain."),"Cover.Operation.ProfileReaders");}
// A receipt that has not reached DocumentVerified is not continued automatically. Only later
// phases go to recovery below.
if(receipts.Any(r=>r.Phase<CoverOperationPhase.DocumentVerified))return CoverOperationPresentation.Attach(new(CoverOperationStatus.CleanupPending,null,null,"Unpublished cover receipts require explicit continuation before owner deletion."),"Cover.Operation.UnpublishedBeforeDelete");
// Recovery stops at the first receipt that does not reach Completed and returns that receipt's
// result unchanged.
foreach(var r in receipts.Where(r=>r.Phase!=CoverOperationPhase.Completed)){var result=await RecoverCoverLocked(r).ConfigureAwait(false);
if(result.Status!=CoverOperationStatus.Completed)return result;}
// The receipts are read again because recovery changes them. Deletion goes on only when every
// receipt is Completed.
receipts=await ReadCoverReceipts(owner).ConfigureAwait(false);if(receipts.Any(r=>r.Phase!=CoverOperationPhase.Completed))return CoverOperationPresentation.Attach(new(CoverOperationStatus.CleanupPending,null,null,"Outstanding verified cover cleanup remains unresolved."),"Cover.Operation.CleanupUnresolved");
// Known covers come from the old and new covers of every receipt, plus the current cover, keyed by
// asset id. When ids repeat, the earliest receipt entry wins over the expected cover appended
// last.
var covers=receipts.SelectMany(r=>new[]{r.OldCover,r.NewCover}).Append(expected.Cover).Where(c=>c!=null).Select(c=>c!).GroupBy(c=>c.AssetId).ToDictionary(g=>g.Key,g=>g.First());
var audio=Assets(expected.Content).Select(a=>a.AssetId.Value).ToHashSet();
// Gate order is candidateGate, then registryGate. Each flag is set right after its gate is
// acquired.
await candidateGate.WaitAsync().ConfigureAwait(false);candidateHeld=true;await registryGate.WaitAsync().ConfigureAwait(false);held=true;
var regBytes=await RefreshCoverRegistry(default).ConfigureAwait(false);if(!registry.TryGetValue(owner,out var reg))return CoverOperationPresentation.Attach(new(CoverOperationStatus.Completed,null,null,"Owner absent; no resource was adopted or deleted."),"Cover.Operation.OwnerAbsent");
// Without a document, deletion can resume only for a registration already Retiring with zero
// assets left to remove.
if(current == null && (reg.State!=RegistrationState.Retiring || reg.Assets.Length!=0))return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,"Missing document cannot establish typed deletion authority."),"Cover.Operation.MissingDocument");
// Each registered asset must either match a known cover, with ownership checked, or be one of the
// document's audio assets. Anything else stops the deletion as unknown inventory.
foreach(var a in reg.Assets){if(covers.TryGetValue(a.Id,out var close)){if(!CoverMatches(a,close,true))return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,"Cover closure ownership mismatch."),"Cover.Operation.ClosureMismatch");
continue;}
if(!audio.Contains(a.Id))return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,"Unknown inventory type retained."),"Cover.Operation.UnknownInventory");}
var prohibited=await RetireImportBeforeProfileDelete(owner).ConfigureAwait(false);
if(prohibited.Outcome!=CommitOutcome.Committed)return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,"Import retirement must precede owner deletion: "+prohibited.Detail),"Cover.Operation.ImportRetirementRequired",NorreVio.Core.Contracts.PortabilityResultPresentation.For(prohibited));
// Leases are checked again, and the assets are marked deleting, inside one lifetimeGate lock. No
// lease can be seen between the check and the marking.
lock(lifetimeGate)if(leases.Keys.Any(k=>k.Item1==owner))return CoverOperationPresentation.Attach(new(CoverOperationStatus.CleanupPending,null,null,"New reader holds defer deletion."),"Cover.Operation.NewReaders");else foreach(var a in reg.Assets)deleting.Add((owner,a.Id));
// The Retiring state and the per-asset Retiring flags are written before any file is deleted. A
// rerun then recognises the deletion in progress.
if(reg.State!=RegistrationState.Retiring){reg=reg with{State=RegistrationState.Retiring,Assets=[.. reg.Assets.Select(a=>a with{Retiring=true})]};await WriteCoverRegistry(regBytes,new Dictionary<Guid,ProfileRegistration>(registry){[owner]=reg}).ConfigureAwait(false);}
// The loop walks a snapshot of the assets, but the registry is refreshed on every pass. Each pass
// confirms the owner is still Retiring and still lists this exact asset.
foreach(var a in reg.Assets.ToArray()){regBytes=await RefreshCoverRegistry(default).ConfigureAwait(false);
if(!registry.TryGetValue(owner,out var now)||now.State!=RegistrationState.Retiring||!now.Assets.Contains(a))return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,"Retiring owner changed."),"Cover.Operation.RetiringChanged");
// Cover assets use the cover path. Any other asset resolves to its file under the profile's audio
// folder.
string p=covers.TryGetValue(a.Id,out var c)? CoverPath(owner,c):Path.Combine(files.ProfileDirectory(owner),"audio",OwnedAudio.AudioFileName(a));
var deleted=await DeleteCoverResource(owner,p,expectedBytes,regBytes,a.Length,a.Sha256).ConfigureAwait(false);
if(deleted.Outcome!=CommitOutcome.Committed)return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,deleted.Detail),NorreVio.Core.Contracts.PortabilityResultPresentation.For(deleted));
// Each asset is dropped from the registration right after its file is deleted. An interrupted run
// then leaves only the assets still to be removed.
await WriteCoverRegistry(regBytes,new Dictionary<Guid,ProfileRegistration>(registry){[owner]=now with{Assets=[.. now.Assets.Where(x=>x.Id!=a.Id)]}}).ConfigureAwait(false);}
// The document is deleted only after every asset, and against the same expected bytes.
regBytes=await RefreshCoverRegistry(default).ConfigureAwait(false);var owned=await DeleteCoverDocument(owner,expectedBytes,regBytes).ConfigureAwait(false);
if(owned.Outcome!=CommitOutcome.Committed)return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,owned.Detail),NorreVio.Core.Contracts.PortabilityResultPresentation.For(owned));
// Each migration receipt is deleted only if its bytes still equal the bytes captured at the start.
foreach(var m in migration.Receipts){var write=await files.DeleteVerified(m.Path,input=>DocumentFiles.EqualBytes(input,m.Bytes),true).ConfigureAwait(false);if(write.Outcome!=CommitOutcome.Committed)return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,write.Detail),NorreVio.Core.Contracts.PortabilityResultPresentation.For(write));}
// Cover receipts are encoded again from the last read, and each file must match those bytes to be
// deleted.
foreach(var r in receipts){var bytes=CoverReceiptCodec.Encode(r);var write=await files.DeleteVerified(CoverReceiptPath(owner,r.OperationId),input=>DocumentFiles.EqualBytes(input,bytes),true).ConfigureAwait(false);if(write.Outcome!=CommitOutcome.Committed)return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,write.Detail),NorreVio.Core.Contracts.PortabilityResultPresentation.For(write));}
var origin=await CleanupImportedOrigin(owner).ConfigureAwait(false);if(origin.Outcome!=CommitOutcome.Committed)return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,origin.Detail),NorreVio.Core.Contracts.PortabilityResultPresentation.For(origin));
// The known subfolders are removed first, then the profile folder, each only when empty.
foreach(var suffix in new[]{"images","audio","cover-operations"}){
string issued=Path.Combine(files.ProfileDirectory(owner),suffix);
files.CheckPath(issued);
WindowsFiles.RemoveEmptyDirectory(issued);}
WindowsFiles.RemoveEmptyDirectory(files.ProfileDirectory(owner));
// The entry is removed only if it is still Retiring with no assets. A change made by another
// writer is reported, not overwritten.
regBytes=await RefreshCoverRegistry(default).ConfigureAwait(false);if(!registry.TryGetValue(owner,out var final)||final.State!=RegistrationState.Retiring||final.Assets.Length!=0)return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,"Final owner state changed."),"Cover.Operation.FinalOwnerChanged");
var next=new Dictionary<Guid,ProfileRegistration>(registry);next.Remove(owner);await WriteCoverRegistry(regBytes,next).ConfigureAwait(false);
return new(CoverOperationStatus.Completed,null,null,null);}
catch(Exception error)when(error is not OutOfMemoryException){return CoverOperationPresentation.Attach(new(CoverOperationStatus.Unresolved,null,null,error.Message),NorreVio.Core.Contracts.ExceptionPresentation.For(error));}
finally{lock(lifetimeGate)deleting.RemoveWhere(k=>k.Item1==owner);if(held)registryGate.Release();if(candidateHeld)candidateGate.Release();order.Release();}}
/// <summary>
/// Returns the receipts to delete later, or an error at the first receipt that cannot be decoded or
/// is not Verified. On error, the list holds only the receipts accepted so far.
/// </summary>
async Task<(List<(string Path,byte[] Bytes)> Receipts,string? Error)> CaptureMigrationClosure(Guid owner){
var receipts=new List<(string,byte[])>();
// Each receipt kind has a display name, a path and a decoder that reads its phase for this owner.
foreach(var (name,path,phase) in new(string,string,Func<byte[],string>)[]{("Receipt1",MigrationReceiptPath(owner),b=>MigrationReceiptCodec.Decode(b,owner).Receipt.Phase),("Receipt2",Profile7MigrationReceiptPath(owner),b=>Profile7MigrationReceiptCodec.Decode(b,owner).Receipt.Phase),("Receipt3",Profile8MigrationReceiptPath(owner),b=>Profile8MigrationReceiptCodec.Decode(b,owner).Receipt.Phase)}){
// An absent receipt is skipped. A receipt that fails to decode blocks deletion instead of being
// removed.
var bytes=await MigrationOptional(path,default).ConfigureAwait(false);if(bytes==null)continue;string item;try{item=phase(bytes);}catch(Exception error)when(error is not OutOfMemoryException){return(receipts,name+" is malformed or belongs to another Profile and is never deleted blindly: "+error.Message);}
if(item!="Verified")return(receipts,name+" is Prepared; its pending migration must settle through the official migration recovery first.");
receipts.Add((path,bytes));}
return(receipts,null);}
/// <summary>
/// A plain document exports with no appearance.
/// </summary>
public Task<NorreVio.Core.Contracts.ProfileExportWrite> ExportAsync(ProfileDocument source,string destination,bool overwrite,Func<bool>? approveSource,IProgress<NorreVio.Core.Contracts.ProfilePortabilityProgress>? progress=null,CancellationToken cancellation=default)
    => ExportCoreAsync(source,null,destination,overwrite,approveSource,progress,cancellation);
public Task<NorreVio.Core.Contracts.ProfileExportWrite> ExportAsync(Profile6Document source,string destination,bool overwrite,Func<bool>? approveSource,IProgress<NorreVio.Core.Contracts.ProfilePortabilityProgress>? progress=null,CancellationToken cancellation=default)
{
    // While Profile6 portability is off, the call returns a Failed result without touching the
    // destination.
    if (!Profile6PortabilityEnabled) return Task.FromResult(NorreVio.Core.Contracts.PortabilityResultPresentation.Export(new NorreVio.Core.Contracts.ProfileExportWrite(NorreVio.Core.Contracts.CommitOutcome.Failed,null,"Profile6 portability composition is not enabled."),"ProfileCopy.Profile6Disabled"));
    return ExportCoreAsync(source.Content,source.Appearance,destination,overwrite,approveSource,progress,cancellation);
}
/// <summary>
/// OmissionPresentation is cleared before serialising, so the canonical bytes, and their hash,
/// never depend on the presentation.
/// </summary>
private static byte[] CanonicalExport7Receipt(Export7Receipt receipt)
    => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(receipt with{OmissionPresentation=null},CvoPackage.Json);
private static byte[] EncodeExport7Receipt(Export7Receipt receipt)
{
    byte[] canonical=CanonicalExport7Receipt(receipt);
    // The presentation is added only to format-2 receipts that have a cover omission whose message
    // has a key. Every other receipt is written canonical.
    if(receipt.FormatVersion!=2||receipt.OmittedCover is not NorreVio.Core.Contracts.CoverOmission omitted
        ||NorreVio.Core.Contracts.PortabilityResultPresentation.For(omitted) is not {Key:not null} message)return canonical;
    try{
        // The encoder tracks nesting through this shared depth counter.
        int depth=0;
        // The presentation holds the canonical receipt's hash, which ties it to those exact bytes.
        var presentation=new System.Text.Json.Nodes.JsonObject{["formatVersion"]=1,["receiptSha256"]=CvoPackage.Hash(canonical),["message"]=StoredDiagnosticPresentation.EncodeNode(message,0,ref depth)};
        // If the serialised presentation is larger than the budget, it is reported and dropped,
        // and the plain canonical bytes are returned.
        if(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(presentation,CvoPackage.Json).Length>ExportPresentationBudget){StoredDiagnosticPresentation.Report();return canonical;}
        // The canonical JSON is parsed and extended, so its existing fields stay as they were.
        var document=System.Text.Json.Nodes.JsonNode.Parse(canonical)!.AsObject();
        document["omissionPresentation"]=presentation;
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(document,CvoPackage.Json);
    }
    catch(Exception error)when(error is ArgumentException or InvalidOperationException or FormatException){StoredDiagnosticPresentation.Report();return canonical;}
}
}
