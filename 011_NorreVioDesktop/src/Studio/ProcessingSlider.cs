/*
 * A Slider that handles mouse dragging itself. A left press captures the mouse and jumps the value
 * to the pointer, movement updates the value while captured with the button held, and release
 * applies the final position. The dragging flag is the shared state linking these handlers, so
 * losing capture mid-drag is reported as a cancellation. Separate events tell owners when a
 * gesture starts, completes or is cancelled, and when an automation client sets a value. A custom
 * automation peer validates those values before applying them.
 */
namespace NorreVio.Desktop.Studio;

public sealed class ProcessingSlider : System.Windows.Controls.Slider
{
    /// <summary>
    /// Set only after a successful capture on press. It is cleared on release, on capture loss and
    /// by CancelPendingGesture.
    /// </summary>
    private bool dragging;
    internal event Action? PointerGestureStarting;
    internal event Action? PointerGestureCompleted;
    internal event Action? PointerGestureCancelled;
    internal event Action? AccessibleValueCommitted;

    /// <summary>
    /// The flag is cleared before capture is released, so OnLostMouseCapture sees false and raises
    /// no PointerGestureCancelled.
    /// </summary>
    internal void CancelPendingGesture()
    {
        dragging = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    protected override void OnPreviewMouseLeftButtonDown(
        System.Windows.Input.MouseButtonEventArgs e)
    {
        // Starting is raised before the capture attempt. If the track is missing or capture fails,
        // Cancelled follows immediately.
        PointerGestureStarting?.Invoke();
        Focus();
        if (Template.FindName("PART_Track", this)
                is System.Windows.Controls.Primitives.Track
            && CaptureMouse())
        {
            dragging = true;
            MoveTo(e.GetPosition(this));
            e.Handled = true;
        }
        else
        {
            PointerGestureCancelled?.Invoke();
            // The press is marked handled in both branches, so the base Slider never processes it.
            e.Handled = true;
        }
    }

    protected override void OnPreviewMouseMove(
        System.Windows.Input.MouseEventArgs e)
    {
        // Movement is applied only while dragging, captured and pressed. Any other case goes to
        // the base behaviour.
        if (dragging && IsMouseCaptured
            && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            MoveTo(e.GetPosition(this));
            e.Handled = true;
        }
        else base.OnPreviewMouseMove(e);
    }

    protected override void OnPreviewMouseLeftButtonUp(
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (dragging)
        {
            // The final value is set before the flag is cleared. ReleaseMouseCapture then triggers
            // OnLostMouseCapture with the flag already false, so only Completed is raised.
            MoveTo(e.GetPosition(this));
            dragging = false;
            ReleaseMouseCapture();
            e.Handled = true;
            PointerGestureCompleted?.Invoke();
        }
        else base.OnPreviewMouseLeftButtonUp(e);
    }

    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        // The flag is read before it is cleared, so Cancelled fires only when capture is lost
        // mid-drag.
        var finish = dragging;
        dragging = false;
        if (finish) PointerGestureCancelled?.Invoke();
        base.OnLostMouseCapture(e);
    }

    protected override System.Windows.Automation.Peers.AutomationPeer
        OnCreateAutomationPeer()
        => new ProcessingPeer(this);

    private sealed class ProcessingPeer(ProcessingSlider owner)
        : System.Windows.Automation.Peers.SliderAutomationPeer(owner),
          System.Windows.Automation.Provider.IRangeValueProvider
    {
        /// <summary>
        /// Returning the peer itself for RangeValue routes automation through the validated
        /// interface members below instead of the base provider.
        /// </summary>
        public override object? GetPattern(
            System.Windows.Automation.Peers.PatternInterface patternInterface)
            => patternInterface == System.Windows.Automation.Peers.PatternInterface.RangeValue
                ? this
                : base.GetPattern(patternInterface);

        bool System.Windows.Automation.Provider.IRangeValueProvider.IsReadOnly
            => !owner.IsEnabled;
        double System.Windows.Automation.Provider.IRangeValueProvider.LargeChange
            => owner.LargeChange;
        double System.Windows.Automation.Provider.IRangeValueProvider.SmallChange
            => owner.SmallChange;
        double System.Windows.Automation.Provider.IRangeValueProvider.Minimum
            => owner.Minimum;
        double System.Windows.Automation.Provider.IRangeValueProvider.Maximum
            => owner.Maximum;
        double System.Windows.Automation.Provider.IRangeValueProvider.Value
            => owner.Value;

        /// <summary>
        /// Rejects changes while the slider is disabled, and rejects NaN, infinity or out-of-range
        /// values. SetCurrentValue keeps any binding on Value in place.
        /// </summary>
        void System.Windows.Automation.Provider.IRangeValueProvider.SetValue(double value)
        {
            if (!owner.IsEnabled)
                throw new System.Windows.Automation.ElementNotEnabledException();
            if (!double.IsFinite(value) || value < owner.Minimum
                || value > owner.Maximum)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            owner.SetCurrentValue(
                System.Windows.Controls.Primitives.RangeBase.ValueProperty,
                value);
            owner.AccessibleValueCommitted?.Invoke();
        }
    }

    private void MoveTo(System.Windows.Point point)
    {
        if (Template.FindName("PART_Track", this)
                is not System.Windows.Controls.Primitives.Track track)
            return;
        var value = track.ValueFromPoint(TranslatePoint(point, track));
        if (!double.IsFinite(value)) return;
        // Snaps relative to Minimum. With Minimum 0, TickFrequency 10 and a raw value of 25, 2.5
        // rounds away from zero to 3, giving 30 before the clamp.
        if (IsSnapToTickEnabled && TickFrequency > 0)
            value = Minimum + Math.Round(
                (value - Minimum) / TickFrequency,
                MidpointRounding.AwayFromZero) * TickFrequency;
        SetCurrentValue(ValueProperty, Math.Clamp(value, Minimum, Maximum));
    }
}
