/*
 * Attaches localized display text to StudioCurrentIssue objects without changing the issues
 * themselves. Producers call Attach with IssueCopy values, each pairing canonical text with a
 * display object. Readers call For, which falls back to the issue's own fields when nothing was
 * attached and counts every such miss. Explanation and Counts build the severity line and the
 * warning and error totals from localization keys. ExplanationDisplay waits to build its text
 * until ToString is called.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;

internal sealed record StudioIssuePresentation(object Category, object AffectedItem, object Problem,
    object Impact, object Resolution) {
    /// <summary>
    /// The weak table does not keep an issue alive, so its presentation is dropped when the issue
    /// is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<StudioCurrentIssue, StudioIssuePresentation> values = new();
    private static long missingPresentationCount;

    internal static long MissingPresentationCount => Interlocked.Read(ref missingPresentationCount);

    internal static bool HasPresentation(StudioCurrentIssue issue) => values.TryGetValue(issue, out _);

    internal static StudioCurrentIssue Attach(StudioCurrentIssue issue, IssueCopy category, IssueCopy item,
        IssueCopy problem, IssueCopy impact, IssueCopy resolution) {
        // Add throws if this issue already has a presentation, so each issue can be attached only
        // once. Only the Display parts are stored; the canonical strings are not kept here.
        values.Add(issue, new StudioIssuePresentation(category.Display, item.Display, problem.Display,
            impact.Display, resolution.Display));
        return issue;
    }

    internal static StudioIssuePresentation For(StudioCurrentIssue issue) {
        if (values.TryGetValue(issue, out var presentation))
            return presentation;
        // Increment returns 1 only for the first miss in the process, so the warning is traced
        // once while the count keeps rising.
        if (Interlocked.Increment(ref missingPresentationCount) == 1)
            Trace.TraceWarning("L10N:issue-presentation-missing; canonical display retained. " +
                "Inspect issue producer coverage.");
        return new StudioIssuePresentation(issue.Category, issue.AffectedItem, issue.Problem, issue.Impact,
            issue.Resolution);
    }

    /// <summary>
    /// Any severity other than Error is shown with the warning text.
    /// </summary>
    internal static string Severity(StudioCurrentIssue issue) =>
        LocalizationService.Current.Text(issue.Severity == NorreVio.Core.Application.AuthoringIssueSeverity.Error
            ? "Issues.Severity.Error"
            : "Issues.Severity.Warning");

    internal static string Explanation(StudioCurrentIssue issue) {
        var presentation = For(issue);
        return Severity(issue) + " · " + presentation.Problem + "\n" + presentation.Impact + "\n" + presentation.Resolution;
    }

    internal static object ExplanationDisplay(StudioCurrentIssue issue) => new DeferredExplanation(issue);

    private sealed record DeferredExplanation(StudioCurrentIssue Issue) {
        public override string ToString() => Explanation(Issue);
    }

    /// <summary>
    /// Two warnings and no errors yield only the warnings message, and an empty sequence yields an
    /// empty string. The parameter hides the static table of the same name.
    /// </summary>
    internal static string Counts(IEnumerable<StudioCurrentIssue> values) {
        var all = values.ToArray();
        var warnings = all.Count(i => i.Severity == NorreVio.Core.Application.AuthoringIssueSeverity.Warning);
        var errors = all.Count(i => i.Severity == NorreVio.Core.Application.AuthoringIssueSeverity.Error);
        return string.Join(" · ", new[] {
            warnings == 0 ? null : new LocalizedCountMessage("Issues.Count.Warnings", warnings).ToString(),
            errors == 0 ? null : new LocalizedCountMessage("Issues.Count.Errors", errors).ToString()
        }.OfType<string>());
    }
}

internal readonly record struct IssueCopy(string Canonical, object Display) {
    /// <summary>
    /// A plain string serves as both canonical and display text, without translation.
    /// </summary>
    public static implicit operator IssueCopy(string value) => new(value, value);
    internal static IssueCopy Name(string value) => new(value, WorkspaceText.Name(value));
    internal static IssueCopy Text(string key, string canonical, params object[] args) =>
        new(canonical, new LocalizedMessage(key, args));
    /// <summary>
    /// Canonical text is joined now, and display parts are joined only on ToString. For example,
    /// Join(", ", "a", "b") has the canonical text "a, b".
    /// </summary>
    internal static IssueCopy Join(string separator, params IssueCopy[] parts) =>
        new(string.Join(separator, parts.Select(p => p.Canonical)),
            new Joined(separator, parts.Select(p => p.Display).ToArray()));
    private sealed record Joined(string Separator, object[] Parts) {
        public override string ToString() => string.Join(Separator, Parts.Select(p => p.ToString()));
    }
}
