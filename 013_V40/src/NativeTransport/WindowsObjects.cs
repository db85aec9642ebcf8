using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace V40.NativeTransport;

/// <summary>What opening a peer process for inspection gave: whether it opened, its creation time, or the error.</summary>
public readonly record struct ProcessAccess(bool Opened, long Birth, int Error);

/// <summary>The Windows objects of the enrollment transport: its named pipes, mapping files and peer process checks.</summary>
public static class WindowsObjects
{
    const uint Synchronize = 0x00100000, QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(SafeHandle handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool PeekNamedPipe(SafePipeHandle pipe, IntPtr buffer, uint size, IntPtr read, out uint available, IntPtr left);

    /// <summary>The owner has full control; the audio host's service accounts may only read and write.</summary>
    static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        using var identity = WindowsIdentity.GetCurrent();
        var owner = identity.User!;
        security.SetOwner(owner);
        security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
        foreach (var sid in new[] { WellKnownSidType.LocalServiceSid, WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    /// <summary>One asynchronous server instance of the named pipe; the first instance refuses a squatted name.</summary>
    public static NamedPipeServerStream Pipe(string name, bool first) =>
        NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None), 0, 0, Security());

    /// <summary>The raw handle of a new server instance, for a native listener that takes it over.</summary>
    public static SafePipeHandle PipeHandle(string name, bool first) => Pipe(name, first).SafePipeHandle;

    /// <summary>A new mapping backing file of exactly the given size, shared with the native reader.</summary>
    public static FileStream MappingFile(string path, long bytes)
    {
        var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite, 4096);
        try { file.SetLength(bytes); return file; }
        catch { file.Dispose(); File.Delete(path); throw; }
    }

    static long Birth(SafeProcessHandle process) =>
        GetProcessTimes(process, out var creation, out _, out _, out _) ? creation : throw new IOException("Peer process times unavailable: " + Marshal.GetLastPInvokeError());

    /// <summary>Opens the peer for inspection only and reads its creation time.</summary>
    public static ProcessAccess InspectAccess(uint processId, uint access)
    {
        using var process = OpenProcess(access, false, processId);
        if (process.IsInvalid) return new(false, 0, Marshal.GetLastPInvokeError());
        return GetProcessTimes(process, out var creation, out _, out _, out _) ? new(true, creation, 0) : new(true, 0, Marshal.GetLastPInvokeError());
    }

    /// <summary>The exact pipe client process: the pipe's client, with the creation time it claimed.</summary>
    public static SafeProcessHandle ReaderProcess(NamedPipeServerStream pipe, uint processId, long birth)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var client) || client != processId)
            throw new IOException("Pipe client is not the claimed process");
        var process = OpenProcess(Synchronize | QueryLimitedInformation, false, processId);
        if (process.IsInvalid) throw new IOException("Peer process cannot be opened: " + Marshal.GetLastPInvokeError());
        try
        {
            if (Birth(process) != birth) throw new IOException("Peer process incarnation differs from its claim");
            return process;
        }
        catch { process.Dispose(); throw; }
    }

    /// <summary>Whether the exact reader process has ended.</summary>
    public static bool ReaderExited(SafeProcessHandle process) => WaitForSingleObject(process, 0) == 0;

    /// <summary>Whether the client end of the pipe is still there.</summary>
    public static bool PipeAlive(NamedPipeServerStream pipe) =>
        pipe.IsConnected && PeekNamedPipe(pipe.SafePipeHandle, IntPtr.Zero, 0, IntPtr.Zero, out _, IntPtr.Zero);
}
