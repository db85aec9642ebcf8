/*
 * Admits Profiles into the single editing workspace and answers whether a workspace token or a
 * mutation is still current. Inspection reads store evidence and issues a fresh catalog token.
 * Opening with that token advances the request generation, registers one WorkspaceTransition per
 * Profile, and runs OpenWorkspaceTargetAsync (preparation, exclusive interaction entry, evidence
 * re-check) alongside SelectProfileForEditingAsync. Currency is judged by comparing tokens and
 * transitions with shared counters read under gate: workspaceRequestGeneration, per-Profile
 * context generations, interaction intent and page generation. Selecting an Interaction Profile
 * chains inspect, open and resume.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// The v8 application store is used only when the v8 lifecycle is enabled and the store
    /// implements the v8 interface with its flag set. ApplicationStore7 is the mirror image, so at
    /// most one of the two is non-null.
    /// </summary>
    private NorreVio.Core.Contracts.IProfile8ApplicationStore? ApplicationStore8
        => Profile8LifecycleEnabled
            ? (store is NorreVio.Core.Contracts.IProfile8ApplicationStore { Profile8ApplicationEnabled: true } applicationStore8 ? applicationStore8 : null)
            : null;

    private NorreVio.Core.Contracts.IProfile7ApplicationStore? ApplicationStore7
        => Profile8LifecycleEnabled
            ? null
            : (store is NorreVio.Core.Contracts.IProfile7ApplicationStore { Profile7ApplicationEnabled: true } applicationStore7 ? applicationStore7 : null);

    /// <summary>The currently admitted Profile workspace, without ambient global selection.</summary>
    public ProfileWorkspaceResult? Workspace { get { lock (gate) return workspaceResult; } }

    public long WorkspaceRequestVersion { get { lock (gate) return workspaceRequestGeneration; } }

    /// <summary>
    /// The editing Profile is reported only while interaction is settled, the current capability
    /// names the editing Profile, and its profile generation still matches. A different active
    /// Profile also hides it.
    /// </summary>
    public Guid? WorkspaceEditingProfile
    {
        get
        {
            lock (gate)
            {
                if (!interactionState || interactionTransition ||
                    workspaceResult?.Capability is not { } workspace || editingProfile != workspace.ProfileId ||
                    workspace.ProfileGeneration != ProfileContextGeneration(workspace.ProfileId))
                    return null;
                return activeProfile is null || activeProfile == workspace.ProfileId ? workspace.ProfileId : null;
            }
        }
    }

    /// <summary>
    /// Returns 0 for a Profile with no recorded generation. AdoptCompleteProfileLocked increments
    /// this value, and tokens carrying the earlier value then stop being current.
    /// </summary>
    private long ProfileContextGeneration(Guid id) => profileContextGenerations.GetValueOrDefault(id);
    /// <summary>
    /// A Profile is blocked while a workspace transition or cover admission for it is pending.
    /// </summary>
    private bool ProfileTransitionBlocked(Guid id)
        => workspaceTransitions.ContainsKey(id) || coverAdmissions.Contains(id);

    /// <summary>Complete v7/v8 editing is exclusive: only the current edit-capable workspace target may be mutated.</summary>
    private bool ProfileMutationAllowed(Guid id)
    {
        // A pending transition, or recorded access that is not the edit-capable level of the
        // enabled lifecycle, refuses mutation. A complete v7 or v8 document also needs settled
        // interaction, even when the complete lifecycle is off. With the lifecycle on, the version
        // must match it (8 or 7), the access must be recorded and edit-capable, and the capability
        // must be this Profile's current identity with no other Profile active. With it off,
        // passing the earlier checks allows the mutation.
        if (profileTransitionPending || ProfileTransitionBlocked(id) ||
            (workspaceAccess.TryGetValue(id, out var access) && access != (Profile8LifecycleEnabled
                ? ProfileWorkspaceAccess.EditCapable8 : ProfileWorkspaceAccess.EditCapable7)))
            return false;
        var version = CompleteProfile(profiles.GetValueOrDefault(id))?.FormatVersion;
        if (version is 7 or 8 && !(interactionState && !interactionTransition)) return false;
        if (CompleteWorkspaceLifecycleEnabled)
        {
            if (version != (Profile8LifecycleEnabled ? 8 : 7) || !workspaceAccess.TryGetValue(id, out var completeAccess)) return false;
            if (completeAccess != (Profile8LifecycleEnabled ? ProfileWorkspaceAccess.EditCapable8 : ProfileWorkspaceAccess.EditCapable7)) return false;
            if (workspaceResult?.Capability is not { } workspace || workspace.ProfileId != id || !IsWorkspaceIdentityCurrent(workspace))
                return false;
            return activeProfile is null || activeProfile == id;
        }
        return true;
    }
    /// <summary>
    /// Throws InvalidOperationException when ProfileMutationAllowed refuses.
    /// </summary>
    private void RequireProfileMutation(Guid id)
    {
        if (!ProfileMutationAllowed(id))
            throw new InvalidOperationException("This Profile requires a current edit-capable workspace and no pending document transition.");
    }

    /// <summary>
    /// A token is current when it belongs to this session, carries the Profile's present context
    /// generation and equals the stored capability. It must also either match the latest request
    /// generation and id, or still be the editing Profile while some workspace transition is
    /// pending. The second form keeps the existing editor valid while a newer open request, which
    /// has already advanced the generation and id, is in flight.
    /// </summary>
    public bool IsWorkspaceIdentityCurrent(ProfileWorkspaceToken token)
    {
        lock (gate) return !closing && token.SessionId == workspaceSessionId &&
            token.ProfileGeneration == ProfileContextGeneration(token.ProfileId) && workspaceResult?.Capability == token &&
            ((token.RequestGeneration == workspaceRequestGeneration && token.RequestId == workspaceRequestId) ||
             (WorkspaceEditingProfile == token.ProfileId && workspaceTransitions.Count != 0));
    }

    /// <summary>
    /// Combines identity currency with ProfileMutationAllowed, so a token can be current in
    /// identity yet still not be allowed to mutate.
    /// </summary>
    public bool IsWorkspaceCurrent(ProfileWorkspaceToken token)
    {
        lock (gate) return IsWorkspaceIdentityCurrent(token) && ProfileMutationAllowed(token.ProfileId);
    }

    /// <summary>Resume interaction for this exact workspace and, when eligible, request Overlay visibility.</summary>
    public Task ResumeWorkspaceInteractionAsync(ProfileWorkspaceToken token)
    {
        Task transition;
        long context, intent;
        lock (gate)
        {
            Open();
            // Fails with InvalidOperationException when the token is stale or another Profile is
            // active.
            if (!IsWorkspaceIdentityCurrent(token) || activeProfile is not null && activeProfile != token.ProfileId)
                throw new InvalidOperationException("The selected workspace is no longer the exclusive editing target.");
            // Interaction entry starts under gate, and the gameplay context and interaction intent
            // are captured at the same moment. The tracked continuation requests Overlay
            // visibility only if neither has changed, the token is still current, the Overlay
            // shows this Profile, no inactive appearance is pending, and the Overlay is eligible.
            // The returned task completes after that request, or right after entry when the
            // request is skipped.
            transition = SetInteractionStateCoreAsync(true, true);
            context = GameplayContext; intent = interactionIntentSequence;
            return TrackInteraction(async () =>
            {
                await transition.ConfigureAwait(false);
                Task<ApplicationCommandResult>? overlay = null;
                lock (gate) if (!closing && IsWorkspaceCurrent(token) && OverlayProfile == token.ProfileId &&
                        context == GameplayContext && intent == interactionIntentSequence && interactionState && !interactionTransition &&
                        inactiveAppearance is null && OverlayEligibilityLocked() == OverlayEligibility.Eligible)
                    overlay = RequestOverlayVisibilityAsync(token.ProfileId, context);
                if (overlay is not null) await overlay.ConfigureAwait(false);
                return true;
            });
        }
    }

    /// <summary>Enumerate an exact, read-only v6/v7/v8 workspace observation.  This cannot mutate a profile,
    /// create pending truth, enter interaction, or transfer editor authority.</summary>
    public async Task<ProfileWorkspaceObservation> InspectProfileWorkspaceAsync(Guid id, CancellationToken cancellation = default)
    {
        // Requires a complete application store before reading. The read happens outside gate, and
        // the session is checked again afterwards. A new catalog token with a fresh random Guid
        // replaces any earlier one for the Profile, so only the latest inspection can be used to
        // open the workspace.
        lock (gate)
        {
            Open();
            if (ApplicationStore8 is null && ApplicationStore7 is null) throw new InvalidOperationException("Complete Application workspace is unavailable.");
        }
        var observation = await ReadWorkspaceEvidenceAsync(id, cancellation).ConfigureAwait(false);
        lock (gate)
        {
            Open();
            var catalog = new ProfileCatalogToken(workspaceSessionId, id, Guid.NewGuid(), observation.Sha256, observation.FormatVersion);
            workspaceCatalog[id] = catalog;
            return new ProfileWorkspaceObservation(catalog, observation);
        }
    }

    /// <summary>
    /// Normalizes v8 or v7 store evidence into one ProfileWorkspaceEvidence, preferring the v8
    /// store. v8 evidence fills Safe7 and leaves the Safe6 position null; v7 evidence does the
    /// reverse. The v7 branch is reached only when the v8 store is absent, and it expects
    /// ApplicationStore7 to be present, which the inspect and open paths check first.
    /// </summary>
    private async Task<ProfileWorkspaceEvidence> ReadWorkspaceEvidenceAsync(Guid id, CancellationToken cancellation)
    {
        if (ApplicationStore8 is { } store8)
        {
            var evidence = await store8.ReadProfile8ApplicationEvidenceAsync(id, cancellation).ConfigureAwait(false);
            return new ProfileWorkspaceEvidence(evidence.Status,
                evidence.Profile is null ? null : new CompleteApplicationProfile(evidence.Profile),
                evidence.Sha256, evidence.FormatVersion, evidence.Revision, evidence.Detail,
                evidence.Summary, null, evidence.Safe7);
        }
        var evidence7 = await ApplicationStore7!.ReadProfile7ApplicationEvidenceAsync(id, cancellation).ConfigureAwait(false);
        return new ProfileWorkspaceEvidence(evidence7.Status,
            evidence7.Profile is null ? null : new CompleteApplicationProfile(evidence7.Profile),
            evidence7.Sha256, evidence7.FormatVersion, evidence7.Revision, evidence7.Detail,
            evidence7.Summary, evidence7.Safe6, null);
    }

    /// <summary>Begin an explicit editing transition for a catalogued Profile.</summary>
    public Task<ProfileWorkspaceResult> OpenProfileWorkspaceAsync(Guid profileId, ProfileCatalogToken catalog, Guid requestId,
        CancellationToken cancellation = default)
        => OpenProfileWorkspaceCoreAsync(profileId, catalog, requestId, cancellation, null);

    /// <summary>
    /// Opens an editing request. Under gate it returns Stale for an empty request id, a cancelled
    /// token, a catalog token from another session, Profile or inspection, or a deleted Profile. It
    /// returns Unsupported when no store is available, and allows only one pending transition per
    /// Profile. It then advances workspaceRequestGeneration (checked, so overflow throws), records
    /// the request id, and snapshots the current intents, context and previous workspace into the
    /// transition.
    /// </summary>
    private Task<ProfileWorkspaceResult> OpenProfileWorkspaceCoreAsync(Guid profileId, ProfileCatalogToken catalog, Guid requestId,
        CancellationToken cancellation, InteractionProfileSelection? selectionOrigin)
    {
        ProfileWorkspaceResult Stale(string detail)
            => new ProfileWorkspaceResult(ProfileWorkspaceAccess.Stale, profileId, requestId, null, null, null, null, detail);
        lock (gate)
        {
            Open();
            ScheduleAutomaticPortabilityRecovery();
            if (requestId == Guid.Empty || cancellation.IsCancellationRequested || catalog.SessionId != workspaceSessionId ||
                catalog.ProfileId != profileId || workspaceCatalog.GetValueOrDefault(profileId) != catalog || deletedProfiles.Contains(profileId))
                return Task.FromResult(Stale("The explicit editing request or catalog observation is no longer current."));
            if (ApplicationStore8 is null && ApplicationStore7 is null)
                return Task.FromResult(new ProfileWorkspaceResult(ProfileWorkspaceAccess.Unsupported, profileId, requestId, null, null, null, null, "Complete Application capability is unavailable."));
            if (workspaceTransitions.ContainsKey(profileId))
                return Task.FromResult(Stale("An editing request for this Profile is already pending. Its admitted work retains its original owner."));
            // Gameplay return is offered only for selections coming from Interaction. It also
            // requires either an active Profile or a current workspace that already offered
            // gameplay return.
            var editorReturnEligible = selectionOrigin is not null && (activeProfile is not null ||
                workspaceResult is { InteractionGameplayReturn: true, Capability: { } eligibility } && IsWorkspaceCurrent(eligibility));
            var generation = workspaceRequestGeneration = checked(workspaceRequestGeneration + 1);
            workspaceRequestId = requestId;
            var transition = new WorkspaceTransition(catalog, lifetime.Token, cancellation, interactionIntentSequence)
            {
                RequestGeneration = generation, ProfileIntent = profileIntentSequence, RequestedContext = restorationContext,
                PreviousWorkspace = workspaceResult, SelectionOrigin = selectionOrigin, InteractionGameplayReturn = editorReturnEligible
            };
            workspaceTransitions.Add(profileId, transition);
            // Two tracked tasks share the transition: Work runs target preparation and interaction
            // entry, while the returned task runs SelectProfileForEditingAsync. Each removes the
            // transition when it finishes, but only if the dictionary still holds this same
            // instance, so an entry registered by a later request for the Profile is kept.
            transition.Work = TrackInteraction(() => OpenWorkspaceTargetAsync(profileId, transition));
            var owner = transition;
            return TrackInteraction(async () =>
            {
                try
                {
                    try
                    {
                        return await SelectProfileForEditingAsync(owner, profileId, requestId, generation, cancellation).ConfigureAwait(false);
                    }
                    finally
                    {
                        lock (gate) if (workspaceTransitions.GetValueOrDefault(profileId) == owner) workspaceTransitions.Remove(profileId);
                    }
                }
                catch (OperationCanceledException) { return new ProfileWorkspaceResult(ProfileWorkspaceAccess.Stale, profileId, Guid.Empty, null, null, null, null, "Editing cancelled; entered persistence retains its owner."); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { return new ProfileWorkspaceResult(ProfileWorkspaceAccess.RecoveryRequired, profileId, Guid.Empty, null, null, null, null, ex.Message); }
            });
        }
    }

    /// <summary>
    /// Turns an admitted result into a capability token stamped with the session, request,
    /// generation and the Profile's context generation. The page generation advances only when no
    /// Profile is active, which makes Interaction selections carrying the old value stale. Preview
    /// is stopped, import state cleared, and the editing Profile set with its first page, or null
    /// when it has none. Access is recorded and Profile audio prepared.
    /// </summary>
    private ProfileWorkspaceResult AdmitWorkspaceLocked(ProfileWorkspaceResult result, Guid request, long generation)
    {
        var profile = result.ProfileId;
        var capability = new ProfileWorkspaceToken(workspaceSessionId, profile, request, generation, ProfileContextGeneration(profile));
        if (activeProfile is null) pageContextGeneration = checked(pageContextGeneration + 1);
        CancelPreviewLocked(PreviewStage.Stopped, false);
        editingImportPage = editingImportCandidate = null;
        editingProfile = profile; editingPage = profiles[profile].Pages.FirstOrDefault()?.Id;
        workspaceAccess[profile] = result.Access;
        PrepareProfileAudio(profile, true);
        return result with { Capability = capability };
    }

    /// <summary>
    /// Checks that interaction is still the one this transition entered. It must be settled with no
    /// pending Profile transition, the context, intent and page generation stored after entry must
    /// be unchanged, and no other Profile may be active.
    /// </summary>
    private bool WorkspaceInteractionCurrent(WorkspaceTransition transition) =>
        !closing && interactionState && !interactionTransition && !profileTransitionPending &&
        transition.InteractionContext == restorationContext && transition.InteractionIntent == interactionIntentSequence &&
        transition.PageGeneration == pageContextGeneration && (activeProfile is null || activeProfile == transition.Catalog.ProfileId);
    /// <summary>
    /// Checks that the request itself still leads. The session must be open, the request not
    /// cancelled and the request generation the newest. The interaction intent, restoration context
    /// and Profile intent captured by the transition, or refreshed into it, must also be unchanged.
    /// </summary>
    private bool WorkspaceRequestCurrent(WorkspaceTransition transition) =>
        !closing && !transition.Cancellation.IsCancellationRequested && transition.RequestGeneration == workspaceRequestGeneration &&
        transition.RequestedInteractionIntent == interactionIntentSequence && transition.RequestedContext == restorationContext && transition.ProfileIntent == profileIntentSequence;

    private async Task<ProfileWorkspaceResult> OpenWorkspaceTargetAsync(Guid id, WorkspaceTransition transition)
    {
        // The already-durable complete document is prepared before any public Interaction wrapper.  Only an
        // empty post-prepare latch opens Complete editing; otherwise the owner fails closed and remains readable.
        try
        {
            var prepared = await RequestProfileEditEntryAsync(id, transition).ConfigureAwait(false);
            // Only edit-capable preparations continue; any other access is returned as prepared.
            // After exclusive entry the evidence is read again. The prepared result is kept only
            // when interaction and request are both still current, the document is loaded, its
            // hash equals the durable SHA-256, and its format version matches the lifecycle (8 or
            // 7). Otherwise it is downgraded to Stale.
            if (prepared.Access is not (ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.EditCapable8)) return prepared;
            if (await EnterExclusiveWorkspaceInteractionAsync(id, transition).ConfigureAwait(false) is { } entryError)
                return prepared with { Access = ProfileWorkspaceAccess.Stale, Detail = entryError };
            var evidence = await ReadWorkspaceEvidenceAsync(id, transition.Cancellation.Token).ConfigureAwait(false);
            lock (gate) if (WorkspaceInteractionCurrent(transition) && WorkspaceRequestCurrent(transition) && evidence.Status == RestorationProfileStatus.Loaded &&
                    evidence.Sha256 == profile6Persistence.GetValueOrDefault(id)?.DurableSha256 &&
                    evidence.Profile?.FormatVersion == (Profile8LifecycleEnabled ? 8 : 7))
                    return prepared;
            return prepared with { Access = ProfileWorkspaceAccess.Stale, Detail = "The target Profile or editing intention changed during retirement." };
        }
        catch (OperationCanceledException) { return new ProfileWorkspaceResult(ProfileWorkspaceAccess.Stale, id, Guid.Empty, null, null, null, null, "Editing cancelled; entered persistence retains its owner."); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return new ProfileWorkspaceResult(ProfileWorkspaceAccess.RecoveryRequired, id, Guid.Empty, null, null, null, null, ex.Message); }
        finally
        {
            // The same identity check as the outer task's release, so only this transition's own
            // entry is removed.
            lock (gate) if (workspaceTransitions.GetValueOrDefault(id) == transition) workspaceTransitions.Remove(id);
        }
    }

    /// <summary>
    /// Installs a complete document as the Profile's stored and effective content. It returns early
    /// when the effective document is already the same complete Profile and its durable hash equals
    /// the given hash. Otherwise it advances the Profile's context generation, which stops earlier
    /// workspace tokens from being current, and cancels effective and published validations. It
    /// then reseeds persistence and a new save queue at the document's revision, marks publication
    /// Accepted and the load Loaded, refreshes asset holds, reconfigures only when content differs,
    /// and publishes.
    /// </summary>
    private void AdoptCompleteProfileLocked(CompleteApplicationProfile document, string hash)
    {
        var id = document.Content.Id;
        var existing = CompleteProfile(effectiveProfiles.GetValueOrDefault(id));
        if (existing is not null && SameCompleteProfile(existing, document, true) &&
            profile6Persistence.GetValueOrDefault(id)?.DurableSha256 == hash) return;
        var previous = effectiveProfiles.GetValueOrDefault(id);
        profileContextGenerations[id] = checked(ProfileContextGeneration(id) + 1);
        if (effectiveValidationCancellation.Remove(id, out var validation)) TrackValidation(CancelValidation(validation), id);
        if (publishedValidationCancellation.Remove(id, out var publishedValidation)) TrackValidation(CancelValidation(publishedValidation), id);
        RememberComplete(document);
        SeedCompletePersistence(document, hash);
        profiles[id] = effectiveProfiles[id] = document.Content;
        saves[id] = NewQueue(id);
        saves[id].Loaded(document.Content.Revision, null);
        profilePublication[id] = new ProfilePublicationState(document.Content.Revision, document.Content.Revision, ProfileValidationStatus.Accepted, null, null);
        loadResults[id] = new DocumentLoad<ProfileDocument>(LoadStatus.Loaded, document.Content, null);
        RefreshAssetHolds(id, true);
        if (previous is null || !SameContent(previous, document.Content)) Configure(document.Content, previous);
        Publish(document.Content, null, null, null, default, false);
    }
    /// <summary>
    /// A selection is current only while interaction is settled with no pending Profile transition.
    /// Its host token, interaction intent, Overlay Profile and page, gameplay context and page
    /// generation must all still match.
    /// </summary>
    private bool InteractionSelectionCurrent(InteractionProfileSelection entry)
        => !closing && interactionState && !interactionTransition && !profileTransitionPending && entry.Host == overlayHostToken &&
            entry.InteractionIntent == interactionIntentSequence && entry.Page.ProfileId == OverlayProfile && entry.Page.PageId == OverlayPage &&
            entry.Page.ContextGeneration == GameplayContext && entry.Page.PageGeneration == pageContextGeneration;

    /// <summary>
    /// Moves Interaction to another Profile. It validates the selection, inspects the target for a
    /// catalog token, re-validates, opens the workspace with the selection as origin, then resumes
    /// interaction. Selecting the current Overlay Profile is Ignored. A failed open is Rejected
    /// with its detail. After resuming, the result is Accepted only if the capability is current
    /// and the target is editing. The diagnostic then separates three cases: no eligible page, a
    /// confirmed visible Overlay, or an unconfirmed Overlay.
    /// </summary>
    public async Task<ApplicationCommandResult> SelectInteractionProfileAsync(Guid target, InteractionProfileSelection entry, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (!InteractionSelectionCurrent(entry))
                return CommandResult(ApplicationCommandDisposition.StaleContext, target, entry.Page.ContextGeneration, "StaleInteractionProfileSelection", null, null);
            if (target == OverlayProfile)
                return CommandResult(ApplicationCommandDisposition.Ignored, target, entry.Page.ContextGeneration, "InteractionProfileUnchanged", null, null);
            entry = entry with { ApplicationRevision = revision };
            Publish(null, null, null, null, default, false);
        }
        var workspace = await InspectProfileWorkspaceAsync(target, cancellation).ConfigureAwait(false);
        Task<ProfileWorkspaceResult> opened;
        lock (gate)
        {
            if (!InteractionSelectionCurrent(entry))
                return CommandResult(ApplicationCommandDisposition.StaleContext, target, entry.Page.ContextGeneration,
                    "InteractionSelectionSupersededDuringPreflight", null, null);
            opened = OpenProfileWorkspaceCoreAsync(target, workspace.Token, Guid.NewGuid(), cancellation, entry);
        }
        var result = await opened.ConfigureAwait(false);
        if (result.Capability is not { } capability)
            lock (gate) return CommandResult(ApplicationCommandDisposition.Rejected, target, entry.Page.ContextGeneration,
                "InteractionTransferNotAdmitted: " + result.Detail, null, null);
        await ResumeWorkspaceInteractionAsync(capability).ConfigureAwait(false);
        lock (gate) return CommandResult(IsWorkspaceCurrent(capability) && WorkspaceEditingProfile == target
                    ? ApplicationCommandDisposition.Accepted : ApplicationCommandDisposition.StaleContext,
                target, entry.Page.ContextGeneration, OverlayEligibilityLocked() == OverlayEligibility.NoPages
                    ? "InteractionEnteredWithoutEligiblePage"
                    : visibleConfirmed ? "InteractionProfileChanged" : "InteractionEntered; Overlay publication unavailable or unconfirmed", null, null);
    }
}
