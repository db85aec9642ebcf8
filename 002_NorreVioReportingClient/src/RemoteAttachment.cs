/*
 * Immutable records pairing an attachment manifest with a confirmed prefix length and hashed byte
 * ranges, each tied to an object identifier.
 */
namespace NorreVio.Reporting.Client;

public sealed record RemoteAttachment(
    ReportAttachment Manifest,
    long ConfirmedPrefix,
    ConfirmedRange[] Ranges);

public sealed record ConfirmedRange(
    long Offset,
    int Length,
    string Sha256,
    Guid ObjectId,
    DateTimeOffset AdoptedAtUtc);
