/*
 * Records one portability recovery entry with its result and returns a DocumentWrite; cancellation
 * defaults to CancellationToken.None.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IPortabilityRecoveryObservationStore
{
	Task<DocumentWrite> RecordPortabilityObservationAsync(
		PortabilityRecoveryEntry entry,
		PortabilityRecoveryResult result,
		CancellationToken cancellation = default);
}
