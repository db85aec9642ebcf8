namespace V40;

/// <summary>The next step of a resolution search: its advanced search, the outcome, and the reviewed action to execute (none when exhausted).</summary>
public sealed record EngineCandidatePreparation(EngineResolutionSearch Search, string Outcome, PreparedEngineAction? Action);
