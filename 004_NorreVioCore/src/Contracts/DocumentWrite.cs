namespace NorreVio.Core.Contracts;

/// <summary>
/// What the infrastructure port reports back for a document write. <c>Detail</c> carries
/// diagnostic text only; callers branch on the structured <see cref="Outcome"/>.
/// </summary>
public sealed record DocumentWrite(CommitOutcome Outcome, string? Detail = null)
{
    public static DocumentWrite Committed { get; } = new(CommitOutcome.Committed);

    /// <summary>
    /// Structured evidence of what is committed at the settings file's path after a write.
    /// Null means "not reported by this write".
    /// </summary>
    public SettingsVerification? SettingsVerification { get; init; }

    /// <summary>
    /// The hex SHA-256 of the bytes written for each controlled profile (6/7/8). Null where no
    /// byte-level verification was reported.
    /// </summary>
    public string? Profile6TargetSha256 { get; init; }
    public string? Profile7TargetSha256 { get; init; }
    public string? Profile8TargetSha256 { get; init; }
}
