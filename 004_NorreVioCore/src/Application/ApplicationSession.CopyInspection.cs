/*
 * Prepares Profile audio in the background and judges whether a Profile is ready for a complete
 * copy. PrepareProfileAudio replaces a stale or failed preparation, holds every variant asset and
 * starts a run object. StartProcessingPass adds a second pass unless the pitch and speed are
 * neutral. InspectCopyLocked collects diagnostics into a readiness record: editor issues,
 * workspace capability, publication state, structure, asset ownership and store support.
 * CaptureCopyLocked builds on that record by adding a held snapshot and an asset token.
 * AssessProfileCopyAsync captures under the gate, assesses off the gate, and releases its holds
 * when the work ends.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.Versioning;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Starts or restarts the background audio preparation for one Profile. The run is tracked as
    /// validation work for that id.
    /// </summary>
    private void PrepareProfileAudio(Guid id, bool retryFailure = false)
    {
        // Nothing is prepared without the Profile 8 lifecycle, during close, for a Profile deleted
        // this session, or when no effective Profile exists.
        if (!Profile8LifecycleEnabled || this.closing || this.deletedProfiles.Contains(id)
            || this.effectiveProfiles.GetValueOrDefault(id) is not { } profile) return;
        // An existing preparation is kept when it belongs to the current context generation and
        // prepares the same audio. With retryFailure it is kept only while it is still pending or
        // has no error. For example, a finished preparation with an error is replaced on retry.
        if (this.preparingProfiles.TryGetValue(id, out var same) && same.Context == ProfileContextGeneration(id)
            && SameAudioPreparation(same.Profile, profile) && (!retryFailure || same.Pending || same.Error is null)) return;
        // The old preparation is cancelled before the new one takes its place in
        // preparingProfiles, so only one is registered per id.
        CancelProfilePreparation(id);
        var preparation = new PreparingProfile(profile, ProfileContextGeneration(id), this.lifetime.Token);
        this.preparingProfiles[id] = preparation;
        // Holds the asset of every variant in every slot, so the run sees the same files the
        // Profile references.
        var held = HoldAssets(SlotOwnership.EnumerateSlots(profile).SelectMany(s => s.Item2.Variants).Select(v => v.Asset));
        var run = new ProfilePreparationRun { session = this, id = id, preparation = preparation, profile = profile, held = held };
        var work = Task.Run(run.RunAsync);
        TrackValidation(work, id);
    }

    /// <summary>
    /// A null Processing does not return early, so the pass still starts. The pass is skipped only
    /// for an explicit pitch of 0 semitones with speed 1.
    /// </summary>
    private void StartProcessingPass(Guid id, PreparingProfile preparation)
    {
        var profile = preparation.Profile;
        if (profile.Processing is { } processing
            && processing.PitchSemitones == 0f && processing.Speed == 1f) return;
        // Takes the preparation's own token, so cancelling the preparation also cancels this pass.
        var cancellation = preparation.Cancellation.Token;
        var held = HoldAssets(SlotOwnership.EnumerateSlots(profile).SelectMany(s => s.Item2.Variants).Select(v => v.Asset));
        var run = new ProcessingPassRun { session = this, id = id, preparation = preparation, profile = profile,
            cancellation = cancellation, held = held };
        var workUnit = Task.Run(run.RunAsync);
        // The task is recorded both as validation work and in processingPassWork under its id.
        // ForgetWork then runs on the default scheduler once the task ends.
        this.validationWork.Add(workUnit);
        this.processingPassWork[workUnit] = id;
        workUnit.ContinueWith(run.ForgetWork, TaskScheduler.Default);
    }

    /// <summary>
    /// True when any errored variant in the processed result was not shown yet, or shows a
    /// different error or output frame count. Variants without an error never count. For example, a
    /// shown error "x" at 100 frames against a processed "x" at 120 frames gives true.
    /// </summary>
    private bool RevealsNewProcessingVerdict(Guid id, EffectiveAudioValidation processed)
    {
        var shown = new Dictionary<Guid, EffectiveVariantValidation>();
        foreach (var variant in profilePublication.GetValueOrDefault(id)?.AudioValidation?.Variants
            ?? ImmutableArray<EffectiveVariantValidation>.Empty)
            shown.TryAdd(variant.VariantId, variant);
        return processed.Variants.Any(variant => variant.Error is not null
            && (!shown.TryGetValue(variant.VariantId, out var previous)
                || previous.Error != variant.Error || previous.OutputFrames != variant.OutputFrames));
    }

    /// <summary>
    /// A copy without a Profile 8 source needs no audio proof. Otherwise the captured proof must
    /// still be the audio service's current validation.
    /// </summary>
    private bool CopyAudioCurrent(CopyCapture capture)
        => capture.Readiness.Source8 is null || capture.AudioProof is { } proof && this.audio.IsCurrentEffectiveValidation(proof);

    public ProfileCopyReadiness InspectProfileCopy(Guid profileId, ImmutableArray<ProfileCopyDiagnostic> editorIssues = default)
    {
        lock (this.gate) return InspectCopyLocked(profileId, editorIssues);
    }
    private ProfileCopyReadiness InspectCopyLocked(Guid id, ImmutableArray<ProfileCopyDiagnostic> editorIssues)
    {
        // Profiles held in the legacy 6 portability map take a separate inspection path.
        if (this.portabilityProfiles6.TryGetValue(id, out var legacy6)) return InspectCopy6Locked(legacy6, editorIssues);
        var issues = ImmutableArray.CreateBuilder<ProfileCopyDiagnostic>();
        // A default editorIssues array adds nothing.
        if (!editorIssues.IsDefault) issues.AddRange(editorIssues);
        // Reads as blocked || (access recorded && neither ReadOnly8 nor EditCapable8). A Profile
        // with no workspace access entry is not flagged by this clause.
        if (ProfileTransitionBlocked(id) || workspaceAccess.TryGetValue(id, out var access)
            && access is not ProfileWorkspaceAccess.ReadOnly8 and not ProfileWorkspaceAccess.EditCapable8)
            issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.Capability",
                ProfileCopyIssue.SourceChanged, "The selected document has no current complete-copy capability."));
        var source = this.effectiveProfiles.GetValueOrDefault(id);
        var save = this.saves.GetValueOrDefault(id)?.State;
        // Only one of unavailable, pending or invalid is reported, checked in that order.
        if (this.closing || this.deletedProfiles.Contains(id) || !this.profiles.ContainsKey(id) || source is null)
            issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.Unavailable", ProfileCopyIssue.ProfileUnavailable,
                "The source Profile is unavailable or its lifetime is closing."));
        else if (this.profilePublication[id].Validation == ProfileValidationStatus.Pending)
            issues.Add(this.profilePublication[id].Detail is { } detail
                ? new ProfileCopyDiagnostic(ProfileCopyIssue.WorkingPending, detail)
                : ProfileCopyPresentation.Diagnostic("ProfileCopy.WorkingPending", ProfileCopyIssue.WorkingPending,
                    "The working revision is awaiting validation."));
        else if (this.profilePublication[id].Validation == ProfileValidationStatus.Invalid || !ReferenceEquals(this.profiles[id], source))
            issues.Add(this.profilePublication[id].Detail is { } detail
                ? new ProfileCopyDiagnostic(ProfileCopyIssue.WorkingInvalid, detail)
                : ProfileCopyPresentation.Diagnostic("ProfileCopy.WorkingInvalid", ProfileCopyIssue.WorkingInvalid,
                    "Correct the working revision before copying the complete Profile."));
        // Structure is still checked when an earlier issue was recorded, as long as a source
        // exists.
        if (source is not null)
        {
            // Validation against empty settings comes first. The complete-profile check runs only
            // if it passes, and a null complete profile yields no error.
            var sourceError = ConfigurationValidation.Error(source, ApplicationSettings.Empty)
                ?? CompleteProfile(source)?.ValidationError();
            if (sourceError is not null)
                issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.InvalidStructure, sourceError));
            else
                foreach (var (location, slot) in SlotOwnership.EnumerateSlots(source))
                    foreach (var variant in slot.Variants)
                        if (!variant.Asset.IsValidManagedReference(id))
                            issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.AssetOwner",
                                ProfileCopyIssue.AssetOwnership, "Every required asset must be owned by the source Profile.",
                                variant.Asset, location, slot.Id, variant.Id));
        }
        // A complete copy needs a store that implements IProfileCopyStore and a managed-asset
        // service.
        if (this.store is not IProfileCopyStore || ManagedAssets is null)
            issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.UnsupportedStore",
                ProfileCopyIssue.UnsupportedStore, "This store does not support complete Profile-owned copies."));
        // Readiness always carries the source and save state, even when diagnostics are present.
        return new ProfileCopyReadiness(id, source, save, issues.ToImmutable())
        { Source6 = Complete6(source), Source7 = Complete7(source), Source8 = Complete8(source) };
    }

    /// <summary>
    /// Uses reference checks, so a newer revision with equal content makes the source stale. A
    /// non-legacy source must also be both the working and effective object and be Accepted.
    /// </summary>
    private bool CopySourceCurrent(ProfileDocument source) => !this.closing && !this.deletedProfiles.Contains(source.Id)
        && (ReferenceEquals(this.portabilityProfiles6.GetValueOrDefault(source.Id)?.Content, source)
            || ReferenceEquals(this.profiles.GetValueOrDefault(source.Id), source)
            && ReferenceEquals(this.effectiveProfiles.GetValueOrDefault(source.Id), source)
            && this.profilePublication.GetValueOrDefault(source.Id)?.Validation == ProfileValidationStatus.Accepted);

    /// <summary>
    /// Callers hold the gate. When readiness cannot be assessed, nothing is held and the token is
    /// default.
    /// </summary>
    private CopyCapture CaptureCopyLocked(Guid id, ImmutableArray<ProfileCopyDiagnostic> editorIssues)
    {
        var readiness = InspectCopyLocked(id, editorIssues);
        if (!readiness.CanAssess) return new(readiness, [], default);
        try
        {
            // The snapshot uses revisions 0 and 0 and is held together with the asset token for
            // the whole assessment.
            return new(readiness, HoldProfileSnapshot(new ProfileSaveSnapshot(readiness.Source!, CompleteProfile(readiness.Source!),
                0, 0)), AssetToken(id));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure while holding becomes an AssetOwnership diagnostic carrying the
            // exception's presentation, and nothing is held. OutOfMemoryException still
            // propagates.
            return new(readiness with
            {
                Diagnostics = readiness.Diagnostics.Add(ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(
                    ProfileCopyIssue.AssetOwnership, ex.Message), ExceptionPresentation.For(ex)))
            }, [], default);
        }
    }

    public Task<ProfileCopyReadiness> AssessProfileCopyAsync(Guid profileId,
        ImmutableArray<ProfileCopyDiagnostic> editorIssues = default, CancellationToken cancellation = default)
    {
        lock (this.gate)
        {
            // Capture happens under the gate, so the inspection and the holds match the same
            // session state.
            var capture = CaptureCopyLocked(profileId, editorIssues);
            // An ineligible capture returns its readiness at once, with nothing held to release.
            if (!capture.Readiness.CanAssess) return Task.FromResult(capture.Readiness);
            var work = Task.Run(async () =>
            {
                // Either the capture's token or the caller's cancellation stops the assessment.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(capture.Token, cancellation);
                try { return await AssessCapturedCopyAsync(capture, linked.Token).ConfigureAwait(false); }
                finally { ReleaseAssets(capture.Reads); ReleaseAssets(capture.Held); }
            });
            TrackAssetWork(work, profileId);
            return work;
        }
    }

    /// <summary>
    /// Issues that name an asset but no location are expanded to every slot variant using that
    /// asset. For example, an asset used in two slots yields two located copies. An asset found in
    /// no slot leaves the issue unchanged.
    /// </summary>
    private static IEnumerable<ProfileCopyDiagnostic> LocateCopyIssues(ProfileDocument source,
        IEnumerable<ProfileCopyDiagnostic> issues)
    {
        foreach (var issue in issues)
            if (issue.Asset is null || issue.Location is not null) yield return issue;
            else
            {
                var matches = SlotOwnership.EnumerateSlots(source).SelectMany(s => s.Item2.Variants.Where(v => v.Asset == issue.Asset)
                    .Select(v => (Location: s.Item1, SlotId: s.Item2.Id, VariantId: v.Id))).ToArray();
                if (matches.Length == 0) { yield return issue; continue; }
                foreach (var match in matches) yield return ProfileCopyPresentation.Carry(issue, issue with
                {
                    Location = match.Location, SlotId = match.SlotId, VariantId = match.VariantId
                });
            }
    }
}
