namespace NorreVio.Core.Contracts;

public enum OutputEffect
{
    Unknown,
    NotStarted,
    Publishable,
    Published,
    NotPublished,
    Committed,
    CancelledBeforeCommit,
    Refused,
    BackendFailure,
    Active,
    Producer,
    NoEffect,
    SafeCollapse,
}
