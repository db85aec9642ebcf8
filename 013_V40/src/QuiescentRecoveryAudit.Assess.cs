/*
 * Reads the failed operation's journal phases and registry write results without writing to the
 * registry. It classifies each planned value and tree edit as Before, After or Foreign against the
 * current state, then gathers every reason that blocks an exact restoration. The assessment is
 * marked restorable only when no reason remains, and it is saved as
 * quiescent-recovery-assessment.json in output.
 */
namespace V40;

static partial class QuiescentRecoveryAudit
{
    /// <summary>
    /// Read-only assessment of an interrupted quiescent operation: where each reviewed write stands now
    /// (before, after or foreign), whether the endpoint may be left Disabled, and whether an exact
    /// precommit restoration is possible. Saved beside the other recovery evidence.
    /// </summary>
    internal static QuiescentRecoveryAssessment Assess(Review review, string failedDirectory, CurrentState current,
        ResourceAuthority[] created, string output)
    {
        var plan = review.Plan;
        var phases = OperationJournal.PhaseFiles(failedDirectory).Select(OperationJournal.ReadPhase).ToArray();
        // When the failed directory is missing, no write results are read and every edit reports
        // no recorded write.
        var writeResults = Directory.Exists(failedDirectory)
            ? Directory.EnumerateFiles(failedDirectory, "*-RegistryWriteResult.json", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray()
            : [];
        // Serialized forms are compared, and Before is checked first, so a value whose before and
        // after serialize alike reports Before.
        string Disposition<T>(T? now, T? before, T? after) where T : class =>
            Evidence.Serialize(now) == Evidence.Serialize(before) ? "Before" : Evidence.Serialize(now) == Evidence.Serialize(after) ? "After" : "Foreign";
        var edits = new List<RecoveryEditObservation>();
        foreach (var e in plan.Mutation.Values)
        {
            // Values under the endpoint's Fx path are read from the Fx snapshot; values under any
            // other path are read from the contract properties.
            var tree = e.Path == Structural.Fx(plan.Endpoint) ? current.Contract.Snapshot.Fx : current.Contract.Properties;
            // The recorded-write flag is a case-insensitive substring match of the value name in
            // any write-result text, so a name contained in a longer one also matches.
            edits.Add(new(e.Path, e.Name, Disposition(tree.Values.GetValueOrDefault(e.Name), e.Before, e.After),
                writeResults.Any(text => text.Contains(e.Name, StringComparison.OrdinalIgnoreCase))));
        }
        // Tree edits carry an empty name and are compared with RegistryState.Equal rather than by
        // serialization.
        foreach (var t in plan.Mutation.Trees)
            edits.Add(new(t.Path, "", RegistryState.Equal(PriorGeneration.TreeAt(current.Contract.Snapshot, t.Path), t.Before) ? "Before"
                : RegistryState.Equal(PriorGeneration.TreeAt(current.Contract.Snapshot, t.Path), t.After) ? "After" : "Foreign",
                writeResults.Any(text => text.Contains(t.Path, StringComparison.OrdinalIgnoreCase))));
        // A missing state reads as 0.
        var state = current.Contract.Device["state"]?.GetValue<int>() ?? 0;
        // Disabled is tolerated only if a disable phase was journaled and no ActiveObserved phase
        // was journaled anywhere, whatever the order.
        bool mayBeDisabled = phases.Any(p => p.Phase is "DisableRequested" or "RollbackDisableRequested") && !phases.Any(p => p.Phase == "ActiveObserved");
        var reasons = new List<string>();
        if (!QuiescentRollback.Supported(plan)) reasons.Add("Operation kind has no reviewed precommit restoration");
        if (phases.Any(p => p.Phase is "DirectEffectKnown" or "RollbackCompleted")) reasons.Add("Operation already reached a direct effect or completed rollback");
        if (!RestoreStatus.SameDevice(plan.Before.Contract.Device, current.Contract.Device)) reasons.Add("Endpoint identity differs from the reviewed endpoint");
        if (state is not (EndpointState.Active or EndpointState.Disabled)) reasons.Add("Endpoint is neither Active nor Disabled");
        if (state == EndpointState.Disabled && !mayBeDisabled) reasons.Add("Endpoint is Disabled without a recorded disable of this operation");
        if (current.ExternalIntentSequence != plan.Before.ExternalIntentSequence) reasons.Add("External intent changed since review");
        if (Evidence.Serialize(current.Owner) != Evidence.Serialize(plan.Before.Owner)) reasons.Add("Endpoint ownership changed since review");
        foreach (var e in edits.Where(e => e.CurrentDisposition == "Foreign")) reasons.Add("Reviewed write was changed by another writer: " + e.Name);
        // A created resource counts as planned only when a Create action of the plan has the same
        // path.
        foreach (var r in created.Where(r => !plan.Mutation.Resources.Any(m => m.Action == "Create" && m.Path == r.Path)))
            reasons.Add("Created resource outside the reviewed plan: " + r.Path);
        // File names are rebuilt from each phase's number padded to four digits. For example,
        // phase 3 DisableRequested gives 0003-DisableRequested.json. Only files that exist, plus
        // review.json, are pinned.
        var evidence = phases.Select(p => p.Number.ToString("D4") + "-" + p.Phase + ".json").Select(name => Path.Combine(failedDirectory, name))
            .Append(Path.Combine(failedDirectory, "review.json")).Where(File.Exists).Select(Pin).ToArray();
        // With no phases, the last phase reads as Reserved. The assessment is restorable exactly
        // when no reason was collected.
        var assessment = new QuiescentRecoveryAssessment(plan.Id, plan.Endpoint, review.PlanHash, phases.LastOrDefault()?.Phase ?? "Reserved",
            mayBeDisabled, Planner.ScopeHash(current), [.. edits], created, evidence, reasons.Count == 0, [.. reasons]);
        Directory.CreateDirectory(output);
        Evidence.Save(Path.Combine(output, "quiescent-recovery-assessment.json"), assessment);
        return assessment;
    }
}
