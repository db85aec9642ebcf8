/*
 * Defines where a playback observation came from, and an immutable snapshot of one playback's
 * observed state at a given sequence number.
 */
using System;
using System.Threading.Channels;

namespace NorreVio.Core.Contracts;

public enum PlaybackObservationSource
{
    AdmittedOutput,
    PcmOutput,
    Controlled,
    TerminalPtt,
    VisibilityTimeout,
    ActiveProcessExit,
    IndependentProof,
}

/// <summary>
/// Only PlaybackId, Sequence and Creation are required. Every other field defaults to unset, and
/// Source defaults to AdmittedOutput.
/// </summary>
public sealed record PlaybackObservationSnapshot(
    Guid PlaybackId, long Sequence, PlaybackCreationDisposition Creation,
    int NativeAttempt = 0, AdmissionObserved? Admission = null,
    FirstPublicationObserved? FirstPublication = null,
    TransmissionTerminalObserved? Terminal = null, bool StopRequested = false,
    LogicalRetired? Retirement = null, string? ObservationDiagnostic = null,
    PlaybackObservationSource Source = PlaybackObservationSource.AdmittedOutput);
