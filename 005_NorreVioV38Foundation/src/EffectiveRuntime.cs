/*
 * Decides whether an endpoint's runtime participation is effectively ON, OFF or Pending, and
 * declares records for machine, user and export state. Evaluate checks a fixed order of gates:
 * integration, known unavailability, intent proof, desired use, authority currency, applicability,
 * then runtime proof. It returns at the first gate that fails, so earlier gates override later
 * ones. Every result after the integration check comes from one local helper that stamps the run,
 * generation and any supplied runtime incarnation.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorreVio.V38.Foundation
{
    public sealed record EffectiveRuntime(
        EffectiveState State,
        string Reason,
        string? Run,
        string? Generation,
        string? Incarnation,
        string Evidence,
        string? EvidenceSha256)
    {
        /// <summary>
        /// On and Off map to fixed text, and any other state, including the enum default, reads as
        /// Pending.
        /// </summary>
        public string Label => State == EffectiveState.On
            ? "ON"
            : State == EffectiveState.Off
                ? "OFF"
                : "Pending";

        /// <summary>
        /// Builds an Off result with no run, incarnation or proof hash; only the generation is
        /// carried through.
        /// </summary>
        public static EffectiveRuntime NotApplicable(string? generation = null) =>
            new(
                EffectiveState.Off,
                "Not integrated; runtime participation not applicable",
                null,
                generation,
                null,
                "Structural.NotIntegrated",
                null);
    }

    public static class EffectiveRuntimeModel
    {
        /// <summary>
        /// Availability is orthogonal to intent and to Runtime/resource outcomes. Current
        /// unavailability only suspends participation observation.
        /// </summary>
        public static bool Unavailable(bool available, bool availabilityCurrent) =>
            availabilityCurrent && !available;

        public static EffectiveRuntime Evaluate(
            string? endpoint,
            string run,
            string generation,
            bool integrated,
            bool desired,
            bool currentIntent,
            bool applicable,
            RuntimeCapabilityFact? runtime,
            ImmutableArray<string> reasons,
            bool authorityCurrent = true,
            bool knownUnavailable = false)
        {
            if (!integrated)
            {
                return EffectiveRuntime.NotApplicable(generation);
            }
            // This check comes before the intent checks, so a known-unavailable endpoint reads Off
            // even when intent is unproven or desired is false.
            if (knownUnavailable)
            {
                return New(EffectiveState.Off, "Exact endpoint unavailable; Runtime resumes when Availability becomes Available",
                    "Canonical.ParticipationNotApplicable");
            }
            // Unproven intent gives Pending rather than Off, because the desired flag cannot be
            // relied on until intent is current.
            if (!currentIntent)
            {
                return New(EffectiveState.Pending, "Current-generation intent is unproven", "Intent.Authority");
            }
            if (!desired)
            {
                return New(EffectiveState.Off, "Disabled by exact current desired intent",
                    "Intent.DesiredUse=false");
            }
            if (!authorityCurrent)
            {
                return New(EffectiveState.Pending, "Current Runtime authority awaiting scoped reconciliation",
                    "Runtime.Uncertain");
            }
            if (!applicable)
            {
                // Joins the reasons with "; ", so ["a","b"] becomes "a; b"; an empty array gives
                // an empty reason.
                return New(EffectiveState.Off, string.Join("; ", reasons),
                    "Canonical.ParticipationNotApplicable");
            }
            // A fact bound to another endpoint, run or generation, or whose State is still the
            // enum default, counts as unproven.
            if (runtime is null ||
                !runtime.BoundTo(endpoint, run, generation) ||
                runtime.State == default)
            {
                // The runtime's own Reason is reused whenever a fact exists, even if it is bound
                // elsewhere.
                return New(EffectiveState.Pending, runtime?.Reason ?? "Current runtime incarnation is not yet proven",
                    "Runtime.Unproven");
            }
            return New(runtime.State, runtime.Reason, runtime.Proof, runtime.ProofSha256);

            // Reads runtime?.Incarnation, so Off and Pending results also carry the incarnation
            // whenever a fact was supplied.
            EffectiveRuntime New(
                EffectiveState state,
                string why,
                string fact,
                string? hash = null) =>
                new(
                    state,
                    why,
                    run,
                    generation,
                    runtime?.Incarnation,
                    fact,
                    hash);
        }
    }

    public sealed record MachineDocument(
        int SchemaVersion,
        ImmutableArray<EndpointAuthority> Endpoints,
        ImmutableArray<SharedResource> Resources,
        string MigrationFingerprint);

    public sealed record UserDocument(
        int SchemaVersion,
        string UserId,
        ImmutableArray<UserIntent> Intents);

    public sealed record FoundationDocument(MachineDocument Machine, UserDocument User);

    public sealed record V37Export(
        int ExportSchema,
        EndpointAuthority Owner,
        ImmutableArray<SharedResource> Resources,
        string UserId,
        UserIntent ExplicitDurableIntent,
        Evidence CanonicalAssessment);
}
