/*
 * Records that carry one PCM processing request and its outcome. The context holds the original
 * PCM, a master gain, settings and optional profile, variant and asset identifiers. The result
 * reports success or failure, the processed PCM, source hash, peak, reuse and elapsed time.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NAudio.Wave;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace NorreVio.Audio;

public sealed record PcmProcessingContext(PreparedPcm Original, float MasterGain, ProcessingSettings Settings)
{
    public Guid ProfileId { get; init; }
    public long ProfileRevision { get; init; }
    public Guid VariantId { get; init; }
    public AssetReference? Asset { get; init; }
    /// <summary>
    /// Defaults to true when an initializer leaves it unset.
    /// </summary>
    public bool RetainInMemory { get; init; } = true;
}

public sealed record PcmProcessingResult(
    bool Success,
    PreparedPcm? Pcm,
    PcmProcessingFailure? Failure,
    string? Detail,
    string SourceSha256,
    double Peak,
    bool Reused,
    double ElapsedMilliseconds)
{
    public PcmProcessingPath? Path { get; init; }
}
