/*
 * Turns command-line arguments into a launch request, or null for any other shape. An optional
 * leading --startup marks a silent launch. An optional --capture-playback-trace may follow. After
 * that there must be nothing, or exactly --configuration with a fully qualified path.
 */
using System.IO;
using System.Linq;

namespace NorreVio.Desktop.Studio;

public sealed record ProductLaunchRequest(bool Silent, string Configuration)
{
    public bool CapturePlaybackTrace { get; init; }

    public static ProductLaunchRequest? Parse(string[] arguments, string directory)
    {
        var silent = arguments.FirstOrDefault() == "--startup";
        var payload = silent ? arguments[1..] : arguments;
        var capturePlaybackTrace = payload.FirstOrDefault() == "--capture-playback-trace";
        // Trace capture is refused together with --startup.
        if (capturePlaybackTrace && silent) return null;
        if (capturePlaybackTrace) payload = payload[1..];

        // With no arguments left, the configuration defaults to norrevio.runtime.json in the given
        // directory.
        if (payload.Length == 0)
            return new ProductLaunchRequest(
                silent,
                Path.Combine(directory, "norrevio.runtime.json")) { CapturePlaybackTrace = capturePlaybackTrace };
        return payload is ["--configuration", { } configuration] && Path.IsPathFullyQualified(configuration)
            ? new ProductLaunchRequest(silent, Path.GetFullPath(configuration)) { CapturePlaybackTrace = capturePlaybackTrace }
            : null;
    }
}
