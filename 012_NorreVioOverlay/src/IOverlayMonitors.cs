/*
 * Declares a reader that returns overlay monitors as an immutable array, plus four screen-corner
 * values.
 */
using System.Collections.Immutable;

namespace NorreVio.Overlay;
public interface IOverlayMonitors
{
    ImmutableArray<OverlayMonitor> Read();
}
public enum OverlayCorner{TopLeft,TopRight,BottomLeft,BottomRight}
