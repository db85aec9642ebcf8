/*
 * Inspects an asset reference asynchronously and returns its waveform, taking a cancellation
 * token.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IAudioWaveform
{
	Task<AudioWaveform> InspectWaveformAsync(AssetReference asset, CancellationToken cancellation);
}
