/*
 * Public workspace authoring commands, plus rechecks that retire retained outputs and PTT
 * failures. Most commands pass one specific edit to WorkspaceEdit. It admits the captured context
 * under gate, runs the edit, and reports NoChange when the Profile revision did not move. Binding
 * edits first build a full proposed Profile and refuse on any key conflict. Asset and recording
 * commands split their work: admission and snapshots happen under gate, the long operation is
 * awaited outside it, and the result is built under gate again. The retirement methods recheck
 * outside the lock, then recompute lifecycleError and republish unless the session is closing.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    // Recheck outside the lock, then retire validated outputs under the session gate.
    private async Task<(int Candidates, int Validated)> RecheckRetainedOutputsAsync()
    {
        (IAudioOperation Operation, OutputCleanupFailure Failure)[] candidates;
        // A copy is taken under gate so the slow recheck below works on a fixed set without
        // holding the lock.
        lock (gate) candidates = recheckableOutputs.ToArray();
        if (candidates.Length == 0) return (0, 0);
        // Rechecks run on the thread pool. Only an explicit true counts as validated, so false and
        // null both leave the output retained.
        var validated = await Task.Run(() => candidates.Where(c => c.Operation.RecheckOutputRetirement() == true).Select(c => c.Operation).ToArray()).ConfigureAwait(false);
        lock (gate)
        {
            foreach (var operation in validated)
            {
                // Removal is by operation Id. Entries added while the recheck ran are kept for a
                // later pass.
                recheckableOutputs.RemoveAll(o => o.Operation.Id == operation.Id);
                RecoverGameplay(operation, null, true);
            }
            RebuildRetainedOutputsLocked();
        }
        // Example: three candidates with one validated returns (3, 1).
        return (candidates.Length, validated.Length);
    }
    public string? CurrentPttRetirement { get { lock (gate) return CurrentPttFailure(); } }
    public async Task<RetirementRecheck> RecheckRetirementAsync()
    {
        (int candidates, int validated) = await RecheckRetainedOutputsAsync().ConfigureAwait(false);
        lock (gate)
        {
            // lifecycleError is recomputed from current state rather than kept from earlier, and
            // republished unless the session is closing.
            lifecycleError = RetirementError([]);
            if (!closing) Publish(null, null, null, null, default!, false);
            var errors = lifecycleError is null ? ImmutableArray<string>.Empty : ImmutableArray.Create(lifecycleError);
            // The recheck succeeds only when no output retirement, no PTT failure and no operation
            // in an uncertain terminal state remain.
            return new RetirementRecheck(OutputRetirementLocked() is null
                && CurrentPttFailure() is null
                && !GetGameplayPresentation().Operations.Any(o => o.UncertainTerminal), candidates, validated, errors);
        }
    }
    // Direct PTT reconciliation is App-owned, but its latched failure must
    // republish exactly like output cleanup in shared workspace/status.
    public async Task ReconcilePttAsync()
    {
        // Reconciliation is awaited outside gate, and its outcome is then republished the same way
        // output cleanup is.
        await playbackCoordinator.ReconcileAllAsync().ConfigureAwait(false);
        lock (gate)
        {
            lifecycleError = RetirementError([]);
            if (!closing) Publish(null, null, null, null, default!, false);
        }
    }
    // Process-owned cleanup must also be consistently visible on the App's
    // inert path.  Preserve already latched PTT/publication failures rather
    // than overwriting them with a secondary output-only status.
    internal static bool IsOutputOnlyCleanup(PlaybackResult? result)
    {
        // True only for a pure output-cleanup failure: an OutputCleanup failure is present, there
        // is no PTT error, no retirement is pending, and CleanupError equals the failure text.
        // Example: Detail "x" with Cause "y" must match "x; y".
        return result is { OutputCleanup: { } failure }
            && result.PttCleanupError is null
            && !result.RetirementPending
            && result.CleanupError is not null
            && result.CleanupError == (failure.Cause is null
                ? failure.Detail : failure.Detail + "; " + failure.Cause);
    }
    // Close retains completed save failures and adds a single current
    // retirement failure. A legitimate unlocked check may clear it later.
    // Recompute from App-owned current state, rather than re-reporting the
    // first snapshot downward: only genuine operation errors remain latched,
    // saves refresh, and retirement is added only if still outstanding.
    public ShutdownResult ReevaluateShutdown(ShutdownResult previous)
    {
        lock (gate)
        {
            // Earlier retirement errors are dropped from the operation errors so they can be
            // derived again. Example: previous ops [E,R] with retirement [R] and no current
            // retirement gives ops [E].
            var errors = previous.OperationErrors.Where(e => !previous.OutputRetirementErrors.Contains(e)).ToList();
            string[] retirement = OutputRetirementLocked() is { } r ? [r.Detail] : [];
            errors.AddRange(retirement);
            return previous with
            { Saved = errors.Count == 0 && previous.Documents.All(d => d.State is SaveState.Clean or SaveState.Deleted),
              OperationErrors = [.. errors], OutputRetirementErrors = [.. retirement] };
    } }
    /// <summary>
    /// The field maps to an AuthoringField for issue location. An unknown field throws
    /// ArgumentOutOfRangeException, an ArgumentException, so it comes back as Refused.
    /// </summary>
    public WorkspaceAuthoringResult SetWorkspaceText(WorkspaceAuthoringContext context, WorkspaceTextField field, string? value)
        => WorkspaceEdit(context, TextField(field), () => { switch (field) { case WorkspaceTextField.ProfileName: RenameProfile(context.Workspace.ProfileId, value); break; case WorkspaceTextField.PageName: RenamePage(context.Workspace.ProfileId, RequirePage(context), value); break; case WorkspaceTextField.SlotLabel: RenameSlot(RequireSlot(context), value); break; case WorkspaceTextField.VariantLabel: RenameVariant(RequireSlot(context), RequireVariant(context), value); break; default: throw new ArgumentOutOfRangeException(nameof(field)); } return null; });
    /// <summary>
    /// Pitch and Speed values are quantized first. A null pitch, speed or Slot gain throws and is
    /// refused, while a Variant gain accepts null.
    /// </summary>
    public WorkspaceAuthoringResult SetWorkspaceNumber(WorkspaceAuthoringContext context, WorkspaceNumberField field, float? value)
        => WorkspaceEdit(context, NumberField(field), () => { if ((field is WorkspaceNumberField.PitchSemitones or WorkspaceNumberField.Speed) && value is { } number) value = ProfileProcessingEdit.Quantize(number); switch (field) { case WorkspaceNumberField.PitchSemitones: SetProfileProcessing(context.Workspace.ProfileId, ProfileProcessingField.PitchSemitones, value ?? throw new ArgumentException("Pitch requires a number.")); break; case WorkspaceNumberField.Speed: SetProfileProcessing(context.Workspace.ProfileId, ProfileProcessingField.Speed, value ?? throw new ArgumentException("Speed requires a number.")); break; case WorkspaceNumberField.SlotGain: SetSlotGain(RequireSlot(context), value ?? throw new ArgumentException("Slot gain requires a number.")); break; case WorkspaceNumberField.VariantGain: SetVariantGain(RequireSlot(context), RequireVariant(context), value); break; default: throw new ArgumentOutOfRangeException(nameof(field)); } return null; });
    public WorkspaceAuthoringResult SetWorkspaceSelectionMode(WorkspaceAuthoringContext context, SelectionMode mode)
        => WorkspaceEdit(context, AuthoringField.SelectionMode, () => { SetSelectionMode(RequireSlot(context), mode); return null; });
    public WorkspaceAuthoringResult SetWorkspacePlaybackPolicy(WorkspaceAuthoringContext context, PlaybackPolicy policy)
        => WorkspaceEdit(context, AuthoringField.PlaybackPolicy, () => { SetPlaybackPolicy(context.Workspace.ProfileId, policy); return null; });
    /// <summary>
    /// The new Page's id returned by AddPage is reported as the result's added id.
    /// </summary>
    public WorkspaceAuthoringResult AddWorkspacePage(WorkspaceAuthoringContext context, string? name)
        => WorkspaceEdit(context, AuthoringField.PageName, () => AddPage(context.Workspace.ProfileId, name));
    /// <summary>
    /// Independent Slots ignore the captured Page; page Slots require one.
    /// </summary>
    public WorkspaceAuthoringResult AddWorkspaceSlot(WorkspaceAuthoringContext context, string? label, bool independent = false)
        => WorkspaceEdit(context, AuthoringField.SlotLabel, () => independent ? AddIndependentSlot(context.Workspace.ProfileId, label) : AddSlot(context.Workspace.ProfileId, RequirePage(context), label));
    public WorkspaceAuthoringResult DeleteWorkspacePage(WorkspaceAuthoringContext context)
        => WorkspaceEdit(context, null, () => { DeletePage(context.Workspace.ProfileId, RequirePage(context)); return null; });
    public WorkspaceAuthoringResult DeleteWorkspaceSlot(WorkspaceAuthoringContext context)
        => WorkspaceEdit(context, null, () => { DeleteSlot(RequireSlot(context)); return null; });
    public WorkspaceAuthoringResult DeleteWorkspaceVariant(WorkspaceAuthoringContext context)
        => WorkspaceEdit(context, null, () => { DeleteVariant(RequireSlot(context), RequireVariant(context)); return null; });
    public WorkspaceAuthoringResult SelectWorkspacePage(WorkspaceAuthoringContext context)
        => WorkspaceEdit(context, null, () => { SelectForEditingCore(context.Workspace.ProfileId, RequirePage(context), false); return null; });
    public WorkspaceAuthoringResult RetryWorkspaceSave(WorkspaceAuthoringContext context)
        => WorkspaceEdit(context, AuthoringField.ProfileSave, () => { RetrySave(context.Workspace.ProfileId); return null; });
    /// <summary>
    /// Binding edits check the whole proposed assignment set before anything is committed.
    /// </summary>
    public WorkspaceAuthoringResult SetWorkspaceBinding(WorkspaceAuthoringContext context, WorkspaceBindingField field, Binding? value, int? position = null)
    {
        lock (gate)
        {
            // Any field not listed here, IndependentSlot included, is located as
            // IndependentBinding.
            AuthoringField location = field switch { WorkspaceBindingField.Position => AuthoringField.PositionBinding, WorkspaceBindingField.PageNavigation => AuthoringField.PageNavigationBinding, WorkspaceBindingField.HideOverlay => AuthoringField.HideOverlayBinding, WorkspaceBindingField.TacticalHold => AuthoringField.TacticalHoldBinding, WorkspaceBindingField.TacticalNavigation => AuthoringField.TacticalNavigationBinding, _ => AuthoringField.IndependentBinding };
            // Admission precedes key rereads, conflict checks, and persistence.
            var refused = WorkspaceAdmission(context, location);
            // Admission comes before any read of the current Profile.
            if (refused is not null) return refused;
            try
            {
                var current = profiles[context.Workspace.ProfileId];
                ProfileDocument proposed;
                switch (field)
                {
                    case WorkspaceBindingField.Position:
                        // Positions start at 1. A null value removes the position's binding
                        // instead of setting it.
                        if (position is null or < 1) throw new ArgumentException("A positional binding requires a positive position.");
                        proposed = current with { PositionBindings = value is null ? current.PositionBindings.Remove(position.Value) : current.PositionBindings.SetItem(position.Value, value) };
                        break;
                    case WorkspaceBindingField.PageNavigation:
                        // On a complete Profile8, changing Next Page also fills TacticalKeys from
                        // OverlayKeyBindings.Tactical.
                        proposed = current with { NextPageBinding = value, TacticalKeys = Complete8(current) is null ? current.TacticalKeys : OverlayKeyBindings.Tactical(current) };
                        break;
                    case WorkspaceBindingField.HideOverlay:
                        if (Complete8(current) is null) throw new ArgumentException("Hide Overlay requires Profile8.");
                        proposed = current with { HideOverlayBinding = value };
                        break;
                    case WorkspaceBindingField.TacticalHold:
                    case WorkspaceBindingField.TacticalNavigation:
                        if (Complete8(current) is null) throw new ArgumentException("Tactical keys require Profile8.");
                        var tactical = OverlayKeyBindings.Tactical(current);
                        // A hold key must pass HeldKey, and a navigation key must be an ordinary
                        // key. A null value clears the key without this check.
                        if (value is not null && !(field == WorkspaceBindingField.TacticalHold ? OverlayKeyBindings.HeldKey(value) : Profile8Validation.OrdinaryKey(value))) throw new ArgumentException("Choose one held key, or one ordinary Next Page key without modifiers.");
                        proposed = current with { TacticalKeys = field == WorkspaceBindingField.TacticalHold ? tactical with { Hold = value } : tactical with { Navigation = value } };
                        break;
                    case WorkspaceBindingField.IndependentSlot:
                        var target = RequireSlot(context);
                        if (target.Location is not IndependentLocation) throw new ArgumentException("A direct binding requires an Independent Slot.");
                        // The Independent Slot's index is found by Slot id so its DirectBinding
                        // can be replaced in place.
                        int index = ArraySearch.FindIndex(current.IndependentSlots, s => s.Slot.Id == target.SlotId);
                        proposed = current with { IndependentSlots = current.IndependentSlots.SetItem(index, current.IndependentSlots[index] with { DirectBinding = value }) };
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(field));
                }
                if (value is not null && !ConfigurationValidation.Valid(value)) throw new ArgumentException("The captured key is not a valid normalized binding.");
                // Conflicts are checked across all assignments of the proposed Profile together
                // with settings. Any conflict returns Refused with one located issue per conflict,
                // and nothing is committed.
                var conflicts = ConfigurationValidation.BindingConflicts(
                    BindingAssignments(proposed), settings);
                if (!conflicts.IsEmpty)
                    return WorkspaceResult(context, WorkspaceAuthoringDisposition.Refused, [.. conflicts.Select(c => LocateBindingConflict(c, context))]);
                // The commit runs through WorkspaceEdit, which admits again under the same gate
                // (Monitor locks are reentrant) and reports NoChange or the publication
                // disposition.
                return WorkspaceEdit(context, location, () => SetBinding(proposed, BindingAssignments(proposed)));
            }
            catch (Exception error) when (AuthoringRefusal(error)) { return RefuseWorkspace(context, location, error); }
        }
    }
    /// <summary>
    /// Only ordinary mode is accepted. TacticalKeys are filled only when absent, so a Profile that
    /// already has them is left as it is and reports NoChange.
    /// </summary>
    public WorkspaceAuthoringResult SetWorkspaceTacticalKeyMode(WorkspaceAuthoringContext context, bool ordinary)
        => WorkspaceEdit(context, AuthoringField.TacticalHoldBinding, () => { var current = profiles[context.Workspace.ProfileId]; if (Complete8(current) is null) throw new ArgumentException("Tactical keys require a complete Profile8."); if (!ordinary) throw new ArgumentException("Overlay keys use one held-key model; changing modes cannot clear assignments."); if (current.TacticalKeys is null) Commit(current with { TacticalKeys = OverlayKeyBindings.Tactical(current) }); return null; });
    public async Task<WorkspaceAuthoringResult> AddWorkspaceVariantAsync(WorkspaceAuthoringContext context, string label, string path, VariantSettings? value = null, CancellationToken cancellation = default)
    {
        // Admission and the synchronous part of AddVariant run under gate. The asset validation
        // task is awaited outside it.
        VariantEdit edit; lock (gate) { var refused = WorkspaceAdmission(context, AuthoringField.AudioAsset); if (refused is not null) return refused;
            try { edit = AddVariant(RequireSlot(context), label, path, value, cancellation); } catch (Exception error) when (AuthoringRefusal(error)) { return RefuseWorkspace(context, AuthoringField.AudioAsset, error); } }
        // A Good health result keeps the edit's disposition. A failure while awaiting is reported
        // as Failed rather than Refused.
        try { var health = await edit.Validation.ConfigureAwait(false); lock (gate) return AssetWorkspaceResult(context, health, edit.VariantId); }
        catch (Exception error) when (error is not OutOfMemoryException) { lock (gate) return RefuseWorkspace(context, AuthoringField.AudioAsset, error, true); }
    }
    public Task<WorkspaceAuthoringResult> ReplaceWorkspaceAssetAsync(WorkspaceAuthoringContext context, string path, CancellationToken cancellation = default)
        => WorkspaceAssetWork(context, () => ReplaceAsset(RequireSlot(context), RequireVariant(context), path, cancellation));
    public Task<WorkspaceAuthoringResult> RecheckWorkspaceVariantAsync(WorkspaceAuthoringContext context)
        => WorkspaceAssetWork(context, () => Recheck(context.Workspace.ProfileId, RequireVariant(context)));
    private async Task<WorkspaceAuthoringResult> WorkspaceAssetWork(WorkspaceAuthoringContext context, Func<Task<AssetHealth>> start)
    {
        // The Variant's current asset is captured before the work starts so the result can tell
        // whether that Variant's asset changed meanwhile.
        Task<AssetHealth> task; AssetReference? capturedAsset;
        lock (gate) { var refused = WorkspaceAdmission(context, AuthoringField.AudioAsset); if (refused is not null) return refused;
            // First throws InvalidOperationException when the Variant is gone, which is an
            // authoring refusal.
            try { capturedAsset = SlotOwnership.ResolveSlot(profiles[context.Workspace.ProfileId], RequireSlot(context)).Variants.First(v => v.Id == RequireVariant(context)).Asset; task = start(); } catch (Exception error) when (AuthoringRefusal(error)) { return RefuseWorkspace(context, AuthoringField.AudioAsset, error); } }
        try { var health = await task.ConfigureAwait(false); lock (gate) return AssetWorkspaceResult(context, health, null, capturedAsset); }
        catch (Exception error) when (error is not OutOfMemoryException) { lock (gate) return RefuseWorkspace(context, AuthoringField.AudioAsset, error, true); }
    }
    /// <summary>
    /// Inspection runs on the thread pool through a RecordingCheck holding this session and the
    /// context.
    /// </summary>
    public Task<RecordingAvailability> InspectWorkspaceRecordingAsync(WorkspaceAuthoringContext context)
        => Task.Run(new RecordingCheck { session = this, context = context }.Inspect);
    public Task<WorkspaceAuthoringResult> PrepareWorkspaceRecordingAsync(WorkspaceAuthoringContext context)
        => Task.Run(() =>
        { try { SlotTarget target; lock (gate) { var refused = WorkspaceAdmission(context, AuthoringField.Recording); if (refused is not null) return refused; target = RequireSlot(context); }
                // PrepareRecordingCore runs outside gate. Only admission, reading the Slot and
                // building the result hold the lock.
                var state = PrepareRecordingCore(target, context); lock (gate) return WorkspaceResult(context, WorkspaceAuthoringDisposition.Applied, []) with { Recording = new RecordingResult(state) }; }
        catch (Exception error) when (error is not OutOfMemoryException) { lock (gate) return WorkspaceAdmission(context, AuthoringField.Recording) ?? RefuseWorkspace(context, AuthoringField.Recording, error, true); } });
    public Task<WorkspaceAuthoringResult> StartPreparedWorkspaceRecordingAsync(WorkspaceAuthoringContext context, Guid operationId)
        => RunWorkspaceRecordingAsync(context, operationId);
    public Task<WorkspaceAuthoringResult> StartWorkspaceRecordingAsync(WorkspaceAuthoringContext context)
        => RunWorkspaceRecordingAsync(context, null);
}
