using NAudio.Wave;

namespace V40;

/// <summary>Audio buffers for the diagnostic path: loading captures, mono resampling and reference detection.</summary>
internal static class Signal
{
    const int DetectionRate = 12000;

    /// <summary>Reads a WAV file (PCM or IEEE float, any channel count) as interleaved float samples.</summary>
    internal static Wave Load(string path)
    {
        using var reader = new WaveFileReader(path);
        var provider = reader.ToSampleProvider();
        var samples = new List<float>();
        var buffer = new float[provider.WaveFormat.SampleRate * provider.WaveFormat.Channels];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            samples.AddRange(buffer.AsSpan(0, read).ToArray());
        return new(provider.WaveFormat.SampleRate, provider.WaveFormat.Channels, [.. samples]);
    }

    /// <summary>Averages the channels and resamples linearly to the given rate.</summary>
    internal static float[] Mono(Wave wave, int rate)
    {
        Evidence.Require(wave.Rate > 0 && wave.Channels > 0 && rate > 0, "Invalid audio format");
        int frames = wave.Samples.Length / wave.Channels;
        var mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < wave.Channels; c++) sum += wave.Samples[f * wave.Channels + c];
            mono[f] = sum / wave.Channels;
        }
        if (wave.Rate == rate || frames == 0) return mono;
        int length = (int)((long)frames * rate / wave.Rate);
        var output = new float[length];
        for (int i = 0; i < length; i++)
        {
            double position = (double)i * wave.Rate / rate;
            int index = (int)position;
            double fraction = position - index;
            float a = mono[Math.Min(index, frames - 1)], b = mono[Math.Min(index + 1, frames - 1)];
            output[i] = (float)(a + (b - a) * fraction);
        }
        return output;
    }

    static double Correlation(float[] signal, int offset, ReadOnlySpan<float> reference)
    {
        double dot = 0, energy = 0, referenceEnergy = 0;
        for (int i = 0; i < reference.Length; i++)
        {
            double s = offset + i < signal.Length ? signal[offset + i] : 0;
            dot += s * reference[i]; energy += s * s; referenceEnergy += reference[i] * (double)reference[i];
        }
        return energy <= 0 || referenceEnergy <= 0 ? 0 : dot / Math.Sqrt(energy * referenceEnergy);
    }

    static (double Value, int Offset) Best(float[] signal, int from, int to, ReadOnlySpan<float> reference)
    {
        (double Value, int Offset) best = (0, Math.Max(0, from));
        for (int offset = Math.Max(0, from); offset <= to && offset < signal.Length; offset++)
        {
            var c = Correlation(signal, offset, reference);
            if (c > best.Value) best = (c, offset);
        }
        return best;
    }

    /// <summary>
    /// Looks for the reference in the capture after the trigger, at 12 kHz. The whole reference and each of its
    /// quarters must correlate at the same offset clearly above the pre-trigger baseline and above a
    /// time-reversed (wrong) reference. The offset is in 12 kHz frames from the start of the capture.
    /// </summary>
    internal static Detection Detect(Wave capture, Wave reference, double triggerSeconds)
    {
        var signal = Mono(capture, DetectionRate);
        var wanted = Mono(reference, DetectionRate);
        Evidence.Require(wanted.Length >= 4, "Reference too short for detection");
        int trigger = (int)Math.Max(0, triggerSeconds * DetectionRate);
        int window = wanted.Length + DetectionRate;
        var full = Best(signal, trigger, trigger + window, wanted);
        var quarter = wanted.Length / 4;
        var quarters = Enumerable.Range(0, 4)
            .Select(q => Correlation(signal, full.Offset + q * quarter, wanted.AsSpan(q * quarter, quarter))).ToArray();
        var reversed = wanted.Reverse().ToArray();
        var wrong = Best(signal, trigger, trigger + window, reversed).Value;
        var baseline = trigger > wanted.Length ? Best(signal, 0, trigger - wanted.Length, wanted).Value : 0;
        double sum = 0; int count = 0;
        for (int i = full.Offset; i < Math.Min(signal.Length, full.Offset + wanted.Length); i++, count++) sum += signal[i] * (double)signal[i];
        var rms = count == 0 ? 0 : Math.Sqrt(sum / count);
        var required = Math.Max(0.5, Math.Max(baseline, wrong) * 2);
        bool passed = rms > 1e-4 && full.Value >= required && quarters.All(q => q >= required * 0.75);
        return new(passed, full.Value, quarters, wrong, baseline, rms, required, full.Offset);
    }
}
