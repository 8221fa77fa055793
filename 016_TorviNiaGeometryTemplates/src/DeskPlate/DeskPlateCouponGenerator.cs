/*
 * Builds a pair of fit-test coupons for the tongue-and-slot structure: a tongue prism and a slot
 * block with an angled pocket that the kernel cuts out. It first rejects any structure other than
 * "S02" and any parameter set that does not resolve as valid. Each mesh must pass a watertight,
 * single-component, positive-volume check. The two meshes are returned with a fingerprint of the
 * input values.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.Numerics;

namespace TorviNia.Geometry.Templates.DeskPlate;

public sealed record DeskPlateCouponSet(
    CadMeshData Tongue,
    CadMeshData Slot,
    string FitFingerprint);

public static class DeskPlateCouponGenerator
{
    public static DeskPlateCouponSet Generate(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        DeskPlateBooleanKernel kernel,
        CancellationToken token = default)
    {
        // The cast throws unless "structure" is present as a TemplateEnumValue, so callers must
        // supply it.
        if (((TemplateEnumValue)values["structure"]).Value != "S02")
        {
            throw new InvalidOperationException("只有可换插片结构有插舌配合试配片。");
        }
        // Only the validity flag of this resolution is used here.
        var fit = DeskPlateParameterResolver.Resolve(values, "front");
        if (!fit.IsValid)
        {
            throw new InvalidOperationException("当前参数无效，不能生成试配片。");
        }
        double Number(string id) => DeskPlateParameterResolver.N(values, id);
        var thickness = Number("thickness");
        var clearance = Number("clearance");
        var insertDepth = Number("insertDepth");
        var baseDepth = Number("slotBaseDepth");
        var baseHeight = Number("slotBaseHeight");
        var angle = DeskPlateGeometryRules.Radians(Number("angle"));
        var sine = Math.Sin(angle);
        var cosine = Math.Cos(angle);
        var tongueWidth = 20.0;
        // The grip is 26 wide, which is 3 more than the tongue on each side.
        var outerWidth = tongueWidth + 6;
        var dimensions = DeskPlateGeometryRules.SlotFit(thickness, clearance, insertDepth, Number("angle"), baseHeight, tongueWidth);
        // The tongue rectangle runs from -TongueLength up to y 0.5, so it overlaps the 0–8 grip by
        // 0.5 and the union yields one outline. That outline is extruded from z 0 to thickness.
        var tongue = DeskPlateGeometryKit.Prism(NameplatePlanarGeometry.Union(
        [new[] { new Vector2((float)(-outerWidth / 2), 0), new((float)(outerWidth / 2), 0), new((float)(outerWidth / 2), 8), new((float)(-outerWidth / 2), 8) },
        [new Vector2((float)(-tongueWidth / 2), (float)(-dimensions.TongueLength)), new((float)(tongueWidth / 2), (float)(-dimensions.TongueLength)), new((float)(tongueWidth / 2), 0.5f), new((float)(-tongueWidth / 2), 0.5f)]]), 0, thickness, token);
        // For example, a clearance of 0.2 gives a block 20 + 0.4 + 6 = 26.4 wide.
        var slotWidth = tongueWidth + 2 * clearance + 6;
        // The axes rotate about X by the configured angle. The origin sits at baseHeight,
        // SlotOriginFromFront back from the front face at -baseDepth/2.
        var pose = new CadRigidPose(new CadVector3(0, -baseDepth / 2 + dimensions.SlotOriginFromFront, baseHeight), new(1, 0, 0), new(0, cosine, sine), new(0, -sine, cosine));
        // This makes the cutter thickness + 2 × clearance thick, centred on the pose plane.
        var half = thickness / 2 + clearance;
        // The pocket is wider than the tongue by clearance on each side. It reaches insertDepth
        // below the pose origin and 40 beyond it along the tilted axis.
        var cutter = DeskPlateGeometryKit.Transform(DeskPlateGeometryKit.Box(-(tongueWidth / 2 + clearance), -insertDepth, -half, tongueWidth / 2 + clearance, 40, half, token), pose);
        var slot = kernel.Subtract(DeskPlateGeometryKit.Box(-slotWidth / 2, -baseDepth / 2, 0, slotWidth / 2, baseDepth / 2, baseHeight, token), [cutter], token);
        foreach (var mesh in new[] { tongue, slot })
        {
            // The analysis only reads the mesh. Any failure throws rather than returning a flawed
            // coupon.
            var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, cancellationToken: token);
            if (!report.IsWatertight || report.ConnectedComponentCount != 1 || report.SignedVolume <= 0)
            {
                throw new InvalidOperationException("试配片未通过闭合与单连通检查。");
            }
        }
        return new(tongue, slot, DeskPlateGeometryRules.FitFingerprint(values));
    }
}
