/*
 * Attaches a replacement audio file to a pending import candidate. While holding the candidate
 * gate, it loads the candidates, checks the source path and the candidate's phase, and demotes a
 * prepared candidate back to open before touching its assets. It then hashes the source, records
 * the new asset in the candidate, and copies the bytes into candidate storage only after that
 * write commits. Failures are returned as results rather than thrown, except out-of-memory.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using SharpCompress.Compressors;
using SharpCompress.Compressors.Deflate;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore,
    IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore,
    IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore,
    IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    public async Task<CandidateAssetWrite> CopyCandidateAudioAsync(
        Guid candidateId,string sourcePath,ManagedAudioFormat format,CancellationToken cancellation)
    {
        // Rejects undefined values, such as an arbitrary integer cast to the enum, before taking
        // the gate.
        if(!Enum.IsDefined(format))
            return new(CommitOutcome.Conflicted,null,"Unknown managed audio format.");
        // The gate serializes candidate access, and the finally block releases it on every path,
        // including early returns.
        await candidateGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await InitializeCandidates(cancellation).ConfigureAwait(false);
            if(!Path.IsPathFullyQualified(sourcePath)||!importCandidates.TryGetValue(candidateId,out var candidate)||
                candidate.Phase is not (ImportCandidatePhase.Open or ImportCandidatePhase.Promoting))
                return new(CommitOutcome.Conflicted,null,
                    "Candidate is unavailable or source is not an absolute regular file.");
            if(candidate.PreparedProfile is not null)
            {
                // If clearing the prepared target cannot be confirmed, the audio is not attached.
                if(!await ClearPreparedCandidate(candidate).ConfigureAwait(false))
                    return new(CommitOutcome.Conflicted,null,
                        "Prepared promotion authority remains uncertain; audio correction is retained outside that target.");
                // Resets every promotion field so the candidate is persisted as Open again.
                candidate=candidate with{Phase=ImportCandidatePhase.Open,PreparedProfile=null,
                    PreparedProfileFormatVersion=null,DestinationCreated=false,PromotionAttempt=null};
                var cleared=await WriteCandidate(candidate,cancellation,false).ConfigureAwait(false);
                if(cleared.Outcome!=CommitOutcome.Committed)
                    return new(cleared.Outcome,null,cleared.Detail);
            }
            using var sourcePins=new WindowsFiles.DirectoryPins(sourcePath,false);
            using var source=WindowsFiles.OpenRead(sourcePath,false);
            // The ceiling is 67,108,864 bytes, so a file of exactly that size is accepted.
            if(source.Length>64L*1024*1024)
                return new(CommitOutcome.Conflicted,null,"Replacement exceeds the 64 MiB audio resource ceiling.");
            var assetId=Guid.NewGuid();
            var hash=Convert.ToHexString(await SHA256.HashDataAsync(source,cancellation).ConfigureAwait(false));
            // Hashing read the stream to its end, so it is rewound before the copy reads it again.
            source.Position=0;
            var asset=new OwnedAsset(assetId,hash,source.Length,false,OwnedAudio.Stored(format));
            // The asset is recorded before its bytes exist; if this write does not commit, no copy
            // is made.
            var staged=await WriteCandidate(candidate with{Assets=[..candidate.Assets,asset]},cancellation,false)
                .ConfigureAwait(false);
            if(staged.Outcome!=CommitOutcome.Committed)
                return new(staged.Outcome,null,staged.Detail);
            await CopyCandidateBytes(source,CandidateAssetPath(candidateId,asset),asset,cancellation)
                .ConfigureAwait(false);
            // The reference names the candidate document as the owner.
            return new(CommitOutcome.Committed,new AssetReference(ManagedAudioPath.For(assetId,format),1L)
                {OwnerProfileId=candidate.Document.Id,AssetId=assetId},null);
        }
        catch(Exception exception)when(exception is not OutOfMemoryException)
        {
            return new(CommitOutcome.Conflicted,null,exception.Message);
        }
        finally{candidateGate.Release();}
    }
}
