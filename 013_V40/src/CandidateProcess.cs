/*
 * Defines the records that report processes checked for candidate quiescence; a report's Scope
 * defaults to an explicit controlled process set.
 */
using System.Collections.Concurrent;
using Microsoft.Win32.SafeHandles;

namespace V40;

internal sealed record CandidateProcessFact(int Pid, long? Birth, string? Image, int? Session, string Participation, string[] Modules, string[] Limits);
internal sealed record CandidateProcessReport(CandidateProcessFact[] Processes, string[] OwnedResources, string[] Limits, bool QuiescenceEstablished)
{ public string Scope { get; init; } = "Explicit controlled process set"; }
