/*
 * Snapshots a registry key tree (each value as its raw type code plus Base64 bytes, its subkeys,
 * and its owner, group and access security in SDDL form) and compares snapshots by their JSON
 * text. Get and Set move value bytes unchanged, so RestoreValues can write back exactly what Read
 * captured. OpenForRestore and DeleteForRestore first enable the backup and restore privileges on
 * the current process token. They then open the key through the native API and, in a finally
 * block, reapply each privilege's earlier state. RestoreValues rewrites only the listed values
 * that changed and removes a key that did not exist before only if it is now empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;
using System.Security.AccessControl;
using System.Text.Json;
using Microsoft.Win32;
namespace V40;
static class RegistryState {
 [DllImport("advapi32.dll",EntryPoint="OpenProcessToken",SetLastError=true)]static extern bool OpenProcessToken(nint process,uint access,out Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token);
 [DllImport("advapi32.dll",EntryPoint="LookupPrivilegeValueW",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool LookupPrivilegeValueW(string system,string name,out long luid);
 [DllImport("advapi32.dll",EntryPoint="AdjustTokenPrivileges",SetLastError=true)]static extern bool AdjustTokenPrivileges(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token,bool disable,ref Privilege state,uint size,out Privilege previous,out uint needed);
 [DllImport("advapi32.dll",EntryPoint="RegCreateKeyExW",CharSet=CharSet.Unicode)]static extern int RegCreateKeyExW(Microsoft.Win32.SafeHandles.SafeRegistryHandle root,string path,uint reserved,string cls,uint options,uint access,nint security,out Microsoft.Win32.SafeHandles.SafeRegistryHandle result,out uint disposition);
 [DllImport("ntdll.dll",EntryPoint="NtDeleteKey")]static extern int NtDeleteKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle key);
 [DllImport("advapi32.dll",EntryPoint="RegQueryValueExW",CharSet=CharSet.Unicode)]static extern int RegQueryValueExW(Microsoft.Win32.SafeHandles.SafeRegistryHandle key,string name,nint reserved,out uint type,byte[]? data,ref uint size);
 [DllImport("advapi32.dll",EntryPoint="RegSetValueExW",CharSet=CharSet.Unicode)]static extern int RegSetValueExW(Microsoft.Win32.SafeHandles.SafeRegistryHandle key,string name,uint reserved,uint type,byte[] data,uint size);
  /// <summary>
  /// One privilege entry: a count, then a 64-bit LUID split into Low and High halves, then the
  /// attributes; 4+4+4+4 bytes gives the 16 passed as the size to AdjustTokenPrivileges.
  /// </summary>
  struct Privilege{public uint Count,Low;public int High;public uint Attributes;}
 /// <summary>
 /// Each privilege's 64-bit LUID is split into its lower 32 bits and l&gt;&gt;32. A true return
 /// with a nonzero last error also counts as failure. The prior state is added to changed only
 /// after success, so if the second privilege fails, the finally still reverts the first.
 /// </summary>
 public static RegistryKey OpenForRestore(RegistryKey root,string path){if(!OpenProcessToken(new IntPtr(-1),0x28,out var pt))throw new Win32Exception(Marshal.GetLastWin32Error());using(pt){var changed=new List<Privilege>();try{foreach(var n in new[]{"SeBackupPrivilege","SeRestorePrivilege"}){if(!LookupPrivilegeValueW(null!,n,out var l))throw new Win32Exception(Marshal.GetLastWin32Error());Privilege want=new Privilege{Count=1,Low=(uint)l,High=(int)(l>>32),Attributes=2},old;bool ok=AdjustTokenPrivileges(pt,false,ref want,16,out old,out _);int code=Marshal.GetLastWin32Error();if(!ok||code!=0)throw new Win32Exception(code);changed.Add(old);}
 // The returned key owns the native handle and the caller must dispose it; the privileges are
 // reverted before the caller receives it.
 int r=RegCreateKeyExW(root.Handle,path,0,null!,0x00000004,0,IntPtr.Zero,out var h,out uint d);if(r!=0){h?.Dispose();throw new Win32Exception(r);}return RegistryKey.FromHandle(h,RegistryView.Registry64);}finally{foreach(var old in changed){var q=old;AdjustTokenPrivileges(pt,false,ref q,16,out _,out _);}}}}
 /// <summary>
 /// Returns true when the key was deleted and false when it still holds values or subkeys; throws
 /// when the key was absent or its security differs from expectedSecurity.
 /// </summary>
 public static bool DeleteForRestore(RegistryKey root,string path,string expectedSecurity){if(!OpenProcessToken(new IntPtr(-1),0x28,out var pt))throw new Win32Exception(Marshal.GetLastWin32Error());using(pt){var changed=new List<Privilege>();try{foreach(var n in new[]{"SeBackupPrivilege","SeRestorePrivilege"}){if(!LookupPrivilegeValueW(null!,n,out var l))throw new Win32Exception(Marshal.GetLastWin32Error());Privilege want=new Privilege{Count=1,Low=(uint)l,High=(int)(l>>32),Attributes=2},old;bool ok=AdjustTokenPrivileges(pt,false,ref want,16,out old,out _);int code=Marshal.GetLastWin32Error();if(!ok||code!=0)throw new Win32Exception(code);changed.Add(old);}
 // Any disposition other than 2 takes the branch that deletes the key just opened and reports it
 // as absent.
 int r=RegCreateKeyExW(root.Handle,path,0,null!,0x00000004,0,IntPtr.Zero,out var h,out uint d);if(r!=0){h?.Dispose();throw new Win32Exception(r);}if(d!=2){NtDeleteKey(h);h.Dispose();throw new IOException("Key to delete was absent; no key was left behind");}using var key=RegistryKey.FromHandle(h,RegistryView.Registry64);
  // The key's current SDDL must match expectedSecurity exactly as a string; otherwise the key is
  // kept and an IOException is thrown.
  var actualSd=key.GetAccessControl(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group).GetSecurityDescriptorSddlForm(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group);if(actualSd!=expectedSecurity)throw new IOException("Created key security changed before deletion; kept");
 // A nonzero status is shown as eight hex digits, for example s = -1 gives 0xFFFFFFFF.
 if(key.ValueCount!=0||key.SubKeyCount!=0)return false;int s=NtDeleteKey(key.Handle);if(s!=0)throw new IOException("Registry key delete NTSTATUS 0x"+((uint)s).ToString("X8"));return true;}finally{foreach(var old in changed){var q=old;AdjustTokenPrivileges(pt,false,ref q,16,out _,out _);}}}}
 /// <summary>
 /// Queries twice: first with no buffer to learn the size, then into a buffer of that size. Return
 /// code 2 means the value is absent and yields null. Bytes are kept as Base64 so any type survives
 /// JSON.
 /// </summary>
 public static Value? Get(RegistryKey key,string name){uint size=0;int rc=RegQueryValueExW(key.Handle,name,IntPtr.Zero,out uint type,null,ref size);if(rc==2)return null;if(rc!=0)throw new IOException("Registry read "+rc);var data=new byte[(int)size];rc=RegQueryValueExW(key.Handle,name,IntPtr.Zero,out type,data,ref size);if(rc!=0)throw new IOException("Registry read "+rc);return new Value(type,Convert.ToBase64String(data));}
 /// <summary>
 /// A null value deletes the name and ignores one that is already missing; otherwise the stored
 /// type code and bytes are written back unchanged.
 /// </summary>
 public static void Set(RegistryKey key,string name,Value? value){if(value==null)key.DeleteValue(name,false);else{var data=Convert.FromBase64String(value.Bytes);int rc=RegSetValueExW(key.Handle,name,0,value.Type,data,(uint)data.Length);if(rc!=0)throw new IOException("Registry write "+rc);}}
 /// <summary>
 /// Recurses through every subkey. Case-insensitive sorted dictionaries fix the key order, so JSON
 /// serialization is stable for Equal. A missing key yields Exists false, null security and empty
 /// maps.
 /// </summary>
 public static Tree Read(RegistryKey root,string path){using var key=root.OpenSubKey(path);if(key==null)return new Tree(false,null,new SortedDictionary<string,Value>(),new SortedDictionary<string,Tree>());var values=new SortedDictionary<string,Value>(StringComparer.OrdinalIgnoreCase);foreach(var n in key.GetValueNames())values.Add(n,Get(key,n));var sub=new SortedDictionary<string,Tree>(StringComparer.OrdinalIgnoreCase);foreach(var n in key.GetSubKeyNames())sub.Add(n,Read(key,n));var sd=key.GetAccessControl(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group).GetSecurityDescriptorSddlForm(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group);return new Tree(true,sd,values,sub);}
 /// <summary>
 /// Two trees are equal only if their serialized JSON matches, which includes security strings and
 /// the full subkey tree.
 /// </summary>
 public static bool Equal(Tree a,Tree b)=>JsonSerializer.Serialize(a)==JsonSerializer.Serialize(b);
 /// <summary>
 /// Only type 1 is decoded, as UTF-16 with trailing NULs trimmed: bytes 41 00 00 00 decode to "A\0"
 /// and then "A".
 /// </summary>
 public static string? Text(Tree t,string name){var v=Evidence.RegistryValue(t,name);return v!=null&&v.Type==1?Encoding.Unicode.GetString(Convert.FromBase64String(v.Bytes)).TrimEnd('\0'):null;}
 /// <summary>
 /// Same as Text, but type 2 is also decoded, without expanding anything.
 /// </summary>
 public static string? PathText(Tree t,string name){var v=Evidence.RegistryValue(t,name);return v!=null&&v.Type is 1 or 2?Encoding.Unicode.GetString(Convert.FromBase64String(v.Bytes)).TrimEnd('\0'):null;}
 /// <summary>
 /// Names missing both now and before compare null to null and are skipped. A changed name that was
 /// missing before is deleted by Set. The key is closed before DeleteSubKey, and only an empty one
 /// that did not exist in the snapshot is removed.
 /// </summary>
 public static void RestoreValues(RegistryKey root,string path,Tree before,IEnumerable<string> names,bool privileged=false){var now=Read(root,path);var changed=names.Where(n=>now.Values.GetValueOrDefault(n)!=before.Values.GetValueOrDefault(n)).ToArray();if(changed.Length!=0){using var key=privileged?OpenForRestore(root,path):root.OpenSubKey(path,true)??throw new IOException("Modified key disappeared");foreach(var n in changed)Set(key,n,before.Values.GetValueOrDefault(n));}if(!before.Exists){using var key=root.OpenSubKey(path);bool empty=key!=null&&key.ValueCount==0&&key.SubKeyCount==0;key?.Close();if(empty)root.DeleteSubKey(path,false);}}
}
