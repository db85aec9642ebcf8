/*
 * Shows a profile state as a circle outline with a glyph inside, both drawn in the accent brush of
 * that state's presentation and scaled uniformly into whatever space the Viewbox gets. The glyph
 * comes from a shared table indexed by the state's integer value. Both the constructor and every
 * State change run Refresh, which redraws both shapes. The icon takes neither clicks nor focus.
 */
namespace NorreVio.Desktop.Studio;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>Accessible canonical state symbol obtainable independently of color.</summary>
public sealed class ProfileStateIcon : Viewbox
{
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State),
        typeof(StudioProfileState),
        typeof(ProfileStateIcon),
        new(StudioProfileState.Inactive, Changed));

    private readonly Ellipse circle;
    private readonly Path symbol;
    /// <summary>
    /// Indexed by the state's integer value, so entry order must follow the enum's values. Each
    /// geometry is frozen, so one instance can be shared by every icon and across threads.
    /// </summary>
    private static readonly Geometry[] glyphs =
    [
        Freeze(new EllipseGeometry(new(16, 16), 3, 3)),
        Parse("M 10,8 L 14,8 14,24 10,24 Z M 18,8 L 22,8 22,24 18,24 Z"),
        Parse("M 11,8 L 26,16 11,24 Z"),
    ];

    public StudioProfileState State
    {
        get => (StudioProfileState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public static Geometry Glyph(StudioProfileState state) => glyphs[(int)state];

    private static Geometry Parse(string data) => Freeze(Geometry.Parse(data));
    private static Geometry Freeze(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Parts are laid out on a fixed 32 by 32 grid, which the glyph coordinates assume, and the
    /// Viewbox scales that grid. The closing Refresh gives the default Inactive state its look,
    /// because the change callback does not fire for a default value.
    /// </summary>
    public ProfileStateIcon()
    {
        Stretch = Stretch.Uniform;
        IsHitTestVisible = false;
        Focusable = false;
        var grid = new Grid { Width = 32, Height = 32 };
        circle = new() { StrokeThickness = 2, Margin = new(1) };
        // Stretch None keeps the glyph at its own coordinates inside the 32 by 32 grid.
        symbol = new() { Stretch = Stretch.None };
        grid.Children.Add(circle);
        grid.Children.Add(symbol);
        Child = grid;
        Refresh();
    }

    private static void Changed(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        ((ProfileStateIcon)owner).Refresh();
    }

    private void Refresh()
    {
        // Only Accent is read here, so no description text is supplied.
        var theme = new StudioProfilePresentation(State, "");
        circle.Stroke = symbol.Fill = theme.Accent;
        symbol.Data = Glyph(State);
    }
}
