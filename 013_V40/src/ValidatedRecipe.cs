/*
 * Immutable records for a validated recipe, its envelope with a SHA-256 string, and each
 * resolution attempt's source, acceptance and reason.
 */
using System;
namespace V40;
internal record ValidatedRecipe(string Id,int Version,string Fingerprint,EndpointContract Contract,string ResolverVersion,string OperationalSha256,string SampleSha256,string OriginRun,string SampleReceipt,DateTime CreatedUtc,string Status="VALIDATED_RECIPE");
internal record RecipeEnvelope(ValidatedRecipe Recipe,string Sha256);
internal record ResolutionAttempt(string Source,string Id,bool Accepted,string Reason);
