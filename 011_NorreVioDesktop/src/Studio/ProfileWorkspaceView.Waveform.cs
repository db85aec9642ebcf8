/*
 * Keeps the variant inspector in step with the selection: the detail context, the duration texts,
 * the waveform load and projection, and the transport row under the waveform.
 * RefreshVariantContext builds a record of what identifies the current detail; when it changes,
 * preview and status texts are reset. RefreshWaveform keys each load by slot, variant, asset and
 * evidence revision and cancels the previous load. ProjectWaveform pushes the loaded data and
 * stored trim into the control unless a trim submission is pending. ShowTrimRange then builds the
 * summary from that state and the plays-as values found by RefreshVariantContext.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView: IDisposable
{ 
    private void RefreshVariantContext()
    {
        var currentDetail = displayed is null ? null : new VariantDetailContext(displayed.Id, displayed.Revision, slotTarget, variantId,
            SelectedVariant?.Asset, displayed.Processing, selectionGeneration,
            variantId is {} id ? model.Projection?.Health.GetValueOrDefault((displayed.Id, id))?.EvidenceRevision : null,
           model.SettingsSnapshot.MasterGain, model.SettingsSnapshot.LocalOutput);
        if(currentDetail != detailContext)
        {
            var previousProfile = detailContext?.Profile;
            // A preparing or playing preview is stopped only when it belongs to the previous
            // profile and the profile itself changed.
            if(previousProfile is { } profile && currentDetail?.Profile != profile && model.Preview is { Stage: PreviewStage.Preparing or PreviewStage.Playing } preview && preview.Request.ProfileId == profile)
                LastAction = model.StopPreviewAsync();
            detailContext = currentDetail;
            requestedPreviewContext = null;
            // Records the running preview's id, so CurrentDetailPreview will not treat a preview
            // started before the change as belonging to the new context.
            previousPreviewOperation = model.Preview?.Request.Id;
            previewStatus.Text = "";
            recordingStatus.Text = "";
            variantOperationTechnical.Text = "";
        }
        var variant=SelectedVariant;
        if(currentDetail is null||variant is null)
        {
            variantPlaysAsPending=null;
            variantPlaysAsSeconds=null;
            variantDuration.Text="";
            AutomationProperties.SetName(variantDuration,"");
            return;
        }
        // Health recorded for another asset is discarded.
        var health = model.Projection?.Health.GetValueOrDefault((currentDetail.Profile, variant.Id));
        if(health?.Asset != variant.Asset) health = null;
        var audioValidation=model.AuthoringState?.Validation?.AudioValidation;
        // A row counts only if it matches the profile, revision, variant, asset, slot and location
        // of the current detail.
        var variantValidation=audioValidation is not null&&audioValidation.ProfileId==currentDetail.Profile&&audioValidation.ProfileRevision==currentDetail.Revision
            ? audioValidation.Variants.FirstOrDefault(row=>row.VariantId==variant.Id&&row.Asset==variant.Asset&&row.SlotId==slotTarget?.SlotId&&row.Location==slotTarget?.Location)
            : null;
        // When health exists, a row with different SourceHealth is dropped, so both durations come
        // from the same evidence.
        if(health is not null&&variantValidation?.SourceHealth!=health)variantValidation=null;
        var original=health?.OriginalDuration??variantValidation?.SourceHealth?.OriginalDuration;
        var originalText=original is null?WorkspaceText.T("Duration.Unavailable")
            : WorkspaceText.T("Duration.Seconds",(double)original.Frames/original.SampleRate);
        // Output frames are read at 48000 Hz. Without them, the text says Calculating only when
        // profile validation was accepted, and Unavailable otherwise.
        var playsAsText=variantValidation?.OutputFrames is {} frames ? WorkspaceText.T("Duration.Seconds",frames/48000d)
            : WorkspaceText.T((model.AuthoringState?.Validation?.Validation==ProfileValidationStatus.Accepted)
            ? "Duration.Calculating":"Duration.Unavailable");
        // Exactly one of these two fields is non-null here; ShowTrimRange shows whichever is set.
        variantPlaysAsSeconds=variantValidation?.OutputFrames is {} durationFrames?durationFrames/48000d:null;
        variantPlaysAsPending=variantPlaysAsSeconds is null?playsAsText:null;
        var durationText=WorkspaceText.T("Duration.Summary",originalText,playsAsText);
        variantDuration.BindValue(TextBlock.TextProperty,durationText);
        variantDuration.BindValue(AutomationProperties.NameProperty,durationText);
    }

    /// <summary>
    /// Returns the live preview only if it was requested for the current detail context, is not the
    /// preview recorded at the last context change, and its profile, revision, slot, variant,
    /// asset, gain, output and processing all match.
    /// </summary>
    private PreviewState? CurrentDetailPreview()
    {
        if(requestedPreviewContext is not {} requestedContext||requestedContext!=detailContext
           || model.Preview is not {} preview||preview.Request.Id==previousPreviewOperation)
            return null;
        var request=preview.Request;
        return request.ProfileId==requestedContext.Profile&&request.ProfileRevision==requestedContext.Revision
            &&request.SlotId==requestedContext.Slot?.SlotId&&request.Location==requestedContext.Slot?.Location
            &&request.Variant.Id==requestedContext.Variant&&request.Variant.Asset==requestedContext.Asset
            &&request.MasterGain==requestedContext.MasterGain&&request.Output==requestedContext.Output
            &&request.Processing.PitchSemitones==requestedContext.Processing.PitchSemitones
            &&request.Processing.Speed==requestedContext.Processing.Speed
            ? preview : null;
    }

    public Task? LastWaveformLoad { get; private set; }

    private void InitializeWaveform()
    {
        variantDuration.Visibility=Visibility.Collapsed;
        waveformGroup=new StackPanel{Margin=new Thickness(0,0,0,4)};
        InspectorFields.Children.Insert(0,waveformGroup);
        // LeftToRight keeps the time axis from being mirrored under a right-to-left culture.
        waveform=new VariantWaveform{FlowDirection=FlowDirection.LeftToRight};
        waveformGroup.Children.Add(waveform);
        // Gesture order: RangeStarted captures a draft, RangeChanged updates the summary, and
        // RangeCommitted submits or discards. Cancelling drops the draft and redraws the summary.
        waveform.RangeChanged += ShowTrimRange;
        waveform.RangeCommitted += CommitTrim;
        waveform.RangeStarted += BeginTrimDraft;
        waveform.RangeCancelled += () => { trimDraft = null; ShowTrimRange(); };
        waveformTransportLines=new StackPanel {Margin=new Thickness(0,8,0,0)};
        waveformGroup.Children.Add(waveformTransportLines);
        waveformTransport=new Grid();
        waveformTransportLines.Children.Add(waveformTransport);
        // The columns hold the preview button, the star-sized position text, the summary and the
        // reset button.
        foreach(var width in (GridLength[])[GridLength.Auto,new(1,GridUnitType.Star),GridLength.Auto,GridLength.Auto])
            waveformTransport.ColumnDefinitions.Add(new ColumnDefinition{Width=width});
        // Moves the existing PreviewVariant button out of its panel; it has to be detached before
        // it joins the transport grid.
        var action=actions["PreviewVariant"];
        ((Panel)action.Parent).Children.Remove(action);
        waveformTransport.Children.Add(action);
        action.MinWidth=132;
        action.Margin=new Thickness(0,0,10,0);
        action.VerticalAlignment=VerticalAlignment.Center;
        action.HorizontalAlignment=HorizontalAlignment.Left;
        if(action.Content is TextBlock previewLabel)
        {
            action.Content=null;
            previewLabel.TextWrapping = TextWrapping.NoWrap;
            var content=new Grid();
            // Hidden labels still take layout space. Stacking both captions under the visible one
            // sizes the button for the longer caption, so it does not change width when preview
            // starts or stops.
            foreach(var key in (string[])["Action.Preview","Action.StopPreview"])
            {
                var label=new TextBlock { Visibility = Visibility.Hidden };
                label.BindValue(TextBlock.TextProperty,WorkspaceText.T(key));
                content.Children.Add(label);
            }
            content.Children.Add(previewLabel);
            action.Content=content;
            previewLabelText=previewLabel;
        }
        previewPosition =Text(waveformTransport,"WaveformPreviewPosition");
        previewPosition.TextTrimming = TextTrimming.CharacterEllipsis;
        previewPosition.TextWrapping = TextWrapping.NoWrap;
        previewPosition.VerticalAlignment = VerticalAlignment.Center;
        previewPosition.SetResourceReference(TextBlock.ForegroundProperty,"Studio.Secondary");
        previewPosition.SetResourceReference(Control.FontSizeProperty,"Studio.SmallSize");
        // The tooltip mirrors the text, so trimmed text can still be read in full.
        previewPosition.SetBinding(ToolTipProperty,new System.Windows.Data.Binding(nameof(TextBlock.Text)) { Source = previewPosition });
        Grid.SetColumn (previewPosition,1);
        waveformSummary=Text(waveformTransport,"WaveformSummary");
        waveformSummary.TextTrimming = TextTrimming.CharacterEllipsis;
        waveformSummary.VerticalAlignment = VerticalAlignment.Center;
        waveformSummary.Margin = new(10, 0, 8, 0);
        waveformSummary.HorizontalAlignment = HorizontalAlignment.Right;
        waveformSummary.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(TextBlock.Text)) { Source = waveformSummary });
        resetTrim=Identify(new Button{Content=ResetTrimGlyph(),Width=32,Height=32,MinHeight=32,Padding=new Thickness(0),VerticalAlignment=VerticalAlignment.Center},"ResetVariantTrim",WorkspaceText.T("Waveform.ResetTrim"));
        resetTrim.SetResourceReference(FrameworkElement.StyleProperty,"Studio.CompactButton");
        resetTrim.BindValue(ToolTipProperty,WorkspaceText.T("Waveform.ResetTrim"));
        ToolTipService.SetShowOnDisabled(resetTrim,true);
        // Reset sends a null trim and no captured context, so SubmitTrim resolves the current
        // context.
        resetTrim.Click += (_, _) => SubmitTrim(null, null);
        waveformTransport.Children.Add(resetTrim);
        Grid.SetColumn (resetTrim,3);
        waveformTransportLines.SizeChanged+=(_,_)=>ArrangeTransport();
        ArrangeTransport();
        trimFeedback=Text(waveformGroup,"VariantTrimFeedback");
        trimFeedback.TextWrapping=TextWrapping.Wrap;
        trimFeedback.SetResourceReference(Control.FontSizeProperty,"Studio.SmallSize");
        // Each status line gets a style based on its existing style, with a trigger that collapses
        // it when its text is empty, so blank lines take no space.
        foreach(var text in (TextBlock[])[trimFeedback,previewStatus,recordingStatus]){
            var style=new Style(typeof(TextBlock), text.Style);
            var hide=new Trigger { Property = TextBlock.TextProperty,Value="" };
            hide.Setters.Add(new Setter(VisibilityProperty,Visibility.Collapsed));
            style.Triggers.Add(hide);
            text.Style=style;
        }
        AutomationProperties.SetLiveSetting(trimFeedback,AutomationLiveSetting.Polite);
        // An 80 ms background timer moves the playhead; it starts when the view is loaded.
        waveformPulse = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(80) };
        waveformPulse.Tick += (_, _) => RefreshWaveformProgress();
        Loaded += (_, _) => waveformPulse.Start();
    }

    // The geometry is visual chrome; the button retains the
    // localized tooltip and AutomationProperties.Name as its semantic label.
    private FrameworkElement ResetTrimGlyph()
    {
        var glyph = new Path
        {
            Data = Geometry.Parse("M3.2,8.2 A4.9,4.9 0 1 0 4.7,4.6 M3,2.6 L3,5.2 L5.6,5.2"),
            Width = 16, Height = 16, Stretch = Stretch.None, StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The stroke follows the enclosing button's Foreground, so the glyph changes color along
        // with the button's text.
        glyph.SetBinding(Shape.StrokeProperty,new System.Windows.Data.Binding(nameof(Control.Foreground))
            {RelativeSource=new(RelativeSourceMode.FindAncestor,typeof(Button),1)});
        return glyph;
    }

    // The preview action's label is measured with its full label intact. Narrow
    // layouts move the summary below the transport row; wider ones put it beside trim.
    private void ArrangeTransport()
    {
        // A width of 0, before the first layout pass, counts as not stacked. Only widths between 0
        // and 560 stack the summary under the transport row.
        bool stacked = waveformTransportLines.ActualWidth is > 0 and < 560;
        var target = stacked ? (Panel)waveformTransportLines : waveformTransport;
        if (!ReferenceEquals(waveformSummary.Parent,target))
        {
            ((Panel)waveformSummary.Parent).Children.Remove(waveformSummary);
            target.Children.Add(waveformSummary);
        }
        Grid.SetColumn(waveformSummary,stacked ? 0 : 2);
        // Example: a 700-wide row with a 150-wide preview button and a 32-wide reset button leaves
        // the summary 700 − 302 = 398, and never less than 80.
        double previewWidth = (previewLabelText is null
            ? 0 : actions["PreviewVariant"].DesiredSize.Width)
            + resetTrim.DesiredSize.Width + 120;
        waveformSummary.MaxWidth= stacked ? double.PositiveInfinity
            : Math.Max(80, waveformTransportLines.ActualWidth - previewWidth);
        waveformSummary.Margin = stacked ? new(0,6,0,0) : new(10,0,8,0);
        waveformSummary.HorizontalAlignment = stacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        waveformSummary.TextWrapping = stacked ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    private void RefreshWaveform()
    {
        if(waveform is null) return;
        (SlotTarget Slot, Guid Variant, AssetReference Asset, long? Revision)? request = slotTarget is {} slot && SelectedVariant is {} variant
            ? (slot,variant.Id,variant.Asset,model.Projection?.Health.GetValueOrDefault((slot.ProfileId, variant.Id))?.EvidenceRevision) : null;
        // Including the evidence revision means new health evidence for the same asset triggers a
        // reload.
        if(request != waveformKey)
        {
            // On a key change, any draft or gesture in progress is dropped, and the old load is
            // cancelled and disposed before a new token is made. Previous data is cleared so stale
            // peaks never show for another variant.
            trimDraft=null;
            waveform.CancelGesture();
            waveformCancellation?.Cancel();
            waveformCancellation?.Dispose();
            waveformCancellation=new();
            waveformKey=request;
            waveformFailedKey=null;
            waveformData=null;
            waveform.Project(null,null,false);
            trimFeedback.Text="";
            // A load starts only when a variant is selected; the task is exposed through
            // LastWaveformLoad.
            if(request is {} loadRequest)LastWaveformLoad=LoadWaveform(loadRequest, waveformCancellation.Token);
        }
        ProjectWaveform();
    }

    private void ProjectWaveform()
    {
        // A draft whose context, asset or selection generation no longer matches is cancelled, and
        // feedback explains why.
        if(trimDraft is {} draft && (draft.Context != ContextFor(Target()) || draft.Asset != SelectedVariant?.Asset || draft.Selection != selectionGeneration))
        {
            trimDraft = null;
            waveform.CancelGesture();
            trimFeedback.BindValue(TextBlock.TextProperty,WorkspaceText.T("Waveform.TrimContextChanged"));
        }
        bool editable=model.Workspace?.IsReadOnly==false&&waveformData?.Decodable==true&&!trimSubmitting;
        // While a submission is pending, the control keeps the user's range rather than the stored
        // trim.
        if(!trimSubmitting) waveform.Project(waveformData,SelectedVariant?.Settings.Trim,editable);
        // Reset is enabled only for an editable workspace with a stored trim and no pending
        // submission.
        resetTrim.IsEnabled = model.Workspace?.IsReadOnly==false&&!trimSubmitting&&SelectedVariant?.Settings.Trim is not null;
        ShowTrimRange();
        RefreshWaveformProgress();
    }

    private void ShowTrimRange()
    {
        if(waveformSummary is null)return;
        object summary;
        if(waveformData?.Decodable==true){
            double sourceDuration=waveformData.Original.Frames/(double)waveformData.Original.SampleRate;
            // The range frames are divided by 48000, while the source duration uses the source's
            // own sample rate.
            double trimmedDuration=(waveform.EndFrame-waveform.StartFrame)/48000d;
            summary=waveform.StartFrame==0&&waveform.EndFrame==waveform.TotalFrames
                ? WorkspaceText.T("Waveform.SummaryFull",sourceDuration)
                : WorkspaceText.T("Waveform.SummaryTrimmed",trimmedDuration,sourceDuration);
            // Plays-as text is added only when no drag is in progress, so while dragging the
            // summary shows just the range.
            if(trimDraft is null && variantPlaysAsSeconds is {} durationSeconds)
                summary=WorkspaceText.T("Waveform.PlaysAs",summary,durationSeconds);
            else if(trimDraft is null && variantPlaysAsPending is {} pending)
                summary=WorkspaceText.T("Waveform.PlaysAsPending",summary,pending);
        }
        else if(waveformKey is not null)
        {
            // Once a load is keyed, a missing error means it is still loading; an error is shown
            // through WaveformPresentation.
            if(waveformData?.Error is null) summary = WorkspaceText.T("Waveform.Loading");
            else summary=new PresentationTextDisplay(WaveformPresentation.For(waveformData));
        }
        else summary=WorkspaceText.T("Waveform.ChooseVariant");
        waveformSummary.BindValue(TextBlock.TextProperty,summary);
    }
}
