/*
 * Manages a fixed-size IPC file: it writes the file from PCM samples, checks and hashes its
 * layout, creates it by copying a pinned payload into place, and later deletes it along with any
 * directories that creation made. Files are compared by a hash of the 16-byte header and the body,
 * which skips the 48 reserved bytes. They are also compared by an identity built from the volume
 * and the file index. Create and PreserveCurrent return a ResourceAuthority that carries the hash,
 * length and identity. Retire accepts only Created authorities and checks those values again on an
 * exclusive handle before deleting.
 */
using System.ComponentModel; using System.Runtime.InteropServices; using Microsoft.Win32.SafeHandles; namespace V40;
/// <summary>
/// Length is 64 header bytes plus room for the 480000-frame maximum as 4-byte floats: 64 + 480000 ×
/// 4 = 1920064. Every file must be exactly this size, whatever its frame count.
/// </summary>
internal static class IpcResources{internal const long Length=1920064;
 [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern bool CreateDirectoryW(string path,nint security); [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern SafeFileHandle CreateFileW(string path,uint access,uint share,nint security,uint disposition,uint flags,nint template);
 [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] static extern bool SetFileInformationByHandle(SafeFileHandle h,int info,ref Disposition value,uint length);
 [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle handle,out FileInformation information);
 struct Disposition{public byte DeleteFile;} struct FileInformation{public uint Attributes;public System.Runtime.InteropServices.ComTypes.FILETIME Creation,Access,Write;public uint Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;}
 internal static string StableHash(Stream f)
 {
  Evidence.Require(f.Length==Length,"IPC allocation length mismatch");
  // The header is four uint words: a fixed tag, version 1, a frame count of at most 480000, and
  // 48000.
  f.Position=0;byte[] h=new byte[16];f.ReadExactly(h);Evidence.Require(BitConverter.ToUInt32(h)==926111299&&BitConverter.ToUInt32(h,4)==1&&BitConverter.ToUInt32(h,8)<=480000&&BitConverter.ToUInt32(h,12)==48000,"Native ABI1 identity/capacity mismatch");
  // Bytes 16 to 63 are left out of the hash below, so this all-zero check is what keeps them
  // fixed.
  f.Position=16;byte[] r=new byte[48];f.ReadExactly(r);Evidence.Require(r.All(b=>b==0),"Reference container reserved bytes changed; legacy mutable IPC is not candidate authority");
  // The hash covers the header plus everything from byte 64 to the end, including the zero padding
  // after the last frame.
  f.Position=64;byte[] body=new byte[f.Length-64];f.ReadExactly(body);return Evidence.Hash(h.Concat(body).ToArray());
 }
 /// <summary>
 /// ReadWrite and Delete sharing let the hash be taken while another process holds the file open.
 /// </summary>
 internal static string StableHash(string path){using(FileStream f=new(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))return StableHash(f);}
 internal static ResourceAuthority PreserveCurrent(string endpoint,string path,FilePin payload)
 {
  Core.GuidOf(endpoint);Evidence.Require(Evidence.FileHash(payload.Path)==payload.Sha256,"Pinned sample payload changed");
  string id=Identity(path),hash=StableHash(path);long length=new FileInfo(path).Length;
  // Comparing stable hashes rather than whole-file hashes means the existing IPC must match the
  // payload's header and body exactly.
  Evidence.Require(hash==StableHash(payload.Path),"Existing IPC does not contain the current requested payload");
  // CheckExpired re-reads and re-checks the file, and the identity read afterwards must equal the
  // first one, so the file was not replaced between the two observations.
  CheckExpired(path);Evidence.Require(Identity(path)==id,"Existing IPC identity changed while observed");
  return new ResourceAuthority(path,ProvenanceKind.Borrowed,hash,length,"CURRENT_IPC_PRESERVATION:"+Evidence.Digest(new{endpoint,path,identity=id,hash,length}),null,id);
 }
 internal static void WritePayload(string path,float[] pcm)
 {
  int frames=pcm.Length;Evidence.Require(frames>0&&frames<=480000&&pcm.All(float.IsFinite),"Invalid sample payload");
  // CreateNew throws if the file exists. Bytes 16 to 63 are never written, so they read as zero,
  // and SetLength zero-fills after the last sample. For 1000 frames, samples fill bytes 64 to 4063
  // and zeros run to byte 1920064.
  Directory.CreateDirectory(Path.GetDirectoryName(path)!);using var s=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);using(var w=new BinaryWriter(s)){w.Write(926111299u);w.Write(1u);w.Write((uint)pcm.Length);w.Write(48000u);s.Position=64;foreach(var value in pcm)w.Write(value);s.SetLength(Length);s.Flush(true);}
 }
 internal static ResourceAuthority Create(string path,FilePin payload,bool grantNative,ResourceJournal? journal=null)
 {
  Evidence.Require(Evidence.FileHash(payload.Path)==payload.Sha256,"IPC payload pin changed");
  // Walks up from the target's parent until it reaches an existing directory, pushing each missing
  // one, so the stack pops the outermost first.
  var missing=new Stack<string>();for(string? d=Path.GetDirectoryName(path);d!=null&&!Directory.Exists(d);d=Path.GetDirectoryName(d))missing.Push(d);var created=new List<string>();
  // Error 183 (already exists) means another party made the directory, so it is not recorded as
  // created and Retire will not delete it; any other failure throws.
  while(missing.TryPop(out string? directory)){bool createdNow=CreateDirectoryW(directory,0);if(createdNow)created.Add(directory);else if(Marshal.GetLastWin32Error()!=183)throw new Win32Exception(Marshal.GetLastWin32Error());journal?.DirectoryResult(directory,createdNow);}
  // Copy with overwrite false throws if the target exists, so an existing file is never taken over
  // as Created.
  File.Copy(payload.Path,path,false);journal?.Record("FileCopied",new{path,identity=Identity(path),length=new FileInfo(path).Length,hash=StableHash(path),payload});
  // LocalService is granted Modify and Authenticated Users are granted Read on the copied file.
  if(grantNative){var info=new FileInfo(path);var security=info.GetAccessControl();foreach(var sid in new[]{System.Security.Principal.WellKnownSidType.LocalServiceSid,System.Security.Principal.WellKnownSidType.AuthenticatedUserSid})security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(sid,null),sid==System.Security.Principal.WellKnownSidType.AuthenticatedUserSid?System.Security.AccessControl.FileSystemRights.Read:System.Security.AccessControl.FileSystemRights.Modify,System.Security.AccessControl.AccessControlType.Allow));info.SetAccessControl(security);}
  journal?.Record("SecurityEstablished",new{path,descriptor=FileSecurity.GetAccessControlSafe(path),grantNative});
  return new ResourceAuthority(path,ProvenanceKind.Created,StableHash(path),new FileInfo(path).Length,null,created.ToArray(),Identity(path));
 }
 /// <summary>
 /// The identity is the volume serial and the 64-bit file index in hex; for example, volume 0x1A2B
 /// with index high 0 and low 5 gives 00001a2b:0000000000000005.
 /// </summary>
 static string Identity(SafeFileHandle handle){if(!GetFileInformationByHandle(handle,out var f))throw new Win32Exception(Marshal.GetLastWin32Error());return $"{f.Volume:x8}:{f.IndexHigh:x8}{f.IndexLow:x8}";}
 /// <summary>
 /// Zero access asks only for metadata. Share mode 7 lets others read, write or delete meanwhile, 3
 /// opens only existing paths, and 0x02000000 (backup semantics) allows directories to be opened
 /// too.
 /// </summary>
 internal static string Identity(string path){using var h=CreateFileW(path,0,7,0,3,0x02000000,0);if(h.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot observe exact file/directory identity");return Identity(h);}
 /// <summary>
 /// Identity, length and hash are all read through one handle, so they describe the same file
 /// object even if the path is swapped.
 /// </summary>
 internal static ResourceFileObservation ObserveExact(string path){using var h=CreateFileW(path,0x80000000,7,0,3,0x80,0);if(h.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());string id=Identity(h);using var s=new FileStream(h,FileAccess.Read);return new(path,id,s.Length,StableHash(s));}
 internal static void Retire(ResourceAuthority authority,Action<string,object>? phase=null,ReconstructedResourceRetirement? recovery=null)
 {
  // Borrowed authorities from PreserveCurrent are refused.
  Evidence.Require(authority.Provenance==ProvenanceKind.Created,"Borrowed IPC must be retained");recovery?.RequireRetirement(authority);ResourceCreationResult? creation=null;
  // With no recovery record, a creation receipt, when present, is checked against its pinned hash
  // and then against the authority's path, hash, identity and operation.
  if(recovery==null&&authority.CreationReceipt is {} receipt)
  {
   Evidence.Require(Evidence.FileHash(receipt.Path)==receipt.Sha256,"Creation receipt changed before retirement");
   creation=Evidence.Read<ResourceCreationResult>(receipt.Path);
   Evidence.Require(creation.Authority.Path==authority.Path&&creation.Authority.StableHash==authority.StableHash&&creation.Authority.FileIdentity==authority.FileIdentity&&creation.Operation==authority.CreatorOperation,"Retirement creation authority differs");
  }
  // DELETE plus read access with share mode 0 makes opening fail while any other handle to the
  // file is open, which is the failure reported below.
  using(var h=CreateFileW(authority.Path,0x10000|0x80000000,0,0,3,0x80,0))
  {
   if(h.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error(),"Native/resource handle not released; retain exact retirement obligation");
   Evidence.Require(authority.FileIdentity==null||Identity(h)==authority.FileIdentity,"Created file identity changed; no deletion");
   using(var opened=new FileStream(h,FileAccess.Read)){Evidence.Require(opened.Length==authority.Length&&StableHash(opened)==authority.StableHash,"IPC ownership/body changed; no deletion");
   // Info class 4 sets the delete disposition, and the file goes away once its handle closes after
   // this block, which is why the existence check follows it.
   var info=new Disposition{DeleteFile=1};if(!SetFileInformationByHandle(h,4,ref info,1))throw new Win32Exception(Marshal.GetLastWin32Error());}
  }
  Evidence.Require(!File.Exists(authority.Path),"IPC retirement incomplete");phase?.Invoke("FileRetired",new{authority.Path,authority.FileIdentity});
  // Directories were listed outermost first, so reversing the list deletes the deepest first and
  // lets each parent become empty.
  foreach(var directory in (authority.CreatedDirectories??Array.Empty<string>()).Reverse())
  {
   string full=Path.GetFullPath(directory),target=Path.GetFullPath(authority.Path);
   // The separator suffix stops a sibling from matching: directory C:\a\b does not pass as an
   // ancestor of target C:\a\bc\f.
   Evidence.Require(target.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"Directory retirement exceeds attributed resource ancestry");
   // Non-empty or already missing directories are skipped without error; with a receipt, each
   // deleted directory must be recorded as Created with its current identity.
   if(Directory.Exists(full)&&!Directory.EnumerateFileSystemEntries(full).Any()){ if(creation!=null)Evidence.Require(creation.Directories.Any(d=>d.Path==directory&&d.Outcome=="Created"&&d.Identity==Identity(directory)),"Directory identity/created attribution differs");Directory.Delete(full);phase?.Invoke("DirectoryRetired",new{full});}
  }
 }
 /// <summary>
 /// The hash is discarded; the call is made for the length, header and reserved-byte checks inside
 /// StableHash, which throw on mismatch.
 /// </summary>
 internal static void CheckExpired(string path)=>StableHash(path);
}
