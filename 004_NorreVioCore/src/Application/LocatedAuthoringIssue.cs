/*
 * Records one authoring issue against a specific profile revision, optionally pinned to a field,
 * page, slot, variant, asset or binding; positional parameters left out default to Error severity
 * and Current currentness.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using static NorreVio.Core.Domain.ConfigurationValidation;

namespace NorreVio.Core.Application;

public sealed record LocatedAuthoringIssue(
    AuthoringIssueCode Code,
    string Detail,
    Guid ProfileId,
    long ProfileRevision,
    AuthoringField? Field = null,
    Guid? PageId = null,
    SlotTarget? Slot = null,
    Guid? VariantId = null,
    AuthoringIssueSeverity Severity = AuthoringIssueSeverity.Error,
    AuthoringIssueCurrentness Currentness = AuthoringIssueCurrentness.Current,
    Guid? OperationId = null,
    AssetReference? Asset = null,
    AssetFailure? AssetFailure = null,
    Binding? AttemptedBinding = null,
    BindingConflict? BindingConflict = null)
{
    /// <summary>
    /// These extra properties are not positional and can only be set through object initializers or
    /// with-expressions; all are null unless set, except Origin, which defaults to CurrentState.
    /// </summary>
    public int? OutputFrames { get; init; }

    public int? SelectedFrames { get; init; }

    public ProfileProcessing? Processing { get; init; }

    public AuthoringField? SummaryOfField { get; init; }

    public AuthoringIssueOrigin Origin { get; init; } = AuthoringIssueOrigin.CurrentState;

    public int? BindingPosition { get; init; }
}
