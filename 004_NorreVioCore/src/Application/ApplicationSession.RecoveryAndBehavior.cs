/*
 * Runs the background loop that rediscovers interrupted portability operations and resumes import
 * candidates, and handles Behavior reads, Behavior edits and global binding review for a session
 * whose shared dictionaries are guarded by gate. The recovery loop repeats while
 * automaticPortabilityRequested is set. It publishes a running state at the start of each pass and
 * a final state in its finally block. SetWorkspaceBehavior rewrites the profiles and
 * effectiveProfiles entries for one profile together, cancels their in-flight validations,
 * enqueues a save and publishes. ReviewGlobalBinding relies on Conflicts to gather the assignments
 * that use a binding across stored, working and import-approved profiles.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private async Task AutomaticPortabilityRecoveryAsync()
    {
        // Seeds this run's results with the observations already held, so entries that are not
        // rediscovered are still reported; a new result for the same kind and operation id
        // replaces the older one.
        Dictionary<(PortabilityRecoveryKind, Guid), AutomaticPortabilityObservation> observations;
        lock (gate)
            observations = automaticPortabilityState.Operations.ToDictionary(o => (o.Entry.Kind, o.Entry.OperationId));
        var diagnostics = ImmutableArray.CreateBuilder<string>();
        try
        {
            // Each iteration is one pass. A request that arrives while a pass runs sets
            // automaticPortabilityRequested again, and the check after the pass serves it with
            // another iteration.
            while (true)
            {
                lock (gate)
                {
                    // Clearing the flag before the pass lets a request made during the pass be
                    // detected at its end. The published state marks the run as active and carries
                    // the results so far.
                    if (closing || !automaticPortabilityRequested) return;
                    automaticPortabilityRequested = false;
                    automaticPortabilityState = new AutomaticPortabilityRecoveryState(
                        true, [.. observations.Values], diagnostics.ToImmutable());
                }
                // Each pass gets its own 30-second budget, which is also cancelled when
                // portabilityStopping is signalled, so Exit and the time limit end a pass the same
                // way.
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(portabilityStopping.Token);
                budget.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    // The portabilityOrder semaphore serializes discovery and candidate loading.
                    // If the wait itself is cancelled, the semaphore was never acquired, so the
                    // release sits in an inner finally that is entered only after the wait
                    // succeeds.
                    await portabilityOrder.WaitAsync(budget.Token).ConfigureAwait(false);
                    PortabilityRecoveryCatalog catalog;
                    try
                    {
                        catalog = await ApplicationStore8.DiscoverPortabilityRecoveryAsync(budget.Token)
                            .ConfigureAwait(false);
                        await LoadImportCandidatesAsync(budget.Token, true).ConfigureAwait(false);
                    }
                    finally { portabilityOrder.Release(); }
                    diagnostics.AddRange(catalog.Diagnostics);
                    // Only profile export and duplicate entries are reconciled here; other catalog
                    // kinds contribute just their diagnostics.
                    foreach (var entry in catalog.Entries.Where(e => e.Kind is PortabilityRecoveryKind.Profile7Export
                        or PortabilityRecoveryKind.ProfileDuplicate))
                    {
                        budget.Token.ThrowIfCancellationRequested();
                        var result = await ReconcilePortabilityAsync(entry, budget.Token).ConfigureAwait(false);
                        // An observation record is written only when the store implements
                        // IPortabilityRecoveryObservationStore; otherwise the entry is kept with a
                        // null observation.
                        var observation = store is IPortabilityRecoveryObservationStore evidence
                            ? await evidence.RecordPortabilityObservationAsync(entry, result, budget.Token)
                                .ConfigureAwait(false)
                            : null;
                        observations[(entry.Kind, entry.OperationId)] = new(entry, result, observation);
                    }

                    Guid[] candidates;
                    // Candidate ids are copied under the lock so that the loop can await outside
                    // it. Each id is checked again because a candidate may be removed between the
                    // copy and its turn.
                    lock (gate) candidates = [.. importCandidates.Values
                        .Where(c => c.Phase is ImportCandidatePhase.Ready
                            or ImportCandidatePhase.Pending).Select(c => c.Id)];
                    foreach (var id in candidates)
                    {
                        budget.Token.ThrowIfCancellationRequested();
                        Task work;
                        lock (gate)
                        {
                            if (closing) return;
                            if (!importCandidates.ContainsKey(id)) continue;
                            // The import is scheduled under the lock but awaited outside it, so
                            // candidates run one after another.
                            work = ScheduleImportLocked(id, budget.Token);
                        }
                        await work.ConfigureAwait(false);
                    }
                    // A budget expiry that happens after the last candidate still lands in the
                    // catch below, so the timeout diagnostic is recorded.
                    budget.Token.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException) when (budget.IsCancellationRequested)
                {
                    // Only cancellation from this budget is absorbed, and the message tells Exit
                    // apart from the time limit by checking portabilityStopping. Any other
                    // OperationCanceledException falls to the outer handler.
                    diagnostics.Add(portabilityStopping.IsCancellationRequested
                        ? "Automatic portability investigation stopped for Exit; durable receipts retained."
                        : "Automatic portability investigation reached its time budget; remaining receipts retained for the next workflow or startup.");
                }
                // Ends the run unless a new request arrived during this pass; returning here still
                // runs the finally block.
                lock (gate) { if (!automaticPortabilityRequested) return; }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure other than OutOfMemoryException ends the whole run, not just the pass,
            // and is reported as a diagnostic.
            diagnostics.Add($"Automatic portability investigation incomplete: {exception.Message}");
        }
        finally
        {
            lock (gate)
            {
                // Publishes the final state with duplicate diagnostics removed and clears the
                // running flag. A fresh run is scheduled only when a request came in after the
                // last check and the session is not closing.
                automaticPortabilityState = new AutomaticPortabilityRecoveryState(
                    false, [.. observations.Values], [.. diagnostics.Distinct()]);
                automaticPortabilityRunning = false;
                if (!closing) Publish();
                if (automaticPortabilityRequested && !closing) ScheduleAutomaticPortabilityRecovery();
            }
        }
    }

    public ProfileBehaviorPublication? GetBehaviorPublication(Guid id)
    {
        lock (gate)
        {
            // Returns null unless both the stored (profiles) and the working (effectiveProfiles)
            // documents for id are complete. The profile6Persistence Behavior is null when that
            // entry or its Profile8 is absent.
            var durable = Complete8(profiles.GetValueOrDefault(id));
            var working = Complete8(effectiveProfiles.GetValueOrDefault(id));
            if (durable is null || working is null) return null;
            return new ProfileBehaviorPublication(
                id, durable.Behavior, working.Behavior,
                profile6Persistence.GetValueOrDefault(id)?.Durable.Profile8?.Behavior,
                Profile8Validation.Diagnostic(durable), AssessTacticalBindings(working),
                profilePublication[id], saves[id].State)
            { WorkingConfiguration = AssessTacticalBindings(durable) };
        }
    }

    public WorkspaceAuthoringResult SetWorkspaceBehavior(WorkspaceAuthoringContext context,
        ProfileBehaviorField field, ProfileBehavior value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Copies only the selected field from value onto a Behavior; the other fields of value are
        // ignored.
        ProfileBehavior Apply(ProfileBehavior current) => field switch
        {
            ProfileBehaviorField.Visibility => current with { Visibility = value.Visibility },
            ProfileBehaviorField.OnDemandTimeoutMilliseconds => current with
            { OnDemandTimeoutMilliseconds = value.OnDemandTimeoutMilliseconds },
            ProfileBehaviorField.TacticalMouseEnabled => current with
            { TacticalMouseEnabled = value.TacticalMouseEnabled }, _ => throw new ArgumentOutOfRangeException(nameof(field))
        };
        lock (gate)
        {
            var authoring = field switch
            {
                ProfileBehaviorField.Visibility => AuthoringField.OverlayVisibility,
                ProfileBehaviorField.OnDemandTimeoutMilliseconds => AuthoringField.OnDemandTimeout,
                ProfileBehaviorField.TacticalMouseEnabled => AuthoringField.TacticalMousePreference,
                _ => throw new ArgumentOutOfRangeException(nameof(field))
            };
            // Admission, the owner check, the no-change check and the pending-operation check all
            // return before any state is mutated.
            if (WorkspaceAdmission(context, authoring) is { } decision) return decision;
            var profileId = context.Workspace.ProfileId;
            Profile8Document? durable = null, effective = null;
            if (Profile8LifecycleEnabled)
            { durable = Complete8(profiles.GetValueOrDefault(profileId));
              if (durable is not null) effective = Complete8(effectiveProfiles.GetValueOrDefault(profileId)); }
            if (durable is null || effective is null)
                return WorkspaceResult(context, WorkspaceAuthoringDisposition.RequiresExplicitReset,
                    [Issue(context, AuthoringIssueCode.OwnerUnavailable,
                        "Behavior authoring requires the current complete Profile8 owner.", authoring)]);
            var nextDurable = Apply(durable.Behavior);
            var nextEffective = Apply(effective.Behavior);
            // Returns NoEffectNoRevision when both documents already hold the value, so no
            // revision is consumed.
            if (nextDurable == durable.Behavior && nextEffective == effective.Behavior)
                return WorkspaceResult(context, WorkspaceAuthoringDisposition.NoEffectNoRevision,
                    WorkspaceIssues(profileId));
            if (HasPendingCoverSave(profileId) ||
                effectiveRetirements.GetValueOrDefault(profileId)?.Status is
                    EffectiveRetirementStatus.RetrySave or EffectiveRetirementStatus.Ready)
                return WorkspaceResult(context, WorkspaceAuthoringDisposition.PendingCommit,
                    [Issue(context, AuthoringIssueCode.OwnerUnavailable,
                        "Resolve the pending cover or retirement operation before Behavior publication.",
                        authoring)]);
            var workingEdited = effective with { Behavior = nextEffective };
            // When the edited working document fails validation, only the stored document takes
            // the new Behavior and a new revision. effectiveProfiles is left unchanged, and the
            // result reports the current disposition.
            if (Profile8Validation.Error(workingEdited) is not null)
            {
                var workingBlocked = Remember8(durable with
                { Content = durable.Content with { Revision = NextProfileRevision(profileId, 1) }, Behavior = nextDurable });
                profiles[profileId] = workingBlocked.Content;
                PrepareWorkingRetirement(workingBlocked.Content, durable.Content);
                EvaluateWorking(workingBlocked.Content);
                Publish(workingBlocked.Content);
                return WorkspaceResult(context, CurrentDisposition(profileId),
                    WorkspaceIssues(profileId));
            }
            // behaviorOnly holds when both documents match in Appearance, Cover and content and
            // the edit leaves their Behavior equal. In that case they share one revision, and
            // validation is reported as Accepted.
            var behaviorOnly = durable.Appearance == effective.Appearance && durable.Cover == effective.Cover
                && SameContent(durable.Content, effective.Content) && nextDurable == nextEffective;
            var durableRevision = NextProfileRevision(profileId, 1);
            var workingRevision = behaviorOnly ? durableRevision : NextProfileRevision(profileId, 2);
            // Overflow of the generation counter is checked before any dictionary is written, so
            // an OverflowException leaves the session unchanged. When the edit is not
            // behaviorOnly, room for one more increment is also required.
            var validationGeneration = checked(effectiveValidationGeneration.GetValueOrDefault(profileId) + 1);
            if (!behaviorOnly) checked { _ = validationGeneration + 1; }
            var migratedWorking = Remember8(workingEdited with
            { Content = effective.Content with { Revision = durableRevision } });
            var migratedDurable = behaviorOnly ? migratedWorking : Remember8(durable with
            {
                Content = durable.Content with { Revision = workingRevision },
                Behavior = nextDurable
            });
            effectiveValidationGeneration[profileId] = validationGeneration;
            // Validations already running for either document are cancelled and tracked, since
            // they were started for the pre-edit document.
            if (effectiveValidationCancellation.Remove(profileId, out var workingInformation))
                TrackValidation(CancelValidation(workingInformation), profileId);
            if (publishedValidationCancellation.Remove(profileId, out var publishedInformation))
                TrackValidation(CancelValidation(publishedInformation), profileId);
            effectiveProfiles[profileId] = migratedWorking.Content;
            profiles[profileId] = migratedDurable.Content;
            var publication = profilePublication[profileId];
            var authority = behaviorOnly
                ? UnchangedAudioProjection(publication, durable.Content, migratedDurable.Content)
                : null;
            profilePublication[profileId] = new ProfilePublicationState(
                workingRevision, durableRevision,
                behaviorOnly ? ProfileValidationStatus.Accepted : publication.Validation,
                behaviorOnly ? null : publication.Detail,
                publication.PublishedValidationError)
            { AudioValidation = authority,
              Issues = EffectiveAuthoringIssues(migratedDurable.Content, authority) };
            PrepareWorkingRetirement(migratedDurable.Content, durable.Content);
            // The working document is the one enqueued for saving. Re-evaluation is skipped only
            // for a behaviorOnly edit that produced an audio projection.
            EnqueueProfileSave(migratedWorking.Content);
            if (!behaviorOnly || authority is null)
                EvaluateWorking(migratedDurable.Content);
            Publish(migratedDurable.Content, null, null, saves[profileId].State);
            // A Visibility change on the active profile also requests a gameplay visibility
            // update.
            if (field is ProfileBehaviorField.Visibility && activeProfile == profileId)
                RequestAutomaticGameplayVisibilityLocked();
            return WorkspaceResult(context, CurrentDisposition(profileId), WorkspaceIssues(profileId));
        }
    }

    /// <summary>
    /// Searches stored, working and import-approved profiles for each use of binding. Positions,
    /// page navigation, hide overlay, tactical navigation and independent slots match by equality,
    /// and the tactical hold key matches through ConflictsWithGlobal. One profile id can appear in
    /// several dictionaries, so duplicates are dropped on a key that leaves out name and label,
    /// keeping the first seen. The result is sorted by profile, kind, position and slot.
    /// </summary>
    private ImmutableArray<ReviewedAssignment> Conflicts(Binding binding) => [.. profiles.Values
        .Concat(effectiveProfiles.Values)
        .Concat(importApprovedProfiles.Values)
        .Select(BindingAssignments)
        .SelectMany(p => p.PositionBindings.Where(b => b.Value == binding)
                .Select(b => new ReviewedAssignment(p.Id, p.Name, ReviewedAssignmentKind.Position, b.Key, null, b.Value))
            .Concat(p.NextPageBinding == binding
                ? [new ReviewedAssignment(p.Id, p.Name, ReviewedAssignmentKind.PageNavigation, null, null, binding)] : [])
            .Concat(p.HideOverlayBinding == binding
                ? [new ReviewedAssignment(p.Id, p.Name, ReviewedAssignmentKind.HideOverlay, null, null, binding)] : [])
            .Concat(p.TacticalKeys?.Hold is { } hold
                && OverlayKeyBindings.ConflictsWithGlobal(hold, binding)
                ? [new ReviewedAssignment(p.Id, p.Name, ReviewedAssignmentKind.TacticalHold, null, null, hold)]
                : [])
            .Concat(p.TacticalKeys?.Navigation == binding
                ? [new ReviewedAssignment(p.Id, p.Name, ReviewedAssignmentKind.TacticalNavigation, null, null, binding)]
                : [])
            .Concat(p.IndependentSlots
                .Where(member => member.DirectBinding == binding)
                .Select(member => new ReviewedAssignment(p.Id, p.Name,
                    ReviewedAssignmentKind.IndependentSlot, null,
                    member.Slot.Id, binding) { TargetLabel = member.Slot.Label })))
        .DistinctBy(a => (a.ProfileId, a.Kind, a.Position, a.SlotId, a.Binding))
        .OrderBy(a => a.ProfileId)
        .ThenBy(a => a.Kind)
        .ThenBy(a => a.Position).ThenBy(a => a.SlotId)];

    public BindingReview ReviewGlobalBinding(GlobalAction action, Binding binding)
    {
        lock (gate)
        {
            Open();
            if (!catalogComplete)
                throw new InvalidOperationException(
                    "Binding review requires a completely inspected configured Profile catalog. Resolve reported document failures and reopen the session.");
            if (!Enum.IsDefined(action) || !ConfigurationValidation.Valid(binding))
                throw new ArgumentException("Invalid global binding.");
            var conflicts = Conflicts(binding);
            // A conflict owned by an import-approved profile blocks the review while that
            // registration is unresolved. A binding already held by a different global action is
            // refused rather than taken over.
            if (conflicts.Any(a => importApprovedProfiles.ContainsKey(a.ProfileId)))
                throw new InvalidOperationException(
                    "An exact conflicting Profile registration is committing or unresolved. Wait for its durable result, then review this assignment again.");
            if (settings.Bindings.Any(b => b.Key != action && b.Value == binding))
                throw new ArgumentException("Takeover of another global action is outside this operation.");
            // The review records the action's current binding and is stored in reviews under a new
            // id.
            var review = new BindingReview(Guid.NewGuid(), action, binding,
                settings.Bindings.GetValueOrDefault(action), conflicts);
            reviews.Add(review.Id, review); return review;
        }
    }
}
