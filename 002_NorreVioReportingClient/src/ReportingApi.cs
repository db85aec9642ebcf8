/*
 * Wraps the reporting service's HTTP interface: each public or internal call builds a request,
 * sends it through one shared HttpClient under a per-call deadline, reads a size-bounded reply and
 * turns it into contract records or a ReportingApiException carrying the status and a sanitized
 * service code. Send covers JSON calls, GetBlob and GetBytes fetch whole typed payloads, and
 * GetRange fetches a validated byte slice of a package. The optional Trace hook receives method,
 * route, status and code for every completed exchange. Upload calls carry idempotency keys and
 * consent headers, and outgoing bodies are streamed in slices that report progress.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Reporting.Client;

public sealed class ReportingApi : IDisposable
{
    readonly HttpClient http;
    readonly TimeSpan timeout;
    /// <summary>
    /// Receives method, route, status and sanitized code; Send and its JSON callers pass the route
    /// without its query string.
    /// </summary>
    internal Action<string, string, int, string?>? Trace;

    public ReportingApi(ReportingConfiguration configuration) : this(configuration, TimeSpan.FromSeconds(60)) { }

    /// <summary>
    /// The handler follows no redirects and sends no cookies or ambient credentials, so only the
    /// explicit bearer token authenticates a request.
    /// </summary>
    public ReportingApi(ReportingConfiguration configuration, TimeSpan timeout) : this(configuration,
        new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, Credentials = null }, timeout) { }

    internal ReportingApi(ReportingConfiguration configuration, HttpMessageHandler handler, TimeSpan? timeout = null)
    {
        Configuration = configuration;
        // The client's own timeout is disabled because each call applies its own deadline through
        // a linked token instead.
        http = new(handler) { BaseAddress = configuration.Service, Timeout = Timeout.InfiniteTimeSpan };
        this.timeout = timeout ?? TimeSpan.FromSeconds(60);
    }

    public ReportingConfiguration Configuration { get; }

    /// <summary>
    /// Returns the parsed JSON body. A 409 reply whose code is already_accepted is also returned
    /// when allowAcceptedConflict is set; every other non-success status throws.
    /// </summary>
    internal async Task<JsonElement> Send(
        HttpMethod method, string route, string? token, byte[]? bytes, CancellationToken ct,
        Dictionary<string, string>? headers = null, Action<long>? written = null, bool binary = false,
        bool allowAcceptedConflict = false)
    {
        using var request = new HttpRequestMessage(method, route);
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (bytes != null)
            request.Content = new MeasuredContent(bytes, written, binary ? "application/octet-stream" : "application/json");
        if (headers != null)
            foreach (var h in headers) request.Headers.Add(h.Key, h.Value);
        // Links the caller's token with the per-call timeout, so either one cancels sending,
        // reading and the body stream.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        // The declared length is checked first, but the copy loop below enforces the same 4 MiB
        // bound, because a reply may omit or understate Content-Length.
        if (response.Content.Headers.ContentLength > 4 * 1024 * 1024)
            throw new InvalidDataException("The reporting response exceeds its bound.");
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using var output = new MemoryStream();
        var chunk = new byte[16 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, deadline.Token).ConfigureAwait(false);
            if (read == 0) break;
            if (output.Length + read > 4 * 1024 * 1024) throw new InvalidDataException("The reporting response exceeds its bound.");
            output.Write(chunk, 0, read);
        }
        JsonElement value;
        // An empty or non-JSON body throws here, even on success; only a 404 is turned into a
        // not_found service error.
        try { value = JsonSerializer.Deserialize<JsonElement>(output.ToArray()); }
        catch (JsonException) when (response.StatusCode == HttpStatusCode.NotFound) { throw new ReportingApiException(404, "not_found"); }
        catch (JsonException) { throw new InvalidDataException("The reporting service returned an unreadable response."); }
        string? code = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        // A code longer than 80 characters or with anything other than ASCII letters, digits or
        // underscores, such as "rate-limited", becomes invalid_response.
        if (code != null && (code.Length > 80 || !code.All(x => char.IsAsciiLetterOrDigit(x) || x == '_')))
            code = "invalid_response";
        Trace?.Invoke(method.Method, route.Split('?')[0], (int)response.StatusCode, code);
        if (!response.IsSuccessStatusCode)
            if (!allowAcceptedConflict || response.StatusCode != HttpStatusCode.Conflict || code != "already_accepted")
                throw new ReportingApiException((int)response.StatusCode, code ?? "service_unavailable");
        return value;
    }

    /// <summary>
    /// Always demands image/png; the ETag is dropped.
    /// </summary>
    internal async Task<byte[]> GetBytes(string route, string token, int maximum, CancellationToken ct)
        => (await GetBlob(route, token, maximum, "image/png", ct).ConfigureAwait(false)).Bytes;

    /// <summary>
    /// Returns the body and, when present, a 64-character strong entity tag without its quotes.
    /// </summary>
    internal async Task<(byte[] Bytes, string? ETag)> GetBlob(
        string route, string token, int maximum, string mediaType, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        // Failure bodies are not read; the code is derived from the status alone.
        if (!response.IsSuccessStatusCode)
        {
            Trace?.Invoke("GET", route, (int)response.StatusCode, null);
            throw new ReportingApiException((int)response.StatusCode,
                response.StatusCode == HttpStatusCode.NotFound ? "not_found" : "service_unavailable");
        }
        // The media type must match exactly, and a declared length above maximum is refused before
        // any byte is read.
        if (response.Content.Headers.ContentType?.MediaType != mediaType ||
            response.Content.Headers.ContentLength > maximum)
            throw new InvalidDataException("The reporting response exceeds its bound.");
        var entity = response.Headers.ETag;
        // A strong tag of 66 characters is a quoted 64-character value, so trimming the first and
        // last characters leaves the 64 characters inside.
        var tag = entity is { IsWeak: false, Tag.Length: 66 } ? entity.Tag[1..^1] : null;
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using var output = new MemoryStream();
        var chunk = new byte[16 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, deadline.Token).ConfigureAwait(false);
            if (read == 0) break;
            // Bounds the actual bytes too, since the declared length may be absent.
            if (output.Length + read > maximum) throw new InvalidDataException("The reporting response exceeds its bound.");
            output.Write(chunk, 0, read);
        }
        Trace?.Invoke("GET", route, (int)response.StatusCode, null);
        return (output.ToArray(), tag);
    }

    /// <summary>
    /// First is the offset of Bytes within the package, Total is the whole package length and ETag
    /// is the validated 64-character tag.
    /// </summary>
    internal sealed record PackageRange(byte[] Bytes, long First, long Total, string ETag);

    internal async Task<PackageRange> GetRange(string route, string token, long first, long last, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The Range header is inclusive, so first 0 and last 1023 ask for 1024 bytes.
        request.Headers.Range = new RangeHeaderValue(first, last);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        // Any status other than 206 fails. A 200 carrying the whole package is refused as well,
        // because this call only accepts the requested slice.
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            string? code = null;
            // An error body is parsed only when at most 64 KiB is declared and read; bodies that
            // do not parse leave the code null.
            if (response.Content.Headers.ContentLength is null or <= 64 * 1024)
                try
                {
                    var body = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
                    if (body.Length <= 64 * 1024)
                    {
                        var value = JsonSerializer.Deserialize<JsonElement>(body);
                        if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                            code = c.GetString();
                    }
                }
                catch (JsonException) { }
            if (code != null && (code.Length > 80 || !code.All(x => char.IsAsciiLetterOrDigit(x) || x == '_')))
                code = "invalid_response";
            Trace?.Invoke("GET", route, (int)response.StatusCode, code);
            if (response.IsSuccessStatusCode)
                throw new InvalidDataException("The Community service did not return the requested range.");
            throw new ReportingApiException((int)response.StatusCode, code ?? (response.StatusCode == HttpStatusCode.NotFound
                ? "not_found" : "service_unavailable"));
        }
        var range = response.Content.Headers.ContentRange;
        var entityTag = response.Headers.ETag;
        var tag = entityTag is { IsWeak: false, Tag.Length: 66 } ? entityTag.Tag[1..^1] : null;
        // The slice must start at first, end no later than last and stay inside total; the tag
        // must be 64 hexadecimal digits with no lowercase letter.
        if (response.Content.Headers.ContentType?.MediaType != "application/vnd.norrevio.cvo" ||
            range == null || range.Unit != "bytes" ||
            range.From is not { } from || range.To is not { } to || range.Length is not { } total ||
            from != first || to < from || to > last || to >= total ||
            tag == null || !tag.All(Uri.IsHexDigit) || tag.Any(char.IsLower))
            throw new InvalidDataException("The Community service returned an invalid package range.");
        // A server may return fewer bytes than asked: a request for 0 to 65535 answered with
        // 0-1023/1024 gives count 1024. The checked cast throws OverflowException on a slice
        // longer than int.MaxValue.
        var count = checked((int)(to - from + 1));
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        var bytes = new byte[count];
        int read = 0;
        while (read < count)
        {
            var n = await stream.ReadAsync(bytes.AsMemory(read, count - read), deadline.Token).ConfigureAwait(false);
            if (n == 0) break;
            read += n;
        }
        // A stream that ends before count bytes is an I/O failure, distinct from a malformed
        // reply.
        if (read != count) throw new IOException("The Community package range ended early.");
        // The declared range is exact: a server that streams past its own
        // promise is faulty, and nothing past it may reach a key later.
        if (await stream.ReadAsync(new byte[1], deadline.Token).ConfigureAwait(false) != 0)
            throw new InvalidDataException("The Community service returned an invalid package range.");
        Trace?.Invoke("GET", route, 206, null);
        return new PackageRange(bytes, from, total, tag);
    }

    /// <summary>
    /// A JSON null body decodes to null and is reported as incomplete.
    /// </summary>
    static T Decode<T>(JsonElement value)
        => JsonSerializer.Deserialize<T>(value, Wire.Json) ?? throw new InvalidDataException("The reporting service returned an incomplete response.");

    /// <summary>
    /// Redeem, Exchange and Rotate send no bearer token; the credentials travel in the JSON body,
    /// with GUIDs in hyphenated D form.
    /// </summary>
    internal async Task<Enrollment> Redeem(string invitation, Guid attempt, string secret, CancellationToken ct)
        => Decode<Enrollment>(await Send(HttpMethod.Post, "invitations/redeem", null,
            Wire.Encode(new { invitationGrant = invitation, attemptId = attempt.ToString("D"), secret }), ct));

    internal async Task<AccessToken> Exchange(Guid device, string secret, CancellationToken ct)
        => Decode<AccessToken>(await Send(HttpMethod.Post, "auth/exchange", null,
            Wire.Encode(new { deviceId = device.ToString("D"), secret }), ct));

    internal async Task<Enrollment> Rotate(Guid predecessor, string proof, string successor, Guid command, CancellationToken ct)
        => Decode<Enrollment>(await Send(HttpMethod.Post, "auth/rotate", null,
            Wire.Encode(new { predecessorId = predecessor.ToString("D"), proof, successorSecret = successor, replacementCommandId = command.ToString("D") }), ct));

    public async Task<ReportingPolicy> Policy(string token, CancellationToken ct)
        => Decode<ReportingPolicy>(await Send(HttpMethod.Get, "policy", token, null, ct));

    // A 404 is a deployment without the feature. Every other outcome —
    // unreachable, forbidden, unreadable — must stay distinguishable, or the
    // client selects the compatibility flow on a service that supports
    // classification (offline, revoked credential, or simply a bad reply).
    public async Task<bool> SupportsClassification(string token, CancellationToken ct)
    {
        try
        {
            var policy = Decode<ClassificationPolicy>(await Send(HttpMethod.Get, "policy/classification", token, null, ct));
            // Both versions and both types must match exactly; any other reachable policy yields
            // false, while errors other than 404 propagate to the caller.
            return policy.Schema == "norrevio.f16.report/2" && policy.CatalogVersion == "norrevio.report-classification/1" &&
                   policy.AcceptedTypes.Contains("technical") && policy.AcceptedTypes.Contains("suggestion");
        }
        catch (ReportingApiException bad) when (bad.Status == 404) { return false; }
    }

    // The subject route exists only on the current revision, so a 404 means
    // an older service and selects the fixed-commit form.
    public async Task<bool> SupportsSubjects(string token, CancellationToken ct)
    {
        try
        {
            var policy = Decode<SubjectPolicy>(await Send(HttpMethod.Get, "policy/subjects", token, null, ct));
            return policy.Schema == "norrevio.f16.report/3" && policy.CatalogVersion == "norrevio.report-classification/1" &&
                   policy.AcceptedTypes.Contains("content") && policy.SubjectKinds.Contains("community_item");
        }
        catch (ReportingApiException bad) when (bad.Status == 404) { return false; }
    }

    public async Task<QuotaStatus> Quota(string token, CancellationToken ct)
        => Decode<QuotaStatus>(await Send(HttpMethod.Get, "quota", token, null, ct));

    /// <summary>
    /// Guid.Parse throws FormatException on a malformed draft before any request is sent, and the D
    /// format normalizes the route.
    /// </summary>
    public async Task<UploadStatus> ByDraft(string token, string draft, CancellationToken ct)
        => Decode<UploadStatus>(await Send(HttpMethod.Get, "uploads/by-draft/" + Guid.Parse(draft).ToString("D"), token, null, ct));

    public async Task<UploadStatus> Status(string token, Guid session, CancellationToken ct)
        => Decode<UploadStatus>(await Send(HttpMethod.Get, "uploads/" + session.ToString("D"), token, null, ct));

    /// <summary>
    /// Returns the raw page so the caller reads items and any next cursor itself; Trace sees only
    /// the uploads path.
    /// </summary>
    public async Task<JsonElement> Incomplete(string token, Guid? cursor, CancellationToken ct)
        => await Send(HttpMethod.Get, "uploads?state=incomplete" + (cursor == null ? "" : "&cursor=" + cursor.Value.ToString("D")), token, null, ct);

    /// <summary>
    /// Uses the client draft id as the idempotency key, so admitting the same draft again carries
    /// the same key.
    /// </summary>
    public async Task<UploadStatus> Admit(string token, ReportCandidate candidate, CancellationToken ct)
        => Decode<UploadStatus>(await Send(HttpMethod.Post, "uploads", token, candidate.Metadata.ToArray(), ct,
            new() { ["Idempotency-Key"] = candidate.Document.ClientDraftId }));

    public async Task<UploadStatus> Chunk(string token, Guid session, string attachment, long offset, byte[] bytes, string metadataHash, string notice, CancellationToken ct, Action<long>? written = null)
    {
        // Each chunk call gets a fresh idempotency key, while the SHA-256 header lets the service
        // check the chunk's bytes.
        var headers = ConsentHeaders(metadataHash, notice, Guid.NewGuid());
        headers["X-Chunk-SHA256"] = Wire.Hash(bytes);
        // Only the session object of the reply is decoded; GetProperty throws KeyNotFoundException
        // if the reply has none.
        return Decode<UploadStatus>((await Send(HttpMethod.Put,
            $"uploads/{session:D}/attachments/{Guid.Parse(attachment):D}/chunks/{offset.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            token, bytes, ct, headers, written, binary: true)).GetProperty("session"));
    }

    /// <summary>
    /// The command id appears in both the body and the idempotency key, so a retry with the same
    /// command repeats the same request.
    /// </summary>
    public async Task<AcceptanceReceipt> Finalize(string token, Guid session, Guid command, string metadataHash, string notice, CancellationToken ct)
        => Decode<AcceptanceReceipt>(await Send(HttpMethod.Post, $"uploads/{session:D}/finalize", token,
            Wire.Encode(new { finalMetadataSHA256 = metadataHash, commandId = command.ToString("D") }), ct,
            ConsentHeaders(metadataHash, notice, command)));

    /// <summary>
    /// An already_accepted conflict is returned instead of thrown, and its session object is
    /// decoded like a normal reply.
    /// </summary>
    public async Task<UploadStatus> Discard(string token, Guid session, Guid command, CancellationToken ct)
        => Decode<UploadStatus>((await Send(HttpMethod.Post, $"uploads/{session:D}/discard", token,
            Wire.Encode(new { commandId = command.ToString("D") }), ct,
            new() { ["Idempotency-Key"] = command.ToString("D") }, allowAcceptedConflict: true)).GetProperty("session"));

    // The receipt arrives wrapped — {"status":…,"receipt":…} — so reading
    // it as the whole body would fail the decode on a reply the service
    // delivered, and the accepted outcome would read as unavailable.
    public async Task<AcceptanceReceipt> Receipt(string token, Guid report, CancellationToken ct)
        => Decode<AcceptanceReceipt>((await Send(HttpMethod.Get, $"reports/{report:D}/receipt", token, null, ct)).GetProperty("receipt"));

    /// <summary>
    /// Pairs the idempotency key with the reviewed metadata hash and the consent notice version.
    /// </summary>
    static Dictionary<string, string> ConsentHeaders(string hash, string notice, Guid command)
        => new() { ["Idempotency-Key"] = command.ToString("D"), ["X-Reviewed-Metadata-SHA256"] = hash, ["X-Consent-Notice-Version"] = notice };

    /// <summary>
    /// HttpClient built over a handler disposes that handler along with it.
    /// </summary>
    public void Dispose() => http.Dispose();

    /// <summary>
    /// Sends a byte array as the request body and reports progress through the callback.
    /// </summary>
    sealed class MeasuredContent : HttpContent
    {
        readonly byte[] bytes;
        readonly Action<long>? written;

        internal MeasuredContent(byte[] bytes, Action<long>? written, string type)
        {
            this.bytes = bytes;
            this.written = written;
            Headers.ContentType = new(type);
        }

        /// <summary>
        /// Reporting a known length lets the request carry Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = bytes.Length;
            return true;
        }

        /// <summary>
        /// The overload without a token forwards with CancellationToken.None.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            // Writes in 64 KiB slices and reports the running total after each slice: a 150 KiB
            // body reports 65536, 131072 and 153600.
            for (var offset = 0; offset < bytes.Length;)
            {
                var count = Math.Min(64 * 1024, bytes.Length - offset);
                await stream.WriteAsync(bytes.AsMemory(offset, count), ct).ConfigureAwait(false);
                written?.Invoke(offset + count);
                offset += 64 * 1024;
            }
        }
    }
}
