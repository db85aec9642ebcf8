/*
 * Reconciles a locally staged report with the reporting service's record of it, and turns each
 * result into a ReportingOutcome with a presentation key attached. InspectAsync and DiscardAsync
 * both check the draft's binding, look up the server status by client draft id, check it with
 * Validate, store its session fields with Remember, and let Resolve finish the terminal states
 * Accepted, Cancelled and Expired. DiscardAsync also sends the discard command when the session is
 * still open. Validate always runs before Remember, so a mismatched server status throws before it
 * can be stored. Failure maps exceptions from these calls to user-facing outcomes.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Reporting.Client;

public sealed record ReportingOutcome(string State, string Message, AcceptanceReceipt? Receipt = null)
{
    /// <summary>
    /// Both conditions are needed: an outcome whose state is "Accepted" but has no receipt reports
    /// false.
    /// </summary>
    public bool Accepted => State == "Accepted" && Receipt is not null;
}

public sealed record ReviewedConsent(Guid LocalId, Guid TesterId, string ConfigurationBinding, string MetadataHash);

public sealed class ReportTransfer(ReportingApi api)
{
    internal Action<string>? Checkpoint;
    /// <summary>
    /// Every outcome built here has a null Receipt; the key and arguments go to
    /// ReportingPresentation while the canonical English text stays on the record.
    /// </summary>
    private static ReportingOutcome Outcome(string key, string state, string canonical, params object[] arguments)
        => ReportingPresentation.Attach(new ReportingOutcome(state, canonical), key, arguments);

    public async Task<ReportingOutcome> InspectAsync(StagedReport draft, AccessToken auth, CancellationToken ct)
    {
        // The binding is checked against the current configuration and tester before any network
        // call.
        draft.CheckBinding(api.Configuration, auth.TesterId);
        // A draft already discarded locally returns its discard outcome without contacting the
        // service.
        if (draft.Status == "DiscardedLocally") return draft.DiscardNeverDispatched()!;
        UploadStatus remote;
        // The lookup uses the client draft id rather than the session id, so it works even before
        // any session id has been stored.
        try { remote = await api.ByDraft(auth.Token, draft.State.ClientDraftId, ct).ConfigureAwait(false); }
        catch (ReportingApiException error) when (error.Status == 404)
        {
            // A 404 for a draft that already stored a session id means the server no longer
            // reports a session it once did, so this is treated as recovery rather than as a fresh
            // start.
            if (draft.State.SessionId.HasValue)
                return Outcome("Reporting.Outcome.KnownSessionUnavailable", "RecoveryRequired",
                    "The known server session is unavailable. Keep this report for owner-assisted recovery.");
            // With no stored session, the 404 means no admission is confirmed, and the state is
            // "Ready"; the message then depends only on whether local content is still available.
            return Outcome(draft.ContentAvailable ? "Reporting.Outcome.NoAdmission" : "Reporting.Outcome.NoAdmissionNoContent", "Ready",
                draft.ContentAvailable ? "No server admission is currently confirmed. Review this protected report before choosing Resume."
                    : "No server admission is confirmed and local content is unavailable. Discard can be requested.");
        }
        Validate(remote, draft);
        Remember(remote, draft);
        // Resolve returns null for non-terminal states, and those fall through to the status
        // message below.
        var completed = await Resolve(remote, draft, auth, ct).ConfigureAwait(false);
        // Messages are chosen in priority order: pending reconciliation, then service recovery,
        // then content availability. For example, a "Receiving" status with no pending
        // reconciliation and content present gives ReviewOriginal with state "Receiving".
        return completed ?? Outcome(
            remote.ReconciliationPending ? "Reporting.Outcome.ReconciliationPending" : remote.State == "RecoveryRequired" ? "Reporting.Outcome.ServiceRecovery" : draft.ContentAvailable ? "Reporting.Outcome.ReviewOriginal" : "Reporting.Outcome.NoLocalContent",
            remote.State,
            remote.ReconciliationPending ? "The server deadline has passed; expiration is awaiting server reconciliation. No quota release is confirmed."
                : remote.State == "RecoveryRequired" ? "The service requires recovery. Keep this report or choose Discard; uploading cannot repair server evidence automatically."
                : draft.ContentAvailable ? "Review the original protected content, then explicitly consent to Resume."
                : "Resume is unavailable because the local protected content is missing. You can inspect status or request Discard.");
    }

    public async Task<ReportingOutcome> DiscardAsync(StagedReport draft, AccessToken auth, CancellationToken ct)
    {
        draft.CheckBinding(api.Configuration, auth.TesterId);
        // The discard request is recorded before any network call, so the local intent persists
        // even if the lookup below fails.
        draft.RequestDiscard();
        // A non-null result ends the discard here, without contacting the service.
        var neverAdmitted = draft.DiscardNeverDispatched();
        if (neverAdmitted is not null) return neverAdmitted;
        UploadStatus remote;
        try
        {
            remote = await api.ByDraft(auth.Token, draft.State.ClientDraftId, ct).ConfigureAwait(false);
        }
        catch (ReportingApiException error) when (error.Status == 404)
        {
            // A 404 is not treated as confirmation, so the state stays DiscardPending.
            return Outcome("Reporting.Outcome.DiscardRecorded", "DiscardPending",
                "Discard is recorded locally. The service has not confirmed cancellation or quota release. Inspect again when available.");
        }
        Validate(remote, draft);
        Remember(remote, draft);
        // If the session has already ended, for example in acceptance, that outcome is returned
        // and no discard command is sent.
        var resolved = await Resolve(remote, draft, auth, ct).ConfigureAwait(false);
        if (resolved is not null) return resolved;

        // The discard targets the session id from the status just validated and carries the
        // command stored in the draft. The reply then goes through the same validate, remember and
        // resolve steps as the lookup.
        remote = await api.Discard(auth.Token, remote.SessionId, draft.State.DiscardCommand, ct).ConfigureAwait(false);
        Validate(remote, draft);
        Remember(remote, draft);
        var completed = await Resolve(remote, draft, auth, ct).ConfigureAwait(false);
        // A reply that is still non-terminal leaves the discard pending rather than reporting it
        // as failed.
        return completed ?? Outcome("Reporting.Outcome.DiscardUnconfirmed", "DiscardPending", "The server has not confirmed Discard. The local request remains pending.");
    }

    private async Task<ReportingOutcome?> Resolve(UploadStatus remote, StagedReport draft, AccessToken auth, CancellationToken ct)
    {
        // The receipt embedded in the status is validated, then fetched again by ReportId and
        // validated a second time. The two encodings must match byte for byte, so Accept only runs
        // with a receipt that both sources agree on.
        if (remote.State == "Accepted")
        {
            if (remote.Receipt is null) throw new InvalidDataException("Accepted status is missing its receipt.");
            ValidateReceipt(remote.Receipt, draft);
            var confirmed = await api.Receipt(auth.Token, remote.Receipt.ReportId, ct).ConfigureAwait(false);
            ValidateReceipt(confirmed, draft);
            if (!Wire.Encode(confirmed).SequenceEqual(Wire.Encode(remote.Receipt)))
                throw new InvalidDataException("The immutable acceptance receipt changed.");
            return Accept(draft, confirmed);
        }
        // For Cancelled and Expired, Finish records the terminal state, and its result picks which
        // cleanup text and presentation get appended.
        if (remote.State is "Cancelled" or "Expired")
        {
            var cleanupStarted = draft.Finish(remote.State);
            var presentation = new ReportingPresentationToken(remote.State == "Expired" ? "Reporting.Outcome.Expired" : "Reporting.Outcome.Cancelled");
            return ReportingPresentation.Attach(new ReportingOutcome(remote.State,
                (remote.State == "Expired" ? "The server confirms this incomplete report expired." : "The server confirms Discard and reservation release.")
                    + StagedReport.CleanupMessage(cleanupStarted),
                null), ReportingPresentation.Join(presentation, StagedReport.CleanupPresentation(cleanupStarted)));
        }
        // Receiving, Finalizing and RecoveryRequired reach this line and yield null.
        return null;
    }

    private static ReportingOutcome Accept(StagedReport draft, AcceptanceReceipt receipt)
    {
        // Read before Finish runs, so the flag reflects the draft as it stood when the acceptance
        // was seen.
        var discardRequested = draft.DiscardRequested;
        var cleanupStarted = draft.Finish("Accepted", receipt);
        var result = new ReportingOutcome("Accepted", "The service accepted this exact report. Acceptance does not mean a person has read it."
            + StagedReport.CleanupMessage(cleanupStarted)
            + (discardRequested ? " Acceptance completed before Discard; Discard cannot withdraw an accepted report. Contact the owner for any later disposition." : ""), receipt);
        return ReportingPresentation.Attach(result, ReportingPresentation.Join(new ReportingPresentationToken("Reporting.Outcome.Accepted"),
            StagedReport.CleanupPresentation(cleanupStarted), discardRequested ? new ReportingPresentationToken("Reporting.Outcome.AcceptedBeforeDiscard") : ""));
    }

    /// <summary>
    /// Overwrites the stored session id, expiry and state, and marks admission as attempted;
    /// callers invoke it only after Validate has passed.
    /// </summary>
    private static void Remember(UploadStatus status, StagedReport draft)
        => draft.Save(draft.State with { SessionId = status.SessionId, ExpiresAt = status.ExpiresAtUtc, State = status.State, AdmissionAttempted = true });

    private void Validate(UploadStatus remote, StagedReport draft)
    {
        var state = draft.State;
        // Any non-empty session id is accepted while none is stored, and Remember then stores it;
        // after that, the id must match exactly. Every size, hash, notice version and audience
        // must equal the stored or configured value, and only the six listed states are allowed.
        if (remote.SessionId == Guid.Empty || (state.SessionId.HasValue && remote.SessionId != state.SessionId.Value)
            || remote.TesterId != state.TesterId || remote.ClientDraftId.ToString("D") != state.ClientDraftId
            || remote.MetadataSha256 != state.MetadataHash
            || remote.AttachmentManifestSha256 != state.ManifestHash || remote.LogicalBytes != state.LogicalBytes
            || remote.ConfirmedMetadataBytes != state.MetadataLength
            || remote.NoticeVersion != api.Configuration.NoticeVersion
            || remote.Audience != api.Configuration.Audience || remote.Attachments.Length != state.Attachments.Length
            || remote.State is not ("Receiving" or "Finalizing" or "RecoveryRequired" or "Accepted" or "Cancelled" or "Expired"))
            throw new InvalidDataException("The reporting service returned a different candidate identity.");
        // Attachments are compared by position, so their order matters; the length check above
        // makes the indexing into remote.Attachments safe.
        for (var i = 0; i < state.Attachments.Length; i++)
        {
            var expected = state.Attachments[i];
            var actual = remote.Attachments[i];
            if (actual.Manifest.AttachmentId != expected.Id || actual.Manifest.Length != expected.Length
                || actual.Manifest.Sha256 != expected.Sha256 || actual.ConfirmedPrefix < 0
                || actual.ConfirmedPrefix > expected.Length)
                throw new InvalidDataException("The server attachment identity or confirmed progress is inconsistent.");
            // Ranges must run contiguously from offset zero, and each must be at most 1,048,576
            // bytes. For example, lengths 1,048,576 and 500 need offsets 0 and 1,048,576, and they
            // sum to a prefix of 1,049,076.
            long expectedOffset = 0;
            foreach (var range in actual.Ranges)
            {
                if (range.Offset != expectedOffset || range.Length <= 0 || range.Length > 1_048_576
                    || !Wire.IsHash(range.Sha256) || range.ObjectId == Guid.Empty)
                    throw new InvalidDataException("The server confirmed ranges are inconsistent.");
                // The checked addition throws OverflowException instead of wrapping.
                expectedOffset = checked(expectedOffset + range.Length);
            }
            // The summed range lengths must equal ConfirmedPrefix, which was already bounded to
            // between zero and the attachment length.
            if (expectedOffset != actual.ConfirmedPrefix)
                throw new InvalidDataException("The server confirmed prefix is inconsistent.");
        }
    }

    internal static void ValidateReceipt(AcceptanceReceipt r, StagedReport draft)
    {
        var state = draft.State;
        // Requires the fixed schema and policy strings, non-empty receipt and report ids, identity
        // fields equal to the stored state, an initial analysis state of Pending and a non-default
        // acceptance time. The attachments are rebuilt as StagedAttachment values and compared in
        // order with SequenceEqual.
        if (r.Schema != "norrevio.f16.receipt/1" || r.ReceiptId == Guid.Empty || r.ReportId == Guid.Empty
            || r.SessionId != state.SessionId || r.ClientDraftId != state.ClientDraftId
            || r.TesterId != state.TesterId || r.MetadataSha256 != state.MetadataHash
            || r.AttachmentManifestSha256 != state.ManifestHash || r.LogicalBytes != state.LogicalBytes
            || r.PolicyVersion != "f16-s1-1" || r.InitialAnalysisState != "Pending"
            || r.AcceptedAtUtc == default
            || !r.Attachments.Select(a => new StagedAttachment(a.AttachmentId, a.Length, a.Sha256)).SequenceEqual(state.Attachments))
            throw new InvalidDataException("The acceptance receipt does not match the exact reviewed report. Acceptance remains unconfirmed.");
    }

    /// <summary>
    /// Checks run in order and the first match wins. Error codes are tested regardless of HTTP
    /// status, so a 401 or 403 carrying a known code maps by its code and not to
    /// AuthenticationRequired.
    /// </summary>
    public static ReportingOutcome Failure(Exception error, bool discard = false)
    {
        if (error is ReportingApiException response)
        {
            // When discarding, invalid_report skips this case and falls through to the later
            // checks.
            if (!discard && response.Status == 400 && response.Code == "invalid_report")
                return Outcome("Reporting.Outcome.ReportRejected", "ReportRejected",
                    "The reporting service rejected this request because the report could not be validated. Your protected original is unchanged. Inspect it before choosing Resume again; any earlier server work still needs reconciliation.");
            if (response.Code == "subject_already_reported")
                return Outcome("Reporting.Outcome.SubjectAlreadyReported", "ReportRejected",
                    "You already reported this Profile. Use Report Profile again to add new information to that report, then discard this copy.");
            if (response.Code == "subject_report_in_progress")
                return Outcome("Reporting.Outcome.SubjectInProgress", "ReportRejected",
                    "Another report about this Profile is still being sent. Finish or discard it in Interrupted reports, then discard this copy.");
            if (response.Code is "subject_not_found" or "subject_own_item")
                return Outcome("Reporting.Outcome.SubjectInvalid", "ReportRejected",
                    "This Profile cannot be reported: it is your own publication or it is not known to Community. Discard this copy.");
            if (response.Code == "subject_sounds_not_heard")
                return Outcome("Reporting.Outcome.SubjectSoundsNotHeard", "ReportRejected",
                    "To report the sounds of this Profile, preview or download it first. Discard this copy and report it again.");
            if (response.Code == "subject_area_reason")
                return Outcome("Reporting.Outcome.SubjectAreaReason", "ReportRejected",
                    "Broken Sound and Too Loud can be reported only for the sounds. Discard this copy and report it again.");
            if (response.Code == "report_quota_unavailable")
                return Outcome("Reporting.Outcome.QuotaRefused", "QuotaRefused",
                    "Your shared tester quota is unavailable: accepted reports and incomplete reservations together allow three reports in a rolling 24-hour window. Inspect or discard pending reports, or try again later.");
            if (response.Code is "capacity_unavailable" or "descriptor_capacity_unavailable" or "verification_capacity_unavailable" or "working_memory_unavailable")
                return Outcome("Reporting.Outcome.CapacityRefused", "CapacityRefused",
                    "The reporting service temporarily lacks capacity. This is separate from your tester quota. Retry only when you choose.");
            if (response.Status is 401 or 403)
                return Outcome("Reporting.Outcome.AuthenticationRequired", "AuthenticationRequired",
                    "This device cannot currently authenticate. Its credential may have expired or been revoked. Reconnect explicitly; contact the owner if access remains denied. The original tester quota is unchanged.");
            if (response.Code is "finalization_pending" or "operation_in_progress")
                return Outcome("Reporting.Outcome.Finalizing", "Finalizing",
                    "Server verification is pending. No acceptance receipt is confirmed. Inspect the original report again.");
        }
        // Verification failures are tested only after the API cases, and they lead to
        // RecoveryRequired with Resume unavailable.
        if (error is InvalidDataException or System.Security.Cryptography.CryptographicException)
            return Outcome("Reporting.Outcome.DataUnverified", "RecoveryRequired",
                "Reporting data could not be verified. Resume is unavailable; preserve this report for reconciliation or choose Discard.");
        if (error is UnauthorizedAccessException or IOException)
            return Outcome("Reporting.Outcome.StorageUnavailable", "RecoveryRequired",
                "Protected reporting storage is unavailable. Check available disk space and access. No local data was intentionally discarded.");
        // Anything unmatched gives DiscardPending when discarding and OutcomeUnknown otherwise.
        return Outcome(discard ? "Reporting.Outcome.FailureDiscard" : "Reporting.Outcome.FailureUnknown", discard ? "DiscardPending" : "OutcomeUnknown",
            discard ? "Discard is pending. Server cancellation and quota release are not confirmed. Reconcile when connected."
                : "The report outcome is unknown. Work already received may finish. The protected copy remains available for explicit inspection and Resume; NorreVio will not retry automatically.");
    }
}
