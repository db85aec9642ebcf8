/// <summary>
/// Purpose: Attaches presentation text to overlay-host failure results.
/// </summary>
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace NorreVio.Core.Contracts;

public static class OverlayResultPresentation
{
	/// <summary>
	/// Keys are held weakly, so attached text lives only as long as its result instance.
	/// </summary>
	private static readonly ConditionalWeakTable<OverlayHostResult, PresentationText> values = new();
	/// <summary>
	/// A null failure attaches nothing; attaching twice to one instance throws, since Add rejects
	/// duplicate keys.
	/// </summary>
	public static OverlayHostResult Attach(OverlayHostResult result, PresentationText? failure) { if (failure is not null) values.Add(result, failure); return result; }
	/// <summary>
	/// Attached text is used only while its Canonical equals FailureReason; a with-copy misses the
	/// table and falls back to raw text.
	/// </summary>
	public static PresentationText? For(OverlayHostResult result) { if (result.FailureReason is null) return null; return values.TryGetValue(result, out var text) && text.Canonical == result.FailureReason ? text : PresentationText.Raw(result.FailureReason); }
}
