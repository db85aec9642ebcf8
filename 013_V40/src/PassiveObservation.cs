/*
 * Records Windows audio service and process state around an operation. The constructor takes a
 * Begin snapshot and subscribes to status changes of two services. Every entry goes through Log
 * with a UTC time and a Stopwatch timestamp. Dispose stops the subscriptions, takes an End
 * snapshot and saves all entries to path.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace V40;

/// <summary>
/// Read-only record of the Windows audio services and processes around a protected operation: a snapshot at
/// start and end and every service status change between, written to its file when disposed.
/// </summary>
internal sealed class PassiveObservation : IDisposable
{
    readonly string path;
    readonly object gate = new();
    readonly List<object> events = [];
    readonly List<IDisposable> subscriptions = [];
    bool disposed;

    internal PassiveObservation(string path)
    {
        this.path = path;
        Snapshot("Begin");
        // A service that cannot be observed is logged as SCM.Unavailable instead of failing
        // construction.
        foreach (var name in new[] { "Audiosrv", "AudioEndpointBuilder" })
            try { subscriptions.Add(new PassiveNative.ServiceObservation(name, Log)); }
            catch (Exception e) when (e is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
            { Log("SCM.Unavailable", new { name, error = e.Message }); }
    }

    void Log(string kind, object value)
    {
        // Log is also the callback of each service observation, so every append is serialized by
        // gate.
        lock (gate) events.Add(new { kind, utc = DateTime.UtcNow, qpc = Stopwatch.GetTimestamp(), value });
    }

    void Snapshot(string kind)
    {
        object Read(Func<object> read)
        {
            try { return read(); }
            catch (Exception e) when (e is Win32Exception or DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
            { return new { error = e.Message }; }
        }
        Log(kind, new { services = Read(PassiveNative.Services), processes = Read(PassiveNative.Processes) });
    }

    public void Dispose()
    {
        lock (gate) { if (disposed) return; disposed = true; }
        // Subscriptions close before the End snapshot, so no status change is logged after it.
        foreach (var subscription in subscriptions) subscription.Dispose();
        Snapshot("End");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        lock (gate) Evidence.Save(path, events.ToArray());
    }
}
