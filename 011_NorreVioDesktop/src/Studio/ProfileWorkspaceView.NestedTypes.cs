using System.Buffers;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Input;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using Binding = NorreVio.Core.Domain.Binding;
using Wpf = System.Windows;
using Controls = System.Windows.Controls;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView : UserControl, IDisposable
{
    /// <summary>Snapshot of the variant card currently being shown.</summary>
    private sealed partial record VariantDetailContext(Guid Profile, long Revision, SlotTarget Slot, Guid? Variant,
        AssetReference? Asset, ProfileProcessing Processing, long Selection, long? SourceEvidence, float MasterGain, LocalOutputPreference Output);

    /// <summary>One binding row of the workspace, with its display texts and physical binding.</summary>
    private record BindingRow(WorkspaceBindingField Kind, int? Position, Guid? SlotId, string Display,
        string OwnerLabel = "", string Examples = "", string KeyLabel = "", string Exact = "")
    {
        public string Identity => $"{Kind}:{Position}:{SlotId}";

        /// <summary>Exact Mapping occurrence, or null for a preserved unknown mapping identity.</summary>
        internal Binding? PhysicalBinding { get; init; }
    }

    private sealed record InlineBinding(BindingRow Row, FrameworkElement Surface, StudioKeyCaptureField Field)
    {
        internal Button Key => Field.KeyButton;
        internal Button Cancel => Field.CancelButton;
        internal Button Clear => Field.ClearButton;
    }

    /// <summary>A physical-key display split into parts joined by a separator.</summary>
    private sealed record BindingTextParts(string Separator, object[] Parts)
    {
        public override string ToString() => string.Join(Separator, Parts.Select(p => p.ToString()));
    }

    /// <summary>
    /// Physical-key display. 'Exact' uses the full binding format when a binding is present;
    /// otherwise the shorter described label is shown.
    /// </summary>
    private sealed record BindingKeyText(Binding? Value, bool Exact = false)
    {
        public override string ToString()
        {
            // Direction follows the localized display, not stale Windows RightToLeft state.
            var (label, rtl) = StudioBindingLabel.Describe(Value!);
            var main = Exact && Value is not null ? BindingPresentation.Format(Value) : label.ToString() ?? "";
            return LocalizationService.Current.IsRightToLeft && (Exact && Value is not null || rtl)
                ? "\u2066" + main + "\u2069" : main;
        }
    }

    /// <summary>Placeholder recording row with a changeable detail text.</summary>
    private sealed class ProvisionalRecordingRow(Guid operationId) : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public Guid OperationId { get; } = operationId;
        public object Label => WorkspaceText.T("Recording.ProvisionalLabel");
        public object Detail
        {
            get;
            set { if (Equals(field, value)) return; field = value; PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(Detail))); }
        } = WorkspaceText.T("Recording.ProvisionalReady");
    }

    /// <summary>An in-place name edit for a list row.</summary>
    private sealed class NameDraft(WorkspaceAuthoringContext context, WorkspaceTextField field, TextBlock label, ListBox list, long selection)
    {
        internal readonly WorkspaceAuthoringContext Context = context;
        internal readonly WorkspaceTextField Field = field;
        internal readonly TextBlock Label = label;
        internal readonly ListBox List = list;
        internal readonly long Selection = selection;
        internal readonly string Original = label.Text;
        internal readonly TextBox Box = new() { Text = label.Text, MinWidth = 40, Padding = new(3, 1, 3, 1) };
        internal bool Submitting;
    }

    /// <summary>Pending processing value edit for one card.</summary>
    private sealed class ProcessingDraft(WorkspaceAuthoringContext context, float original)
    {
        internal readonly WorkspaceAuthoringContext Context = context;
        internal float Original = original, Value = original;
        internal long Version, ReadyVersion, AcceptedRevision, AcceptedVersion;
        internal bool Submitting;
        internal float? SubmittedValue;
        internal float? PrecedingNumericValue;
    }

    /// <summary>Selects the provisional template for provisional recording rows.</summary>
    private sealed class RecordingRowTemplate(DataTemplate normal, DataTemplate provisional) : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container) =>
            item is ProvisionalRecordingRow ? provisional : normal;
    }

    /// <summary>Displays the first bound value as text.</summary>
    private sealed class RecordingRowDisplay : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) => values[0]?.ToString() ?? "";
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>Decorative, hit-test invisible file-drag cue drawn over a row.</summary>
    private sealed class FileImportCue : Adorner
    {
        internal FileImportCue(UIElement row) : base(row) => IsHitTestVisible = false;
        protected override void OnRender(DrawingContext drawing)
        {
            var stroke = SystemParameters.HighContrast ? SystemColors.HighlightBrush : (Brush)((FrameworkElement)AdornedElement).FindResource("Studio.Accent");
            drawing.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(32, 0xe3, 0x3e, 0x99)),
                new Pen(stroke, 2), new Rect(new Point(1, 1), new Size(Math.Max(0, ActualWidth - 2), Math.Max(0, ActualHeight - 2))), 5, 5);
        }
    }
}
