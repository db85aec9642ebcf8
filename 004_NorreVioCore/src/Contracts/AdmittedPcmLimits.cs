/*
 * Immutable record of four time limits that travel together as one value.
 */
using System;

namespace NorreVio.Core.Contracts
{
	public sealed record AdmittedPcmLimits(TimeSpan AuthorizationWait,TimeSpan AuthorizedTransmission,TimeSpan RetirementObservation,TimeSpan CompletionNotificationMargin);
}
