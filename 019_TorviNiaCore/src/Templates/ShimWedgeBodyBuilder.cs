/*
 * Builds a polygon mesh of a plate with a top sloped along X, optional chamfers and optional
 * transverse grooves, then measures it. Build clips an oversized box with the top and chamfer
 * half-spaces through Convex, which clips each face with Clip and closes each cut with a face
 * ordered by OrderOnPlane. It replaces the clipped top with land strips between the slots from
 * Layout, adds five faces per groove, and splits side faces at top-boundary points so that
 * neighbouring faces share vertices. It then winds each face to match its declared normal, sums
 * the volume, counts unmatched directed edges and derives XY cells with linear heights.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Exact 3D body of a wedge shim plate, built by half-space intersection.
/// The top is sloped along X; grooves are cut into the top across the XY plane, symmetric to Y = 0.
/// </summary>
public static class ShimWedgeBodyBuilder
{
    /// <summary>
    /// A half-space n·p &lt;= D; N need not be unit length, and Clip and the on-plane test use it
    /// as given. Tag names the face the plane creates.
    /// </summary>
    private sealed record Plane(string Tag, CadVector3 N, double D);

    private static double Dot(CadVector3 a, CadVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static CadVector3 Sub(CadVector3 a, CadVector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private static CadVector3 Cross(CadVector3 a, CadVector3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);
    private static double Len(CadVector3 a) => Math.Sqrt(Dot(a, a));
    private static CadVector3 Norm(CadVector3 a)
    {
        var l = Len(a);
        // Vectors shorter than 1e-15 become the zero vector instead of dividing by a near-zero
        // length.
        return l > 1e-15 ? new CadVector3(a.X / l, a.Y / l, a.Z / l) : CadVector3.Zero;
    }
    private static double Dist(CadVector3 a, CadVector3 b) => Len(Sub(a, b));

    /// <summary>Groove layout along the length: count, slots (start, end, centre per groove), usable length, span, first offset, groove length and web between grooves.</summary>
    public static ShimWedgeGrooveLayout Layout(double l, double w, double gw, double gp, double ge, double gb)
    {
        // Usable length after the end margin on both sides; with no room for one groove or a
        // non-positive pitch, the result has zero slots and a NaN first offset.
        var lx = l - 2.0 * ge;
        if (!(lx >= gw - 1e-12) || !(gp > 0))
        {
            return new ShimWedgeGrooveLayout(0, Array.Empty<(double, double, double)>(), lx, 0, double.NaN, w - 2 * gb, gp - gw);
        }

        // Grooves that fit in the usable length; 1e-9 keeps an exact fit from flooring one short.
        // Example: l=100, ge=10, gw=4, gp=20 gives lx=80, floor(76/20)+1=4 slots.
        var slotCount = (int)Math.Floor((lx - gw) / gp + 1e-9) + 1;
        var xe = gw + (slotCount - 1) * gp;
        // Centres the groove span on the full length: with the example, xe=4+3·20=64 and xb=18, so
        // slots run 18–22, 38–42, 58–62 and 78–82.
        var xb = (l - xe) / 2.0;
        var slots = new List<(double, double, double)>();
        for (var k = 0; k < slotCount; k++)
        {
            var xc = xb + gw / 2.0 + k * gp;
            slots.Add((xc - gw / 2.0, xc + gw / 2.0, xc));
        }
        return new ShimWedgeGrooveLayout(slotCount, slots, lx, xe, xb, w - 2 * gb, gp - gw);
    }

    /// <summary>
    /// Clips one polygon to the side n·p &lt;= d, keeping vertices within 1e-12 of the plane and
    /// inserting a point where an edge crosses strictly.
    /// </summary>
    private static List<CadVector3> Clip(List<CadVector3> p, CadVector3 n, double d)
    {
        var result = new List<CadVector3>();
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            var da = Dot(n, a) - d;
            var db = Dot(n, b) - d;
            if (da <= 1e-12)
            {
                result.Add(a);
            }

            if ((da < -1e-12 && db > 1e-12) || (da > 1e-12 && db < -1e-12))
            {
                // Linear interpolation parameter where the signed distance reaches zero; the sign
                // test above keeps da−db away from zero.
                var t = da / (da - db);
                result.Add(new CadVector3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t));
            }
        }
        return Dedupe(result);
    }

    /// <summary>
    /// Removes consecutive points closer than 1e-9, then trims trailing points that repeat the
    /// first, so the ring has no zero-length closing edge.
    /// </summary>
    private static List<CadVector3> Dedupe(IEnumerable<CadVector3> p)
    {
        var result = new List<CadVector3>();
        foreach (var v in p)
        {
            if (result.Count == 0 || Dist(v, result[^1]) > 1e-9)
            {
                result.Add(v);
            }
        }
        while (result.Count > 1 && Dist(result[0], result[^1]) <= 1e-9)
        {
            result.RemoveAt(result.Count - 1);
        }
        return result;
    }

    /// <summary>
    /// Sorts coplanar points by angle around their centroid in a basis (u, v) of the plane; this
    /// yields a proper ring only when the points form a convex polygon.
    /// </summary>
    private static List<CadVector3> OrderOnPlane(IReadOnlyList<CadVector3> p, CadVector3 n)
    {
        var centroid = new CadVector3(p.Average(v => v.X), p.Average(v => v.Y), p.Average(v => v.Z));
        var nn = Norm(n);
        // The helper axis must not be near-parallel to the normal, else the cross product below
        // would collapse; Z is swapped for X when the normal is mostly vertical.
        var helper = Math.Abs(nn.Z) < 0.9 ? new CadVector3(0, 0, 1) : new CadVector3(1, 0, 0);
        var u = Norm(Cross(helper, nn));
        // u × v equals nn, so ascending atan2 runs counterclockwise when viewed from the side nn
        // points to.
        var v = Cross(nn, u);
        var unique = new List<CadVector3>();
        foreach (var q in p)
        {
            if (!unique.Any(z => Dist(z, q) < 1e-9))
            {
                unique.Add(q);
            }
        }
        return unique.OrderBy(q => Math.Atan2(Dot(Sub(q, centroid), v), Dot(Sub(q, centroid), u))).ToList();
    }

    /// <summary>
    /// Intersects the box [x0,x1]×[y0,y1]×[z0,z1] with each half-space in turn; faces start with
    /// outward normals, and each plane that cuts adds one face tagged with the plane's tag.
    /// </summary>
    private static List<(string Tag, CadVector3 N, List<CadVector3> Pts)> Convex(double x0, double x1, double y0, double y1, double z0, double z1, IReadOnlyList<Plane> planes)
    {
        var faces = new List<(string Tag, CadVector3 N, List<CadVector3> Pts)>
        {
            ("bottom", new CadVector3(0, 0, -1), [new CadVector3(x0, y0, z0), new CadVector3(x0, y1, z0), new CadVector3(x1, y1, z0), new CadVector3(x1, y0, z0)]),
            ("cap", new CadVector3(0, 0, 1), [new CadVector3(x0, y0, z1), new CadVector3(x1, y0, z1), new CadVector3(x1, y1, z1), new CadVector3(x0, y1, z1)]),
            ("xmin", new CadVector3(-1, 0, 0), [new CadVector3(x0, y0, z0), new CadVector3(x0, y0, z1), new CadVector3(x0, y1, z1), new CadVector3(x0, y1, z0)]),
            ("xmax", new CadVector3(1, 0, 0), [new CadVector3(x1, y0, z0), new CadVector3(x1, y1, z0), new CadVector3(x1, y1, z1), new CadVector3(x1, y0, z1)]),
            ("ymin", new CadVector3(0, -1, 0), [new CadVector3(x0, y0, z0), new CadVector3(x1, y0, z0), new CadVector3(x1, y0, z1), new CadVector3(x0, y0, z1)]),
            ("ymax", new CadVector3(0, 1, 0), [new CadVector3(x0, y1, z0), new CadVector3(x0, y1, z1), new CadVector3(x1, y1, z1), new CadVector3(x1, y1, z0)])
        };

        foreach (var plane in planes)
        {
            var faces2 = new List<(string, CadVector3, List<CadVector3>)>();
            var cut = new List<CadVector3>();
            foreach (var (tag, nor, pts) in faces)
            {
                // Faces clipped below three points lie entirely outside the half-space and are
                // dropped.
                var clipped = Clip(pts, plane.N, plane.D);
                if (clipped.Count >= 3)
                {
                    faces2.Add((tag, nor, clipped));
                    foreach (var q in clipped)
                    {
                        // Vertices lying on the plane (distance within 1e-9 in the plane's
                        // unscaled units) are the corners of the new cut face.
                        if (Math.Abs(Dot(plane.N, q) - plane.D) < 1e-9)
                        {
                            cut.Add(q);
                        }
                    }
                }
            }
            if (cut.Count >= 3)
            {
                var ordered = OrderOnPlane(cut, plane.N);
                if (ordered.Count >= 3)
                {
                    faces2.Add((plane.Tag, Norm(plane.N), ordered));
                }
            }
            faces = faces2;
        }
        return faces;
    }

    /// <summary>
    /// Newell's sum gives the normal of a possibly non-planar ring following the right-hand rule of
    /// its vertex order; null when the area is near zero.
    /// </summary>
    public static CadVector3? NewellNormal(IReadOnlyList<CadVector3> p)
    {
        double nx = 0, ny = 0, nz = 0;
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        var l = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        return l < 1e-12 ? null : new CadVector3(nx / l, ny / l, nz / l);
    }

    /// <summary>Builds the faces, planar cells, bounding box, volume and open-edge count of the shim body.</summary>
    public static ShimWedgeBody Build(ShimWedgeBodyInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var ll = input.L;
        var w = input.W;
        var h0 = input.H0;
        var h1 = input.H1;
        var cchamfer = input.C;
        var side = input.Side;
        // Top height is h0 + s·x, so it reaches h1 at x = L.
        var s = (h1 - h0) / ll;
        var h = w / 2.0;

        // Top half-space z <= h0 + s·x; the box cap sits one unit above max(h0, h1), so it lies
        // fully outside this plane and is removed.
        var planes = new List<Plane> { new("top", new CadVector3(-s, 0, 1), h0) };
        if (cchamfer > 0)
        {
            // Rearranged, z <= h0 + s·x + (h − y) − C for chY+: at y = h this is the top minus C,
            // at y = h − C it meets the top, giving a 45° bevel along the edge; chY- mirrors it.
            planes.Add(new Plane("chY+", new CadVector3(-s, 1, 1), h0 + h - cchamfer));
            planes.Add(new Plane("chY-", new CadVector3(-s, -1, 1), h0 + h - cchamfer));
            if (side == "all")
            {
                // End bevels cut C off the top at x = 0 and x = L and meet the top at x = C and x
                // = L − C; chXL's offset is that condition solved for x = L.
                planes.Add(new Plane("chX0", new CadVector3(-1 - s, 0, 1), h0 - cchamfer));
                planes.Add(new Plane("chXL", new CadVector3(1 - s, 0, 1), h1 - cchamfer + (1 - s) * ll));
            }
        }

        var faces = Convex(0, ll, -h, h, 0, Math.Max(h0, h1) + 1.0, planes);

        // Flat top extent: x is inset by C only when end bevels exist, and the half-width by = h −
        // C whenever a chamfer is set.
        var ch = cchamfer > 0 && side == "all";
        var x0 = ch ? cchamfer : 0.0;
        var x1 = ch ? ll - cchamfer : ll;
        var by = h - cchamfer;
        var lay = input.Grooves is { } g ? Layout(ll, w, g.GW, g.GP, g.GE, g.GB) : null;
        // yg is the half-length of each groove across Y (half the groove length) and gd its depth
        // below the sloped top.
        var yg = input.Grooves is { } g2 ? h - g2.GB : 0;
        var gd = input.Grooves is { } g3 ? g3.D : 0.0;

        // All clipped faces except the top; the top is rebuilt below as strips that leave openings
        // for the grooves.
        var seams = faces.Where(f => f.Tag != "top").ToList();
        var topPolygons = new List<List<CadVector3>>();
        var cuts = lay?.Slots ?? Array.Empty<(double, double, double)>();
        // Alternating boundaries [x0, slot1 start, slot1 end, …, x1]; pairs (0,1), (2,3), … are
        // the lands between grooves.
        var xcuts = new List<double> { x0 };
        foreach (var cut in cuts)
        {
            xcuts.Add(cut.X1);
            xcuts.Add(cut.X2);
        }
        xcuts.Add(x1);
        // Grooves end inside the flat top, so strips of top remain beside each groove in Y.
        var hasY = yg < by - 1e-9;

        for (var i = 0; i + 1 < xcuts.Count; i += 2)
        {
            var a0 = xcuts[i];
            var a1 = xcuts[i + 1];
            if (a1 - a0 <= 1e-9)
            {
                continue;
            }
            // Extra vertices at ±yg on a land edge that borders a groove match the groove wall
            // corners, so the edges line up with the wall faces.
            var shadowLeft = i > 0;
            var shadowRight = i + 2 < xcuts.Count;
            var polygon = new List<CadVector3> { Top(a0, -by), Top(a1, -by) };
            if (shadowRight && hasY)
            {
                polygon.Add(Top(a1, -yg));
                polygon.Add(Top(a1, yg));
            }
            polygon.Add(Top(a1, by));
            polygon.Add(Top(a0, by));
            if (shadowLeft && hasY)
            {
                polygon.Add(Top(a0, yg));
                polygon.Add(Top(a0, -yg));
            }
            topPolygons.Add(polygon);
        }

        var grooveFaces = new List<ShimWedgeFace>();
        var topNormal = Norm(new CadVector3(-s, 0, 1));
        for (var i = 0; i < cuts.Count; i++)
        {
            var x0c = cuts[i].X1;
            var x1c = cuts[i].X2;
            if (hasY)
            {
                // Top strips between the groove ends and the flat-top edge, at the groove's X
                // range.
                topPolygons.Add([Top(x0c, yg), Top(x1c, yg), Top(x1c, by), Top(x0c, by)]);
                topPolygons.Add([Top(x0c, -by), Top(x1c, -by), Top(x1c, -yg), Top(x0c, -yg)]);
            }
            // Groove floor is parallel to the top at depth gd; walls and ends carry normals
            // pointing into the groove, away from the material, and each face records its groove
            // index.
            grooveFaces.Add(new ShimWedgeFace("gBot", "groove", topNormal, new[] { Floor(x0c, -yg), Floor(x1c, -yg), Floor(x1c, yg), Floor(x0c, yg) }, i));
            grooveFaces.Add(new ShimWedgeFace("gWall", "groove", new CadVector3(1, 0, 0), new[] { Floor(x0c, -yg), Floor(x0c, yg), Top(x0c, yg), Top(x0c, -yg) }, i));
            grooveFaces.Add(new ShimWedgeFace("gWall", "groove", new CadVector3(-1, 0, 0), new[] { Floor(x1c, -yg), Top(x1c, -yg), Top(x1c, yg), Floor(x1c, yg) }, i));
            grooveFaces.Add(new ShimWedgeFace("gEnd", "groove", new CadVector3(0, -1, 0), new[] { Floor(x0c, yg), Floor(x1c, yg), Top(x1c, yg), Top(x0c, yg) }, i));
            grooveFaces.Add(new ShimWedgeFace("gEnd", "groove", new CadVector3(0, 1, 0), new[] { Floor(x0c, -yg), Top(x0c, -yg), Top(x1c, -yg), Floor(x1c, -yg) }, i));
        }

        // Top vertices on the flat-top border; side faces are split at them so their edges meet
        // the top polygons vertex for vertex.
        var boundary = new List<CadVector3>();
        foreach (var polygon in topPolygons)
        {
            foreach (var q in polygon)
            {
                if ((Math.Abs(Math.Abs(q.Y) - by) < 1e-9 || Math.Abs(q.X - x0) < 1e-9 || Math.Abs(q.X - x1) < 1e-9)
                    && !boundary.Any(v => Dist(v, q) < 1e-9))
                {
                    boundary.Add(q);
                }
            }
        }

        // Level maps tags to bottom, edge (chamfers) or side; -1 marks faces with no groove.
        var sideFaces = seams.Select(f => new ShimWedgeFace(f.Tag, Level(f.Tag), f.N, Split(f.Pts, boundary), -1)).ToList();
        var allFaces = new List<ShimWedgeFace>(sideFaces);
        allFaces.AddRange(topPolygons.Select(t => new ShimWedgeFace("top", "top", topNormal, t, -1)));
        allFaces.AddRange(grooveFaces);

        var cells = new List<ShimWedgeCell>();
        foreach (var top in topPolygons)
        {
            cells.Add(Cell("top", top, h0, s, 0, -1));
        }

        foreach (var groove in grooveFaces.Where(f => f.Tag == "gBot"))
        {
            cells.Add(Cell("groove", groove.Points, h0 - gd, s, 0, groove.Groove));
        }

        foreach (var f in sideFaces.Where(x => x.Tag.StartsWith("ch", StringComparison.Ordinal)))
        {
            var plane = planes.First(x => x.Tag == f.Tag);
            // Chamfer planes N·p = D solved for z give z = D/Nz − (Nx/Nz)·x − (Ny/Nz)·y; Nz is 1
            // for every chamfer plane built above.
            cells.Add(Cell("edge", f.Points, plane.D / plane.N.Z, -plane.N.X / plane.N.Z, -plane.N.Y / plane.N.Z, -1));
        }

        // Faces whose vertex order opposes their declared normal are reversed; degenerate faces
        // with no Newell normal are kept as they are.
        var outward = allFaces
            .Select(f => NewellNormal(f.Points) is { } nn && Dot(nn, f.Normal) < 0
                ? f with { Points = [.. f.Points.Reverse()] }
                : f)
            .ToList();

        // Rounds to 1e-5 so nearly equal points share a key; adding 0 turns −0 into 0 so both
        // signs map to one key.
        static string Key(CadVector3 v) => string.Create(CultureInfo.InvariantCulture,
            $"{Math.Round(v.X * 1e5) / 1e5 + 0:F5},{Math.Round(v.Y * 1e5) / 1e5 + 0:F5},{Math.Round(v.Z * 1e5) / 1e5 + 0:F5}");

        // Divergence theorem: each fan triangle adds the signed volume of its tetrahedron with the
        // origin, which sums to the enclosed volume when faces close and point outward.
        var volume = 0.0;
        foreach (var face in outward)
        {
            for (var i = 1; i + 1 < face.Points.Count; i++)
            {
                volume += Dot(face.Points[0], Cross(face.Points[i], face.Points[i + 1])) / 6.0;
            }
        }

        var edgeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var face in outward)
        {
            for (var i = 0; i < face.Points.Count; i++)
            {
                var a = Key(face.Points[i]);
                var b = Key(face.Points[(i + 1) % face.Points.Count]);
                // Edges whose ends round to the same key are skipped.
                if (a == b)
                {
                    continue;
                }

                var k = a + ">" + b;
                edgeCounts[k] = edgeCounts.GetValueOrDefault(k) + 1;
            }
        }

        var openEdges = 0;
        foreach (var kvp in edgeCounts)
        {
            var key = kvp.Key;
            var i = key.IndexOf('>');
            // An edge is closed only when each direction occurs exactly once; a missing reverse or
            // a repeated direction counts it as open, once for each direction key present.
            if (kvp.Value == 1 && edgeCounts.GetValueOrDefault(key[(i + 1)..] + ">" + key[..i]) == 1)
            {
                continue;
            }
            openEdges++;
        }

        var minX = double.MaxValue; var minY = double.MaxValue; var minZ = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue; var maxZ = double.MinValue;
        foreach (var face in outward)
        {
            foreach (var v in face.Points)
            {
                minX = Math.Min(minX, v.X); minY = Math.Min(minY, v.Y); minZ = Math.Min(minZ, v.Z);
                maxX = Math.Max(maxX, v.X); maxY = Math.Max(maxY, v.Y); maxZ = Math.Max(maxZ, v.Z);
            }
        }

        // Residual per slot is the groove floor height at the slot's start X, i.e. the material
        // left under that groove edge.
        var outLayout = lay is { } gls
            ? gls with { Residuals = [.. gls.Slots.Select(q => TopZ(q.X1) - gd)] }
            : null;

        return new ShimWedgeBody
        {
            Faces = outward,
            Cells = cells,
            Layout = outLayout,
            Slope = s,
            H0 = h0,
            Cx0 = x0,
            Cx1 = x1,
            Cy = by,
            Yg = yg,
            Min = new CadVector3(minX, minY, minZ),
            Max = new CadVector3(maxX, maxY, maxZ),
            Volume = volume,
            OpenEdges = openEdges
        };

        double TopZ(double x) => h0 + s * x;
        CadVector3 Top(double x, double y) => new(x, y, TopZ(x));
        CadVector3 Floor(double x, double y) => new(x, y, TopZ(x) - gd);
        // Inserts boundary points lying strictly inside each edge (projection parameter in (0,1),
        // distance under 1e-7), sorted by parameter, after the edge's start vertex.
        List<CadVector3> Split(IReadOnlyList<CadVector3> pts, IReadOnlyList<CadVector3> bnd)
        {
            var result = new List<CadVector3>();
            for (var i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                result.Add(a);
                var d = Sub(b, a);
                var l2 = Dot(d, d);
                if (l2 < 1e-18)
                {
                    continue;
                }
                var ts = new List<(double, CadVector3)>();
                foreach (var q in bnd)
                {
                    var t = Dot(Sub(q, a), d) / l2;
                    if (t <= 1e-9 || t >= 1 - 1e-9)
                    {
                        continue;
                    }
                    var p = new CadVector3(a.X + d.X * t, a.Y + d.Y * t, a.Z + d.Z * t);
                    if (Dist(p, q) < 1e-7)
                    {
                        ts.Add((t, q));
                    }
                }
                foreach (var (_, q) in ts.OrderBy(x => x.Item1))
                {
                    result.Add(q);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Projects a face to XY and stores it with the height function z = a + bx·x + by·y used for
    /// the cell.
    /// </summary>
    private static ShimWedgeCell Cell(string kind, IReadOnlyList<CadVector3> pts, double a, double bx, double by, int groove)
    {
        IReadOnlyList<CadVector2> xy = [.. pts.Select(v => new CadVector2(v.X, v.Y))];
        xy = ShimWedgePlanar.Clean(ShimWedgePlanar.Ccw(xy));
        return new ShimWedgeCell(kind, xy, a, bx, by, groove);
    }

    static internal string Level(string tag) => tag == "bottom" ? "bottom" : tag.StartsWith("ch", StringComparison.Ordinal) ? "edge" : "side";
    /// <summary>
    /// Uses the same rounding as Key in Build, so keys computed outside this class match the edge
    /// keys.
    /// </summary>
    static internal string PointKey(CadVector3 v) => string.Create(CultureInfo.InvariantCulture,
        $"{Math.Round(v.X * 1e5) / 1e5 + 0:F5},{Math.Round(v.Y * 1e5) / 1e5 + 0:F5},{Math.Round(v.Z * 1e5) / 1e5 + 0:F5}");
}
