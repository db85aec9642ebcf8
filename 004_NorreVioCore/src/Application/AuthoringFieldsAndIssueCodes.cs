/*
 * Enumerations identifying which authoring field an issue concerns and which coded issue kind was
 * raised. Together they let a caller attach a classified issue to a specific input.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum AuthoringField
{
	ProfileName,
	PageName,
	SlotLabel,
	VariantLabel,
	PitchSemitones,
	Speed,
	SlotGain,
	VariantGain,
	SelectionMode,
	PlaybackPolicy,
	PositionBinding,
	PageNavigationBinding,
	IndependentBinding,
	AudioAsset,
	Recording,
	Preview,
	ProfilePublication,
	ProfileSave,
	OverlayVisibility,
	OnDemandTimeout,
	TacticalMousePreference,
	TacticalHoldBinding,
	TacticalNavigationBinding,
	HideOverlayBinding,
	CurrentProfile,
	Operation,
	CurrentTarget
}

/// <summary>
/// Codes distinguish stale input, ownership, value, binding, validation, asset, save and
/// gameplay-processing failures.
/// </summary>
public enum AuthoringIssueCode
{
	StaleWorkspace,
	StaleRevision,
	OwnerUnavailable,
	InvalidValue,
	BindingConflict,
	ValidationPending,
	PublicationInvalid,
	AssetFailure,
	SaveFailed,
	OperationFailure,
	GameplayDurationExceeded,
	GameplayProcessingFailed,
	ValidationFailed,
	VariantIneligible
}
