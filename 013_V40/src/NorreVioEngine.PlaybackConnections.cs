/*
 * Drives managed playback of PCM across backend connections, plus static helpers for installing a
 * candidate package. Each playback operation holds contributions, one per connection lane, and
 * PulsePlayback advances all of them under the gate: it observes connections and members,
 * publishes PCM in bounded chunks, then runs accounting. Accounting marks an operation finishing
 * once every member is terminal and either safe or quarantined, disposes its cancellation
 * registration, and seals the results into the handle's First and Last completions.
 * ClosePlaybackAsync stops every operation, requests retirement of each connection and returns one
 * shared shutdown task, which completes once every operation is sealed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using V40;

namespace V40;

public sealed partial class NorreVioEngine
{
    static readonly DiagnosticListener latencyTrace=new("NorreVio.Engine.ResearchLatency");

    /// <summary>
    /// Returns null unless the boundary authorizes retirement and some created resource has a
    /// creation receipt whose file no longer exists. The boundary is passed by ref, so the pins
    /// added here (the authority file plus the retirement's own evidence pins) land on the caller's
    /// boundary.
    /// </summary>
    private ReconstructedResourceRetirement? PrepareReconstructedRetirement(CurrentState state,ref AcceptedRecoveryBoundary a){
        if(!a.authorizeReconstructedResourceRetirement||!state.Resources.Any(r=>r.Provenance==ProvenanceKind.Created&&r.CreationReceipt is not null&&!File.Exists(r.CreationReceipt.Path)))return null;
        var r=ReconstructedResourceRetirement.Prepare(environment.StateDirectory,a.original,a.pending.Item2,a.attempt,state,a.evidenceDirectory);a.pins.Add(PinRecovery(Path.Combine(a.evidenceDirectory,"reconstructed-retirement-authority.json")));a.pins.AddRange(r.EvidencePins);return r;
    }

    /// <summary>Disposes a transport and then its audio owner, once.</summary>
    private sealed class ReviewedTransportLease:IDisposable
    {
        IDisposable transport,audio;int disposed;
        public ReviewedTransportLease(IDisposable transport,IDisposable audio){this.transport=transport;this.audio=audio;}
        /// <summary>
        /// The exchange lets only the first Dispose call do any work, even across threads. The
        /// finally still disposes the audio owner if the transport throws.
        /// </summary>
        public void Dispose(){if(Interlocked.Exchange(ref disposed,1)!=0)return;try{transport.Dispose();}finally{audio.Dispose();}}
    }

    private sealed class Subscription:IDisposable
    {
        Action? release;
        public Subscription(Action remove){release=remove;}
        /// <summary>
        /// Swapping the action out to null makes the remove callback run at most once.
        /// </summary>
        public void Dispose()=>Interlocked.Exchange(ref release,null)?.Invoke();
    }

    private sealed class PlaybackSlot
    {
        /// <summary>
        /// Physical is the contribution that currently holds this lane on the wire. Publication
        /// refuses any other contribution while it is set. Pending is reported as a succession
        /// claim in diagnostics.
        /// </summary>
        internal Contribution? Physical;
        internal Contribution? Owner;
        internal Contribution? Pending;
    }

    private sealed class PlaybackConnection
    {
        internal readonly IManagedPlaybackPort Port;
        internal readonly NativeConnection Identity;
        internal readonly PlaybackSlot[] Slots;
        /// <summary>
        /// Wire is a per-connection counter, incremented before each new lease so every lease on
        /// this connection gets a fresh wire number.
        /// </summary>
        internal long Wire;
        internal bool Faulted;
        internal bool RetirementRequested;
        internal bool Detached;
        internal string? RetirementCause;
        public PlaybackConnection(IManagedPlaybackPort port,NativeConnection identity)
        {
            Port=port;Identity=identity;
            // Four lanes per connection; Contribution.Lane indexes this array.
            Slots=Enumerable.Range(0,4).Select(_=>new PlaybackSlot()).ToArray();
        }
    }

    private sealed class Contribution
    {
        internal readonly PlaybackState Operation;
        internal readonly PlaybackConnection Connection;
        internal readonly int Lane;
        internal ManagedLease? Lease;
        internal PublicationEffect Effect;
        internal bool Terminal;
        internal bool Safe;
        internal bool Natural;
        internal bool RetirementRequested;
        internal bool Quarantined;
        internal long RetirementTick;
        internal long ReadFrames;
        internal int Written;
        internal string? Cause;
        public Contribution(PlaybackState operation,PlaybackConnection connection,int lane)
        {
            // A contribution starts safe. It stays unsafe from the moment a lease is issued until
            // the publication is known to have had no effect or is retired.
            Operation=operation;Connection=connection;Lane=lane;Safe=true;
        }
        internal PlaybackSlot Slot=>Connection.Slots[Lane];
    }

    private sealed class PlaybackState
    {
        internal readonly EnginePlaybackOperation Handle;
        internal float[] Pcm;
        internal readonly long Admitted;
        internal readonly HashSet<Guid> Initial;
        internal readonly HashSet<Guid> Roots;
        internal HashSet<Guid> Final;
        internal readonly List<Contribution> Members;
        internal readonly HashSet<Contribution> Dependencies;
        internal ImmutableArray<EnginePlaybackExclusion> Exclusions;
        internal readonly bool Legacy;
        internal readonly bool Preview;
        internal bool Authorized;
        internal bool Stopped;
        internal bool Finishing;
        internal bool Sealed;
        internal bool Cancelled;
        internal bool Replacement;
        internal EndReason Reason;
        internal long AuthorizedTick;
        internal long FinishingTick;
        internal CancellationTokenRegistration Registration;
        internal Task RegistrationJoin;
        public PlaybackState(EnginePlaybackOperation handle,float[] pcm,long admitted,HashSet<Guid> initial,HashSet<Guid> roots,
            ImmutableArray<EnginePlaybackExclusion> exclusions,bool legacy,bool preview)
        {
            Handle=handle;Pcm=pcm;Admitted=admitted;Initial=initial;Roots=roots;
            Final=new();Members=new();Dependencies=new();
            Exclusions=exclusions;Legacy=legacy;Preview=preview;
            RegistrationJoin=Task.CompletedTask;
        }
    }

    void PublishPlayback(Contribution m,long now)
    {
        var o=m.Operation;
        // Publication waits while the member is terminal, the operation is stopped or
        // unauthorized, any dependency is still unsafe, or another contribution physically holds
        // the lane.
        if(m.Terminal||o.Stopped||!o.Authorized||o.Dependencies.Any(d=>!d.Safe)||m.Slot.Physical is not null&&!ReferenceEquals(m.Slot.Physical,m))return;
        if(!Viable(m)){RetirePlayback(m,"Current reserved member lost before publication",now);return;}
        try{
            if(m.Lease is null)
            {
                // Incrementing a wire counter at long.MaxValue would overflow, so the member ends
                // unpublished instead.
                if(m.Connection.Wire==long.MaxValue){EndUnpublished(m,"Wire playback identity exhausted");return;}
                var id=m.Connection.Identity;m.Lease=new(o.Handle.OperationId,id.Instance,id.Session,id.Consumer,id.Epoch,m.Lane,++m.Connection.Wire);
                // The member is marked unsafe and claims the slot before Begin is called, so a
                // throw from Begin leads to retirement through the catch rather than leaving the
                // member looking safe.
                m.Safe=false;m.Slot.Physical=m;m.Effect=PublicationEffect.Unknown;
                // The first chunk is capped at 19200 frames: a 48000-frame buffer sends 19200
                // here, and a 5000-frame buffer sends all 5000.
                var bounded=Math.Min(o.Pcm.Length,19200);
                var first=m.Connection.Port.Begin(m.Lease.Value,o.Pcm.Length,o.Pcm.AsMemory(0,bounded),now);
                // The acknowledgment must echo the exact lease that was sent, otherwise the effect
                // cannot be attributed to this member.
                if(first.Lease!=m.Lease){RetirePlayback(m,"Publication acknowledgment identity mismatch",now);return;}
                m.Effect=first.Effect;
                // A rejection without effect restores safety and frees the slot, because nothing
                // reached the wire.
                if(first.Effect==PublicationEffect.NotPublished){m.Safe=true;m.Slot.Physical=null;EndUnpublished(m,first.Cause??"Publication rejected before effect");return;}
                if(first.Effect==PublicationEffect.Unknown){RetirePlayback(m,first.Cause??"Unknown publication effect",now);return;}
                // When the acknowledgment reports a frequency of zero or less, the engine playback
                // clock's frequency is used instead.
                m.Written=bounded;o.Handle.First.TrySetResult(new(PublicationEffect.Published,o.Handle.OperationId,first.Qpc,first.QpcFrequency>0?first.QpcFrequency:playbackClock!.Frequency,null));
            }
            // Flow control keeps Written no more than 19200 frames ahead of ReadFrames. With
            // ReadFrames 0 and Written 19200 nothing is sent; once ReadFrames reaches 960, two
            // 480-frame writes take Written to 20160.
            while(!m.Terminal&&m.Written<o.Pcm.Length&&m.Written<m.ReadFrames+19200L)
            {
                // The final chunk may be short: with a length of 19500 and Written at 19200, k is
                // 300.
                var k=Math.Min(480,o.Pcm.Length-m.Written);
                if(!m.Connection.Port.Write(m.Lease.Value,m.Written,o.Pcm.AsMemory(m.Written,k),now)){RetirePlayback(m,"Local PCM queue/write failure",now);break;}
                m.Written+=k;
            }
        }catch(Exception e){RetirePlayback(m,"Publication: "+e,now);}
    }

    // The real owner clock is read inside this gate. Consequently lifecycle actions and
    // publication evidence cannot outrun the monotonic basis observed by callers.
    void PulsePlayback()
    {
      lock(gate)
      {
        if(playbackClock is null)return;
        long now;
        // If the clock read throws, the last tick is reused and every connection is faulted with
        // the exception message.
        try{now=PlaybackNow();}catch(Exception e){now=lastPlaybackTick;foreach(var fault in playbackConnections.Values)SharedPlaybackFault(fault,e.Message,now);}
        ExpireReservations(now);
        ObserveConnections(now);
        // Iterating over snapshots keeps the loops valid while calls made from them change the
        // operations dictionary.
        foreach(var s in playbackOperations.Values.ToArray())foreach(var m in s.Members)ObservePlayback(m,now);
        foreach(var s in playbackOperations.Values.ToArray())
        {
            // Both deadlines are measured from AuthorizedTick. The first is a shorter wait for
            // dependencies to become safe; the second is an overall limit on transmission.
            if(s.Authorized&&!s.Stopped&&!s.Sealed&&s.Dependencies.Any(d=>!d.Safe)&&Due(s.AuthorizedTick,PlaybackLimits.RetirementObservation,now))StopPlayback(s,EndReason.LifecycleFault,now);
            if(s.Authorized&&!s.Stopped&&!s.Sealed&&Due(s.AuthorizedTick,PlaybackLimits.AuthorizedTransmission,now))StopPlayback(s,EndReason.LifecycleFault,now);
            foreach(var m in s.Members)PublishPlayback(m,now);
        }
        AccountPlayback(now);
      }
    }

    void AccountPlayback(long now)
    {
        foreach(var s in playbackOperations.Values.ToArray())
        {
            // An unsafe member whose retirement has gone unobserved for the observation limit is
            // quarantined, so it no longer blocks finishing.
            foreach(var m in s.Members)if(!m.Safe&&m.RetirementRequested&&Due(m.RetirementTick,PlaybackLimits.RetirementObservation,now))m.Quarantined=true;
            // All() is true for an empty member list, so an operation with no members finishes at
            // once.
            if(s.Members.All(m=>m.Terminal&&(m.Safe||m.Quarantined))&&!s.Finishing)
            {
                s.Finishing=true;s.FinishingTick=now;s.Stopped=true;
                s.RegistrationJoin=s.Registration.DisposeAsync().AsTask();
                // When disposing the registration does not complete synchronously, a background
                // continuation reruns accounting once it does.
                if(!s.RegistrationJoin.IsCompleted)_=FinishRegistrationJoin(s);
            }
            // Sealing waits for the registration join, but no longer than the completion
            // notification margin after finishing began.
            if(s.Finishing&&!s.Sealed&&(s.RegistrationJoin.IsCompleted||Due(s.FinishingTick,PlaybackLimits.CompletionNotificationMargin,now)))SealPlayback(s);
            UpdatePlaybackDiagnostic(s);
            // Operations that still hold unsafe (quarantined) members stay in the dictionary, so
            // shutdown keeps counting them.
            if(s.Sealed&&s.RegistrationJoin.IsCompleted&&s.Members.All(m=>m.Safe))playbackOperations.Remove(s.Handle.OperationId);
        }
        // Shutdown completes once every operation is sealed and either no connections remain or
        // the retirement observation limit has passed since closing began.
        if(playbackClosing&&playbackOperations.Values.All(s=>s.Sealed)
            &&(playbackConnections.Count==0||Due(playbackClosingTick,PlaybackLimits.RetirementObservation,now)))
        {
            // Counts distinct unsafe contributions, dependencies included, plus the connections
            // still present. Only a total of zero reports Confirmed.
            ulong any=(ulong)playbackOperations.Values.SelectMany(s=>s.Members.Concat(s.Dependencies)).Distinct().Count(m=>!m.Safe)+(ulong)playbackConnections.Count;
            playbackShutdown.TrySetResult(new(playbackOperations.Values.All(s=>s.RegistrationJoin.IsCompletedSuccessfully),any==0?EnginePlaybackRetirement.Confirmed:EnginePlaybackRetirement.Retaining,any){Connections=GetPlaybackConnectionDiagnostics()});
        }
    }

    async Task FinishRegistrationJoin(PlaybackState s)
    {
        // Failures of the join are ignored here; SealPlayback and shutdown read the task's success
        // state instead.
        try{await s.RegistrationJoin.ConfigureAwait(false);}catch{}
        lock(gate)AccountPlayback(playbackClock!.Tick);
    }

    void SealPlayback(PlaybackState s)
    {
        s.Sealed=true;
        // Precedence for the first-publication effect: any Published member wins, then any
        // Unknown, otherwise NotPublished.
        var first=s.Members.Any(m=>m.Effect==PublicationEffect.Published)?PublicationEffect.Published:
            s.Members.Any(m=>m.Effect==PublicationEffect.Unknown)?PublicationEffect.Unknown:PublicationEffect.NotPublished;
        var unsafeMembers=s.Members.Concat(s.Dependencies).Distinct().Where(m=>!m.Safe).ToArray();
        // Outcome precedence: a natural end by any member, then cancellation, then never
        // published, otherwise failed.
        var result=s.Members.Any(m=>m.Natural)?FunctionalOutcome.NaturalEnd:
            s.Cancelled?FunctionalOutcome.Cancelled:first==PublicationEffect.NotPublished?FunctionalOutcome.NotPublished:FunctionalOutcome.Failed;
        // A natural end reason is downgraded to MembersFailed unless every member ended naturally.
        if(s.Reason==EndReason.Natural&&!s.Members.All(m=>m.Natural))s.Reason=EndReason.MembersFailed;
        // Member causes are searched before causes from unsafe dependencies; the first non-null
        // one is used.
        var cause=s.Members.Select(m=>m.Cause).Concat(unsafeMembers.Select(m=>m.Cause)).FirstOrDefault(c=>c is not null);
        s.Handle.First.TrySetResult(new(first,s.Handle.OperationId,null,playbackClock!.Frequency,cause));
        var retirement=new CleanupEvidence(true,s.RegistrationJoin.IsCompletedSuccessfully,
            unsafeMembers.Length==0?EnginePlaybackRetirement.Confirmed:EnginePlaybackRetirement.Retaining,
            cause,(ulong)unsafeMembers.Length,false);
        s.Handle.Last.TrySetResult(new(s.Handle.OperationId,s.Handle.PlaybackId,first,result,s.Reason,
            unsafeMembers.Length==0?TransmissionEnd.Complete:TransmissionEnd.Indeterminate,s.Cancelled,s.Replacement,retirement,s.Handle.OperationId.ToString("N")));
        // Fence roots keep the operation roots plus the operations that own unsafe members. The
        // PCM and root set are then released.
        s.Handle.FenceRoots=[.. Flatten(s.Roots.Concat(unsafeMembers.Select(m=>m.Operation.Handle.OperationId)))];s.Pcm=[];s.Roots.Clear();
    }

    void UpdatePlaybackDiagnostic(PlaybackState s)
    {
        // Label precedence: quarantined-and-unsafe, then terminal (Retired if safe, else
        // Retiring), then Active when leased, SuccessionClaim when pending in its slot, otherwise
        // Reserved.
        s.Handle.Diagnostic=new(s.Handle.OperationId,[.. s.Members.Select(m=>new EnginePlaybackContribution(
            m.Connection.Identity.Binding.Endpoint,m.Connection.Identity.Instance,m.Connection.Identity.Consumer,
            m.Connection.Identity.Epoch,m.Lane,m.Lease?.Wire,m.Quarantined&&!m.Safe?"Quarantined":m.Terminal?m.Safe?"Retired":"Retiring":m.Lease is not null?"Active":ReferenceEquals(m.Slot.Pending,m)?"SuccessionClaim":"Reserved",
            m.Effect,m.Natural,m.Safe,m.Cause){PublishedFrames=m.Written,ObservedReadFrames=m.ReadFrames})],s.Exclusions,[.. s.Final.Order()]);
    }

    /// <summary>
    /// The diagnostic is read under the gate, so callers never see it while it is being replaced.
    /// </summary>
    internal EnginePlaybackDiagnostic ManagedDiagnostic(EnginePlaybackOperation h){lock(gate)return h.Diagnostic;}

    static EnginePlaybackConnectionDiagnostic ConnectionDiagnostic(PlaybackConnection c)=>new(
        c.Identity.Instance,c.Identity.Session,c.Identity.Consumer,c.Identity.Epoch,c.RetirementRequested,c.Detached,c.RetirementCause);

    /// <summary>One bounded host observation of unsafe or reserved managed backend identities.</summary>
    public ImmutableArray<EnginePlaybackConnectionDiagnostic> GetPlaybackConnectionDiagnostics()
    {
        lock(gate){var values=playbackConnections.Values.Select(ConnectionDiagnostic);var failure=firstPlaybackConnectionFailure;
            // The first recorded connection failure is added only once it is detached.
            return [.. values.Concat(failure is not null&&failure.Detached?new[]{failure}:[])];}
    }

    /// <summary>Starts the engine-scoped playback shutdown.</summary>
    public Task<EnginePlaybackShutdown> ClosePlaybackAsync()
    {
      lock(gate)
      {
        // With no playback clock there is nothing to retire, so shutdown is confirmed at once with
        // zero retained.
        if(playbackClock is null)return Task.FromResult(new EnginePlaybackShutdown(true,EnginePlaybackRetirement.Confirmed,0));
        var now=PlaybackNow();
        // The closing tick is recorded only on the first call, so repeated calls do not push back
        // the retirement deadline.
        if(!playbackClosing)playbackClosingTick=now;
        playbackClosing=true;
        foreach(var s in playbackOperations.Values.ToArray())StopPlayback(s,EndReason.SessionClosing,now);
        // Every connection is asked to retire. Accounting then runs immediately, so an engine that
        // is already idle completes the shared task during this call.
        foreach(var r in playbackConnections.Values)RequestConnectionRetirement(r);
        AccountPlayback(now);
        return playbackShutdown.Task;
      }
    }

    /// <summary>
    /// The destination folder under Program Files is keyed by the source SHA-256, so each distinct
    /// source gets its own path.
    /// </summary>
    public static string CandidatePackageDestination(string sourceSha256)=>Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "NorreVioV403Candidate","n4c1b-"+sourceSha256,"NorreVio.Apo.Candidate.dll");

    static CandidatePackageWindows InstallationPlatform()=>
        new CandidatePackageWindows(new CandidatePackageScope([],[]),null);

    /// <summary>
    /// The destination is built from the pinned hash rather than a re-read of the file, so it
    /// matches the content that was pinned.
    /// </summary>
    public static PreparedEnginePackageInstallation PrepareCandidatePackageInstallation(
        string sourcePath,string candidateClass,string executionDirectory)
    {
        var pin=CandidatePackageOperations.Pin(sourcePath);
        return new(CandidatePackageOperations.PrepareInstall(
            new PackageSpec(pin,CandidatePackageDestination(pin.Sha256))
                {Class=candidateClass},InstallationPlatform(),executionDirectory));
    }

    /// <summary>
    /// Execution uses the same platform scope as preparation and the execution directory stored in
    /// the reviewed preparation.
    /// </summary>
    public static EnginePackageTransitionResult ExecuteCandidatePackageInstallation(
        PreparedEnginePackageInstallation reviewed)
        => PackageResultView(CandidatePackageOperations.Execute(
            reviewed.Review,InstallationPlatform(),reviewed.Review.ExecutionDirectory,null));
}
