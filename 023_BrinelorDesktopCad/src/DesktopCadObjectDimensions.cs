/*
 * Converts between an object's authored scale and its actual per-axis size. Unit-bounds extents
 * times the transform's scale give the size, and dividing a requested size by those extents gives
 * the scale back.
 */
using TorviNia.Core.Models;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.Cad;

/// <summary>An object's authored size and its rectangle on the shared model plane.</summary>
public sealed record DesktopCadObjectDimensions(
    CadObject Source,
    ModelBounds UnitBounds,
    ModelBounds WorldBounds)
{
    public CadVector3 LocalSize => new(
        UnitBounds.Width * Source.Transform.Size.X,
        UnitBounds.Depth * Source.Transform.Size.Y,
        UnitBounds.Height * Source.Transform.Size.Z);

    /// <summary>Scale required for three actual dimensions; an unchanged axis keeps its existing factor.</summary>
    public CadVector3 ScaleForLocalSize(CadVector3 requested)
    {
        var current = LocalSize;
        return new CadVector3(
            Resolve(requested.X, current.X, UnitBounds.Width, Source.Transform.Size.X),
            Resolve(requested.Y, current.Y, UnitBounds.Depth, Source.Transform.Size.Y),
            Resolve(requested.Z, current.Z, UnitBounds.Height, Source.Transform.Size.Z));
    }

    private static double Resolve(double requested, double current, double unitLength, double oldScale)
    {
        if (!double.IsFinite(requested) || requested <= 0 ||
            !double.IsFinite(unitLength) || unitLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(requested), "CAD_ACTUAL_DIMENSION_INVALID");
        // An axis whose requested length equals the current one keeps its stored factor rather
        // than a recomputed quotient. Otherwise, a unit width of 2 at scale 3 (length 6) asked to
        // become 10 gets the factor 10 / 2 = 5.
        var scale = requested == current ? oldScale : requested / unitLength;
        // Catches a quotient that overflows to infinity or underflows to zero even though both
        // inputs passed the first check.
        if (!double.IsFinite(scale) || scale <= 0)
            throw new ArgumentOutOfRangeException(nameof(requested), "CAD_ACTUAL_DIMENSION_INVALID");
        return scale;
    }
}
