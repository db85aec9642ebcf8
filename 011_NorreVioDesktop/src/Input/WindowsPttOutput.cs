/*
 * Drives a push-to-talk key through Win32 SendInput with scan codes, deferring to the user's
 * physical hold of the same key. Every key operation runs one at a time inside Serialized on a
 * single-slot semaphore. The owned map records which keys this output pressed and when, and it is
 * also the lock guarding the attached PhysicalKeyboard reference. Press skips keys the user
 * already holds, and Release gives up ownership without sending when the user holds the key.
 * Result stamps each outcome with the physical state so that IsCurrent can later tell whether it
 * is stale. Observer changes are relayed as StateChanged.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.InteropServices;
using NorreVio.Core.Contracts;

namespace NorreVio.Input;

/// Presses and releases the push-to-talk key through SendInput (scan codes), and follows what the
/// user physically holds: a key the user already holds is never pressed or released for them.
public sealed class WindowsPttOutput : IObservedPttOutput, IAsyncDisposable
{
    /// Marks NorreVio's own injected events (dwExtraInfo).
    internal static readonly nuint Signature = 0x4E56_5054;

    /// <summary>
    /// Admits one key operation at a time. JoinObserverAsync takes it and hands it back at once to
    /// wait for the operation in progress.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Keys this output pressed and has not yet released, with the UTC time of each press. It is
    /// also the lock for physical, so reading ownership or the observer never interleaves with
    /// Attach or JoinObserverAsync.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> owned = [];
    private PhysicalKeyboard? physical;
    /// <summary>
    /// Counter advanced by Result through Interlocked.Increment, so each result gets a larger
    /// WindowsRevision than every earlier one.
    /// </summary>
    private long revision;
    /// <summary>
    /// Set by DisposeAsync once owned keys are released. After that, Serialized refuses every
    /// operation that does not pass allowClosed.
    /// </summary>
    private bool disposed;

    private WindowsPttOutput() { }

    public event Action<int>? StateChanged;

    public static WindowsPttOutput CreateForExplicitWindowsInput() => new();

    /// Follows the physical key state of a (new) observer.
    public void Attach(PhysicalKeyboard keyboard)
    {
        lock (owned)
        {
            // Unsubscribe from the previous observer before switching; otherwise its changes would
            // still be relayed alongside the new observer's.
            if (physical is not null) physical.Changed -= Relay;
            physical = keyboard;
            keyboard.Changed += Relay;
        }
    }

    /// Stops following the observer and waits for the key operation in progress.
    public async Task JoinObserverAsync()
    {
        lock (owned)
        {
            if (physical is not null) physical.Changed -= Relay;
            physical = null;
        }
        // Acquiring and at once releasing the semaphore waits for a running Serialized operation
        // to finish without starting one.
        await gate.WaitAsync().ConfigureAwait(false);
        gate.Release();
    }

    private void Relay(int scanCode) => StateChanged?.Invoke(scanCode);

    public Task<KeyOperationResult> SetKeyAsync(int scanCode, bool down) =>
        Serialized(() => down ? Press(scanCode) : Release(scanCode));

    /// <summary>
    /// The demand is evaluated inside the serialized section, so it sees ownership as the previous
    /// operation left it. When the key is required, nothing is sent if this output owns it or the
    /// user holds it; otherwise it is pressed. When it is not required, nothing happens if the key
    /// is not owned or PreserveExisting is set; otherwise it is released.
    /// </summary>
    public Task<KeyOperationResult> ReconcileAsync(int scanCode, Func<PttDemandAuthority> automatedDemand) =>
        Serialized(() =>
        {
            var authority = automatedDemand();
            bool holding;
            lock (owned) holding = owned.ContainsKey(scanCode);
            if (authority.Required)
                return holding || Physical(scanCode).Held ? Result(scanCode, true, null, null) : Press(scanCode);
            return !holding || authority.PreserveExisting ? Result(scanCode, true, null, null) : Release(scanCode);
        });

    /// <summary>
    /// A result stays current only while ownership, physical hold, press stamp and release sequence
    /// all match. A user press-and-release in between gives a new Stamp and a higher
    /// ReleaseSequence, so the result goes stale even though Held reads the same.
    /// </summary>
    public bool IsCurrent(int scanCode, KeyOperationResult result)
    {
        var held = Physical(scanCode);
        lock (owned)
            return result.OwnedDown == owned.ContainsKey(scanCode) && result.PhysicalHeld == held.Held
                && result.PhysicalStamp == held.Stamp && result.PhysicalReleaseSequence == held.ReleaseSequence;
    }

    /// Releases every key this output still holds down, and tells which ones and how it went.
    public Task<ImmutableArray<PttForcedRelease>> ReleaseOwnedAsync() =>
        Serialized(() =>
        {
            KeyValuePair<int, DateTimeOffset>[] keys;
            // Snapshot first, because Release removes entries from owned while the loop runs.
            lock (owned) keys = [.. owned];
            var released = ImmutableArray.CreateBuilder<PttForcedRelease>();
            foreach (var (scan, since) in keys)
            {
                var result = Release(scan);
                // A refused release stays in owned and is reported with Released false and the
                // Windows error text.
                released.Add(new(scan, since, result.Success, result.Error));
            }
            return released.ToImmutable();
        }, allowClosed: true);

    /// <summary>
    /// Owned keys are released before disposed is set, then the observer is detached and the gate
    /// awaited. Only then is an exception thrown, listing each refused key in hex: scan code 29
    /// prints as 0x001D followed by its error.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        var released = await ReleaseOwnedAsync().ConfigureAwait(false);
        disposed = true;
        await JoinObserverAsync().ConfigureAwait(false);
        if (released.Any(release => !release.Released))
            throw new InvalidOperationException("Push-to-talk release was not accepted by Windows: "
                + string.Join("; ", released.Where(release => !release.Released).Select(release => $"0x{release.ScanCode:X4} {release.Error}")));
    }

    /// <summary>
    /// Runs the operation synchronously while holding the semaphore, so Press, Release and Result
    /// never overlap. The disposed check comes after the wait, so an operation queued before
    /// disposal is refused unless it passes allowClosed.
    /// </summary>
    private async Task<T> Serialized<T>(Func<T> operation, bool allowClosed = false)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed && !allowClosed)
                throw new ObjectDisposedException(nameof(WindowsPttOutput), "The push-to-talk output is closed.");
            return operation();
        }
        finally
        {
            gate.Release();
        }
    }

    private PhysicalKeyState Physical(int scanCode)
    {
        PhysicalKeyboard? keyboard;
        lock (owned) keyboard = physical;
        // With no observer attached, the key counts as not held, with an empty stamp and release
        // sequence 0.
        return keyboard?.Read(scanCode) ?? new(scanCode, false, Guid.Empty, 0);
    }

    private KeyOperationResult Press(int scanCode)
    {
        // The user's own press already satisfies the demand; NorreVio takes no ownership of it.
        if (Physical(scanCode).Held) return Result(scanCode, true, null, null);
        var native = Send(scanCode, false);
        // Ownership is recorded only when the single requested event was inserted. A refused press
        // leaves owned unchanged and fails with the Win32 message for the captured error code.
        if (native.Inserted == native.Requested)
            lock (owned) owned.TryAdd(scanCode, DateTimeOffset.UtcNow);
        return Result(scanCode, native.Inserted == native.Requested,
            native.Inserted == native.Requested ? null : "Windows did not accept the push-to-talk press: " + new Win32Exception(native.Error).Message, native);
    }

    private KeyOperationResult Release(int scanCode)
    {
        bool holding;
        lock (owned) holding = owned.ContainsKey(scanCode);
        // A key this output does not own reports success without sending, so the user's own
        // presses are never released for them.
        if (!holding) return Result(scanCode, true, null, null);
        // While the user holds the key too, their own release ends it.
        if (Physical(scanCode).Held)
        {
            // Ownership is dropped without a key-up, and the key stays down until the user lets
            // go.
            lock (owned) owned.Remove(scanCode);
            return Result(scanCode, true, null, null);
        }
        var native = Send(scanCode, true);
        if (native.Inserted == native.Requested)
            lock (owned) owned.Remove(scanCode);
        return Result(scanCode, native.Inserted == native.Requested,
            native.Inserted == native.Requested ? null : "Windows did not accept the push-to-talk release: " + new Win32Exception(native.Error).Message, native);
    }

    private KeyOperationResult Result(int scanCode, bool success, string? error, NativeKeyResult? native)
    {
        // Physical state and ownership are read after the operation, so the result describes the
        // outcome rather than the request.
        var held = Physical(scanCode);
        bool down;
        lock (owned) down = owned.ContainsKey(scanCode);
        return new KeyOperationResult(success, down, held.Held, error, KeySatisfaction.Simulated, native, held.Stamp, held.ReleaseSequence)
        {
            WindowsRevision = Interlocked.Increment(ref revision),
        };
    }

    private static NativeKeyResult Send(int scanCode, bool up)
    {
        // Type 1 is a keyboard INPUT. Flag 0x0008 selects scan-code input, 0x0001 marks an
        // extended key for codes above 0xFF, and 0x0002 marks key-up. For example, 0xE01D sends
        // Scan 0x1D with the extended flag set. ExtraInfo carries Signature.
        var input = new NativeInput
        {
            Type = 1,
            Keyboard = new KeyboardInput
            {
                Scan = (ushort)(scanCode & 0xFF),
                Flags = 0x0008 | (scanCode > 0xFF ? 0x0001u : 0) | (up ? 0x0002u : 0),
                ExtraInfo = Signature,
            },
        };
        var inserted = SendInput(1, [input], Marshal.SizeOf<NativeInput>());
        // The last Win32 error is read only when the event was not inserted; a success records
        // error 0.
        return new(1, inserted, inserted == 1 ? 0 : Marshal.GetLastPInvokeError());
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, NativeInput[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeInput
    {
        public uint Type;
        public KeyboardInput Keyboard;
    }

    // Sized as the INPUT union's largest member (MOUSEINPUT), so that cbSize matches Windows'.
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
        private readonly uint padding0;
        private readonly uint padding1;
    }
}
