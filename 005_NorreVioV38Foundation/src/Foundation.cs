/*
 * Defines the status enums and records that describe an endpoint's observed state and a user's
 * wish to use it, and turns them into a participation verdict. UseModel.Evaluate validates the
 * endpoint authority and checks that the intent targets the same integration. It then gathers
 * every reason that blocks use and filters the observed runtime capability. It passes all of this
 * to EffectiveRuntimeModel.Evaluate, and the returned Participation carries the effective runtime
 * together with the gathered reasons.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreVio.V38.Foundation;

public enum EndpointKind { Backend, VoiceService, Voice, AnalysisService }
public enum UseAction { Toggle, Use, Disable }
public enum Availability { Available, Unavailable }
public enum RuntimeReadiness { Unknown, Ready, ReadyUnverifiable, Stale, Incompatible, Degraded }
public enum SynchronizationState { Synchronized, Unconfirmed }
public enum Origin { Official, GitHub, CurrentLocal, Archived, Unknown }
public enum ContractState { Equivalent, CurrentEquivalenceUnproven, Extended, BehaviorChanged, ReAdaptRequired }
public enum RecoveryState { Normal, ReAdaptRecommended, VariantRequired, MigrationRequired, Blocked }
public enum IntentAuthority { Current, StaleDurable, Absent }

/// <summary>Specification validation failure. These are defects, not normal user input.</summary>
public sealed class FoundationException : InvalidOperationException
{
    public FoundationException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed record EndpointObservation(
    Availability Availability,
    string? CurrentEndpointId,
    string? ContractFingerprint,
    RuntimeReadiness Runtime,
    ForeignState Foreign,
    bool ReAdaptRequired,
    bool StructurallySuspended,
    string? RuntimeConsumerId,
    string Reason)
{
    public RuntimeCapabilityFact? RuntimeCapability { get; init; }

    /// <summary>
    /// Default for an endpoint not yet seen: unavailable, with no endpoint id, fingerprint or
    /// runtime consumer, so any evaluation against it collects several blocking reasons.
    /// </summary>
    public static EndpointObservation Unknown { get; } = new(Availability.Unavailable, null, null,
        RuntimeReadiness.Unknown, ForeignState.None, false, false, null, "Not observed in this session");
}

public sealed record UserIntent(string IntegrationId, bool DesiredUse, long Revision, string Source,
    Evidence? DurableEvidence = null)
{
    /// <summary>
    /// Current is the enum's first member and so its default, which means Current is left out of
    /// written JSON, and a missing property reads back as Current through the initializer.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IntentAuthority Authority { get; init; } = IntentAuthority.Current;
}

public sealed record Participation(bool Integrated, bool DesiredUse, EffectiveRuntime Effective,
    ImmutableArray<string> Reasons)
{
    /// <summary>
    /// Only the On state counts as use; every other effective state reads as false.
    /// </summary>
    public bool EffectiveUse => Effective.State is EffectiveState.On;
}

public static class UseModel
{
    public static Participation Evaluate(EndpointAuthority authority, UserIntent intent,
        EndpointObservation observation)
    {
        authority.Validate();
        // The intent must name the authority's integration; this check runs before any reasons are
        // gathered.
        Integrity.Require(intent.IntegrationId == authority.IntegrationId, "Intent endpoint mismatch");
        var reasons = ImmutableArray.CreateBuilder<string>();
        if(!authority.Integrated) reasons.Add("Not integrated");
        if(!intent.DesiredUse) reasons.Add("Disabled by user");
        if(authority.Recovery is not RecoveryKind.None) reasons.Add("Endpoint recovery required");
        if(observation.Availability is not Availability.Available) reasons.Add("Endpoint unavailable or binding unresolved");
        if(observation.CurrentEndpointId != authority.EndpointId) reasons.Add("Current exact binding unproven");
        // A contract counts as equivalent only when no re-adapt flag is set and the observed
        // fingerprint equals the authority's exactly, so a null observed fingerprint against a set
        // one also blocks.
        if(observation.ReAdaptRequired || observation.ContractFingerprint != authority.Contract.Fingerprint)
            reasons.Add("Contract not equivalent / Re-adapt required");
        if(observation.Foreign is not ForeignState.None) reasons.Add("Foreign state prevents runtime authority");
        if(observation.StructurallySuspended) reasons.Add("Structural operation suspended runtime");
        RuntimeCapabilityFact? capability = observation.RuntimeCapability;
        // The capability fact is discarded when it belongs to a different runtime incarnation than
        // the current consumer, or when readiness is Unknown or Stale.
        if(capability?.Incarnation != observation.RuntimeConsumerId
            || observation.Runtime is RuntimeReadiness.Unknown or RuntimeReadiness.Stale)
            capability = null;
        // An On capability also needs full Ready readiness; for example, ReadyUnverifiable with an
        // On capability drops it, while an Off capability survives.
        if(capability?.State == EffectiveState.On && observation.Runtime != RuntimeReadiness.Ready)
            capability = null;
        var effective = EffectiveRuntimeModel.Evaluate(authority.EndpointId, authority.IntegrationId,
            authority.Generation, authority.Integrated, intent.DesiredUse,
            intent.Authority is IntentAuthority.Current, reasons.Count == 0, capability, reasons.ToImmutable(),
            true, false);
        // The effective model's own reason is appended only when it is not On and not already
        // listed, so no reason appears twice.
        if(effective.State is not EffectiveState.On && !reasons.Contains(effective.Reason)) reasons.Add(effective.Reason);
        return new(authority.Integrated, intent.DesiredUse, effective, reasons.ToImmutable());
    }
}

public sealed record ResourceDependency(string IntegrationId, string Generation,
    DependencyKind Kind, string AuthorityId);
