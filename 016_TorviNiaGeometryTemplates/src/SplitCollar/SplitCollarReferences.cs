/*
 * Turns an evaluated split collar into simple reference shapes for assembly and explosion views,
 * and supplies the offsets, display names and section slices those views need. Of reads the chain,
 * hardware layout, bearing faces and explosion path in that order and appends to a single list.
 * ExplodeOffset derives per-part displacements from the chain width and the Explode constants.
 * Sections slices every valid indexed solid on a plane placed relative to its hole radius.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

/// <summary>Simple reference primitives for assembly and explosion views.</summary>
public sealed record SplitCollarReferencePrimitive(
    string Key, SplitCollarReferenceShape Shape, CadPartPurpose Role, string Label,
    CadVector3 From, CadVector3 To, double Radius, HandStampBox3 Bounds);

/// <summary>A single planar slice of one solid.</summary>
public sealed record SplitCollarSectionView(
    string Role, SplitCollarSectionPlane Plane, int Axis, double Value, SplitCollarSlice Slice);

/// <summary>Explosion constants and reference primitives.</summary>
public static class SplitCollarReferences
{
    /// <summary>
    /// ExplodeMin is the lower bound for the half separation and also a fixed extra lift for
    /// screws.
    /// </summary>
    public const double ExplodeMin = 6;
    public const double ExplodeWidthFactor = 0.5;
    public const double ExplodeScrewFactor = 0.6;
    public const double ExplodeNut = 10;
    public const double ExplodeShaft = 8;

    public static IReadOnlyList<SplitCollarReferencePrimitive> Of(SplitCollarEvaluation e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var c = e.Chain;
        var output = new List<SplitCollarReferencePrimitive>();
        var shaft = c.Shaft;
        // The shaft is added only when it is on or part of the product and has a finite, positive
        // radius and length. An in-product shaft is Purchased, otherwise Printed, and its bounds
        // form a square of side twice the radius in X and Y.
        if ((shaft.On || shaft.InProduct) && double.IsFinite(shaft.Radius) && double.IsFinite(shaft.Z0)
            && double.IsFinite(shaft.Z1) && shaft.Radius > 0 && shaft.Length > 0)
            output.Add(new("shaft", SplitCollarReferenceShape.CylinderZ,
                shaft.InProduct ? CadPartPurpose.Purchased : CadPartPurpose.Printed,
                SplitCollarGeometryText.T(shaft.InProduct ? "scr.shaftP" : "scr.shaft"),
                new(0, 0, shaft.Z0), new(0, 0, shaft.Z1), shaft.Radius,
                new(-shaft.Radius, shaft.Radius, -shaft.Radius, shaft.Radius, shaft.Z0, shaft.Z1)));
        // Hardware and bearing faces need both the fastener result and a drawable evaluation,
        // because the layout items come from the same chain.
        if (e.Fasteners is not null && e.Drawable)
        {
            foreach (var item in SplitCollarHardwareLayout.Items(c))
            {
                var group = item.Group;
                // A screw becomes two Y-axis cylinders keyed role.head and role.shank. Any other
                // item becomes a hex prism along Y at the nut's X and Z, with bounds taken from
                // the layout.
                if (item.Kind == SplitCollarHardwareKind.Screw)
                {
                    output.Add(CylinderY(item.Role + ".head", SplitCollarGeometryText.T("scr.screw"), group.Head));
                    output.Add(CylinderY(item.Role + ".shank", SplitCollarGeometryText.T("scr.screw"), group.Shank));
                }
                else
                {
                    var nut = group.Nut;
                    output.Add(new(item.Role, SplitCollarReferenceShape.HexPrismY, CadPartPurpose.Purchased,
                        SplitCollarGeometryText.T("scr.nut"), new(nut.X, nut.Y0, nut.Z), new(nut.X, nut.Y1, nut.Z),
                        nut.CircumRadius, SplitCollarHardwareLayout.BoxOf(item)));
                }
            }
            // Each bearing face yields two flat, zero-radius markers at the face centre, one at +Q
            // keyed bear.head and one at -Q keyed bear.nut. From equals To, and the bounds have
            // zero thickness in Y.
            foreach (var bearing in e.Fasteners.Bearing)
            {
                var f = bearing.Face;
                var x = (f.X0 + f.X1) / 2;
                var z = (f.Z0 + f.Z1) / 2;
                output.Add(new("bear.head." + bearing.Side.ToString(CultureInfo.InvariantCulture),
                    SplitCollarReferenceShape.FaceY, CadPartPurpose.Printed, SplitCollarGeometryText.T("scr.bearing"),
                    new(x, c.Q, z), new(x, c.Q, z), 0,
                    new(Math.Min(f.X0, f.X1), Math.Max(f.X0, f.X1), c.Q, c.Q, f.Z0, f.Z1)));
                output.Add(new("bear.nut." + bearing.Side.ToString(CultureInfo.InvariantCulture),
                    SplitCollarReferenceShape.FaceY, CadPartPurpose.Printed, SplitCollarGeometryText.T("scr.bearing"),
                    new(x, -c.Q, z), new(x, -c.Q, z), 0,
                    new(Math.Min(f.X0, f.X1), Math.Max(f.X0, f.X1), -c.Q, -c.Q, f.Z0, f.Z1)));
            }
        }
        if (e.Path is { } path)
        {
            // Rows that are off, or whose distance is not finite or not positive, draw no segment.
            foreach (var row in path.Rows.Where(r => !r.Off && double.IsFinite(r.Distance) && r.Distance > 0))
            {
                var anchor = Anchor(c, row.Step);
                var delta = row.Step.Offset;
                // The far end is the anchor plus the step offset scaled by distance, e.g. anchor
                // (0,0,20), offset (0,0,1) and distance 8 give (0,0,28).
                var to = new CadVector3(anchor.X + delta.X * row.Distance,
                    anchor.Y + delta.Y * row.Distance, anchor.Z + delta.Z * row.Distance);
                // The segment runs from the displaced point back to the anchor, and its bounds
                // take the per-axis min and max of both ends.
                output.Add(new("path." + row.Key, SplitCollarReferenceShape.Segment, CadPartPurpose.Printed,
                    SplitCollarGeometryText.T("scr.path"), to, anchor, 0,
                    new(Math.Min(to.X, anchor.X), Math.Max(to.X, anchor.X), Math.Min(to.Y, anchor.Y),
                        Math.Max(to.Y, anchor.Y), Math.Min(to.Z, anchor.Z), Math.Max(to.Z, anchor.Z))));
            }
        }
        return output;
    }
    /// <summary>
    /// Fixed keys are matched first, then the screw and purchased role tests; any other key is
    /// returned unchanged as its own name.
    /// </summary>
    public static string PartName(string key, bool inProduct = false) => key switch
    {
        "collarBody" => SplitCollarGeometryText.T("scr.collarBody"),
        "halfPosY" => SplitCollarGeometryText.T("scr.halfPosY"),
        "halfNegY" => SplitCollarGeometryText.T("scr.halfNegY"),
        "shaft" => SplitCollarGeometryText.T(inProduct ? "scr.shaftP" : "scr.shaft"),
        _ when SplitCollarTemplateDefinition.IsScrewRole(key) => SplitCollarGeometryText.T("scr.screw"),
        _ when SplitCollarTemplateDefinition.IsPurchasedRole(key) => SplitCollarGeometryText.T("scr.nut"),
        _ => key
    };
    public static CadVector3 ExplodeOffset(SplitCollarChain c, string key)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(key);
        // For example, W=20 gives max(6, 10) = 10 and W=8 gives max(6, 4) = 6.
        var separation = Math.Max(ExplodeMin, c.W * ExplodeWidthFactor);
        // Screws and nuts add the half separation only when IsS02 holds; otherwise only their own
        // terms move them.
        var sideSeparation = c.IsS02 ? separation : 0;
        return key switch
        {
            "halfPosY" => new(0, separation, 0),
            "halfNegY" => new(0, -separation, 0),
            "shaft" => new(0, 0, -(c.W + ExplodeShaft)),
            _ when key.StartsWith("screw", StringComparison.Ordinal) =>
                new(0, sideSeparation + c.UnderHeadLength * ExplodeScrewFactor + ExplodeMin, 0),
            _ when key.StartsWith("nut", StringComparison.Ordinal) => new(0, -sideSeparation - ExplodeNut, 0),
            _ => new(0, 0, 0)
        };
    }
    public static IReadOnlyList<SplitCollarSectionView> Sections(SplitCollarEvaluation e, SplitCollarSectionPlane plane)
    {
        ArgumentNullException.ThrowIfNull(e);
        var output = new List<SplitCollarSectionView>();
        // A non-drawable evaluation yields an empty list rather than slicing unusable solids.
        if (!e.Drawable) return output;
        foreach (var solid in e.Solids.Where(s => s.Valid && s.Indexed is not null))
        {
            // The hole radius comes from the solid's first hole, falling back to half the chain's
            // HoleDiameter.
            var hole = solid.Holes.Count > 0 ? solid.Holes[0].VertexRadius : e.Chain.HoleDiameter / 2;
            var (axis, value) = SplitCollarReadback.SectionPlane(e.Chain, plane, hole);
            output.Add(new(solid.Role, plane, axis, value, SplitCollarReadback.Slice(solid.Indexed!, axis, value)));
        }
        return output;
    }
    private static CadVector3 Anchor(SplitCollarChain c, SplitCollarPathStep step)
    {
        // Fastener steps anchor at the group's Xb and Zc on the nut side (-Q) or head side (+Q).
        // Half steps anchor at mid-height, offset by the half gap times the side. Other steps
        // start at Z=0 when their offset points toward +Z, otherwise at Z=W.
        if (step.Fastener is { } f)
        {
            var y = step.Kind == SplitCollarPathStepKind.Nut ? -c.Q : c.Q;
            return new(f.Group.Xb, y, f.Group.Zc);
        }
        if (step.Kind == SplitCollarPathStepKind.Half) return new(0, step.HalfSide * c.HalfGap, c.W / 2);
        return new(0, 0, step.Offset.Z > 0 ? 0 : c.W);
    }
    /// <summary>
    /// Y-axis cylinders are always Purchased, and their bounds are padded by the radius in X and Z.
    /// </summary>
    private static SplitCollarReferencePrimitive CylinderY(string key, string label, SplitCollarCylinderY cyl) => new(
        key, SplitCollarReferenceShape.CylinderY, CadPartPurpose.Purchased, label,
        new(cyl.X, cyl.Y0, cyl.Z), new(cyl.X, cyl.Y1, cyl.Z), cyl.Radius,
        new(cyl.X - cyl.Radius, cyl.X + cyl.Radius, cyl.Y0, cyl.Y1, cyl.Z - cyl.Radius, cyl.Z + cyl.Radius));
}
