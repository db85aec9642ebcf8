/*
 * Carries a committed text value together with the editor target it was meant for.
 */
namespace NorreVio.Desktop;

public sealed class TextEditEventArgs(string value, EditorTarget target) : EventArgs { public string Value { get; } = value; public EditorTarget Target { get; } = target; }
