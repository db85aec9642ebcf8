namespace NorreVio.Input;

/// Whether a key is held by the user's own hand (injected input never counts), the stamp of its
/// current press and the sequence number of its last release.
public sealed record PhysicalKeyState(int ScanCode, bool Held, Guid Stamp, long ReleaseSequence);

/// The keys the observer has seen physically held. It keeps only the current state, no history.
public sealed class PhysicalKeyboard
{
    private readonly object gate = new();
    private readonly Dictionary<int, PhysicalKeyState> keys = [];
    private long releases;

    /// Raised on the observer's hook thread with the scan code whose physical state changed.
    public event Action<int>? Changed;

    public PhysicalKeyState Read(int scanCode)
    {
        lock (gate) return keys.TryGetValue(scanCode, out var state) ? state : new(scanCode, false, Guid.Empty, 0);
    }

    internal void Observe(int scanCode, bool down)
    {
        lock (gate)
        {
            var current = keys.TryGetValue(scanCode, out var state) ? state : new(scanCode, false, Guid.Empty, 0);
            if (current.Held == down) return;
            keys[scanCode] = down
                ? current with { Held = true, Stamp = Guid.NewGuid() }
                : current with { Held = false, ReleaseSequence = ++releases };
        }
        Changed?.Invoke(scanCode);
    }
}
