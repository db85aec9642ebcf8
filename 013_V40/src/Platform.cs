/*
 * Defines the platform contract for reading, changing, rolling back and observing an endpoint,
 * plus a journal that records each operation's evidence as JSON files in one directory. A journal
 * is built per operation: Reserve writes started.json and then review.json, and each Record call
 * writes a numbered phase file and keeps it in memory. InspectInterrupted reads such a directory
 * back and tells which case a stop left behind: a terminal result, a reservation with no review,
 * or an incomplete phase history. The interface's default members refuse observations this
 * platform lacks, either by throwing or by failing Evidence.Require.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using System.Text.Json;

namespace V40;
interface IEndpointPlatform : IDisposable
{
    void BeginOperation(Review review, string directory);
    CurrentState Read(string endpoint);
    SourceAccounting Source { get; }
    bool Preflight(ActivationStrategy strategy, out string reason);
    void Apply(Plan plan, Action<string> phase);
    void Rollback(Plan plan, Action<string> phase);
    int Visibility(string endpoint, bool enabled);
    int State(string endpoint);
    void Observe(string endpoint, int expected, TimeSpan timeout);
    CurrentState ReadDisabled(Plan plan);
    void RetireResources(Plan plan, Action<string> phase, ReconstructedResourceRetirement? recovery = null);
    void CommitResources(Plan plan);
    ResourceAuthority[] Resources(string endpoint);
    void RequireExecutionAuthority() { }
    void BindRecoveryReview(Review review) { }
    /// <summary>
    /// Each supplied resource must equal, by its serialized form, some resource currently reported
    /// for the plan's endpoint; an empty array passes.
    /// </summary>
    void AdmitPrecommitResources(Review review, ResourceAuthority[] resources)
    {
        Evidence.Require(resources.All(r => Resources(review.Plan.Endpoint).Any(x => Evidence.Serialize(x) == Evidence.Serialize(r))),
            "Exact failed-operation resources unavailable");
    }
    /// <summary>
    /// By default the failed directory is ignored and a normal operation begins in the new
    /// directory.
    /// </summary>
    void BeginPrecommitRestoration(Review review, string failedDirectory, string directory) => BeginOperation(review, directory);
    CurrentState ReadAbsent(string endpoint)
        => throw new IOException("Absent-endpoint observation is unavailable in this platform");
    /// <summary>
    /// Unlike ReadAbsent, the default reports NotVerifiable with a zero value instead of throwing.
    /// </summary>
    CaptureOpen OpenCapture(string endpoint) => new(CaptureOpenOutcome.NotVerifiable, 0,
        "This platform has no capture observation");
    void RecordOpenFailure(OpenFailure failure) { }
    void ValidateClassMigration(Plan plan)
    {
        Evidence.Require(plan.ClassMigration is null, "Class migration platform observation unavailable");
    }
    void ValidatePrivate(Plan plan, bool before)
    {
        Evidence.Require(plan.ProviderEviction is null, "Private eviction platform unavailable");
    }
}
sealed class OperationJournal
{
    readonly Applicability applicability;
    readonly SourceAccounting source;
    readonly string endpoint, operation;
    /// <summary>
    /// Per-instance counter for phase numbers, starting at 1; it is not read back from existing
    /// files.
    /// </summary>
    int count;
    internal string DirectoryPath { get; }
    internal List<PhaseEvidence> Phases { get; } = [];
    internal OperationJournal(string directory, Plan p, Applicability a, SourceAccounting s)
    {
        DirectoryPath = directory;
        Directory.CreateDirectory(directory);
        endpoint = p.Endpoint;operation = p.Id;applicability = a;source = s;
    }
    /// <summary>
    /// started.json is written before review.json, so a stop between the two shows up in
    /// InspectInterrupted as a reservation-only case.
    /// </summary>
    internal void Reserve(Review review)
    {
        Evidence.Save(Path.Combine(DirectoryPath, "started.json"), new { operation, endpoint, planHash = review.PlanHash, startedUtc = DateTime.UtcNow });
        Evidence.Save(Path.Combine(DirectoryPath, "review.json"), review);
    }
    internal void Record(string phase, string detail = "", int? hr = null)
    {
        // The number is used zero-padded in the file name; for example, a third call
        // Record("DisableRequested") writes 0003-DisableRequested.json.
        var e = new PhaseEvidence(++count, phase, DateTime.UtcNow, applicability.Current(endpoint), source.Sequence, hr, detail);
        Evidence.Save(Path.Combine(DirectoryPath,e.Number.ToString("D4")+"-"+phase+".json"),e);
        Phases.Add(e);
    }
    /// <summary>
    /// The wildcard matches any four characters, so the digit filter is needed; ordinal order works
    /// because numbers are padded to four digits, for example 0002 before 0010.
    /// </summary>
    internal static string[] PhaseFiles(string directory) => Directory.EnumerateFiles(directory, "????-*.json")
        .Where(path => Path.GetFileName(path).Take(4).All(char.IsAsciiDigit)).Order(StringComparer.Ordinal).ToArray();
    internal static PhaseEvidence ReadPhase(string path)
    {
        var phase = Evidence.Read<PhaseEvidence>(path);
        // The file name must agree with the number and phase stored inside, so a renamed file or
        // one whose content was edited fails here.
        Evidence.Require(phase.Number > 0 && !string.IsNullOrWhiteSpace(phase.Phase)
            && Path.GetFileName(path) == phase.Number.ToString("D4") + "-" + phase.Phase + ".json",
            "Numbered operation phase identity/content differs");
        return phase;
    }
    internal static RecoveryObligation? InspectInterrupted(string directory)
    {
        // A published result takes precedence over any phase files, and its recovery decides the
        // required action.
        if (File.Exists(Path.Combine(directory, "result.json")))
            return EngineReviewText.LegacyRequiredAction(Evidence.Read<ExecutionResult>(Path.Combine(directory, "result.json")).Activation.Recovery);
        // With no reservation there is nothing to recover, so the result is null.
        if (!File.Exists(Path.Combine(directory, "started.json"))) return null;
        if (!File.Exists(Path.Combine(directory, "review.json")))
        {
            // Only started.json exists here, so endpoint and operation are read straight from its
            // JSON fields.
            var started = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(directory, "started.json")));
            return EngineReviewText.KnownRequiredAction(new RecoveryObligation(started!["endpoint"]!.GetValue<string>(), started["operation"]!.GetValue<string>(),
                "ReservedBeforeReview", false, false, "Review reservation closure; no mutation phase was entered; do not replay", "", 0,
                ["Crash before review publication"]), "Engine.Recovery.Reason.ReservationOnly");
        }
        var review = Evidence.Read<Review>(Path.Combine(directory, "review.json"));
        var phases = PhaseFiles(directory).Select(ReadPhase).ToArray();
        // Disable stays flagged when a disable was requested but no later ActiveObserved phase was
        // recorded.
        var disable = phases.Any(x => x.Phase == "DisableRequested") && !phases.Any(x => x.Phase == "ActiveObserved");
        // The last phase in file order names the stop point, or "Reserved" when no phase file
        // exists; mutation is flagged if either mutation phase appears.
        return EngineReviewText.KnownRequiredAction(new RecoveryObligation(review.Plan.Endpoint, review.Plan.Id, phases.LastOrDefault()?.Phase ?? "Reserved",
            phases.Any(x => x.Phase is "MutationRequested" or "MutationCompleted"), disable,
            "Review exact identity/state/external intent; never replay this operation", Planner.ScopeHash(review.Plan.Before), review.Plan.Before.ExternalIntentSequence,
            ["Worker did not publish a terminal receipt; history is incomplete"]), "Engine.Recovery.Reason.IncompleteHistory");
    }
}
