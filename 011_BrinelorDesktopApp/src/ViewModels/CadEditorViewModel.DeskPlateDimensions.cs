/*
 * Builds the desk plate's viewport dimension set for one item, measuring either the base group or,
 * for any other group name, the outline group. Panel parameters, the generator's face outline and
 * that outline's bounds are read once up front. Local functions then turn item-local or front-face
 * coordinates into world points through per-output mappings, and append linear dimensions or
 * callouts to one shared list. A dimension whose target output is missing or hidden is skipped
 * silently, so a set can come back with fewer entries or none.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The desk plate's panel outline and base dimensions for the viewport. Ported from the left-out closure
    /// DeskDimensionScope (CadEditorViewModel.DeskSuiteScopes.cs: MappingFor/AddLinear/AddCallout/FacePoint/AddFaceLinear/AddOutlineDimensions/
    /// AddBaseDimensions), its fields filled from the instance (panel width/height/angle/thickness, the face outline's
    /// bounds, the generator's measurements) and the nameplate builder's gap rule (CadEditorViewModel.NameplateDimensionsPatterns.cs). Null for an item of
    /// another template or a hidden item.
    /// </summary>
    internal static ViewportDimensionSet? BuildDeskPlateDimensions(CadDocument document, Guid itemId, string group, bool assemblyView)
    {
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, DeskPlateTemplateDefinition.TemplateId);
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        var v = instance.Parameters;
        var m = instance.Measurements;
        var structure = DeskPlateParameterResolver.E(v, "structure");
        var w = DeskPlateParameterResolver.N(v, "width");
        var h = DeskPlateParameterResolver.N(v, "height");
        var angle = DeskPlateParameterResolver.N(v, "angle");
        var t = DeskPlateParameterResolver.N(v, "thickness");
        // s is the sine of the panel angle and is used only for the rib offset t / s further down.
        var s = Math.Sin(DeskPlateGeometryRules.Radians(angle));
        var faceOutline = DeskPlateGenerator.FaceOutlineFor(v);
        // All rings are flattened into one point list, so the bounds cover every ring of the face
        // outline.
        var points = faceOutline.SelectMany(ring => ring).ToArray();
        double left = points.Min(p => p.X), right = points.Max(p => p.X);
        double bottom = points.Min(p => p.Y), top = points.Max(p => p.Y);
        // Dimension lines sit this far outside the shape. The clamp keeps the value between 4 and
        // 12 whatever the panel size: a tiny panel still gets 4 and a huge one no more than 12.
        var gap = Math.Clamp(Math.Max(w, h) * Stencil2DBridgeWidthStep, 4, 12);
        // The face mapping follows whichever output carries the front face's role. If it is null,
        // every face dimension is dropped.
        var faceMap = MappingFor(DeskPlateGenerator.FaceFrame(v, "front").Role);
        // Base dimensions fall back to the body output when no output has the base role. S03 and
        // the ribs use the item's own mapping instead.
        var baseMap = MappingFor("base") ?? MappingFor("body");
        var items = new List<ViewportDimension>();
        string title;
        if (group == "base")
        {
            title = UiTexts["Template.Dim.Group.Base"];
            AddBaseDimensions();
        }
        else
        {
            title = UiTexts["Template.Dim.Group.Outline"];
            AddOutlineDimensions();
        }
        // Any group other than base is reported under the outline key.
        return new ViewportDimensionSet(itemId, group == "base" ? "base" : "outline", title, items, [], null!);

        static CadVector3 CadPoint(double x, double y, double z) => new(x, y, z);

        TemplateWorldMapping? MappingFor(string role)
        {
            // The first output with this role; the current item reuses its own mapping.
            var output = instance.Outputs.FirstOrDefault(o => o.Role == role);
            if (output is null) return null;
            // Reusing map avoids a second mapping for the item being measured. Other outputs are
            // mapped in the same assembly view.
            return output.ItemId == itemId
                ? map
                : TemplateWorldMapping.Create(document, output.ItemId, assemblyView, DeskPlateTemplateDefinition.TemplateId);
        }

        void AddLinear(TemplateWorldMapping? on, string id, string name, CadVector3 pa, CadVector3 pb, CadVector3 offset, double nominal)
        {
            if (on is null || !on.Item.IsVisible) return;
            var a = on.Point(pa.X, pa.Y, pa.Z);
            var b = on.Point(pb.X, pb.Y, pb.Z);
            // Mapping a plus offset and subtracting the mapped a turns the local offset into a
            // world direction, so the item's rotation and scale apply to it as well.
            var direction = on.Point(pa.X + offset.X, pa.Y + offset.Y, pa.Z + offset.Z) - a;
            // The mapped world distance; a scaled item also shows the nominal size.
            var text = name + " " + Number(Vector3.Distance(a, b)) + " mm"
                + (on.IsScaled ? UiTexts.Format("Template.Dim.ScaledSuffix", Number(nominal)) : "");
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, a, b, direction, text, id));
        }

        // A callout reuses the diameter kind with a zero direction, drawn as a leader from at
        // toward the label point.
        void AddCallout(TemplateWorldMapping? on, string id, CadVector3 at, CadVector3 toward, string text)
        {
            if (on is null || !on.Item.IsVisible) return;
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
                on.Point(at.X, at.Y, at.Z), on.Point(toward.X, toward.Y, toward.Z), Vector3.Zero, text, id));
        }

        // Maps face-local u, vv and a normal offset n into the item's local space through that
        // face's frame.
        CadVector3 FacePoint(string face, double u, double vv, double n = 0d)
            => DeskPlateGenerator.FaceFrame(v, face).Item2.Point(CadPoint(u, vv, n));

        void AddFaceLinear(string face, string id, string name, (double, double) pa, (double, double) pb, (double, double) offset, double nominal)
        {
            var a = FacePoint(face, pa.Item1, pa.Item2);
            var b = FacePoint(face, pb.Item1, pb.Item2);
            // The offset goes through the same face frame as the end points before AddLinear maps
            // all three to world.
            AddLinear(faceMap, id, name, a, b, FacePoint(face, pa.Item1 + offset.Item1, pa.Item2 + offset.Item2) - a, nominal);
        }

        void AddOutlineDimensions()
        {
            // S03 uses the plain rectangle of the bounds; other structures the generator's face outline.
            var outline = structure == "S03"
                ? new[]
                {
                    new[]
                    {
                        new Vector2((float)left, (float)bottom), new Vector2((float)right, (float)bottom),
                        new Vector2((float)right, (float)top), new Vector2((float)left, (float)top)
                    }
                }
                : faceOutline;
            // Measured where the outline is widest, so a tapered outline shows its largest span.
            var (widthAt, widthFrom, widthTo) = Widest(outline, false, bottom, top);
            var (heightAt, heightFrom, heightTo) = Widest(outline, true, left, right);
            // The width offset (0, top - widthAt + gap) lifts the line from the widest row to gap
            // above the top. With top 100, widthAt 40 and gap 6, it moves 66 up and lands at 106.
            AddFaceLinear("front", "outline.w", UiTexts["DeskPlate.Dim.PanelWidth"],
                (widthFrom, widthAt), (widthTo, widthAt), (0d, top - widthAt + gap), right - left);
            // The height line is pushed right by right - heightAt + gap so it clears the right
            // edge. S03 labels it as slant instead of height.
            AddFaceLinear("front", "outline.h",
                structure == "S03" ? UiTexts["DeskPlate.Dim.PanelSlant"] : UiTexts["DeskPlate.Dim.PanelHeight"],
                (heightAt, heightFrom), (heightAt, heightTo), (right - heightAt + gap, 0d), top - bottom);
            // The angle callout starts at u 0 on the bottom edge and points up by h / 4, capped at
            // 4: h 10 gives 2.5 and h 40 gives 4.
            AddCallout(faceMap, "outline.angle", FacePoint("front", 0d, bottom),
                FacePoint("front", 0d, bottom + Math.Min(4d, h / 4d)),
                UiTexts.Format("DeskPlate.Dim.Angle", Number(angle)));
            // S02 stops here without the overall depth and height extents.
            if (structure == "S02") return;
            // The overall extents come from the mesh bounds of this item's own output, not from
            // the face outline.
            var (min, max) = DeskPlateGeometryKit.Bounds(instance.Outputs.First(o => o.ItemId == itemId).Mesh);
            // Depth runs along Y at max X and min Z, pushed gap outward in X. Height runs up Z
            // from the min corner, pushed back by 0.7 and sideways by 0.3 of gap.
            AddLinear(map, "outline.envD", UiTexts["DeskPlate.Dim.TotalDepth"],
                CadPoint(max.X, min.Y, min.Z), CadPoint(max.X, max.Y, min.Z), CadPoint(gap, 0d, 0d), max.Y - min.Y);
            AddLinear(map, "outline.envH", UiTexts["DeskPlate.Dim.TotalHeight"],
                CadPoint(min.X, min.Y, min.Z), CadPoint(min.X, min.Y, max.Z), CadPoint(-gap * 0.7, -gap * 0.3, 0d), max.Z - min.Z);
        }

        void AddBaseDimensions()
        {
            // S03 measures its floor on the item's own mapping, centred on Y 0 at x = w / 2. It
            // skips the base width and rib dimensions.
            if (structure == "S03")
            {
                // The generator's measured depth wins; else it follows from panel height and angle.
                var depth = m.GetValueOrDefault("s03.depth", DeskPlateGeometryRules.TriangleDepth(h, angle));
                var thickness = DeskPlateParameterResolver.N(v, "triBaseThickness");
                AddLinear(map, "base.depth", UiTexts["DeskPlate.Dim.FloorDepth"],
                    CadPoint(w / 2d, -depth / 2d, 0d), CadPoint(w / 2d, depth / 2d, 0d), CadPoint(gap, 0d, 0d), depth);
                AddLinear(map, "base.t", UiTexts["DeskPlate.Dim.FloorThickness"],
                    CadPoint(-w / 2d, 0d, 0d), CadPoint(-w / 2d, 0d, thickness), CadPoint(-gap * 0.7, -gap * 0.3, 0d), thickness);
                return;
            }
            // S02 reads the slot base parameters; the others the plain base and floor thickness.
            var slotted = structure == "S02";
            var baseWidth = DeskPlateParameterResolver.N(v, slotted ? "slotBaseWidth" : "baseWidth");
            var baseDepth = DeskPlateParameterResolver.N(v, slotted ? "slotBaseDepth" : "baseDepth");
            var baseHeight = DeskPlateParameterResolver.N(v, slotted ? "slotBaseHeight" : "baseThickness");
            // The base lines are centred on the origin. Width runs along X, pushed forward by half
            // the depth plus gap. Depth runs along Y, pushed right by half the width plus gap.
            AddLinear(baseMap, "base.w", UiTexts["DeskPlate.Dim.BaseWidth"],
                CadPoint(-baseWidth / 2d, 0d, 0d), CadPoint(baseWidth / 2d, 0d, 0d), CadPoint(0d, -baseDepth / 2d - gap, 0d), baseWidth);
            AddLinear(baseMap, "base.d", UiTexts["DeskPlate.Dim.BaseDepth"],
                CadPoint(0d, -baseDepth / 2d, 0d), CadPoint(0d, baseDepth / 2d, 0d), CadPoint(baseWidth / 2d + gap, 0d, 0d), baseDepth);
            AddLinear(baseMap, "base.t",
                slotted ? UiTexts["DeskPlate.Dim.BaseHeight"] : UiTexts["DeskPlate.Dim.FloorThickness"],
                CadPoint(-baseWidth / 2d, 0d, 0d), CadPoint(-baseWidth / 2d, 0d, baseHeight),
                CadPoint(-gap * 0.7, -baseDepth / 2d - gap * 0.3, 0d), baseHeight);
            // The slotted base gets no rib callouts or pitch.
            if (slotted) return;
            // Rib centres depend on the support mode, the panel width and the base width. An empty
            // list adds no callouts.
            var ribs = DeskPlateGeometryRules.RibCenters(DeskPlateParameterResolver.E(v, "supportMode"), w, baseWidth);
            // Ribs sit behind the front face origin, shifted in Y by the panel's slanted thickness t / sin(angle).
            var ribY = DeskPlateGenerator.FaceFrame(v, "front").Item2.Origin.Y + t / s;
            // Each leader starts 2 past ribY at base height and leans to 6 past and 2 higher. With
            // t 3 and angle 30, t / s is 6, so a leader starts 8 past the front origin in Y.
            foreach (var (x, index) in ribs.Select((x, i) => (x, i)))
            {
                // Only the first rib callout carries the thickness value.
                AddCallout(map, $"base.rib{index}", CadPoint(x, ribY + 2d, baseHeight), CadPoint(x, ribY + 6d, baseHeight + 2d),
                    index == 0
                        ? UiTexts.Format("DeskPlate.Dim.RibThickness", Number(DeskPlateParameterResolver.N(v, "supportThickness")))
                        : UiTexts["DeskPlate.Dim.Rib"]);
            }
            // Pitch only with exactly two ribs.
            if (ribs.Count == 2)
            {
                // The pitch is the distance between the two centres, drawn on the callouts' start
                // row and shifted gap * 0.8 in Y.
                AddLinear(map, "base.ribPitch", UiTexts["DeskPlate.Dim.RibPitch"],
                    CadPoint(ribs[0], ribY + 2d, baseHeight), CadPoint(ribs[1], ribY + 2d, baseHeight),
                    CadPoint(0d, gap * 0.8, 0d), ribs[1] - ribs[0]);
            }
        }
    }
}
