/*
 * Immutable records describing support reports: a ticket with its status and unread flags, a page
 * of tickets with an optional Next string, attachment metadata, a report pairing a ticket with its
 * text and attachments, and single messages.
 */
using System;

namespace NorreVio.Reporting.Contracts
{
    /// <summary>
    /// Parameters after ContentState have defaults, so callers may omit the resolution and closure
    /// fields, which become null, and the unread counters, which become zero and false.
    /// </summary>
    public sealed record SupportTicket(
        Guid ReportId,
        string Reference,
        DateTime ReceivedUtc,
        string? Subject,
        ReportClassification Classification,
        string Status,
        string Revision,
        bool CanReply,
        bool Unread,
        string? LatestMessage,
        string ContentState,
        DateTime? ResolvedAt = null,
        DateTime? CloseDueAt = null,
        DateTime? ClosedAt = null,
        string? ClosedReason = null,
        int UnreadMessages = 0,
        bool UnreadStatus = false);

    public sealed record SupportTicketPage(
        SupportTicket[] Items,
        string? Next);

    public sealed record SupportAttachment(
        string Name,
        string Kind,
        long Bytes,
        bool Available);

    public sealed record SupportReport(
        SupportTicket Ticket,
        string? Description,
        string? Reproduction,
        SupportAttachment[] Attachments);

    /// <summary>
    /// Unread defaults to false when not given.
    /// </summary>
    public sealed record SupportMessage(
        Guid Id,
        long Sequence,
        string AuthorRole,
        string? Body,
        DateTime PublishedUtc,
        bool Unread = false);
}
