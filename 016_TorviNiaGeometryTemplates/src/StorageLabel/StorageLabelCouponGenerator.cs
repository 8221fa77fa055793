/*
 * Builds small fit-test coupons for two storage label structures and rejects any coupon that fails
 * the mesh checks. Generate first requires the whole parameter set to resolve as valid, then
 * dispatches on the structure code. S03 yields a corner specimen of the insert holder and, for
 * non-paper inserts, a matching flat insert strip. S04 yields a short slice of the edge hook. Each
 * builder extrudes or cuts its geometry and then passes it through Drop, so every coupon has its
 * bounding-box minimum at the origin. Pieces lists the expected piece names from the structure
 * code and paper flag without building any meshes.
 */
using System.Numerics;
using System.Threading;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.DoorSign;

namespace TorviNia.Geometry.Templates.StorageLabel;

/// <summary>
/// FitValues holds the parameter and derived dimensions the coupon was built from, keyed by short
/// codes.
/// </summary>
public sealed record StorageLabelCoupon(string Piece, CadMeshData Mesh, string PrintDirection,
    IReadOnlyDictionary<string, double> FitValues);

public static class StorageLabelCouponGenerator
{
    public const double RailLength = 20;
    public const double HookSegment = 10;

    /// <summary>
    /// Returns an empty list for any structure other than S03 or S04, whereas Generate throws in
    /// that case.
    /// </summary>
    public static IReadOnlyList<string> Pieces(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        StorageLabelParameterResolver.Structure(values) switch
        {
            "S03" => StorageLabelParameterResolver.IsPaper(values) ? ["rail"] : ["rail", "insert-strip"],
            "S04" => ["hook"],
            _ => []
        };

    /// <summary>
    /// Every coupon must pass topology validation, be watertight, form exactly one connected
    /// component and have positive signed volume; otherwise the whole call throws and no coupons
    /// are returned.
    /// </summary>
    public static IReadOnlyList<StorageLabelCoupon> Generate(IReadOnlyDictionary<string, TemplateParameterValue> values, DeskPlateBooleanKernel kernel, CancellationToken token = default)
    {
        if (!StorageLabelParameterResolver.Resolve(values).IsValid) throw new InvalidOperationException("当前参数无效，不能生成试配片。");
        var result = StorageLabelParameterResolver.Structure(values) switch
        {
            "S03" => Holder(values, kernel, token),
            "S04" => [Hook(values, token)],
            _ => throw new InvalidOperationException("只有可换插片座与板边挂夹有配合试配片。")
        };
        foreach (var item in result)
        {
            var report = StlMeshAdvancedRepair.AnalyzeReadOnly(item.Mesh, null, token);
            var topologyValid = true;
            // StlMeshValidator reports bad topology by throwing InvalidDataException, which is
            // turned into a flag so this failure throws the same message as the other checks.
            try { StlMeshValidator.Validate(item.Mesh); } catch (InvalidDataException) { topologyValid = false; }
            if (!topologyValid || !report.IsWatertight || report.ConnectedComponentCount != 1 || report.SignedVolume <= 0)
                throw new InvalidOperationException("试配片未通过闭合与单连通检查。");
        }
        return result;
    }

    /// <summary>
    /// Cuts the channel and lip openings out of the full holder prism, which runs from z = -depth
    /// to the front face at z = 0, then trims the result down to one corner specimen.
    /// </summary>
    private static List<StorageLabelCoupon> Holder(IReadOnlyDictionary<string, TemplateParameterValue> values, DeskPlateBooleanKernel kernel, CancellationToken token)
    {
        var fit = StorageLabelParameterResolver.HolderFit(values);
        var lipThickness = StorageLabelParameterResolver.N(values, "lipThickness");
        var bottomWall = StorageLabelParameterResolver.N(values, "bottomWall");
        var stopLip = StorageLabelParameterResolver.N(values, "stopLip");
        var clearance = StorageLabelParameterResolver.N(values, "clearance");
        var sideClearance = StorageLabelParameterResolver.N(values, "sideClearance");
        var width = fit.HolderWidth;
        var height = fit.HolderHeight;
        var depth = fit.HolderDepth;
        var slot = fit.SlotNormal;
        // The specimen never exceeds half the holder width: width 60 gives min(20, 30) = 20, and
        // width 30 gives 15.
        var railSpecimen = System.Math.Min(RailLength, width / 2);
        // Keeps the bottom wall, the stop lip and 10 more units, capped at the holder height:
        // bottomWall 2 and stopLip 3 give 15.
        var hookSpecimen = System.Math.Min(height, bottomWall + stopLip + HookSegment);
        var holder = DeskPlateGeometryKit.Prism(StorageLabelGeometry.HolderOutline(values, fit), -depth, 0, token);
        // The channel spans the slot depth just behind the lip layer, starts on top of the bottom
        // wall and reaches 1 past the top edge, so the cut opens through the top face.
        var channel = DeskPlateGeometryKit.Prism([DoorSignGeometry.Rect(-fit.ChannelWidth / 2, -height / 2 + bottomWall, fit.ChannelWidth / 2, height / 2 + 1)], -lipThickness - slot, -lipThickness, token);
        // The lip opening starts stopLip higher than the channel and runs from mid-slot forward to
        // z = 1, past the front face, leaving a front strip stopLip tall in front of the channel's
        // lower end.
        var lip = DeskPlateGeometryKit.Prism([DoorSignGeometry.Rect(-fit.LipInner, -height / 2 + bottomWall + stopLip, fit.LipInner, height / 2 + 1)], -lipThickness - slot / 2, 1, token);
        var x0 = -width / 2;
        var y0 = -height / 2;
        // These boxes begin railSpecimen from the left edge and hookSpecimen above the bottom
        // edge, so subtracting them leaves a piece at most railSpecimen wide and hookSpecimen
        // tall.
        var railCut = DeskPlateGeometryKit.Box(x0 + railSpecimen, y0 - 1, -depth - 2, width, height, 2, token);
        var hookCut = DeskPlateGeometryKit.Box(x0 - 1, y0 + hookSpecimen, -depth - 2, width, height, 2, token);
        var rail = Drop(kernel.Subtract(holder, [channel, lip, railCut, hookCut], token));
        var values2 = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["slot"] = slot,
            ["media"] = fit.MediaThickness,
            ["c"] = clearance,
            ["cs"] = sideClearance,
            ["cb"] = StorageLabelParameterResolver.N(values, "topClearance"),
            ["lip"] = StorageLabelParameterResolver.N(values, "lipWidth"),
            ["stop"] = stopLip,
            ["lipT"] = lipThickness,
            ["sideWall"] = StorageLabelParameterResolver.N(values, "sideWall"),
            ["bottomWall"] = bottomWall,
            ["back"] = StorageLabelParameterResolver.N(values, "backPlate")
        };
        var result = new List<StorageLabelCoupon> { new("rail", rail, "base-down", values2) };
        if (!fit.Paper)
        {
            var media = fit.MediaThickness;
            // The strip is 4 larger than the opening left by the side wall, side clearance and
            // bottom wall; for example, railSpecimen 20, sideWall 2 and sideClearance 0.3 give 20
            // - 2 - 0.3 + 4 = 21.7.
            var stripWidth = railSpecimen - StorageLabelParameterResolver.N(values, "sideWall") - sideClearance + 4;
            var stripHeight = hookSpecimen - bottomWall + 4;
            // The corner radius is capped just below half the shorter side so opposite arcs never
            // meet; either outline is extruded from 0 to the media thickness.
            var strip = Drop(DeskPlateGeometryKit.Prism(StorageLabelParameterResolver.E(values, "insertShape") == "rrect"
                ? NameplatePlanarGeometry.Shape("rounded-rectangle", stripWidth, stripHeight,
                    System.Math.Min(StorageLabelParameterResolver.N(values, "insertCorner"), System.Math.Min(stripWidth, stripHeight) / 2 - .000001), 3)
                : new[] { DoorSignGeometry.Rect(-stripWidth / 2, -stripHeight / 2, stripWidth / 2, stripHeight / 2) }, 0, media, token));
            // Copies the holder's fit values and adds the strip thickness as t, leaving the rail's
            // dictionary unchanged.
            result.Add(new("insert-strip", strip, "flat", new Dictionary<string, double>(values2) { ["t"] = media }));
        }
        return result;
    }

    /// <summary>
    /// Builds a side profile made of a spine of the given thickness, a bridge, and a leg held off
    /// the spine by the gap, then sweeps it 10 units along X.
    /// </summary>
    private static StorageLabelCoupon Hook(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        var thickness = StorageLabelParameterResolver.N(values, "thickness");
        var gap = StorageLabelParameterResolver.HookGap(values);
        var lipThickness = StorageLabelParameterResolver.N(values, "hookWall");
        var depth = StorageLabelParameterResolver.N(values, "hookDepth");
        var outerHeight = StorageLabelParameterResolver.N(values, "height");
        // The spine is clipped to outerDepth: hookWall 2, hookDepth 8 and height 30 give
        // outerDepth 12 and a spine 12 tall.
        var outerDepth = lipThickness + depth + 2;
        var clippedHeight = System.Math.Min(outerHeight, outerDepth);
        // The bridge starts at thickness / 2 so it overlaps the spine, and the union gives one
        // connected outline rather than rectangles that only touch.
        var profile = NameplatePlanarGeometry.Union(
        [
            DoorSignGeometry.Rect(0, outerDepth - clippedHeight, thickness, outerDepth),
            DoorSignGeometry.Rect(thickness / 2, outerDepth - lipThickness, thickness + gap + lipThickness, outerDepth),
            DoorSignGeometry.Rect(thickness + gap, outerDepth - lipThickness - depth, thickness + gap + lipThickness, outerDepth)
        ]);
        // Applies StorageLabelGenerator.SidePose to the swept slice before Drop moves it to the
        // origin.
        var mesh = Drop(DeskPlateGeometryKit.Transform(DeskPlateGeometryKit.ProfileAlongX(profile, -5, 5, token), StorageLabelGenerator.SidePose));
        return new("hook", mesh, "side", new Dictionary<string, double>(StringComparer.Ordinal)
        { ["t"] = thickness, ["T"] = StorageLabelParameterResolver.N(values, "edgeThickness"), ["g"] = gap, ["cl"] = StorageLabelParameterResolver.HookClearance(values), ["dep"] = depth, ["wall"] = lipThickness });
    }

    /// <summary>
    /// Shifts the mesh by minus its bounding-box minimum, so all three minimum coordinates become
    /// zero.
    /// </summary>
    private static CadMeshData Drop(CadMeshData mesh)
    {
        var min = DeskPlateGeometryKit.Bounds(mesh).Item1;
        return TemplateMeshOperations.Translate(mesh, -min.X, -min.Y, -min.Z);
    }
}
