/// <summary>
/// Purpose: Shared immutable Tactical-Space and sector-hit-test geometry.
/// Audit checklist: no Windows Forms dependency; 2pi-safe containment; finite page circle.
/// </summary>
using System.Collections.Immutable;

namespace NorreVio.Core.Contracts;

/// <summary>Describes an immutable annular sector measured from the page center. Its center angle and span are degrees; both the inner and the outer boundaries are excluded.</summary>
public sealed record OverlaySectorGeometry(Guid SlotId, double CenterAngleDegrees, double SpanDegrees, double InnerRadius, double OuterRadius)
{
    public bool Contains(double x, double y, double clearance = 0)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) return false;
        var radius = Math.Sqrt((x * x) + (y * y));
        var angle = ((((Math.Atan2(y, x) * 180.0 / Math.PI) - CenterAngleDegrees + 540.0) % 360.0) - 180.0);
        return radius > InnerRadius + clearance && radius < OuterRadius - clearance && Math.Abs(angle) < SpanDegrees / 2.0;
    }

    public bool ContainsBox(double x, double y, double width, double height, double clearance)
    {
        var nearestRadius = x <= 0 && x + width >= 0
            ? 0
            : Math.Min(Math.Abs(x), Math.Abs(x + width));
        var nearestY = y <= 0 && y + height >= 0
            ? 0
            : Math.Min(Math.Abs(y), Math.Abs(y + height));
        var nearest = Math.Sqrt((nearestRadius * nearestRadius) + (nearestY * nearestY));
        return nearest > InnerRadius + clearance && Contains(x, y, clearance) && Contains(x + width, y, clearance) && Contains(x, y + height, clearance) && Contains(x + width, y + height, clearance);
    }
}

/// <summary>Carries the complete tactical page geometry and monotonically identifies the page generation used for rendering and point-to-ACTION mapping.</summary>
public sealed record OverlayPageGeometry(Guid ProfileId, Guid PageId, long ContextGeneration, long PageGeneration, long GeometryGeneration, double CenterX, double CenterY, double UsableRadius, ImmutableArray<OverlaySectorGeometry> Sectors)
{
    public uint DisplayDpi { get; init; } = 96;

    /// <summary>Returns the slot of the single sector containing the point, or null when the point lies outside the usable circle, in no sector, or in more than one sector.</summary>
    public Guid? TargetAt(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(UsableRadius) || UsableRadius <= 0 || (Math.Sqrt((x * x) + (y * y)) > UsableRadius)) return null;
        Guid? result = null;
        foreach (var sector in Sectors)
            if (sector.Contains(x, y))
            {
                if (result is not null) return null;
                result = sector.SlotId;
            }
        return result;
    }

    public (double X, double Y) MoveClamped(double x, double y, double dx, double dy)
    {
        var nx = x + dx; var ny = y + dy;
        if (!double.IsFinite(nx) || !double.IsFinite(ny) || !double.IsFinite(UsableRadius) || UsableRadius <= 0) throw new ArgumentException("Invalid Tactical movement or usable circle.");
        var norm = Math.Sqrt((nx * nx) + (ny * ny));
        if (!double.IsFinite(norm)) throw new ArgumentException("Tactical movement exceeds numerical capacity.");
        if (norm >= UsableRadius)
        {
            var scale = (UsableRadius - Math.Max(1.0e-9, UsableRadius * 1.0e-12)) / norm;
            nx *= scale; ny *= scale;
        }
        return (nx, ny);
    }
}
