namespace V40;

/// <summary>
/// Already-established participation facts for one capture-to-render path.
/// </summary>
internal record ParticipationFacts(
    CurrentState Current,
    string ExpectedRun,
    string ExpectedGeneration,
    bool SourceCurrent,
    bool SharedCurrent,
    string Recovery,
    long Applicability,
    string Continuity)
{
    internal string ApoClass { get; init; }
        = CandidateProfile.ClassOf(Current.Contract.Snapshot);
}

/// <summary>
/// One observed playback endpoint.
/// </summary>
internal record PlaybackBinding(
    string Endpoint,
    string Run,
    string Generation,
    string OwnerHash,
    string ContractHash,
    string SharedHash,
    long Applicability,
    string Continuity,
    int Rate,
    int Channels);
