using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace NorreVio.Reporting.Client;

/// <summary>
/// User-scoped protected storage for reporting state. Secrets are DPAPI-protected for the current
/// Windows user; folders and files are created owned by that user with a protected DACL that grants
/// only the user, and are refused when another principal holds access, when they are links, or when
/// any folder above them is a link. Published files replace the old copy in one atomic rename.
/// </summary>
internal static class WindowsProtection
{
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorreVio", "Reporting");

    public static string LegacyRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorreVio", "Reporting.v1");

    private static SecurityIdentifier User
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User ?? throw new UnauthorizedAccessException("The current Windows user has no security identifier.");
        }
    }

    /// <summary>Creates the folder owner-only when it is missing, then checks it.</summary>
    public static void Directory(string path)
    {
        var full = Path.GetFullPath(path);
        CheckAncestors(full);
        var info = new DirectoryInfo(full);
        if (!info.Exists)
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            var user = User;
            var security = new DirectorySecurity();
            security.SetOwner(user);
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            info.Create(security);
            info.Refresh();
        }
        CheckAcl(info);
    }

    /// <summary>
    /// Opens a file below a checked folder. A file this call creates is owner-only; an existing one
    /// must pass the same ACL check, which is repeated on the open handle's path.
    /// </summary>
    public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
    {
        var full = Path.GetFullPath(path);
        CheckAncestors(Path.GetDirectoryName(full)!);
        var info = new FileInfo(full);
        if (info.Exists) CheckAcl(info);
        FileStream stream;
        if (mode is FileMode.CreateNew or FileMode.Create or FileMode.OpenOrCreate)
        {
            var user = User;
            var security = new FileSecurity();
            security.SetOwner(user);
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
            var rights = access switch
            {
                FileAccess.Read => FileSystemRights.Read,
                FileAccess.Write => FileSystemRights.Write,
                _ => FileSystemRights.Read | FileSystemRights.Write
            };
            stream = info.Create(mode, rights, share, 4096, FileOptions.None, security);
        }
        else
        {
            stream = new FileStream(full, mode, access, share);
        }
        try
        {
            CheckAcl(new FileInfo(full));
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Reads a whole protected file of at most <paramref name="maximum"/> bytes.</summary>
    public static byte[] Read(string path, int maximum)
    {
        using var stream = Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maximum) throw new InvalidDataException("Protected reporting data exceeds its supported size.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        if (stream.ReadByte() != -1) throw new InvalidDataException("Protected reporting data changed while it was read.");
        return bytes;
    }

    /// <summary>DPAPI for the current user: protects, or with <paramref name="unprotect"/> reverses it.</summary>
    public static byte[] Protect(byte[] value, byte[] entropy, bool unprotect)
        => unprotect
            ? ProtectedData.Unprotect(value, entropy, DataProtectionScope.CurrentUser)
            : ProtectedData.Protect(value, entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Writes the bytes to an owner-only temporary file beside the target, flushes them to disk and
    /// renames it over the target, so a reader sees either the old or the new file whole.
    /// </summary>
    public static void Publish(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                output.Flush(flushToDisk: true);
            }
            if (File.Exists(full)) CheckAcl(new FileInfo(full));
            if (!MoveFileEx(temporary, full, MoveFileReplaceExisting | MoveFileWriteThrough))
                throw new IOException("Protected reporting data could not be replaced.", Marshal.GetHRForLastWin32Error());
        }
        catch
        {
            try { File.Delete(temporary); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Refuses a link, an owner other than the user, SYSTEM or Administrators, and any allow entry
    /// for another principal.
    /// </summary>
    public static void CheckAcl(FileSystemInfo info)
    {
        info.Refresh();
        if (!info.Exists)
            throw info is DirectoryInfo
                ? new DirectoryNotFoundException("Protected reporting storage is missing.")
                : new FileNotFoundException("Protected reporting data is missing.", info.FullName);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("Protected reporting storage must not be a link.");
        FileSystemSecurity security = info is DirectoryInfo directory
            ? directory.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access)
            : ((FileInfo)info).GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
        var user = User;
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted(owner, user))
            throw new UnauthorizedAccessException("Protected reporting storage is owned by another principal.");
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow &&
                (rule.IdentityReference is not SecurityIdentifier sid || !Trusted(sid, user)))
                throw new UnauthorizedAccessException("Protected reporting storage grants access to another principal.");
    }

    /// <summary>Refuses the path when it or any existing folder above it is a link.</summary>
    public static void CheckAncestors(string path)
    {
        for (var directory = new DirectoryInfo(Path.GetFullPath(path)); directory is not null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Protected reporting storage must not lie below a link.");
    }

    private static bool Trusted(SecurityIdentifier sid, SecurityIdentifier user)
        => sid == user || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);

    private const int MoveFileReplaceExisting = 0x1;
    private const int MoveFileWriteThrough = 0x8;

    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MoveFileEx(string existing, string replacement, int flags);
}
