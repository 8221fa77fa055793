using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed partial record ShimWedgeFoot
{
    /// <summary>Everything the full contact check needs is known: a supported shape with its size,
    /// the position x*/y*, the height H* and the tilt β (an unknown β is not taken as 0).</summary>
    public bool Ready => Shape is "rect" or "circle" && ShimWedgeContacts.Missing(this).All(k => k == "miss.off");

    /// <summary>The centre point can be checked: x*, y* and H* are known.</summary>
    public bool CenterReady => X.HasValue && Y.HasValue && H.HasValue;
}

/// <summary>
/// Contact geometry between the supported object's foot (a flat rectangle a×b or disc d, tilted by β
/// along X, its bottom at H* over the reference point x*/y*) and the real top of the wedge body
/// (top lands, groove floors and chamfer faces as planar cells). Gaps are foot height minus surface
/// height: positive is air, negative is interference; 1e-7 is the calculation error and 0.005 the
/// contact tolerance.
/// </summary>
public static class ShimWedgeContacts
{
    private const double Exact = 1e-7;
    private const double Tol = 0.005;

    /// <summary>Phrase keys of the foot data that is missing for the full contact check.</summary>
    public static IReadOnlyList<string> Missing(ShimWedgeFoot f)
    {
        ArgumentNullException.ThrowIfNull(f);
        var r = new List<string>();
        if (!f.Use) r.Add("miss.off");
        if (f.Shape == "other") r.Add("miss.shape");
        if (f.Shape == "rect" && f.A is null) r.Add("miss.a");
        if (f.Shape == "rect" && f.B is null) r.Add("miss.b");
        if (f.Shape == "circle" && f.D is null) r.Add("miss.d");
        if (f.X is null) r.Add("miss.x");
        if (f.Y is null) r.Add("miss.y");
        if (f.H is null) r.Add("miss.H");
        if (f.Beta is null) r.Add("miss.beta");
        return r;
    }

    /// <summary>Height of the foot bottom at x: H* at x*, rising with tan β toward +X; NaN when unknown.</summary>
    public static double FootZ(ShimWedgeFoot f, double x) =>
        f.H is { } h && f.X is { } fx && f.Beta is { } beta ? h + (Math.Tan(beta * Math.PI / 180) * (x - fx)) : double.NaN;

    /// <summary>Plan projection of the foot (counter-clockwise): the tilt shortens the X extent by cos β;
    /// a disc becomes an ellipse of <paramref name="segments"/> vertices.</summary>
    public static List<CadVector2> FootPolygon(ShimWedgeFoot f, int segments = 96)
    {
        ArgumentNullException.ThrowIfNull(f);
        double cx = f.X ?? 0, cy = f.Y ?? 0, cb = Math.Cos((f.Beta ?? 0) * Math.PI / 180);
        if (f.Shape == "circle")
        {
            double r = (f.D ?? 0) / 2;
            return [.. Enumerable.Range(0, segments).Select(i => 2 * Math.PI * i / segments)
                .Select(t => new CadVector2(cx + (r * cb * Math.Cos(t)), cy + (r * Math.Sin(t))))];
        }
        double ha = (f.A ?? 0) * cb / 2, hb = (f.B ?? 0) / 2;
        return [new(cx - ha, cy - hb), new(cx + ha, cy - hb), new(cx + ha, cy + hb), new(cx - ha, cy + hb)];
    }

    /// <summary>The real surface under the foot centre (highest cell there) and the centre's gap to it.</summary>
    public static ShimWedgeCenter CenterCheck(ShimWedgeBody? body, ShimWedgeFoot f)
    {
        ArgumentNullException.ThrowIfNull(f);
        if (body is null || f.X is not { } x || f.Y is not { } y || f.H is not { } h) return new(false);
        var c = new CadVector2(x, y);
        var hit = body.Cells.Where(cell => cell.Polygon.Count >= 3 && ShimWedgePlanar.InConvex(c, cell.Polygon))
            .OrderByDescending(cell => cell.ZAt(x, y)).FirstOrDefault();
        if (hit is null) return new(false);
        double z = hit.ZAt(x, y);
        return new(true, z, h - z, hit.Kind, hit.Groove);
    }

    /// <summary>
    /// Contact of the foot (raised by <paramref name="lift"/>) with the body slid <paramref name="shift"/>
    /// along +X: projection onto the body envelope, area pieces over each cell with their gap range,
    /// and the resulting state (face, line, point, near, air, interf or off).
    /// </summary>
    public static ShimWedgeContact ContactAt(ShimWedgeBody body, double l, double w, ShimWedgeFoot f, double shift, double lift)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(f);
        var ct = new ShimWedgeContact { Missing = Missing(f).Where(k => k != "miss.off").ToList() };
        var foot = ShimWedgePlanar.Ccw(FootPolygon(f));
        double Gap(CadVector2 q, ShimWedgeCell cell) => FootZ(f, q.X) + lift - cell.ZAt(q.X - shift, q.Y);
        List<CadVector2> envelope = [new(shift, -w / 2), new(shift + l, -w / 2), new(shift + l, w / 2), new(shift, w / 2)];
        ct.FootProjection = Math.Abs(ShimWedgePlanar.Area(foot));
        var overlap = ShimWedgePlanar.ClipConvex(foot, envelope);
        ct.Overlap = overlap.Count >= 3 ? Math.Abs(ShimWedgePlanar.Area(overlap)) : 0;
        ct.Over = ct.FootProjection - ct.Overlap > 1e-6;
        ct.Projection = ShimWedgePlanar.DimensionOf(ShimWedgePlanar.ClipKeep(foot, envelope));
        var cells = body.Cells.Where(c => c.Polygon.Count >= 3)
            .Select(c => (Cell: c, Poly: ShimWedgePlanar.Move(c.Polygon, shift))).ToList();
        if (ct.Projection.Dim < 0)
        {
            ct.Separation = ShimWedgePlanar.PolygonDistance(foot, envelope);
            ct.State = "off";
            return ct;
        }
        if (ct.Projection.Dim < 2)
        {
            EdgeContact(ct, cells, Gap);
            return ct;
        }

        // Area overlap: the gap is linear on each piece, so its extremes sit at the piece's vertices.
        (string Kind, int Groove, CadVector2 At) minAt = default;
        var zeros = new List<(CadVector2 Q, string Kind)>();
        foreach (var (cell, poly) in cells)
        {
            var piece = ShimWedgePlanar.ClipConvex(foot, poly);
            if (piece.Count < 3) continue;
            double area = Math.Abs(ShimWedgePlanar.Area(piece));
            var d = piece.Select(q => Gap(q, cell)).ToArray();
            double dMin = d.Min(), dMax = d.Max();
            bool parallel = dMax - dMin <= Exact;
            if (dMin < ct.GMin) { ct.GMin = dMin; minAt = (cell.Kind, cell.Groove, piece[Array.IndexOf(d, dMin)]); ct.NearKind = cell.Kind; ct.NearMode = parallel ? "par" : "tilt"; }
            ct.GMax = Math.Max(ct.GMax, dMax);
            if (cell.Kind == "groove") ct.GrooveArea += area; else ct.Under += area;
            string cls = dMin < -Tol ? "interf" : dMax <= Exact && dMin >= -Exact ? "face" : "gap";
            ct.Cells.Add(new ShimWedgeCellContact(cell.Kind, cell.Groove, area, dMin, dMax, piece, parallel, cls));
            if (cls == "face")
            {
                ct.RealFaces.Add((piece, cell.Kind));
                ct.GeometricProjection += area;
                ct.Geometric += area * Math.Sqrt(1 + (cell.Bx * cell.Bx) + (cell.By * cell.By));
            }
            else zeros.AddRange(piece.Where((q, i) => Math.Abs(d[i]) <= Exact).Select(q => (q, cell.Kind)));
        }
        ct.FaceArea = ct.Under;
        ct.OnlyGroove = ct.Cells.Count > 0 && ct.Cells.All(c => c.Kind == "groove");
        ct.MinAt = minAt;
        if (ct.Cells.Count == 0) { ct.State = "off"; return ct; }
        if (ct.GMin < -Tol) { ct.State = "interf"; ct.Penetration = -ct.GMin; return ct; }
        if (ct.GMin > Tol) { ct.State = "air"; ct.Gap = ct.GMin; return ct; }
        if (Math.Abs(ct.GMin) > Exact)
        {
            ct.State = "near";
            ct.NearGap = ct.GMin;
            ct.NearAt = [minAt.At];
            return ct;
        }
        if (ct.RealFaces.Count > 0) { ct.State = "face"; return ct; }
        // Zero-gap vertices: two or more on one cell form a line, a single one a point.
        foreach (var group in zeros.GroupBy(z => z.Kind))
        {
            var pts = group.Select(z => z.Q).ToList();
            var (a, b, dia) = ShimWedgePlanar.FarPair(pts);
            if (dia > 1e-6) AddSegment(ct, a, b, group.Key);
            else AddPoint(ct, a, group.Key, false);
        }
        ct.State = ct.RealSegments.Count > 0 ? "line" : "point";
        ct.GapMax = Math.Max(0, ct.GMax);
        return ct;
    }

    /// <summary>The projection only shares an edge or a corner with the body: compare heights along it.</summary>
    private static void EdgeContact(ShimWedgeContact ct, List<(ShimWedgeCell Cell, List<CadVector2> Poly)> cells,
        Func<CadVector2, ShimWedgeCell, double> gap)
    {
        ct.Edge = true;
        var pts = ct.Projection.Points;
        var p0 = pts[0];
        var p1 = pts.Count > 1 ? pts[1] : pts[0];
        double len = ShimWedgePlanar.Distance(p0, p1);
        CadVector2 At(double t) => new(p0.X + ((p1.X - p0.X) * t), p0.Y + ((p1.Y - p0.Y) * t));
        foreach (var (cell, poly) in cells)
        {
            (double Lo, double Hi)? span = len > 1e-9
                ? ShimWedgePlanar.SegmentInConvex(p0, p1, poly, 1e-7)
                : ShimWedgePlanar.InConvex(p0, poly, 1e-7) ? (0, 0) : null;
            if (span is not { } s) continue;
            CadVector2 a = At(s.Lo), b = At(s.Hi);
            ct.Profile.Add(new ShimWedgeEdgePiece(a, b, gap(a, cell), gap(b, cell), cell.Kind, cell.Groove, len * (s.Hi - s.Lo)));
        }
        if (ct.Profile.Count == 0) { ct.State = "off"; return; }
        var best = ct.Profile.SelectMany(e => new[] { (Q: e.A, D: e.Da, e.Kind), (Q: e.B, D: e.Db, e.Kind) })
            .OrderBy(e => Math.Abs(e.D)).First();
        double dMin = ct.Profile.Min(e => Math.Min(e.Da, e.Db)), dMax = ct.Profile.Max(e => Math.Max(e.Da, e.Db));
        ct.GMin = dMin;
        ct.GMax = dMax;
        if (ct.Profile.All(e => Math.Abs(e.Da) <= Exact && Math.Abs(e.Db) <= Exact))
        {
            foreach (var e in ct.Profile)
                if (e.Length > 1e-6) AddSegment(ct, e.A, e.B, e.Kind);
                else AddPoint(ct, e.A, e.Kind, false);
            ct.State = ct.RealSegments.Count > 0 ? "line" : "point";
            return;
        }
        // Zero crossings: a piece end at zero, or a sign change inside a piece.
        foreach (var e in ct.Profile)
        {
            if (Math.Abs(e.Da) <= Exact) AddPoint(ct, e.A, e.Kind, false);
            if (Math.Abs(e.Db) <= Exact) AddPoint(ct, e.B, e.Kind, false);
            if ((e.Da < -Exact && e.Db > Exact) || (e.Da > Exact && e.Db < -Exact))
            {
                double t = e.Da / (e.Da - e.Db);
                AddPoint(ct, new CadVector2(e.A.X + ((e.B.X - e.A.X) * t), e.A.Y + ((e.B.Y - e.A.Y) * t)), e.Kind, true);
            }
        }
        if (ct.RealPoints.Count > 0)
        {
            // A zero away from both ends of the shared edge is a crossing ("where.cross").
            ct.Cross = ct.RealPoints.Any(p => ShimWedgePlanar.Distance(p.Q, p0) > 1e-6 && ShimWedgePlanar.Distance(p.Q, p1) > 1e-6);
            ct.State = "point";
            ct.GapMax = Math.Max(0, dMax);
            ct.Below = Math.Max(0, -dMin);
            return;
        }
        if (Math.Abs(best.D) <= Tol)
        {
            ct.State = "near";
            ct.NearMode = "edge";
            ct.NearKind = best.Kind;
            ct.NearGap = best.D;
            ct.NearAt = [best.Q];
            return;
        }
        ct.State = "off";
        ct.OffGap = best.D;
    }

    private static void AddSegment(ShimWedgeContact ct, CadVector2 a, CadVector2 b, string kind)
    {
        if (ct.RealSegments.Any(s => (ShimWedgePlanar.Distance(s.A, a) <= 1e-6 && ShimWedgePlanar.Distance(s.B, b) <= 1e-6)
            || (ShimWedgePlanar.Distance(s.A, b) <= 1e-6 && ShimWedgePlanar.Distance(s.B, a) <= 1e-6))) return;
        ct.RealSegments.Add(new ShimWedgeContactSegment(a, b, kind));
        ct.RealPoints.RemoveAll(p => OnSegment(p.Q, a, b));
        ct.Lines = ct.RealSegments.Count;
        ct.Points = ct.RealPoints.Count;
    }

    private static void AddPoint(ShimWedgeContact ct, CadVector2 q, string kind, bool cross)
    {
        if (ct.RealPoints.Any(p => ShimWedgePlanar.Distance(p.Q, q) <= 1e-6) || ct.RealSegments.Any(s => OnSegment(q, s.A, s.B))) return;
        ct.RealPoints.Add(new ShimWedgeContactPoint(q, kind, cross));
        ct.Points = ct.RealPoints.Count;
    }

    private static bool OnSegment(CadVector2 q, CadVector2 a, CadVector2 b) =>
        ShimWedgePlanar.PolygonDistance([q], [a, b]) <= 1e-6;
}
