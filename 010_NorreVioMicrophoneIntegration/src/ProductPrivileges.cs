/*
 * Reads the current process token's privileges through advapi32 calls, reports which of the two
 * required backup and restore privileges are absent, and builds a one-line JSON description of the
 * token. Held is the shared source: Missing compares its names case-insensitively, and Diagnostics
 * adds the user SID and Administrators membership. ProductPrivilegesUnavailableException puts that
 * JSON directly after a fixed marker in its message. Extract finds the marker in a plain reason
 * string and returns the text up to the end of that line, so the diagnostics can be recovered from
 * text that was passed along.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace NorreVio.MicrophoneIntegration;

/// <summary>The Windows privileges the protected worker needs to change capture endpoint registry keys.</summary>
public static class ProductPrivileges
{
    /// <summary>The Engine enables these around each reviewed registry write and restore.</summary>
    internal static readonly string[] Required = ["SeBackupPrivilege", "SeRestorePrivilege"];

    /// <summary>Required privileges the current process token does not hold (enabled or not).</summary>
    public static IReadOnlyList<string> Missing()
    {
        // Held throws Win32Exception when the token cannot be opened or read, and this method lets
        // it propagate. The Enabled flag is ignored here, so a privilege that is present but
        // disabled counts as held.
        var held = Held().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keeps the order of Required, and returns an empty array when both privileges are
        // present.
        return Required.Where(p => !held.Contains(p)).ToArray();
    }

    /// <summary>One line describing the worker's token: user, elevation and every privilege it holds.</summary>
    public static string Diagnostics()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Each privilege is written as its name plus "+" when enabled or "-" when disabled;
            // for example, "SeBackupPrivilege-" means the privilege is held but disabled.
            return JsonSerializer.Serialize(new
            {
                user = identity.User?.Value,
                elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator),
                privileges = Held().Select(p => p.Name + (p.Enabled ? "+" : "-")).ToArray(),
                required = Required,
            });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure except out-of-memory, including a Win32Exception from Held, becomes JSON
            // with the failure message and the required list, so callers still get one line.
            return JsonSerializer.Serialize(new { failure = error.Message, required = Required });
        }
    }

    /// <summary>The token diagnostics a refused protected operation carries in a member reason, or null when the reason is no privilege refusal.</summary>
    public static string? Extract(string? reason)
    {
        if (reason is null) return null;
        // Ordinal search, and only the first occurrence of the marker counts.
        var start = reason.IndexOf(ProductPrivilegesUnavailableException.Marker, StringComparison.Ordinal);
        if (start < 0) return null;
        // Example: for "...NORREVIO_PRIVILEGES_UNAVAILABLE: {json}\nmore", start moves past the
        // marker, end stops at '\n', and the result is "{json}". A marker at the very end of the
        // reason yields an empty string, not null.
        start += ProductPrivilegesUnavailableException.Marker.Length;
        var end = reason.IndexOfAny(['\r', '\n'], start);
        return (end < 0 ? reason[start..] : reason[start..end]).Trim();
    }

    static List<(string Name, bool Enabled)> Held()
    {
        // Query access is all that reading the privilege list needs.
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        {
            // This first call uses a zero-length buffer only to learn the size needed in length;
            // its return value is not checked.
            GetTokenInformation(token, TokenPrivileges, IntPtr.Zero, 0, out var length);
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenPrivileges, buffer, length, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // The TOKEN_PRIVILEGES layout is a 32-bit count followed by 12-byte entries, each
                // an 8-byte LUID and 4-byte attributes. For example, entry 2 starts at offset 4 +
                // 2 * 12 = 28.
                var count = Marshal.ReadInt32(buffer);
                var result = new List<(string, bool)>(count);
                for (var i = 0; i < count; i++)
                {
                    var entry = buffer + 4 + i * 12;
                    var luid = Marshal.ReadInt64(entry);
                    // Bit 2 of the attributes is SE_PRIVILEGE_ENABLED.
                    var attributes = (uint)Marshal.ReadInt32(entry + 8);
                    var size = 0;
                    // A size query: size receives the character count the name needs, and one more
                    // is added for the terminator.
                    LookupPrivilegeNameW(null, ref luid, null, ref size);
                    var name = new StringBuilder(size + 1);
                    size = name.Capacity;
                    if (!LookupPrivilegeNameW(null, ref luid, name, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    result.Add((name.ToString(), (attributes & 2) != 0));
                }
                return result;
            }
            finally
            {
                // Runs on success and on every throw inside the loop.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// The TOKEN_QUERY access right and the TokenPrivileges information class.
    /// </summary>
    const uint TokenQuery = 0x0008;
    const int TokenPrivileges = 3;
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(IntPtr process, uint access, out Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool GetTokenInformation(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token, int type, IntPtr information, int length, out int returned);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LookupPrivilegeNameW(string? system, ref long luid, StringBuilder? name, ref int length);
}

/// <summary>The protected worker refused because its token lacks the privileges the Engine needs; the message carries its diagnostics.</summary>
public sealed class ProductPrivilegesUnavailableException(string diagnostics)
    : IOException("Windows did not grant NorreVio the privileges it needs to change microphones. " + Marker + diagnostics)
{
    /// <summary>
    /// Extract searches reasons for this exact text, and the exception message places the
    /// diagnostics right after it, so both sides depend on it staying unchanged.
    /// </summary>
    internal const string Marker = "NORREVIO_PRIVILEGES_UNAVAILABLE: ";
    public string Diagnostics { get; } = diagnostics;
}
