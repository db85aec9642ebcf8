/*
 * Overlay placement preferences; the default names no monitor and uses the Compatibility topmost
 * strategy.
 */
namespace NorreVio.Core.Domain
{
	public sealed record OverlayLocalPreferences(PreferredMonitor? PreferredMonitor, TopmostStrategy TopmostStrategy)
	{
		public static OverlayLocalPreferences Default { get; }=new(null,TopmostStrategy.Compatibility);
	}
}
