/*
 * Attaches presentation text to exception instances without keeping them alive, and resolves
 * display or diagnostic text from it, falling back to raw text.
 */
using System.Runtime.CompilerServices;

namespace NorreVio.Core.Contracts;

public static class ExceptionPresentation
{
    private static readonly ConditionalWeakTable<Exception, PresentationText> values = new();
    /// <summary>
    /// Attaching to the same exception twice throws, since the table's Add rejects an existing key.
    /// </summary>
    public static T Attach<T>(this T error, PresentationText text) where T : Exception { values.Add(error, text); return error; }
    public static PresentationText For(Exception error) => values.TryGetValue(error, out var text) ? text : PresentationText.Raw(error.Message);
    public static PresentationText ForTechnical(Exception error)
    {
        var technical = error.ToString();
        var expected = error.GetType() + ": " + error.Message + (error.StackTrace is null ? "" : Environment.NewLine + error.StackTrace);
        // Reuses the attached text only when its canonical form equals the message and ToString
        // has the plain type, message and stack layout. Otherwise it returns the raw ToString
        // output.
        return values.TryGetValue(error, out var text)
            && text.Canonical == error.Message
            && error.InnerException is null
            && technical == expected
                ? PresentationText.Text("Diagnostic.Exception.WithContext", technical, error.GetType() + ": ", text, error.StackTrace is null ? "" : Environment.NewLine + error.StackTrace)
                : PresentationText.Raw(technical);
    }
}
