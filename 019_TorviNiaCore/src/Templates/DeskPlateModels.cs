/*
 * Works out the dimensions of a desk plate and its stand from plain static arithmetic: the fit of
 * an angled plate in a base slot, tilt and triangle stand sizes, rib positions, border allowance
 * and QR code sizing, plus records that carry per-face settings. Angles come in as degrees and go
 * through Radians before any trigonometry.
 */
namespace TorviNia.Core.Templates;

public static class DeskPlateGeometryRules
{
    public const double ContentMargin = 3, EndGap = 0.3, SlotFrontWall = 8, RearMargin = 3, TiltFrontMargin = 6, MinimumFloor = 2, TriangleEdgeRadius = 1.5, TriangleContentInset = 0.4, MinimumEngraveRemainder = 1.2, RibInset = 10, CouponWidth = 20;
    private static readonly string[] FitParameters = ["thickness", "clearance", "insertDepth", "angle", "slotBaseHeight", "slotBaseDepth"];
    /// <summary>
    /// Only the six ids in FitParameters, in that order, feed the hash, so changes to any other
    /// parameter leave the fingerprint unchanged.
    /// </summary>
    public static string FitFingerprint(IReadOnlyDictionary<string, TemplateParameterValue> values) => CadTemplateInstance.Hash(FitParameters.Select(id => new { id, value = DeskPlateParameterResolver.N(values, id) }).ToArray());
    public static double Radians(double degrees) => degrees * Math.PI / 180.0;
    /// <summary>
    /// For example, width 50 and height 30 give 0.4 × 30 = 12, which is under the cap of 15.
    /// </summary>
    public static double ChamferMaximum(double width, double height) => Math.Min(15, TriangleContentInset * Math.Min(width, height));
    /// <summary>
    /// Subtracting 0.01 keeps the radius just below half the shorter side, so 20 × 40 gives 9.99.
    /// </summary>
    public static double CornerMaximum(double width, double height) => Math.Min(12, Math.Min(width, height) / 2 - 0.01);
    public static DeskPlateSlotFit SlotFit(double thickness, double clearance, double insertDepth, double angleDegrees, double baseHeight, double tongueWidth)
    {
        // At 90 degrees with thickness 3 and clearance 0.2: widen is 1.7, shift is near 0,
        // slotDepth equals insertDepth, and both occupancy and tilt are 1.7. An angle of 0 makes
        // sn zero and divides by it.
        var a = Radians(angleDegrees);
        var sn = Math.Sin(a);
        var cs = Math.Cos(a);
        var widen = thickness / 2 + clearance;
        var shift = thickness / 2 * cs / sn;
        var slotDepth = insertDepth * sn + widen * cs;
        var occupancy = insertDepth * cs + widen * sn;
        var tilt = widen / sn;
        // The required base depth is front wall, occupancy, tilt and rear margin added together.
        // The required width pads the tongue by clearance on both sides plus TiltFrontMargin.
        return new(thickness + 2 * clearance, shift, insertDepth - EndGap + shift, slotDepth, baseHeight - slotDepth, occupancy, tilt, SlotFrontWall + occupancy + tilt + RearMargin, tongueWidth + 2 * clearance + TiltFrontMargin, SlotFrontWall + occupancy);
    }
    public static double TiltRequiredDepth(double height, double thickness, double angleDegrees) { var a = Radians(angleDegrees); return 6 + height * Math.Cos(a) + thickness * Math.Sin(a) + RearMargin; }
    public static double TriangleDepth(double faceLength, double angleDegrees) => 2 * faceLength * Math.Cos(Radians(angleDegrees));
    public static double TriangleCavityHeight(double faceLength, double thickness, double baseThickness, double angleDegrees) { var a = Radians(angleDegrees); return faceLength * Math.Sin(a) - thickness / Math.Cos(a) - baseThickness; }
    public static IReadOnlyList<double> RibCenters(string supportMode, double width, double baseWidth)
    {
        // Any mode other than "mid" gets two symmetric ribs. Width 100 with base 80 places them at
        // ±30.
        if (supportMode == "mid") return [0];
        var limit = Math.Min(width, baseWidth) / 2 - RibInset;
        return [-limit, limit];
    }
    /// <summary>
    /// A "double" border reserves 2.8 times the border width.
    /// </summary>
    public static double BorderOccupancy(string border, double borderWidth) => border == "none" ? 0 : border == "double" ? borderWidth * 2.8 : borderWidth;
    /// <summary>
    /// Version 1 gives 21 modules. With quiet zone 4 and module 0.8, QrTotalWidth gives (21 + 8) ×
    /// 0.8 = 23.2.
    /// </summary>
    public static int QrMatrixSize(int version) => 17 + 4 * version;
    public static double QrTotalWidth(int matrixSize, int quietZone, double module) => (matrixSize + 2 * quietZone) * module;
    /// <summary>
    /// An unlisted target returns null.
    /// </summary>
    public static double? QrMinimumModule(string target) => target switch { "nozzle-0.2" => TriangleContentInset, "nozzle-0.4" => .8, "nozzle-0.6" => MinimumEngraveRemainder, "nozzle-0.8" => 1.6, _ => null };
}
public sealed record DeskPlateClassicFace(string Face, string Title, bool SubtitleOn, string Subtitle, string Layout, string Pattern, string TitleField, string SubtitleField, string PatternField, string LayoutField);
public sealed record DeskPlateQrFace(string Face, string Type, string Text, string Ssid, string Security, string Password, bool Hidden, string Title, bool SubtitleOn, string Subtitle, double Total, double Module, string PayloadPrefix, string TitlePrefix, string SizePrefix);
