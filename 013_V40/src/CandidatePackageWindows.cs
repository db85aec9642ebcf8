/*
 * Observes a candidate package on Windows and changes it under compare-and-swap checks. The
 * package consists of its COM and APO registry keys, its destination file and everything still
 * depending on it. ObserveCore gathers audio endpoint FxProperties in the 64-bit HKLM view, owner
 * publications and unfinished actions from the state directories, and, outside transitions,
 * process and transport-file quiescence. It returns these as facts plus a closed flag that turns
 * false whenever some place could not be examined. Write and Retarget check administrator
 * membership and the Program Files scope, then re-read the live value and act only if it still
 * equals the earlier facts, so an observation must come first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace V40;

internal sealed class CandidatePackageWindows : ICandidatePackageTransitionPlatform, ICandidatePackagePlatform
{
    /// <summary>
    /// Supplies the state and native transport directory lists; an empty list leaves every
    /// observation unclosed.
    /// </summary>
    private readonly CandidatePackageScope PackageScope;
    /// <summary>
    /// Only ReadEndpoint uses these inputs, and it throws when they are null.
    /// </summary>
    private readonly WindowsInputs? TransitionInputs;
    public CandidatePackageWindows(CandidatePackageScope scope, WindowsInputs? transitionInputs = null)
    { PackageScope = scope; TransitionInputs = transitionInputs; }
    /// <summary>
    /// Only "Com" and "Apo" map to a registry path for the package's class, so Write handles the
    /// "File" operand before reaching this.
    /// </summary>
    private static string Key(string op, PackageSpec s)
    {
        var c = CandidateProfile.ClassOf(s.Class);
        return op switch { "Com" => Structural.ComFor(c), "Apo" => Structural.ApoFor(c), _ => throw new IOException("Candidate-only key required") };
    }
    public void RequireAuthority()
    {
        // Checks the current process token for the built-in Administrators role and hands the
        // result to Evidence.Require.
        using var id = WindowsIdentity.GetCurrent();
        Evidence.Require(new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator), "Candidate package protected worker requires reviewed TaskHost elevation");
    }
    private static void Scope(PackageSpec s)
    {
        // After Spec validation, the destination's grandparent must equal the fixed root exactly:
        // root\x64\a.dll passes, root\x64\sub\a.dll does not.
        CandidatePackageOperations.Spec(s); var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NorreVioV403Candidate");
        Evidence.Require(Path.GetDirectoryName(Path.GetDirectoryName(s.Destination)) == root, "Separate Program Files candidate root required");
    }
    /// <summary>
    /// A missing file yields all-null fields, so Write's comparison also detects a file that
    /// appeared or vanished since observation.
    /// </summary>
    private static PackageFile FileFact(string path) =>
        File.Exists(path) ? new(true, Evidence.FileHash(path), IpcResources.Identity(path), new FileInfo(path).GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.All)) : new(false, null, null, null);
    public PackageFacts Observe(PackageSpec s) => ObserveCore(s, false);
    /// <summary>
    /// Transition observation skips the process step and may ignore the caller's own started action
    /// marker.
    /// </summary>
    public PackageFacts ObserveTransition(PackageSpec s, string? ownOperation = null) => ObserveCore(s, true, ownOperation);
    private PackageFacts ObserveCore(PackageSpec s, bool transition, string? ownOperation = null)
    {
        Scope(s);
        // The 64-bit view keeps reads on the native hive even from a 32-bit process.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var dependencies = new List<string>();
        // Stays true only while every place examined actually existed.
        var closed = true;
        foreach (var direction in new[] { "Capture", "Render" })
        {
            var baseKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\" + direction;
            using var devices = root.OpenSubKey(baseKey);
            // A missing direction key means its endpoints could not be checked, so the result
            // cannot be closed.
            if (devices == null) { closed = false; continue; }
            // An endpoint counts when any FxProperties value at any depth names the class id,
            // giving entries such as "Render:<endpoint>".
            foreach (var device in devices.GetSubKeyNames())
                if (ContainsCandidate(RegistryState.Read(root, baseKey + "\\" + device + "\\FxProperties"), CandidateProfile.ClassOf(s.Class)))
                    dependencies.Add(direction + ":" + device);
        }
        var state = StateDependencies(s, transition, ownOperation);
        dependencies.AddRange(state.dependencies); closed &= state.closed;
        // Returning here means process quiescence never affects closed for a transition.
        if (transition)
            return new(RegistryState.Read(root, Key("Com", s)), RegistryState.Read(root, Key("Apo", s)), FileFact(s.Destination), dependencies.Order().ToArray(), closed);
        var ipc = new List<string>();
        // With no transport directories configured, native quiescence cannot be shown.
        if (PackageScope.NativeTransportDirectories.Length == 0) closed = false;
        // Directories that do not exist are skipped without clearing closed.
        foreach (var directory in PackageScope.NativeTransportDirectories)
            if (Directory.Exists(directory))
                ipc.AddRange(Directory.EnumerateFiles(directory, "NorreVio.N4.*.pcm", SearchOption.TopDirectoryOnly));
        var process = CandidateProcessObservation.Observe(s.Destination, ipc.ToArray());
        closed &= process.QuiescenceEstablished;
        // Adds a visible marker so an unquiet process also shows up in the dependency list.
        if (!process.QuiescenceEstablished) dependencies.Add("Process/native quiescence UNKNOWN or active");
        return new(RegistryState.Read(root, Key("Com", s)), RegistryState.Read(root, Key("Apo", s)), FileFact(s.Destination),
            dependencies.Order().ToArray(), closed);
    }
    internal (string[] dependencies, bool closed) StateDependencies(PackageSpec s, bool transition = false, string? ownOperation = null)
    {
        var dependencies = new List<string>(); bool closed = true;
        if (PackageScope.StateDirectories.Length == 0) closed = false;
        foreach (var state in PackageScope.StateDirectories)
        {
            // A configured state directory that is missing clears closed.
            if (!Directory.Exists(state)) { closed = false; continue; }
            var owners = Path.Combine(state, "owners"); var actions = Path.Combine(state, "actions");
            if (Directory.Exists(owners))
                foreach (var directory in Directory.EnumerateDirectories(owners))
                {
                    // The lexically last JSON file in each owner folder is taken as current, e.g.
                    // 0002.json over 0001.json; empty folders are skipped.
                    var latest = Directory.EnumerateFiles(directory, "*.json").OrderBy(value => value).LastOrDefault(); if (latest == null) continue;
                    var publication = Evidence.Read<Publication>(latest); var owner = publication.Owner;
                    // An owner matches when its shared DLL path or any pinned dependency path
                    // equals the destination.
                    if (owner is null || (owner.Shared.DllPath != s.Destination && !owner.Shared.Dependencies.Any(pin => pin.Path == s.Destination)))
                        // A transition also counts an owner whose applied
                        // effects already contain the requested candidate.
                        if (!transition || owner is null ||
                            !ContainsCandidate(owner.Contract.Applied.Snapshot.Fx, CandidateProfile.ClassOf(s.Class)))
                            continue;
                    dependencies.Add("CurrentOwner:" + publication.Endpoint);
                }
            if (!Directory.Exists(actions)) continue;
            foreach (var startedPath in Directory.EnumerateFiles(actions, "*.started.json", SearchOption.AllDirectories))
            {
                // A started marker with a sibling closed marker, e.g. x.started.json beside
                // x.closed.json, is finished and ignored.
                if (File.Exists(startedPath.Replace(".started.json", ".closed.json", StringComparison.Ordinal))) continue;
                using var started = JsonDocument.Parse(File.ReadAllText(startedPath));
                // The caller's own PackageTransition marker is skipped so a transition does not
                // block itself.
                if (transition && ownOperation != null &&
                    started.RootElement.TryGetProperty("operation", out var startedOperation) &&
                    startedOperation.GetString() == ownOperation &&
                    started.RootElement.TryGetProperty("kind", out var startedKind) &&
                    startedKind.GetString() == "PackageTransition")
                    continue;
                // A marker without an evidence path or review file cannot be judged; it clears
                // closed but adds no dependency.
                if (!started.RootElement.TryGetProperty("evidence", out var reviewPath)) { closed = false; continue; }
                var review = Path.Combine(reviewPath.GetString()!, "review.json");
                if (!File.Exists(review)) { closed = false; continue; }
                // Transition reviews are verified and counted whatever destination they touch.
                if (started.RootElement.TryGetProperty("kind", out var kind) &&
                    kind.GetString() == "PackageTransition")
                {
                    var transitionReview = Evidence.Read<PackageTransitionReview>(review);
                    VerifyPending(transitionReview);
                    dependencies.Add("PendingAction:" + transitionReview.Operation); continue;
                }
                var r = Evidence.Read<Review>(review);
                // The plan is verified before its paths are trusted for matching.
                Planner.Verify(r, true);
                // A null ClassMigration makes the comparison with true fail, so only the before
                // state's paths decide.
                if (r.Plan.Before.Shared.DllPath != s.Destination &&
                    !r.Plan.Before.Shared.Dependencies.Any(pin => pin.Path == s.Destination) &&
                    r.Plan.ClassMigration?.Shared.Dependencies.Any(pin => pin.Path == s.Destination) != true) continue;
                dependencies.Add("PendingAction:" + r.Plan.Id);
            }
        }
        // Sorting keeps the dependency list stable between observations.
        return (dependencies.Order().ToArray(), closed);
    }
    private static void VerifyPending(PackageTransitionReview review) =>
        CandidatePackageOperations.VerifyTransitionReview(review);
    public CurrentState ReadEndpoint(PackageSpec package)
    {
        if (TransitionInputs is null) throw new IOException("Exact transition endpoint inputs required");
        // Points the native DLL at the destination with the source hash and clears the candidate
        // installation before reading.
        var inputs = TransitionInputs with { NativeDll = new(package.Destination, package.Source.Sha256), CandidateInstallation = null };
        var owners = new OwnerStore(Path.Combine(inputs.StateDirectory, "owners")); var applicability = new Applicability(Path.Combine(inputs.StateDirectory, "applicability"));
        // The platform is disposed once the endpoint has been read.
        using var platform = new WindowsPlatform(inputs, owners, applicability, false, false, false);
        return platform.Read(inputs.QualifiedEndpoint);
    }
    public void Retarget(PackageSpec package, PackageFacts before, Tree after)
    {
        RequireAuthority(); Scope(package);
        // The requested tree may differ from the observed COM key only in the InprocServer32
        // default value.
        Evidence.Require(RegistryState.Equal(after, CandidatePackageOperations.Retargeted(before.Com, RegistryState.Text(after.Children["InprocServer32"], ""))), "Only existing default registration value may change");
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        Evidence.Require(CandidateProfile.ClassOf(package.Class) == "{10c42b04-4722-4c8a-9d21-4b4e34420001}", "Historical same-class transition is A only");
        RetargetValue(root, Structural.Com, before.Com, after);
    }
    /// <summary>
    /// Runs the compare-and-swap on the live key just before writing, then rechecks that only the
    /// default value changes.
    /// </summary>
    internal static void RetargetValue(RegistryKey root, string path, Tree before, Tree after)
    {
        Evidence.Require(RegistryState.Equal(RegistryState.Read(root, path), before), "Immediate existing COM value CAS differs");
        Evidence.Require(RegistryState.Equal(after, CandidatePackageOperations.Retargeted(before, RegistryState.Text(after.Children["InprocServer32"], ""))), "Retarget exceeds default value");
        // Opening for write needs the existing subkey; if it has gone, this throws instead of
        // creating it.
        using var key = root.OpenSubKey(path + "\\InprocServer32", true) ?? throw new IOException("Existing candidate registration disappeared");
        RegistryState.Set(key, "", after.Children["InprocServer32"].Values[""]);
        key.Flush();
    }
    /// <summary>
    /// Each value's bytes are Base64-decoded and read as UTF-16, then searched case-insensitively;
    /// invalid Base64 makes Convert throw.
    /// </summary>
    private static bool ContainsCandidate(Tree t, string clsid) =>
        t.Values.Values.Any(v => Encoding.Unicode.GetString(Convert.FromBase64String(v.Bytes)).Contains(clsid, StringComparison.OrdinalIgnoreCase))
        || t.Children.Values.Any(c => ContainsCandidate(c, clsid));
    public void Write(string operand, PackageSpec package, PackageFacts before, Tree? tree, bool remove)
    {
        RequireAuthority(); Scope(package);
        if (operand == "File")
        {
            // Compares existence, hash, identity and security descriptor with the observed facts
            // before any change.
            Evidence.Require(FileFact(package.Destination) == before.File, "Immediate candidate file CAS differs");
            if (remove) { Retire(package.Destination, before.File!); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(package.Destination)!);
            using var input = new FileStream(package.Source.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // CreateNew makes the copy fail if a file appeared at the destination; Flush(true)
            // pushes data to disk before returning.
            using var output = new FileStream(package.Destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output); output.Flush(true);
            return;
        }
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var path = Key(operand, package); var expected = operand == "Com" ? before.Com : before.Apo;
        Evidence.Require(RegistryState.Equal(RegistryState.Read(root, path), expected), "Immediate candidate Registry CAS differs");
        // Passing false lets deletion succeed quietly if the key is already gone.
        if (remove) { root.DeleteSubKeyTree(path, false); return; }
        // Creation is allowed only where the observed key was absent and a tree was given.
        Evidence.Require(!expected.Exists && tree is not null, "Only absent candidate keys may be created");
        Create(root, path, tree!);
    }
    /// <summary>
    /// Writes values before recursing into children and flushes each key it created.
    /// </summary>
    private static void Create(RegistryKey root, string path, Tree tree)
    {
        using var key = root.CreateSubKey(path, true);
        foreach (var value in tree.Values) RegistryState.Set(key, value.Key, value.Value);
        foreach (var child in tree.Children) Create(key, child.Key, child.Value);
        key.Flush();
    }
    /// <summary>
    /// Field order matches the structure GetFileInformationByHandle fills, so it must not be
    /// reordered.
    /// </summary>
    private struct FileInformation { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write; public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetFileInformationByHandle(SafeFileHandle h, int kind, ref byte data, uint bytes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle h, out FileInformation info);
    private static void Retire(string path, PackageFile expected)
    {
        // A share mode of zero makes the open fail while any other handle is open on the file.
        using var handle = CreateFileW(path, 0x80010000, 0, 0, 3, 0x00000080, 0);
        Evidence.Require(!handle.IsInvalid, "Candidate file still open; retirement unresolved");
        // Verify through the same handle that FILE_DISPOSITION will request.
        using (var stream = new FileStream(handle, FileAccess.Read))
        {
            // Lowercase hex matches the form compared against the recorded hash.
            var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            Evidence.Require(GetFileInformationByHandle(handle, out var info), "Candidate file identity query failed");
            // E.g. volume 0x1A2B with index 0:5 gives "00001a2b:0000000000000005", which must
            // equal the identity FileFact recorded.
            var identity = $"{info.Volume:x8}:{info.IndexHigh:x8}{info.IndexLow:x8}";
            Evidence.Require(actual == expected.Sha256 && identity == expected.Identity,
                "Candidate file identity/content changed");
            // Setting the disposition flag marks the file for deletion when this handle closes, so
            // any failed check above leaves the file in place.
            byte disposition = 1;
            const int FileDisposition = 4;
            if (!SetFileInformationByHandle(handle, FileDisposition, ref disposition, 1))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
