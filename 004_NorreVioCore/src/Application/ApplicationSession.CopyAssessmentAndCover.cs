/*
 * Assesses whether a captured profile can be copied completely, and starts duplication or cover
 * edits. Assessment runs in stages, each only when the stages before it are clean: open every
 * distinct asset, validate the source with the store for its format version, measure each
 * variant's audio health, then match the effective audio evidence exactly against those fresh
 * measurements. Each stage adds diagnostics instead of throwing. The gate is held only for short
 * checks against the live source, so a source that changes mid-assessment is reported rather than
 * blocked. Duplication captures under the gate and runs its work on the thread pool.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Returns the captured readiness marked Assessed with deduplicated diagnostics; cancellation
    /// and unexpected exceptions become diagnostics. Opened streams are added to capture.Reads and
    /// stay open for the caller.
    /// </summary>
    private async Task<ProfileCopyReadiness> AssessCapturedCopyAsync(CopyCapture capture, CancellationToken cancellation, IProgress<ProfileCopyProgress>? progress = null)
    {
        var captured = capture.Readiness;
        var source = captured.Source;
        var issues = ImmutableArray.CreateBuilder<ProfileCopyDiagnostic>();
        // Each variant of each slot becomes one member; progress totals use this count, while
        // assets are opened once per distinct reference.
        var members = SlotOwnership.EnumerateSlots(source)
            .SelectMany(s => s.Slot.Variants.Select(v => (s.Location, s.Slot.Id, Variant: v))).ToArray();
        var measured = new Dictionary<Guid, AssetHealth>();
        try
        {
            progress?.Report(ProfileOperationProgressPresentation.Copy("Portability.Progress.CheckingAssets", "Checking owned assets", 0, members.Length));
            foreach (var reference in members.Select(m => m.Variant.Asset).Distinct())
            {
                cancellation.ThrowIfCancellationRequested();
                try { capture.Reads.Add(ManagedAssets.OpenRead(reference)); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Missing files and directories are reported apart from other read failures.
                    var issue = ex is FileNotFoundException or DirectoryNotFoundException
                        ? ProfileCopyIssue.AssetMissing : ProfileCopyIssue.AssetUnreadable;
                    issues.AddRange(LocateCopyIssues(source, [ProfileCopyPresentation.Attach(
                        new ProfileCopyDiagnostic(issue, ex.Message, reference),
                        ExceptionPresentation.For(ex))]));
                }
            }
            var captured8 = captured.Source8;
            var captured7 = captured.Source7;
            var captured6 = captured.Source6;
            // The newest captured format wins, version 8 before 7 before 6; with none captured the
            // store is cast to IProfileCopyStore, and a store lacking it throws into the
            // AssessmentFailed catch below.
            var validation = captured8 is not null
                ? await ApplicationStore8.ValidateCopySourceAsync(captured8, cancellation).ConfigureAwait(false)
                : captured7 is not null
                    ? await ApplicationStore7.ValidateCopySourceAsync(captured7, cancellation).ConfigureAwait(false)
                    : captured6 is not null
                        ? await Portability6.ValidateCopySourceAsync(captured6, cancellation).ConfigureAwait(false)
                        : await ((IProfileCopyStore)store).ValidateCopySourceAsync(source, cancellation).ConfigureAwait(false);
            issues.AddRange(LocateCopyIssues(source, validation.Diagnostics));
            // Audio is measured only when opening and source validation produced no issue.
            if (validation.Valid && issues.Count == 0)
            {
                for (var index = 0; index < members.Length; index++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var member = members[index];
                    AssetValidationRequest request;
                    lock (gate)
                    {
                        // A source that is no longer current stops the loop early and leaves
                        // measured short, which skips the effective stage; the final check under
                        // the gate reports the change.
                        if (!CopySourceCurrent(source)) break;
                        request = audio.CaptureValidation(source.Id, member.Variant.Id, member.Variant.Asset);
                    }
                    // Validation runs outside the gate; its result reaches shared health only if
                    // source and result are both still current when the gate is retaken.
                    var result = await audio.ValidateAsync(request, cancellation).ConfigureAwait(false);
                    measured[member.Variant.Id] = result;
                    lock (gate)
                    {
                        if (CopySourceCurrent(source) && audio.IsCurrentHealth(result))
                        {
                            health[(source.Id, result.VariantId)] = result;
                            Publish(assetHealth: result);
                        }
                    }
                    if (result.Status is not HealthStatus.Good)
                        issues.Add(result.Detail is { } detail
                             ? new(FailureIssue(result.Reason), detail, member.Variant.Asset, member.Location, member.Id, member.Variant.Id)
                            : ProfileCopyPresentation.Diagnostic("ProfileCopy.DecodeFailed", FailureIssue(result.Reason), "Required audio did not decode successfully.", member.Variant.Asset, member.Location, member.Id, member.Variant.Id));
                    else if (result.ProfileId != source.Id || result.VariantId != member.Variant.Id
                        || result.Asset != member.Variant.Asset || (captured6 is null && !audio.IsCurrentHealth(result)))
                        issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.AudioChanged", ProfileCopyIssue.EvidenceChanged, "Required audio evidence changed during the assessment.", member.Variant.Asset, member.Location, member.Id, member.Variant.Id));
                    progress?.Report(ProfileOperationProgressPresentation.Copy("Portability.Progress.CheckingAudio", "Checking audio", index + 1, members.Length));
                }
                // Example: three members where two share a variant id give measured.Count of two,
                // so effective validation is skipped.
                if (measured.Count == members.Length && issues.Count == 0)
                {
                    var effective = await audio.ValidateEffectiveAsync(source, cancellation).ConfigureAwait(false);
                    capture.AudioProof = effective;
                    // Effective evidence must be complete and current, match the profile id and
                    // revision, and hold exactly one entry per member.
                    if (!(effective.Complete && audio.IsCurrentEffectiveValidation(effective)
                        && effective.ProfileId == source.Id && effective.ProfileRevision == source.Revision && effective.Variants.Length == members.Length))
                        issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.EffectiveUnavailable", ProfileCopyIssue.EvidenceChanged, "Complete current effective audio evidence is unavailable."));
                    else foreach (var member in members)
                    {
                        var observed = effective.Variants.FirstOrDefault(v => v.VariantId == member.Variant.Id && v.SlotId == member.Id
                            && v.Location == member.Location && v.Asset == member.Variant.Asset);
                        // ReferenceEquals demands the very health object measured above, not an
                        // equal one produced later.
                        if (observed is null || !ReferenceEquals(observed.SourceHealth, measured[member.Variant.Id]))
                            issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.EffectiveMismatch", ProfileCopyIssue.EvidenceChanged, "Effective audio does not match the exact fresh source evidence.", member.Variant.Asset, member.Location, member.Id, member.Variant.Id));
                        else if (observed.Error is { } inspectionError)
                            issues.Add(new(ProfileCopyIssue.EffectiveAudioInvalid, inspectionError, member.Variant.Asset, member.Location, member.Id, member.Variant.Id));
                        else if (observed.OutputFrames is not > 0)
                            issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.ProcessedLength", ProfileCopyIssue.EffectiveAudioInvalid, "The actual processed audio length is unavailable.", member.Variant.Asset, member.Location, member.Id, member.Variant.Id));
                    }
                }
            }
            // Catches a cancellation that arrived after the last awaited call, so it is reported
            // instead of passing as a finished assessment.
            cancellation.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.AssessmentCancelled", ProfileCopyIssue.Cancelled, "The complete-copy assessment was cancelled."));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.AssessmentFailed", ProfileCopyIssue.ValidationFailed, $"Complete-copy assessment failed: {ex.Message}", null, null, null, null, ExceptionPresentation.For(ex)));
        }
        lock (gate)
        {
            // Checked last under the gate, so a source change during any stage, including one that
            // ended the loop early, is reported.
            if (!CopySourceCurrent(source))
                issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.AssessmentSourceChanged", ProfileCopyIssue.SourceChanged, "The source revision or lifetime changed; request a new complete copy."));
            return captured with
            {
                SourceDurability = saves.GetValueOrDefault(source.Id)?.State ?? captured.SourceDurability,
                Diagnostics = [.. issues.Distinct()],
                Assessed = true
            };
        }
    }

    /// <summary>
    /// Failures with no specific copy issue, null included, map to AssetAudioInvalid.
    /// </summary>
    private static ProfileCopyIssue FailureIssue(AssetFailure? failure) => failure switch
    {
        AssetFailure.FileMissing => ProfileCopyIssue.AssetMissing,
        AssetFailure.FileUnreadable => ProfileCopyIssue.AssetUnreadable,
        AssetFailure.UnsupportedFormat => ProfileCopyIssue.AssetUnsupported,
        AssetFailure.OriginalDurationExceeded => ProfileCopyIssue.OriginalDurationExceeded,
        _ => ProfileCopyIssue.AssetAudioInvalid
    };

    public Task<ProfileDuplicateResult> DuplicateProfileAsync(
        Guid profileId,
        ImmutableArray<ProfileCopyDiagnostic> editorIssues = default,
        IProgress<ProfileCopyProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        lock (gate)
        {
            ScheduleAutomaticPortabilityRecovery();
            var capture = CaptureCopyLocked(profileId, editorIssues);
            // A capture that cannot be assessed returns at once as NotCommitted without starting
            // any work.
            if (!capture.Readiness.CanAssess)
                return Task.FromResult(ProfileCopyPresentation.AttachResult(new(capture.Readiness, CommitOutcome.NotCommitted, null, "Correct the complete-copy diagnostics before duplicating this Profile."), "ProfileCopy.CorrectDiagnostics"));
            // A store without duplication support is refused only when no versioned source was
            // captured; the assets held by the capture are released first.
            if (store is not IProfileDuplicateStore && capture.Readiness is { Source6: null, Source7: null, Source8: null })
            {
                ReleaseAssets(capture.Held);
                var readiness = capture.Readiness with
                {
                    Diagnostics = capture.Readiness.Diagnostics.Add(new(
                        ProfileCopyIssue.UnsupportedStore,
                        "This store does not support official Profile duplication."))
                };
                return Task.FromResult(new ProfileDuplicateResult(readiness, CommitOutcome.NotCommitted, null));
            }
            // Portability names are read under the gate whenever the work asks for them, not
            // captured now; the task is tracked against the profile before it is returned.
            var task = Task.Run(() => DuplicateCaptureAsync(capture, profileId,
                () => { lock (gate) return PortabilityNamesLocked(); }, new ProfileCopyWorkOrder(cancellation, progress)));
            TrackAssetWork(task, profileId);
            return task;
        }
    }

    public Task<ProfileCoverEditResult> SetProfileCoverAsync(
        ProfileWorkspaceToken capability,
        long expectedWorkingRevision,
        long expectedEffectiveRevision,
        ReadOnlyMemory<byte> source,
        IProfileCoverCodec codec,
        CancellationToken cancellation = default)
        => ChangeProfileCoverAsync(capability, expectedWorkingRevision, expectedEffectiveRevision, source, codec, cancellation);

    /// <summary>
    /// Removal is the same cover change with no source bytes and no codec.
    /// </summary>
    public Task<ProfileCoverEditResult> RemoveProfileCoverAsync(
        ProfileWorkspaceToken capability,
        long expectedWorkingRevision,
        long expectedEffectiveRevision,
        CancellationToken cancellation = default)
        => ChangeProfileCoverAsync(capability, expectedWorkingRevision, expectedEffectiveRevision, null, null, cancellation);
}
