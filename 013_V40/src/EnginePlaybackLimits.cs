/*
 * Holds four time budgets for the lifecycle of one selected playback. They are validated once at
 * construction and exposed read-only.
 */
using System.Threading.Channels;
using NAudio.Wave;
using System.Text.Json.Nodes;
using System.Text.Json;
using Microsoft.Win32;

namespace V40;

/// <summary>Total bounded lifecycle calibration for one selected playback.</summary>
public sealed record EnginePlaybackLimits
{
    public EnginePlaybackLimits(
        TimeSpan authorizationWait,
        TimeSpan authorizedTransmission,
        TimeSpan retirementObservation,
        TimeSpan completionNotificationMargin)
    {
        // Each value must be strictly positive and not TimeSpan.MaxValue; for example,
        // TimeSpan.Zero or a negative margin throws. The exception always names authorizationWait,
        // whichever argument failed.
        foreach (var value in new[]
            {
                authorizationWait, authorizedTransmission,
                retirementObservation, completionNotificationMargin
            })
            if (value <= TimeSpan.Zero || value == TimeSpan.MaxValue)
                throw new ArgumentOutOfRangeException(
                    nameof(authorizationWait), "Finite positive composition limits required");
        AuthorizationWait = authorizationWait;
        AuthorizedTransmission = authorizedTransmission;
        RetirementObservation = retirementObservation;
        CompletionNotificationMargin = completionNotificationMargin;
    }
    public TimeSpan AuthorizationWait { get; }
    public TimeSpan AuthorizedTransmission { get; }
    public TimeSpan RetirementObservation { get; }
    public TimeSpan CompletionNotificationMargin { get; }
}
