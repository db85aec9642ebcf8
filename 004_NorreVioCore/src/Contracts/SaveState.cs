namespace NorreVio.Core.Contracts;

public enum SaveState
{
    None,
    Clean,
    Pristine,
    Unchanged,
    Dirty,
    Pending,
    Saving,
    Committing,
    Saved,
    Durable,
    Failed,
    SaveFailed,
    RetryAvailable,
    Conflict,
    Deleted,
    Discarded,
    Missing,
    NotOpen,
    NoProfile
}
