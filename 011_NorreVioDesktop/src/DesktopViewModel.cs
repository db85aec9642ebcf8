/*
 * Wraps an ApplicationSession for the desktop editor. It reads the session's publication stream
 * and replaces an immutable DesktopProjection snapshot on the dispatcher thread. Displayed texts
 * and enabled flags are derived from that snapshot plus a small local selection of slot, slot
 * location and variant. Editing commands either call the session directly or, while a pending
 * import candidate is selected, become ProfileDocument rewrite functions sent through Repair.
 * Longer work (package import/export, duplicate, copy-readiness checks, recording availability and
 * recording) runs as tracked tasks with cancellation sources and generation counters, so stale
 * results are dropped on the dispatcher. CloseAsync cancels and joins that work in a fixed order
 * before shutting the session down and draining the subscription.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using NorreVio.Core;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop;

/// <summary>
/// Bindings learn of changes through PropertyChanged; NotifyAll raises it with an empty name so
/// every property is re-read, and also raises Changed. Most members assume they run on the owning
/// dispatcher, because snapshot replacement and async continuations are marshalled back to it.
/// </summary>
public sealed class DesktopViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The session is taken from the open result in the constructor and is the target of every
    /// command; this class never replaces it.
    /// </summary>
    private readonly ApplicationSession session;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Opened in the constructor and read by ReadPublications; CloseAsync disposes it only after
    /// the reader task has been awaited.
    /// </summary>
    private readonly StateSubscription subscription;
    /// <summary>
    /// The running ReadPublications loop, kept so CloseAsync can join it and observe any exception
    /// the stream raised.
    /// </summary>
    private readonly Task publications;
    /// <summary>
    /// Completes after the first publication has been applied and NotifyAll has run, or faults if
    /// the stream fails. RunContinuationsAsynchronously keeps awaiters from running inline inside
    /// the dispatcher callback that completes it.
    /// </summary>
    private readonly TaskCompletionSource hydrated = new(TaskCreationOptions.RunContinuationsAsynchronously); 
    /// <summary>
    /// closed is set at the start of CloseAsync and gates Execute, the Can* flags and late async
    /// results; status backs the Status property.
    /// </summary>
    private bool closed; private string status = "Opening...";
    /// <summary>
    /// Local editor selection held as ids and resolved against the current snapshot on every read,
    /// so a removed slot or variant simply resolves to null.
    /// </summary>
    private Guid? slot, variant;
    /// <summary>
    /// Set when an Independent Slot is added; the next snapshot that contains that slot in the
    /// current Profile selects it and clears this field.
    /// </summary>
    private (Guid ProfileId, Guid SlotId)? newlyAddedIndependent;
    /// <summary>
    /// Deferred selection for an import diagnostic on another page. Applied only once a snapshot
    /// shows that candidate and page as the editing location, because the page switch otherwise
    /// resets the slot selection.
    /// </summary>
    private (Guid CandidateId, Guid PageId, Guid SlotId, SlotLocation Location, Guid? VariantId)? pendingDiagnosticSelection;
    /// <summary>
    /// Distinguishes a Page-local from an Independent selection; null while no slot is selected.
    /// Slot, Target and the reset rule in ReadPublications all branch on it.
    /// </summary>
    private SlotLocation? slotLocation;
    /// <summary>
    /// portabilityCancellation exists only while RunPortability is running; portabilityBusy and
    /// portabilityProgress drive CanImport, CanExport and PortabilityStatus.
    /// </summary>
    private CancellationTokenSource? portabilityCancellation;
    private bool portabilityBusy;
    private string portabilityProgress = "";
    /// <summary>
    /// Last completed copy-readiness result, plus the inspected source document it was started for.
    /// CanDuplicateProfile accepts the result only while that source is reference-equal to a fresh
    /// inspection.
    /// </summary>
    private ProfileCopyReadiness? copyAssessment;
    private ProfileDocument? copyAssessmentSource;
    private CancellationTokenSource? copyAssessmentCancellation;
    /// <summary>
    /// Incremented on every restart of the copy-readiness check; a completed check whose captured
    /// generation no longer matches is discarded.
    /// </summary>
    private long copyAssessmentGeneration;
    /// <summary>
    /// Editor-side copy diagnostics, passed into every inspect, assess, export and duplicate call
    /// so the session sees the same issues the editor shows.
    /// </summary>
    private ImmutableArray<ProfileCopyDiagnostic> copyEditorIssues = ImmutableArray<ProfileCopyDiagnostic>.Empty;
    /// <summary>
    /// True while DuplicateProfile runs; it blocks new copy assessments and makes CopyReadinessText
    /// show copyProgress.
    /// </summary>
    private bool duplicating;
    private CancellationTokenSource? duplicateCancellation;
    private string? copyProgress;
    /// <summary>
    /// Outstanding import-candidate edit tasks. Completed ones are pruned on each new edit, and
    /// JoinImportRepairs awaits the rest.
    /// </summary>
    private readonly List<Task> candidateEdits = [];
    /// <summary>
    /// Polling timer created by InitializeRecording that refreshes recording presentation every 50
    /// ms.
    /// </summary>
    private DispatcherTimer? recordingTimer;
    private RecordingAvailability? recordingAvailability;
    /// <summary>
    /// Key of the last recording-availability check: target slot, profile and settings revisions,
    /// active flag and publication validation. The -1 revisions match the "no Profile" or "no
    /// snapshot" case, so the first call with nothing selected counts as unchanged.
    /// </summary>
    private SlotTarget? recordingAssessmentTarget;
    private long recordingAssessmentProfileRevision = -1;
    private long recordingAssessmentSettingsRevision = -1;
    private bool recordingAssessmentActive;
    private ProfileValidationStatus? recordingAssessmentValidation;
    /// <summary>
    /// Incremented on each availability restart so late results from an earlier check are ignored.
    /// </summary>
    private long recordingAssessmentGeneration;
    private string? recordingEditorError;
    /// <summary>
    /// Recording operation whose published Variant has already been auto-selected, so the selection
    /// is applied at most once per operation.
    /// </summary>
    private Guid? observedRecordedSelection;
    /// <summary>
    /// Recording operation already cancelled because captured processing changed, so repeated
    /// editor updates do not cancel it twice.
    /// </summary>
    private Guid? draftCancelledRecording;
    private int recordingPolls;
    /// <summary>
    /// Availability checks still in flight, awaited on shutdown; completed entries are pruned
    /// whenever a new check starts.
    /// </summary>
    private readonly List<Task> recordingObservations = [];
    private Task recordingDraftCancellation = Task.CompletedTask;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? Changed;
    public DesktopProjection? Snapshot { get; private set; }
    public SessionOpenResult Initialization { get; }
    public BindingReview? Review { get; private set; }
    public ProfileDeletion? Deletion { get; private set; }
    public ShutdownResult? Shutdown { get; private set; }
    internal bool RequiresPushToTalk { get; init; }
    public Task Hydrated => hydrated.Task;
    /// <summary>
    /// Confirmation prompt for the pending deletion; empty when no deletion review is open.
    /// </summary>
    public string DeletionText => Deletion is null ? "" : $"Delete Profile '{Deletion.Name}' [{Deletion.Id}], its registration and owned audio? Original source audio is retained. Explicit confirmation required.";
    /// <summary>
    /// Multi-line summary of the global audio settings: output mode with optional exact endpoint
    /// id, retained transmission endpoints joined by commas or "none", and the recording input or a
    /// prompt to choose one.
    /// </summary>
    public string AudioPreferencesText => Snapshot is not { } snapshot
        ? "Loading configuration preferences."
        : $"Local output policy: {snapshot.Settings.LocalOutput.Mode}" +
        (snapshot.Settings.LocalOutput.Endpoint is { } they ? "; exact ID: " + they.Value : "") +
        "\nRetained endpoint references (no transmission authority): " +
        (snapshot.Settings.TransmissionEndpoints.IsEmpty ? "none" : string.Join(", ", snapshot.Settings.TransmissionEndpoints.Select(e => e.Value))) +
        "\nRecording microphone: " + (snapshot.Settings.RecordingInput?.Value ?? "not configured — choose an input explicitly") +
        "\nPreview uses this output even with Monitoring disabled. Disabling Monitoring stops active local gameplay output; enabling it applies to subsequent activations. Output changes apply to subsequent playback. Recording input is separate from microphone Integration and Use. See durability status for save results.";

    /// <summary>
    /// Each assignment raises PropertyChanged for "Status" through CallerMemberName.
    /// </summary>
    public string Status { get => status; private set { status = value; Notify(); } }
    public string MonitoringText => Snapshot is null
        ? "Loading Monitoring state."
        : string.Join("\n", Snapshot.Application.Monitoring.Select(m => $"Monitoring {m.PlaybackId}: {m.Stage}. {m.Endpoint} {m.Detail}")) +
          (Snapshot.Application.LastMonitoring is { } last ? $"\nLast local result {last.State.PlaybackId}: {last.State.Stage}. {last.State.Endpoint} {last.State.Detail}" : "") +
          "\nLocal output is independent of microphone delivery and PTT; hearing it does not prove microphone delivery.";

    /// <summary>
    /// Header line combining the active gameplay context, the editor context and whether
    /// interaction (editing) mode is on.
    /// </summary>
    public string Context => Snapshot is not { } projection
        ? "Initializing"
        : $"Active: {projection.Application.ActiveProfileName ?? "None"} / {projection.Application.ActivePageName ?? "None"}   |   Editor: {EditorContext}   |   {(projection.Application.InteractionState ? "Editing / gameplay disabled" : "Gameplay ready (explicit start)")}";

    /// <summary>
    /// Called only from Context after Snapshot is known to be non-null. For an import candidate it
    /// shows the candidate's profile name and the resolved Page.
    /// </summary>
    private string EditorContext => SelectedImport is { } import
        ? $"{import.Profile.Name} / {Page?.Name ?? "None"} (pending import)"
        : $"{Name(Snapshot!.Application.EditingProfile)} / {PageName(Snapshot.Application.EditingProfile, Snapshot.Application.EditingPage)}";
    /// <summary>
    /// Resolves a profile id to its name through the snapshot, falling back to "None" for a null or
    /// unknown id.
    /// </summary>
    private string Name(Guid? id) => id is { } value && Snapshot!.Profiles.TryGetValue(value, out var profile) ? profile.Name : "None";
    /// <summary>
    /// Returns "None" when either the profile or the page is missing from the snapshot.
    /// </summary>
    private string PageName(Guid? p, Guid? page) => p is { } guid && Snapshot!.Profiles.TryGetValue(guid, out var profile) ? profile.Pages.FirstOrDefault(x => x.Id == page)?.Name ?? "None" : "None";

    /// <summary>
    /// A selected import candidate takes precedence over the session's editing profile, so every
    /// editor property below reads the candidate document while repairing.
    /// </summary>
    public ProfileDocument? Profile => SelectedImport?.Profile ?? (Snapshot?.Application.EditingProfile is not { } id ? null : Snapshot.Profiles.GetValueOrDefault(id));
    /// <summary>
    /// Uses EditingImportPage while repairing an import and EditingPage otherwise; null when the
    /// Profile has no page with that id.
    /// </summary>
    public PageDocument? Page => Profile?.Pages.FirstOrDefault(p => p.Id == (IsImportRepair ? Snapshot!.Application.EditingImportPage : Snapshot!.Application.EditingPage));
    public bool IndependentSelected => slotLocation is IndependentLocation;
    /// <summary>
    /// Looked up among the Profile's Independent Slots or the current Page's slots depending on
    /// slotLocation, so the same id resolves to nothing if the location kind is wrong.
    /// </summary>
    public SlotDocument? Slot => IndependentSelected
        ? Profile?.IndependentSlots.FirstOrDefault(s => s.Slot.Id == slot)?.Slot
        : Page?.Slots.FirstOrDefault(s => s.Id == slot);
    /// <summary>
    /// Throws when no slot is selected; commands that need a slot go through this so the failure
    /// becomes a rejected status in Execute.
    /// </summary>
    public SlotTarget SelectedSlotTarget => Target?.RequireSlot() ?? throw new InvalidOperationException("No Slot selected.");
    /// <summary>
    /// Position of the selected slot within its owning collection, or -1 when nothing is selected.
    /// </summary>
    public int SelectedSlotIndex
    {
        get
        {
            // The Profile and Page dereferences below are safe because a resolved Slot implies
            // they exist.
            if (Slot is not { } selected) return -1;
            return IndependentSelected
                ? Array.FindIndex(Profile!.IndependentSlots.ToArray(), s => s.Slot.Id == selected.Id)
                : Page!.Slots.IndexOf(selected);
        }
    }
    /// <summary>
    /// Only Independent Slots carry a profile-owned direct binding; page-local slots take their key
    /// from their position, so this is null for them.
    /// </summary>
    public Binding? DirectBinding => IndependentSelected
        ? Profile?.IndependentSlots.FirstOrDefault(s => s.Slot.Id == slot)?.DirectBinding
        : null;
    public string DirectBindingText => IndependentSelected
        ? "Profile-owned direct binding: " + Format(DirectBinding)
        : "Page-local Slot: key follows its position.";
    public VariantDocument? Variant => Slot?.Variants.FirstOrDefault(v => v.Id == variant);
    /// <summary>
    /// Page is omitted for Independent selections. Location falls back to the current Page when a
    /// slot is selected but slotLocation has not been set.
    /// </summary>
    public EditorTarget? Target => Profile is null ? null : new(Profile.Id, IndependentSelected ? null : Page?.Id, Slot?.Id, Variant?.Id) { Location = Slot is null ? null : slotLocation ?? new PageLocalLocation(Page!.Id) };

    /// <summary>
    /// While repairing an import or inspecting an IsProfile6Portability profile this shows the
    /// portability status instead of publication state. Otherwise it reports working versus
    /// gameplay revision from the snapshot's publication entry.
    /// </summary>
    public string PublicationText =>
        IsImportRepair || IsProfile6Portability
            ? PortabilityStatus
            : Profile is { } currentProfile && Snapshot!.ProfilePublication.TryGetValue(currentProfile.Id, out var state)
                ? $"Working revision {state.WorkingRevision}: {state.Validation}. Gameplay revision: {state.EffectiveRevision?.ToString() ?? "none"}. " +
                    (state.Validation == ProfileValidationStatus.Accepted ? "Durability is reported separately." : "Working edits are memory-only until valid; closing discards them. " + state.Detail) +
                    " Pitch is in semitones; Speed controls duration. Preview permits complete decodable gameplay-invalid audio." + (state.PublishedValidationError is null ? "" : " " + state.PublishedValidationError)
                : "No Profile selected.";
    /// <summary>
    /// First line is always Settings durability, followed by one line per profile, then any
    /// asset-cleanup diagnostics from the session.
    /// </summary>
    public string DurabilityText => Snapshot is null ? "" : string.Join(Environment.NewLine,
        new[] { Describe("Settings", Snapshot.SettingsDurability) }.Concat(
            Snapshot.ProfileDurability.Select(d => Describe(Name(d.Key) + " [" + d.Key + "]", d.Value)))) +
        string.Concat(session.AssetCleanupDiagnostics.Select(detail => "\nAsset cleanup: " + detail));
    /// <summary>
    /// Health evidence is keyed by the (profile id, variant id) pair; without an entry the text
    /// says the state is unknown.
    /// </summary>
    public string HealthText => Variant is { } v && Profile is { } p && Snapshot!.Health.TryGetValue((p.Id, v.Id), out var health)
        ? $"{health.Status}: Original asset (last assessed). {health.Detail}"
        : "Unknown — Original asset has no current Audio evidence. Preview does not publish source health.";
    public PreviewState? Preview => Snapshot?.Application.Preview;
    /// <summary>
    /// True only when the running preview is for this Profile and Variant and is still Rendering,
    /// Playing or Cancelling; it switches the preview button between start and stop.
    /// </summary>
    public bool SelectedPreviewActive => Variant is { } v && Profile is { } profile && Preview is { } state && state.Request.ProfileId == profile.Id && state.Request.Variant.Id == v.Id && state.Stage is PreviewStage.Rendering or PreviewStage.Playing or PreviewStage.Cancelling;
    public string PreviewButtonText => SelectedPreviewActive ? "Stop Preview" : "Preview Variant";
    /// <summary>
    /// The output length is frames divided by sample rate; for example 96000 frames at 48000 Hz
    /// prints 2 s.
    /// </summary>
    public string PreviewText => Preview is not { } state
        ? "Preview available for the selected Variant. Uses current editor values and the global local output."
        : $"Preview '{state.Request.Variant.Label}' [{state.Request.Variant.Id}] from {state.Request.Variant.Asset.Path}: {state.Stage}. {state.Detail}" +
          (state.Preparation is { } p ? $" Captured Speed {state.Request.Processing.Speed:G9}×; complete output {(double)p.Frames / p.SampleRate:G9} s. {p.ProcessingPath}. {p.OriginalGameplayError}" : "") +
          (state.Endpoint is { } endpoint ? " Output: " + endpoint : "");
    /// <summary>
    /// Prefers measured Preview results when the preview request matches this Profile, its current
    /// revision and the selected Variant. Otherwise it falls back to the publication detail, or
    /// says the Variant is not yet assessed.
    /// </summary>
    public string EffectiveGameplayText
    {
        get
        {
            if (Profile is not { } profile || Variant is not { } variant) return "Effective gameplay: no selected Variant.";
            // The first non-null of the original or effective gameplay error is shown; when both
            // are null the Variant fits, reported with its measured duration.
            if (Preview is { Preparation: { } prepared } state && state.Request.ProfileId == profile.Id && state.Request.ProfileRevision == profile.Revision && state.Request.Variant.Id == variant.Id)
                return "Effective gameplay: " + (prepared.OriginalGameplayError ?? prepared.EffectiveGameplayError ?? $"Selected Variant fits the duration rules at Speed {profile.Processing.Speed:G9}× ({(double)prepared.Frames / prepared.SampleRate:G9} s). Profile publication is reported separately.");
            return $"Effective gameplay for '{variant.Label}' at Speed {profile.Processing.Speed:G9}×: " +
                   (!Snapshot!.ProfilePublication.TryGetValue(profile.Id, out var publication)
                       ? "not yet assessed."
                       : publication.Detail ?? $"Profile {publication.Validation}; actual selected-Variant output is measured during Preview.");
        }
    }
    /// <summary>
    /// Empty when no Profile or no completeness entry exists. Missing Independent Slots are shown
    /// by label, falling back to their id when the slot is no longer in the Profile.
    /// </summary>
    public string CompletenessText => Profile is not { } p || !Snapshot!.Completeness.TryGetValue(p.Id, out var c) ? "" :
        $"Missing positions: {(c.MissingPositions.Length == 0 ? "none" : string.Join(", ", c.MissingPositions))}; Page navigation: {(p.Pages.IsEmpty ? "not applicable (no Pages)" : c.MissingPageNavigation ? "unbound" : "bound")}. " +
        "Unbound Independent Slots: " + (c.MissingIndependentSlots.IsEmpty ? "none" : string.Join(", ", c.MissingIndependentSlots.Select(id => p.IndependentSlots.FirstOrDefault(x => x.Slot.Id == id)?.Slot.Label ?? id.ToString()))) + ". Incomplete Profiles remain usable.";
    /// <summary>
    /// Profiles whose load status is NotLoaded or Conflict are left out of the catalog lines. Each
    /// loaded profile is also run through ConfigurationValidation against the current settings,
    /// adding a line only when it reports an error.
    /// </summary>
    public string CatalogText => $"Settings initialization: {Initialization.SettingsStatus}. {Initialization.Error}\n" +
        string.Join("\n", Initialization.Profiles.Where(p => p.Status is not LoadStatus.NotLoaded and not LoadStatus.Conflict).Select(p => $"{p.DocumentName}: {p.Status} — {p.Detail}")) +
        (Snapshot is null ? "" : string.Concat(Snapshot.Profiles.Values.Select(p =>
        {
            var error = ConfigurationValidation.Error(p, Snapshot.Settings);
            return error is null ? "" : $"\n{p.Name} [{p.Id}]: {error}";
        })));
    public string PlaybackText => Snapshot is null ? "" :
        string.Join("\n", Snapshot.Application.Playbacks.Select(p => $"{p.Id}: {p.Stage}")) +
        (Snapshot.Application.LifecycleError is { } error ? "\nLifecycle error: " + error : "");
    /// <summary>
    /// Lists each incompatible assignment with its profile, whether that profile is the active one,
    /// the assignment target and its binding.
    /// </summary>
    public string ReviewText => Review is not { } r ? "No pending review." :
        $"Review {r.Id}: {r.Action} ← {Format(r.Binding)} (previous {Format(r.PreviousGlobal)})\n" +
        (r.Assignments.IsEmpty ? "No incompatible Profile assignments." :
            string.Join("\n", r.Assignments.Select(a => $"{a.ProfileName} [{a.ProfileId}] ({(Snapshot?.Application.ActiveProfile == a.ProfileId ? "active" : "inactive")}) — {AssignmentName(a)}: {Format(a.Binding)}")));

    /// <summary>
    /// Independent Slot labels come from the working snapshot first, then the session's effective
    /// profile, then fixed text when the slot is in neither.
    /// </summary>
    private string AssignmentName(ReviewedAssignment assignment) => assignment.Kind switch
    {
        ReviewedAssignmentKind.Position => "position " + assignment.Position,
        ReviewedAssignmentKind.PageNavigation => "Page navigation",
        ReviewedAssignmentKind.IndependentSlot => "Independent Slot '" + (
            Snapshot?.Profiles.GetValueOrDefault(assignment.ProfileId)?.IndependentSlots.FirstOrDefault(x => x.Slot.Id == assignment.SlotId)?.Slot.Label ??
            session.EffectiveProfile(assignment.ProfileId)?.IndependentSlots.FirstOrDefault(x => x.Slot.Id == assignment.SlotId)?.Slot.Label ??
            "removed from working Profile") + "' [" + assignment.SlotId + "]",
        _ => throw new InvalidOperationException("Unknown binding assignment target.")
    };

    /// <summary>
    /// Absent revisions print as a dash so each durability line keeps the same shape.
    /// </summary>
    private static string Describe(string name, Durability d) => $"{name}: {d.State}; current {d.CurrentRevision}, persisted {d.PersistedRevision}, running {d.RunningRevision?.ToString() ?? "—"}, pending {d.PendingRevision?.ToString() ?? "—"}, failed {d.ErrorRevision?.ToString() ?? "—"}; {d.LastOutcome} {d.Error} {d.CleanupDetail}";
    public static string Format(Binding? b) => BindingPresentation.Format(b);

    /// <summary>
    /// Construction order matters: the recording timer is created before subscribing, and the
    /// reader task starts last, once every field it touches is initialised.
    /// </summary>
    public DesktopViewModel(SessionOpenResult opened, Dispatcher dispatcher)
    {
        // A result without a session is rejected immediately, so every later member can assume one
        // exists.
        session = opened.Session ?? throw new ArgumentException("Initialization did not expose a session.");
        Initialization = opened;
        this.dispatcher = dispatcher;
        InitializeRecording();
        subscription = session.Subscribe();
        publications = ReadPublications();
    }

    /// <summary>
    /// Publications arrive on a background context; each one is applied inside a dispatcher
    /// callback, and the loop waits for that callback before reading the next, so snapshots are
    /// applied one at a time in order.
    /// </summary>
    private async Task ReadPublications()
    {
        try { await foreach (var publication in subscription.ReadAllAsync().ConfigureAwait(false))
        {
            // The complete immutable snapshot is replaced on the owning dispatcher, and
            // change events are raised from that same thread.
            await dispatcher.InvokeAsync(() =>
            {
                // The previous editing location is captured before replacement so the new snapshot
                // can be compared against it.
                var locationProfile = Snapshot?.Application.EditingProfile;
                var locationPage = Snapshot?.Application.EditingPage;
                var locationImport = Snapshot?.Application.EditingImportCandidate;
                var locationImportPage = Snapshot?.Application.EditingImportPage;
                // A publication carrying Initial seeds a fresh projection; any other is applied as
                // a change to the existing one, which assumes a seed has already been received.
                Snapshot = publication.Initial is null ? Snapshot!.Apply(publication) : DesktopProjection.Seed(publication);
                // The local selection is cleared when the editing profile or import candidate
                // changes, and for page-local selections also when the page changes. An
                // Independent Slot selection therefore survives page navigation within its
                // Profile.
                if (locationProfile != Snapshot.Application.EditingProfile ||
                    locationImport != Snapshot.Application.EditingImportCandidate ||
                    (!IndependentSelected && locationImportPage != Snapshot.Application.EditingImportPage) ||
                    (!IndependentSelected && locationPage != Snapshot.Application.EditingPage))
                { slot = null; slotLocation = null; variant = null; }
                // Applied after the reset above, so a diagnostic that forced a page switch still
                // lands on its slot and variant.
                if (pendingDiagnosticSelection is { } pending && Snapshot.Application.EditingImportCandidate == pending.CandidateId &&
                    Snapshot.Application.EditingImportPage == pending.PageId)
                {
                    slot = pending.SlotId; slotLocation = pending.Location; variant = pending.VariantId;
                    pendingDiagnosticSelection = null;
                }
                // Applied only once the new slot is visible in the current Profile; until then the
                // field stays set and is checked again on the next publication.
                if (newlyAddedIndependent is { } added && Profile?.Id == added.ProfileId &&
                    Profile.IndependentSlots.Any(x => x.Slot.Id == added.SlotId))
                {
                    slot = added.SlotId;
                    slotLocation = new IndependentLocation();
                    variant = null;
                    newlyAddedIndependent = null;
                }
                // Fallback selection: first slot of the current Page, otherwise the Profile's
                // first Independent Slot, otherwise nothing.
                if (Slot is null)
                {
                    slot = Page?.Slots.FirstOrDefault()?.Id;
                    slotLocation = slot is null ? null : new PageLocalLocation(Page!.Id);
                    if (slot is null && Profile?.IndependentSlots.FirstOrDefault() is { } independent) { slot = independent.Slot.Id; slotLocation = new IndependentLocation(); }
                }
                // A missing or stale variant falls back to the first Variant of the selected slot.
                if (Variant is null) variant = Slot?.Variants.FirstOrDefault()?.Id;
                // Recording auto-selection and copy-readiness refresh run before NotifyAll so
                // bindings see their updated state. Hydrated completes last, so awaiters observe a
                // populated view model.
                ApplyRecordedVariantSelection();
                RefreshCopyReadiness();
                NotifyAll();
                hydrated.TrySetResult();
            }).Task.ConfigureAwait(false);
        }} catch (Exception ex) { hydrated.TrySetException(ex); throw; }
    }
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    /// <summary>
    /// RefreshRecordingAvailability runs before the broadcast so the availability key reflects the
    /// selection bindings are about to read.
    /// </summary>
    private void NotifyAll() { RefreshRecordingAvailability(); Notify(""); Changed?.Invoke(); }
    /// <summary>
    /// Runs a user command with uniform status handling. "Working..." acts as a sentinel: if the
    /// action set its own Status, that text is kept instead of the generic success message. Any
    /// exception other than OutOfMemoryException becomes a "Rejected / failed" status instead of
    /// propagating.
    /// </summary>
    public async Task Execute(Func<Task> action)
    {
        try { if (closed) throw new InvalidOperationException("Session is closed; reopen to continue."); Status = "Working..."; await action(); if (Status == "Working...") Status = "Accepted / completed. Durability is shown separately."; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Status = "Rejected / failed: " + ex.Message; }
        NotifyAll();
    }
    /// <summary>
    /// Adapts a synchronous command to the async overload so both share the same status and
    /// notification path.
    /// </summary>
    public Task Execute(Action action) => Execute(() => { action(); return Task.CompletedTask; });
    public async Task EnterEditing() => await session.SetInteractionStateAsync(true);
    /// <summary>
    /// Preview context is left before interaction mode is switched off.
    /// </summary>
    internal async Task LeaveInteraction()
    {
        await session.LeavePreviewContextAsync();
        await session.SetInteractionStateAsync(false);
    }
    /// <summary>
    /// Each selection first leaves any preview context and enters editing mode, then changes the
    /// session's editing location; the snapshot that follows resets local selection.
    /// </summary>
    public async Task SelectProfile(Guid id) { await session.LeavePreviewContextAsync(); await EnterEditing(); session.SelectForEditing(id, null); }
    /// <summary>
    /// While repairing an import the page is selected within the candidate; otherwise within the
    /// editing Profile.
    /// </summary>
    public async Task SelectPage(Guid id) { await session.LeavePreviewContextAsync(); await EnterEditing(); if (SelectedImport is { } repair) session.SelectImportCandidate(repair.Id, id); else session.SelectForEditing(Profile!.Id, id); }
    /// <summary>
    /// Needs both a selected slot and a selected Variant. Import candidates use the import preview
    /// path keyed by candidate id.
    /// </summary>
    public IPreviewOperation TogglePreview()
    {
        return SelectedImport is null
            ? session.TogglePreview(SelectedSlotTarget, Variant!.Id, false)
            : session.ToggleImportPreview(SelectedImport.Id, SelectedSlotTarget, Variant!.Id); }
    public Task StopPreview() =>
        session.LeavePreviewContextAsync();
    public void StopPreview(Guid operationId) => session.StopPreview(operationId);
    /// <summary>
    /// Page-local selection is tied to the current Page. The first Variant of the new slot is
    /// selected, or none when it has no Variants.
    /// </summary>
    public void SelectSlot(Guid id) { slotLocation = new PageLocalLocation(Page!.Id); slot = id; variant = Slot?.Variants.FirstOrDefault()?.Id; NotifyAll(); }
    /// <summary>
    /// Rejects ids that are not Independent Slots of the current Profile, so slotLocation never
    /// points at a slot that cannot resolve.
    /// </summary>
    public void SelectIndependentSlot(Guid id) { if (Profile?.IndependentSlots.Any(s => s.Slot.Id == id) != true) throw new InvalidOperationException("Independent Slot is not in this Profile."); slotLocation = new IndependentLocation(); slot = id; variant = Slot?.Variants.FirstOrDefault()?.Id; NotifyAll(); }
    public void SelectVariant(Guid id) { variant = id; NotifyAll(); }
    /// <summary>
    /// The new profile is selected for editing once the session returns its id.
    /// </summary>
    public async Task CreateProfile(string name) { await EnterEditing(); var id = await session.CreateProfileAsync(name); session.SelectForEditing(id); }
    /// <summary>
    /// Import candidates cannot be activated; otherwise this activates the editing Profile by id.
    /// </summary>
    public Task Activate()
    {
        return IsImportRepair
            ? throw new InvalidOperationException("Pending imports cannot activate gameplay.")
            : Activate(Profile!.Id);
    }
    public ApplicationCommandResult? LastApplicationCommand { get; private set; }
    public ShowProfileResult? LastShowProfile { get; private set; }
    public OverlayView? Overlay => Snapshot?.Overlay;
    public string OverlayStatusText =>
        Overlay is not { } overlay ? "Waiting for Application state." :
        $"Active Overlay context: {overlay.ProfileTitle ?? "None"} / {overlay.PageTitle ?? "None"}. " +
        $"{overlay.OverlayEligibility}; host {overlay.HostAvailability}; requested {overlay.VisibilityRequested}; visible {overlay.VisibleConfirmed}. " +
        $"Appearance: {overlay.AppearanceAcceptanceStatus?.Status.ToString() ?? "unavailable"}. " +
        $"Local preferences: {overlay.LocalIntentDurabilityStatus.State}. " +
        $"Gameplay: {overlay.Gameplay.Operations.Count(p => p.Active)} active, " +
        $"{overlay.Gameplay.Operations.Count(p => p.Pending)} pending, " +
        $"{overlay.Gameplay.Operations.Count(p => p.UncertainTerminal)} uncertain. " +
        string.Join("; ", overlay.Diagnostics);
    /// <summary>
    /// Appearance requests need an open session and a selected Profile.
    /// </summary>
    public bool CanRequestAppearance => !closed && Profile is not null;
    internal bool ActualInteractionState => session.View.InteractionState;
    internal TriggerResult RouteInteractionToggle(NormalizedInput input) => session.HandleInteractionInput(input);
    /// <summary>
    /// Records the last command result and shows its disposition and diagnostic code as the status.
    /// </summary>
    private void PresentApplicationCommand(ApplicationCommandResult result)
    {
        LastApplicationCommand = result;
        Status = result.Disposition + ": " + result.DiagnosticCode;
        NotifyAll();
    }
    /// <summary>
    /// Requires a Profile that CanActivateSelected allows (not an import, not an
    /// IsProfile6Portability profile). The overlay context generation is read just before the call
    /// and passed with it.
    /// </summary>
    public async Task ShowSelectedProfile()
    {
        if (!CanActivateSelected || Profile is not { } current)
            throw new InvalidOperationException("Select an ordinary Profile to Show/Activate.");
        var result = await session.ShowProfileAsync(current.Id, session.GetOverlaySnapshot().ContextGeneration);
        LastShowProfile = result;
        // The overlay result is presented when present, else the activation result; Status is then
        // overwritten with a line combining both.
        PresentApplicationCommand(result.Visibility ?? result.Activation);
        Status = "Activation: " + result.Activation.Disposition + ". Overlay: " +
            (result.Visibility is { } visibility ? visibility.Disposition + " — " + visibility.DiagnosticCode : "not requested") + ".";
    }
    /// <summary>
    /// Without a selected Profile this only sets a status message and returns, so Execute keeps
    /// that text.
    /// </summary>
    public async Task EditSelectedProfileAppearance()
    {
        if (Profile?.Id is not { } id)
        {
            Status = "Select the active Profile before requesting Edit Appearance.";
            return;
        }
        var snapshot = session.GetOverlaySnapshot();
        PresentApplicationCommand(await session.OpenAppearanceFromDesktopAsync(id, snapshot.ContextGeneration));
    }
    /// <summary>
    /// A non-accepted disposition is thrown after being presented, so Execute replaces the status
    /// with a rejected message carrying the diagnostic code.
    /// </summary>
    public async Task Activate(Guid id) { var result = await session.ActivateProfileAsync(id, session.GetOverlaySnapshot().ContextGeneration); PresentApplicationCommand(result); if (result.Disposition != ApplicationCommandDisposition.Accepted) throw new InvalidOperationException(result.DiagnosticCode); }
    /// <summary>
    /// Opens a deletion review for the editing Profile; nothing is deleted until
    /// ConfirmDeleteProfile is called with true.
    /// </summary>
    public void ReviewDeleteProfile() { var p = Profile!; Deletion = new(p.Id, p.Name); NotifyAll(); }
    /// <summary>
    /// The review is cleared before the delete is awaited, so the prompt closes whether or not
    /// deletion succeeds, and a "no" answer only clears it.
    /// </summary>
    public async Task ConfirmDeleteProfile(bool yes) { var d = Deletion; Deletion = null; NotifyAll(); if (yes && d is not null) await session.DeleteProfileAsync(d.Id); }
    /// <summary>
    /// Import repairs append a page with a fresh id directly to the candidate document; ordinary
    /// profiles ask the session, which assigns the id.
    /// </summary>
    public void AddPage()
    {
        if (IsImportRepair) Repair(p => p with { Pages = p.Pages.Add(new(Guid.NewGuid(), "New Page", ImmutableArray<SlotDocument>.Empty)) });
        else session.AddPage(Profile!.Id, "New Page");
    }
    /// <summary>
    /// The page id is captured now because the repair function runs later against whatever
    /// candidate document the session holds.
    /// </summary>
    public void DeletePage()
    {
        var id = Page!.Id;
        if (IsImportRepair) Repair(p => p with { Pages = p.Pages.RemoveAt(ArraySearch.FindIndex(p.Pages, x => x.Id == id)) });
        else session.DeletePage(Profile!.Id, id);
    }
    /// <summary>
    /// In repair mode RepairMove leaves the pages unchanged for an out-of-range destination or a
    /// move onto the same index.
    /// </summary>
    public void MovePage(int destination)
    {
        var id = Page!.Id;
        if (IsImportRepair) Repair(p => p with { Pages = RepairMove(p.Pages, ArraySearch.FindIndex(p.Pages, x => x.Id == id), destination) });
        else session.MovePage(Profile!.Id, id, destination);
    }
    public void NavigatePage() => session.NavigatePage(Page!.Id);
    /// <summary>
    /// Repair-mode slots start with the Sequential selection mode, default gain 1 and no Variants.
    /// </summary>
    public void AddSlot()
    {
        var page = Page!.Id;
        if (IsImportRepair) Repair(p => RepairPage(p, page, x => x with { Slots = x.Slots.Add(new(Guid.NewGuid(), "New Slot", SelectionMode.Sequential, new(1), ImmutableArray<VariantDocument>.Empty)) }));
        else session.AddSlot(Profile!.Id, page, "New Slot");
    }
    /// <summary>
    /// The new slot's id is recorded before the edit is issued, so the publication carrying it can
    /// select it automatically.
    /// </summary>
    public void AddIndependentSlot()
    {
        var profileId = Profile!.Id;
        if (IsImportRepair)
        {
            var independentId = Guid.NewGuid();
            newlyAddedIndependent = (profileId, independentId);
            Repair(p => p with { IndependentSlots = p.IndependentSlots.Add(new(new(independentId, "New Independent Slot", SelectionMode.Sequential, new(1), ImmutableArray<VariantDocument>.Empty), null)) });
        }
        else
        {
            newlyAddedIndependent = (profileId, session.AddIndependentSlot(profileId, "New Independent Slot"));
        }
    }
    /// <summary>
    /// In repair mode the slot is removed from the Independent Slots or from its Page depending on
    /// the target's location.
    /// </summary>
    public void DeleteSlot()
    {
        var target = SelectedSlotTarget;
        if (!IsImportRepair) session.DeleteSlot(target);
        else Repair(p =>
        {
            if (target.Location is not PageLocalLocation page)
                return p with { IndependentSlots = p.IndependentSlots.RemoveAt(ArraySearch.FindIndex(p.IndependentSlots, s => s.Slot.Id == target.SlotId)) };
            return RepairPage(p, page.PageId, x => x with { Slots = x.Slots.RemoveAt(ArraySearch.FindIndex(x.Slots, s => s.Id == target.SlotId)) });
        });
    }
    /// <summary>
    /// Moves the dragged source slot, not the current selection, to the destination index within
    /// its own collection.
    /// </summary>
    public void DropSlot(EditorTarget source, int destination)
    {
        var target = source.RequireSlot();
        if (!IsImportRepair) session.MoveSlot(target, destination);
        else Repair(p =>
        {
            if (target.Location is not PageLocalLocation page)
                return p with { IndependentSlots = RepairMove(p.IndependentSlots, ArraySearch.FindIndex(p.IndependentSlots, s => s.Slot.Id == target.SlotId), destination) };
            return RepairPage(p, page.PageId, x => x with { Slots = RepairMove(x.Slots, ArraySearch.FindIndex(x.Slots, s => s.Id == target.SlotId), destination) });
        });
    }
    /// <summary>
    /// Import candidates receive the file through ReplaceImportAssetAsync with a fresh Variant id
    /// and true as the last argument; ordinary profiles add a labelled Variant from the path.
    /// </summary>
    public async Task AddVariant(string path)
    {
        if (SelectedImport is { } repair) await session.ReplaceImportAssetAsync(repair.Id, SelectedSlotTarget, Guid.NewGuid(), path, true);
        else await session.AddVariantAsync(SelectedSlotTarget, "New Variant", path);
    }
    public void DeleteVariant()
    {
        var target = SelectedSlotTarget;
        var id = Variant!.Id;
        if (IsImportRepair) Repair(p => RepairSlot(p, target, s => s with { Variants = s.Variants.RemoveAt(ArraySearch.FindIndex(s.Variants, v => v.Id == id)) }));
        else session.DeleteVariant(target, id);
    }
    public void MoveVariant(int destination)
    {
        var target = SelectedSlotTarget;
        var id = Variant!.Id;
        if (IsImportRepair) Repair(p => RepairSlot(p, target, s => s with { Variants = RepairMove(s.Variants, ArraySearch.FindIndex(s.Variants, v => v.Id == id), destination) }));
        else session.MoveVariant(target, id, destination);
    }
    /// <summary>
    /// For ordinary profiles a Fail health result is turned into an exception so Execute reports
    /// the replacement as rejected.
    /// </summary>
    public async Task ReplaceAsset(string path)
    {
        if (SelectedImport is { } repair) { await session.ReplaceImportAssetAsync(repair.Id, SelectedSlotTarget, Variant!.Id, path, false); return; }
        var health = await session.ReplaceAsset(SelectedSlotTarget, Variant!.Id, path);
        if (health.Status == HealthStatus.Fail) throw new InvalidOperationException(health.Detail ?? "Audio replacement failed.");
    }
    /// <summary>
    /// Import candidates are rechecked as a whole; ordinary profiles recheck only the selected
    /// Variant.
    /// </summary>
    public async Task Recheck()
    {
        if (SelectedImport is { } repair) await session.RecheckImportCandidateAsync(repair.Id);
        else await session.Recheck(Profile!.Id, Variant!.Id);
    }
    public void Policy(PlaybackPolicy value)
    {
        if (IsImportRepair) Repair(p => p with { Policy = value }); else session.SetPlaybackPolicy(Profile!.Id, value);
    }
    public void Mode(SelectionMode value) { var target = SelectedSlotTarget; if (IsImportRepair) Repair(p => RepairSlot(p, target, s => s with { Mode = value })); else session.SetSelectionMode(target, value); }
    public void Voice(VoiceInputMode value) => session.SetVoiceMode(value);
    public void Monitoring(bool enabled) => session.SetMonitoringEnabled(enabled);
    public void LocalOutput(LocalOutputPreference value) => session.SetLocalOutput(value);
    public void TransmissionEndpoints(ImmutableArray<EndpointIdentity> value) => session.SetTransmissionEndpoints(value);
    public void RecordingInput(EndpointIdentity value) => session.SetRecordingInput(value);
    /// <summary>
    /// A null binding removes the position's entry from the candidate's map; any other value sets
    /// or replaces it.
    /// </summary>
    public void PositionBinding(int position, Binding? value)
    {
        if (IsImportRepair)
            Repair(p => p with { PositionBindings = value is null ? p.PositionBindings.Remove(position) : p.PositionBindings.SetItem(position, value) });
        else session.SetPositionBinding(Profile!.Id, position, value);
    }
    public void PageBinding(Binding? value)
    {
        if (IsImportRepair) Repair(p => p with { NextPageBinding = value });
        else session.SetPageBinding(Profile!.Id, value);
    }
    /// <summary>
    /// Only valid with an Independent Slot selected; in repair mode the matching entry is replaced
    /// with a copy holding the new DirectBinding.
    /// </summary>
    public void IndependentBinding(Binding? value)
    {
        if (!IndependentSelected) throw new InvalidOperationException("Select an Independent Slot first.");
        if (IsImportRepair)
        {
            var id = Slot!.Id;
            Repair(p =>
            {
                var repaired = p with { IndependentSlots = p.IndependentSlots.SetItem(
                    ArraySearch.FindIndex(p.IndependentSlots, s => s.Slot.Id == id),
                    p.IndependentSlots.First(s => s.Slot.Id == id) with { DirectBinding = value }) };
                return repaired;
            });
        }
        else session.SetIndependentBinding(Profile!.Id, Slot!.Id, value);
    }
    /// <summary>
    /// Stores the session's review of assigning this binding to a global action, for ReviewText and
    /// Confirm to use.
    /// </summary>
    public void ReviewGlobal(GlobalAction action, Binding value) { Review = session.ReviewGlobalBinding(action, value); NotifyAll(); }
    /// <summary>
    /// When confirmation comes back RefreshRequired, the same action and binding are reviewed again
    /// and kept open so the user must confirm the new assignment list; any other result closes the
    /// review.
    /// </summary>
    public BindingConfirmation Confirm(bool yes)
    {
        var reviewed = Review ?? throw new InvalidOperationException("No pending review.");
        var result = session.ConfirmGlobalBinding(reviewed.Id, yes);
        Review = result == BindingConfirmation.RefreshRequired ? session.ReviewGlobalBinding(reviewed.Action, reviewed.Binding) : null;
        Status = result == BindingConfirmation.RefreshRequired ? "Assignments changed; review refreshed. Explicit confirmation is required again." : result.ToString();
        NotifyAll();
        return result;
    }
    public void ClearGlobal(GlobalAction action) => session.ClearGlobalBinding(action);
    public void Retry(Guid? profile) => session.RetrySave(profile);
    internal event Action<TriggerResult>? GameplayTriggered;
    /// <summary>
    /// Applies only when RequiresPushToTalk is set: gameplay is refused unless voice mode is
    /// PushToTalk and a PushToTalk binding exists, and the refusal reason goes to Status.
    /// </summary>
    private bool PttModeAvailable()
    {
        if (RequiresPushToTalk && (session.Settings.Voice != VoiceInputMode.PushToTalk || !session.Settings.Bindings.ContainsKey(GlobalAction.PushToTalk)))
        {
            Status = "Gameplay unavailable: this attended native composition requires PushToTalk mode and its configured binding.";
            return false;
        }
        return true;
    }
    /// <summary>
    /// Subscriber exceptions are swallowed so a faulty listener cannot change the trigger result
    /// returned to the caller.
    /// </summary>
    private TriggerResult ObserveTrigger(TriggerResult result)
    {
        try { GameplayTriggered?.Invoke(result); } catch { }
        return result;
    }
    /// <summary>
    /// A refused PTT check returns InteractionDisabled without touching the session; otherwise the
    /// position is triggered and its disposition shown.
    /// </summary>
    public TriggerResult Run(int position)
    {
        if (!PttModeAvailable()) return new(TriggerDisposition.InteractionDisabled, null);
        var result = session.TriggerPosition(position);
        Status = "Slot Run: " + result.Disposition;
        return ObserveTrigger(result);
    }
    public TriggerResult Route(NormalizedInput input)
    {
        if (!PttModeAvailable()) return new(TriggerDisposition.InteractionDisabled, null);
        return ObserveTrigger(session.HandleInput(input));
    }
    public Task Stop() => session.StopPlaybackAsync();
    /// <summary>
    /// Routes a text edit by field name. Numbers parse with the invariant culture, so "1.5" means
    /// one and a half whatever the user's locale. "Master" needs no target; edits whose target is
    /// the selected import candidate go to RepairText; unknown names throw.
    /// </summary>
    public void EditText(string field, EditorTarget? target, string text)
    {
        float Number(string value) => float.Parse(value, CultureInfo.InvariantCulture);
        // Blank text becomes null, which for VariantGain passes null instead of a number to the
        // session.
        float? Optional(string value) => string.IsNullOrWhiteSpace(value) ? null : Number(value);
        if (field == "Master") { session.SetMasterGain(Number(text)); return; }
        var resolved = target ?? throw new InvalidOperationException("No editor target.");
        if (SelectedImport is { } import && resolved.Profile == import.Profile.Id) { RepairText(field, resolved, text); return; }
        if (field == "ProfileName") session.RenameProfile(resolved.Profile, text);
        else if (field == "PageName") session.RenamePage(resolved.Profile, resolved.Page!.Value, text);
        else if (field == "SlotLabel") session.RenameSlot(resolved.RequireSlot(), text);
        else if (field == "VariantLabel") session.RenameVariant(resolved.RequireSlot(), resolved.Variant!.Value, text);
        else if (field is "ProfilePitch" or "ProfileSpeed") session.SetProfileProcessing(resolved.Profile, field == "ProfilePitch" ? ProfileProcessingField.PitchSemitones : ProfileProcessingField.Speed, Number(text));
        else if (field == "SlotGain") session.SetSlotGain(resolved.RequireSlot(), Number(text));
        else if (field == "VariantGain") session.SetVariantGain(resolved.RequireSlot(), resolved.Variant!.Value, Optional(text));
        else throw new ArgumentException("Unknown editor field: " + field);
    }
    /// <summary>
    /// Shutdown order: mark closed and stop the timer, cancel and join portability work, join
    /// import repairs and copy checks, shut the session down, join recording presentation, then
    /// drain and dispose the subscription.
    /// </summary>
    public async Task<ShutdownResult> CloseAsync()
    {
        // Once a shutdown result exists, later calls return it without repeating the sequence.
        if (Shutdown is not null) return Shutdown;
        closed = true; recordingTimer?.Stop(); CancelPortability();
        // Portability failures are ignored here because the remaining shutdown steps still have to
        // run.
        try { await PortabilityTask; } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        await JoinImportRepairs(); await CloseCopyReadinessAsync();
        Shutdown = await session.ShutdownAsync();
        await JoinRecordingPresentationAsync();
        // The reader task is awaited before disposal; an exception raised by the publication
        // stream surfaces from this await.
        await publications; subscription.Dispose();
        Status = Shutdown.Saved ? "Shutdown joined; valid documents saved. Memory-only invalid edits were discarded." : "Shutdown joined with failures; this is not a clean save. " + string.Join("; ", Shutdown.OperationErrors);
        NotifyAll(); return Shutdown;
    }


    public ProfileExportResult? LastExport { get; private set; }
    public ImportCandidateWrite? LastImport { get; private set; }
    public Task PortabilityTask { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Resolves the session's editing import candidate id against the snapshot's candidate list;
    /// null when none is being edited.
    /// </summary>
    public ImportCandidate? SelectedImport => Snapshot?.Application.EditingImportCandidate is { } id ? Snapshot.Application.ImportCandidates.FirstOrDefault(c => c.Id == id) : null;
    public bool IsImportRepair => SelectedImport is not null;
    public ImmutableArray<ImportCandidate> PendingImports => Snapshot?.Application.ImportCandidates ?? ImmutableArray<ImportCandidate>.Empty;
    public ImmutableArray<ImportDiagnostic> ImportIssues => SelectedImport?.Diagnostics ?? ImmutableArray<ImportDiagnostic>.Empty;
    public bool CanImport => !closed && !portabilityBusy;
    /// <summary>
    /// Export also requires CanDuplicateProfile, so it waits for a completed, ready copy assessment
    /// of the exact current source document.
    /// </summary>
    public bool CanExport => !IsImportRepair && !portabilityBusy && CanDuplicateProfile;
    public bool CanCancelPortability => portabilityBusy;
    public bool IsProfile6Portability => Profile is { } current && Snapshot!.Application.PortabilityProfiles6.ContainsKey(current.Id);
    public bool CanActivateSelected => Profile is not null && !IsImportRepair && !IsProfile6Portability;
    /// <summary>
    /// False for IsProfile6Portability profiles and for candidates that are Ready with no blocking
    /// issues; true for every other selection, including ordinary profiles.
    /// </summary>
    public bool CanRepairSelected => !IsProfile6Portability && SelectedImport is not { Phase: ImportCandidatePhase.Ready, HasBlockingIssues: false };
    public Guid? ImportAbandonReview { get; private set; }
    public string ImportAbandonText => ImportAbandonReview is { } id ? "Abandon pending import " + id + " and retire its owned candidate data? The external .cvo and registered Profiles are preserved." : "";
    /// <summary>
    /// While a portability operation runs this shows its latest progress text; otherwise it
    /// describes the mode of the current selection.
    /// </summary>
    public string PortabilityStatus =>
        !portabilityBusy
            ? (IsProfile6Portability
                ? "Profile6 is durably registered and selected for read-only inspection, Export and Duplicate. Ordinary editing and gameplay remain unavailable in this compatibility slice."
                : SelectedImport is not { } repair
                    ? "Import selects the result for editing. Export includes Profile configuration and owned audio."
                    : $"Pending import revision {repair.Revision}. Corrections persist automatically; valid completion registers and selects this Profile. Gameplay is unavailable until promotion.")
            : portabilityProgress;
    public string ImportCatalogText => Snapshot is not { } s ? "" : string.Join("\n", s.Application.ImportDiagnostics.Select(d => $"{d.Severity}: {d.Detail} [{d.Code}]"));
    /// <summary>
    /// Builds a breadcrumb for a candidate diagnostic, such as "Error: My Profile → Page 1 → Slot A
    /// → Take 2: detail [Code]". Names fall back to ids when an item is no longer in the candidate.
    /// </summary>
    public string ImportDiagnosticText(ImportDiagnostic diagnostic)
    {
        if (SelectedImport?.Profile is not { } profile) return diagnostic.Detail;
        var items = new List<string> { string.IsNullOrWhiteSpace(profile.Name) ? "Unnamed Profile" : profile.Name };
        if (diagnostic.Location is PageLocalLocation page) items.Add(profile.Pages.FirstOrDefault(p => p.Id == page.PageId)?.Name ?? $"Page {page.PageId}");
        else if (diagnostic.Location is IndependentLocation) items.Add("Independent Slot");
        // Slots are searched across pages and Independent Slots alike, so a slot id resolves
        // regardless of its location.
        var slot = diagnostic.SlotId is { } slotId ? SlotOwnership.EnumerateSlots(profile).Select(s => s.Slot).FirstOrDefault(s => s.Id == slotId) : null;
        if (diagnostic.SlotId is not null) items.Add(slot?.Label ?? $"Slot {diagnostic.SlotId}");
        if (diagnostic.VariantId is { } variantId) items.Add(slot?.Variants.FirstOrDefault(v => v.Id == variantId)?.Label ?? $"Variant {variantId}");
        // The asset is shown as its audio file name, with the id formatted as 32 hex digits
        // without hyphens.
        if (diagnostic.AssetId is { } id) items.Add($"audio/{id:N}.wav");
        var text = $"{diagnostic.Severity}: {string.Join(" → ", items)}: {diagnostic.Detail}";
        return text + (diagnostic.Binding is null ? "" : $" [{Format(diagnostic.Binding)}; {diagnostic.Assignment} ↔ {diagnostic.ConflictingAssignment ?? "invalid binding"}]") + $" [{diagnostic.Code}]";
    }
    public sealed record ImportDiagnosticRow(ImportDiagnostic Diagnostic, string Text);
    public IEnumerable<ImportDiagnosticRow> ImportDiagnosticRows =>
        ImportIssues.Select(d => new ImportDiagnosticRow(d, ImportDiagnosticText(d)));
    /// <summary>
    /// Local selection is cleared at once; the following snapshot chooses the default slot for the
    /// candidate.
    /// </summary>
    public void SelectImport(Guid id) { session.SelectImportCandidate(id); variant = slot = null; slotLocation = null; }
    /// <summary>
    /// Moves the editor to the item a diagnostic refers to. For a slot on another page the
    /// selection is stored as pending, because the page switch arrives in a later snapshot that
    /// would reset the slot. For the current page the slot and variant are set directly.
    /// </summary>
    public void NavigateImportDiagnostic(ImportDiagnostic diagnostic)
    {
        var candidate = SelectedImport;
        if (candidate is null) return;
        pendingDiagnosticSelection = diagnostic.Location is PageLocalLocation target && diagnostic.SlotId is { } pendingSlot && target.PageId != Snapshot!.Application.EditingImportPage
            ? (candidate.Id, target.PageId, pendingSlot, target, diagnostic.VariantId) : null;
        if (diagnostic.Location is PageLocalLocation page) session.SelectImportCandidate(candidate.Id, page.PageId);
        if (diagnostic.SlotId is { } slotId) { slot = slotId; slotLocation = diagnostic.Location; }
        if (diagnostic.VariantId is { } variantId) variant = variantId;
        NotifyAll();
    }
    /// <summary>
    /// Refused while another portability operation runs. The cancellation token is read inside the
    /// action, where RunPortability has already created it.
    /// </summary>
    public async Task ImportProfile(string path)
    {
        if (!CanImport) throw new InvalidOperationException("Wait for the current portability operation.");
        await RunPortability(async progress =>
        {
            LastImport = await session.ImportProfileAsync(path, progress, portabilityCancellation!.Token);
            // A default diagnostics array is treated as empty, so the message is built from the
            // available detail.
            if (!LastImport.Success) throw new InvalidOperationException(LastImport.Detail ?? string.Join("\n", LastImport.Diagnostics.IsDefault ? Array.Empty<string>() : LastImport.Diagnostics.Select(d => d.Detail)));
            // A cancelled run can still yield a staged candidate, which is reported separately
            // from a registered import or one retained for manual repair.
            Status = LastImport.Candidate.Diagnostics.Any(d => d.Code == ImportIssue.Cancelled)
                ? "Package operation cancelled; the staged candidate is retained for repair or abandonment."
                : LastImport.Candidate.Phase == ImportCandidatePhase.Registered
                    ? "Import durably registered and selected for editing."
                    : "Import retained durably for manual repair. Select a diagnostic to locate its item.";
        });
    }
    /// <summary>
    /// Refused unless CanExport holds, with the copy-readiness text as the reason. The source
    /// Profile is captured before the operation so the result is reported against it.
    /// </summary>
    public async Task ExportProfile(string path, bool overwrite = false)
    {
        if (!CanExport) throw new InvalidOperationException(CopyReadinessText);
        var source = Profile!;
        await RunPortability(async progress =>
        {
            LastExport = await session.ExportProfileAsync(source.Id, path, overwrite, copyEditorIssues, progress, portabilityCancellation!.Token);
            if (!LastExport.Success) throw new InvalidOperationException(FormatCopyDiagnostics(source, LastExport.Readiness.Diagnostics) + " " + LastExport.Write.Detail);
            Status = $"Exported complete revision {LastExport.Readiness.SourceRevision} to '{LastExport.Write.Path}'.";
        });
    }
    /// <summary>
    /// Marks portability busy, creates the cancellation source and runs the action with a progress
    /// reporter. The finally block clears busy state whether the action succeeds, fails or is
    /// cancelled, and forces a copy-readiness refresh because the package work may have changed
    /// what can be copied.
    /// </summary>
    private async Task RunPortability(Func<IProgress<ProfilePortabilityProgress>, Task> action)
    {
        portabilityBusy = true; portabilityCancellation = new(); portabilityProgress = "Preparing Profile package…"; NotifyAll();
        try
        {
            // Progress reports are posted to the context captured when the Progress object is
            // created, so the handler runs on the dispatcher. Reports arriving after the operation
            // ended are ignored through the busy flag.
            var progress = new Progress<ProfilePortabilityProgress>(p =>
            {
                if (!portabilityBusy) return;
                // With byte totals a report reads like "Writing (1024/4096 bytes)"; without them
                // only the stage is shown.
                portabilityProgress = p.Stage + (p.TotalBytes is { } total ? $" ({p.CompletedBytes}/{total} bytes)" : "");
                NotifyAll();
            });
            // Stored so CloseAsync can await the running operation after cancelling it.
            PortabilityTask = action(progress);
            await PortabilityTask;
        }
        finally
        {
            portabilityBusy = false; portabilityCancellation.Dispose(); portabilityCancellation = null;
            RefreshCopyReadiness(force: true);
            NotifyAll();
        }
    }
    public void CancelPortability() => portabilityCancellation?.Cancel();
    public async Task RecheckImport() { if (SelectedImport is { } candidate) await session.RecheckImportCandidateAsync(candidate.Id); }
    /// <summary>
    /// Abandons without a review step; an outcome other than Committed is raised as an IOException
    /// so Execute reports the candidate as retained.
    /// </summary>
    public async Task AbandonImport()
    {
        if (SelectedImport is not { } repair) return;
        var result = await session.AbandonImportCandidateAsync(repair.Id);
        if (result.Outcome != CommitOutcome.Committed) throw new IOException(result.Detail ?? "The pending import could not be abandoned.");
        Status = "Pending import abandoned; owned data retirement result: " + result.Detail;
    }
    public void ReviewAbandonImport() { ImportAbandonReview = SelectedImport?.Id; NotifyAll(); }
    /// <summary>
    /// The review is cleared before acting, so declining or a missing id simply closes the prompt.
    /// </summary>
    public async Task ConfirmAbandonImport(bool yes)
    {
        var review = ImportAbandonReview; ImportAbandonReview = null; NotifyAll();
        if (!yes || review is null) return;
        var result = await session.AbandonImportCandidateAsync(review.Value);
        if (result.Outcome != CommitOutcome.Committed) throw new IOException(result.Detail ?? "The pending import was retained.");
        Status = "Pending import abandoned. " + result.Detail;
    }
    /// <summary>
    /// Sends a document-rewriting function to the session for the selected candidate without
    /// awaiting it. The task is tracked for shutdown, and ObserveRepair reports failures later on
    /// the dispatcher.
    /// </summary>
    private void Repair(Func<ProfileDocument, ProfileDocument> edit)
    {
        var id = (SelectedImport ?? throw new InvalidOperationException("No pending import selected.")).Id;
        var task = session.EditImportCandidateAsync(id, edit);
        candidateEdits.RemoveAll(t => t.IsCompleted); candidateEdits.Add(task); _ = ObserveRepair(task);
    }
    /// <summary>
    /// Failures are shown as a status on the dispatcher, because the issuing command has already
    /// returned by then.
    /// </summary>
    private async Task ObserveRepair(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (Exception ex) { await dispatcher.InvokeAsync(() => { Status = "Import repair failed: " + ex.Message; NotifyAll(); }).Task; }
    }
    /// <summary>
    /// Edit failures are ignored here since ObserveRepair reports them; afterwards the session's
    /// own work for the selected candidate is awaited.
    /// </summary>
    public async Task JoinImportRepairs()
    {
        try { await Task.WhenAll(candidateEdits); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        if (SelectedImport is { } candidate) await session.ImportWork(candidate.Id);
    }
    /// <summary>
    /// Finds the slot through SlotOwnership, applies the edit, and writes the result back by the
    /// original slot's index in its Page or by id among Independent Slots.
    /// </summary>
    private static ProfileDocument RepairSlot(ProfileDocument profile, SlotTarget target, Func<SlotDocument, SlotDocument> edit)
    {
        var original = SlotOwnership.ResolveSlot(profile, target);
        var changed = edit(original);
        if (target.Location is PageLocalLocation page)
        {
            var pageIndex = ArraySearch.FindIndex(profile.Pages, p => p.Id == page.PageId);
            var pageDocument = profile.Pages[pageIndex];
            return profile with
            {
                Pages = profile.Pages.SetItem(pageIndex, pageDocument with
                {
                    Slots = pageDocument.Slots.SetItem(pageDocument.Slots.IndexOf(original), changed)
                })
            };
        }
        var independentIndex = ArraySearch.FindIndex(profile.IndependentSlots, s => s.Slot.Id == target.SlotId);
        return profile with { IndependentSlots = profile.IndependentSlots.SetItem(independentIndex, profile.IndependentSlots[independentIndex] with { Slot = changed }) };
    }
    /// <summary>
    /// Replaces one page, found by id, with the edited copy.
    /// </summary>
    private static ProfileDocument RepairPage(ProfileDocument profile, Guid id, Func<PageDocument, PageDocument> edit)
    {
        var index = ArraySearch.FindIndex(profile.Pages, p => p.Id == id);
        return profile with { Pages = profile.Pages.SetItem(index, edit(profile.Pages[index])) };
    }
    /// <summary>
    /// Moves one element, returning the array unchanged for a negative index, a destination past
    /// the end or a no-op move. For example [A, B, C] from 0 to 2 removes A to give [B, C], then
    /// inserts at 2 to give [B, C, A].
    /// </summary>
    private static ImmutableArray<T> RepairMove<T>(ImmutableArray<T> array, int from, int to)
    {
        if (from < 0 || to < 0 || to >= array.Length || from == to) return array;
        var item = array[from]; return array.RemoveAt(from).Insert(to, item);
    }
    /// <summary>
    /// Import candidates reject non-finite numbers, so text such as "NaN", or a value too large for
    /// float that parses as infinity, raises an error instead of being stored.
    /// </summary>
    private void RepairText(string field, EditorTarget target, string text)
    {
        float Number(string value)
        {
            float parsed = float.Parse(value, CultureInfo.InvariantCulture);
            if (!float.IsFinite(parsed))
                throw new ArgumentException("Enter a finite representable number; this text cannot be retained in the candidate format.");
            return parsed;
        }
        // Number runs inside the edit function, so bad numeric text fails when the session applies
        // the edit, and the failure reaches the user through ObserveRepair rather than Execute.
        Repair(profile => field switch
        {
            "ProfileName" => profile with { Name = text },
            "ProfilePitch" => profile with { Processing = profile.Processing with { PitchSemitones = Number(text) } },
            "ProfileSpeed" => profile with { Processing = profile.Processing with { Speed = Number(text) } },
            "PageName" => RepairPage(profile, target.Page!.Value, p => p with { Name = text }),
            "SlotLabel" => RepairSlot(profile, target.RequireSlot(), s => s with { Label = text }),
            "SlotGain" => RepairSlot(profile, target.RequireSlot(), s => s with { Defaults = new(Number(text)) }),
            "VariantLabel" => RepairSlot(profile, target.RequireSlot(), s =>
            {
                var index = ArraySearch.FindIndex(s.Variants, v => v.Id == target.Variant);
                return s with { Variants = s.Variants.SetItem(index, s.Variants.First(v => v.Id == target.Variant) with { Label = text }) };
            }),
            "VariantGain" => RepairSlot(profile, target.RequireSlot(), s =>
            {
                var index = ArraySearch.FindIndex(s.Variants, v => v.Id == target.Variant);
                var variant = s.Variants.First(v => v.Id == target.Variant) with { Settings = new(string.IsNullOrWhiteSpace(text) ? null : Number(text)) };
                return s with { Variants = s.Variants.SetItem(index, variant) };
            }),
            _ => throw new ArgumentException("Unsupported import editor field: " + field)
        });
    }
    public ProfileDuplicateResult? LastDuplicate { get; private set; }
    public Task CopyAssessmentTask { get; private set; } = Task.CompletedTask;
    public bool CanRecheckCopy => !closed && !duplicating && !IsImportRepair && Profile is not null;
    /// <summary>
    /// The reference-equality check ties a ready assessment to the exact source document currently
    /// inspected; any edit that yields a new source document disables Duplicate until a fresh
    /// assessment completes.
    /// </summary>
    public bool CanDuplicateProfile =>
        !closed && !duplicating && !IsImportRepair && Profile is { } source &&
        session.InspectProfileCopy(source.Id, copyEditorIssues) is { CanAssess: true } local &&
        copyAssessment?.Ready == true && ReferenceEquals(copyAssessment.Source, local.Source);
    /// <summary>
    /// Checks run in priority order: a running duplicate, an import repair, no Profile, local
    /// inspection failures, a pending or stale assessment, then the assessment result.
    /// </summary>
    public string CopyReadinessText
    {
        get
        {
            if (duplicating) return copyProgress ?? "Preparing an independent Profile copy…";
            if (IsImportRepair) return "Complete pending import repairs before Duplicate or Export.";
            if (Profile is not { } profile) return "Select a Profile to duplicate.";
            var local = session.InspectProfileCopy(profile.Id, copyEditorIssues);
            if (!local.CanAssess) return FormatCopyDiagnostics(profile, local.Diagnostics);
            if (copyAssessment is null || !ReferenceEquals(copyAssessment.Source, local.Source)) return "Checking the selected Profile and its required audio…";
            return copyAssessment.Ready
                ? $"Ready to copy revision {copyAssessment.SourceRevision}. Required audio will be checked again when copied."
                : FormatCopyDiagnostics(profile, copyAssessment.Diagnostics);
        }
    }
    /// <summary>
    /// Formats each copy issue as a breadcrumb of profile, location, slot, variant and asset path,
    /// one issue per line.
    /// </summary>
    public static string FormatCopyDiagnostics(ProfileDocument profile, IEnumerable<ProfileCopyDiagnostic> issues) =>
        string.Join("\n", issues.Select(issue =>
        {
            var items = new List<string> { profile.Name };
            if (issue.Location is PageLocalLocation page) items.Add(profile.Pages.FirstOrDefault(p => p.Id == page.PageId)?.Name ?? $"Page {page.PageId}");
            else if (issue.Location is IndependentLocation) items.Add("Independent Slot");
            var slot = issue.SlotId is { } slotId ? SlotOwnership.EnumerateSlots(profile).Select(s => s.Slot).FirstOrDefault(s => s.Id == slotId) : null;
            if (issue.SlotId is not null) items.Add(slot?.Label ?? $"Slot {issue.SlotId}");
            if (issue.VariantId is { } variantId) items.Add(slot?.Variants.FirstOrDefault(v => v.Id == variantId)?.Label ?? $"Variant {variantId}");
            if (issue.Asset is { } asset) items.Add(asset.Path);
            return string.Join(" → ", items) + $": {issue.Detail} [{issue.Code}]";
        }));
    /// <summary>
    /// Identical issue lists are ignored. A non-empty list cancels any running duplicate or
    /// portability operation and forces a new readiness check.
    /// </summary>
    public void SetCopyEditorIssues(ImmutableArray<ProfileCopyDiagnostic> issues)
    {
        if (copyEditorIssues.SequenceEqual(issues)) return;
        copyEditorIssues = issues;
        if (!issues.IsEmpty) duplicateCancellation?.Cancel();
        if (!issues.IsEmpty) portabilityCancellation?.Cancel();
        RefreshCopyReadiness(force: true);
        NotifyAll();
    }
    public void RecheckCopyReadiness()
    {
        RefreshCopyReadiness(force: true);
        NotifyAll();
    }

    /// <summary>
    /// Unless forced, the check restarts only when the inspected source document changed, or when
    /// it can be assessed but has neither a result nor a running check. Each restart cancels the
    /// previous check, bumps the generation and clears the old result.
    /// </summary>
    private void RefreshCopyReadiness(bool force = false)
    {
        var inspected = Profile is { } profile && !closed && !IsImportRepair ? session.InspectProfileCopy(profile.Id, copyEditorIssues) : null;
        if (!force && ReferenceEquals(copyAssessmentSource, inspected?.Source) &&
            (inspected?.CanAssess != true || copyAssessment is not null || !CopyAssessmentTask.IsCompleted)) return;
        copyAssessmentCancellation?.Cancel();
        copyAssessmentCancellation?.Dispose();
        copyAssessmentCancellation = null;
        var generation = ++copyAssessmentGeneration;
        copyAssessmentSource = inspected?.Source;
        copyAssessment = null;
        // Nothing new is started when the Profile cannot be assessed or a duplicate is running;
        // the cleared state reads as "checking" until a later refresh.
        if (inspected?.CanAssess != true || duplicating) return;
        var cancellation = copyAssessmentCancellation = new();
        CopyAssessmentTask = RefreshAsync();
        async Task RefreshAsync()
        {
            ProfileCopyReadiness result;
            // Cancellation is treated as silent only when this check's own token requested it;
            // other failures fall through to the next handler.
            try { result = await session.AssessProfileCopyAsync(inspected.ProfileId, copyEditorIssues, cancellation.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Unexpected errors become a non-ready assessment carrying a
                // RequiredAssetAccessFailed diagnostic with the exception message, so the UI shows
                // a reason instead of waiting forever.
                result = inspected with { Assessed = true, Diagnostics = [new(ProfileCopyIssue.RequiredAssetAccessFailed, ex.Message)] };
            }
            await dispatcher.InvokeAsync(() =>
            {
                // The result is dropped if the view model closed, this check was cancelled, or a
                // newer check has started since.
                if (closed || cancellation.IsCancellationRequested || generation != copyAssessmentGeneration) return;
                copyAssessment = result;
                NotifyAll();
            }).Task.ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Refused unless a ready assessment matches the current source. Progress reports update
    /// copyProgress only while duplicating; the finally block clears duplicate state and forces a
    /// readiness refresh whatever the outcome.
    /// </summary>
    public async Task DuplicateProfile()
    {
        if (!CanDuplicateProfile) throw new InvalidOperationException(CopyReadinessText);
        var source = Profile!;
        duplicating = true; duplicateCancellation = new(); copyProgress = "Validating the complete source revision…"; NotifyAll();
        try
        {
            var progress = new Progress<ProfileCopyProgress>(value =>
            {
                if (!duplicating) return;
                copyProgress = $"{value.Stage} ({value.CompletedAssets}/{value.TotalAssets} assets)";
                NotifyAll();
            });
            LastDuplicate = await session.DuplicateProfileAsync(source.Id, copyEditorIssues, progress, duplicateCancellation.Token);
            if (!LastDuplicate.Success)
                throw new InvalidOperationException(FormatCopyDiagnostics(source, LastDuplicate.Readiness.Diagnostics) + " " + LastDuplicate.Detail);
            Status = $"Created '{LastDuplicate.Profile!.Name}' from '{source.Name}' revision {LastDuplicate.Readiness.SourceRevision}. " +
                     $"The independent copy is durably registered and selected for editing. {LastDuplicate.Detail}";
        }
        finally
        {
            duplicating = false; copyProgress = null; duplicateCancellation.Dispose(); duplicateCancellation = null;
            RefreshCopyReadiness(force: true);
            NotifyAll();
        }
    }
    /// <summary>
    /// Cancels both copy operations, then waits for the last assessment before disposing its
    /// source, so no continuation touches a disposed token.
    /// </summary>
    private async Task CloseCopyReadinessAsync()
    {
        copyAssessmentCancellation?.Cancel(); duplicateCancellation?.Cancel();
        await CopyAssessmentTask;
        copyAssessmentCancellation?.Dispose(); copyAssessmentCancellation = null;
    }
    public RecordingResult? LastRecording { get; private set; }
    public Task RecordingAvailabilityTask { get; private set; } = Task.CompletedTask;
    public Task RecordingTask { get; private set; } = Task.CompletedTask;
    public RecordingState Recording => session.Recording;
    /// <summary>
    /// Requires an open session, no import repair, no active recording, no editor error and a
    /// positive availability result for the current key.
    /// </summary>
    public bool CanRecord => !closed && !IsImportRepair && Recording is not { IsActive: true } && recordingEditorError is null && recordingAvailability is { Available: true };
    public bool CanStopRecording => !closed && Recording is { Stage: RecordingStage.Capturing or RecordingStage.Finalizing };
    public bool CanCancelRecording => !closed && Recording is { IsActive: true };
    /// <summary>
    /// An editor error takes precedence, then the active-recording note, then the availability
    /// detail, then a generic ready, select or checking message.
    /// </summary>
    public string RecordingAvailabilityText => recordingEditorError ?? (Recording is { IsActive: true } ? "Recording is active for its captured Slot." : recordingAvailability?.Detail) ??
        (recordingAvailability is { Available: true } ? "Ready to record a new Variant from the configured microphone." :
         Slot is null ? "Select a Command Slot to record a new Variant." : "Checking recording microphone availability…");
    /// <summary>
    /// Falls back to 1 second when neither an active recording nor an availability result supplies
    /// a maximum.
    /// </summary>
    public double RecordingMaximumSeconds => Recording is { IsActive: true } recording ? recording.MaximumSeconds : recordingAvailability?.MaximumSeconds ?? 1;
    public double RecordingElapsedSeconds => Recording is { IsActive: true } recording ? recording.ElapsedSeconds : 0;
    /// <summary>
    /// Formatted with the invariant culture, for example "1.250 / 10.000 s · 8.750 s remaining".
    /// </summary>
    public string RecordingTimeText => Recording is { IsActive: true } current
        ? string.Create(CultureInfo.InvariantCulture, $"{current.ElapsedSeconds:0.000} / {current.MaximumSeconds:0.000} s · {current.RemainingSeconds:0.000} s remaining")
        : recordingAvailability is { MaximumSeconds: > 0 } clip ? string.Create(CultureInfo.InvariantCulture, $"Maximum recording: {clip.MaximumSeconds:0.000} s") : "";
    /// <summary>
    /// Describes the session's current or last recording against the captured Profile and slot
    /// looked up in the snapshot, using fallback names when they are gone.
    /// </summary>
    public string RecordingText => Recording is not { } recording
        ? "Record adds a new Variant automatically after successful audio validation. Preview is optional afterward."
        : new Func<string>(() => { var captured = Snapshot?.Profiles.GetValueOrDefault(recording.Target.ProfileId); var capturedSlot = captured is null ? null : SlotOwnership.FindSlot(captured, recording.Target); var text =
            $"{recording.Stage}: {(captured?.Name ?? "Captured Profile")} / {capturedSlot?.Label ?? "Captured Slot"}{(recording.Target.Location is IndependentLocation ? " (Independent)" : " (Page-local)")}. {recording.Detail}";
            if (!recording.IsActive)
                text += string.Create(CultureInfo.InvariantCulture, $" Captured {recording.ElapsedSeconds:0.000} s; original maximum {recording.MaximumSeconds:0.000} s at {recording.Processing.Speed:G9}× Speed.");
            // Once published, the captured Profile's durability line is appended when the snapshot
            // has one.
            if (recording.Stage == RecordingStage.Published)
            {
                text += " New Variant added. Preview is available when selected.";
                if (Snapshot?.ProfileDurability.TryGetValue(recording.Target.ProfileId, out var durability) == true) text += " " + Describe("Profile persistence", durability);
            }
            return text;
        })();

    /// <summary>
    /// Each 50 ms tick refreshes the recording properties; every 20th tick (20 × 50 ms = 1 s) also
    /// forces an availability recheck.
    /// </summary>
    private void InitializeRecording()
    {
        recordingTimer = new(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background, (_, _) =>
        {
            if (++recordingPolls % 20 == 0) RefreshRecordingAvailability(true);
            NotifyRecording();
        }, dispatcher);
    }
    /// <summary>
    /// Raises change notifications for the recording properties only, avoiding the full broadcast
    /// and the Changed event on every tick.
    /// </summary>
    private void NotifyRecording()
    {
        foreach (var name in new[] { nameof(Recording), nameof(CanRecord), nameof(CanStopRecording), nameof(CanCancelRecording), nameof(RecordingAvailabilityText), nameof(RecordingMaximumSeconds), nameof(RecordingElapsedSeconds), nameof(RecordingTimeText), nameof(RecordingText) }) Notify(name);
    }
    /// <summary>
    /// Recomputes the availability key from the current selection and snapshot. When unforced and
    /// the key is unchanged it returns; when forced it returns only if a check is still running.
    /// Otherwise it starts a background inspection tagged with a new generation.
    /// </summary>
    private void RefreshRecordingAvailability(bool force = false)
    {
        var target = Slot is null || IsImportRepair ? null : SelectedSlotTarget;
        bool active = Recording is { IsActive: true };
        var validation = Profile is { } profile ? Snapshot?.ProfilePublication.GetValueOrDefault(profile.Id)?.Validation : null;
        bool unchanged = recordingAssessmentTarget == target && recordingAssessmentProfileRevision == (Profile?.Revision ?? -1) &&
            recordingAssessmentSettingsRevision == (Snapshot?.Settings.Revision ?? -1) && recordingAssessmentActive == active &&
            recordingAssessmentValidation == validation;
        if (unchanged && (!force || !RecordingAvailabilityTask.IsCompleted)) return;
        recordingAssessmentTarget = target;
        recordingAssessmentProfileRevision = Profile?.Revision ?? -1;
        recordingAssessmentSettingsRevision = Snapshot?.Settings.Revision ?? -1;
        recordingAssessmentActive = active;
        recordingAssessmentValidation = validation;
        var generation = ++recordingAssessmentGeneration;
        var profileRevision = recordingAssessmentProfileRevision;
        var settingsRevision = recordingAssessmentSettingsRevision;
        // The previous result is cleared only when the key changed, so a forced recheck of an
        // unchanged key keeps showing the old answer until the new one arrives.
        if (!unchanged) recordingAvailability = null;
        // No check is started for an import repair, a missing slot or a closed view model;
        // availability is simply unknown.
        if (target is null || closed) { recordingAvailability = null; return; }
        RecordingAvailabilityTask = RefreshAsync();
        recordingObservations.RemoveAll(task => task.IsCompleted); recordingObservations.Add(RecordingAvailabilityTask);

        async Task RefreshAsync()
        {
            RecordingAvailability result;
            // Inspection runs on the thread pool; a failure becomes an unavailable result with the
            // error message and a zero maximum.
            try { result = await Task.Run(() => session.InspectRecording(target)).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { result = new(false, "Recording availability check failed: " + ex.Message, 0, null); }
            await dispatcher.InvokeAsync(() =>
            {
                // The result is applied only if nothing relevant changed meanwhile: same
                // generation, Profile and settings revisions, selected slot and publication
                // validation.
                if (closed || generation != recordingAssessmentGeneration || Profile?.Revision != profileRevision ||
                    Snapshot?.Settings.Revision != settingsRevision || Slot is null || SelectedSlotTarget != target ||
                    Snapshot?.ProfilePublication.GetValueOrDefault(target.ProfileId)?.Validation != validation) return;
                recordingAvailability = result;
                NotifyRecording();
            }).Task.ConfigureAwait(false);
        }
    }
    internal void RecheckRecordingAvailability() => RefreshRecordingAvailability(force: true);
    /// <summary>
    /// Waits for the recording operation, any draft cancellation and every outstanding availability
    /// check before clearing the list.
    /// </summary>
    private async Task JoinRecordingPresentationAsync()
    {
        await RecordingTask; await recordingDraftCancellation;
        await Task.WhenAll(recordingObservations); recordingObservations.Clear();
    }
    /// <summary>
    /// Stores the editor's recording error. When captured processing changed during an active
    /// recording, that operation is cancelled once, tracked in recordingDraftCancellation for
    /// shutdown.
    /// </summary>
    internal void SetRecordingEditorState(string? error, bool capturedProcessingChanged)
    {
        recordingEditorError = error;
        if (capturedProcessingChanged && Recording is { IsActive: true } active &&
            draftCancelledRecording != active.OperationId)
        { draftCancelledRecording = active.OperationId; recordingDraftCancellation = CancelDraft(active.OperationId); }
        NotifyRecording();
    }
    /// <summary>
    /// Cancellation failures are reported as status instead of propagating, since nothing else
    /// awaits this task until shutdown.
    /// </summary>
    private async Task CancelDraft(Guid operationId)
    {
        try { await session.CancelRecordingAsync(operationId); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Status = "Recording cancellation failed: " + ex.Message; NotifyAll(); }
    }
    /// <summary>
    /// Starts recording on the selected slot and keeps the observer task so CloseAsync can join it.
    /// </summary>
    public void BeginRecording()
    {
        if (!CanRecord) throw new InvalidOperationException(RecordingAvailabilityText);
        var operation = session.StartRecordingAsync(SelectedSlotTarget);
        RecordingTask = ObserveRecording(operation);
        NotifyAll();
    }
    /// <summary>
    /// Both the result and any failure are marshalled to the dispatcher, where the status is set
    /// and a published Variant may be auto-selected.
    /// </summary>
    private async Task ObserveRecording(Task<RecordingResult> operation)
    {
        try
        {
            var result = await operation.ConfigureAwait(false);
            await dispatcher.InvokeAsync(() =>
            {
                LastRecording = result;
                ApplyRecordedVariantSelection();
                Status = result.Accepted ? "Recording validated and a new Variant published. Profile persistence is shown separately." : $"Recording {result.State.Stage}: {result.State.Detail}";
                NotifyAll();
            }).Task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await dispatcher.InvokeAsync(() => { Status = "Recording failed: " + ex.Message; NotifyAll(); }).Task.ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Selects the Variant produced by a published recording, at most once per operation and only
    /// after the snapshot contains it. The selection changes only if the user is still on the slot
    /// that was recorded.
    /// </summary>
    private void ApplyRecordedVariantSelection()
    {
        if (Recording is not { Stage: RecordingStage.Published } state || state.VariantId is not { } added ||
            observedRecordedSelection == state.OperationId) return;
        var recordedProfile = Snapshot?.Profiles.GetValueOrDefault(state.Target.ProfileId);
        var recordedSlot = recordedProfile is null ? null : SlotOwnership.FindSlot(recordedProfile, state.Target);
        if (recordedSlot?.Variants.Any(v => v.Id == added) != true) return;
        observedRecordedSelection = state.OperationId;
        if (Slot is not null && SelectedSlotTarget == state.Target) variant = added;
    }
    /// <summary>
    /// Stop asks the session to end capture for that operation; cancel returns the session's task
    /// so the caller can await it.
    /// </summary>
    public void StopRecording(Guid operationId) => session.StopRecording(operationId);
    public Task CancelRecording(Guid operationId) => session.CancelRecordingAsync(operationId);
}
