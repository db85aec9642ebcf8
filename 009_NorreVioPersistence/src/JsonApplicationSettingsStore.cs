/*
 * Persists the application settings document as one file under a root directory, through a legacy
 * path or a versioned path whose schema revision is fixed at construction. The versioned path runs
 * every load, save, observation and conflict resolution through one semaphore. It also keeps a
 * byte-level baseline of what it last accepted on disk, so a save only replaces the exact bytes it
 * expects and otherwise reports a foreign change. Each save encodes its target first, checks
 * revision continuity against the decoded prior file, writes only while the file is unchanged,
 * then reopens it to classify the result as committed, previous or uncertain. A conflict is
 * settled by observing the current file's hash, then resolving to remote or local after both
 * versions are kept as hash-named copies.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Security.Cryptography;

namespace NorreVio.Persistence;

/// <summary>
/// Which members do real work depends on Settings3Enabled and SettingsSchemaRevision, and both are
/// set only by the constructor chain.
/// </summary>
public sealed class JsonApplicationSettingsStore : ISettings3Store, IApplicationSettingsStore, ISettingsConflictStore{
 /// <summary>
 /// Supplies the settings path, the root, path checking and the reads and writes used here.
 /// </summary>
 private readonly DocumentFiles files;
 /// <summary>
 /// Baseline of the settings file as this store last accepted it; null means the file was absent.
 /// Saves refuse to overwrite anything that differs from it.
 /// </summary>
 private byte[]? knownBytes;
 /// <summary>
 /// Bytes a save tried to write but could not confirm on reopen; the next save compares the disk
 /// against them to decide whether that write landed.
 /// </summary>
 private byte[]? uncertainBytes;
 /// <summary>
 /// Set once the baseline has been captured, so later loads never move knownBytes past a change
 /// this store did not make.
 /// </summary>
 private bool observed;
 /// <summary>
 /// Binary semaphore that orders versioned reads and writes within this instance only; other
 /// processes are caught by the byte baseline instead.
 /// </summary>
 private readonly SemaphoreSlim settingsOrder=new(1,1);
 /// <summary>
 /// Starts at 1 and each constructor layer may raise it, up to 7; it selects the codecs used to
 /// decode and encode.
 /// </summary>
 public int SettingsSchemaRevision{get;}=1;
 /// <summary>
 /// A one-argument call binds here rather than to the overload with defaults, so it yields
 /// Settings3 off and revision 1.
 /// </summary>
 public JsonApplicationSettingsStore(string rootDirectory):this(new DocumentFiles(rootDirectory)){}
 internal JsonApplicationSettingsStore(DocumentFiles files){this.files=files;}
 /// <summary>
 /// Without Settings3 the file goes through the legacy reader; otherwise through the serialized
 /// versioned load, which can also capture the baseline.
 /// </summary>
 public Task<DocumentLoad<ApplicationSettings>> LoadAsync(System.Threading.CancellationToken cancellation=default){if(!Settings3Enabled)return files.Read(files.SettingsPath,2,Representation.Settings,cancellation,1);return LoadSettings3Async(cancellation);}
 public Task<DocumentWrite> SaveAsync(ApplicationSettings snapshot,System.Threading.CancellationToken cancellation=default){
  if(Settings3Enabled)return SaveSettings3Async(snapshot,cancellation);
  // The legacy format cannot hold these successor fields, so a snapshot carrying a non-default
  // value in any of them is refused rather than saved with the value dropped.
  if(snapshot.SettingsSchemaRevision!=1||snapshot.TrayHideNoticeAttempted||snapshot.OverlayLocal!=OverlayLocalPreferences.Default ||snapshot.RestoreGeneration!=0||snapshot.RestoreIntent!=null)return Task.FromResult(new DocumentWrite(CommitOutcome.Failed,"Settings3 composition is not enabled; successor fields cannot be discarded."));
  // Validation failures return before the disk is touched.
  var error=ConfigurationValidation.Error(snapshot); if(error!=null)return Task.FromResult(new DocumentWrite(CommitOutcome.Failed,error));
  // The callback accepts the written bytes only if they decode back into settings that pass the
  // same validation.
  return files.Write(files.SettingsPath,2,bytes=>ConfigurationValidation.Error(Representation.Settings(bytes))==null,()=>Representation.Encode(snapshot),cancellation,1);
 }
 /// <summary>
 /// When false, LoadAsync and SaveAsync take the legacy path and SettingsTargetSha256 returns null.
 /// </summary>
 public bool Settings3Enabled{get;}
 public JsonApplicationSettingsStore(string rootDirectory,bool enableSettings3):this(new DocumentFiles(rootDirectory),enableSettings3){}
 internal JsonApplicationSettingsStore(DocumentFiles files,bool enableSettings3){this.files=files;Settings3Enabled=enableSettings3;}
 public JsonApplicationSettingsStore(string rootDirectory,bool enableSettings3,bool enableSettings3Schema2):this(new DocumentFiles(rootDirectory),enableSettings3,enableSettings3Schema2){}
 /// <summary>
 /// Each deeper layer first runs the shallower one, then checks its own prerequisite and sets the
 /// revision; schema2 alone gives 2, otherwise 1.
 /// </summary>
 internal JsonApplicationSettingsStore(DocumentFiles files,bool enableSettings3,bool enableSettings3Schema2):this(files,enableSettings3){if(enableSettings3Schema2&&!enableSettings3)throw new ArgumentException("Schema2 requires the Settings3 composition.",nameof(enableSettings3Schema2));SettingsSchemaRevision=enableSettings3Schema2?2:1;}
 public JsonApplicationSettingsStore(string rootDirectory,bool enableSettings3,bool enableSettings3Schema2,bool enableSettings3Schema3):this(new DocumentFiles(rootDirectory),enableSettings3,enableSettings3Schema2,enableSettings3Schema3){}
 /// <summary>
 /// Schema3 overrides whatever schema2 set, so schema2 false with schema3 true still gives revision
 /// 3.
 /// </summary>
 internal JsonApplicationSettingsStore(DocumentFiles files,bool enableSettings3,bool enableSettings3Schema2,bool enableSettings3Schema3):this(files,enableSettings3,enableSettings3Schema2){if(enableSettings3Schema3&&!enableSettings3)throw new ArgumentException("Schema3 requires the Settings3 composition.",nameof(enableSettings3Schema3));if(enableSettings3Schema3)SettingsSchemaRevision=3;}
 public JsonApplicationSettingsStore(string rootDirectory,bool enableSettings3,bool enableSettings3Schema2,bool enableSettings3Schema3,bool enableSettings4):this(new DocumentFiles(rootDirectory),enableSettings3,enableSettings3Schema2,enableSettings3Schema3,enableSettings4){}
 /// <summary>
 /// Revision 4 needs both Settings3 and schema3; schema2 is not required.
 /// </summary>
 internal JsonApplicationSettingsStore(DocumentFiles files,bool enableSettings3,bool enableSettings3Schema2,bool enableSettings3Schema3,bool enableSettings4):this(files,enableSettings3,enableSettings3Schema2,enableSettings3Schema3){if(enableSettings4&&(!enableSettings3||!enableSettings3Schema3))throw new ArgumentException("Settings4 requires the explicit current Settings composition.",nameof(enableSettings4));if(enableSettings4)SettingsSchemaRevision=4;}
 public JsonApplicationSettingsStore(string rootDirectory,bool enableSettings3,bool enableSettings3Schema2,bool enableSettings3Schema3,bool enableSettings4,bool enableSettings5):this(new DocumentFiles(rootDirectory),enableSettings3,enableSettings3Schema2,enableSettings3Schema3,enableSettings4,enableSettings5){}
 internal JsonApplicationSettingsStore(DocumentFiles files,bool enableSettings3,bool enableSettings3Schema2,bool enableSettings3Schema3,bool enableSettings4,bool enableSettings5):this(files,enableSettings3,enableSettings3Schema2,enableSettings3Schema3,enableSettings4){if(enableSettings5&&!enableSettings4)throw new ArgumentException("Settings5 requires Settings4 compatibility.");if(enableSettings5)SettingsSchemaRevision=5;}
 public JsonApplicationSettingsStore(string rootDirectory,bool enableSettings3,bool enableSettings3Schema2,bool enableSettings3Schema3,bool enableSettings4,bool enableSettings5,bool enableSettings6):this(new DocumentFiles(rootDirectory),enableSettings3,enableSettings3Schema2,enableSettings3Schema3,enableSettings4,enableSettings5,enableSettings6){}
 internal JsonApplicationSettingsStore(DocumentFiles files,bool enableSettings3,bool enableSettings3Schema2,bool enableSettings3Schema3,bool enableSettings4,bool enableSettings5,bool enableSettings6):this(files,enableSettings3,enableSettings3Schema2,enableSettings3Schema3,enableSettings4,enableSettings5){if(enableSettings6&&!enableSettings5)throw new ArgumentException("Settings6 requires Settings5 compatibility.");if(enableSettings6)SettingsSchemaRevision=6;}
 /// <summary>
 /// Positional calls with fewer arguments bind to the shorter overload of that length, so these
 /// defaults apply only when a later parameter is passed by name; the defaults alone give revision
 /// 3.
 /// </summary>
 public JsonApplicationSettingsStore(string rootDirectory,bool enableSettings3=true,bool enableSettings3Schema2=true,bool enableSettings3Schema3=true,bool enableSettings4=false,bool enableSettings5=false,bool enableSettings6=false,bool enableSettings7=false):this(new DocumentFiles(rootDirectory),enableSettings3,enableSettings3Schema2,enableSettings3Schema3,enableSettings4,enableSettings5,enableSettings6,enableSettings7){}
 /// <summary>
 /// Each later flag requires the one before it, so revision 7 needs true for Settings3, schema3, 4,
 /// 5 and 6, or the constructor throws.
 /// </summary>
 internal JsonApplicationSettingsStore(DocumentFiles files,bool enableSettings3,bool enableSettings3Schema2,bool enableSettings3Schema3,bool enableSettings4,bool enableSettings5,bool enableSettings6,bool enableSettings7):this(files,enableSettings3,enableSettings3Schema2,enableSettings3Schema3,enableSettings4,enableSettings5,enableSettings6){if(enableSettings7&&!enableSettings6)throw new ArgumentException("Settings7 requires Settings6 compatibility.");if(enableSettings7)SettingsSchemaRevision=7;}
 /// <summary>
 /// Explicit migration of an installed version-3 file into the store's versioned format, a step
 /// ordinary saves refuse.
 /// </summary>
 public async Task<DocumentWrite> MigrateSettings3To4Async(System.Threading.CancellationToken cancellation=default){
  if(SettingsSchemaRevision is not (4 or 5 or 6 or 7))return new DocumentWrite(CommitOutcome.Failed,"Settings4 composition is required.");
  DocumentLoad<ApplicationSettings> current=await LoadSettings3Async(cancellation).ConfigureAwait(false);
  // An absent file needs no migration and counts as success.
  if(current.Status==LoadStatus.AbsentSafeDefaults)return new DocumentWrite(CommitOutcome.Committed,"No Settings3 migration is required.");
  // A file already at revision 4 to 7 is re-saved as decoded; if its encoding matches the disk,
  // the save confirms without rewriting.
  ApplicationSettings? original=current.Document; if(original!=null&&original.SettingsSchemaRevision is 4 or 5 or 6 or 7)return await SaveSettings3Async(original,cancellation).ConfigureAwait(false);
  // Unsupported, malformed, unavailable or cancelled loads pass their load detail on as the
  // failure reason.
  if(current.Status!=LoadStatus.Current||original==null)return new DocumentWrite(CommitOutcome.Failed,current.Detail??"Settings3 could not be read.");
  try{
   // Both counters are bumped so the save's continuity check accepts the result: Revision 7 and
   // RestoreGeneration 2 become 8 and 3. Checked arithmetic fails at the maximum value.
   // EncodeTarget replaces the schema number set here with the store's own.
   var settings4=original with{SettingsSchemaRevision=4,Revision=checked(original.Revision+1),RestoreGeneration=checked(original.RestoreGeneration+1),RestoreIntent=original.RestoreIntent is null?null:original.RestoreIntent with{OperatingMode=ProfileOperatingMode.NorreVioOpeningProfileEntering}};
   // migration: true is what lets the save replace a version-3 file.
   return await SaveSettings3Async(settings4,cancellation,migration:true).ConfigureAwait(false);
  }catch(OverflowException){return new DocumentWrite(CommitOutcome.Failed,"Settings migration counters are exhausted.");}
 }
 /// <summary>
 /// Versioned codecs are tried from 7 down to 4, each only when the store revision reaches that
 /// version, so a file newer than the store falls through to schema identification.
 /// Settings3Capabilities.CanRead then decides, and a refusal throws NotSupportedException, which
 /// the load reports as Unsupported.
 /// </summary>
 private ApplicationSettings DecodeEnabled(byte[] bytes){
  if(SettingsSchemaRevision==7&&SettingsCodecs.IdentifyVersion(bytes,true)==7)return Settings7Codec.Decode(bytes);
  if(SettingsSchemaRevision>=6&&SettingsCodecs.IdentifyVersion(bytes,true)==6)return Settings6Codec.Decode(bytes);
  if(SettingsSchemaRevision>=5&&SettingsCodecs.IdentifyVersion(bytes,true)==5)return Settings5Codec.Decode(bytes);
  if(SettingsSchemaRevision>=4&&SettingsCodecs.IdentifyVersion(bytes,true)==4)return Settings4Codec.Decode(bytes);
  // Revision 3 and above use the current identifier; revisions 1 and 2 use the legacy one.
  int actual=SettingsSchemaRevision>=3?SettingsCodecs.IdentifyCurrentSchemaRevision(bytes):SettingsCodecs.IdentifySchemaRevision(bytes);
  if(!Settings3Capabilities.CanRead(SettingsSchemaRevision,actual))throw new NotSupportedException("Current Settings schema requires its explicit supported composition; downgrade is refused.");
  // Revisions 3 to 7 decode through the current codec here; 1 and 2 through the legacy codec.
  return (SettingsSchemaRevision is 3 or 4 or 5 or 6 or 7)?SettingsCodecs.DecodeCurrent(bytes):SettingsCodecs.Decode(bytes);
 }
 /// <summary>
 /// Refuses snapshots the store could not read back, then stamps the store's own revision on a copy
 /// before encoding, so an older snapshot is written in the store's format. The save turns the
 /// ArgumentException into Failed, and SettingsTargetSha256 into null.
 /// </summary>
 private byte[] EncodeTarget(ApplicationSettings snapshot){
  if(!Settings3Capabilities.CanRead(SettingsSchemaRevision,snapshot.SettingsSchemaRevision))throw new ArgumentException("Settings schema downgrade is refused.",nameof(snapshot));
  if(SettingsSchemaRevision==7)return Settings7Codec.Encode(snapshot with{SettingsSchemaRevision=7});
  if(SettingsSchemaRevision==6)return Settings6Codec.Encode(snapshot with{SettingsSchemaRevision=6});
  if(SettingsSchemaRevision==5)return Settings5Codec.Encode(snapshot with{SettingsSchemaRevision=5});
  if(SettingsSchemaRevision==4)return Settings4Codec.Encode(snapshot with{SettingsSchemaRevision=4});
  return SettingsCodecs.EncodeCurrent(snapshot with{SettingsSchemaRevision=SettingsSchemaRevision});
 }
 /// <summary>
 /// Predicts, without touching disk, the expected hash a versioned save would report in
 /// SettingsVerification.
 /// </summary>
 public string? SettingsTargetSha256(ApplicationSettings snapshot){if(!Settings3Enabled)return null;try{return Hash(EncodeTarget(snapshot));}catch(ArgumentException){return null;}}
 /// <summary>
 /// Uppercase hexadecimal SHA-256, shared by expected, actual and conflict hashes so they compare
 /// as strings.
 /// </summary>
 private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
 /// <summary>
 /// Null equals only null, so an absent file and an empty file are different states.
 /// </summary>
 private static bool Same(byte[]? a,byte[]? b)=>a is null?b is null:b!=null&&a.AsSpan().SequenceEqual(b);
 /// <summary>
 /// Only a missing file or directory maps to null; other I/O and access errors propagate to the
 /// caller's catch.
 /// </summary>
 private async Task<byte[]?> OptionalSettings(System.Threading.CancellationToken cancellation=default){try{return await files.ReadBytes(files.SettingsPath,cancellation).ConfigureAwait(false);}catch(System.IO.FileNotFoundException){return null;}catch(System.IO.DirectoryNotFoundException){return null;}}
 private async Task<DocumentLoad<ApplicationSettings>> LoadSettings3Async(System.Threading.CancellationToken cancellation){
  // entered guards the release, because WaitAsync can throw on cancellation before the semaphore
  // is held.
  bool entered=false;
  try{
   await settingsOrder.WaitAsync(cancellation).ConfigureAwait(false);entered=true;
   var bytes=await OptionalSettings(cancellation).ConfigureAwait(false);
   var document=bytes is null?null:DecodeEnabled(bytes);
   // Runs only after decoding succeeds, so a file that fails to decode leaves observed false and a
   // later load or save captures the baseline.
   if(!observed){knownBytes=bytes;observed=true;}
   return new DocumentLoad<ApplicationSettings>(bytes is null?LoadStatus.AbsentSafeDefaults:LoadStatus.Current,document);
  }catch(NotSupportedException unsupported){return new DocumentLoad<ApplicationSettings>(LoadStatus.Unsupported,null,unsupported.Message);}
  catch(OperationCanceledException){return new DocumentLoad<ApplicationSettings>(LoadStatus.Cancelled,null,"Settings read cancelled.");}
  catch(Exception ex)when(ex is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
  {return new DocumentLoad<ApplicationSettings>(LoadStatus.Malformed,null,Bounded(ex.Message));}
  catch(Exception ex)when(ex is System.IO.IOException or UnauthorizedAccessException){
   return new DocumentLoad<ApplicationSettings>(LoadStatus.Unavailable,null,Bounded(ex.Message));
  }finally{if(entered)settingsOrder.Release();}
 }
 /// <summary>
 /// Caps messages at 512 characters; a 600-character message keeps its first 512.
 /// </summary>
 private static string Bounded(string value)=>value.Length<=512?value:value[..512];
 private static PresentationText BoundedPresentation(Exception error)=>PresentationText.Text("Persistence.Settings.BoundedException",Bounded(error.Message),new PresentationTextLimit(512,ExceptionPresentation.For(error)));
 /// <summary>
 /// Order matters: encode outside the lock, then under it recover any uncertain prior write, reject
 /// foreign or unmigrated bytes, skip an already-written target, check continuity, write, and
 /// reopen to classify.
 /// </summary>
 private async Task<DocumentWrite> SaveSettings3Async(ApplicationSettings snapshot,System.Threading.CancellationToken cancellation,bool migration=false){
  // Encoding refusal returns Failed before the lock is taken or the disk is read.
  byte[] expected;try{expected=EncodeTarget(snapshot);}catch(ArgumentException invalid){return PortabilityResultPresentation.Document(new DocumentWrite(CommitOutcome.Failed,Bounded(invalid.Message)),BoundedPresentation(invalid));}
  // write stays null until the file write returns, so an exception before that is reported as
  // Failed with ContinuityViolation, and one after it as Uncertain.
  bool entered=false;DocumentWrite? write=null;byte[]? before=null;
  try{
   await settingsOrder.WaitAsync(cancellation).ConfigureAwait(false);entered=true;
   before=await OptionalSettings(cancellation).ConfigureAwait(false);
   // If no load has run yet, the bytes found now become the baseline, so this first save accepts
   // whatever it finds.
   if(!observed){knownBytes=before;observed=true;}
   // A previous save ended unconfirmed. If the disk now holds its intended bytes, that write
   // landed and becomes the baseline. If the disk still equals the baseline, it did not land.
   // Anything else is reported as Uncertain, and the record is kept.
   if(uncertainBytes is not null){
    if(Same(before,uncertainBytes))knownBytes=before;
    else if(!Same(before,knownBytes))return Reconcile(CommitOutcome.Uncertain,SettingsVerificationStatus.UnknownRequired,before,PresentationText.Text("Persistence.Settings.UncertainBytes","Uncertain Settings differs from both previous and intended bytes."));
    uncertainBytes=null;
   }
   // Any difference from the baseline means another writer changed the file; the save fails and
   // leaves those bytes in place.
   if(!Same(before,knownBytes))return Reconcile(CommitOutcome.Failed,actual:before,status:SettingsVerificationStatus.UnknownRequired,detail:PresentationText.Text("Persistence.Settings.ForeignBytes","Settings changed outside the current writer; exact foreign bytes retained."));
   ApplicationSettings? priorSettings=before is null?null:DecodeEnabled(before);
   // A store at revision 4 to 7 replaces an older-format file only during the explicit migration,
   // and only when that file identifies as version 3.
   if((SettingsSchemaRevision is 4 or 5 or 6 or 7) && before!=null && SettingsCodecs.IdentifyVersion(before,true) is not (4 or 5 or 6 or 7)){if(!migration||SettingsCodecs.Identify(before)!=3)return Reconcile(CommitOutcome.Failed,actual:before,status:SettingsVerificationStatus.ContinuityViolation,detail:PresentationText.Text("Persistence.Settings.MigrationRequired","Installed Settings3 requires the explicitly authorized Settings4 migration command; bytes retained."));}
   // A retry whose target bytes are already on disk commits without rewriting.
   if(Same(before,expected))return Reconcile(CommitOutcome.Committed,actual:before,status:SettingsVerificationStatus.ConfirmedCurrent,detail:PresentationText.Text("Persistence.Settings.AlreadyConfirmed","Exact prior operation confirmed by reopen; no rewrite."));
   // Revision must rise strictly, RestoreGeneration may not drop, and at an equal generation
   // RestoreIntent must stay equal. A prior Revision 5 rejects a snapshot at 5 but accepts 6 with
   // the same generation and intent.
   if(priorSettings!=null && (snapshot.Revision<=priorSettings.Revision||snapshot.RestoreGeneration<priorSettings.RestoreGeneration||(snapshot.RestoreGeneration==priorSettings.RestoreGeneration&&snapshot.RestoreIntent!=priorSettings.RestoreIntent)))
    return Reconcile(CommitOutcome.Failed,actual:before,status:SettingsVerificationStatus.ContinuityViolation,detail:PresentationText.Text("Persistence.Settings.StaleRevision","Stale/equal conflicting Settings revision or restoration generation."));
   // Both comparison callbacks test the file against before. The numeric arguments are chosen from
   // the store revision and, at revision 7, from the prior document's revision.
   write=await files.Write(files.SettingsPath,(SettingsSchemaRevision is 4 or 5 or 6 or 7)?SettingsSchemaRevision:3,bytes=>Same(bytes,before),()=>expected,cancellation,SettingsSchemaRevision==7?(priorSettings?.SettingsSchemaRevision==3?3:priorSettings?.SettingsSchemaRevision==4?4:priorSettings?.SettingsSchemaRevision==5?5:6):SettingsSchemaRevision==6?(migration?3:5):SettingsSchemaRevision==5?4:SettingsSchemaRevision==4?3:2,false,()=>Same(OptionalSettings().GetAwaiter().GetResult(),before),null,SettingsSchemaRevision==6?4:SettingsSchemaRevision==5?3:SettingsSchemaRevision==4?default(int?):1,null).ConfigureAwait(false);
   // Recorded before the reopen, so that if anything below throws, the next save can still tell
   // whether this write landed.
   uncertainBytes=expected;
   await files.At(FileStage.SettingsReopen,files.SettingsPath).ConfigureAwait(false);
   // The outcome is classified by what reopening the file shows, not by the write result.
   var actual=await OptionalSettings().ConfigureAwait(false);
   // Confirmed: the new bytes become the baseline.
   if(Same(actual,expected)){knownBytes=actual;uncertainBytes=null;return Reconcile(CommitOutcome.Committed,actual:actual,status:SettingsVerificationStatus.ConfirmedCurrent,detail:PortabilityResultPresentation.For(write));}
   // The old bytes remain, so the baseline still holds and the uncertain record is dropped.
   if(Same(actual,before)){uncertainBytes=null;return Reconcile(CommitOutcome.Failed,actual:actual,status:SettingsVerificationStatus.ConfirmedPrevious,detail:PortabilityResultPresentation.For(write)??PresentationText.Text("Persistence.Settings.PreviousBytes","Previous Settings bytes remain."));}
   // Neither the old nor the intended bytes: uncertainBytes keeps the intended bytes for the next
   // save to reconcile.
   return Reconcile(CommitOutcome.Uncertain,actual:actual,status:SettingsVerificationStatus.UnknownRequired,detail:PresentationText.Text("Persistence.Settings.ReopenConflict","Settings reopen differs from old and intended bytes. "+write.Detail,PortabilityResultPresentation.For(write)??PresentationText.Raw("")));
  }catch(Exception ex)when(ex is not OutOfMemoryException){return Reconcile(write is null?CommitOutcome.Failed:CommitOutcome.Uncertain,write is null?SettingsVerificationStatus.ContinuityViolation:SettingsVerificationStatus.ConfirmedPreviousOrIntended,null,BoundedPresentation(ex));}
  finally{if(entered)settingsOrder.Release();}
  // Builds every versioned save result from the snapshot's counters, the expected hash and the
  // write outcome. The reopened bytes are decoded only to report their revision and generation,
  // and a decode failure leaves those fields null.
  DocumentWrite Reconcile(CommitOutcome outcome,SettingsVerificationStatus status,byte[]? actual,PresentationText? detail=null){
   ApplicationSettings? visible=null;try{if(actual!=null)visible=DecodeEnabled(actual);}catch(Exception ex)when(ex is not OutOfMemoryException){}
   return PortabilityResultPresentation.Document(new DocumentWrite(outcome,detail?.Canonical){SettingsVerification=new SettingsVerification(snapshot.RestoreGeneration,snapshot.Revision,Hash(expected),write?.Outcome,status,visible?.Revision,visible?.RestoreGeneration,actual==null?null:Hash(actual))},detail);}
 }
 /// <summary>
 /// Returns the current file's hash with its decoded document, or null if the file is absent;
 /// ResolveSettingsConflictAsync checks that hash. Decode errors are not caught here.
 /// </summary>
 public async Task<SettingsConflictObservation?> ObserveSettingsConflictAsync(System.Threading.CancellationToken cancellation=default){
  // WaitAsync comes before try, so a cancelled wait never releases a semaphore it does not hold.
  await settingsOrder.WaitAsync(cancellation).ConfigureAwait(false);
  try{
   var bytes=await OptionalSettings(cancellation).ConfigureAwait(false);
   return bytes is null?null:new(Hash(bytes),DecodeEnabled(bytes));
  }finally{settingsOrder.Release();}
 }
 /// <summary>
 /// Proceeds only while the file still matches the observation and keeps both versions before
 /// changing anything. It then either keeps the remote bytes or writes the local snapshot above
 /// both histories.
 /// </summary>
 public async Task<SettingsConflictResolution> ResolveSettingsConflictAsync(ApplicationSettings local,SettingsConflictObservation observed,SettingsConflictChoice choice,System.Threading.CancellationToken cancellation=default){
  await settingsOrder.WaitAsync(cancellation).ConfigureAwait(false);
  try{
   if(SettingsSchemaRevision is not (4 or 5 or 6 or 7) || !Enum.IsDefined(choice))return new(new(CommitOutcome.Failed,"Current Settings and an explicit choice are required."),null);
   var before=await OptionalSettings(cancellation).ConfigureAwait(false);
   // A missing file or a different hash means the file moved on after observation, so the choice
   // is refused.
   if(before is null || Hash(before)!=observed.Sha256)return new(new(CommitOutcome.Failed,"Settings changed again. Review the current saved settings before choosing."),null);
   var remote=DecodeEnabled(before);
   var remoteBytes=before;
   // Encoding can throw on a refused downgrade; the outer catch then reports Uncertain.
   var localBytes=EncodeTarget(local);
   // Each alternative is stored under settings-conflicts as its SHA-256 plus .json, so identical
   // content maps to one file and an existing copy is reused.
   foreach(var alternative in new[]{remoteBytes,localBytes}){
    var hash=Hash(alternative);
    var directory=Path.Combine(files.Root,"settings-conflicts");
    var path=Path.Combine(directory,hash+".json");
    files.CheckPath(path);
    Directory.CreateDirectory(directory);
    if(!File.Exists(path)){
     // A unique temporary name with CreateNew and Flush(true) puts the bytes on disk before the
     // move makes them visible under the final name.
     var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
     try{
      using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
       await stream.WriteAsync(alternative,cancellation).ConfigureAwait(false);stream.Flush(true);
      }
      // If the move fails because the target now exists, another writer got there first; the
      // read-back below decides whether that copy is accepted.
      try{File.Move(temporary,path);}catch(IOException)when(File.Exists(path)){}
     }finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    // Each preserved copy is read back and compared byte for byte before the settings file is
    // touched.
    if(!Same(await files.ReadBytes(path,cancellation).ConfigureAwait(false),alternative))return new(new(CommitOutcome.Failed,"The alternative settings could not be preserved."),null);
   }
   // Choosing local raises both counters past both sides: local Revision 4 and generation 1
   // against remote 6 and 2 give Revision 7 and generation 3. Overflow reaches the outer catch.
   var selected=choice==SettingsConflictChoice.Remote?remote:local with{Revision=checked(Math.Max(local.Revision,remote.Revision)+1),RestoreGeneration=checked(Math.Max(local.RestoreGeneration,remote.RestoreGeneration)+1)};
   // For remote, the disk already holds the expected bytes, so nothing is written.
   var expected=choice==SettingsConflictChoice.Remote?remoteBytes:EncodeTarget(selected);
   DocumentWrite? legacyDiagnostics=null;
   // The local write replaces the file only while it still equals the remote bytes that were
   // hashed.
   if(choice==SettingsConflictChoice.Local)legacyDiagnostics=await files.Write(files.SettingsPath,SettingsSchemaRevision,bytes=>Same(bytes,remoteBytes),()=>expected,cancellation,SettingsSchemaRevision==7?remote.SettingsSchemaRevision:SettingsSchemaRevision==6?5:SettingsSchemaRevision==5?4:default(int?),false,()=>Same(OptionalSettings().GetAwaiter().GetResult(),remoteBytes),null,SettingsSchemaRevision==6?4:default(int?),null).ConfigureAwait(false);
   var actual=await OptionalSettings().ConfigureAwait(false);
   // With the remote choice nothing was written, so a mismatch means the file changed and is
   // Failed; an unconfirmed local write is Uncertain.
   if(!Same(actual,expected))return new(new(legacyDiagnostics is null?CommitOutcome.Failed:CommitOutcome.Uncertain,"The selected settings could not be confirmed. Both alternatives remain preserved."),null);
   // this.observed is needed because the parameter of the same name hides the field; the confirmed
   // bytes become the baseline for later saves.
   knownBytes=actual;uncertainBytes=null;this.observed=true;
   return new(new(CommitOutcome.Committed,"Selected settings confirmed; both alternatives preserved."){SettingsVerification=new SettingsVerification(selected.RestoreGeneration,selected.Revision,Hash(expected),legacyDiagnostics?.Outcome,SettingsVerificationStatus.ConfirmedCurrent,selected.Revision,selected.RestoreGeneration,Hash(actual!))},selected);
  }catch(Exception ex)when(ex is not OutOfMemoryException){return new(new(CommitOutcome.Uncertain,ex.Message),null);}finally{settingsOrder.Release();}
 }
}
