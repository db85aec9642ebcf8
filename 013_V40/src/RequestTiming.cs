/*
 * Turns a capture's complete packet-receipt audit into timing facts about one request, whose start
 * and end are counter readings converted to seconds by dividing by frequency. Measure checks the
 * receipt protocol and packet population, then walks the packets in order, checking continuity
 * while finding the last packet that arrived before the request and the first that arrived at or
 * after its end. Any failed check, or any caught parse error, yields Unmeasured with a reason
 * instead of throwing.
 */
using System.Text.Json.Nodes;

namespace V40;

/// <summary>Current-window receipt facts supporting front-contact interpretation.</summary>
internal record RequestTiming(
    bool Measured,
    string Reason,
    double TriggerSeconds,
    long PreRequestFrames,
    int BeforePacket,
    int AfterPacket,
    double ReceiptBracketSeconds,
    double? CorrelatedOriginQpcSeconds)
{
    /// <summary>
    /// Packet indexes of -1 and a null origin mark that no bracketing packets were found.
    /// </summary>
    internal static RequestTiming Unmeasured(string reason)
        => new(false, reason, 0, 0, -1, -1, 0, null);
}

internal static class PacketRequestTiming
{
    internal static RequestTiming Measure(
        JsonObject capture, long requestBefore, long requestAfter, long frequency)
    {
        try
        {
            if (frequency <= 0 || requestBefore <= 0 || requestAfter < requestBefore)
                return RequestTiming.Unmeasured("Request publication interval unavailable");
            if (capture["receiptProtocol"]?.GetValue<string>()
                    != "complete-packet-receipts-v1"
                || capture["receiptAuditComplete"]?.GetValue<bool>() != true)
                return RequestTiming.Unmeasured("Complete packet-receipt protocol unavailable");
            double rate = capture["rate"]!.GetValue<double>();
            double total = capture["frames"]!.GetValue<double>();
            var packets = capture["packetAudit"]!.AsArray();
            if (!double.IsFinite(rate) || rate <= 0 || !double.IsFinite(total) || total <= 0
                || packets.Count < 2 || packets.Count != capture["packets"]!.GetValue<int>())
                return RequestTiming.Unmeasured("Packet audit population differs");
            double before = requestBefore / (double)frequency;
            double after = requestAfter / (double)frequency;
            // Allowed capture delay is buffer duration plus stream latency in 100 ns units; for
            // example, 480 frames at 48000 Hz plus 100000 units gives 0.01 + 0.01 = 0.02 s.
            double latency = capture["bufferFrames"]!.GetValue<double>() / rate
                + capture["streamLatency100ns"]!.GetValue<double>() / 10_000_000;
            if (!double.IsFinite(latency) || latency < 0)
                return RequestTiming.Unmeasured("Capture latency evidence invalid");
            long cumulative = 0, start = 0;
            double priorPosition = 0, priorArrival = 0,
                priorQpc = 0, firstQpc = 0, startSecond = 0, endSecond = 0;
            int start_i = -1, end_i = -1;
            bool ordered = true;
            for (int i = 0; i < packets.Count; i++)
            {
                var p = packets[i]!;
                double frame = p["captureFrame"]!.GetValue<double>();
                double chunk = p["frames"]!.GetValue<double>();
                double pos = p["position"]!.GetValue<double>();
                double arrival = p["arrival100ns"]!.GetValue<double>() / 10_000_000;
                double qpc = p["qpc100ns"]!.GetValue<double>() / 10_000_000;
                int flags = p["flags"]!.GetValue<int>();
                // Each packet must carry index i, start at the running frame total, and have a
                // whole positive chunk that fits in the remaining frames, with flag bit 4 clear;
                // later packets also need flag bit 1 clear, a position continuing the prior one,
                // non-decreasing arrival and strictly increasing qpc.
                if (p["packet"]!.GetValue<int>() != i
                    || !(new[] { frame, chunk, pos, arrival, qpc }.All(double.IsFinite)
                        && frame == cumulative && chunk > 0 && chunk == Math.Truncate(chunk)
                        && chunk <= total - cumulative && pos >= 0 && pos == Math.Truncate(pos)
                        && arrival > 0 && qpc > 0 && (flags & 4) == 0
                        && (i == 0 || ((flags & 1) == 0 && pos == priorPosition
                            && arrival >= priorArrival && qpc > priorQpc))))
                    return RequestTiming.Unmeasured(
                        "Packet continuity, receipt ordering or timestamp validity differs");
                cumulative = checked(cumulative + (long)chunk);
                priorPosition = pos + chunk; if (i == 0) firstQpc = qpc;
                // A qpc later than arrival, or a gap beyond latency plus the chunk's duration,
                // only clears ordered, which drops the origin from the result.
                if (qpc > arrival || arrival - qpc > latency + chunk / rate) ordered = false;
                // This keeps overwriting, so it ends on the last packet received before the
                // request, and start counts that packet's frames too.
                if (arrival < before) { start_i = i; start = cumulative; startSecond = arrival; }
                // The end_i < 0 test keeps only the first packet at or after the request end.
                if (end_i < 0 && arrival >= after) { end_i = i; endSecond = arrival; }
                priorArrival = arrival; priorQpc = qpc;
            }
            if (cumulative != total || start_i < 0 || end_i <= start_i || start >= total)
                return RequestTiming.Unmeasured("Recorded packets do not bracket the current publication");
            // TriggerSeconds is frames received before the request divided by rate; for example,
            // 4800 frames at 48000 Hz gives 0.1 s.
            return new RequestTiming(
                true,
                "Exact recorded PCM received before current request; no device-clock origin inferred",
                start / rate, start,
                start_i, end_i, endSecond - startSecond,
                ordered ? firstQpc : null);
        }
        catch (Exception error) when (error is InvalidOperationException
            or FormatException or OverflowException or NullReferenceException)
        {
            // Missing fields or values of the wrong kind surface here as one of the caught
            // exception types.
            return RequestTiming.Unmeasured("Malformed packet receipt evidence: " + error.GetType().Name);
        }
    }
}
