/*
 * Handles several editing flows on the workspace view: importing audio clips as variants, building
 * binding rows with inline capture and issue feedback, cancelling or committing inline renames,
 * and connecting lists to the drag-reorder machinery. ImportVariants hands paths to the model and
 * publishes the result only if the view is still on screen when the import finishes. Focusing a
 * binding row's key button records that row's inline state in inlineBindings, and
 * RefreshInlineBinding then chooses which issue text that cell shows. AttachNameCancel ties its
 * handlers to the shared nameDraft and stores a nameCleanup delegate that detaches them.
 * BindReorderList hands a list a set of callbacks that capture reorders, check they are still
 * current, submit them, and build transfers to another collection.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Media.Effects;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Localization.Wpf;
using WindowsKeyboard = System.Windows.Input.Keyboard;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    /// <summary>
    /// Fills one grid row: ten text cells in columns 0 to 9, then the key button, the mute checkbox
    /// and the clear button in columns 10 to 12. The exact value appears under every cell as the
    /// second tooltip line and as help text.
    /// </summary>
    void AddBindingRow(Grid grid, BindingRow row, object exact, int row_index)
    {
        // Authored cells get the data text style, and when the value is a string their tooltip
        // shows it passed through Studio.WorkspaceText.Name. Text never wraps and is trimmed with
        // an ellipsis.
        void Cell(object value, int column, bool authored = false)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 5, 4, 3), VerticalAlignment = VerticalAlignment.Top };
            if (authored) text.SetResourceReference(FrameworkElement.StyleProperty, "Studio.DataText");
            text.BindValue(TextBlock.TextProperty, value);
            text.BindDirectionalToolTip(new BindingTextParts("\n", [authored && value is string authoredText ? Studio.WorkspaceText.Name(authoredText) : value, exact]));
            text.BindValue(AutomationProperties.NameProperty, value);
            text.BindValue(AutomationProperties.HelpTextProperty, exact);
            text.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
            Grid.SetColumn(text, column); grid.Children.Add(text);
        }
        Cell(row.Order, 0); Cell(row.Device, 1); Cell(row.Control, 2); Cell(row.Modifiers, 3, true)
        ; Cell(row.Page, 4, true); Cell(row.Context, 5, true); Cell(row.Action, 6, true)
        ; Cell(row.Slot, 7, true); Cell(row.Repeat, 8); Cell(row.Result, 9);
        // This is evaluated on each call, so it follows later selection changes. It is true only
        // while this row is the selected binding and the keyboard is capturing or a capture scope
        // has been requested.
        bool IsCaptureTarget() => bindingSelection?.Identity == row.Identity && (model.Keyboard.Capturing || model.Keyboard.CaptureScopeRequested);
        void BeginKeyCapture()
        {
            // The feedback popup is closed and the row selected before capture begins, so the
            // capture applies to this row. A row without a binding context starts no capture.
            BindingFeedback.IsOpen = false; SelectBindingRow(row);
            var context = BindingContext(row);
            if (context is not null) LastAction = model.BeginBindingCaptureAsync(context, row.Kind, row.Position);
        }
        void CancelKeyCapture()
        {
            model.CancelBindingCapture(); RefreshStatus();
        }
        void ClearKeyBinding()
        {
            SelectBindingRow(row); ClearSelectedBinding();
        }
        var inline = new InlineBinding(row, row_index,
            120, 24, IsCaptureTarget, BeginKeyCapture, CancelKeyCapture);
        var key = new Button { BorderThickness = new Thickness(1), BorderBrush = FindResource("Studio.Border") as Brush,
            Background = Brushes.Transparent, Focusable = true, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 4, 2), MinWidth = MinTarget,
            FocusVisualStyle = FindResource("Studio.FocusVisualStyle") as Style };
        key.SetResourceReference(ForegroundProperty, "Studio.Text");
        key.SetResourceReference(FontSizeProperty, "Studio.SmallSize");
        SetCommandPolicy(key, inline);
        SetCommandPolicyGuards(key, capture: IsCaptureTarget, clear: true);
        AddCommandHelpBinding(key);
        var mute = new CheckBox { ToolTip = WorkspaceText.T("Binding.MuteToggle"), Margin = new Thickness(0,3,4,0), HorizontalAlignment = HorizontalAlignment.Right };
        mute.BindValue(ContentControl.ContentProperty, NorreVio.Core.Localization.LocalizationCatalog.Result("Binding.Mute", exact));
        ContentBinding(mute);
        var clear = new Button { Style = FindResource("Studio.SecondaryButton") as Style, Content = NorreVio.Core.Localization.LocalizationCatalog.Result("Binding.Clear", exact),
            Margin = new Thickness(0, 2, 2, 2), ToolTip = WorkspaceText.T("Binding.ClearOne") }; clear.BindValue(AutomationProperties.NameProperty, "Binding.Clear");
        ContentBinding(clear);
        // The clear button shares the row's inline state and also receives the key button. Its
        // guards set only clear, while the key button's guards also depend on the capture check.
        SetCommandPolicy(clear, inline, key); SetCommandPolicyGuards(clear, clear: true);
        AddCommandHelpBinding(clear);
        // On focus, the row's inline state is stored under its identity and refreshed with no
        // authoring result. On focus loss, the entry is removed only if it still holds this cell,
        // so a newer cell with the same identity keeps its entry. The popup closes only if it is
        // anchored to this key.
        RoutedEventHandler onGotFocus = (_, _) =>
        {
            inlineBindings[row.Identity] = inline; RefreshInlineBinding(inline, null);
        };
        RoutedEventHandler onLostFocus = (_, _) =>
        {
            if (inlineBindings.GetValueOrDefault(row.Identity) == inline) inlineBindings.Remove(row.Identity);
            if (BindingFeedback.PlacementTarget == key) BindingFeedback.IsOpen = false;
        };
        key.GotFocus += onGotFocus; key.LostFocus += onLostFocus;
        Grid.SetColumn(key, 10); grid.Children.Add(key);
        Grid.SetColumn(mute, 11); grid.Children.Add(mute);
        Grid.SetColumn(clear, 12); grid.Children.Add(clear);
    }

    /// <summary>
    /// With no displayed profile, only the transaction message is used. Otherwise the order is:
    /// displayed and current issues located on this row, skipping those already in result unless
    /// currentResult is set; then the transaction message; then result's own issues, written as
    /// locator, a space and the reason.
    /// </summary>
    void RefreshInlineBinding(InlineBinding cell, WorkspaceAuthoringResult? result, bool currentResult = false)
    {
        var issue = displayed is null
            ? TransactionMessage(model.Transactions.BindingMessage(cell.Row.Identity))
            : (displayed.Issues.Concat(currentIssues)
                .Where(i => i.Authoring is { } located && MatchesBinding(located, cell.Row)
                    && (currentResult || result?.Issues.Contains(located) != true)).Select(Faults.CurrentText)
                .FirstOrDefault() ?? TransactionMessage(model.Transactions.BindingMessage(cell.Row.Identity)))
                ?? (result?.Issues.Where(i => MatchesBinding(i, cell.Row)).Select(Faults.Project).Select(p => p.Locator is null ? p.Reason : $"{p.Locator} {p.Reason}").FirstOrDefault());
        cell.Refresh(issue);
    }

    void AttachNameCancel(NameDraft draft, TextBox box)
    {
        nameDraft = draft;
        // Escape cancels and returns focus, and Enter starts the commit. Both set Handled so the
        // text box does no further processing of the key.
        void CancelOnEscape(object? _, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CancelInlineRename(WorkspaceText.T("Rename.Cancelled"), returnFocus: true);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                LastAction = CommitInlineRenameAsync(draft);
                e.Handled = true;
            }
        }
        box.PreviewKeyDown += CancelOnEscape;
        // The check is queued at background priority, so a submit that starts in the meantime, or
        // focus moving back into the box, prevents the cancel. The draft must also still be the
        // current one.
        void CancelAfterFocusLeaves(object? _, KeyboardFocusChangedEventArgs __) =>
            Dispatcher.InvokeAsync(() =>
            {
                if (ReferenceEquals(nameDraft, draft) && !draft.Submitting && !box.IsKeyboardFocusWithin)
                    CancelInlineRename(Studio.WorkspaceText.T("Rename.FocusLeft"), returnFocus: false);
            }, System.Windows.Threading.DispatcherPriority.Background);
        box.LostKeyboardFocus += CancelAfterFocusLeaves;
        // Typing updates the rename message only while this draft is still current.
        void MarkDraft(object? _, TextChangedEventArgs __)
        {
            if (ReferenceEquals(nameDraft, draft)) RenameMessage(WorkspaceText.T("Rename.Draft"));
        }
        box.TextChanged += MarkDraft;
        // nameCleanup is the only delegate that detaches these three handlers, and each call to
        // this method overwrites it.
        nameCleanup = () =>
        {
            box.PreviewKeyDown -= CancelOnEscape;
            box.LostKeyboardFocus -= CancelAfterFocusLeaves;
            box.TextChanged -= MarkDraft;
        };
    }

    void BindReorder(ListBox list)
    {
        void Initialize(object? _, RoutedEventArgs e)
        {
            if (e.Source is StudioReorderHandle handle && reorderers.TryGetValue(list, out var orderer))
                orderer.InitializeHandle(handle);
        }
        // The true argument means handle mouse-downs are received even after something else has
        // marked them handled. The handle is initialized only if the list has a registered
        // reorderer.
        list.AddHandler(StudioReorderHandle.MouseDownEvent, new MouseButtonEventHandler(Initialize), true);
    }

    void BindVariantNamePointer(TextBlock text, ListBox list)
    {
        text.MouseLeftButtonDown += (sender, e) =>
        {
            // Forwards left-button presses on a variant name to NamePointer, together with the
            // list it belongs to.
            if (sender is TextBlock clicked) NamePointer(clicked, list, e);
        };
    }

    void BindReorderList(ListBox list)
    {
        BindReorder(list);
        // Both validity callbacks require that reorder is not disposed, the view is loaded, the
        // list is visible, and the list's collection still matches the intent. Each then asks the
        // model whether the intent is still current.
        StudioCollectionReorderOwner.New(this, list,
            id => Collection(list) is { } collection ? model.CaptureReorder(collection, id) : null,
            intent => !reorderDisposed && IsLoaded && list.IsVisible
                && Collection(list) == intent.Collection && model.IsReorderCurrent(intent),
            intent =>
            {
                var submission = SubmitReorder(list, intent);
                // The submission task is stored in LastAction as well as returned to the owner.
                LastAction = submission;
                return submission;
            },
            intent => !reorderDisposed && IsLoaded && list.IsVisible
                && Collection(list) == intent.Collection && model.IsReorderOwnerCurrent(intent),
            (intent, anchor, after) =>
            {
                if (reorderDisposed || !IsLoaded || !list.IsVisible) return null;
                // For Pages, the destination is the page under the anchor in the displayed
                // profile. For any other list it is that list's own collection. Without a
                // destination there is no transfer.
                var destination = ReferenceEquals(list, Pages) && anchor is { } pageId && displayed is { } profile
                    ? new ReorderCollection(profile.Id, ReorderCollectionKind.PageSlots, pageId, null)
                    : !ReferenceEquals(list, Pages) ? Collection(list) : null;
                if (destination is null) return null;
                // Dropping back onto the origin collection is not a transfer. On Pages, the origin
                // page's container is passed to QueueOriginCollectionReturn.
                if (intent.Collection == destination)
                {
                    if (ReferenceEquals(list, Pages))
                        QueueOriginCollectionReturn(Pages.ItemContainerGenerator.ContainerFromItem(
                            displayed?.Pages.FirstOrDefault(p => p.Id == destination.PageId)) as FrameworkElement);
                    return null;
                }
                CancelOriginCollectionReturn();
                // In item lists, the anchor and the after flag choose Before or After that item.
                // Page drops and drops without an anchor use AtEnd.
                var location = !ReferenceEquals(list, Pages) && anchor.HasValue
                    ? after ? new ReorderDestination.After(anchor.Value) : new ReorderDestination.Before(anchor.Value)
                    : (ReorderDestination)new ReorderDestination.AtEnd();
                var transfer = model.CaptureSlotTransfer(intent, destination, location);
                // A transfer onto a page shows that page. PageId is always set here because Pages
                // destinations are only ever built with a page id.
                if (ReferenceEquals(list, Pages) && transfer is not null)
                    ShowTransferPage(destination.PageId!.Value);
                return transfer;
            });
    }
}
