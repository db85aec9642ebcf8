/*
 * Pairs the copy readiness with the export write result and optional profile-specific writes.
 */
namespace NorreVio.Core.Contracts;

public sealed record ProfileExportResult(
    ProfileCopyReadiness Readiness,
    ProfileExportWrite Write)
{
    public Profile7ExportWrite? Profile7 { get; init; }
    public Profile8ExportWrite? Profile8 { get; init; }
    /// <summary>
    /// Success ignores Readiness and both profile writes, so a committed write without a path
    /// fails.
    /// </summary>
    public bool Success => Write.Outcome == CommitOutcome.Committed && Write.Path is not null;
}
