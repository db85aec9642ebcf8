/*
 * Declares the private state records and classes that the session uses for input-context
 * comparison, WAV conversion results, settled Profile operations and ordinary overlay
 * presentation.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private sealed partial record InputContextState(
        string Semantics,
        Guid? Profile,
        Guid? Page,
        Guid Group,
        long PageGeneration,
        long ProfileIntent,
        long InteractionIntent,
        bool Interaction,
        bool Transition,
        bool ProfileTransition,
        bool Unavailable,
        bool Closing,
        long RadialGeneration,
        ProfileBehavior Behavior,
        OverlayStyle? Style,
        OverlayHostToken Host,
        OverlayHostAvailability HostAvailability,
        long OverlayRequestSequence,
        bool PageEligible,
        Guid? InputSource,
        bool MouseAvailable,
        bool ReportingSuspended);
    /// <summary>
    /// One prepared conversion. `Copied` is checked for null by the converter to tell a failed item
    /// from one ready to publish. `Hold` is disposed after the publish attempt.
    /// </summary>
    private sealed record ConversionCandidate(
        AssetReference Old,
        Guid VariantId,
        AssetReference Copied,
        IDisposable? Hold,
        string Detail,
        bool Cancelled = false);
    internal sealed record SettledProfileOperation(
        Guid? ProfileId,
        ProfileOperatingMode Mode,
        RestorationContextToken Context);
    /// <summary>
    /// `Profile`, `Context`, `Generation` and `Host` are fixed at construction. The remaining
    /// fields are mutable and track the shown Page, acknowledgement and bound content.
    /// </summary>
    private sealed class OrdinaryPresentation
    {
        internal readonly Guid Profile;
        internal readonly long Context;
        internal readonly long Generation;
        internal readonly OverlayHostToken Host;
        internal bool ShowAcknowledged;
        internal Guid? Page;
        internal long PageGeneration;
        internal long InputAfter;
        internal PageDocument? Content;
        internal object? Bindings;
        /// <summary>
        /// Takes the host before the generation, in a different order from the fields.
        /// </summary>
        public OrdinaryPresentation(Guid profile, long context, OverlayHostToken host, long generation) { Profile = profile; Context = context; Generation = generation; Host = host; }
    }
    private sealed partial record OrdinaryDeadline(
        OrdinaryPresentation Presentation,
        long Renewal,
        long Start,
        long DurationTicks,
        OverlayStyle? ResetOnlyStyle = null,
        long PageGeneration = 0);
}
