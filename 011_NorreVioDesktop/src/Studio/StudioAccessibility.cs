/*
 * Adjusts the studio's shared resource dictionary for text size and high-contrast mode, and asks
 * assistive technology to re-read an element. Apply always rewrites the font-size keys under the
 * "Studio." prefix and clears the color keys, then refills the colors from the system palette only
 * in high-contrast mode, so a later call with highContrast false undoes an earlier high-contrast
 * call.
 */
namespace NorreVio.Desktop.Studio;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

/// Accessibility announcements and system text and contrast scaling for the studio.
public static class StudioAccessibility
{
    public static void Announce(FrameworkElement element)
    {
        // Reuses the element's automation peer when it already has one; raising LiveRegionChanged
        // on it prompts screen readers to read the element's new content.
        var peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Measured against a message font size of 12: a size of 15 gives 1.25, and any size below 12
    /// is held at 1.0 so text never shrinks.
    /// </summary>
    public static double SystemTextScale() => Math.Max(1.0, SystemFonts.MessageFontSize / 12.0);

    public static void Apply(ResourceDictionary resources, double textScale, bool highContrast)
    {
        if (!double.IsFinite(textScale) || textScale <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(textScale));
        }

        string[] colors = ["Window", "Surface", "Raised", "Selected", "Text", "Secondary", "Muted", "Border", "Focus", "Active", "Error", "Warning", "Accent", "OnAccent"];
        foreach (var name in colors)
        {
            // Clearing these first leaves each color key to any other definition the lookup finds,
            // unless the high-contrast branch below sets it again.
            resources.Remove(Key(name));
        }

        (string Name, double Size)[] sizes =
        [
            ("BodySize", 14), ("SmallSize", 12), ("SectionSize", 20),
            ("CardTitleSize", 23), ("TitleSize", 40), ("ProfileTitleSize", 32),
        ];
        foreach (var size in sizes)
        {
            // At a textScale of 1.25, BodySize becomes 17.5 and TitleSize becomes 50.
            resources[Key(size.Name)] = size.Size * textScale;
        }

        if (!highContrast)
        {
            return;
        }

        string[] surfaces = ["Window", "Surface", "Raised", "Selected"];
        foreach (var name in surfaces)
        {
            resources[Key(name)] = SystemColors.WindowBrush;
        }

        string[] text = ["Text", "Secondary", "Muted", "Border", "Focus", "Active", "Error", "Warning"];
        foreach (var name in text)
        {
            resources[Key(name)] = SystemColors.WindowTextBrush;
        }

        resources[Key("Accent")] = SystemColors.HighlightBrush;
        resources[Key("OnAccent")] = SystemColors.HighlightTextBrush;
    }

    private static string Key(string name) => "Studio." + name;
}
