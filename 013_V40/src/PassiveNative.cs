/*
 * Reads Windows state without changing it: raw registry value bytes, the status of two audio
 * services, and the identities of processes found by name. Each query opens its native handles and
 * closes them in finally blocks. Only ServiceObservation keeps a service handle and a change
 * subscription open until it is disposed. Results are anonymous objects for a caller's logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.ComponentModel;
namespace V40 {
 internal static class PassiveNative {
  [DllImport("advapi32.dll",EntryPoint="RegQueryValueEx",CharSet=CharSet.Unicode)] static extern int RegQueryValueEx(nint key,string name,nint reserved,out uint type,byte[] data,ref uint count);
  [DllImport("advapi32.dll",EntryPoint="OpenSCManager",CharSet=CharSet.Unicode,SetLastError=true)] static extern nint OpenSCManager(string machine,string database,uint access);
  [DllImport("advapi32.dll",EntryPoint="OpenService",CharSet=CharSet.Unicode,SetLastError=true)] static extern nint OpenService(nint scm,string name,uint access);
  [DllImport("advapi32.dll",EntryPoint="QueryServiceStatusEx",SetLastError=true)] static extern bool QueryServiceStatusEx(nint service,int info,out Status status,int bytes,out int needed);
  [DllImport("advapi32.dll",EntryPoint="CloseServiceHandle")] static extern bool CloseServiceHandle(nint handle);
  [DllImport("kernel32.dll",EntryPoint="OpenProcess",SetLastError=true)] static extern nint OpenProcess(uint access,bool inherit,int pid);
  [DllImport("kernel32.dll",EntryPoint="GetProcessTimes",SetLastError=true)] static extern bool GetProcessTimes(nint handle,out long created,out long exit,out long kernel,out long user);
  [DllImport("kernel32.dll",EntryPoint="QueryFullProcessImageName",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageName(nint handle,uint flags,char[] name,ref uint length);
  [DllImport("kernel32.dll",EntryPoint="CloseHandle")] static extern bool CloseHandle(nint handle);
  [DllImport("sechost.dll",EntryPoint="SubscribeServiceChangeNotifications",ExactSpelling=true)] static extern uint SubscribeServiceChangeNotifications(nint service,int eventType,ServiceCallback callback,nint context,out nint subscription);
  [DllImport("sechost.dll",EntryPoint="UnsubscribeServiceChangeNotifications",ExactSpelling=true)] static extern void UnsubscribeServiceChangeNotifications(nint subscription);
  [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate void ServiceCallback(uint notify,nint context);
  /// <summary>
  /// Matches the SERVICE_STATUS_PROCESS layout that info level 0 fills, so the field order and
  /// sizes must not change.
  /// </summary>
  struct Status{public uint type,state,controls,win32Exit,specificExit,checkpoint,waitHint,pid,flags;}
  internal sealed class ServiceObservation:IDisposable {
   /// <summary>
   /// The delegate is held in a field so it stays alive while native code may still call it.
   /// </summary>
   readonly ServiceCallback callback; nint service,subscription;
   /// <summary>
   /// Opens the service for status queries, then closes the manager handle, which the service
   /// handle does not need. If subscribing fails, Dispose releases what was already opened before
   /// the exception is rethrown. Each notification is logged with the service name and the raw
   /// event mask.
   /// </summary>
   internal ServiceObservation(string name,Action<string,object> log) {callback=(mask,_)=>log("SCM.Notification",new{name,mask}); nint scm=OpenSCManager(null,null,0x1u); if(scm==nint.Zero)throw new Win32Exception(); try{service=OpenService(scm,name,0x4u); if(service==nint.Zero)throw new Win32Exception();} finally{CloseServiceHandle(scm);} try{uint code=SubscribeServiceChangeNotifications(service,2,callback,nint.Zero,out subscription); if(code!=0)throw new Win32Exception((int)code); log("SCM.Subscribed",new{name,kind="SC_EVENT_STATUS_CHANGE",access="SERVICE_QUERY_STATUS"});} catch{Dispose();throw;}}
   /// <summary>
   /// Each handle is zeroed after release, so repeated calls do nothing. KeepAlive keeps the
   /// callback reachable until after the unsubscribe.
   /// </summary>
   public void Dispose() {if(subscription!=nint.Zero){UnsubscribeServiceChangeNotifications(subscription);subscription=nint.Zero;} if(service!=nint.Zero){CloseServiceHandle(service);service=nint.Zero;} GC.KeepAlive(callback);}
  }
  /// <summary>
  /// The first call passes no buffer, to learn the value's type and size, and values over 16 MiB
  /// are refused. If the second call reports another type, or more bytes than were allocated, the
  /// value changed in between and an IOException is thrown. A smaller size is kept, and only those
  /// bytes are encoded.
  /// </summary>
  internal static object RawValue(RegistryKey key,string name){uint needed=0;int rc;uint type;rc=RegQueryValueEx(key.Handle.DangerousGetHandle(),name,nint.Zero,out type,null,ref needed);if(rc!=0)throw new Win32Exception(rc);if(needed>16777216u)throw new IOException("Registry observation value exceeds 16 MiB");var bytes=new byte[(int)needed];uint actual;rc=RegQueryValueEx(key.Handle.DangerousGetHandle(),name,nint.Zero,out actual,bytes,ref needed);if(rc!=0)throw new Win32Exception(rc);if(actual!=type || needed>bytes.Length)throw new IOException("Registry value changed during exact capture");return new{type,bytesBase64=Convert.ToBase64String(bytes,0,(int)needed)};}
  /// <summary>
  /// Opens the process with limited query rights only. The last Win32 error is read right after
  /// each call, because the next call may overwrite it. On success, len holds the path's character
  /// count without the terminator. The created time is a raw FILETIME.
  /// </summary>
  internal static object ProcessIdentity(int pid){nint h=OpenProcess(0x1000,false,pid); if(h==nint.Zero)return new{pid,status="UNKNOWN",error=Marshal.GetLastWin32Error()}; try{long c,e,k,u;bool times=GetProcessTimes(h,out c,out e,out k,out u);int te=Marshal.GetLastWin32Error();var buffer=new char[32768];uint len=(uint)buffer.Length;bool path=QueryFullProcessImageName(h,0,buffer,ref len);int pe=Marshal.GetLastWin32Error();return new{pid,createUtcFileTime=times?(long?)c:null,timesError=times?0:te,image=path?new string(buffer,0,(int)len):null,imageError=path?0:pe};}finally{CloseHandle(h);}}
  /// <summary>
  /// Any failure to open or query a service throws. ToArray runs the lazy Select before the finally
  /// block closes the manager handle. A stopped service reports pid 0, which OpenProcess rejects,
  /// so its identity comes back as UNKNOWN.
  /// </summary>
  internal static object Services(){nint scm=OpenSCManager(null,null,0x1u); if(scm==nint.Zero)throw new Win32Exception();try{return new[]{"Audiosrv","AudioEndpointBuilder"}.Select(name=>{nint s=OpenService(scm,name,0x4u); if(s==nint.Zero)throw new Win32Exception();try{Status st;int needed;if(!QueryServiceStatusEx(s,0,out st,Marshal.SizeOf<Status>(),out needed))throw new Win32Exception();return (object)new{name,state=st.state,pid=st.pid,checkpoint=st.checkpoint,win32Exit=st.win32Exit,process=ProcessIdentity((int)st.pid)};} finally{CloseServiceHandle(s);}}).ToArray();}finally{CloseServiceHandle(scm);}}
  /// <summary>
  /// Output follows the listed name order, then ascending pid. Each Process object is disposed
  /// after use.
  /// </summary>
  internal static object Processes(){var list=new List<object>();foreach(var n in new[]{"audiodg","Soundpad","SoundpadService","SteelSeriesSonar","NorreVio.V38.Tool"})foreach(var p in Process.GetProcessesByName(n).OrderBy(p=>p.Id)){using(p)list.Add(new{name=n,identity=ProcessIdentity(p.Id)});}return list;}
 }
}
