/*
 * Imports a .cvo package as a new pending import candidate, and checks or clears candidates that
 * were promoted into registered profiles. ImportAsync verifies the package first. Then, under
 * candidateGate, it writes a Staging candidate record, adds the candidate to membership, copies
 * each present payload through CopyCandidateBytes, and rewrites the record as Pending with
 * missing-asset diagnostics. RecognizeRegisteredCandidate decides whether an Active registration
 * is exactly the candidate's prepared profile with intact owned audio, and if so re-encodes the
 * candidate as Registered. ClearPreparedCandidate removes promotion leftovers only while the
 * profile is unregistered, and PromoteImportCandidateAsync turns Profile7 and Profile8 candidates
 * away from the core promotion path.
 */
namespace NorreVio.Persistence;

using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Domain;
using NorreVio.Core.Contracts;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore {

  /// <summary>
  /// Every outcome, failures included, comes back as an ImportCandidateWrite; only
  /// OutOfMemoryException escapes. The three locals steer the catch and finally blocks: acquired
  /// says the gate must be released, and staged with member say whether an interrupted candidate
  /// already exists and may be reported.
  /// </summary>
  public async Task<NorreVio.Core.Contracts.ImportCandidateWrite> ImportAsync(string packagePath, IProgress<ProfilePortabilityProgress>? progress = null, CancellationToken cancellation = default) {
    bool acquired = false;
    StoredImportCandidate? staged = null;
    bool member = false;
    try {
      // Relative paths, and any extension other than .cvo (compared ignoring case), are rejected
      // before any file is opened.
      if (!Path.IsPathFullyQualified(packagePath) || !packagePath.EndsWith(".cvo", StringComparison.OrdinalIgnoreCase))
        return CandidateFailure(ImportIssue.InvalidSource, "Choose an absolute .cvo package path.", PresentationText.Text("Portability.Import.AbsoluteSourceRequired", "Choose an absolute .cvo package path."));
      // Both handles are held until the method returns. Payloads are read through this one archive
      // twice: once for hashing and again for copying.
      using var sourcePin = new WindowsFiles.DirectoryPins(packagePath, false);
      using var source = WindowsFiles.OpenRead(packagePath, false);
      progress?.Report(ProfileOperationProgressPresentation.Package("Portability.Progress.Inspecting", "Inspecting untrusted package", 0L, null));
      using var archive = CvoArchive.Open(source, cancellation);
      var package = await CvoPackage.Inspect(archive, cancellation, Profile6PortabilityEnabled).ConfigureAwait(false);
      // Manifest entries may be absent from the archive, and presentPaths lets both loops skip
      // them. Absent audio later shows up as MissingAsset diagnostics rather than as an error.
      var presentPaths = archive.Entries.Select(e => e.Path).ToHashSet(StringComparer.Ordinal);
      // All present payloads are hashed before the gate is taken or anything is written. A payload
      // that differs from its manifest digest therefore ends the import with PayloadHashMismatch
      // and no candidate on disk.
      foreach (var payload in package.Manifest.Files.Where(p => p.Path != "profile.json")) {
        if (presentPaths.Contains(payload.Path)) {
          using var input = archive.OpenEntry(payload.Path, cancellation);
          if (Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false)) != payload.Sha256)
            throw ExceptionPresentation.Attach(new PackageException(ImportIssue.PayloadHashMismatch, "Present payload differs from manifest SHA-256: " + payload.Path), PresentationText.Text("Portability.Import.PayloadDigest", "Present payload differs from manifest SHA-256: " + payload.Path, payload.Path));
        }
      }
      // successor is null when Profile6 portability is off. Otherwise it pairs the profile with
      // the package's appearance settings when those exist, or converts the plain profile with
      // ConvertImport5.
      var successor = !Profile6PortabilityEnabled ? null : package.Appearance is { } loadedSettings ? new Profile6Document(package.Profile, loadedSettings) : Profile6Portability.ConvertImport5(package.Profile);
      // acquired is set right after the wait, so finally releases the gate only if it was entered;
      // a cancelled wait leaves it false.
      await candidateGate.WaitAsync(cancellation).ConfigureAwait(false); acquired = true;
      await InitializeCandidates(cancellation).ConfigureAwait(false);
      // A recorded candidate index error stops the import before any new candidate is created.
      if (candidateIndexError is not null) return CandidateFailure(ImportIssue.DurabilityUnknown, candidateIndexError, null);
      Guid candidateId = Guid.NewGuid(), profileId = Guid.NewGuid();
      // Each distinct package asset id gets a fresh Guid, so imported audio never reuses the
      // package's identities; two references to the same asset id produce one map entry. A
      // reference with no asset id makes .Value throw, which the catch reports as
      // DurabilityUnknown.
      var map = Assets(package.Profile).DistinctBy(a=>a.AssetId).ToDictionary(a=>a.AssetId!.Value,_=>Guid.NewGuid());
      // The new references point at audio/ plus the new id in N format plus .wav, and are owned by
      // the new profile id.
      var assets = map.ToDictionary(p=>p.Key,p=>new AssetReference("audio/"+p.Value.ToString("N",CultureInfo.InvariantCulture)+".wav",1){OwnerProfileId=profileId,AssetId=p.Value});
      // The copied document takes the new profile id and the remapped asset references, and keeps
      // the package's profile name.
      var profile = CopyDocument(successor?.Content ?? package.Profile, profileId, package.Profile.Name, assets);
      // The inventory covers only payloads that are present. The slice at offset 6 takes the 32
      // hex characters of an N-format Guid after a six-character prefix such as audio/, and map
      // turns that package id into the new one. A path that is too short, does not parse, or names
      // an asset the profile does not reference throws, and the catch reports it as
      // DurabilityUnknown.
      var inventory = package.Manifest.Files.Where(f=>f.Path!="profile.json" && presentPaths.Contains(f.Path)).Select(f=>new OwnedAsset(map[Guid.ParseExact(f.Path.AsSpan(6,32),"N")],f.Sha256,f.Length,false)).ToArray();
      var byAsset = inventory.ToDictionary(a=>a.Id);
      // The record is first written as Staging with a diagnostic that forbids activation, so an
      // interruption during the byte copy leaves a candidate that reads as incomplete rather than
      // Pending. Its format version is 2 with Profile6 portability and 1 without.
      staged = new(Profile6PortabilityEnabled ? 2 : 1, candidateId, 1, StoredImportCandidate.EncodeProfile(profile, successor?.Appearance), ImportCandidatePhase.Staging, new[]{StoredImportDiagnostic.From(new ImportDiagnostic(ImportIssue.AssetValidationFailed,"Import staging is incomplete; it cannot activate or promote. Abandon and reimport if interrupted.",ImportSeverity.Recoverable))}, inventory);
      var stageWrite = await WriteCandidate(staged, cancellation, true).ConfigureAwait(false);
      // If staging did not commit, nothing else was written, and the result carries no candidate.
      if (stageWrite.Outcome != CommitOutcome.Committed) return NorreVio.Core.Contracts.PortabilityResultPresentation.Import(new NorreVio.Core.Contracts.ImportCandidateWrite(stageWrite.Outcome,null,default,stageWrite.Detail),PortabilityResultPresentation.For(stageWrite));
      // Membership is added only after the staging record commits. If membership fails, the record
      // stays on disk and the diagnostic names its path.
      var membership = await AddCandidateMembership(candidateId, cancellation).ConfigureAwait(false);
      if (membership.Outcome != CommitOutcome.Committed) return NorreVio.Core.Contracts.PortabilityResultPresentation.Import(new NorreVio.Core.Contracts.ImportCandidateWrite(membership.Outcome,null,ImmutableCollectionsMarshal.AsImmutableArray([PortabilityResultPresentation.Diagnostic(new ImportDiagnostic(ImportIssue.DurabilityUnknown,"Staging metadata retained without candidate membership: " + CandidatePath(candidateId), ImportSeverity.Recoverable),"Portability.Import.MembershipRetained",CandidatePath(candidateId))]),membership.Detail),PortabilityResultPresentation.For(membership));
      // From here on, an exception reports the staged candidate as kept in Pending imports.
      member = true;
      // The progress total is the sum of the declared lengths of present payloads. For example,
      // payloads of 300 and 700 bytes report 300 of 1000, then 1000 of 1000.
      long completed = 0, total = inventory.Sum(a=>a.Length);
      foreach (var payload in package.Manifest.Files.Where(f=>f.Path!="profile.json")) {
        if (presentPaths.Contains(payload.Path)) {
          var owner = map[Guid.ParseExact(payload.Path.AsSpan(6,32),"N")];
          using var input = archive.OpenEntry(payload.Path, cancellation);
          // The archive is read a second time here, and CopyCandidateBytes checks length and
          // SHA-256 against the inventory again while it writes.
          await CopyCandidateBytes(input, CandidateAssetPath(candidateId, byAsset[owner]), byAsset[owner], cancellation).ConfigureAwait(false);
          completed += payload.Length;
          progress?.Report(ProfileOperationProgressPresentation.Package("Portability.Progress.IndependentAudio", "Staging independent audio", completed, total));
        }
      }
      // Each reference with no asset id, or whose id has no copied payload, becomes one
      // MissingAsset diagnostic after Distinct. These replace the staging diagnostic.
      var diagnostics = Assets(profile).Where(a=>!a.AssetId.HasValue || !byAsset.ContainsKey(a.AssetId.Value)).Distinct().Select(a=>new ImportDiagnostic(ImportIssue.MissingAsset,"Required managed audio was absent from the package; replace it manually.",ImportSeverity.Recoverable,AssetId:a.AssetId));
      // The with-copy keeps the identity and the inventory and changes only the phase and the
      // diagnostics.
      var complete = staged with {Phase=ImportCandidatePhase.Pending,Diagnostics=diagnostics.Select(StoredImportDiagnostic.From).ToArray()};
      var completion = await WriteCandidate(complete, cancellation, false).ConfigureAwait(false);
      // If the Pending write does not commit, the staged snapshot is returned with that outcome
      // instead of the Pending one.
      var outcome = completion.Outcome; var candidate = outcome == CommitOutcome.Committed ? complete.Public : staged.Public; string detail = completion.Detail;
      return NorreVio.Core.Contracts.PortabilityResultPresentation.Import(new NorreVio.Core.Contracts.ImportCandidateWrite(outcome,candidate,default,detail),PortabilityResultPresentation.For(completion));
    } catch (Exception exception) when (exception is not OutOfMemoryException) {
      // Package and archive exceptions keep their own issue code; for other exceptions the type
      // picks the code. For example, a JsonException becomes ProfileFormatUnsupported and any
      // unlisted type becomes DurabilityUnknown. The outcome is always UnknownAfterInterruption.
      var issue = (exception as PackageException)?.Code ?? (exception as CvoArchiveException)?.Code ??
        (exception is OperationCanceledException ? ImportIssue.OperationCanceled :
        exception is JsonException ? ImportIssue.ProfileFormatUnsupported :
          exception is NotSupportedException ? ImportIssue.UnsupportedCvoVersion :
            exception is OverflowException ? ImportIssue.ProfileFormatUnsupported : ImportIssue.DurabilityUnknown);
      var detail = exception.Message; var presentation = ExceptionPresentation.For(exception);
      // The staged candidate is reported only after membership has committed, and its id is then
      // added to the detail and the presentation.
      if (member && staged is not null) { detail += " Bounded interrupted staging remains in Pending imports for deliberate abandonment: " + staged.Id; presentation = PresentationText.Text("Portability.Import.InterruptedStaging", detail, presentation, staged.Id.ToString()); }
      return NorreVio.Core.Contracts.PortabilityResultPresentation.Import(new NorreVio.Core.Contracts.ImportCandidateWrite(CommitOutcome.UnknownAfterInterruption,member ? staged?.Public : null,ImmutableCollectionsMarshal.AsImmutableArray([PortabilityResultPresentation.Diagnostic(new ImportDiagnostic(issue,detail,ImportSeverity.Recoverable),presentation)]),detail),presentation);
    } finally { if (acquired) candidateGate.Release(); }
  }

  /// <summary>
  /// Returns a Registered copy of the candidate only when the registry holds its profile as Active
  /// and the profile on disk matches the promotion checks below; any failed check returns null
  /// rather than throwing. When retained is given, asset streams opened here are added to it and
  /// left open, and disposing them falls to the caller.
  /// </summary>
  async Task<StoredImportCandidate?> RecognizeRegisteredCandidate(StoredImportCandidate candidate, CancellationToken cancellation, List<IDisposable>? retained = null) {
    if (candidate.PreparedProfile is null || !registry!.TryGetValue(candidate.Document.Id,out var member) || member.State!=RegistrationState.Active) return null;
    var original = candidate.PreparedDocument;
    if (retained is null) {
      // Without retained, HasPromotionOrigin checks the origin. With it, import-origin.json is
      // read and must equal PromotionOrigin(candidate) byte for byte.
      if(!await HasPromotionOrigin(candidate,files.ProfileDirectory(original.Id),cancellation).ConfigureAwait(false)) return null;
    } else if(!((ReadOnlySpan<byte>)(await ReadCandidateProof(Path.Combine(files.ProfileDirectory(original.Id),"import-origin.json"),cancellation,retained).ConfigureAwait(false))).SequenceEqual(PromotionOrigin(candidate))) return null;
    var actual = await ReadCandidateProof(files.ProfilePath(original.Id), cancellation, retained).ConfigureAwait(false);
    if (Profile6PortabilityEnabled) await RequirePortabilityReceipt(original.Id,actual,cancellation).ConfigureAwait(false);
    // The identified format picks the decoder. A Profile6 or Profile7 document is not recognized
    // when that format's portability is off.
    var formatVersion = Profile8PortabilityEnabled ? ProfileCodecs.IdentifyComplete(actual) : ProfileCodecs.Identify(actual);
    var full8 = formatVersion == ProfileFormatVersion.Profile8 && Profile8PortabilityEnabled ? Profile8Codec.Decode(actual) : null;
    if (formatVersion == ProfileFormatVersion.Profile7 && !Profile7PortabilityEnabled || formatVersion == ProfileFormatVersion.Profile6 && !Profile6PortabilityEnabled) return null;
    var full7 = formatVersion == ProfileFormatVersion.Profile7 ? Profile7Codec.Decode(actual) : null;
    var successor = formatVersion == ProfileFormatVersion.Profile6 ? Profile6Portability.DecodeV6(actual) : null;
    // The first decoded form wins, from Profile8 down to a Profile5 decode as the last resort.
    var profile = full8?.Content ?? full7?.Content ?? successor?.Content ?? Profile6Portability.DecodeV5(actual);
    // A higher revision than the prepared one is accepted. A different id, a lower revision or an
    // invalid configuration returns null.
    if (profile.Id!=original.Id || profile.Revision<original.Revision || ConfigurationValidation.Error(profile,ApplicationSettings.Empty) is not null) return null;
    // At the same revision the bytes must equal the prepared bytes exactly. For example, revision
    // 3 on both sides with one differing byte returns null.
    if (profile.Revision==original.Revision && !actual.AsSpan().SequenceEqual(candidate.PreparedBytes)) return null;
    // Every distinct referenced asset must match a non-retiring owned asset in both length and
    // SHA-256; the length check comes first.
    foreach(var asset in Assets(profile).DistinctBy(a=>a.AssetId)) {
      var owned=member.Assets.FirstOrDefault(a=>a.Id==asset.AssetId && !a.Retiring); if(owned is null) return null; var input=OpenRead(asset);
      try { retained?.Add(input);
        if(input.Length!=owned.Length || Convert.ToHexString(await SHA256.HashDataAsync(input,cancellation).ConfigureAwait(false))!=owned.Sha256) return null;
      } finally { if(retained is null) input.Dispose(); }
    }
    // A cover from the Profile8 or Profile7 form is remembered before the candidate is rewritten.
    var cover = full8?.Cover ?? full7?.Cover; if (cover is not null) RememberCover(profile.Id,cover);
    // The newest enabled format decides the stored encoding. Profile8 converts up through Profile7
    // when needed and keeps candidate format 5 if it was 5, otherwise uses 4. Profile7 stores
    // format 3, Profile6 stores format 2 with no diagnostics, and with none enabled the profile is
    // stored as decoded.
    if (Profile8PortabilityEnabled) { full8 ??= Profile8Portability.ConvertImport(full7 ?? Profile7Portability.ConvertImport(profile,successor?.Appearance));
      return candidate with{FormatVersion=candidate.FormatVersion==5?5:4,Phase=ImportCandidatePhase.Registered,Profile=StoredImportCandidate.EncodeProfile(full8),PreparedProfileFormatVersion=candidate.PreparedVersion,Diagnostics=Candidate7Warnings(candidate)}; }
    if (Profile7PortabilityEnabled) { full7 ??= Profile7Portability.ConvertImport(profile,successor?.Appearance);
      return candidate with{FormatVersion=3,Phase=ImportCandidatePhase.Registered,Profile=StoredImportCandidate.EncodeProfile(full7),CoverAsset=candidate.CoverAsset,PreparedProfileFormatVersion=candidate.PreparedVersion,Diagnostics=Candidate7Warnings(candidate)}; }
    if (Profile6PortabilityEnabled) { var corrected=successor ?? Profile6Portability.ConvertImport5(profile);
      return candidate with{FormatVersion=2,Phase=ImportCandidatePhase.Registered,Profile=StoredImportCandidate.EncodeProfile(corrected.Content,corrected.Appearance),PreparedProfileFormatVersion=candidate.PreparedVersion,Diagnostics=Array.Empty<StoredImportDiagnostic>()}; }
    return candidate with{Phase=ImportCandidatePhase.Registered,Profile=StoredImportCandidate.EncodeProfile(profile),Diagnostics=Array.Empty<StoredImportDiagnostic>()};
  }
  /// <summary>
  /// Returns true when nothing prepared remains or it was removed. Returns false when the profile
  /// is registered, the registry cannot be initialized, or a required cleanup did not finish. It
  /// passes CancellationToken.None throughout, so callers cannot cancel it once it starts.
  /// </summary>
  async Task<bool> ClearPreparedCandidate(StoredImportCandidate candidate){
    if (candidate.PreparedProfile is null) return true; await registryGate.WaitAsync().ConfigureAwait(false);
    var registryPins=new List<IDisposable>();
    try{
      // With Profile7 portability, the refresh collects pins into registryPins. The pins stay held
      // until finally disposes them in reverse order and then releases the gate.
      if(Profile7PortabilityEnabled) await RefreshCandidateRegistry7(CancellationToken.None,registryPins).ConfigureAwait(false);
      else if(await InitializeRegistry(CancellationToken.None).ConfigureAwait(false)is not null) return false;
      // A profile that is registered belongs to the registry and is never cleared here.
      if(registry!.ContainsKey(candidate.Document.Id)) return false;
      var profile=candidate.PreparedDocument; string destination=files.ProfileDirectory(profile.Id);
      // An existing destination is cleaned only if it carries this candidate's promotion origin. A
      // directory without that origin makes the method return false before any cleanup.
      if(Directory.Exists(destination)) { if(!await HasPromotionOrigin(candidate,destination,CancellationToken.None).ConfigureAwait(false) || !await CleanupPromotionTree(candidate,destination).ConfigureAwait(false)) return false; }
      // A failed cleanup of the promotion directory returns false only when Profile6 portability
      // is on; otherwise the method still returns true.
      if(candidate.PromotionAttempt is not null && !await CleanupPromotionTree(candidate,PromotionDirectory(candidate)).ConfigureAwait(false) && Profile6PortabilityEnabled) return false;
      return true;
    }finally{foreach(var pin in registryPins.AsEnumerable().Reverse())pin.Dispose();registryGate.Release();}
  }
  /// <summary>
  /// Candidates with profile format 7 or 8 are not promoted here. They get UnknownAfterInterruption
  /// with the snapshot unchanged and a message that names the explicit Profile7 promotion
  /// operation.
  /// </summary>
  public async Task<ImportPromotionWrite> PromoteImportCandidateAsync(ImportCandidate snapshot, Func<ProfileCopyNames> currentNames, Func<ProfileDocument,bool> approvePublication, CancellationToken cancellation = default) =>
    snapshot.ProfileFormatVersion is 7 or 8
      ? PortabilityResultPresentation.Promotion(new ImportPromotionWrite(CommitOutcome.UnknownAfterInterruption,snapshot,null,"Complete Candidate3 requires the explicit Profile7 promotion operation."),"Portability.Import.ExplicitPromotionRequired")
      : await PromoteImportCandidateCore(snapshot,currentNames,approvePublication,null,cancellation).ConfigureAwait(false);
}
