/*
 * Turns a key binding, a scan code plus modifiers, into display text. Describe does the work: it
 * checks a fixed table of symbol and localized names, then a few numpad keys, then asks the
 * Windows GetKeyNameText call for the keyboard layout's name, and reports whether the binding is
 * usable. Format and the deferred label both go through Describe, the label on every ToString
 * call, so its text follows whatever locale is current when it is read.
 */
namespace NorreVio.Desktop.Studio;

using System.Runtime.InteropServices;
using System.Text;
using NorreVio.Core.Domain;
using NorreVio.Localization;

/// Renders a scan-code chord the way Windows names it: <c>␣</c>, <c>Ctrl + Pause</c>, <c>Numpad 7</c>.
public static class StudioBindingLabel
{
    [DllImport("user32.dll", EntryPoint = "GetKeyNameTextW", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameText(int parameter, StringBuilder text, int size);

    /// Names under control of the current studio locale, so a switched language applies on the next read.
    public static object Deferred(Binding binding) => new DeferredLabel(binding);

    /// The chord's name.
    public static string Format(Binding binding) => Describe(binding).Text?.ToString() ?? "";

    /// <summary>
    /// Returns a localized message with false for a null or unrecognized binding, and the chord
    /// text with true otherwise.
    /// </summary>
    internal static (object? Text, bool Bound) Describe(Binding binding)
    {
        if (binding is null)
        {
            return (new LocalizedMessage("Bindings.Unbound"), false);
        }

        string? name;
        if (KnownName(binding.ScanCode) is { } known)
        {
            name = known;
        }
        else if (binding.ScanCode == 0x37)
        {
            name = "Numpad *";
        }
        else if (binding.ScanCode == 0x4A)
        {
            name = "Numpad −";
        }
        else if (binding.ScanCode == 0x4E)
        {
            name = "Numpad +";
        }
        else if (binding.ScanCode == 0xE035)
        {
            name = "Numpad /";
        }
        else if (binding.ScanCode == 0xE01C)
        {
            name = "Numpad Enter";
        }
        else if (binding.ScanCode == 0xE145)
        {
            name = "Pause";
        }
        else
        {
            var kind = binding.ScanCode & 0xFF00;
            // Only plain codes (high byte 0) and E0-prefixed codes are passed on, and a zero low
            // byte is rejected; 0xE100, for example, is reported as unrecognized.
            if ((kind != 0 && kind != 0xE000) || (binding.ScanCode & 0xFF) == 0)
            {
                return (new LocalizedMessage("Bindings.Unrecognized"), false);
            }

            var text = new StringBuilder(128);
            // Builds the key-message lParam that GetKeyNameText reads, with the scan code in bits
            // 16–23 and, for E0 codes, the extended-key flag in bit 24; 0xE01D gives 0x011D0000.
            var parameter = (binding.ScanCode & 0xFF) << 16;
            if ((binding.ScanCode & 0xFF00) == 0xE000)
            {
                parameter |= 1 << 24;
            }

            // The name is the one the keyboard layout gives the scan code.
            if (GetKeyNameText(parameter, text, text.Capacity) == 0)
            {
                return (new LocalizedMessage("Bindings.Unrecognized"), false);
            }

            name = text.ToString();
        }

        // When the modifier enum's text lists several values separated by ", ", they are rejoined
        // with " + ", and the whole set is prefixed to the key name with a trailing " + ".
        var modifiers = binding.Modifiers == Core.Domain.Modifiers.None
            ? ""
            : binding.Modifiers.ToString().Replace(", ", " + ", StringComparison.Ordinal) + " + ";
        return (modifiers + name, true);
    }

    /// Keys named here rather than by the keyboard layout.
    private static string? KnownName(int scanCode)
    {
        // Arrow keys and space get symbols, common keys get localized names looked up at call
        // time, and numpad digits get fixed labels; any other code returns null, so Describe falls
        // through to its further checks.
        switch (scanCode)
        {
            case 0x39: return "␣";
            case 0xE048: return "↑";
            case 0xE050: return "↓";
            case 0xE04B: return "←";
            case 0xE04D: return "→";

            case 0x01: return "Esc";
            case 0x1C: return Key("Enter");
            case 0x0F: return Key("Tab");
            case 0x0E: return Key("Backspace");
            case 0x3A: return Key("CapsLock");
            case 0x45:
            case 0xE045: return Key("NumLock");
            case 0x46: return Key("ScrollLock");
            case 0xE047: return Key("Home");
            case 0xE04F: return Key("End");
            case 0xE049: return Key("PageUp");
            case 0xE051: return Key("PageDown");
            case 0xE052: return Key("Insert");
            case 0xE053: return Key("Delete");
            case 0xE037: return Key("PrintScreen");
            case 0xE05D: return Key("Menu");

            // The Numpad keys by the digit or decimal they carry.
            case 0x47: return "Numpad 7";
            case 0x48: return "Numpad 8";
            case 0x49: return "Numpad 9";
            case 0x4B: return "Numpad 4";
            case 0x4C: return "Numpad 5";
            case 0x4D: return "Numpad 6";
            case 0x4F: return "Numpad 1";
            case 0x50: return "Numpad 2";
            case 0x51: return "Numpad 3";
            case 0x52: return "Numpad 0";
            case 0x53: return "Numpad .";
        }

        return null;
    }

    /// A key's localized name.
    private static string Key(string name) => LocalizationService.Current.Text("Bindings.Key." + name);

    /// Names resolved against the studio's current locale when something reads them.
    private sealed record DeferredLabel(Binding Value)
    {
        /// <summary>
        /// Each conversion to text calls Format again, so nothing is cached and a locale switch
        /// shows on the next read.
        /// </summary>
        public override string ToString() => Format(Value);
    }
}
