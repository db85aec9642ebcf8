/*
 * Severity, origin and currentness scales for classifying authoring issues.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

public enum AuthoringIssueSeverity { None, Information, Warning, Error }
public enum AuthoringIssueOrigin { CurrentState, Operation, PublishedState }
public enum AuthoringIssueCurrentness { Current, Uncertain, Stale }
