/*
 * Defines the records for progress reports and final outcomes, each stamped with QPC and UTC time
 * at creation.
 */
using System.Diagnostics;
namespace V40;
/// <summary>
/// Qpc and Utc default to the moment the record is built, unless set with init.
/// </summary>
public record EngineIntegrationProgress(string Endpoint,string Phase,string Reason,string? Source=null,IReadOnlyList<EngineCandidateSummary>? Candidates=null,EngineActionResult? Action=null,EngineOperationalResult? Operational=null){public long Qpc{get;init;}=Stopwatch.GetTimestamp();public long QpcFrequency=>Stopwatch.Frequency;public DateTime Utc{get;init;}=DateTime.UtcNow;}
/// <summary>
/// JsonIgnore keeps the live post-action out of serialized outcomes.
/// </summary>
public record EngineIntegrationOutcome(string Endpoint,string Outcome,string Reason,string? EvidencePath,EngineActionResult? LastAction,EngineOperationalResult? Operational){[System.Text.Json.Serialization.JsonIgnore]public EngineIntegrationPostAction? PostAction{get;init;}}
