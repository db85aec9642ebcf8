namespace NorreVio.Overlay;

using System;
using System.Windows;

/// <summary>Pure new-size-over-fixed-anchor algebra used by native resize.</summary>
public static class OverlayResizeGeometry
{
    /// <summary>Returns the pixel motion of the dragged corner per unit of scale, lengthened to at least a quarter of the unit diagonal.</summary>
    public static Vector CornerMotion(
        OverlayCorner corner,
        Size unitPixels,
        Core.Domain.NormalizedPosition position)
    {
        var right = corner is OverlayCorner.TopRight or OverlayCorner.BottomRight;
        var bottom = corner is OverlayCorner.BottomLeft or OverlayCorner.BottomRight;
        var motion = new Vector(
            (right ? 1 - position.X : -position.X) * unitPixels.Width,
            (bottom ? 1 - position.Y : -position.Y) * unitPixels.Height);
        var threshold = 0.25 * Math.Sqrt(unitPixels.Width * unitPixels.Width + unitPixels.Height * unitPixels.Height);
        if (motion.LengthSquared < 0.000001)
        {
            // When the anchor sits on the dragged corner, fall back to a quarter of the diagonal.
            motion = new Vector(
                (right ? 0.25 : -0.25) * unitPixels.Width,
                (bottom ? 0.25 : -0.25) * unitPixels.Height);
        }
        else if (motion.Length < threshold)
        {
            motion *= threshold / motion.Length;
        }

        return motion;
    }

    /// <summary>Projects drag movement onto the corner motion and rounds the scale to two decimals within the bounds.</summary>
    public static double Scale(
        double initial,
        Vector deltaPixels,
        Vector cornerMotion,
        double minimum,
        double maximum)
    {
        if (maximum < minimum)
        {
            return initial;
        }

        if (!double.IsFinite(deltaPixels.X) || !double.IsFinite(deltaPixels.Y) || cornerMotion.LengthSquared < 1.0)
        {
            return initial;
        }

        var scale = initial + Vector.Multiply(deltaPixels, cornerMotion) / cornerMotion.LengthSquared;
        return Math.Clamp(Math.Round(scale, 2, MidpointRounding.AwayFromZero), minimum, maximum);
    }
}
