/*
 * Injects test failures at named points, either doing nothing or firing once.
 * ControlledFaultInjector is bound at construction to one point, one review (plan id, endpoint and
 * digest) and the hash of the assembly file that is running, and Evidence.Require rejects any
 * mismatch. On the first Hit at its point, it saves qualification-fault.json in the given
 * directory. It then either ends the process with CrashExit or throws
 * QualificationInjectedFailure.
 */
using System;
using System.IO;

namespace V40;

internal sealed class NoFaultInjector : IQualificationFaultInjector
{
    /// <summary>
    /// Shared injector for runs where no fault is wanted.
    /// </summary>
    internal static readonly NoFaultInjector Instance = new();

    public void Hit(string point, Review review, string directory)
    {
    }
}

internal record QualificationFaultSpec(string Point, string Operation, string Endpoint, string ReviewHash,
    string EngineSha256);

internal sealed class ControlledFaultInjector : IQualificationFaultInjector
{
    /// <summary>
    /// Process exit code for the self-exit case, also written as ExitCode in the saved record.
    /// </summary>
    internal const int CrashExit = 197;

    private readonly QualificationFaultSpec spec;
    private readonly Action? beforeExit;
    private bool fired;

    internal ControlledFaultInjector(QualificationFaultSpec spec, Review review, Action? beforeExit = null)
    {
        Evidence.Require(spec.Point is "AfterMutationBeforeActivation" or "AfterDirectEffectBeforePublication",
            "Unknown qualification point");
        Evidence.Require(spec.Operation == review.Plan.Id && spec.Endpoint == review.Plan.Endpoint &&
            spec.ReviewHash == Evidence.Digest(review), "Qualification fault exact review differs");
        // Hashes the file the assembly was loaded from, tying the fault to that exact build.
        Evidence.Require(Evidence.FileHash(typeof(ControlledFaultInjector).Assembly.Location) == spec.EngineSha256,
            "Qualification Engine candidate differs");
        this.spec = spec;
        this.beforeExit = beforeExit;
    }

    public void Hit(string point, Review review, string directory)
    {
        // Hits at other points return with no effect, so one injector can be passed to every
        // point.
        if (point != spec.Point)
        {
            return;
        }

        // A second hit at the matching point fails here, as does a review whose plan id or digest
        // changed after construction.
        Evidence.Require(!fired && review.Plan.Id == spec.Operation && Evidence.Digest(review) == spec.ReviewHash,
            "Qualification point consumed or review changed");
        fired = true;
        bool crash = point == "AfterDirectEffectBeforePublication";
        // The record is saved before exiting or throwing, so it exists even when the process ends;
        // the exception path records ExitCode 1.
        Evidence.Save(Path.Combine(directory, "qualification-fault.json"), new
        {
            spec.Point, spec.Operation, spec.Endpoint, spec.ReviewHash, spec.EngineSha256,
            Fired = true, ProtectedReady = true, ProcessID = Environment.ProcessId,
            Disposition = crash ? "SELF_EXIT" : "CONTROLLED_EXCEPTION", ExitCode = crash ? CrashExit : 1,
            Time = DateTime.UtcNow
        });
        if (crash)
        {
            // Gives the caller a last action, since nothing after Environment.Exit in this method
            // runs.
            beforeExit?.Invoke();
            Environment.Exit(CrashExit);
        }

        // Derives from IOException, so handlers for I/O failures receive it as one.
        throw new QualificationInjectedFailure(point);
    }
}

internal sealed class QualificationInjectedFailure(string point) : IOException(
    "QUALIFICATION_ONLY injected failure at " + point);
