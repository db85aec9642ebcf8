/*
 * Gain, pitch and speed settings, resolved per variant from defaults and profile processing.
 */
namespace NorreVio.Core.Domain;

public sealed record ProcessingSettings(float Gain = 1, float PitchSemitones = 0, float Speed = 1);

public sealed record ProfileProcessing(float PitchSemitones = 0, float Speed = 1);

public sealed record GainSettings(float Gain = 1);

public sealed record VariantSettings(float? Gain = null)
{
    public VariantTrim Trim { get; init; }

    public ProcessingSettings Resolve(GainSettings defaults, ProfileProcessing processing)
    {
        // A null Gain falls back to defaults.Gain, while pitch and speed always come from the
        // profile processing.
        return new ProcessingSettings(Gain ?? defaults.Gain, processing.PitchSemitones, processing.Speed);
    }
}
