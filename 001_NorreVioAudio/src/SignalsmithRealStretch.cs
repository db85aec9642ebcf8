/*
 * Two public enums classify PCM processing: the reasons it can fail, and which path it took,
 * either one of several bypasses or Signalsmith stretching.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace NorreVio.Audio;

public enum PcmProcessingFailure
{
    InvalidInput,
    InvalidParameters,
    UnsupportedRatio,
    UnsupportedShortInput,
    ResourceLimit,
    Cancelled,
    DependencyUnavailable,
    ProcessingFailed,
    NonFiniteOutput,
}
public enum PcmProcessingPath
{
    NeutralBypass,
    ShortClipBypass,
    Signalsmith,
    InsufficientContextBypass,
    NumericalIneligibilityBypass,
}
