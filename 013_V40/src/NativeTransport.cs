/*
 * Runs native candidate playback contexts through a fixed lifecycle: Listen or ListenHosted
 * creates a context, Accept performs the handshake and binds it into a port, and Release frees it.
 * The dictionaries and sets that track these contexts are shared under one lock. Native listen,
 * bind, info and release calls run through Writer.Call. Dispose refuses while any context is still
 * pending. The adapter publishes accepted ports per endpoint after checking them against native
 * info and current participation facts, and NativeReadProcess runs an external observer process
 * with cancellation and a timeout, then saves a receipt.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace V40;

internal sealed class N4WindowsTransport : IDisposable
{
    /// <summary>
    /// Size of each per-context mapping file; ReservedBytes multiplies it by the number of
    /// allocated contexts.
    /// </summary>
    internal const long MappingBytes = 498056L;

    [DllImport("NorreVio.Native.N3.dll",EntryPoint="n4_listen_host",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Cdecl)]
    private static extern int n4_listen_host(string token,string issued,Guid endpoint,nint pipe,out nint context);
    [DllImport("NorreVio.Native.N3.dll",EntryPoint="n4_accept_hello",CallingConvention=CallingConvention.Cdecl)]
    private static extern int n4_accept_hello(nint context);
    [DllImport("NorreVio.Native.N3.dll",EntryPoint="n4_offer_file",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Cdecl)]
    private static extern int n4_offer_file(nint context,nint file,string path);
    [DllImport("NorreVio.Native.N3.dll",EntryPoint="n4_cancel_accept",CallingConvention=CallingConvention.Cdecl)]
    private static extern int n4_cancel_accept(nint context);
    [DllImport("NorreVio.Native.N3.dll",EntryPoint="n4_listen",CharSet=CharSet.Unicode,CallingConvention=CallingConvention.Cdecl)]
    private static extern int n4_listen(string token,Guid endpoint,out nint context);
    [DllImport("NorreVio.Native.N3.dll",EntryPoint="n4_accept",CallingConvention=CallingConvention.Cdecl)]
    private static extern int n4_accept(nint context);
    [DllImport("NorreVio.Native.N3.dll",EntryPoint="n4_bind",CallingConvention=CallingConvention.Cdecl)]
    private static extern int n4_bind(nint context);
    [DllImport("NorreVio.Native.N3.dll",EntryPoint="n4_release",CallingConvention=CallingConvention.Cdecl)]
    private static extern int n4_release(nint context);

    /// <summary>
    /// Filled only by ListenHosted; Exchange uses a context's presence here to choose the hosted
    /// handshake.
    /// </summary>
    private readonly Dictionary<nint,(string Issued,string Directory)> hosted=[];
    /// <summary>
    /// Contexts that passed the hosted hello and count against the budget of 16 in Exchange.
    /// </summary>
    private readonly HashSet<nint> allocated=[];
    internal readonly N3Writer Writer=new();
    /// <summary>
    /// Holds every context from either listen call until Release succeeds; Release, CancelAccept
    /// and Dispose all key off it.
    /// </summary>
    private readonly Dictionary<nint,PlaybackBinding> pending=[];
    private readonly Dictionary<nint,N3NativePlaybackPort> ports=[];
    private readonly object gate=new();
    /// <summary>
    /// Contexts with an Accept in progress; blocks a second concurrent Accept and makes Release
    /// return false meanwhile.
    /// </summary>
    private readonly HashSet<nint> accepting=[];
    private bool disposed;
    /// <summary>
    /// For example, 3 allocated contexts report 3 * MappingBytes.
    /// </summary>
    internal long ReservedBytes{get{lock(gate)return allocated.Count*MappingBytes;}}
    internal nint Listen(string nonce,PlaybackBinding binding)
    {
        lock(gate)
        {
            // Creation and registration in pending happen inside the same locked section.
            ObjectDisposedException.ThrowIf(disposed,this);nint context=Writer.Call(()=>
            {nint value;N3Native.Check(n4_listen(nonce,Guid.Parse(Core.GuidOf(binding.Endpoint)),out value));return value;});
            pending.Add(context,binding);return context;
        }
    }
    internal nint ListenHosted(string nonce,PlaybackBinding binding,string directory,bool first)
    {
        // The nonce must parse as a 32-digit "N" format Guid and already be lowercase, because it
        // is embedded in the pipe name below.
        Evidence.Require(Guid.TryParseExact(nonce,"N",out _)&&nonce==nonce.ToLowerInvariant(),"Exact candidate endpoint bootstrap nonce required");
        lock(gate)
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            // Fresh lowercase id handed to the native listener; Exchange later uses it to name the
            // mapping file.
            string issued=Guid.NewGuid().ToString("N");
            // The using disposes the pipe wrapper when ListenHosted returns; only its raw handle
            // is passed to the native call.
            using var pipe=NativeTransport.WindowsObjects.PipeHandle("NorreVio.N4B."+nonce+".1.enrollment",first);
            nint context=Writer.Call(()=>{nint value;N3Native.Check(n4_listen_host(nonce,issued,Guid.Parse(Core.GuidOf(binding.Endpoint)),pipe.DangerousGetHandle(),out value));return value;});
            // The directory is stored as a full path, so Exchange resolves the same location
            // regardless of later working-directory changes.
            pending.Add(context,binding);hosted.Add(context,(issued,Path.GetFullPath(directory)));return context;
        }
    }
    /// <summary>
    /// Non-hosted contexts only run n4_accept; hosted ones run hello, take a budget slot, create
    /// the mapping file and offer it. These native calls are made directly rather than through
    /// Writer.Call.
    /// </summary>
    private void Exchange(nint context)
    {
        (string Issued,string Directory) session;bool found;lock(gate)found=hosted.TryGetValue(context,out session);
        if(!found){N3Native.Check(n4_accept(context));return;}
        N3Native.Check(n4_accept_hello(context));
        // The slot is taken only after a successful hello; with 16 contexts already allocated the
        // requirement fails.
        lock(gate){Evidence.Require(allocated.Count<16,"Candidate connection/map budget exhausted");allocated.Add(context);}
        // For example, the file is named NorreVio.N4.<issued>.pcm inside the stored directory.
        Directory.CreateDirectory(session.Directory);string path=Path.Combine(session.Directory,"NorreVio.N4."+session.Issued+".pcm");
        // The mapping wrapper is disposed when Exchange returns, after n4_offer_file has
        // completed.
        using var mapping=NativeTransport.WindowsObjects.MappingFile(path,MappingBytes);N3Native.Check(n4_offer_file(context,mapping.SafeFileHandle.DangerousGetHandle(),path));
    }
    /// <summary>
    /// An unknown or already released context is ignored without error.
    /// </summary>
    internal void CancelAccept(nint context){lock(gate){if(pending.ContainsKey(context))Writer.Call(()=>N3Native.Check(n4_cancel_accept(context)));}}
    internal N3NativePlaybackPort Accept(nint context)
    {
        // pending[context] throws for an unknown context. hostedAccept is true when the context is
        // absent from hosted. A context already in accepting is rejected.
        PlaybackBinding binding;bool hostedAccept;lock(gate){binding=pending[context];hostedAccept=!hosted.ContainsKey(context);if(!accepting.Add(context))throw new IOException("Enrollment already pending");}
        // The finally below clears accepting whether Exchange or bind succeeds or throws, so the
        // context can then be released or accepted again.
        try
        {
            Exchange(context);
            // Bind and the info query run inside a single Writer call.
            var info=Writer.Call(()=>{N3Native.Check(n4_bind(context));N3Native.Check(N3Native.n3_info(context,out var value));return value;});
            // The ABI is fixed at 3, which Publish later requires.
            var connection=new NativeConnection(binding,info.Instance,new ProcessIdentity((int)info.Pid,(long)info.Born),info.Session,info.Consumer,info.Epoch,3,binding.Rate,binding.Channels,true);
            // The port is registered so that Release can mark it released.
            var port=new N3NativePlaybackPort(Writer,context,connection,hostedAccept);lock(gate)ports.Add(context,port);return port;
        }
        finally{lock(gate)accepting.Remove(context);}
    }
    internal bool Release(nint context)
    {
        lock(gate)
        {
            // A context mid-Accept is not released; the false result tells the caller to try
            // again.
            if(!pending.ContainsKey(context))throw new IOException("Unknown candidate context");if(accepting.Contains(context))return false;
            // Native release reports completion with 1, and the matching port is marked released
            // inside that same Writer call.
            bool released=Writer.Call(()=>{bool done=N3Native.Check(n4_release(context))==1;if(done&&ports.TryGetValue(context,out var port))port.MarkReleased();return done;});
            // Only a completed release drops the context from every collection; otherwise it stays
            // pending and Dispose keeps refusing.
            if(released){pending.Remove(context);ports.Remove(context);hosted.Remove(context);allocated.Remove(context);}return released;
        }
    }
    public void Dispose()
    {
        // A second Dispose returns early. Any pending context makes Dispose throw, leaving the
        // writer alive. The writer itself is disposed outside the lock.
        lock(gate){if(disposed)return;if(pending.Count!=0)throw new IOException("Candidate native ownership unresolved; retain host and contexts");disposed=true;}
        Writer.Dispose();
    }
}

/// <summary>
/// Holds published ports per endpoint string, compared ordinally, and re-checks them against the
/// authority's current facts on every read.
/// </summary>
internal sealed class N4WindowsAdapter(IEngineEnvironment authority):IManagedPlaybackEnvironment
{
    internal const string CandidateClass="{10c42b04-4722-4c8a-9d21-4b4e34420001}";
    private readonly Dictionary<string,List<N3NativePlaybackPort>> consumers=new(StringComparer.Ordinal);
    private readonly object gate=new();
    /// <summary>
    /// Copies the facts and replaces only ApoClass with the class derived from the current contract
    /// snapshot.
    /// </summary>
    public ParticipationFacts PlaybackFacts(ParticipationFacts facts)=>facts with{ApoClass=CandidateProfile.ClassOf(facts.Current.Contract.Snapshot)};
    internal void Publish(N3NativePlaybackPort port)
    {
        var connection=port.Connection;var info=port.Info;var endpoint=connection.Binding.Endpoint;
        // Every connection field must equal the native info and the ABI must be 3. A strong fence
        // is also required, and transport participation must be allowed under the current facts.
        // These checks run outside the lock.
        if(Guid.Parse(Core.GuidOf(endpoint))!=info.Endpoint||connection.Instance!=info.Instance||connection.Session!=info.Session||connection.Consumer!=info.Consumer||connection.Epoch!=info.Epoch||connection.Process.Pid!=(long)info.Pid||connection.Process.CreationFileTime!=(long)info.Born||connection.Rate!=info.Rate||connection.Channels!=info.Channels||connection.Abi!=3||!port.StrongFenceCapability||!Participation.Transport(PlaybackFacts(authority.Current(endpoint)),connection,true).Allowed)throw new IOException("Candidate enrollment does not match exact current Engine binding and strong native publication");
        // A port whose Connection compares equal with == to one already published for the endpoint
        // is rejected.
        lock(gate){if(!consumers.TryGetValue(endpoint,out var values))consumers.Add(endpoint,values=[]);if(values.Any(p=>p.Connection==connection))throw new IOException("Duplicate candidate connection publication");values.Add(port);}
    }
    public IManagedPlaybackPort[] PlaybackConsumers(string endpoint)
    {
        N3NativePlaybackPort[] values;lock(gate)
        {
            // A snapshot is copied under the lock and filtered outside it; an unknown endpoint
            // yields an empty array.
            if(!consumers.TryGetValue(endpoint,out var current))return[];values=[.. current];
        }var facts=PlaybackFacts(authority.Current(endpoint));
        // Ports stay published but are hidden whenever current facts no longer allow them or the
        // strong fence is missing.
        return[.. values.Where(p=>Participation.Transport(facts,p.Connection,true).Allowed&&p.StrongFenceCapability).Cast<IManagedPlaybackPort>()];
    }
    internal bool Withdraw(N3NativePlaybackPort port)
    {
        // Withdrawal requires a detached retirement; the method returns false when none exists or
        // the port was never published.
        var retirement=port.ConnectionRetirement;if(retirement is null||!retirement.Detached)return false;
        lock(gate)return consumers.TryGetValue(port.Connection.Binding.Endpoint,out var values)&&values.Remove(port);
    }
}

internal static class NativeReadProcess
{
    internal static void Run(ProcessStartInfo start,string receipt,CancellationToken cancellation,TimeSpan? timeout=null)
    {
        cancellation.ThrowIfCancellationRequested();
        // Trace calls tag with the second argument when there is one, otherwise null.
        NorreVioEngine.TraceLatency("NativeProcess.StartBegin",start.ArgumentList.Count>1?start.ArgumentList[1]:null,receipt);
        using var process=Process.Start(start)??throw new IOException("Native observer did not start");
        NorreVioEngine.TraceLatency("NativeProcess.StartEnd",start.ArgumentList.Count>1?start.ArgumentList[1]:null,receipt);
        // Both streams are drained on their own long-running tasks while the loop below waits.
        var stdout=Task.Factory.StartNew(process.StandardOutput.ReadToEnd,CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
        var stderr=Task.Factory.StartNew(process.StandardError.ReadToEnd,CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
        bool cancelled=false;bool timed=false;var elapsed=System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Polls every 20 ms; with no timeout given the limit is 15 seconds.
            while(!process.WaitForExit(20))
            {
                cancelled=cancellation.IsCancellationRequested;
                timed=elapsed.Elapsed>=(timeout??TimeSpan.FromSeconds(15));
                if(cancelled||timed)break;
            }
        }
        finally
        {
            // The whole tree is killed; InvalidOperationException is ignored only when the process
            // exited in the meantime.
            if(!process.HasExited)
                try{process.Kill(entireProcessTree:true);}catch(InvalidOperationException)when(process.HasExited){}
            // After the kill the process gets 3 seconds to exit before the requirement fails.
            Evidence.Require(process.WaitForExit(3000),"Owned read-only native observer did not retire after termination");
            NorreVioEngine.TraceLatency("NativeProcess.ExitObserved",start.ArgumentList.Count>1?start.ArgumentList[1]:null,receipt);
            var outText=stdout.GetAwaiter().GetResult();var errText=stderr.GetAwaiter().GetResult();
            NorreVioEngine.TraceLatency("NativeProcess.StreamsDrained",start.ArgumentList.Count>1?start.ArgumentList[1]:null,receipt);
            // The receipt is saved on every path, including cancel, timeout and a nonzero exit.
            Evidence.Save(receipt,new{PID=process.Id,Exit=process.ExitCode,StdOut=outText,StdErr=errText,Cancelled=cancelled,TimedOut=timed,Retired=process.HasExited,ElapsedMilliseconds=elapsed.Elapsed.TotalMilliseconds,WriteCount=0,Mutated=false});
            NorreVioEngine.TraceLatency("NativeProcess.StreamsJoined",start.ArgumentList.Count>1?start.ArgumentList[1]:null,receipt);
        }
        // Outcomes are reported in order: cancellation, then timeout, then a nonzero exit code.
        if(cancelled)cancellation.ThrowIfCancellationRequested();
        if(timed)throw new IOException("Native read observer timeout; owned observer retired");
        cancellation.ThrowIfCancellationRequested();Evidence.Require(process.ExitCode==0,"Exact native observer failed");
    }
}

internal record OperationRecoveryAuthority(string OriginalOperation,string Endpoint,FilePin OriginalReview,FilePin[] Evidence,ValueEdit[] WrittenValues,TreeEdit[] WrittenTrees,ResourceAuthority[] Created,string Classification);
internal record RecoveryRequest(FilePin OriginalReview,string FailedDirectory,string Inputs);
