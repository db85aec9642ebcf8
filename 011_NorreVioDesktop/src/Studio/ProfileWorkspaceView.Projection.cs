/*
 * Copies the selected profile, slot and variant into the workspace editors, works out which
 * actions are enabled, and shows the status line. ProjectFields sets the rebinding flag while it
 * writes values, then restores the previous flag and refreshes the variant context, the waveform
 * and enablement. SetEnabled gates each action button on read-only state, selection, WAV import
 * and any active recording. RefreshStatus picks the status text and colour and also ends in
 * SetEnabled. Measuring helpers supply heights for layout, and Tagged searches the visual tree for
 * the realized Variant cell strip.
 */
using System.Windows;
using System.Windows.Controls;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    /// <summary>Shows the selected Profile, Slot and Variant values in their editors, choices and sliders.</summary>
    private void ProjectFields()
    {
        // The earlier value is saved and restored rather than reset to false, so a call nested
        // inside another rebinding section leaves the outer flag set.
        var saved = rebinding;
        rebinding = true;
        try
        {
            var profile = displayed;
            var slot = SelectedSlot;
            var variant = SelectedVariant;
            var culture = LocalizationService.Current.Culture;
            var editable = model.Workspace is { IsReadOnly: false };
            ProjectNumber("ProfilePitch", profile?.Processing.PitchSemitones, "0.0", Target(pageOnly: true)!);
            ProjectNumber("ProfileSpeed", profile?.Processing.Speed, "0.0", Target(pageOnly: true)!);
            // The slot gain target is built only when a slot is selected, and the variant gain
            // target only when a variant is selected; otherwise null is passed.
            ProjectStepNumber("SlotGain", slot?.Defaults.Gain, (slot is null ? null : Target(slotOnly: true))!);
            ProjectStepNumber("VariantGain", variant?.Settings.Gain, (variant is null ? null : Target())!);
            if (profile is not null)
            {
                ProjectSlider(pitchSlider, profile.Processing.PitchSemitones);
                ProjectSlider(speedSlider, profile.Processing.Speed);
            }
            // Both sliders are disabled when there is no workspace, when it is read-only, or when
            // no profile is shown.
            pitchSlider.IsEnabled = speedSlider.IsEnabled = editable && profile is not null;
            Loc.BindValue(effectivePitch, TextBlock.TextProperty, DecimalProcessing(profile?.Processing.PitchSemitones));
            Loc.BindValue(effectiveSpeed, TextBlock.TextProperty, DecimalProcessing(profile?.Processing.Speed));
            policyBox.SelectedValue = profile?.Policy;
            modeBox.SelectedValue = slot?.Mode;
            // Index 0 means the variant inherits the slot's default gain (its own Gain is null), 1
            // means it has a custom gain, and -1 clears the choice when no variant is selected.
            gainModeBox.SelectedIndex = variant is null ? -1 : variant.Settings.Gain is null ? 0 : 1;
            customGainFields.Visibility = variant?.Settings.Gain is null ? Visibility.Collapsed : Visibility.Visible;
            // With no variant selected, both the custom fields and the inherited text are
            // collapsed; with a variant, exactly one of them is visible.
            inheritedGain.Visibility = variant is not null && variant.Settings.Gain is null ? Visibility.Visible : Visibility.Collapsed;
            Loc.BindValue(inheritedGain, TextBlock.TextProperty, slot is null ? "" : StudioNumberText.Format(slot.Defaults.Gain, culture));
            ProjectCompanionSlider("SlotGainSlider", slot?.Defaults.Gain, editable && slot is not null);
            // The variant slider shows the slot default as a fallback when the variant has no gain
            // of its own, but it is enabled only when the variant has a custom gain.
            ProjectCompanionSlider("VariantGainSlider", variant?.Settings.Gain ?? slot?.Defaults.Gain,
                editable && variant?.Settings.Gain is not null);
        }
        finally { rebinding = saved; }
        // These run after the flag is restored, outside the try block.
        RefreshVariantContext();
        RefreshWaveform();
        SetEnabled();
    }

    /// <summary>Which workspace actions the current selection, access and running work allow.</summary>
    private void SetEnabled()
    {
        // Editing also needs a displayed profile and no WAV import in progress.
        var editable = model.Workspace is { IsReadOnly: false } && displayed is not null && !importingWavs;
        var recording = model.Recording?.IsActive == true;
        void Enable(string id, bool value)
        {
            if (actions.TryGetValue(id, out var button)) button.IsEnabled = value;
        }
        Enable("AddPage", editable);
        Enable("DeletePage", editable && pageId is not null);
        Enable("AddSlot", editable && pageId is not null);
        // navigationIndependent decides whether DeleteSlot or DeleteIndependentSlot can be
        // enabled; both are never enabled at once.
        Enable("DeleteSlot", editable && SelectedSlot is not null && !navigationIndependent);
        Enable("AddIndependentSlot", editable);
        Enable("DeleteIndependentSlot", editable && SelectedSlot is not null && navigationIndependent);
        Enable("AddVariant", editable && SelectedSlot is not null && !recording);
        // An unknown availability (null) still allows recording; only a known unavailable result
        // disables it.
        Enable("RecordVariant", editable && SelectedSlot is not null && !recording && recordingAvailability is not { Available: false });
        Enable("DeleteVariant", editable && SelectedVariant is not null && !recording);
        Enable("ReplaceVariantAsset", editable && SelectedVariant is not null && !recording);
        // Preview stays enabled while a preview is preparing or playing, even when a new start is
        // not allowed.
        Enable("PreviewVariant", PreviewStartAllowed() || model.Preview is { Stage: PreviewStage.Preparing or PreviewStage.Playing });
        policyBox.IsEnabled = editable;
        modeBox.IsEnabled = editable && SelectedSlot is not null;
        gainModeBox.IsEnabled = editable && SelectedVariant is not null;
        ObserveRecording(ContextFor(Target(slotOnly: true)));
        PresentRecordingInspection();
        RefreshSourceRecheck();
    }

    /// <summary>The latest authoring outcome, capture prompt and lost-draft notice below the workspace.</summary>
    private void RefreshStatus()
    {
        // The capture prompt wins over a failure, and a failure wins over the normal status.
        var capturing = model.Keyboard.Capturing || model.Keyboard.CaptureScopeRequested;
        Loc.BindValue(operationStatus, TextBlock.TextProperty,
            capturing ? model.CaptureText : model.AuthoringFailure ?? model.AuthoringStatus);
        // The warning colour is used whenever a failure exists, even while the capture prompt is
        // showing.
        operationStatus.SetResourceReference(TextBlock.ForegroundProperty,
            model.AuthoringFailure is null ? "Studio.Secondary" : "Studio.Warning");
        draftNotice.Visibility = string.IsNullOrEmpty(draftNotice.Text) ? Visibility.Collapsed : Visibility.Visible;
        PresentGroupedDiagnostics(model.AuthoringIssues);
        RefreshInlineBindings();
        SetEnabled();
    }

    private void HideBindingFeedback()
    {
        BindingFeedback.IsOpen = false;
        // Records the last authoring result as presented and keeps the previous one when there is
        // no result yet.
        presentedBindingResult = model.LastAuthoringResult ?? presentedBindingResult;
    }

    /// <summary>The height an element needs at the given width.</summary>
    private static double MeasuredHeight(FrameworkElement element, double width)
    {
        // An infinite height leaves the desired height unconstrained, and a negative width is
        // clamped to zero.
        element.Measure(new Size(Math.Max(0, width), double.PositiveInfinity));
        return element.DesiredSize.Height;
    }

    /// <summary>The height above a shortcut list: the panel's top padding, its heading and its column headers.</summary>
    private double HeaderHeight(FrameworkElement panel, FrameworkElement heading)
    {
        var headers = heading == PositionBindingsHeading ? PositionBindingHeaders : IndependentBindingHeaders;
        // Reads DesiredSize, so the heading and headers must already be measured; for example,
        // padding 8 + heading 20 + margins 4 and 4 + headers 24 gives 60.
        return (panel is Border border ? border.Padding.Top : 0) + heading.DesiredSize.Height + heading.Margin.Top
            + heading.Margin.Bottom + headers.DesiredSize.Height;
    }

    private const string VariantCellsTag = "NorreVio.VariantCells";

    /// <summary>The cell strip of the first realized Variant row, which the table header lines up with.</summary>
    private UIElement VariantCellsElement => Tagged(Variants) ?? Variants;

    /// <summary>
    /// Searches depth first in child order and returns the first tagged element, so the first
    /// realized row in visual order wins.
    /// </summary>
    private static FrameworkElement? Tagged(DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement { Tag: VariantCellsTag } cells) return cells;
            if (Tagged(child) is { } found) return found;
        }
        return null;
    }
}
