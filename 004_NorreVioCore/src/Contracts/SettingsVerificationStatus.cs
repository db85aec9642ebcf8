namespace NorreVio.Core.Contracts;

public enum SettingsVerificationStatus
{
    Verified,
    ConfirmedCurrent,
    ConfirmedPrevious,
    ConfirmedPreviousOrIntended,
    ConflictingBytes,
    ContinuityViolation,
    UnknownRequired
}
