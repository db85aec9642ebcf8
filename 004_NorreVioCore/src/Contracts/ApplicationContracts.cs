/*
 * Declares six plain enums shared across appearance editing, saving and command handling, none
 * with explicit values, so each defaults to its first member.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public enum AppearanceEditKind
{
	Editor,
	PositionDrag
}

public enum AppearanceEditorEligibility
{
	Eligible,
	OverlayIneligible,
	InteractionRequired,
	HostUnavailable,
	AuthoringUnavailable
}

public enum AppearanceField
{
	SelectedStyle,
	Scale,
	Orientation,
	Position,
	FontFamily,
	FontSizeDip,
	FontWeight,
	TextRgb,
	SecondaryTextRgb,
	BackgroundRgb,
	BackgroundOpacity,
	AccentRgb,
	BorderRgb,
	BorderOpacity,
	BorderWidthDip,
	CornerRadiusDip,
	PresetVersion
}

/// <summary>
/// SavedWithCleanupWarning is a separate member from Saved, so a test for Saved alone does not
/// match it.
/// </summary>
public enum AppearanceSaveStatus
{
	SavePending,
	SaveRunning,
	Saved,
	SaveFailed,
	Uncertain,
	SavedWithCleanupWarning
}

/// <summary>
/// Nineteen distinct members, including near pairs such as Accepted and Success or Stale and
/// StaleContext; a switch has to handle each one separately.
/// </summary>
public enum ApplicationCommandDisposition
{
	Accepted,
	NoChange,
	Pending,
	Refused,
	Stale,
	Conflict,
	Unavailable,
	Failed,
	Superseded,
	StaleContext,
	Rejected,
	Success,
	Ignored,
	Closing,
	Changed,
	RestoreFailed,
	Busy,
	Blocked,
	AlreadyCurrent
}

/// <summary>
/// Twenty-six commit outcomes; Committed is member zero, so a default or unset CommitOutcome reads
/// as Committed.
/// </summary>
public enum CommitOutcome
{
	Committed,
	NotCommitted,
	Uncertain,
	Failed,
	AcknowledgedFalse,
	NoChange,
	ConfirmedNotSaved,
	Unknown,
	Ineffective,
	Corrupted,
	Conflict,
	RecoveryNeeded,
	Invalid,
	DefinitelyNotCommitted,
	Conflicted,
	UnknownAfterInterruption,
	Rejected,
	PreCommitFailure,
	Indeterminate,
	CompletionUnknown,
	RolledBack,
	NotApplied,
	ImportFailed,
	EffectUnknown,
	DefinitelyNotWritten,
	Blocked
}
