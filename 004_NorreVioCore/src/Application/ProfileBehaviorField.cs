/*
 * Three profile behavior fields; Visibility is member zero and therefore the default value.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum ProfileBehaviorField
{
	Visibility,
	OnDemandTimeoutMilliseconds,
	TacticalMouseEnabled
}
