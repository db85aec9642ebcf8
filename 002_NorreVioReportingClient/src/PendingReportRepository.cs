/*
 * Declares records for a staged attachment's id, length and hash, and for a locally held pending
 * report's state flags, optional receipt and metadata.
 */
using System.Text.Json;
using NorreVio.Reporting.Contracts;
using Microsoft.Win32.SafeHandles;

namespace NorreVio.Reporting.Client;

public sealed record StagedAttachment(string Id, long Length, string Sha256);

public sealed record PendingReport(Guid LocalId, string State,
    bool ContentAvailable, bool DiscardRequested, bool RecoveryRequired,
    AcceptanceReceipt? Receipt = null, string? ClientDraftId = null,
    DateTimeOffset? ExpiresAt = null, string? Binding = null,
    Guid? TesterId = null);
