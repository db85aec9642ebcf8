using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorreVio.Desktop.Studio;

/// <summary>The reporting windows' icons by name, drawn from the Windows symbol font.</summary>
internal static class ReportingIcons
{
    private static readonly FontFamily Symbols = new("Segoe MDL2 Assets");

    internal static FrameworkElement Create(string name, double size, Brush? brush = null)
    {
        var icon = new TextBlock
        {
            Text = Glyph(name),
            FontFamily = Symbols,
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (brush is not null)
            icon.Foreground = brush;
        return icon;
    }

    private static string Glyph(string name) => name switch
    {
        "close" => "\uE711",
        "check" => "\uE73E",
        "bug" => "\uEBE8",
        "report" => "\uE7BA",
        "waveform" => "\uE8D6",
        "package" => "\uE7B8",
        "image" => "\uEB9F",
        "headset" => "\uE95B",
        "layers" => "\uE81E",
        "microphone" => "\uE720",
        "monitor" => "\uE7F4",
        "settings" => "\uE713",
        "transfer" => "\uE8AB",
        "gauge" => "\uEC4A",
        "bulb" => "\uEA80",
        "accessibility" => "\uE776",
        "shield" => "\uEA18",
        "activity" => "\uE9D9",
        "device" => "\uE772",
        "eye" => "\uE7B3",
        "history" => "\uE81C",
        "lock" => "\uE72E",
        "plus" => "\uE710",
        _ => "\uE946",
    };
}
