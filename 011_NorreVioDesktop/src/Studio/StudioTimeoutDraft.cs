namespace NorreVio.Desktop.Studio;

/// <summary>On Demand timeout text typed but not yet applied: the culture it was typed in, the value it
/// was typed against, the parse or apply error and whether the value changed underneath it.</summary>
public sealed record StudioTimeoutDraft(string Text, string Culture, long OriginalMilliseconds, string? Error, bool RequiresEdit);
