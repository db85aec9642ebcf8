/*
 * Runs playback to one exact endpoint in two steps. Prepare observes read-only and checks
 * structural admission. It confirms that owner and applicability did not move, then writes a gate
 * with the binding, file hashes and frame count. Play takes that gate plus its digest, which
 * result.json reports as GateSha256. It re-checks every pin, owner and applicability under an
 * endpoint lease, re-admits the binding and opens an enrollment server. It then waits for audiodg
 * consumers and streams the sample in chunks ahead of the frame clock while logging progress. The
 * finally block retires the server whatever the outcome.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace V40;

static class WindowsPlayback
{
    internal static void Prepare(string inputsPath, string samplePath, string output)
    {
        var timings = new Timings();
        var input = Evidence.Read<WindowsInputs>(inputsPath);
        var endpoint = input.QualifiedEndpoint;
        var owners = new OwnerStore(Path.Combine(input.StateDirectory, "owners"));
        var owner = owners.RequireCommitted(input.StateDirectory, endpoint);
        // Captured before any observation, so the comparison after admission catches applicability
        // published while preparation was running.
        var prior = new Applicability(Path.Combine(input.StateDirectory, "applicability")).Current(endpoint);
        // Observation writes its applicability and evidence under the output folder, not the state
        // directory.
        var observationApplicability = new Applicability(Path.Combine(output, "read-only-observation-boundary"));
        var observationInput = input with { EvidenceDirectory = Path.Combine(output, "observation") };
        using var platform = new WindowsPlatform(observationInput, owners, observationApplicability, false, false, true);
        platform.RequireSourceReady();
        var sequence = platform.Source.SequenceFor(endpoint);
        var snapshot = platform.Read(endpoint);
        // The sequence is read before and after the snapshot, so a publication during the read
        // makes them differ and aborts.
        Evidence.Require(sequence == platform.Source.SequenceFor(endpoint), "Source changed during preparation; prepare a fresh gate");
        // Readiness and authority are passed as true and restoration as "None" here. Play
        // recomputes all three from live state.
        var facts = new ParticipationFacts(
            snapshot, owner.Run, owner.Generation,
            true, true, "None", observationApplicability.Current(endpoint),
            platform.Source.Continuity);
        var admission = Participation.Structural(facts);
        Evidence.Require(admission.Allowed, admission.Reason);
        timings.Mark("StructuralSourceCatchup", "observed");
        Evidence.Require(
            Evidence.Digest(snapshot.Owner) == Evidence.Digest(owner)
                && new Applicability(Path.Combine(input.StateDirectory, "applicability")).Current(endpoint) == prior,
            "Owner/applicability changed during read-only preparation");
        // Mixed to mono at 48000 frames per second; the 480000-frame cap is 10 seconds at that
        // rate.
        var pcm = Signal.Mono(Signal.Load(samplePath), 48000);
        Evidence.Require(pcm.Length > 0 && pcm.Length <= 480000 && pcm.All(float.IsFinite),
            "One bounded finite sample required");
        // EvidenceClass "READ_ONLY_PREPARATION" is the marker Play requires. Inputs and sample are
        // pinned by full path and file hash alongside the engine binaries.
        var gate = new PlaybackGate(
            Guid.NewGuid().ToString("N"), endpoint, owner.Run, owner.Generation, Evidence.Digest(owner),
            prior, new FilePin(Path.GetFullPath(inputsPath), Evidence.FileHash(inputsPath)),
            new FilePin(Path.GetFullPath(samplePath), Evidence.FileHash(samplePath)),
            EngineOperations.BinaryPins(), admission.Binding.ContractHash,
            admission.Binding.SharedHash, admission.Binding.Rate,
            admission.Binding.Channels, pcm.Length,
            DateTime.UtcNow, "READ_ONLY_PREPARATION");
        Evidence.Save(Path.Combine(output, "current.json"), snapshot);
        Evidence.Save(Path.Combine(output, "review.json"), gate);
        timings.Mark("PlaybackGatePrepared", "observed");
        Evidence.Save(Path.Combine(output, "result.json"), new
        {
            Compatibility = "PREPARED_NOT_EXECUTED",
            gate.Operation,
            gate.Endpoint,
            GateSha256 = Evidence.Digest(gate),
            StructurallyReady = true,
            AuthorityCurrent = true,
            FileBackedAuthority = "Must be admitted at execution; no pipe opened in preparation",
            DfendLoopbackInjection = false,
            TargetDfendCount = "Not enrolled",
            ForeignDfendReservations = 0,
            PcmFramesSent = 0,
            DfendExclusiveRateChange = false,
            DfendQuantumChange = false,
            PresentationSnapshot = HybridPresentation.Normal(
                facts,
                null,
                FunctionalDiagnostics.Validated(input.StateDirectory, owner)),
            EvidenceClass = "One ABI2 sample; exact native progress only, no capture/acoustic/Formal PASS",
            Timings = timings.Values
        });
    }

    internal static void Play(string gatePath, string expectedHash, string output)
    {
        var gate = Evidence.Read<PlaybackGate>(gatePath);
        // Both the marker and the caller-supplied digest must match, so any edit to review.json
        // after review is rejected.
        Evidence.Require(gate.EvidenceClass == "READ_ONLY_PREPARATION" && Evidence.Digest(gate) == expectedHash, "Reviewed playback gate differs");
        // Every engine binary, the inputs file and the sample are rehashed. A file changed after
        // preparation stops playback before any state is read.
        foreach (var pin in gate.Binaries.Append(gate.Inputs).Append(gate.Sample))
            Evidence.Require(Evidence.FileHash(pin.Path) == pin.Sha256, "Playback pin differs: " + pin.Path);
        var input = Evidence.Read<WindowsInputs>(gate.Inputs.Path);
        Evidence.Require(input.QualifiedEndpoint == gate.Endpoint, "Frozen exact playback target mismatch");
        var owners = new OwnerStore(Path.Combine(input.StateDirectory, "owners"));
        var applicability = new Applicability(Path.Combine(input.StateDirectory, "applicability"));
        ActionReservation.CheckClear(input.StateDirectory, gate.Endpoint);
        owners.RequireCommitted(input.StateDirectory, gate.Endpoint);
        // The lease stays open until Play returns, and the owner and applicability comparison
        // below runs while it is held.
        using var activationLock = EndpointAudioLease.Open(input.StateDirectory, gate.Endpoint);
        Evidence.Require(Evidence.Digest(owners.Latest(gate.Endpoint)?.Owner) == gate.OwnerHash && applicability.Current(gate.Endpoint) == gate.PriorApplicability,
            "Current owner or graph history changed since review; no replay/retarget");
        Evidence.Save(Path.Combine(output, "started.json"), new { gate.Operation, gate.Endpoint, StartedAt = DateTime.UtcNow, DfendLoopbackInjection = 1, ForeignDfendReservations = 0, CaptureFallback = false });
        var timings = new Timings();
        var diagnostics = new DiagnosticBook();
        var diagnosticStore = new DiagnosticStore(Path.Combine(input.StateDirectory, "diagnostics"));
        // These are declared outside the try so the finally block can see whether the server
        // started and whether a binding was admitted.
        NativeTransport.EnrollmentServer? loopback = null;
        var accepting = true;
        PlaybackBinding? binding = null;
        try
        {
            using var platform = new WindowsPlatform(input with { EvidenceDirectory = Path.Combine(output, "observation") }, owners, applicability, false, false, true);
            using var fileAuthority = new PlaybackAuthority(input, platform.Source);
            platform.RequireSourceReady();
            var sequence = platform.Source.SequenceFor(gate.Endpoint);
            var snapshot = platform.Read(gate.Endpoint);
            Evidence.Require(sequence == platform.Source.SequenceFor(gate.Endpoint), "Source changed during playback catch-up");
            var owner = snapshot.Owner ?? throw new IOException("Current owner absent");
            var boundary = applicability.Current(gate.Endpoint);
            var publicationContinuity = platform.Source.Continuity;
            // Re-evaluated on every call. Restoration is clear only if no reservation check
            // throws, and the owner is the latest stored one. Readiness also requires the
            // applicability boundary and source sequence captured at startup, so any later
            // publication turns readiness false. Admission, the enrollment callback and each
            // Publish all use it.
            ParticipationFacts Facts(string id) {
                var restorationClear = true;
                try { ActionReservation.CheckClear(input.StateDirectory, id); } catch { restorationClear = false; }
                return new(snapshot with { Owner = owners.Latest(id)?.Owner }, gate.Run, gate.Generation,
                    platform.SourceReady && applicability.Current(id) == boundary && platform.Source.SequenceFor(id) == sequence,
                    fileAuthority.Current, restorationClear ? "None" : "Unresolved operation", applicability.Current(id), platform.Source.Continuity);
            }

            var admission = Participation.Structural(Facts(gate.Endpoint));
            // Every binding field and the owner digest must equal what the gate froze at review. A
            // changed rate, channel count or contract stops before transport.
            Evidence.Require(admission.Allowed && admission.Binding.ContractHash == gate.ContractHash
                && admission.Binding.SharedHash == gate.SharedHash && admission.Binding.Rate == gate.Rate
                && admission.Binding.Channels == gate.Channels && Evidence.Digest(owner) == gate.OwnerHash,
                "Reviewed current structural contract changed");
            timings.Mark("StartupSourceCatchupNoRuntimeJobs", "observed");
            binding = admission.Binding;
            var enrollment = TransportIdentity.Enrollment(binding);
            var launch = Stopwatch.GetTimestamp();
            // FrameAt, used below, maps stopwatch timestamps to frame positions from this launch
            // timestamp and frequency.
            var config = new NativeTransport.Configuration(48000u, 2u, 64u, 480u, 2400L, launch, Stopwatch.Frequency);
            // The callback grants enrollment only while accepting is set and the technical GUID
            // matches. The freshly recomputed structural binding must also equal the admitted one;
            // otherwise it returns null.
            loopback = new NativeTransport.EnrollmentServer(new NativeTransport.EnrollmentOptions(
                "NorreVio.Streaming2.Enrollment", Path.Combine(output, "maps"), 2000, 200, 16, 8388608L, 8192u),
                config, Guid.NewGuid(), id => accepting && id == enrollment.TechnicalGuid
                    && Participation.Structural(Facts(gate.Endpoint)).Binding == binding ? enrollment : null, null);
            timings.Mark("EnrollmentListening", "observed");
            var deadline = Stopwatch.StartNew();
            NativeTransport.EnrolledInstance[] instances = [];
            // Polls for up to 4000 ms every 10 ms, keeping only ready instances for the gate's
            // endpoint.
            while (deadline.ElapsedMilliseconds < 4000)
            {
                loopback.Pump();
                instances = [.. loopback.Ready().Where(e => e.Endpoint.EndpointId == gate.Endpoint)];
                if (instances.Length != 0) break;
                Thread.Sleep(10);
            }
            Evidence.Require(instances.Length != 0, "No current native consumer; no PCM sent and no capture fallback. " + string.Join(";", loopback.Failures));
            timings.Mark("ConnectionEstablished", "observed");
            foreach (var instance in instances)
            {
                // The peer's creation time must equal ProcessBirth and its image must be
                // audiodg.exe, ignoring case, so a reused process id fails. The checked cast
                // throws if the id exceeds int.
                var process = JsonNode.Parse(Evidence.Serialize(PassiveNative.ProcessIdentity(checked((int)instance.ProcessId))))!;
                Evidence.Require(process["created"]?.GetValue<long>() == instance.ProcessBirth &&
                    Path.GetFileName(process["image"]?.GetValue<string>() ?? "").Equals("audiodg.exe", StringComparison.OrdinalIgnoreCase), "Native peer is not exact current audiodg");
            }
            var pcm = Signal.Mono(Signal.Load(gate.Sample.Path), 48000);
            // The file hash was checked above; this also confirms the decoded mono length equals
            // the reviewed frame count.
            Evidence.Require(pcm.Length == gate.Frames, "Pinned sample frame count differs");
            // Playback starts 14400 frames after the current frame, 0.3 s at 48000 frames per
            // second.
            var start = config.FrameAt(Stopwatch.GetTimestamp()) + 14400L;
            const long playback = 1;
            // One run per consumer instance, each with a single member bound to that instance's
            // transport identity.
            var runs = instances.Select(instance => new PlaybackRun(
                playback, start, pcm.Length,
                [(Facts(gate.Endpoint), new NativePlaybackPort(instance, TransportIdentity.From(instance, binding)))],
                diagnostics)).ToArray();
            Evidence.Require(runs.All(run => run.Participation.Members.Any(member => member.Active)), "Native admission failed before PCM");
            timings.Mark("PlaybackTransportAdmitted", "observed");
            Evidence.Save(Path.Combine(output, "admission.json"), new
            {
                gate.Operation,
                Binding = binding,
                Transport = instances.Select(instance => TransportIdentity.From(instance, binding)),
                FunctionalPcm = false
            });
            using var progressWriter = new StreamWriter(Path.Combine(output, "progress.jsonl"));
            var published = 0;
            var firstWriteObserved = false;
            var firstProgressObserved = false;
            var sw = Stopwatch.StartNew();
            // Runs until the clock passes the last sample frame plus a 9600-frame tail. For
            // example, 48000 frames starting at 100000 end when the clock reaches 157600.
            while (config.FrameAt(Stopwatch.GetTimestamp()) < start + pcm.Length + 9600)
            {
                var tick = Stopwatch.GetTimestamp();
                var currentFrame = config.FrameAt(tick);
                loopback.Pump();
                foreach (var instance in loopback.Ready())
                    instance.Producer.Advance(tick);
                // Publishes 480-frame chunks while the next chunk starts less than 19200 frames
                // ahead of the clock. The last chunk is shorter: 1000 frames go out as 480, 480
                // and 40.
                while (published < pcm.Length && start + published < currentFrame + 19200)
                {
                    var n = Math.Min(480, pcm.Length - published);
                    // Publication runs inside the endpoint's applicability boundary, and each run
                    // receives Facts so it can recheck admission per chunk.
                    applicability.WithPublicationBoundary(gate.Endpoint, () =>
                    {
                        foreach (var run in runs)
                            run.Publish(start + published, pcm.AsSpan(published, n), tick, Facts);
                        return true;
                    });
                    published += n;
                    if (!firstWriteObserved)
                    {
                        firstWriteObserved = true;
                        timings.Mark("FirstPcmPublicationAttempt", "observed");
                        // Acceptance is marked only if some member is still active after the first
                        // chunk.
                        if (runs.Any(run => run.Participation.Members.Any(member => member.Active)))
                            timings.Mark("FirstPcmAcceptedByProducer", "observed");
                    }
                }
                var observed = runs.SelectMany(run => run.Observe()).ToArray();
                progressWriter.WriteLine(Evidence.Serialize(new { Tick = tick, Progress = observed }));
                // Progress counts only once a reported frame is past start and carries a nonzero
                // callback tick.
                if (!firstProgressObserved && observed.Any(item => item.Frame > start && item.CallbackTick > 0))
                {
                    firstProgressObserved = true;
                    timings.Mark("FirstNativeProgressCallback", "observed");
                }
                // When every member of every run is inactive the loop ends early, and success
                // below becomes false.
                if (runs.All(run => run.Participation.Members.All(member => !member.Active)))
                {
                    timings.Mark("PlaybackFailureDetected", "observed");
                    break;
                }
                // A 15-second wall-clock cap throws, which records failure.json through the catch.
                if (sw.Elapsed > TimeSpan.FromSeconds(15))
                    throw new IOException("Bounded playback observation expired");
                Thread.Sleep(5);
            }
            // Progress is taken before Complete is called on the runs.
            var progress = runs.SelectMany(run => run.Observe()).ToArray();
            foreach (var run in runs)
                run.Complete();
            // Success requires every member of every run to remain active through the end.
            var success = runs.All(run => run.Participation.Members.All(member => member.Active));
            timings.Mark("LogicalPlaybackCompleted", "observed");
            diagnosticStore.Save(gate.Endpoint, diagnostics.Get(gate.Endpoint, binding));
            Evidence.Save(Path.Combine(output, "result.json"), new
            {
                Compatibility = success ? "NATIVE_TRANSPORT_DELIVERY_OBSERVED" : "PLAYBACK_CONTRIBUTION_FAILED",
                gate.Operation,
                gate.Endpoint,
                success,
                Progress = progress,
                PlaybackWriterResults = runs.Select(run => run.Participation.Members),
                Functional = diagnostics.Get(gate.Endpoint, binding),
                EvidenceClass = "LIVE_TRANSPORT_TELEMETRY_NOT_FUNCTIONAL_CAPTURE",
                OwnerState = "UNCHANGED",
                Acoustic = "UNKNOWN",
                RealHardwareAcoustic = false,
                ForeignDfendReservations = 0,
                DfendLoopbackInjection = 1,
                CaptureFallback = false,
                Timings = timings.Values
            });
        }
        catch (Exception error)
        {
            // The phase is the last marked timing, or "Admission" when nothing was marked yet.
            Evidence.Save(Path.Combine(output, "failure.json"), new { Phase = timings.Values.LastOrDefault()?.Phase ?? "Admission", Error = error.ToString(), DfendLoopbackInjection = false, PlaybackCompleted = false });
            throw;
        }
        finally
        {
            // Cleared first, so the callback refuses new enrollments during retirement.
            accepting = false;
            if (loopback is not null)
            {
                loopback.StopAccepting();
                var wait = Stopwatch.StartNew();
                // Pumps for up to 4000 ms while reserved bytes remain; whatever is still reserved
                // is recorded rather than thrown.
                while (loopback.ReservedBytes > 0 && wait.ElapsedMilliseconds < 4000) { loopback.Pump(); Thread.Sleep(10); }
                Evidence.Save(Path.Combine(output, "retirement.json"), new { loopback.ReservedBytes, Released = loopback.Released, Failures = loopback.Failures, Refusals = loopback.Refusals, WaitedMs = wait.ElapsedMilliseconds });
                // A binding exists only if admission succeeded, so diagnostics are retired only
                // for an admitted connection.
                if (binding is not null)
                {
                    diagnostics.Retire(gate.Endpoint, "Playback connection retired; retained transport evidence is historical");
                    diagnosticStore.Save(gate.Endpoint, diagnostics.Get(gate.Endpoint, binding));
                }
                loopback.Dispose();
            }
        }
    }
}
