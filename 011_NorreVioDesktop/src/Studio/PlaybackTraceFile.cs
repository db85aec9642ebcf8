/*
 * Saves a playback trace capture as indented JSON in the background, starting as soon as the
 * object is constructed. The file is rewritten at most every fifteen seconds until the capture has
 * no time left or FinishAsync cancels. The last write marks the snapshot as done. Errors are kept
 * as a type name in Failure instead of being thrown.
 */
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using NorreVio.Core.Contracts;
namespace NorreVio.Desktop.Studio;
public sealed class PlaybackTraceFile {
 public PlaybackTraceCapture Capture{get;}
 public string FilePath{get;}
 public string? Failure{get;private set;}
 private readonly CancellationTokenSource stop=new();
 private readonly Task writer;
 public PlaybackTraceFile(string?directory=null,PlaybackTraceCapture? capture=null){
  Capture=capture??new(null);
  // The default folder is NorreVio\Diagnostics under local application data. The file name holds
  // the UTC start time and the capture id without hyphens, so each capture gets its own file.
  FilePath=Path.Combine(directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NorreVio","Diagnostics"),$"playback-{Capture.StartedUtc:yyyyMMddTHHmmssZ}-{Capture.CaptureId:N}.json");
  writer=Task.Run(WriteAsync);
 }
 private async Task WriteAsync(){try{
  // Hashes are computed once, before the loop; a library that is not found is left out of the map.
  var binaries=new Dictionary<string,string>();
  foreach(var name in new[]{"NorreVio.Desktop.dll","NorreVio.Core.dll","NorreVio.Audio.dll","NorreVio.MicrophoneIntegration.dll","NorreVio.Engine.dll","NorreVio.Native.N3.dll"}){
   var path=Path.Combine(AppContext.BaseDirectory,name);
   if(File.Exists(path)){using var stream=File.OpenRead(path);binaries[name]=Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();}
  }
  Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
  for(;;){
   // Done is decided before serializing, so the final file carries a done snapshot and the loop
   // exits just after writing it.
   var done=stop.IsCancellationRequested||Capture.Remaining==TimeSpan.Zero;
   var json=JsonSerializer.Serialize(new{Schema="NorreVio.PlaybackTrace.1",BinaryHashes=binaries,EvidenceCeiling="Managed publication/read observations; not Windows Recorder capture or hearing proof.",Capture=Capture.Snapshot(done)},new JsonSerializerOptions{WriteIndented=true});
   // Writing to a .tmp file and then moving it over the target means a reader sees either the old
   // JSON or the new JSON, never a half-written file.
   await File.WriteAllTextAsync(FilePath+".tmp",json).ConfigureAwait(false);File.Move(FilePath+".tmp",FilePath,true);
   if(done)break;
   // A cancelled delay is swallowed on purpose, so the loop returns, sees the stop request and
   // writes the final snapshot.
   try{await Task.Delay(TimeSpan.FromSeconds(Math.Min(15,Capture.Remaining.TotalSeconds)),stop.Token).ConfigureAwait(false);}catch(OperationCanceledException){}
  }
 }catch(Exception e) when(e is not OutOfMemoryException){Failure=e.GetType().Name;}}
 /// <summary>
 /// If the writer does not end within two seconds it keeps running, and only Failure records the
 /// timeout.
 /// </summary>
 public async Task FinishAsync(){stop.Cancel();try{await writer.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);}catch(TimeoutException){Failure="DiagnosticWriteTimeout";}}
}
