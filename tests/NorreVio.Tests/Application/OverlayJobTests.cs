/*
 * Exercises the overlay through ApplicationSession with a hand-written host. OverlayHost connects
 * itself as the IOverlayHost and runs each host request under one lock, as a dispatcher would. On
 * each overlay publication for its window generation, it presents the session's snapshot and
 * reports geometry and presentation back. EditorWindow makes the appearance editor's calls,
 * committing patches against a base it keeps current. The tests author profiles with AuthorAsync,
 * then feed keys built by Key and PressAsync, whose instance counters give each observation a
 * rising sequence and native number.
 */
using System.Diagnostics;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Tests.Audio;
using static NorreVio.Tests.Application.StudioRoute;

namespace NorreVio.Tests.Application;

/// <summary>The overlay's jobs through the calls WpfOverlayHost, AppearanceEditorWindow and ProductKeyboardInput (with
/// KeyboardRouting) make, on the session composed as the Studio composes it.</summary>
public sealed class OverlayJobTests : IDisposable
{
    /// <summary>
    /// Scan codes for the toggle hotkey and for the tactical hold and navigation keys.
    /// </summary>
    const int ToggleKey = 0x44, HoldKey = 0x2F, NextKey = 0x30;
    readonly AudioInput input = new();
    /// <summary>
    /// One observation source shared by tactical input registration, key observations and mouse
    /// admissions.
    /// </summary>
    readonly Guid source = Guid.NewGuid();
    /// <summary>
    /// sequence rises with every key observation; cycle rises only on a key down, so a press and
    /// its release share one cycle number.
    /// </summary>
    long sequence, cycle;
    /// <summary>
    /// Native event numbers, raised before each key observation and each mouse admission or
    /// observation, starting above 1000.
    /// </summary>
    uint native = 1000;

    public void Dispose() => input.Dispose();

    [Fact]
    public async Task The_overlay_is_shown_paged_edited_switched_by_its_picker_and_closed_by_the_toggle_hotkey()
    {
        await using var route = await OpenAsync();
        var session = route.Session;
        var alpha = await AuthorAsync(session, "Alpha", pages: 2);
        var beta = await AuthorAsync(session, "Beta", pages: 1);
        // The toggle hotkey is reviewed, then confirmed by the review's id, before any toggling.
        Assert.Equal(BindingConfirmation.Applied, session.ConfirmGlobalBinding(
            session.ReviewGlobalBinding(GlobalAction.ToggleInteraction, new Binding(ToggleKey)).Id, true));
        Assert.Equal(ApplicationCommandDisposition.Accepted, (await session.ActivateProfileAsync(alpha, session.ContextGeneration)).Disposition);
        session.RegisterTacticalInput(source, true);
        using var host = new OverlayHost(session);
        // The host's constructor connects it; this waits until the session confirms the overlay
        // visible.
        await Until(() => session.GetOverlaySnapshot(), v => v.VisibleConfirmed);

        await PressAsync(session, ToggleKey, interactionOnly: false);
        // Waits for the interaction toggle to settle with the profile picker entry available.
        var view = await Until(() => session.GetOverlaySnapshot(), v => v is { InteractionState: true, InteractionTransition: false, VisibleConfirmed: true, ProfileSelectionEntry: not null });
        // Alpha has two pages, so paging forward from the first lands on ordinal 2.
        Assert.Equal(ApplicationCommandDisposition.Changed, session.NavigateInteractionPage(view.InteractionPageNavigation!, forward: true).Disposition);
        Assert.Equal(2, session.GetOverlaySnapshot().PageOrdinal);

        view = session.GetOverlaySnapshot();
        // Selection goes through the picker entry taken from the current snapshot.
        var switched = await session.SelectInteractionProfileAsync(beta, view.ProfileSelectionEntry!).WaitAsync(Patience);
        Assert.True(switched.Disposition == ApplicationCommandDisposition.Accepted, switched.DiagnosticCode);
        // Waits until Beta is the presented profile and an appearance entry exists.
        view = await Until(() => session.GetOverlaySnapshot(), v => v is { PresentationProfileId: { } shown, VisibleConfirmed: true, AppearanceEntry: not null } && shown == beta);

        var opened = await session.OpenAppearanceFromInteractionAsync(view.AppearanceEntry!).WaitAsync(Patience);
        Assert.True(opened.Disposition == ApplicationCommandDisposition.Accepted, opened.DiagnosticCode);
        // The host creates the editor while executing the OpenEditor request.
        var editor = Assert.IsType<EditorWindow>(host.Editor);
        Assert.True(editor.Commit(new SetAppearanceScale(1.25)));
        // Polls the stored document until the 1.25 scale is persisted; Result blocks inside each
        // poll.
        await Until(() => route.Profiles.LoadProfile8Async(beta).Result.Document, p => p.Appearance.Scale == 1.25);
        await editor.CloseAsync();
        // CloseAsync removes the editor from the host once the session accepts the close.
        Assert.Null(host.Editor);
        // The session must also drop its editor generation and open confirmation.
        await Until(() => session.GetOverlaySnapshot(), v => v is { EditorGeneration: null, EditorOpenConfirmed: false });

        // The second toggle press is sent as interaction-only, with interaction now on.
        await PressAsync(session, ToggleKey, interactionOnly: true);
        await Until(() => session.GetOverlaySnapshot(), v => v is { InteractionState: false, InteractionTransition: false });
        // Switching in the picker left Beta as the active profile after interaction closes.
        Assert.Equal(beta, session.View.ActiveProfile);
    }

    [Fact]
    public async Task A_radial_hold_with_mouse_movement_selects_and_plays_the_slot_under_the_cursor()
    {
        await using var route = await OpenAsync();
        var session = route.Session;
        session.RegisterTacticalInput(source, true);
        using var host = new OverlayHost(session);
        // Filled by the callback with page 0's slot ids in order.
        var slots = new List<Guid>();
        // Two slots on one page; the callback then adds tactical keys, OnDemand visibility,
        // tactical mouse and the Tactical style before the workspace is left.
        var gamma = await AuthorAsync(session, "Gamma", pages: 1, slots: 2, async (id, context) =>
        {
            slots.AddRange(session.GetProfileState(id).Working!.Content.Pages[0].Slots.Select(s => s.Id));
            Assert.True(session.SetWorkspaceBinding(context(), WorkspaceBindingField.TacticalHold, new Binding(HoldKey)).Accepted);
            Assert.True(session.SetWorkspaceBinding(context(), WorkspaceBindingField.TacticalNavigation, new Binding(NextKey)).Accepted);
            // Both behavior edits are built from this one snapshot, each naming the field it sets.
            var behavior = session.GetBehaviorPublication(id)!.Working;
            Assert.True(session.SetWorkspaceBehavior(context(), ProfileBehaviorField.Visibility, behavior with { Visibility = OverlayVisibility.OnDemand }).Accepted);
            Assert.True(session.SetWorkspaceBehavior(context(), ProfileBehaviorField.TacticalMouseEnabled, behavior with { TacticalMouseEnabled = true }).Accepted);
            // The appearance editor is opened through the overlay snapshot's interaction entry,
            // and the style is set there.
            var view = await Until(() => session.GetOverlaySnapshot(), v => v is { VisibleConfirmed: true, AppearanceEntry: not null });
            Assert.Equal(ApplicationCommandDisposition.Accepted, (await session.OpenAppearanceFromInteractionAsync(view.AppearanceEntry!).WaitAsync(Patience)).Disposition);
            Assert.True(host.Editor!.Commit(new SetAppearanceStyle(OverlayStyle.Tactical)));
            await host.Editor.CloseAsync();
        });
        // Integration, activation and gameplay admission all come before any key.
        await route.IntegrateAsync();
        Assert.Equal(ApplicationCommandDisposition.Accepted, (await session.ActivateProfileAsync(gamma, session.ContextGeneration)).Disposition);
        session.ConfirmGameplayAdmission(session.InputContext);

        var context = session.InputContext;
        // Relevance is inspected before the hold key is handled.
        Assert.NotNull(session.InspectInputRelevance(context, HoldKey, false));
        Assert.Equal(TriggerDisposition.RadialOpened, session.HandleObservedKey(Key(context, HoldKey, true), false, () => true).Disposition);
        // Waits for Selecting with a geometry generation, which depends on the Tactical geometry
        // the host reports from Present.
        var radial = await Until(() => session.GetRadialSession(), r => r is { Phase: RadialSessionPhase.Selecting, GeometryGeneration: not null });
        var id = radial.SessionId!.Value;
        // Admits mouse input for this radial session before any movement is observed.
        Assert.True(session.AdmitRadialMouse(new RadialMouseAdmission(source, id, Stopwatch.GetTimestamp(), ++native, 1, "Raw input")));
        // With two slots, Present lays slot 0's sector at 180 and slot 1's at 0, and the movement
        // here must target the second slot.
        Assert.True(session.ObserveRelativeMouse(new RelativeMouseObservation(source, id, 1, Stopwatch.GetTimestamp(), ++native, 1, 7, 60, 0)));
        Assert.Equal(slots[1], session.GetRadialSession().TargetSlotId);
        // Releasing the hold moves the radial to Releasing without playing yet.
        session.HandleObservedKey(Key(session.InputContext, HoldKey, false), false, () => true);
        Assert.Equal(RadialSessionPhase.Releasing, session.GetRadialSession().Phase);

        // The play is admitted here, when the release completes with the last key sequence number.
        var played = session.CompleteRadialRelease(source, id, sequence, true);
        Assert.Equal(TriggerDisposition.Admitted, played.Disposition);
        Assert.Equal(slots[1], played.Attempt!.Target.SlotId);
        Assert.True((await played.Operation!.Completion.WaitAsync(Patience)).Started);
        // Waits until a natural recording at the microphone holds a sample above 0.2 in magnitude.
        await Until(() => route.Host.Recordings(Microphone).FirstOrDefault(r => r.Natural), r => r.Frames.Any(f => Math.Abs(f) > 0.2f));
    }

    /// <summary>A Profile authored in the Studio's workspace, each page holding slots of one take each; then
    /// <paramref name="more"/> edits it before the workspace is left.</summary>
    async Task<Guid> AuthorAsync(ApplicationSession session, string name, int pages, int slots = 1,
        Func<Guid, Func<WorkspaceAuthoringContext>, Task>? more = null)
    {
        var id = await session.CreateProfileAsync(name);
        var observation = await session.InspectProfileWorkspaceAsync(id);
        var capability = (await session.OpenProfileWorkspaceAsync(id, observation.Token, Guid.NewGuid())).Capability!;
        await session.ResumeWorkspaceInteractionAsync(capability);
        // Reads the revision on every call, so each edit is made against the content the previous
        // edit left.
        WorkspaceAuthoringContext Context(Guid? page = null, SlotTarget? slot = null) =>
            new(capability, session.GetProfileState(id).Working!.Content.Revision, page, slot);
        // A new profile already has one page, so pages - 1 are added: with pages 2, one extra page
        // named Page 2.
        for (var index = 1; index < pages; index++)
            Assert.True(session.AddWorkspacePage(Context(), "Page " + (index + 1)).Accepted);
        // Page ids are read after the additions, so every page, including the first, receives
        // slots.
        foreach (var page in session.GetProfileState(id).Working!.Content.Pages.Select(p => p.Id))
            for (var index = 0; index < slots; index++)
            {
                var slot = session.AddWorkspaceSlot(Context(page), "Slot").AddedId!.Value;
                // Each slot gets one variant named Take from a wave with a fresh Guid name, so no
                // two takes share a file.
                var take = await session.AddWorkspaceVariantAsync(Context(page, new SlotTarget(id, new PageLocalLocation(page), slot)),
                    "Take", input.Wave(Guid.NewGuid() + ".wav", 48_000, 1, 0.3, 0.4f));
                Assert.True(take.Accepted, take.Disposition + " " + string.Join("; ", take.Issues));
            }
        // more receives the id and a factory for a context with no page and no slot.
        if (more is not null) await more(id, () => Context());
        // Leaving the workspace must be accepted before the id is returned.
        var exit = await session.ExitWorkspaceEditingAsync(capability);
        Assert.True(exit.Disposition == ApplicationCommandDisposition.Accepted, exit.DiagnosticCode);
        return id;
    }

    /// <summary>One press and release as KeyboardRouting delivers an observed key: relevance, then the decision.</summary>
    async Task PressAsync(ApplicationSession session, int scan, bool interactionOnly)
    {
        var context = session.InputContext;
        // Relevance must be inspected and be non-null before the key is handled.
        Assert.NotNull(session.InspectInputRelevance(context, scan, interactionOnly));
        // The down must resolve to a Command, and its InteractionCompletion is awaited before the
        // release.
        var result = session.HandleObservedKey(Key(context, scan, true), interactionOnly, () => true);
        Assert.True(result.Disposition == TriggerDisposition.Command, result.Disposition.ToString());
        await result.InteractionCompletion!.WaitAsync(Patience);
        // The release reads InputContext afresh, so it carries the context current after the
        // command; it passes the negated interactionOnly flag.
        session.HandleObservedKey(Key(session.InputContext, scan, false), !interactionOnly, () => true);
    }

    /// <summary>
    /// Stamps the input with the time, the shared source and the next sequence; a down opens a new
    /// cycle, a release reuses the current one, and every call takes the next native number.
    /// </summary>
    RadialKeyObservation Key(InputContextToken context, int scan, bool down) => new(
        new NormalizedInput(scan, Modifiers.None) { AcquiredTimestamp = Stopwatch.GetTimestamp(), ObservationSource = source, ObservationSequence = ++sequence },
        down, false, down ? ++cycle : cycle, 1, ++native, context, []);

    /// <summary>AppearanceEditorWindow's calls: its base on opening, one patch per control change, and the close
    /// the host's CloseFromUserAsync makes.</summary>
    internal sealed class EditorWindow(ApplicationSession session, AppearanceEditToken token, OverlayHost host)
    {
        /// <summary>
        /// The base fetched when the window is built; Commit depends on it and keeps it current.
        /// </summary>
        AppearanceBase? basis = session.RefreshAppearanceBase(token).Base;
        public AppearanceEditToken Token => token;

        /// <summary>
        /// Patches against the base's effective revision, base token and next request sequence.
        /// Afterwards the base comes from the result, else from a refresh, else stays as it was, so
        /// the next patch uses the newest sequence. NoChange counts as success.
        /// </summary>
        public bool Commit(AppearanceOperation operation)
        {
            // With no base there is nothing to patch against, so the commit reports failure.
            if (basis is not { } current) return false;
            var result = session.ApplyAppearancePatch(new AppearancePatchRequest(token.PageContext.ProfileId,
                token.PageContext.ContextGeneration, token, current.EffectiveRevision, current.BaseToken, current.NextRequestSequence, operation));
            basis = result.Base ?? session.RefreshAppearanceBase(token).Base ?? current;
            return result.Disposition is AppearanceDisposition.Accepted or AppearanceDisposition.NoChange;
        }

        public async Task CloseAsync()
        {
            // Only an accepted close removes this window from the host; a refused close leaves it
            // as host.Editor.
            if ((await session.CloseEditAppearanceAsync(token).WaitAsync(Patience)).Disposition == ApplicationCommandDisposition.Accepted)
                host.CloseEditor(token);
        }
    }

    /// <summary>Answers as WpfOverlayHost.ExecuteAsync does, one request at a time as its dispatcher runs them, with
    /// the window's visibility, the presented view and the open editor as its state; on each publication it reports
    /// what Present reports (the measured Tactical geometry and the presented page).</summary>
    internal sealed class OverlayHost : IOverlayHost, IDisposable
    {
        readonly ApplicationSession session;
        /// <summary>
        /// Lock taken for every request, publication and editor close, so they run one at a time as
        /// on a UI dispatcher.
        /// </summary>
        readonly object dispatcher = new();
        /// <summary>
        /// Cancelled by Dispose to end the publication loop.
        /// </summary>
        readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// generation is the window generation last connected; latestRequest is the highest request
        /// sequence queued, used to mark older requests stale; geometryGeneration rises whenever
        /// the measured page, page generation or style changes.
        /// </summary>
        long generation, latestRequest, geometryGeneration;
        (Guid?, long, OverlayStyle?) measured;
        /// <summary>
        /// Null between a retirement and the next connection, which makes every request inexact.
        /// </summary>
        OverlayHostToken? token;
        /// <summary>
        /// The last view accepted by Present; Result reports its page, page generation and profile
        /// revision.
        /// </summary>
        OverlayView? presented;
        bool visible;

        public OverlayHost(ApplicationSession session)
        {
            this.session = session;
            lock (dispatcher) PrepareWindow();
            // After connecting under the lock, publications are read in the background until
            // disposal; one for the connected window generation presents a fresh snapshot rather
            // than the publication itself.
            var subscription = session.SubscribeOverlay();
            _ = Task.Run(async () =>
            {
                await foreach (var publication in subscription.ReadAllAsync(lifetime.Token))
                    lock (dispatcher)
                        if (token?.WindowGeneration == publication.Overlay!.WindowGeneration) Present(session.GetOverlaySnapshot());
            });
        }

        public EditorWindow? Editor { get; private set; }

        public void Dispose() => lifetime.Cancel();

        void PrepareWindow()
        {
            // The new generation passes both the host's last one and the session's: with 2 here
            // and 5 in the snapshot it becomes 6.
            generation = Math.Max(generation, session.GetOverlaySnapshot().WindowGeneration ?? 0) + 1;
            token = session.ConnectOverlayHost(this, generation);
            // The sequence watermark restarts for the new connection.
            latestRequest = 0;
        }

        /// <summary>
        /// Clears the editor only if it is the one named, so closing an older editor leaves a newer
        /// one open.
        /// </summary>
        public void CloseEditor(AppearanceEditToken editor) { lock (dispatcher) if (Editor?.Token == editor) Editor = null; }

        public Task<OverlayHostResult> ExecuteAsync(OverlayHostRequest request, CancellationToken cancellation)
        {
            // The watermark is raised on the caller's thread before the work is queued, so a later
            // request makes an earlier queued one stale before it runs.
            lock (dispatcher) latestRequest = Math.Max(latestRequest, request.RequestSequence);
            return Task.Run(() => { lock (dispatcher) return Execute(request, cancellation); });
        }

        OverlayHostResult Execute(OverlayHostRequest request, CancellationToken cancellation)
        {
            // A request is exact only when it names the current connection token.
            bool exact = request.Host == token;
            // Visibility and editor state read true only for the exact host; the presented-page
            // fields come from the last presented view.
            OverlayHostResult Result(string? failure = null) => new(request.RequestId, request.Host, request.ProfileId,
                request.ContextGeneration, exact && visible, exact && Editor is not null, Editor?.Token.EditorGeneration, failure)
            { PresentedPageId = presented?.PresentationPageId, PresentedPageGeneration = presented?.PageGeneration ?? 0, PresentedProfileRevision = presented?.EffectiveProfileRevision };
            // An inexact request fails with nothing visible and no editor.
            if (!exact) return new(request.RequestId, request.Host, request.ProfileId, request.ContextGeneration, false, false, null, "Host lifetime retired or replaced.");
            // Retirement hides and forgets everything and disconnects; a new window connects only
            // when retirement was not cancelled, and the cancelled case reports the late closure.
            if (request.Operation == OverlayHostOperation.Retire)
            {
                (visible, Editor, presented) = (false, null, null);
                session.DisconnectOverlayHost(token!, cancellation.IsCancellationRequested ? "Retirement deadline elapsed; late HWND closure observed." : null, true);
                token = null;
                if (!cancellation.IsCancellationRequested) PrepareWindow();
                return new(request.RequestId, request.Host, request.ProfileId, request.ContextGeneration, false, false, null, null);
            }
            // An editor close is handled before the staleness check below applies to other
            // operations.
            if (request.Operation == OverlayHostOperation.CloseEditor && request.EditorToken is { } target)
            {
                if (Editor?.Token == target) Editor = null;
                else if (Editor is not null) return Result("Close names an obsolete editor generation.");
                var remaining = session.GetOverlaySnapshot();
                // The close counts as current only when it is uncancelled, the newest request,
                // current to the session, and the snapshot has no editor generation left; only
                // then may it hide and present.
                bool current = !cancellation.IsCancellationRequested && request.RequestSequence == latestRequest &&
                    session.IsOverlayEditorCleanupCurrent(request) && remaining.EditorGeneration is null;
                if (request.HideAfterEditorClose && current) visible = false;
                if (current) Present(remaining);
                return Result();
            }
            // Other operations are dropped if cancelled, overtaken by a newer sequence or no
            // longer current to the session.
            if (cancellation.IsCancellationRequested || request.RequestSequence != latestRequest || !session.IsOverlayHostRequestCurrent(request))
                return Result("Stale at Dispatcher execution.");
            if (request.Operation == OverlayHostOperation.Hide)
            {
                (visible, Editor) = (false, null);
                return Result();
            }
            // Show and OpenEditor present first and then check currency again, since the session
            // may have moved on during layout.
            Present(session.GetOverlaySnapshot());
            if (cancellation.IsCancellationRequested || !session.IsOverlayHostRequestCurrent(request))
                return Result("Request superseded during layout.");
            if (request.Operation == OverlayHostOperation.OpenEditor)
            {
                if (request.EditorToken is not { } editToken) return Result("Missing exact editor token.");
                // An editor with another edit token is dropped; one with the same token keeps its
                // window.
                if (Editor is not null && Editor.Token != editToken) Editor = null;
                visible = true;
                Editor ??= new EditorWindow(session, editToken, this);
            }
            else visible = true;
            // A request overtaken during presentation hides the window and drops the editor.
            if (cancellation.IsCancellationRequested || !session.IsOverlayHostRequestCurrent(request))
            {
                (visible, Editor) = (false, null);
                return Result("Request superseded during native presentation; owned presentation hidden.");
            }
            return Result();
        }

        /// <summary>WpfOverlayHost.Present's reports; the Tactical geometry is laid out as OverlayLayoutEngine
        /// places sectors (one per slot).</summary>
        void Present(OverlayView view)
        {
            // Nothing is presented without a connection, and a visible window already showing a
            // profile ignores a view of another profile or another context generation.
            if (token is not { } current || visible && presented?.PresentationProfileId is { } shown &&
                (view.PresentationProfileId != shown || view.ContextGeneration != presented.ContextGeneration)) return;
            presented = view;
            // presented is set before this gate, so an ineligible view, or one without appearance,
            // is recorded but reports nothing.
            if (view.OverlayEligibility != OverlayEligibility.Eligible || view.EffectiveAppearance is not { } appearance) return;
            OverlayPageGeometry? geometry = null;
            if (appearance.SelectedStyle == OverlayStyle.Tactical && view.PresentationProfileId is { } profile && view.PresentationPageId is { } page)
            {
                // The geometry generation advances only when page, page generation or style differ
                // from the last measurement.
                if (measured != (page, view.PageGeneration, appearance.SelectedStyle)) (measured, geometryGeneration) = ((page, view.PageGeneration, appearance.SelectedStyle), geometryGeneration + 1);
                var n = view.OrderedPageLocalSlots.Length;
                // Sector angles: one slot at -90 with width 110; two at 180 and 0 with width 130;
                // otherwise evenly spaced from -90, e.g. four at -90, 0, 90, 180, each 87 wide
                // (360 / 4 - 3).
                geometry = new(profile, page, view.ContextGeneration, view.PageGeneration, geometryGeneration, 110, 110, 100,
                    [.. view.OrderedPageLocalSlots.Select((s, i) => new OverlaySectorGeometry(s.SlotId,
                        n == 1 ? -90 : n == 2 ? i == 0 ? 180 : 0 : -90 + 360d * i / n, n == 1 ? 110 : n == 2 ? 130 : 360d / n - 3, 30, 100))]);
            }
            // Geometry is reported only when neither a temporary appearance context nor an
            // interaction page context is set.
            if (view.TemporaryAppearanceContext is null && view.InteractionPageContext is null && geometry is not null)
                session.ReportTacticalGeometry(current, view.PublicationSequence, geometry);
            // Presentation is reported only while visible and with both an active profile and an
            // active page.
            if (visible && view.ActiveProfileId is { } active && view.ActivePageId is { } activePage)
                session.ReportOverlayPresented(current, view.PublicationSequence, active, view.ContextGeneration, activePage, view.PageGeneration, true, geometry);
        }
    }
}
