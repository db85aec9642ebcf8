/*
 * Builds the located authoring issues of a profile workspace and guards Studio portability and
 * import-repair requests. Each public entry point takes `gate` and checks that a captured intent
 * or candidate context still matches current state. It then either delegates to the overload keyed
 * by profile id or returns a stale result without doing the operation. Export-destination capture
 * and recovery discovery run their store calls through `Task.Run`.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Issues are gathered in a fixed order: pitch, speed, behavior, publication, audio health,
    /// then save failure. An unknown id yields an empty array.
    /// </summary>
    private ImmutableArray<LocatedAuthoringIssue> WorkspaceIssues(Guid id)
    {
        if (!profiles.TryGetValue(id, out var profile)) return [];
        var issues = ImmutableArray.CreateBuilder<LocatedAuthoringIssue>();
        // Pitch is validated with speed fixed at 1, and speed with pitch fixed at 0, so each error
        // is attributed to its own field.
        if (ConfigurationValidation.ProcessingError(new ProfileProcessing(profile.Processing.PitchSemitones, 1)) is { } pitch)
            issues.Add(new LocatedAuthoringIssue(
                AuthoringIssueCode.InvalidValue, pitch, id, profile.Revision,
                AuthoringField.PitchSemitones));
        if (ConfigurationValidation.ProcessingError(new ProfileProcessing(0, profile.Processing.Speed)) is { } speed)
            issues.Add(new LocatedAuthoringIssue(
                AuthoringIssueCode.InvalidValue, speed, id, profile.Revision,
                AuthoringField.Speed));
        if (Complete8(profile) is { } document8 &&
            Profile8Validation.Diagnostic(document8) is { } behavior)
        {
            var behaviorField = ProfileDiagnosticField(behavior.Path);
            // A root-path (`$`) behavior diagnostic is dropped when its message duplicates an
            // existing InvalidValue issue. Diagnostics with any other path are always added.
            if (behavior.Path != "$" || !issues.Any(i =>
                    i.Code == AuthoringIssueCode.InvalidValue && i.Detail == behavior.Message))
                issues.Add(new LocatedAuthoringIssue(
                    AuthoringIssueCode.InvalidValue, behavior.Message, id, profile.Revision,
                    behaviorField));
        }
        if (profilePublication.GetValueOrDefault(id) is { } publication)
        {
            // Publication issues are included only when they were computed for the current working
            // revision.
            if (publication.WorkingRevision == profile.Revision) issues.AddRange(publication.Issues);
            if (publication.Validation == ProfileValidationStatus.Invalid)
                issues.Add(new LocatedAuthoringIssue(
                    AuthoringIssueCode.ValidationFailed,
                    publication.Detail ?? "Profile validation failed.", id, profile.Revision, AuthoringField.ProfilePublication)
                {
                    SummaryOfField = publication.InvalidField
                });
            else if (publication.Validation == ProfileValidationStatus.Pending)
                issues.Add(new LocatedAuthoringIssue(
                    AuthoringIssueCode.ValidationPending,
                    publication.Detail ?? "Profile validation is pending.", id, profile.Revision,
                    AuthoringField.ProfilePublication, null, null, null, AuthoringIssueSeverity.Information));
            // An error in the published state is located at the effective revision when one is
            // known.
            if (publication.PublishedValidationError is { } publishedDetail)
                issues.Add(new LocatedAuthoringIssue(
                    AuthoringIssueCode.ValidationFailed, publishedDetail, id,
                    publication.EffectiveRevision ?? profile.Revision,
                    AuthoringField.ProfilePublication)
                {
                    Origin = AuthoringIssueOrigin.PublishedState
                });
        }
        // A failed health result counts only while its recorded asset still equals the variant's
        // current asset, so results for a replaced asset are ignored.
        foreach (var (location, slot) in SlotOwnership.EnumerateSlots(profile))
            foreach (var variant in slot.Variants)
                if (health.GetValueOrDefault((id, variant.Id)) is { Status: HealthStatus.Fail,
                    Asset: var healthAsset } asset && healthAsset == variant.Asset)
                    issues.Add(new LocatedAuthoringIssue(
                        AuthoringIssueCode.ValidationFailed, asset.Detail ?? "Audio validation failed.", id,
                        profile.Revision, AuthoringField.AudioAsset, location is PageLocalLocation page ? page.PageId : null,
                        new SlotTarget(id, location, slot.Id), variant.Id, AuthoringIssueSeverity.Warning)
                    { Asset = asset.Asset, AssetFailure = asset.Reason });
        // A failed save is reported as Uncertain when the last commit outcome is Uncertain,
        // otherwise as Current.
        if (saves.GetValueOrDefault(id)?.State is { State: SaveState.Failed } save)
            issues.Add(new LocatedAuthoringIssue(
                AuthoringIssueCode.SaveFailed,
                save.Error ?? "The accepted Profile has not been saved.", id,
                save.ErrorRevision ?? save.CurrentRevision, AuthoringField.ProfileSave)
            {
                Currentness = save.LastOutcome == CommitOutcome.Uncertain
                    ? AuthoringIssueCurrentness.Uncertain
                    : AuthoringIssueCurrentness.Current
            });
        return issues.ToImmutable();
    }

    /// <summary>
    /// Paths not listed here map to the general publication field.
    /// </summary>
    private static AuthoringField ProfileDiagnosticField(string path) => path switch
    {
        "behavior.visibility" => AuthoringField.OverlayVisibility,
        "behavior.onDemandTimeoutMilliseconds" => AuthoringField.OnDemandTimeout,
        "nextPageBinding" => AuthoringField.PageNavigationBinding,
        "hideOverlayBinding" => AuthoringField.HideOverlayBinding,
        _ => AuthoringField.ProfilePublication
    };
    /// <summary>
    /// Measured issues are returned only when the measurement is for this profile's id and
    /// revision. The `is var` pattern just binds the helper that filters and converts the variants.
    /// </summary>
    private static ImmutableArray<LocatedAuthoringIssue> EffectiveAuthoringIssues(
        ProfileDocument profile, EffectiveAudioValidation? measured) =>
        measured is null || measured.ProfileId != profile.Id ||
            measured.ProfileRevision != profile.Revision
            ? [] : new EffectiveIssues { profile = profile } is var issues
                ? [.. measured.Variants.Where(issues.IsCurrentError).Select(issues.ToIssue)] : [];
    public Task<ProfileExportResult> ExportInspectedProfileAsync(
        ProfileCopyReadiness inspected, string destination, bool overwrite = false,
        ImmutableArray<ProfileCopyDiagnostic> editorIssues = default,
        IProgress<ProfilePortabilityProgress>? progress = null,
        CancellationToken cancellation = default,
        ExportWithoutCoverConfirmation? exportWithoutCover = null,
        ProfileExportDestination? expectedDestination = null)
    {
        lock (gate)
        {
            // An inspection that cannot be assessed, lacks a source, or whose source changed
            // returns its readiness with a `SourceChanged` diagnostic appended and a not-committed
            // write.
            if (!inspected.CanAssess || inspected.Source is not { } observed ||
                !CopySourceCurrent(observed))
                return Task.FromResult(new ProfileExportResult(inspected with
                {
                    Diagnostics = inspected.Diagnostics.Add(
                        ProfileCopyPresentation.Diagnostic(
                            "Portability.Export.InspectedChanged",
                            ProfileCopyIssue.SourceChanged,
                            "The inspected Profile changed. Reopen Export."))
                }, PortabilityResultPresentation.Export(new ProfileExportWrite(
                    CommitOutcome.NotCommitted, null,
                    "Stale inspected export intent."),
                    "Portability.Export.StaleInspection")));
            // The delegated export is started while `gate` is still held, so no change can come
            // between the currentness check and its start.
            return ExportProfileAsync(inspected.ProfileId, destination, overwrite, editorIssues, progress, cancellation, exportWithoutCover, expectedDestination);
        }
    }

    /// <summary>
    /// Current only while the captured workspace is still current and both the working and
    /// effective revisions equal those captured in the intent.
    /// </summary>
    private bool StudioCopyCurrent(WorkspaceCopyIntent intent) =>
        IsWorkspaceCurrent(intent.Workspace) &&
        profiles.GetValueOrDefault(intent.Workspace.ProfileId)?.Revision == intent.WorkingRevision &&
        effectiveProfiles.GetValueOrDefault(intent.Workspace.ProfileId)?.Revision == intent.EffectiveRevision;

    private ProfileCopyReadiness StaleStudioCopy(WorkspaceCopyIntent intent) => new(
        intent.Workspace.ProfileId, null, null, [
            ProfileCopyPresentation.Diagnostic(
                "Portability.Export.WorkspaceChanged",
                ProfileCopyIssue.SourceChanged,
                "The captured workspace or Profile revision changed. Start a new operation from the current Profile.")
        ]);

    public Task<ProfileCopyReadiness> AssessProfileCopyAsync(
        WorkspaceCopyIntent intent,
        ImmutableArray<ProfileCopyDiagnostic> editorIssues = default,
        CancellationToken cancellation = default)
    {
        lock (gate)
            return StudioCopyCurrent(intent) ? AssessProfileCopyAsync(
                intent.Workspace.ProfileId, editorIssues, cancellation) : Task.FromResult(
                StaleStudioCopy(intent));
    }

    public Task<ProfileExportResult> ExportProfileAsync(
        WorkspaceCopyIntent intent, string destination, bool overwrite = false,
        ImmutableArray<ProfileCopyDiagnostic> editorIssues = default,
        IProgress<ProfilePortabilityProgress>? progress = null,
        CancellationToken cancellation = default,
        ExportWithoutCoverConfirmation? exportWithoutCover = null,
        ProfileExportDestination? expectedDestination = null)
    {
        lock (gate)
            return StudioCopyCurrent(intent) ? ExportProfileAsync(
                intent.Workspace.ProfileId, destination, overwrite, editorIssues, progress,
                cancellation, exportWithoutCover, expectedDestination) :
                Task.FromResult(new ProfileExportResult(StaleStudioCopy(intent),
                    PortabilityResultPresentation.Export(
                    new ProfileExportWrite(CommitOutcome.NotCommitted, null,
                        "Stale Studio export intent."), "Portability.Export.StaleStudioExport")));
    }

    public Task<ProfileDuplicateResult> DuplicateProfileAsync(
        WorkspaceCopyIntent intent,
        ImmutableArray<ProfileCopyDiagnostic> editorIssues = default,
        IProgress<ProfileCopyProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        lock (gate)
            return StudioCopyCurrent(intent) ? DuplicateProfileAsync(
                intent.Workspace.ProfileId, editorIssues, progress, cancellation) :
                Task.FromResult(ProfileCopyPresentation.AttachResult(new ProfileDuplicateResult(
                    StaleStudioCopy(intent), CommitOutcome.NotCommitted, null,
                    "Stale Studio duplicate intent."), "Portability.Export.StaleStudioDuplicate"));
    }

    public ImportCandidateContext? CaptureImportCandidate(Guid id)
    {
        // Null when closing or when no candidate with this id exists.
        lock (gate)
            return !closing && importCandidates.TryGetValue(id, out var snapshot) ?
                new(workspaceSessionId, snapshot) : null;
    }

    public Task EnterImportRepairAsync()
    {
        lock (gate)
        {
            Open();
            // Interaction state is entered only when at least one import candidate exists.
            return importCandidates.Count == 0 ? Task.CompletedTask :
                SetInteractionStateCoreAsync(true, true);
        }
    }
    /// <summary>
    /// The context must come from this workspace session and hold the very snapshot instance stored
    /// for its id, so any replaced snapshot fails.
    /// </summary>
    private bool CandidateContextCurrent(ImportCandidateContext context) =>
        !closing && context.SessionId == workspaceSessionId &&
        ReferenceEquals(context.Snapshot,
            importCandidates.GetValueOrDefault(context.Snapshot.Id));
    private void RequireCandidateContext(ImportCandidateContext context, bool repair)
    {
        Open();
        if (!CandidateContextCurrent(context))
            throw new InvalidOperationException(
                "The captured Candidate changed. Refresh its current diagnostics before retrying.");
        // Repairing edits also need settled interaction, a Pending candidate, and no approved
        // publication for it.
        if (repair && (!interactionState || interactionTransition ||
                       context.Snapshot.Phase != ImportCandidatePhase.Pending ||
                       importPublicationApproved.Contains(context.Snapshot.Id)))
            throw new InvalidOperationException(
                "Reconcile the retained promotion before editing this Candidate.");
    }

    public Task EditImportCandidateAsync(
        ImportCandidateContext context, Func<ProfileDocument,ProfileDocument> edit)
    {
        lock (gate)
        {
            // Editing and asset replacement are repair operations; rechecking and abandoning below
            // pass `repair: false` and need only a current context.
            RequireCandidateContext(context, repair: true);
            return EditImportCandidateAsync(context.Snapshot.Id, edit);
        }
    }

    public Task ReplaceImportAssetAsync(ImportCandidateContext context,
        SlotTarget target, Guid variantId, string path)
    {
        lock (gate)
        {
            RequireCandidateContext(context, repair: true);
            return ReplaceImportAssetAsync(
                context.Snapshot.Id, target, variantId, path);
        }
    }

    public Task RecheckImportCandidateAsync(ImportCandidateContext context)
    {
        lock (gate)
        {
            RequireCandidateContext(context, repair: false);
            return RecheckImportCandidateAsync(context.Snapshot.Id);
        }
    }

    public Task<DocumentWrite> AbandonImportCandidateAsync(ImportCandidateContext context)
    {
        lock (gate)
        {
            RequireCandidateContext(context, repair: false);
            return AbandonImportCandidateAsync(context.Snapshot.Id);
        }
    }

    public Task<ProfileExportDestination> CaptureProfile7ExportDestinationAsync(
        string path, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            Open();
            // A missing Profile7 store throws inside the `Task.Run` delegate, so the caller sees a
            // faulted task rather than a synchronous exception.
            return Task.Run(() => (ApplicationStore7 ??
                throw new InvalidOperationException("Profile7 portability unavailable.")
                ).CaptureProfile7ExportDestinationAsync(path, cancellation), cancellation);
        }
    }

    public Task<ProfileExportDestination> CaptureProfileExportDestinationAsync(
        string path, CancellationToken cancellation = default)
    {
        lock (gate) { Open();
            // The Profile8 store is preferred; without it, capture falls back to the Profile7
            // path.
            return ApplicationStore8 is { } eight ? Task.Run(() =>
                eight.CaptureProfile8ExportDestinationAsync(path, cancellation), cancellation) :
                CaptureProfile7ExportDestinationAsync(path, cancellation); }
    }

    public Task<PortabilityRecoveryCatalog> DiscoverPortabilityRecoveryAsync(
        CancellationToken cancellation = default)
    {
        lock (gate)
        {
            Open();
            // The Profile8 store is used through its `IProfile7PortabilityStore` view when
            // present, otherwise the Profile7 store.
            return Task.Run(() => ((IProfile7PortabilityStore?)ApplicationStore8 ?? ApplicationStore7 ??
                throw new InvalidOperationException(
                    "Complete Profile portability unavailable."))
                .DiscoverPortabilityRecoveryAsync(cancellation), cancellation);
        }
    }
}
