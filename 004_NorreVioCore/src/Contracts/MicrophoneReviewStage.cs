/*
 * Has a single stage, Preparation, which is also the default value.
 */
namespace NorreVio.Core.Contracts;

public enum MicrophoneReviewStage
{
    Preparation
}
