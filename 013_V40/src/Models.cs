/*
 * Two immutable records carry recovery data: step-by-step evidence, and work still owed to an
 * endpoint after an interrupted change.
 */
using System;

namespace V40;

internal record PhaseEvidence(
    int Number,
    string Phase,
    DateTime Utc,
    long Applicability,
    long SourceSequence,
    int? HResult,
    string Detail);

/// <summary>
/// Record equality compares Reasons by array reference, not by contents.
/// </summary>
internal record RecoveryObligation(
    string Endpoint,
    string Operation,
    string Phase,
    bool MutationMayHaveCommitted,
    bool MayBeDisabled,
    string RequiredAction,
    string ScopeHash,
    long ExternalIntentSequence,
    string[] Reasons);
