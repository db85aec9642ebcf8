/*
 * Imports an audio file or a finished recording into a Slot variant, and returns an AssetHealth
 * instead of throwing. It gets a prepared source, copies it into the managed store, retains it and
 * checks its health. For a recording it also checks durations, builds a candidate profile under
 * the lock, and runs the effective and optional profile validators outside the lock. It then
 * re-enters the lock, rechecks that nothing changed, and commits through CommitCore. In `finally`,
 * the prepared source and the holds are always disposed, and a copy that was never committed is
 * forgotten and retired.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession {
 async Task<AssetHealth> ApplyAudioAsync(Guid variantId,SlotTarget target,OwnedRecording? recording,AssetReference? prior,string path,long generation,string label,VariantSettings settings,CancellationToken cancellation){
  // `committed` decides whether `finally` retires the copy. Each early return assigns `failure`
  // first.
  var store=ManagedAssets;AssetReference? copied=null;System.IDisposable? live=null;Stream? stream=null;IPreparedAudioSource? prepared=null;var committed=false;AssetHealth failure=default!;
  try{
   // The pre-started import is used only for a plain import that has no prior asset.
   if(recording is null&&prior is null&&TakePreparedImport(target,path) is {} fast){
    try{
     // The caller's cancellation is forwarded to the import's own token source. The registration
     // is removed after the await, and the source is disposed even if the await throws.
     var registration=cancellation.Register(static state=>((CancellationTokenSource)state!).Cancel(),fast.Cancellation);
     try{prepared=await fast.Work.ConfigureAwait(false);}finally{registration.Dispose();}
    }finally{fast.Cancellation.Dispose();}
   }else if(audio is IAudioSourceImporter importer){
    prepared=await importer.PrepareImportAsync(path,cancellation).ConfigureAwait(false);
   }
   var sourceFormat=prepared?.Format??default;
   // A default source format selects the copy overload without a format, and its path falls back
   // to the original path.
   var copy=sourceFormat==default?await store.CopyAsync(target.ProfileId,prepared?.Path??path,cancellation).ConfigureAwait(false):await store.CopyAsync(target.ProfileId,prepared!.Path,sourceFormat,cancellation).ConfigureAwait(false);
   if(copy.Outcome is not CommitOutcome.Committed||copy.Asset is null){
    // Without a copied asset, the failure names the prior asset or a new reference at revision 1
    // built from the path.
    failure=AssetEditFailure(target.ProfileId,variantId,prior??new AssetReference(path,1L),copy.Detail??$"Audio copy was {copy.Outcome}.");
    return failure;
   }
   // A new variant starts at revision 1, and a replacement takes the next revision after the prior
   // asset's.
   copied=copy.Asset with{Revision=prior is null?1:NextRevision(prior.Revision,$"Asset {target.ProfileId}/{variantId}")};
   // The retain hold and the read stream stay open until `finally`. The stream is opened only for
   // recordings.
   live=store.Retain(copied);stream=recording is null?null:store.OpenRead(copied);
   var health=await audio.ValidateAsync(new(target.ProfileId,variantId,copied,Guid.Empty,0),cancellation).ConfigureAwait(false);
   // Plain imports tolerate OriginalDurationExceeded, but a recording must be fully healthy.
   if(health.Status is not HealthStatus.Good&&!(recording is null&&health.Reason is AssetFailure.OriginalDurationExceeded)){
    failure=health;
    return failure;
   }
   EffectiveAudioValidation? gates=null;
   ProfileDocument? observed=null,candidate=null;
   if(recording is not null){
    var sourceDuration=prepared?.SourceDuration;var preparedDuration=sourceDuration is null?null:prepared!.PreparedDuration;
    // When the prepared durations are known, the source duration must equal the captured geometry
    // and the validated duration must equal the prepared one. Otherwise the validated original
    // duration is compared directly with the captured geometry.
    var geometryMatches=sourceDuration is not null&&preparedDuration is not null?sourceDuration==recording.CapturedGeometry&&health.OriginalDuration==preparedDuration:health.OriginalDuration==recording.CapturedGeometry;
    if(!geometryMatches){
     failure=AssetEditFailure(target.ProfileId,variantId,copied,"Decoded recording geometry differs from the finalized captured frames.");
     return failure;
    }
    lock(gate){
     var context=RecordingContextError(recording);
     if(context is not null){failure=AssetEditFailure(target.ProfileId,variantId,copied,context);return failure;}
     // `observed` is kept so that the commit step can check by reference that the profile did not
     // change during validation.
     observed=profiles[target.ProfileId];var oldSlot=SlotOwnership.ResolveSlot(observed,target);
     candidate=ProfileWithSlot(observed,target,oldSlot with{Variants=oldSlot.Variants.Add(new(variantId,label,copied,settings))}) with{Revision=NextProfileRevision(target.ProfileId,1)};
    }
    // Effective validation runs outside the lock, so the state of the lock must be checked again
    // before committing.
    gates=await ValidateEffectiveWithHolds(candidate,cancellation,false).ConfigureAwait(false);
    var effective=gates.Variants.SingleOrDefault(variant=>variant.VariantId==variantId);
    // The variant's health must be exactly the `health` object that was checked earlier.
    // SingleOrDefault throws on duplicate ids, and the general catch turns that into a failure.
    if(!gates.Valid||effective is null||effective.SourceHealth is not{Status:HealthStatus.Good}||effective.OutputFrames is not >0||effective.Error is not null||!ReferenceEquals(effective.SourceHealth,health)){
     failure=AssetEditFailure(target.ProfileId,variantId,copied,gates.Detail??effective?.Error??"Audio did not establish complete original and actual effective frame evidence for the recording.");
     return failure;
    }
    var profileValidator=ValidateEffectiveProfile;
    if(profileValidator is not null){
     // A null result from the validator counts as passing.
     var profileGates=await profileValidator(candidate).ConfigureAwait(false);
     if(profileGates is not null&&!profileGates.Valid){
      failure=AssetEditFailure(target.ProfileId,variantId,copied,profileGates.Detail??"Recording Profile validation failed.");
      return failure;
     }
    }
   }
   Task<AssetHealth> validation;
   lock(gate){
    cancellation.ThrowIfCancellationRequested();
    // Closing, a new context generation, deletion or a missing profile all abandon the edit. The
    // copy is then retired in `finally`.
    if(closing||generation!=ProfileContextGeneration(target.ProfileId)||deletedProfiles.Contains(target.ProfileId)||!profiles.TryGetValue(target.ProfileId,out var current)){
     failure=AssetEditFailure(target.ProfileId,variantId,copied,"The owning Slot or asset changed while audio was being prepared.");
     return failure;
    }
    // For a replacement, the variant must still hold exactly the `prior` asset.
    var slot=SlotOwnership.FindSlot(current,target);if(slot is null||prior is not null&&slot.Variants.FirstOrDefault(variant=>variant.Id==variantId)?.Asset!=prior){
     failure=AssetEditFailure(target.ProfileId,variantId,copied,"The owning Slot or asset changed while audio was being prepared.");
     return failure;
    }
    if(recording is not null){
     var context=RecordingContextError(recording);
     if(context is not null){failure=AssetEditFailure(target.ProfileId,variantId,copied,context);return failure;}
     // Any commit since the candidate was built makes the recording stale, because the candidate
     // was built from `observed`.
     if(!ReferenceEquals(current,observed)){
      failure=AssetEditFailure(target.ProfileId,variantId,copied,"The Profile changed while the completed recording was being validated. Start a new recording.");
      return failure;
     }
     recording.Trace("Publishing",candidate!.Revision);
     CommitCore(candidate!,null,gates,generation,null);
     // The published revision is read back from `profiles` after CommitCore.
     recording.PublishedRevision=profiles[target.ProfileId].Revision;
     recording.Trace("Published",recording.PublishedRevision);
    }else{
     // A new variant is appended. A replaced variant keeps its settings but drops Trim, because
     // the new asset takes its place.
     var replacement=prior is null
      ?slot with{Variants=slot.Variants.Add(new(variantId,label,copied,settings))}
      :slot with{Variants=slot.Variants.Replace(slot.Variants.First(variant=>variant.Id==variantId),slot.Variants.First(variant=>variant.Id==variantId) with{Asset=copied,Settings=slot.Variants.First(variant=>variant.Id==variantId).Settings with{Trim=null}})};
     CommitCore(ProfileWithSlot(current,target,replacement),null,null,generation,null);
    }
    // `committed` is set before ValidateLocked, so an exception from it cannot retire an asset
    // that is already committed.
    committed=true;
    validation=ValidateLocked(target.ProfileId,FindVariant(target.ProfileId,variantId));
   }
   // Recordings return the health checked earlier without awaiting the post-commit validation.
   if(recording is not null){failure=health;return failure;}
   var validated=await validation.ConfigureAwait(false);
   // A validation result with a default status falls back to the earlier health.
   failure=validated.Status==default?health:validated;
   return failure;
  }catch(OperationCanceledException){failure=AssetEditFailure(target.ProfileId,variantId,copied??prior??new AssetReference(path,1L),"Audio authoring cancelled.");return failure;}
  catch(Exception exception) when(exception is not OutOfMemoryException){failure=AssetEditFailure(target.ProfileId,variantId,copied??prior??new AssetReference(path,1L),exception.Message);return failure;}
  finally{
   // A cleanup error is recorded as a diagnostic and does not replace the result being returned.
   if(prepared is not null)try{prepared.Dispose();}catch(Exception importCleanupException) when(importCleanupException is not OutOfMemoryException)
   {RecordAssetDiagnostic($"Import staging cleanup failed: {importCleanupException.Message}",true);}
   stream?.Dispose();live?.Dispose();
   if(!committed&&copied is not null){
    audio.ForgetAuthoringAsset(target.ProfileId,variantId,copied);
    try{
     var cleanup=await store.RetireAsync(target.ProfileId,copied).ConfigureAwait(false);
     // A diagnostic is recorded when cleanup reports a non-default outcome or any detail, and it
     // is flagged when the outcome is non-default.
     if(cleanup.Outcome!=default||cleanup.Detail is not null)
      RecordAssetDiagnostic(cleanup.Detail??"Abandoned audio cleanup failed.",cleanup.Outcome!=default);
    }catch(Exception cleanupException) when(cleanupException is not OutOfMemoryException){
     RecordAssetDiagnostic($"Abandoned audio cleanup failed: {cleanupException.Message}",true);
    }
   }
  }
 }
}
