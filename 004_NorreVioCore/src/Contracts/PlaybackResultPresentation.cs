/*
 * Attaches structured presentation text to playback results and output-cleanup failures through
 * weak side tables keyed by object identity. Attach and Output store the text. The readers reuse
 * stored text only while it still matches the result's own string, and otherwise fall back to raw
 * text.
 */
using System.Runtime.CompilerServices;

namespace NorreVio.Core.Contracts;

public static class PlaybackResultPresentation
{
    /// <summary>
    /// An entry lives only as long as its key object. Add throws if the same object is attached
    /// twice.
    /// </summary>
    static readonly ConditionalWeakTable<PlaybackResult, Parts> results = [];
    static readonly ConditionalWeakTable<OutputCleanupFailure, Parts> outputs = [];
    public static PresentationText? Raw(string? value) => value is null? null : PresentationText.Raw(value);
    /// <summary>
    /// Stored text is reused only when its Canonical form equals the current string. For example,
    /// stored "x" with value "y" yields Raw("y"), and a null value yields null whatever was stored.
    /// </summary>
    static PresentationText? Match(string? value, PresentationText? text) => value is null? null : text?.Canonical == value? text : PresentationText.Raw(value);
    /// <summary>
    /// When both parts exist, they are joined with "; " as one composite text that keeps both
    /// parts.
    /// </summary>
    public static PresentationText? Join(PresentationText? a, PresentationText? b) => a is null? b : b is null? a : PresentationText.Text("Audio.Retirement.Parts", a.Canonical + "; " + b.Canonical, new PresentationTextSequence("; ", [a, b]));
    public static PlaybackResult Attach(PlaybackResult result, PresentationText? cleanup, PresentationText? ptt) { results.Add(result, new(cleanup, ptt)); return result; }
    public static OutputCleanupFailure Output(OutputCleanupFailure result, PresentationText? detail, PresentationText? cause) { outputs.Add(result, new(detail, cause)); return result; }
    public static PresentationText? Cleanup(PlaybackResult result) => Match(result.CleanupError, results.TryGetValue(result, out var p)? p.Detail : null);
    public static PresentationText? Ptt(PlaybackResult result) => Match(result.PttCleanupError, results.TryGetValue(result, out var p)? p.Cause : null);
    public static PresentationText? OutputDetail(OutputCleanupFailure result) => Match(result.Detail, outputs.TryGetValue(result, out var p)? p.Detail : null);
    public static PresentationText? OutputCause(OutputCleanupFailure result) => Match(result.Cause, outputs.TryGetValue(result, out var p)? p.Cause : null);
    public static PresentationText? OutputJoined(OutputCleanupFailure result) => Join(OutputDetail(result), OutputCause(result));
    /// <summary>
    /// Falls through in order: cleanup error, then PTT cleanup error, then text built from the
    /// output-cleanup evidence. Returns null when none exists.
    /// </summary>
    public static PresentationText? For(PlaybackResult result) => Cleanup(result) ?? Ptt(result) ?? (result.OutputCleanup is { } output ? PresentationText.Text("Audio.Retirement.OutputEvidence", output.ToString(), output.Endpoint, OutputDetail(output), OutputCause(output), output.CompletionObserved.ToString(), output.WorkJoined.ToString(), output.RetirementConfirmed.ToString()) : null);
    sealed record Parts(PresentationText? Detail, PresentationText? Cause);
}
