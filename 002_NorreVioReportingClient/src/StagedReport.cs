/*
 * Keeps a staged report encrypted on local disk and lets callers read it, verify it, discard it
 * and finish it. StagedReport holds the folder path, an AES key and an open lease stream. Its
 * state record is sealed into state.aead, and Save rewrites that file on every change. Metadata
 * and attachment bytes live in per-name .aead files, which EncryptedContent writes and reads in
 * 524,288-byte blocks. SealedData frames every sealed value as a 12-byte nonce, a 16-byte tag and
 * then the ciphertext, using context bytes as associated data. Terminal outcomes persist the state
 * before any file is deleted, so an interrupted cleanup can be repeated later.
 */
using System.Security.Cryptography;
using System.Text;
namespace NorreVio.Reporting.Client;public sealed class StagedReport:IDisposable{readonly string path;readonly byte[] key;readonly FileStream lease;readonly Action<string>? checkpoint;internal StagedReport(string path,Guid id,byte[] key,FileStream lease,Action<string>? checkpoint){this.path=path;this.key=key;this.lease=lease;this.checkpoint=checkpoint;var bytes=SealedData.Open(key,WindowsProtection.Read(Path.Combine(path,"state.aead"),65536),ProtectedSpool.Entropy(id));try{State=Wire.Decode<DraftState>(bytes);}finally{CryptographicOperations.ZeroMemory(bytes);}if(State.Version!=1||State.LocalId!=id||State.TesterId==Guid.Empty||!Wire.IsId(State.ClientDraftId)||State.MetadataLength<=0||State.MetadataLength>1048576||State.LogicalBytes<=0||State.LogicalBytes>200000000||State.Attachments.Length>8 || State.Attachments.Any(a=>!Wire.IsId(a.Id)||a.Length<=0||a.Length>200000000||!Wire.IsHash(a.Sha256)) || State.Attachments.Select(a=>a.Id).Distinct().Count()!=State.Attachments.Length || !Wire.IsHash(State.MetadataHash) || !Wire.IsHash(State.ManifestHash))throw new InvalidDataException("Protected report identity is inconsistent.");}
    /// <summary>
    /// The plaintext encoding is zeroed even when sealing or publishing throws. The associated data
    /// comes from the state's own LocalId.
    /// </summary>
    internal static void WriteState(string path,byte[] key,DraftState state){var plain=Wire.Encode(state);try{WindowsProtection.Publish(Path.Combine(path,"state.aead"),SealedData.Seal(key,plain,ProtectedSpool.Entropy(state.LocalId)));}finally{CryptographicOperations.ZeroMemory(plain);}}
    /// <summary>
    /// The disk write happens first, so a failed write leaves the in-memory State unchanged.
    /// </summary>
    internal void Save(DraftState state){WriteState(path,key,state);State=state;}
    internal DraftState State{get;private set;}
    /// <summary>
    /// Resuming is refused unless the stored binding and tester both match the caller's.
    /// </summary>
    internal void CheckBinding(ReportingConfiguration config,Guid tester){if(State.Binding!=config.Binding||State.TesterId!=tester)throw new InvalidDataException("Resume requires the original reporting destination, notice and tester identity.");}
    public Guid LocalId=>State.LocalId;public Guid TesterId=>State.TesterId;public bool ContentAvailable=>State.ContentAvailable;public bool DiscardRequested=>State.DiscardRequested;public DateTimeOffset? ExpiresAt=>State.ExpiresAt;public string Status=>State.State;public AcceptanceReceipt? Receipt=>State.Receipt;
    /// <summary>
    /// Metadata is read in 524,288-byte chunks. For MetadataLength 600,000, the reads are 524,288
    /// and then 75,712 bytes; after the last chunk, offset passes the length and the loop stops.
    /// The attachment list must match State in the same order, not just as a set.
    /// </summary>
    public async Task<ReportCandidate> ReadCandidateAsync(CancellationToken ct=default){if(!State.ContentAvailable||State.State=="Staging")throw new InvalidDataException("The protected copy is incomplete or unavailable. Resume is unavailable.");var metadata=new byte[(int)State.MetadataLength];int offset=0;while(offset<metadata.Length){var b=await EncryptedContent.Read(path,key,LocalId,"metadata",metadata.Length,offset,Math.Min(1<<19,metadata.Length-offset),ct);b.CopyTo(metadata,offset);CryptographicOperations.ZeroMemory(b);offset+=1<<19;}var candidate=new ReportCandidate(metadata);CryptographicOperations.ZeroMemory(metadata);if(candidate.MetadataHash!=State.MetadataHash||candidate.ManifestHash!=State.ManifestHash||candidate.Document.ClientDraftId!=State.ClientDraftId||candidate.LogicalBytes!=State.LogicalBytes||!candidate.Document.Attachments.Select(a=>new StagedAttachment(a.AttachmentId,a.Length,a.Sha256)).SequenceEqual(State.Attachments))throw new InvalidDataException("The protected report manifest is inconsistent. Resume is unavailable.");return candidate;}
    /// <summary>
    /// Each attachment is hashed chunk by chunk and compared with Convert.ToHexString output, so a
    /// stored Sha256 only matches if it is uppercase hex.
    /// </summary>
    public async Task VerifyAsync(CancellationToken ct=default){await ReadCandidateAsync(ct);foreach(var a in State.Attachments){using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);for(long offset=0;offset<a.Length;offset+=1<<19){var b=await ReadAttachmentAsync(a.Id,offset,(int)Math.Min(1<<19,a.Length-offset),ct);hash.AppendData(b);CryptographicOperations.ZeroMemory(b);}if(Convert.ToHexString(hash.GetHashAndReset())!=a.Sha256)throw new InvalidDataException("A protected attachment is corrupt. Resume is unavailable.");}}
    /// <summary>
    /// Single throws if the id is not in the staged list. Range checks happen in
    /// EncryptedContent.Read.
    /// </summary>
    public Task<byte[]> ReadAttachmentAsync(string id,long offset,int count,CancellationToken ct){if(!State.ContentAvailable)throw new InvalidDataException("Local report bytes were removed.");var a=State.Attachments.Single(a=>a.Id==id);return EncryptedContent.Read(path,key,LocalId,id,a.Length,offset,count,ct);}
    /// <summary>
    /// Only the flag is persisted here; no content is removed.
    /// </summary>
    public void RequestDiscard()=>Save(State with{DiscardRequested=true});
    public ReportingOutcome? DiscardNeverDispatched()
    {
        // Returns null once any server contact has been recorded, and leaves the report untouched
        // in that case.
        if(State.AdmissionAttempted||State.SessionId is not null||State.Receipt is not null)return null;
        RequestDiscard();
        var cleaned=Finish("DiscardedLocally",null);
        return ReportingPresentation.Attach(new ReportingOutcome(
            "DiscardedLocally",
            $"This report never attempted server admission. It was discarded locally; no server reservation was created.{CleanupMessage(cleaned)}",
            null),
            ReportingPresentation.Join(new object[]{new ReportingPresentationToken("Reporting.Outcome.DiscardedLocally",Array.Empty<object>()),CleanupPresentation(cleaned)}));
    }
    public void RemoveExpiredContentExplicitly(DateTimeOffset localNow)
    {
        // Requires a known expiry. With ExpiresAt at 10:00, a localNow of 09:59 throws, while
        // 10:00 or later proceeds.
        if(State.ExpiresAt is not {} expiry||localNow<expiry)throw new InvalidOperationException("No known expiry has passed.");
        // ContentAvailable is saved as false before the deletion, so a deletion that fails
        // part-way still leaves the state marked unavailable.
        Save(State with{ContentAvailable=false});RemoveContent();
    }
    internal bool Finish(string state,AcceptanceReceipt? receipt=null)
    {
        // Only these four terminal names are accepted; any other value throws before anything is
        // saved.
        if(state!="Accepted"&&state!="Cancelled"&&state!="Expired"&&state!="DiscardedLocally")throw new InvalidOperationException();
        // The terminal state and receipt are persisted before any file is touched. The checkpoint
        // hook sees that persisted state.
        Save(State with{State=state,Receipt=receipt,ContentAvailable=false});
        checkpoint?.Invoke("terminal-before-cleanup");
        // Only file-system, permission and data errors are turned into false, which callers report
        // as pending cleanup. Any other exception propagates.
        try{RemoveContent();return true;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }
    internal static ReportingPresentationToken CleanupPresentation(bool cleaned)
        => new ReportingPresentationToken(cleaned ? "Reporting.Cleanup.Removed" : "Reporting.Cleanup.Pending",Array.Empty<object>());
    internal static string CleanupMessage(bool cleaned)
        => cleaned ? " Local staged content was removed."
            : " Local encrypted content cleanup is pending; NorreVio will try its exact files again on local discovery.";
    public void CompleteTerminalCleanup()
    {
        // Does nothing for non-terminal states, so staged content cannot be deleted through this
        // path.
        if(State.State is "Accepted" or "Cancelled" or "Expired" or "DiscardedLocally")
            RemoveContent();
    }
    void RemoveContent()
    {
        // The metadata file is deleted first, then each attachment's file. Files that are already
        // gone are skipped, so the method can be repeated after a partial cleanup. The ACL check
        // runs before each delete.
        foreach(var name in State.Attachments.Select(a=>a.Id).Prepend("metadata")){var p=Path.Combine(path,name+".aead");if(File.Exists(p)){WindowsProtection.CheckAcl(new FileInfo(p));File.Delete(p);}}
        checkpoint?.Invoke("content-cleaned");
    }
    /// <summary>
    /// Zeroes the shared key array, which leaves this instance unable to decrypt afterwards.
    /// </summary>
    public void Dispose(){CryptographicOperations.ZeroMemory(key);lease.Dispose();}
}
/// <summary>
/// The output is always plain.Length + 28 bytes: a random nonce at 0–11, the tag at 12–27 and the
/// ciphertext from 28.
/// </summary>
static class SealedData{internal static byte[] Seal(byte[] key,byte[] plain,byte[] context){var output=new byte[12+16+plain.Length];RandomNumberGenerator.Fill(output.AsSpan(0,12));using var gcm=new AesGcm(key,16);gcm.Encrypt(output.AsSpan(0,12),plain,output.AsSpan(28),output.AsSpan(12,16),context);return output;}
    /// <summary>
    /// Anything shorter than nonce plus tag is rejected. If authentication fails, the partly filled
    /// plaintext buffer is zeroed before rethrowing.
    /// </summary>
    internal static byte[] Open(byte[] key,byte[] value,byte[] context){if(value.Length<28)throw new InvalidDataException("Truncated encrypted report.");var plain=new byte[value.Length-28];using var gcm=new AesGcm(key,16);try{gcm.Decrypt(value.AsSpan(0,12),value.AsSpan(28),value.AsSpan(12,16),plain,context);return plain;}catch{CryptographicOperations.ZeroMemory(plain);throw;}}
}
static class EncryptedContent
{
    /// <summary>
    /// The context binds each block to its draft, file name, total length and block index, so a
    /// block moved or copied elsewhere fails to open.
    /// </summary>
    static byte[] Context(Guid draft,string file,long length,long block)=>Encoding.UTF8.GetBytes(FormattableString.Invariant($"NorreVio.Reporting.Content.v1/{draft:N}/{file}/{length}/{block}"));
    /// <summary>
    /// CreateNew makes this fail if the target file already exists.
    /// </summary>
    internal static async Task Write(string path,byte[] key,Guid draft,string name,long length,string expectedHash,Func<long,int,CancellationToken,Task<byte[]>> read,CancellationToken ct,Action? checkpoint=null)
    {
        using var output=WindowsProtection.Open(Path.Combine(path,name+".aead"),FileMode.CreateNew,FileAccess.Write,FileShare.None);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for(long offset=0;offset<length;offset+=1<<19)
        {
            ct.ThrowIfCancellationRequested();int count=(int)Math.Min(1<<19,length-offset);var plain=await read(offset,count,ct).ConfigureAwait(false);
            // A short or long chunk aborts the write. The block index is offset divided by
            // 524,288.
            try{if(plain.Length!=count)throw new InvalidDataException("Selected attachment length changed.");hash.AppendData(plain);var encrypted=SealedData.Seal(key,plain,Context(draft,name,length,offset/(1<<19)));await output.WriteAsync(encrypted,ct).ConfigureAwait(false);checkpoint?.Invoke();}finally{CryptographicOperations.ZeroMemory(plain);}
        }
        // The hash is checked only after every block is written. The file is flushed to disk only
        // when the hash matches.
        if(Convert.ToHexString(hash.GetHashAndReset())!=expectedHash)throw new InvalidDataException("Selected bytes changed since review. Nothing was sent.");
        output.Flush(true);
    }
    internal static async Task<byte[]> Read(string path,byte[] key,Guid draft,string name,long length,long offset,int count,CancellationToken ct)
    {
        // Each request must lie inside the logical length and span at most one block size.
        if(offset<0||count is <=0 or >(1<<19)||offset>length-count)throw new InvalidDataException("Invalid protected content range.");
        // Rounds up to whole blocks: a length of 600,000 gives 2 blocks.
        using var input=WindowsProtection.Open(Path.Combine(path,name+".aead"),FileMode.Open,FileAccess.Read,FileShare.Read);long blocks=(length+(1<<19)-1)/(1<<19);
        // Each block adds 28 bytes, so for 600,000 logical bytes the file must be exactly 600,056
        // bytes long.
        if(input.Length!=length+blocks*28)throw new InvalidDataException("The encrypted report is truncated or has unexpected bytes.");
        var result=new byte[count];int written=0;
        try{
        while(written<count)
        {
            // Seeks to block * 524,316. For pos 600,000 in a 1,100,000-byte file, that is block 1
            // at offset 75,712 within the block, with a blockSize of 524,288.
            long pos=offset+written,block=pos/(1<<19);int within=(int)(pos%(1<<19));int blockSize=(int)Math.Min(1<<19,length-block*(1<<19));input.Position=block*(524288+28);var encrypted=new byte[blockSize+28];await input.ReadExactlyAsync(encrypted,ct).ConfigureAwait(false);var plain=SealedData.Open(key,encrypted,Context(draft,name,length,block));
            try{int n=Math.Min(count-written,blockSize-within);plain.AsSpan(within,n).CopyTo(result.AsSpan(written));written+=n;}finally{CryptographicOperations.ZeroMemory(plain);}
        }
        // A partly filled result is zeroed before the exception propagates.
        return result;}catch{CryptographicOperations.ZeroMemory(result);throw;}
    }
}
public sealed record ReportProduct(string Name,string Version,string SourceDigest,string DesktopSha256,string CoreSha256);
public sealed record ReportIssue(string Id,string Category,string Severity,string Scope,string? AffectedAlias,string Description,string Impact,string Resolution,string? TechnicalDetails);
