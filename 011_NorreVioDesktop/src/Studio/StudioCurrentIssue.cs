/*
 * Carries one authoring issue shown in the studio, with its text, severity, destination and
 * optional links, and derives display strings from those fields.
 */
using System;
using NorreVio.Core.Application;

namespace NorreVio.Desktop.Studio;

public sealed record StudioCurrentIssue(
    string Id,
    string Category,
    AuthoringIssueSeverity Severity,
    string AffectedItem,
    string Problem,
    string Impact,
    string Resolution,
    string TechnicalDetails,
    StudioDestination Destination,
    Guid? ProfileId = null,
    LocatedAuthoringIssue? Authoring = null,
    string? Editor = null,
    string? Endpoint = null)
{
    /// <summary>
    /// Every severity other than Error is labelled as a warning.
    /// </summary>
    public string SeverityLabel => Severity == AuthoringIssueSeverity.Error ? "Blocking error" : "Warning";
    public string Explanation => SeverityLabel + " · " + Problem + "\n" + Impact + "\n" + Resolution;
    /// <summary>
    /// Details of up to 220 characters pass unchanged, while a 300-character text becomes its first
    /// 220 characters plus an ellipsis.
    /// </summary>
    public string TechnicalExcerpt => TechnicalDetails.Length <= 220 ? TechnicalDetails : TechnicalDetails[..220] + "…";
}
