/*
 * A WPF panel that edits one color in hue, saturation and brightness terms and reports it as a
 * "#RRGGBB" string. The sliders, the clickable spectrum square, the preset buttons and the hex box
 * all route into SetColor or UpdateDraft. Those store the draft in selected and refresh the
 * swatch, marker, hex text and spectrum hue. The updating flag is raised while code itself writes
 * the sliders or hex box, so their change handlers don't feed back into UpdateDraft. Apply passes
 * selected to the accept callback, while the Cancel button and the Escape key call cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using AutomationProperties = System.Windows.Automation.AutomationProperties;

namespace NorreVio.Overlay;

internal sealed class AppearanceColorPicker : Border
{
    private readonly Slider hue;
    private readonly Slider saturation;
    private readonly Slider brightness;
    private readonly Grid spectrum;
    private readonly Canvas markerLayer;
    private readonly Ellipse marker;
    private readonly Border proposed;
    private readonly TextBlock value;
    private readonly TextBlock error;
    private readonly TextBox hex;
    private readonly Button apply;
    /// <summary>
    /// While true, the slider and hex change handlers return early, so values written by code are
    /// not re-read and re-rounded into a different draft or an endless update loop.
    /// </summary>
    private bool updating;
    /// <summary>
    /// The current draft in "#RRGGBB" form, replaced by every UpdateDraft call and read only when
    /// Apply is clicked.
    /// </summary>
    private string selected = "#FFFFFF";

    /// <summary>
    /// Parses a color string such as "#171A21" into a solid brush; used for fixed theme colors and
    /// for every draft color.
    /// </summary>
    private static SolidColorBrush B(string color)
        => (SolidColorBrush)new BrushConverter().ConvertFromInvariantString(color)!;

    internal AppearanceColorPicker(
        string id,
        string label,
        string initial,
        Action<string> accept,
        Action cancel)
    {
        spectrum = new()
        {
            Height = 138,
            ClipToBounds = true,
        };
        markerLayer = new()
        {
            IsHitTestVisible = false,
        };
        marker = new()
        {
            Width = 12,
            Height = 12,
            Stroke = Brushes.White,
            StrokeThickness = 2,
            Fill = Brushes.Transparent,
        };
        proposed = new()
        {
            Width = 50,
            Height = 28,
            CornerRadius = new(4),
        };
        value = new();
        error = new()
        {
            Foreground = Brushes.Salmon,
            TextWrapping = TextWrapping.Wrap,
        };
        hex = new()
        {
            MinHeight = 30,
            Padding = new(6),
            Background = B("#20242D"),
            Foreground = Brushes.White,
        };
        TextEditingMenu.SetEnabled(this, true);
        Background = B("#171A21");
        BorderBrush = B("#555A69");
        BorderThickness = new(1);
        CornerRadius = new(10);
        Padding = new(14);
        Width = 278;
        Loc.BindLanguage(this, true);
        // Spectrum and hex box stay left-to-right in right-to-left languages, because Pick and
        // PositionMarker assume x grows to the right and hex digits must not be mirrored.
        spectrum.FlowDirection = FlowDirection.LeftToRight;
        hex.FlowDirection = FlowDirection.LeftToRight;

        StackPanel body = new();
        ScrollViewer scroll = new()
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = Math.Max(180, SystemParameters.WorkArea.Height - 60),
        };
        Child = scroll;
        TextBlock title = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            Margin = new(0, 0, 0, 10),
        };
        Loc.Bind(title, TextBlock.TextProperty, "Appearance." + label);
        body.Children.Add(title);
        AutomationProperties.SetAutomationId(this, id + "Picker");
        Loc.Bind(spectrum, AutomationProperties.NameProperty, "Appearance.Color.Spectrum", new LocalizedMessage("Appearance." + label));
        AutomationProperties.SetAutomationId(spectrum, id + "Spectrum");
        // Layers over the hue background: a horizontal white-to-transparent fade gives saturation
        // rising left to right, then a vertical transparent-to-black fade gives brightness falling
        // top to bottom.
        spectrum.Children.Add(new Border
        {
            Background = new LinearGradientBrush(Colors.White, Colors.Transparent, 0),
        });
        spectrum.Children.Add(new Border
        {
            Background = new LinearGradientBrush(Colors.Transparent, Colors.Black, 90),
        });
        // The marker layer ignores hit testing, so clicks landing on the marker still reach the
        // spectrum handlers.
        markerLayer.Children.Add(marker);
        spectrum.Children.Add(markerLayer);
        body.Children.Add(spectrum);
        spectrum.MouseLeftButtonDown += (_, e) =>
        {
            // Capturing the mouse keeps move and button-up events arriving while dragging outside
            // the square; Pick clamps those points to the edges.
            spectrum.CaptureMouse();
            Pick(e.GetPosition(spectrum));
            e.Handled = true;
        };
        spectrum.MouseMove += (_, e) =>
        {
            if (spectrum.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            {
                Pick(e.GetPosition(spectrum));
            }
        };
        spectrum.MouseLeftButtonUp += (_, e) =>
        {
            if (spectrum.IsMouseCaptured)
            {
                Pick(e.GetPosition(spectrum));
                spectrum.ReleaseMouseCapture();
                e.Handled = true;
            }
        };
        // The marker position scales with ActualWidth and ActualHeight, so it must be recomputed
        // after every resize.
        spectrum.SizeChanged += (_, _) => PositionMarker();

        // Hue runs 0 to 359 degrees with steps of 3.59 and 35.9; saturation and brightness run 0
        // to 1 with steps of 0.01 and 0.1.
        hue = Channel("Hue", 359, body);
        saturation = Channel("Saturation", 1, body);
        brightness = Channel("Brightness", 1, body);
        UniformGrid presets = new()
        {
            Columns = 8,
            Margin = new(0, 7, 0, 8),
        };
        foreach (string color in new[] { "#F4F6FA", "#191C24", "#F34BA3", "#FF6267",
            "#FFCC66", "#86D98B", "#65D9FF", "#A994FF" })
        {
            Button preset = new()
            {
                Background = B(color),
                Width = 24,
                Height = 24,
                Margin = new(2),
                ToolTip = color,
            };
            Loc.Bind(preset, AutomationProperties.NameProperty, "Appearance.Color.Choose", color);
            // Presets go through SetColor with the literal string, so the draft keeps that exact
            // hex rather than a value rebuilt from the sliders.
            preset.Click += (_, _) => SetColor(color);
            presets.Children.Add(preset);
        }
        body.Children.Add(presets);

        StackPanel swatch = new() { Orientation = Orientation.Horizontal };
        // Shows the initial color and is never updated, so it can be compared with the proposed
        // swatch beside it.
        Border current = new()
        {
            Width = 50,
            Height = 28,
            Background = B(initial),
            CornerRadius = new(4),
            Margin = new(0, 0, 8, 0),
        };
        Loc.Bind(current, ToolTipProperty, "Appearance.Color.Current");
        swatch.Children.Add(current);
        Loc.Bind(proposed, ToolTipProperty, "Appearance.Color.Proposed");
        swatch.Children.Add(proposed);
        value.FlowDirection = FlowDirection.LeftToRight;
        value.Foreground = Brushes.White;
        value.VerticalAlignment = VerticalAlignment.Center;
        value.Margin = new(10, 0, 0, 0);
        AutomationProperties.SetAutomationId(value, id + "Proposed");
        swatch.Children.Add(value);
        body.Children.Add(swatch);

        Expander advanced = new()
        {
            Content = hex,
            Foreground = B("#C5C8D2"),
            Margin = new(0, 8, 0, 5),
        };
        Loc.Bind(advanced, HeaderedContentControl.HeaderProperty, "Appearance.Color.Exact");
        AutomationProperties.SetAutomationId(advanced, id + "Advanced");
        AutomationProperties.SetAutomationId(hex, id);
        Loc.Bind(hex, AutomationProperties.NameProperty, "Appearance.Color.HexName", new LocalizedMessage("Appearance." + label));
        body.Children.Add(advanced);
        body.Children.Add(error);

        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 10, 0, 0),
        };
        Button escape = ActionButton(id + "Cancel", "Cancel", cancel);
        actions.Children.Add(escape);
        // The lambda reads selected at click time, so Apply passes the latest draft rather than
        // the value at construction.
        apply = ActionButton(id + "Apply", "Apply", () => accept(selected));
        apply.Background = B("#A52C72");
        actions.Children.Add(apply);
        body.Children.Add(actions);

        hex.TextChanged += (_, _) =>
        {
            if (updating)
            {
                return;
            }

            // Input is trimmed and uppercased, then must be '#' followed by six hex digits. For
            // example, " #a52c72 " becomes "#A52C72" and is accepted, while "#FFF" is rejected. On
            // rejection Apply is disabled and the sliders keep the last valid color.
            string raw = hex.Text.Trim().ToUpperInvariant();
            bool ok = raw.Length == 7 && raw[0] == '#' &&
                raw.AsSpan(1).IndexOfAnyExcept("0123456789ABCDEF".AsSpan()) < 0;
            apply.IsEnabled = ok;
            Loc.BindValue(error, TextBlock.TextProperty,
                ok ? string.Empty : new LocalizedMessage("Appearance.Color.Invalid"));
            if (ok)
            {
                SetColor(raw);
            }
        };
        // The tunneling preview event sees Escape before any child control can handle it, so it
        // cancels from anywhere in the panel.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                cancel();
                e.Handled = true;
            }
        };
        // Tab wraps around inside the picker instead of leaving it.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        // Runs last because UpdateDraft writes proposed, value, hex, apply and error, which must
        // all exist by this point.
        SetColor(initial);
        Loaded += (_, _) => hue.Focus();
    }

    private static Button ActionButton(string id, string title, Action action)
    {
        Button button = new()
        {
            MinHeight = 32,
            Padding = new(12, 4, 12, 4),
            Margin = new(6, 0, 0, 0),
            Background = B("#282C36"),
            Foreground = Brushes.White,
            BorderBrush = B("#555A69"),
        };
        AutomationProperties.SetAutomationId(button, id);
        Loc.Bind(button, ContentControl.ContentProperty, "Appearance.Color." + title);
        Loc.Bind(button, AutomationProperties.NameProperty, "Appearance.Color." + title);
        button.Click += (_, _) => action();
        return button;
    }

    private Slider Channel(string name, double maximum, Panel body)
    {
        TextBlock label = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = B("#C5C8D2"),
            FontSize = 11,
            Margin = new(0, 6, 0, 0),
        };
        Loc.Bind(label, TextBlock.TextProperty, "Appearance.Color." + name);
        body.Children.Add(label);
        Slider control = new()
        {
            Minimum = 0,
            Maximum = maximum,
            SmallChange = maximum / 100,
            LargeChange = maximum / 10,
            MinHeight = 22,
            FlowDirection = FlowDirection.LeftToRight,
        };
        Loc.Bind(control, AutomationProperties.NameProperty, "Appearance.Color." + name);
        body.Children.Add(control);
        control.ValueChanged += (_, _) =>
        {
            if (!updating)
            {
                UpdateDraft();
            }
        };
        return control;
    }

    private void Pick(Point point)
    {
        // Before layout the size is zero; returning avoids dividing by it.
        if (spectrum.ActualWidth <= 0 || spectrum.ActualHeight <= 0)
        {
            return;
        }

        // Both sliders are set under updating, so UpdateDraft runs once with both values rather
        // than twice with half-updated ones. A click at a quarter of the width and halfway down
        // gives saturation 0.25 and brightness 0.5.
        updating = true;
        saturation.Value = Math.Clamp(point.X / spectrum.ActualWidth, 0, 1);
        brightness.Value = 1 - Math.Clamp(point.Y / spectrum.ActualHeight, 0, 1);
        updating = false;
        UpdateDraft();
    }
    private void PositionMarker()
    {
        // Subtracting 6, half the 12-pixel marker, centers the ring on the chosen point; the y
        // axis is inverted to match Pick.
        Canvas.SetLeft(marker, (saturation.Value * spectrum.ActualWidth) - 6);
        Canvas.SetTop(marker, ((1 - brightness.Value) * spectrum.ActualHeight) - 6);
    }

    private void SetColor(string rgb)
    {
        // Converts RGB to HSV. For grays, where delta is 0, the current hue is kept so the hue
        // slider doesn't jump. For red-max colors the C# remainder can be negative. For example,
        // #FF0080 gives 60 × (−0.502) ≈ −30.1, and adding 360 then taking % 360 folds this to
        // about 329.9.
        Color selectedColor = B(rgb).Color;
        double red = selectedColor.R / 255.0;
        double green = selectedColor.G / 255.0;
        double blue = selectedColor.B / 255.0;
        double maximum = Math.Max(red, Math.Max(green, blue));
        double minimum = Math.Min(red, Math.Min(green, blue));
        double delta = maximum - minimum;
        double newHue = delta == 0 ? hue.Value
            : maximum == red ? 60 * (((green - blue) / delta) % 6)
            : maximum == green ? 60 * (((blue - red) / delta) + 2)
            : 60 * (((red - green) / delta) + 4);
        updating = true;
        hue.Value = (newHue + 360) % 360;
        saturation.Value = maximum == 0 ? 0 : delta / maximum;
        brightness.Value = maximum;
        updating = false;
        // Passing rgb makes the draft the exact input string instead of a slider round-trip, which
        // could round to a neighboring color.
        UpdateDraft(rgb);
    }

    private void UpdateDraft(string? exact = null)
    {
        // With no exact string, the draft is rebuilt from the three slider values.
        selected = exact ?? Rgb(hue.Value, saturation.Value, brightness.Value);
        proposed.Background = B(selected);
        value.Text = selected;
        // The spectrum base is the hue at full saturation and brightness; the overlays then shade
        // it.
        spectrum.Background = B(Rgb(hue.Value, 1, 1));
        PositionMarker();
        // Suppresses the hex TextChanged handler, which would otherwise re-parse this text and
        // call SetColor again.
        updating = true;
        hex.Text = selected;
        updating = false;
        // The draft written here is always valid, so any earlier hex error is cleared and Apply is
        // enabled again.
        apply.IsEnabled = true;
        error.Text = string.Empty;
    }

    private static string Rgb(double h, double s, double v)
    {
        // HSV to RGB: chroma is the channel spread, x is the middle channel, and match lifts all
        // three channels. For example, h=200, s=0.5, v=0.8 gives chroma 0.4, x≈0.267 and match
        // 0.4. That yields (0.4, 0.667, 0.8), which becomes #66AACC.
        double chroma = v * s;
        double x = chroma * (1 - Math.Abs((h / 60 % 2) - 1));
        double match = v - chroma;
        // Each 60-degree sector of hue fixes which channel gets chroma, which gets x, and which
        // stays 0.
        var (red, green, blue) = h < 60 ? (chroma, x, 0.0)
            : h < 120 ? (x, chroma, 0.0)
            : h < 180 ? (0.0, chroma, x)
            : h < 240 ? (0.0, x, chroma)
            : h < 300 ? (x, 0.0, chroma) : (chroma, 0.0, x);
        return $"#{(int)Math.Round((red + match) * 255):X2}" +
            $"{(int)Math.Round((green + match) * 255):X2}" +
            $"{(int)Math.Round((blue + match) * 255):X2}";
    }
}
