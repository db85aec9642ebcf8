using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorreVio.Reporting.Client;

/// <summary>
/// Calls the public Community service through the normal Reporting origin.
/// Requests use the community/ route.
/// </summary>
public sealed class CommunityClient
{
    private readonly ReportingApi transport;
    private readonly Func<bool, CancellationToken, Task<string>> tokenSource;

    public const long PackageLimit = 100L * 1024 * 1024;
    public const int ChunkBytes = 512 * 1024;
    private const string Root = "community/";
    public const int RangeBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Creates a client around an existing Reporting transport.
    /// </summary>
    /// <param name="api">Connection and request transport.</param>
    /// <param name="token">Callback that returns a valid access token, forcing renewal when requested.</param>
    public CommunityClient(ReportingApi api, Func<bool, CancellationToken, Task<string>> token)
    {
        transport = api;
        tokenSource = token;
        PollInterval = TimeSpan.FromSeconds(1);
        ValidationWait = TimeSpan.FromMinutes(5);
        RetryDelay = TimeSpan.FromSeconds(2);
    }

    internal TimeSpan PollInterval { get; init; }

    internal TimeSpan ValidationWait { get; init; }

    internal TimeSpan RetryDelay { get; init; }

    // Calls the protected route, retrying only once with a forced renewed token
    // after a credential is rejected. A second refusal is reported as-is.
    private async Task<T> Call<T>(
        Func<string, Task<T>> request,
        CancellationToken ct)
    {
        try
        {
            return await request(await tokenSource(false, ct).ConfigureAwait(false)).ConfigureAwait(false);
        }
        catch (ReportingApiException e) when (e.Status == 401 && e.Code == "credential_expired")
        {
            return await request(await tokenSource(true, ct).ConfigureAwait(false)).ConfigureAwait(false);
        }
    }

    private static T Decode<T>(JsonElement value)
    {
        return JsonSerializer.Deserialize<T>(value, Wire.Json)
            ?? throw new InvalidDataException("The Community service returned an incomplete response.");
    }

    /// <summary>Returns the caller's own community author profile.</summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The local identity and author status.</returns>
    public Task<CommunityAuthor> MeAsync(CancellationToken ct)
    {
        return Call(async t => Decode<CommunityAuthor>(
            await transport.Send(HttpMethod.Get, Root + "me", t, null, ct).ConfigureAwait(false)), ct);
    }


    // Only non-empty query options are sent.

    /// <summary>
    /// Requests one public page; an absent cursor starts at the beginning of the order.
    /// </summary>
    /// <param name="query">Filters, ordering, page size, and cursor.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>One page of listed items with a continuation cursor when more remain.</returns>
    public Task<CommunityPage> ListAsync(CommunityQuery query, CancellationToken ct)
    {
        var parts = new List<string>();
        void Add(string key, string? value)
        {
            if (!string.IsNullOrEmpty(value)) parts.Add(key + "=" + Uri.EscapeDataString(value));
        }
        Add("q", query.Text?.Trim());
        Add("category", query.Category);
        Add("language", query.Language);
        Add("order", query.Order);
        Add("cursor", query.Cursor);
        Add("limit", query.Limit.ToString(CultureInfo.InvariantCulture));
        if (query.Mine) Add("mine", "true");
        var route = "community/items" + (parts.Count == 0 ? "" : "?" + string.Join("&", parts));

        return Call(async t => Decode<CommunityPage>(
            await transport.Send(HttpMethod.Get, route, t, null, ct).ConfigureAwait(false)), ct);
    }

    /// <summary>
    /// Returns one public item detail.
    /// </summary>
    /// <param name="item">Community item identifier.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Publicly listed metadata and the current version.</returns>
    public Task<CommunityDetail> DetailAsync(Guid item, CancellationToken ct)
    {
        return Call(async t => Decode<CommunityDetail>(
            await transport.Send(HttpMethod.Get, Root + $"items/{item:D}", t, null, ct).ConfigureAwait(false)), ct);
    }

    /// <summary>
    /// Downloads the version-specific cover and verifies its exact bytes.
    /// </summary>
    /// <param name="item">Community item identifier.</param>
    /// <param name="version">Version selected by index data.</param>
    /// <param name="sha256">SHA-256 from the index.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Cover bytes of this exact version.</returns>
    public Task<byte[]> CoverAsync(Guid item, int version, string sha256, CancellationToken ct)
    {
        return Call(async t =>
        {
            var p = await transport.GetBytes(Root + $"items/{item:D}/versions/{version.ToString(CultureInfo.InvariantCulture)}/cover",
                t, 8 * 1024 * 1024, ct).ConfigureAwait(false);
            if (Wire.Hash(p) != sha256)
                throw new InvalidDataException("The Community cover does not match its listed SHA-256.");
            return p;
        }, ct);
    }

    /// <summary>
    /// Discards a publishing session owned by the current identity.
    /// </summary>
    /// <param name="session">Open or Uploading session to discard.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The discarded session.</returns>
    public Task<CommunitySession> DiscardAsync(Guid session, CancellationToken ct)
    {
        var command = Guid.NewGuid().ToString("D");
        return Call(async t =>
        {
            var value = await transport.Send(HttpMethod.Post, Root + $"publications/{session:D}/discard",
                t, Wire.Encode(new { command }), ct,
                new Dictionary<string, string> { ["Idempotency-Key"] = command }, null, false, true).ConfigureAwait(false);
            return Decode<CommunitySession>(value.GetProperty("session"));
        }, ct);
    }

    // Connection losses, timeouts, 429 (rate limit), 503 (overload) and a busy
    // writer are treated as transient; other service errors are never retried.
    private static bool Transient(Exception e, CancellationToken ct)
    {
        return !ct.IsCancellationRequested
            && (e is HttpRequestException or TaskCanceledException
                || e is ReportingApiException { Status: 429 or 503 }
                || e is ReportingApiException { Code: "writer_busy" });
    }

    /// <summary>Reads the current state of a publishing session.</summary>
    /// <param name="session">Publishing session identifier.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The session as the service currently records it.</returns>
    public Task<CommunitySession> StatusAsync(Guid session, CancellationToken ct)
    {
        return Call(async t => Decode<CommunitySession>(await transport.Send(
            HttpMethod.Get, Root + $"publications/{session:D}", t, null, ct)
            .ConfigureAwait(false)), ct);
    }

    /// <summary>
    /// Publishes a package: opens a publishing session for its exact size and SHA-256 (a new
    /// version of the target item when one is given), uploads and finalizes it, then waits for the
    /// service's validation.
    /// </summary>
    /// <param name="packagePath">Package file to publish.</param>
    /// <param name="metadata">Listing metadata.</param>
    /// <param name="target">Item and version to replace, or null for a new item.</param>
    /// <param name="progress">Optional upload and validation progress.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The session as last read; still Validating when the wait ran out.</returns>
    public async Task<CommunitySession> PublishAsync(
        string packagePath,
        CommunityMetadata metadata,
        CommunityPublishTarget? target,
        IProgress<CommunityPublishProgress>? progress,
        CancellationToken ct)
    {
        long length;
        string sha;
        await using (var file = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.Asynchronous))
        {
            length = file.Length;
            if (length <= 0 || length > CommunityClient.PackageLimit)
                throw new InvalidDataException("The Community package has an invalid length.");
            sha = Convert.ToHexString(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
        }
        var request = Guid.NewGuid();
        var body = Wire.Encode(new
        {
            clientRequestId = request.ToString("D"), packageBytes = length, packageSha256 = sha, metadata,
            itemId = target?.ItemId, baseVersion = target?.BaseVersion
        });
        var session = await Call(async t => Decode<CommunitySession>(await transport.Send(
            HttpMethod.Post, Root + "publications", t, body, ct,
            new Dictionary<string, string> { ["Idempotency-Key"] = request.ToString("D") })
            .ConfigureAwait(false)), ct).ConfigureAwait(false);
        if (session.ClientRequestId != request || session.PackageBytes != length || session.PackageSha256 != sha)
            throw new InvalidDataException("The Community service opened a different publication.");
        session = await UploadAsync(packagePath, session, length, progress, ct).ConfigureAwait(false);
        var deadline = DateTimeOffset.UtcNow + ValidationWait;
        while (session.State == "Validating" && DateTimeOffset.UtcNow < deadline)
        {
            progress?.Report(new CommunityPublishProgress("Validating", length, length));
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            session = await StatusAsync(session.SessionId, ct).ConfigureAwait(false);
        }
        return session;
    }

    // Streams the package in 512 KiB chunks from the session's confirmed offset,
    // then finalizes it with an explicit command.
    private async Task<CommunitySession> UploadAsync(
        string packagePath,
        CommunitySession session,
        long length,
        IProgress<CommunityPublishProgress>? progress,
        CancellationToken ct)
    {
        await using (var file = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.Asynchronous))
        {
            var buffer = new byte[CommunityClient.ChunkBytes];
            while (session.State is "Open" or "Uploading" && session.ConfirmedBytes < length)
            {
                ct.ThrowIfCancellationRequested();
                var offset = session.ConfirmedBytes;
                var count = (int)Math.Min(CommunityClient.ChunkBytes, length - offset);
                file.Position = offset;
                await file.ReadExactlyAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                var chunk = buffer.AsSpan(0, count).ToArray();
                progress?.Report(new CommunityPublishProgress("Uploading", offset, length));
                var attempt = 1;
                while (true)
                {
                    try
                    {
                        var value = await Call(async t => Decode<CommunitySession>((await transport.Send(HttpMethod.Put,
                            Root + $"publications/{session.SessionId:D}/chunks/{offset.ToString(CultureInfo.InvariantCulture)}", t, chunk, ct,
                            new Dictionary<string, string> {
                                ["Idempotency-Key"] = Guid.NewGuid().ToString("D"),
                                ["X-Chunk-SHA256"] = Wire.Hash(chunk)
                            }, null, true).ConfigureAwait(false)).GetProperty("session")), ct).ConfigureAwait(false);
                        if (value.SessionId != session.SessionId || value.ConfirmedBytes != offset + count)
                            throw new InvalidDataException("The Community service did not confirm the exact uploaded range.");
                        session = value;
                        break;
                    }
                    catch (Exception e) when (attempt < 4 && Transient(e, ct))
                    {
                        await Task.Delay(RetryDelay * attempt, ct).ConfigureAwait(false);
                    }
                    attempt++;
                }
            }
        }
        // Finalization carries an idempotency key. After a transient failure the
        // session status decides: a session still open or uploading rethrows, any
        // other state is taken as the outcome.
        if (session.State is "Open" or "Uploading")
        {
            var command = Guid.NewGuid().ToString("D");
            try
            {
                var value = await Call(async t => Decode<CommunitySession>(await transport.Send(
                    HttpMethod.Post, Root + $"publications/{session.SessionId:D}/finalize", t,
                    Wire.Encode(new { command }), ct, new Dictionary<string, string> { ["Idempotency-Key"] = command })
                    .ConfigureAwait(false)), ct).ConfigureAwait(false);
                session = value;
            }
            catch (Exception e) when (Transient(e, ct))
            {
                var status = await StatusAsync(session.SessionId, ct).ConfigureAwait(false);
                if (status.State is "Open" or "Uploading") throw;
                session = status;
            }
        }

        return session;
    }

    /// <summary>
    /// Withdraws the item, expecting the given version to be current.
    /// Transient failures retry with the same idempotency key.
    /// </summary>
    /// <param name="item">Item to withdraw.</param>
    /// <param name="baseVersion">Version expected to remain current.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The withdrawal outcome.</returns>
    public async Task<CommunityWithdrawResult> WithdrawAsync(
        Guid item, int baseVersion, CancellationToken ct)
    {
        var request = Guid.NewGuid().ToString("D");
        var body = Wire.Encode(new { request, baseVersion });
        var attempt = 1;
        while (true)
        {
            try
            {
                return await Call(async t => Decode<CommunityWithdrawResult>(await transport.Send(
                    HttpMethod.Post, Root + $"items/{item:D}/withdraw", t, body, ct,
                    new Dictionary<string, string> { ["Idempotency-Key"] = request })
                    .ConfigureAwait(false)), ct).ConfigureAwait(false);
            }
            catch (Exception e) when (attempt < 4 && Transient(e, ct))
            {
                await Task.Delay(RetryDelay * attempt, ct).ConfigureAwait(false);
                attempt++;
            }
        }
    }

    /// <summary>
    /// Downloads the version's package in ranges into a new file and verifies its
    /// length and SHA-256 against the ETag of the first range.
    /// </summary>
    /// <param name="item">Community item identifier.</param>
    /// <param name="version">Version to retrieve.</param>
    /// <param name="destination">New local file path.</param>
    /// <param name="progress">Optional contiguous download progress.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The exact size and SHA-256.</returns>
    public async Task<CommunityDownloadResult> DownloadAsync(
        Guid item, int version, string destination, IProgress<CommunityDownloadProgress>? progress, CancellationToken ct)
    {
        var route = Root + $"items/{item:D}/versions/{version.ToString(CultureInfo.InvariantCulture)}/package";
        await using var file = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536,
            FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long offset = 0, total = -1;
        string? expected = null;
        while (total < 0 || offset < total)
        {
            ct.ThrowIfCancellationRequested();
            var last = offset + CommunityClient.RangeBytes - 1;
            if (total >= 0) last = Math.Min(last, total - 1);
            var attempt = 1;
            ReportingApi.PackageRange part;
            while (true)
            {
                try
                {
                    part = await Call(t => transport.GetRange(route, t, offset, last, ct), ct).ConfigureAwait(false);
                    break;
                }
                catch (Exception e) when (attempt < 4
                    && (Transient(e, ct) || e is IOException && !ct.IsCancellationRequested))
                {
                    await Task.Delay(RetryDelay * attempt, ct).ConfigureAwait(false);
                    attempt++;
                }
            }
            if (total < 0)
            {
                if (part.Total <= 0 || part.Total > CommunityClient.PackageLimit)
                    throw new InvalidDataException("The Community package has an invalid length.");
                total = part.Total; expected = part.ETag;
            }
            else if (part.Total != total || part.ETag != expected)
                throw new InvalidDataException("The Community package changed during the download.");
            if (part.First != offset || part.Bytes.Length == 0)
                throw new InvalidDataException("The Community service returned an unexpected range.");
            await file.WriteAsync(part.Bytes, ct).ConfigureAwait(false);
            hash.AppendData(part.Bytes);
            offset += part.Bytes.Length;
            progress?.Report(new CommunityDownloadProgress(offset, total));
        }
        await file.FlushAsync(ct).ConfigureAwait(false);
        file.Flush(true);
        var sha = Convert.ToHexString(hash.GetHashAndReset());
        if (sha != expected) throw new InvalidDataException("The downloaded package does not match its SHA-256.");
        return new CommunityDownloadResult(total, sha);
    }

    /// <summary>Records the event after a complete download exists.</summary>
    /// <param name="item">Downloaded item.</param>
    /// <param name="version">Downloaded version.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Service duplicate or recorded decision.</returns>
    public Task<CommunityDownloadRecord> RecordDownloadAsync(
        Guid item, int version, CancellationToken ct)
    {
        var request = Guid.NewGuid().ToString("D");
        return Call(async t => Decode<CommunityDownloadRecord>(await transport.Send(
            HttpMethod.Post, Root + $"items/{item:D}/versions/{version.ToString(CultureInfo.InvariantCulture)}/downloads",
            t, Wire.Encode(new { request }), ct).ConfigureAwait(false)), ct);
    }

    /// <summary>
    /// Reads the caller's own access to the item.
    /// </summary>
    /// <param name="item">Community item.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Service-owned access status.</returns>
    public Task<CommunityAccess> AccessAsync(Guid item, CancellationToken ct)
        => Call(async t => Decode<CommunityAccess>(await transport.Send(HttpMethod.Get,
            "community/items/" + item.ToString("D") + "/my-access", t, null, ct).ConfigureAwait(false)), ct);

    /// <summary>
    /// Downloads the version's preview and verifies it against its SHA-256.
    /// </summary>
    /// <param name="item">Community item identifier.</param>
    /// <param name="version">Version whose package supplies the preview.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The parsed preview, or null when absent.</returns>
    public async Task<CommunityPreviewContent?> PreviewAsync(Guid item, int version, CancellationToken ct)
    {
        (byte[] Bytes, string? Etag) value;
        try
        {
            value = await Call(t => transport.GetBlob(Root + $"items/{item:D}/versions/{version.ToString(CultureInfo.InvariantCulture)}/preview",
                t, 3 * 1024 * 1024, "application/vnd.norrevio.preview+zip", ct), ct).ConfigureAwait(false);
        }
        catch (ReportingApiException e) when (e.Status == 404) { return null; }
        if (value.Etag is null || Wire.Hash(value.Bytes) != value.Etag)
            throw new InvalidDataException("The Community preview does not match its SHA-256.");
        return CommunityPreviewReader.Read(value.Bytes);
    }

    /// <summary>
    /// Records that the version's preview was shown.
    /// </summary>
    public Task<CommunityPreviewRecord> RecordPreviewAsync(Guid item, int version, CancellationToken ct)
    {
        var request = Guid.NewGuid().ToString("D");
        return Call(async t => Decode<CommunityPreviewRecord>(await transport.Send(
            HttpMethod.Post, Root + $"items/{item:D}/versions/{version.ToString(CultureInfo.InvariantCulture)}/previews",
            t, Wire.Encode(new { request }), ct).ConfigureAwait(false)), ct);
    }

    /// <summary>
    /// Reads the caller's own most recent report for the item.
    /// </summary>
    public Task<CommunityMyReport> MyReportAsync(Guid item, CancellationToken ct)
        => Call(async t => Decode<CommunityMyReport>(await transport.Send(HttpMethod.Get,
            "community/items/" + item.ToString("D") + "/my-report", t, null, ct).ConfigureAwait(false)), ct);

    public static readonly string[] Categories =
    {
        "memes", "music", "games", "sound_effects", "movies", "tv_series", "streamers",
        "youtube", "anime", "comedy", "politics", "sports", "other"
    };

    public static readonly string[] Languages =
    {
        "en", "ar", "cs", "da", "de", "el", "es", "fi", "fr", "hi", "hu", "id", "it", "ja", "ko",
        "nb-NO", "nl", "pl", "pt-BR", "pt-PT", "ro", "ru", "sk", "sv", "th", "tr", "uk", "vi",
        "zh-Hans", "zh-Hant", "other"
    };
}
