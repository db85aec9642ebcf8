/*
 * Runs the Studio shell's preview toggling, input retirement, Community origin handling and On
 * Demand timeout authoring, keeping their shared state on the dispatcher thread. Dispatcher-bound
 * members call VerifyAccess first, and state changes end with Notify(null) so bindings repaint.
 * The origin registry from ConfigureCommunityOrigins decides which cards are locked, how the
 * catalog filter splits them and whether a Community import can pin an origin. An import may also
 * replace an older copy, but only after the new copy's origin is saved and the old copy passes
 * fresh checks. Timeout text lives in per-Profile drafts in timeoutDrafts until CommitTimeout
 * parses it and sends the whole behavior through the session.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Desktop;
using NorreVio.Input;
using NorreVio.Reporting.Client;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Threading;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    public async Task ToggleReadOnlyPreviewAsync(SlotTarget target, long revision, Guid variantId)
    {
        dispatcher.VerifyAccess();
        // The key combines Profile, slot and variant, so a second toggle of the same preview while
        // one is in flight is dropped at the Add below, while other previews can still run.
        var key = $"Preview:{target.ProfileId}:{target}:{variantId}";
        if (!pendingAuthoring.Add(key)) return;
        // The navigation generation is captured so that a failure arriving after the user has
        // navigated away does not overwrite the status of the new view.
        var navigation = navigationGeneration;
        AuthoringFailure = null;
        Notify(null);
        // The session call runs on the thread pool. The task is kept in authoringWork until the
        // finally block removes it.
        var work = Task.Run(() => session.ToggleReadOnlyPreview(target, revision, variantId));
        authoringWork.Add(work);
        // Only exceptions other than OutOfMemoryException are caught and turned into a status;
        // that one propagates to the caller.
        try { await work; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed && navigation == navigationGeneration)
            {
                AuthoringFailure = AuthoringTechnicalDetails = exception.ToString();
                AuthoringStatus = "Preview could not finish. Check the affected item and Review Issues before retrying.";
                AuthoringStatusDisplay = WorkspaceText.T("Authoring.Failed", WorkspaceText.Operation("Preview"));
                Notify(null);
            }
        }
        finally
        {
            // The finally block always frees the key, so a failed or cancelled toggle never blocks
            // a later retry of the same preview.
            authoringWork.Remove(work);
            pendingAuthoring.Remove(key);
            if (!disposed) Notify(null);
        }
    }

    /// <summary>
    /// True while either local activation or deactivation request flag is set, or while the session
    /// view itself reports a Profile transition.
    /// </summary>
    public bool IsProfileTransitionPending
        => activationRequestPending || deactivationRequestPending || session.View.ProfileTransitionPending;

    /// <summary>
    /// ??= stores the first task, so retirement starts once and every later caller awaits that same
    /// task, including its fault if it failed.
    /// </summary>
    internal Task RetireInputAsync() => inputRetirement ??= CloseAuthoringCoreAsync();
    private Task CloseAuthoringAsync() => RetireInputAsync();
    private async Task CloseAuthoringCoreAsync()
    {
        // Errors are collected instead of thrown at once, so the capture observer is still retired
        // when the keyboard step fails.
        var errors = new List<Exception>();
        // The keyboard is disposed before its scope transition is awaited, so the transition being
        // awaited is the one that disposal ends.
        Keyboard.Dispose();
        try { await Keyboard.ScopeTransition; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { errors.Add(exception); }
        var observer = captureObserver;
        if (observer is not null)
        {
            try { await observer.DisposeAsync(); } catch (Exception exception) when (exception is not OutOfMemoryException) { errors.Add(exception); }
            // The pump is awaited and captureObserver cleared only when the observer confirms
            // completion. Otherwise the field stays set and an error records that retirement is
            // unconfirmed.
            if (observer.Completion.IsCompleted)
            {
                try { await observerPump!; } catch (Exception exception) when (exception is not OutOfMemoryException) { errors.Add(exception); }
                captureObserver = null;
            }
            else errors.Add(new InvalidOperationException("Capture observer retirement is unconfirmed; its observation pump remains owned."));
        }
        // Any collected failure is thrown as one AggregateException. Because the task is cached,
        // every caller of RetireInputAsync observes it.
        if (errors.Count != 0) throw new AggregateException("Studio input retirement failed or is uncertain.", errors);
    }

    /// <summary>
    /// Pairs a draft with an optional display-ready error. When ErrorDisplay is null,
    /// TimeoutErrorDisplay falls back to the draft's plain Error text.
    /// </summary>
    private sealed record TimeoutDraftState(StudioTimeoutDraft Draft, object? ErrorDisplay = null);

    // null = Community registry unavailable; gated paths then refuse.
    internal StudioCommunityOrigins? Origins { get; private set; }

    /// <summary>Opens the origin registry for the local Profile root.</summary>
    internal void ConfigureCommunityOrigins(string profileRoot)
    {
        dispatcher.VerifyAccess();
        // The registry is opened before Refilter because the lock status that the catalog filter
        // reads depends on it.
        Origins = StudioCommunityOrigins.Open(profileRoot);
        Refilter();
        Notify(null);
    }

    internal CommunityOrigin? OriginOf(Guid profile) => Origins?.Get(profile);

    /// <summary>The origin of this card's Profile if it is a Community download — the only
    /// locked kind — else null.</summary>
    internal CommunityOrigin? DownloadOriginOf(Guid profile)
    {
        var origin = OriginOf(profile);
        // Only Downloaded origins count. A Published origin yields null here, so owned
        // publications stay unlocked.
        return origin is not null && origin.Kind == CommunityOriginKind.Downloaded ? origin : null;
    }

    /// <summary>
    /// With no registry, no Profile is locked. The Owned filter then shows every card and the
    /// Community filter shows none.
    /// </summary>
    internal bool IsCommunityLocked(Guid profile) => DownloadOriginOf(profile) is not null;

    /// <summary>The Profiles-page filter over the loaded catalog.</summary>
    public StudioCatalogFilter CatalogFilter
    {
        get => catalogFilter;
        set
        {
            dispatcher.VerifyAccess();
            // Setting the same filter returns early, so cover loads are not cancelled for nothing.
            if (value == catalogFilter) return;
            catalogFilter = value;
            // CancelCover is called on every card before refiltering, because the visible set is
            // about to change.
            foreach (var each in cards.Values) CancelCover(each);
            Refilter();
            Notify(nameof(CatalogFilter));
        }
    }

    /// <summary>
    /// Counts only downloaded copies; Profiles with a Published origin are not included.
    /// </summary>
    internal int CommunityProfileCount => Profiles.Count(p => IsCommunityLocked(p.ProfileId));
    /// <summary>
    /// Owned keeps every card without a downloaded origin, including owned publications. Any filter
    /// value other than Owned or Community shows all cards.
    /// </summary>
    private bool MatchesCatalogFilter(StudioProfileCard card) => catalogFilter switch
    {
        StudioCatalogFilter.Owned => !IsCommunityLocked(card.ProfileId),
        StudioCatalogFilter.Community => IsCommunityLocked(card.ProfileId),
        _ => true,
    };

    /// <summary>Everything local connected to one Community item: the downloaded copies that
    /// still have a card, and whether an update is waiting.</summary>
    internal CommunityLocalState LocalCommunityState(Guid item)
    {
        // A missing registry gives an empty snapshot, which yields no copies and no pending
        // update.
        var pinned = Origins?.Snapshot() ?? Array.Empty<KeyValuePair<Guid, CommunityOrigin>>();
        var copies = pinned.Where(p => p.Value.Kind == CommunityOriginKind.Downloaded
                                       && p.Value.ItemId == item && cards.ContainsKey(p.Key))
            .Select(p => new CommunityLocalCopy(p.Key, cards[p.Key].Name, p.Value)).ToArray();
        // Candidate IDs go into a set for the Any test below. For example, if Profile P is pinned
        // as a download of this item and P is an import candidate with no card, the update flag is
        // true.
        var candidates = session.ImportCandidates
            .Select(c => c.Profile.Id).ToHashSet();
        // An update is waiting when a downloaded origin of this item belongs to an import
        // candidate that has no card yet.
        bool update = pinned.Any(p => p.Value.Kind == CommunityOriginKind.Downloaded
                                      && p.Value.ItemId == item && candidates.Contains(p.Key)
                                      && !cards.ContainsKey(p.Key));
        return new CommunityLocalState(copies, update);
    }

    /// <summary>True when this Profile is active, open in Edit, converting audio, or a
    /// portability operation is pending.</summary>
    internal bool CommunityOverwriteBlocked(Guid profile)
        => session.View.ActiveProfile == profile
           || (session.View.InteractionState && session.Workspace?.ProfileId == profile)
           || IsConvertingAudio(profile)
           || PortabilityOperation is { Pending: true }; // import/convert into it

    /// <summary>Imports one Community package, records its origin, then (only for Replace)
    /// removes the old copy.</summary>
    internal async Task<CommunityImportOutcome> ImportCommunityPackageAsync(
        string path, CommunityEntry entry, int version, string packageSha256, Guid? replace, bool own = false)
    {
        dispatcher.VerifyAccess();
        var origins = Origins;
        // A missing or unavailable registry throws rather than returning an outcome, because no
        // origin could be pinned for the import.
        if (origins is not { Available: true })
            throw new InvalidOperationException("The Community origin registry is unavailable.");
        // The replace target is checked before importing, so a blocked old copy stops the whole
        // operation and nothing is imported.
        if (replace is Guid re && CommunityOverwriteBlocked(re))
            throw new CommunityOverwriteRefused();
        StudioPortabilityOperation operation;
        // If the import itself fails, the outcome carries only the exception; no origin is written
        // and no copy is removed.
        try { operation = await ImportAsync(path); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Repaint the catalog with the terminal import state.
            Refilter(); Notify(null);
            return new CommunityImportOutcome(null, null, null, false, false, false, false, exception);
        }
        var result = operation.Import;
        // The new ID comes from the imported Profile, or else from a candidate when the import
        // only staged one.
        var newId = result?.Profile?.Content.Id ?? result?.Candidate?.Profile.Id;
        var newName = result?.Profile?.Content.Name ?? result?.Candidate?.Profile.Name;
        bool saved = false;
        Exception? originFailure = null;
        if (newId is Guid fresh)
        {
            // With own set, the origin is Published and credited to the signed-in account, falling
            // back to the entry's author. Otherwise it is Downloaded and credited to the entry's
            // author.
            var origin = own
                ? new CommunityOrigin(CommunityOriginKind.Published, entry.ItemId, version,
                    Community.Me?.AuthorId ?? entry.Author.AuthorId,
                    StudioCommunityOrigins.BoundedName(Community.Me?.DisplayName ?? entry.Author.DisplayName),
                    packageSha256, DateTimeOffset.UtcNow)
                : new CommunityOrigin(CommunityOriginKind.Downloaded, entry.ItemId, version,
                    entry.Author.AuthorId, StudioCommunityOrigins.BoundedName(entry.Author.DisplayName),
                    packageSha256, DateTimeOffset.UtcNow);
            // A refused registry write may be transient, so retry before conceding.
            for (int attempt = 1; attempt <= 3 && !saved; attempt++)
            {
                // Up to three attempts are made, waiting 200 ms after the first failure and 400 ms
                // after the second. After the third failure saved stays false and originFailure
                // holds the last exception.
                try { origins.Set(fresh, origin); saved = true; }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    originFailure = exception;
                    if (attempt < 3) await Task.Delay(200 * attempt);
                }
            }
            // Repaint the new card so it shows its Community badge and lock.
            if (cards.TryGetValue(fresh, out var freshCard)) freshCard.Changed();
        }

        bool oldRemoved = false;
        Exception? removalFailure = null;
        // Replacement is attempted only when the import produced a full Profile. A candidate-only
        // result leaves the old copy, and the outcome reports it as kept.
        if (replace is Guid old && result?.Profile is not null)
        {
            if (!saved)
            {
                // Without an origin pin for the new copy the old copy is kept.
                removalFailure = new IOException("The new copy's Community origin was not saved; the replaced copy was kept.", originFailure);
            }
            else
            {
                // Removal waits for the new copy to settle, then re-checks the old copy (the
                // user may have opened, edited or activated it).
                try
                {
                    var settle = Stopwatch.StartNew();
                    // Polls every 100 ms for up to 60 seconds while the convergence gate is
                    // waiting. It then waits another 250 ms and checks again, so a gate that
                    // reopens right away still keeps the old copy.
                    while (settle.Elapsed < TimeSpan.FromSeconds(60) && ConvergenceGateWaiting())
                        await Task.Delay(100);
                    await Task.Delay(250);
                    if (ConvergenceGateWaiting())
                    {
                        removalFailure = new TimeoutException("The new copy is still being validated; the replaced copy was kept.");
                    }
                    else if (CommunityOverwriteBlocked(old))
                    {
                        removalFailure = new InvalidOperationException("The replaced Profile became active, open in Edit or busy.");
                    }
                    else
                    {
                        // A failed removal leaves the old copy in place; the new copy keeps its
                        // confirmed origin pin either way.
                        try { await session.DeleteProfileAsync(old); }
                        catch (Exception exception) when (exception is not OutOfMemoryException) { removalFailure = exception; }
                        var snapshot = session.View.Profiles;
                        // Removal is judged by the session's Profile list, not by whether the
                        // delete threw. A delete that throws but still removes the Profile counts
                        // as removed.
                        oldRemoved = !snapshot.Contains(old);
                        if (oldRemoved)
                        {
                            // The replaced copy's draft and origin go with it; a failed origin
                            // removal is recorded, not raised.
                            timeoutDrafts.Remove(old);
                            try { origins.Remove(old); }
                            catch (Exception exception) when (exception is not OutOfMemoryException) { Community.RecordFailure(exception); }
                        }
                    }
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // The outer catch keeps any earlier failure and recomputes oldRemoved from the
                    // live Profile list.
                    removalFailure ??= exception;
                    oldRemoved = !session.View.Profiles.Contains(old);
                }
            }
        }

        // Removal failures are recorded through Community.RecordFailure and reported in the
        // outcome, not thrown.
        if (removalFailure is not null) Community.RecordFailure(removalFailure);
        Refilter();
        Notify(null);
        // The flags report a full import, a candidate-only import, removal of the old copy and
        // whether the origin was saved. ReplacedKept is true whenever a replace was requested and
        // the old copy still exists.
        return new CommunityImportOutcome(operation, newId, newName,
            result?.Profile is not null, result?.Profile is null && result?.Candidate is not null,
            oldRemoved, saved, null, originFailure)
        {
            ReplacedKept = replace is not null && !oldRemoved,
            RemovalFailure = removalFailure,
        };
    }

    /// <summary>The origin of this card's Profile if it is an owned Community publication,
    /// else null.</summary>
    internal CommunityOrigin? PublishedOriginOf(Guid profile)
    {
        // Mirrors DownloadOriginOf, but keeps only Published origins.
        var origin = OriginOf(profile);
        return origin is not null && origin.Kind == CommunityOriginKind.Published ? origin : null;
    }

    /// <summary>The local owned-publication copy of an item: highest version first, then by
    /// name.</summary>
    internal CommunityLocalCopy LocalPublishedCopy(Guid item)
        => (Origins?.Snapshot() ?? Array.Empty<KeyValuePair<Guid, CommunityOrigin>>())
            .Where(p => p.Value.Kind == CommunityOriginKind.Published && p.Value.ItemId == item
                        && cards.ContainsKey(p.Key))
            .Select(p => new CommunityLocalCopy(p.Key, cards[p.Key].Name, p.Value))
            .OrderByDescending(c => c.Origin.Version).ThenBy(c => c.Name,
                StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();

    /// <summary>Whether an owned-publication copy of an item exists.</summary>
    internal bool HasLocalPublishedCopy(Guid item) => LocalPublishedCopy(item) is not null;

    internal event Action? CommunityPublished;
    /// <summary>
    /// Subscribers are invoked on the calling thread; nothing is raised when there are none.
    /// </summary>
    internal void NotifyCommunityPublished() => CommunityPublished?.Invoke();
    internal StudioCoverLoader CoverLoader => covers;

    public StudioTimeoutDraft? TimeoutDraft(Guid profileId) => timeoutDrafts.GetValueOrDefault(profileId)?.Draft;
    /// <summary>
    /// The display-ready error is preferred, then the plain draft error. With no draft, or a draft
    /// without errors, the result is an empty string.
    /// </summary>
    internal object TimeoutErrorDisplay(Guid profileId) => timeoutDrafts.GetValueOrDefault(profileId) is { } draft ? draft.ErrorDisplay ?? draft.Draft.Error ?? "" : "";
    /// <summary>
    /// Only a draft for the Profile open in the workspace counts. Drafts kept for other Profiles do
    /// not.
    /// </summary>
    public bool HasTimeoutDraft => Workspace is StudioWorkspacePresentation presentation
        && timeoutDrafts.ContainsKey(presentation.ProfileId);
    /// <summary>
    /// An open draft yields one diagnostic that blocks export, duplication and cover changes until
    /// the text is resolved.
    /// </summary>
    public IEnumerable<ProfileCopyDiagnostic> TimeoutCopyIssues() => HasTimeoutDraft
        ? [PortabilityText.CopyDraft("Draft.Timeout", "Resolve the retained On Demand timeout text before exporting, duplicating or changing the cover.")]
        : [];
    /// <summary>
    /// Empty while the overlay host is Available; otherwise the stored availability text is shown.
    /// </summary>
    public string CurrentBehaviorRuntimeAvailability => Projection?.Overlay?.HostAvailability == OverlayHostAvailability.Available
        ? "" : BehaviorRuntimeAvailability;
    internal object BehaviorRuntimeDisplay => Projection?.Overlay?.HostAvailability == OverlayHostAvailability.Available
        ? "" : WorkspaceText.T("Behavior.RuntimeUnavailable");
    public void EditTimeoutText(Guid profileId, string text, CultureInfo culture)
    {
        dispatcher.VerifyAccess();
        // Returns silently when disposed, when another Profile or a read-only workspace is open,
        // or when the session has no behavior publication for the Profile.
        if (disposed || Workspace is not { } presentation || presentation.ProfileId != profileId
            || presentation.IsReadOnly || session.GetBehaviorPublication(profileId) is not { } publication) return;
        var existing = TimeoutDraft(profileId);
        // The original value is kept from the first edit, so CommitTimeout can detect a change
        // made elsewhere while the draft was open.
        var original = existing?.OriginalMilliseconds ?? publication.Working.OnDemandTimeoutMilliseconds;
        // Once a draft exists, its culture is kept, so the text is always parsed with the culture
        // it was typed in.
        if (existing is not null) culture = CultureInfo.GetCultureInfo(existing.Culture);
        // Typing back exactly the effective value, formatted in that culture, discards the draft,
        // unless it is flagged as needing an edit after a conflict.
        if (existing?.RequiresEdit != true && text == StudioTimeoutText.Format(publication.Working.OnDemandTimeoutMilliseconds, culture))
        {
            if (timeoutDrafts.Remove(profileId)) Notify(null);
            return;
        }
        // Parsing here only produces the error; the parsed value is discarded. The draft is stored
        // even when the text is invalid, and RequiresEdit is reset to false.
        StudioTimeoutText.TryParse(text, culture, out _, out var error, out var errorDisplay);
        timeoutDrafts[profileId] = new TimeoutDraftState(new StudioTimeoutDraft(text, culture.Name, original, error, false), errorDisplay);
        Notify(null);
    }
    private WorkspaceAuthoringContext? BehaviorContext(Guid id)
    {
        // Yields a context only for the editable workspace Profile, with a capability the session
        // still treats as current and a working Profile8 to supply the revision.
        if (disposed || Workspace is not { } presentation || presentation.ProfileId != id
            || presentation.IsReadOnly || workspaceEvidence?.Capability is not { } capability
            || !session.IsWorkspaceCurrent(capability)
            || session.GetProfileState(id).Working?.Profile8 is not { } profile) return null;
        return new WorkspaceAuthoringContext(capability, profile.Content.Revision);
    }
    public WorkspaceAuthoringResult? SetBehavior(Guid id, ProfileBehaviorField field, ProfileBehavior value)
    {
        dispatcher.VerifyAccess();
        var context = BehaviorContext(id);
        if (context is null) return null;
        // The result is stored and mapped to a status. PendingCommit shows as checking, an
        // accepted result as applied, and anything else as refused.
        var result = session.SetWorkspaceBehavior(context, field, value);
        LastAuthoringResult = result;
        AuthoringStatus = $"Last action · Overlay gameplay behavior: {result.Disposition}";
        AuthoringStatusDisplay = WorkspaceText.T("Authoring.Result", WorkspaceText.T("Behavior.Heading"),
            WorkspaceText.T(result.Disposition == WorkspaceAuthoringDisposition.PendingCommit ? "Authoring.Checking" : result.Accepted ? "Authoring.Applied" : "Authoring.Refused"));
        Notify(null);
        return result;
    }
    public WorkspaceAuthoringResult? CommitTimeout(Guid id)
    {
        dispatcher.VerifyAccess();
        if (TimeoutDraft(id) is not { } draft || BehaviorContext(id) is not { } context) return null;
        // A draft flagged after a conflict cannot be committed until the user edits it;
        // EditTimeoutText clears that flag.
        if (draft.RequiresEdit) return null;
        // Invalid text keeps the draft, attaches the parse error and sends nothing to the session.
        if (!StudioTimeoutText.TryParse(draft.Text, CultureInfo.GetCultureInfo(draft.Culture), out var milliseconds, out var error, out var errorDisplay))
        {
            timeoutDrafts[id] = new TimeoutDraftState(draft with { Error = error }, errorDisplay);
            Notify(null);
            return null;
        }
        var currentPublication = session.GetBehaviorPublication(id)!;
        // A conflict needs the current value to differ from both the draft's original and the
        // parsed value. With original 5000, a current 8000 and a draft of 3000, the draft is
        // rebased to 8000 and flagged. A draft of 8000 commits normally.
        if (currentPublication.Working.OnDemandTimeoutMilliseconds != draft.OriginalMilliseconds
            && currentPublication.Working.OnDemandTimeoutMilliseconds != milliseconds)
        {
            timeoutDrafts[id] = new TimeoutDraftState(draft with
            {
                Error = "The timeout changed while this draft was open. Your text is retained; review the current Effective value before editing again.",
                OriginalMilliseconds = currentPublication.Working.OnDemandTimeoutMilliseconds,
                RequiresEdit = true,
            }, WorkspaceText.T("Behavior.Timeout.Changed"));
            Notify(null);
            return null;
        }
        // The whole working behavior is sent with only the timeout replaced, so other fields keep
        // their current values.
        var result = session.SetWorkspaceBehavior(context, ProfileBehaviorField.OnDemandTimeoutMilliseconds,
            currentPublication.Working with { OnDemandTimeoutMilliseconds = milliseconds });
        LastAuthoringResult = result;
        // An accepted result removes the draft. A refusal keeps the text and joins the result's
        // issue explanations into its error.
        if (result.Accepted) timeoutDrafts.Remove(id);
        else timeoutDrafts[id] = new TimeoutDraftState(draft with
        {
            Error = string.Join(" ", result.Issues.Select(StudioDiagnosticProjection.Explanation)),
        }, WorkspaceText.Join(" ", result.Issues.Select(StudioDiagnosticProjection.ExplanationDisplay).ToArray()));
        AuthoringTechnicalDetails = result.ToString();
        AuthoringStatus = result.Accepted ? "On Demand timeout applied. Check Save status for disk confirmation." : "On Demand timeout was not applied. Review the field and its current issues.";
        AuthoringStatusDisplay = WorkspaceText.T(result.Accepted ? "Behavior.Timeout.Applied" : "Behavior.Timeout.NotApplied");
        Notify(null);
        return result;
    }
    public NorreVio.Core.Application.ProfileBehaviorPublication? BehaviorPublication
        => Workspace is { } presentation ? session.GetBehaviorPublication(presentation.ProfileId) : null;
    public string TacticalConfigurationDescription
        => BehaviorPublication is not { } publication ? "" : (publication.WorkingConfiguration ?? publication.Configuration).Status switch
        {
            TacticalMouseConfigurationStatus.PreferenceOff => "",
            TacticalMouseConfigurationStatus.DormantStyle => "Tactical Mouse is enabled, but requires the Tactical style." + (publication.Working.Visibility == OverlayVisibility.OnDemand ? "" : " On Demand visibility is also required."),
            TacticalMouseConfigurationStatus.DormantVisibility => "Tactical Mouse requires On Demand visibility.",
            TacticalMouseConfigurationStatus.DormantNoPages => "Add a Page to use Tactical Mouse.",
            TacticalMouseConfigurationStatus.DormantNoPageBinding => "Choose a hold key and a Next Page key.",
            TacticalMouseConfigurationStatus.ConfigurationEligible => "",
            TacticalMouseConfigurationStatus.BindingConflict => "Tactical keys conflict with an existing assignment. Choose another key.",
            _ => "Review this Profile's Tactical Mouse settings.",
        };
    /// <summary>
    /// The localized counterpart of the description above, mapping the same statuses to text keys.
    /// </summary>
    internal static object TacticalDescriptionDisplay(NorreVio.Core.Application.ProfileBehaviorPublication? publication)
        => publication is null ? "" : (publication.WorkingConfiguration ?? publication.Configuration).Status switch
        {
            TacticalMouseConfigurationStatus.PreferenceOff or TacticalMouseConfigurationStatus.ConfigurationEligible => "",
            TacticalMouseConfigurationStatus.DormantStyle => WorkspaceText.T(publication.Working.Visibility == OverlayVisibility.OnDemand ? "Behavior.Tactical.Style" : "Behavior.Tactical.StyleAndVisibility"),
            TacticalMouseConfigurationStatus.DormantVisibility => WorkspaceText.T("Behavior.Tactical.Visibility"),
            TacticalMouseConfigurationStatus.DormantNoPages => WorkspaceText.T("Behavior.Tactical.AddPage"),
            TacticalMouseConfigurationStatus.DormantNoPageBinding => WorkspaceText.T("Behavior.Tactical.Keys"),
            TacticalMouseConfigurationStatus.BindingConflict => WorkspaceText.T("Behavior.Tactical.Conflict"),
            _ => WorkspaceText.T("Behavior.Tactical.Review"),
        };
    /// <summary>
    /// Recomputed on every read from the workspace Profile's current publication.
    /// </summary>
    internal object TacticalConfigurationDisplay => TacticalDescriptionDisplay(BehaviorPublication);
}
