/*
 * Runs a playback campaign over one or two endpoints in two phases. Prepare runs
 * WindowsPlayback.Prepare for each endpoint and combines the per-endpoint review gates into one
 * MultiPlaybackGate, whose digest the caller must hand back to Play. Play checks that digest and
 * every pinned file again. It admits each member through a Context that compares the reviewed
 * owner, applicability and structural binding against live state. It then enrolls native
 * consumers, verifies each peer process and publishes one shared mono PCM source to all admitted
 * runs on a common frame timeline. Each phase writes JSON evidence into the output directory, and
 * teardown retires enrollment before disposing each Context.
 */
namespace V40;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class WindowsMultiPlayback
{
    /// <summary>
    /// Holds the live state for one admitted member: the endpoint audio lease, platform and
    /// authority. It also keeps the source sequence and applicability value captured at admission,
    /// which Current uses to judge freshness. It owns these disposables and releases them in
    /// reverse order of acquisition.
    /// </summary>
    private sealed class Context : IDisposable
    {
        internal readonly PlaybackGate Gate; internal readonly WindowsInputs Inputs; internal readonly OwnerStore Owners;
        internal readonly Applicability Applicability; internal readonly WindowsPlatform Platform;
        internal readonly PlaybackAuthority Authority; internal readonly PlaybackBinding Binding;
        /// <summary>
        /// Sequence and Boundary are captured once in the constructor. Current stops reporting the
        /// member as fresh as soon as the endpoint's source sequence or applicability value moves
        /// away from them.
        /// </summary>
        internal readonly CurrentState Snapshot; internal readonly long Sequence; internal readonly long Boundary;
        internal readonly IDisposable Lease;
        internal Context(PlaybackGate gate,string output)
        {
            Gate=gate; Inputs=Evidence.Read<WindowsInputs>(gate.Inputs.Path);
            Evidence.Require(Inputs.QualifiedEndpoint==gate.Endpoint,"Exact multi endpoint input differs");
            Owners=new(Path.Combine(Inputs.StateDirectory,"owners"));
            Applicability=new(Path.Combine(Inputs.StateDirectory,"applicability"));
            // Precheck whole-operation action reservation for THIS
            // endpoint. A concurrent switch/cycle blocks composition up
            // front rather than being discovered mid-Prepare after a host
            // capture. Reservation itself still fences the actual window;
            // this is an applicability gate, not authority.
            ActionReservation.CheckClear(Inputs.StateDirectory,gate.Endpoint);
            // The committed owner digest and the applicability value must still equal the values
            // recorded at review. Any change since Prepare rejects this member before the lease is
            // opened.
            Evidence.Require(Evidence.Digest(Owners.RequireCommitted(Inputs.StateDirectory,gate.Endpoint))==gate.OwnerHash&&Applicability.Current(gate.Endpoint)==gate.PriorApplicability,"Owner/applicability changed since review");
            // The lease is taken before the platform and authority exist, so the catch below must
            // release it itself when a later step throws.
            Lease=EndpointAudioLease.Open(Inputs.StateDirectory,gate.Endpoint);
            // These locals track partially built resources, so the catch disposes only what was
            // created, newest first, before rethrowing.
            WindowsPlatform? platform=null;PlaybackAuthority? authority=null;
            try
            {
                // Platform evidence for this member is redirected into its own observation
                // directory inside the playback output.
                platform=new(Inputs with{EvidenceDirectory=output},Owners,Applicability,false,false,true);Platform=platform;
                authority=new(Inputs,Platform.Source,null);Authority=authority;
                Platform.RequireSourceReady();Sequence=Platform.Source.SequenceFor(gate.Endpoint);
                Snapshot=Platform.Read(gate.Endpoint);Boundary=Applicability.Current(gate.Endpoint);
                // Current reads Sequence, Snapshot and Boundary, so it can only run after they are
                // assigned just above. The structural binding it yields must match every reviewed
                // hash, rate and channel value.
                var structural=Participation.Structural(Current(),false);
                Evidence.Require(structural.Allowed&&structural.Binding.ContractHash==gate.ContractHash&&structural.Binding.SharedHash==gate.SharedHash&&structural.Binding.Rate==gate.Rate&&structural.Binding.Channels==gate.Channels&&Evidence.Digest(Snapshot.Owner)==gate.OwnerHash,"Reviewed structural/source/shared contract changed");
                Binding=structural.Binding;
            }
            catch{authority?.Dispose();platform?.Dispose();Lease.Dispose();throw;}
        }
        internal ParticipationFacts Current()
        {
            // An uncleared action reservation is not fatal here. It becomes an "Unresolved
            // operation" fact, so participation can deactivate the member instead of aborting the
            // whole run.
            bool settled=true;try{ActionReservation.CheckClear(Inputs.StateDirectory,Gate.Endpoint);}catch{settled=false;}
            // The snapshot owner is replaced by the latest recorded owner, which may be null.
            // Freshness requires a ready source and an applicability value and source sequence
            // both still equal to those captured at admission.
            return new(Snapshot with{Owner=Owners.Latest(Gate.Endpoint)?.Owner},Gate.Run,Gate.Generation,Platform.SourceReady&&Applicability.Current(Gate.Endpoint)==Boundary&&Platform.Source.SequenceFor(Gate.Endpoint)==Sequence,Authority.Current,settled?"None":"Unresolved operation",Applicability.Current(Gate.Endpoint),Platform.Source.Continuity);
        }
        public void Dispose(){Authority.Dispose();Platform.Dispose();Lease.Dispose();}
    }
    /// <summary>
    /// Read-only preparation that sends no PCM. Each endpoint gets its own member directory, whose
    /// review.json becomes one member of the combined gate.
    /// </summary>
    internal static void Prepare(string list,string sample,string output)
    {
        var endpoints=Evidence.Read<string[]>(list);
        var members=new List<PlaybackGate>();
        Evidence.Require(endpoints.Length>0&&endpoints.Length<=2,"Campaign permits one or two exact endpoints");
        foreach(var endpoint in endpoints){
            // members.Count serves as the index, so the first endpoint writes to member-0 and the
            // second to member-1.
            var dir=Path.Combine(output,"member-"+members.Count);WindowsPlayback.Prepare(endpoint,sample,dir);
            members.Add(Evidence.Read<PlaybackGate>(Path.Combine(dir,"review.json")));
        }
        // Duplicates are detected only after both per-endpoint preparations have already run and
        // written their files.
        Evidence.Require(members.Select(m=>m.Endpoint).Distinct().Count()==members.Count,"Duplicate campaign endpoint");
        Evidence.Require(members.All(m=>m.Sample==members[0].Sample&&m.Frames==members[0].Frames),"Different logical source");
        // A fresh operation id makes every preparation a distinct gate. Its digest, written to
        // result.json, is the hash Play later requires.
        MultiPlaybackGate gate=new(Guid.NewGuid().ToString("N"),members.ToArray(),DateTime.UtcNow,"READ_ONLY_PREPARATION");
        Evidence.Save(Path.Combine(output,"review.json"),gate);
        Evidence.Save(Path.Combine(output,"result.json"),new{result="PREPARED_NOT_EXECUTED",operation=gate.Operation,hash=Evidence.Digest(gate),members=gate.Members.Select(m=>m.Endpoint),maximum=1,sent=0,pcmSent=false});
    }
    /// <summary>
    /// Executes a prepared gate only when the caller supplies the digest of that exact file. Every
    /// later step relies on membership being one or two distinct endpoints that share one sample
    /// and frame count.
    /// </summary>
    internal static void Play(string path,string hash,string output)
    {
        var gate=Evidence.Read<MultiPlaybackGate>(path);
        Evidence.Require(gate.EvidenceClass=="READ_ONLY_PREPARATION"&&Evidence.Digest(gate)==hash,"Multi playback review differs");
        int count=gate.Members.Length;Evidence.Require(count>0&&count<=2&&gate.Members.Select(m=>m.Endpoint).Distinct().Count()==gate.Members.Length,"Exact distinct membership required");
        // Distinct makes pins shared between members get hashed once. Any file whose current
        // SHA-256 differs from its pin stops playback before any endpoint state is touched.
        foreach(var pin in gate.Members.SelectMany(m=>m.Binaries.Append(m.Inputs).Append(m.Sample)).Distinct())Evidence.Require(Evidence.FileHash(pin.Path)==pin.Sha256,"Multi playback pin differs: "+pin.Path);
        Evidence.Require(gate.Members.All(m=>m.Sample==gate.Members[0].Sample&&m.Frames==gate.Members[0].Frames),"Not one logical source");
        Evidence.Save(Path.Combine(output,"started.json"),new{operation=gate.Operation,time=DateTime.UtcNow,members=gate.Members.Select(m=>m.Endpoint),maximum=1,sent=0,pcmSent=false});
        using var passive=new PassiveObservation(Path.Combine(output,"passive-observation.json"));Timings timings=new();
        var active=new List<Context>();var errors=new Dictionary<string,string>();DiagnosticBook diagnostics=new();NativeTransport.EnrollmentServer? enrollment=null;bool accepting=true;
        try
        {
            foreach(var member in gate.Members)
            {
                // A member that fails admission is recorded in errors and skipped. The campaign
                // carries on with whichever members pass, and only an empty set fails below.
                try{active.Add(new Context(member,Path.Combine(output,"observation-"+Core.GuidOf(member.Endpoint))));timings.Mark("SourceCatchup:"+member.Endpoint,"observed");}
                catch(Exception error){errors[member.Endpoint]=error.ToString();}
            }
            Evidence.Require(active.Count>0,"No endpoint passed current source/structural admission");
            // Keyed by endpoint GUID, so the enrollment callback and the admission record can map
            // a consumer back to its Context.
            var byGuid=active.ToDictionary(c=>Guid.Parse(Core.GuidOf(c.Gate.Endpoint)));
            var configuration=new NativeTransport.Configuration(48000,2,64,480,2400,Stopwatch.GetTimestamp(),Stopwatch.Frequency);
            // The callback repeats the structural check at enrollment time. It grants an identity
            // only while accepting is true, the GUID belongs to an active member and the
            // recomputed binding still equals the admitted one; otherwise it returns null.
            enrollment=new(new("NorreVio.Streaming2.Enrollment",Path.Combine(output,"maps"),2000,200,16,8388608,8192),configuration,Guid.NewGuid(),id=>accepting&&byGuid.TryGetValue(id,out var context)&&Participation.Structural(context.Current(),false).Binding==context.Binding?TransportIdentity.Enrollment(context.Binding):null);
            timings.Mark("EnrollmentListening","observed");
            var deadline=Stopwatch.StartNew();var connected=new HashSet<string>();
            // Waits at most 4000 ms, pumping every 10 ms, and exits early once every active member
            // has a ready consumer. Members still missing afterward are recorded as errors below
            // rather than failing here.
            while(deadline.ElapsedMilliseconds<4000){enrollment.Pump();foreach(var instance in enrollment.Ready())if(connected.Add(instance.Endpoint.EndpointId))timings.Mark("ConnectionEstablished:"+instance.Endpoint.EndpointId,"observed");if(active.All(c=>connected.Contains(c.Gate.Endpoint)))break;Thread.Sleep(10);}
            var ready=enrollment.Ready();
            var runs=new List<(Context Context,PlaybackRun Run)>();
            var pcm=Signal.Mono(Signal.Load(gate.Members[0].Sample.Path),48000);
            Evidence.Require(pcm.Length==gate.Members[0].Frames,"Sample length changed");
            // Playback starts 14,400 frames after the current frame on the shared clock, and every
            // run uses this same start.
            var start=configuration.FrameAt(Stopwatch.GetTimestamp())+14_400;
            foreach(var context in active)
            {
                // Every ready instance for this endpoint gets its own run, so one endpoint can
                // contribute several runs.
                var entering=ready.Where(e=>e.Endpoint.EndpointId==context.Gate.Endpoint).ToArray();
                if(entering.Length==0){errors[context.Gate.Endpoint]="No current native consumer; no capture warm-up or fallback";continue;}
                foreach(var peer in entering)
                {
                    // Any failure overwrites the endpoint's error with the latest exception and
                    // retires the whole endpoint from enrollment, not just this peer.
                    try
                    {
                        // checked throws if the process id does not fit in an int; that throw is
                        // caught here like any other failure.
                        var identity=JsonNode.Parse(Evidence.Serialize(PassiveNative.ProcessIdentity(checked((int)peer.ProcessId))))!;
                        // The peer must be the same process that enrolled: its creation time must
                        // equal the recorded birth value, and its image name must be audiodg.exe,
                        // ignoring case.
                        Evidence.Require(identity["created"]?.GetValue<long>()==peer.ProcessBirth&&Path.GetFileName(identity["image"]?.GetValue<string>()??"").Equals("audiodg.exe",StringComparison.OrdinalIgnoreCase),"Peer is not exact current audiodg");
                        runs.Add((context,new PlaybackRun(1,start,pcm.Length,[(context.Current(),new NativePlaybackPort(peer,TransportIdentity.From(peer,context.Binding)))],diagnostics,false,false)));
                    }catch(Exception error){errors[context.Gate.Endpoint]=error.ToString();enrollment.RetireEndpoint(context.Gate.Endpoint);}
                }
            }
            // Records the admitted frame window from start to start plus the sample length,
            // together with all errors, before any PCM is published.
            Evidence.Save(Path.Combine(output,"admission.json"),new{operation=gate.Operation,generation=1L,frameStart=start,frameEnd=start+pcm.Length,members=active.Select(c=>c.Binding),ready=ready.Select(e=>TransportIdentity.From(e,byGuid[e.Endpoint.TechnicalGuid].Binding)),errors,pcmSent=false});
            // At least one run must have an active participant, or the campaign fails with nothing
            // published.
            Evidence.Require(runs.Any(r=>r.Run.Participation.Members.Any(m=>m.Active)),"No admitted current consumer; no PCM sent");
            timings.Mark("MembershipFrozen","observed");
            using StreamWriter stream=new(Path.Combine(output,"progress.jsonl"));
            // Each set ensures that a timing mark is recorded only once per endpoint.
            int published=0;var firstPcm=new HashSet<string>();var firstProgress=new HashSet<string>();var completed=new HashSet<string>();var watch=Stopwatch.StartNew();
            // The finite bounded drain must survive ordinary warmup and
            // rendering latency. Post-cutoff fail-silent and liveness
            // deadlines below remain the security and bounded-silence
            // constraints.
            while(configuration.FrameAt(Stopwatch.GetTimestamp())<start+pcm.Length+9600)
            {
                // The outer loop runs until the clock passes the last frame plus 9,600 frames of
                // drain. It ends earlier once every participant has gone inactive.
                long tick=Stopwatch.GetTimestamp();long target=configuration.FrameAt(tick);
                enrollment.Pump();foreach(var peer in enrollment.Ready())peer.Producer.Advance(tick);
                // Publishing stays less than 19,200 frames ahead of the current frame. For
                // example, when target equals start, 40 chunks of 480 are published, and more
                // follow as target advances.
                while(published<pcm.Length&&start+published<target+19200)
                {
                    // The last chunk is short. For a 1000-frame sample the chunks are 480, 480 and
                    // 40.
                    int frames=Math.Min(480,pcm.Length-published);
                    foreach(var entry in runs)
                    {
                        // Each chunk is published inside the endpoint's applicability boundary,
                        // with participation facts recomputed through Current.
                        entry.Context.Applicability.WithPublicationBoundary(entry.Context.Gate.Endpoint,()=>{entry.Run.Publish(start+published,((ReadOnlySpan<float>)pcm).Slice(published,frames),tick,_=>entry.Context.Current());return true;});
                        if(entry.Run.Participation.Members.Any(m=>m.Active)&&firstPcm.Add(entry.Context.Gate.Endpoint))timings.Mark("FirstProducerPcm:"+entry.Context.Gate.Endpoint,"observed");
                    }
                    // published advances only after every run has received the chunk, so all runs
                    // see identical frame offsets.
                    published+=frames;
                }
                var progress=runs.SelectMany(r=>r.Run.Observe()).ToArray();
                stream.WriteLine(Evidence.Serialize(new{tick,progress}));
                // Completion is marked only for a terminal report with reason 1 at exactly the
                // final frame.
                foreach(var p in progress){if(p.Frame>start&&p.CallbackTick>0&&firstProgress.Add(p.Endpoint))timings.Mark("FirstNativeProgress:"+p.Endpoint,"observed");if(p.Terminal==1&&p.Reason==1&&p.Frame==start+pcm.Length&&completed.Add(p.Endpoint))timings.Mark("NativeCompletion:"+p.Endpoint,"observed");}
                if(runs.All(r=>r.Run.Participation.Members.All(p=>!p.Active)))break;
                // The 15-second wall-clock cap is separate from the frame-based exit. Exceeding it
                // throws, which writes failure.json and still runs retirement in finally.
                if(watch.Elapsed>TimeSpan.FromSeconds(15))throw new IOException("Bounded multi playback expired");
                Thread.Sleep(5);
            }
            var final=runs.SelectMany(r=>r.Run.Observe()).ToArray();
            foreach(var pair in runs)pair.Run.Complete();
            // An endpoint counts as delivered only if it has no recorded error, at least one run,
            // and every participant in all its runs still active. So an endpoint whose second peer
            // failed reports failure even though its first run played.
            var contributions=gate.Members.Select(m=>new{endpoint=m.Endpoint,delivered=!errors.ContainsKey(m.Endpoint)&&runs.Any(r=>r.Context.Gate.Endpoint==m.Endpoint)&&runs.Where(r=>r.Context.Gate.Endpoint==m.Endpoint).All(r=>r.Run.Participation.Members.All(p=>p.Active)),reason=errors.GetValueOrDefault(m.Endpoint),members=runs.Where(r=>r.Context.Gate.Endpoint==m.Endpoint).SelectMany(r=>r.Run.Participation.Members)}).ToArray();
            // Diagnostics are saved per member now and saved again, marked retired, during
            // teardown.
            foreach(var context in active)new DiagnosticStore(Path.Combine(context.Inputs.StateDirectory,"diagnostics")).Save(context.Gate.Endpoint,diagnostics.Get(context.Gate.Endpoint,context.Binding));
            Evidence.Save(Path.Combine(output,"result.json"),new{result=contributions.All(c=>c.delivered)?"NATIVE_TRANSPORT_DELIVERY_OBSERVED":"PLAYBACK_CONTRIBUTION_FAILED",gate.Operation,generation=1L,contributions,final,machineErrors=errors,refusals=enrollment.Refusals,evidence="LIVE_TRANSPORT_TELEMETRY_NOT_FUNCTIONAL_CAPTURE",productionAudio="UNCHANGED",productionRendering=false,clientTapControl="UNKNOWN",maximum=1,sent=0,pcmSent=false,timings=timings.Values});
        }
        catch(Exception error){Evidence.Save(Path.Combine(output,"failure.json"),new{error=error.ToString(),machineErrors=errors,pcmSentByError=false,fallback=false,timings=timings.Values});throw;}
        finally
        {
            // Cleared first so that the enrollment callback refuses any identity that arrives
            // during teardown.
            accepting=false;
            // The nested finally makes every Context record its source notices and be disposed
            // even if enrollment shutdown throws.
            try{
            if(enrollment!=null)
            {
                enrollment.StopAccepting();
                // Waits up to 4000 ms for reserved bytes to drain. A timeout is not raised; the
                // remaining bytes are only recorded in retirement.json.
                var deadline=Stopwatch.StartNew();while(enrollment.ReservedBytes>0&&deadline.ElapsedMilliseconds<4000){enrollment.Pump();Thread.Sleep(10);}
                Evidence.Save(Path.Combine(output,"retirement.json"),new{enrollment.ReservedBytes,released=enrollment.Released,enrollment.Failures,enrollment.Refusals,elapsed=deadline.Elapsed.TotalMilliseconds});
                foreach(var context in active)
                {
                    // Marks the transport evidence as historical and overwrites the diagnostics
                    // saved after playback.
                    diagnostics.Retire(context.Gate.Endpoint,"Playback connection retired; transport evidence is historical");
                    new DiagnosticStore(Path.Combine(context.Inputs.StateDirectory,"diagnostics")).Save(context.Gate.Endpoint,diagnostics.Get(context.Gate.Endpoint,context.Binding));
                }
                enrollment.Dispose();
            }
            }finally{
            // Source notices and the current applicability value are saved before Dispose releases
            // the member's lease.
            foreach(var context in active){Evidence.Save(Path.Combine(output,"source-"+Core.GuidOf(context.Gate.Endpoint)+".json"),new{context.Platform.Source.Notices,currentBoundary=context.Applicability.Current(context.Gate.Endpoint)});context.Dispose();}
            }
        }
    }
}
