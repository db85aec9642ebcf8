/*
 * Attaches presentation text to waveform results without changing the record, and falls back to
 * the raw error or an empty string.
 */
namespace NorreVio.Core.Contracts;

using System.Runtime.CompilerServices;

public static class WaveformPresentation
{
    private static readonly ConditionalWeakTable<AudioWaveform, PresentationText> values = new();
    public static AudioWaveform Attach(AudioWaveform result, PresentationText text)
    {
        // Keys match by reference, and Add throws if this same instance already has text.
        values.Add(result, text);
        return result;
    }

    public static PresentationText For(AudioWaveform result)
        => values.TryGetValue(result, out PresentationText? text) ? text : PresentationText.Raw(result.Error ?? "");
}
