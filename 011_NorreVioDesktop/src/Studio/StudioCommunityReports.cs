/*
 * Keeps a per-item record of Community reports in one JSON file under a storage root, keyed by
 * item id. Open resolves the root and loads the file. Parse enforces a size bound, a schema string
 * and the shape of each row; any format error yields an empty record, while an I/O or access error
 * also marks the store unreadable. Lookups read the in-memory dictionary under one lock. Every
 * record or forget call ends in Save under that same lock, which writes a full copy to a temporary
 * file, moves it over the file, and only then swaps the snapshot.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Remembers the Community reports this tester filed, so a successful report
/// needs no file dialog and a reference is found again after the transport
/// becomes available.
///
/// Every failure degrades exactly as if no record existed: the queue remains
/// the source of truth, and a report that cannot be recorded exists precisely
/// as it did before this — an ordinary, resendable draft.
/// </summary>
internal sealed record CommunityReportSubject(
    Guid ItemId,
    int Version,
    string Title,
    string Author)
{
    public bool SoundsReportable { get; init; }
}

/// <summary>One row of the record. Immutable; the store replaces the row
/// rather than mutating it, carries changes over with <c>with</c>, and
/// discards the whole new snapshot on a failed write.</summary>
internal sealed record CommunityReportEntry(
    Guid ItemId,
    int Version,
    string Title,
    string Author,
    Guid? Tester,
    Guid ClientDraftId,
    Guid? ReportId,
    string Reference,
    DateTimeOffset RecordedUtc,
    string? ReasonId = null);

internal sealed class StudioCommunityReports
{
    internal const string FileName = "community-reports.json";
    /// <summary>
    /// 4096 * 1024 = 4,194,304 bytes; Parse rejects a larger file before any JSON is read.
    /// </summary>
    internal const int MaximumDocumentBytes = 4096 * 1024;
    internal const string Schema = "norrevio.community.reports/1";

    /// <summary>
    /// Guards entries and readable, and serializes saves so two copy-and-replace writes cannot
    /// interleave.
    /// </summary>
    private readonly object gate = new();
    private readonly string path;
    private Dictionary<Guid, CommunityReportEntry> entries = [];
    /// <summary>
    /// Set false only by an I/O or access failure in Load. A malformed file leaves it true, so the
    /// next Save overwrites that file with just the new row.
    /// </summary>
    private bool readable = true;

    private StudioCommunityReports(string root)
    {
        path = Path.Combine(root, FileName);
    }

    internal string FilePath => path;

    internal static StudioCommunityReports Open(string? root = null)
    {
        // A null root falls back to ReportingStorage.DefaultRoot; the full path fixes FilePath and
        // the temporary file to an absolute directory.
        var store = new StudioCommunityReports(Path.GetFullPath(
            root ?? NorreVio.Reporting.Client.ReportingStorage.DefaultRoot));
        store.Load();
        return store;
    }

    private void Load()
    {
        try
        {
            // Reset first so a retry from Save can clear an earlier failure.
            readable = true;
            entries = File.Exists(path)
                ? Parse(File.ReadAllBytes(path))
                : [];
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException)
        {
            entries = [];
            readable = false;
        }
        catch (Exception exception) when (exception is
            JsonException or InvalidDataException or FormatException
            or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            // All rows are dropped but the store stays writable, so one bad field discards the
            // whole remembered record.
            entries = [];
        }
    }

    private static Dictionary<Guid, CommunityReportEntry> Parse(byte[] bytes)
    {
        if (bytes.Length > MaximumDocumentBytes)
            throw new InvalidDataException("The Community report record exceeds its bound.");
        // The expected document is only three objects deep (root, items, row); MaxDepth 8 rejects
        // deeper nesting with a JsonException.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        if (root.GetProperty("schema").GetString() != Schema)
            throw new InvalidDataException("Unsupported Community report record.");
        var parsed = new Dictionary<Guid, CommunityReportEntry>();
        // If items is missing or not an object, GetProperty or EnumerateObject throws, and Load
        // treats the file as empty.
        foreach (var row in root.GetProperty("items").EnumerateObject())
        {
            var e = row.Value;
            // A key that is not a hyphenated "D" GUID throws FormatException and rejects the whole
            // file, not only this row.
            var item = Guid.ParseExact(row.Name, "D");
            var version = e.GetProperty("version").GetInt32();
            if (version < 1) throw new InvalidDataException("Invalid Community report entry.");
            // If a key repeats, the last row wins. A missing title becomes "", and title and
            // author are cut to 200 characters. A missing clientDraftId or recordedUtc throws and
            // rejects the file; the other ids are optional.
            parsed[item] = new CommunityReportEntry(item, version,
                Bounded(Text(e, "title")) ?? "",
                Bounded(Text(e, "author")),
                Id(e, "tester"),
                Id(e, "clientDraftId") ?? throw new InvalidDataException("Invalid Community report entry."),
                Id(e, "reportId"),
                Text(e, "reference"),
                DateTimeOffset.Parse(Text(e, "recordedUtc"),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                Text(e, "reasonId"));
        }
        return parsed;

        // Absent or non-string values give null, but a string that is not a "D" GUID throws.
        static Guid? Id(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? Guid.ParseExact(v.GetString()!, "D") : null;
    }

    /// <summary>
    /// A 250-character title keeps its first 200 characters; null passes through unchanged.
    /// </summary>
    private static string? Bounded(string? text) =>
        text is null || text.Length <= 200 ? text : text[..200];

    /// <summary>
    /// The remembered entry for an item, unless it was recorded for another
    /// tester.
    /// </summary>
    internal CommunityReportEntry? Find(Guid item, Guid? tester = null)
    {
        // A null tester skips the check, and a row stored without a tester matches any tester;
        // only a row with a different tester is hidden.
        lock (gate)
            return entries.GetValueOrDefault(item) is { } entry
                && (!tester.HasValue || entry.Tester is null || entry.Tester == tester)
                    ? entry : null;
    }

    /// <summary>
    /// The entry for one filed bundle, found by the id the bundle itself
    /// carries.
    /// </summary>
    internal CommunityReportEntry? FindByDraft(Guid draft)
    {
        // Linear scan of all rows; the first match in dictionary order is returned.
        lock (gate)
            return entries.Values.FirstOrDefault(e => e.ClientDraftId == draft);
    }

    internal CommunityReportEntry? FindByReport(Guid report)
    {
        lock (gate)
            return entries.Values.FirstOrDefault(e => e.ReportId == report);
    }

    internal void RecordDraft(CommunityReportSubject subject, Guid tester, Guid draft,
        string? reasonId = null)
    {
        // The previous row is ignored, so a new draft replaces it wholesale and clears any
        // ReportId and Reference.
        Update(subject.ItemId, _ => new CommunityReportEntry(
            subject.ItemId, subject.Version, Bounded(subject.Title) ?? "", Bounded(subject.Author),
            tester, draft, null, null, DateTimeOffset.UtcNow, reasonId));
    }

    internal void RecordAccepted(Guid draft, Guid report)
    {
        lock (gate)
        {
            // An unknown draft is ignored. Otherwise title, version, tester and reason carry over,
            // and the reference is derived from the report id.
            var entry = entries.Values.FirstOrDefault(e => e.ClientDraftId == draft);
            if (entry is null) return;
            Save(entry.ItemId, entry with
            {
                ReportId = report,
                Reference = CommunityReference(report),
                RecordedUtc = DateTimeOffset.UtcNow,
            });
        }
    }

    internal CommunityReportEntry RecordReported(CommunityReportSubject subject,
        Guid report, string reference, Guid? draft = null, Guid? tester = null,
        string? reasonId = null)
    {
        // Without a draft the row carries Guid.Empty as its draft id, and a null reference is
        // derived from the report id.
        var entry = new CommunityReportEntry(subject.ItemId, subject.Version,
            Bounded(subject.Title) ?? "", Bounded(subject.Author),
            tester, draft ?? Guid.Empty, report, reference ?? CommunityReference(report),
            DateTimeOffset.UtcNow, reasonId);
        // Save may fail silently, so the returned entry can exist only in the caller's hands.
        lock (gate) Save(subject.ItemId, entry);
        return entry;
    }

    internal void RecordReason(Guid item, string reasonId)
    {
        lock (gate)
            if (entries.GetValueOrDefault(item) is { } entry)
                Save(item, entry with { ReasonId = reasonId });
    }

    internal void Forget(Guid item)
    {
        lock (gate)
            if (entries.ContainsKey(item)) Save(item, null);
    }

    /// <summary>
    /// For 3f2504e0-4f89-11d3-9a0c-0305e82c3301 the "N" form begins 3f2504e0, giving
    /// "RPT-3F2504E0"; only the first eight hex digits are kept.
    /// </summary>
    internal static string CommunityReference(Guid report) =>
        "RPT-" + report.ToString("N")[..8].ToUpperInvariant();

    /// <summary>
    /// The change function receives the current row, or null if there is none.
    /// </summary>
    private void Update(Guid item, Func<CommunityReportEntry?, CommunityReportEntry> change)
    {
        lock (gate) Save(item, change(entries.GetValueOrDefault(item)));
    }

    /// <summary>
    /// A failed write leaves the previous committed state in place. The
    /// in-memory snapshot changes only after the replacement has been
    /// committed and flushed.
    /// </summary>
    private void Save(Guid item, CommunityReportEntry? entry)
    {
        // An unreadable store gets one fresh read; if it stays unreadable the change is dropped
        // and memory is left as it was.
        if (!readable) Load();
        if (!readable) return;

        // The change is applied to a copy so a failed write leaves entries untouched.
        var next = new Dictionary<Guid, CommunityReportEntry>(entries);
        if (entry is null) next.Remove(item);
        else next[item] = entry;

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique name beside the target keeps the later move within one directory, and CreateNew
        // refuses to reuse an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    writer.WriteString("schema", Schema);
                    writer.WriteStartObject("items");
                    // Sorting by item id keeps the file's row order the same for the same content.
                    foreach (var (key, value) in next.OrderBy(p => p.Key))
                    {
                        writer.WriteStartObject(key.ToString("D"));
                        writer.WriteNumber("version", value.Version);
                        writer.WriteString("title", value.Title);
                        if (value.Author is { } author)
                            writer.WriteString("author", author);
                        if (value.Tester is { } tester)
                            writer.WriteString("tester", tester.ToString("D"));
                        writer.WriteString("clientDraftId", value.ClientDraftId.ToString("D"));
                        if (value.ReportId is { } report)
                            writer.WriteString("reportId", report.ToString("D"));
                        if (value.Reference is { } reference)
                            writer.WriteString("reference", reference);
                        if (value.ReasonId is { } reasonId)
                            writer.WriteString("reasonId", reasonId);
                        // The round-trip "O" UTC text is what Parse reads back with
                        // AssumeUniversal.
                        writer.WriteString("recordedUtc", value.RecordedUtc.UtcDateTime
                            .ToString("O", CultureInfo.InvariantCulture));
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                    writer.Flush();
                    // Flushing to disk before the move ensures the file that replaces the record
                    // is complete.
                    stream.Flush(true);
                }
            }
            // Overwrites the existing record; the snapshot is swapped only after the move
            // succeeds, so a throw above keeps the old state.
            File.Move(temporary, path, true);
            entries = next;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The queue already holds the draft; only this bookkeeping is lost.
        }
        finally
        {
            // After a success the temporary file has been moved and no longer exists; after a
            // failure any leftover is removed, and a delete error is ignored.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Null for an absent or non-string value, so Parse treats a number where text is expected as
    /// missing.
    /// </summary>
    internal static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
