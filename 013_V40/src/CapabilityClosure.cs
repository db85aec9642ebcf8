/*
 * Declares immutable records holding an eviction completion plan, a review that pairs a plan with
 * text and a hash, and the result of a private eviction run.
 */
namespace V40;
using System;using System.Diagnostics;using System.Text;
/// <summary>
/// Record equality compares each member, but the array members compare by reference, not by
/// content.
/// </summary>
internal record EvictionCompletionPlan(string Operation,string Endpoint,string CommittedReplace,string Run,string Generation,string OwnerHash,FilePin OriginalReview,FilePin OriginalResult,ForeignProviderEndpointState PrivateState,EvictionEndpointObservation[] Endpoints,FilePin[] Pins,DateTime PreparedUtc);
internal record EvictionCompletionReview(EvictionCompletionPlan Plan,string PlanHash,string ReviewText,string EvidenceClass);
/// <summary>
/// Committed and RolledBack are separate flags, so both may be set.
/// </summary>
internal record PrivateEvictionResult(string Operation,string Endpoint,string Status,bool Committed,bool RolledBack,string Recovery,string Error,Tree After,Timing[] Timings);
