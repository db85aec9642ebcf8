/*
 * Keeps optional presentation text beside recording results and exceptions, weakly keyed by object
 * reference, so the text lives only as long as its object. Text is attached through Capture,
 * Result or Initialization and read back through For or InitializationCleanup against the object's
 * canonical failure string.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace NorreVio.Core.Contracts;

public static class RecordingResultPresentation
{
    private static readonly ConditionalWeakTable<object, PresentationText> values = new();

    private static T Attach<T>(T result, PresentationText detail) where T : class
    {
        // Add throws if the object already has text, so each object takes text at most once.
        if (detail != null) values.Add(result, detail);
        return result;
    }

    /// <summary>
    /// A record copy from a with-expression is a new key with no entry; missing or mismatched text
    /// falls back to a raw wrapper of the canonical string.
    /// </summary>
    private static PresentationText Read(object result, string canonical) =>
        canonical == null ? null :
        values.TryGetValue(result, out var detail) && detail.Canonical == canonical ? detail :
        PresentationText.Raw(canonical);

    public static RecordingCaptureResult Capture(RecordingCaptureResult result, PresentationText detail) =>
        Attach(result, detail);

    public static NorreVio.Core.Application.RecordingResult Result(
        NorreVio.Core.Application.RecordingResult result,
        PresentationText detail) => Attach(result, detail);

    public static T Initialization<T>(T error, PresentationText cleanup) where T : Exception =>
        Attach(error, cleanup);

    public static PresentationText For(RecordingCaptureResult result) => Read(result, result.RetirementError);

    public static PresentationText For(NorreVio.Core.Application.RecordingResult result) =>
        Read(result, result.TechnicalFailure);

    public static PresentationText InitializationCleanup(Exception error, string canonical) =>
        Read(error, canonical);

    public static PresentationText Join(PresentationText a, PresentationText b)
    {
        if (a == null) return b;
        if (b == null) return a;
        return PresentationText.Text("Recording.Retirement.Parts",
            a.Canonical + "; " + b.Canonical,
            new PresentationTextSequence("; ", [a, b]));
    }
}
