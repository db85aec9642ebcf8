namespace NorreVio.Core.Contracts;

public enum SettingsVerificationStatus
{
    Verified,
    VerifiedByIdentity,
    Confirmed,
    ConfirmedCurrent,
    ConfirmedPrevious,
    ConfirmedPreviousOrIntended,
    Matched,
    ConflictingBytes,
    ContinuityViolation,
    UnknownRequired
}
