namespace V40;

internal static partial class KnowledgeLearning
{
    /// <summary>
    /// Teaches one operational recipe from an independently admitted positive operational proof of the committed
    /// generation: the sealed resolution's fingerprint and the committed contract, bound to the proof receipt.
    /// Returns the path of the immutable recipe; a failed write is a persistence failure, never a partial recipe.
    /// </summary>
    internal static string Learn(string directory, ResolutionDecision decision, EndpointOwner committed, RuntimeProof proof,
        string receipt, RuntimeAdmission admission, ProcessIdentity lastProcess, string continuity, string stateDirectory,
        FunctionalRequest request)
    {
        Evidence.Require(request.Endpoint == committed.Endpoint && request.Purpose == FunctionalPurpose.OperationalQualification,
            "Only the endpoint's own operational qualification teaches a recipe");
        Evidence.Require(proof.Positive && admission.Admit(proof, committed, lastProcess, continuity),
            "Only an independently admitted positive operational proof teaches a recipe");
        Evidence.Require(decision.Contract is not null && RecipeKnowledge.Equivalent(decision.Contract, committed.Contract.Contract)
            && decision.Fingerprint is { Length: 64 }, "Recipe resolution differs from the committed contract");
        Evidence.Require(Evidence.FileHash(receipt) == proof.ArtifactHash, "Operational receipt differs from the admitted proof");
        Evidence.Require(Path.GetFullPath(directory).StartsWith(Path.GetFullPath(stateDirectory), StringComparison.OrdinalIgnoreCase),
            "Recipe store outside the engine state");
        var recipe = new ValidatedRecipe(RecipeKnowledge.TechnicalId(decision.Fingerprint, committed.Contract.Contract) + "-" + committed.Generation,
            2, decision.Fingerprint, committed.Contract.Contract, "v37-discovery-1", proof.ArtifactHash, null, committed.Run, null,
            DateTime.UtcNow, "OPERATIONAL_RECIPE");
        try { return RecipeKnowledge.SaveValidated(directory, recipe); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new RecipePersistenceException("Operational recipe persistence failed", e); }
    }
}
