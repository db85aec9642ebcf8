/*
 * Builds the item templates for the Pages, Slots, Independent and Variants lists and attaches a
 * `StudioCollectionReorder` to each. Each reorderer captures, checks and submits moves through the
 * model. The slot-bearing lists also get cross-container transfers aimed at a preview surface
 * showing a destination page or the independent slots. Submissions record `selectionGeneration`
 * before awaiting, then skip their view follow-up if the generation, context or shown collection
 * has changed. An accepted slot transfer leaves `pendingTransferSelection`, which `Refresh`
 * applies through `ApplyTransferSelection` once the displayed revision catches up.
 * `RefreshReordering`, called at the end of `Refresh`, refreshes every reorderer and redraws a
 * visible preview.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;

using Binding = System.Windows.Data.Binding;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView : UserControl, IDisposable
{
    /// <summary>
    /// Remembers whether the preview was opened as a variant destination, so `RefreshReordering`
    /// redraws it with the same title.
    /// </summary>
    bool transferPreviewVariants;
    /// <summary>
    /// The transfer preview is initialised last, after the per-list reorderers, and its own
    /// reorderer is added to the same `reorderers` map.
    /// </summary>
    void InitializeReordering()
    {
        FrameworkElementFactory data = new(typeof(TextBlock));
        data.SetResourceReference(FrameworkElement.StyleProperty, "Studio.DataText");
        data.SetBinding(TextBlock.TextProperty, new Binding("Label"));
        transferPageSlots.ItemTemplate = new DataTemplate { VisualTree = data };
        // Keyboard type-ahead in the preview list matches on each slot's `Label`.
        TextSearch.SetTextPath(transferPageSlots, "Label");
        reorderAnnouncement = Text(StatusFields, "ReorderAnnouncement", WorkspaceText.T("Move.Hint"));
        reorderAnnouncement.TextWrapping = TextWrapping.NoWrap;
        reorderAnnouncement.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetLiveSetting(reorderAnnouncement, AutomationLiveSetting.Polite);
        // The status text and the announcement are detached and re-hosted side by side in a
        // `WrapPanel` at index 1 of `StatusFields`. The announcement then flows beside the
        // operation status, or below it when space runs out.
        StatusFields.Children.Remove(operationStatus);
        StatusFields.Children.Remove(reorderAnnouncement);
        WrapPanel status = new();
        status.Children.Add(operationStatus);
        reorderAnnouncement.Margin = new Thickness(18, 4, 0, 4);
        status.Children.Add(reorderAnnouncement);
        StatusFields.Children.Insert(1, status);
        ListBox[] lists = [Pages, Slots, Independent, Variants];
        for (int i = 0; i < lists.Length; i++)
        {
            ListBox list = lists[i];
            // `nature` is a fixed English description handed to the reorderer; `collection` is the
            // localised name used for handle identities.
            string nature = list == Pages ? "Pages" : list == Slots ? "Page-local Slots" : list == Independent ? "Independent Slots" : "Variants";
            LocalizedMessage collection = WorkspaceText.T("Move.Collection." + (list == Pages ? "Pages" : list == Slots ? "PageSlots" : list == Independent ? "Independent" : "Variants"));
            FrameworkElementFactory root = new(typeof(DockPanel));
            // Each row is a `DockPanel` holding the kind marker, the left-docked handle, the
            // variant table cells for Variants, and the text stack. The text stack is added last,
            // so it fills the remaining width.
            FrameworkElementFactory kindMarker = IndicatorTemplate(list);
            kindMarker.SetValue(FrameworkElement.WidthProperty, 18.0);
            kindMarker.SetValue(FrameworkElement.MinWidthProperty, 18.0);
            kindMarker.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
            root.AppendChild(kindMarker);
            FrameworkElementFactory handle = new(typeof(StudioReorderHandle));
            // Set on `Loaded` because the factory produces a new handle for each row, and each one
            // needs the collection name before it updates its identity.
            handle.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
            {
                if (s is StudioReorderHandle h)
                { h.CollectionDisplay = collection; h.UpdateIdentity(); }
            }));
            handle.SetValue(DockPanel.DockProperty, Dock.Left);
            root.AppendChild(handle);
            FrameworkElementFactory text = new(typeof(StackPanel));
            FrameworkElementFactory label = new(typeof(TextBlock));
            label.SetResourceReference(FrameworkElement.StyleProperty, "Studio.DataText");
            label.SetValue(FrameworkElement.TagProperty, InlineNameTag);
            // A press on a label whose row already has its rename open is marked handled, so the
            // list item does not act on it.
            label.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((sender, e) =>
            {
                if (ItemsControl.ContainerFromElement(list, (DependencyObject)sender) is not ListBoxItem row) return;
                if (OwnedRename(row, e.OriginalSource as DependencyObject)) e.Handled = true;
            }));
            label.SetBinding(TextBlock.TextProperty, new Binding(list == Pages ? nameof(PageDocument.Name) : nameof(SlotDocument.Label)));
            label.SetBinding(FrameworkElement.ToolTipProperty, new Binding(list == Pages ? nameof(PageDocument.Name) : nameof(SlotDocument.Label)));
            label.SetBinding(AutomationProperties.NameProperty, new Binding(list == Pages ? nameof(PageDocument.Name) : nameof(SlotDocument.Label)));
            label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            // Variant labels stay on one line; other labels wrap, clipped at 44 units of height
            // with ellipsis trimming.
            label.SetValue(TextBlock.TextWrappingProperty, list == Variants ? TextWrapping.NoWrap : TextWrapping.WrapWithOverflow);
            label.SetValue(FrameworkElement.MaxHeightProperty, 44.0);
            label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            text.AppendChild(label);
            if (list != Variants)
            {
                FrameworkElementFactory count = new(typeof(TextBlock));
                // Page rows count their slots and slot rows count their variants. The binding to
                // `LocalizationService.Revision` makes the converter run again when that revision
                // changes.
                count.SetBinding(TextBlock.TextProperty, new MultiBinding { Converter = new WorkspaceReorderCountConverter(list == Pages), Bindings = { new Binding(list == Pages ? $"{nameof(PageDocument.Slots)}.{nameof(Array.Length)}" : $"{nameof(SlotDocument.Variants)}.{nameof(Array.Length)}"), new Binding(nameof(LocalizationService.Revision)) { Source = LocalizationService.Current } } });
                count.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
                count.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
                count.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
                text.AppendChild(count);
            }
            if (list == Variants) root.AppendChild(VariantTableCells());
            root.AppendChild(text);
            // Cleared because WPF rejects an items control that has both `DisplayMemberPath` and
            // `ItemTemplate` set.
            list.DisplayMemberPath = "";
            list.ItemTemplate = new DataTemplate { VisualTree = root };
            // Capture uses the list's current `Collection` and yields null when there is none. A
            // move stays valid only while the list still shows that collection, no rename is open
            // and the model calls it current. The last predicate can pass only for a Variants
            // collection.
            reorderers.Add(list, new NorreVio.Desktop.Studio.StudioCollectionReorder(list, nature,
                member => Collection(list) is { } c ? model.CaptureReorder(c, member) : null,
                intent => Collection(list) == intent.Collection && nameDraft is null && model.IsReorderCurrent(intent),
                intent => SubmitReorder(list, intent),
                AnnounceReorder, intent => Collection(list) == intent.Collection && nameDraft is null && model.IsReorderOwnerCurrent(intent) && intent.Collection.Kind == ReorderCollectionKind.Variants)
            {
                CollectionDisplay = collection
            });
            // Move failures are reported to the model with a generic notice rather than thrown.
            reorderers[list].Failed += error => model.ReportPresentationFailure(IssueCopy.Text("Studio.Notice.ItemMoveFailed", "The item could not be moved. Review its current collection and retry."), error);
            reorderers[list].TransferScope = this;
            // Dragging shows the destinations; finishing the drag hides the preview after the move
            // settles.
            reorderers[list].DragStarted += ShowCollectionDestinations;
            reorderers[list].DragFinished += HideTransferPageAfterGesture;
            if (list != Variants)
            {
                // Returns null unless content is displayed, a destination page or the independent
                // set is chosen, and the preview is visible. An anchor maps to `After` or `Before`
                // by the `after` flag; no anchor means `AtEnd`.
                reorderers[list].CaptureTransfer = (source, anchor, after) =>
                {
                    if (displayed is not { } document || (transferPageId is null && !transferIndependent) || !transferPageSurface.IsVisible) return null;
                    return model.CaptureSlotTransfer(source, new ReorderCollection(document.Id, transferIndependent ? ReorderCollectionKind.IndependentSlots : ReorderCollectionKind.PageSlots, transferPageId), anchor is { } id ? after ? new ReorderDestination.After(id) : new ReorderDestination.Before(id) : new ReorderDestination.AtEnd());
                };
                // The task is stored in `LastAction`, so `HideTransferPageAfterGesture` can wait
                // for it.
                reorderers[list].SubmitTransfer = (intent) => { var task = SubmitSlotTransfer(intent); LastAction = task; return task; };
                // On the Pages list, hovering a page row during a reorder opens that page's slots
                // as a variant destination.
                if (list == Pages) reorderers[list].VariantHoverRow = page => { if (IsReordering) ShowTransferCollection(page, variants: true); };
                else
                {
                    // Variant drops onto slots resolve against the preview's target only while the
                    // preview is visible.
                    reorderers[list].VariantDestination = controlId => !transferPageSurface.IsVisible ? null : VariantSlotTarget(transferIndependent, transferPageId, controlId);
                    reorderers[list].SubmitVariantTransfer = (selection, intent, target) => { var task = TransferVariantsAsync(intent, selection, target); LastAction = task; return task; };
                }
            }
        }
        InitializeTransferPagePreview();
        InitializeDeleteDrops();
    }

    void InitializeTransferPagePreview()
    {
        transferPageSurface.SetResourceReference(Control.BackgroundProperty, "Studio.Raised");
        transferPageSurface.SetResourceReference(Border.BorderBrushProperty, "Studio.Accent");
        AutomationProperties.SetAutomationId(transferPageSurface, "SlotTransferPagePreview");
        AutomationProperties.SetAutomationId(transferPageSlots, "SlotTransferPageSlots");
        Loc.BindValue(transferPageSlots, AutomationProperties.NameProperty, WorkspaceText.T("Move.Transfer.Accessible"));
        StackPanel inner = new();
        inner.Children.Add(transferPageTitle);
        inner.Children.Add(transferPageSlots);
        transferPageSurface.Child = inner;
        // NaN gives automatic width; with stretch alignment and no max height the preview fills
        // its host.
        transferPageSurface.Width = double.NaN;
        transferPageSurface.MaxHeight = double.PositiveInfinity;
        transferPageSurface.HorizontalAlignment = HorizontalAlignment.Stretch;
        transferPageSurface.VerticalAlignment = VerticalAlignment.Stretch;
        transferPageSurface.Margin = new Thickness(0);
        transferPageSlots.MaxHeight = double.PositiveInfinity;
        // A grid with an auto-height title row and a star row, so the slot list takes the
        // remaining height. `inner.Children.Clear` detaches both elements first, because WPF will
        // not add an element that still has a parent panel.
        Grid overlay = new();
        overlay.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        overlay.RowDefinitions.Add(new RowDefinition());
        inner.Children.Clear();
        overlay.Children.Add(transferPageTitle);
        overlay.Children.Add(transferPageSlots);
        Grid.SetRow(transferPageSlots, 1);
        transferPageSurface.Child = overlay;
        // Spans three rows of `ContextualSlots` with a raised Z-index, so the preview draws over
        // the content there.
        Grid.SetRowSpan(transferPageSurface, 3);
        Panel.SetZIndex(transferPageSurface, 50);
        ContextualSlots.Children.Add(transferPageSurface);
        ConfigureList(transferPageSlots);
        // Capture always returns null and the check always fails, so no in-list reorder is started
        // here; only transfers dropped onto the preview are handled.
        transferPreviewReorder = new NorreVio.Desktop.Studio.StudioCollectionReorder(transferPageSlots, "destination Page", _ => null, _ => false, _ => throw new InvalidOperationException("This preview accepts cross-container transfers only."), AnnounceReorder, null)
        {
            TransferScope = this,
            CollectionDisplay = WorkspaceText.T("Move.Collection.Destination"),
            CaptureTransfer = (source, anchor, after) =>
            {
                if (displayed is not { } document || (transferPageId is null && !transferIndependent) || !transferPageSurface.IsVisible) return null;
                return model.CaptureSlotTransfer(source, new ReorderCollection(document.Id, transferIndependent ? ReorderCollectionKind.IndependentSlots : ReorderCollectionKind.PageSlots, transferPageId), anchor is { } id ? after ? new ReorderDestination.After(id) : new ReorderDestination.Before(id) : new ReorderDestination.AtEnd());
            },
            SubmitTransfer = intent => { var task = SubmitSlotTransfer(intent); LastAction = task; return task; },
            VariantDestination = id => !transferPageSurface.IsVisible ? null : VariantSlotTarget(transferIndependent, transferPageId, id),
            SubmitVariantTransfer = (selection, intent, target) => { var task = TransferVariantsAsync(intent, selection, target); LastAction = task; return task; }
        };
        transferPreviewReorder.Failed += error => model.ReportPresentationFailure(IssueCopy.Text("Studio.Notice.SlotTransferFailed", "The Slot transfer could not finish. Review its current location."), error);
        // The indexer adds the entry, or replaces one already under this list.
        reorderers[transferPageSlots] = transferPreviewReorder;
    }
    void ShowTransferPage(Guid page) => ShowTransferCollection(page);
    /// <summary>
    /// A null page means the independent slots. An unknown page id returns without changing the
    /// preview.
    /// </summary>
    void ShowTransferCollection(Guid? page, bool variants = false)
    {
        if (displayed is null) return;
        PageDocument? selected = page is { } id ? displayed.Pages.FirstOrDefault(p => p.Id == id) : null;
        if (page is not null && selected is null) return;
        Loc.BindDirectionalValue(transferPageTitle, WorkspaceText.T(variants ? "Move.Transfer.PreviewVariants" : "Move.Transfer.Preview", selected is not null ? WorkspaceText.Name(selected.Name) : WorkspaceText.T("Move.Collection.Independent")));
        transferPageId = page; transferIndependent = page is null; transferPreviewVariants = variants;
        IEnumerable<SlotDocument> members = selected?.Slots ?? displayed.IndependentSlots.Select(s => s.Slot);
        // The source is replaced only when the member sequence differs by reference, so an
        // unchanged list keeps its existing items source. A new source is an array snapshot.
        if (transferPageSlots.ItemsSource is not IEnumerable<SlotDocument> current || !current.SequenceEqual(members, ReferenceEqualityComparer.Instance))
            transferPageSlots.ItemsSource = members.ToArray();
        transferPageSurface.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Destinations are cleared at once. The preview stays until the last action and a short delay
    /// complete. A failure of the awaited action becomes a notice instead of escaping this `async
    /// void`. The preview is hidden only if no new reorder has started meanwhile.
    /// </summary>
    async void HideTransferPageAfterGesture()
    {
        ClearCollectionDestinations();
        try { await LastAction!; await Task.Delay(230); }
        catch (Exception error) when (error is not OutOfMemoryException) { model.ReportPresentationFailure(IssueCopy.Text("Studio.Notice.MoveUnconfirmed", "The move ended with an unconfirmed result."), error); }
        if (!IsReordering) HideTransferCollection();
    }
    async Task<SlotTransferResult> SubmitSlotTransfer(SlotTransferIntent intent)
    {
        // The variant is kept only when the moved slot is the selected one.
        Guid? retainedVariant = slotTarget?.SlotId == intent.SlotId ? variantId : null;
        long selection = selectionGeneration;
        SlotTransferResult result = await model.ExecuteSlotTransferAsync(intent);
        // Skips all view work when the view is disposed or the transfer's context is no longer
        // shown; the result is still returned.
        if (!reorderDisposed && model.IsAuthoringContextVisible(intent.Context))
        {
            // An accepted transfer announces the slot's 1-based position in the destination; a
            // rejected one announces the model's reason.
            AnnounceReorder(result.Accepted ? WorkspaceText.T(intent.Destination.Kind == ReorderCollectionKind.IndependentSlots ? "Move.Transfer.MovedIndependent" : "Move.Transfer.MovedPage", result.DestinationMembers.IndexOf(intent.SlotId) + 1) : WorkspaceText.MoveReason(result));
            // Selection follows the slot only when the transfer was accepted, a working state
            // exists and no profile switch bumped the generation. The pending entry is keyed by
            // the working revision and applied by the `Refresh` call that follows.
            if (result.Accepted && result.State.Working is { } working && selection == selectionGeneration)
            {
                pendingTransferSelection = (working.Content.Revision, intent, retainedVariant, selection); transferPageSurface.Visibility = Visibility.Collapsed; Refresh();
            }
            else Refresh();
        }
        return result;
    }
    /// <summary>
    /// A pending selection is discarded after a generation change or when another profile is
    /// displayed. It keeps waiting while the displayed revision is older: pending 12 with displayed
    /// 11 waits; at 12 it applies and moves navigation to the destination.
    /// </summary>
    void ApplyTransferSelection()
    {
        if (pendingTransferSelection is not { } pending) return;
        if (selectionGeneration != pending.AuthoringGeneration || displayed?.Id != pending.Intent.Context.Workspace.ProfileId)
        {
            pendingTransferSelection = null;
            return;
        }
        if (displayed!.Revision < pending.Revision) return;
        pendingTransferSelection = null;
        navigationIndependent = pending.Intent.Destination.Kind == ReorderCollectionKind.IndependentSlots;
        // Only page destinations carry a page id; for an independent destination `pageId` keeps
        // its value and is not used in the target.
        if (pending.Intent.Destination.PageId is { } destinationPage) pageId = destinationPage;
        slotTarget = new SlotTarget(displayed.Id, navigationIndependent ? new IndependentLocation() : new PageLocalLocation(pageId!.Value), pending.Intent.SlotId);
        variantId = pending.RetainedVariant;
    }
    /// <summary>
    /// Slots requires a selected page and Variants a selected slot; otherwise, or with no content,
    /// the result is null. Value equality of these records is what submissions use to confirm the
    /// list still shows the collection they moved in.
    /// </summary>
    NorreVio.Core.Application.ReorderCollection? Collection(ListBox list) => displayed is null ? null : list == Pages ? new NorreVio.Core.Application.ReorderCollection(displayed.Id, ReorderCollectionKind.Pages) : list == Independent ? new NorreVio.Core.Application.ReorderCollection(displayed.Id, ReorderCollectionKind.IndependentSlots) : list == Slots && pageId is { } id ? new NorreVio.Core.Application.ReorderCollection(displayed.Id, ReorderCollectionKind.PageSlots, id) : list == Variants && slotTarget is { } t ? new NorreVio.Core.Application.ReorderCollection(displayed.Id, ReorderCollectionKind.Variants, Slot: t) : null;
    void AnnounceReorder(object text)
    {
        Loc.BindDirectionalValue(reorderAnnouncement, text);
        Loc.BindDirectionalToolTip(reorderAnnouncement, text);
        Loc.BindValue(reorderAnnouncement, AutomationProperties.NameProperty, text);
        // Reuses the element's automation peer or creates one. A live-region change, with the
        // polite setting from initialisation, lets assistive technology read the new text.
        AutomationPeer? peer = UIElementAutomationPeer.FromElement(reorderAnnouncement) ?? UIElementAutomationPeer.CreatePeerForElement(reorderAnnouncement);
        if (peer is null) return;
        peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
    async Task<ReorderResult> SubmitReorder(ListBox list, ReorderIntent intent)
    {
        long selection = selectionGeneration;
        ReorderResult result = await model.ExecuteReorderAsync(intent);
        // Returns the result without view updates when the view is disposed or unloaded, the list
        // now shows another collection, the generation changed, or a different workspace is
        // current.
        if (reorderDisposed || !IsLoaded || Collection(list) != intent.Collection || selection != selectionGeneration || model.CaptureAuthoringContext()?.Workspace != intent.Workspace) return result;
        if (result.Disposition == ReorderDisposition.NoChange) { AnnounceReorder(WorkspaceText.T("Move.Unchanged")); return result; }
        int index = result.OrderedMembers.IndexOf(intent.MovingId);
        // The position is 1-based: a member ending at index 2 of 5 is announced as 3 of 5.
        AnnounceReorder(result.Accepted ? WorkspaceText.T("Move.Moved", index + 1, result.OrderedMembers.Length, WorkspaceText.MoveDisposition(result.Disposition)) : WorkspaceText.MoveReason(result));
        // Focus is tied to the working revision, or to the intent's revision when no working state
        // came back, for `RestoreReorderFocus` to match.
        reorderFocus = (list, intent, result.State.Working?.Content.Revision ?? intent.WorkingRevision, selection);
        RestoreReorderFocus();
        return result;
    }
    void RefreshReordering()
    {
        foreach (NorreVio.Desktop.Studio.StudioCollectionReorder o in reorderers.Values) o.Refresh();
        // A visible preview is redrawn from the current content with its previous target and mode.
        if (transferPageSurface.IsVisible && (transferPageId is not null || transferIndependent)) ShowTransferCollection(transferPageId, transferPreviewVariants);
        RestoreReorderFocus();
    }
}
