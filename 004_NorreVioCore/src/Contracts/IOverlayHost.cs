/*
 * Single async entry point that runs an overlay request and returns its result.
 */
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IOverlayHost
{
	Task<OverlayHostResult> ExecuteAsync(OverlayHostRequest request, CancellationToken cancellation);
}
