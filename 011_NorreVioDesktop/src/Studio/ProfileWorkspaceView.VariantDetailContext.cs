using System.Windows.Controls;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView : UserControl, IDisposable {
    // Semantic variant-detail context, compared by value from all material ownership/activation components.
    private sealed record VariantDetailContext(Guid Profile, long Revision, SlotTarget Slot, Guid? Variant, AssetReference? Asset, ProfileProcessing Processing, long Selection, long? SourceEvidence, float MasterGain, LocalOutputPreference Output);
}
