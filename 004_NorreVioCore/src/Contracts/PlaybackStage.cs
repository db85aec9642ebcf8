namespace NorreVio.Core.Contracts;

public enum PlaybackStage
{
    Starting,
    Prepared,
    ConfiguredVariants,
    Observed,
    Active,
    Playing,
    Monitoring,
    WaitingForPttStop,
    TemporarilyReserved,
    Cancelling,
    Cancelled,
    Completed,
    IgnoredWhilePlaying,
    NoPlayableVariants,
    AssetInvalid,
    EndpointUnavailable,
    RouteRejected,
    Rejected,
    Blocked,
    Failed,
    TechnicalFailed
}
