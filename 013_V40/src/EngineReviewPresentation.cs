/*
 * Holds one device's review results as strings and flags for display. The constructor and
 * Deconstruct carry the same thirteen values in the same order, so tuple-style deconstruction
 * mirrors positional construction. ClassMigration and DisplacedProviders are outside that list and
 * can be set only through an object initializer.
 */
using System.Collections.Immutable;

namespace V40;

/// <summary>
/// Typed, redaction-safe review presentation: endpoint state, planned operation kind,
/// preservation of separate audio rights and warnings.
/// </summary>
public record EngineReviewPresentation
{
        public string Endpoint { get; init; }

        public string Device { get; init; }

        public string Operation { get; init; }

        public string Kind { get; init; }

        public string Seal { get; init; }

        public string Change { get; init; }

        public string Preservation { get; init; }

        public string Resources { get; init; }

        public string Activation { get; init; }

        public string Restoration { get; init; }

        public string Displacement { get; init; }

        public bool RequiresPrivilege { get; init; }

        public string RecoveryConsequence { get; init; }

        public bool ClassMigration { get; init; }

        /// <summary>
        /// Defaults to Empty rather than the default ImmutableArray, so callers can enumerate or
        /// check Length without first testing IsDefault. Record equality compares this array by its
        /// underlying array reference, so two presentations with equal but separately built lists
        /// are not equal.
        /// </summary>
        public ImmutableArray<EngineDisplacedProvider> DisplacedProviders { get; init; } =
                ImmutableArray<EngineDisplacedProvider>.Empty;

        /// <summary>
        /// Assigns every positional value and leaves ClassMigration false and DisplacedProviders
        /// empty unless an initializer follows, as in new EngineReviewPresentation(...) {
        /// ClassMigration = true }.
        /// </summary>
        public EngineReviewPresentation(string Endpoint, string Device, string Operation, string Kind, string Seal,
                string Change, string Preservation, string Resources, string Activation, string Restoration,
                string Displacement, bool RequiresPrivilege, string RecoveryConsequence)
        {
                this.Endpoint = Endpoint;
                this.Device = Device;
                this.Operation = Operation;
                this.Kind = Kind;
                this.Seal = Seal;
                this.Change = Change;
                this.Preservation = Preservation;
                this.Resources = Resources;
                this.Activation = Activation;
                this.Restoration = Restoration;
                this.Displacement = Displacement;
                this.RequiresPrivilege = RequiresPrivilege;
                this.RecoveryConsequence = RecoveryConsequence;
        }

        /// <summary>
        /// Deconstructs only the thirteen constructor values, so ClassMigration and
        /// DisplacedProviders must be read through their properties.
        /// </summary>
        public void Deconstruct(out string Endpoint, out string Device, out string Operation, out string Kind,
                out string Seal, out string Change, out string Preservation, out string Resources,
                out string Activation, out string Restoration, out string Displacement, out bool RequiresPrivilege,
                out string RecoveryConsequence)
        {
                Endpoint = this.Endpoint;
                Device = this.Device;
                Operation = this.Operation;
                Kind = this.Kind;
                Seal = this.Seal;
                Change = this.Change;
                Preservation = this.Preservation;
                Resources = this.Resources;
                Activation = this.Activation;
                Restoration = this.Restoration;
                Displacement = this.Displacement;
                RequiresPrivilege = this.RequiresPrivilege;
                RecoveryConsequence = this.RecoveryConsequence;
        }
}
