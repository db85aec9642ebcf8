/*
 * Holds a staged import's candidate write and omitted-cover note, and owns an optional source
 * lease that is released once on disposal.
 */
namespace NorreVio.Core.Contracts;

public sealed class Profile8ImportStage : IDisposable
{
    private IDisposable? _lease;

    public Profile8ImportStage(ImportCandidateWrite write, CoverOmission? omittedCover = null, IDisposable? sourceLease = null)
    { _lease = sourceLease; Write = write; OmittedCover = omittedCover; }

    public ImportCandidateWrite Write { get; }
    public CoverOmission? OmittedCover { get; }

    /// <summary>
    /// Interlocked.Exchange clears the field before disposing, so repeated or concurrent Dispose
    /// calls release the lease at most once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _lease, null)?.Dispose();
}
