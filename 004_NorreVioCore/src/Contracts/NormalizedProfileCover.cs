/*
 * Holds a decoded cover as PNG bytes with its size and hash, along with facts about the process
 * that decoded it.
 */
namespace NorreVio.Core.Contracts;

using System.Collections.Immutable;
public sealed record NormalizedProfileCover(ImmutableArray<byte> Png, int PixelWidth, int PixelHeight, string Sha256)
{
    /// <summary>
    /// Byte count of the PNG data.
    /// </summary>
    public long Length => Png.Length;
}

public sealed record CoverWorkerEvidence(int ProcessId, long MemoryLimit, int BudgetMilliseconds, long PeakMemory,
    bool JobAssigned, bool AppContainer, bool Exited, uint ExitCode, string ContainerName,
    bool ContainerRetired);
