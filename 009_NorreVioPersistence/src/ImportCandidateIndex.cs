namespace NorreVio.Persistence;

/// <summary>
/// The committed format of a candidate index: its format version and the
/// identifiers of the stored candidates.
/// </summary>
internal sealed record ImportCandidateIndex(int FormatVersion, Guid[]? Candidates);
