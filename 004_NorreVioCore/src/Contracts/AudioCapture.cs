namespace NorreVio.Core.Contracts;

/// <summary>
/// Typed outcome of a recording request. Success means the speech window was
/// completely captured and the source carries an owned copy of the finalized
/// audio. Source must therefore be disposed by the consumer.
/// </summary>
public sealed record RecordingCaptureResult(
    RecordingCaptureState State,
    IRecordedAudioSource Source = null)
{
    public bool Success => State.Stage == RecordingCaptureStage.Captured && Source != null;

    public bool? ResourcesRetired { get; init; }

    /// <summary>
    /// Managed teardown fact for a terminal failure packet.
    /// </summary>
    public string RetirementError { get; init; }

    /// <summary>
    /// Native diagnostics correlated with this logical execution only.
    /// </summary>
    public RecordingCaptureDiagnostics Diagnostics { get; init; }
}

public sealed record RecordingNativeConfiguration(
    string ShareMode,
    int SampleRate,
    int Channels,
    int BitsPerSample,
    string Encoding,
    int BlockAlign,
    long RequestedBuffer100ns,
    int BufferFrames,
    long DefaultPeriod100ns,
    long MinimumPeriod100ns);

public sealed record RecordingTraceEvent(
    long Ticks,
    string Phase,
    long Frames = 0,
    int Flags = 0,
    long? DevicePosition = null,
    long? Qpc100ns = null,
    long? AcquiredTicks = null,
    long? ReleasedTicks = null,
    int? HResult = null);

/// <summary>
/// Native trace of one capture operation, correlated by its operation Guid.
/// </summary>
public sealed record RecordingCaptureDiagnostics(
    Guid OperationId,
    long OriginTicks,
    long Frequency,
    RecordingNativeConfiguration Configuration,
    IReadOnlyList<RecordingTraceEvent> Events,
    int OmittedEvents);
