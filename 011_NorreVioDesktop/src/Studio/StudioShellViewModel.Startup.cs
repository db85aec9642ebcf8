/*
 * Manages the studio shell's startup state, its catalog cards and its record of published origins,
 * all on the dispatcher thread. The constructor seeds placeholder cards from the initial catalog.
 * StartAsync subscribes to session publications and starts two loops. ReadAsync reduces
 * publications into a projection and applies it. HydrateCatalogAsync waits for the seeded signal
 * and then fills placeholder cards from per-profile inspection. Almost every mutation ends in
 * Notify, which refreshes derived presentations and then raises PropertyChanged and Changed.
 */
namespace NorreVio.Desktop.Studio
{
    using NorreVio.Core.Application;
    using NorreVio.Core.Contracts;
    using NorreVio.Localization;
    using NorreVio.Localization.Wpf;
    using NorreVio.Persistence;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;

    public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
    {
        /// <summary>
        /// True when a published origin for this item is recorded against a profile that is still
        /// an in-progress import candidate (neither Registered nor Abandoned) and has no card yet.
        /// For example, if profile P is published for item I, P's candidate phase is neither
        /// Registered nor Abandoned, and cards lacks P, then the result is true.
        /// </summary>
        internal bool OwnRecoveryPendingReview(Guid item)
        {
            // A null Origins store counts as having no origins, so the result is then false.
            var origins = Origins?.Snapshot() ??
                Array.Empty<KeyValuePair<Guid, CommunityOrigin>>();
            var candidates = session.ImportCandidates
                .Where(c => c.Phase is not (ImportCandidatePhase.Registered or ImportCandidatePhase.Abandoned))
                .Select(c => c.Profile.Id)
                .ToHashSet();
            return origins.Any(p => p.Value.Kind == CommunityOriginKind.Published &&
                p.Value.ItemId == item && candidates.Contains(p.Key) && !cards.ContainsKey(p.Key));
        }

        /// <summary>
        /// Stores the current user's author id, a bounded display name, the package hash and the
        /// UTC time as the profile's published origin, replacing whatever origin the profile had
        /// before.
        /// </summary>
        internal void RecordPublished(Guid profile, Guid item, int version, string packageSha256)
        {
            dispatcher.VerifyAccess();
            Origins?.Set(profile, new CommunityOrigin(CommunityOriginKind.Published, item, version,
                Community.Me?.AuthorId, StudioCommunityOrigins.BoundedName(Community.Me?.DisplayName),
                packageSha256, DateTimeOffset.UtcNow));
            // Refreshes only a card that already exists; profiles without a card rely on the broad
            // Notify below.
            if (cards.TryGetValue(profile, out var card)) card.Changed();
            Notify(null);
        }

        internal void ForgetPublished(Guid profile)
        {
            dispatcher.VerifyAccess();
            // Nothing is removed and no notification is raised when the profile has no published
            // origin.
            if (PublishedOriginOf(profile) is null) return;
            // Storage and permission failures are recorded on Community instead of propagating, so
            // the notification below still runs.
            try
            {
                Origins?.Remove(profile);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Community.RecordFailure(error);
            }
            Notify(null);
        }

        /// <summary>
        /// Removes every published origin that points at this item, whichever profile holds it.
        /// </summary>
        internal void ForgetPublishedItem(Guid item)
        {
            dispatcher.VerifyAccess();
            var origins = Origins;
            if (origins is null) return;
            // The matches are copied with ToArray before any Remove call, so removals never alter
            // the sequence being enumerated.
            foreach (var (profile, _) in origins.Snapshot()
                .Where(p => p.Value.Kind == CommunityOriginKind.Published && p.Value.ItemId == item)
                .ToArray())
            {
                try
                {
                    origins.Remove(profile);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    Community.RecordFailure(error);
                }
                // The card is refreshed even when its removal failed, so it shows whatever the
                // store now holds.
                if (cards.TryGetValue(profile, out var card)) card.Changed();
            }
            Notify(null);
        }

        /// <summary>
        /// Keyed by profile id. The constructor fills it with placeholders, and HydrateCatalogAsync
        /// compares entries by reference to detect a replaced card.
        /// </summary>
        private readonly Dictionary<Guid, StudioProfileCard> cards = new();
        /// <summary>
        /// Acts as a gate for the profile-scoped ReportPresentationFailure; failures for profiles
        /// not in this set are dropped.
        /// </summary>
        private readonly HashSet<Guid> publishedIds = new();
        private readonly HashSet<Task<StudioCoverResult>> coverWork = new();
        private readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Continuations run asynchronously so that callers awaiting Hydrated do not resume inline
        /// inside the hydration loop when it completes the task.
        /// </summary>
        private readonly TaskCompletionSource hydrated = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// HydrateCatalogAsync does no inspection until this task completes.
        /// </summary>
        private readonly TaskCompletionSource seeded = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Never null, because the SearchText setter maps null to an empty string.
        /// </summary>
        private string searchText = "";

        public IReadOnlyList<StudioProfileCard> Profiles { get; private set; } =
            Array.Empty<StudioProfileCard>();
        public IReadOnlyList<StudioProfileCard> FilteredProfiles { get; private set; } =
            Array.Empty<StudioProfileCard>();
        private IReadOnlyList<RecordingEndpoint> recordingEndpoints =
            Array.Empty<RecordingEndpoint>();
        private IReadOnlyList<LocalRenderEndpoint> outputEndpoints =
            Array.Empty<LocalRenderEndpoint>();
        private Task deviceObservation = Task.CompletedTask;
        private IssueCopy deviceObservationCopy = IssueCopy.Text(
            "Microphones.Device.NotChecked",
            "Local device availability has not been checked.");
        public string RuntimeTraceStatus { get; private set; } =
            "Start a bounded trace, reproduce the problem, then save. No audio or device action is initiated.";
        private string startupStatus =
    "This session uses passive startup. Historical Profiles are never migrated automatically.";
        private LocalizedMessage startupDisplayStatus =
            new("Settings.Restoration.PassiveDetail");
        private LocalizedMessage startupDisplaySummary =
            new("Settings.Restoration.Passive");
        private string startupSummary = "Startup is passive. Choose a Profile when ready.";
        private Task languagePreferenceWork = Task.CompletedTask;
        private readonly HashSet<Task> portabilityWork = new();
        private readonly List<StudioPortabilityOperation> portabilityHistory = new();
        private readonly HashSet<Guid> loggedUncertainPlaybacks = new();
        /// <summary>
        /// Keys are compared ordinally, so failure keys that differ only by case or culture are
        /// counted separately.
        /// </summary>
        private readonly Dictionary<string, long> failureCounts = new(
            StringComparer.Ordinal);
        internal string ReportingUnreadAvailability { get; private set; } = "NotChecked";
        private readonly HashSet<Task> settingsWork = new();
        private readonly HashSet<string> pendingSettings = new();
        private LocalizedMessage settingsStatus =
            new("Settings.Change.Automatic");
        private LocalizedMessage settingsBindingStatus =
            new("Settings.Binding.Initial");
        public Task BindingAssignmentTask { get; private set; } = Task.CompletedTask;
        private object windowsStartupStatus = new LocalizedMessage(
            "Settings.Startup.AvailableInstalled");

        /// <summary>
        /// The language preference is applied before any card text is built with ProfileText.
        /// Authoring and device setup also run before the placeholder cards are created.
        /// </summary>
        public StudioShellViewModel(ApplicationSession session, Dispatcher dispatcher,
            IEnumerable<CatalogEntry> initialCatalog, StudioCoverLoader? covers = null,
            Func<bool, Task>? captureScope = null,
            IMicrophoneConfiguration? microphones = null,
            IAudioRecordingService? recordingDevices = null,
            Func<IReadOnlyList<LocalRenderEndpoint>>? outputDevices = null,
            bool controlledMicrophones = false,
            bool isolatedReview = false)
        {
            this.session = session;
            this.dispatcher = dispatcher;
            this.covers = covers;
            LocalizationService.Current.ApplyPreference(
                session.Settings.LanguagePreference);
            IsIsolatedReview = isolatedReview;
            InitializeAuthoring(captureScope);
            InitializeDevices(microphones, recordingDevices, outputDevices,
                controlledMicrophones);
            // Entries without a ProfileId are skipped, and a duplicate id overwrites the earlier
            // card. Numbering comes from the current count. With ids A, B, A the cards are
            // numbered 1 and 2, then A is replaced by "Unavailable Profile 3", so the result is
            // A=3 and B=2.
            foreach (var entry in initialCatalog.Where(entry => entry.ProfileId is not null))
            {
                cards[entry.ProfileId!.Value] = new StudioProfileCard(entry.ProfileId.Value)
                {
                    Name = "Unavailable Profile " + (cards.Count + 1),
                    NamePresentation = ProfileText.T(
                        "Card.UnavailableName", cards.Count + 1),
                    Status = "Open to inspect its access and recovery status"
                };
            }
            // Fixes the set of ids that hydration will inspect. Cards added later are not
            // hydrated.
            initialCatalogIds = cards.Keys.ToArray();
            Refilter();
        }

        public DesktopProjection? Projection { get; private set; }
        public StudioProfileCard? SelectedProfile { get; private set; }
        public StudioWorkspacePresentation Workspace { get; private set; }
        public StudioDestination Destination { get; private set; }
        public bool IsIsolatedReview { get; }
        public string ActiveProfileName => Projection?.Application.ActiveProfileName
            ?? "No active Profile";
        public string ActivePageName => Projection?.Application.ActivePageName
            ?? "No active Page";
        public string CaptureText { get; private set; } =
            "Select a Profile-owned binding to capture.";
        private string authoringStatus =
            "Valid edits publish automatically. Applied and Saved are separate states.";
        internal object AuthoringStatusDisplay { get; private set; } =
            WorkspaceText.T("Authoring.Initial");
        private readonly Dictionary<Guid, int> convertingAudio = new();
        private Task observerPump = Task.CompletedTask;
        private readonly HashSet<Task> authoringWork = new();
        private readonly HashSet<string> pendingAuthoring = new();
        private readonly Dictionary<Guid, TimeoutDraftState> timeoutDrafts = new();
        internal StudioCommunity Community { get; } = new();
        /// <summary>
        /// Assigning resets the summary, its presentation, the problem flag and the related
        /// profile, and it advances the generation. Any caller must therefore set Diagnostic before
        /// those fields.
        /// </summary>
        public string Diagnostic
        {
            get => diagnostic;
            private set { diagnostic = value; diagnosticGeneration++;
                DiagnosticSummary = null; diagnosticSummaryPresentation = null;
                DiagnosticProblem = false; diagnosticProfile = null; }
        }
        public string? DiagnosticSummary { get; private set; }
        /// <summary>
        /// Falls back from the localized presentation to the canonical summary, and then to an
        /// empty string.
        /// </summary>
        internal object DiagnosticSummaryDisplay =>
            (object?)diagnosticSummaryPresentation ?? DiagnosticSummary ?? "";
        public bool DiagnosticProblem { get; private set; }

        private void ReportStudioMessage(IssueCopy summary, string? technical = null,
            bool problem = true)
        {
            // Must come first, because the Diagnostic setter clears the three assignments that
            // follow.
            Diagnostic = technical ?? summary.Canonical;
            DiagnosticSummary = summary.Canonical;
            diagnosticSummaryPresentation = summary.Display;
            DiagnosticProblem = problem;
        }

        internal void ReportPresentationFailure(string summary, Exception error)
        {
            // Converts the plain summary to IssueCopy and delegates, so both overloads report the
            // same way.
            ReportPresentationFailure((IssueCopy)summary, error);
        }

        internal void ReportPresentationFailure(IssueCopy summary, Exception error)
        {
            ReportStudioMessage(summary, error.ToString());
            Notify(null);
        }

        internal void ReportPresentationFailure(
            IssueCopy summary, Exception error, Guid profile)
        {
            // Silently ignores failures for profiles that are not in publishedIds; no message and
            // no notification are produced.
            if (!publishedIds.Contains(profile)) return;
            ReportStudioMessage(summary, error.ToString());
            diagnosticProfile = profile; Notify(null);
        }

        public event EventHandler? ReviewIssuesRequested;
        public void ReviewIssues() => ReviewIssuesRequested?.Invoke(this, EventArgs.Empty);

        public string? InputDiagnostic { get; private set; }

        internal void ReportInputFault(string detail)
        {
            dispatcher.VerifyAccess();
            InputDiagnostic = "Keyboard input unavailable: " + detail;
            // Besides setting InputDiagnostic, the fault detail is also written to the product
            // startup log.
            new ProductStartupLog().Write("InputFault", detail);
            Notify(null);
        }

        public bool IsCreating { get; private set; }
        public Task Hydrated => hydrated.Task;
        public string SearchText
        {
            get => searchText;
            set
            {
                dispatcher.VerifyAccess();
                // Null counts as empty text. An unchanged value returns early, so covers are not
                // cancelled needlessly.
                var next = value ?? "";
                if (next == searchText) return;
                searchText = next;
                // Pending cover loads are cancelled for every card before the filtered list is
                // rebuilt.
                foreach (var stale in cards.Values) CancelCover(stale);
                Refilter();
                Notify();
            }
        }
        public string AppearanceDiagnostic
        {
            get
            {
                var view = Projection?.Overlay;
                // When there is no projection or overlay, a fixed message is returned instead of
                // eligibility details.
                if (view is null) return "Appearance editor host is unavailable.";
                return $"Appearance editor: {view.AppearanceEditorEligibility}. " +
                    $"{string.Join(" ", view.EligibilityReasons)} {string.Join(" ", view.Diagnostics)}";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler? Changed;
        /// <summary>
        /// Must run on the dispatcher thread. Derived portability and profile presentations are
        /// refreshed before any event is raised. A named property raises that name and then null
        /// (all properties), Notify(null) raises a single event, and Changed fires on every call.
        /// </summary>
        private void Notify([CallerMemberName] string? property = null)
        {
            dispatcher.VerifyAccess();
            RefreshAutomaticPortability();
            RefreshProfilePresentations();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
            if (property is not null)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Repeat calls start reporting discovery again, but the reader null check means the
        /// subscription and both loops start only once. Every call returns the same Hydrated task.
        /// </summary>
        public Task StartAsync()
        {
            dispatcher.VerifyAccess();
            ObjectDisposedException.ThrowIf(disposed, this);
            StartReportingDiscovery();
            if (reader is null)
            {
                subscription = session.Subscribe();
                reader = ReadAsync();
                catalogHydration = HydrateCatalogAsync();
            }
            return Hydrated;
        }
        private async Task HydrateCatalogAsync()
        {
            try
            {
                // Hydration waits for the first seed so that ids the projection already covers can
                // be skipped.
                await seeded.Task;
                foreach (var id in initialCatalogIds)
                {
                    // Cancellation is checked before each profile, so disposal stops the loop
                    // between inspections.
                    lifetime.Token.ThrowIfCancellationRequested();
                    // Profiles that the projection already covers are left to the projection.
                    if (Projection?.Profiles.ContainsKey(id) == true) continue;
                    if (!cards.TryGetValue(id, out var card)) continue;
                    var observation = await session.InspectProfileWorkspaceAsync(
                        id, lifetime.Token);
                    // State is checked again after the await. A disposed shell, a removed or
                    // replaced card, or a profile that has appeared in the projection means the
                    // result is stale and is discarded.
                    if (disposed || !cards.TryGetValue(id, out var latest) ||
                        !ReferenceEquals(latest, card) || Projection?.Profiles.ContainsKey(id) == true)
                        continue;
                    // The summary is used only when it describes this same profile id; otherwise
                    // the card gets the unavailable text.
                    if (observation.Evidence.Summary is { } summary &&
                        summary.ProfileId == id)
                    {
                        card.Name = summary.Name;
                        card.PageCount = summary.PageCount;
                        card.Summary = $"{summary.PageCount} Pages · {summary.SlotCount} Slots · " +
                            $"{summary.VariantCount} Variants · Profile{summary.FormatVersion}";
                        card.SummaryPresentation = ProfileText.T(
                            "Card.HydratedSummary",
                            ProfileText.Count("Card.Pages", summary.PageCount),
                            ProfileText.Count("Card.Slots", summary.SlotCount),
                            ProfileText.Count("Card.Variants", summary.VariantCount),
                            summary.FormatVersion);
                        card.Status = "Open to inspect editing access";
                    }
                    else
                    {
                        card.Summary = "Registered Profile · details unavailable";
                        card.SummaryPresentation = ProfileText.T("Card.UnavailableSummary");
                        card.Status = "Profile details could not be read. Open the Profile to review its current access and recovery status.";
                    }
                    card.Changed();
                    Refilter();
                    Notify(null);
                }
                // Completes only after every initial id has been visited, skipped or hydrated.
                hydrated.TrySetResult();
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                // Cancellation caused by the lifetime token cancels Hydrated. Any other
                // cancellation falls through to the general handler below and faults it.
                hydrated.TrySetCanceled();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Hydrated is faulted even after disposal, but the user-facing message is shown
                // only while the shell is still alive.
                hydrated.TrySetException(exception);
                if (!disposed)
                {
                    ReportStudioMessage(IssueCopy.Text(
                        "Studio.Notice.CatalogInspectionFailed",
                        "The Profiles catalog could not be inspected. Review Issues before trying again."), exception.ToString());
                    Notify(null);
                }
            }
        }

        private async Task ReadAsync()
        {
            try
            {
                DesktopProjection? reduced = null;
                await foreach (var publication in subscription!.ReadAllAsync(lifetime.Token))
                {
                    var present = false;
                    // Publications that ReducePublication rejects are skipped. The while loop
                    // drains every publication already queued, so a burst is applied once, as its
                    // latest reduced projection; the loop stops at the first publication that is
                    // rejected.
                    if (!ReducePublication(publication, ref present, ref reduced)) continue;
                    while (subscription.TryRead(out var next) && ReducePublication(next, ref present, ref reduced)) { }
                    // Nothing is applied until a reduction has marked the projection as present.
                    if (!present || reduced is not { } captured) continue;
                    // A failure while applying one seed is handled without ending the read loop.
                    try { ApplySeed(captured, captured.Application.Profiles.ToDictionary(id => id, session.GetProfileState)); }
                    catch (Exception exception) when (exception is not OutOfMemoryException) { HandleCurrentFailure(exception); }
                }
            }
            catch (OperationCanceledException) when (disposed) { }
            catch (Exception exception) when (!disposed)
            {
                ReportStudioMessage(IssueCopy.Text(
                    "Studio.Notice.ProjectionFailed",
                    "Shell projection updates failed. Review Issues before continuing."), exception.ToString());
                Notify(null);
            }
        }
    }
}
