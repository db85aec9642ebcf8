/*
 * Check reports a clip's output capability synchronously; DispatchAsync returns an operation with
 * publication details, Cancel and a completion task.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace NorreVio.Core.Contracts;

public interface IPcmOutput
{
	OutputCapability Check(PcmClip clip);

	Task<IPcmOutputOperation> DispatchAsync(PcmClip clip,
		CancellationToken cancellation);
}

public interface IPcmOutputOperation
{
	ProducerPublication Publication { get; }

	void Cancel();

	Task<PcmOutputResult> Completion { get; }
}

/// <summary>
/// Unknown is zero, so a default HealthStatus is Unknown.
/// </summary>
public enum HealthStatus
{
	Unknown,
	Good,
	Fail
}
