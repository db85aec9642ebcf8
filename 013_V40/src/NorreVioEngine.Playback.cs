/*
 * Tracks managed playback operations and their per-endpoint contributions under the shared gate
 * lock, timed by a monotonic clock. Authorization checks a replacement set and optional
 * first-publication conditions, stops the operations it replaces and promotes pending slot
 * ownership. Members without a lease end through EndUnpublished, which releases native
 * reservations; leased members end through RetirePlayback, which asks the port to retire them. In
 * this code a member becomes Safe only after a successful reservation release is not enough: it
 * needs either a strong retirement seen by ObservePlayback or a connection detach seen by
 * ObserveConnections. Locked mutating paths read time through PlaybackNow and then call
 * AccountPlayback(now).
 */
using System.Collections.Immutable;

namespace V40;

public sealed partial class NorreVioEngine
{
    /// <summary>
    /// Waits for the managed operation, then turns its contributions into the legacy preview
    /// outcome, so it must run after the handle is started.
    /// </summary>
    private async Task JoinLegacyPlayback(EnginePlaybackOperation handle,EnginePreviewOperation legacy,Dictionary<string,EngineSampleMember> initial)
    {
        var completion = await handle.Completion.ConfigureAwait(false);
        // Each retired contribution is marked on the legacy preview before any result is built.
        foreach(var c in handle.GetDiagnostic().Contributions.Where(c=>c.Retired)) legacy.Mark("ContributionStrongRetirement",c.Endpoint,c.Instance,null,null);
        foreach(var g in handle.GetDiagnostic().Contributions.GroupBy(m=>m.Endpoint))
        {
            var failed=g.Where(m=>!m.Natural).ToArray();
            // For example, endpoint A with one natural and one failed contribution whose cause is
            // "x" gets its initial entry replaced by a Failed member (Cancelled if cancellation
            // was requested) with cause "x"; endpoints whose contributions are all natural keep
            // their initial entry.
            if(failed.Length>0)initial[g.Key]=new EngineSampleMember(g.Key,completion.CancellationRequested?"Cancelled":"Failed",string.Join("; ",failed.Select(m=>m.Cause)));
        }
        var result=new EngineSampleResult(initial.Values.ToImmutableArray(),"TRANSPORT_DISPATCH_NOT_ACOUSTIC_PROOF");
        // Checked before cancellation, so an uncertain native retirement is reported as a failure
        // even when cancellation was requested.
        if(completion.Cleanup.NativeRetirement==EnginePlaybackRetirement.Retaining) legacy.Failed(new IOException(completion.Cleanup.FirstCause??"Native retirement uncertain"),result);
        else if(completion.CancellationRequested) legacy.Cancelled(result);
        else legacy.Finish(result);
        legacy.CleanupComplete();
        // Removal happens only after CleanupComplete, and under gate because previews is shared
        // with the locked paths.
        lock(gate)previews.Remove(legacy);
    }

    /// <summary>
    /// Without a playback clock there is no managed composition, so the environment alone handles
    /// retirement.
    /// </summary>
    private void RetireEnvironment(string endpoint,string reason)
    {
        if(playbackClock is null){environment.Retire(endpoint,reason);return;}
        lock(gate)
        {
            var now=PlaybackNow();
            foreach(var state in playbackOperations.Values.ToArray())
                foreach(var member in state.Members.Where(m=>m.Connection.Identity.Binding.Endpoint==endpoint))
                    if(!member.Terminal||!member.Safe)RetirePlayback(member,reason,now);
            AccountPlayback(now);
        }
    }

    /// <summary>
    /// Throws when the engine was built without the managed playback constructor, since
    /// playbackLimits is then unset.
    /// </summary>
    public EnginePlaybackLimits PlaybackLimits =>
        playbackLimits ?? throw new NotSupportedException("Managed playback composition absent");

    internal NorreVioEngine(IEngineEnvironment environment,IManagedPlaybackEnvironment playbackEnvironment,
        IManagedPlaybackClock clock,EnginePlaybackLimits limits):this(environment)
    {
        // Due multiplies by Frequency, so a zero or negative value would make every interval count
        // as already elapsed.
        if(clock.Frequency<=0)throw new ArgumentException("Positive monotonic frequency required",nameof(clock));
        this.playbackEnvironment=playbackEnvironment;
        // Seeding lastPlaybackTick with the construction tick makes the first PlaybackNow reject
        // any earlier reading.
        playbackClock=clock;playbackLimits=limits;lastPlaybackTick=clock.Tick;
        if(environment is IEngineDiagnosticPublication publication)
            publication.BindReferencePublisher(PublishDiagnosticReference);
        // Subscribed last, so a pulse arriving at once finds the clock, limits and environment
        // already assigned.
        playbackTimer=clock.Subscribe(PulsePlayback);
    }

    /// <summary>
    /// Converts the TimeSpan's 100 ns ticks to clock ticks; decimal keeps the product from
    /// overflowing long. Example: Frequency 1,000,000 and 2 s (20,000,000 ticks) gives 2,000,000
    /// clock ticks, so it is due once now - start reaches 2,000,000.
    /// </summary>
    private bool Due(long start,TimeSpan duration,long now) =>
        (decimal)now-start>=(decimal)duration.Ticks*playbackClock!.Frequency/10_000_000m;

    private long PlaybackNow()
    {
        var value=playbackClock!.Tick;
        // A regressing reading throws instead of yielding a negative interval, and
        // lastPlaybackTick only advances.
        if(value<lastPlaybackTick)throw new InvalidOperationException("Monotonic playback clock regressed");
        lastPlaybackTick=value;return value;
    }

    private bool ValidHandles(ImmutableArray<EnginePlaybackOperation> handles) =>
        !handles.IsDefault&&handles.All(h=>h!=null&&ReferenceEquals(h.Engine,this));

    /// <summary>
    /// Walks Roots depth-first from the given ids, with seen guarding against cycles and repeats.
    /// An operation is included while it is not stopped or still has an unsafe member; roots are
    /// followed even when it is not included. Unknown ids are skipped along with their roots, and
    /// unsafe dependencies add their own operation ids.
    /// </summary>
    private HashSet<Guid> Flatten(IEnumerable<Guid> ids)
    {
        var result=new HashSet<Guid>();
        var stack=new Stack<Guid>(ids);
        var seen=new HashSet<Guid>();
        while(stack.TryPop(out var id))
        {
            if(!seen.Add(id))continue;
            if(!playbackOperations.TryGetValue(id,out var state))continue;
            if(!state.Stopped||state.Members.Any(m=>!m.Safe))result.Add(id);
            foreach(var r in state.Roots)stack.Push(r);
            foreach(var d in state.Dependencies)if(!d.Safe)result.Add(d.Operation.Handle.OperationId);
        }
        return result;
    }

    public EnginePlaybackAdmission AdmitPlayback(EnginePlaybackRequest request,
        ReadOnlyMemory<float> mono48k,CancellationToken operationLifetime) =>
        AdmitManaged(request,mono48k,operationLifetime,false,false,null);

    /// <summary>
    /// Only plain IOExceptions count as local; the shared-observation subtype is excluded.
    /// </summary>
    private static bool LocalAdmissionObservation(Exception ex)=>
        ex is IOException io && io is not ManagedPlaybackSharedObservationException;

    /// <summary>
    /// An endpoint stays owned while a member on it is unsafe, or while the member holds the slot
    /// as owner or pending.
    /// </summary>
    private static bool OwnsEndpoint(PlaybackState s,string id)=>
        s.Members.Any(m=>m.Connection.Identity.Binding.Endpoint==id&&
            (!m.Safe||ReferenceEquals(m.Slot.Owner,m)||ReferenceEquals(m.Slot.Pending,m)));

    private bool ManagedEndpointOwned(string id)=>
        playbackOperations.Values.Any(s=>OwnsEndpoint(s,id));

    /// <summary>
    /// A member is viable only if it is not terminal, its connection is not faulted, the port still
    /// offers strong fencing and still has the exact identity, and transport participation is
    /// allowed by the current environment facts. The listed exception types record their message as
    /// the cause and count as not viable; any other exception propagates.
    /// </summary>
    private bool Viable(Contribution m)
    {
        if(m.Terminal||m.Connection.Faulted)return false;
        try{
            return m.Connection.Port.StrongFenceCapability &&
                   m.Connection.Port.Connection==m.Connection.Identity &&
                   Participation.Transport(
                       playbackEnvironment!.PlaybackFacts(environment.Current(m.Connection.Identity.Binding.Endpoint)),
                       m.Connection.Identity,m.Operation.Preview).Allowed;
        }catch(Exception ex) when(ex is IOException or InvalidOperationException or KeyNotFoundException){m.Cause=ex.Message;return false;}
    }

    internal AuthorizationResult AuthorizeManaged(EnginePlaybackOperation handle,
        ImmutableArray<EnginePlaybackOperation> final)
    {
        return AuthorizeManaged(handle,final,null);
    }

    internal AuthorizationResult AuthorizeManaged(EnginePlaybackOperation handle,
        ImmutableArray<EnginePlaybackOperation> final,
        ImmutableArray<EnginePlaybackPublicationCondition>? publicationConditions)
    {
        lock(gate)
        {
            if(!playbackOperations.TryGetValue(handle.OperationId,out var state))return AuthorizationResult.AlreadyTerminal;
            // The condition path validates before the clock is read; the same stop and replacement
            // checks are repeated below once reservations have expired.
            if(publicationConditions is {} conditionSet)
            {
                if(state.Stopped||state.Sealed||playbackClosing||disposed)return AuthorizationResult.AlreadyTerminal;
                if(state.Authorized)return AuthorizationResult.AlreadyAuthorized;
                if(!ValidHandles(final)||
                    final.Any(h=>ReferenceEquals(h,handle))||
                    !state.Initial.IsSubsetOf(final.Select(h=>h.OperationId))||
                    conditionSet.IsDefault)return AuthorizationResult.InvalidReplacementSet;
                var conditionIds=new HashSet<Guid>();
                // Each condition must be non-null, target a different operation of this engine,
                // appear at most once per operation and carry a defined expectation.
                foreach(var c in conditionSet)
                    if(c==null||c.Operation==null||!ReferenceEquals(c.Operation.Engine,this)||
                        ReferenceEquals(c.Operation,handle)||!conditionIds.Add(c.Operation.OperationId)||
                        !Enum.IsDefined(c.Expected))return AuthorizationResult.InvalidReplacementSet;
                foreach(var c in conditionSet)
                {
                    var task=c.Operation.First.Task;
                    // Pending matches only while the First task is incomplete; every other
                    // expectation needs successful completion with the matching effect, so a
                    // faulted or cancelled task fails it.
                    var ok=c.Expected==FirstPublicationState.Pending?!task.IsCompleted:
                           task.IsCompletedSuccessfully&&(c.Expected switch{
                               FirstPublicationState.NoEffect=>task.Result.Effect==PublicationEffect.NotPublished,
                               FirstPublicationState.Published=>task.Result.Effect==PublicationEffect.Published,
                               FirstPublicationState.Unknown=>task.Result.Effect==PublicationEffect.Unknown,
                               _=>false});
                    if(!ok)return AuthorizationResult.PublicationConditionChanged;
                }
            }
            // Expiring first means an operation past its authorization wait is reported as
            // terminal instead of being authorized.
            var now=PlaybackNow();ExpireReservations(now);
            if(state.Stopped||state.Sealed||playbackClosing||disposed){AccountPlayback(now);return AuthorizationResult.AlreadyTerminal;}
            if(state.Authorized)return AuthorizationResult.AlreadyAuthorized;
            if(!ValidHandles(final)||final.Any(h=>ReferenceEquals(h,handle)))return AuthorizationResult.InvalidReplacementSet;
            var ids=final.Select(h=>h.OperationId).ToHashSet();
            if(!state.Initial.IsSubsetOf(ids))return AuthorizationResult.InvalidReplacementSet;
            // Members that lost viability end unpublished here, before any replacement happens.
            foreach(var m in state.Members)if(!Viable(m))EndUnpublished(m,"Current reserved member lost before authorization");
            if(state.Members.All(m=>m.Terminal)){StopPlayback(state,EndReason.MembersFailed,now);AccountPlayback(now);return AuthorizationResult.RejectedNoViableMember;}
            // The closure covers the final ids, this operation's roots and the fence roots of
            // every final handle.
            var all=Flatten(ids.Concat(state.Roots).Concat(final.SelectMany(h=>h.FenceRoots)));
            var dep=new HashSet<Contribution>();
            foreach(var id in all)
                if(playbackOperations.TryGetValue(id,out var opState))
                {
                    // Unsafe members and dependencies of the closure become dependencies of this
                    // operation, added to any it already has.
                    foreach(var m in opState.Members)if(!m.Safe)dep.Add(m);
                    foreach(var d in opState.Dependencies)if(!d.Safe)dep.Add(d);
                }
            // Replacement is true only for a non-empty final set; an empty set authorizes without
            // replacing anything.
            state.Final=ids;state.Dependencies.UnionWith(dep);state.Replacement=ids.Count!=0;
            state.Authorized=true;state.AuthorizedTick=now;
            // This operation is excluded even if its id appears through roots; StopPlayback
            // ignores operations already stopped or sealed.
            foreach(var id in all)
                if(id!=handle.OperationId&&playbackOperations.TryGetValue(id,out var st))
                    StopPlayback(st,EndReason.Replaced,now);
            foreach(var m in state.Members)
                if(ReferenceEquals(m.Slot.Pending,m)){m.Slot.Owner=m;m.Slot.Pending=null;}
            // Any native authorization failure stops the whole operation, accounts and rethrows to
            // the caller.
            try{
                foreach(var m in state.Members.Where(m=>!m.Terminal))
                    (m.Connection.Port as IManagedPlaybackReservations)?.AuthorizeReservation(handle.OperationId,m.Lane);
            }catch{StopPlayback(state,EndReason.MembersFailed,now);AccountPlayback(now);throw;}
            AccountPlayback(now);return AuthorizationResult.Accepted;
        }
    }

    internal void CancelManaged(EnginePlaybackOperation handle,EndReason reason)
    {
        // Unknown or sealed operations are left alone.
        lock(gate)
            if(playbackOperations.TryGetValue(handle.OperationId,out var state)&&!state.Sealed)
            {
                var now=PlaybackNow();
                StopPlayback(state,reason,now);
                AccountPlayback(now);
            }
    }

    private void EndUnpublished(Contribution m,string cause)
    {
        // The first recorded cause is kept; later causes only append.
        m.Terminal=true;m.Cause??=cause;
        if(m.Connection.Port is IManagedPlaybackReservations reservations)
        {
            try{
                // When the release returns false or throws, the member stays unsafe with
                // retirement requested and its slot references stay as they are.
                if(!reservations.ReleaseReservation(m.Operation.Handle.OperationId,m.Lane))
                {
                    m.Safe=false;m.RetirementRequested=true;
                    // Reads the clock directly, so lastPlaybackTick and the regression check are
                    // bypassed.
                    m.RetirementTick=playbackClock!.Tick;
                    m.Cause+="; unpublished native reservation release unresolved";
                    return;
                }
            }catch(Exception ex)
            {
                m.Safe=false;m.RetirementRequested=true;
                m.RetirementTick=playbackClock!.Tick;
                m.Cause+="; unpublished native reservation release: "+ex;
                return;
            }
        }
        // Pending is cleared first; an owning member then hands the slot to whatever other member
        // is pending.
        if(ReferenceEquals(m.Slot.Pending,m))m.Slot.Pending=null;
        if(ReferenceEquals(m.Slot.Owner,m))
        {
            m.Slot.Owner=m.Slot.Pending;m.Slot.Pending=null;
        }
    }

    private void RetirePlayback(Contribution m,string cause,long now)
    {
        m.Terminal=true;m.Cause??=cause;
        // Without a lease nothing was published, so the reservation path is used instead.
        if(m.Lease is null){EndUnpublished(m,cause);return;}
        // Safe or already-requested members send no second request, and a failed request is not
        // retried because RetirementRequested stays true.
        if(m.Safe||m.RetirementRequested)return;
        m.RetirementRequested=true;m.RetirementTick=now;
        try{m.Connection.Port.RequestRetirement(m.Lease.Value,cause);}
        catch(Exception ex){m.Cause+="; retirement request: "+ex;}
    }
    private void StopPlayback(PlaybackState s,EndReason reason,long now)
    {
        if(s.Sealed||s.Stopped)return;
        // Only UserStop and SessionClosing count as cancellation; every other reason stops without
        // it.
        s.Stopped=true;s.Reason=reason;s.Cancelled=reason is EndReason.UserStop or EndReason.SessionClosing;
        foreach(var m in s.Members)if(!m.Terminal||!m.Safe)RetirePlayback(m,reason.ToString(),now);
    }

    private void ExpireReservations(long now)
    {
        // Only admitted operations that are neither authorized nor stopped can expire.
        foreach(var s in playbackOperations.Values.ToArray())
            if(!s.Authorized&&!s.Stopped&&Due(s.Admitted,PlaybackLimits.AuthorizationWait,now))
                StopPlayback(s,EndReason.AuthorizationExpired,now);
    }

    private void SharedPlaybackFault(PlaybackConnection connection,string cause,long now)
    {
        // Setting Faulted first makes Viable reject every member on this connection from now on.
        connection.Faulted=true;
        foreach(var s in playbackOperations.Values.ToArray())
            foreach(var m in s.Members.Where(m=>ReferenceEquals(m.Connection,connection)))
                if(!m.Terminal||!m.Safe)RetirePlayback(m,"Shared connection fault: "+cause,now);
        RequestConnectionRetirement(connection);
    }

    private void RequestConnectionRetirement(PlaybackConnection connection)
    {
        // At most one connection retirement request is sent; a failure is kept as the cause and,
        // if none is recorded yet, as the first connection failure.
        if(connection.RetirementRequested)return;
        connection.RetirementRequested=true;
        try{connection.Port.RequestConnectionRetirement(connection.Identity);}
        catch(Exception ex)
        {
            connection.RetirementCause??="Connection retirement request: "+ex;
            firstPlaybackConnectionFailure??=ConnectionDiagnostic(connection);
        }
    }

    private void ObserveConnections(long now)
    {
        foreach(var connection in playbackConnections.Values.ToArray())
        {
            ManagedConnectionRetirement? retirement;
            try{
                // An identity change counts as a shared fault once; after Faulted is set it is not
                // raised again.
                if(connection.Port.Connection!=connection.Identity&&!connection.Faulted)
                    SharedPlaybackFault(connection,"Exact connection identity lost",now);
                retirement=connection.Port.ConnectionRetirement;
            }catch(Exception ex)
            {
                connection.RetirementCause??="Connection retirement observation: "+ex;
                firstPlaybackConnectionFailure??=ConnectionDiagnostic(connection);
                // An observation failure faults the connection and skips the detach check for this
                // round.
                SharedPlaybackFault(connection,connection.RetirementCause,now);
                continue;
            }
            // Members are freed only by a detach reported for this exact identity.
            if(retirement==null||!retirement.Detached||retirement.Identity!=connection.Identity)continue;
            connection.Detached=true;
            var first=firstPlaybackConnectionFailure;
            // The first-failure record is updated only when all four identity fields match this
            // connection.
            if(first!=null&&first.Instance==connection.Identity.Instance&&first.Session==connection.Identity.Session&&
                first.Consumer==connection.Identity.Consumer&&first.Epoch==connection.Identity.Epoch)
                firstPlaybackConnectionFailure=first with{Detached=true,RetirementRequested=connection.RetirementRequested};
            foreach(var s in playbackOperations.Values.ToArray())
                foreach(var m in s.Members.Where(m=>ReferenceEquals(m.Connection,connection)))
                {
                    if(!m.Terminal){m.Terminal=true;m.Cause??="Exact connection detached";}
                    // Detach makes every member on the connection safe whatever its earlier
                    // retirement state, and drops each slot reference it holds.
                    m.Safe=true;
                    if(ReferenceEquals(m.Slot.Physical,m))m.Slot.Physical=null;
                    if(ReferenceEquals(m.Slot.Owner,m))m.Slot.Owner=null;
                    if(ReferenceEquals(m.Slot.Pending,m))m.Slot.Pending=null;
                }
            // Safe while iterating, because the loop walks a copy of the values.
            playbackConnections.Remove(connection.Identity);
        }
    }

    private void ObservePlayback(Contribution m,long now)
    {
        if(m.Lease is not {} lease||m.Safe)return;ManagedObservation o;
        try{o=m.Connection.Port.Observe(lease);}
        catch(Exception ex){RetirePlayback(m,"Observation: "+ex,now);return;}
        // Observations for a different lease are ignored.
        if(o.Lease!=lease)return;
        if(o.SharedFault){SharedPlaybackFault(m.Connection,o.Cause??"Unclassified",now);return;}
        // ReadFrames may not go backwards, and may not pass the PCM length unless the operation is
        // sealed. Example: PCM length 48,000 with 1,000 frames read; a report of 900, or 50,000
        // while unsealed, retires the member.
        if(o.ReadFrames<m.ReadFrames||o.ReadFrames>m.Operation.Pcm.Length&&!m.Operation.Sealed)
        {RetirePlayback(m,"Invalid contribution progress",now);return;}
        m.ReadFrames=o.ReadFrames;
        if(o.Terminal)
        {
            // Natural is set once, at the first terminal transition: published, all 48,000 of
            // 48,000 frames written and 48,000 read is natural; 47,000 read is not.
            if(!m.Terminal)m.Natural=o.Natural&&m.Effect==PublicationEffect.Published&&m.Written==m.Operation.Pcm.Length&&o.ReadFrames==m.Written;
            m.Terminal=true;m.Cause??=o.Cause;
            // Only strong retirement makes the member safe and frees its slot; any other terminal
            // report requests retirement.
            if(o.StrongRetired)
            {
                m.Safe=true;
                if(ReferenceEquals(m.Slot.Physical,m))m.Slot.Physical=null;
                if(ReferenceEquals(m.Slot.Owner,m)){m.Slot.Owner=m.Slot.Pending;m.Slot.Pending=null;}
            }
            else RetirePlayback(m,o.Cause??"Terminal without strong retirement",now);
        }
        else if(o.Cause!=null)RetirePlayback(m,o.Cause,now);
        // A member still running is checked against current authority and connection after every
        // observation.
        if(!m.Terminal&&!Viable(m))RetirePlayback(m,"Current member authority/connection lost",now);
    }
}
