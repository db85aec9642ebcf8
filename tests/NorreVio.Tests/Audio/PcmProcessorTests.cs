/*
 * Runs PcmProcessor on generated 440 Hz sines at 48 kHz mono. Each test checks which path the
 * processor takes (the Signalsmith adapter, the neutral bypass or the out-of-range bypass), along
 * with the output length, level, pitch and reuse through ProcessedPcmCache. ProcessingSettings is
 * read as gain, pitch in semitones and speed: speed divides the frame count, and 12 semitones
 * doubles the frequency.
 */
using System.Collections.Immutable;
using NorreVio.Audio;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Tests.Audio;

public sealed class PcmProcessorTests
{
    private static PreparedPcm Sine(int frames, float amplitude = 0.5f) =>
        new(48_000, 1, [.. Enumerable.Range(0, frames).Select(i => amplitude * MathF.Sin(2 * MathF.PI * 440 * i / 48_000))],
            new(frames, 48_000));

    [Fact]
    public void Speed_change_through_the_native_adapter_scales_the_frame_count()
    {
        // Speed 2 on 96_000 frames yields 48_000.
        var result = new PcmProcessor().Process(new(Sine(96_000), 1f, new ProcessingSettings(1, 0, 2f)));

        Assert.True(result.Success, result.Detail);
        Assert.Equal(PcmProcessingPath.Signalsmith, result.Path);
        Assert.Equal(48_000, result.Pcm!.Frames);
        // The first 100 ms are skipped before measuring; the RMS must stay within 20% of 0.5/√2 ≈
        // 0.354.
        Assert.InRange(AudioInput.Rms(result.Pcm.Samples.Skip(4_800).Take(38_400)), 0.5 / Math.Sqrt(2) * 0.8, 0.5 / Math.Sqrt(2) * 1.2);
    }

    [Fact]
    public void Processed_pcm_is_reused_from_the_disk_cache_by_a_later_processor()
    {
        var root = Directory.CreateTempSubdirectory("norrevio-cache-").FullName;
        try
        {
            var source = Sine(96_000);
            var settings = new ProcessingSettings(1, 2, 1.5f);
            // Two processors use separate cache objects over one root, so the second can only
            // reuse the result from disk.
            var first = new PcmProcessor { Cache = new ProcessedPcmCache(root) }.Process(new(source, 1f, settings));
            var later = new PcmProcessor { Cache = new ProcessedPcmCache(root) }.Process(new(source, 1f, settings));

            Assert.Equal((true, false, true, true), (first.Success, first.Reused, later.Success, later.Reused));
            // 96_000 / 1.5 = 64_000 frames.
            Assert.Equal(64_000, later.Pcm!.Frames);
            Assert.Equal(first.Pcm!.Samples.ToArray(), later.Pcm.Samples.ToArray());
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Pitch_alone_keeps_the_length_and_moves_the_tone()
    {
        var source = Sine(48_000);
        var result = new PcmProcessor().Process(new(source, 1f, new ProcessingSettings(1, 12, 1f)));

        Assert.True(result.Success, result.Detail);
        Assert.Equal(48_000, result.Pcm!.Frames);
        // Counts upward zero crossings in samples 9_600 to 38_399, a 0.6 s window away from both
        // ends: about 264 at 440 Hz, and about 528 an octave up.
        static int Crossings(ImmutableArray<float> samples) =>
            Enumerable.Range(9_600, 28_800).Count(i => samples[i - 1] < 0 && samples[i] >= 0);
        Assert.InRange(Crossings(result.Pcm.Samples), 2 * Crossings(source.Samples) - 10, 2 * Crossings(source.Samples) + 10);
    }

    [Fact]
    public void Neutral_settings_bypass_the_adapter_and_apply_gain()
    {
        // Peak 0.5 × request gain 0.5 × settings gain 0.5 gives 0.125; pitch 0 and speed 1 need no
        // adapter.
        var result = new PcmProcessor().Process(new(Sine(4_800), 0.5f, new ProcessingSettings(0.5f, 0, 1)));

        Assert.Equal(PcmProcessingPath.NeutralBypass, result.Path);
        Assert.Equal(0.125, result.Peak, 0.001);
    }

    [Fact]
    public void Invalid_input_and_parameters_are_refused()
    {
        var processor = new PcmProcessor();
        // Speed 0 is refused as a parameter error.
        Assert.Equal(PcmProcessingFailure.InvalidParameters,
            processor.Process(new(Sine(4_800), 1f, new ProcessingSettings(1, 0, 0))).Failure);
        // A one-frame input at 44_100 Hz is refused as an input error.
        Assert.Equal(PcmProcessingFailure.InvalidInput,
            processor.Process(new(new PreparedPcm(44_100, 1, [0.1f], new(1, 44_100)), 1f, new ProcessingSettings())).Failure);
    }

    [Fact]
    public void A_ratio_outside_the_adapter_range_plays_unprocessed()
    {
        // Speed 8 is outside the adapter's range, so the 96_000 frames pass through unchanged and
        // the result still succeeds.
        var result = new PcmProcessor().Process(new(Sine(96_000), 1f, new ProcessingSettings(1, 0, 8f)));

        Assert.Equal((true, PcmProcessingPath.NumericalIneligibilityBypass, 96_000),
            (result.Success, result.Path!.Value, result.Pcm!.Frames));
    }
}
