/*
 * Names settings verification results; ConfirmedCurrent is the zero member.
 */
namespace NorreVio.Core.Contracts;

public enum SettingsVerificationStatus
{
    ConfirmedCurrent,
    ConfirmedPrevious,
    ConfirmedPreviousOrIntended,
    ContinuityViolation,
    UnknownRequired
}
