/*
 * Positional record bundling an id, summary, severity, located authoring issues and
 * technical-details text.
 */
using System.Collections.Generic;
using NorreVio.Core.Application;

namespace NorreVio.Desktop.Studio;

public sealed record StudioIssueGroup(
    string Id,
    string Summary,
    AuthoringIssueSeverity Severity,
    IReadOnlyList<LocatedAuthoringIssue> Issues,
    string TechnicalDetails);
