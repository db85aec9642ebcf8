/*
 * Replaces or adds the audio of a Variant in an import candidate, toggles local Preview of a
 * candidate Variant, and turns an imported Profile's configuration into blocking repair
 * diagnostics. A replacement first captures the candidate and its generation under `gate`.
 * Preparation, validation and the durable copy then run off the lock, and the gate is taken again
 * to check that the same Profile instance and generation are still current before the Variant is
 * edited. Preview and the diagnostic builders are synchronous. The diagnostic builders read only
 * their arguments and attach presentation text through `PortabilityResultPresentation`.
 */
using System.Collections.Immutable;
using System.IO;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Returns the raw work task, so the caller sees every failure, including cancellation.
    /// Validation tracking gets a wrapper that ignores cancellation caused by shutdown.
    /// </summary>
    public Task ReplaceImportAssetAsync(Guid id, SlotTarget target, Guid variantId, string path, bool add = false)
    {
        ImportCandidate captured; long generation;
        // Rejects candidates already approved for publication and records the generation seen now.
        // `ResolveSlot` runs here before any work is started, and its result is not used.
        lock(gate){ Open(); if(importPublicationApproved.Contains(id)) throw new InvalidOperationException("Import registration is committing."); captured = importCandidates[id]; generation = importGenerations.GetValueOrDefault(id); SlotOwnership.ResolveSlot(captured.Profile,target);
            // The task is started and handed to `TrackValidation` while `gate` is still held, so
            // tracking is registered before this method returns.
            var work=Task.Run(()=>ReplaceImportAssetCoreAsync(id,target,variantId,path,add,captured,generation)); TrackValidation(JoinImportRepairAsync(work)); return work; }
    }
    /// <summary>
    /// Swallows `OperationCanceledException` only when the session lifetime or the portability stop
    /// was signalled. Any other exception, or a cancellation from another source, reaches the
    /// validation tracker.
    /// </summary>
    private async Task JoinImportRepairAsync(Task work)
    { try{ await work.ConfigureAwait(false); } catch(OperationCanceledException)when(portabilityStopping.IsCancellationRequested||lifetime.IsCancellationRequested){} }
    private async Task ReplaceImportAssetCoreAsync(Guid id,SlotTarget target,Guid variantId,string path,bool add,ImportCandidate captured,long generation)
    { using var stopping = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, portabilityStopping.Token); var token=stopping.Token;
        // Preparation happens only when the audio service also implements `IAudioSourceImporter`.
        // Otherwise `prepared` is null and the caller's path is used as it stands.
        var prepared=audio is IAudioSourceImporter importer?await importer.PrepareImportAsync(path,token).ConfigureAwait(false):null; try{
        // Validation runs against revision 1 of the prepared path, or of the original path, using
        // the candidate Profile's id and the target Variant id.
        var source=new AssetReference(prepared?.Path??path,1); var health=await audio.ValidateAsync(new(captured.Profile.Id,variantId,source,Guid.Empty,0),token).ConfigureAwait(false);
            // A result that is not Good is still accepted when its only reason is
            // `OriginalDurationExceeded`. Nothing has been edited yet, so throwing here leaves the
            // candidate as it was.
            if(health.Status!=HealthStatus.Good && health.Reason!=AssetFailure.OriginalDurationExceeded) throw new InvalidDataException("The replacement audio could not be validated. The existing Variant was preserved. "+health.Detail);
            // The format-specific copy overload is used only when preparation reported a format
            // other than WAV. A WAV format, or no preparation at all, takes the default overload.
            var copied=await(prepared?.Format is{} format && format!=ManagedAudioFormat.Wav ? Portability.CopyImportAssetAsync(id,source.Path,format,token) : Portability.CopyImportAssetAsync(id,source.Path,token)).ConfigureAwait(false);
            if(copied.Outcome!=CommitOutcome.Committed || copied.Asset is null)throw new IOException(copied.Detail ?? "The replacement audio was not durably copied.");
            // Re-checks under `gate` after the slow steps. The candidate must still exist, hold
            // the same Profile object by reference and have the same generation, and the session
            // must not be closing. Any change aborts before a Variant is retargeted.
            Task edit; lock(gate){ if(!importCandidates.TryGetValue(id,out var current)||!ReferenceEquals(current.Profile,captured.Profile)||importGenerations.GetValueOrDefault(id)!=generation||closing)throw new InvalidOperationException("The candidate context changed while copying; no Variant was retargeted.");
            // The edit resolves the slot again from the Profile current at edit time. A missing
            // Variant is a no-op in add mode and an error in replace mode.
            edit=EditImportCandidateAsync(id,p=>{var slot=SlotOwnership.ResolveSlot(p,target);var old=slot.Variants.FirstOrDefault(v=>v.Id==variantId);if(old is null){if(add)return p;
                throw new InvalidOperationException("The selected candidate Variant is not in the current target.");}
                // `with` keeps the old Variant's label and settings but gives the copy a new Id
                // and the new asset. Add appends it to the end of the list. Replace puts it at the
                // old Variant's position.
                var replacement=old with{Id=Guid.NewGuid(),Asset=copied.Asset};return ProfileWithSlot(p,target,add?slot with{Variants=slot.Variants.Add(replacement)}:slot with{Variants=slot.Variants.Replace(old,replacement)});}); }
            // Awaited outside the lock. The edit task was created while `gate` was held.
            await edit.ConfigureAwait(false);
        }finally{ try{prepared?.Dispose();}catch(Exception cleanup)when(cleanup is not OutOfMemoryException){RecordAssetDiagnostic("Import preparation cleanup failed: "+cleanup.Message,true);}}
    }
    /// <summary>
    /// Starts Preview of a candidate Variant, or stops it when that same Variant is already
    /// playing. Returns the affected preview operation.
    /// </summary>
    public IPreviewOperation ToggleImportPreview(Guid id, SlotTarget target, Guid variantId)
    {
        lock (gate)
        {
            Open();
            var candidate = importCandidates[id];
            // Preview requires that this candidate is being edited. For a page-local target, its
            // Page must also be the one being edited. Independent targets skip the Page check.
            if (editingImportCandidate != id || target.Location is PageLocalLocation page && editingImportPage != page.PageId)
                throw new InvalidOperationException("Select the candidate and its owning Page before Preview.");
            var document = candidate.Profile;
            var slot = SlotOwnership.ResolveSlot(document, target);
            // `First` throws if the Variant id is not in the resolved slot.
            var variant = slot.Variants.First(v => v.Id == variantId);
            // Matching is by Profile id and Variant id on an incomplete preview. In that case the
            // call acts as a stop and returns the running operation instead of a new one.
            if (preview is { Completion.IsCompleted: false } current && current.Request.ProfileId == document.Id && current.Request.Variant.Id == variantId) { CancelPreviewLocked(PreviewStage.Stopped, true); return current; }
            // An unresolved error from retiring an earlier preview blocks any new one.
            if (previewRetirementError is not null) throw new InvalidOperationException(previewRetirementError);
            if (audio is not IAudioPreview provider) throw new InvalidOperationException("Local Preview is unavailable.");
            // Any other preview that is still running is cancelled as Replaced before the new
            // request is built.
            CancelPreviewLocked(PreviewStage.Replaced, false);
            // The effective settings resolve Variant settings over the slot defaults over the
            // Profile processing. The document revision is also recorded in the request.
            var request = new PreviewRequest(Guid.NewGuid(), document.Id, document.Revision, target.Location, slot.Id, variant, settings.MasterGain, variant.Settings.Resolve(slot.Defaults, document.Processing), settings.LocalOutput);
            // Holds the Variant's asset for the preview's duration. The hold is released here if
            // creation throws; otherwise it is passed on to `ObservePreview`.
            var assets = HoldAssets([variant.Asset]);
            // `previewJoin` still refers to the previous preview's observer at this point. The new
            // preview receives it before the field is replaced on the next line.
            try { preview = provider.CreatePreview(request, previewJoin, PreviewChanged); } catch { ReleaseAssets(assets); throw; }
            previewState = preview.State; previewJoin = ObservePreview(preview, assets);
            Publish(null, null, null, null, default, false); return preview;
        }
    }
    /// <summary>
    /// Collects blocking diagnostics for a candidate Profile checked against the current settings.
    /// Appearance checks run only when an appearance is supplied. An empty result means no issue
    /// was found.
    /// </summary>
    public static ImmutableArray<ImportDiagnostic> ImportConfigurationDiagnostics(ProfileDocument profile, ApplicationSettings currentSettings, ProfileAppearance? appearance = null)
    {
        // The local `Add` always creates a Blocking `InvalidConfiguration` diagnostic. When no
        // text is passed it falls back to the generic key carrying the detail.
        var issues = ImmutableArray.CreateBuilder<ImportDiagnostic>(); void Add(string detail, SlotLocation? location = null, Guid? slot = null, Guid? variant = null, PresentationText? text = null) { text ??= PresentationText.Text("Import.Validation.Generic", detail); issues.Add(PortabilityResultPresentation.Diagnostic(new ImportDiagnostic(ImportIssue.InvalidConfiguration, detail, ImportSeverity.Blocking, location, slot, variant), text)); }
        if (string.IsNullOrWhiteSpace(profile.Name)) Add("Profile name is empty; enter a name.",text:PresentationText.Text("Import.Validation.ProfileName", "Profile name is empty; enter a name."));
        if (!Enum.IsDefined(profile.Policy)) Add("Choose a supported Profile playback policy.",text:PresentationText.Text("Import.Validation.Policy", "Choose a supported Profile playback policy."));
        if (!float.IsFinite(profile.Processing.PitchSemitones)) Add("Profile Pitch must be finite semitones; correct Pitch.",text:PresentationText.Text("Import.Validation.Pitch", "Profile Pitch must be finite semitones; correct Pitch."));
        // Pitch may be any finite value, including negative ones. Speed must also be strictly
        // positive, so 0 is reported.
        if (!float.IsFinite(profile.Processing.Speed) || profile.Processing.Speed <= 0) Add("Profile Playback Speed must be finite and greater than zero; correct Speed.",text:PresentationText.Text("Import.Validation.Speed", "Profile Playback Speed must be finite and greater than zero; correct Speed."));
        foreach (var page in profile.Pages)
        {
            if (string.IsNullOrWhiteSpace(page.Name)) Add("Page name is empty; enter a name.", new PageLocalLocation(page.Id), text:PresentationText.Text("Import.Validation.PageName", "Page name is empty; enter a name."));
            // Eligibility is checked on a copy of the Profile that holds only this Page, so each
            // failing Page gets its own diagnostic located at that Page.
            if (appearance is not null && Profile6Validation.StyleEligibilityError(profile with { Pages = [page] }, appearance.SelectedStyle) is not null)
                Add($"Tactical Page '{page.Name}' contains {page.Slots.Length} Page-local Slots; at most 12 are supported. Correct this Page using ordinary Slot editing.", new PageLocalLocation(page.Id), text:PresentationText.Text("Import.Validation.TacticalPage", $"Tactical Page '{page.Name}' contains {page.Slots.Length} Page-local Slots; at most 12 are supported. Correct this Page using ordinary Slot editing.", page.Name, page.Slots.Length));
        }
        if (appearance is not null && Profile6Validation.AppearanceError(appearance, out var appearanceText) is { } appearanceError) Add(appearanceError, text: appearanceText);
        // Covers every slot the enumeration yields, each paired with its location, so the
        // diagnostics point at the owning Page or independent area.
        foreach (var (location, slot) in SlotOwnership.EnumerateSlots(profile))
        {
            if (string.IsNullOrWhiteSpace(slot.Label)) Add("Slot label is empty; enter a label.", location, slot.Id, text:PresentationText.Text("Import.Validation.SlotLabel", "Slot label is empty; enter a label."));
            if (!Enum.IsDefined(slot.Mode)) Add("Choose a supported Variant selection mode.", location, slot.Id, text:PresentationText.Text("Import.Validation.SelectionMode", "Choose a supported Variant selection mode."));
            // A slot gain of exactly 0 passes. Negative, NaN and infinite values are reported.
            if (!float.IsFinite(slot.Defaults.Gain) || slot.Defaults.Gain < 0) Add("Slot gain must be finite and nonnegative; correct gain.", location, slot.Id, text:PresentationText.Text("Import.Validation.SlotGain", "Slot gain must be finite and nonnegative; correct gain."));
            foreach (var variant in slot.Variants)
            {
                if (string.IsNullOrWhiteSpace(variant.Label)) Add("Variant label is empty; enter a label.", location, slot.Id, variant.Id, PresentationText.Text("Import.Validation.VariantLabel", "Variant label is empty; enter a label."));
                // A null Variant gain means the gain is inherited and is not checked.
                if (variant.Settings.Gain is { } gain && (!float.IsFinite(gain) || gain < 0)) Add("Variant gain must be finite and nonnegative, or blank for inherited gain.", location, slot.Id, variant.Id, PresentationText.Text("Import.Validation.VariantGain", "Variant gain must be finite and nonnegative, or blank for inherited gain."));
                // Added directly as `AssetInvalid`, without presentation wrapping, and carries the
                // asset id. The revision must be at least 1 as well as candidate-owned.
                if (!variant.Asset.IsValidManagedReference(profile.Id) || variant.Asset.Revision <= 0) issues.Add(new(ImportIssue.AssetInvalid, "The asset reference is not a valid candidate-owned managed reference; replace the audio manually.", ImportSeverity.Blocking, location, slot.Id, variant.Id, variant.Asset.AssetId));
            }
        }
        // Position keys below 1 are reported even when the binding itself is valid.
        foreach (var entry in profile.PositionBindings) if (entry.Key < 1 || !ConfigurationValidation.Valid(entry.Value)) issues.Add(PortabilityResultPresentation.Diagnostic(new ImportDiagnostic(ImportIssue.InvalidBinding, "Invalid positional binding; clear it or assign a supported normalized binding.", ImportSeverity.Blocking) { Binding = entry.Value, Position = entry.Key, Assignment = "Position " + entry.Key }, "ImportRepair.Explanation.Binding", PresentationText.Text("Bindings.Owner.Position", "Position " + entry.Key, entry.Key)));
        var navigation = profile.NextPageBinding; if (navigation is not null && !ConfigurationValidation.Valid(navigation)) issues.Add(PortabilityResultPresentation.Diagnostic(new ImportDiagnostic(ImportIssue.InvalidBinding, "Invalid Page navigation binding; clear it or assign a supported normalized binding.", ImportSeverity.Blocking) { Binding = navigation, PageNavigation = true, Assignment = "Page navigation" }, "ImportRepair.Explanation.Binding", PresentationText.Text("Bindings.Owner.PageNavigation", "Page navigation")));
        foreach (var independent in profile.IndependentSlots) if (independent.DirectBinding is { } direct && !ConfigurationValidation.Valid(direct)) issues.Add(PortabilityResultPresentation.Diagnostic(new ImportDiagnostic(ImportIssue.InvalidBinding, "Invalid direct binding; clear it or assign a supported normalized binding.", ImportSeverity.Blocking, Location: new IndependentLocation(), SlotId: independent.Slot.Id) { Binding = direct, Assignment = "Independent Slot '" + independent.Slot.Label + "'" }, "ImportRepair.Explanation.Binding", PresentationText.Text("Bindings.Owner.IndependentSlot", "Independent Slot '" + independent.Slot.Label + "'", independent.Slot.Label)));
        // Each conflict is reported from the assignment's side. The mirror diagnostic is added
        // only when the other side is not a Global action, so two Profile bindings that clash
        // yield two issues and a clash with a Global binding yields one.
        foreach (var conflict in ConfigurationValidation.BindingConflicts(profile, currentSettings, true))
        {
            AddConflict(conflict.Assignment, conflict.Other); if (!conflict.Other.Action.StartsWith("Global ", StringComparison.Ordinal)) AddConflict(conflict.Other, conflict.Assignment);
        }
        // The summary validation error is added only when nothing more specific was found, so it
        // never duplicates the detailed issues.
        var error = ConfigurationValidation.Error(profile, currentSettings, out var text); if (error is not null && issues.Count==0) Add(error, text: text);
        return issues.ToImmutable();
        // A diagnostic gets an independent location only when the assignment names a slot id. The
        // Page-navigation flag is derived from the action text.
        void AddConflict(ConfigurationValidation.BindingAssignment assignment, ConfigurationValidation.BindingAssignment other)
        {
            issues.Add(PortabilityResultPresentation.Diagnostic(
                new ImportDiagnostic(
                    ImportIssue.BindingConflict,
                    $"{assignment.Action} conflicts with {other.Action} for {assignment.Binding}; choose one, assign a different input, or clear one binding.",
                    ImportSeverity.Blocking,
                    assignment.SlotId is null ? null : new IndependentLocation(), assignment.SlotId) {
                    Assignment = assignment.Action,
                    Binding = assignment.Binding,
                    ConflictingAssignment = other.Action,
                    PageNavigation = assignment.Action == "Page navigation",
                    Position = assignment.Position
                },
                "ImportRepair.Explanation.BindingConflict",
                PresentationText.Raw(assignment.Action),
                PresentationText.Raw(other.Action)));
        }
    }
    /// <summary>
    /// Maps the single diagnostic from `Profile8Validation` to an import diagnostic with
    /// presentation text, or returns null when there is none.
    /// </summary>
    internal static ImportDiagnostic? Profile8ImportConfigurationDiagnostic(Profile8Document profile)
    {
        var diagnostic = Profile8Validation.Diagnostic(profile, out var text); if (diagnostic is null) return null;
        // Only the `nextPageBinding` path becomes `InvalidBinding` with the offending binding
        // attached. Every other path becomes `InvalidConfiguration`, with its detail prefixed by
        // the path.
        var converted = diagnostic.Path == "nextPageBinding" ? new ImportDiagnostic(ImportIssue.InvalidBinding, diagnostic.Message, ImportSeverity.Blocking) { Binding = profile.Content.NextPageBinding, PageNavigation = true, Assignment = "Page navigation" } : new(ImportIssue.InvalidConfiguration, diagnostic.Path + ": " + diagnostic.Message, ImportSeverity.Blocking);
        if (diagnostic.Path == "nextPageBinding") return PortabilityResultPresentation.Diagnostic(converted, "ImportRepair.Explanation.Binding", PresentationText.Text("Bindings.Owner.PageNavigation", "Page navigation"));
        // The timeout path is given its own explanation key and no extra text.
        if (diagnostic.Path == "behavior.onDemandTimeoutMilliseconds") return PortabilityResultPresentation.Diagnostic(converted, "ImportRepair.Explanation.Timeout");
        // For the root path `$`, the validator's text is used with its canonical form set to the
        // detail. Other paths are wrapped in a path-and-reason text around the validator's text.
        text ??= PresentationText.Raw(diagnostic.Message); return PortabilityResultPresentation.Diagnostic(converted, diagnostic.Path == "$" ? text with { Canonical = converted.Detail } : PresentationText.Text("Import.Validation.PathReason", converted.Detail, diagnostic.Path, text));
    }
}
