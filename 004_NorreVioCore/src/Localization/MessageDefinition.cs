/*
 * Checks whether a canonical string entry still matches an expected SHA-256 fingerprint, and gives
 * a static shortcut to current localized text.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorreVio.Localization;

public static class MessageDefinition
{
    /// <summary>
    /// Hashes the UTF-8 bytes of One, a newline and Other, treating a null One as empty; the hex
    /// comparison ignores case, and a missing key gives false.
    /// </summary>
    public static bool Matches(string key, string fingerprint)
        => StringTable.For(LanguageCatalog.Canonical).Find(key) is { } entry
            && string.Equals(
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(entry.One + "\n" + entry.Other))),
                fingerprint,
                StringComparison.OrdinalIgnoreCase);
}

public static class UserMessage
{
    public static string Text(string key, params object?[] args) => LocalizationService.Current.Text(key, args);
}
