/*
 * Runs an action against an import candidate, but only while that candidate is still the one on
 * screen, then re-reads it and records on the operation whether the action finished, whether
 * repair is needed, and a status message.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using NorreVio.Audio;
using NorreVio.Cover.Windows;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Input;
using NorreVio.Localization.Wpf;
using NorreVio.Localization;
using NorreVio.Persistence;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    private async Task RunCandidateActionAsync(ImportCandidateContext context, StudioPortabilityOperation operation, Func<ApplicationSession, Task> action)
    {
        ValueTuple<ImportCandidateContext, long>? presented = candidatePresentation;
        // Stale when nothing is presented, a different context is presented, or navigation moved
        // on since it was presented.
        if (presented is not { } current || current.Item1 != context || current.Item2 != navigationGeneration)
        {
            operation.StatusCopy = PortabilityText.C("Status.StaleCandidate", "The imported Profile changed. Reopen its content review.");
            return;
        }

        // The action runs on the thread pool, and the candidate is looked up again only after it
        // finishes.
        await Task.Run(() => action(session));
        ImportCandidate? candidate = session.ImportCandidate(context.Snapshot.Id);
        operation.CandidateAfterAction = candidate;
        // Only blocking diagnostics with codes from AssetMissing through AssetIncomplete count
        // against completion, so a non-blocking AssetMissing still counts as complete.
        operation.CandidateActionCompleted = candidate is null || !candidate.Diagnostics.Any(d => d.Severity == ImportSeverity.Blocking && d.Code is >= ImportIssue.AssetMissing and <= ImportIssue.AssetIncomplete);
        // Any diagnostic, even a non-blocking one, flags repair.
        operation.CandidateNeedsRepair = candidate is not null && candidate.Diagnostics.Length > 0;
        if (candidate is null) operation.UnresolvedPrior = null;
        // A vanished candidate reads as retired when the profile has no effective state, otherwise
        // as committed.
        operation.StatusCopy = candidate is not null
            ? IssueCopy.Join(" · ", new IssueCopy(candidate.Phase.ToString(), PortabilityText.Phase(candidate.Phase)), new IssueCopy(string.Join("\n", candidate.Diagnostics.Select(d => $"{d.Code}: {d.Detail}")), PortabilityText.ImportDiagnostics(candidate.Diagnostics)))
            : session.GetProfileState(context.Snapshot.Profile.Id).Effective is null
                ? PortabilityText.C("Status.CandidateRetired", "Candidate retired; consult its authoritative result.")
                : PortabilityText.C("Status.RegisteredOnce", "Committed · registered exactly once.");
    }
}
