/*
 * Holds the shared admission check, the builders for authoring results and issues, and the
 * recording and preview commands. WorkspaceAdmission returns null when the captured context is
 * still usable, and otherwise returns a ready ReadOnly or Stale result. The captured context is
 * usable only when the session is not closing, the workspace is current, the working revision
 * matches, and each captured Page, Slot and Variant still exists where it was. WorkspaceEdit,
 * RefuseWorkspace, Issue and WorkspaceResult stamp every result with the captured context and the
 * current Profile state. Recording runs on the thread pool: admission happens under gate, the core
 * start outside it, and the result is built under gate again.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using ConfigurationBindingConflict = NorreVio.Core.Domain.ConfigurationValidation.BindingConflict;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Starts the notice-bound recording state machine away from the caller thread.</summary>
    private Task<WorkspaceAuthoringResult> RunWorkspaceRecordingAsync(WorkspaceAuthoringContext context,
        Guid? prepared) => Task.Run(async () =>
        {
            try
            {
                SlotTarget slot;
                lock (gate)
                {
                    // When admission fails, a matching prepared recording is cancelled before the
                    // refusal is returned.
                    var admission = WorkspaceAdmission(context, AuthoringField.Recording);
                    if (admission is not null)
                    {
                        RetireStalePreparedRecording(context, prepared, admission.Issues[0].Detail);
                        return admission;
                    }
                    slot = RequireSlot(context);
                }
                // A prepared operation id starts that prepared recording; otherwise a new
                // recording starts on the captured Slot.
                var task = prepared is Guid operation
                    ? StartPreparedRecordingCore(operation, context)
                    : StartRecordingCoreAsync(slot, context);
                var result = await task.ConfigureAwait(false);
                // An accepted recording reports the publication disposition. Otherwise the result
                // is Failed with one issue carrying the operation id and detail, or a default text
                // when the detail is null.
                lock (gate)
                    return WorkspaceResult(context, result.Accepted
                            ? CurrentDisposition(context.Workspace.ProfileId)
                            : WorkspaceAuthoringDisposition.Failed,
                        result.Accepted
                            ? ImmutableArray<LocatedAuthoringIssue>.Empty
                            : [Issue(context, AuthoringIssueCode.OperationFailure,
                                result.State.Detail ?? "Recording was not published.",
                                AuthoringField.Recording)
                                  with { OperationId = result.State.OperationId }],
                        result.VariantId) with
                    {
                        Recording = result
                    };
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // On an exception, a matching prepared recording is cancelled. A stale admission
                // result is preferred over reporting the exception.
                lock (gate)
                {
                    RetireStalePreparedRecording(context, prepared, failure.Message);
                    return WorkspaceAdmission(context, AuthoringField.Recording)
                        ?? RefuseWorkspace(context, AuthoringField.Recording, failure, failed: true);
                }
            }
        });

    /// <summary>Retires only the same admitted recording, reason and publication location before its region is mutated.</summary>
    private void RetireStalePreparedRecording(WorkspaceAuthoringContext context, Guid? prepared, string reason)
    {
        // Every condition must hold: a prepared id was given, a recording is owned, its operation
        // id matches, it is still Ready, and it targets the captured Slot in the captured Profile.
        // Otherwise nothing is cancelled.
        if (prepared is not Guid operation ||
            ownedRecording is not { } record ||
            record.State.OperationId != operation ||
            record.State.Stage != RecordingStage.Ready ||
            record.State.Target != context.Slot ||
            record.State.Target.ProfileId != context.Workspace.ProfileId)
            return;
        CancelRecordingLocked(reason);
    }

    /// <summary>Toggles live or selected-Variant original preview and returns the resulting preview operation.</summary>
    public WorkspaceAuthoringResult ToggleWorkspacePreview(
        WorkspaceAuthoringContext context, bool useOriginal = false)
    {
        lock (gate)
        {
            var refusal = WorkspaceAdmission(context, AuthoringField.Preview);
            if (refusal is not null)
                return refusal;
            try
            {
                // Preview also requires the editor's current Profile and Page to own the Slot;
                // otherwise it is reported as Stale with an OwnerUnavailable issue.
                if (!PreviewContextCurrent(RequireSlot(context)))
                    return WorkspaceResult(context, WorkspaceAuthoringDisposition.Stale, [
                        Issue(context, AuthoringIssueCode.OwnerUnavailable,
                            "Select the owning Profile and Page context in the editor before Preview.", AuthoringField.Preview)
                        with { Currentness = AuthoringIssueCurrentness.Stale }]);
                var operation = TogglePreview(RequireSlot(context), RequireVariant(context), useOriginal);
                return WorkspaceResult(context, WorkspaceAuthoringDisposition.Applied, []) with { Preview = operation };
            }
            catch (Exception ex) when (AuthoringRefusal(ex))
            {
                return RefuseWorkspace(context, AuthoringField.Preview, ex);
            }
        }
    }

    /// <summary>Gets the complete current warning/error projection for one loaded Profile.</summary>
    public ImmutableArray<LocatedAuthoringIssue> GetWorkspaceAuthoringIssues(Guid profileId)
    {
        lock (gate)
            return WorkspaceIssues(profileId);
    }

    private WorkspaceAuthoringResult WorkspaceEdit(
        WorkspaceAuthoringContext context, AuthoringField? field, Func<Guid?> edit)
    {
        lock (gate)
        {
            var refusal = WorkspaceAdmission(context, field);
            if (refusal is not null)
                return refusal;
            try
            {
                var before = profiles[context.Workspace.ProfileId].Revision;
                var added = edit();
                // The outcome is judged only by the revision moving. An edit that commits nothing
                // is NoChange whatever it returned.
                var disposition = profiles[context.Workspace.ProfileId].Revision == before
                    ? WorkspaceAuthoringDisposition.NoChange
                    : CurrentDisposition(context.Workspace.ProfileId);
                // Even a successful edit returns the full current issue projection for the
                // Profile, plus any added id.
                return WorkspaceResult(context, disposition, WorkspaceIssues(context.Workspace.ProfileId), added);
            }
            catch (Exception ex) when (AuthoringRefusal(ex))
            {
                return RefuseWorkspace(context, field, ex);
            }
        }
    }

    /// <summary>Validates one captured edit envelope without mutating its Profile.</summary>
    private WorkspaceAuthoringResult? WorkspaceAdmission(
        WorkspaceAuthoringContext context, AuthoringField? field = null)
    {
        var id = context.Workspace.ProfileId;
        // When the session is closing or the workspace is no longer current, the result is
        // ReadOnly if the current workspace result is for this Profile with one of the listed
        // access kinds. Otherwise it is Stale.
        if (closing || !IsWorkspaceCurrent(context.Workspace))
            return WorkspaceResult(context, workspaceResult?.ProfileId == id
                && workspaceResult.Access is ProfileWorkspaceAccess.EditCapable8 or ProfileWorkspaceAccess.ReadOnly8
                or ProfileWorkspaceAccess.NeedsDraftResolution or ProfileWorkspaceAccess.ReadOnly7
                    ? WorkspaceAuthoringDisposition.ReadOnly : WorkspaceAuthoringDisposition.Stale,
                [Issue(context, AuthoringIssueCode.StaleWorkspace,
                    "This editing context is no longer current. Open the intended Profile again.", field)
                    with { Currentness = AuthoringIssueCurrentness.Stale }]);
        // A Profile that is not loaded, or one at another revision than captured, is Stale.
        if (!profiles.TryGetValue(id, out var working) || working.Revision != context.WorkingRevision)
            return WorkspaceResult(context, WorkspaceAuthoringDisposition.Stale,
                [Issue(context, AuthoringIssueCode.StaleRevision,
                    "The Profile changed after this edit was captured. Review the current value and retry.", field)
                    with { Currentness = AuthoringIssueCurrentness.Stale }]);
        // Owner checks: the Page must exist, and the Slot must be in this Profile and found. With
        // a Page captured, the Slot must be page-local on that Page, and a Variant needs its Slot
        // and must be found in it. Example: a Slot that became Independent while the context still
        // names its Page is Stale.
        if (context.PageId is Guid page && working.Pages.All(item => item.Id != page) ||
            context.Slot is { } slot &&
            (slot.ProfileId != id || SlotOwnership.FindSlot(working, slot) is null ||
             context.PageId is Guid owningPage &&
                 (slot.Location is not PageLocalLocation local || local.PageId != owningPage)) ||
            context.VariantId is Guid variant &&
            (context.Slot is not { } variantSlot ||
             SlotOwnership.FindSlot(working, variantSlot) is not { } exactSlot ||
             exactSlot.Variants.All(item => item.Id != variant)))
            return WorkspaceResult(context, WorkspaceAuthoringDisposition.Stale,
                [Issue(context, AuthoringIssueCode.OwnerUnavailable,
                    "The captured field owner is no longer in this Profile and location.", field)
                    with { Currentness = AuthoringIssueCurrentness.Stale }]);
        return null;
    }

    /// <summary>Requires a current admitted workspace context; stale callers must refresh before mutation.</summary>
    private void RequireWorkspaceAuthoring(WorkspaceAuthoringContext context) =>
        _ = WorkspaceAdmission(context, AuthoringField.Recording)
        is { } refusal ? throw new InvalidOperationException(refusal.Issues[0].Detail) : (Guid?)null;

    /// <summary>
    /// The Require helpers throw ArgumentException, so a missing owner becomes a refusal instead of
    /// escaping the command.
    /// </summary>
    private static Guid RequirePage(WorkspaceAuthoringContext context) =>
        context.PageId ?? throw new ArgumentException("A captured Page owner is required.");

    private static SlotTarget RequireSlot(WorkspaceAuthoringContext context) =>
        context.Slot ?? throw new ArgumentException("A captured Slot owner is required.");

    private static Guid RequireVariant(WorkspaceAuthoringContext context) =>
        context.VariantId ?? throw new ArgumentException("A captured Variant owner is required.");

    /// <summary>
    /// These exception types count as refusals. WorkspaceEdit lets any other exception propagate to
    /// the caller.
    /// </summary>
    private static bool AuthoringRefusal(Exception ex) => ex is ArgumentException or InvalidOperationException or KeyNotFoundException or OverflowException;

    /// <summary>
    /// Every text field not named here maps to VariantLabel.
    /// </summary>
    private static AuthoringField TextField(WorkspaceTextField value) => value switch
    {
        WorkspaceTextField.ProfileName => AuthoringField.ProfileName,
        WorkspaceTextField.PageName => AuthoringField.PageName,
        WorkspaceTextField.SlotLabel => AuthoringField.SlotLabel,
        _ => AuthoringField.VariantLabel
    };

    /// <summary>
    /// Every number field not named here maps to VariantGain.
    /// </summary>
    private static AuthoringField NumberField(WorkspaceNumberField value) => value switch
    {
        WorkspaceNumberField.PitchSemitones => AuthoringField.PitchSemitones,
        WorkspaceNumberField.Speed => AuthoringField.Speed,
        WorkspaceNumberField.SlotGain => AuthoringField.SlotGain,
        _ => AuthoringField.VariantGain
    };

    /// <summary>
    /// No publication entry gives Applied. Pending gives PendingValidation, Invalid gives
    /// WorkingInvalid, and any other status gives Applied.
    /// </summary>
    private WorkspaceAuthoringDisposition CurrentDisposition(Guid id) =>
        profilePublication.GetValueOrDefault(id)?.Validation is { } status
            ? status == ProfileValidationStatus.Pending
                ? WorkspaceAuthoringDisposition.PendingValidation
                : status == ProfileValidationStatus.Invalid
                    ? WorkspaceAuthoringDisposition.WorkingInvalid
                    : WorkspaceAuthoringDisposition.Applied
            : WorkspaceAuthoringDisposition.Applied;

    /// <summary>
    /// Issues carry the captured working revision and owners. They are always Error severity, start
    /// as Current and come from an Operation.
    /// </summary>
    private LocatedAuthoringIssue Issue(WorkspaceAuthoringContext context, AuthoringIssueCode code, string detail, AuthoringField? field) =>
        new(code, detail, context.Workspace.ProfileId, context.WorkingRevision, field, context.PageId, context.Slot,
            context.VariantId, AuthoringIssueSeverity.Error, AuthoringIssueCurrentness.Current)
        {
            Origin = AuthoringIssueOrigin.Operation
        };

    /// <summary>
    /// Every result carries the current Profile state, read at the moment it is built.
    /// </summary>
    private WorkspaceAuthoringResult WorkspaceResult(
        WorkspaceAuthoringContext context, WorkspaceAuthoringDisposition disposition,
        ImmutableArray<LocatedAuthoringIssue> issues, Guid? added = null) =>
        new(disposition, context, GetProfileState(context.Workspace.ProfileId), issues, added);

    /// <summary>
    /// failed selects Failed with OperationFailure; otherwise the result is Refused with
    /// InvalidValue. Either way the exception message is the only issue.
    /// </summary>
    private WorkspaceAuthoringResult RefuseWorkspace(WorkspaceAuthoringContext context,
        AuthoringField? field, Exception error, bool failed = false) =>
        WorkspaceResult(context, failed ? WorkspaceAuthoringDisposition.Failed : WorkspaceAuthoringDisposition.Refused,
            [Issue(context, failed ? AuthoringIssueCode.OperationFailure : AuthoringIssueCode.InvalidValue,
                error.Message, field)]);

    /// <summary>Preserves captured field/owner snapshots instead of rehydrating failure provenance to a later selection.</summary>
    private WorkspaceAuthoringResult AssetWorkspaceResult(
        WorkspaceAuthoringContext context, AssetHealth result, Guid? added = null,
        AssetReference? capturedAsset = null)
    {
        // Good health reports like an ordinary edit: current disposition and full issue list.
        if (result.Status == HealthStatus.Good)
            return WorkspaceResult(context, CurrentDisposition(context.Workspace.ProfileId),
                WorkspaceIssues(context.Workspace.ProfileId), added) with { Health = result };
        // Looks up, in the current Profile, the Variant the health result names under the captured
        // Slot. It is null when either one is missing.
        var captured = context.Slot is { } captureTarget &&
            profiles.TryGetValue(captureTarget.ProfileId, out var captureSnapshot) &&
            SlotOwnership.FindSlot(captureSnapshot, captureTarget) is { } captureSlot
                ? captureSlot.Variants.FirstOrDefault(item => item.Id == result.VariantId) : null;
        // A captured asset wins. Otherwise the result's asset is used only when the current
        // Variant still holds it.
        var asset = capturedAsset ?? (captured?.Asset == result.Asset ? result.Asset : null);
        // The issue goes Stale when an asset was captured and the current Variant no longer holds
        // it. A vanished Variant also counts, because its asset reads as null.
        var failure = Issue(context, AuthoringIssueCode.AssetFailure,
            result.Detail ?? "The audio operation did not establish a valid asset.",
            AuthoringField.AudioAsset) with {
            VariantId = capturedAsset is null ? asset is null ? null : captured?.Id : context.VariantId,
            Asset = asset, AssetFailure = result.Reason,
            Currentness = capturedAsset is not null && captured?.Asset != capturedAsset
                ? AuthoringIssueCurrentness.Stale : AuthoringIssueCurrentness.Current };
        // An exceeded original duration on the Variant's current asset keeps the edit's
        // disposition and appends the issue to the full list.
        if (captured?.Asset == result.Asset &&
            result.Reason == AssetFailure.OriginalDurationExceeded)
            return WorkspaceResult(context, CurrentDisposition(context.Workspace.ProfileId),
                    WorkspaceIssues(context.Workspace.ProfileId).Add(failure), added) with { Health = result };
        // Any other failure returns Failed with only this issue.
        return WorkspaceResult(context, WorkspaceAuthoringDisposition.Failed, [failure]) with { Health = result };
    }
}
