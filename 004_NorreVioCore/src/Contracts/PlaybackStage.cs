/*
 * Names playback stages from Starting through TechnicalFailed; Starting is the zero value and
 * therefore the default.
 */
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
    Cancelling,
    Cancelled,
    Completed,
    AssetInvalid,
    EndpointUnavailable,
    Rejected,
    Blocked,
    Failed,
    TechnicalFailed
}
