/*
 * Holds one lazily built Community connection for a Studio window and caches its cover images.
 * ConnectAsync runs under a single gate. It loads the delivery configuration, builds the API and
 * identity once, then checks the credential with a profile call before setting Access to Ready;
 * each failure path clears the client and records the reason in Access. The client fetches tokens
 * through TokenAsync, which reuses a cached token or exchanges a new one under its own gate.
 * CoverAsync reads the current client and serves a cover from memory, then from a hash-checked
 * disk cache, then from the network, decoding one at a time.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

/// <summary>The shared Community connection one Studio window uses for a catalog session.</summary>
internal sealed class StudioCommunity : IDisposable
{
    /// <summary>
    /// Serializes ConnectAsync, so a caller that waited behind a successful connect returns that
    /// Ready client instead of building a second one.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Decoded covers keyed by the exact hash text; only successful decodes are stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImageSource> covers = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim coverDecode = new(1, 1);
    /// <summary>
    /// Starts as Unavailable until a ConnectAsync call decides otherwise.
    /// </summary>
    internal CommunityAccessState Access { get; private set; } = CommunityAccessState.Unavailable;
    private ReportingApi? api;
    private ReportingIdentity? identity;
    private CommunityClient? client;
    private AccessToken? token;
    private readonly SemaphoreSlim tokenGate = new(1, 1);
    internal CommunityAuthor? Me { get; private set; }
    /// <summary>
    /// Null until the first token exchange has completed.
    /// </summary>
    internal Guid? TesterId => token?.TesterId;
    internal string? LastFailure { get; private set; }

    /// <summary>a short diagnostic class name; never a protocol code or a body</summary>
    internal static string Describe(Exception e) => e is ReportingApiException api
        ? $"{api.Status} {api.Code}"
        : e.GetType().Name + (e.InnerException is { } inner ? " / " + inner.GetType().Name : "");

    internal void RecordFailure(Exception e) => LastFailure = Describe(e);

    /// <summary>identical bytes under every data root</summary>
    internal static string CoverCacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorreVio", "CommunityCovers");

    internal async Task<CommunityClient?> ConnectAsync(CancellationToken ct)
    {
        // The wait sits outside the try, so a cancellation here propagates without reaching the
        // finally that releases a gate it never took.
        await gate.WaitAsync(ct);
        try
        {
            // Only a Ready client is reused; every other state rebuilds, so a NotAuthorized
            // connection is tried again on the next call.
            if (client is not null && Access == CommunityAccessState.Ready)
            {
                return client;
            }
            if (ReportDeliveryConfiguration.LegacyCopyPending())
            {
                await ReportDeliveryConfiguration.EnsureLegacyCopyAsync();
            }
            // The configuration is loaded on a pool thread.
            var configuration = await Task.Run(() => ReportDeliveryConfiguration.Load(null), ct);
            if (configuration.Protocol is null)
            {
                // Missing protocol while storage is pending counts as transient (Unavailable),
                // otherwise as NotConfigured.
                Access = configuration.StoragePending ? CommunityAccessState.Unavailable : CommunityAccessState.NotConfigured;
                return null;
            }
            // Built once per instance and kept across Reset; later connects reuse the same api and
            // identity.
            api ??= new ReportingApi(configuration.Protocol);
            identity ??= new ReportingIdentity(api, null);
            if (!identity.HasProtectedCredential)
            {
                Access = CommunityAccessState.NotAuthorized;
                return null;
            }
            client = new CommunityClient(api, TokenAsync);
            try
            {
                // The profile call proves the credential is accepted before Access becomes Ready.
                Me = await client.MeAsync(ct);
                Access = CommunityAccessState.Ready;
                return client;
            }
            catch (InvalidOperationException)
            {
                client = null;
                Access = CommunityAccessState.NotAuthorized;
                return null;
            }
            catch (ReportingApiException e) when (e.Status is 401 or 403)
            {
                // Only 401 and 403 count as a rejected credential; other API statuses reach the
                // outer catch and become Unavailable.
                client = null;
                Access = CommunityAccessState.NotAuthorized;
                return null;
            }
        }
        catch (Exception e) when ((e is HttpRequestException or ReportingApiException or InvalidDataException
                                       or IOException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // The filter lets caller cancellation propagate unrecorded, while a
            // TaskCanceledException with ct not cancelled (for example an HTTP timeout) is
            // recorded as Unavailable.
            client = null;
            Access = CommunityAccessState.Unavailable;
            LastFailure = Describe(e);
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// refresh is true when the caller's token was refused and it needs a different one.
    /// </summary>
    private async Task<string> TokenAsync(bool refresh, CancellationToken ct)
    {
        // single-flight: five tiles asking for a token at once trigger one exchange, not five; a
        // caller holding a token this gate just replaced (single-use!) takes the cached one
        var seen = token;
        // seen was captured before waiting, so a caller queued behind another exchange can tell
        // the token changed meanwhile.
        await tokenGate.WaitAsync(ct);
        try
        {
            var current = token;
            // Reused when it has over a minute left and either no refresh was asked or it differs
            // from seen. Example: A and B both hold T1 and both ask to refresh; A exchanges to T2,
            // and B then finds T2 is not T1 and returns T2 without a second exchange.
            if (current is not null && current.ExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1)
                && (!refresh || !ReferenceEquals(current, seen)))
            {
                return current.Token;
            }
            // a transient storage failure (another Studio window mid-credential-swap) retries,
            // not drops the connection to NotAuthorized
            for (var attempt = 1;; attempt++)
            {
                try
                {
                    // identity is set by ConnectAsync before the client that calls this exists;
                    // the new token is stored for later callers.
                    token = await Task.Run(() => identity!.ExchangeSettledCredentialAsync(ct), ct);
                    return token.Token;
                }
                catch (IOException) when (attempt < 6)
                {
                    // IOException on attempts 1–5 waits 250, 500, 750, 1000, then 1250 ms (3.75 s
                    // in all); the sixth, or any other exception, propagates.
                    await Task.Delay(250 * attempt, ct);
                }
            }
        }
        finally
        {
            tokenGate.Release();
        }
    }

    /// <summary>
    /// Drops the client and token only; api and identity stay, and the next ConnectAsync
    /// re-verifies with them.
    /// </summary>
    internal void Reset()
    {
        client = null;
        token = null;
        Access = CommunityAccessState.Unavailable;
    }

    internal async Task<ImageSource?> CoverAsync(StudioCoverLoader loader, CommunityEntry entry, CancellationToken ct)
    {
        var sha = entry.CoverSha256;
        // Read once into a local so a concurrent Reset cannot null it partway through.
        var community = client;
        // Without a connected client even the disk cache is skipped.
        if (sha is null || loader is null || community is null)
        {
            return null;
        }
        // Fast path taken without the decode gate.
        if (covers.TryGetValue(sha, out var image))
        {
            return image;
        }
        byte[]? bytes = null;
        var path = Path.Combine(CoverCacheRoot, sha + ".png");
        try
        {
            if (File.Exists(path))
            {
                var cached = await File.ReadAllBytesAsync(path, ct);
                // A cached file is used only when its hash equals the expected text; a mismatch
                // falls through to a fetch.
                if (Wire.Hash(cached) == sha)
                {
                    bytes = cached;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // a missed cache only means a network fetch
        }
        if (bytes is null)
        {
            // Fetch failures propagate to the caller.
            bytes = await community.CoverAsync(entry.ItemId, entry.Version, sha, ct);
            // written beside the cache, then moved into place: a concurrent reader (another
            // window) must never see a half-written file, and two writers cannot collide
            try
            {
                Directory.CreateDirectory(CoverCacheRoot);
                // A unique temp name per write keeps two writers from sharing one file.
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                await File.WriteAllBytesAsync(temp, bytes, ct);
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // a failed cache write only means refetching later
            }
        }
        // decodes happen one at a time: many cached covers opening together allocate
        // concurrently. A nondecodable body is never cached.
        await coverDecode.WaitAsync(ct);
        try
        {
            // Checked again under the gate because another caller may have decoded the same hash
            // while this one waited.
            if (covers.TryGetValue(sha, out image))
            {
                return image;
            }
            // A null result is returned but not stored, so the next request tries to decode again.
            var decoded = await loader.NormalizeUntrustedAsync(bytes, ct);
            if (decoded is not null)
            {
                covers[sha] = decoded;
            }
            return decoded;
        }
        finally
        {
            coverDecode.Release();
        }
    }

    /// <summary>
    /// Disposes the api and the three gates.
    /// </summary>
    public void Dispose()
    {
        api?.Dispose();
        gate.Dispose();
        coverDecode.Dispose();
        tokenGate.Dispose();
    }
}
