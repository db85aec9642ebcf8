/*
 * Admits a PCM clip, given predecessor operations to replace and a lifetime token; Limits exposes
 * the output's bounds.
 */
using System.Collections.Immutable;
using System.Threading;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IAdmittedPcmOutput
{
	AdmittedPcmLimits Limits { get; }

	PcmAdmission Admit(PcmClip clip,
		ImmutableArray<IAdmittedPcmOperation> replacePredecessors,
		CancellationToken operationLifetime);
}
