/*
 * Ten recording stages; Ready is zero and the default, and Options and Review are declared last.
 */
using System.Collections.Immutable;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum RecordingStage
{
	Ready,
	Starting,
	Capturing,
	Finalizing,
	Validating,
	Published,
	Rejected,
	Cancelled,
	Options,
	Review
}
