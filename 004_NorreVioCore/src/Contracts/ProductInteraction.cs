/*
 * Immutable records describe a radial session's state snapshot, with a shared inactive default.
 * They also describe the outcome of playing a sample and a waveform peak. A helper builds the
 * short test tone that is played.
 */
using NorreVio.Core.Domain;
using System;
using System.Linq;

namespace NorreVio.Core.Contracts;

public sealed record RadialSessionView(
    Guid? SessionId,
    RadialSessionPhase Phase,
    Guid? ProfileId,
    long? EffectiveRevision,
    Guid? PageId,
    long ContextGeneration,
    long PageGeneration,
    long? GeometryGeneration,
    double X,
    double Y,
    double UsableRadius,
    Guid? TargetSlotId,
    Guid? InputSource,
    int? ControllingModifier,
    long? ModifierCycle,
    int? Primary,
    long? PrimaryCycle,
    bool PrimaryHeld,
    long? TerminalCutoff,
    string? Diagnostic)
{
    /// <summary>
    /// This property sits outside the positional parameters, so it stays 96 unless set in an
    /// initializer or a with-expression.
    /// </summary>
    public uint DisplayDpi { get; init; } = 96;
    /// <summary>
    /// Every nullable field is null here, generations and coordinates are zero and PrimaryHeld is
    /// false.
    /// </summary>
    public static RadialSessionView Inactive { get; } = new(null, RadialSessionPhase.Inactive, null, null, null, 0, 0, null, 0, 0, 0, null, null, null, null, null, null, false, null, null);
}
public static class TrySampleSignal
{
    public const int SampleRate = 48_000;
    public const int Frames = 7_680;
    /// <summary>
    /// 7,680 frames at 48,000 Hz gives 0.16 seconds of a 440 Hz sine at amplitude 0.04, and each
    /// call allocates a new array.
    /// </summary>
    public static float[] Generate() => Enumerable.Range(0, Frames).Select(i => (float)(0.04 * Math.Sin(2 * Math.PI * 440 * i / SampleRate))).ToArray();
}
public sealed record SampleListeningResult(Guid OperationId, LocalOutputPreference Output, LocalRenderResult Render, string Detail, long ScheduledTick, long RenderRequestedTick, long CompletedTick);
public sealed record WaveformPeak(float Minimum, float Maximum);
