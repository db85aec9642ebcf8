/*
 * Hosts the cover artwork; the Thumbnail size pins it to 96 by 96.
 */
namespace NorreVio.Desktop.Studio;

using System.Windows.Controls;

public partial class StudioArtwork : UserControl
{
    public StudioArtwork() => InitializeComponent();

    public StudioArtwork(CoverArtworkSize size) : this()
    {
        if (size == CoverArtworkSize.Thumbnail) Width = Height = 96;
    }
}
