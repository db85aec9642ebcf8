namespace NorreVio.Desktop.Studio;

using System.Windows.Controls;

public partial class StudioArtwork : UserControl
{
    public StudioArtwork() => InitializeComponent();
}
