/*
 * Evicts one provider endpoint from registry-held private state in two compare-and-swap steps, and
 * can undo them exactly. Apply first rewrites the REG_MULTI_SZ membership value under the provider
 * root and reads the root back. It then deletes the endpoint's child key and checks the root
 * against the recorded After tree, journaling each step through the record callback before writing
 * it. Rollback reverses the steps, child first and then member, and accepts only the Before or
 * After form of each. WindowsForeignPrivateStore does the registry reads and writes and re-checks
 * the expected prior state itself before every write.
 */
namespace V40;

internal static class ForeignPrivateEviction
{
    /// <summary>
    /// Deep comparison: existence, security string and counts must match, then every value and
    /// child of a must be found in b under a case-insensitive key, with an equal value or a
    /// recursively equal subtree.
    /// </summary>
    internal static bool Exact(Tree a, Tree b)
    {
        if (a.Exists!=b.Exists||a.Security!=b.Security||a.Values.Count!=b.Values.Count||a.Children.Count!=b.Children.Count)return false;
        var v=b.Values.ToDictionary(x=>x.Key,x=>x.Value,StringComparer.OrdinalIgnoreCase);
        var c=b.Children.ToDictionary(x=>x.Key,x=>x.Value,StringComparer.OrdinalIgnoreCase);
        return a.Values.All(x=>v.TryGetValue(x.Key,out var d)&&d==x.Value)&&a.Children.All(x=>c.TryGetValue(x.Key,out var d)&&Exact(x.Value,d));
    }
    /// <summary>
    /// Returns false when the child still matches its pre-operation state; otherwise it must match
    /// the post-operation state exactly, or rollback stops, because any third state was not
    /// produced by this operation.
    /// </summary>
    private static bool RestoreChild(Tree current,Tree before,Tree after)
    {
        if(Exact(current,before))return false;
        Evidence.Require(Exact(current,after),"Private child changed outside operation; exact rollback authority lost");
        return true;
    }

    internal static Value RemoveMember(Value value,string target)
    {
        Evidence.Require(value.Type==7,"Provider membership must retain exact REG_MULTI_SZ type");
        var raw=Convert.FromBase64String(value.Bytes);
        // UTF-16 REG_MULTI_SZ data must have an even length and end in two null characters (four
        // zero bytes), which also guarantees that the IndexOf below finds a terminator.
        Evidence.Require(raw.Length>=4&&raw.Length%2==0&&raw[^1]==0&&raw[^2]==0&&raw[^3]==0&&raw[^4]==0,"Malformed private membership raw terminator");
        string text=new System.Text.UnicodeEncoding(false,false,true).GetString(raw);
        int start=0,rawStart=-1,rawEnd=-1,matches=0;
        while(start<text.Length&&text[start]!=0)
        {
            int end=text.IndexOf('\0',start);
            Evidence.Require(end>=start,"Malformed membership");
            // The byte range covers the member and its own null terminator; for "A\0B\0\0" with
            // target B, start=2 and end=3 give bytes 4..8, leaving "A\0\0" in six bytes.
            if(text[start..end].Equals(target,StringComparison.OrdinalIgnoreCase)){matches++;rawStart=start*2;rawEnd=(end+1)*2;}
            start=end+1;
        }
        // Everything after the first empty string must be padding nulls, and exactly one
        // case-insensitive match is required, so evicting an already-removed member fails instead
        // of succeeding again.
        Evidence.Require(text[start..].All(c=>c=='\0')&&matches==1,"Target member missing/duplicate or malformed membership; already evicted/incoherent");
        // Removing the only member, as in "A\0\0" (six bytes) minus bytes 0..4, leaves two bytes;
        // these become four zero bytes so the empty list keeps its double terminator.
        var removed=raw[..rawStart].Concat(raw[rawEnd..]).ToArray();if(removed.Length==2)removed=new byte[4];
        return new(7,Convert.ToBase64String(removed));
    }
    internal static void RequireBefore(ForeignProviderEndpointState p,IForeignPrivateStore store){ForeignPrivateProviders.Verify(p);Evidence.Require(Exact(store.Read(p.RootPath),p.Before),"Provider-private exact CAS changed");}
    internal static void RequireAfter(ForeignProviderEndpointState p,IForeignPrivateStore store)=>Evidence.Require(Exact(store.Read(p.RootPath),p.After),"Provider eviction/preservation postcondition differs");
    internal static void Apply(ForeignProviderEndpointState p,IForeignPrivateStore store,Action<string,object> record)
    {
        // The root is checked once before the write-ahead and intent entries are journaled, and
        // again just before the write, so the check nearest the write sees any change made while
        // recording.
        RequireBefore(p,store);record("PrivateWriteAhead",p);record("MemberWriteIntent",new{p.RootPath,p.MemberName,before=p.Before.Values[p.MemberName],after=p.After.Values[p.MemberName]});
        RequireBefore(p,store);store.SetMember(p.RootPath,p.MemberName,p.Before.Values[p.MemberName],p.After.Values[p.MemberName]);
        // Expected intermediate tree: Before with only the member value replaced, while the child
        // key still exists until the second step.
        var afterMember=Evidence.Set(p.Before,p.MemberName,p.After.Values[p.MemberName]);
        Evidence.Require(Exact(store.Read(p.RootPath),afterMember),"Membership write/preservation readback differs");record("MemberWritten",afterMember);
        record("ChildDeleteIntent",new{p.RootPath,p.ChildName,before=p.Before.Children[p.ChildName],after=Evidence.Empty});
        // Between the two steps the root must still equal that intermediate tree; SetChild then
        // also requires the child to equal its Before subtree before deleting it.
        Evidence.Require(Exact(store.Read(p.RootPath),afterMember),"Private state changed before child deletion");store.SetChild(p.RootPath,p.ChildName,p.Before.Children[p.ChildName],Evidence.Empty);
        RequireAfter(p,store);record("ChildDeleted",store.Read(p.RootPath));
    }
    internal static void Rollback(ForeignProviderEndpointState p,IForeignPrivateStore store,Action<string,object> record)
    {
        var current=store.Read(p.RootPath);var oldChild=p.Before.Children[p.ChildName];
        // A missing child is treated as the empty tree, which is the state Apply leaves after
        // deletion.
        var currentChild=current.Children.GetValueOrDefault(p.ChildName)??Evidence.Empty;
        // Each piece must be in its Before or After form; any other member value or child content
        // stops rollback before anything is written.
        QuiescentRollback.Restore(current.Values.GetValueOrDefault(p.MemberName),p.Before.Values[p.MemberName],p.After.Values[p.MemberName]);
        RestoreChild(currentChild,oldChild,Evidence.Empty);
        // The target starts from the current tree, not from Before, so other values and children
        // present now are kept; only the member and the child are reset.
        var member=Evidence.Set(current,p.MemberName,p.Before.Values[p.MemberName]);var kids=new SortedDictionary<string,Tree>(member.Children);kids[p.ChildName]=oldChild;member=member with{Children=kids};
        record("PrivateRollbackIntent",new{p,current,target=member});
        // Undo runs in reverse of Apply: the child is recreated first, then the membership is
        // restored, each only when not already in its Before state, so a partial Apply is undone
        // without repeating finished steps.
        if(!Exact(currentChild,oldChild))store.SetChild(p.RootPath,p.ChildName,Evidence.Empty,oldChild);
        // The swap expects After as the old value, because a member that differs from Before must
        // be in its After form.
        if(store.Read(p.RootPath).Values.GetValueOrDefault(p.MemberName)!=p.Before.Values[p.MemberName])store.SetMember(p.RootPath,p.MemberName,p.After.Values[p.MemberName],p.Before.Values[p.MemberName]);
        Evidence.Require(Exact(store.Read(p.RootPath),member),"Exact private rollback/preservation failed");record("PrivateRollbackCompleted",store.Read(p.RootPath));
    }
}
/// <summary>
/// With no fixture root it works on HKEY_LOCAL_MACHINE, otherwise on HKEY_CURRENT_USER, always
/// through the 64-bit view; it is read-only unless built with writable set to true.
/// </summary>
internal sealed class WindowsForeignPrivateStore(bool writable=false,string? fixtureRoot=null):IForeignPrivateStore
{
    private readonly bool writable=writable;private readonly string? fixtureRoot=fixtureRoot;
    /// <summary>
    /// Only exact adapter root paths, or the fixture root itself when it starts with the fixed
    /// fixture prefix, pass; subpaths of either are rejected.
    /// </summary>
    private void Scope(string path){Evidence.Require(ForeignPrivateProviders.Adapters.Any(a=>path==a.RootPath)||(fixtureRoot!=null&&fixtureRoot.StartsWith(@"SOFTWARE\NorreVioV40PrivateFixture\",StringComparison.Ordinal)&&path==fixtureRoot),"Unreviewed provider-private root");}
    public Tree Read(string path){Scope(path);using var k=Microsoft.Win32.RegistryKey.OpenBaseKey(fixtureRoot==null?Microsoft.Win32.RegistryHive.LocalMachine:Microsoft.Win32.RegistryHive.CurrentUser,Microsoft.Win32.RegistryView.Registry64);return RegistryState.Read(k,path);}
    /// <summary>
    /// The write is refused unless the live value still equals before at that moment; the key is
    /// flushed after setting.
    /// </summary>
    public void SetMember(string path,string name,Value before,Value after){Scope(path);Evidence.Require(writable,"Read-only private store cannot write");using var k=Microsoft.Win32.RegistryKey.OpenBaseKey(fixtureRoot==null?Microsoft.Win32.RegistryHive.LocalMachine:Microsoft.Win32.RegistryHive.CurrentUser,Microsoft.Win32.RegistryView.Registry64);using var key=k.OpenSubKey(path,true)??throw new IOException("Private root disappeared");Evidence.Require(RegistryState.Get(key,name)==before,"Immediate private member CAS failed");RegistryState.Set(key,name,after);key.Flush();}
    /// <summary>
    /// Child names must be brace-wrapped GUIDs (format B). The whole live child subtree must equal
    /// before; a non-existent after deletes the subtree without failing if it is gone, otherwise
    /// the subtree is rewritten to match after.
    /// </summary>
    public void SetChild(string path,string name,Tree before,Tree after){Scope(path);Evidence.Require(writable&&Guid.TryParseExact(name,"B",out _),"Unreviewed endpoint private child");using var k=Microsoft.Win32.RegistryKey.OpenBaseKey(fixtureRoot==null?Microsoft.Win32.RegistryHive.LocalMachine:Microsoft.Win32.RegistryHive.CurrentUser,Microsoft.Win32.RegistryView.Registry64);var endpoint=path+@"\"+name;Evidence.Require(ForeignPrivateEviction.Exact(RegistryState.Read(k,endpoint),before),"Immediate private child CAS failed");using var key=k.OpenSubKey(path,true)??throw new IOException("Private root disappeared");if(!after.Exists)key.DeleteSubKeyTree(name,false);else RestoreTree(k,endpoint,after);key.Flush();}
    /// <summary>
    /// Makes the key match target: stale values and subkeys are removed and target values are
    /// written, then children are restored recursively, and only afterwards is the ACL applied, and
    /// only when its owner, group and access SDDL differs.
    /// </summary>
    private static void RestoreTree(Microsoft.Win32.RegistryKey root,string path,Tree target){using(var key=root.CreateSubKey(path,true)){foreach(var stale in key.GetValueNames().Except(target.Values.Keys,StringComparer.OrdinalIgnoreCase))key.DeleteValue(stale);foreach(var value in target.Values)RegistryState.Set(key,value.Key,value.Value);foreach(var stale in key.GetSubKeyNames().Except(target.Children.Keys,StringComparer.OrdinalIgnoreCase))key.DeleteSubKeyTree(stale,false);key.Flush();}foreach(var child in target.Children)RestoreTree(root,path+@"\"+child.Key,child.Value);if(target.Security!=null){using var key=root.OpenSubKey(path,Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree,System.Security.AccessControl.RegistryRights.QueryValues|System.Security.AccessControl.RegistryRights.EnumerateSubKeys|System.Security.AccessControl.RegistryRights.Notify|System.Security.AccessControl.RegistryRights.ReadPermissions|System.Security.AccessControl.RegistryRights.ChangePermissions|System.Security.AccessControl.RegistryRights.TakeOwnership)??throw new IOException("Private ACL restoration unavailable");var acl=new System.Security.AccessControl.RegistrySecurity();acl.SetSecurityDescriptorSddlForm(target.Security);if(key.GetAccessControl().GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.Access|System.Security.AccessControl.AccessControlSections.Owner|System.Security.AccessControl.AccessControlSections.Group)!=target.Security)key.SetAccessControl(acl);}}
}
/// <summary>
/// ObserverInputs is an array, so record equality compares it by reference, not by contents.
/// </summary>
internal record EvictionCompletionRequest(string TargetInputs,string[] ObserverInputs,string OriginalReview,string OriginalResult,string Output);
internal record EvictionEndpointObservation(string Inputs,CurrentState Current,long Applicability,string AuthorityHash);
