/*
 * Records making up a worker's terminal receipt: a local activation receipt with phases, notices
 * and optional recovery and timings, an optional effect receipt with the resulting state, and an
 * optional error text.
 */
using System;

namespace V40;

internal record LocalActivationReceipt(string Operation, string Endpoint, string Mechanism, string Status, long RetiredAt, long ReturnedAt,
    PhaseEvidence[] Phases, Notice[] Notices, string AfterScopeHash, bool FreshTransportRequired, RecoveryObligation? Recovery = null, Timing[]? Timings = null);
internal record ActionEffectReceipt(string Operation, string Endpoint, OperationKind Kind, string PlanHash, string ActivationHash,
    CurrentState After, EndpointOwner? Successor, string Status, string[] RetainedSharedConsumers, DateTime Utc);
internal record ExecutionResult(LocalActivationReceipt Activation, ActionEffectReceipt? Effect, string? Error = null);
