/*
 * Small handler and matcher classes that hold state for the workspace view's event handlers and
 * async calls. ProcessingSliderHandlers keeps a per-slider draft in view.sliderDrafts: value
 * changes bump its version and project text, Submit marks a version ready and starts at most one
 * submit loop, and that loop keeps sending the latest released value until it has caught up, was
 * rejected or hit a conflicting change. RecordingInspection and AuthoringExecution run async model
 * calls and drop their outcome when the view's generations or observed inputs moved on meanwhile.
 * The other classes wire lifecycle events, describe overlay owners and match issues, variants and
 * binding conflicts to rows.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorreVio.Core.Contracts;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using static NorreVio.Core.Domain.ConfigurationValidation;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView : System.Windows.Controls.UserControl, IDisposable {
    private sealed partial class ProcessingSliderHandlers {
        /// <summary>
        /// Ignored while rebinding. The first change creates a draft seeded from the profile's
        /// current speed or pitch; later changes reuse its captured context, and each quantizes the
        /// value, bumps Version and shows the text in the matching editor without saving.
        /// </summary>
        internal void OnValueChanged(){
            if(view.rebinding)return;
            var context=view.sliderDrafts.TryGetValue(slider,out ProcessingDraft? draft)?draft.Context:view.model.CaptureAuthoringContext(null,null,null);
            if(context is null)return;
            var profile=view.model.Workspace?.Content;
            if(profile is null)return;
            if(draft==null)view.sliderDrafts[slider]=draft=new ProcessingDraft(context,field==WorkspaceNumberField.Speed?profile.Processing.Speed:profile.Processing.PitchSemitones);
            // The value of a still pending numeric edit is handed on so SubmitAsync can recognise
            // it once that edit has landed.
            draft.PrecedingNumericValue=focusNumericValue;
            draft.Value=ProfileProcessingEdit.Quantize((float)slider.Value);
            draft.Version++;
            string editorKey=field==WorkspaceNumberField.Speed?"ProfileSpeed":"ProfilePitch";
            view.ProjectEditorText(view.editors[editorKey],DecimalProcessing(draft.Value),new EditorTarget(profile.Id,null,null,null));
        }
        /// <summary>
        /// ReadyVersion marks the latest version the user finished with. A running loop picks it
        /// up; otherwise a new loop starts, first awaiting focusSubmission, which is reset so it is
        /// awaited only once.
        /// </summary>
        internal void Submit(){
            if(view.rebinding||!view.sliderDrafts.TryGetValue(slider,out ProcessingDraft? draft))return;
            draft.ReadyVersion=draft.Version;
            if(draft.Submitting)return;
            draft.Submitting=true;
            var precedingEdit=focusSubmission;
            focusSubmission=Task.CompletedTask;
            view.LastAction=SubmitAsync(draft,precedingEdit);
        }
        private async Task SubmitAsync(ProcessingDraft draft,Task precedingEdit){
            // If the stored value now equals the preceding edit's value, that value becomes
            // Original, so the conflict check below does not take the preceding edit for an
            // outside change.
            await precedingEdit;
            if(draft.PrecedingNumericValue is float preceding){
                var stored=view.model.AuthoringState?.Working?.Content.Processing;
                if((field==WorkspaceNumberField.Speed?stored?.Speed:stored?.PitchSemitones)==preceding)draft.Original=preceding;
                draft.PrecedingNumericValue=null;
                focusNumericValue=null;
            }
            try{
                // Loops only while this draft is still the one registered for the slider.
                while(ReferenceEquals(view.sliderDrafts.GetValueOrDefault(slider),draft)){
                    var current=view.model.CaptureAuthoringContext(null,null,null);
                    var working=view.model.AuthoringState?.Working?.Content;
                    var processing=working?.Processing;
                    // A fresh context stamped with the working revision; the loop stops when the
                    // workspace differs from the draft's or the stored value no longer equals
                    // Original.
                    if(current is not null&&working is not null)current=current with{WorkingRevision=working.Revision};
                    float? persisted=field==WorkspaceNumberField.Speed?processing?.Speed:processing?.PitchSemitones;
                    if(current?.Workspace!=draft.Context.Workspace||persisted!=draft.Original)break;
                    long version=draft.Version;
                    float value=draft.Value;
                    draft.SubmittedValue=value;
                    // SubmittedValue holds the in-flight value so Revert can fall back to it.
                    var result=await view.model.ExecuteAuthoringAsync(current,session=>session.SetWorkspaceNumber(current,field,value),"Set "+field);
                    if(!ReferenceEquals(view.sliderDrafts.GetValueOrDefault(slider),draft))return;
                    if(result?.Accepted!=true)break;
                    draft.Original=value;
                    draft.SubmittedValue=null;
                    draft.AcceptedRevision=result.State.Working?.Content.Revision??current!.WorkingRevision;
                    draft.AcceptedVersion=version;
                    // No change since this send: the draft stays while the displayed revision is
                    // older than the accepted one, else it is dropped. Newer unreleased changes
                    // wait for the next Submit; released ones are sent on the next pass. Example:
                    // 1.2 goes out as version 3, the user drags to version 5 without releasing, so
                    // the loop returns; releasing sets ReadyVersion 5 and a new loop sends from
                    // Original 1.2.
                    if(draft.Version==version){
                        if(view.model.Workspace?.Content?.Revision<draft.AcceptedRevision)return;
                        break;
                    }
                    if(draft.ReadyVersion<=version)return;
                }
                // Reached after a conflict, a rejection or catching up; the draft is removed only
                // if it is still this one.
                if(ReferenceEquals(view.sliderDrafts.GetValueOrDefault(slider),draft))view.sliderDrafts.Remove(slider);
            }finally{
                draft.Submitting=false;
                view.ProjectFields();
            }
        }
        /// <summary>
        /// A draft being submitted or already accepted snaps back to the in-flight or last accepted
        /// value and drops unreleased versions; any other draft is discarded.
        /// </summary>
        internal void Revert(){
            if(!view.sliderDrafts.TryGetValue(slider,out ProcessingDraft? draft))return;
            if(draft.Submitting||draft.AcceptedRevision>0){
                draft.Value=draft.SubmittedValue??draft.Original;
                draft.Version=draft.ReadyVersion;
            }else view.sliderDrafts.Remove(slider);
            view.ProjectFields();
        }
        internal void OnKeyUp(object sender,KeyEventArgs e){
            // The Key range PageUp through Down covers PageUp, PageDown, End, Home and the four
            // arrow keys.
            if(e.Key is >= Key.PageUp and <= Key.Down)Submit();
        }
        internal void OnLostKeyboardFocus(object sender,KeyboardFocusChangedEventArgs e){
            // A draft not yet submitting is discarded when the slider loses focus; one being
            // submitted is left to its loop.
            if(view.sliderDrafts.TryGetValue(slider,out ProcessingDraft? draft)&&!draft.Submitting&&view.sliderDrafts.Remove(slider))view.ProjectFields();
        }
    }
    private sealed class LifecycleHandlers {
        public ProfileWorkspaceView view=null!;
        public StudioShellViewModel model=null!;
        internal void OnLoaded(object sender,RoutedEventArgs e){
            // The listening flag keeps repeated Loaded events from subscribing to model.Changed
            // more than once.
            if(!view.listening){
                model.Changed+=view.Changed;
                view.listening=true;
            }
            view.Refresh();
        }
        /// <summary>
        /// Leaving the visual tree cancels reordering, inline rename and binding capture; invalid
        /// edit buffers are kept only when RetainWhileHidden is set.
        /// </summary>
        internal void OnUnloaded(object sender,RoutedEventArgs e){
            view.CancelReordering();
            view.CancelInlineRename(WorkspaceText.T("Rename.LeavingWorkspace"),false);
            if(!view.RetainWhileHidden)view.LoseInvalidBuffers();
            model.CancelBindingCapture();
            view.Detach();
        }
        internal void OnRootSizeChanged(object sender,SizeChangedEventArgs e)=>view.ApplyLayout(true);
        internal void OnNavigationSizeChanged(object sender,SizeChangedEventArgs e)=>view.ApplyNavigationLayout(true);
        internal void OnCoverSizeChanged(object sender,SizeChangedEventArgs e)=>view.ApplyCoverSize();
        internal void OnDetailSizeChanged(object sender,SizeChangedEventArgs e)=>view.ApplyDetailLayout();
        internal void OnConfigurationSizeChanged(object sender,SizeChangedEventArgs e)=>view.ApplyConfigurationLayout();
        internal void OnPreviewKeyDown(object sender,KeyEventArgs e){
            // Escape only acts while a binding capture is active and is then marked handled;
            // otherwise it passes through.
            if(e.Key==Key.Escape&&model.Keyboard.Capturing){
                model.CancelBindingCapture();
                view.RefreshStatus();
                e.Handled=true;
            }
        }
    }
    private sealed class OverlayOwnerLookup {
        public OverlayView overlay=null!;
        public Guid id;
        public PageLocalLocation local=null!;
        /// <summary>
        /// Returns null when there is nothing to report, while unconfirmed playback always yields
        /// text. Example: slot Intro with one uncertain id and no diagnostics gives "Intro: End
        /// unconfirmed. ".
        /// </summary>
        internal string? DescribeOwner(GameplayOwnerPresentation owner){
            // A slot not found among the overlay's ordered page-local slots is labelled with the
            // generic word Slot.
            string label=overlay.OrderedPageLocalSlots.FirstOrDefault(slot=>slot.SlotId==owner.Target.SlotId)?.Label??"Slot";
            // The latest persistent diagnostic wins over the recent failure reason.
            string? detail=owner.PersistentDiagnostics?.Latest.Detail??owner.RecentFailureEpisode?.Reason;
            if(owner.UncertainTerminalPlaybackIds.IsEmpty)return detail!=null?label+": "+detail:null;
            return label+": End unconfirmed. "+detail;
        }
        internal bool IsPage(PageDocument page)=>page.Id==id;
        internal bool IsLocalPage(PageDocument page)=>page.Id==local.PageId;
    }
    private sealed class RecordingInspection {
        public ProfileWorkspaceView view=null!;
        public WorkspaceAuthoringContext context=null!;
        public (WorkspaceAuthoringContext,EndpointIdentity,RecordingStage?,long,long,ProfilePublicationState) key;
        /// <summary>
        /// Any failure except out-of-memory becomes an unavailable result carrying the exception
        /// message.
        /// </summary>
        internal async Task RunAsync(){
            RecordingAvailability availability;
            try{availability=await view.model.InspectRecordingAsync(context);}
            catch(Exception e) when (e is not OutOfMemoryException){
                availability=new RecordingAvailability(false,"Recording availability could not be checked: "+e.Message,0d,null);
            }
            // key holds the context, recording input, stage, device observation revision,
            // presentation generation and validation state at start. A superseded observation,
            // hidden context or new generation drops the result silently; if only inputs or
            // validation changed, the enabled state is recomputed without storing this result.
            if(view.recordingObservation!=key||!view.model.IsAuthoringContextVisible(context)||view.model.PresentationGeneration!=key.Item5)return;
            if(view.model.SettingsSnapshot.RecordingInput!=key.Item2||view.model.Recording?.Stage!=key.Item3||
               view.model.RecordingDeviceObservationRevision!=key.Item4||view.model.AuthoringState?.Validation!=key.Item6){
                view.SetEnabled();
                return;
            }
            view.recordingAvailability=availability;
            view.SetEnabled();
        }
    }
    private sealed class AuthoringExecution {
        public ProfileWorkspaceView view=null!;
        public WorkspaceAuthoringContext context=null!;
        public Func<WorkspaceAuthoringContext,Func<ApplicationSession,WorkspaceAuthoringResult>> action=null!;
        public string operation=null!;
        public long generation;
        public Action<WorkspaceAuthoringResult>? completed;
        /// <summary>
        /// Null, rejected or no longer visible results end here without a refresh. With an
        /// unchanged selection generation, the callback runs only once the displayed profile has
        /// reached the result's revision; if it is behind, or nothing is displayed, it is parked in
        /// pendingSelection with that revision.
        /// </summary>
        internal async Task RunAsync(){
            var result=await view.model.ExecuteAuthoringAsync(context,action(context),operation);
            if(result is null||!result.Accepted||!view.model.IsAuthoringContextVisible(context))return;
            if(generation==view.selectionGeneration){
                var working=result.State.Working;
                if(working is not null){
                    if(view.displayed?.Revision>=working.Content.Revision){
                        completed?.Invoke(result);
                        view.RefreshAuthoringSelection();
                    }else view.pendingSelection=(working.Content.Revision,result,completed);
                }
            }
            // Runs for every accepted, visible result, also when the selection generation moved
            // on.
            view.Refresh();
        }
    }
    private sealed class InlineBindingCell {
        public ContentControl cell=null!;
        public ProfileWorkspaceView view=null!;
        /// <summary>
        /// Rebuilds the cell's content from the current BindingRow; any other data context leaves
        /// the content unchanged.
        /// </summary>
        internal void Refresh(){
            if(cell.DataContext is BindingRow row)cell.Content=view.CreateInlineBindingRow(row);
        }
        internal void OnDataContextChanged(object sender,DependencyPropertyChangedEventArgs e)=>Refresh();
    }
    private sealed class IssueMatch {
        public LocatedAuthoringIssue issue=null!;
        /// <summary>
        /// Compares only field, variant and slot of the authoring issue; a candidate with no
        /// authoring issue compares null against each.
        /// </summary>
        internal bool Matches(StudioCurrentIssue candidate)=>
            candidate.Authoring?.Field==issue.Field&&candidate.Authoring?.VariantId==issue.VariantId&&candidate.Authoring?.Slot==issue.Slot;
    }
    private sealed class VariantMatch {
        public Guid id;
        internal bool Matches(VariantDocument variant)=>variant.Id==id;
    }
    private sealed partial class BindingConflictMatch {
        public InlineBinding cell=null!;
        public LocatedAuthoringIssue issue=null!;
        public ProfileDocument profile=null!;
        public ProfileWorkspaceView view=null!;
        public WrapPanel buttons=null!;
        /// <summary>
        /// Position rows match by number and independent rows by slot Id; the other kinds match
        /// fixed action names, page navigation being the default for any other kind.
        /// </summary>
        internal bool MatchesRow(BindingAssignment assignment)=>cell.Row.Kind switch{
            WorkspaceBindingField.Position=>assignment.Position==cell.Row.Position,
            WorkspaceBindingField.IndependentSlot=>assignment.SlotId==cell.Row.SlotId,
            WorkspaceBindingField.TacticalHold=>assignment.Action=="Tactical hold key",
            WorkspaceBindingField.TacticalNavigation=>assignment.Action=="Tactical next Page key",
            WorkspaceBindingField.HideOverlay=>assignment.Action=="Hide Overlay",
            _=>assignment.Action=="Page navigation"};
        internal bool IsRowConflict(LocatedAuthoringIssue candidate)=>MatchesBinding(candidate,cell.Row)&&candidate.BindingConflict is not null;
        /// <summary>
        /// Returns the side of the conflict that does not belong to this row, or null when neither
        /// side does.
        /// </summary>
        internal BindingAssignment? OtherAssignment(BindingConflict conflict){
            if(MatchesRow(conflict.Assignment))return conflict.Other;
            return MatchesRow(conflict.Other)?conflict.Assignment:null;
        }
        /// <summary>
        /// False for a null assignment; otherwise compares its binding with the one the issue
        /// attempted.
        /// </summary>
        internal bool IsAttemptedBinding(BindingAssignment? assignment)=>assignment is not null&&assignment.Binding==issue.AttemptedBinding;
        internal object OwnerDisplay(BindingAssignment assignment)=>StudioCurrentIssueProjection.BindingOwnerDisplay(profile,assignment);
    }
}
