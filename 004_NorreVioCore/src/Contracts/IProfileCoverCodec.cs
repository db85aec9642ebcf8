namespace NorreVio.Core.Contracts;

/// <summary>Normalizes untrusted cover image bytes into the managed cover PNG.</summary>
public interface IProfileCoverCodec
{
    Task<CoverCodecResult> NormalizeAsync(ReadOnlyMemory<byte> source, CancellationToken cancellation = default);
}
