/*
 * Holds either a loaded cover image or a failure diagnostic. Failure stores the canonical text in
 * Diagnostic and keeps a display object in a weak table keyed by that exact instance.
 */
using System.Windows.Media;
namespace NorreVio.Desktop.Studio;
public sealed record StudioCoverResult(ImageSource? Image, string? Diagnostic = null)
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<StudioCoverResult, object> displays = new();
    /// <summary>
    /// Results not created by Failure, including with-expression copies, fall back to Diagnostic.
    /// </summary>
    internal object DiagnosticDisplay => displays.TryGetValue(this, out var display) ? display : Diagnostic;
    internal static StudioCoverResult Failure(IssueCopy diagnostic, string? historical = null)
    { var result = new StudioCoverResult(null, diagnostic.Canonical) { HistoricalObservation = historical }; displays.Add(result, diagnostic.Display); return result; }
    public bool Superseded { get; init; }
    public string? HistoricalObservation { get; init; }
}
