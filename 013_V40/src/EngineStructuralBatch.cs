/*
 * Prepares, gates and runs one structural operation (integrate, remove, re-adapt, replace or
 * forget) across several endpoints as a single reviewed batch. Run freezes the targets and checks
 * each endpoint's published state through Availability. It then starts one worker per endpoint,
 * which prepares its action and parks on a pair of completion sources until the whole batch is
 * assembled. The batch goes once to the caller's reviewedExecution delegate, and its per-member
 * results are fed back to the parked workers, which then finish on their own. Execute replays a
 * batch action by action, and EngineNativeConsumer is a plain data record.
 */
using System.Collections.Immutable;

namespace V40;

public static class EngineStructuralBatch
{
    /// <summary>
    /// Rejects an empty selection and duplicate endpoints, compared ordinally so names differing
    /// only in case count as distinct. It then stops at the first endpoint whose permission for the
    /// kind is missing or denied, and prefixes that endpoint's name to the reason.
    /// </summary>
    public static EnginePermission Availability(
        EngineStructuralKind kind, IReadOnlyList<EngineEndpointState> selected)
    {
        if (selected.Count == 0)
            return new EnginePermission(false, "Select at least one exact endpoint");
        if (selected.Select(s => s.Endpoint).Distinct(StringComparer.Ordinal).Count() != selected.Count)
            return new EnginePermission(false, "Duplicate endpoint selection");
        foreach (var endpoint in selected)
        {
            // For Integrate the selection-specific permission wins, and the general one is used
            // only when IntegrateSelection is null; an unknown kind yields null and so is
            // rejected.
            var permission = kind switch
            {
                EngineStructuralKind.Integrate => endpoint.Actions?.IntegrateSelection ?? endpoint.Actions?.Integrate,
                EngineStructuralKind.Remove => endpoint.Actions?.Remove,
                EngineStructuralKind.ReAdapt => endpoint.Actions?.Readapt,
                EngineStructuralKind.Replace => endpoint.Actions?.Replace,
                EngineStructuralKind.Forget => endpoint.Actions?.Forget,
                _ => null
            };
            // Comparing with true makes a missing permission count as denied.
            if (permission?.Allowed != true)
                return new EnginePermission(false,
                    endpoint.Endpoint + ": " + (permission?.Reason ?? "Current public applicability unavailable"));
        }
        return new EnginePermission(true,
            "Every selected endpoint permits this operation; prepared protected operands must also be independent");
    }
    public static EngineBatchExecution Execute(PreparedEngineBatch batch,
        Func<PreparedEngineAction, EngineActionResult> execute)
    {
        // Works on a copy rebuilt from JSON, so only what survives serialisation is executed.
        var reviewed = PreparedEngineBatch.FromJson(batch.ToJson());
        var members = new List<EngineBatchExecutionMember>();
        foreach (var action in reviewed.Actions)
        {
            // Each action has its own try, so one failure is recorded as "Failed" with the
            // exception text and the remaining actions still run; results keep the input order.
            try
            {
                var result = execute(action);
                // A result naming another endpoint or operation is treated as a failure of that
                // member if Require throws, because the catch below records it.
                Evidence.Require(result.Endpoint == action.Endpoint && result.Operation == action.Operation,
                    "Batch worker result identity differs");
                members.Add(new(action.Endpoint, action.Operation, result.Status,
                    "Independent transaction terminal", result));
            }
            catch (Exception exception) { members.Add(new(action.Endpoint, action.Operation, "Failed", exception.ToString(), null)); }
        }
        return new(batch.Id, members.ToImmutableArray());
    }

    public static async Task<EngineBatchOutcome> Run(IReadOnlyList<EngineBatchTarget> targets,
        EngineStructuralKind kind,
        Func<PreparedEngineBatch, CancellationToken, Task<EngineBatchExecution>> reviewedExecution,
        Action<EngineIntegrationProgress>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(reviewedExecution);
        // Snapshot, so later changes to the caller's list cannot shift the indices shared by
        // states, dispositions, ready and executed.
        var frozen = targets.ToArray();
        var batchId = Guid.NewGuid().ToString("N");
        Evidence.Require(frozen.Length > 0 &&
                         frozen.Select(t => t.Endpoint).Distinct(StringComparer.Ordinal).Count() == frozen.Length,
            "Nonempty distinct exact batch selection required");
        // An unpublished endpoint throws here, before any worker starts, and the exception leaves
        // Run uncaught.
        var states = frozen
            .Select(t => t.Engine.GetEndpointState(t.Endpoint) ??
                         throw new IOException("Selected exact endpoint is not published: " + t.Endpoint))
            .ToArray();
        var permission = Availability(kind, states);
        if (!permission.Allowed)
            return new(batchId, kind,
                frozen.Select(t => new EngineBatchMember(t.Endpoint, "Rejected", permission.Reason,
                    null, null)).ToImmutableArray(), false);
        // For Integrate the endpoint supplies its own disposition, such as "Unchanged", and falls
        // back to "Integrate" when it has none. Every other kind maps to its enum name, matching
        // the strings switched on in Member.
        var dispositions = states.Select(s => kind switch
            { EngineStructuralKind.Integrate => s.Actions?.IntegrationDisposition ?? "Integrate", var o => o.ToString() }).ToArray();
        var retained = states.Where((_, i) => dispositions[i] == "Unchanged")
            .Select(r => new EngineBatchUnchanged(r.Endpoint, r.Presentation?.FriendlyName ?? r.Endpoint,
                r.Run ?? "", r.Generation ?? "")).ToArray();
        // Example: if all three selected endpoints report Unchanged, no worker starts and the
        // batch is returned as not submitted.
        if (retained.Length == frozen.Length)
            return new(batchId, kind,
                frozen.Select(t => new EngineBatchMember(t.Endpoint, "NotApplicable",
                    "Already NorreVio-owned and current; unchanged", null, null) { Disposition = "Unchanged" }).ToImmutableArray(),
                false);
        // ready[i] receives the prepared action, or null when worker i ends without one, and
        // executed[i] carries the batch result back to that worker. Asynchronous continuations
        // keep a TrySetResult call from running the waiting side inline on the setter's thread.
        var ready = frozen.Select(_ => new TaskCompletionSource<PreparedEngineAction?>(
            TaskCreationOptions.RunContinuationsAsynchronously)).ToArray();
        var executed = frozen.Select(_ => new TaskCompletionSource<EngineBatchExecutionMember>(
            TaskCreationOptions.RunContinuationsAsynchronously)).ToArray();
        // Shared with the finally block below; these defaults describe a batch in which some
        // worker never prepared an action.
        bool submitted = false;
        string terminal = "Rejected";
        string? reason = "Batch preparation did not complete for every selected endpoint";
        // Member's finally publishes null to ready[index] on every exit. That call does nothing if
        // Park already set it, and it lets the WhenAll below finish even when a worker returned
        // early or threw.
        async Task<EngineBatchMember> Member(EngineBatchTarget target, int index)
        {
            EngineBatchExecutionMember? completion = null;
            // Park hands the prepared action to the coordinator and waits until executed[index] is
            // set; a later call after completion returns null instead of parking again.
            async Task<EngineActionResult?> Park(PreparedEngineAction action, CancellationToken token)
            {
                if (completion != null) return null;
                ready[index].TrySetResult(action);
                completion = await executed[index].Task.ConfigureAwait(false);
                return completion.Result;
            }
            try
            {
                cancellation.ThrowIfCancellationRequested();
                if (dispositions[index] == "Unchanged")
                    return new EngineBatchMember(target.Endpoint, "NotApplicable",
                        "Already NorreVio-owned and current; visibly unchanged in complete review", null, null)
                    { Disposition = "Unchanged" };
                // Clears any earlier integration post action before this member prepares anything
                // new.
                await target.Engine.RetireIntegrationPostAction(target.Endpoint).ConfigureAwait(false);
                EngineIntegrationOutcome? integration = null;
                EngineOperationalPostAction? postAction = null;
                // Integration passes Park as its callback, so the engine decides when preparation
                // is complete and receives the batch result from it.
                if (dispositions[index] == "Integrate")
                    integration = await target.Engine.RunIntegrationAction(target.Endpoint, Park,
                        progress, cancellation).ConfigureAwait(false);
                else
                {
                    cancellation.ThrowIfCancellationRequested();
                    var action = dispositions[index] switch
                    {
                        "Remove" => target.Engine.PrepareRemove(target.Endpoint),
                        "ReAdapt" => target.Engine.PrepareReadapt(target.Endpoint),
                        "Replace" => target.Engine.PrepareReplace(target.Endpoint),
                        "Forget" => target.Engine.PrepareForget(target.Endpoint),
                        _ => throw new ArgumentException("Unknown structural kind")
                    };
                    var parkedResult = await Park(action, cancellation).ConfigureAwait(false);
                    // A post action is created only for ReAdapt or Replace, and only when the
                    // parked result is both a direct effect and usable.
                    if (dispositions[index] is "ReAdapt" or "Replace" && parkedResult is { DirectEffect: true, Usable: true})
                        postAction = target.Engine.CreateStructuralPostAction(action, parkedResult, progress);
                }
                // The outcome prefers the batch result, then the integration outcome; "Failed"
                // applies only when neither exists.
                return new EngineBatchMember(target.Endpoint,
                    completion?.Outcome ?? integration?.Outcome ?? "Failed",
                    completion?.Reason ?? integration?.Reason ?? "No member result",
                    completion?.Result, integration)
                { PostAction = postAction, Disposition = dispositions[index] };
            }
            catch (OperationCanceledException) { return new EngineBatchMember(target.Endpoint, "Cancelled", "Member cancelled before execution", completion?.Result, null); }
            catch (Exception exception) { return new EngineBatchMember(target.Endpoint, "Failed", exception.ToString(), completion?.Result, null); }
            finally { ready[index].TrySetResult(null); }
        }
        // Workers start with CancellationToken.None so each one runs and reaches its finally;
        // cancellation is observed inside Member.
        var work = frozen.Select((t, i) => Task.Run(() => Member(t, i), CancellationToken.None)).ToArray();
        try
        {
            // Waits until every worker has either parked with an action or finished.
            var prepared = await Task.WhenAll(ready.Select(t => t.Task)).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // Submits only when every member that is not Unchanged produced an action. Example: of
            // three targets one is Unchanged, so the batch holds two actions plus one retained
            // entry, and the execution must return exactly two members.
            if (prepared.Select((a, i) => a != null || dispositions[i] == "Unchanged").All(x => x))
            {
                var batch = new PreparedEngineBatch(batchId, kind, prepared.Where(a => a != null).Select(a => a!),
                    retained);
                cancellation.ThrowIfCancellationRequested();
                // Set before the call, so an exception thrown by reviewedExecution still reports
                // the batch as submitted.
                submitted = true;
                var execution = await reviewedExecution(batch, cancellation).ConfigureAwait(false);
                if (execution != null)
                {
                    // All identities are checked before any worker is released, so a mismatch
                    // never leaves some members holding batch results while others do not.
                    Evidence.Require(execution.Batch == batch.Id && execution.Members.Count == batch.Actions.Count,
                        "Batch completion must account for every reviewed member");
                    for (int i = 0; i < prepared.Length; i++)
                    {
                        var action = prepared[i];
                        // SingleOrDefault also throws when two members share one identity.
                        if (action != null)
                            Evidence.Require(execution.Members.SingleOrDefault(m =>
                                m.Endpoint == action.Endpoint && m.Operation == action.Operation) != null,
                                "Batch member terminal identity absent");
                    }
                    for (int i = 0; i < prepared.Length; i++)
                    {
                        var action = prepared[i];
                        if (action != null) executed[i].TrySetResult(execution.Members.Single(m =>
                            m.Endpoint == action.Endpoint && m.Operation == action.Operation));
                    }
                }
                else reason = "Operator declined execution; no reviewed member executed";
            }
        }
        catch (OperationCanceledException) { terminal = "Cancelled"; reason = "Cancellation before protected execution; no batch replay"; }
        catch (Exception exception) { terminal = "Failed"; reason = exception.ToString(); }
        finally
        {
            // Releases every worker still parked with the shared terminal and reason. A member
            // that already received its batch result keeps it, since a second TrySetResult is
            // ignored, and the ready tasks have completed by now, so reading Result does not
            // block.
            for (int i = 0; i < frozen.Length; i++)
                executed[i].TrySetResult(new EngineBatchExecutionMember(frozen[i].Endpoint,
                    ready[i].Task.Result?.Operation ?? "", terminal, reason, null));
        }
        // Awaits every worker, so Run returns only after each member has finished, including any
        // post-action creation.
        return new(batchId, kind, (await Task.WhenAll(work).ConfigureAwait(false)).ToImmutableArray(), submitted);
    }
}

/// <summary>
/// Positional record with value equality over its constructor values and init-only extras; the
/// string extras default to empty rather than null.
/// </summary>
public record EngineNativeConsumer(string Endpoint, Guid Instance, uint ProcessId, long ProcessBirth,
    double Rate, uint Channels, string Run, string Generation)
{
    public EngineConnectionIdentity? ConnectionIdentity { get; init; }
    public string EndpointEpoch { get; init; } = "";
    public long Applicability { get; init; }
    public string SourceContinuity { get; init; } = "";
    public string SharedHash { get; init; } = "";
    public uint MaximumFrames { get; init; }
}
