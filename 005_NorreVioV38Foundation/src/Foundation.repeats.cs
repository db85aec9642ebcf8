/*
 * Declares foundation state enums and the Integrity helpers: Require throws FoundationException
 * when its condition is false, and Sha256 returns the digest as lowercase hex.
 */
using System.Security.Cryptography;

namespace NorreVio.V38.Foundation;

public enum EffectiveState { On, Off }
public enum ForeignState { None, New, Changed, Disappeared, Badge, MCP, NotOwned, Unreadable, Unresolvable }
public enum DependencyKind { Configuration, ComfyUiNode, CustomNodeRegistration, Model, External }

internal static class Integrity
{
    public static void Require(bool condition, string message)
    {
        if(!condition) throw new FoundationException(message);
    }

    /// <summary>
    /// Always 64 lowercase hexadecimal characters.
    /// </summary>
    public static string Sha256(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
