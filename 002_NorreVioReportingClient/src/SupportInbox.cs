using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Reporting.Client;

/// <summary>
/// A reply kept for one accepted report. While <see cref="OperationId"/> is set, <see cref="PendingBody"/>
/// was handed to the service under that idempotency key and is not confirmed yet.
/// </summary>
public sealed record SupportDraft(int Version, string Binding, Guid Tester, Guid Report, string Text, string State,
    Guid? OperationId, string? PendingBody);

public sealed record SupportMessagePage(SupportMessage[] Items, long ThroughRead, long NextAfter, bool HasMore);

public sealed record SupportAck(string Result);

public sealed record SupportUnread(int Tickets);

public static class SupportValues
{
    public const string AckCreated = "Created";
    public const string AckDuplicate = "Duplicate";
    public const string DraftEditing = "Editing";
    public const string DraftPending = "Pending";
    public const string DraftSent = "Sent";
}

/// <summary>
/// The tester's "My reports" inbox: tickets, conversations and read marks under support/ on the
/// reporting service, and one DPAPI-protected reply draft per accepted report beside the identity.
/// A reply is recorded with its operation id before it is sent, so an interrupted send is retried
/// or confirmed under the same key.
/// </summary>
public sealed class SupportInbox
{
    private const string Root = "support/";
    private readonly ReportingApi api;
    private readonly string root;
    private readonly ReportingIdentity identity;
    private AccessToken? auth;

    public SupportInbox(ReportingApi api, string? root, AccessToken? auth)
    {
        this.api = api;
        this.root = Path.GetFullPath(root ?? WindowsProtection.DefaultRoot);
        identity = new ReportingIdentity(api, this.root);
        this.auth = auth;
    }

    internal static string FileName(string binding, Guid tester, Guid report) =>
        "support-" + Wire.Hash(Encoding.UTF8.GetBytes("norrevio.reporting.support/1\n" + binding + "\n" + tester.ToString("D") + "\n" + report.ToString("D"))) + ".dpapi";

    internal static byte[] EntropyFor(string binding, Guid tester, Guid report) =>
        Encoding.UTF8.GetBytes("NorreVio.Reporting.Support.v1/" + binding + "/" + tester.ToString("D") + "/" + report.ToString("D"));

    public bool HasCredential => auth is not null;

    /// <summary>Obtains a token from the device credential already settled on this computer.</summary>
    public async Task RepairAccountAsync(CancellationToken ct)
        => auth = await identity.ExchangeSettledCredentialAsync(ct).ConfigureAwait(false);

    public async Task<SupportUnread> ReadUnreadForSettledIdentityAsync(CancellationToken ct)
    {
        if (auth is null) await RepairAccountAsync(ct).ConfigureAwait(false);
        return await UnreadAsync(ct).ConfigureAwait(false);
    }

    public Task<SupportUnread> UnreadAsync(CancellationToken ct)
        => Get<SupportUnread>(Root + "unread", ct);

    public Task<SupportTicketPage> TicketsAsync(CancellationToken ct)
        => Get<SupportTicketPage>(Root + "tickets", ct);

    public Task<SupportTicketPage> TicketsAfterAsync(string cursor, CancellationToken ct)
        => Get<SupportTicketPage>(Root + "tickets?cursor=" + Uri.EscapeDataString(cursor), ct);

    public Task<SupportReport> ReportAsync(Guid report, CancellationToken ct)
        => Get<SupportReport>(Root + $"tickets/{report:D}", ct);

    public Task<SupportMessagePage> MessagesAsync(Guid report, long after, CancellationToken ct)
        => Get<SupportMessagePage>(Root + $"tickets/{report:D}/messages?after=" + after.ToString(CultureInfo.InvariantCulture), ct);

    /// <summary>Marks the listed messages read, as displayed at the given ticket revision.</summary>
    public Task AcknowledgeAsync(Guid report, long revision, IReadOnlyCollection<long> sequences, CancellationToken ct)
        => Call(t => api.Send(HttpMethod.Post, Root + $"tickets/{report:D}/messages/read", t,
            Wire.Encode(new { expectedRevision = revision.ToString(CultureInfo.InvariantCulture), sequences }), ct), ct);

    /// <summary>Marks the ticket's status change read at the given revision.</summary>
    public Task AcknowledgeRevisionAsync(Guid report, long revision, CancellationToken ct)
        => Call(t => api.Send(HttpMethod.Post, Root + $"tickets/{report:D}/read", t,
            Wire.Encode(new { expectedRevision = revision.ToString(CultureInfo.InvariantCulture) }), ct), ct);

    public Task<SupportDraft> DraftAsync(Guid report, CancellationToken ct)
    {
        using var lease = Lock(report);
        return Task.FromResult(Load(report));
    }

    /// <summary>Keeps the composer text; a reply awaiting confirmation is left as it was sent.</summary>
    public void SaveLoadedDraft(Guid report, string text)
    {
        using var lease = Lock(report);
        var draft = Load(report);
        if (draft.OperationId is not null) return;
        Save(draft with { Text = text, State = SupportValues.DraftEditing });
    }

    /// <summary>
    /// Sends the draft. The body and its operation id are stored first; a retry after an unknown
    /// outcome sends the same body under the same key.
    /// </summary>
    public async Task<SupportAck> SendAsync(Guid report, CancellationToken ct)
    {
        SupportDraft draft;
        using (Lock(report))
        {
            draft = Load(report);
            if (draft.OperationId is null)
            {
                draft = draft with { OperationId = Guid.NewGuid(), PendingBody = draft.Text, State = SupportValues.DraftPending };
                Save(draft);
            }
        }
        var operation = draft.OperationId!.Value.ToString("D");
        var ack = Ack(await Call(t => api.Send(HttpMethod.Post, Root + $"tickets/{report:D}/messages", t,
            Wire.Encode(new { commandId = operation, body = draft.PendingBody }), ct,
            new Dictionary<string, string> { ["Idempotency-Key"] = operation }), ct).ConfigureAwait(false));
        Settle(report, draft.OperationId.Value);
        return ack;
    }

    /// <summary>Asks the service whether a reply left pending by an interrupted send arrived.</summary>
    public async Task ReconcileAsync(Guid report, CancellationToken ct)
    {
        SupportDraft draft;
        using (Lock(report)) draft = Load(report);
        if (draft.OperationId is not { } operation) return;
        try
        {
            Ack(await Call(t => api.Send(HttpMethod.Get, Root + $"tickets/{report:D}/messages/by-command/{operation:D}", t, null, ct), ct)
                .ConfigureAwait(false));
        }
        catch (ReportingApiException e) when (e.Status == 404 && e.Code == "not_found") { return; }
        Settle(report, operation);
    }

    /// <summary>Removes the local draft of a conversation the service closed.</summary>
    public Task RetireClosedAsync(Guid report, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using (Lock(report))
        {
            var path = PathFor(report);
            if (File.Exists(path))
            {
                WindowsProtection.CheckAcl(new FileInfo(path));
                File.Delete(path);
            }
        }
        return Task.CompletedTask;
    }

    private static SupportAck Ack(JsonElement value)
    {
        var ack = JsonSerializer.Deserialize<SupportAck>(value, Wire.Json)
            ?? throw new InvalidDataException("The reporting service returned an incomplete response.");
        if (ack.Result is not (SupportValues.AckCreated or SupportValues.AckDuplicate))
            throw new InvalidDataException("The reporting service returned an unknown reply outcome.");
        return ack;
    }

    private void Settle(Guid report, Guid operation)
    {
        using var lease = Lock(report);
        var draft = Load(report);
        if (draft.OperationId == operation)
            Save(draft with { Text = "", State = SupportValues.DraftSent, OperationId = null, PendingBody = null });
    }

    private async Task<T> Get<T>(string route, CancellationToken ct)
        => JsonSerializer.Deserialize<T>(await Call(t => api.Send(HttpMethod.Get, route, t, null, ct), ct).ConfigureAwait(false), Wire.Json)
            ?? throw new InvalidDataException("The reporting service returned an incomplete response.");

    // As in the Community client: one retry with a renewed token after the credential expired.
    private async Task<JsonElement> Call(Func<string, Task<JsonElement>> request, CancellationToken ct)
    {
        if (auth is null) await RepairAccountAsync(ct).ConfigureAwait(false);
        try
        {
            return await request(auth!.Token).ConfigureAwait(false);
        }
        catch (ReportingApiException e) when (e.Status == 401 && e.Code == "credential_expired")
        {
            await RepairAccountAsync(ct).ConfigureAwait(false);
            return await request(auth!.Token).ConfigureAwait(false);
        }
    }

    private Guid Tester => auth?.TesterId ?? throw new InvalidOperationException("Open Reporting to connect this device first.");

    private string PathFor(Guid report) => Path.Combine(root, FileName(api.Configuration.Binding, Tester, report));

    private FileStream Lock(Guid report)
    {
        WindowsProtection.Directory(root);
        return WindowsProtection.Open(PathFor(report) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    private SupportDraft Load(Guid report)
    {
        var binding = api.Configuration.Binding;
        var path = PathFor(report);
        if (!File.Exists(path))
            return new SupportDraft(1, binding, Tester, report, "", SupportValues.DraftEditing, null, null);
        var plain = WindowsProtection.Protect(WindowsProtection.Read(path, 64 * 1024), EntropyFor(binding, Tester, report), true);
        try
        {
            var draft = Wire.Decode<SupportDraft>(plain);
            if (draft.Version != 1 || draft.Binding != binding || draft.Tester != Tester || draft.Report != report)
                throw new InvalidDataException("The protected reply draft belongs to another report.");
            return draft;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private void Save(SupportDraft draft)
    {
        var plain = Wire.Encode(draft);
        try
        {
            WindowsProtection.Publish(PathFor(draft.Report), WindowsProtection.Protect(plain, EntropyFor(draft.Binding, draft.Tester, draft.Report), false));
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
