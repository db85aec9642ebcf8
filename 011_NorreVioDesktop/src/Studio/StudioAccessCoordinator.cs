/*
 * Declares three internal enums with explicit integer values, so each member keeps its number even
 * if members are reordered. Unreachable exists both as a reason and as a state, in separate types.
 */
namespace NorreVio.Desktop.Studio;

internal enum BetaAccessReason
{
    None = 0,
    FirstRun = 1,
    Expired = 2,
    NoLongerValid = 3,
    InvalidKey = 4,
    KeyFormat = 5,
    OtherTester = 6,
    Unreachable = 7
}

internal enum BetaAccessState
{
    Granted = 0,
    NeedsKey = 1,
    Unreachable = 2,
    Unavailable = 3,
    Action = 4,
    Remote = 5,
    Revoked = 6
}

internal enum CommunityAccessState
{
    Ready = 0,
    NotConfigured = 1,
    NotAuthorized = 2,
    Unavailable = 3
}

