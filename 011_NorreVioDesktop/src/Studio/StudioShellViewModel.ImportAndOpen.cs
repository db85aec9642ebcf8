/*
 * Imports audio files into an existing Slot one at a time, opens a Profile workspace, refreshes
 * the reporting unread count periodically, and deactivates the active Profile before reporting
 * opens. Both importing and opening capture a revision or navigation generation first and re-check
 * it after each await, stopping or discarding results once the user has moved on. The import loop
 * carries an expected working revision from file to file. Opening derives access from the
 * inspected evidence and then prefers a newer session workspace whose identity is current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Input;
using NorreVio.Localization;
using NorreVio.Overlay;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;
using NorreVio.Persistence;

namespace NorreVio.Desktop.Studio
{
    public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
    {
        private async Task<StudioWavImportResult> ImportFilesAsync(
            WorkspaceAuthoringContext captured,
            IReadOnlyList<string> paths,
            CancellationToken cancellation,
            Func<bool> continueGesture,
            Action<int, int> progress)
        {
            dispatcher.VerifyAccess();
            // Throws ArgumentException when the captured context has no Slot.
            SlotTarget slot = captured.Slot ?? throw new ArgumentException("Import requires an existing exact Slot.");
            // The order is case-insensitive with an ordinal tiebreak, so it is deterministic. For
            // example, "A.wav" and "a.wav" tie under the first comparison, and the ordinal
            // comparison then puts "A.wav" (0x41) before "a.wav" (0x61).
            string[] ordered = paths.Order(StringComparer.OrdinalIgnoreCase).ThenBy(path => path, StringComparer.Ordinal).ToArray();
            var results = new List<StudioWavImportFile>();
            // The per-file context drops the captured VariantId; only WorkingRevision changes
            // between files.
            WorkspaceAuthoringContext context = captured with { VariantId = null };
            string? stopMessage = null;
            string? stopKey = null;
            // Only files with a supported extension go to the preparation step, which is disposed
            // in finally even when the loop stops early or throws.
            IAsyncDisposable prepared = session.PrepareAudioImportsAhead(slot, ordered.Where(AudioImportFormats.HasSupportedExtension).ToArray());
            try
            {
            for (int i = 0; i < ordered.Length; i++)
            {
                string path = ordered[i];
                ProfileApplicationState state = session.GetProfileState(slot.ProfileId);
                // Before each file, the gesture must still continue, the context must be visible,
                // the working revision must match the expected one and the Slot must still exist.
                // Otherwise the remaining files are not attempted.
                if (!continueGesture() || !IsAuthoringContextVisible(context) || state.Working?.Content.Revision != context.WorkingRevision
                    || SlotOwnership.FindSlot(state.Working.Content, slot) is null)
                {
                    stopMessage = "Import stopped because its editing context changed or the remaining files were cancelled.";
                    stopKey = "Workspace.AudioImport.Stop.ContextChanged";
                    break;
                }
                // A failed save stops the import before anything more is added.
                if (state.Save?.State == SaveState.Failed)
                {
                    stopMessage = "Import stopped because saving failed or is uncertain. Review the current save state before importing again.";
                    stopKey = "Workspace.AudioImport.Stop.SaveFailed";
                    break;
                }
                // Progress reports the results recorded so far, for example (2, 5) before the
                // third of five files.
                progress(results.Count, ordered.Length);
                // An unsupported file gets a result but leaves the working revision unchanged, so
                // the loop continues with the same expected revision.
                if (!AudioImportFormats.HasSupportedExtension(path))
                {
                    results.Add(StudioWavImportPresentation.Attach(new StudioWavImportFile(path, null, false,
                        "Unsupported source. Choose a audio file; folders are not imported.") { UserDetail = "Choose a audio file; folders and other file types are not imported." }, "Workspace.AudioImport.File.Unsupported"));
                    continue;
                }

                var result = await ExecuteAuthoringAsync(context,
                    c => c.AddWorkspaceVariantAsync(context, System.IO.Path.GetFileNameWithoutExtension(path), path, cancellation: cancellation), "Import audio");
                // A null result means the outcome is unknown, so the loop stops instead of
                // retrying or moving on.
                if (result is null)
                {
                    results.Add(StudioWavImportPresentation.Attach(new StudioWavImportFile(path, null, false,
                        "The operation did not return a confirmed result. No automatic retry."){UserDetail = "The result could not be confirmed. Check the Slot before trying again."}, "Workspace.AudioImport.File.Unconfirmed"));
                    stopMessage = "Import outcome is unconfirmed; remaining files were not attempted.";
                    stopKey = "Workspace.AudioImport.Stop.Unconfirmed";
                    break;
                }
                ProfileDocument? document = result.State.Working?.Content;
                // Success requires an added id that is actually present among the Slot's Variants
                // in the returned working document.
                bool contains = result.AddedId is { } variant && document is not null
                    && SlotOwnership.FindSlot(document, slot) is { } target
                    && target.Variants.Any(v => v.Id == variant);
                results.Add(StudioWavImportPresentation.Attach(new StudioWavImportFile(path, contains ? result.AddedId : null, contains,
                    result.Disposition + ": " + string.Join("; ", result.Issues.Select(i => i.Detail))) {
                    UserDetail = contains ? "Added to this Slot."
                        : result.Disposition is WorkspaceAuthoringDisposition.Stale
                            ? "The Profile changed or is no longer editable. Open the intended Slot before trying again."
                            : "This audio file could not be added. Check that it is readable and contains supported audio, then review any Slot warnings."
                }, contains ? "Workspace.AudioImport.File.Added"
                    : result.Disposition is WorkspaceAuthoringDisposition.Stale ? "Workspace.AudioImport.File.ContextChanged" : "Workspace.AudioImport.File.Failed"));
                // For example, context revision 10 becomes 11 after a confirmed add and stays 10
                // otherwise. Any other document revision means something else changed the Profile,
                // and the loop stops.
                long nextRevision = context.WorkingRevision + (contains ? 1 : 0);
                if (document?.Revision != nextRevision || !IsAuthoringContextVisible(context)
                    || result.Disposition is WorkspaceAuthoringDisposition.Stale
                    || result.State.Save?.State == SaveState.Failed)
                {
                    stopMessage = "Import stopped after a context or save-state change. Accepted Variants are retained; remaining files were not attempted.";
                    stopKey = "Workspace.AudioImport.Stop.ChangedAfter";
                    break;
                }
                context = context with { WorkingRevision = nextRevision };
            }
            }
            finally
            {
                await prepared.DisposeAsync();
            }
            // The result carries the original file count alongside the per-file results, so files
            // left unattempted after a stop show up as the difference.
            return StudioWavImportPresentation.Attach(new StudioWavImportResult(slot, results.ToArray(), ordered.Length, stopMessage), stopKey);
        }

        private async Task PeriodicallyRefreshReportingUnreadAsync()
        {
            // Yield hands control back to the caller before the first refresh runs.
            await Task.Yield();
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(60));
            try
            {
                // Refreshes immediately, then every 60 seconds until the lifetime token is
                // cancelled. The cancellation exception is swallowed only when it comes from that
                // token.
                do
                    await RefreshReportingUnreadAsync();
                while (await timer.WaitForNextTickAsync(lifetime.Token));
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        }

        private async Task OpenProfileWorkspaceAsync(Guid profileId)
        {
            dispatcher.VerifyAccess();
            ObjectDisposedException.ThrowIf(disposed, this);
            // An unknown Profile id does nothing.
            if (!cards.TryGetValue(profileId, out StudioProfileCard? card))
                return;
            explicitNavigationRevision = session.View.Revision;
            SupersedeWorkspace();
            // This attempt's generation and a cancellation source linked to the lifetime token are
            // taken here; the checks after each await compare against them.
            long generation = navigationGeneration;
            CancellationTokenSource attempt = workspaceCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            SelectedProfile = card;
            Destination = StudioDestination.Profiles;
            card.IsOpening = true;
            card.Changed();
            Diagnostic = null;
            Notify();
            try
            {
                var observation = await session.InspectProfileWorkspaceAsync(profileId, attempt.Token);
                // A newer navigation, disposal or cancellation discards the observation.
                if (disposed || generation != navigationGeneration || attempt.IsCancellationRequested)
                    return;
                session.PrepareProfileInspectionAudio(profileId);
                var evidence = observation.Evidence;
                // Access is taken from the evidence: format version 8 gives EditCapable8,
                // otherwise a safe v7 view gives ReadOnly7, then a safe v6 view gives ReadOnly6,
                // and anything else gives RecoveryRequired.
                var observed = new ProfileWorkspaceResult(evidence.Profile?.FormatVersion == 8
                    ? ProfileWorkspaceAccess.EditCapable8 : evidence.Safe7 is not null ? ProfileWorkspaceAccess.ReadOnly7
                    : evidence.Safe6 is not null ? ProfileWorkspaceAccess.ReadOnly6 : ProfileWorkspaceAccess.RecoveryRequired,
                    profileId, Guid.NewGuid(), null, evidence.Profile, evidence.Safe6,
                    null, evidence.Detail ?? "Enter Edit mode to change this Profile.")
                { ReadOnly7 = evidence.Safe7 };
                workspaceEvidence = observed;
                workspacePublicationRevision
                    = session.View.Revision;
                // A session workspace for the same Profile whose identity is still current
                // replaces the inspected result.
                if (session.Workspace is { } late && late.Capability is { } lateIdentity
                    && late.ProfileId == profileId && session.IsWorkspaceIdentityCurrent(lateIdentity))
                    observed = late;
                workspaceEvidence = observed;
                Workspace = StudioWorkspacePresentation.From(observed, card.Name,
                        session.GetProfileState(profileId))
                with { AuthoringAvailable = observed.Capability is { } identity && session.IsWorkspaceCurrent(identity) };
                // Authoring is available only when the chosen result carries a capability the
                // session still accepts, and managed audio conversion starts only then.
                if (Workspace.AuthoringAvailable)
                    StartManagedAudioConversion(profileId);
                // RecoveryRequired or any other access not listed reports the access notice with
                // the workspace diagnostic; a listed access clears Diagnostic.
                if (observed.Access is not (ProfileWorkspaceAccess.ReadOnly6 or ProfileWorkspaceAccess.ReadOnly7 or ProfileWorkspaceAccess.ReadOnly8 or ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.EditCapable8))
                    ReportStudioMessage(IssueCopy.Text("Studio.Notice.ProfileAccessUnavailable",
                        "This Profile cannot be opened for editing in its current state. Review its access and recovery details."),
                        Workspace.Diagnostic, true);
                else Diagnostic = null;
                Notify();
            }
            catch (OperationCanceledException) when (attempt.IsCancellationRequested) { }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Failures from an attempt overtaken by newer navigation are not reported.
                if (!disposed && generation == navigationGeneration)
                {
                    ReportStudioMessage(IssueCopy.Text("Studio.Notice.ProfileOpenFailed",
                        "The selected Profile could not be opened. Review Issues before trying again."), e.ToString(), true);
                    Notify();
                }
            }
            finally
            {
                // IsOpening is reset only while this attempt is still the current navigation.
                if (!disposed && generation == navigationGeneration)
                {
                    card.IsOpening = false;
                    card.Changed();
                    Notify();
                }
            }
        }

        private async Task<IssueCopy?> OpenReportingAsync()
        {
            dispatcher.VerifyAccess();
            var view = session.View;
            // Returns null when reporting may open and an IssueCopy explaining why it cannot
            // otherwise. A pending Profile or interaction transition blocks opening.
            if (view.ProfileTransitionPending || session.GetOverlaySnapshot().InteractionTransition)
                return IssueCopy.Text("Reporting.Open.Transition",
                    "Reporting could not open while the Profile mode is changing. Wait for the current transition to finish, then try again.");
            // With no active Profile, or while interaction state is on, reporting opens without
            // deactivating anything.
            if (view.ActiveProfile is not { } activeProfile || view.InteractionState)
                return null;
            // The intent and target name are stored, and earlier activation and lifecycle messages
            // are cleared, before deactivation runs.
            DeactivateIntent intent = lastDeactivateIntent = session.CaptureDeactivateIntent(activeProfile);
            deactivateTargetName = ActiveProfileName;
            activationDetail = null;
            lifecycleMessage = null;
            await DeactivateAsync(intent);
            var result = session.Deactivation(intent.RequestId);
            // Opening proceeds only when no Profile is active, no transition is pending, and
            // deactivation was either accepted with joined cleanup or found the Profile already
            // inactive.
            if (session.View.ActiveProfile is null && !session.View.ProfileTransitionPending
                && ((result is { Disposition: DeactivateDisposition.Accepted, Cleanup: DeactivateCleanup.Joined }
                    or { Disposition: DeactivateDisposition.AlreadyInactive })))
                return null;
            // The detail prefers the deactivation result and falls back to the lifecycle message.
            // With no result, the display also uses the lifecycle message or a generic unavailable
            // text.
            string? @internal = result?.Detail ?? lifecycleMessage?.Canonical;
            return IssueCopy.Text("Reporting.Open.Deactivation",
                "Reporting could not open because Profile deactivation did not complete. "
                + (@internal ?? "The current lifecycle result is unavailable."),
                result is null ? lifecycleMessage?.Display ?? new NorreVio.Localization.LocalizedMessage("Reporting.Open.LifecycleUnavailable")
                : new PresentationTextDisplay(DeactivationPresentation.For(result)));
        }
    }
}
