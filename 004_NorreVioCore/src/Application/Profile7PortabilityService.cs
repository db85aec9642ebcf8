/*
 * Moves Profile-7 documents in and out of the store. On import it stages a package, re-checks the
 * candidate and promotes it. On copy it exports or duplicates the current effective document.
 * Import paths run ValidateRequired, which merges configuration, carried-over warning, asset and
 * audio diagnostics; copy paths run Assess, which checks editor state, source preservation and
 * audio support. The unregistered promotion path and both copy paths hold a retain and an
 * open-read handle per distinct variant asset, released in reverse order. Each store write gets a
 * gate delegate that re-checks at commit time that the audio proof is still current.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>Profile-7 portability coordinator; export and duplication share the same complete-copy assessment.</summary>
public sealed class Profile7PortabilityService(IProfile7PortabilityStore store, IProfileAssetStore assets, IAudioService audio, Func<ApplicationSettings> currentSettings)
{
    private IProfile7PortabilityStore store = store;
    private IProfileAssetStore assets = assets;
    private IAudioService audio = audio;
    /// <summary>
    /// Read through the delegate on each call, so validation uses the settings in force at that
    /// moment; PromoteAsync relies on this to notice a bindings change between validation and
    /// commit.
    /// </summary>
    private Func<ApplicationSettings> currentSettings = currentSettings;
    /// <summary>
    /// Rebuilds a candidate's diagnostics, keeping only its stored warnings so earlier blocking
    /// findings are decided again. Asset findings from the store all become blocking: a missing
    /// asset maps to AssetIncomplete, anything else to AssetInvalid. The optional observer receives
    /// the audio validation proof that later commit gates check. Distinct drops diagnostics that
    /// compare equal, so a finding reached twice appears once.
    /// </summary>
    private async Task<ImmutableArray<ImportDiagnostic>> ValidateRequired(ImportCandidate candidate, CancellationToken cancellation, Action<EffectiveAudioValidation>? observe = null)
    {
        ImmutableArray<ImportDiagnostic> issues = ApplicationSession.ImportConfigurationDiagnostics(candidate.Profile, currentSettings(), candidate.Appearance);
        var builder = issues.ToBuilder();
        builder.AddRange(candidate.Diagnostics.Where(d => d.Severity == ImportSeverity.Warning));
        foreach (var diagnostic in (await store.ValidateImportAssetsAsync(candidate, cancellation).ConfigureAwait(false)).Diagnostics)
            builder.Add(PortabilityResultPresentation.Diagnostic(new(diagnostic.Code == ProfileCopyIssue.AssetMissing ? ImportIssue.AssetIncomplete : ImportIssue.AssetInvalid, diagnostic.Detail, ImportSeverity.Blocking, AssetId: diagnostic.Asset?.AssetId), ProfileCopyPresentation.For(diagnostic)));
        builder.AddRange(issues = await ApplicationSession.ValidatePortabilityAudioAsync(candidate.Profile, audio, cancellation, observe).ConfigureAwait(false));
        return builder.Distinct().ToImmutableArray();
    }
    public async Task<Profile7ImportWrite> ImportAsync(string packagePath, Func<ProfileCopyNames> names, Func<Profile7Document, bool> approvePublication, IProgress<ProfilePortabilityProgress>? progress = null, CancellationToken cancellation = default)
    {
        // ValidateRequired is passed as the staging validator without an observer, so no audio
        // proof is kept here; PromoteAsync revalidates and captures its own.
        var staged = await store.StageProfile7ImportAsync(packagePath, (candidate, token) => ValidateRequired(candidate, token), progress, cancellation).ConfigureAwait(false);
        try
        {
            // A failed stage, or one that produced no candidate, is reported with the store's own
            // outcome, diagnostics and detail.
            if (!staged.Write.Success || staged.Write.Candidate is not { } candidate2)
                return PortabilityResultPresentation.Import7(new(staged.Write.Outcome, null, staged.Write.Candidate, staged.Write.Diagnostics, staged.OmittedCover, staged.Write.Detail), PortabilityResultPresentation.For(staged.Write));
            // A staged candidate with blocking issues is left unpromoted so it can be repaired
            // rather than registered.
            if (candidate2.HasBlockingIssues)
                return PortabilityResultPresentation.Import7(new(CommitOutcome.NotCommitted, null, candidate2, candidate2.Diagnostics, staged.OmittedCover, "Required content needs repair; no ordinary Profile registered."), "Portability.Import.RepairRequired");
            var committed = await PromoteAsync(candidate2, names, approvePublication, cancellation).ConfigureAwait(false);
            // Only the staged result knows whether the cover was omitted, so that value is copied
            // onto the promotion result.
            return PortabilityResultPresentation.Import7(committed with { OmittedCover = staged.OmittedCover }, PortabilityResultPresentation.For(committed));
        }
        finally { staged.Dispose(); }
    }
    public async Task<Profile7ImportWrite> PromoteAsync(ImportCandidate candidate, Func<ProfileCopyNames> names, Func<Profile7Document, bool> approvePublication, CancellationToken cancellation = default)
    {
        // Without a Profile7 document the candidate cannot be promoted; nothing is validated or
        // written.
        if (candidate.Profile7 is null) return PortabilityResultPresentation.Import7(new(CommitOutcome.NotCommitted, null, candidate, default, null, "Current Candidate3 is required; reconcile historical preparation first."), "Portability.Import.Candidate3Required");
        // A candidate already in the Registered phase goes straight to the store with the caller's
        // approval, with no revalidation and no asset handles.
        if (candidate.Phase == ImportCandidatePhase.Registered)
        {
            var registered = await store.PromoteImportCandidate7Async(candidate, names, approvePublication, cancellation).ConfigureAwait(false);
            // The returned candidate is null once a Profile7 was registered, otherwise the store's
            // candidate or, if that is null, the input.
            return PortabilityResultPresentation.Import7(new(registered.Outcome, registered.Profile7, registered.Profile7 is null ? registered.Candidate ?? candidate : null, candidate.Diagnostics, null, registered.Detail), PortabilityResultPresentation.For(registered));
        }
        var held = new List<IDisposable>();
        try
        {
            // Each asset is retained and opened before validation so it stays held through the
            // commit. An I/O or permission failure skips that asset without failing promotion; if
            // Retain succeeded but OpenRead failed, the retain handle is still kept for release.
            foreach (var asset in candidate.Profile.EnumerateSlots().SelectMany(s => s.Slot.Variants).Select(v => v.Asset).Distinct())
                try { held.Add(assets.Retain(asset)); held.Add(assets.OpenRead(asset)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // Settings are captured before validation so the commit gate can compare bindings by
            // reference against those current when the store publishes.
            var settings = currentSettings(); EffectiveAudioValidation? proof = null;
            var issues = await ValidateRequired(candidate, cancellation, p => proof = p).ConfigureAwait(false);
            // A candidate already preparing promotion is resumed rather than re-saved, unless
            // revalidation finds blocking issues.
            if (candidate.Phase == ImportCandidatePhase.PreparingPromotion)
            {
                if (issues.Any(i => i.Severity == ImportSeverity.Blocking)) return PortabilityResultPresentation.Import7(new(CommitOutcome.NotCommitted, null, candidate, issues, null, "Prepared promotion remains unresolved; original authority retained."), "Portability.Import.PreparedUnresolved");
                // The store calls this gate: publication needs unchanged bindings, a captured
                // proof the audio service still calls current, and the caller's approval. These
                // are checked in that order with short-circuiting, so approvePublication is not
                // called once an earlier check fails.
                var resumed = await store.PromoteImportCandidate7Async(candidate, names, target => ReferenceEquals(settings.Bindings, currentSettings().Bindings) && proof is not null && audio.IsCurrentEffectiveValidation(proof) && approvePublication(target), cancellation).ConfigureAwait(false);
                return PortabilityResultPresentation.Import7(new(resumed.Outcome, resumed.Profile7, resumed.Profile7 is null ? resumed.Candidate ?? candidate : null, issues, null, resumed.Detail), PortabilityResultPresentation.For(resumed));
            }
            // The fresh diagnostics are saved as a Pending candidate one revision on, with the old
            // revision passed alongside; for example revision 4 is written as 5 with 4 as the
            // second argument. checked makes an overflowing revision throw OverflowException,
            // which this method does not catch.
            var repair = await store.SaveImportCandidateAsync(candidate with { Revision = checked(candidate.Revision + 1), Phase = ImportCandidatePhase.Pending, Diagnostics = issues }, candidate.Revision, cancellation).ConfigureAwait(false);
            if (!repair.Success || repair.Candidate is not { } repaired)
                return PortabilityResultPresentation.Import7(new(repair.Outcome, null, repair.Candidate ?? candidate, issues, null, repair.Detail), PortabilityResultPresentation.For(repair));
            // The decision uses the saved candidate's blocking flag rather than the local issues
            // list.
            if (repaired.HasBlockingIssues) return PortabilityResultPresentation.Import7(new(CommitOutcome.NotCommitted, null, repaired, issues, null, "Required content remains repairable."), "Portability.Import.Repairable");
            var final = await store.PromoteImportCandidate7Async(repaired, names, target => ReferenceEquals(settings.Bindings, currentSettings().Bindings) && proof is not null && audio.IsCurrentEffectiveValidation(proof) && approvePublication(target), cancellation).ConfigureAwait(false);
            // On success no candidate is returned; on failure the store's candidate is returned,
            // which may be null.
            return PortabilityResultPresentation.Import7(new(final.Outcome, final.Profile7, final.Success ? null : final.Candidate, issues, null, final.Detail), PortabilityResultPresentation.For(final));
        }
        catch (OperationCanceledException) { return new(CommitOutcome.NotCommitted, null, candidate, [PortabilityResultPresentation.Diagnostic(new(ImportIssue.Cancelled, "Promotion validation cancelled.", ImportSeverity.Blocking), "Portability.Import.PromotionCancelled")], null, null); }
        finally { foreach (var item in held.AsEnumerable().Reverse()) item.Dispose(); }
    }
    /// <summary>
    /// Checks a copy context without I/O. It starts from any editor issues, treating a default
    /// array as none. It then flags a stale source, a pending or rejected working validation, a
    /// Working value that is not the same instance as Effective, and any structural error from
    /// Profile7Validation.
    /// </summary>
    private static ImmutableArray<ProfileCopyDiagnostic> Inspect(Profile7CopyContext context)
    {
        var issues = context.EditorIssues.IsDefault ? ImmutableArray.CreateBuilder<ProfileCopyDiagnostic>() : context.EditorIssues.ToBuilder();
        if (!context.IsCurrent()) issues.Add(new(ProfileCopyIssue.SourceChanged, "Captured source is no longer current.", null));
        if (context.WorkingStatus == ProfileValidationStatus.Pending) issues.Add(new(ProfileCopyIssue.WorkingPending, "Working validation is pending.", null));
        else if (context.WorkingStatus != ProfileValidationStatus.Accepted || !ReferenceEquals(context.Working, context.Effective)) issues.Add(new(ProfileCopyIssue.WorkingInvalid, "Only a complete accepted matching Working/Effective value may be copied.", null));
        if (Profile7Validation.Error(context.Effective) is { } shape) issues.Add(new(ProfileCopyIssue.InvalidStructure, shape, null));
        return issues.ToImmutable();
    }
    /// <summary>
    /// Complete-copy assessment shared by export and duplication; an empty result means the source
    /// is ready. It stops at the first failing stage: in-memory invariants, then the store's
    /// preservation check, then audio. Handles added to held belong to the caller, which releases
    /// them, and I/O errors from opening assets propagate to it.
    /// </summary>
    private async Task<ImmutableArray<ProfileCopyDiagnostic>> Assess(Profile7CopyContext context, List<IDisposable> held, Action<EffectiveAudioValidation> observe, CancellationToken cancellation)
    {
        var invariant = Inspect(context);
        if (!invariant.IsEmpty) return invariant;
        var source = context.Effective;
        var preservation = await store.ValidateCopySourceAsync(source, cancellation).ConfigureAwait(false);
        if (!preservation.Valid) return preservation.Diagnostics;
        foreach (var asset in source.Content.EnumerateSlots().SelectMany(s => s.Slot.Variants).Select(v => v.Asset).Distinct())
        { held.Add(assets.Retain(asset)); held.Add(assets.OpenRead(asset)); }
        // Audio findings become copy diagnostics: EffectiveAudioInvalid keeps its meaning and
        // every other code becomes AudioUnsupported.
        var audioDiagnostics = (await ApplicationSession.ValidatePortabilityAudioAsync(source.Content, audio, cancellation, observe).ConfigureAwait(false)).Select(i => new ProfileCopyDiagnostic(i.Code == ImportIssue.EffectiveAudioInvalid ? ProfileCopyIssue.EffectiveAudioInvalid : ProfileCopyIssue.AudioUnsupported, i.Detail, null, i.Location, i.SlotId, i.VariantId)).ToImmutableArray();
        // The source is checked again after the awaits, since it may have changed while audio was
        // being validated.
        return context.IsCurrent() ? audioDiagnostics : audioDiagnostics.Add(new(ProfileCopyIssue.SourceChanged, "Source changed during complete-copy assessment.", null));
    }
    public async Task<Profile7ExportWrite> ExportAsync(Profile7CopyContext context, string destination, bool overwrite, ExportWithoutCoverConfirmation? exportWithoutCover = null, IProgress<ProfilePortabilityProgress>? progress = null, CancellationToken cancellation = default)
    {
        var held = new List<IDisposable>();
        EffectiveAudioValidation? proof = null;
        try
        {
            var failures = await Assess(context, held, p => proof = p, cancellation).ConfigureAwait(false);
            // Failure details are joined into one message; for example details "A" and "B" give
            // "A; B".
            if (!failures.IsEmpty) return new(Profile7ExportStatus.NotCommitted, null, null, null, string.Join("; ", failures.Select(i => i.Detail)));
            // The export gate re-checks source currency and proof freshness at commit time. Unlike
            // duplication it asks the caller nothing; the cover confirmation is passed to the
            // store separately.
            return await store.ExportAsync(context.Effective, destination, overwrite, () => context.IsCurrent() && proof is not null && audio.IsCurrentEffectiveValidation(proof), exportWithoutCover, progress, cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { return new(Profile7ExportStatus.NotCommitted, null, null, null, ex.Message); }
        finally { foreach (var item in held.AsEnumerable().Reverse()) item.Dispose(); }
    }
    /// <summary>
    /// Uses the same assessment as export, but a failure returns the diagnostics intact on the
    /// result. The store gate also requires the caller's approval of the target document.
    /// </summary>
    public async Task<ProfileDuplicateWrite> DuplicateAsync(Profile7CopyContext context, Func<ProfileCopyNames> names, Func<Profile7Document, bool> approvePublication, IProgress<ProfileCopyProgress>? progress = null, CancellationToken cancellation = default)
    {
        var held = new List<IDisposable>(); EffectiveAudioValidation? proof = null;
        try
        {
            var failures = await Assess(context, held, p => proof = p, cancellation).ConfigureAwait(false);
            if (!failures.IsEmpty) return new(CommitOutcome.NotCommitted, null, "Complete-copy readiness failed.") { Diagnostics = failures };
            return await store.DuplicateAsync(context.Effective, names, target => context.IsCurrent() && proof is not null && audio.IsCurrentEffectiveValidation(proof) && approvePublication(target), progress, cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { return new(CommitOutcome.NotCommitted, null, ex.Message); }
        finally { foreach (var item in held.AsEnumerable().Reverse()) item.Dispose(); }
    }
}
