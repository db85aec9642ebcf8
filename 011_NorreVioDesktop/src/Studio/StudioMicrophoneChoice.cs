namespace NorreVio.Desktop.Studio;

/// <summary>
/// A device choice of the microphones page (recording input or listening output): the localized name
/// and description attached with <see cref="MicrophoneText.Choice{T}"/>, else the choice's own label.
/// </summary>
public abstract record StudioMicrophoneChoice(string Label, bool Available)
{
    public object Name => MicrophoneText.ChoiceLabel(this, false);

    public object Description => MicrophoneText.ChoiceLabel(this, true);

    public abstract string DisplaySearchText { get; }
}
