/*
 * Imports dropped audio files as variants and builds the inline key-binding rows. A file drag is
 * resolved by FileTarget to a slot row or to the variant pane. FileOver shows an adorner cue
 * there, and FileDropped records fileDropTarget and starts ImportVariants. Only one import runs at
 * a time, because BeginAudioImport and EndAudioImport bracket it, manage its cancellation source
 * and show or hide a cancel button. Binding rows are registered in inlineBindings by identity, and
 * RefreshInlineBinding uses keyboard capture, the last authoring result and the current issues to
 * choose each cell's help text, border and feedback popup. Save-summary text and the cultures used
 * by number editors are kept here too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Persistence;
using Loc = NorreVio.Localization.Wpf.Loc;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// A profile-scoped page/slot authoring view. It composes the application profile
/// workspace; authoring commits, navigation, undo, and validation remain domain-owned.
/// </summary>
public partial class ProfileWorkspaceView : UserControl, IDisposable
{
    /// <summary>Gets the result of the most recent WAV import, if any.</summary>
    public StudioWavImportResult? LastWavImport { get; private set; }

    /// <summary>
    /// These attributes tell nullable analysis that both fields are assigned once this returns, so
    /// the constructor can rely on them.
    /// </summary>
    [MemberNotNull(nameof(cancelWavImport))]
    [MemberNotNull(nameof(wavImportDetails))]
    private void InitializeFileDrop()
    {
        // The control must allow drops, or the drag events below are not raised for it.
        AllowDrop = true;
        // Enter and over share a handler, so the target and the effect are worked out again each
        // time the pointer moves.
        PreviewDragEnter += FileOver;
        PreviewDragOver += FileOver;
        PreviewDragLeave += FileLeave;
        PreviewDrop += FileDropped;
        // A transparent background makes the pane's empty area hit-testable, which a null
        // background would not be.
        VariantPane.Background = Brushes.Transparent;
        Loc.BindValue(VariantPane, AutomationProperties.HelpTextProperty, WorkspaceText.T("AudioImport.DropHelp"));
        cancelWavImport = new()
        {
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Loc.BindValue(cancelWavImport, ContentControl.ContentProperty, WorkspaceText.T("AudioImport.Cancel"));
        cancelWavImport.SetResourceReference(StyleProperty, "Studio.CompactButton");
        AutomationProperties.SetAutomationId(cancelWavImport, "CancelWavImport");
        cancelWavImport.Click += (_, _) => CancelAudioImport();
        StatusFields.Children.Add(cancelWavImport);
        wavImportDetails = new()
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 150,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FlowDirection = FlowDirection.LeftToRight,
        };
        // European substitution shows plain Latin digits, and together with left-to-right flow
        // this keeps paths and numbers readable in any culture.
        NumberSubstitution.SetSubstitution(wavImportDetails, NumberSubstitutionMethod.European);
        AutomationProperties.SetAutomationId(wavImportDetails, "WavImportDetails");
        Loc.BindValue(
            wavImportDetails,
            AutomationProperties.NameProperty,
            WorkspaceText.T("AudioImport.DetailsAccessible"));
        var details = new Expander
        {
            Content = wavImportDetails,
        };
        Loc.BindValue(details, HeaderedContentControl.HeaderProperty, WorkspaceText.T("AudioImport.Details"));
        ProfileMetadataFields.Children.Add(details);
        // Escape is taken only while an import runs. Otherwise the key passes on to other
        // handlers.
        PreviewKeyDown += (_, e) =>
        {
            if (!importingWavs || e.Key is not Key.Escape)
            {
                return;
            }
            CancelAudioImport();
            e.Handled = true;
        };
        // Unloading cancels any running import and removes the cue, so no adorner is left behind.
        Unloaded += (_, _) =>
        {
            CancelAudioImport();
            ClearFileCue();
        };
    }

    /// <summary>
    /// With no import running this only sets cancelWavs, and the next BeginAudioImport clears it
    /// again.
    /// </summary>
    private void CancelAudioImport()
    {
        cancelWavs = true;
        audioImportCancellation?.Cancel();
    }

    /// <summary>
    /// A call made while an import is running throws. Each call must be followed by EndAudioImport,
    /// which disposes the token source and hides the cancel button.
    /// </summary>
    private CancellationToken BeginAudioImport()
    {
        if (importingWavs)
        {
            throw new InvalidOperationException("An audio import is already in progress.");
        }
        importingWavs = true;
        cancelWavs = false;
        audioImportCancellation = new();
        cancelWavImport.Visibility = Visibility.Visible;
        SetEnabled();
        return audioImportCancellation.Token;
    }

    private void EndAudioImport()
    {
        // After disposal the field is null, so a later CancelAudioImport only sets the flag.
        audioImportCancellation?.Dispose();
        audioImportCancellation = null;
        importingWavs = false;
        cancelWavImport.Visibility = Visibility.Collapsed;
        SetEnabled();
    }

    /// <summary>
    /// Passing false disables format conversion, so only real file-drop data counts as a file
    /// payload.
    /// </summary>
    private static bool FilePayload(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop, false);

    private (FrameworkElement Panel, WorkspaceAuthoringContext Context, string Label)? FileTarget(DragEventArgs e)
    {
        // There is no target while an import or a reorder is running, while the view is hidden or
        // unloaded, during key capture, or with no displayed profile.
        if (importingWavs || IsReordering || !IsVisible || !IsLoaded || model.Keyboard.Capturing || displayed == null)
        {
            return null;
        }
        // The slot lists are checked before VariantPane, so a slot row under the pointer takes
        // precedence.
        foreach (var list in new[] { Slots, Independent })
        {
            if (Hit(list))
            {
                foreach (object? item in list.Items)
                {
                    if (item is not SlotDocument slot
                        || list.ItemContainerGenerator.ContainerFromItem(item) is not ListBoxItem container
                        || !Hit(container))
                    {
                        continue;
                    }
                    // Independent rows get an IndependentLocation. Page rows need the current
                    // pageId, and without one there is no target.
                    SlotLocation? location = list == Independent
                        ? new IndependentLocation()
                        : pageId is { } id ? new PageLocalLocation(id) : null;
                    return location is null
                        ? null
                        : Target(container, new(displayed.Id, location, slot.Id));
                }
                // A pointer inside a list but not over a slot row yields no target, and the search
                // does not fall through to VariantPane.
                return null;
            }
        }
        // The variant pane targets the slot saved in slotTarget.
        return Hit(VariantPane) && slotTarget is { } saved ? Target(VariantPane, saved) : null;

        bool Hit(FrameworkElement element)
        {
            if (!element.IsVisible) return false;
            var point = e.GetPosition(element);
            // The bounds are half-open. For an element 200 wide, X 199.5 is inside and X 200 is
            // outside.
            return point.X >= 0 && point.Y >= 0 && point.X < element.ActualWidth && point.Y < element.ActualHeight;
        }

        (FrameworkElement Panel, WorkspaceAuthoringContext Context, string Label)? Target(FrameworkElement panel, SlotTarget slot) =>
            model.CaptureAuthoringContext(slot.Location is PageLocalLocation local ? local.PageId : null, slot) is { } context
                ? (panel, context, SlotOwnership.FindSlot(displayed, slot)?.Label ?? "") : null;
    }

    private void FileOver(object sender, DragEventArgs e)
    {
        if (!FilePayload(e))
        {
            return;
        }
        e.Handled = true;
        // Clearing the effect and the cue first means each early return below leaves no copy
        // effect and no stale cue.
        e.Effects = DragDropEffects.None;
        ClearFileCue();
        // A target and at least one path are both required.
        if (FileTarget(e) is not { Panel: var panel, Label: var label }
            || e.Data.GetData(DataFormats.FileDrop, false) is not string[] { Length: > 0 } files)
        {
            AnnounceReorder(WorkspaceText.T("AudioImport.DropTargetHint"));
            return;
        }
        // Providers supply file paths without content or MIME guarantees; reject by approved extension before import.
        if (!files.Any(NorreVio.Core.Contracts.AudioImportFormats.HasSupportedExtension))
        {
            AnnounceReorder(WorkspaceText.T("AudioImport.UnsupportedSources"));
            return;
        }
        // If the panel has no adorner layer, the cue is created but never shown.
        fileImportLayer = AdornerLayer.GetAdornerLayer(panel);
        fileImportCue = new(panel);
        fileImportLayer?.Add(fileImportCue);
        // The count is files.Length, so dropping three files of which one is supported announces
        // three.
        AnnounceReorder(WorkspaceText.Count("AudioImport.DropPreview", files.Length, WorkspaceText.Name(label)));
        e.Effects = DragDropEffects.Copy;
    }

    private void FileLeave(object sender, DragEventArgs e)
    {
        if (!FilePayload(e))
        {
            return;
        }
        // Only file drags are marked handled, so reorder drags pass through.
        e.Handled = true;
        ClearFileCue();
    }

    private void ClearFileCue()
    {
        if (fileImportCue != null)
        {
            fileImportLayer?.Remove(fileImportCue);
        }
        fileImportCue = null;
        fileImportLayer = null;
    }

    private void FileDropped(object sender, DragEventArgs e)
    {
        if (!FilePayload(e))
        {
            return;
        }
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        ClearFileCue();
        if (FileTarget(e) is not { } target || e.Data.GetData(DataFormats.FileDrop, false) is not string[] { Length: > 0 } files)
        {
            AnnounceReorder(WorkspaceText.T("AudioImport.DropRefused"));
            return;
        }
        // The copy is passed to ImportVariants instead of the array from the drag data.
        var sources = files.ToArray();
        e.Effects = DragDropEffects.Copy;
        // The target's context and label are stored before the import starts, and the returned
        // task goes into LastAction.
        fileDropTarget = (target.Context, target.Label);
        LastAction = ImportVariants(sources);
    }

    /// <summary>
    /// Any kind not listed, such as PageNavigation, gets the conventional next-page text.
    /// </summary>
    private static object BindingOwnerText(BindingRow row) => row.Kind switch
    {
        WorkspaceBindingField.Position => WorkspaceText.T("Binding.Position", row.Position),
        WorkspaceBindingField.IndependentSlot => WorkspaceText.Name(row.OwnerLabel),
        WorkspaceBindingField.TacticalHold => WorkspaceText.T("Binding.HoldToOpen"),
        WorkspaceBindingField.TacticalNavigation => WorkspaceText.T("Binding.NextPage"),
        WorkspaceBindingField.HideOverlay => WorkspaceText.T("Binding.HideOverlay"),
        _ => WorkspaceText.T("Binding.ConventionalNextPage"),
    };

    /// <summary>
    /// Position rows add one line per page naming the slot at that 1-based position. Position 2
    /// reads index 1, the second slot, and a page with fewer slots shows Binding.NoSlot. With no
    /// displayed profile, only the key text is returned.
    /// </summary>
    private object BindingExactText(BindingRow row)
    {
        var key = new BindingKeyText(row.PhysicalBinding, Exact: true);
        return row.Kind switch
        {
            WorkspaceBindingField.TacticalHold => WorkspaceText.T("Binding.HoldHint", key),
            WorkspaceBindingField.TacticalNavigation => WorkspaceText.T("Binding.TacticalNextHint", key),
            WorkspaceBindingField.HideOverlay => WorkspaceText.Join(" ", key, WorkspaceText.T("Binding.HideOverlayHelp")),
            WorkspaceBindingField.Position when displayed is { } profile => new BindingTextParts("\n", [
                key,
                .. profile.Pages.Select(page => WorkspaceText.T(
                "Binding.PageSlot",
                WorkspaceText.Name(page.Name),
                page.Slots.ElementAtOrDefault(row.Position!.Value - 1) is { } slot
                    ? WorkspaceText.Name(slot.Label)
                    : WorkspaceText.T("Binding.NoSlot"))),
            ]),
            _ => key,
        };
    }

    /// <summary>
    /// With a displayed profile, the explanation comes from the current-issue projection, otherwise
    /// from the diagnostic projection.
    /// </summary>
    private object BindingIssueExplanation(LocatedAuthoringIssue issue) =>
        displayed is { } profile
            ? StudioCurrentIssueProjection.AuthoringExplanationDisplay(profile, issue)
            : StudioDiagnosticProjection.ExplanationDisplay(issue);

    /// <summary>
    /// Widths scale with textScale. At 1.5 the position column is 45 wide and the binding column
    /// 228, with the star column taking the rest.
    /// </summary>
    private void BindingColumns(Grid grid, bool position)
    {
        if (position)
        {
            grid.ColumnDefinitions.Add(new() { Width = new(30 * textScale) });
        }
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(152 * textScale) });
    }

    private void RebuildBindingHeaders()
    {
        PositionBindingHeaders.Children.Clear();
        PositionBindingHeaders.ColumnDefinitions.Clear();
        // Header order matches the columns: three headers when there is a position column, two for
        // independent rows.
        BindingColumns(PositionBindingHeaders, position: true);
        int column = 0;
        foreach (var text in new[] { "Binding.PositionHeader", "Binding.SlotsAcrossPages", "Binding.Header" })
        {
            var header = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 0, 4, 0),
            };
            Loc.BindValue(header, TextBlock.TextProperty, WorkspaceText.T(text));
            Loc.BindValue(header, ToolTipProperty, WorkspaceText.T(text));
            header.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
            Grid.SetColumn(header, column++);
            PositionBindingHeaders.Children.Add(header);
        }
        IndependentBindingHeaders.Children.Clear();
        IndependentBindingHeaders.ColumnDefinitions.Clear();
        BindingColumns(IndependentBindingHeaders, position: false);
        column = 0;
        foreach (var text in new[] { "Binding.SlotHeader", "Binding.Header" })
        {
            var header = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            Loc.BindValue(header, TextBlock.TextProperty, WorkspaceText.T(text));
            Loc.BindValue(header, ToolTipProperty, WorkspaceText.T(text));
            header.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
            Grid.SetColumn(header, column++);
            IndependentBindingHeaders.Children.Add(header);
        }
    }

    /// <summary>
    /// Stacked kinds use one column and two rows, with the owner text above the capture field.
    /// Other kinds go left to right: owner, then examples for position rows, then the field.
    /// </summary>
    private FrameworkElement CreateInlineBindingRow(BindingRow row)
    {
        var grid = new Grid();
        var position = row.Kind == WorkspaceBindingField.Position;
        var stacked = row.Kind is WorkspaceBindingField.PageNavigation
            or WorkspaceBindingField.TacticalHold
            or WorkspaceBindingField.TacticalNavigation
            or WorkspaceBindingField.HideOverlay;
        if (stacked)
        {
            grid.ColumnDefinitions.Add(new());
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        }
        else
        {
            BindingColumns(grid, position);
        }
        var exact = BindingExactText(row);
        // Position rows show the number and independent rows the raw label, styled as authored
        // text. Other kinds show localized owner text.
        object owner = position
            ? row.Position.ToString()
            : row.Kind == WorkspaceBindingField.IndependentSlot ? row.OwnerLabel : BindingOwnerText(row);
        Cell(owner, 0, row.Kind == WorkspaceBindingField.IndependentSlot);
        var extraColumn = 1;
        if (position)
        {
            Cell(row.Examples, extraColumn++, true);
        }
        var captureLabel = BindingOwnerText(row);
        // The last callback treats the field as focused only when keyboard focus is on the key of
        // the cell now registered for this identity.
        var field = new StudioKeyCaptureField(
            captureLabel,
            $"Binding_{row.Identity}_Capture",
            $"Binding_{row.Identity}_Clear",
            $"Binding_{row.Identity}_Cancel",
            () => CommittedBindingValue(row),
            () => CommitBinding(row),
            () => CancelKeyCapture(row),
            () => Keyboard.FocusedElement == inlineBindings.GetValueOrDefault(row.Identity)?.Key) { Margin = new(0, 2, 0, 2) };
        Grid.SetColumn(field, stacked ? 0 : extraColumn);
        Grid.SetRow(field, stacked ? 1 : 0);
        grid.Children.Add(field);
        var key = field.KeyButton;
        field.ClearButton.Click += (_, _) => { SelectBindingRow(row); ClearSelectedBinding(); };
        Loc.BindDirectionalToolTip(key, exact);
        var cell = new InlineBinding(row, grid, field);
        // Registering replaces any earlier cell with the same identity.
        inlineBindings[row.Identity] = cell;
        grid.Loaded += OnInlineBindingLoaded;
        grid.Unloaded += OnInlineBindingUnloaded;
        RefreshInlineBinding(cell);
        return grid;

        void Cell(object value, int column, bool authored = false)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 5, 4, 3), VerticalAlignment = VerticalAlignment.Top };
            if (authored) text.SetResourceReference(FrameworkElement.StyleProperty, "Studio.DataText");
            text.BindValue(TextBlock.TextProperty, value);
            text.BindDirectionalToolTip(new BindingTextParts("\n", [authored && value is string authoredText ? WorkspaceText.Name(authoredText) : value, exact]));
            text.BindValue(AutomationProperties.NameProperty, value);
            text.BindValue(AutomationProperties.HelpTextProperty, exact);
            text.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
            Grid.SetColumn(text, column);
            Grid.SetRow(text, 0);
            grid.Children.Add(text);
        }
    }

    private void RefreshInlineBindings()
    {
        if (inlineBindings.Count == 0)
        {
            return;
        }
        IReadOnlyList<StudioCurrentIssue> currentIssues = model.WorkspaceCurrentIssues;
        // The current issues are read once for all cells. Iterating a copy keeps the loop valid if
        // inlineBindings changes while cells refresh.
        foreach (var cell in inlineBindings.Values.ToArray())
        {
            RefreshInlineBinding(cell, currentIssues);
        }
    }

    private void RefreshInlineBinding(InlineBinding cell, IReadOnlyList<StudioCurrentIssue>? currentIssues = null)
    {
        var selected = bindingSelection?.Identity == cell.Row.Identity;
        var selectedCapture = selected && (model.Keyboard.Capturing || model.Keyboard.CaptureScopeRequested);
        // selectedSource is true when this row is selected and the model holds a captured binding.
        var selectedSource = selected && model.CapturedBinding is not null;
        var context = model.CaptureAuthoringContext();
        // The field can act only when an authoring context exists and this cell is not the source
        // of a captured binding.
        cell.Field.Project(cell.Row.PhysicalBinding, selectedCapture, context is not null && !selectedSource, textScale);
        var result = model.LastAuthoringResult;
        var currentResult = result is not null && BindingFeedbackIsCurrent(result);
        var currentIssue = (currentIssues ?? model.WorkspaceCurrentIssues)
            .FirstOrDefault(issue => issue.Authoring is { } located && MatchesBinding(located, cell.Row));
        // A rejected result's issue applies only to the selected cell, and only while that
        // result's feedback is still current.
        var issue = selected && currentResult && result is { Accepted: false }
            ? result.Issues.FirstOrDefault(candidate => MatchesBinding(candidate, cell.Row))
            : null;
        // A current issue takes precedence over the rejected result's issue when choosing the
        // problem text.
        var problem = currentIssue is not null
            ? StudioIssuePresentation.For(currentIssue).Problem
            : issue is null ? null : BindingIssueExplanation(issue);
        // During capture, the help text is a capture prompt, with the hold prompt for
        // TacticalHold. Otherwise it is the problem, or else the exact key text.
        var helpText = !selectedCapture
            ? problem ?? BindingExactText(cell.Row)
            : WorkspaceText.T(cell.Row.Kind is WorkspaceBindingField.TacticalHold ? "Binding.CaptureHold" : "Binding.CaptureCombination");
        Loc.BindDirectionalToolTip(cell.Key, helpText);
        Loc.BindValue(cell.Key, AutomationProperties.HelpTextProperty, helpText);
        // A popup anchored to this key closes when there is no issue, no context, or a result
        // other than the one presented.
        if (ReferenceEquals(BindingFeedback.PlacementTarget, cell.Key)
            && (issue is null || context is null || !ReferenceEquals(result, presentedBindingResult)))
        {
            BindingFeedback.IsOpen = false;
        }
        // Feedback opens only for an issue on the displayed profile from a result not yet
        // presented, and not while capturing or holding a captured binding.
        if (!selectedCapture && !selectedSource && issue is not null
            && issue.ProfileId == displayed?.Id && !ReferenceEquals(result, presentedBindingResult))
        {
            ShowBindingFeedback(cell, issue);
        }
        // Never keep a foreign hover/focus explanation adrift once the selected cell owns the visible notification.
        if ((selectedCapture || selectedSource) && ReferenceEquals(BindingFeedback.PlacementTarget, cell.Key))
        {
            BindingFeedback.IsOpen = false;
        }
        // The border is the accent during capture, the warning brush when there is a problem, and
        // the normal border otherwise.
        if (selectedCapture)
        {
            cell.Key.BorderBrush = model.WorkspacePresentation.Accent;
        }
        else
        {
            cell.Key.SetResourceReference(
                Control.BorderBrushProperty,
                problem is null ? "Studio.Border" : "Studio.Warning");
        }
    }

    /// <summary>
    /// Each condition wraps the text built so far. A failed save with an uncertain outcome gives
    /// Save.Uncertain, which an invalid profile wraps in Save.Invalid, and that a timeout draft and
    /// then a name draft wrap again. A clean save of an invalid profile uses Save.InvalidSaved
    /// instead. With no save state the base text is empty.
    /// </summary>
    private object SavePresentation()
    {
        var save = model.AuthoringState?.Save;
        object summary = save?.State switch
        {
            SaveState.Clean => WorkspaceText.T("Save.Saved"),
            SaveState.Saving => WorkspaceText.T("Save.Pending"),
            SaveState.Failed => WorkspaceText.T(save.LastOutcome == CommitOutcome.Uncertain
                ? "Save.Uncertain" : "Save.Failed"),
            _ => string.Empty,
        };
        if (model.AuthoringState?.Validation?.Validation == ProfileValidationStatus.Invalid)
        {
            summary = save?.State == SaveState.Clean
                ? WorkspaceText.T("Save.InvalidSaved")
                : WorkspaceText.T("Save.Invalid", summary);
        }
        if (model.HasTimeoutDraft)
        {
            summary = WorkspaceText.T("Save.TimeoutDraft", summary);
        }
        if (nameDraft is { })
        {
            summary = WorkspaceText.T("Save.NameDraft", summary);
        }
        return summary;
    }

    private void RefreshSaveText() =>
        Loc.BindValue(SaveSummary, TextBlock.TextProperty, SavePresentation());

    /// <summary>
    /// The culture is chosen in this order: the one recorded for an open draft, then the one last
    /// used to project text, then the current culture.
    /// </summary>
    private CultureInfo NumberDraftCulture(CommitTextBox box) =>
        numberDraftCultures.GetValueOrDefault(box)
            ?? projectedNumberCultures.GetValueOrDefault(box)
            ?? LocalizationService.Current.Culture;

    /// <summary>
    /// TryAdd keeps the culture recorded when the draft began, so later calls during the same draft
    /// do not replace it.
    /// </summary>
    private void ObserveNumberDraft(CommitTextBox box)
    {
        if (!box.HasUncommittedDraft)
        {
            numberDraftCultures.Remove(box);
            return;
        }
        numberDraftCultures.TryAdd(box, projectedNumberCultures.GetValueOrDefault(box) ?? LocalizationService.Current.Culture);
    }

    /// <summary>
    /// Each projection records the culture it used, and drops the draft culture once no uncommitted
    /// draft remains.
    /// </summary>
    private void ProjectEditorText(CommitTextBox box, string value, EditorTarget target)
    {
        box.Project(value, target);
        projectedNumberCultures[box] = LocalizationService.Current.Culture;
        if (!box.HasUncommittedDraft)
        {
            numberDraftCultures.Remove(box);
        }
    }

    /// <summary>
    /// The shown text uses the current culture and the given format. The second value is invariant
    /// G9, enough to round-trip a float, and null gives empty strings for both.
    /// </summary>
    private void ProjectNumber(string id, float? value, string format, EditorTarget target) =>
        Project(id, value?.ToString(format, LocalizationService.Current.Culture) ?? "", target, value?.ToString("G9", CultureInfo.InvariantCulture) ?? "");

    /// <summary>
    /// Step values are formatted by StudioNumberText in the current culture, with the same
    /// invariant G9 second value.
    /// </summary>
    private void ProjectStepNumber(string id, float? value, EditorTarget target) =>
        Project(id, value is { } seconds ? StudioNumberText.Format(seconds, LocalizationService.Current.Culture) : "",
            target, value?.ToString("G9", CultureInfo.InvariantCulture) ?? "");
}
