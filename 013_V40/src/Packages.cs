/*
 * Checks that a candidate native package and its installation witness file match pinned SHA-256
 * hashes and recorded registry trees, then turns a verified witness into a SharedRevision that is
 * borrowed, transitioned or unattributed. CandidateConstruction does these checks: Verify for a
 * package description, Borrow and Observe for what is currently registered, and VerifyReceipt for
 * the optional committed receipt a witness may carry. CandidateClassMigration builds on them to
 * move an endpoint owned under the class-A identifier to a class-B installation. Prepare publishes
 * a revision parented on the current one, Verify re-derives it from a plan, and Project and
 * ProjectTarget compute the expected contract state after the mutation. WindowsPlaybackClock
 * supplies Stopwatch ticks and a 10 ms pulse that never overlaps itself.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace V40;

/// <summary>
/// Verify treats InstallationPath and InstallationSha256 as a pair: either both null, meaning no
/// installation, or both set; ApoClass is left out of JSON output when null.
/// </summary>
public sealed record EngineCandidatePackage(
    string EngineSha256,
    string AdapterPath,
    string AdapterSha256,
    string ApoPath,
    string ApoSha256,
    string InstallationPath,
    string InstallationSha256) { [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string? ApoClass {get;init;} }
/// <summary>
/// Com and Apo are registry trees that are compared with live or receipt state; when PackageReceipt
/// is present, VerifyReceipt requires it to name a COMMITTED receipt matching these fields.
/// </summary>
internal sealed record CandidateInstallation(string Profile, string DllPath, string DllSha256, Tree Com, Tree Apo) { [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string? Class {get;init;} public FilePin? PackageReceipt{get;init;} }

internal static class CandidateConstruction {
    /// <summary>
    /// Returns null instead of an installation when the package names none and requireInstallation
    /// is false, so callers must handle a null result.
    /// </summary>
    internal static CandidateInstallation Verify(EngineCandidatePackage package, bool requireInstallation = true) {
        // The result is unused here; ApoClass goes through CandidateProfile.ClassOf again when it
        // is compared with the installation's class below.
        CandidateProfile.ClassOf(package.ApoClass);
        // The engine assembly's own file on disk must hash to EngineSha256, which ties the package
        // to the running engine build.
        Evidence.Require(Evidence.FileHash(typeof(NorreVioEngine).Assembly.Location)==package.EngineSha256,"Loaded successor Engine pin differs");
        Evidence.Require(Evidence.FileHash(package.AdapterPath)==package.AdapterSha256 && Evidence.FileHash(package.ApoPath)==package.ApoSha256,"Candidate native package pin differs");
        // Both sides pass through Path.GetFullPath, so a relative or differently spelled
        // AdapterPath still matches if it resolves to the DLL beside the application base
        // directory.
        Evidence.Require(Path.GetFullPath(package.AdapterPath)==Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"NorreVio.Native.N3.dll")),"Native adapter must be the pinned application-local dependency");
        // Only the case where both fields are null counts as no installation; one null and one set
        // falls through to the incomplete-binding check.
        if(package.InstallationPath==null && package.InstallationSha256==null){
            Evidence.Require(!requireInstallation,"Native transport requires a reviewed candidate installation; observation does not install it"); return null!;
        }
        Evidence.Require(package.InstallationPath!=null && package.InstallationSha256!=null,"Incomplete candidate installation binding");
        // The witness is hashed before it is parsed, so the content read afterwards is the pinned
        // content.
        Evidence.Require(Evidence.FileHash(package.InstallationPath)==package.InstallationSha256,"Candidate borrowed installation witness changed");
        CandidateInstallation installation=Evidence.Read<CandidateInstallation>(package.InstallationPath); VerifyReceipt(installation);
        // Classes are compared after normalizing through ClassOf; InprocServer32's empty-named
        // value must equal ApoPath, and a missing subkey is replaced by Evidence.Empty so the
        // lookup still runs.
        Evidence.Require(CandidateProfile.ClassOf(installation.Class)==CandidateProfile.ClassOf(package.ApoClass)
            && installation.Profile=="V40.3-N4-enrollment2-semantic3-reference1" && installation.DllPath==package.ApoPath && installation.DllSha256==package.ApoSha256
            && installation.Com.Exists && installation.Apo.Exists && RegistryState.Text(installation.Com.Children.GetValueOrDefault("InprocServer32") ?? Evidence.Empty,"")==package.ApoPath,
            "Candidate witness must bind exact separate class/package; no legacy installation ancestry transfer");
        return installation;
    }
    /// <summary>
    /// Unlike Verify, compares the witness with the currently observed com and apo trees through
    /// RegistryState.Equal instead of only checking that they exist.
    /// </summary>
    internal static SharedRevision Borrow(FilePin witness, FilePin dll, Tree com, Tree apo, string[] consumers) {
        Evidence.Require(Evidence.FileHash(witness.Path)==witness.Sha256,"Candidate installation witness changed");
        CandidateInstallation installation=Evidence.Read<CandidateInstallation>(witness.Path); VerifyReceipt(installation);
        Evidence.Require(installation.Profile=="V40.3-N4-enrollment2-semantic3-reference1" && installation.DllPath==dll.Path
            && installation.DllSha256==dll.Sha256 && RegistryState.Equal(installation.Com,com) && RegistryState.Equal(installation.Apo,apo),
            "Current borrowed candidate registration/package differs from exact witness");
        // A receipt that records a Transition hands construction to TransitionShared; only
        // witnesses without a receipt, or with a receipt lacking one, reach the plain revision
        // below.
        FilePin? receipt=installation.PackageReceipt; if(receipt!=null && CandidatePackageOperations.ReadInstallation(receipt).Transition!=null) return CandidatePackageOperations.TransitionShared(installation,witness,consumers);
        // The id is a digest of the whole installation record and the parent is null; dependencies
        // are the DLL pin then the witness pin, and WitnessFor later finds the witness among them
        // by its .json extension.
        return new(Evidence.Digest(installation),null,dll.Path,dll.Sha256,ProvenanceKind.Borrowed,[dll,witness],consumers);
    }
    internal static void VerifyWindowsInstallation(CandidateInstallation value) {
        // Null is what Verify returns when no installation is bound, and it passes here.
        if(value==null) return;
        Evidence.Require(value.PackageReceipt!=null,"Windows composition requires a committed candidate package receipt; fake witnesses are fixture-only");
        PackageInstallationReceipt receipt=CandidatePackageOperations.ReadInstallation(value.PackageReceipt!);
        // Which review type is read depends on whether the receipt records a transition; both
        // supply EvidenceClass.
        string packageClass=receipt.Transition==null
            ? Evidence.Read<PackageReview>(receipt.Review.Path).EvidenceClass
            : Evidence.Read<PackageTransitionReview>(receipt.Review.Path).EvidenceClass;
        Evidence.Require(packageClass=="READ_ONLY_LIVE_PREPARATION","Controlled installation receipts cannot authorize Windows composition");
    }
    internal static void VerifyReceipt(CandidateInstallation value) {
        CandidateProfile.ClassOf(value.Class);
        // A witness without a receipt passes after the class check; with one, the receipt's
        // destination, source hash and installed trees must all equal the witness's.
        FilePin? pin=value.PackageReceipt; if(pin==null)return;
        PackageInstallationReceipt receipt=CandidatePackageOperations.ReadInstallation(pin);
        Evidence.Require(receipt.Status=="COMMITTED" && CandidateProfile.ClassOf(receipt.Package.Class)==CandidateProfile.ClassOf(value.Class)&&receipt.Package.Destination==value.DllPath
            && receipt.Package.Source.Sha256==value.DllSha256 && RegistryState.Equal(receipt.Installed.Com,value.Com)
            && RegistryState.Equal(receipt.Installed.Apo,value.Apo),"Package witness lacks committed attributable installation");
    }
    internal static SharedRevision Observe(FilePin witness, FilePin dll, Tree com, Tree apo, string[] consumers) {
        // With no witness the revision is Unattributed, digested from the observed trees and DLL
        // pin, and depends only on the DLL.
        if(witness==null) return new(Evidence.Digest(new{com,apo,dll}),null,dll.Path,dll.Sha256,ProvenanceKind.Unattributed,[dll],consumers);
        return Borrow(witness,dll,com,apo,consumers);
    }
}

/// <summary>
/// Holds the witness, the verified target installation and the published revision of one class-A to
/// class-B migration; Verify compares a plan's instance with a fresh Prepare by serialized form, so
/// all three must be reproducible.
/// </summary>
internal sealed record CandidateClassMigration(FilePin Witness,CandidateInstallation Installation,SharedRevision Shared) {
    internal static CandidateClassMigration Prepare(CurrentState before, FilePin witness) {
        EndpointOwner? owner=before.Owner;
        // The current owner must be registered under the class-A identifier and hold an owned
        // attachment on the current contract.
        Evidence.Require(owner!=null && CandidateProfile.OwnerClass(owner)=="{10c42b04-4722-4c8a-9d21-4b4e34420001}"&&CandidateProfile.OwnedAttachment(owner,before.Contract),"Class migration requires exact current class-A ownership");
        CandidateInstallation target=Read(witness);
        Evidence.Require(target.Class=="{08599fd6-4a89-4b97-b9c9-75402589dc70}","Migration target must be the sealed class-B installation");
        // Consumers here is only the current endpoint; publishing replaces it with the previous
        // revision's consumers.
        SharedRevision classTransaction=CandidateConstruction.Borrow(witness,new FilePin(target.DllPath,target.DllSha256),target.Com,target.Apo,[before.Contract.Snapshot.Endpoint]);
        // The new revision chains to the current one through Parent and keeps all prior
        // dependencies plus the target DLL and witness pins, with duplicates removed.
        SharedRevision shared=SharedAuthority.Publish(before.Shared,classTransaction with {
            Parent=before.Shared.Id,
            Dependencies=before.Shared.Dependencies.Concat(classTransaction.Dependencies).Distinct().ToArray(),Consumers=before.Shared.Consumers},before.Shared.Consumers);
        return new(witness,target,shared);
    }
    /// <summary>A class-B owner keeps its published migration revision while the observed surface is that same package.</summary>
    internal static SharedRevision RetainedShared(EndpointOwner? owner, SharedRevision observed) =>
        owner?.Shared is { Parent: not null } retained && CandidateProfile.OwnerClass(owner)=="{08599fd6-4a89-4b97-b9c9-75402589dc70}"
            && retained.DllPath==observed.DllPath && string.Equals(retained.DllHash,observed.DllHash,StringComparison.OrdinalIgnoreCase)
            ? retained with { Consumers=observed.Consumers } : observed;
    /// <summary>
    /// Stricter than Borrow: a receipt is mandatory, the DLL on disk is hashed again now, and both
    /// trees must hold the content CandidatePackageOperations derives for this DLL path instead of
    /// matching a live observation.
    /// </summary>
    internal static CandidateInstallation Read(FilePin witness) {
        Evidence.Require(Evidence.FileHash(witness.Path)==witness.Sha256,"Installation witness changed");
        CandidateInstallation value=Evidence.Read<CandidateInstallation>(witness.Path);
        CandidateConstruction.VerifyReceipt(value);
        Evidence.Require(value.PackageReceipt!=null && value.Profile=="V40.3-N4-enrollment2-semantic3-reference1" && Evidence.FileHash(value.DllPath)==value.DllSha256
            && CandidatePackageOperations.Content(value.Com,CandidatePackageOperations.Com(value.DllPath))
            && CandidatePackageOperations.Content(value.Apo,CandidatePackageOperations.Apo()),
            "Exact committed installation, payload and registration metadata required");
        return value;
    }
    internal void RequireTargetComposition(FilePin witness, FilePin binary) {
        // The witness is compared with == against the stored pin; the binary must be the target
        // installation's DLL by path and hash.
        Evidence.Require(witness==Witness && binary.Path==Installation.DllPath && binary.Sha256==Installation.DllSha256,
            "Migration requires the exact B-bound composition for subsequent operations");
    }
    internal static void Verify(Plan plan) {
        CandidateClassMigration migration=plan.ClassMigration!;
        // Plans without a migration pass with no checks.
        if(migration==null) return;
        Evidence.Require(plan.Kind==OperationKind.ReAdapt && !plan.ExplicitDisplacement && plan.PriorRemoval==null && plan.Mutation.Quiescent,"Owned class migration uses existing quiescent Re-adapt only");
        // Prepare is recomputed from plan.Before, so any change since the plan was built to
        // ownership, the witness or the current shared revision makes the serialized forms differ.
        Evidence.Require(Evidence.Serialize(Prepare(plan.Before,migration.Witness))==Evidence.Serialize(migration),"Reviewed class migration identity/ancestry differs");
        EndpointOwner owner=plan.Before.Owner!;
        Evidence.Require(plan.Run==owner.Run && plan.Generation!=owner.Generation && plan.Use==owner.Use && plan.Mutation.Resources.Length==0,"Migration must preserve run/Use/resources and publish a new generation");
        // The only mutation allowed is one value under the endpoint's Fx path, at the slot named
        // by the owner's placement, with no tree changes.
        Evidence.Require(plan.Mutation.Values.Length==1 && plan.Mutation.Values[0].Path==Structural.Fx(plan.Endpoint)
            && plan.Mutation.Values[0].Name==Structural.PlacementSlot(owner.Contract.Contract.Placement) && plan.Mutation.Trees.Length==0,
            "Bounded class migration changes only the current owned attachment");
        // The mutation is applied to the before-state and the slot is read back using the plan's
        // placement, so the written value must be the class-B identifier.
        ContractState projection=MutationProjection.Apply(plan.Before.Contract,plan.Mutation);
        Evidence.Require(RegistryState.Text(projection.Snapshot.Fx,Structural.PlacementSlot(plan.Contract.Placement))=="{08599fd6-4a89-4b97-b9c9-75402589dc70}",
            "Migration attachment does not select B");
    }
    /// <summary>
    /// Without a migration, the class stays whatever the current snapshot holds.
    /// </summary>
    internal static string TargetClass(Plan plan)=>plan.ClassMigration==null?CandidateProfile.ClassOf(plan.Before.Contract.Snapshot):"{08599fd6-4a89-4b97-b9c9-75402589dc70}";
    /// <summary>
    /// With a migration, the restoration baseline is the external state recorded on the existing
    /// owner's contract, not the plan's.
    /// </summary>
    internal static ContractState RestorationBaseline(Plan plan)=>plan.ClassMigration==null?plan.External:plan.Before.Owner!.Contract.External;
    internal static ContractState Project(Plan plan) {
        ContractState value=MutationProjection.Apply(plan.Before.Contract,plan.Mutation);
        CandidateClassMigration? migration=plan.ClassMigration;
        return migration==null?value:ProjectTarget(value,migration.Installation);
    }
    internal static ContractState ProjectTarget(ContractState state, CandidateInstallation target) {
        // The DLL hash is upper-cased here and in the new effect, so both carry the same spelling
        // whatever case the witness used.
        ContractState result=state with{Snapshot=state.Snapshot with{CandidateClass=target.Class,Com=target.Com,Apo=target.Apo,DllHash=target.DllSha256.ToUpperInvariant()}};
        // A null Technical stays null; otherwise every candidate effect is dropped and a single
        // one for the target class is appended.
        TechnicalObservation? old=state.Technical; result.Technical=old==null?null:old with{ Effects=old.Effects.Where(e=>!CandidateProfile.IsCandidate(e.Clsid)).Append(new(CandidateProfile.ClassOf(target.Class),target.DllSha256.ToUpperInvariant(),true,false,false,"Unproven foreign component requires explicit Replace authority",null,null)).ToArray() };
        return result;
    }
    internal static SharedRevision ExpectedShared(Plan plan) {
        // Migration plans expect the newly published revision; other plans expect the current one
        // unchanged.
        return plan.ClassMigration?.Shared ?? plan.Before.Shared;
    }
    internal static bool SelectedTarget(Plan plan, CurrentState current) {
        // True only for migration plans whose live Fx slot already reads the class-B identifier,
        // the value the migration's single write produces.
        return plan.ClassMigration!=null && RegistryState.Text(current.Contract.Snapshot.Fx,Structural.PlacementSlot(plan.Contract.Placement))=="{08599fd6-4a89-4b97-b9c9-75402589dc70}";
    }
    internal static FilePin WitnessFor(SharedRevision shared) {
        // Only .json dependencies are treated as possible witnesses, so the DLL pin is skipped by
        // its extension.
        foreach(FilePin pin in shared.Dependencies) if(pin.Path.EndsWith(".json",StringComparison.OrdinalIgnoreCase)) {
            // Every .json dependency is hash-checked, including ones that then fail to match.
            Evidence.Require(Evidence.FileHash(pin.Path)==pin.Sha256,"Shared installation dependency changed");
            JsonObject root=Evidence.Read<JsonObject>(pin.Path);
            // Profile, path and hash use exact, case-sensitive equality, unlike RetainedShared's
            // case-insensitive hash check; a match is fully verified through Read before it is
            // returned.
            if(root["Profile"]?.GetValue<string>()=="V40.3-N4-enrollment2-semantic3-reference1" && root["DllPath"]?.GetValue<string>()==shared.DllPath
                && root["DllSha256"]?.GetValue<string>()==shared.DllHash) { Read(pin); return pin; }
        }
        // Reached only when no .json dependency matches the revision's DLL path and hash.
        throw new IOException("Exact shared installation witness is absent");
    }
}

internal sealed class WindowsPlaybackClock : IManagedPlaybackClock {
    /// <summary>
    /// Tick is a raw Stopwatch timestamp; dividing a difference of ticks by Frequency gives
    /// seconds.
    /// </summary>
    public long Tick=>Stopwatch.GetTimestamp(); public long Frequency=>Stopwatch.Frequency;
    public IDisposable Subscribe(Action pulse)=>new Pulse(pulse);
    /// <summary>
    /// The timer first fires after 10 ms and then every 10 ms; the Interlocked flag drops a tick
    /// while the previous pulse is still running, so pulses never overlap. Dispose blocks on
    /// DisposeAsync, which completes once in-flight callbacks finish.
    /// </summary>
    private sealed class Pulse:IDisposable { private readonly Timer timer; private int active; internal Pulse(Action pulse){timer=new(_=>{if(Interlocked.Exchange(ref active,1)!=0)return;try{pulse();}finally{Volatile.Write(ref active,0);}},null,10,10);} public void Dispose()=>timer.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
}
