/*
 * Six reasons for a profile transition; Activation is zero, the default.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

public enum ProfileTransitionReason
{
	Activation,
	Deactivation,
	ProtectedEmpty,
	ProfileDeletion,
	InvalidContext,
	LicenseSessionClear
}
