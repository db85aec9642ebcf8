/*
 * Imports, promotes, exports and duplicates Profile8 documents, with the stores doing the writing
 * and this service deciding whether a write may happen. ImportAsync stages a package with
 * ValidateRequired as the store's validator, then hands any clean candidate to PromoteAsync.
 * Export and duplicate first run Assess, which combines Inspect with store and audio checks.
 * Before each publish, the gate handed to the store checks again that the source, the settings
 * bindings and the audio validation proof are still current. Asset leases taken along the way sit
 * in a per-call list and are disposed in reverse order when the call ends.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed class Profile8PortabilityService(IProfile8PortabilityStore store, IProfileAssetStore assets,
    IAudioService audio, Func<ApplicationSettings> currentSettings)
{
    private readonly IProfile8PortabilityStore _store = store;
    private readonly IProfileAssetStore _assets = assets;
    private readonly IAudioService _audio = audio;
    /// <summary>
    /// Stored as a function, not a value, so each call reads the settings current at that moment;
    /// PromoteAsync uses this to see whether the bindings changed during validation.
    /// </summary>
    private readonly Func<ApplicationSettings> _currentSettings = currentSettings;

    /// <summary>
    /// Builds the full diagnostic list for a candidate from configuration, the Profile8 contract,
    /// earlier warnings, asset validation and audio validation. Any of these may add blocking
    /// entries. observe receives the audio validation proof that PromoteAsync later checks in its
    /// gate.
    /// </summary>
    private async Task<ImmutableArray<ImportDiagnostic>> ValidateRequired(ImportCandidate candidate,
        CancellationToken cancellation, Action<EffectiveAudioValidation>? observe = null)
    {
        // The `with` copy swaps in TacticalKeys recomputed from the profile, so the configuration
        // check sees those bindings while candidate.Profile itself is left unchanged.
        var issues = ApplicationSession.ImportConfigurationDiagnostics(candidate.Profile with
        {
            TacticalKeys = OverlayKeyBindings.Tactical(candidate.Profile)
        }, _currentSettings(), candidate.Appearance).ToBuilder();
        var contract = ApplicationSession.Profile8ImportConfigurationDiagnostic(candidate.Profile8);
        if (contract is not null) issues.Add(contract);
        // Only warnings carry over from the candidate's stored diagnostics, so every blocking
        // entry in the result comes from checks run in this pass.
        issues.AddRange(candidate.Diagnostics.Where(d => d.Severity == ImportSeverity.Warning));
        // The cast requires the store to also implement IProfilePortabilityStore; if it does not,
        // the cast throws InvalidCastException.
        var copy = await ((IProfilePortabilityStore)_store).ValidateImportAssetsAsync(candidate, cancellation)
            .ConfigureAwait(false);
        foreach (var diagnostic in copy.Diagnostics)
        {
            // AssetMissing keeps its meaning and every other copy issue code becomes AssetInvalid;
            // all of them are added as Blocking.
            var severity = diagnostic.Code == ProfileCopyIssue.AssetMissing
                ? ImportIssue.AssetMissing : ImportIssue.AssetInvalid;
            issues.Add(PortabilityResultPresentation.Diagnostic(new ImportDiagnostic(severity, diagnostic.Detail,
                ImportSeverity.Blocking, AssetId: diagnostic.Asset?.AssetId), ProfileCopyPresentation.For(diagnostic)));
        }
        issues.AddRange(await ApplicationSession.ValidatePortabilityAudioAsync(candidate.Profile, _audio, cancellation, observe)
            .ConfigureAwait(false));
        // Distinct drops repeats by the diagnostic type's equality and keeps the first occurrence
        // of each, so the order of the checks is preserved.
        return ImmutableArray.ToImmutableArray(issues.Distinct());
    }

    /// <summary>
    /// Stages the package, stops on a staging failure or on blocking issues, and otherwise promotes
    /// the staged candidate.
    /// </summary>
    public async Task<Profile8ImportWrite> ImportAsync(string packagePath,
        Func<ProfileCopyNames> names, Func<Profile8Document, bool> approvePublication,
        IProgress<ProfilePortabilityProgress>? progress = null, CancellationToken cancellation = default)
    {
        var staged = await _store.StageProfile8ImportAsync(packagePath,
            (candidate, token) => ValidateRequired(candidate, token),
            progress, cancellation).ConfigureAwait(false);
        // The staged result is disposed only when the method returns, which is after PromoteAsync
        // has finished with the candidate.
        using var owned = staged;
        if (!staged.Write.Success || staged.Write.Candidate is not { } candidate)
            return PortabilityResultPresentation.Import8(new Profile8ImportWrite(staged.Write.Outcome,
                null, staged.Write.Candidate, staged.Write.Diagnostics, staged.OmittedCover,
                staged.Write.Detail), PortabilityResultPresentation.For(staged.Write));
        // A candidate with blocking issues is returned as NotCommitted without attempting
        // promotion.
        if (candidate.HasBlockingIssues)
            return PortabilityResultPresentation.Import8(new Profile8ImportWrite(CommitOutcome.NotCommitted,
                null, candidate, candidate.Diagnostics, staged.OmittedCover,
                "Required content needs repair; no ordinary Profile registered."),
                "Portability.Import.RepairRequired");
        var promotion = await PromoteAsync(candidate, names, approvePublication, cancellation)
            .ConfigureAwait(false);
        // PromoteAsync always reports a null omitted cover, so the staging value is copied back
        // onto its result here.
        return PortabilityResultPresentation.Import8(promotion with { OmittedCover = staged.OmittedCover },
            PortabilityResultPresentation.For(promotion));
    }

    /// <summary>
    /// Takes one of three paths by phase. A Registered candidate goes straight to the store. A
    /// PreparingPromotion candidate is revalidated and resumed. Any other phase is revalidated,
    /// saved as Pending at the next revision, and then promoted.
    /// </summary>
    public async Task<Profile8ImportWrite> PromoteAsync(ImportCandidate candidate,
        Func<ProfileCopyNames> names, Func<Profile8Document, bool> approvePublication,
        CancellationToken cancellation = default)
    {
        // Without a Profile8 document no path can run, so the candidate is returned as
        // NotCommitted.
        if (candidate.Profile8 is null)
            return PortabilityResultPresentation.Import8(new Profile8ImportWrite(CommitOutcome.NotCommitted,
                null, candidate, default, null,
                "Current Candidate4 is required; reconcile historical preparation first."),
                "Portability.Import.Candidate4Required");
        // A Registered candidate gets no asset leases and no revalidation, and the caller's
        // approvePublication is passed through unchanged.
        if (candidate.Phase == ImportCandidatePhase.Registered)
        {
            var existing = await _store.PromoteImportCandidate8Async(candidate, names,
                approvePublication, cancellation).ConfigureAwait(false);
            // The candidate is returned only when no Profile8 was produced; if the store returned
            // no candidate, the input candidate is used instead.
            return PortabilityResultPresentation.Import8(new Profile8ImportWrite(existing.Outcome,
                existing.Profile8, existing.Profile8 is null ? existing.Candidate ?? candidate : null,
                candidate.Diagnostics, null, existing.Detail), PortabilityResultPresentation.For(existing));
        }
        // Holds the Retain and OpenRead leases until the finally block disposes them in reverse
        // order, so each open handle closes before its retain.
        var held = new List<IDisposable>();
        try
        {
            // Distinct means an asset shared by several slot variants is leased once.
            foreach (var asset in SlotOwnership.EnumerateSlots(candidate.Profile).SelectMany(s => s.Item2.Variants)
                         .Select(v => v.Asset).Distinct())
            {
                // IOException and UnauthorizedAccessException are swallowed so promotion goes on
                // to validation. If Retain succeeds and OpenRead throws, the retain lease stays in
                // the list.
                try { held.Add(_assets.Retain(asset)); held.Add(_assets.OpenRead(asset)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // Snapshot taken before validation; the gate compares Bindings by reference, so any
            // replacement of the bindings object afterwards makes the gate refuse.
            var approvedSettings = _currentSettings();
            // Set by the observe callback during audio validation; if it stays null, the gate
            // refuses to publish.
            EffectiveAudioValidation? approvedProof = null;
            var issues = await ValidateRequired(candidate, cancellation,
                proof => approvedProof = proof)
                .ConfigureAwait(false);
            if (candidate.Phase == ImportCandidatePhase.PreparingPromotion)
            {
                // A prepared promotion is not resumed while any blocking issue remains.
                if (issues.Any(i => i.Severity == ImportSeverity.Blocking))
                    return PortabilityResultPresentation.Import8(new Profile8ImportWrite(CommitOutcome.NotCommitted,
                        null, candidate, issues, null, "Prepared promotion remains unresolved; original authority retained."),
                        "Portability.Import.PreparedUnresolved");
                // The gate conditions run left to right, so the caller's approvePublication is
                // asked only after settings, proof and audio currency have all passed.
                var resumed = await _store.PromoteImportCandidate8Async(candidate, names,
                    target => ReferenceEquals(approvedSettings.Bindings, _currentSettings().Bindings)
                        && approvedProof is not null
                        && _audio.IsCurrentEffectiveValidation(approvedProof)
                        && approvePublication(target), cancellation).ConfigureAwait(false);
                return PortabilityResultPresentation.Import8(new Profile8ImportWrite(resumed.Outcome,
                    resumed.Profile8, resumed.Profile8 is null ? resumed.Candidate ?? candidate : null,
                    issues, null, resumed.Detail), PortabilityResultPresentation.For(resumed));
            }
            // Saves with the revision raised by one and the old revision passed as the expected
            // value; for example, revision 4 is written as 5 against 4. `checked` makes an
            // overflow throw rather than wrap.
            var saved = await ((IProfilePortabilityStore)_store).SaveImportCandidateAsync(candidate with
            {
                Revision = checked(candidate.Revision + 1), Phase = ImportCandidatePhase.Pending,
                Diagnostics = issues
            }, candidate.Revision, cancellation).ConfigureAwait(false);
            if (!saved.Success || saved.Candidate is not { } stable)
                return PortabilityResultPresentation.Import8(new Profile8ImportWrite(saved.Outcome, null,
                    saved.Candidate ?? candidate, issues, null, saved.Detail), PortabilityResultPresentation.For(saved));
            // The check runs on the saved candidate, because the fresh issues written into its
            // diagnostics may now include blocking ones.
            if (stable.HasBlockingIssues)
                return PortabilityResultPresentation.Import8(new Profile8ImportWrite(CommitOutcome.NotCommitted,
                    null, stable, issues, null, "Required content remains repairable."),
                    "Portability.Import.Repairable");
            var promotion = await _store.PromoteImportCandidate8Async(stable, names,
                target => ReferenceEquals(approvedSettings.Bindings, _currentSettings().Bindings)
                    && approvedProof is not null
                    && _audio.IsCurrentEffectiveValidation(approvedProof)
                    && approvePublication(target), cancellation).ConfigureAwait(false);
            // On success the candidate slot is null because the promoted Profile8 replaces it.
            return PortabilityResultPresentation.Import8(new Profile8ImportWrite(promotion.Outcome,
                promotion.Profile8, promotion.Success ? null : promotion.Candidate, issues, null, promotion.Detail),
                PortabilityResultPresentation.For(promotion));
        }
        catch (OperationCanceledException)
        {
            // Cancellation anywhere in the try block becomes a NotCommitted result with a blocking
            // Cancelled diagnostic; the finally block still releases the leases.
            return new Profile8ImportWrite(CommitOutcome.NotCommitted, null, candidate,
                [PortabilityResultPresentation.Diagnostic(new ImportDiagnostic(ImportIssue.Cancelled,
                    "Promotion validation cancelled.", ImportSeverity.Blocking), "Portability.Import.PromotionCancelled")],
                null, null);
        }
        finally { foreach (var lease in held.AsEnumerable().Reverse()) lease.Dispose(); }
    }

    /// <summary>
    /// Synchronous readiness checks on a copy context. A default EditorIssues array is treated as
    /// empty, and an empty result means ready.
    /// </summary>
    private static ImmutableArray<ProfileCopyDiagnostic> Inspect(Profile8CopyContext context)
    {
        var issues = context.EditorIssues.IsDefault
            ? ImmutableArray.CreateBuilder<ProfileCopyDiagnostic>()
            : context.EditorIssues.ToBuilder();
        if (!context.IsCurrent())
            issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.SourceChanged,
                "Captured source is no longer current."));
        // Pending is reported on its own. Any other status that is not Accepted, or a Working
        // value that is not the same instance as Effective, is reported as WorkingInvalid.
        if (context.WorkingStatus == ProfileValidationStatus.Pending)
            issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.WorkingPending,
                "Working validation is pending."));
        else if (context.WorkingStatus != ProfileValidationStatus.Accepted
            || !ReferenceEquals(context.Working, context.Effective))
            issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.WorkingInvalid,
                "Only a complete accepted matching Working/Effective value may be copied."));
        if (Profile8Validation.Error(context.Effective) is { } invalid)
            issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.InvalidStructure, invalid));
        return issues.ToImmutable();
    }

    /// <summary>
    /// Returns the diagnostics of the first stage that fails: inspection, store source validation,
    /// then audio. Leases go into the caller's list so they outlive this method until the caller's
    /// finally block.
    /// </summary>
    private async Task<ImmutableArray<ProfileCopyDiagnostic>> Assess(Profile8CopyContext context,
        List<IDisposable> held, Action<EffectiveAudioValidation> observe, CancellationToken cancellation)
    {
        var final = Inspect(context);
        if (!final.IsEmpty) return final;
        var source = context.Effective;
        var copy = await _store.ValidateCopySourceAsync(source, cancellation).ConfigureAwait(false);
        if (!copy.Valid) return copy.Diagnostics;
        // Unlike in PromoteAsync, lease failures are not caught here; they reach the catch blocks
        // in ExportAsync and DuplicateAsync.
        foreach (var asset in SlotOwnership.EnumerateSlots(source.Content)
            .SelectMany(s => s.Item2.Variants).Select(v => v.Asset).Distinct())
        {
            held.Add(_assets.Retain(asset));
            held.Add(_assets.OpenRead(asset));
        }
        var audio = await ApplicationSession.ValidatePortabilityAudioAsync(source.Content, _audio,
            cancellation, observe).ConfigureAwait(false);
        // EffectiveAudioInvalid keeps its meaning and every other audio issue code becomes
        // EffectiveAudioUnavailable, with location, slot and variant carried over.
        var final2 = ImmutableArray.ToImmutableArray(audio.Select(i => new ProfileCopyDiagnostic(i.Code
            == ImportIssue.EffectiveAudioInvalid ? ProfileCopyIssue.EffectiveAudioInvalid
            : ProfileCopyIssue.EffectiveAudioUnavailable, i.Detail, Location: i.Location,
            SlotId: i.SlotId, VariantId: i.VariantId)));
        // Currency is checked again after the awaits, so a source that changed mid-assessment
        // still blocks the copy.
        return context.IsCurrent() ? final2 : final2.Add(new ProfileCopyDiagnostic(
            ProfileCopyIssue.SourceChanged, "Source changed during complete-copy assessment."));
    }

    /// <summary>
    /// The gate handed to the store has no caller approval step; it only checks that the context
    /// and the audio proof are both still current.
    /// </summary>
    public async Task<Profile8ExportWrite> ExportAsync(Profile8CopyContext context, string destination,
        bool overwrite, ExportWithoutCoverConfirmation? exportWithoutCover = null,
        IProgress<ProfilePortabilityProgress>? progress = null, CancellationToken cancellation = default)
    {
        var held = new List<IDisposable>();
        try
        {
            EffectiveAudioValidation? audit = null;
            var initial = await Assess(context, held, p => audit = p, cancellation).ConfigureAwait(false);
            // All readiness details are joined with "; " into a single Detail string.
            if (!initial.IsEmpty)
                return new Profile8ExportWrite(Profile8ExportStatus.NotCommitted,
                    Detail: string.Join("; ", initial.Select(i => i.Detail)));
            return await _store.ExportAsync(context.Effective, destination, overwrite,
                () => context.IsCurrent() && audit is not null
                    && _audio.IsCurrentEffectiveValidation(audit),
                exportWithoutCover, progress, cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // I/O, permission and cancellation failures become NotCommitted with the exception
            // message as detail.
            return new Profile8ExportWrite(Profile8ExportStatus.NotCommitted, Detail: ex.Message);
        }
        finally { foreach (var lease in held.AsEnumerable().Reverse()) lease.Dispose(); }
    }

    /// <summary>
    /// Same assessment and gate as ExportAsync, plus the caller's approvePublication, which runs
    /// last.
    /// </summary>
    public async Task<ProfileDuplicateWrite> DuplicateAsync(Profile8CopyContext context,
        Func<ProfileCopyNames> names, Func<Profile8Document, bool> approvePublication,
        IProgress<ProfileCopyProgress>? progress = null, CancellationToken cancellation = default)
    {
        var held = new List<IDisposable>();
        try
        {
            EffectiveAudioValidation? audit = null;
            var initial = await Assess(context, held, p => audit = p, cancellation).ConfigureAwait(false);
            // The full readiness diagnostics are attached to the result rather than joined into
            // the detail text.
            if (!initial.IsEmpty)
                return new ProfileDuplicateWrite(CommitOutcome.NotCommitted, null,
                    "Complete-copy readiness failed.") { Diagnostics = initial };
            return await _store.DuplicateAsync(context.Effective, names,
                target => context.IsCurrent() && audit is not null
                    && _audio.IsCurrentEffectiveValidation(audit)
                    && approvePublication(target), progress, cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Failures here carry only the exception message and no diagnostics.
            return new ProfileDuplicateWrite(CommitOutcome.NotCommitted, null, ex.Message);
        }
        finally { foreach (var lease in held.AsEnumerable().Reverse()) lease.Dispose(); }
    }
}
