/*
 * Holds the state of one radial session: identity fixed at construction (profile, context, overlay
 * host, starting key observation, optional modifier cycle) plus mutable fields for phase, primary
 * hold, pointer position, mouse tracking, geometry and release.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Threading.Channels;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private sealed class RadialSession(
        Guid id,
        ProfileDocument profile,
        long context,
        OverlayHostToken host,
        RadialKeyObservation start,
        PhysicalModifierCycle? modifier)
    {
        internal readonly Guid Id = id;
        internal readonly ProfileDocument Profile = profile;
        internal readonly long Context = context;
        internal readonly OverlayHostToken Host = host;
        internal readonly RadialKeyObservation Start = start;
        internal readonly PhysicalModifierCycle? Modifier = modifier;
        internal RadialSessionPhase Phase = RadialSessionPhase.Opening;
        internal long PrimaryCycle;
        internal bool PrimaryHeld;
        internal double X;
        internal double Y;
        internal long LastMouseSequence;
        internal uint? LastMouseTime;
        internal long? Device;
        internal RadialMouseAdmission Mouse;
        internal OverlayPageGeometry? Geometry;
        internal OverlayPageGeometry? MovementCircle;
        internal RadialKeyObservation? Release;
        internal PageDocument? ReleasePage;
        /// <summary>
        /// When a physical modifier cycle was supplied, its scan code controls the session;
        /// otherwise the scan code of the starting key does.
        /// </summary>
        internal int ControlScan => Modifier?.ScanCode ?? Start.Input.ScanCode;
        /// <summary>
        /// Uses the same fallback as ControlScan, applied to the cycle number.
        /// </summary>
        internal long ControlCycle => Modifier?.Cycle ?? Start.Cycle;
        internal int NavigationScan =>
            OverlayKeyBindings.Tactical(Profile).Navigation.ScanCode;
    }
}
