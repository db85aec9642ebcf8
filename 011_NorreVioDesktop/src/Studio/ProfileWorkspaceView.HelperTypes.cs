/*
 * Helper types for the profile workspace. TransferVariantsAsync sends a variant move to the model
 * and announces or refreshes only if the same workspace is still shown. Several one-way converters
 * turn enum choices into localized labels, counts into pluralized text, and table cells into text
 * or brushes through the view. RecordingEnvelope keeps a rolling window of 64 input peaks and
 * draws them on a decibel scale. VariantTableColumns holds five bindable column widths with change
 * notification, and ReportingIcons builds stroked line icons from stored path data.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Immutable;
using System.Globalization;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    internal enum WorkspaceArrangement { Ordinary, Wide, Tabbed, UltraWide }

    /// <summary>
    /// Builds a selection intent whose selected ids follow intent.OrderedMembers, then passes the
    /// target slot's current variant ids to the model. After the await, it announces the outcome. A
    /// successful move also hides the transfer page and refreshes.
    /// </summary>
    private async Task<ReorderResult> TransferVariantsAsync(ReorderIntent intent, ImmutableArray<Guid> selection, SlotTarget target)
    {
        WorkspaceSelectionIntent selectionIntent = new(
            intent.RequestId,
            new WorkspaceAuthoringContext(intent.Workspace, intent.WorkingRevision, null, (SlotTarget?)null, null),
            intent.EffectiveRevision,
            intent.Collection,
            InOrder(selection, intent.OrderedMembers),
            intent.OrderedMembers);
        ProfileDocument? document = displayed;
        SlotDocument? slot = document is not null ? SlotOwnership.FindSlot(document, target) : null;
        // When there is no displayed document, or the target slot is not found, the existing list
        // is empty.
        ImmutableArray<Guid> existing = slot is null ? ImmutableArray<Guid>.Empty : slot.Variants.Select(v => v.Id).ToImmutableArray();
        ReorderResult result = await model.ExecuteVariantTransferAsync(selectionIntent, target, existing);
        // If the view was disposed or unloaded during the await, or another workspace is now open,
        // the result is returned without announcing or refreshing.
        if (reorderDisposed || !IsLoaded || model.CaptureAuthoringContext(null, null, null)?.Workspace != intent.Workspace) return result;
        AnnounceReorder(result.Accepted
            ? WorkspaceText.T("Move.Transfer.MovedVariants", selectionIntent.Selected.Length, WorkspaceText.Name(slot?.Label ?? ""))
            : WorkspaceText.MoveReason(result));
        if (result.Accepted)
        {
            transferPageSurface.Visibility = Visibility.Collapsed;
            Refresh();
        }
        return result;
    }
}

/// <summary>
/// ToString returns the localized label, so anything that falls back to ToString shows the same
/// text as the display.
/// </summary>
internal sealed record WorkspaceChoice(object Value)
{
    public string DisplaySearchText => ChoiceLabelConverter.Label(Value);
    public override string ToString() => DisplaySearchText;
}

sealed class ChoiceLabelConverter : IMultiValueConverter
{
    /// <summary>
    /// Only values[0] is used. A raw value goes straight to Label, and null yields an empty string
    /// through Label's fallback.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values[0] is not WorkspaceChoice choice) return Label(values[0]!);
        return choice.DisplaySearchText;
    }
    /// <summary>
    /// Known enum members map to localized keys. Any other value uses its own ToString, and null
    /// gives "".
    /// </summary>
    internal static string Label(object value) => value switch
    {
        PlaybackPolicy.IgnoreWhilePlaying => WorkspaceText.T("Policy.Ignore").ToString(),
        PlaybackPolicy.Replace => WorkspaceText.T("Policy.Replace").ToString(),
        PlaybackPolicy.Concurrent => WorkspaceText.T("Policy.Concurrent").ToString(),
        NorreVio.Core.Domain.SelectionMode.Random => WorkspaceText.T("Selection.Random").ToString(),
        NorreVio.Core.Domain.SelectionMode.Sequential => WorkspaceText.T("Selection.Sequential").ToString(),
        VariantGainChoice.Inherit => WorkspaceText.T("Gain.UseSlot").ToString(),
        VariantGainChoice.Custom => WorkspaceText.T("Gain.CustomChoice").ToString(),
        OverlayVisibility.AlwaysVisible => WorkspaceText.T("Behavior.Visibility.Always").ToString(),
        OverlayVisibility.OnDemand => WorkspaceText.T("Behavior.Visibility.OnDemand").ToString(),
        _ => value?.ToString() ?? ""
    };
    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Keeps at most 64 peaks. Appending the 65th drops the oldest, so the bars scroll left as new
/// peaks arrive on the right.
/// </summary>
sealed class RecordingEnvelope : FrameworkElement
{
    private readonly Queue<float> peaks = new(64);
    public void Clear() { peaks.Clear(); InvalidateVisual(); }
    public void Append(float peak)
    {
        if (peaks.Count == 64) peaks.Dequeue();
        peaks.Enqueue(peak);
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Each slot is one sixty-fourth of the width. With fewer than 64 peaks, the bars fill from
        // the left and the rest stays empty.
        double step = ActualWidth / 64, middle = ActualHeight / 2;
        int index = 0;
        // Falls back to fixed brushes when the Studio resources are not found.
        Brush brush = TryFindResource("Studio.Accent") as Brush ?? Brushes.DeepPink;
        dc.DrawLine(new Pen(TryFindResource("Studio.Border") as Brush ?? Brushes.DimGray, 1), new Point(0, middle), new Point(ActualWidth, middle));
        foreach (float peak in peaks)
        {
            // Maps the peak to −60…0 dB and then to 0…1 of the height. For example, 0.1 is −20 dB,
            // giving (−20+60)/60 ≈ 0.67. A peak of 0.001 or less, zero, or a non-finite value
            // draws nothing, and peaks of 1 or more fill the full height.
            double height = peak > 0 && float.IsFinite(peak) ? Math.Clamp((20 * Math.Log10(peak) + 60) / 60, 0, 1) * ActualHeight : 0;
            double x = index++ * step;
            // Bars are centred on the midline, with a 2-pixel gap and at least 1 pixel of width.
            if (height > 0) dc.DrawRoundedRectangle(brush, null, new Rect(x, middle - height / 2, Math.Max(1, step - 2), height), 2, 2);
        }
    }
}

sealed class WorkspaceReorderCountConverter(bool slots) : IMultiValueConverter
{
    /// <summary>
    /// Returns "" for any value that is not an int. Otherwise the slots flag picks the slot or
    /// variant key for the pluralized count.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values[0] is not int count) return "";
        return Localization.LocalizationService.Current.Count(slots ? "Profiles.Card.Slots" : "Profiles.Card.Variants", count);
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Starts with five default widths. SetWidth raises "W"+index, which matches the W0–W4 property
/// names. An index outside 0–4 throws.
/// </summary>
sealed class VariantTableColumns : INotifyPropertyChanged
{
    internal const int Count = 5;
    readonly double[] widths = [90, 90, 120, 110, 100];
    int revision;
    Visibility cellsVisibility = Visibility.Collapsed;
    public event PropertyChangedEventHandler? PropertyChanged;
    public double W0 => widths[0]; public double W1 => widths[1]; public double W2 => widths[2];
    public double W3 => widths[3]; public double W4 => widths[4];
    /// <summary>
    /// Revision raises a change on every set, even the same value. CellsVisibility and SetWidth
    /// raise only on a real change.
    /// </summary>
    public int Revision { get => revision; set { revision = value; Changed(nameof(Revision)); } }
    public Visibility CellsVisibility { get => cellsVisibility; set { if (cellsVisibility == value) return; cellsVisibility = value; Changed(nameof(CellsVisibility)); } }
    internal void SetWidth(int index, double width) { if (widths[index] == width) return; widths[index] = width; Changed("W" + index); }
    internal double Width(int index) => widths[index];
    void Changed(string name) => PropertyChanged?.Invoke(this, new(name));
}

internal sealed class VariantCellConverter(ProfileWorkspaceView view, VariantColumn column, VariantCellMode mode) : IMultiValueConverter
{
    /// <summary>
    /// Uses only the first bound value. In Brush mode a null brush becomes UnsetValue, so the
    /// target falls back to its default.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) => mode switch
    {
        VariantCellMode.Brush => view.VariantCellBrush(values.FirstOrDefault()) ?? DependencyProperty.UnsetValue,
        VariantCellMode.Accessible => view.VariantCell(values.FirstOrDefault(), column, true),
        _ => view.VariantCell(values.FirstOrDefault(), column)
    };
    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

static class ReportingIcons
{
    static readonly IReadOnlyDictionary<string, string> Paths = new Dictionary<string, string>
    {
        ["headset"]="M4,13 L4,10 Q4,2 12,2 Q20,2 20,10 L20,17 Q20,21 15,21 L12,21 M4,11 L7,11 7,17 4,17 Z M17,11 L20,11 20,17 17,17 Z",
        ["report"]="M4,4 L20,4 20,17 10,17 5,21 5,17 4,17 Z M8,8 L16,8 M8,12 L14,12",
        ["bug"]="M8,9 Q8,5 12,5 Q16,5 16,9 L16,16 Q12,22 8,16 Z M12,10 L12,18 M8,11 L4,9 M8,14 L3,14 M8,17 L4,20 M16,11 L20,9 M16,14 L21,14 M16,17 L20,20 M10,5 L8,2 M14,5 L16,2",
        ["bulb"]="M9,18 L15,18 M10,21 L14,21 M9,15 C9,12 5,12 6,7 C7,1 17,1 18,7 C19,12 15,12 15,15 Z",
        ["shield"]="M12,2 L21,6 20,14 Q18,19 12,22 Q6,19 4,14 L3,6 Z M12,7 L12,13 M12,16 L12,17",
        ["layers"]="M3,6 L12,2 21,6 12,11 Z M3,11 L12,16 21,11 M3,16 L12,21 21,16",
        ["microphone"]="M9,5 Q9,2 12,2 Q15,2 15,5 L15,12 Q15,15 12,15 Q9,15 9,12 Z M5,10 L5,12 Q5,19 12,19 Q19,19 19,12 L19,10 M12,19 L12,22 M8,22 L16,22",
        ["waveform"]="M2,11 L2,14 M6,7 L6,18 M10,3 L10,21 M14,6 L14,18 M18,9 L18,16 M22,11 L22,13",
        ["monitor"]="M3,3 L21,3 21,17 3,17 Z M12,17 L12,21 M7,21 L17,21 M8,9 L11,12 16,7",
        ["settings"]="M4,6 L20,6 M4,12 L20,12 M4,18 L20,18 M8,3 L8,9 M16,9 L16,15 M10,15 L10,21",
        ["transfer"]="M3,7 L20,7 16,3 M20,7 L16,11 M21,17 L4,17 8,13 M4,17 L8,21",
        ["gauge"]="M4,19 A10,10 0 1 1 20,19 Z M12,15 L17,7 M7,8 L6,7 M12,6 L12,4 M18,11 L20,10",
        ["image"]="M3,3 L21,3 21,21 3,21 Z M3,17 L9,11 14,17 17,14 21,18 M16,7 A1.5,1.5 0 1 1 15.9,7",
        ["package"]="M3,7 L12,2 21,7 21,18 12,23 3,18 Z M3,7 L12,12 21,7 M12,12 L12,23 M8,4 L17,9 17,13",
        ["activity"]="M3,4 L21,4 21,21 3,21 Z M5,13 L8,13 10,8 13,17 15,12 19,12",
        ["lock"]="M6,10 L18,10 18,22 6,22 Z M8,10 L8,6 Q8,2 12,2 Q16,2 16,6 L16,10 M12,15 L12,18",
        ["eye"]="M2,12 Q12,0 22,12 Q12,24 2,12 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12",
        ["device"]="M3,3 L21,3 21,17 3,17 Z M8,21 L16,21 M12,17 L12,21 M8,10 L11,13 16,7",
        ["history"]="M4,9 A9,9 0 1 1 4,17 M3,3 L3,10 9,10 M12,6 L12,12 16,15",
        ["quota"]="M5,2 L15,2 20,7 20,22 5,22 Z M15,2 L15,7 20,7 M9,12 L16,12 M9,16 L16,16",
        ["send"]="M2,10 L22,2 14,22 10,14 Z M10,14 L22,2",
        ["plus"]="M12,4 L12,20 M4,12 L20,12", ["close"]="M6,6 L18,18 M18,6 L6,18", ["check"]="M4,12 L9,17 20,6",
        ["accessibility"]="M14,4 A2,2 0 1 1 10,4 A2,2 0 1 1 14,4 M4,9 L12,11 20,9 M12,11 L12,15 M12,15 L7,22 M12,15 L17,22"
    };

    /// <summary>
    /// Draws the named path on a 24×24 canvas, and the Viewbox scales it to the requested size. An
    /// unknown name falls back to the report icon. The icon is neither hit-testable nor focusable,
    /// so input goes to the control that hosts it.
    /// </summary>
    internal static FrameworkElement Create(string name, double size = 20, Brush? brush = null)
    {
        Canvas canvas = new() { Width = 24, Height = 24, IsHitTestVisible = false };
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(Paths.GetValueOrDefault(name, Paths["report"])),
            Stroke = brush ?? new SolidColorBrush(Color.FromRgb(88,166,255)),
            StrokeThickness = 1.7,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });
        return new Viewbox { Width = size, Height = size, Child = canvas, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, Focusable = false };
    }
}
