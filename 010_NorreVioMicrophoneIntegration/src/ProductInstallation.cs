/*
 * Sets up and tears down the machine-wide installation under the common application data folder.
 * SecureMachineLayout creates the root and five subdirectories with an explicit, non-inherited
 * access list. InstallPackage runs the Engine's prepare-then-execute package installation, copies
 * the discovery file and writes the selection JSON as the machine composition.
 * RemoveAllIntegrationsAsync reads that composition back, opens an Engine from it and removes each
 * removable integrated endpoint. SHA-256 hashes pin the files the composition names.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace NorreVio.MicrophoneIntegration;

/// <summary>The machine-wide installation: its protected directories, the machine composition and the installer steps.</summary>
public static class ProductInstallation
{
    /// <summary>The package binary the installer ships beside the program.</summary>
    public const string PackageFileName = "NorreVio.Apo.dll";
    /// <summary>The Engine discovery configuration the installer ships beside the program.</summary>
    public const string DiscoveryFileName = "discovery.json";

    /// <summary>
    /// SecureMachineLayout keeps only the last name of each root below, so it places them under
    /// whatever root it is given.
    /// </summary>
    public static string MachineRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorreVio");
    public static string LogsRoot { get; } = Path.Combine(MachineRoot, "Logs");
    public static string OperationsRoot { get; } = Path.Combine(MachineRoot, "Operations");
    public static string EvidenceRoot { get; } = Path.Combine(MachineRoot, "Evidence");
    public static string LedgerRoot { get; } = Path.Combine(MachineRoot, "Ledger");
    public static string StateRoot { get; } = Path.Combine(MachineRoot, "State");
    public static string MachineConfiguration { get; } = Path.Combine(MachineRoot, "machine-configuration.json");

    /// <summary>Fails when the path or any ancestor below <paramref name="stop"/> is a reparse point (junction or link).</summary>
    public static void RequireNoReparse(string path, string? stop)
    {
        // Trimming the trailing separator lets the stop match in the walk whether or not it was
        // written with one.
        var end = stop is null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(stop));
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            var trimmed = Path.TrimEndingDirectorySeparator(current);
            // Meeting the stop returns before the stop itself is examined. For example, a path
            // ending NorreVio\Logs with the stop one level above NorreVio checks Logs and
            // NorreVio, then returns.
            if (end is not null && string.Equals(trimmed, end, StringComparison.OrdinalIgnoreCase)) return;
            // Missing entries are skipped, so a path not yet created passes as long as no existing
            // ancestor is a reparse point.
            if ((File.Exists(trimmed) || Directory.Exists(trimmed))
                && (File.GetAttributes(trimmed) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A machine installation path is redirected by a reparse point: " + trimmed);
        }
        // Reached only when the walk passed the drive root without meeting the stop. With no stop,
        // checking every ancestor and falling out of the loop is success.
        if (end is not null) throw new IOException("A machine installation path lies outside its root: " + path);
    }

    /// <summary>Whether only Administrators, SYSTEM and TrustedInstaller own and may change the file or directory.</summary>
    [SupportedOSPlatform("windows")]
    public static bool AdministratorOnly(string path)
    {
        FileSystemSecurity security = Directory.Exists(path)
            ? new DirectoryInfo(path).GetAccessControl()
            : new FileInfo(path).GetAccessControl();
        // An untrusted owner fails the check at once, whatever the rules say.
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted(owner)) return false;
        const FileSystemRights write = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        // Explicit and inherited rules are both read. Only an Allow rule granting one of the write
        // rights to an untrusted SID fails the check, and Deny rules never affect the answer.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & write) != 0
                && !Trusted((SecurityIdentifier)rule.IdentityReference)) return false;
        }
        return true;
    }

    /// <summary>
    /// Administrators, LocalSystem, or one further SID matched by its exact string value.
    /// </summary>
    [SupportedOSPlatform("windows")]
    static bool Trusted(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
        || sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>Creates the machine root and its protected directories: Administrators and SYSTEM change them, Users read them.</summary>
    [SupportedOSPlatform("windows")]
    public static void SecureMachineLayout(string machineRoot)
    {
        var root = Path.GetFullPath(machineRoot);
        // The root's parent is the stop, so the root but nothing above it must be free of reparse
        // points.
        RequireNoReparse(root, Path.GetDirectoryName(root));
        var security = new DirectorySecurity();
        // Protecting the list and discarding inherited entries makes the three rules below the
        // whole access list, rather than additions to what the parent grants.
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        var directory = new DirectoryInfo(root);
        if (directory.Exists) directory.SetAccessControl(security);
        else directory.Create(security);
        foreach (var child in new[] { LogsRoot, OperationsRoot, EvidenceRoot, LedgerRoot, StateRoot })
        {
            // The child lands under the given machineRoot even when that differs from MachineRoot.
            var full = new DirectoryInfo(Path.Combine(root, Path.GetFileName(child)));
            full.Create();
            // Checked after Create, so an existing child that is a junction is still caught.
            RequireNoReparse(full.FullName, Path.GetDirectoryName(root));
            // The studio runs unelevated: it prepares operation packages and keeps the Engine state; evidence and the
            // single-use ledger stay with the elevated worker.
            if (child == OperationsRoot || child == StateRoot)
            {
                // Users get Modify only on these two directories, on top of what they inherit from
                // the root.
                var shared = full.GetAccessControl();
                shared.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.Modify, inherit, PropagationFlags.None, AccessControlType.Allow));
                full.SetAccessControl(shared);
            }
        }
    }

    /// <summary>Installs the shipped processing object package through the Engine's reviewed package installation and writes the administrator-only machine composition.</summary>
    [SupportedOSPlatform("windows")]
    public static int InstallPackage(string baseDirectory, TextWriter log)
    {
        var source = Path.Combine(baseDirectory, PackageFileName);
        var discoverySource = Path.Combine(baseDirectory, DiscoveryFileName);
        if (!File.Exists(source) || !File.Exists(discoverySource))
        {
            log.WriteLine("PACKAGE absent: " + source + " / " + discoverySource);
            return 1;
        }
        // A fresh GUID per run keeps each installation's evidence in its own directory.
        var execution = Path.Combine(EvidenceRoot, "install-" + Guid.NewGuid().ToString("N"));
        var prepared = V40.NorreVioEngine.PrepareCandidatePackageInstallation(source, ProductEngineSession.ApoClass, execution);
        log.WriteLine("PREPARED " + prepared.ToJson().Length + " bytes in " + execution);
        var result = V40.NorreVioEngine.ExecuteCandidatePackageInstallation(prepared);
        log.WriteLine("PACKAGE " + JsonSerializer.Serialize(result));
        // The composition records the witness path and its hash, so a commit without a witness
        // also fails.
        if (!result.Committed || result.Witness is null)
        {
            return 1;
        }
        var discovery = Path.Combine(MachineRoot, DiscoveryFileName);
        File.Copy(discoverySource, discovery, true);
        // The installed location is derived from the source package's content hash, so it follows
        // the shipped bytes.
        var installed = V40.NorreVioEngine.CandidatePackageDestination(Hash(source));
        var selection = new ProductEngineSessionSelection(StateRoot, "", "", installed, result.Witness, Hash(result.Witness))
        {
            ConfigurationEnabled = true,
            DiscoveryConfiguration = discovery,
            DiscoveryConfigurationSha256 = Hash(discovery),
            OperationsDirectory = OperationsRoot,
            LedgerDirectory = LedgerRoot,
        };
        File.WriteAllText(MachineConfiguration, JsonSerializer.Serialize(selection));
        // Both written files must be administrator-only for a 0 result. When the check fails, the
        // composition stays on disk and 1 is returned.
        var verified = AdministratorOnly(MachineConfiguration) && AdministratorOnly(discovery);
        log.WriteLine("COMPOSITION " + MachineConfiguration + " administratorOnly=" + verified);
        return verified ? 0 : 1;
    }

    /// <summary>
    /// Removes every microphone integration of the machine composition (the uninstaller's step, elevated).
    /// 0: none remain; 2: some remain integrated; 3: NorreVio still runs and must be closed first.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static async Task<int> RemoveAllIntegrationsAsync(TextWriter log)
    {
        // Each Process is disposed inside the count. The current process is left out, so a run
        // under that name does not block itself.
        var running = Process.GetProcessesByName("NorreVio.Desktop").Count(p =>
        {
            using (p) return p.Id != Environment.ProcessId;
        });
        if (running != 0)
        {
            log.WriteLine("RUNNING " + running);
            return 3;
        }
        // Without a composition there is nothing recorded to remove, which counts as success.
        if (!File.Exists(MachineConfiguration))
        {
            log.WriteLine("COMPOSITION absent; nothing integrated by this installation");
            return 0;
        }
        var selection = JsonSerializer.Deserialize<ProductEngineSessionSelection>(File.ReadAllBytes(MachineConfiguration))
            ?? throw new IOException("Machine composition is empty.");
        // This Engine is opened only to query and remove integrations, with native transport
        // turned off.
        var options = ProductEngineSession.CreateOptions(selection) with { EnableNativeTransport = false };
        using var engine = ProductEngineSession.OpenEngine(selection, options);
        await engine.Bootstrap.ConfigureAwait(false);
        // Endpoints whose remove action is missing or not allowed are skipped here but still
        // counted as remaining below.
        foreach (var endpoint in engine.GetEndpoints().Where(e => e.Integrated && e.Actions?.Remove?.Allowed == true))
        {
            try
            {
                var action = engine.PrepareRemove(endpoint.Endpoint);
                var result = engine.ExecuteReviewedAction(action,
                    Path.Combine(EvidenceRoot, "uninstall-" + action.Operation));
                log.WriteLine("REMOVE " + endpoint.Endpoint + " " + result.Status + " direct=" + result.DirectEffect + " usable=" + result.Usable);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                log.WriteLine("REMOVE " + endpoint.Endpoint + " failed: " + error.Message);
            }
        }
        // The list is read again, so the exit code reflects what the Engine reports after the
        // removals, not what each action returned.
        var remaining = engine.GetEndpoints().Where(e => e.Integrated).Select(e => e.Endpoint).ToArray();
        log.WriteLine("REMAINING " + remaining.Length + (remaining.Length == 0 ? "" : ": " + string.Join(", ", remaining)));
        return remaining.Length == 0 ? 0 : 2;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the whole file, 64 characters; the file is read fully into memory.
    /// </summary>
    static string Hash(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
}
