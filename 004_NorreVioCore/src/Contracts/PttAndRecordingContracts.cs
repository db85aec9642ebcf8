/*
 * Holds push-to-talk state, the presentation of its results, and recording capture contracts.
 * PttResultPresentation keeps presentation text beside key results, start activations and failure
 * episodes in weak tables, so text follows an error from a key result into a rejected activation
 * and then into an episode. RecordingDuration caps a capture at 10 × speed seconds, never more
 * than 10, and gives the matching frame limit. RecordingCaptureState derives elapsed and remaining
 * seconds from the captured frames.
 */
using NorreVio.Core.Domain;
using System.Runtime.CompilerServices;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Snapshot of the push-to-talk key; Satisfaction defaults to Simulated, the only KeySatisfaction
/// member, and AutomatedRequired defaults to false.
/// </summary>
public sealed record PttState(
    int ScanCode,
    int Demands,
    bool OwnedDown,
    bool PhysicalHeld,
    string Error,
    KeySatisfaction Satisfaction = KeySatisfaction.Simulated,
    bool AutomatedRequired = false);

public static class PttResultPresentation
{
    /// <summary>
    /// Weak tables compare keys by object identity and do not keep them alive, so text disappears
    /// with its result, and a different instance with equal values finds nothing.
    /// </summary>
    private static readonly ConditionalWeakTable<KeyOperationResult, PresentationText> values = new();
    private static readonly ConditionalWeakTable<StartActivation, PresentationText> activations = new();
    private static readonly ConditionalWeakTable<GameplayFailureEpisode, PresentationText> episodes = new();

    /// <summary>
    /// A null error attaches nothing, and the result is returned either way; Add throws if this
    /// same instance already has text, so each result can be attached only once.
    /// </summary>
    public static KeyOperationResult Attach(KeyOperationResult result, PresentationText error)
    {
        if (error is not null) values.Add(result, error);
        return result;
    }

    /// <summary>
    /// Attached text is used only while its Canonical still equals the result's Error; otherwise,
    /// or when nothing is attached, the raw error is wrapped. A result with no Error gives null.
    /// </summary>
    public static PresentationText? For(KeyOperationResult result)
    {
        var error = result.Error;
        if (error is null) return null;
        return values.TryGetValue(result, out var value) && value.Canonical == error
            ? value
            : PresentationText.Raw(error);
    }

    /// <summary>
    /// Prefixes the error with "Input/PTT: " and, if the key result has text, attaches a copy whose
    /// Canonical is the prefixed string so that For(StartActivation) accepts it; the error "busy"
    /// becomes "Input/PTT: busy".
    /// </summary>
    public static StartActivation Rejected(KeyOperationResult result)
    {
        var activation = new StartActivation(false, $"Input/PTT: {result.Error}");
        if (For(result) is { } text)
            activations.Add(activation, text with { Canonical = activation.Error });
        return activation;
    }

    /// <summary>
    /// Applies the same Canonical check as for key results, against the activation's own prefixed
    /// error.
    /// </summary>
    public static PresentationText? For(StartActivation result)
    {
        var error = result.Error;
        if (error is null) return null;
        return activations.TryGetValue(result, out var text) && text.Canonical == error
            ? text
            : PresentationText.Raw(error);
    }

    /// <summary>
    /// Records text only for a failed activation whose text has a non-null Key; Remove before Add
    /// lets a later activation replace an episode's earlier text instead of throwing.
    /// </summary>
    public static void Attach(GameplayFailureEpisode episode, StartActivation activation)
    {
        if (activation.Success || For(activation) is not { Key: not null } error) return;
        episodes.Remove(episode);
        episodes.Add(episode, error);
    }

    /// <summary>
    /// Returns the episode's text without any Canonical check, or null when none was attached.
    /// </summary>
    public static PresentationText? For(GameplayFailureEpisode episode) =>
        episodes.TryGetValue(episode, out var error) ? error : null;
}

public sealed record RecordingEndpoint(
    EndpointIdentity Id,
    string Name,
    bool IsWindowsDefault);

public sealed record RecordingCaptureRequest(
    Guid Id,
    EndpointIdentity Endpoint,
    float Speed)
{
    public double MaximumSeconds => RecordingDuration.MaximumSeconds(Speed);
}

public static class RecordingDuration
{
    /// <summary>
    /// Throws for zero, negative, NaN or infinite speed; otherwise returns 10 × speed seconds
    /// capped at 10, so speed 0.5 gives 5 and speed 2 gives 10.
    /// </summary>
    public static double MaximumSeconds(float speed)
    {
        if (!float.IsFinite(speed) || speed <= 0f)
            throw new ArgumentOutOfRangeException(nameof(speed), "Recording Speed must be positive and finite.");
        return Math.Min(10d, 10d * speed);
    }

    /// <summary>
    /// Gives the frame limit that matches MaximumSeconds without floating-point rounding; the
    /// MaximumSeconds call only validates speed. Any speed of 1 or more gives 10 × sampleRate
    /// frames.
    /// </summary>
    public static long MaximumFrames(float speed, int sampleRate)
    {
        _ = MaximumSeconds(speed);
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (speed >= 1f) return 10L * sampleRate;
        const uint ExponentMask = 0x7f800000;
        const uint MantissaMask = 0x007fffff;
        const uint ContinuingMantissaBit = 0x00800000;
        // An IEEE 754 single equals mantissa × 2^(exponent − 150) with the hidden bit set for
        // normal values, or mantissa × 2^−149 for subnormals, so shifting exact right by shift
        // yields floor(10 × sampleRate × speed).
        var bits = BitConverter.SingleToUInt32Bits(speed);
        var exponent = (int)((bits & ExponentMask) >> 23);
        var mantissa = bits & MantissaMask;
        if (exponent != 0) mantissa |= ContinuingMantissaBit;
        var shift = exponent == 0 ? 149 : 150 - exponent; // exact dyadic multiplication is required
        // The mantissa is below 2^24 and 10 × sampleRate is below 2^35, so the product fits in a
        // long. Trace: speed 0.5f has exponent 126, mantissa 2^23 and shift 24, so at 48000 Hz the
        // result is 10 × 48000 × 2^23 >> 24 = 240000.
        var exact = 10L * sampleRate * (long)mantissa;
        // C# takes a long shift count modulo 64, so very small speeds would shift by the wrong
        // amount; returning 0 from shift 63 upward matches the true floor, because exact stays
        // below 2^59.
        return shift >= 63 ? 0 : exact >> shift;
    }
}

public sealed record RecordingSignal(
    long ThroughFrame,
    float Peak,
    float Rms);

/// <summary>
/// MaximumFrames is stored as given, while MaximumSeconds comes from the request's speed.
/// </summary>
public sealed record RecordingCaptureState(
    RecordingCaptureRequest Request,
    RecordingCaptureStage Stage,
    long CapturedFrames = 0,
    int SampleRate = 0,
    long MaximumFrames = 0,
    string? Detail = null)
{
    public RecordingSignal? Signal { get; init; }

    public double MaximumSeconds => Request.MaximumSeconds;

    /// <summary>
    /// Zero until a positive sample rate is known; 24000 frames at 48000 Hz read as 0.5 seconds.
    /// </summary>
    public double ElapsedSeconds => SampleRate <= 0
        ? 0
        : CapturedFrames / (double)SampleRate;

    /// <summary>
    /// Clamped at zero, so a capture past the limit never reports negative time.
    /// </summary>
    public double RemainingSeconds => Math.Max(0, MaximumSeconds - ElapsedSeconds);
}
