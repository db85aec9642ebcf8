/*
 * Pairs numeric editors with sliders that preview while the pointer drags them and commit when the
 * gesture ends, when an accessibility commit arrives or when a navigation key is released.
 * BuildCompanionSliders wraps the SlotGain and VariantGain editor rows and the timeout box in a
 * two-column grid, with the slider on the left. Each slider is stored in companionSliders with a
 * probe of its live gesture flag, so ProjectCompanionSlider can push model values back without
 * overwriting a drag. Programmatic writes run with rebinding set, and SubmitCompanionNumber
 * returns while that flag is set. The file also makes the delete buttons drop targets during
 * reorder drags and turns a reorder intent into an authoring context.
 */
using System;
using System.Linq;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    /// <summary>
    /// Registers the box so ApplyNumberBoxWidths can recompute its width from the current
    /// textScale, for example 56 × 1.25 = 70; MinWidth is cleared so the fixed width is not held up
    /// by a larger minimum.
    /// </summary>
    private void NumberBox(System.Windows.Controls.TextBox box)
    {
        numberBoxes.Add(box);
        box.MinWidth = 0;
        box.Width = 56 * textScale;
    }

    private void ApplyNumberBoxWidths()
    {
        foreach (var box in numberBoxes)
        {
            box.Width = 56 * textScale;
        }
    }

    private void BuildCompanionSliders()
    {
        // Both gain sliders run from 0 to 4 in steps of 0.1; preview writes culture-formatted text
        // into the editor, and commit goes through SubmitCompanionNumber.
        CompanionSlider(EditorRow("SlotGain"), "SlotGainSlider", editorLabels[editors["SlotGain"]].Display,
            0, 4, 0.1,
            value => ProjectEditorText(editors["SlotGain"], StudioNumberText.Format(value, NorreVio.Localization.LocalizationService.Current.Culture), projectedTargets.GetValueOrDefault(editors["SlotGain"])),
            value => SubmitCompanionNumber("SlotGain", NorreVio.Core.Application.WorkspaceNumberField.SlotGain, value));
        CompanionSlider(EditorRow("VariantGain"), "VariantGainSlider", editorLabels[editors["VariantGain"]].Display,
            0, 4, 0.1,
            value => ProjectEditorText(editors["VariantGain"], StudioNumberText.Format(value, NorreVio.Localization.LocalizationService.Current.Culture), projectedTargets.GetValueOrDefault(editors["VariantGain"])),
            value => SubmitCompanionNumber("VariantGain", NorreVio.Core.Application.WorkspaceNumberField.VariantGain, value));
        // The timeout slider spans 0.5 to 6 seconds, and its preview only rewrites the text box.
        CompanionSlider(timeoutSeconds, "OnDemandTimeoutSlider",
            WorkspaceText.T("Behavior.Timeout.Accessible"), 0.5, 6, 0.1,
            value =>
            {
                // The flag is restored to its saved value rather than cleared, so a nested call
                // made during an outer projection leaves it set.
                var previous = rebinding;
                rebinding = true;
                try { timeoutSeconds.Text = TimeoutText(value); }
                finally { rebinding = previous; }
            },
            SubmitCompanionTimeout);
    }

    private System.Windows.FrameworkElement EditorRow(string id)
    {
        // Returns the editor's parent, so the whole row is wrapped; CompanionSlider then finds the
        // TextBox inside it.
        return (System.Windows.FrameworkElement)editors[id].Parent;
    }

    private void CompanionSlider(
        System.Windows.FrameworkElement field,
        string id,
        object accessible,
        double min,
        double max,
        double step,
        Action<double> preview,
        Action<double> commit)
    {
        // The field must be a direct child of a Panel, or the cast throws.
        var parent = (System.Windows.Controls.Panel)field.Parent;
        var index = parent.Children.IndexOf(field);
        // The field is detached before it goes into the wrapper, because an element can have only
        // one parent; the wrapper is reinserted at the same index to keep the order.
        parent.Children.RemoveAt(index);
        var wrapper = new System.Windows.Controls.Grid();
        wrapper.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        wrapper.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        // If the field is a panel rather than a TextBox, its first TextBox child is registered;
        // First throws if there is none.
        NumberBox(field as System.Windows.Controls.TextBox ?? ((System.Windows.Controls.Panel)field).Children.OfType<System.Windows.Controls.TextBox>().First());
        // Tick snapping at the step keeps values on the step grid; a range of 0 to 4 in 0.1 steps
        // gives 41 positions, and LargeChange is ten steps, which is 1.0 for the gains.
        var slider = Identify(new ProcessingSlider
        {
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            Minimum = min,
            Maximum = max,
            TickFrequency = step,
            SmallChange = step,
            LargeChange = step * 10,
            IsSnapToTickEnabled = true,
            IsMoveToPointEnabled = true,
            AutoToolTipPrecision = 1,
            Height = 30,
            Margin = new System.Windows.Thickness(0, 1, 8, 4),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            MinWidth = 60
        }, id, accessible);
        slider.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Studio.ProcessingSlider");
        wrapper.Children.Add(slider);
        // The slider takes the star column 0 and the field sits in the Auto column 1.
        System.Windows.Controls.Grid.SetColumn(field, 1);
        wrapper.Children.Add(field);
        parent.Children.Insert(index, wrapper);
        // These two flags are captured per slider by the closures below: gesture marks an active
        // pointer drag, and changed marks whether the value moved during that drag.
        bool gesture = false, changed = false;
        slider.PointerGestureStarting += () => { gesture = true; changed = false; };
        // Only value changes made during a pointer gesture on a loaded slider preview; values set
        // by ProjectCompanionSlider outside a gesture produce no preview.
        slider.ValueChanged += (_, _) => { if (gesture && slider.IsLoaded) { changed = true; preview(slider.Value); } };
        // Commits once at the end of the gesture, and only if the value moved, so a press without
        // movement submits nothing.
        slider.PointerGestureCompleted += () => { gesture = false; if (changed) { changed = false; commit(slider.Value); } };
        slider.AccessibleValueCommitted += () => commit(slider.Value);
        slider.PointerGestureCancelled += () => { gesture = false; changed = false; };
        // Releasing any navigation key commits, including Prior and Next (PageUp and PageDown),
        // even when the value did not change, such as Home at the minimum.
        slider.PreviewKeyUp += (_, e) => { if (e.Key is System.Windows.Input.Key.Home or System.Windows.Input.Key.End or System.Windows.Input.Key.Prior or System.Windows.Input.Key.Next or System.Windows.Input.Key.Left or System.Windows.Input.Key.Right or System.Windows.Input.Key.Up or System.Windows.Input.Key.Down) commit(slider.Value); };
        // The gesture flag is stored as a closure, so readers see its live value; registering the
        // same id again replaces the entry.
        companionSliders[id] = (slider, () => gesture);
    }

    private void ProjectCompanionSlider(string id, double? value, bool enabled)
    {
        // Unknown ids are ignored; the enabled state is applied even during a drag, but the value
        // is not.
        if (!companionSliders.TryGetValue(id, out var entry)) return;
        var (slider, gestureActive) = entry;
        slider.IsEnabled = enabled;
        if (gestureActive()) return;
        var previous = rebinding;
        rebinding = true;
        // A null or non-finite value falls back to Minimum, and other values are clamped, so 5.3
        // on a 0–4 slider becomes 4.
        try { slider.Value = value is { } current && double.IsFinite(current) ? Math.Clamp(current, slider.Minimum, slider.Maximum) : slider.Minimum; }
        finally { rebinding = previous; }
    }

    private void SubmitCompanionNumber(string id, NorreVio.Core.Application.WorkspaceNumberField field, double sliderValue)
    {
        // Returns while rebinding is set, so writes made during a projection are never submitted.
        if (!companionSliders.TryGetValue(id, out var entry) || rebinding) return;
        var box = editors[id];
        // The slider's double is narrowed to float before StudioNumberText rounds it.
        var value = StudioNumberText.Round((float)sliderValue);
        // Nothing is submitted when the editor's projected target has no authoring context.
        if (ContextFor(projectedTargets.GetValueOrDefault(box)) is not { } context) return;
        LastAction = SubmitEditor(context, id, box, session => session.SetWorkspaceNumber(context, field, value));
    }

    /// <summary>
    /// Converts seconds to whole milliseconds, so 1.25 becomes 1250; Math.Round rounds exact
    /// midpoints to even by default.
    /// </summary>
    private string TimeoutText(double seconds) => StudioTimeoutText.Format((long)Math.Round(seconds * 1000), NorreVio.Localization.LocalizationService.Current.Culture);

    private void SubmitCompanionTimeout(double seconds)
    {
        // Ignored when no behavior profile is selected; the culture is stored so the same one is
        // used to format this text and to read the projection later.
        if (behaviorProfileId is not { } profileId) return;
        timeoutProjectionCulture = NorreVio.Localization.LocalizationService.Current.Culture;
        model.EditTimeoutText(profileId, TimeoutText(seconds), timeoutProjectionCulture);
        CommitBehaviorTimeout();
    }

    private void InitializeDeleteDrops()
    {
        // The four buttons each map to the collection kind whose items they delete.
        foreach (var registration in new[]
        {
            ("DeletePage", NorreVio.Core.Application.ReorderCollectionKind.Pages),
            ("DeleteSlot", NorreVio.Core.Application.ReorderCollectionKind.PageSlots),
            ("DeleteIndependentSlot", NorreVio.Core.Application.ReorderCollectionKind.IndependentSlots),
            ("DeleteVariant", NorreVio.Core.Application.ReorderCollectionKind.Variants)
        })
        {
            var kind = registration.Item2;
            var button = actions[registration.Item1];
            button.AllowDrop = true;
            button.PreviewDragEnter += (_, e) => Delete(sender => sender.PreviewDragEnter(e), button);
            // DragOver reuses the PreviewDragEnter handling, so it repeats as the pointer moves
            // over the button.
            button.PreviewDragOver += (_, e) => Delete(sender => sender.PreviewDragEnter(e), button);
            button.PreviewDragLeave += (_, e) => Delete(sender => sender.PreviewDragLeave(e), button);
            button.PreviewDrop += (_, e) => Delete(sender => sender.PreviewDrop(e), button);
            foreach (var reorder in reorderers.Values)
            {
                // Every reorderer is subscribed once per button, so one drag start calls
                // ShowDelete four times, once for each kind and button pair.
                reorder.DragStarted += intent => ShowDelete(kind, button, intent);
                reorder.DragFinished += () => SettleDelete();
            }
            NorreVio.Localization.Wpf.Loc.BindValue(button, System.Windows.Automation.AutomationProperties.HelpTextProperty, WorkspaceText.T("Move.Delete.Help"));
        }
    }

    /// <summary>
    /// True only when the target sits directly in a WrapPanel.
    /// </summary>
    internal static bool KeepsDeleteDropGeometry(System.Windows.FrameworkElement target) => target.Parent is System.Windows.Controls.WrapPanel;

    /// <summary>
    /// For Pages the moving id becomes PageId; PageSlots requires collection.PageId to be set;
    /// IndependentSlots carries no page; Variants takes the page only from a page-local slot,
    /// otherwise null; any other kind throws ArgumentOutOfRangeException.
    /// </summary>
    internal static NorreVio.Core.Application.WorkspaceAuthoringContext DeleteDropContext(NorreVio.Core.Application.ReorderIntent intent)
    {
        var collection = intent.Collection;
        return collection.Kind switch
        {
            NorreVio.Core.Application.ReorderCollectionKind.Pages => new(intent.Workspace, intent.WorkingRevision, PageId: intent.MovingId),
            NorreVio.Core.Application.ReorderCollectionKind.PageSlots => new(
                intent.Workspace,
                intent.WorkingRevision,
                PageId: collection.PageId,
                Slot: new NorreVio.Core.Domain.SlotTarget(collection.ProfileId, new NorreVio.Core.Domain.PageLocalLocation(collection.PageId!.Value), intent.MovingId)),
            NorreVio.Core.Application.ReorderCollectionKind.IndependentSlots => new(
                intent.Workspace,
                intent.WorkingRevision,
                Slot: new NorreVio.Core.Domain.SlotTarget(collection.ProfileId, new NorreVio.Core.Domain.IndependentLocation(), intent.MovingId)),
            NorreVio.Core.Application.ReorderCollectionKind.Variants => new(intent.Workspace, intent.WorkingRevision, (collection.Slot.Location as NorreVio.Core.Domain.PageLocalLocation)?.PageId, collection.Slot, intent.MovingId),
            _ => throw new ArgumentOutOfRangeException(nameof(intent))
        };
    }
}
