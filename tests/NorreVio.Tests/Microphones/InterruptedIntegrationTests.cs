using System.Diagnostics;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.EngineHost;
using NorreVio.MicrophoneIntegration;
using NorreVio.Tests.Application;
using V40;
using static NorreVio.Tests.Application.StudioRoute;

namespace NorreVio.Tests.Microphones;

/// <summary>An integration whose protected worker process is killed mid-action, recovered from the Microphones page after a restart.</summary>
public sealed class InterruptedIntegrationTests
{
    /// <summary>The configuration the session builds (its recovery review folder too), with the protected worker's step
    /// run as NorreVio.ProductHost runs it: a process of its own over the shared state.</summary>
    static EngineMicrophoneConfiguration Configuration(StudioRoute route, string? killAt = null) => new(route.Engine,
        async (batch, cancellation) => JsonSerializer.Deserialize<EngineBatchExecution>(
            await WorkerStep.RunAsync(route, "p05-" + batch.Id, batch.ToJson(), false, [.. batch.Actions.Select(a => a.Endpoint)], killAt, cancellation)),
        async (recovery, cancellation) => JsonSerializer.Deserialize<EngineActionResult>(
            await WorkerStep.RunAsync(route, "p05-" + recovery.Attempt, recovery.ToJson(), true, [recovery.Endpoint], null, cancellation))!,
        Path.Combine(route.EngineState, "product-recovery-review"));

    /// <summary>The review dialog accepted with the consents it asks for.</summary>
    static Task<MicrophoneReviewConsent> Accept(MicrophoneReview review, CancellationToken _) =>
        Task.FromResult(new MicrophoneReviewConsent(true, false, review.RequiresReenableConsent, review.RequiresResourceRetirementConsent));

    static MicrophoneEndpoint? Row(EngineMicrophoneConfiguration configuration) =>
        configuration.Snapshot().FirstOrDefault(e => e.Endpoint == Microphone);

    /// <summary>Killed after its writes, the recovery completes the integration; killed after disabling the endpoint and
    /// before any write, it restores the endpoint unwritten; killed once the endpoint is active again before the effect is
    /// known, it restores the endpoint's before-state (its successor is a fresh Integrate).</summary>
    [Theory]
    [InlineData("MutationCompleted", "RECOVERED_ENABLE_NO_REPLAY", true)]
    [InlineData("DisableReturned", "RESTORED_UNWRITTEN_CANDIDATE_DISABLE", false)]
    [InlineData("ActiveObserved", "RESTORED_NO_REPLAY", false)]
    public async Task An_integrate_whose_worker_is_killed_mid_way_is_recovered_from_the_Microphones_page_after_a_restart(string killAt, string outcome, bool integrated)
    {
        await using var route = await StudioRoute.OpenAsync();
        using (var configuration = Configuration(route, killAt))
        {
            await Until(() => Row(configuration), r => r.Integrate.Allowed);
            var killed = Assert.Single((await configuration.ExecuteAsync(MicrophoneAction.Integrate, [Microphone], Accept)).Members);
            Assert.False(killed.IntegrationSucceeded);
        }
        await route.CloseAsync();

        await using var restarted = await StudioRoute.OpenAsync(route.Root);
        using (var configuration = Configuration(restarted))
        {
            // The page offers Recover through its Integrate button; the review runs through the worker step.
            await Until(() => Row(configuration), r => r.Recover.Allowed);
            var recovered = Assert.Single((await configuration.ExecuteAsync(MicrophoneAction.Integrate, [Microphone], Accept)).Members);
            Assert.Equal(("Recovery", outcome), (recovered.Operation, recovered.Outcome));
            await Until(() => Row(configuration), r => r.Recovery == "None" && (integrated
                ? r is { Integrated: true, Use: true } && r.Remove.Allowed
                : !r.Integrated && r.Integrate.Allowed));
        }
    }
}

/// <summary>The protected worker's step (as ProductEngineDispatch.RunWorker runs it in NorreVio.Desktop.exe
/// --p05-engine-worker) in a process of its own: this test assembly run again by dotnet, entered through a startup hook
/// (DOTNET_STARTUP_HOOKS) before its empty test-host Main.</summary>
static class WorkerStep
{
    const string Flag = "--engine-worker-step";

    /// <summary>Runs the step and returns its result file's text. When <paramref name="killAt"/> names a phase, the
    /// process is killed by its PID as that phase's file appears in its evidence folder. As ProductEngineDispatch does,
    /// a worker without a result throws, and the session's engine is reconciled with the endpoints afterwards.</summary>
    internal static async Task<string> RunAsync(StudioRoute route, string operation, string token, bool recovery, string[] endpoints, string? killAt, CancellationToken cancellation)
    {
        try { return await RunAsync(route, operation, token, recovery, killAt, cancellation); }
        finally { foreach (var endpoint in endpoints) await route.Engine.ReconcileAsync(endpoint); }
    }

    static async Task<string> RunAsync(StudioRoute route, string operation, string token, bool recovery, string? killAt, CancellationToken cancellation)
    {
        var tokenPath = Path.Combine(Directory.CreateDirectory(Path.Combine(route.Root, "operations", operation)).FullName, "token.json");
        var execution = Directory.CreateDirectory(Path.Combine(route.Root, "evidence", operation, "execution")).FullName;
        File.WriteAllText(tokenPath, token);
        var assembly = typeof(WorkerStep).Assembly.Location;
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        foreach (var argument in new[] { "exec", assembly, Flag, route.EngineState, tokenPath, execution, recovery ? "recovery" : "batch" })
            info.ArgumentList.Add(argument);
        info.Environment["DOTNET_STARTUP_HOOKS"] = assembly;
        using var process = new Process { StartInfo = info };
        // The journal publishes a phase by renaming its pending file into place.
        using var watcher = new FileSystemWatcher(execution, "*-" + killAt + ".json") { IncludeSubdirectories = true, EnableRaisingEvents = killAt is not null };
        watcher.Renamed += (_, _) => { try { process.Kill(); } catch (InvalidOperationException) { } };
        process.Start();
        await process.WaitForExitAsync(cancellation);
        var result = Path.Combine(execution, recovery ? "product-recovery-result.json" : "product-batch-result.json");
        if (process.ExitCode != 0 || !File.Exists(result))
            throw new IOException("Protected child has no successful terminal receipt; inspect operation before any new action.");
        return File.ReadAllText(result);
    }

    internal static bool Requested(string[] args) => args.Length == 6 && args[1] == Flag;

    /// <summary>The worker process: its own host and engine over the shared state, the step's result saved beside its evidence.</summary>
    internal static void Run(string[] args)
    {
        var (state, token, evidence, recovery) = (args[2], args[3], args[4], args[5] == "recovery");
        using (var host = new InMemoryEngineHost(state, HostDescription.Read(Path.Combine(state, HostDescription.FileName)).Endpoints))
        using (var worker = host.OpenEngine(startReconciliation: false, persistPresentation: false))
        {
            object result = recovery
                ? worker.Recover(PreparedEngineRecovery.FromJson(File.ReadAllText(token)), Path.Combine(evidence, "recovery"))
                : EngineStructuralBatch.Execute(PreparedEngineBatch.FromJson(File.ReadAllText(token)),
                    action => worker.ExecuteReviewedAction(action, Path.Combine(evidence, action.Operation)));
            File.WriteAllText(Path.Combine(evidence, recovery ? "product-recovery-result.json" : "product-batch-result.json"), JsonSerializer.Serialize(result));
        }
        Environment.Exit(0);
    }
}
