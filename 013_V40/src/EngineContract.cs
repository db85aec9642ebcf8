/*
 * Turns the Engine's observed endpoint state and reviewed plans into the text and permission
 * records the user interface shows. Device reads name, description, form factor and provider from
 * the contract's device JSON. Actions combines observation flags, ownership, foreign-processing
 * detection and input capabilities into one allowed-or-denied permission per operation. Every
 * permission passes through EngineActionReasons.Coded before it is returned. Review renders a plan
 * as its target, preserved state, resource edits and foreign-displacement text, and lists the
 * displaced providers for Replace plans.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace V40;

/// <summary>
/// Capabilities the caller can supply; with no arguments the payload is available, replacing a
/// baseline is not, and any operation is in scope. The JSON attributes leave out null reasons and a
/// false ClassBComposition when serialising.
/// </summary>
internal record EngineInputCapabilities(bool Payload = true, bool ReplaceBaseline = false, string[]? Operations = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StructuralReason = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReplacementReason = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool ClassBComposition = false);

internal static class EnginePresentation
{
    /// <summary>
    /// Missing name or description fields fall back to generic labels, and any formFactor outside
    /// 0–9, or a missing one, shows as "Capture". The first non-blank provider value found in the
    /// ancestry array is appended after a middle dot, for example "Microphone · SomeProvider".
    /// </summary>
    internal static EngineDevicePresentation Device(CurrentState state)
    {
        var device = state.Contract.Device;
        string friendly = device["name"]?.GetValue<string>() ?? "Recording device";
        string desc = device["description"]?.GetValue<string>() ?? "Windows recording endpoint";
        string form = device["formFactor"]?.GetValue<int>() switch { 0 => "Remote audio", 1 => "Speaker", 2 => "Line input", 3 => "Headphone", 4 => "Microphone", 5 => "Headset", 6 => "Handset", 7 => "Digital passthrough", 8 => "S/PDIF", 9 => "Digital audio", _ => "Capture" };
        string? provider = device["ancestry"]?.AsArray().Select(n => n?["provider"]?["value"]?.GetValue<string>()).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        if (provider != null) form += " · " + provider;
        return new(friendly, desc, form, "microphone");
    }

    /// <summary>
    /// The common reason is the first failing check in a fixed order: source facts, shared
    /// deployment authority, recovery, then device state other than 1. Any non-null common reason
    /// overrides each permission built through Perm, so one stale fact denies all of those
    /// operations with the same message.
    /// </summary>
    internal static EngineActionAvailability Actions(EngineObservation o)
    {
        var state = o.State;
        var owner = state.Owner; var snap = state.Contract.Snapshot;
        var caps = o.InputCapabilities ?? new(); string? common = !o.SourceCurrent ? "Current endpoint facts are awaiting reconciliation" : !o.SharedCurrent ? "Candidate APO deployment authority is unavailable; endpoint observation remains current. Review deployment before structural/audio operations" : o.Recovery != "None" ? "Recovery requires its separate reviewed continuation" : state.Contract.Device["state"]?.GetValue<int>() != 1 ? "Recording endpoint is unavailable" : null;
        // The attachment counts as current only when the registry value at the owner's placement
        // slot matches the owner's class, compared without regard to case.
        bool slotCurrent = owner is not null && string.Equals(RegistryState.Text(snap.Fx, Structural.PlacementSlot(owner.Contract.Contract.Placement)), CandidateProfile.OwnerClass(owner), StringComparison.OrdinalIgnoreCase);
        bool current = owner is not null && slotCurrent && EngineObservation.OwnerContractCurrent(state, o.Recovery);
        var forCand = ForeignProcessing.Observe(state.Contract);
        bool detected = forCand.Present;
        // Only the first applicable block reason is kept, in this order: existing owner, detected
        // foreign processing, unresolved provenance, foreign integration reason, unattributed IPC
        // resources, planner input, device input, then open failures. A null result means
        // Integrate has no operation-specific block.
        string? foreignBlock = owner is not null ? "Endpoint already has an owner" : detected ? "Current foreign processing requires explicit Replace / Take Control approval" : forCand.Unresolved ? "Current processing attachment provenance is unresolved" : ForeignOwnership.IntegrationReason(state) is { } foreignIntegrationBlock ? foreignIntegrationBlock : state.Resources.Any(r => r.Provenance == ProvenanceKind.Unattributed) ? "Existing endpoint IPC is unowned; integration would consume it and requires exact resource authority" : Planner.ReferenceInputReason(OperationKind.Integrate, state, caps.Payload) ?? IntegrationInputReason(state.Contract) ?? OpenFailures.IntegrationReason(state.Contract);
        var expInt = Perm(OperationKind.Integrate, foreignBlock, caps, ref common);
        // Re-adapt is refused when the contract is already current; the payload reason applies
        // only when there is no payload and no existing resources.
        var expReadapt = Perm(OperationKind.ReAdapt, owner is null ? "Endpoint is not integrated" : !slotCurrent ? "Current attachment is absent or foreign" : detected ? "Current foreign processing needs explicit displacement, not Re-adapt" : current ? "Current contract is already applicable" : (!caps.Payload && state.Resources.Length == 0 ? "Pinned endpoint IPC payload is unavailable" : null), caps, ref common);
        var expRemove = Perm(OperationKind.Remove, owner is null ? (PriorGeneration.Attached(state.Contract) ? "Previous-generation Foreign processing requires reviewed Replace; Remove requires current V40.3 ownership" : "Endpoint is not integrated") : !slotCurrent ? "Current attachment is absent or foreign" : null, caps, ref common);
        // Class migration is checked against the ReAdapt scope and requires both an exact class-B
        // composition and an owner that still holds the class-A GUID.
        var expClassMigration = Perm(OperationKind.ReAdapt, !caps.ClassBComposition ? "No exact B-bound composition" : owner is null || CandidateProfile.OwnerClass(owner) != "{10c42b04-4722-4c8a-9d21-4b4e34420001}" ? "Migration requires current class-A ownership" : !slotCurrent ? "Current class-A attachment is absent or foreign" : detected ? "Current foreign processing requires its own reviewed operation" : null, caps, ref common);
        // With a replace baseline, the planner's Replace input reason decides; without one, the
        // caller's ReplacementReason is shown, or a default text if there is none.
        var expRepl = Perm(OperationKind.Replace, detected ? (caps.ReplaceBaseline ? Planner.ReferenceInputReason(OperationKind.Replace, state, caps.Payload) : caps.ReplacementReason ?? "Current foreign processing observed; exact native restoration authority is unavailable") : "No current foreign attachment", caps, ref common);
        var adm = Participation.Structural(new(state, owner?.Run ?? "", owner?.Generation ?? "", o.SourceCurrent, o.SharedCurrent, o.Recovery, o.Applicability, o.Continuity), true);
        // This permission and the next are built without Perm, so the capability scope and
        // StructuralReason do not apply to them. Here the structural admission must allow the
        // action and the owner must hold exactly one resource.
        var expImp = adm.Allowed && owner?.Resources.Length == 1 ? Allowed("Explicit Formal test; quiet confirmation is still required") : Denied(adm.Allowed ? "Exact single functional source resource is unavailable" : adm.Reason);
        var expBase = !o.SourceCurrent ? Denied("Current endpoint facts are awaiting reconciliation") : o.Recovery != "None" ? Denied("Recovery requires its separate continuation") : !current ? Denied("Current exact owned contract is required") : Allowed("Independent durable participation intent");
        bool selInteg = owner is not null && slotCurrent && owner.Use;
        // Detected foreign processing takes precedence, so an owned endpoint that also shows
        // foreign processing is disposed as "Replace".
        string disposition = detected ? "Replace" : owner is not null ? "Unchanged" : "Integrate";
        // For an owned endpoint, the common reason still denies the selection; otherwise the
        // endpoint is kept only when its contract is current and provenance is resolved.
        var selectedExpected = detected ? expRepl : (owner is not null ? (common is not null ? Denied(common) : current && !forCand.Unresolved ? Allowed("Already NorreVio-owned and current; retain unchanged in the complete review") : Denied("Owned endpoint is not current; resolve its contract before Integrate selected")) : expInt);
        Func<EnginePermission, EnginePermission> reason = EngineActionReasons.Coded;
        return new(reason(expInt), reason(expReadapt), reason(expRemove), reason(expRepl), reason(expImp), reason(expBase)) {
            Forget = reason(ForgetAbsentEndpoint.Availability(o, caps.Operations)), ClassMigration = reason(expClassMigration), IntegrateSelection = reason(selectedExpected), IntegrationDisposition = disposition, FormalMember = selInteg, FormalMembership = reason(o.SourceCurrent && o.SharedCurrent ? Allowed("Current exact bulk membership facts; ineligible members keep independent outcomes") : Denied("Consumed bulk membership facts are awaiting reconciliation"))
        };
    }

    /// <summary>
    /// Returns null when Integrate may proceed. The device must be eligible for technical discovery
    /// and its id must equal the snapshot endpoint; otherwise the identity message is returned even
    /// when only the id differs.
    /// </summary>
    internal static string? IntegrationInputReason(ContractState contract)
    {
        bool technical = TechnicalDiscovery.Eligible(contract.Device);
        if (technical && contract.Device["id"]?.GetValue<string>() == contract.Snapshot.Endpoint) {
            // Technical observation must be present and a supported format must be found; a
            // missing observation is reported before a format problem.
            return contract.Technical is null ? "Current technical interface/effect observation is incomplete" : TechnicalDiscovery.Format(contract) is not null ? null : "Current PCM/float endpoint format is absent, malformed or outside reviewed same-channel conversion support";
        }
        return "Current capture endpoint identity is not established";
    }

    /// <summary>
    /// Builds every review string from the plan alone, except the friendly name, which comes from
    /// Device applied to the plan's before-state.
    /// </summary>
    internal static EngineReviewPresentation Review(Review review)
    {
        var plan = review.Plan;
        bool remove = plan.Kind == OperationKind.Remove;
        // The target text is chosen in a fixed order: class migration, prior-generation removal,
        // Remove, ReAdapt, Replace, Forget, and Integrate for anything else. A migration plan
        // therefore shows migration text whatever its Kind.
        string target = plan.ClassMigration is { } m ? $"Migrate the owned APO class from {{10c42b04-4722-4c8a-9d21-4b4e34420001}} to {{08599fd6-4a89-4b97-b9c9-75402589dc70}}; target DLL {m.Installation.DllPath} SHA256 {m.Installation.DllSha256}. Retain endpoint, Run, Use, restoration baseline and package ancestry; publish a new Generation. Windows activation remains UNQUALIFIED" : plan.PriorRemoval is not null ? "Remove NorreVio previous-generation APO from this endpoint and restore exact native/current configuration. Preserve previous-generation shared COM/DLL, sample files, history and other endpoints; no old-resource cleanup or ownership transfer" : remove ? "Remove NorreVio attachment and restore the exact attributable native/current configuration" : plan.Kind == OperationKind.ReAdapt ? "Adapt the existing integration to the current contract; retain run and Use intent and publish a new generation" : plan.Kind == OperationKind.Replace ? "Permanently displace the reviewed foreign attachment and install NorreVio" : plan.Kind == OperationKind.Forget ? "Forget the NorreVio integration of this absent recording endpoint: restore its exact registered before-state where its Windows key remains, delete the owned configuration and retire Created resources. A device that returns later is no longer managed" : "Attach NorreVio to this exact recording endpoint using the Engine-resolved current strategy";
        // Only edits whose Action is exactly "Create" or "Retire" are counted. Every edit, of any
        // action, is then listed on its own line.
        string resources = $"{plan.Mutation.Resources.Count(r => r.Action == "Create")} endpoint resources created; {plan.Mutation.Resources.Count(r => r.Action == "Retire")} attributable owned resources retired; borrowed and untouched resources preserved";
        foreach (var edit in plan.Mutation.Resources) resources += "\n" + edit.Action + ": " + edit.Path;
        // Positions are de-duplicated, so two attachments in the same slot name that position
        // once.
        string foreign = plan.Kind != OperationKind.Replace
            ? "No permanent foreign displacement"
            : "An installed foreign processing effect is currently present at " + string.Join(", ", (plan.ForeignReview?.Attachments ?? []).Select(a => Position(a.Slot)).Distinct()) + ". NorreVio will displace the reviewed foreign attachment there and take responsibility for its own endpoint processing. Foreign application remains installed. Unrelated effect positions are preserved. After direct commit, ordinary Remove restores the native/current endpoint; it does not reinstall the foreign effect. Restoring that application's endpoint configuration requires its own supported operation.";
        // Displaced providers are listed only for Replace plans. Identity comes from the one
        // technical effect that matches both CLSID and binary hash, ignoring case; SingleOrDefault
        // throws if more than one effect matches.
        var disp = (plan.Kind == OperationKind.Replace ? (plan.ForeignReview?.Attachments ?? Array.Empty<ForeignAttachment>()) : Array.Empty<ForeignAttachment>()).Select(a => new EngineDisplacedProvider(a.Slot, Position(a.Slot), a.Clsid, a.BinaryHash) { Identity = plan.Before.Contract.Technical?.Effects.SingleOrDefault(e => e.Clsid.Equals(a.Clsid, StringComparison.OrdinalIgnoreCase) && string.Equals(e.BinaryHash, a.BinaryHash, StringComparison.OrdinalIgnoreCase))?.Identity }).ToImmutableArray();
        foreach (var p in disp) foreign += "\nDisplaced provider CLSID " + p.Clsid + "; binary SHA-256 " + p.BinarySha256 + "; " + p.Position + " (" + p.Slot + ").";
        // The eviction wording depends on whether the plan carries a ProviderEviction: without
        // one, private configuration is left untouched; with one, cleanup is limited to this
        // endpoint's membership.
        if (plan.Kind == OperationKind.Replace) foreign += plan.ProviderEviction is null ? "\nPrivate application configuration cannot be safely identified and will not be modified. Additional provider-specific cleanup may be needed; NorreVio has not qualified it. The foreign application remains installed and may reattach this endpoint." : "\nPrivate provider cleanup is limited to the reviewed supported membership and child configuration for this endpoint. All other private and global provider data is preserved. Exact private rollback is available before direct commit only; ordinary Remove does not reinstall it.";
        string preserved = "Untouched external processing, unrelated endpoints, borrowed resources and unrelated provider state remain exactly preserved; relevant postconditions are verified";
        if (plan.Kind == OperationKind.Replace)
        {
            // Only occupied external slots whose value parses as a non-empty GUID are kept, each
            // rendered as "slot key: value".
            string[] retained = [.. TechnicalStrategies.Occupied(plan.External).Where(e => Guid.TryParse(e.Value, out var processingCategory) && processingCategory != Guid.Empty).Select(e => "slot " + e.Key + ": " + e.Value)];
            preserved += "\nNative/OEM processing retained: " + (retained.Length == 0 ? "the reviewed native baseline has no attached processing effects; native/system endpoint processing remains the restoration target." : string.Join("; ", retained) + ". These reviewed native attachments remain the normal Remove restoration target.");
        }
        // Forget plans get their own interruption and failure texts, which describe no activation
        // and no replay. Other kinds describe endpoint-local disable/enable and restoration before
        // direct commit.
        return new EngineReviewPresentation(plan.Endpoint, Device(plan.Before).FriendlyName, plan.Id, plan.Kind.ToString(), Evidence.Digest(review), target, preserved, resources, plan.Kind == OperationKind.Forget ? plan.Activation.Interruption + "; no visibility change and no audio-service fallback." : plan.Activation.Interruption + " Endpoint-local disable/enable; no audio-service fallback.", plan.Kind == OperationKind.Forget ? "No activation. A failure after the first write is finished only by the reviewed Forget completion; completed edits are not replayed." : "Before direct commit, restore the exact reviewed original state on failure. Ordinary Remove restores native/current state and never resurrects permanently displaced foreign integration.", foreign, true, "Ambiguous execution or restoration produces a durable Recovery obligation. Do not replay the operation or retry Integrate as repair.") { ClassMigration = plan.ClassMigration is not null, DisplacedProviders = disp };
    }

    /// <summary>
    /// Three known slot keys that differ only in their trailing index map to readable names; any
    /// other slot gets the generic wording.
    /// </summary>
    private static string Position(string slot) => slot switch { "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5" => "stream processing position", "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},6" => "mode processing position", "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},1" => "legacy processing position", _ => "the exact reviewed endpoint processing position" };

    internal static EnginePermission Denied(string reason) => new(false, reason);
    internal static EnginePermission Allowed(string reason) => new(true, reason);
    /// <summary>
    /// Checks run in priority order: common reason, caller StructuralReason, operation scope
    /// compared by exact name, then the operation's own reason. Only when all are clear is the
    /// result Allowed. The common reason is only read here, never changed.
    /// </summary>
    private static EnginePermission Perm(OperationKind kind, string? reason, EngineInputCapabilities caps, ref string? common) => common is not null ? Denied(common) : caps.StructuralReason is not null ? Denied(caps.StructuralReason) : caps.Operations is { } ops && !ops.Contains(kind.ToString(), StringComparer.Ordinal) ? Denied("Operation is outside this provisioned activation scope") : reason is null ? Allowed("Current observed applicability; fresh review and immediate CAS still required") : Denied(reason);
}
