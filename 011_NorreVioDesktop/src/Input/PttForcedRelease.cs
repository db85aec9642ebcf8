namespace NorreVio.Input;

/// A push-to-talk key NorreVio still held down and released on its own: which key, since when it
/// was held, and whether Windows accepted the release.
public sealed record PttForcedRelease(int ScanCode, DateTimeOffset OwnedSince, bool Released, string? Error);
