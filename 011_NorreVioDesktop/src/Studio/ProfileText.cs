/*
 * Builds localized messages whose keys carry the "Profiles." prefix, and links localized
 * descriptions to presentation objects without altering them. Attach records a message against a
 * presentation instance. Description looks that message up, and on a miss returns the
 * presentation's own Description and counts the miss.
 */
namespace NorreVio.Desktop.Studio;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using NorreVio.Localization;

internal static class ProfileText
{
    /// <summary>
    /// Entries are keyed by reference identity and vanish with their key, so attached messages
    /// never keep a presentation alive.
    /// </summary>
    private static readonly ConditionalWeakTable<StudioProfilePresentation, LocalizedMessage> descriptions = new();
    private static long missingDescriptionCount;
    internal static LocalizedMessage T(string suffix, params object?[] arguments) =>
        new("Profiles." + suffix, arguments);
    internal static LocalizedCountMessage Count(string suffix, long count, params object?[] arguments) =>
        new("Profiles." + suffix, count, arguments);
    /// <summary>
    /// Any state other than Editing or Gameplay falls through to the Inactive title.
    /// </summary>
    internal static LocalizedMessage StateTitle(StudioProfileState state) => state switch
    {
        StudioProfileState.Editing => T("State.Editing"),
        StudioProfileState.Gameplay => T("State.Gameplay"),
        _ => T("State.Inactive"),
    };
    internal static long MissingDescriptionCount => Interlocked.Read(ref missingDescriptionCount);
    internal static StudioProfilePresentation Attach(StudioProfilePresentation value, LocalizedMessage description)
    {
        // Attaching the same instance twice throws, because ConditionalWeakTable.Add rejects a
        // duplicate key.
        descriptions.Add(value, description);
        return value;
    }

    /// <summary>Shared row view exposes canonical text when a private producer omits a message; counted canary.</summary>
    internal static object Description(StudioProfilePresentation value)
    {
        if (descriptions.TryGetValue(value, out var message)) return message;
        // The atomic increment keeps the count exact under concurrent calls, so only the first
        // miss, where the count becomes 1, traces a warning.
        if (Interlocked.Increment(ref missingDescriptionCount) == 1)
            Trace.TraceWarning("L10N:profile-description-missing; canonical text retained. Inspect producer coverage.");
        return value.Description;
    }
    internal sealed record IssueCounts(System.Collections.Generic.IReadOnlyList<StudioCurrentIssue> Values)
    {
        public override string ToString() => StudioIssuePresentation.Counts(Values);
    }
}
