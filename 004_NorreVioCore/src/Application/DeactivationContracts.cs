/*
 * Enumerations describing deactivation outcomes, cleanup progress, effective-profile retirement
 * stages and profile validation status. Retirement and deactivation each separate accepted, stale,
 * refused and uncertain results.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum DeactivateDiagnosis
{
	SavingRestorationChange, Deactivated, VerifiedInactive, StaleContext, ConflictingRequest,
	ConflictingTransition, InvalidAuthority, Closing,
	SettingsUnavailable, SettingsFailed, SettingsUncertain, Cancelled,
	GenerationExhausted, CleanupPending, CleanupFailed, UnexpectedFailure
}

public enum DeactivateCleanup { None, Pending, Joined, FailedOrUncertain }

public enum DeactivateDisposition { Accepted, AlreadyInactive, Clearing, Stale, Unavailable,
	Refused, FailedBeforeRetirement, Uncertain }

public enum EffectiveRetirementStatus {
	Validating, Clearing, Blocked, Invalid, Stale, Cancelled, Accepted,
	Started,
	Failed,
	RetrySave,
	Ready
}

/// <summary>
/// ReorderWorkspace maps Accepted to Applied, Pending to PendingValidation and Invalid to Refused.
/// </summary>
public enum ProfileValidationStatus { Accepted, Pending, Invalid }
