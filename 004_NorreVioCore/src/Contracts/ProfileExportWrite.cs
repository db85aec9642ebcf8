/*
 * Holds the outcome of an export write, its optional path and its detail text.
 */
namespace NorreVio.Core.Contracts;

public sealed record ProfileExportWrite(
    CommitOutcome Outcome,
    string? Path = null,
    string? Detail = null);
