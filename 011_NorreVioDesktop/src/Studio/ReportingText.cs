/*
 * Turns reporting values into localized messages, or plain text where no key applies, for the
 * application localizer. Display asks ReportingPresentation for a token and renders it; when none
 * is found it counts the miss and keeps the canonical text. Rendering recurses through token
 * arguments, so nested tokens become nested messages. The remaining helpers map quota figures,
 * attachment kinds, reason catalogue entries, public state names and ticket subjects to fixed
 * keys.
 */
using System.Diagnostics;
using System.Windows;
using NorreVio.Localization;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Projects reporting values into localized messages for the application
/// localizer.
/// </summary>
internal static class ReportingText
{
    /// <summary>
    /// Updated with Interlocked so concurrent Display calls count each miss exactly once.
    /// </summary>
    private static long missingPresentationCount;
    internal static long MissingPresentationCount => Interlocked.Read(ref missingPresentationCount);

    /// <summary>
    /// Returns a LocalizedMessage or Joined when a presentation token exists, otherwise the
    /// canonical string unchanged.
    /// </summary>
    internal static object Display(object source, string canonical)
    {
        var token = ReportingPresentation.For(source);
        if (token is not null) return Render(token);
        // Only the first miss in the process, when the count goes from 0 to 1, writes a trace
        // warning; later misses only raise the count.
        if (Interlocked.Increment(ref missingPresentationCount) == 1)
        {
            Trace.TraceWarning(
                "L10N:reporting-presentation-missing; " +
                "canonical display retained. Inspect producer coverage.");
        }
        return canonical;
    }

    /// <summary>
    /// Nested presentation tokens inside an argument list are rendered recursively; any other
    /// argument passes through as-is.
    /// </summary>
    private static object Argument(object value)
        => value is ReportingPresentationToken token ? Render(token) : value;

    /// <summary>
    /// An empty key means there is no message template, so the rendered arguments are kept as a
    /// Joined concatenation instead of a keyed message.
    /// </summary>
    private static object Render(ReportingPresentationToken token)
        => token.Key.Length == 0
            ? new Joined(token.Arguments.Select(Argument).ToArray())
            : new LocalizedMessage(
                token.Key,
                token.Arguments.Select(Argument).ToArray());

    internal static object Outcome(ReportingOutcome outcome)
        => Display(outcome, outcome.Message);

    /// <summary>
    /// A null quota yields a single unavailable message; otherwise both timestamps are converted to
    /// local time, and the release and admission wording are passed as nested messages the template
    /// can place.
    /// </summary>
    internal static object Quota(QuotaStatus? quota) => quota is null
        ? new LocalizedMessage("Reporting.Quota.Unavailable")
        : new LocalizedMessage(
            "Reporting.Quota.Detail",
            quota.AsOfUtc.ToLocalTime(),
            quota.Accepted,
            quota.Reserved,
            quota.Available,
            quota.PotentialNextAtUtc is { } release
                ? new LocalizedMessage(
                    "Reporting.Quota.Release",
                    release.ToLocalTime())
                : new LocalizedMessage("Reporting.Quota.NoRelease"),
            new LocalizedMessage(
                quota.ContingentOnProgress
                    ? "Reporting.Quota.Contingent"
                    : "Reporting.Quota.Admission"));

    /// <summary>
    /// Only the three known kinds get keys; any other value is returned as the raw string.
    /// </summary>
    internal static object AttachmentKind(string value) => value switch
    {
        "screenshot" => new LocalizedMessage("Reporting.Attachment.Screenshot"),
        "audio" => new LocalizedMessage("Reporting.Attachment.Audio"),
        "cvo" => new LocalizedMessage("Reporting.Attachment.Cvo"),
        _ => value,
    };

    /// <summary>
    /// Maps the persisted reason catalogue to a presentation key.
    /// </summary>
    internal static LocalizedMessage Category(ReportClassification classification)
    {
        // No catalogue match falls back to the generic report key; a match such as id "a-b" yields
        // "Reporting.Reason.a_b".
        var reason = ReportCatalog.Find(classification);
        return reason is null
            ? new LocalizedMessage("Reporting.Report")
            : new LocalizedMessage("Reporting.Reason." +
                reason.Id.Replace('-', '_'));
    }

    /// <summary>
    /// Maps the public state name to a presentation key; unknown states map
    /// to the unavailable key.
    /// </summary>
    internal static LocalizedMessage PublicState(string state) => new(state switch
    {
        "Received" => "Reporting.State.Received",
        "UnderReview" => "Reporting.State.UnderReview",
        "WaitingForReply" => "Reporting.State.WaitingForReply",
        "Resolved" => "Reporting.State.Resolved",
        "Closed" => "Reporting.State.Closed",
        _ => "Reporting.State.Unavailable",
    });

    /// <summary>
    /// The cast to object? lets a present subject string and the fallback message share one type
    /// for the ?? operator; the fallback combines the category message with the local receipt time.
    /// </summary>
    internal static object Subject(SupportTicket ticket)
        => (object?)ticket.Subject ?? new LocalizedMessage(
            "Reporting.Subject.Fallback",
            Category(ticket.Classification),
            ticket.ReceivedUtc.ToLocalTime());

    /// <summary>
    /// Keeps joined parts as separate localizer arguments; ToString
    /// concatenates their text.
    /// </summary>
    private sealed record Joined(object[] Parts)
    {
        /// <summary>
        /// Null parts become empty text, because string.Concat treats null entries as empty.
        /// </summary>
        public override string ToString()
            => string.Concat(Parts.Select(part => part?.ToString()));
    }
}
