/*
 * Carries the outcome of one workspace authoring request: its disposition, context, resulting
 * state and located issues, plus optional added id, health, recording and preview details. It also
 * holds a float rounding helper for profile processing edits.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>Outcome of one workspace authoring request.</summary>
public sealed record WorkspaceAuthoringResult(
    WorkspaceAuthoringDisposition Disposition,
    WorkspaceAuthoringContext Context,
    ProfileApplicationState State,
    ImmutableArray<LocatedAuthoringIssue> Issues,
    Guid? AddedId = null,
    AssetHealth? Health = null,
    RecordingResult? Recording = null,
    IPreviewOperation? Preview = null)
{
    /// <summary>
    /// Only Applied and OpenedMissing count as accepted; every other disposition yields false.
    /// </summary>
    public bool Accepted => Disposition is
        WorkspaceAuthoringDisposition.Applied or
        WorkspaceAuthoringDisposition.OpenedMissing;
}

/// <summary>
/// For example, 0.25f becomes 0.3 and -0.25f becomes -0.3, while NaN and infinities come back
/// unchanged.
/// </summary>
public static class ProfileProcessingEdit
{
    /// <summary>Rounds finite values to one decimal place, midpoints away from zero.</summary>
    public static float Quantize(float value) =>
        float.IsFinite(value)
            ? (float)Math.Round(value, 1, MidpointRounding.AwayFromZero)
            : value;
}
