/*
 * Keeps each report in its own GUID-named directory under a root, with an exclusive writer.lock
 * lease, a protected key file, encrypted state and encrypted content. StageAsync creates the
 * directory and the key, writes a "Staging" descriptor, streams the metadata and then each
 * attachment through EncryptedContent, and only then rewrites the state as "Ready". Open takes the
 * lease again and recovers the key for a StagedReport. Discover opens every report directory,
 * tries terminal cleanup, and turns each state into a presentation row. The optional Checkpoint
 * hook is called at named staging points.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorreVio.Reporting.Client;

/// <summary>
/// Persisted descriptor of one report. StageAsync first writes it as "Staging" and then again with
/// State "Ready" and ContentAvailable true.
/// </summary>
internal sealed record DraftState(int Version, Guid LocalId, string Binding, Guid TesterId, string ClientDraftId, string MetadataHash, string ManifestHash, long MetadataLength, long LogicalBytes, StagedAttachment[] Attachments, string State, bool ContentAvailable, bool DiscardRequested, Guid? SessionId, DateTimeOffset? ExpiresAt, Guid FinalizeCommand, Guid DiscardCommand, AcceptanceReceipt? Receipt, bool AdmissionAttempted = true);

public sealed class ProtectedSpool
{
    private readonly string root;
    /// <summary>
    /// Receives the names "staging-descriptor", "staging-block", "before-publication" and
    /// "published". It is also passed to every StagedReport that Open creates.
    /// </summary>
    internal Action<string>? Checkpoint;
    public ProtectedSpool(string? root = null) => this.root = Path.GetFullPath(root ?? WindowsProtection.DefaultRoot);

    public IReadOnlyList<PendingReport> Discover()
    {
        // A missing root gives an empty list, and Discover does not create the root.
        if (!Directory.Exists(root)) return [];
        WindowsProtection.CheckAncestors(root);
        WindowsProtection.CheckAcl(new DirectoryInfo(root));
        var result = new List<PendingReport>();
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            // Only names in the 32-hex-digit "N" form count as reports. Any other directory is
            // ignored.
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out var id)) continue;
            try
            {
                using var report = Open(id);
                var cleanupPending = false;
                DraftState state;
                // A failed cleanup does not drop the report. It is still listed, with a
                // pending-cleanup note, and is flagged for attention.
                try { report.CompleteTerminalCleanup(); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { cleanupPending = true; }
                state = report.State;
                if (state.Receipt != null) ReportTransfer.ValidateReceipt(state.Receipt, report);
                // The fifth argument is true when the report never left "Staging" or when cleanup
                // failed.
                result.Add(ReportingPresentation.Attach(new PendingReport(id, state.State + (cleanupPending ? " · encrypted content cleanup pending" : ""), state.ContentAvailable, state.DiscardRequested, state.State == "Staging" || cleanupPending, state.Receipt, state.ClientDraftId, state.ExpiresAt, state.Binding, state.TesterId), ReportingPresentation.Join(ReportingPresentation.PendingState(state.State), cleanupPending ? new ReportingPresentationToken("Reporting.Pending.CleanupPending", []) : (object)"")));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidDataException)
            { result.Add(ReportingPresentation.Attach(new PendingReport(id, "Recovery required", false, false, true, null, null, null, null, null), "Reporting.Pending.RecoveryRequired")); }
        }
        return result;
    }
    public StagedReport Open(Guid id)
    {
        if (id == Guid.Empty) throw new InvalidDataException("Invalid local report identity.");
        var path = Path.Combine(root, id.ToString("N"));
        WindowsProtection.CheckAncestors(path);
        WindowsProtection.CheckAcl(new DirectoryInfo(path));
        // FileShare.None makes the lease exclusive, so a second Open on the same report fails
        // while the first is held.
        FileStream lease = WindowsProtection.Open(Path.Combine(path, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            var key = WindowsProtection.Protect(WindowsProtection.Read(Path.Combine(path, "key.dpapi"), 16 * 1024), Entropy(id), true);
            // On success the StagedReport owns both the lease and the key. If its constructor
            // fails, the key is zeroed and the lease is disposed.
            try { return new StagedReport(path, id, key, lease, Checkpoint); }
            catch { CryptographicOperations.ZeroMemory(key); throw; }
        }
        catch { lease.Dispose(); throw; }
    }
    public async Task<Guid> StageAsync(ReportingConfiguration configuration, Guid tester, ReportCandidate candidate, Func<ReportAttachment, long, int, CancellationToken, Task<byte[]>> read, CancellationToken ct)
    {
        if (tester == Guid.Empty) throw new InvalidDataException("An authorized tester is required before reviewing a report.");
        WindowsProtection.Directory(root);
        var id = Guid.NewGuid();
        var path = Path.Combine(root, id.ToString("N"));
        WindowsProtection.Directory(path);
        // CreateNew makes staging fail if a lock file already exists. This lease is released when
        // the method returns.
        using var lease = WindowsProtection.Open(Path.Combine(path, "writer.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            // The key is stored only in protected form, bound to this id through Entropy.
            WindowsProtection.Publish(Path.Combine(path,"key.dpapi"), WindowsProtection.Protect(key,Entropy(id),false));
            var state = new DraftState(1,id,configuration.Binding,tester,candidate.Document.ClientDraftId,candidate.MetadataHash,candidate.ManifestHash,candidate.Metadata.Length,candidate.LogicalBytes,[..candidate.Document.Attachments.Select(a=>new StagedAttachment(a.AttachmentId,a.Length,a.Sha256))],"Staging",false,false,null,null,Guid.NewGuid(),Guid.NewGuid(),null,false);
            StagedReport.WriteState(path,key,state);
            Checkpoint?.Invoke("staging-descriptor");
            await EncryptedContent.Write(path,key,id,"metadata",candidate.Metadata.Length,candidate.MetadataHash,(o,count,_)=>Task.FromResult(candidate.Metadata.Slice((int)o,count).ToArray()),ct,null);
            foreach(var attachment in candidate.Document.Attachments) await EncryptedContent.Write(path,key,id,attachment.AttachmentId,attachment.Length,attachment.Sha256,(o,count,token)=>read(attachment,o,count,token),ct,()=>Checkpoint?.Invoke("staging-block"));
            Checkpoint?.Invoke("before-publication");
            // "Ready" is written only after all content is written. An interrupted stage stays
            // "Staging", and Discover flags it.
            StagedReport.WriteState(path,key,state with{State="Ready",ContentAvailable=true});
            Checkpoint?.Invoke("published");
            return id;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// For example, an id gives "NorreVio.Reporting.Spool.v1/" followed by its 32 hex digits, so a
    /// key file cannot be unprotected under a different report id.
    /// </summary>
    internal static byte[] Entropy(Guid id) => Encoding.UTF8.GetBytes("NorreVio.Reporting.Spool.v1/"+id.ToString("N"));
}
