/*
 * Three profile audio readiness states; Preparing is zero and therefore the default.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum ProfileAudioReadiness
{
	Preparing,
	Ready,
	NeedsAttention
}
