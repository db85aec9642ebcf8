/*
 * Shows a borderless, transparent, rounded splash window with three animated cards cycling through
 * a stack and, below them, a rotating localized message. The constructor builds the visual tree,
 * with each card canvas coming from Card along with its own looping, name-targeted storyboard.
 * StartAnimation begins those storyboards at staggered phases, and StartMessages shuffles thirty
 * message keys and swaps the text on a dispatcher timer. Dismiss stops the rotation, may pass
 * foreground to another window, and fades out before closing. OnClosed stops the timer and every
 * storyboard.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using NorreVio.Localization;
using NorreVio.Overlay;
using Path = System.Windows.Shapes.Path;

namespace NorreVio.Desktop.Studio;

internal sealed class StartupSplashWindow : Window
{
    internal const double WidthDip = 300, HeightDip = 340;
    /// <summary>
    /// Cycle is each card's loop length. The values in InitialPhases are spaced by Turn (1.2 s),
    /// one third of Cycle, so the three cards stay a third of a loop apart.
    /// </summary>
    internal static readonly TimeSpan Cycle = TimeSpan.FromSeconds(3.6), Turn = TimeSpan.FromSeconds(1.2);
    /// <summary>
    /// Indexed per card in StartAnimation, so it needs at least as many entries as cards are
    /// created (three).
    /// </summary>
    internal static readonly TimeSpan[] InitialPhases =
    [
        TimeSpan.FromSeconds(.4), TimeSpan.FromSeconds(1.6), TimeSpan.FromSeconds(2.8)
    ];
    private static readonly Color Ink = Color.FromRgb(10, 10, 8),
        Cream = Color.FromRgb(244, 241, 235);
    /// <summary>
    /// Polyline in the 128x104 card's own coordinates, running from x 18 to x 110. It is drawn as
    /// the ink stroke and uncovered left to right by the animated clip.
    /// </summary>
    private static readonly Point[] Wave = [new(18, 52), new(32.72, 52), new(41, 43.32), new(49.28, 62.54),
        new(59.4, 21), new(70.44, 80.52), new(80.56, 38.98), new(88.84, 58.2), new(96.2, 52), new(110, 52)];
    /// <summary>
    /// Splines are frozen and shared by every card's keyframes. Jump is only a sentinel: Keys
    /// compares it by reference and emits a discrete keyframe, so its control points are never
    /// used.
    /// </summary>
    private static readonly KeySpline Step = Frozen(.5, 0, .2, 1), Leave = Frozen(.4, 0, 1, 1),
        Arrive = Frozen(.2, .8, .2, 1), Jump = Frozen(0, 0, 0, 0);
    private readonly bool reducedMotion;
    /// <summary>
    /// Holds the three card canvases in its coordinate space; the Viewbox scales it uniformly into
    /// 150x140.
    /// </summary>
    private readonly Canvas stack = new() { Width = 200, Height = 186 };
    private readonly TextBlock message;
    private readonly List<Storyboard> cards = [];
    private readonly List<Canvas> layers = [];
    /// <summary>
    /// Stays null until StartMessages runs; a non-null value also blocks a second start.
    /// </summary>
    private DispatcherTimer? rotation;
    private int[] order = [];
    /// <summary>
    /// Ever-increasing counter, reduced modulo the length of order when read.
    /// </summary>
    private int next;
    private LocalizationService? localization;
    /// <summary>
    /// Set once by Dismiss; the message code checks it so no text changes after dismissal begins.
    /// </summary>
    private bool dismissing;

    internal StartupSplashWindow(bool reducedMotion)
    {
        this.reducedMotion = reducedMotion;
        Title = "NorreVio";
        Width = WidthDip;
        Height = HeightDip;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        AutomationProperties.SetAutomationId(this, "StartupSplash");
        message = new()
        {
            FontFamily = NorreVioFonts.Ui, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Cream), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            LineHeight = 20, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Margin = new(22, 18, 22, 0), Height = 40, Opacity = 0, VerticalAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetAutomationId(message, "StartupSplashMessage");
        // Each call registers names and appends to cards and layers, so indices 0 to 2 line up
        // with InitialPhases.
        for (var index = 0; index < 3; index++) stack.Children.Add(Card(index));
        var centered = new Viewbox { Width = 150, Height = 140, Stretch = Stretch.Uniform, Child = stack, HorizontalAlignment = HorizontalAlignment.Center };
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 6, 0, 0) };
        content.Children.Add(centered);
        content.Children.Add(message);
        var backdrop = new RadialGradientBrush(Color.FromRgb(26, 25, 29), Ink)
        {
            Center = new(.5, 0), GradientOrigin = new(.5, 0), RadiusX = 1.2, RadiusY = .7
        };
        // Moves the Ink stop to 0.62, so the lighter colour at the top centre reaches Ink at 62%
        // of the radius.
        backdrop.GradientStops[1].Offset = .62;
        Content = new Border
        {
            CornerRadius = new(12), Background = backdrop,
            BorderThickness = new(1), BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            Child = content
        };
    }

    internal TextBlock MessageForTests => message;
    internal IReadOnlyList<Storyboard> CardsForTests => cards;
    internal IReadOnlyList<Canvas> LayersForTests => layers;
    internal string? CurrentMessage => message.Text;
    /// <summary>
    /// Null until Dismiss actually tries to pass foreground; then it holds the SetForegroundWindow
    /// result.
    /// </summary>
    internal bool? HandedForeground { get; private set; }

    internal void Place(StudioWindowPlacement.PixelRect? target)
    {
        // A null target keeps the CenterScreen placement set in the constructor.
        if (target is not { } bounds) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Switching to Manual stops WPF from re-centering on show. EnsureHandle creates the native
        // handle early so it can be positioned before the window appears.
        var handle = new WindowInteropHelper(this).EnsureHandle();
        for (var attempt = 0; attempt < 2; attempt++)
            StartupSplashNative.SetWindowPos(handle, 0, bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x0010 | 0x0004);
    }

    internal void StartMessages(LocalizationService service)
    {
        // Ignored after dismissal or when the rotation is already running.
        if (dismissing || rotation is not null) return;
        localization = service;
        message.FlowDirection = service.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        message.Language = System.Windows.Markup.XmlLanguage.GetLanguage(service.Culture.IetfLanguageTag);
        // A permutation of message indices 0 to 29, so no message repeats until all thirty have
        // been shown.
        order = Enumerable.Range(0, 30).ToArray();
        Random.Shared.Shuffle(order);
        // The first message appears immediately; later ones follow every MessageInterval.
        ShowNext(true);
        rotation = new(DispatcherPriority.Normal, Dispatcher) { Interval = StartupSplash.MessageInterval };
        rotation.Tick += (_, _) => ShowNext(false);
        rotation.Start();
    }

    private void ShowNext(bool first)
    {
        if (localization is null || dismissing) return;
        // For example, when next is 31, index 31 % 30 = 1 is read from order. After thirty ticks
        // the same shuffled sequence repeats.
        var value = localization.Text(StartupSplash.MessageKey(order[next++ % order.Length]));
        // Reduced motion skips all fades and just shows the text at full opacity.
        if (reducedMotion) { message.Text = value; message.Opacity = 1; return; }
        if (first)
        {
            message.Text = value;
            message.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
            return;
        }
        // Fades out over 120 ms, then swaps the text and fades back in. BeginAnimation replaces
        // any fade still running on the property.
        var swap = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
        swap.Completed += (_, _) =>
        {
            // A dismissal that begins during the fade-out must not bring new text back in.
            if (dismissing) return;
            message.Text = value;
            message.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
        };
        message.BeginAnimation(OpacityProperty, swap);
    }

    internal void Dismiss(TimeSpan fade, nint foregroundTo = 0)
    {
        if (dismissing) return;
        dismissing = true;
        rotation?.Stop();
        // Foreground is passed on only when a target handle is given and the splash itself
        // currently holds the foreground.
        if (foregroundTo != 0 && StartupSplashNative.GetForegroundWindow() == new WindowInteropHelper(this).Handle)
            HandedForeground = StartupSplashNative.SetForegroundWindow(foregroundTo);
        // A zero or negative fade closes at once instead of animating.
        if (fade <= TimeSpan.Zero) { Close(); return; }
        var animation = new DoubleAnimation(1, 0, fade);
        animation.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, animation);
    }

    protected override void OnClosed(EventArgs e)
    {
        rotation?.Stop();
        // The storyboards were begun with this window as their controlling object, so they must be
        // stopped through it.
        foreach (var card in cards) card.Stop(this);
        base.OnClosed(e);
    }

    internal void StartAnimation()
    {
        for (var index = 0; index < cards.Count; index++)
        {
            // Begins as controllable so Seek and Pause work, then seeks to the card's phase. Under
            // reduced motion each card is frozen at that offset.
            cards[index].Begin(this, true);
            cards[index].Seek(this, InitialPhases[index], TimeSeekOrigin.BeginTime);
            if (reducedMotion) cards[index].Pause(this);
        }
    }

    /// <summary>
    /// Builds one card: a moving canvas offset to (14,13) holding an outline and a live layer, plus
    /// a 3.6 s looping storyboard. The card rests, steps to (24,30) by 1.2 s and (48,60) by 2.4 s,
    /// and between 2.1 s and 2.4 s crossfades from outline to live. It then widens the wave clip
    /// from 12 to 116 between 2.3 s and 2.74 s. It slides to (68,84) while fading out, and at 3.495
    /// s jumps to (-20,-25) with its layers and clip reset, arriving back at (0,0) by 3.6 s.
    /// </summary>
    private Canvas Card(int index)
    {
        var move = new TranslateTransform();
        var moving = new Canvas { Width = 128, Height = 104, RenderTransform = move };
        Canvas.SetLeft(moving, 14); Canvas.SetTop(moving, 13);
        var outlineBrush = new LinearGradientBrush(
            Color.FromArgb(199, Cream.R, Cream.G, Cream.B),
            Color.FromArgb(56, Cream.R, Cream.G, Cream.B), new(0, 0), new(1, 1));
        var outline = new Rectangle { Width = 140, Height = 116, RadiusX = 24, RadiusY = 24, StrokeThickness = 12,
            Stroke = outlineBrush, Fill = new SolidColorBrush(Color.FromArgb(10, Cream.R, Cream.G, Cream.B)) };
        Canvas.SetLeft(outline, -6); Canvas.SetTop(outline, -6);
        var live = new Canvas { Width = 128, Height = 104, Opacity = 0 };
        var shadow = new Rectangle { Width = 124, Height = 100, RadiusX = 26, RadiusY = 26, Fill = System.Windows.Media.Brushes.Black,
            Opacity = .45, Effect = new BlurEffect { Radius = 18 } };
        Canvas.SetLeft(shadow, 4); Canvas.SetTop(shadow, 10);
        var fill = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1) };
        fill.GradientStops.Add(new(Color.FromRgb(255, 107, 170), 0));
        fill.GradientStops.Add(new(Color.FromRgb(249, 78, 148), .5));
        fill.GradientStops.Add(new(Color.FromRgb(229, 53, 127), 1));
        var box = new Rectangle { Width = 128, Height = 104, RadiusX = 26, RadiusY = 26, Fill = fill };
        var cap = new Rectangle { Width = 128, Height = 104, RadiusX = 25, RadiusY = 25, StrokeThickness = 2,
            Stroke = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)) };
        var path = new PathFigure { StartPoint = Wave[0] };
        foreach (var point in Wave.Skip(1)) path.Segments.Add(new LineSegment(point, true));
        var reveal = new System.Windows.Media.RectangleGeometry(new(0, 0, 12, 104));
        var bubble = new Path { Data = new System.Windows.Media.PathGeometry([path]), Stroke = new SolidColorBrush(Ink),
            StrokeThickness = 10, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round, Clip = reveal };
        live.Children.Add(shadow); live.Children.Add(box); live.Children.Add(cap); live.Children.Add(bubble);
        moving.Children.Add(outline); moving.Children.Add(live);

        var prefix = $"SplashCard{index}";
        // RegisterName needs a NameScope on the window; the first card creates it and later cards
        // reuse it. Names carry the index, so registering the same index twice would throw.
        NameScope.SetNameScope(this, NameScope.GetNameScope(this) ?? new NameScope());
        RegisterName(prefix, moving);
        RegisterName($"{prefix}Move", move);
        RegisterName($"{prefix}Outline", outline);
        RegisterName($"{prefix}Live", live);
        RegisterName($"{prefix}Reveal", reveal);
        // Duration matches the last keyframe time (3.6 s), so each repeat starts exactly where the
        // previous loop ended.
        var story = new Storyboard { Duration = Cycle, RepeatBehavior = RepeatBehavior.Forever };
        story.Children.Add(Keys($"{prefix}Move", TranslateTransform.XProperty,
            (0, 0, null), (.9, 0, null), (1.2, 24, Step), (2.1, 24, null), (2.4, 48, Step), (3.24, 48, null),
            (3.49, 68, Leave), (3.495, -20, Jump), (3.6, 0, Arrive)));
        story.Children.Add(Keys($"{prefix}Move", TranslateTransform.YProperty,
            (0, 0, null), (.9, 0, null), (1.2, 30, Step), (2.1, 30, null), (2.4, 60, Step), (3.24, 60, null),
            (3.49, 84, Leave), (3.495, -25, Jump), (3.6, 0, Arrive)));
        story.Children.Add(Keys(prefix, UIElement.OpacityProperty,
            (0, 1, null), (3.24, 1, null), (3.49, 0, null), (3.495, 0, Jump), (3.6, 1, null)));
        story.Children.Add(Keys($"{prefix}Outline", UIElement.OpacityProperty,
            (0, 1, Jump), (2.1, 1, null), (2.4, 0, null), (3.495, 1, Jump)));
        story.Children.Add(Keys($"{prefix}Live", UIElement.OpacityProperty,
            (0, 0, Jump), (2.1, 0, null), (2.4, 1, null), (3.495, 0, Jump)));
        // This local shadows the stack field. The ZIndex steps 1, 2, 3, 4 as the card advances, so
        // a card further along its loop draws above the others, then drops to 0 while it reappears
        // at the back.
        var stack = new Int32AnimationUsingKeyFrames();
        foreach (var (time, value) in new[] { (0.0, 1), (.9, 2), (2.1, 3), (3.24, 4), (3.495, 0) })
            stack.KeyFrames.Add(new DiscreteInt32KeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(time))));
        Storyboard.SetTargetName(stack, prefix);
        Storyboard.SetTargetProperty(stack, new PropertyPath(Panel.ZIndexProperty));
        story.Children.Add(stack);
        // The clip holds a 12-wide strip until 2.3 s, eases to 116 wide by 2.74 s, and snaps back
        // at the reset.
        var hide = new RectAnimationUsingKeyFrames();
        hide.KeyFrames.Add(new DiscreteRectKeyFrame(new(0, 0, 12, 104), KeyTime.FromTimeSpan(TimeSpan.Zero)));
        hide.KeyFrames.Add(new DiscreteRectKeyFrame(new(0, 0, 12, 104), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.3))));
        hide.KeyFrames.Add(new SplineRectKeyFrame(new(0, 0, 116, 104), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.74)), Frozen(.2, .6, .35, 1)));
        hide.KeyFrames.Add(new DiscreteRectKeyFrame(new(0, 0, 12, 104), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.495))));
        Storyboard.SetTargetName(hide, $"{prefix}Reveal");
        Storyboard.SetTargetProperty(hide, new PropertyPath(System.Windows.Media.RectangleGeometry.RectProperty));
        story.Children.Add(hide);
        // Caps the frame rate at 60 for every child animation of this card.
        Timeline.SetDesiredFrameRate(story, 60);
        cards.Add(story);
        layers.Add(moving);
        return moving;
    }

    /// <summary>
    /// Freezing makes the spline immutable, so one instance can be shared by many keyframes.
    /// </summary>
    private static KeySpline Frozen(double x1, double y1, double x2, double y2)
    {
        var spline = new KeySpline(x1, y1, x2, y2);
        spline.Freeze();
        return spline;
    }

    /// <summary>
    /// Each tuple becomes a keyframe at Time seconds: the Jump sentinel gives a discrete frame, a
    /// null spline gives a linear one, and anything else gives a spline frame. For example, (1.2,
    /// 24, Step) eases the value to 24 at 1.2 s.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames Keys(string target, DependencyProperty property,
        params (double Time, double Value, KeySpline? Spline)[] keys)
    {
        var animation = new DoubleAnimationUsingKeyFrames();
        foreach (var key in keys)
        {
            var time = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(key.Time));
            animation.KeyFrames.Add(ReferenceEquals(key.Spline, Jump) ? new DiscreteDoubleKeyFrame(key.Value, time)
                : key.Spline is null ? new LinearDoubleKeyFrame(key.Value, time) : new SplineDoubleKeyFrame(key.Value, time, key.Spline));
        }
        Storyboard.SetTargetName(animation, target);
        Storyboard.SetTargetProperty(animation, new PropertyPath(property));
        return animation;
    }
}
