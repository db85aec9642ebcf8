using System.IO.Pipes;

namespace V40.NativeTransport;

public sealed partial class EnrollmentServer
{
    /// <summary>
    /// Accepts one pipe client at a time and hands it to its own bounded handler, opening the next
    /// instance before handling, until the server stops. A failed instance is recorded and replaced.
    /// </summary>
    async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            var instance = listening;
            if (instance is null) return;
            try
            {
                await instance.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (ObjectDisposedException) when (stop.IsCancellationRequested) { return; }
            catch (IOException e)
            {
                failures.Enqueue(e.GetType().Name + ": " + e.Message);
                while (failures.Count > 128) failures.TryDequeue(out _);
                instance.Dispose();
                if (stop.IsCancellationRequested) return;
                try { listening = WindowsObjects.Pipe(options.PipeName, false); } catch (IOException) when (stop.IsCancellationRequested) { return; }
                continue;
            }
            if (stop.IsCancellationRequested) { instance.Dispose(); return; }
            listening = WindowsObjects.Pipe(options.PipeName, false);
            _ = Task.Run(() => HandlePeer(instance));
        }
    }
}
