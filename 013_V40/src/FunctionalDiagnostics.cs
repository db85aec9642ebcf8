/*
 * Creates functional test requests bound to the current endpoint run and generation, and grades a
 * formal test observation as PASS or FAIL. Prepare fixes the binding when the request is made.
 * Formal later re-checks that binding against the owner, the runtime proof and the observation
 * file before grading. Validated only reads the stored current state for an owner.
 */
namespace V40;
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

internal record FunctionalRequest(string Request, FunctionalPurpose Purpose, string Endpoint, string Run, string Generation, long Applicability, string SourceHash, DateTime RequestedUtc, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string ContractHash = null);
internal record FormalResult(FunctionalRequest Request, string Attempt, string Status, string ObservationPath, string ObservationHash, DateTime Utc);

internal static class FunctionalDiagnostics
{
    internal static bool Validated(string directory, EndpointOwner owner) => new FormalStore(directory).Current(owner).State == ValidationState.Pass;
    internal static FunctionalRequest Prepare(FunctionalPurpose purpose, ParticipationFacts facts, string sourceHash)
    {
        // Structural participation must be allowed, and its binding supplies the endpoint, run,
        // generation and applicability copied into the request.
        var admission = Participation.Structural(facts); Evidence.Require(admission.Allowed, admission.Reason);
        Evidence.Require(sourceHash.Length == 64, "Exact functional source hash required");
        // The request id is a new GUID written as 32 hex digits without hyphens, and the owner's
        // contract digest is kept as ContractHash.
        return new FunctionalRequest(Guid.NewGuid().ToString("N"), purpose, admission.Binding.Endpoint, admission.Binding.Run, admission.Binding.Generation, admission.Binding.Applicability, sourceHash, DateTime.UtcNow, Evidence.Digest(facts.Current.Owner.Contract));
    }
    internal static FormalResult Formal(FunctionalRequest r, string attempt, RuntimeProof proof, EndpointOwner owner, RuntimeAdmission admission, ProcessIdentity process, string continuity, string observationPath)
    {
        Evidence.Require(r.Purpose == FunctionalPurpose.FormalTestSample && r.Endpoint == owner.Endpoint && r.Run == owner.Run && r.Generation == owner.Generation && r.Applicability == proof.Ticket.Applicability, "Formal request/generation differs");
        Evidence.Require(admission.Current(proof, owner, process, continuity) && proof.FreshRequest, "Formal observation lacks current exact request authority");
        // The observation file must still hash to the proof's artifact hash before its contents
        // are parsed.
        Evidence.Require(Evidence.FileHash(observationPath) == proof.ArtifactHash, "Formal result observation changed");
        var observation = JsonNode.Parse(File.ReadAllText(observationPath));
        // The functional node must equal the serialized request, sampleSource must equal the
        // request's source hash, and sequence must be positive. A missing sequence counts as 0 and
        // fails.
        Evidence.Require(JsonNode.DeepEquals(observation["functional"], JsonNode.Parse(Evidence.Serialize(r))) && observation["sampleSource"]?.GetValue<string>() == r.SourceHash && (observation["sequence"]?.GetValue<long>() ?? 0) > 0, "Formal observation lacks exact request/source binding");
        // The selected attempt must be this request's own id.
        Evidence.Require(attempt == r.Request && FormalStore.Compatible(r, owner), "Exact selected formal attempt/contract differs");
        // A result is returned either way: PASS needs all four proof flags plus acceptance of the
        // observation, and anything less gives FAIL.
        var passed = proof.Positive && proof.MatchingAcknowledgement && proof.ProcessingAdvanced && proof.SignalMatched && FormalAcceptance.Passed(observation.AsObject());
        return new FormalResult(r, attempt, passed ? "PASS" : "FAIL", observationPath, proof.ArtifactHash, DateTime.UtcNow);
    }
}
