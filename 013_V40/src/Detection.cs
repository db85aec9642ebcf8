/*
 * Records for an audio buffer and for a tone detection result.
 */
namespace V40;

internal sealed record Wave(int Rate, int Channels, float[] Samples);
internal sealed record Detection(
    bool Passed,
    double Full,
    double[] Quarters,
    double Wrong,
    double Baseline,
    double Rms,
    double Required,
    int Offset);
