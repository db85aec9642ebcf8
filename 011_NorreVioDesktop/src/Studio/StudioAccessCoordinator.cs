namespace NorreVio.Desktop.Studio;

internal enum BetaAccessReason
{
    None = 0,
    FirstRun = 1,
    Expired = 2,
    NoLongerValid = 3,
    InvalidKey = 4,
    KeyFormat = 5,
    OtherTester = 6
}

internal enum BetaAccessState
{
    Granted = 0,
    NeedsKey = 1,
    Unreachable = 2,
    Unavailable = 3
}

internal enum CommunityAccess
{
    Ready = 0,
    NotConfigured = 1,
    NotAuthorized = 2,
    Unavailable = 3
}

internal enum CommunityOriginKind
{
    Downloaded = 0,
    Published = 1
}
