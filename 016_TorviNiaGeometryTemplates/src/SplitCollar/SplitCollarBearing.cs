using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Bearing checks of the fastener head and nut against each split wall's flat outer face (contract §G4).
/// The face is the lug's XZ panel from where the outer circle leaves it (the seat chord) to the lug end,
/// over the ring width; the head outline is a circle of dk, the nut outline a hexagon across flats s,
/// both centred on the bolt axis (Xb, W/2), less the clearance hole h.
/// </summary>
public static class SplitCollarBearing
{
    private const int CircleSegments = 256;
    private const double Eps = 1e-9;

    /// <summary>One result per cut wall: +X always, and −X too for a two-piece (S02) collar.</summary>
    public static IReadOnlyList<SplitCollarBearingResult> EvaluateAll(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var sides = c.IsS02 ? new[] { 1, -1 } : new[] { 1 };
        return [.. sides.Select(side => Evaluate(c, side))];
    }

    public static SplitCollarBearingResult Evaluate(SplitCollarChain c, int side)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Inside the seat chord the outer circle stands above the ear face, so the flat face starts
        // at whichever of the lug root and the chord lies further out.
        var chord = c.SeatChordX;
        var high = !double.IsNaN(chord) && chord > c.X0;
        var x0 = high ? chord : c.X0;
        var face = new SplitCollarBearingFace(x0, c.X1, 0, c.W,
            SplitCollarGeometryText.T("scx.bear.face", SplitCollarGeometryText.Fmt(x0, 3), SplitCollarGeometryText.Fmt(c.X1, 3), SplitCollarGeometryText.Fmt(c.W, 3)));
        var hole = Circle(c.Xb, c.W / 2, c.HoleDiameter / 2);
        var holeArea = Math.PI * c.HoleDiameter * c.HoleDiameter / 4;
        var head = Part(face, Circle(c.Xb, c.W / 2, c.HeadDiameter / 2), hole, high, c.W, null,
            c.HoleDiameter < c.HeadDiameter - Eps, area => SplitCollarGeometryText.T("scx.bear.headHole",
                SplitCollarGeometryText.Fmt(c.HeadDiameter, 3), SplitCollarGeometryText.Fmt(c.HoleDiameter, 3), SplitCollarGeometryText.Fmt(area, 4)));
        var hexArea = Math.Sqrt(3) / 2 * c.NutAcrossFlats * c.NutAcrossFlats;
        var nut = Part(face, Hexagon(c.Xb, c.W / 2, c.NutCircumRadius), hole, high, c.W, hexArea,
            c.HoleDiameter < c.NutAcrossFlats - Eps, area => SplitCollarGeometryText.T("scx.bear.nutHole",
                SplitCollarGeometryText.Fmt(c.NutAcrossFlats, 3), SplitCollarGeometryText.Fmt(c.HoleDiameter, 3), SplitCollarGeometryText.Fmt(area, 4)));
        return new SplitCollarBearingResult(side, face, head, nut, holeArea);
    }

    private static SplitCollarBearingPart Part(SplitCollarBearingFace face, PathD outline, PathD hole, bool high,
        double width, double? hexArea, bool holeInside, Func<double, string> holeWhy)
    {
        var rect = new PathD { new(face.X0, face.Z0), new(face.X1, face.Z0), new(face.X1, face.Z1), new(face.X0, face.Z1) };
        var over = new List<string>();
        double minX = outline.Min(p => p.x), maxX = outline.Max(p => p.x);
        double minZ = outline.Min(p => p.y), maxZ = outline.Max(p => p.y);
        if (minX < face.X0 - Eps) over.Add(SplitCollarGeometryText.T(high ? "scx.bear.inHigh" : "scx.bear.in"));
        if (maxX > face.X1 + Eps) over.Add(SplitCollarGeometryText.T("scx.bear.out"));
        if (minZ < face.Z0 - Eps || maxZ > face.Z1 + Eps) over.Add(SplitCollarGeometryText.T("scx.bear.width", SplitCollarGeometryText.Fmt(width, 3)));
        var inFace = Clipper.Intersect([outline], [rect], FillRule.NonZero);
        var raw = Math.Abs(Clipper.Area(inFace));
        var contact = Clipper.Difference(inFace, [hole], FillRule.NonZero);
        var area = Math.Abs(Clipper.Area(contact));
        var holeArea = Math.Abs(Clipper.Area(Clipper.Intersect(inFace, [hole], FillRule.NonZero)));
        var outlineIn = over.Count == 0;
        return new SplitCollarBearingPart
        {
            Full = outlineIn && holeInside,
            InFace = outlineIn,
            HoleIn = holeArea > Eps,
            Area = area,
            RawArea = raw,
            HoleArea = holeArea,
            HexArea = hexArea,
            PiFactor = area / Math.PI,
            Over = over.Count == 0 ? over : [SplitCollarGeometryText.T("scx.bear.outline", string.Join("、", over))],
            Why = outlineIn && !holeInside ? holeWhy(area) : "",
        };
    }

    private static PathD Circle(double cx, double cy, double r)
    {
        var path = new PathD(CircleSegments);
        for (var i = 0; i < CircleSegments; i++)
        {
            var a = 2 * Math.PI * i / CircleSegments;
            path.Add(new PointD(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }
        return path;
    }

    private static PathD Hexagon(double cx, double cy, double circumRadius)
    {
        var path = new PathD(6);
        for (var i = 0; i < 6; i++)
        {
            var a = Math.PI / 3 * i;
            path.Add(new PointD(cx + circumRadius * Math.Cos(a), cy + circumRadius * Math.Sin(a)));
        }
        return path;
    }
}
