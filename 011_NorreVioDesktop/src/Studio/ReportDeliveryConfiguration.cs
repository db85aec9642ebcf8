/*
 * Works out whether reports can be delivered by reading a small access file that sits beside the
 * application, and turns each outcome into a record. The record holds an endpoint, an explanation
 * for the user, an optional diagnostic and, when delivery is possible, the protocol settings. If
 * the file names legacy storage, product loads stay blocked until ReportingStorage records that
 * storage as copied. EnsureLegacyCopyAsync does that copy on a worker thread and lets only one
 * caller in at a time. Callers check LegacyCopyPending, run the copy, then Load. Failures to read
 * or parse become records instead of exceptions.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

internal sealed record ReportDeliveryConfiguration(
    Uri? Endpoint,
    string Explanation,
    string? Diagnostic = null,
    ReportingConfiguration? Protocol = null,
    bool StoragePending = false)
{
    /// <summary>
    /// A set Protocol always gives Ready, even if StoragePending is also true. With neither set,
    /// the status is Unavailable, which covers the disabled, missing and invalid outcomes alike.
    /// </summary>
    internal ReportDeliveryConfigurationStatus Status => Protocol is not null
        ? ReportDeliveryConfigurationStatus.Ready
        : StoragePending ? ReportDeliveryConfigurationStatus.StoragePending : ReportDeliveryConfigurationStatus.Unavailable;

    // At most one caller may copy the legacy reporting storage at a time.
    static readonly SemaphoreSlim CopyGate = new(1, 1);

    /// <summary>
    /// Only an https URI passes, with no user info, query or fragment, and a path of exactly
    /// "/reporting/v1/". A path without the trailing slash fails.
    /// </summary>
    internal static bool ValidEndpoint(Uri uri) =>
        uri.Scheme == "https" && uri.UserInfo.Length == 0 && uri.Query.Length == 0 &&
        uri.Fragment.Length == 0 && uri.AbsolutePath == "/reporting/v1/";

    static string ProductPath =>
        Path.Combine(AppContext.BaseDirectory, "beta-reporting.json");

    /// <summary>
    /// With no path, the product file is read with the storage gate at the default root. An
    /// explicit path is read ungated, so a pending legacy copy never blocks it.
    /// </summary>
    internal static ReportDeliveryConfiguration Load(string? configurationPath = null) =>
        configurationPath is null ? LoadProduct(ProductPath, null) : Read(configurationPath, null);

    /// <summary>
    /// A null root falls back to ReportingStorage.DefaultRoot, so product loads are always gated.
    /// </summary>
    internal static ReportDeliveryConfiguration LoadProduct(string configurationPath, string? root) =>
        Read(configurationPath, root ?? ReportingStorage.DefaultRoot);

    internal static Task<LegacyCopyResult?> EnsureLegacyCopyAsync() =>
        EnsureLegacyCopyAsync(ProductPath, null, null);

    internal static bool LegacyCopyPending() =>
        LegacyCopyPending(ProductPath, null);

    /// <summary>
    /// True only when the file names legacy storage and no copy is recorded under root. A disabled
    /// file or any listed read or parse failure answers false, which leaves Read to report the
    /// problem.
    /// </summary>
    internal static bool LegacyCopyPending(string configurationPath, string? root)
    {
        try
        {
            return ReadAccess(configurationPath)?.Legacy is not null &&
                !ReportingStorage.IsCopied(root);
        }
        catch (Exception exception) when (exception is
            IOException or InvalidDataException or UnauthorizedAccessException or
            System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    internal static async Task<LegacyCopyResult?> EnsureLegacyCopyAsync(
        string configurationPath, string? legacyRoot, string? root)
    {
        // The wait is asynchronous, so a second caller yields instead of blocking the UI thread
        // while a copy runs.
        await CopyGate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                ReportingAccess? access;
                try
                {
                    access = ReadAccess(configurationPath);
                }
                catch (Exception exception) when (exception is
                    IOException or InvalidDataException or UnauthorizedAccessException or
                    System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
                {
                    // A null result means no copy took place: the file was unreadable or reporting
                    // is disabled.
                    return null;
                }
                if (access is null) return null;
                try
                {
                    return ReportingStorage.CopyLegacy(access.Legacy, legacyRoot, root);
                }
                catch (Exception exception) when (exception is
                    IOException or UnauthorizedAccessException or
                    System.Security.Cryptography.CryptographicException or InvalidDataException or
                    System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
                {
                    // Copy failures, cryptographic ones included, also come back as null, so
                    // callers cannot tell one kind of failure from another.
                    return null;
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            // Release sits in finally, so an exception that escapes the filters still frees the
            // gate for the next caller.
            CopyGate.Release();
        }
    }

    static ReportingAccess? ReadAccess(string configurationPath)
    {
        using var stream = new FileStream(
            configurationPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // An empty file or one over 4096 bytes is rejected before anything is allocated. The cap
        // also keeps the int cast below in range.
        if (stream.Length <= 0 || stream.Length > 4096) throw new InvalidDataException();
        var bytes = new byte[(int)stream.Length];
        // If the file shrinks mid-read, ReadExactly throws EndOfStreamException, an IOException,
        // which the callers' filters catch.
        stream.ReadExactly(bytes);
        return ReportingAccess.Load(bytes);
    }

    static ReportDeliveryConfiguration Read(string configurationPath, string? gatedRoot)
    {
        try
        {
            var access = ReadAccess(configurationPath);
            if (access is null)
                return ReportingPresentation.Attach(
                    new ReportDeliveryConfiguration(null, "Reporting is disabled. No report will be sent."),
                    "Reporting.Configuration.Disabled");
            // The legacy gate applies only to gated reads. The StoragePending flag then lets
            // Status report StoragePending instead of Unavailable.
            if (gatedRoot is not null && access.Legacy is not null &&
                !ReportingStorage.IsCopied(gatedRoot))
                return ReportingPresentation.Attach(
                    new ReportDeliveryConfiguration(null, "Protected reporting storage is unavailable. Check available disk space and access. No local data was intentionally discarded.",
                    "Legacy reporting storage copy has not completed.", null, StoragePending: true),
                    "Reporting.Outcome.StorageUnavailable");
            // The endpoint is taken from the active protocol's Service, and the whole protocol is
            // kept so Status reports Ready.
            var protocol = access.Active;
            return ReportingPresentation.Attach(
                new ReportDeliveryConfiguration(
                    protocol.Service, "Reports are sent to the self-hosted NorreVio support service.", null, protocol),
                "Reporting.Configuration.Destination");
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException is itself an IOException, so it must be caught ahead of the
            // general filter to produce the distinct missing outcome.
            return ReportingPresentation.Attach(
                new ReportDeliveryConfiguration(null, "Reporting is not configured. Contact the NorreVio owner for an approved service configuration."),
                "Reporting.Configuration.Missing");
        }
        catch (Exception exception) when (exception is
            IOException or InvalidDataException or UnauthorizedAccessException or
            System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
        {
            return ReportingPresentation.Attach(
                new ReportDeliveryConfiguration(null, "Reporting is unavailable because its approved configuration could not be read.",
                "Reporting configuration is missing or invalid."),
                "Reporting.Configuration.Invalid");
        }
    }
}
