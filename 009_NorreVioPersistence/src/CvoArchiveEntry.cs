namespace NorreVio.Persistence;

/// <summary>One member of a validated .cvo container: its canonical path, unpacked length and CRC-32.</summary>
internal sealed record CvoArchiveEntry(string Path, long Length, uint? Crc);

/// <summary>One member to write into a .cvo container from a readable, seekable stream of known length.</summary>
internal sealed record CvoArchiveSource(string Path, Stream Content, long Length);

/// <summary>What a payload declared in a version-2+ manifest stands for.</summary>
internal enum CvoPayloadRole
{
    Profile,
    Audio,
    Cover,
}

/// <summary>Why an optional cover payload of a package was left out on import.</summary>
internal enum CvoCoverOmissionReason
{
    Missing,
    LengthMismatch,
    HashMismatch,
    InvalidPng,
    CodecUnavailable,
    DecodeFailed,
}
