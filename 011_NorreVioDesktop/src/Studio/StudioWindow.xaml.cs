/*
 * Keeps the studio's profile catalog cards, the open workspace presentation and the cover previews
 * in step with the session's projection, and handles navigation, profile creation, appearance
 * requests and disposal. RefreshCatalog, RefreshWorkspace and SynchronizeInteractionSelection each
 * read a dictionary of complete application states keyed by profile id. SupersedeWorkspace
 * increments navigationGeneration, so an async method that finds the generation changed after an
 * await drops its result. Per-card CoverGeneration counters do the same for cover loads. Public
 * entry points call dispatcher.VerifyAccess, so they must run on the dispatcher's thread.
 */
using System.ComponentModel;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable {
    private void RefreshCatalog(Dictionary<Guid, ProfileApplicationState> complete) {
        // ToArray snapshots the set difference before the loop starts, because the body removes
        // from publishedIds and a lazy Except over a set being modified would fail.
        foreach (var removed in publishedIds.Except(Projection.Application.Profiles).ToArray()) {
            if (cards.Remove(removed, out var gone)) CancelCover(gone);
            publishedIds.Remove(removed);
            if (diagnosticProfile == removed) Diagnostic = null;
        }
        foreach (var id in Projection.Application.Profiles) {
            publishedIds.Add(id);
            // An existing card is reused rather than replaced, so its cover image, cancellation
            // and generation survive the refresh.
            if (!cards.TryGetValue(id, out var card)) cards[id] = card = new StudioProfileCard(id);
            if (Projection.Profiles.TryGetValue(id, out var profile)) {
                card.Name = profile.Name;
                card.PageCount = profile.Pages.Length;
                var slots = NorreVio.Core.Domain.SlotOwnership.EnumerateSlots(profile).ToArray();
                // With two pages of 3 and 4 slots and one independent slot, this gives "2 Pages /
                // 7 Page-local Slots" and "1 Independent / n Variants". The variant count is
                // summed over every slot that EnumerateSlots yields.
                card.Summary = $"{profile.Pages.Length} Pages / {profile.Pages.Sum(p=>p.Slots.Length)} Page-local Slots\n{profile.IndependentSlots.Length} Independent / {slots.Sum(s=>s.Item2.Variants.Length)} Variants";
                card.SummaryPresentation = ProfileText.T("Card.WorkingSummary", ProfileText.Count("Card.Pages", profile.Pages.Length), ProfileText.Count("Card.PageSlots", profile.Pages.Sum(p=>p.Slots.Length)), ProfileText.Count("Card.Independent", profile.IndependentSlots.Length), ProfileText.Count("Card.Variants", slots.Sum(s=>s.Item2.Variants.Length)));
                card.Status = Projection.ProfilePublication.GetValueOrDefault(id)?.Validation.ToString() ?? "Registered Profile";
                var published = complete.GetValueOrDefault(id)?.Working;
                // The complete working state counts as published only when its revision and
                // content match the projected profile. A missing state also ends up null here,
                // because the null revision differs from the profile's revision.
                if (published?.Content.Revision != profile.Revision || published.Content != profile) published = null;
                // Any change of cover reference, including to or from null, cancels the running
                // load and clears all cached cover state, so the next visibility request loads the
                // new cover.
                if (card.Complete?.Cover != published?.Cover) { CancelCover(card); card.Cover = null; card.LoadedCover = null; card.CoverDiagnostic = null; card.ObservedCoverHealth = null; }
                card.Complete = published;
                // Health is applied only when the effective cover is the published one and the
                // health object is a new instance. The ReferenceEquals test stops the same object
                // being processed on every refresh, while the value inequality below decides
                // whether image state is reset.
                if (complete.TryGetValue(id, out var application) && application.Effective is { } effective && published?.Cover == effective.Cover && !ReferenceEquals(application.Cover, card.ObservedCoverHealth)) {
                    var changed = application.Cover != card.ObservedCoverHealth;
                    card.ObservedCoverHealth = application.Cover;
                    // For a failed health, LoadedCover is set to the reference so the LoadedCover
                    // == reference test in SetCoverVisibleAsync stops a reload of a cover already
                    // known to be bad.
                    if (application.Cover.Health is CoverHealth.Missing or CoverHealth.Oversized or CoverHealth.Unsupported or CoverHealth.Corrupt) {
                        if (changed) {
                            CancelCover(card);
                            card.Cover = null;
                            card.LoadedCover = published?.Cover;
                        }
                        card.CoverDiagnosticCopy = PortabilityText.C("Cover.CardState", $"Profile cover · {application.Cover.Health}: {application.Cover.Diagnostic} {application.Cover.Detail}", PortabilityText.Health(application.Cover.Health), application.Cover.Diagnostic, PortabilityText.CoverDetail(CoverResultPresentation.For(application.Cover)));
                    } else if (changed && application.Cover.Health == CoverHealth.Valid && card.Cover is null) {
                        card.LoadedCover = null;
                        card.CoverDiagnostic = null;
                    }
                }
                // With no cover loader this message replaces any diagnostic copy set above.
                if (published?.Cover is not null && covers is null)
                    card.CoverDiagnosticCopy = PortabilityText.C("Cover.PreviewUnavailable", "Cover preview unavailable in this session.");
            }
            card.IsActive = Projection.Application.ActiveProfile == id;
            // A card is marked for editing only when it is the editing profile, the workspace is
            // edit-capable for the same id, and the session still accepts the capability.
            card.IsSelectedForEditing = Projection.Application.EditingProfile == id &&
                Projection.Application.Workspace is { Access: ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.EditCapable8, Capability: { } capability } workspace &&
                workspace.ProfileId == id &&
                session.IsWorkspaceCurrent(capability);
            card.Changed();
        }
        // Sets IsActive on every card in the dictionary, not only on the ones iterated above.
        foreach (var card in cards.Values) card.IsActive = Projection.Application.ActiveProfile == card.ProfileId;
        Refilter();
    }
    /// <summary>
    /// Returns early when no workspace is open or the projection is older than the revision
    /// recorded when the workspace was published, so a stale projection cannot overwrite newer
    /// evidence. Stored evidence is only replaced by evidence that still carries a capability.
    /// </summary>
    private void RefreshWorkspace(Dictionary<Guid, ProfileApplicationState> complete) {
        if (Workspace is null || workspaceEvidence is null || Projection is not { } projection ||
            projection.Application.Revision < workspacePublicationRevision) return;
        var workspace = projection.Application.Workspace;
        var evidence = workspace?.ProfileId == workspaceEvidence.ProfileId &&
            workspace.Capability is { } current && session.IsWorkspaceIdentityCurrent(current) ? workspace : workspaceEvidence with { Capability = null };
        if (evidence.Capability is not null) workspaceEvidence = evidence;
        // Falls back to the session's own state when the dictionary has no entry for the profile.
        if (!complete.TryGetValue(workspaceEvidence.ProfileId, out var application)) application = session.GetProfileState(workspaceEvidence.ProfileId);
        // Edit-capable evidence without a current capability is downgraded to read-only with
        // guidance. With a current capability, the refresh is abandoned when the projected
        // document differs from the working content, which leaves the previous presentation in
        // place.
        if (evidence.Access is ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.EditCapable8) {
            if (evidence.Capability is not { } capability || !session.IsWorkspaceIdentityCurrent(capability)) {
                evidence = evidence with { Access = ProfileWorkspaceAccess.ReadOnly8, Capability = null, Detail = "Enter Edit mode to change this Profile." };
            } else if (!projection.Profiles.TryGetValue(workspaceEvidence.ProfileId, out var document) ||
                       application.Working?.Content != document) return;
        }
        // Validation and Save come from the projection's maps and become null for profiles absent
        // from them.
        application = application with {
            Validation = projection.ProfilePublication.GetValueOrDefault(workspaceEvidence.ProfileId),
            Save = projection.ProfileDurability.GetValueOrDefault(workspaceEvidence.ProfileId)
        };
        var presentation = StudioWorkspacePresentation.From(evidence, Workspace.Name, application) with {
            AuthoringAvailable = evidence.Capability is { } visible && session.IsWorkspaceCurrent(visible)
        };
        Workspace = presentation;
    }
    private void SynchronizeInteractionSelection(Dictionary<Guid, ProfileApplicationState> complete) {
        // Handles each RequestId once. The id is recorded before the IsOpening check, so a
        // selection that arrives while a card is opening is consumed and not retried.
        if (Projection?.Application.Workspace is not { Capability: { } capability, InteractionSelectionOrigin: { } origin } selected ||
            observedInteractionSelection == selected.RequestId || !session.IsWorkspaceCurrent(capability) ||
            session.WorkspaceEditingProfile != selected.ProfileId || !cards.TryGetValue(selected.ProfileId, out var card)) return;
        observedInteractionSelection = selected.RequestId;
        if (cards.Values.Any(c => c.IsOpening)) return;
        // Outside the Profiles destination, or with no workspace open, only the card is selected.
        if (Destination != StudioDestination.Profiles || Workspace is null) {
            SelectedProfile = card;
            return;
        }
        var selectedRoot = selected.InteractionSelectionRoot ?? origin;
        // The origin is accepted if it is on the open profile and not older than the last explicit
        // navigation; otherwise the root is tried. With navigation at revision 12, an origin at 10
        // is rejected, but a root at 13 on the same profile still passes.
        if (Workspace.ProfileId != origin.Page.ProfileId || explicitNavigationRevision > origin.ApplicationRevision)
        {
            if (Workspace.ProfileId != selectedRoot.Page.ProfileId || explicitNavigationRevision > selectedRoot.ApplicationRevision) return;
        }
        // Superseding first cancels any opening work and bumps the generation before the workspace
        // is replaced.
        SupersedeWorkspace();
        SelectedProfile = card;
        workspaceEvidence = selected;
        // Recording the revision makes RefreshWorkspace ignore projections older than this
        // selection.
        workspacePublicationRevision = Projection.Application.Revision;
        Workspace = StudioWorkspacePresentation.From(selected, card.Name, complete.GetValueOrDefault(selected.ProfileId) ??
            session.GetProfileState(selected.ProfileId)) with { AuthoringAvailable = true };
        Diagnostic = null;
    }
    private void Refilter() {
        // Names are ordered case-insensitively in the current culture; the profile id breaks ties
        // so cards with the same name keep a stable order.
        Profiles = [.. cards.Values.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(c => c.ProfileId)];

        // An empty searchText matches every name, since Contains with an empty string is true.
        FilteredProfiles = [.. Profiles.Where(c => c.Name.Contains(searchText, StringComparison.CurrentCultureIgnoreCase) && MatchesCatalogFilter(c))];
    }
    private void SupersedeWorkspace() {
        CancelBindingCapture();
        ++navigationGeneration;
        // The field is cleared after disposal so a later call cannot cancel a disposed source.
        workspaceCancellation?.Cancel(); workspaceCancellation?.Dispose(); workspaceCancellation = null;
        foreach (var card in cards.Values.Where(c => c.IsOpening)) { card.IsOpening = false; card.Changed(); }
    }
    public void Navigate(StudioDestination destination) {
        dispatcher.VerifyAccess();
        // Recording the revision lets SynchronizeInteractionSelection reject selections published
        // before this navigation.
        explicitNavigationRevision = session.View.Revision;
        SupersedeWorkspace();
        Destination = destination;
        // Only the Profiles destination drops the workspace and its evidence.
        if (destination == StudioDestination.Profiles) { Workspace = null; workspaceEvidence = null; }
        Notify();
    }
    public void ClearSearch() => SearchText = "";
    public void SelectProfile(Guid profileId) {
        dispatcher.VerifyAccess();
        if (!cards.TryGetValue(profileId, out var card)) return;
        explicitNavigationRevision = session.View.Revision;
        SupersedeWorkspace();
        SelectedProfile = card;
        Notify();
    }
    public Task RetryWorkspaceAsync() => Workspace is { CanRetry: true } current ? OpenProfileAsync(current.ProfileId) : Task.CompletedTask;
    public async Task CreateProfileAsync(string name) {
        dispatcher.VerifyAccess();
        // IsCreating blocks a second creation while one is in flight.
        if (IsCreating || disposed) return;
        IsCreating = true; Diagnostic = null; var generation = navigationGeneration; Notify();
        try {
            var profileId = await session.CreateProfileAsync(name, lifetime.Token);
            // The result is dropped if navigation happened during the await. The card may not
            // exist yet if the catalog has not refreshed, so selection is conditional.
            if (disposed || generation != navigationGeneration) return;
            ReportStudioMessage(IssueCopy.Text("Studio.Notice.ProfileCreated", "Profile created. Open it to inspect its Workspace."));
            if (cards.TryGetValue(profileId, out var created)) SelectedProfile = created;
            Notify();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException) {
            // Cancellation caused by lifetime is swallowed silently. Other failures, except
            // OutOfMemoryException, are reported with the exception text as detail.
            if (!disposed) ReportStudioMessage(IssueCopy.Text("Studio.Notice.ProfileCreateFailed", "The Profile could not be created. Check its name and Review Issues before trying again."), exception.ToString(), true);
        }
        finally { if (!disposed) { IsCreating = false; Notify(); } }
    }
    public void ShowDeferredImport() {
        dispatcher.VerifyAccess();
        ReportStudioMessage(IssueCopy.Text("Studio.Notice.ImportGuidance", "Use Import Profile in the Profiles catalog to select and review a package."));
        Notify();
    }
    public async Task RequestAppearanceEditorAsync() {
        dispatcher.VerifyAccess();
        if (disposed || Workspace is not { } workspace || Projection is not { } projection) return;
        var navigation = navigationGeneration;
        var result = await session.OpenAppearanceFromDesktopAsync(workspace.ProfileId, projection.Application.ContextGeneration);
        if (disposed || navigation != navigationGeneration || Workspace?.ProfileId != workspace.ProfileId) return;
        // Superseded is treated like Accepted: neither leaves a diagnostic.
        if (result.Disposition is ApplicationCommandDisposition.Accepted or ApplicationCommandDisposition.Superseded) Diagnostic = null;
        else ReportStudioMessage(IssueCopy.Text("Studio.Notice.AppearanceOpenFailed", "Appearance could not open for the selected Profile. Check its editing eligibility and Review Issues."), ((object)result).ToString(), true);
        Notify();
    }
    /// <summary>
    /// The generation bump makes a load that finishes later see a mismatch and discard its result,
    /// even if it never observed the token.
    /// </summary>
    private static void CancelCover(StudioProfileCard card) { ++card.CoverGeneration; card.CoverCancellation?.Cancel(); card.CoverCancellation?.Dispose(); card.CoverCancellation = null; }
    public async Task SetCoverVisibleAsync(StudioProfileCard card, bool visible) {
        dispatcher.VerifyAccess();
        // Only the card instance currently held in the dictionary is acted on.
        if (disposed || !cards.TryGetValue(card.ProfileId, out var current) || card != current) return;
        card.Visible = visible;
        if (!visible) { CancelCover(card); return; }
        // No load starts while a search is active, without a loader or cover, when this reference
        // is already loaded, or while another load is running.
        if (searchText.Length != 0 || covers is null || card.Complete?.Cover is not { } reference || card.LoadedCover == reference || card.CoverCancellation is not null) return;
        var cancellation = card.CoverCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = cancellation.Token; var generation = ++card.CoverGeneration; var document = card.Complete;
        // The load runs on the thread pool, and its task is kept in coverWork while it runs.
        var work = Task.Run(() => covers.LoadAsync(document, token), token); coverWork.Add(work);
        // The finally block disposes the token source only if the card still holds it, because
        // CancelCover may already have cancelled, disposed and cleared it.
        try {
            var result = await work;
            // After the await, the result is discarded if disposal, hiding, a newer generation, a
            // changed cover or a started search happened in the meantime.
            if (disposed || !card.Visible || generation != card.CoverGeneration ||
                card.Complete?.Cover != reference || card.Complete.Content.Id != document.Content.Id || searchText.Length != 0) return;
            // The historical observation is kept even for a superseded result; only the image is
            // skipped.
            card.CoverHistoricalObservation = result.HistoricalObservation ?? card.CoverHistoricalObservation;
            if (result.Superseded) return;
            card.Cover = result.Image;
            card.CoverDiagnosticCopy = result.Diagnostic is { } diagnostic ? new IssueCopy(diagnostic, result.DiagnosticDisplay) : null;
            card.LoadedCover = reference; card.Changed(); Notify();
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally { coverWork.Remove(work); if (ReferenceEquals(card.CoverCancellation, cancellation)) { card.CoverCancellation = null; cancellation.Dispose(); } }
    }
    public async ValueTask DisposeAsync() {
        // The disposed flag makes repeated calls return at once.
        dispatcher.VerifyAccess(); if (disposed) return; disposed = true;
        SupersedeWorkspace(); foreach (var card in cards.Values) CancelCover(card); Microphones.Changed -= MicrophonesChanged;
        var errors = new List<Exception>();
        // Each cleanup step runs through Attempt, so one failure is recorded and the remaining
        // steps still run.
        async Task Attempt(Func<Task> cleanup) { try { await cleanup(); } catch (Exception exception) { errors.Add(exception); } }
        await Attempt(CloseAuthoringAsync);
        // Cancelling the completion sources releases anything still awaiting hydration or seeding.
        hydrated.TrySetCanceled(); seeded.TrySetCanceled(); await Attempt(lifetime.CancelAsync);
        subscription?.Dispose();
        PortabilityOperation?.Cancellation.Cancel();
        // Drains any messages left in the subscription on the thread pool after it is disposed.
        await Attempt(() => Task.Run(() => { while (subscription?.TryRead(out _) == true) { } }));
        PortabilityOperation?.Cancellation.Dispose();
        // Each background task gets at most 4000 ms. WhenAny does not rethrow a fault of the
        // awaited task, so such a fault is not collected here.
        if (reader is not null) await Attempt(() => Task.WhenAny(reader, Task.Delay(4000)));
        if (catalogHydration is not null) await Attempt(() => Task.WhenAny(catalogHydration, Task.Delay(4000)));
        if (reportingDiscovery is not null) await Attempt(() => Task.WhenAny(reportingDiscovery, Task.Delay(4000)));
        if (reportingUnread is not null) await Attempt(() => Task.WhenAny(reportingUnread, Task.Delay(4000)));
        await AwaitPendingWorkAsync(errors);
        // lifetime is disposed only after every task that linked to its token has been awaited.
        lifetime.Dispose();
        // All collected cleanup failures are raised together once every step has been tried.
        if (errors.Count != 0) throw new AggregateException("Studio disposal attempted all acquired cleanup.", errors);
    }
    internal DesktopLifetimeState DesktopState { get; private set; }
    internal string DesktopStatus { get; private set; }
    /// <summary>
    /// A localized presentation, when present, takes precedence over the raw status text.
    /// </summary>
    internal string DesktopDisplayStatus => desktopStatusPresentation?.ToString() ?? DesktopStatus;
    internal void ReportDesktopLifetime(DesktopLifetimeState state, string status, NorreVio.Localization.LocalizedMessage presentation = null) {
        DesktopState = state; DesktopStatus = status; desktopStatusPresentation = presentation;
        Notify();
    }
}
