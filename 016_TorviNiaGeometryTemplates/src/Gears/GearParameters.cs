/*
 * Checks involute gear inputs against fixed ranges and against undercut, bore, hub and
 * tooth-thickness limits, then derives the main gear diameters from them. Validate is the only
 * entry point. It either throws or returns a dimensions record, and both gear builders call it
 * before they make any geometry.
 */
namespace TorviNia.Geometry.Templates.Gears;

public sealed record InvoluteGearParameters(
    double Module,
    int ToothCount,
    double PressureAngleDegrees,
    double FaceWidth,
    double BoreDiameter = 0,
    double Backlash = 0,
    double ClearanceFactor = 0.25,
    double ProfileShift = 0,
    int FlankSegments = 8,
    double HubDiameter = 0,
    double HubExtension = 0);

public sealed record InvoluteGearDimensions(
    double PitchDiameter,
    double BaseDiameter,
    double OutsideDiameter,
    double RootDiameter,
    double CircularPitch,
    double ToothThicknessAtPitch,
    int MinimumUndercutFreeToothCount);

public static class GearParameterValidator
{
    public static InvoluteGearDimensions Validate(InvoluteGearParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // Backlash must stay below a third of the circular pitch π·m, for example under 2.094 for
        // m = 2, so it can never consume most of the nominal tooth thickness π·m/2.
        if (!double.IsFinite(parameters.Module) || parameters.Module is < 0.3 or > 20 ||
            parameters.ToothCount is < 6 or > 400 ||
            !double.IsFinite(parameters.PressureAngleDegrees) ||
            parameters.PressureAngleDegrees is < 14.5 or > 25 ||
            !double.IsFinite(parameters.FaceWidth) || parameters.FaceWidth is < 0.5 or > 300 ||
            !double.IsFinite(parameters.Backlash) || parameters.Backlash < 0 ||
            parameters.Backlash >= Math.PI * parameters.Module / 3 ||
            !double.IsFinite(parameters.ProfileShift) ||
            parameters.ProfileShift is < -0.5 or > 0.8 ||
            parameters.FlankSegments is < 3 or > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters));
        }

        double pressureAngle = DegreesToRadians(parameters.PressureAngleDegrees);
        // The smallest tooth count free of undercut is 2/sin²α, rounded up: at 20° it is
        // ceil(17.1) = 18, and at 14.5° it is 32.
        int minimumToothCount = (int)Math.Ceiling(2 / Math.Pow(Math.Sin(pressureAngle), 2));
        // The required profile shift grows linearly with the tooth shortfall, so 12 teeth at 20°
        // need (18 − 12)/18 ≈ 0.333, and counts at or above the minimum need none; the 1e-9
        // tolerance below lets exactly that shift pass.
        double minimumShift = Math.Max(0, (double)(minimumToothCount - parameters.ToothCount) / minimumToothCount);
        if (parameters.ProfileShift + 1e-9 < minimumShift)
        {
            throw new ArgumentException($"齿数 {parameters.ToothCount} 在 {parameters.PressureAngleDegrees:0.##}° 压力角下会根切；至少需要变位 {minimumShift:0.###}。", nameof(parameters));
        }

        // For m = 2, z = 20, shift 0 and clearance 0.25, the pitch diameter is 40, base 37.59,
        // outside 2·22 = 44 and root 2·(20 − 2 − 0.5) = 35, so here the root lies inside the base
        // circle.
        double pitch = parameters.Module * parameters.ToothCount;
        double baseDiameter = pitch * Math.Cos(pressureAngle);
        double outside = parameters.Module * (parameters.ToothCount + 2 + 2 * parameters.ProfileShift);
        double root = parameters.Module * (parameters.ToothCount - 2 - 2 * parameters.ClearanceFactor + 2 * parameters.ProfileShift);
        if (root <= 0 || outside <= baseDiameter)
        {
            throw new ArgumentException("齿轮齿根或齿顶尺寸无效。", nameof(parameters));
        }
        // The bore must leave more than 1.5 modules of diameter below the root circle (under 32 in
        // the example above), and the hub may reach at most one module below it (33).
        if (parameters.BoreDiameter < 0 || parameters.BoreDiameter >= root - parameters.Module * 1.5)
        {
            throw new ArgumentException("中心孔破坏齿根最小壁厚。", nameof(parameters));
        }
        if (parameters.HubDiameter < 0 || parameters.HubDiameter > root - parameters.Module ||
            parameters.HubExtension < 0 || parameters.HubExtension > 100)
        {
            throw new ArgumentException("轮毂尺寸超出齿根或长度边界。", nameof(parameters));
        }
        // This is the arc thickness on the pitch circle: half the circular pitch, widened by
        // 2·x·m·tanα for profile shift x and narrowed by the backlash. The profile builder turns
        // it into the tooth's angular width.
        double thickness = Math.PI * parameters.Module / 2 +
            2 * parameters.ProfileShift * parameters.Module * Math.Tan(pressureAngle) - parameters.Backlash;
        if (thickness <= parameters.Module * 0.15)
        {
            throw new ArgumentException("节圆齿厚过薄。", nameof(parameters));
        }
        return new InvoluteGearDimensions(pitch, baseDiameter, outside, root, Math.PI * parameters.Module, thickness, minimumToothCount);
    }

    internal static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;
}
