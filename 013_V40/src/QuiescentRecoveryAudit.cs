/*
 * Builds a recovery inspection for a failed run: it loads the observed inputs and the saved
 * review, requires the continuation to verify and the endpoints to match, and collects authorities
 * for the resources the plan created. It then opens a platform that admits those resources, reads
 * the endpoint's current state and hands everything to Assess.
 */
using System.Text.Json.Nodes;
namespace V40;
static partial class QuiescentRecoveryAudit
{
    static FilePin Pin(string path) => new(Path.GetFullPath(path), Evidence.FileHash(path));
    internal static ResourceAuthority[] Created(Review review,string failedDirectory,string output)
    {
        var rows=new List<ResourceAuthority>();
        string journalDirectory=Path.Combine(failedDirectory,"resource-journal");
        foreach(var r in review.Plan.Mutation.Resources.Where(r=>r.Action=="Create"))
        {
            string pin=Path.Combine(journalDirectory,"created-"+Evidence.Digest(r.Path)+".json");
            // Each created resource prefers its journal entry, pinned by full path and hash;
            // without one it is reconstructed only if the file still exists, and otherwise it adds
            // no row.
            if(File.Exists(pin)) rows.Add(ResourceJournal.ReadCreated(Pin(pin),review.Plan.Endpoint,review.Plan.Id));
            else if(File.Exists(r.Path)) rows.Add(ResourceJournal.ReconstructCopied(review,failedDirectory,r,output));
        }
        return [..rows];
    }
    internal static void Prepare(string inputsPath,string failedDirectory,string output)
    {
        var observed=Evidence.Read<WindowsInputs>(inputsPath);
        var review=Evidence.Read<Review>(Path.Combine(failedDirectory,"review.json"));
        Planner.VerifyContinuation(review); Evidence.Require(observed.QualifiedEndpoint==review.Plan.Endpoint,"Recovery inspection endpoint differs");
        Directory.CreateDirectory(output);
        var created=Created(review,failedDirectory,output);
        var owners=new OwnerStore(Path.Combine(observed.StateDirectory,"owners")); var applicability=new Applicability(Path.Combine(observed.StateDirectory,"applicability"));
        using var platform=new WindowsPlatform(observed,owners,applicability,false,true,true);
        platform.AdmitUncommittedResources(review,created); platform.RequireSourceReady();
        // A disabled endpoint is read through the plan rather than by endpoint.
        var current=(int)platform.State(review.Plan.Endpoint)==(int)EndpointState.Disabled?platform.ReadDisabled(review.Plan):platform.Read(review.Plan.Endpoint);
        Assess(review,failedDirectory,current,created,output);
    }
}
