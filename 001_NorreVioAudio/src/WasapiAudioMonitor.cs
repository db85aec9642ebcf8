/*
 * Plays a buffer of float PCM samples through a WASAPI shared-mode render endpoint on a background
 * task and reports the start, the first observed publication and the final outcome as tasks. Each
 * Start builds a Playback whose constructor runs Render on the thread pool. Render opens a session
 * through the injected factory, feeds it from a PcmProvider, and polls every 5 ms for a stop, a
 * cancellation or device-clock progress. It then disposes the session and fills any still-pending
 * start and publication tasks with failure values. Cancel only sets flags that this polling loop
 * reads.
 */
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

/// <summary>Bounded WASAPI monitor lifecycle.</summary>
public sealed class WasapiAudioMonitor : IAudioMonitor, ILocalAudioRenderer
{
    /// <summary>
    /// Only playbacks started through the two-argument Start are collected here. Those from the
    /// LocalOutputPreference overload are not added, so Results does not await them.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentBag<Task<MonitorResult>> results = [];
    private readonly LocalOutputPreference legacyOutput;
    private readonly Func<LocalOutputPreference, IWasapiSession> open;
    /// <summary>
    /// The chained constructor first sets legacyOutput to the Windows default. This body then
    /// replaces it with the given endpoint id.
    /// </summary>
    public WasapiAudioMonitor(string endpoint, int latencyMs) : this(latencyMs) => legacyOutput = new(LocalOutputMode.SpecificEndpoint, new(endpoint));
    /// <summary>
    /// The default factory creates a real WindowsSession for each playback, using this latency in
    /// milliseconds.
    /// </summary>
    public WasapiAudioMonitor(int latencyMs = 50) : this(output => new WindowsSession(output, latencyMs)) { }
    /// <summary>
    /// Lets callers inside the assembly supply their own session factory. legacyOutput starts as
    /// the Windows default endpoint.
    /// </summary>
    internal WasapiAudioMonitor(Func<LocalOutputPreference, IWasapiSession> open) { this.open = open; legacyOutput = new(LocalOutputMode.WindowsDefault, null); }
    public IMonitoringPlayback Start(string playbackId, ProcessedPcm source)
    {
        var playback = new Playback(playbackId, source, legacyOutput, open);
        results.Add(playback.Result);
        return playback;
    }
    public ILocalRenderPlayback Start(string id, ProcessedPcm source, LocalOutputPreference output)
        => new Playback(id, source, output, open);
    /// <summary>
    /// Snapshots the bag, so playbacks started after this call are not awaited.
    /// </summary>
    public Task<MonitorResult[]> Results() => Task.WhenAll(results.ToArray());

    /// <summary>
    /// Lists render endpoints in every state. Each MMDevice is disposed right after its id,
    /// friendly name and active flag are copied.
    /// </summary>
    public static IReadOnlyList<LocalRenderEndpoint> EnumerateOutputs()
    { using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator(); var outputs=new List<LocalRenderEndpoint>(); foreach(var device in enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render,NAudio.CoreAudioApi.DeviceState.All)) using(device) outputs.Add(new(device.ID,device.FriendlyName,device.State==NAudio.CoreAudioApi.DeviceState.Active)); return outputs; }
    /// <summary>
    /// Validates the preference by placing it into otherwise empty settings and running the
    /// configuration check. Any error text becomes an ArgumentException. After validation passes, a
    /// specific-endpoint preference is assumed to carry a non-null Endpoint.
    /// </summary>
    internal static T ResolveOutput<T>(LocalOutputPreference output,Func<T> windowsDefault,Func<string,T> specific)
    { if(ConfigurationValidation.Error(ApplicationSettings.Empty with{LocalOutput=output})is {} error) throw new ArgumentException(error); return output.Mode==LocalOutputMode.WindowsDefault?windowsDefault():specific(output.Endpoint!.Value); }
    internal interface IWasapiSession : IDisposable
    {
        string Endpoint { get; }
        string Name { get; }
        int BlockAlign { get; }
        event Action<Exception?> Stopped;
        void Init(NAudio.Wave.IWaveProvider provider);
        void Play(); void Stop(); long Position();
        /// <summary>
        /// Sessions that keep this default always report 0, so the publication task is never
        /// completed positively by BeforeRead.
        /// </summary>
        long PublishedFrames()=>0;
    }

    private sealed class WindowsSession:IWasapiSession
    {
        private readonly NAudio.CoreAudioApi.MMDeviceEnumerator enumerator; private readonly NAudio.CoreAudioApi.MMDevice device;
        private readonly NAudio.Wave.WasapiOut player;
        private NAudio.CoreAudioApi.AudioClockClient? publicationClock;
        public string Endpoint=>device.ID; public string Name=>device.FriendlyName; public int BlockAlign=>player.OutputWaveFormat.BlockAlign;
        public event Action<Exception?>? Stopped;
        public WindowsSession(LocalOutputPreference output, int latency) { enumerator = new(); try {
            // Preserve a clear invalid-configuration diagnostic; do not substitute a different endpoint.
            device = ResolveOutput(output, () => enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia), enumerator.GetDevice);
            // Rejects a device that is not a render device, not active, or whose id differs from
            // the requested one; no fallback endpoint is used. If any step here fails, including
            // WasapiOut construction, the device is disposed, and the outer catch then disposes
            // the enumerator.
            try{ if (device.DataFlow != NAudio.CoreAudioApi.DataFlow.Render || device.State != NAudio.CoreAudioApi.DeviceState.Active || (output.Mode==LocalOutputMode.SpecificEndpoint && device.ID!=output.Endpoint!.Value)) throw ExceptionPresentation.Attach(new System.IO.IOException("Configured local output is unavailable or is not an active rendering endpoint; no substitute selected."),PresentationText.Text("Audio.LocalOutput.Unavailable","Configured local output is unavailable or is not an active rendering endpoint; no substitute selected.")); player = new NAudio.Wave.WasapiOut(device, NAudio.CoreAudioApi.AudioClientShareMode.Shared, true, latency); player.PlaybackStopped += OnStopped; }catch{device.Dispose();throw;}
        }catch{enumerator.Dispose();throw;}}
        private void OnStopped(object? sender,NAudio.Wave.StoppedEventArgs args)=>Stopped?.Invoke(args.Exception);
        public void Init(NAudio.Wave.IWaveProvider source){player.Init(source);
            // WasapiOut creates its audio client during Init, so the clock can only be reached
            // afterwards, here through the private "audioClient" field. If that field is missing,
            // Init fails instead of running without a clock.
            var audioClient=player.GetType().GetField("audioClient",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)?.GetValue(player) as NAudio.CoreAudioApi.AudioClient;
            if(audioClient is null) throw ExceptionPresentation.Attach(new InvalidOperationException("The qualified local player's publication clock is unavailable."),PresentationText.Text("Audio.LocalOutput.ClockUnavailable","The qualified local player's publication clock is unavailable."));
            publicationClock=audioClient.AudioClockClient;}
        public void Play()=>player.Play(); public void Stop()=>player.Stop(); public long Position()=>player.GetPosition();
        /// <summary>
        /// Converts the clock position from units of clock.Frequency into frames at the output
        /// sample rate. Decimal keeps the product from overflowing. For example, position 192000
        /// with Frequency 384000 at 48000 Hz gives 192000*48000/384000 = 24000 frames. A failed
        /// read or a zero position yields 0.
        /// </summary>
        public long PublishedFrames(){var clock=publicationClock ?? throw ExceptionPresentation.Attach(new InvalidOperationException("Local publication clock is not initialized."),PresentationText.Text("Audio.LocalOutput.ClockNotInitialized","Local publication clock is not initialized."));return clock.GetPosition(out var framesWritten,out _) && framesWritten>0 ? (long)(framesWritten*(decimal)player.OutputWaveFormat.SampleRate/clock.Frequency) : 0;}
        /// <summary>
        /// Nested finally blocks make sure the unsubscribe, device disposal and enumerator disposal
        /// run even if an earlier step throws.
        /// </summary>
        public void Dispose(){ try{player.Dispose();}finally{player.PlaybackStopped-=OnStopped;try{device.Dispose();}finally{enumerator.Dispose();}}}
    }

    private sealed class Playback:ILocalRenderPlayback,IMonitoringPlayback
    {
        /// <summary>
        /// Captured when the Playback is constructed, before the render task begins.
        /// </summary>
        private readonly long requestTick=System.Diagnostics.Stopwatch.GetTimestamp();
        /// <summary>
        /// Continuations are forced to run asynchronously so awaiters never execute inline on the
        /// render or audio thread.
        /// </summary>
        private readonly TaskCompletionSource<LocalRenderStart> started=new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<LocalRenderPublication> publication=new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// cancelled is a 0/1 flag. cancelTick keeps the first cancellation time, because it is
        /// only set while still 0.
        /// </summary>
        private int cancelled; private long cancelTick;
        private PresentationText? errorPresentation;
        public Task<LocalRenderStart> Started=>started.Task;
        public Task<LocalRenderPublication> FirstPublication=>publication.Task;
        public Task<MonitorResult> Result {get;}
        public Task<LocalRenderResult> Completion{get;}
        public Playback(string id,ProcessedPcm source,LocalOutputPreference output,Func<LocalOutputPreference,IWasapiSession> open){Result=Task.Run(()=>Render(id,source,output,open));Completion=Join();}
        /// <summary>
        /// Maps the Reason strings onto the completed and cancelled flags. errorPresentation is
        /// read only after Result has finished, so it holds Render's final value.
        /// </summary>
        private async Task<LocalRenderResult> Join(){var r=await Result.ConfigureAwait(false);var result=new LocalRenderResult(r.Reason=="Completed",r.Reason=="Cancelled",r.Endpoint,r.Error,r.SourceFramesSubmitted,r.StartTick,r.EndTick,r.Disposed){RequestTick=r.RequestTick,InitializationStartedTick=r.InitializationStartedTick,InitializedTick=r.InitializedTick,FirstSubmissionTick=r.FirstReadTick,CancelTick=r.CancelTick,DisposalStartedTick=r.DisposalStartedTick};return errorPresentation is null?result:LocalRenderPresentation.Attach(result,errorPresentation);}
        /// <summary>
        /// The timestamp is written before the flag, so once the flag is seen the tick is already
        /// set. Repeated calls keep the first tick.
        /// </summary>
        public void Cancel(){Interlocked.CompareExchange(ref cancelTick,System.Diagnostics.Stopwatch.GetTimestamp(),0);Interlocked.Exchange(ref cancelled,1);}
        private MonitorResult Render(string id,ProcessedPcm source,LocalOutputPreference output,Func<LocalOutputPreference,IWasapiSession> open)
        {
            long start=0,initializationStarted=0,initialized=0,end=0,firstPublished=0,disposalStarted=0,framesSubmitted=0;int starts=0,initializations=0,stops=0,events=0,align=0;string endpoint=output.Endpoint?.Value??"WindowsDefault (Multimedia)",reason="Failed",fault=null;string? name=null;int disposed=0;
            IWasapiSession? player=null;
            // Runs on every provider read and on every poll iteration. It completes the
            // publication task once, and only after Init has finished, some samples have been read
            // and the device reports positive published frames. Frames equal samples divided by
            // channels; for example, 960 stereo samples give 480 frames.
            PcmProvider provider=new(source);provider.BeforeRead=()=>{if(publication.Task.IsCompleted||initialized==0||provider.ReadSamples==0||player is null)return;long published=player.PublishedFrames();if(published>0)publication.TrySetResult(new(true,provider.ReadSamples/source.Channels,published,System.Diagnostics.Stopwatch.GetTimestamp(),System.Diagnostics.Stopwatch.Frequency,null));};
            using var stopped=new ManualResetEventSlim(); Exception? renderError=null;
            // Called when the session stops. It records the stop exception, counts the event and
            // wakes the polling loop.
            Action<Exception?> onStopped=failure=>{renderError=failure;Interlocked.Increment(ref events);stopped.Set();};
            try
            {
                // Cancellation is checked before opening and again before Play. A Cancel that
                // arrives during Init therefore disposes the session without starting it.
                if(Volatile.Read(ref cancelled)==0){initializationStarted=System.Diagnostics.Stopwatch.GetTimestamp();player=open(output);initializations++;endpoint=player.Endpoint;name=player.Name;player.Stopped+=onStopped;player.Init(provider);align=player.BlockAlign;initialized=System.Diagnostics.Stopwatch.GetTimestamp();
                    // On cancellation the loop calls Stop and leaves without waiting for the
                    // stopped event. firstPublished keeps the largest player position seen; it is
                    // later divided by BlockAlign to report frames.
                    if(Volatile.Read(ref cancelled)==0){player.Play();starts++;start=System.Diagnostics.Stopwatch.GetTimestamp();started.TrySetResult(new(true,endpoint,name,null));while(!stopped.Wait(5)) {provider.BeforeRead?.Invoke(); if(Volatile.Read(ref cancelled)!=0){stops++;player.Stop();break;}firstPublished=Math.Max(firstPublished,player.Position());}}}
                fault=renderError?.ToString();errorPresentation=fault is null?null:PresentationText.Raw(fault);
                // A stop exception outranks cancellation, and cancellation outranks completion.
                reason=fault is not null?"Failed":Volatile.Read(ref cancelled)!=0?"Cancelled":"Completed";
                // A stop without an error still fails if any source samples were never handed to
                // the player.
                if(reason=="Completed"&&provider.ReadSamples!=source.Samples.Length){reason="Failed";fault="Local output stopped before submitting the complete source.";errorPresentation=PresentationText.Text("Audio.LocalOutput.Incomplete",fault);}
            }
            catch(Exception ex){fault="Local output '"+endpoint+"' failed: "+ex.Message;reason="Failed";errorPresentation=PresentationText.Text("Audio.LocalOutput.Failed",fault,endpoint,ExceptionPresentation.For(ex));}
            finally{if(player is not null){disposalStarted=System.Diagnostics.Stopwatch.GetTimestamp();try{player.Dispose();disposed=1;}catch(Exception failure){var priorError=fault is null?null:errorPresentation ?? PresentationText.Raw(fault);fault=(fault is null?"":fault+"; ")+"Local output retirement failed: "+failure.Message;reason="Failed";errorPresentation=priorError is null?PresentationText.Text("Audio.LocalOutput.RetirementFailed",fault,ExceptionPresentation.For(failure)):PresentationText.Text("Audio.LocalOutput.PriorRetirementFailed",fault,priorError,ExceptionPresentation.For(failure));}finally{player.Stopped-=onStopped;}}else disposed=1;
                // If disposal throws, the message is appended to the existing fault and the
                // earlier presentation is kept inside the new one. If no session was ever opened,
                // the playback counts as disposed. The TrySetResult calls take effect only for
                // tasks that have not already been completed.
                end=System.Diagnostics.Stopwatch.GetTimestamp();started.TrySetResult(LocalRenderPresentation.Attach(new LocalRenderStart(false,endpoint,name,fault??"Local playback stopped before output started."),errorPresentation??PresentationText.Text("Audio.LocalOutput.StoppedBeforeStart","Local playback stopped before output started.")));publication.TrySetResult(LocalRenderPresentation.Attach(new LocalRenderPublication(false,0,0,0,0,fault??"No positive local publication was observed."),errorPresentation??PresentationText.Text("Audio.LocalOutput.NoPublication","No positive local publication was observed.")));}
            // Integer division drops any partial frame.
            framesSubmitted=provider.ReadSamples/source.Channels;
            // Frames published are reported as 0 when BlockAlign was never read.
            return new(id,endpoint,starts,start,end,provider.FirstReadTick,provider.ReadSamples,firstPublished,reason,fault,initializations,stops,events,disposed==1,name,framesSubmitted,align>0?firstPublished/align:0,align)
                {RequestTick=requestTick,InitializationStartedTick=initializationStarted,InitializedTick=initialized,CancelTick=Volatile.Read(ref cancelTick),DisposalStartedTick=disposalStarted};
        }
    }
    /// <summary>
    /// Presents the source float samples to NAudio as an IEEE-float stream that uses the source
    /// sample rate and channel count.
    /// </summary>
    internal sealed class PcmProvider:NAudio.Wave.IWaveProvider
    {
        private readonly ProcessedPcm source; internal Action? BeforeRead; private int readSamples;
        public PcmProvider(ProcessedPcm source){this.source=source;WaveFormat=NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(source.SampleRate,source.Channels);}
        public NAudio.Wave.WaveFormat WaveFormat{get;} public int ReadSamples=>Volatile.Read(ref readSamples); public long FirstReadTick {get;private set;}
        public int Read(byte[] buffer,int offset,int count)=>Read(buffer.AsSpan(offset,count));
        public int Read(Span<byte> buffer)
        {
            BeforeRead?.Invoke();
            // Counts whole floats, limited by the buffer size and by the samples that remain. For
            // example, a 4000-byte buffer fits 1000 floats; with 300 samples left, 300 are copied
            // and 1200 bytes are returned.
            var count=Math.Min(buffer.Length/sizeof(float),source.Samples.Length-ReadSamples);
            // Returning 0 at the end of the source tells the player that no more data is
            // available.
            if(count==0)return 0;
            if(FirstReadTick==0)FirstReadTick=System.Diagnostics.Stopwatch.GetTimestamp();
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(source.Samples.Span.Slice(ReadSamples,count)).CopyTo(buffer);
            // A volatile write lets the polling thread see the new read count.
            Volatile.Write(ref readSamples,ReadSamples+count);
            return count*sizeof(float);
        }
    }
}
