/*
 * Handles trim editing on the waveform, the preview playhead, and switching between the stacked
 * layout and a wide layout with a variant table. A trim gesture records the authoring context,
 * asset and selection generation in trimDraft. CommitTrim submits the range only if those still
 * match; otherwise ProjectWaveform puts the stored trim back. The wide layout moves the waveform
 * into a strip, shows the binding tabs, keeps the slot configuration open and sizes five variant
 * columns. The header cells bind to the same widths as the row cells. Cell text and brushes come
 * from VariantFacts, which pairs projected asset health with a matching validation row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{

    /// <summary>
    /// Starts a draft only when none exists, no submission is in flight, and both an authoring
    /// context and a selected variant are available. Without a draft, a later CommitTrim just
    /// re-projects the waveform.
    /// </summary>
    private void BeginTrimDraft()
    {
        if (trimDraft is null && !trimSubmitting
            && ContextFor(Target(false)) is { } context && SelectedVariant is { } variant)
            trimDraft = (context, variant.Asset, selectionGeneration);
    }

    private void CommitTrim()
    {
        var draft = trimDraft;
        // The draft is cleared before the check, so every commit uses it up, whether or not it
        // gets submitted.
        trimDraft = null;
        // If the user changed the selection or the asset during the drag, the range is dropped and
        // ProjectWaveform shows the stored trim again instead of submitting against a different
        // variant.
        if (draft is not null && draft.Value.Selection == selectionGeneration
            && draft.Value.Asset == SelectedVariant?.Asset)
            SubmitTrim(waveform!.Trim, draft.Value.Context);
        else
            ProjectWaveform();
    }

    /// <summary>
    /// A null trim means reset, as the reset button sends. capturedContext lets a commit use the
    /// context from when the gesture started rather than the current one.
    /// </summary>
    private void SubmitTrim(NorreVio.Core.Domain.VariantTrim? trim, NorreVio.Core.Application.WorkspaceAuthoringContext? capturedContext = null)
    {
        // Returns while another submission is pending, when a non-null range has no decodable
        // waveform behind it, or when no context can be resolved.
        if (trimSubmitting || (trim is not null && waveformData?.Decodable != true)
            || (capturedContext ?? ContextFor(Target(false))) is not { } context)
            return;
        trimDraft = null;
        // An unchanged trim skips the authoring call; the draft has already been cleared above.
        if (SelectedVariant?.Settings.Trim == trim)
            return;
        var key = waveformKey;
        // trimSubmitting is set before ProjectWaveform runs. So ProjectWaveform leaves the user's
        // range on screen, and disables editing and the reset button, while the feedback line
        // shows the checking text.
        trimSubmitting = true;
        Loc.BindValue(trimFeedback!, TextBlock.TextProperty, WorkspaceText.T("Waveform.CheckingTrim"));
        ProjectWaveform();
        LastAction = model.ExecuteAuthoringAsync(context, session => session.SetWorkspaceTrimAsync(context, trim), "Trim");
    }

    /// <summary>
    /// Runs on every 80 ms tick of waveformPulse and at the end of ProjectWaveform.
    /// </summary>
    private void RefreshWaveformProgress()
    {
        if (waveform is null)
            return;
        RefreshSourceRecheck();
        // Only a preview that CurrentDetailPreview ties to the current detail, is in the Playing
        // stage and has a preparation moves the playhead.
        if (CurrentDetailPreview() is { Stage: NorreVio.Core.Contracts.PreviewStage.Playing, Preparation: { } prepared } preview)
        {
            // When a new preview id appears, the stopwatch restarts, so elapsed time counts from
            // the first tick that saw it playing.
            if (waveformPreview != preview.Request.Id)
            {
                waveformPreview = preview.Request.Id;
                waveformPreviewStart = System.Diagnostics.Stopwatch.GetTimestamp();
            }
            // Elapsed time is capped at the prepared length, so the playhead stops at the end
            // instead of running past it.
            var elapsed = Math.Min(System.Diagnostics.Stopwatch.GetElapsedTime(waveformPreviewStart).TotalSeconds, prepared.Frames / (double)prepared.SampleRate);
            var localDuration = prepared.Frames / (double)prepared.SampleRate;
            // Maps local playback time onto source frames. A trimmed variant spans only its trim
            // range. Example: 96000 prepared frames at 48000 Hz last 2 s; with a trim starting at
            // frame 48000 and 96000 frames long, 1 s in gives 48000 + 0.5 × 96000 = 96000.
            var scopeStart = preview.Request.UseOriginal ? 0 : preview.Request.Variant.Settings.Trim?.StartFrame ?? 0;
            var scopeDuration = preview.Request.UseOriginal ? waveform.TotalFrames : preview.Request.Variant.Settings.Trim?.Frames ?? waveform.TotalFrames;
            waveform.SetProgress(scopeStart + (localDuration > 0 ? elapsed / localDuration * scopeDuration : 0));
            Loc.BindValue(previewPosition!, TextBlock.TextProperty, WorkspaceText.T("Waveform.PreviewPosition", elapsed, localDuration));
            return;
        }
        // With no matching playback, the playhead is hidden and the preview id is forgotten, so
        // the next playback restarts timing.
        waveform.SetProgress(null);
        waveformPreview = null;
        Loc.BindValue(previewPosition!, TextBlock.TextProperty, WorkspaceText.T(previewBlockedByGameplay ? "Waveform.PreviewGameplay" : "Waveform.LocalListening"));
    }

    /// <summary>
    /// Stops the timer and cancels any waveform load. Clearing waveformKey means the next
    /// RefreshWaveform with a selected variant counts as a change and starts a new load.
    /// </summary>
    private void StopWaveformInspection()
    {
        waveformPulse?.Stop();
        waveformCancellation?.Cancel();
        waveformCancellation?.Dispose();
        waveformCancellation = null;
        waveformKey = null;
    }

    internal bool IsWideLayout => wideLayout;
    internal int SelectedBindingTab => bindingTab;

    /// <summary>
    /// Both thresholds scale with textScale, and compact always forces the stacked layout.
    /// </summary>
    private bool WideLayoutFits(bool compact) => !compact && ActualWidth >= WideMinimumWidth * textScale && ActualHeight >= WideMinimumHeight * textScale;

    private void InitializeWideLayout()
    {
        variantTableHeader = new DockPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 2), LastChildFill = true };
        AutomationProperties.SetAutomationId(variantTableHeader, "VariantTableHeader");
        // The column headers sit in a right-docked panel, just as the row cells built in
        // VariantTableCells dock right, so the two line up.
        var count = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(count, Dock.Right);
        variantTableHeader.Children.Add(count);
        string[] columns = ["Table.Duration", "Table.PlaysAs", "Table.Trim", "Table.Gain", "Table.Health"];
        for (var i = 0; i < columns.Length; i++)
        {
            var label = HeaderCell(columns[i]);
            variantHeaderCells[i] = label;
            // Binds to variantTable.W0 to W4, the same width properties each row cell binds to, so
            // header and cells resize together.
            label.SetBinding(WidthProperty, new Binding("W" + i) { Source = variantTable });
            count.Children.Add(label);
        }
        // The name header is added last, so LastChildFill gives it whatever width the right-docked
        // columns leave.
        variantHeaderName = HeaderCell("Table.Variant");
        variantHeaderName.Padding = new Thickness(0);
        variantTableHeader.Children.Add(variantHeaderName);
        VariantActions.Children.Add(variantTableHeader);
        // A change in viewport or extent height, or in viewport width, can move the rows'
        // horizontal offset, for example when the scroll bar appears. Alignment is queued only in
        // the wide layout.
        Variants.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) => { if (wideLayout && (e.ViewportHeightChange != 0 || e.ExtentHeightChange != 0 || e.ViewportWidthChange != 0)) QueueVariantTableAlignment(); }));
        Variants.SizeChanged += (_, _) => { if (wideLayout) ApplyVariantTableColumns(); };
        // Registered with handledEventsToo, so clicks that a ListBoxItem has already handled still
        // switch the wide layout to the position tab.
        Pages.AddHandler(UIElement.MouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler((_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(Pages, source) is ListBoxItem)
                ShowBindingTabFor(NorreVio.Core.Application.WorkspaceBindingField.Position);
        }), true);
        TextBlock HeaderCell(string key)
        {
            var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Padding = new Thickness(10, 0, 0, 0) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
            label.SetResourceReference(Control.FontSizeProperty, "Studio.SmallSize");
            Loc.BindValue(label, TextBlock.TextProperty, WorkspaceText.T(key));
            return label;
        }
    }

    /// <summary>
    /// The early return matters. Running the wide branch twice would overwrite the saved expander
    /// state with the forced true value.
    /// </summary>
    private void SetWideLayout(bool wide)
    {
        if (wide == wideLayout)
            return;
        wideLayout = wide;
        Grid.SetRowSpan(ContentWorkspace, wide ? 3 : 1);
        Grid.SetColumn(BottomConfigurationScroll, wide ? 2 : 0);
        Grid.SetRowSpan(ProfileConfiguration, wide ? 1 : 3);
        BindingTabs.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        // In the wide layout, the first child of each heading is collapsed while the tab strip is
        // visible, and shown again in the stacked layout.
        foreach (var heading in new[] { PositionBindingsHeading, IndependentBindingsHeading })
            if (heading.Children.Count > 0)
                heading.Children[0].Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        foreach (var panel in new[] { PositionBindingsPanel, BindingCompanion })
            panel.BorderThickness = new Thickness(wide ? 0 : 1);
        if (wide)
        {
            slotConfigurationExpanded = SlotConfiguration.IsExpanded;
            // Swaps the expander's template for a bare ContentPresenter, built once and cached in
            // fixedSlotConfiguration. This hides the header and always shows the content.
            SlotConfiguration.Template = fixedSlotConfiguration ??= new ControlTemplate(typeof(Expander)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
            SlotConfiguration.IsExpanded = true;
        }
        else
        {
            // ClearValue restores the styled template, and the expansion state saved on entering
            // the wide layout comes back.
            SlotConfiguration.ClearValue(TemplateProperty);
            SlotConfiguration.IsExpanded = slotConfigurationExpanded;
        }
        variantTable.CellsVisibility = wide ? Visibility.Visible : Visibility.Collapsed;
        MoveWaveform(wide);
        RefreshVariantTable();
    }

    /// <summary>
    /// A WPF element can have only one logical parent, so the waveform is removed from one host
    /// before it is attached to the other.
    /// </summary>
    private void MoveWaveform(bool strip)
    {
        if (waveform is null || waveformGroup is null)
            return;
        // Read before moving, because detaching the element loses keyboard focus; focus is
        // restored at the end.
        var retainedFocus = waveform.IsKeyboardFocusWithin;
        if (strip && waveform.Parent == waveformGroup)
        {
            waveformGroup.Children.Remove(waveform);
            WaveformStripHost.Child = waveform;
        }
        else if (!strip && waveform.Parent == WaveformStripHost)
        {
            WaveformStripHost.Child = null;
            waveformGroup.Children.Insert(0, waveform);
        }
        // In strip mode the first inspector column takes 1.6 stars and the second gets a minimum
        // width of 420 × textScale. Otherwise the first column collapses to zero.
        InspectorLayout.ColumnDefinitions[0].Width = strip ? new GridLength(1.6, GridUnitType.Star) : new GridLength(0);
        InspectorLayout.ColumnDefinitions[1].MinWidth = strip ? 420 * textScale : 0;
        if (retainedFocus)
            waveform.Focus();
    }

    private void BindingTabChecked(object sender, RoutedEventArgs e)
    {
        // Index 1 is the independent-slots tab; any other sender maps to 0.
        var tab = IndependentSlotsTab is not null && sender == IndependentSlotsTab ? 1 : 0;
        // Before load, or when the tab did not change, the index is only recorded and no other
        // side effects run.
        if (tab == bindingTab || !IsLoaded)
        {
            bindingTab = tab;
            return;
        }
        bindingTab = tab;
        BindingFeedback.IsOpen = false;
        // An active keyboard binding capture is cancelled on a tab switch, and status is refreshed
        // to match.
        if (model.Keyboard.Capturing)
        {
            model.CancelBindingCapture();
            RefreshStatus();
        }
        ApplyConfigurationLayout();
    }

    private void ShowBindingTabFor(NorreVio.Core.Application.WorkspaceBindingField kind)
    {
        // Acts only in the wide layout, and only for position or independent-slot fields.
        if (!wideLayout || kind is not (NorreVio.Core.Application.WorkspaceBindingField.Position or NorreVio.Core.Application.WorkspaceBindingField.IndependentSlot))
            return;
        var target = kind == NorreVio.Core.Application.WorkspaceBindingField.IndependentSlot ? IndependentSlotsTab : PagePositionsTab;
        if (target.IsChecked != true)
        {
            target.IsChecked = true;
            // Runs a layout pass right away, so the newly checked tab is measured and arranged
            // before control returns.
            UpdateLayout();
        }
    }
    /// <summary>
    /// Header height is at least 30 × textScale. The waveform height falls back to 180 when no
    /// waveform exists. The pane padding and borders are added on top.
    /// </summary>
    private double WideStripHeight() => Math.Max(InspectorHeader.DesiredSize.Height, 30 * textScale) + InspectorHeader.Margin.Bottom
        + (waveform?.Height ?? 180) + InspectorPane.Padding.Top + InspectorPane.Padding.Bottom + InspectorPane.BorderThickness.Top + InspectorPane.BorderThickness.Bottom;
    private void RefreshBindingTabCount()
    {
        // With no displayed profile the count is 0. It is formatted in the current localization
        // culture, and the accessible name includes it.
        var count = displayed?.IndependentSlots.Length ?? 0;
        IndependentTabCount.Text = count.ToString(NorreVio.Localization.LocalizationService.Current.Culture);
        Loc.BindValue(IndependentSlotsTab, AutomationProperties.NameProperty, WorkspaceText.T("Tabs.IndependentAccessible", count));
    }

    private void ApplyWideBottomHeight()
    {
        // Each control row is 30 × textScale + 12; at a scale of 1 that is 42, and two rows are
        // counted.
        var controlRow = 30 * textScale + 12;
        var active = bindingTab == 1 ? IndependentBindingsHeading : PositionBindingsHeading;
        var headings = ((Grid)BindingSection.Child).Children[0].DesiredSize.Height + BindingSection.Padding.Top + BindingSection.Padding.Bottom + 2
                       + active.DesiredSize.Height + 14 + 2 * controlRow + 4;
        // The bottom row gets its natural height but no more than the body height left after the
        // headings. That cap never drops below 48 × textScale, and the final height is never
        // negative.
        var available = Math.Max(48 * textScale, WorkspaceBody.ActualHeight - 10 - headings);
        var preferred = BottomNaturalHeight();
        WorkspaceBody.RowDefinitions[2].Height = new GridLength(Math.Max(0, Math.Min(preferred, available)));
        BottomConfigurationScroll.MaxHeight = double.PositiveInfinity;
        BottomConfiguration.RowDefinitions[0].Height = GridLength.Auto;
        BottomConfiguration.MinHeight = 0;
    }

    /// <summary>
    /// Example: width 1000, a 17-pixel scroll bar and a scale of 1 give reserved 77. The name share
    /// is clamp(923 × 0.3, 200, 440) = 276.9 and content is 646.1. The Trim column gets floor(646.1
    /// × 1.3 / 5.6) = 149.
    /// </summary>
    private void ApplyVariantTableColumns()
    {
        if (!wideLayout)
            return;
        var width = Variants.ActualWidth;
        if (width <= 0)
            return;
        const double minName = 200, maxName = 440;
        var reserved = (60 + SystemParameters.VerticalScrollBarWidth) * Math.Max(1, textScale);
        // This width is not assigned to any column; it only decides how much is left for the five
        // data columns. The name header fills the remaining space.
        var variant = Math.Clamp((width - reserved) * 0.3, minName * textScale, maxName * textScale);
        var content = Math.Max(0, width - reserved - variant);
        double[] weights = [1, 1, 1.3, 1.2, 1.1];
        var total = weights.Sum();
        for (var i = 0; i < weights.Length; i++)
            variantTable.SetWidth(i, Math.Max(CoverMinimumHeight * textScale, Math.Floor(content * weights[i] / total)));
        QueueVariantTableAlignment();
    }

    private void QueueVariantTableAlignment()
    {
        // Merges repeated requests: while one alignment is still pending, or the dispatcher is
        // shutting down, nothing new is queued.
        if (variantTableAlignment?.Status == DispatcherOperationStatus.Pending || Dispatcher.HasShutdownStarted)
            return;
        // Loaded priority runs the alignment after the pending layout pass, so TranslatePoint sees
        // the arranged positions.
        variantTableAlignment = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The name header is indented by the X position of Variants' origin within
            // VariantCellsElement, plus 22, when the VariantCellText element is visible; otherwise
            // it gets no indent.
            var textOffset = Variants.FindName("VariantCellText") is FrameworkElement { Visibility: Visibility.Visible }
                ? Variants.TranslatePoint(default, VariantCellsElement).X + 22
                : 0;
            variantHeaderName.Padding = new Thickness(textOffset, 0, 0, 0);
            for (var i = 0; i < variantHeaderCells.Length; i++)
                variantHeaderCells[i].Padding = new Thickness(10, 0, 0, 0);
        });
    }

    private void RefreshVariantTable()
    {
        // Drops validationRows and bumps Revision, an input of every cell MultiBinding, so each
        // cell converter runs again.
        validationRows = null;
        variantTable.Revision++;
        // The header shows only in the wide layout when the selected slot has at least one
        // variant.
        variantTableHeader.Visibility = wideLayout && SelectedSlot?.Variants.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (wideLayout)
            ApplyVariantTableColumns();
    }

    private FrameworkElementFactory VariantTableCells()
    {
        // Besides the item, each cell binds to the table Revision and the localization Revision. A
        // bump to either one re-evaluates the converter, for example after a language change.
        MultiBinding CellBinding(VariantColumn column, VariantCellMode mode) => new()
        {
            Converter = new VariantCellConverter(this, column, mode),
            Bindings = { new Binding(), new Binding(nameof(VariantTableColumns.Revision)) { Source = variantTable }, new Binding(nameof(NorreVio.Localization.LocalizationService.Revision)) { Source = NorreVio.Localization.LocalizationService.Current } }
        };
        var cells = new FrameworkElementFactory(typeof(StackPanel));
        cells.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        cells.SetValue(DockPanel.DockProperty, Dock.Right);
        cells.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        cells.SetValue(FrameworkElement.TagProperty, VariantCellsTag);
        cells.SetValue(AutomationProperties.AutomationIdProperty, "VariantTableCells");
        // Bound to CellsVisibility, which SetWideLayout toggles, so the cells exist in both
        // layouts but show only in the wide one.
        cells.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(VariantTableColumns.CellsVisibility)) { Source = variantTable });
        for (var index = 0; index < 5; index++)
        {
            var column = (VariantColumn)index;
            var cell = new FrameworkElementFactory(typeof(TextBlock));
            cell.SetBinding(WidthProperty, new Binding($"W{index}") { Source = variantTable });
            cell.SetValue(AutomationProperties.AutomationIdProperty, "VariantCell." + column);
            cell.SetBinding(TextBlock.TextProperty, CellBinding(column, VariantCellMode.Text));
            // Only the Health column gets a computed brush and accessible name; the other columns
            // use the Studio.Text resource.
            if (column == VariantColumn.Health)
            {
                cell.SetBinding(TextBlock.ForegroundProperty, CellBinding(column, VariantCellMode.Brush));
                cell.SetBinding(AutomationProperties.NameProperty, CellBinding(column, VariantCellMode.Accessible));
            }
            else
                cell.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Text");
            cell.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            cell.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            cell.SetValue(TextBlock.PaddingProperty, new Thickness(10, 0, 0, 0));
            cells.AppendChild(cell);
        }
        return cells;
    }

    /// <summary>
    /// Health recorded for a different asset is dropped. A validation row is dropped when health
    /// exists and the row's SourceHealth differs, so both facts describe the same evidence. With no
    /// health, the row is kept as is.
    /// </summary>
    private (NorreVio.Core.Contracts.AssetHealth? Health, NorreVio.Core.Contracts.EffectiveVariantValidation? Validation) VariantFacts(NorreVio.Core.Domain.ProfileDocument profile, NorreVio.Core.Domain.VariantDocument variant)
    {
        NorreVio.Core.Contracts.AssetHealth? health = model.Projection?.Health.GetValueOrDefault((profile.Id, variant.Id));
        if (health?.Asset != variant.Asset)
            health = null;
        var row = ValidationRow(profile, variant);
        if (health is not null && row?.SourceHealth != health)
            row = null;
        return (health, row);
    }

    private bool ValidationPending => model.AuthoringState?.Validation?.Validation == NorreVio.Core.Application.ProfileValidationStatus.Pending;

    /// <summary>
    /// Returns an empty string outside the wide layout. Plays-as and trim divide frames by 48000,
    /// while the source duration uses its own sample rate. Example: a trim from 24000 to 72000
    /// shows 0.5 to 1.5.
    /// </summary>
    internal string VariantCell(object item, VariantColumn column, bool accessible = false)
    {
        if (!wideLayout || item is not NorreVio.Core.Domain.VariantDocument variant || displayed is not { } profile)
            return "";
        var (health, validation) = VariantFacts(profile, variant);
        return column switch
        {
            VariantColumn.Duration => (health?.OriginalDuration ?? validation?.SourceHealth?.OriginalDuration) is { } original ? WorkspaceText.T("Table.Seconds", original.Frames / (double)original.SampleRate).ToString() : "—",
            VariantColumn.PlaysAs => validation?.OutputFrames is { } frames ? WorkspaceText.T("Table.Seconds", frames / 48_000.0).ToString() : ValidationPending ? "…" : "—",
            VariantColumn.Trim => variant.Settings.Trim is { } trim ? WorkspaceText.T("Table.Range", trim.StartFrame / 48_000.0, trim.EndFrame / 48_000.0).ToString() : "—",
            VariantColumn.Gain => variant.Settings.Gain is { } gain ? WorkspaceText.T("Table.GainCustom", new StudioNumberText.OneDecimal(gain)).ToString() : WorkspaceText.T("Table.GainSlot", new StudioNumberText.OneDecimal(SelectedSlot?.Defaults.Gain ?? 1)).ToString(),
            VariantColumn.Health => HealthKey(validation, health, ValidationPending) is { } key ? (accessible ? "" : "● ") + WorkspaceText.T(key) : accessible ? "" : "—",
            _ => "",
        };
    }

    /// <summary>
    /// Ready maps to Studio.Active. Too long, source problem and processing failure map to
    /// Studio.Warning. Anything else, including no key, maps to Studio.Secondary.
    /// </summary>
    internal System.Windows.Media.Brush? VariantCellBrush(object item)
    {
        if (!wideLayout || item is not NorreVio.Core.Domain.VariantDocument variant || displayed is not { } profile)
            return null;
        var (health, validation) = VariantFacts(profile, variant);
        return TryFindResource(HealthKey(validation, health, ValidationPending) switch
        {
            "Table.Ready" => "Studio.Active",
            "Table.TooLong" or "Table.SourceProblem" or "Table.ProcessingFailed" => "Studio.Warning",
            _ => "Studio.Secondary",
        }) as System.Windows.Media.Brush;
    }

    /// <summary>
    /// A failed source health check overrides any eligibility. With no row, or an unlisted
    /// eligibility, the key is Checking while validation is pending and null otherwise, which the
    /// table shows as a dash.
    /// </summary>
    private static string? HealthKey(NorreVio.Core.Contracts.EffectiveVariantValidation? row, NorreVio.Core.Contracts.AssetHealth? health, bool pending) => health?.Status == NorreVio.Core.Contracts.HealthStatus.Fail ? "Table.SourceProblem" : row?.Eligibility switch
    {
        NorreVio.Core.Contracts.VariantGameplayEligibility.Eligible => "Table.Ready",
        NorreVio.Core.Contracts.VariantGameplayEligibility.DurationExceeded => "Table.TooLong",
        NorreVio.Core.Contracts.VariantGameplayEligibility.SourceUnavailable => "Table.SourceProblem",
        NorreVio.Core.Contracts.VariantGameplayEligibility.ProcessingFailed => "Table.ProcessingFailed",
        NorreVio.Core.Contracts.VariantGameplayEligibility.Unknown => "Table.Checking",
        _ => pending ? "Table.Checking" : null,
    };
}
