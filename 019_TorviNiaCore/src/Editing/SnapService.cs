/*
 * Rounds coordinates to the nearest multiple of an increment, either per world axis or in a
 * workplane's local frame.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Editing;

public static class SnapService
{
    public static double Snap(double value, double increment)
    {
        if (!double.IsFinite(increment) || increment <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(increment), "吸附步长必须是有限正数。");
        }

        // Halfway values round away from zero, so 2.5 with step 1 gives 3 and -2.5 gives -3.
        return Math.Round(value / increment, MidpointRounding.AwayFromZero) * increment;
    }

    public static CadVector3 Snap(CadVector3 value, double increment) =>
        new(
            Snap(value.X, increment),
            Snap(value.Y, increment),
            Snap(value.Z, increment));

    public static CadVector3 Snap(CadVector3 worldPosition, double increment, CadWorkplane workplane)
    {
        // The local Z offset from the plane is snapped as well.
        var local = CadWorkplaneService.WorldToLocal(workplane, worldPosition);
        return CadWorkplaneService.LocalToWorld(workplane, Snap(local, increment));
    }
}
