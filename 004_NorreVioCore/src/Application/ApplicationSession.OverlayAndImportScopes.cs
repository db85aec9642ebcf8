/*
 * Opens overlay editors, confirms host cleanup, builds overlay rows and writes profile imports for
 * the session. Most session state these helpers read or write is touched while holding
 * session.gate, and host or import work is awaited outside it. The editor-opening state machine
 * waits for an interaction transition, then re-checks that the desktop appearance request is still
 * current. If it is, it begins an appearance edit and dispatches an OpenEditor host request.
 * Cleanup runs one host request with a one-second limit and records any closure the host did not
 * confirm. Import approves one target profile and reserves its name and id, then releases them
 * once the outcome is known.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private sealed partial class DesktopAppearanceEntryRun
    {
        internal partial struct EditorOpening : IAsyncStateMachine
        {
            /// <summary>
            /// Advance returns false when it has parked on an awaiter; this method is then called
            /// again when that awaiter completes. When Advance finishes or throws, the builder's
            /// task is completed with its result or exception.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                ApplicationCommandResult result;
                try
                {
                    if (!Advance(out result))
                    {
                        return;
                    }
                }
                catch (Exception exception)
                {
                    // Phase -2 marks the machine finished before the task is faulted. Exceptions
                    // reaching here include OutOfMemoryException and any failure from the dispatch
                    // result.
                    phase = -2;
                    builder.SetException(exception);
                    return;
                }

                phase = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Phase 0 means it is waiting on the interaction transition, and phase 1 means it is
            /// waiting on the host dispatch. Any other phase starts from the beginning. Phase -1 is
            /// set while running after a resume.
            /// </summary>
            private bool Advance(out ApplicationCommandResult result)
            {
                int state = phase;
                DesktopAppearanceEntryRun scope = run;
                result = null!;
                ConfiguredTaskAwaitable<ApplicationCommandResult>.ConfiguredTaskAwaiter dispatchAwaiter;
                // Resuming after dispatch skips the transition and gate checks and goes straight
                // to reading the dispatch result. The stored awaiter is cleared so the field does
                // not keep it alive.
                if (state == 1)
                {
                    dispatchAwaiter = pendingDispatch;
                    pendingDispatch = default;
                    phase = -1;
                }
                else
                {
                    try
                    {
                        ConfiguredTaskAwaitable.ConfiguredTaskAwaiter transitionAwaiter;
                        if (state != 0)
                        {
                            // ConfigureAwait(false) lets the continuation run without returning to
                            // a captured synchronization context.
                            transitionAwaiter = scope.transition.ConfigureAwait(false).GetAwaiter();
                            if (!transitionAwaiter.IsCompleted)
                            {
                                // The phase and the awaiter are stored before the continuation is
                                // registered. The continuation may call MoveNext on another thread
                                // at once and must find them in place.
                                phase = 0;
                                pendingTransition = transitionAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref transitionAwaiter, ref this);
                                return false;
                            }
                        }
                        else
                        {
                            transitionAwaiter = pendingTransition;
                            pendingTransition = default;
                            phase = -1;
                        }

                        // GetResult rethrows a failed transition, which the catch below turns into
                        // a Failed command result instead of faulting the task.
                        transitionAwaiter.GetResult();
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // The result is built under the gate because CommandResult snapshots the
                        // overlay view.
                        lock (scope.session.gate)
                        {
                            result = scope.session.CommandResult(ApplicationCommandDisposition.Failed, scope.profileId, scope.contextGeneration, $"InteractionFailed: {ex.Message}");
                        }

                        return true;
                    }

                    Task<ApplicationCommandResult> task;
                    lock (scope.session.gate)
                    {
                        // Any change since capture makes the request Stale. That covers a newer
                        // desktop entry replacing this one, the page no longer being current, a
                        // newer profile intent or activation request, a reconnected host, or a
                        // newer interaction entry. For example, reconnecting the host gives a new
                        // overlayHostToken that no longer equals captured.Host.
                        if ((object)scope.session.desktopAppearanceEntry != scope.captured || !scope.session.AppearancePageCurrent(scope.captured.Page) || scope.captured.ProfileIntent != scope.session.profileIntentSequence || scope.captured.ActivationRequest != scope.session.activationRequestSequence || scope.captured.Host != scope.session.overlayHostToken || scope.captured.InteractionIntent != scope.session.interactionIntentSequence)
                        {
                            result = scope.session.CommandResult(ApplicationCommandDisposition.Stale, scope.profileId, scope.contextGeneration, "StaleDesktopAppearanceRequest");
                            return true;
                        }

                        // The editor opens only once interaction has been entered and its
                        // transition has finished.
                        if (!scope.session.interactionState || scope.session.interactionTransition)
                        {
                            result = scope.session.CommandResult(ApplicationCommandDisposition.Refused, scope.profileId, scope.contextGeneration, "InteractionNotCompleted");
                            return true;
                        }

                        // A null Base means the edit was not begun. The refusal text then uses its
                        // Detail, or else the disposition's name.
                        var appearanceEditResult = scope.session.BeginAppearanceEdit(scope.profileId, scope.contextGeneration, AppearanceEditKind.Editor);
                        if (appearanceEditResult.Base is null)
                        {
                            result = scope.session.CommandResult(ApplicationCommandDisposition.Refused, scope.profileId, scope.contextGeneration, (appearanceEditResult.Detail ?? appearanceEditResult.Disposition.ToString()));
                            return true;
                        }

                        // The editor token is recorded for the host before any older pending
                        // visibility or editor request is dropped.
                        scope.session.hostEditorToken = appearanceEditResult.Base.EditToken;
                        scope.session.pendingVisibility = (scope.session.pendingEditor = null);
                        // Incrementing hostRequestSequence makes every earlier host request fail
                        // the sequence check in IsOverlayHostRequestCurrent. The presentation is
                        // temporary only when the overlay is not confirmed visible and the
                        // profile's visibility is OnDemand.
                        var request = new OverlayHostRequest(Guid.NewGuid(), scope.captured.Host, scope.profileId, scope.contextGeneration, OverlayHostOperation.OpenEditor, scope.session.hostEditorToken)
                        {
                            RequestSequence = ++scope.session.hostRequestSequence,
                            Purpose = OverlayPresentationPurpose.AppearanceEditor,
                            TemporaryPresentation = !scope.session.visibleConfirmed && scope.session.Complete8(scope.session.effectiveProfiles.GetValueOrDefault(scope.profileId)!)?.Behavior.Visibility == OverlayVisibility.OnDemand
                        };
                        // The pending editor is set and published inside the gate before dispatch,
                        // so a host asking IsOverlayHostRequestCurrent about this request sees it
                        // as current.
                        scope.session.pendingEditor = request;
                        scope.session.Publish();
                        task = scope.session.DispatchHostLocked(request, scope.session.overlayHost);
                    }

                    // The dispatch task is awaited after the gate is released.
                    dispatchAwaiter = task.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                    if (!dispatchAwaiter.IsCompleted)
                    {
                        phase = 1;
                        pendingDispatch = dispatchAwaiter;
                        builder.AwaitUnsafeOnCompleted(ref dispatchAwaiter, ref this);
                        return false;
                    }
                }

                // The host dispatch result becomes the command result; if it throws, MoveNext
                // faults the task.
                result = dispatchAwaiter.GetResult();
                return true;
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Its fields are set before ConfirmCleanupAsync runs; the method returns null when cleanup is
    /// confirmed and otherwise returns the reason.
    /// </summary>
    private sealed class HostCleanupScope
    {
        public CancellationToken cancellation;
        public IOverlayHost host = null!;
        public OverlayHostRequest request = null!;
        public StringTaskPresentation.Source presentation = null!;
        public ApplicationSession session = null!;

        internal async Task<string?> ConfirmCleanupAsync()
        {
            // The linked source cancels on the caller's token or after one second, whichever comes
            // first.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            linked.CancelAfter(TimeSpan.FromMilliseconds(1000));
            OverlayHostResult? acknowledged = null;
            string? text;
            try
            {
                // WaitAsync ends the wait on that token even if the host's own task ignores
                // cancellation.
                OverlayHostResult overlayHostResult = await host.ExecuteAsync(request, linked.Token).WaitAsync(linked.Token).ConfigureAwait(false);
                acknowledged = overlayHostResult;
                // The acknowledgement must echo the request id, host, profile and context
                // generation; any difference counts as a mismatch.
                bool mismatch = overlayHostResult.RequestId != request.RequestId || overlayHostResult.Host != request.Host || overlayHostResult.ProfileId != request.ProfileId || overlayHostResult.ContextGeneration != request.ContextGeneration;
                // An open editor always counts as unclosed. Retire requests and requests that hide
                // after closing the editor also need a known, non-visible window.
                bool unclosed = overlayHostResult.ActualEditorOpen || ((request.Operation == OverlayHostOperation.Retire || request.HideAfterEditorClose) && (!overlayHostResult.ActualVisibilityKnown || overlayHostResult.ActualVisibility));
                // Reason precedence: identity mismatch, then the host's FailureReason, then
                // unconfirmed closure, otherwise null.
                text = mismatch ? "Host cleanup acknowledgement identity differs from its request." : (overlayHostResult.FailureReason ?? (unclosed ? "Host did not confirm retired window/editor closure." : null));
                presentation.Value = mismatch ? PresentationText.Text("Overlay.Retirement.AcknowledgementMismatch", text) : (overlayHostResult.FailureReason != null ? OverlayResultPresentation.For(overlayHostResult) : (unclosed ? PresentationText.Text("Overlay.Retirement.ClosureUnconfirmed", text) : null));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Exceptions are caught here and kept as the reason. This includes cancellation
                // after the one-second timeout.
                text = exception.Message;
                presentation.Value = ExceptionPresentation.For(exception);
            }

            lock (session.gate)
            {
                // For hosts already confirmed retired, a failure is forgiven on a Retire or
                // CloseEditor request whose acknowledgement matches the request and reports no
                // window and no editor. An example is a FailureReason arriving with a clean
                // acknowledgement.
                bool retired = text != null && session.confirmedRetiredHosts.Contains(request.Host) && request.Operation is OverlayHostOperation.Retire or OverlayHostOperation.CloseEditor;
                if (retired && acknowledged is { } done && done.RequestId == request.RequestId && done.Host == request.Host && done.ProfileId == request.ProfileId && done.ContextGeneration == request.ContextGeneration && !done.ActualVisibility && !done.ActualEditorOpen)
                {
                    text = null;
                    presentation.Value = null;
                }

                if (text != null)
                {
                    // The diagnostic identifies the host by window generation and registration id.
                    session.retiredOverlayHostDiagnostic = $"Retired host {request.Host.WindowGeneration}/{request.Host.RegistrationId} context {request.ContextGeneration} cleanup: {text}";
                }
                else if (request.HideAfterEditorClose
                    && request.Host == session.overlayHostToken
                    && request.RequestSequence == session.hostRequestSequence
                    && request.ContextGeneration == session.GameplayContext
                    && session.appearanceEditor == null)
                {
                    // The overlay is recorded as known hidden only when this request is still the
                    // latest for the current host and context and no appearance editor is open.
                    session.visibilityRequested = session.visibleConfirmed = false;
                    session.overlayVisibilityKnown = true;
                    if (session.inactiveAppearance?.Page.ProfileId == request.ProfileId)
                    {
                        session.inactiveAppearance = null;
                    }
                }

                // Publishing is skipped once the session is closing.
                if (!session.closing)
                {
                    session.Publish();
                }
            }

            return text;
        }
    }

    /// <summary>
    /// Holds the session, profile, gameplay view and built rows that the row and owner selectors
    /// read.
    /// </summary>
    private sealed class OverlayRowsScope
    {
        public ApplicationSession session = null!;
        public ProfileDocument profile = null!;
        public GameplayPresentation gameplay = null!;
        public ImmutableArray<OverlaySlot> rows;
        public Func<VariantDocument, AssetHealth>? healthSelector;

        internal bool IsOverlayPage(PageDocument p) => p.Id == session.OverlayPage;

        internal OverlaySlot ToOverlaySlot(SlotDocument slot, int index)
        {
            var scope = new SlotScope { slot = slot };
            // Position bindings are keyed by 1-based position, so slot index 0 looks up binding 1.
            var b = profile.PositionBindings.GetValueOrDefault(index + 1);
            // The health selector is created once and cached in the field. Health entries are then
            // kept only if they still match one of this slot's variants.
            var assets = scope.slot.Variants.Select(healthSelector ??= new Func<VariantDocument, AssetHealth>(VariantHealth)).OfType<AssetHealth>().Where(scope.Matches).ToImmutableArray();
            return new OverlaySlot(scope.slot.Id, scope.slot.Label, index + 1, BindingPresentation.Format(b), b, assets);
        }

        /// <summary>
        /// Health is looked up by the pair of profile id and variant id; a missing entry yields the
        /// type's default.
        /// </summary>
        internal AssetHealth VariantHealth(VariantDocument v) => session.health.GetValueOrDefault((profile.Id, v.Id));

        internal bool IsVisibleOwner(GameplayOwnerPresentation o)
        {
            // An owner counts as visible only for the current context generation and active
            // profile, at a page-local location on the active page, and for a slot that appears in
            // the rows.
            if (o.ContextGeneration != gameplay.ContextGeneration || o.Target.ProfileId != session.activeProfile
                || o.Target.Location is not PageLocalLocation ll || ll.PageId != session.activePage) return false;
            return rows.Any(r => r.SlotId == o.Target.SlotId);
        }

        internal bool IsNotDeleted(ProfileDocument p) => !session.deletedProfiles.Contains(p.Id);

        /// <summary>
        /// Returns the profile with its first error, or null when it is eligible. An unavailable
        /// effective profile comes first, then configuration validation, then successor
        /// eligibility.
        /// </summary>
        internal (ProfileDocument, string?) WithEligibility(ProfileDocument p)
            => (p, session.unavailableEffectiveProfiles.Contains(p.Id) ? "Effective Profile unavailable." : ConfigurationValidation.Error(p, session.settings) ?? session.SuccessorEligibilityError(p));
    }

    private sealed class SlotScope
    {
        public SlotDocument slot = null!;

        /// <summary>
        /// Both the variant id and its asset must match, so health recorded for a replaced asset of
        /// the same variant is excluded.
        /// </summary>
        internal bool Matches(AssetHealth h) => slot.Variants.Any(v => v.Id == h.VariantId && v.Asset == h.Asset);
    }

    private sealed class ImportScope
    {
        public ApplicationSession session = null!;
        public CancellationToken cancellation;
        public string packagePath = null!;
        public IProgress<ProfilePortabilityProgress>? progress;
        public Func<ApplicationSettings>? settingsProvider;
        public Func<ProfileCopyNames>? namesProvider;

        internal ApplicationSettings CurrentSettings() => session.Settings;

        /// <summary>
        /// Names are read under the gate because PortabilityNamesLocked expects the gate to be
        /// held.
        /// </summary>
        internal ProfileCopyNames PortabilityNames() { lock (session.gate) return session.PortabilityNamesLocked(); }
    }

    private sealed class ImportWriteScope
    {
        public IProfile7ApplicationStore storage = null!;
        public long navigation;
        public ImportScope owner = null!;

        /// <summary>
        /// Both the outcome and any exception are turned into a Profile7ImportWrite, so this method
        /// does not throw for ordinary failures.
        /// </summary>
        internal async Task<Profile7ImportWrite> WriteAsync()
        {
            var approval = new ImportApprovalScope();
            approval.import = this;
            // Import stops when either the session's lifetime or the caller's token is cancelled.
            approval.linked = CancellationTokenSource.CreateLinkedTokenSource(owner.session.lifetime.Token, owner.cancellation);
            try
            {
                approval.reserved = null;
                approval.approved = null;
                // The settings and names delegates are created once and cached on the owning
                // import scope.
                var profile7PortabilityService = new Profile7PortabilityService(storage, owner.session.ManagedAssets, owner.session.audio, owner.settingsProvider ??= ((Func<ApplicationSettings>)owner.CurrentSettings));
                try
                {
                    // The service calls approval.Approve on the profile it is about to write; that
                    // call reserves the name and id.
                    Profile7ImportWrite result = await profile7PortabilityService.ImportAsync(owner.packagePath, owner.namesProvider ??= ((Func<ProfileCopyNames>)owner.PortabilityNames), approval.Approve, owner.progress, approval.linked.Token).ConfigureAwait(false);
                    lock (owner.session.gate)
                    {
                        // A committed profile is published unless the session is closing. The flag
                        // tells whether no newer workspace request has started since navigation
                        // was captured.
                        if (!owner.session.closing && result.Outcome == CommitOutcome.Committed && result.Profile is { } profile)
                        {
                            owner.session.PublishPortability7(profile, navigation == owner.session.workspaceRequestGeneration);
                        }

                        // Candidates that have not reached the Registered phase are kept with
                        // their durable revision.
                        if (result.Candidate is { } candidate && candidate.Phase != ImportCandidatePhase.Registered)
                        {
                            owner.session.importCandidates[candidate.Id] = candidate;
                            owner.session.importDurableRevisions[candidate.Id] = candidate.Revision;
                            owner.session.Publish();
                        }

                        // On an Uncertain outcome the reserved name and approved id stay held, so
                        // a profile that may have been written cannot be approved a second time.
                        if (result.Outcome != CommitOutcome.Uncertain)
                        {
                            if (approval.reserved != null)
                            {
                                owner.session.duplicateNames.Remove(approval.reserved);
                            }

                            if (approval.approved.HasValue)
                            {
                                owner.session.importApprovedProfiles.Remove(approval.approved.Value);
                            }
                        }
                    }

                    return result;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    lock (owner.session.gate)
                    {
                        // After an exception, only a name reserved without approval is released.
                        // An approved target stays reserved, and the result below reports
                        // Uncertain instead of NotCommitted.
                        if (!approval.approved.HasValue && approval.reserved != null)
                        {
                            owner.session.duplicateNames.Remove(approval.reserved);
                        }
                    }

                    return PortabilityResultPresentation.Import7(new Profile7ImportWrite(approval.approved.HasValue ? CommitOutcome.Uncertain : CommitOutcome.NotCommitted, null, null, default(ImmutableArray<ImportDiagnostic>), null, exception.Message), ExceptionPresentation.For(exception));
                }
            }
            finally
            {
                // The linked source is disposed whether the import returned or failed.
                approval.linked?.Dispose();
            }
        }
    }

    private sealed class ImportApprovalScope
    {
        public CancellationTokenSource linked = null!;
        public Guid? approved;
        public string? reserved;
        public ImportWriteScope import = null!;

        /// <summary>
        /// Approval is refused when the session is closing or import is cancelled, or when this
        /// scope has already approved a target. It is also refused when the id already exists as a
        /// profile or a pending approval, when validation fails, or when the name is already
        /// reserved. Each scope approves at most one target.
        /// </summary>
        internal bool Approve(Profile7Document target)
        {
            lock (import.owner.session.gate)
            {
                if (import.owner.session.closing || linked.IsCancellationRequested || approved.HasValue || import.owner.session.profiles.ContainsKey(target.Content.Id) || import.owner.session.importApprovedProfiles.ContainsKey(target.Content.Id) || ConfigurationValidation.Error(target.Content, import.owner.session.settings) != null || import.owner.session.duplicateNames.Contains(target.Content.Name)) return false;
                // The name and id are reserved in the session so concurrent imports and new
                // profiles cannot take them before the write settles.
                approved = target.Content.Id; reserved = target.Content.Name; import.owner.session.duplicateNames.Add(reserved); import.owner.session.importApprovedProfiles[target.Content.Id] = target.Content; return true;
            }
        }
    }
}
