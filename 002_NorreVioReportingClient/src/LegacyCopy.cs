/*
 * Copies a legacy reporting store into the current store once, under an exclusive lock file, and
 * records the outcome in a marker file whose presence makes later calls return that earlier
 * result. CopyLegacy takes the lock and checks the marker, and otherwise runs Copy. Copy brings
 * over the identity file, then each GUID-named draft directory, then the support drafts for
 * receipts found in the copied drafts, changing stored bindings from the legacy value to the
 * current one. Exceptions that Integrity accepts become issues in the result instead of
 * propagating, and key and plaintext buffers are zeroed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NorreVio.Reporting.Client;

/// <summary>
/// Serialized as the marker. Drafts counts every draft directory present in the target, split into
/// RewrittenDrafts (state now reads with the current binding) and VerbatimDrafts (the rest).
/// </summary>
public sealed record LegacyCopyResult(
    string Schema, string Status, DateTimeOffset Utc, int Identities, int Drafts, int RewrittenDrafts,
    int VerbatimDrafts, int SupportDrafts, int UnmappedSupportDrafts, LegacyCopyIssue[] Issues);
public static partial class ReportingStorage
{
    /// <summary>
    /// A marker with any other schema makes CopyLegacy throw instead of returning.
    /// </summary>
    public const string MarkerSchema = "norrevio.reporting.legacy-copy/1";
    public const string MarkerName = "legacy-v1-copy.json";
    /// <summary>
    /// Appended to a draft's destination path to name its staging directory.
    /// </summary>
    private const string Temporary = ".legacy-copy";
    public static string DefaultRoot => WindowsProtection.DefaultRoot;
    public static string LegacyRoot => WindowsProtection.LegacyRoot;
    /// <summary>
    /// Matches "support-", 64 uppercase hex digits and ".dpapi". It is used only to count top-level
    /// legacy support files that were not mapped.
    /// </summary>
    [GeneratedRegex("^support-[0-9A-F]{64}\\.dpapi$")] private static partial Regex SupportName();

    /// <summary>
    /// Tests only that the marker exists; it neither takes the lock nor checks the schema.
    /// </summary>
    public static bool IsCopied(string? root = null) =>
        File.Exists(Path.Combine(Path.GetFullPath(root ?? WindowsProtection.DefaultRoot), MarkerName));

    /// <summary>
    /// Exceptions of these types count as unreadable or rejected data and are turned into issues or
    /// nulls; any other exception propagates.
    /// </summary>
    private static bool Integrity(Exception e) => e is CryptographicException or InvalidDataException
        or System.Text.Json.JsonException or UnauthorizedAccessException or ArgumentException;

    public static LegacyCopyResult CopyLegacy(ReportingConfiguration? legacy, string? legacyRoot = null, string? root = null)
    {
        var source = Path.GetFullPath(legacyRoot ?? WindowsProtection.LegacyRoot);
        var target = Path.GetFullPath(root ?? WindowsProtection.DefaultRoot);
        // The comparison ignores case, so paths that differ only in case count as the same store.
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Legacy and current reporting storage must differ.");

        WindowsProtection.Directory(target);
        // Opened with FileShare.None and held until return, so two copies into one target cannot
        // both hold it at once.
        using var outer = WindowsProtection.Open(Path.Combine(target, MarkerName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var marker = Path.Combine(target, MarkerName);
        if (File.Exists(marker))
        {
            // The marker read is capped at 64 KiB.
            var prior = Wire.Decode<LegacyCopyResult>(WindowsProtection.Read(marker, 64 * 1024));
            if (prior.Schema != MarkerSchema) throw new InvalidDataException("Unknown legacy reporting copy marker.");
            // Returns the stored counts with only the status replaced; the marker file is left
            // unchanged.
            return prior with { Status = "AlreadyCopied" };
        }

        // NoLegacyEndpoint and NoLegacyStorage are also published as markers, so these outcomes
        // are final and later calls report AlreadyCopied.
        var result = legacy is null ? Empty("NoLegacyEndpoint") : !Directory.Exists(source)
            ? Empty("NoLegacyStorage") : Copy(legacy, source, target);
        // Published only after Copy returns; if Copy throws an exception Integrity does not
        // accept, no marker exists and the next call runs again.
        WindowsProtection.Publish(marker, Wire.Encode(result));
        return result;
    }

    private static LegacyCopyResult Empty(string status, params LegacyCopyIssue[] issues) => new(
        MarkerSchema, status, DateTimeOffset.UtcNow, 0, 0, 0, 0, 0, 0, issues);

    private static LegacyCopyResult Copy(ReportingConfiguration legacy, string source, string target)
    {
        try
        {
            // If the source fails its ancestor or ACL check, nothing is copied and the result
            // carries one issue tagged "v1".
            WindowsProtection.CheckAncestors(source);
            WindowsProtection.CheckAcl(new DirectoryInfo(source));
        }
        catch (Exception e) when (Integrity(e))
        {
            return Empty("LegacyUnreadable", new LegacyCopyIssue("v1", e.GetType().Name));
        }
        // epoch is the current binding and previous is the legacy one; stored values equal to
        // previous are rewritten to epoch.
        var epoch = legacy.Binding;
        var previous = legacy.LegacyBinding;
        var issues = new List<LegacyCopyIssue>();
        var identity = CopyIdentity(Path.Combine(source, ReportingIdentity.FileName(legacy.LegacyServiceKey)),
            Path.Combine(target, ReportingIdentity.FileName(legacy.ServiceKey)), legacy.LegacyServiceKey,
            legacy.ServiceKey, issues);

        // Only directories named as non-empty 32-digit "N" GUIDs are drafts, and they are sorted
        // by Id so runs visit them in the same order.
        var drafts = Directory.EnumerateDirectories(source)
            .Select(d => (Path: d, Ok: Guid.TryParseExact(Path.GetFileName(d), "N", out var g) && g != Guid.Empty, Id: g))
            .Where(d => d.Ok).OrderBy(d => d.Id).ToArray();
        var acceptedPairs = new HashSet<(Guid Tester, Guid Report)>();
        foreach (var draft in drafts)
        {
            var destination = Path.Combine(target, draft.Id.ToString("N"));
            // An existing destination is not copied again, which lets a rerun after a partial copy
            // skip finished drafts.
            if (!Directory.Exists(destination)) CopyDraft(draft.Path, destination, draft.Id, previous, epoch, issues);
            // The receipt is read from the target copy, so drafts copied in earlier runs still
            // contribute their accepted pairs.
            if (ReadState(destination, draft.Id) is { Receipt: not null } state) acceptedPairs.Add((state.TesterId, state.Receipt.ReportId));
        }

        var mapped = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in acceptedPairs.OrderBy(r => r.Report))
        {
            var sourceName = SupportInbox.FileName(previous, pair.Tester, pair.Report);
            var targetName = SupportInbox.FileName(epoch, pair.Tester, pair.Report);
            // A pair without a legacy support file is skipped and is not counted as mapped.
            if (!File.Exists(Path.Combine(source, sourceName))) continue;
            // The mapping is recorded even when the target file already exists, so that file is
            // not counted as unmapped.
            mapped[sourceName] = Path.Combine(target, targetName);
            if (!File.Exists(mapped[sourceName])) CopySupport(Path.Combine(source, sourceName), Path.Combine(target, targetName), previous, epoch, pair.Tester, pair.Report, issues);
        }

        var rewritten = 0; var verbatim = 0;
        foreach (var draft in drafts)
        {
            var destination = Path.Combine(target, draft.Id.ToString("N"));
            if (!Directory.Exists(destination)) continue;
            verbatim++;
            // Example: three destinations, two of whose states read with epoch, give Drafts 3,
            // RewrittenDrafts 2 and VerbatimDrafts 1. An unreadable state counts as verbatim.
            if (ReadState(destination, draft.Id)?.Binding == epoch) rewritten++;
        }
        // Counts top-level legacy support files for which no accepted receipt gave a mapping.
        var unmapped = Directory.EnumerateFiles(source).Select(f => Path.GetFileName(f)!)
            .Count(n => SupportName().IsMatch(n) && !mapped.ContainsKey(n));
        // SupportDrafts counts the mapped target files that exist now, including ones copied by
        // earlier runs.
        return new(MarkerSchema, issues.Count == 0 ? "Copied" : "CopiedWithIssues", DateTimeOffset.UtcNow,
            identity, verbatim, rewritten, verbatim - rewritten,
            mapped.Values.Count(File.Exists), unmapped, [.. issues]);
    }

    /// <summary>
    /// Returns null when no lock file exists, so the copy goes on without a lease. Otherwise it
    /// holds an exclusive handle while the legacy file is read.
    /// </summary>
    private static FileStream? LegacyLease(string path)
    {
        if (!File.Exists(path)) return null;
        return WindowsProtection.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Returns 1 when the target ends up holding an identity equal to the legacy one, and 0
    /// otherwise.
    /// </summary>
    private static int CopyIdentity(string from, string to, string previousService, string currentService, List<LegacyCopyIssue> issues)
    {
        // A missing legacy identity gives 0 without an issue.
        if (!File.Exists(from)) return 0;
        var plain = Array.Empty<byte>(); var second = Array.Empty<byte>();
        FileStream? legacyLease = null;
        CredentialState state;
        try
        {
            legacyLease = LegacyLease($"{from}.lock");
            // The call with true yields the plaintext that is decoded next, using entropy derived
            // from the legacy service key.
            plain = WindowsProtection.Protect(WindowsProtection.Read(from, 16 * 1024), ReportingIdentity.EntropyFor(previousService), true);
            state = Wire.Decode<CredentialState>(plain);
            if (state.Version != 1 || state.Service != previousService) throw new InvalidDataException("The legacy reporting identity belongs to another service.");
        }
        catch (Exception e) when (Integrity(e)) { issues.Add(new(Path.GetFileName(from), e.GetType().Name)); return 0; }
        finally { legacyLease?.Dispose(); }
        try
        {
            // An existing target identity is never overwritten. It counts as 1 only if, with its
            // service swapped back to the legacy key, it equals the legacy state. An unreadable
            // target gives 0 without an issue.
            if (File.Exists(to))
            {
                try { second = WindowsProtection.Protect(WindowsProtection.Read(to, 16 * 1024), ReportingIdentity.EntropyFor(currentService), true);
                    return Wire.Decode<CredentialState>(second) with { Service = previousService } == state ? 1 : 0; }
                catch (Exception e) when (Integrity(e)) { return 0; }
            }
            // The state is re-encoded with the current service and protected with that service's
            // entropy.
            second = Wire.Encode(state with { Service = currentService });
            WindowsProtection.Publish(to, WindowsProtection.Protect(second, ReportingIdentity.EntropyFor(currentService), false));
            return 1;
        }
        finally { CryptographicOperations.ZeroMemory(plain); CryptographicOperations.ZeroMemory(second); }
    }

    /// <summary>
    /// Returns null for a missing directory, an unreadable key or state, a version other than 1, or
    /// a LocalId that differs from id.
    /// </summary>
    private static DraftState? ReadState(string directory, Guid id)
    {
        if (!Directory.Exists(directory)) return null;
        byte[]? key = null;
        try
        {
            // The draft's own key in key.dpapi is unwrapped with entropy from the draft ID, then
            // used to open state.aead.
            key = WindowsProtection.Protect(WindowsProtection.Read(Path.Combine(directory, "key.dpapi"), 16 * 1024), ProtectedSpool.Entropy(id), true);
            var plain = SealedData.Open(key, WindowsProtection.Read(Path.Combine(directory, "state.aead"), 64 * 1024), ProtectedSpool.Entropy(id));
            try { var state = Wire.Decode<DraftState>(plain); return state.Version == 1 && state.LocalId == id ? state : null; }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception e) when (Integrity(e)) { return null; }
        finally { if (key is not null) CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Builds the copy in a staging directory and moves it to its final name, so a destination
    /// directory only ever appears complete.
    /// </summary>
    private static void CopyDraft(string from, string to, Guid id, string previous, string current, List<LegacyCopyIssue> issues)
    {
        var staging = to + Temporary;
        // A staging directory left by an interrupted run is cleared first, because the files below
        // are created with CreateNew.
        if (Directory.Exists(staging)) RemoveStaging(staging);
        FileStream? legacyLease = null; var files = new List<(string Name, FileStream Stream)>();
        byte[]? key = null; DraftState? state = null;
        try
        {
            try
            {
                WindowsProtection.CheckAncestors(from);
                WindowsProtection.CheckAcl(new DirectoryInfo(from));
                legacyLease = LegacyLease(Path.Combine(from, "writer.lock"));
                // Every file is opened in ordinal order before anything is written; FileShare.Read
                // lets others read but not write them while they are copied.
                foreach (var file in Directory.EnumerateFiles(from).Order(StringComparer.Ordinal))
                {
                    var name = Path.GetFileName(file)!;
                    if (name == "writer.lock" || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    files.Add((name, WindowsProtection.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read)));
                }
                // A state that cannot be read does not stop the copy; state.aead is then copied
                // byte for byte.
                try
                {
                    key = WindowsProtection.Protect(WindowsProtection.Read(Path.Combine(from, "key.dpapi"), 16 * 1024), ProtectedSpool.Entropy(id), true);
                    var plain = SealedData.Open(key, WindowsProtection.Read(Path.Combine(from, "state.aead"), 64 * 1024), ProtectedSpool.Entropy(id));
                    try { state = Wire.Decode<DraftState>(plain); } finally { CryptographicOperations.ZeroMemory(plain); }
                    if (state.Version != 1 || state.LocalId != id) state = null;
                }
                catch (Exception e) when (Integrity(e)) { state = null; }
            }
            catch (Exception e) when (Integrity(e)) { issues.Add(new(id.ToString("N"), e.GetType().Name)); return; }

            WindowsProtection.Directory(staging);
            foreach (var file in files)
            {
                // The state is rewritten through StagedReport.WriteState with the same key only
                // when it decoded and is bound to the legacy value.
                if (file.Name == "state.aead" && state is not null && key is not null && state.Binding == previous)
                    StagedReport.WriteState(staging, key, state with { Binding = current });
                else
                {
                    using var output = WindowsProtection.Open(Path.Combine(staging, file.Name), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    file.Stream.CopyTo(output); output.Flush(flushToDisk: true);
                }
            }
            // If this move throws, the staging directory stays behind and the next run removes it.
            Directory.Move(staging, to);
        }
        finally
        {
            foreach (var file in files) file.Stream.Dispose(); legacyLease?.Dispose();
            if (key is not null) CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Deletes only top-level files, each after an ACL check. The delete is non-recursive, so it
    /// throws if staging holds a subdirectory.
    /// </summary>
    private static void RemoveStaging(string staging)
    {
        WindowsProtection.CheckAncestors(staging);
        WindowsProtection.CheckAcl(new DirectoryInfo(staging));
        foreach (var file in Directory.EnumerateFiles(staging)) { WindowsProtection.CheckAcl(new FileInfo(file)); File.Delete(file); }
        Directory.Delete(staging, recursive: false);
    }

    private static void CopySupport(string from, string to, string previous, string current, Guid tester, Guid report,
        List<LegacyCopyIssue> issues)
    {
        var plain = Array.Empty<byte>(); var second = Array.Empty<byte>();
        FileStream? legacyLease = null;
        try
        {
            try
            {
                legacyLease = LegacyLease(from + ".lock");
                plain = WindowsProtection.Protect(WindowsProtection.Read(from, 64 * 1024), SupportInbox.EntropyFor(previous, tester, report), true);
                var draft = Wire.Decode<SupportDraft>(plain);
                // Version, binding, tester and report must all match what the path was derived
                // from; otherwise an issue is recorded.
                if (draft.Version != 1 || draft.Binding != previous || draft.Tester != tester || draft.Report != report) throw new InvalidDataException("Invalid legacy support draft.");
                second = Wire.Encode(draft with { Binding = current });
            }
            catch (Exception e) when (Integrity(e)) { issues.Add(new(Path.GetFileName(from), e.GetType().Name)); return; }
            finally { legacyLease?.Dispose(); }
            // Written only after the lease is released, protected with entropy for the current
            // binding.
            WindowsProtection.Publish(to, WindowsProtection.Protect(second, SupportInbox.EntropyFor(current, tester, report), false));
        }
        finally { CryptographicOperations.ZeroMemory(plain); CryptographicOperations.ZeroMemory(second); }
    }
}
