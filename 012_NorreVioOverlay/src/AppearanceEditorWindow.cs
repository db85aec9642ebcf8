using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization.Wpf;
using AutomationProperties = System.Windows.Automation.AutomationProperties;

namespace NorreVio.Overlay;

/// <summary>
/// Appearance editor beside the Overlay. Every control commits one typed operation through
/// ApplicationSession.ApplyAppearancePatch under the editor's token; the Overlay host owns placement and lifetime.
/// </summary>
public sealed class AppearanceEditorWindow : Window
{
    private static readonly AppearanceField[] ColorFields =
    [
        AppearanceField.TextRgb, AppearanceField.SecondaryTextRgb, AppearanceField.BackgroundRgb,
        AppearanceField.AccentRgb, AppearanceField.BorderRgb,
    ];

    private readonly ApplicationSession session;
    private readonly Action close;
    private readonly StackPanel body;
    private readonly ComboBox style;
    private readonly ComboBox orientation;
    private readonly ComboBox fontFamily;
    private readonly ComboBox fontWeight;
    private readonly Slider scale;
    private readonly Dictionary<AppearanceField, Slider> numbers = [];
    private readonly Dictionary<AppearanceField, Button> colors = [];
    private readonly TextBlock information;
    private readonly TextBlock failure;
    private readonly Popup colorPopup;
    private AppearanceBase? basis;
    private ProfileAppearance? appearance;
    private Slider? dragging;
    private bool projecting;
    private bool owned;

    public AppearanceEditorWindow(ApplicationSession session, AppearanceEditToken token, Action close)
    {
        this.session = session;
        this.close = close;
        Token = token;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = B("#171A21");
        Foreground = Brushes.White;
        BorderBrush = B("#555A69");
        BorderThickness = new(1);
        FontFamily = NorreVioFonts.Ui;
        Loc.Bind(this, TitleProperty, "Appearance.Editor.Title");
        Loc.BindLanguage(this, true);
        AutomationProperties.SetAutomationId(this, "AppearanceEditor");

        body = new() { Margin = new(14) };
        Content = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        body.SizeChanged += (_, e) =>
        {
            if (e.HeightChanged)
            {
                ContentSizeChanged?.Invoke();
            }
        };

        DockPanel header = new() { Margin = new(0, 0, 0, 8) };
        Button closeButton = new()
        {
            Content = "\u2715",
            MinWidth = 28,
            MinHeight = 28,
            Background = B("#282C36"),
            Foreground = Brushes.White,
            BorderBrush = B("#555A69"),
        };
        Loc.Bind(closeButton, AutomationProperties.NameProperty, "Appearance.Editor.Close");
        Loc.Bind(closeButton, ToolTipProperty, "Appearance.Editor.Close");
        AutomationProperties.SetAutomationId(closeButton, "AppearanceClose");
        closeButton.Click += (_, _) => close();
        DockPanel.SetDock(closeButton, Dock.Right);
        header.Children.Add(closeButton);
        TextBlock title = new()
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Loc.Bind(title, TextBlock.TextProperty, "Appearance.Editor.Title");
        header.Children.Add(title);
        body.Children.Add(header);

        style = Choice(AppearanceField.SelectedStyle, Enum.GetValues<OverlayStyle>().Select(value => Item(value, "Appearance.Style." + value)),
            value => new SetAppearanceStyle((OverlayStyle)value));
        orientation = Choice(AppearanceField.Orientation, Enum.GetValues<ListOrientation>().Select(value => Item(value, "Appearance.Orientation." + value)),
            value => new SetAppearanceOrientation((ListOrientation)value));
        scale = Number(AppearanceField.Scale, MinimumScale, MaximumScale, 0.01, value => new SetAppearanceScale(value));
        fontFamily = Choice(AppearanceField.FontFamily,
            new[] { NorreVioFonts.NotoSansName }.Concat(Fonts.SystemFontFamilies.Select(family => family.Source).Order(StringComparer.CurrentCultureIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(name => new ComboBoxItem { Content = name, Tag = name }),
            value => Aesthetic(AppearanceField.FontFamily, value));
        fontWeight = Choice(AppearanceField.FontWeight, new[] { AppearanceFontWeight.Normal, AppearanceFontWeight.SemiBold, AppearanceFontWeight.Bold }.Select(value => Item(value, "Appearance.FontWeight." + value)),
            value => Aesthetic(AppearanceField.FontWeight, value));
        Number(AppearanceField.FontSizeDip, 12, 22, 1, value => Aesthetic(AppearanceField.FontSizeDip, value));
        foreach (var field in ColorFields)
        {
            ColorChoice(field);
        }

        Number(AppearanceField.BackgroundOpacity, 0, 1, 0.05, value => Aesthetic(AppearanceField.BackgroundOpacity, value));
        Number(AppearanceField.BorderOpacity, 0, 1, 0.05, value => Aesthetic(AppearanceField.BorderOpacity, value));
        Number(AppearanceField.BorderWidthDip, 0, 4, 0.5, value => Aesthetic(AppearanceField.BorderWidthDip, value));
        Number(AppearanceField.CornerRadiusDip, 0, 24, 1, value => Aesthetic(AppearanceField.CornerRadiusDip, value));

        Button reset = new()
        {
            MinHeight = 32,
            Margin = new(0, 12, 0, 0),
            Padding = new(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = B("#282C36"),
            Foreground = Brushes.White,
            BorderBrush = B("#555A69"),
        };
        Loc.Bind(reset, ContentControl.ContentProperty, "Appearance.Editor.Reset");
        Loc.Bind(reset, AutomationProperties.NameProperty, "Appearance.Editor.Reset");
        AutomationProperties.SetAutomationId(reset, "AppearanceReset");
        reset.Click += (_, _) =>
        {
            if (appearance is { } current)
            {
                Commit(new ResetCurrentAppearancePreset(current.SelectedStyle, OverlayLayoutEngine.Style(current).PresetVersion));
            }
        };
        body.Children.Add(reset);

        failure = new() { Foreground = Brushes.Salmon, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
        AutomationProperties.SetAutomationId(failure, "AppearanceFailure");
        body.Children.Add(failure);
        information = new() { Foreground = B("#C5C8D2"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) };
        AutomationProperties.SetAutomationId(information, "AppearanceLayoutInformation");
        body.Children.Add(information);

        colorPopup = new()
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = PlacementMode.Bottom,
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                close();
                e.Handled = true;
            }
        };

        basis = session.RefreshAppearanceBase(token).Base;
        body.IsEnabled = basis is not null;
        if (basis is not null)
        {
            ShowAppearance(basis.Appearance);
        }
    }

    public AppearanceEditToken Token { get; }

    public double MinimumScale => 0.85;

    public double MaximumScale => 1.75;

    public bool HasOpenPopup => colorPopup.IsOpen || new[] { style, orientation, fontFamily, fontWeight }.Any(box => box.IsDropDownOpen);

    /// <summary>Raised before a control of this editor changes Appearance.</summary>
    public event Action? ControlsChanging;

    /// <summary>Raised when the measured content height changes.</summary>
    public event Action? ContentSizeChanged;

    /// <summary>Commits the scale proposed by the Overlay's corner resize.</summary>
    public bool ApplyCornerScale(double proposal) => Commit(new SetAppearanceScale(proposal), false);

    /// <summary>Size of the content laid out at the given width in DIP.</summary>
    public Size MeasureContent(double width)
    {
        double frame = BorderThickness.Left + BorderThickness.Right;
        body.Measure(new Size(Math.Max(0, width - frame), double.PositiveInfinity));
        return new(width, body.DesiredSize.Height + BorderThickness.Top + BorderThickness.Bottom);
    }

    /// <summary>Shows the Appearance and measured Layout the Overlay presents.</summary>
    public void Project(OverlayView view, OverlayLayout layout)
    {
        if (basis is { } previous && view.EffectiveProfileRevision is { } revision && revision != previous.EffectiveRevision)
        {
            // Another edit (such as an Overlay drag) moved the Profile on: later patches start from it.
            basis = session.RefreshAppearanceBase(Token).Base ?? previous;
        }

        body.IsEnabled = basis is not null && view.EditorGeneration == Token.EditorGeneration &&
            view.InteractionState && !view.InteractionTransition;
        if (view.EffectiveAppearance is { } current)
        {
            ShowAppearance(current);
        }

        information.Text = string.Join(" ", new[]
        {
            OverlayLayoutPresentation.Limitation(layout), layout.ScaleDiagnostic, layout.ReadabilityDiagnostic,
            layout.FontDiagnostic, layout.ScaleInformation,
        }.Where(text => !string.IsNullOrEmpty(text)));
    }

    /// <summary>Closes the window for the host, without asking the session to close the edit.</summary>
    public void CloseOwned()
    {
        owned = true;
        colorPopup.IsOpen = false;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!owned)
        {
            // A user close runs the session's close protocol; the host then closes this window.
            e.Cancel = true;
            close();
        }

        base.OnClosing(e);
    }

    private static SolidColorBrush B(string color)
        => (SolidColorBrush)new BrushConverter().ConvertFromInvariantString(color)!;

    private static ComboBoxItem Item(object value, string key)
    {
        ComboBoxItem item = new() { Tag = value };
        Loc.Bind(item, ContentControl.ContentProperty, key);
        return item;
    }

    private static object Value(StyleAesthetics aesthetics, AppearanceField field) => field switch
    {
        AppearanceField.FontFamily => aesthetics.FontFamily,
        AppearanceField.FontSizeDip => aesthetics.FontSizeDip,
        AppearanceField.FontWeight => aesthetics.FontWeight,
        AppearanceField.TextRgb => aesthetics.TextRgb,
        AppearanceField.SecondaryTextRgb => aesthetics.SecondaryTextRgb,
        AppearanceField.BackgroundRgb => aesthetics.BackgroundRgb,
        AppearanceField.BackgroundOpacity => aesthetics.BackgroundOpacity,
        AppearanceField.AccentRgb => aesthetics.AccentRgb,
        AppearanceField.BorderRgb => aesthetics.BorderRgb,
        AppearanceField.BorderOpacity => aesthetics.BorderOpacity,
        AppearanceField.BorderWidthDip => aesthetics.BorderWidthDip,
        AppearanceField.CornerRadiusDip => aesthetics.CornerRadiusDip,
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    private static AppearanceAestheticFields Fields(AppearanceField field, object value) => field switch
    {
        AppearanceField.FontFamily => new(FontFamily: (string)value),
        AppearanceField.FontSizeDip => new(FontSizeDip: (double)value),
        AppearanceField.FontWeight => new(FontWeight: (AppearanceFontWeight)value),
        AppearanceField.TextRgb => new(TextRgb: (string)value),
        AppearanceField.SecondaryTextRgb => new(SecondaryTextRgb: (string)value),
        AppearanceField.BackgroundRgb => new(BackgroundRgb: (string)value),
        AppearanceField.BackgroundOpacity => new(BackgroundOpacity: (double)value),
        AppearanceField.AccentRgb => new(AccentRgb: (string)value),
        AppearanceField.BorderRgb => new(BorderRgb: (string)value),
        AppearanceField.BorderOpacity => new(BorderOpacity: (double)value),
        AppearanceField.BorderWidthDip => new(BorderWidthDip: (double)value),
        AppearanceField.CornerRadiusDip => new(CornerRadiusDip: (double)value),
        _ => throw new ArgumentOutOfRangeException(nameof(field)),
    };

    private AppearanceOperation Aesthetic(AppearanceField field, object value)
        => new SetStyleAestheticFields(appearance!.SelectedStyle, Fields(field, value));

    private TextBlock Label(AppearanceField field)
    {
        TextBlock label = new()
        {
            Foreground = B("#C5C8D2"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 8, 0, 2),
        };
        Loc.Bind(label, TextBlock.TextProperty, "Appearance.Field." + field);
        body.Children.Add(label);
        return label;
    }

    private ComboBox Choice(AppearanceField field, IEnumerable<ComboBoxItem> items, Func<object, AppearanceOperation> operation)
    {
        Label(field);
        ComboBox box = new() { MinHeight = 28 };
        foreach (var item in items)
        {
            box.Items.Add(item);
        }

        AutomationProperties.SetAutomationId(box, "Appearance" + field);
        Loc.Bind(box, AutomationProperties.NameProperty, "Appearance.Field." + field);
        box.SelectionChanged += (_, _) =>
        {
            if (!projecting && appearance is not null && box.SelectedItem is ComboBoxItem { Tag: { } value })
            {
                Commit(operation(value));
            }
        };
        body.Children.Add(box);
        return box;
    }

    private Slider Number(AppearanceField field, double minimum, double maximum, double step, Func<double, AppearanceOperation> operation)
    {
        Label(field);
        Slider slider = new()
        {
            Minimum = minimum,
            Maximum = maximum,
            SmallChange = step,
            LargeChange = step * 5,
            TickFrequency = step,
            IsSnapToTickEnabled = true,
            MinHeight = 22,
            FlowDirection = FlowDirection.LeftToRight,
        };
        AutomationProperties.SetAutomationId(slider, "Appearance" + field);
        Loc.Bind(slider, AutomationProperties.NameProperty, "Appearance.Field." + field);
        TextBlock value = new() { Foreground = Brushes.White, FontSize = 11, FlowDirection = FlowDirection.LeftToRight };
        slider.ValueChanged += (_, _) =>
        {
            value.Text = slider.Value.ToString(step < 1 ? "0.##" : "0", CultureInfo.CurrentCulture);
            if (!projecting && dragging != slider && appearance is not null)
            {
                Commit(operation(slider.Value));
            }
        };
        slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => dragging = slider), true);
        slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            dragging = null;
            if (appearance is not null)
            {
                Commit(operation(slider.Value));
            }
        }), true);
        body.Children.Add(slider);
        body.Children.Add(value);
        numbers[field] = slider;
        return slider;
    }

    private void ColorChoice(AppearanceField field)
    {
        Label(field);
        Button swatch = new()
        {
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderBrush = B("#555A69"),
            FlowDirection = FlowDirection.LeftToRight,
        };
        AutomationProperties.SetAutomationId(swatch, "Appearance" + field);
        Loc.Bind(swatch, AutomationProperties.NameProperty, "Appearance.Field." + field);
        swatch.Click += (_, _) =>
        {
            if (appearance is not { } current)
            {
                return;
            }

            ControlsChanging?.Invoke();
            colorPopup.PlacementTarget = swatch;
            colorPopup.Child = new AppearanceColorPicker(
                "Appearance" + field,
                "Field." + field,
                (string)Value(OverlayLayoutEngine.Style(current), field),
                rgb =>
                {
                    colorPopup.IsOpen = false;
                    Commit(Aesthetic(field, rgb));
                },
                () => colorPopup.IsOpen = false);
            colorPopup.IsOpen = true;
        };
        body.Children.Add(swatch);
        colors[field] = swatch;
    }

    private void ShowAppearance(ProfileAppearance current)
    {
        appearance = current;
        var aesthetics = OverlayLayoutEngine.Style(current);
        projecting = true;
        try
        {
            Select(style, current.SelectedStyle);
            Select(orientation, current.Orientation);
            orientation.IsEnabled = current.SelectedStyle != OverlayStyle.Tactical;
            if (!fontFamily.Items.OfType<ComboBoxItem>().Any(item => Equals(item.Tag, aesthetics.FontFamily)))
            {
                fontFamily.Items.Add(new ComboBoxItem { Content = aesthetics.FontFamily, Tag = aesthetics.FontFamily });
            }

            Select(fontFamily, aesthetics.FontFamily);
            Select(fontWeight, aesthetics.FontWeight);
            if (dragging != scale)
            {
                scale.Value = current.Scale;
            }

            foreach (var (field, slider) in numbers)
            {
                if (field != AppearanceField.Scale && dragging != slider)
                {
                    slider.Value = (double)Value(aesthetics, field);
                }
            }

            foreach (var (field, swatch) in colors)
            {
                var rgb = (string)Value(aesthetics, field);
                swatch.Background = B(rgb);
                swatch.ToolTip = rgb;
            }
        }
        finally
        {
            projecting = false;
        }
    }

    private static void Select(ComboBox box, object value)
        => box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, value));

    private bool Commit(AppearanceOperation operation, bool fromControls = true)
    {
        if (basis is not { } current)
        {
            return false;
        }

        if (fromControls)
        {
            ControlsChanging?.Invoke();
        }

        var result = session.ApplyAppearancePatch(new AppearancePatchRequest(
            Token.PageContext.ProfileId,
            Token.PageContext.ContextGeneration,
            Token,
            current.EffectiveRevision,
            current.BaseToken,
            current.NextRequestSequence,
            operation));
        basis = result.Base ?? session.RefreshAppearanceBase(Token).Base ?? current;
        bool applied = result.Disposition is AppearanceDisposition.Accepted or AppearanceDisposition.NoChange;
        failure.Text = applied ? string.Empty : new AppearancePatchDisplay(result).ToString();
        if (!applied && appearance is { } shown)
        {
            // Controls return to the Appearance the Overlay presents.
            ShowAppearance(shown);
        }

        return applied;
    }
}
