/*
 * Admission runs entirely under the engine gate. It first turns away a closing engine, a malformed
 * request or an unusable clip, then walks each distinct intended endpoint and each of its native
 * consumers, giving every accepted consumer a connection record and one lane. A lane is either
 * free or taken in succession from a predecessor, and it is reserved natively by prepare then
 * commit where the port supports it. If any member results, the operation is registered, tied to
 * its lifetime token and reported as Queued or Admitted; otherwise no state is kept and a refusal
 * disposition is returned.
 */
using System.Collections.Immutable;

namespace V40;

public sealed partial class NorreVioEngine
{
    /// <summary>
    /// An endpoint with no consumers is excluded without clearing capabilityOnly, so it alone
    /// cannot turn the result into AllUnavailable.
    /// </summary>
    const string NoConsumerExclusion = "No current native consumer; no capture/warm-up";
    const string LanesOwnedExclusion = "All four slots owned; no exact replaceable entitlement";

    /// <summary>
    /// Admits one logical playback: every intended endpoint's current native consumers that the transport rules
    /// admit each get one lane, reserved natively, taken over from a replaced predecessor where that predecessor
    /// holds it; nothing is published before the operation is authorized. Endpoints or consumers left out are
    /// returned as exclusions with their reason.
    /// </summary>
    EnginePlaybackAdmission AdmitManaged(EnginePlaybackRequest request, ReadOnlyMemory<float> mono48k,
        CancellationToken operationLifetime, bool legacy, bool preview, FunctionalRequest? diagnostic = null)
    {
        var none = ImmutableArray<EnginePlaybackOperation>.Empty;
        // A refusal carries no operation handle and no superseded predecessors.
        EnginePlaybackAdmission Refused(AdmissionDisposition disposition, string reference, ImmutableArray<EnginePlaybackExclusion> exclusions) =>
            new(disposition, null, reference, none, exclusions);
        lock (gate)
        {
            // A missing playback composition throws instead of returning a disposition.
            if (playbackClock is null || playbackEnvironment is null)
                throw new NotSupportedException("Managed playback composition absent");
            if (disposed || playbackClosing || stop.IsCancellationRequested || operationLifetime.IsCancellationRequested)
                return Refused(AdmissionDisposition.Cancelled, "Engine playback closing or operation lifetime ended", []);
            if (request is null || request.PlaybackId == Guid.Empty || request.Endpoints.IsDefault || !ValidHandles(request.ReplacePredecessors))
                return Refused(AdmissionDisposition.DispatchFailure, "Malformed playback request or foreign predecessor", []);
            // The clip is copied once and then bounded to 480,000 samples, which is ten seconds at
            // 48 kHz; an empty clip or one holding NaN or infinity is refused.
            var pcm = mono48k.ToArray();
            if (pcm.Length == 0 || pcm.Length > 480_000 || !pcm.All(float.IsFinite))
                return Refused(AdmissionDisposition.DispatchFailure, "One bounded finite 48kHz mono clip required", []);
            // Duplicates are dropped by ordinal comparison, so ["A", "A"] admits endpoint A only
            // once.
            var intent = request.Endpoints.Distinct(StringComparer.Ordinal).ToArray();
            if (intent.Length == 0) return Refused(AdmissionDisposition.SkippedNoIntent, "No endpoint intent", []);

            // The same clock reading drives reservation expiry and seeds the new state.
            var now = PlaybackNow(); ExpireReservations(now);
            var predecessors = request.ReplacePredecessors.Select(h => h.OperationId).ToHashSet();
            // The fence roots are the predecessor ids plus their own roots; they are handed to
            // every native reservation.
            var roots = new HashSet<Guid>(predecessors.Concat(request.ReplacePredecessors.SelectMany(h => h.FenceRoots)));
            var exclusions = ImmutableArray.CreateBuilder<EnginePlaybackExclusion>();
            var handle = new EnginePlaybackOperation(this, request.PlaybackId);
            var state = new PlaybackState(handle, pcm, now, predecessors, roots, ImmutableArray<EnginePlaybackExclusion>.Empty, legacy, preview);
            // This stays true unless an endpoint-level exclusion happens or a member is admitted.
            // Consumer-level exclusions leave it set, so a playback refused only at consumer level
            // reports SkippedCapability rather than AllUnavailable.
            bool capabilityOnly = true;
            foreach (var endpoint in intent)
            {
                // With a diagnostic request the endpoint must lie inside that lease; otherwise an
                // active audio job on the endpoint excludes it.
                if (diagnostic is not null ? !OwnDiagnostic(diagnostic, endpoint) : audioJobs.ContainsKey(endpoint))
                {
                    exclusions.Add(new(endpoint, null, diagnostic is not null ? "Endpoint is outside the exact diagnostic lease" : "Exact endpoint audio job active"));
                    capabilityOnly = false; continue;
                }
                ParticipationFacts facts;
                IManagedPlaybackPort[] ports;
                try
                {
                    // Only the listed exception types become exclusions; any other propagates out
                    // of the lock.
                    facts = playbackEnvironment.PlaybackFacts(environment.Current(endpoint));
                    var structural = Participation.Structural(facts, true);
                    if (!structural.Allowed) { exclusions.Add(new(endpoint, null, structural.Reason ?? "Not admitted")); capabilityOnly = false; continue; }
                    ports = playbackEnvironment.PlaybackConsumers(endpoint);
                }
                catch (Exception e) when (e is IOException or InvalidOperationException or KeyNotFoundException)
                {
                    exclusions.Add(new(endpoint, null, e.Message)); capabilityOnly = false; continue;
                }
                if (ports.Length == 0) { exclusions.Add(new(endpoint, null, NoConsumerExclusion)); continue; }
                foreach (var port in ports)
                {
                    var identity = port.Connection;
                    var transport = Participation.Transport(facts, identity, preview);
                    if (!transport.Allowed || !port.StrongFenceCapability)
                    {
                        exclusions.Add(new(endpoint, identity?.Consumer, transport.Reason ?? "Native consumer lacks strong fence capability"));
                        continue;
                    }
                    // Connection records are keyed by consumer identity and created on first
                    // sight, and they remain even when this consumer is excluded further down.
                    if (!playbackConnections.TryGetValue(identity!, out var connection))
                        playbackConnections.Add(identity!, connection = new PlaybackConnection(port, identity!));
                    if (connection.Faulted || connection.RetirementRequested)
                    {
                        exclusions.Add(new(endpoint, identity!.Consumer, connection.RetirementCause ?? "Native connection retiring"));
                        continue;
                    }
                    // A free lane, else a lane whose owner this playback replaces and which has no claimant yet.
                    int lane = Array.FindIndex(connection.Slots, s => s.Owner is null && s.Pending is null && s.Physical is null);
                    bool succession = false;
                    if (lane < 0)
                    {
                        lane = Array.FindIndex(connection.Slots, s => s.Owner is { } owner && s.Pending is null &&
                            predecessors.Contains(owner.Operation.Handle.OperationId));
                        succession = lane >= 0;
                    }
                    if (lane < 0) { exclusions.Add(new(endpoint, identity!.Consumer, LanesOwnedExclusion)); continue; }
                    // Ports without native reservations skip straight to a managed claim.
                    if (port is IManagedPlaybackReservations reservations)
                    {
                        try
                        {
                            // Commit follows only a successful prepare; a refused prepare leaves
                            // the lane unclaimed and the consumer excluded.
                            if (!reservations.PrepareReservation(handle.OperationId, lane, [.. roots]))
                            { exclusions.Add(new(endpoint, identity!.Consumer, "Native lane reservation refused")); continue; }
                            reservations.CommitReservation(handle.OperationId, lane);
                        }
                        catch (Exception e) when (e is IOException or InvalidOperationException)
                        { exclusions.Add(new(endpoint, identity!.Consumer, "Native lane reservation: " + e.Message)); continue; }
                    }
                    var member = new Contribution(state, connection, lane);
                    // In succession the predecessor stays Owner and this member waits as Pending;
                    // otherwise it owns the lane at once.
                    if (succession) connection.Slots[lane].Pending = member; else connection.Slots[lane].Owner = member;
                    state.Members.Add(member);
                    capabilityOnly = false;
                }
            }
            state.Exclusions = exclusions.ToImmutable();
            var reference = handle.OperationId.ToString("N");
            // Without members nothing is registered, so no cancellation callback or diagnostic
            // update follows.
            if (state.Members.Count == 0)
                return Refused(capabilityOnly ? AdmissionDisposition.SkippedCapability : AdmissionDisposition.AllUnavailable, reference, state.Exclusions);
            playbackOperations.Add(handle.OperationId, state);
            // Ending the operation lifetime cancels this playback as a user stop.
            state.Registration = operationLifetime.Register(() => CancelManaged(handle, EndReason.UserStop));
            UpdatePlaybackDiagnostic(state);
            // Only predecessors still registered, unauthorized and not stopped are reported as
            // superseded.
            var superseded = request.ReplacePredecessors.Where(h => playbackOperations.TryGetValue(h.OperationId, out var p) && !p.Authorized && !p.Stopped)
                .ToImmutableArray();
            // One pending member is enough to make the whole playback Queued.
            return new(state.Members.Any(m => ReferenceEquals(m.Slot.Pending, m)) ? AdmissionDisposition.Queued : AdmissionDisposition.Admitted,
                handle, reference, superseded, state.Exclusions);
        }
    }
}
