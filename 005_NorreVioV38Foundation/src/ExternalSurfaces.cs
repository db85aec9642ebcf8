/*
 * Defines endpoint authority records and the checks that keep them consistent.
 * EndpointAuthority.Validate checks its own identifiers and revision, then calls the validators of
 * its contract, commit and restoration evidence, its recipe and its formal validation. It passes
 * itself to FormalValidation.Validate, so a validation record only passes when its endpoint,
 * generation and contract fingerprint match this authority.
 */
using System;
using System.Linq;

namespace NorreVio.V38.Foundation;
/// <summary>PASS-only formal validation over individual Test Samples.</summary>
public sealed record FormalValidation(string EndpointId, string Generation,
    string ContractFingerprint, ValidationStatus Status, Evidence? Result)
{
    /// <summary>Validate.</summary>
    public void Validate(EndpointAuthority authority)
    {
        // Enum.IsDefined rejects integers cast into ValidationStatus that name no declared member.
        Integrity.Require(Enum.IsDefined(Status), "Unknown validation status");
        Integrity.Require(EndpointId == authority.EndpointId
            && Generation == authority.Generation
            && ContractFingerprint == authority.Contract.Fingerprint,
            "Validation belongs to another endpoint/generation/contract");
        // Only Pass and Fail must carry Test Sample evidence; any other status may leave Result
        // null and skips the evidence check.
        if (Status is ValidationStatus.Pass or ValidationStatus.Fail)
        {
            Integrity.Require(Result is not null,
                "Formal validation requires individual Test Sample evidence");
            Result!.Validate();
        }
    }
}
/// <summary>Restoration evidence independent from current foreign state.</summary>
public sealed record RestorationAuthority(Evidence BeforeOperation,
    Evidence NormalRemove, Evidence OwnershipProvenance,
    Evidence? PrecommitForeignRollback, bool CommittedReplacement)
{
    /// <summary>Validate.</summary>
    public void Validate()
    {
        BeforeOperation.Validate(); NormalRemove.Validate(); OwnershipProvenance.Validate();
        PrecommitForeignRollback?.Validate();
        // For a committed replacement, the Remove evidence must hash differently from the
        // pre-commit rollback evidence; without rollback evidence the check is skipped.
        if (CommittedReplacement && PrecommitForeignRollback is not null)
            Integrity.Require(NormalRemove.Sha256 != PrecommitForeignRollback.Sha256,
                "Committed Replace cannot use displaced foreign state as normal Remove authority");
    }
}
public sealed record EndpointAuthority(string IntegrationId, string EndpointId,
    string Generation, long Revision, TechnicalContract Contract,
    OwnershipKind Ownership, TransactionKind Transaction, RecoveryKind Recovery,
    Evidence CanonicalCommit, RestorationAuthority Restoration,
    Evidence? Recipe, FormalValidation Validation, System.Collections.Immutable.ImmutableArray<string> ResourceIds)
{
    /// <summary>
    /// Derived from Transaction and Ownership, so it is left out of JSON; the pattern applies only
    /// to Ownership.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Integrated => Transaction == TransactionKind.OperationallyCommitted
        && Ownership is OwnershipKind.CreatedEndpoint or OwnershipKind.AttachedExisting;
    public void Validate()
    {
        Integrity.Text(IntegrationId, nameof(IntegrationId));
        Integrity.Text(EndpointId, nameof(EndpointId));
        Integrity.Text(Generation, nameof(Generation));
        Integrity.Require(Revision >= 0, "Negative revision");
        Contract.Validate(); CanonicalCommit.Validate(); Restoration.Validate();
        Recipe?.Validate(); Validation.Validate(this);
        // The IsDefault test runs first because enumerating a default ImmutableArray throws;
        // ["a","a"] gives 1 distinct against length 2 and fails, while ordinal comparison keeps
        // "A" and "a" distinct.
        Integrity.Require(!ResourceIds.IsDefault && ResourceIds.Distinct(StringComparer.Ordinal).Count() == ResourceIds.Length,
            "Duplicate/uninitialized resource references");
        foreach (var r in ResourceIds) Integrity.Text(r, "Resource ID");
        Integrity.Require(Enum.IsDefined(Ownership) && Enum.IsDefined(Transaction) && Enum.IsDefined(Recovery),
            "Unknown authority state");
    }
}
