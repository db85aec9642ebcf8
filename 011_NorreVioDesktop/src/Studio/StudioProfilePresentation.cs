/*
 * Turns a profile state into display text and WPF brushes; Title and Symbol switch on the state,
 * while Background, Accent and Border index static brush arrays built once by the Solid and
 * Gradient helpers.
 */
using System.Windows;
using System.Windows.Media;

namespace NorreVio.Desktop.Studio;

public sealed record StudioProfilePresentation(
    StudioProfileState State,
    string Description)
{
    /// <summary>
    /// Each array is indexed by the state's integer value, so entry order must follow the enum's
    /// numbering; a value outside 0 to 2 throws IndexOutOfRangeException.
    /// </summary>
    private static readonly Brush[] backgrounds =
    {
        Gradient("#1A222D", "#0C1219", "#151E28"),
        Gradient("#0E2233", "#07131F", "#0A2534"),
        Gradient("#0B2B22", "#061812", "#0A2A21")
    };

    private static readonly Brush[] accents =
    {
        Solid("#B1BED0"),
        Solid("#4AC6FF"),
        Solid("#45DFB3")
    };

    private static readonly Brush[] borders =
    {
        Solid("#536171"),
        Solid("#287CAB"),
        Solid("#238B6D")
    };

    /// <summary>
    /// Any state other than Editing or Gameplay falls through to the inactive text.
    /// </summary>
    public string Title => State switch
    {
        StudioProfileState.Editing => "Editing / Interaction",
        StudioProfileState.Gameplay => "Active / Gameplay",
        _ => "Inactive"
    };

    public string Symbol => State switch
    {
        StudioProfileState.Editing => "Ⅱ",
        StudioProfileState.Gameplay => "▶",
        _ => "●"
    };

    public Brush Background => backgrounds[(int)State];
    public Brush Accent => accents[(int)State];
    public Brush Border => borders[(int)State];

    private static Brush Solid(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so one static instance can be shared by every record
        // and across threads.
        brush.Freeze();
        return brush;
    }

    private static Brush Gradient(string first, string middle, string last)
    {
        // The gradient runs from top-left to bottom-right, with the middle colour at 58 percent.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(first), 0));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(middle), .58));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(last), 1));
        brush.Freeze();
        return brush;
    }
}
