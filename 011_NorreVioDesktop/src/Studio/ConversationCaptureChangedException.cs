namespace NorreVio.Desktop.Studio;

/// <summary>The workspace a WAV import was captured for changed before the import could finish.</summary>
internal sealed class ConversationCaptureChangedException : InvalidOperationException
{
    public ConversationCaptureChangedException(Exception inner)
        : base("The Profile changed while the files were being imported.", inner)
    {
    }
}
