/*
 * Preservation gathers predecessor playback requests and releases asynchronously with an optional
 * string; the observed output adds state events, reconciliation and a currency check keyed by scan
 * code.
 */
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IPlaybackPreservation
{
	void Include(System.Collections.Immutable.ImmutableArray<PlaybackRequest>
		predecessors);

	Task<string?> ReleaseAsync();
}

public interface IObservedPttOutput : IPttOutput
{
	event System.Action<int>? StateChanged;

	Task<KeyOperationResult> ReconcileAsync(int scanCode,
		System.Func<PttDemandAuthority> automatedDemand);

	bool IsCurrent(int scanCode, KeyOperationResult result);
}
