/*
 * Resolves the current owner of one exact endpoint through a read-only platform view and builds a
 * functional diagnostics request from it. Depending on purpose, it then runs a formal test sample
 * or verifies processing. Identity separately confirms that a process id belongs to an audiodg.exe
 * incarnation and returns its creation time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace V40;

static class WindowsProof
{
    internal static ProcessIdentity Identity(int pid)
    {
        var native = JsonNode.Parse(Evidence.Serialize(PassiveNative.ProcessIdentity(pid)));
        var created = native?["created"]?.GetValue<long>();
        var image = native?["image"]?.GetValue<string>();
        // Passes only when a creation time exists and the image file name is audiodg.exe, ignoring
        // case. Pid plus creation time then tells a reused pid apart.
        Evidence.Require(created.HasValue && Path.GetFileName(image ?? "").Equals("audiodg.exe", StringComparison.OrdinalIgnoreCase), "Exact audiodg incarnation unavailable");
        return new ProcessIdentity(pid, created!.Value);
    }

    internal static void RequireTarget(WindowsInputs input, string id)
    {
        Evidence.Require(input.QualifiedEndpoint == id,
            "Diagnostic source/input scope differs from exact requested endpoint");
    }

    internal static void Run(string inputPath, string id, string output,
        FunctionalPurpose purpose = FunctionalPurpose.VerifyProcessing)
    {
        var input = Evidence.Read<WindowsInputs>(inputPath);
        RequireTarget(input, id);
        var applicability = new Applicability(Path.Combine(input.StateDirectory, "applicability"));
        FunctionalRequest request;
        // The read-only platform is disposed before the sample step starts; only the prepared
        // request leaves this block.
        using (WindowsPlatform readOnly = new(
            input with { EvidenceDirectory = Path.Combine(output, "preparation") },
            new OwnerStore(Path.Combine(input.StateDirectory, "owners")), applicability, false, false, true))
        {
            readOnly.RequireSourceReady();
            var snapshot = readOnly.Read(id);
            var owner = snapshot.Owner
                ?? throw new IOException("Current owner required for explicit functional acquisition");
            // Authority is passed as true and restoration as "None". Single() throws unless the
            // owner lists exactly one resource.
            request = FunctionalDiagnostics.Prepare(purpose, new ParticipationFacts(snapshot,
                owner.Run, owner.Generation, readOnly.SourceReady,
                true,
                "None", applicability.Current(id), readOnly.Source.Continuity),
                owner.Resources.Single().StableHash);
        }
        // Only FormalTestSample records a formal sample; every other purpose goes to verification.
        if (purpose == FunctionalPurpose.FormalTestSample)
            WindowsFormalSample.Run(input, request, output, false, CancellationToken.None);
        else
            WindowsFormalSample.Verify(input, request, output, CancellationToken.None);
    }
}
