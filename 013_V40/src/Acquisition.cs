// NorreVio Engine — owned native formal and diagnostic acquisition.
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace V40;
/// <summary>
/// Runs one native-audio acquisition for an endpoint and turns it into a formal, diagnostic or
/// operational result. Run, Verify and Qualify each check the request purpose and then share
/// Acquire. Acquire reads the source PCM, runs a passthrough capture helper, starts an observed
/// capture and waits for its readiness marker. It then publishes the samples through the caller's
/// publish delegate and assesses the captured packet-clock JSON and WAV against the source to build
/// an observation receipt and a RuntimeProof. That proof is committed under the applicability
/// publication boundary according to purpose, and a finally block disposes the publication, stops
/// the capture helper and writes failure and timing evidence.
/// </summary>
internal static class WindowsFormalSample
{
    /// <summary>
    /// Refuses to start the helper unless its file hash still equals the pinned Sha256. It starts
    /// the helper hidden with both streams redirected, and the caller owns the returned Process and
    /// must finish, kill or dispose it.
    /// </summary>
    static Process Capture(WindowsInputs input, string id,string wave,int seconds)
    {
        Evidence.Require(Evidence.FileHash(input.NativeProbe.Path)==input.NativeProbe.Sha256,
            "Formal capture helper pin changed");
        var p=new ProcessStartInfo(input.NativeProbe.Path){UseShellExecute=false,CreateNoWindow=true,
            WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true,
            WorkingDirectory=input.Repository};
        // The invariant culture keeps the seconds argument a plain digit string such as "12"
        // whatever the machine locale.
        foreach(var a in new[]{"capture",id,seconds.ToString(CultureInfo.InvariantCulture),
            WindowsPlatform.NativeOutputPath(wave)})p.ArgumentList.Add(a);
        return Process.Start(p)??throw new IOException("Formal capture helper did not start");
    }
    /// <summary>
    /// Waits for a started helper and turns its outcome into evidence, throwing on cancellation, on
    /// timeout or on failure.
    /// </summary>
    static void Finish(Process process,string wave,CancellationToken cancel)
    {
        // Both redirected streams are read before waiting, so a helper that fills a pipe buffer
        // cannot stall its own exit.
        var o=process.StandardOutput.ReadToEndAsync();var e=process.StandardError.ReadToEndAsync();
        var watch=Stopwatch.StartNew();
        // Polling every 20 ms lets cancellation be seen promptly; the 20-second limit counts from
        // when Finish is entered, not from process start.
        while(!process.WaitForExit(20))
        {
            cancel.ThrowIfCancellationRequested();
            Evidence.Require(watch.Elapsed<TimeSpan.FromSeconds(20),"Formal capture timeout; affected sequence stopped");
        }
        // Exit code and output are saved before success is judged, so a failing helper still
        // leaves its text behind; success needs exit code 0 and the helper's own wave + ".json"
        // result.
        Evidence.Save(wave+".process.json",new{exit=process.ExitCode,stdout=o.GetAwaiter().GetResult(),
            stderr=e.GetAwaiter().GetResult()});
        Evidence.Require(process.ExitCode==0 && File.Exists(wave+".json"),
            "Capture helper failed or structured packet-clock result absent");
    }
    /// <summary>
    /// The purpose check guarantees that Acquire takes its formal branch, which is the only one
    /// that sets the Formal member.
    /// </summary>
    internal static EngineValidationMember Run(WindowsInputs input,FunctionalRequest request,string output,
        bool quietConfirmed,CancellationToken cancel,
        Func<FunctionalRequest,float[],CancellationToken,DiagnosticPublication>? publish = null,
        Action<EngineFormalReference>? referenceSubmitted = null,
        Action<EngineFormalReference>? sourceAvailable = null)
    {
        Evidence.Require(request.Purpose==FunctionalPurpose.FormalTestSample,"Formal capability requires a formal request");
        return Acquire(input,request,output,quietConfirmed,cancel,publish,referenceSubmitted,sourceAvailable).Formal!;
    }
    /// <summary>
    /// quietConfirmed is passed as false here because Acquire checks acoustic readiness only for
    /// formal requests.
    /// </summary>
    internal static DiagnosticResult Verify(WindowsInputs input,FunctionalRequest request,string output,
        CancellationToken cancel,Func<FunctionalRequest,float[],CancellationToken,DiagnosticPublication>? publish = null)
    {
        Evidence.Require(request.Purpose==FunctionalPurpose.VerifyProcessing,
            "Diagnostic capability requires an explicit diagnostic request");
        return Acquire(input,request,output,false,cancel,publish).Diagnostic!;
    }
    /// <summary>
    /// Only the operational branch of Acquire sets the Operational member, and the purpose check
    /// routes the call there.
    /// </summary>
    internal static EngineOperationalResult Qualify(WindowsInputs input,FunctionalRequest request,string output,
        CancellationToken cancel,Func<FunctionalRequest,float[],CancellationToken,DiagnosticPublication>? publish = null)
    {
        Evidence.Require(request.Purpose==FunctionalPurpose.OperationalQualification,
            "Operational qualification requires its own explicit request");
        return Acquire(input,request,output,false,cancel,publish).Operational!;
    }
    /// <summary>
    /// Requires a measured timing whose TriggerSeconds is at least a quarter of the reference
    /// duration, so pre-request PCM exists. Example: 96,000 samples at 48,000 Hz last 2 s, so
    /// TriggerSeconds must be at least 0.5; detection then receives that trigger time.
    /// </summary>
    internal static (RequestTiming Timing,Detection Detection) AssessCapture(JsonObject cap,Wave wave,
        Wave reference,long triggerQpc,long submittedQpc,long frequency)
    {
        var timing=PacketRequestTiming.Measure(cap,triggerQpc,submittedQpc,frequency);
        Evidence.Require(timing.Measured && timing.TriggerSeconds>=(double)reference.Samples.Length/reference.Rate/4,
            "Independent pre-request PCM boundary unavailable: "+timing.Reason);
        return (timing,Signal.Detect(wave,reference,timing.TriggerSeconds));
    }
    /// <summary>
    /// Serializes the receipt and reparses it as a JsonObject for FormalAcceptance.Passed.
    /// FirstPublicationAccepted needs a Published first publication from the completion's operation
    /// with positive QPC and frequency. CleanupConfirmed also needs the identity read after
    /// completion to equal the published process. The start time adds detection.Offset/12000.0 to
    /// the correlated origin; the end adds reference length over rate, e.g. 48,000 samples at
    /// 48,000 Hz gives origin plus 1 s.
    /// </summary>
    internal static JsonObject Observation(FunctionalRequest request,Wave reference,JsonObject cap,
        RequestTiming timing,Detection detection,FirstPublicationResult first,LogicalPlaybackResult completion,
        ProcessIdentity process,ProcessIdentity lastProcess,
        int observerExit,bool sourceMatches,bool candidateMatches,JsonObject passthrough)
        => JsonNode.Parse(Evidence.Serialize(new{Request=request,ExpectedSourceHash=request.SourceHash,
            ObservedUtcTicks=request.RequestedUtc.Ticks,
            FirstPublicationAccepted=first.Effect==PublicationEffect.Published&&first.OperationId==completion.OperationId&&
                first.Qpc is >0&&first.QpcFrequency>0,
            ObserverExitCode=observerExit,CleanupConfirmed=DiagnosticPublication.ConsumedAndRetired(completion)&&lastProcess==process,
            SameCandidate=candidateMatches,
            SourceHashMatched=sourceMatches,Matched=detection,
            Independent=cap,RequestTimingRecognized=true,
            SampleTiming=SampleTiming.Evaluate(cap),RequestTiming=timing,EndpointPath=passthrough,
            Replacement=new{Action="Unavailable",Available=(bool?)null},
            ObservationStartedSeconds=timing.CorrelatedOriginQpcSeconds+detection.Offset/12000.0,
            ObservationEndedSeconds=timing.CorrelatedOriginQpcSeconds+(double)reference.Samples.Length/reference.Rate}))!
        .AsObject();
    /// <summary>
    /// Each successful branch of Acquire fills exactly one of these members.
    /// </summary>
    private record Acquisition(EngineValidationMember? Formal,DiagnosticResult? Diagnostic,
        EngineOperationalResult? Operational = null);
    /// <summary>
    /// Shared acquisition path behind all three entry points; the branch chosen at the end depends
    /// on request.Purpose.
    /// </summary>
    static Acquisition Acquire(WindowsInputs input,FunctionalRequest request,string output,bool quietConfirmed,
        CancellationToken cancel,
        Func<FunctionalRequest,float[],CancellationToken,DiagnosticPublication>? publish = null,
        Action<EngineFormalReference>? referenceSubmitted = null,
        Action<EngineFormalReference>? sourceAvailable = null)
    {
        WindowsProof.RequireTarget(input,request.Endpoint);
        // The publish parameter is optional in the signature, but this check is what makes the
        // later publish! call sound.
        Evidence.Require(publish is not null,"Functional acquisition requires the owning Engine diagnostic publication lease");
        var isFormal=request.Purpose==FunctionalPurpose.FormalTestSample;
        var isOperational=request.Purpose==FunctionalPurpose.OperationalQualification;
        Evidence.Require(!isFormal || !input.AcousticReadinessRequired || quietConfirmed,
            "Explicit acoustic readiness required before formal audio acquisition");
        Directory.CreateDirectory(output);
        var formal=new FormalStore(input.StateDirectory);
        var diagnostics=new DiagnosticStore(Path.Combine(input.StateDirectory,"diagnostics"));
        // The formal reservation or diagnostic attempt is recorded before any capture, so cleanup
        // can later mark that same request unavailable or failed; operational requests record
        // neither.
        if(isFormal)formal.Reserve(request);else if(!isOperational)diagnostics.Attempt(request);
        var a=new Applicability(Path.Combine(input.StateDirectory,"applicability"));
        var owners=new OwnerStore(Path.Combine(input.StateDirectory,"owners"));
        // Declared at method scope, so the endpoint lease stays held until after the cleanup block
        // and platform disposal have run.
        using var audio=EndpointAudioLease.Open(input.StateDirectory,request.Endpoint);
        var platform=new WindowsPlatform(input with{EvidenceDirectory=Path.Combine(output,"source")},owners,a,
            false,false,false);
        // Declared outside the try blocks so the cleanup delegates can reach whatever was created
        // before a failure.
        ProcessIdentity? lastProcess=null;DiagnosticPublication? publication=null;
        Process? capture=null;var timeline=new List<EngineIntegrationTiming>();
        // Each phase keeps both a Stopwatch timestamp and UTC wall time; the list is written to
        // acquisition-timing.json during cleanup.
        void Phase(string phase)=>timeline.Add(new EngineIntegrationTiming(phase,Stopwatch.GetTimestamp(),DateTime.UtcNow));
        Exception? primaryFailure=null;
        try
        {
        Phase("AcquisitionActuallyStarted");
        try{platform.RequireSourceReady();
        var before=platform.Read(request.Endpoint);
        // The endpoint must already have a current owner, and that owner must match the request,
        // applicability, device and active contract.
        var owner=before.Owner??throw new IOException("Current formal owner absent");
        Evidence.Require(FormalStore.Compatible(request,owner,a.Current(request.Endpoint))
                && FunctionalEvidence.Endpoint(before.Contract.Device)
                && ContractSemantics.SameActive(owner.Contract,before.Contract),
            "Exact current formal endpoint/generation/contract differs");
        // Single() throws unless the owner holds exactly one resource, and that resource's hash
        // must be the one the request names.
        var resource=owner.Resources.Single();Evidence.Require(resource.StableHash==request.SourceHash,
            "Formal source resource differs");
        var pinned=new PlaybackAuthority(input,platform.Source,null);
        try{
        // Captured once so that CheckCurrent can detect any source sequence change during
        // acquisition.
        var sourceSequence=platform.Source.SequenceFor(request.Endpoint);
        // Runs before each authority-dependent step. It throws on cancellation, when
        // ActionReservation.CheckClear rejects the endpoint, or when source readiness, the pinned
        // authority, the source sequence or the latest owner's compatibility no longer hold.
        void CheckCurrent()
        {
            cancel.ThrowIfCancellationRequested();
            ActionReservation.CheckClear(input.StateDirectory,request.Endpoint);
            Evidence.Require(platform.SourceReady && pinned.Current
                    && sourceSequence==platform.Source.SequenceFor(request.Endpoint)
                    && FormalStore.Compatible(request,owners.Latest(request.Endpoint)?.Owner,a.Current(request.Endpoint)),
                "Formal exact current authority retired");
        }
        Evidence.Save(Path.Combine(output,"request.json"),request);
        CheckCurrent();
        IpcResources.CheckExpired(resource.Path);
        // The stream stays open until the method ends, so the same handle is rehashed after
        // publication; FileShare.Read admits other readers but no writers meanwhile.
        using var stream=new FileStream(resource.Path,FileMode.Open,FileAccess.Read,FileShare.Read);
        Evidence.Require(IpcResources.StableHash(stream)==request.SourceHash,"Formal source bytes changed");
        // Hashing moves the position, so it is reset explicitly: the sample count is a UInt32 at
        // offset 8 and samples are 32-bit floats from offset 64. The reader leaves the stream
        // open.
        stream.Position=8;using var reader=new BinaryReader(stream,Encoding.UTF8,true);
        // The checked cast throws on counts above int.MaxValue; the limit of 480,000 samples is 10
        // s at 48,000 Hz.
        var count=checked((int)reader.ReadUInt32());
        Evidence.Require(count>0 && count<=480_000,"Bounded formal PCM source required");
        stream.Position=64;var sourceSamples=new float[count];
        for(int index=0;index<count;index++)sourceSamples[index]=reader.ReadSingle();
        var reference=new Wave(48000,1,sourceSamples);
        // Exceptions from the observer callback are swallowed so that it cannot abort acquisition.
        if(isFormal && sourceAvailable is not null)
        {try{sourceAvailable(new EngineFormalReference(request.Endpoint,request.Request,48000,
            ImmutableArray.CreateRange(sourceSamples),
            "FORMAL_SOURCE_REFERENCE_NOT_NATIVE_SUBMISSION_OR_DELIVERY_PROOF"));}catch{}}
        Phase("InformationalPassthroughCaptureRequested");
        var wave=Path.Combine(output,"integrated-passthrough.wav");
        // The 12-second passthrough capture runs to completion before the observed capture starts,
        // and it is killed with a 3-second join if Finish throws first.
        using(var helper=Capture(input,request.Endpoint,wave,12)){
            Phase("InformationalPassthroughProcessStarted");
            try{Finish(helper,wave,cancel);Phase("InformationalPassthroughCaptureTerminal");}
            finally{if(!helper.HasExited){helper.Kill();helper.WaitForExit(3000);}}}
        Phase("OperationalCaptureRequested");
        var capturePath=Path.Combine(output,"observed.wav");
        // Held in the outer variable so cleanup can kill and dispose it on any failure from here
        // on.
        capture=Capture(input,request.Endpoint,capturePath,8);
        Phase("OperationalCaptureProcessStarted");
        // Let the independent observer complete its own bounded arm/readiness cycle before our source enrolls.
        var readiness=Stopwatch.StartNew();
        // Waits up to 10 s in 20 ms steps, rechecking authority each time, and stops early if the
        // helper exits without a marker.
        while(!File.Exists(capturePath+".ready") && !capture.HasExited && readiness.Elapsed<TimeSpan.FromSeconds(10))
        {CheckCurrent();Thread.Sleep(20);}
        Evidence.Require(File.Exists(capturePath+".ready"),"Independent capture produced no readiness evidence");
        Phase("CaptureEnrollmentReady");
        // Let the two processes enroll before the native request begins.
        cancel.WaitHandle.WaitOne(2000);CheckCurrent();
        // This is the first pre-request PCM boundary.
        var request0=Stopwatch.GetTimestamp();
        publication=publish!(request,sourceSamples,cancel);
        var first=publication.WaitForFirst(cancel);
        // The QPC frequency must equal Stopwatch.Frequency, or the published QPC could not be
        // compared with request0.
        Evidence.Require(first.Effect==PublicationEffect.Published && first.Qpc is >0 &&
            first.QpcFrequency==Stopwatch.Frequency,"Diagnostic reference had no confirmed actual FirstPublication");
        var origin=request.RequestedUtc.Ticks;
        var qpcSubmitted=first.Qpc!.Value;
        var publishedProcess=publication.Connections[0].Process;
        // The process behind the first connection must still have the identity that was recorded
        // for it.
        Evidence.Require(WindowsProof.Identity(publishedProcess.Pid)==publishedProcess,
            "Exact diagnostic native process changed");
        // The configured render sequence cannot prove enrollment later; execution continuity can.
        var ticket=new RuntimeAdmission(a).Begin(owner,publishedProcess,platform.Source.Continuity);
        Evidence.Save(Path.Combine(output,"request-submitted.json"),new{request=request.Request,
            observedUtcTicks=origin,requestBoundaryQpc=request0,submittedAcceptanceQpc=qpcSubmitted,
            qpcFrequency=Stopwatch.Frequency,operationId=publication.Operation.OperationId,first,
            publication.Connections});Phase("NativePcmRequestSubmitted");
        if(isFormal && referenceSubmitted is not null)
        {try{referenceSubmitted(new EngineFormalReference(request.Endpoint,request.Request,48000,
            ImmutableArray.CreateRange(sourceSamples),
            "FORMAL_SUBMITTED_SOURCE_REFERENCE_NOT_MICROPHONE_DELIVERY_PROOF"));}catch{}}
        // The observed helper was started for 8 s, so Finish's 20-second limit leaves margin for
        // its readiness phase.
        Finish(capture,capturePath,cancel);Phase("CaptureNativeTerminalObserved");CheckCurrent();
        var cap=Evidence.Read<JsonObject>(capturePath+".json");
        var (timing,detection)=AssessCapture(cap,Signal.Load(capturePath),reference,request0,qpcSubmitted,
            Stopwatch.Frequency);
        Evidence.Save(Path.Combine(output,"request-timing.json"),timing);
        var completion=publication.Finish(cancel);
        var diagnostic=publication.Operation.GetDiagnostic();
        // Re-read after completion; Observation compares this identity with publishedProcess to
        // confirm cleanup.
        var proofProcess=WindowsProof.Identity(publishedProcess.Pid);lastProcess=proofProcess;
        // Native cleanup is separate from logical publication consumption and attempted validation.
        var nativeRetired=completion.Cleanup.NativeRetirement==EnginePlaybackRetirement.Confirmed;
        var consumedRetired=DiagnosticPublication.ConsumedAndRetired(completion);
        Evidence.Save(Path.Combine(output,"native-completion.json"),new{first,
            logicalCompletion=completion,diagnostic,
            publication.Connections,logicalCompletionSeparate=true});
        // Rehashes the still-open source after publication, and rehashes the native DLL against
        // its pin.
        var sourceMatches=IpcResources.StableHash(stream)==request.SourceHash;
        var candidateMatches=Evidence.FileHash(input.NativeDll.Path)==input.NativeDll.Sha256;
        var pass=Evidence.Read<JsonObject>(wave+".json");
        var obs=Observation(request,reference,cap,timing,detection,first,completion,publishedProcess,proofProcess,
            capture.ExitCode,sourceMatches,candidateMatches,pass);
        var receipt=Path.Combine(output,"observation.json");Evidence.Save(receipt,obs);
        var passed=FormalAcceptance.Passed(obs);Phase("OperationalEvidenceEvaluated");

        // ArtifactHash is the hash of the saved observation receipt, which ties the proof to that
        // exact file.
        var proof=new RuntimeProof(ticket,a.Current(request.Endpoint),platform.Source.Continuity,passed,false,
            FunctionalEvidence.Capture(cap,8),true,nativeRetired,consumedRetired,
            detection.Passed,Evidence.FileHash(receipt),DateTime.UtcNow);
        // Admission against the committed owner alone decides Qualified or Failed. On admission an
        // Operational Pass fact is published, and recipe learning is then attempted without
        // affecting that status.
        if(isOperational)
        {
            EngineOperationalResult? result=null;
            a.WithPublicationBoundary(request.Endpoint,()=>
            {CheckCurrent();
                var committed=owners.RequireCommitted(input.StateDirectory,request.Endpoint);
                var independent=new RuntimeAdmission(a).Admit(proof,committed,lastProcess,platform.Source.Continuity);
                string learning="NotLearned";string recipe="";string? error=null;
                if(independent)
                {
                    var truth=new TruthBook(Path.Combine(input.StateDirectory,"truth"));
                    truth.Publish(truth.Begin(request.Endpoint,FactKind.Operational),"Pass",proof.ArtifactHash,
                        committed.Generation,proof.EndApplicability);
                    // Learning failures are recorded as PersistenceFailed for
                    // RecipePersistenceException and Rejected otherwise, with the error saved
                    // alongside.
                    try
                    {Phase("RecipeTeachingRequested");
                    var decision=KnowledgeLearning.CommittedDecision(input.StateDirectory,committed);
                    recipe=KnowledgeLearning.Learn(Path.Combine(input.StateDirectory,"recipes"),decision,committed,proof,
                        receipt,new RuntimeAdmission(a),lastProcess,platform.Source.Continuity,
                        input.StateDirectory,request);learning="Available";
                    Phase("RecipePersistenceReturned");
                    var ownerEvent=owners.Latest(request.Endpoint)!;
                    var closedEvent=Path.Combine(input.StateDirectory,"actions",Core.GuidOf(request.Endpoint),
                        ownerEvent.Operation+".closed.json");
                    Evidence.Save(Path.Combine(output,"operational-recipe.json"),new{recipe,
                        recordId=Path.GetFileNameWithoutExtension(recipe),
                        recipeHash=Evidence.FileHash(recipe),decision.Source,decision.Fingerprint,request,
                        observationHash=proof.ArtifactHash,ownerOperation=ownerEvent.Operation,
                        ownerEffectHash=ownerEvent.EffectHash,
                        ownerClosedHash=Evidence.FileHash(closedEvent),
                        teacherIndependence="INDEPENDENT",replayIndependence="INDEPENDENT"});
                    }
                    catch(Exception ex)
                    {learning=ex is RecipePersistenceException?"PersistenceFailed":"Rejected";
                    error=ex.ToString();Evidence.Save(Path.Combine(output,"learning-error.json"),
                        new{error,state=learning,unknownOutcome=true,noAutomaticRepair=true});}
                }
                // An empty recipe path means no learning succeeded, so the record id and hash are
                // left null.
                result=new EngineOperationalResult(request.Endpoint,independent?"Qualified":"Failed",receipt,
                    learning,recipe.Length==0?null:Path.GetFileNameWithoutExtension(recipe),
                    recipe.Length==0?null:Evidence.FileHash(recipe),error);return true;
            });
            Evidence.Save(Path.Combine(output,"result.json"),new{result,proof,operationalCompletionCommitted=false,
                unknownBecauseResultPublished=false,unknownBecauseNativeCleanupUnknown=false,completionOutcome="UNKNOWN"});
            return new Acquisition(null,null,result);
        }
        // The formal result is computed outside the boundary, and only its completion is committed
        // inside it. If the commit is refused, the member reports Stale; otherwise it reports Pass
        // for status "PASS" and Fail for any other status.
        if(isFormal)
        {
            var formalResult=FunctionalDiagnostics.Formal(request,request.Request,proof,owner,new RuntimeAdmission(a),
                lastProcess,platform.Source.Continuity,receipt);
            var committed=a.WithPublicationBoundary(request.Endpoint,()=>
            {CheckCurrent();return formal.Complete(formalResult,owners.Latest(request.Endpoint)?.Owner,a.Current(request.Endpoint));});
            Evidence.Save(Path.Combine(output,"result.json"),new{formal=formalResult,formalCompletionCommitted=committed,
                unknownBecauseResultPublished=false,
                unknownBecauseNativeCleanupUnknown=false,completionOutcome="UNKNOWN"});
            return new Acquisition(new EngineValidationMember(request.Endpoint,committed
                ?(formalResult.Status=="PASS"?ValidationState.Pass:ValidationState.Fail)
                :ValidationState.Stale,committed?formalResult.Status:"Stale",receipt,formalResult.ObservationHash),null);
        }
        // A diagnostic is Verified only when a latest owner exists and admits the proof; the
        // result is stored inside the boundary either way.
        DiagnosticResult? diagnosticResult = null;
            a.WithPublicationBoundary(request.Endpoint,()=>{CheckCurrent();
            var committed=owners.Latest(request.Endpoint)?.Owner;var independent=committed is not null
                && new RuntimeAdmission(a).Admit(proof,committed,lastProcess,platform.Source.Continuity);
            var facts=new ParticipationFacts(before,owner.Run,owner.Generation,true,true,"None",request.Applicability,
                platform.Source.Continuity);
            diagnosticResult=new DiagnosticResult(request.Request,independent?DiagnosticState.Verified:DiagnosticState.Failed,
                DiagnosticClass.FunctionalCapture,DateTime.UtcNow,Participation.Structural(facts,true).Binding,
                ticket,null,receipt,proof.ArtifactHash,independent?"Exact current functional capture, native request and packet-clock evidence":
                "Dedicated verification failed; no negative incapability claim",0);
            diagnostics.Save(request.Endpoint,diagnosticResult!);
            return true;});
            Evidence.Save(Path.Combine(output,"result.json"),new{diagnostic=diagnosticResult,
                diagnosticCompletionCommitted=false,
                unknownBecauseResultPublished=false,unknownBecauseNativeCleanupUnknown=false,
                completionOutcome="UNKNOWN"});
            return new Acquisition(null,diagnosticResult);
        }
        finally{pinned.Dispose();}
        }catch(Exception ex)
        {
            primaryFailure=ex;
            // A failed publication can carry its publication object, so cleanup can still dispose
            // it even though publish never returned.
            if(ex is DiagnosticPublicationFailure f)publication=f.Publication;
            throw;
        }
        finally
        {
            // DiagnosticAcquisitionCleanup.Run is given three delegates: one disposes the
            // publication, one stops the capture helper, and one records evidence given any
            // cleanup exception.
            var cleanup=DiagnosticAcquisitionCleanup.Run(
                () => publication?.Dispose(),
                () =>
                {
                    if(capture is not null)
                    {
                        try
                        {
                            if(!capture.HasExited)
                            {
                                // The kill is followed by a 3-second join, and the Process is
                                // disposed even if that join fails.
                                capture.Kill();
                                Evidence.Require(capture.WaitForExit(3000),"Owned capture helper did not join");
                            }
                        }
                        finally{capture.Dispose();}
                    }
                },
                cleanup =>
                {
                    // When nothing was published, the effect counts as NotPublished for failure
                    // classification.
                    var effect=publication?.Effect??PublicationEffect.NotPublished;
                    if(primaryFailure is not null)
                    {
                        // A formal request is marked unavailable. A diagnostic is Stale if
                        // applicability moved, Unknown if nothing was published, and Failed
                        // otherwise. Operational failures leave only failure.json.
                        var failure=DiagnosticAcquisitionCleanup.FailureClass(effect)+": "+
                            primaryFailure.Message;
                        if(isFormal)formal.Unavailable(request,failure);
                        else if(!isOperational)diagnostics.Save(request.Endpoint,new DiagnosticResult(request.Request,
                            a.Current(request.Endpoint)!=request.Applicability?DiagnosticState.Stale:
                                effect==PublicationEffect.NotPublished?DiagnosticState.Unknown:DiagnosticState.Failed,
                            DiagnosticClass.FunctionalCapture,DateTime.UtcNow,null,null,null,null,null,
                            failure,0));
                        Evidence.Save(Path.Combine(output,"failure.json"),new{request,
                            publicationEffect=effect,noSuccess=effect==PublicationEffect.Published,
                            failure=primaryFailure.ToString(),reproductionConfirmed=false});
                    }
                    if(cleanup is not null)Evidence.Save(Path.Combine(output,"reference-cleanup-failure.json"),new{
                        cleanup=cleanup.ToString(),primary=primaryFailure?.ToString(),operationId=publication?.Operation.OperationId,
                        diagnostic=publication?.Operation.GetDiagnostic(),publicationEffect=effect,
                        publicationEffectUnknown=true});
                    Phase("AcquisitionAndOwnedHelperCleanupFinished");
                    Evidence.Save(Path.Combine(output,"acquisition-timing.json"),new{request.Endpoint,request.Request,
                        Purpose=request.Purpose.ToString(),Frequency=Stopwatch.Frequency,timeline,
                        helperJoined=cleanup is null});
                });
            // A cleanup error alone is thrown as is, and with a primary failure both are wrapped
            // together; without a cleanup error, the rethrow from the catch block propagates.
            if(cleanup is not null)
                throw primaryFailure is null?cleanup:new AggregateException("Acquisition and cleanup failures",
                    primaryFailure,cleanup);
        }
        }
        finally{platform?.Dispose();}
    }
}
