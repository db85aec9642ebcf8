/*
 * Reads a deployment configuration from JSON and requires the cover worker's SHA-256 as 64 hex
 * characters. It resolves every path against the configuration file's folder after expanding
 * environment variables. It can also create the profile and settings folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NorreVio.Desktop.Studio;

public sealed record ProductStartupOptions(
    string ProfileRoot,
    string SettingsRoot,
    string? EngineConfiguration,
    string CoverWorker,
    string CoverWorkerSha256,
    bool AuthorizeSettings3Migration = false,
    string? AudioCacheRoot = null,
    bool CreateDataRoots = false)
{
    /// <summary>
    /// Falls back to the audio evidence store's default root when no cache root is configured.
    /// </summary>
    public string EffectiveAudioCacheRoot => AudioCacheRoot ?? NorreVio.Audio.AudioEvidenceStore.DefaultRoot;

    public static ProductStartupOptions Load(string configuration)
    {
        var full = Path.GetFullPath(configuration);
        string Resolve(string path)
        {
            // Null, empty or whitespace paths throw; optional paths left null never reach here.
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("A required deployment path is empty.");
            // Relative paths resolve from the configuration's folder: with the file in C:\deploy,
            // "profiles" becomes C:\deploy\profiles.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path), Path.GetDirectoryName(full)!);
        }

        var loaded = JsonSerializer.Deserialize<ProductStartupOptions>(File.ReadAllText(full))
            ?? throw new InvalidDataException("NorreVio deployment configuration is empty.");
        if (loaded.CoverWorkerSha256 is not { Length: 64 } || !loaded.CoverWorkerSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("The deployment must identify the bundled cover worker with its exact SHA-256.");

        var options = loaded with
        {
            ProfileRoot = Resolve(loaded.ProfileRoot),
            SettingsRoot = Resolve(loaded.SettingsRoot),
            EngineConfiguration = loaded.EngineConfiguration is null ? null : Resolve(loaded.EngineConfiguration),
            CoverWorker = Resolve(loaded.CoverWorker),
            AudioCacheRoot = loaded.AudioCacheRoot is null ? null : Resolve(loaded.AudioCacheRoot)
        };
        // Only these two roots are created; the cover worker and audio cache paths are not.
        if (options.CreateDataRoots)
        {
            Directory.CreateDirectory(options.ProfileRoot);
            Directory.CreateDirectory(options.SettingsRoot);
        }
        return options;
    }
}
