using NorreVio.Core.Domain;

namespace NorreVio.Input;

/// Scan codes as the project writes them: the set-1 code, with 0xE000 added for extended keys.
public static class KeyboardNormalizer
{
    internal static readonly int[] ModifierScanCodes = [0x2A, 0x36, 0x1D, 0xE01D, 0x38, 0xE038, 0xE05B, 0xE05C];

    public static Modifiers ModifierFor(int scanCode) => OverlayKeyBindings.Category(scanCode);

    /// The scan code of a low-level keyboard event (KBDLLHOOKSTRUCT scanCode and flags).
    internal static int ScanCode(uint scanCode, uint flags)
    {
        var code = (int)(scanCode & 0xFF);
        // Right Shift is reported with the extended flag by some keyboards; it has no E0 form.
        return (flags & 0x01) != 0 && code != 0x36 ? 0xE000 | code : code;
    }

    /// The left/right virtual key of a modifier scan code, for GetAsyncKeyState; 0 for other keys.
    internal static int ModifierVirtualKey(int scanCode) => scanCode switch
    {
        0x2A => 0xA0, 0x36 => 0xA1,
        0x1D => 0xA2, 0xE01D => 0xA3,
        0x38 => 0xA4, 0xE038 => 0xA5,
        0xE05B => 0x5B, 0xE05C => 0x5C,
        _ => 0,
    };

    /// The modifier categories held among <paramref name="held"/>, leaving out <paramref name="except"/>.
    internal static Modifiers Held(IEnumerable<int> held, int except = 0)
    {
        var modifiers = Modifiers.None;
        foreach (var scan in held)
            if (scan != except) modifiers |= ModifierFor(scan);
        return modifiers;
    }
}
