/*
 * Builds the presentation side of the profile workspace view: a cached lookup of audio-validation
 * rows for the visible slot, the selection accessors, list configuration and rescaling.
 * ValidationRow rebuilds its per-variant dictionary only when the validation result or the slot
 * target changes, and it drops results that belong to another profile revision or asset.
 * ConfigureList sets virtualization and an item container style for each list, and picks the
 * automation name path from the list's name. ApplyPresentation stores the text scale, then
 * reapplies widths, layout, binding headers and the inline binding grids' columns before
 * refreshing those bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Data;
using System.Threading.Tasks;
using System.Windows.Media;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;

using Binding = System.Windows.Data.Binding;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView : UserControl, IDisposable
{
    /// <summary>
    /// Returns null when no audio validation exists, when it belongs to another profile id or
    /// revision, or when no slot is selected, so a result from an older revision is never shown
    /// against edited data.
    /// </summary>
    private EffectiveVariantValidation? ValidationRow(ProfileDocument profile, VariantDocument variant)
    {
        var audio = model.AuthoringState?.Validation?.AudioValidation;
        if (audio is null || audio.ProfileId != profile.Id || audio.ProfileRevision != profile.Revision || slotTarget is null)
            return null;
        // The cache is keyed on the validation result and the slot target together and is rebuilt
        // only when either one differs, so repeated calls for each row cost one dictionary lookup.
        if (validationRows is not { } cached || cached.Result != audio || cached.Target != slotTarget)
        {
            var rows = new Dictionary<Guid, EffectiveVariantValidation>();
            foreach (var row in audio.Variants)
                if (row.SlotId == slotTarget.SlotId && row.Location == slotTarget.Location)
                    rows.TryAdd(row.VariantId, row);
            validationRows = (audio, slotTarget, rows);
        }
        // A matching id is still rejected when the variant's asset no longer equals the validated
        // asset, for example after the asset has been replaced.
        return validationRows.Value.Rows.TryGetValue(variant.Id, out var result) && result.Asset == variant.Asset ? result : null;
    }

    public Guid? SelectedPageId => pageId;

    public SlotTarget? SelectedSlotTarget => slotTarget;

    public Guid? SelectedVariantId => variantId;

    public event EventHandler? BackRequested;

    public Task? LastAction { get; private set; }

    internal bool RetainWhileHidden { get; set; }

    internal void CancelVisibleGestures() => CancelReordering();

    private static void ConfigureList(ListBox list)
    {
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        ScrollViewer.SetCanContentScroll(list, true);
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
        // A cache length of zero realizes only the visible containers, and recycling reuses them
        // while scrolling.
        VirtualizingPanel.SetCacheLength(list, new VirtualizationCacheLength(0));
        // The new style is based on the implicit ListBoxItem style when one is found, so the
        // theme's setters are kept under the added ones.
        var style = new Style(typeof(ListBoxItem), list.TryFindResource(typeof(ListBoxItem)) as Style);
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4)));
        var bindingList = list.Name is "ProfileBindingsList" or "IndependentBindingsList";
        // Binding lists get a bare Border around a ContentPresenter, with no margin or minimum
        // height; the border's padding follows the item's Padding of 4.
        if (bindingList)
        {
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0d));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border }));
        }
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.FontSizeProperty, new DynamicResourceExtension("Studio.BodySize")));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, list.TryFindResource("Studio.FocusVisual")));
        // For example, "Pages" binds the automation name to Name, the two binding lists bind it to
        // Display, and every other list binds it to Label.
        var namePath = list.Name == "Pages" ? "Name" : bindingList ? "Display" : "Label";
        style.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding(namePath)));
        list.ItemContainerStyle = style;
    }

    private void Changed(object? sender, EventArgs e) => Refresh();

    public void ApplyPresentation(double scale)
    {
        textScale = scale;
        ApplyNumberBoxWidths();
        ApplyLayout(true);
        RebuildBindingHeaders();
        foreach (var binding in inlineBindings.Values)
        {
            if (binding.Surface is not Grid reusable) continue;
            // Columns are cleared before they are rebuilt, so reused grids do not gain extra
            // columns on each rescale.
            reusable.ColumnDefinitions.Clear();
            // Position and IndependentSlot rows get the multi-column layout, with the flag true
            // only for Position; every other kind gets a single column.
            if (binding.Row.Kind is WorkspaceBindingField.Position or WorkspaceBindingField.IndependentSlot) BindingColumns(reusable, binding.Row.Kind == WorkspaceBindingField.Position);
            else reusable.ColumnDefinitions.Add(new());
        }
        RefreshInlineBindings();
    }
}
