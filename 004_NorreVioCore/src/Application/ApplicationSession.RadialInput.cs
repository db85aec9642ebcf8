/*
 * Handles radial keyboard and mouse input and its release into a Slot capture, all serialized on
 * the `gate` lock and checked against a 50 ms freshness window on `onDemandClock`. Keys reach
 * `HandleObservedKeyCore`, which filters stale, injected or duplicate input, records the last
 * accepted source and sequence, and routes the rest to `HandleInput`. Once a radial session
 * exists, `ReportTacticalGeometry` supplies the geometry, `AdmitRadialMouse` binds a mouse
 * response, and `ObserveRelativeMouse` moves the virtual X/Y inside the movement circle. A
 * control-key release moves the session to Releasing, and `CompleteRadialRelease` then resolves
 * the sector under X/Y and captures that Slot. Any broken ordering, DPI or generation rule cancels
 * the session through `CancelRadial` instead of guessing a target.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using ApplicationTask = System.Threading.Tasks.Task;
namespace NorreVio.Core.Application;
public sealed partial class ApplicationSession
{
    /// <summary>
    /// Single-use continuation for a global shortcut: it must belong to this session, and it is
    /// marked consumed before anything is revalidated.
    /// </summary>
    public TriggerResult CompleteRadialShortcutGlobal(RadialShortcutGlobal continuation, Func<bool> originCurrent)
    {
        lock (gate)
        {
            // Because `Consumed` is set before the checks below, a continuation that fails
            // revalidation cannot be retried; a second call returns Unbound.
            if (!ReferenceEquals(continuation.Owner, this) || continuation.Consumed) return new(TriggerDisposition.Unbound);
            continuation.Consumed = true;
            var key = continuation.Key;
            // Context, origin, source and freshness are rechecked here, and the current candidate
            // selection must still resolve to a global target with the same action. A timestamp
            // later than the clock reading, or one 60 ms old, yields Unbound.
            if (!InputContextCurrent(continuation.Relevance.Context) || !originCurrent() || key.Input.ObservationSource != tacticalInputSource || key.Input.AcquiredTimestamp is not { } acquiredShortcut || acquiredShortcut > onDemandClock.GetTimestamp() || onDemandClock.GetElapsedTime(acquiredShortcut).TotalMilliseconds > 50 || SelectInput(InputCandidates(), key.Input) is not GlobalInputTarget target || target.Action != continuation.Action)
                return new(TriggerDisposition.Unbound);
            // Interaction-only is forced off and no early capture is passed.
            return HandleInput(key.Input, false, key, null);
        }
    }
    public TriggerResult HandleObservedKey(RadialKeyObservation key, bool interactionOnly = false, Func<bool>? originCurrent = null) => HandleObservedKeyCore(key, interactionOnly, originCurrent, null);
    /// <summary>
    /// When `early` is set, shortcut handling and the radial bookkeeping are skipped: after the
    /// staleness checks the key goes straight to `HandleInput`.
    /// </summary>
    private TriggerResult HandleObservedKeyCore(RadialKeyObservation key, bool interactionOnly, Func<bool>? originCurrent, EarlyKeyboardCapture? early)
    {
        lock (gate)
        {
            if (early is null)
            {
                var shortcut = HandleRadialShortcut(key, originCurrent);
                if (shortcut is not null) return shortcut.Result;
            }
            // `&&` binds tighter than `||`, so `originCurrent` is only invoked when it was
            // supplied. Keys with no acquisition time, or with one later than the clock reading,
            // are refused.
            if (closing || key.Input.Injected || key.Input.ObservationSource != tacticalInputSource || originCurrent is not null && !originCurrent() || key.Input.AcquiredTimestamp is not { } acquired || acquired > onDemandClock.GetTimestamp()) return new(TriggerDisposition.Unbound);
            // Drops repeats or reorderings from the last accepted source. A null sequence compares
            // false under lifted `<=`, so it passes here and leaves `radialKeySequence` unchanged
            // at the assignment below.
            if (key.Input.ObservationSource == radialKeySource && key.Input.ObservationSequence <= radialKeySequence) return new(TriggerDisposition.Unbound);
            var age = onDemandClock.GetElapsedTime(acquired);
            // A stale key cancels the radial only if it was acquired at or after the session's
            // start key. A key 80 ms old that predates the session just returns Unbound.
            if (age.TotalMilliseconds > 50)
            {
                if (early is null && radial is { } fast && acquired >= fast.Start.Input.AcquiredTimestamp) CancelRadial("Input acquisition exceeded the declared freshness envelope.");
                return new(TriggerDisposition.Unbound);
            }
            if (early is not null) return HandleInput(key.Input, interactionOnly, key, early);
            // The source and sequence are recorded only for keys that passed freshness and are not
            // early captures.
            radialKeySource = key.Input.ObservationSource;
            radialKeySequence = key.Input.ObservationSequence ?? radialKeySequence;
            // While a Control or Alt radial is active, a modifier key-down whose modifier list
            // shows the scan code tested below with a nonzero cycle, and whose input carries
            // Control, cancels the session and is reported as handled.
            if (radial?.Modifier?.Category is Modifiers.Control or Modifiers.Alt && key.Down && key.Modifier)
            {
                if (key.Modifiers.Any(m => m.ScanCode == 0xE038 && m.Cycle > 0) && (key.Input.Modifiers & Modifiers.Control) != 0) { CancelRadial("AltGr-like modifier ownership became ambiguous."); return new(TriggerDisposition.Command); }
            }
            // Reserved-page handling for a matching key. A release in the reserved cycle clears
            // the reservation. A press in the same or an earlier cycle is swallowed unless it
            // selects a global target. A press in a later cycle clears the reservation and falls
            // through.
            if (reservedPageCycle is { } reservedPage && reservedPage.Source == key.Input.ObservationSource && reservedPage.Primary == key.Input.ScanCode)
            {
                if (!key.Down && key.Cycle == reservedPage.Cycle) reservedPageCycle = null;
                else if (key.Down && key.Cycle <= reservedPage.Cycle && SelectInput(InputCandidates(), key.Input) is not GlobalInputTarget) return new(TriggerDisposition.Unbound);
                else if (key.Down && key.Cycle > reservedPage.Cycle) reservedPageCycle = null;
            }
            // Only keys from the source that started the session can end its hold or trigger its
            // release.
            if (radial is { } session && key.Input.ObservationSource == session.Start.Input.ObservationSource)
            {
                if (!RadialCurrent(session)) CancelRadial("Current radial authority lost.");
                else
                {
                    // Releasing the navigation key in its own cycle only marks the primary as no
                    // longer held; the session continues.
                    if (!key.Down && key.Input.ScanCode == session.NavigationScan && key.Cycle == session.PrimaryCycle)
                    { session.PrimaryHeld = false; Publish(); return new(TriggerDisposition.Command); }
                    if (!key.Down && key.Input.ScanCode == session.ControlScan && key.Cycle == session.ControlCycle)
                    {
                        // A release can only select once the page is eligible, geometry is
                        // confirmed and a mouse response has been admitted; otherwise the session
                        // is cancelled.
                        if (!OrdinaryPageEligible || session.Geometry is null || session.Mouse is null) { CancelRadial("Release before current visible Page/geometry/mouse admission."); return new(TriggerDisposition.Command); }
                        // The native-time difference is truncated to a signed 32-bit value, so
                        // order follows wrapping arithmetic. Equal times give 0 and are treated as
                        // ambiguous.
                        if (session.LastMouseTime is { } mouse && unchecked((int)(key.NativeTime - mouse)) <= 0) { CancelRadial("Mouse/release ordering is ambiguous."); return new(TriggerDisposition.Command); }
                        session.Release = key;
                        // `Single` throws unless the active page id appears exactly once in the
                        // profile. The page is frozen here so `CompleteRadialRelease` can detect a
                        // later page switch.
                        session.ReleasePage = session.Profile.Pages.Single(p => p.Id == activePage);
                        // Releasing blocks keyboard Slots and stops geometry confirmation until
                        // `CompleteRadialRelease` or `CancelExpiredRadialRelease` settles it.
                        session.Phase = RadialSessionPhase.Releasing;
                        Publish();
                        return new(TriggerDisposition.Command);
                    }
                }
            }
            // Everything else must be a fresh, non-repeat key-down in the current input context.
            if (!key.Down || key.Input.Repeat || !InputContextCurrent(key.Context)) return new(TriggerDisposition.Unbound);
            // A modifier key proceeds only when it selects a tactical hold target.
            if (key.Modifier && SelectInput(InputCandidates(), key.Input) is not TacticalHoldInputTarget) return new(TriggerDisposition.Unbound);
            return HandleInput(key.Input, interactionOnly, key, early);
        }
    }
    /// <summary>
    /// Binds the pointer response to the live session. It is refused after a release was recorded,
    /// or when its barrier predates the session start. A DPI that differs from any confirmed
    /// geometry cancels the session.
    /// </summary>
    public bool AdmitRadialMouse(RadialMouseAdmission admission)
    {
        lock (gate)
        {
            if (radial is not { } session || session.Id != admission.Session || admission.Source != tacticalInputSource || !RadialCurrent(session) || session.Release is not null || admission.BarrierTimestamp < session.Start.Input.AcquiredTimestamp) return false;
            if (session.Geometry is not null && session.Geometry.DisplayDpi != admission.DisplayDpi) { CancelRadial("Mouse response DPI differs from measured geometry."); return false; }
            session.Mouse = admission;
            Publish();
            return true;
        }
    }
    public bool ObserveRelativeMouse(RelativeMouseObservation movement)
    {
        lock (gate)
        {
            // The movement must carry the admitted response's configuration generation; packets
            // arriving before admission are ignored without cancelling.
            if (radial is not { } session || session.Id != movement.Session || movement.Source != tacticalInputSource || !RadialCurrent(session) || session.Mouse is not { } admitted || admitted.ConfigurationGeneration != movement.ConfigurationGeneration) return false;
            // Sequence must strictly increase, and both the acquired and native times must be
            // strictly after the admission barrier, using the same wrapping comparison as
            // releases.
            if (movement.Sequence <= session.LastMouseSequence || movement.AcquiredTimestamp <= admitted.BarrierTimestamp || unchecked((int)(movement.NativeTime - admitted.BarrierNativeTime)) <= 0) return false;
            // Packets at or after the release time are dropped. An exact tie that actually moves
            // (nonzero delta) cancels, while a zero-delta tie is simply ignored.
            if (session.Release is { } releaseCandidate && unchecked((int)(movement.NativeTime - releaseCandidate.NativeTime)) >= 0) { if (movement.NativeTime == releaseCandidate.NativeTime && (movement.DeltaX != 0 || movement.DeltaY != 0)) CancelRadial("Mouse packet ties the release cutoff; target order is ambiguous."); return false; }
            // The first accepted packet fixes `Device`, which is assigned below; a packet from any
            // other device then cancels.
            if (session.Device is { } device && device != movement.Device) { CancelRadial("Relative mouse device changed during the session."); return false; }
            // `MovementCircle` is only set by `ConfirmRadialGeometry`, so movement before geometry
            // is ignored.
            var circle = session.MovementCircle; if (circle is null) return false;
            if (movement.AcquiredTimestamp > onDemandClock.GetTimestamp() || onDemandClock.GetElapsedTime(movement.AcquiredTimestamp).TotalMilliseconds > 50) { CancelRadial("Relative mouse delivery exceeded the declared freshness envelope."); return false; }
            // `MoveClamped` returns the new clamped position; the exception it raises for invalid
            // deltas cancels the session and leaves X/Y unchanged.
            try { (session.X, session.Y) = circle.MoveClamped(session.X, session.Y, movement.DeltaX, movement.DeltaY); } catch (ArgumentException) { CancelRadial("Nonfinite or invalid relative movement."); return false; }
            session.Device = movement.Device;
            session.LastMouseSequence = movement.Sequence;
            session.LastMouseTime = movement.NativeTime;
            // Position-only publication for pointer motion.
            Publish(radialMotionOnly: true);
            return true;
        }
    }
    /// <summary>
    /// Resolves the release recorded by the key path. The release sequence must match `rs.Release`,
    /// and an expired release is cancelled first and reported as Command.
    /// </summary>
    public TriggerResult CompleteRadialRelease(Guid source, Guid session, long releaseSequence, bool orderingValid)
    {
        lock (gate)
        {
            if (radial is not { } rs || rs.Id != session || source != tacticalInputSource || rs.Release?.Input.ObservationSequence != releaseSequence) return new(TriggerDisposition.Unbound);
            if (CancelExpiredRadialRelease(source, session)) return new(TriggerDisposition.Command);
            // The page captured at release time must still be the active page, so a page switch
            // during the drain cancels instead of selecting.
            if (!orderingValid || !RadialCurrent(rs) || !OrdinaryPageEligible || rs.Geometry is not { } geometry || rs.ReleasePage is not { } page || page.Id != activePage) { CancelRadial("Release drain/current presentation could not establish target order."); return new(TriggerDisposition.Command); }
            var target = geometry.TargetAt(rs.X, rs.Y);
            // A target id that matches no Slot on the page, such as the center or a gap between
            // sectors, cancels.
            if (page.Slots.FirstOrDefault(p => p.Id == target) is not { } slot) { CancelRadial("Center, gap or no current sector target."); return new(TriggerDisposition.Command); }
            return CaptureSlot(rs.Profile, new SlotTarget(rs.Profile.Id, new PageLocalLocation(page.Id), slot.Id), slot);
        }
    }
    /// <summary>
    /// Returns true only when it cancelled, which requires the Releasing phase and a release more
    /// than 50 ms old. `lock` is re-entrant, so calling it from `CompleteRadialRelease` under
    /// `gate` is allowed.
    /// </summary>
    public bool CancelExpiredRadialRelease(Guid source, Guid session)
    {
        lock (gate)
        {
            if (radial is not { Phase: RadialSessionPhase.Releasing } rs || rs.Id != session || source != tacticalInputSource || rs.Release?.Input.AcquiredTimestamp is not { } acquired || onDemandClock.GetElapsedTime(acquired).TotalMilliseconds <= 50) return false;
            CancelRadial("Observed release drain exceeded the Input freshness envelope.");
            return true;
        }
    }
    private bool RadialBlocksKeyboardSlot => radial?.Phase == RadialSessionPhase.Releasing;
    private void ConsumeRadialSelection()
    {
        if (radial is { } session) RetireRadial(session, selected: true, "First terminal Slot attempt consumed.");
    }
    /// <summary>
    /// Geometry is accepted only from the current overlay host, for the current publication
    /// revision, profile, page and generations. It is confirmed with `visible` false, so the phase
    /// is not advanced, and a publish happens only if the radial view changed.
    /// </summary>
    public bool ReportTacticalGeometry(OverlayHostToken host, long publication, OverlayPageGeometry geometry)
    {
        lock (gate)
        {
            if (radial is null || host != overlayHostToken || publication != revision || !RadialCurrent(radial) || geometry.ProfileId != activeProfile || geometry.PageId != activePage || geometry.ContextGeneration != GameplayContext || geometry.PageGeneration != pageContextGeneration) return false;
            var before = RadialViewLocked();
            ConfirmRadialGeometry(geometry, false);
            if (before != RadialViewLocked()) Publish();
            return true;
        }
    }
    /// <summary>
    /// Check order matters: an empty page with no geometry is accepted without a circle, and any
    /// other missing or stale geometry cancels. The sector ids must equal the page's Slot ids in
    /// the same order.
    /// </summary>
    private void ConfirmRadialGeometry(OverlayPageGeometry? geometry, bool visible = true)
    {
        if (radial is not { } session || session.Phase == RadialSessionPhase.Releasing) return;
        if (geometry is null && session.Profile.Pages.Single(p => p.Id == activePage).Slots.IsEmpty) { session.Geometry = null; if (visible) session.Phase = RadialSessionPhase.Selecting; return; }
        if (geometry is null || geometry.ProfileId != activeProfile || geometry.PageId != activePage || geometry.ContextGeneration != GameplayContext || geometry.PageGeneration != pageContextGeneration || !double.IsFinite(geometry.UsableRadius) || geometry.UsableRadius <= 0 || !geometry.Sectors.Select(p => p.SlotId).SequenceEqual(session.Profile.Pages.Single(p => p.Id == activePage).Slots.Select(p => p.Id))) { CancelRadial("Current Tactical geometry is unavailable or stale."); return; }
        // The current position must fit the new circle. For example, X=3 and Y=4 give 5, which
        // cancels when the usable radius is 4.
        if (Math.Sqrt(session.X * session.X + session.Y * session.Y) > geometry.UsableRadius) { CancelRadial("New Page circle cannot retain the current virtual position."); return; }
        // Within the same page the geometry generation must not change, whereas a page change may
        // bring a new generation.
        if (session.Geometry is { } old && old.PageId == geometry.PageId && old.GeometryGeneration != geometry.GeometryGeneration) { CancelRadial("Active geometry changed within the Page."); return; }
        if (session.Geometry is { } old2 && old2.DisplayDpi != geometry.DisplayDpi) { CancelRadial("Display DPI changed during the session."); return; }
        if (session.Mouse is { } response && response.DisplayDpi != geometry.DisplayDpi) { CancelRadial("Display DPI changed from admitted pointer response."); return; }
        if (session.MovementCircle is { } movement && movement.DisplayDpi != geometry.DisplayDpi) { CancelRadial("New Page cannot retain the admitted pointer DPI."); return; }
        // Both the clamp circle and the hit-test geometry switch together, and only after every
        // DPI check has passed.
        session.MovementCircle = geometry;
        session.Geometry = geometry;
        if (visible) session.Phase = RadialSessionPhase.Selecting;
    }
    public bool SampleListeningAvailable => audio is IAudioSampleListening;
    /// <summary>
    /// Stores the canonical string and its presentation form together so the two stay consistent.
    /// </summary>
    private void SetSampleListeningCleanup(PresentationText text) { sampleListeningCleanupError = text.Canonical; sampleListeningCleanupText = text; }
    private static SampleListeningResult SampleResult(Guid id, LocalOutputPreference output, LocalRenderResult render, PresentationText text, long scheduled, long requested, long completed) => SamplePresentation.Attach(new SampleListeningResult(id, output, render, text.Canonical, scheduled, requested, completed), text);
    private void CancelSampleListeningLocked()
    {
        // Requests cancellation asynchronously; `TrackValidation` keeps hold of the returned task.
        if (sampleListeningCancellation is { } cancellation) TrackValidation(cancellation.CancelAsync());
        // The retained listening is cancelled on the thread pool only when an earlier cleanup
        // error exists. If that cancel throws, the message is appended to the prior error under
        // `gate`.
        if (sampleListeningCleanupError is not null && retainedSampleListening is { } retained) TrackValidation(ApplicationTask.Run(() => { try { retained.Cancel(); } catch (Exception ex) when (ex is not OutOfMemoryException) { lock (gate) SetSampleListeningCleanup(PresentationText.Text("Microphones.Sample.Local.ExitCancellationFailed", sampleListeningCleanupError + " Exit cancellation failed: " + ex.Message, sampleListeningCleanupText ?? PresentationText.Raw(sampleListeningCleanupError ?? ""), ex.Message)); } }));
    }
}
