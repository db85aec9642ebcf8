/*
 * Freezes a reviewed bug report and its attachments into one protocol candidate, then delivers it
 * to the reporting service. ReportSubmission converts between the desktop report model and the
 * wire document in both directions. StudioReportDelivery owns the lazily built API client, the
 * device identity, the current token and the quota and feature flags, all shared across its
 * methods. Configure runs first in every entry point and ties the instance to one reporting
 * configuration. ConnectAsync supplies the token SubmitAsync needs. SubmitAsync stages to the
 * protected spool, admits, uploads chunks and finalizes, while LoadAsync and InspectAsync reopen
 * drafts already in the spool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

/// <summary>Exact immutable submission bound to one reviewed snapshot.</summary>
internal sealed class ReportSubmission
{
    internal readonly BugReport Report;
    internal readonly byte[] Bytes;
    internal readonly StudioReportAttachment[] Attachments;
    internal readonly ReportCandidate Candidate;
    internal Guid? LocalId;
    internal Guid Tester;
    internal ReportSubmission(
        BugReport report,
        byte[] bytes,
        StudioReportAttachment[] attachments,
        string notice = "f16-beta-1",
        Guid tester = default,
        bool protocolBytes = false)
    {
        // SequenceEqual compares the report's attachment manifests with the selected attachments
        // in order. A reordered, missing or extra attachment throws before any field is set.
        if (!report.Attachments.SequenceEqual(attachments.Select(a => a.Manifest))) throw ReportingPresentation.Attach<InvalidDataException>(new InvalidDataException("Reviewed report and selected attachments do not match."), "Reporting.Validation.Submission.AttachmentMismatch");
        Report = report;
        Attachments = attachments.ToArray();
        Tester = tester;
        // When protocolBytes is true, the bytes are already encoded wire metadata, as LoadAsync
        // passes them, and are wrapped unchanged. Otherwise the report is re-encoded through
        // Adapt, and the bytes argument plays no part.
        Candidate = protocolBytes ? new ReportCandidate(bytes) : Adapt(report, notice);
        // Bytes is taken from the candidate's metadata, so it always matches what will be sent,
        // whichever branch built the candidate.
        Bytes = Candidate.Metadata.ToArray();
    }
    /// <summary>
    /// Maps the desktop report onto the wire document. Attachment and report ids go through
    /// Guid.Parse and are rewritten in "D" form, so an id that is not a GUID throws FormatException
    /// here.
    /// </summary>
    internal static ReportCandidate Adapt(BugReport report, string notice)
    {
        var attachments = report.Attachments.Select(a => new ReportAttachment(Guid.Parse(a.Id).ToString("D"), a.Name, a.Kind, a.MediaType, a.Length, a.Sha256, a.Width, a.Height)).ToArray();
        var p = report.Product;
        // The schema tag follows the optional fields. A subject gives report/3, a classification
        // without a subject gives report/2, and neither gives report/1. An empty contact string is
        // sent as null, and the consent carries the notice version plus a hash over the attachment
        // manifests.
        return new ReportCandidate(Wire.Encode(new ReportDocument(
            report.Subject is null ? report.Classification is null ? "norrevio.f16.report/1" : "norrevio.f16.report/2" : "norrevio.f16.report/3",
            Guid.Parse(report.ReportId).ToString("D"), report.CreatedUtc,
            new ReportProduct(p.Name, p.Version, p.SourceDigest, p.DesktopSha256, p.CoreSha256),
            report.Mode, report.Description, report.Reproduction, report.Contact.Length == 0 ? null : report.Contact,
            report.Issues.Select(i => new ReportIssue(i.Id, i.Category, i.Severity, i.Scope, i.AffectedAlias, i.Description, i.Impact, i.Resolution, i.TechnicalDetails)).ToArray(),
            report.Diagnostics.Select(d => new ReportDiagnostic(d.Area, d.Key, d.Value)).ToArray(),
            attachments,
            new ReportConsent(notice, true, Wire.ManifestHash(attachments)),
            report.Classification,
            report.Subject)));
    }
    /// <summary>
    /// Inverse of Adapt for display: the document's ClientDraftId becomes the report id, and a null
    /// contact becomes an empty string, so Adapt would send it as null again.
    /// </summary>
    internal static BugReport Display(ReportDocument d) => new(
        "norrevio.bug-report/2",
        d.ClientDraftId,
        d.CreatedUtc,
        new(d.Product.Name, d.Product.Version, d.Product.SourceDigest, d.Product.DesktopSha256, d.Product.CoreSha256),
        d.Mode,
        d.Description,
        d.Reproduction,
        d.Contact ?? "",
        d.Issues.Select(i => new BugReportIssue(i.Id, i.Category, i.Severity, i.Scope, i.AffectedAlias, i.Description, i.Impact, i.Resolution, i.TechnicalDetails)).ToArray(),
        d.Diagnostics.Select(i => new BugReportObservation(i.Area, i.Key, i.Value)).ToArray(),
        d.Attachments.Select(a => new BugReportAttachment(a.AttachmentId, a.Name, a.Kind, a.MediaType, a.Length, a.Sha256, a.Width, a.Height)).ToArray(),
        d.Classification,
        d.Subject);
}

/// <summary>The shared protocol, spool, identity, discard and support flow.</summary>
internal sealed class StudioReportDelivery : IDisposable
{
    /// <summary>
    /// Upper bound on one chunk. A 1,200,000-byte attachment goes up as 524,288, 524,288 and then
    /// 151,424 bytes.
    /// </summary>
    internal const int ChunkBytes = 512 * 1024;
    /// <summary>
    /// Calls the callback directly on the reporting thread, with no posting to a synchronization
    /// context.
    /// </summary>
    private sealed class ImmediateProgress<T>(Action<T> action) : IProgress<T>
    { public void Report(T value) => action(value); }
    private readonly ProtectedSpool spool;
    private readonly string root;
    private readonly Func<ReportingConfiguration, ReportingApi> factory;
    private ReportingApi? api;
    private ReportingIdentity? identity;
    private AccessToken? auth;
    /// <summary>
    /// Null until an authentication succeeds, and cleared again by any failed connect or inspect.
    /// </summary>
    internal Guid? Tester => auth?.TesterId;
    internal bool ClassificationSupported { get; private set; }
    internal bool SubjectsSupported { get; private set; }
    internal QuotaStatus? Quota { get; private set; }
    internal string QuotaSummary { get; private set; } = "";
    internal Exception? LastConnectionFailure { get; private set; }
    /// <summary>
    /// Builds the quota text shown to the user. The wording for the next release time and for
    /// progress-dependent timing changes with the fields the server reported.
    /// </summary>
    private static string DescribeQuota(QuotaStatus q)
    {
        string text = $"Server quota as of {q.AsOfUtc:u}: {q.Accepted} accepted in the rolling 24 hours, {q.Reserved} incomplete reservations; {q.Available} slots currently available.";
        text += q.PotentialNextAtUtc is { } value
            ? $" Earliest potential release: {value:u}."
            : " No next release time is reported.";
        return text + (q.ContingentOnProgress
            ? " Continued upload progress can move that time; availability is not guaranteed."
            : " Admission is decided by the server when requested.");
    }

    /// <summary>
    /// Uses the default ReportingApi factory. Passing any handler throws after the fields are set.
    /// </summary>
    internal StudioReportDelivery(HttpMessageHandler? handler = null, TimeSpan? timeout = null, string? root = null)
    {
        this.root = root!;
        spool = new ProtectedSpool(root!);
        factory = c => new ReportingApi(c);
        if (handler is not null) throw new InvalidOperationException("Use the F16 isolated HTTPS qualification composition.");
    }
    /// <summary>
    /// Lets the caller supply how the API client is built from a protocol configuration.
    /// </summary>
    internal StudioReportDelivery(Func<ReportingConfiguration, ReportingApi> factory, string root)
    {
        this.factory = factory;
        this.root = root;
        spool = new ProtectedSpool(root);
    }
    /// <summary>
    /// A configuration without a protocol throws with its own explanation. The first valid call
    /// creates the client and identity. A later call whose protocol is not equal to the first
    /// throws, so one instance never mixes configurations.
    /// </summary>
    private void Configure(ReportDeliveryConfiguration c)
    {
        if (c.Protocol is null) throw new InvalidOperationException(c.Explanation);
        if (api is null)
        {
            api = factory(c.Protocol);
            identity = new ReportingIdentity(api, root);
        }
        if (api.Configuration != c.Protocol)
            throw new InvalidOperationException("Reporting configuration changed. Reopen the reporting window.");
    }
    /// <summary>
    /// Spool discovery runs on the thread pool, so the caller's thread is not blocked by disk work.
    /// </summary>
    internal Task<IReadOnlyList<PendingReport>> PendingAsync() => Task.Run(spool.Discover);
    internal bool HasProtectedCredential(ReportDeliveryConfiguration config)
    {
        Configure(config);
        return identity!.HasProtectedCredential;
    }
    internal SupportInbox Support(ReportDeliveryConfiguration config)
    {
        // The current token is handed over as is, and it is null when no connection has succeeded.
        Configure(config); return new(api!, root, auth);
    }
    internal async Task ConnectAsync(
        ReportDeliveryConfiguration config, string? invitation, CancellationToken ct)
    {
        // Every piece of session state is reset before trying, so a failed attempt never leaves
        // flags or quota from an earlier session visible.
        Configure(config);
        auth = null;
        Quota = null;
        QuotaSummary = "Quota unavailable.";
        ClassificationSupported = SubjectsSupported = false;
        LastConnectionFailure = null;
        try
        {
            // Authentication runs on the thread pool and may use the invitation. Its result is
            // kept only if the later policy checks pass.
            auth = await Task.Run(() => identity!.AuthenticateAsync(invitation, ct, false), ct);
            var policy = await api!.Policy(auth.Token, ct);
            // The service must report the same audience and notice version as the approved
            // configuration, or the connection is refused.
            if (policy.Audience != config.Protocol!.Audience || policy.NoticeVersion != config.Protocol.NoticeVersion)
                throw new InvalidDataException("The service policy does not match the approved configuration.");
            // A failed classification query fails the whole connect. Subject support and quota
            // failures are swallowed by their helpers.
            ClassificationSupported = await api.SupportsClassification(auth.Token, ct);
            SubjectsSupported = await SupportsSubjects(ct);
            await RefreshQuotaAsync(ct);
        }
        catch (Exception exception)
        {
            // Clears the token, quota and flags on failure, then rethrows so the caller sees the
            // original exception.
            LastConnectionFailure = exception; auth = null; Quota = null;
            ClassificationSupported = SubjectsSupported = false;
            throw;
        }
    }
    private async Task<bool> SupportsSubjects(CancellationToken ct)
    {
        // Any failure other than running out of memory counts as "not supported" rather than an
        // error.
        try { return auth is not null && api is not null && await api.SupportsSubjects(auth.Token, ct); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
    }

    private async Task RefreshQuotaAsync(CancellationToken ct)
    {
        // The old quota is dropped first, so a failed refresh shows the fallback text instead of
        // stale numbers.
        Quota = null;
        QuotaSummary = "Quota unavailable. Admission remains server-authoritative.";
        if (auth is null || api is null) return;
        try { Quota = await api.Quota(auth.Token, ct); QuotaSummary = DescribeQuota(Quota); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }
    /// <summary>
    /// The candidate, its verification and the tester id are read under one spool handle, which is
    /// closed before the attachments are built.
    /// </summary>
    internal async Task<ReportSubmission> LoadAsync(Guid localId, CancellationToken ct)
    {
        ReportCandidate candidate; Guid tester;
        using (var draft = spool.Open(localId))
        {
            candidate = await draft.ReadCandidateAsync(ct);
            await draft.VerifyAsync(ct);
            tester = draft.TesterId;
        }
        var display = ReportSubmission.Display(candidate.Document);
        // Each recovered attachment reads its bytes lazily, and every read opens the spool entry
        // again, so no handle stays open between reads.
        var attachments = display.Attachments.Select(a => StudioReportAttachment.FromProtected(a,
            async (offset, count, token) =>
            {
                using var held = spool.Open(localId);
                return await held.ReadAttachmentAsync(a.Id, offset, count, token);
            })).ToArray();
        foreach (var attachment in attachments)
            await attachment.PrepareRecoveredThumbnailAsync(ct);
        // protocolBytes keeps the stored metadata byte for byte. Setting LocalId makes SubmitAsync
        // skip staging and resume this draft.
        return new ReportSubmission(
            display,
            candidate.Metadata.ToArray(),
            attachments,
            tester: tester,
            protocolBytes: true)
        { LocalId = localId };
    }
    internal async Task<ReportingOutcome> InspectAsync(
        ReportDeliveryConfiguration config, Guid localId, bool discard, CancellationToken ct)
    {
        using var draft = spool.Open(localId);
        // The discard request is recorded in the draft before any network step, so it persists
        // even if the service call fails.
        if (discard) draft.RequestDiscard();
        try
        {
            // A draft already discarded locally is answered from the spool without contacting the
            // service.
            if (draft.Status == "DiscardedLocally") return draft.DiscardNeverDispatched()!;
            if (discard)
            {
                // A discard of a draft that was never dispatched is settled locally. Otherwise the
                // service must be asked.
                var local = draft.DiscardNeverDispatched();
                if (local is not null) return local;
            }
            Configure(config);
            auth = null; Quota = null; QuotaSummary = "Quota unavailable.";
            ClassificationSupported = SubjectsSupported = false;
            LastConnectionFailure = null;
            // Authenticates again without an invitation, so only a device with a stored credential
            // can inspect or discard remotely.
            auth = await identity!.AuthenticateAsync(null, ct, false);
            var transfer = new ReportTransfer(api!);
            var result = discard ? await transfer.DiscardAsync(draft, auth, ct)
                : await transfer.InspectAsync(draft, auth, ct);
            await RefreshQuotaAsync(ct);
            try { ClassificationSupported = await api!.SupportsClassification(auth.Token, ct); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { ClassificationSupported = false; }
            SubjectsSupported = await SupportsSubjects(ct);
            return result;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            LastConnectionFailure = exception;
            return ReportTransfer.Failure(exception, discard);
        }
    }
    /// <summary>
    /// Sends one reviewed submission: stages the exact reviewed bytes in the protected spool (once), opens the
    /// server upload for its draft, uploads every attachment in chunks from the confirmed prefix, finalizes
    /// with the draft's own command and records the receipt. A resumed submission continues from the
    /// server's confirmed ranges. Any failure leaves the protected copy for explicit inspection.
    /// </summary>
    internal async Task<ReportSubmissionResult> SubmitAsync(ReportDeliveryConfiguration config, ReportSubmission submission,
        IProgress<ReportUploadProgress>? progress, CancellationToken ct)
    {
        try
        {
            Configure(config);
            // SubmitAsync needs the token set by ConnectAsync or InspectAsync.
            if (auth is not { } token)
                throw new InvalidOperationException("Connect your authorized tester device before sending.");
            var candidate = submission.Candidate;
            var total = candidate.LogicalBytes;
            // Staging happens only for a submission that has not been spooled yet. Both GUIDs are
            // parsed before comparing, so attachments match even when their ids differ only in
            // formatting.
            if (submission.LocalId is null)
            {
                progress?.Report(Progress(ReportProgressStage.Staging, total: total));
                submission.LocalId = await spool.StageAsync(config.Protocol!, token.TesterId, candidate,
                    (attachment, offset, count, cancel) => submission.Attachments
                        .Single(a => Guid.Parse(a.Manifest.Id) == Guid.Parse(attachment.AttachmentId))
                        .ReadChunkAsync(offset, count, cancel), ct);
            }
            using var draft = spool.Open(submission.LocalId.Value);
            // The spooled draft must belong to the same protocol configuration and tester as the
            // current session.
            draft.CheckBinding(config.Protocol!, token.TesterId);
            var transfer = new ReportTransfer(api!);
            progress?.Report(Progress(ReportProgressStage.Admitting, total: total));
            // The admission attempt is saved before the request goes out. If the process stops
            // mid-call, the draft still records that the server may know it.
            draft.Save(draft.State with { AdmissionAttempted = true });
            var remote = await api!.Admit(token.Token, candidate, ct);
            draft.Save(draft.State with { SessionId = remote.SessionId, ExpiresAt = remote.ExpiresAtUtc, State = remote.State, AdmissionAttempted = true });
            // Any remote state other than Receiving means the upload cannot continue, so the draft
            // is inspected and that outcome returned.
            if (remote.State != "Receiving")
                return new(await transfer.InspectAsync(draft, token, ct));
            var notice = config.Protocol!.NoticeVersion;
            var files = candidate.Document.Attachments;
            // Progress starts from what the server already holds. With 2,000 metadata bytes and
            // one attachment confirmed to 524,288, it starts at 526,288.
            var confirmedTotal = candidate.Metadata.Length + remote.Attachments.Sum(a => a.ConfirmedPrefix);
            for (var index = 0; index < files.Length; index++)
            {
                var file = files[index];
                var confirmed = remote.Attachments.Single(a => a.Manifest.AttachmentId == file.AttachmentId).ConfirmedPrefix;
                while (confirmed < file.Length)
                {
                    // The last chunk is trimmed to what remains. The cast is safe because the
                    // value never exceeds ChunkBytes.
                    var count = (int)Math.Min(ChunkBytes, file.Length - confirmed);
                    var bytes = await draft.ReadAttachmentAsync(file.AttachmentId, confirmed, count, ct);
                    var before = confirmed;
                    var sentBefore = confirmedTotal;
                    try
                    {
                        remote = await api.Chunk(token.Token, remote.SessionId, file.AttachmentId, confirmed, bytes, draft.State.MetadataHash, notice, ct,
                            written => progress?.Report(Progress(ReportProgressStage.Uploading, true, file.Name, index + 1, files.Length,
                                before, file.Length, sentBefore, total, written)));
                    }
                    finally
                    {
                        // The plaintext chunk buffer is wiped whether the upload succeeded or
                        // threw.
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
                    }
                    confirmed = remote.Attachments.Single(a => a.Manifest.AttachmentId == file.AttachmentId).ConfirmedPrefix;
                    // The server must confirm strictly more than before. Otherwise the loop would
                    // resend the same range forever.
                    if (confirmed <= before)
                        throw new InvalidDataException("The reporting service did not confirm the uploaded range.");
                    // Only the newly confirmed amount is added, so the running total never counts
                    // the server's confirmation twice.
                    confirmedTotal += confirmed - before;
                    progress?.Report(Progress(ReportProgressStage.Uploading, true, file.Name, index + 1, files.Length,
                        confirmed, file.Length, confirmedTotal, total));
                }
            }
            progress?.Report(Progress(ReportProgressStage.Finalizing, total: total, confirmedTotal: total));
            var receipt = await api.Finalize(token.Token, remote.SessionId, draft.State.FinalizeCommand, draft.State.MetadataHash, notice, ct);
            // The receipt is checked against the draft before the draft is marked accepted and
            // cleaned up.
            ReportTransfer.ValidateReceipt(receipt, draft);
            // The cleanup result is passed into both the outcome message and its presentation
            // tokens.
            var cleaned = draft.Finish("Accepted", receipt);
            await RefreshQuotaAsync(ct);
            return new(ReportingPresentation.Attach(
                new ReportingOutcome("Accepted", "The service accepted this exact report. Acceptance does not mean a person has read it."
                    + StagedReport.CleanupMessage(cleaned), receipt),
                ReportingPresentation.Join(new ReportingPresentationToken("Reporting.Outcome.Accepted"), StagedReport.CleanupPresentation(cleaned))));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            LastConnectionFailure = exception;
            return new(ReportTransfer.Failure(exception));
        }
    }

    /// <summary>
    /// Attaches a presentation key per stage. Any stage other than Staging, Admitting or Finalizing
    /// maps to the Uploading key.
    /// </summary>
    private static ReportUploadProgress Progress(string stage, bool measurable = false, string name = "", int index = 0, int count = 0,
        long fileConfirmed = 0, long fileBytes = 0, long confirmedTotal = 0, long total = 0, long request = 0)
        => ReportingPresentation.Attach(
            new ReportUploadProgress(stage, measurable, name, index, count, fileConfirmed, fileBytes, confirmedTotal, total, request),
            "Reporting.Progress." + stage switch
            {
                ReportProgressStage.Staging => "Staging",
                ReportProgressStage.Admitting => "Admitting",
                ReportProgressStage.Finalizing => "Finalizing",
                _ => "Uploading",
            });

    /// <summary>
    /// Removes the content of an expired draft, judged against the current UTC time.
    /// </summary>
    internal void RemoveExpiredBytes(Guid localId)
    { using var draft = spool.Open(localId); draft.RemoveExpiredContentExplicitly(DateTimeOffset.UtcNow); }
    public void Dispose() => api?.Dispose();
}

/// <summary>The outcome of one send, as the service and the protected copy last confirmed it.</summary>
internal sealed record ReportSubmissionResult(ReportingOutcome Outcome);
