/*
 * Artifact records a file's full path and hash at capture, and every read re-hashes the bytes and
 * refuses a mismatch.
 */
namespace NorreVio.V38.Upgrades;

using NorreVio.V38.Foundation;
using System.Collections.Immutable;
using System.Text.Json;

public sealed record Artifact(string Path, string Sha256)
{
    /// <summary>
    /// Storing the full path keeps later reads independent of the current directory.
    /// </summary>
    public static Artifact At(string path) => new(System.IO.Path.GetFullPath(path), ObservationIO.FileHash(path));

    public byte[] Bytes()
    {
        var bytes = ObservationIO.Bytes(Path);
        // Comparing the digest of the bytes just read with the captured hash makes any later edit
        // to the file throw.
        Integrity.Require(ObservationIO.Digest(bytes, Path) == Sha256, $"Evidence bytes changed: {Path}");
        ObservedSharedArtifacts.Validated(this);
        return bytes;
    }

    /// <summary>
    /// A null parse result throws as missing evidence instead of being returned.
    /// </summary>
    public T Read<T>() => ObservationIO.Parse<T>(Bytes()) ?? throw new AuthorityException("Missing evidence value");
}

/// <summary>All hash-bearing surfaces reported by a qualified binary.</summary>
public sealed record Surface(string DllPath, string DllHash, string ComHash, string ApoHash, string ConfigurationHash)
{
    /// <summary>Validates the explicit v38 shape.</summary>
    public void Validate()
    {
        Integrity.Text(DllPath, nameof(DllPath));
        foreach (var value in new[] { DllHash, ComHash, ApoHash, ConfigurationHash }) Integrity.HashValue(value, "Shared surface hash");
    }

    /// <summary>Distinguishes a replacement DLL from a foreign surface change.</summary>
    public bool SameExceptBinary(Surface next) => this with { DllHash = next.DllHash } == next;
}

public sealed record Dependent(string Endpoint, string Generation, string AuthorityHash);
