/*
 * Checks a capture's transport timing by dividing the frames advanced between the first and last
 * audited packet by the packet-clock seconds between them, then comparing that rate with the
 * declared one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace V40;

internal sealed record TimingResult(
    bool Measured,
    bool Normal,
    double DeclaredRate,
    double EffectiveRate,
    double Ratio,
    string Reason);

internal static class SampleTiming
{
    internal static TimingResult Evaluate(JsonObject capture)
    {
        var declared = capture["rate"]!.GetValue<double>();
        var packets = capture["packetAudit"]?.AsArray();
        if(packets is null || packets.Count < 2)
            // Missing measurement is distinct from measured unhealthy transport.
            return new(false, false, declared, 0, 0, "Packet-clock evidence missing");
        var first = packets[0]!;
        var last = packets[^1]!;
        // The timestamps are in 100 ns units: a difference of 30,000,000 gives 3 s.
        var seconds = (last["qpc100ns"]!.GetValue<double>() - first["qpc100ns"]!.GetValue<double>()) / 10_000_000.0;
        var frames = last["position"]!.GetValue<double>() - first["position"]!.GetValue<double>();
        // For example, 144,000 frames over 3 s gives 48,000, a ratio of 1.0 against a declared
        // 48,000.
        var effective = seconds > 0 ? frames / seconds : 0;
        var ratio = effective / declared;
        // No gap counter is inferred from time; positions themselves must be contiguous.
        bool normal = seconds >= 2 && ratio >= 0.98 && ratio <= 1.02 && capture["positionGaps"]?.GetValue<int>() == 0;
        return new(
            true,
            normal,
            declared,
            effective,
            ratio,
            normal ? "Frame progression agrees with packet clock" : "Frame progression differs from declared sample rate or packet positions contain gaps");
    }
}
