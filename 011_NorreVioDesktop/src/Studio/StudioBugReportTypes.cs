/*
 * Immutable records that make up a bug report: product data, free-text fields, issues, diagnostic
 * key/value entries and attachments, with optional classification and subject.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorreVio.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfPanel = System.Windows.Controls.Panel;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// One reported problem; every field is a plain string, so category and severity values are not
/// restricted by type.
/// </summary>
internal sealed record BugReportIssue(
    string Id,
    string Category,
    string Severity,
    string Scope,
    string AffectedAlias,
    string Description,
    string Impact,
    string Resolution,
    string TechnicalDetails);

/// <summary>
/// One diagnostic value, grouped by area and named by key.
/// </summary>
internal sealed record BugReportObservation(
    string Area,
    string Key,
    string Value);

/// <summary>
/// Classification and Subject default to null and are left out of serialized JSON while null.
/// </summary>
internal sealed record BugReport(
    string Schema,
    string ReportId,
    string CreatedUtc,
    BugReportProduct Product,
    string Mode,
    string Description,
    string Reproduction,
    string Contact,
    BugReportIssue[] Issues,
    BugReportObservation[] Diagnostics,
    BugReportAttachment[] Attachments,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    NorreVio.Reporting.Contracts.ReportClassification? Classification = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    NorreVio.Reporting.Contracts.ReportSubject? Subject = null);
