namespace V40;

/// <summary>The sealed review of one campaign that plays the same prepared sample to several endpoints' playback gates.</summary>
internal sealed record MultiPlaybackGate(string Operation, PlaybackGate[] Members, DateTime PreparedUtc, string EvidenceClass);
