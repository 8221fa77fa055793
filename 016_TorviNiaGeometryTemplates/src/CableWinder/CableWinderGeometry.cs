using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.CableWinder;

/// <summary>
/// The winder body in its local frame. A flat winder is its spliced outline loop
/// (<see cref="CableWinderModel.Loop"/>) from z = 0 to <c>T</c>; a spool is the bottom flange
/// (0..Tf), the drum (Tf..Tf+Win) and the top flange, each flange from its spliced loop
/// (<see cref="CableWinderModel.FlangeLoops"/>). A vertex's <c>R</c> (capped by half its <c>Lim</c>,
/// and at a corner by the corner's clearance) rounds the top and bottom rims of the wall that starts
/// at it: the wall is pulled in by <c>r - sqrt(r² - (r - h)²)</c> at height <c>h</c> from the face,
/// so the full outline is met only between the rounds and no vertex leaves the declared loop.
/// </summary>
public static class CableWinderGeometry
{
    /// <summary>How far the drum reaches into each flange so the union sees overlapping volumes.</summary>
    public const double Overlap = 0.05;

    /// <summary>Sample steps of a quarter rim round.</summary>
    public const int RoundSteps = 6;

    public static CadMeshData Body(CableWinderModel model, DeskPlateBooleanKernel kernel, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(kernel);
        var shape = model.Shape ?? throw new InvalidOperationException("只有有效求值才能生成。");
        string field = model.Flat ? CableWinderTemplateDefinition.StyleKey(model.Style) + ".L" : "s4.Df";
        try
        {
            if (model.Flat)
                return RoundedPrism(model.Loop ?? shape.Loop ?? throw new InvalidOperationException("只有有效求值才能生成。"), 0, shape.T, token);
            var flanges = model.FlangeLoops ?? throw new InvalidOperationException("只有有效求值才能生成。");
            double tf = shape.Tf, top = shape.Tf + shape.Win;
            var parts = new List<CadMeshData>
            {
                RoundedPrism(flanges["bot"], 0, tf, token),
                Drum(shape.DrumR, tf - Overlap, top + Overlap, model.Clips().Select(c => c.Angle)),
                RoundedPrism(flanges["top"], top, top + tf, token),
            };
            return kernel.Union(parts, token);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or KeyNotFoundException)
        {
            throw new CableWinderGenerationException(field, "B-WIND-MESH", "绕线器主体网格未能生成，本次未更新，保持上次有效结果；可调整尺寸、圆角或卡位后重试。");
        }
    }

    /// <summary>The preview section: the body with everything at y &lt; 0 cut away, showing the cut at y = 0.</summary>
    public static CadMeshData Section(CadMeshData body, DeskPlateBooleanKernel kernel, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(kernel);
        var (lo, hi) = CableWinderMeasures.Bounds(body);
        var cut = DeskPlateGeometryKit.Box(lo.X - 1, lo.Y - 1, lo.Z - 1, hi.X + 1, 0, hi.Z + 1, token);
        return kernel.Subtract(body, [cut], token);
    }

    /// <summary>
    /// One closed mesh of the loop between <paramref name="z0"/> and <paramref name="z1"/>, its rims
    /// rounded per vertex; layers at shared heights are joined wall by wall, and the two faces are
    /// triangulated from the pulled-in outline.
    /// </summary>
    public static CadMeshData RoundedPrism(IReadOnlyList<CableWinderVertex> loop, double z0, double z1, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(loop);
        double t = z1 - z0;
        if (loop.Count < 3 || !(t > 0)) throw new InvalidDataException("绕线器轮廓或厚度无效。");
        var pts = new List<CadVector2>(loop.Count);
        var radii = new List<double>(loop.Count);
        var limits = new List<double>(loop.Count);
        foreach (var v in loop)
        {
            // Repeated points (within 1e-9) would give a zero-length wall; the first one is kept.
            if (pts.Count > 0 && CableWinderMath.Dist(pts[^1], v.P) <= 1e-9) continue;
            pts.Add(v.P);
            // A pulled fillet keeps half its radius, so the miter of a smooth turn next to it
            // cannot fold it.
            limits.Add(0.5 * v.Lim);
            radii.Add(Math.Clamp(Math.Min(v.R, limits[^1]), 0, t / 2));
        }
        if (pts.Count > 1 && CableWinderMath.Dist(pts[^1], pts[0]) <= 1e-9) { pts.RemoveAt(pts.Count - 1); radii.RemoveAt(radii.Count - 1); limits.RemoveAt(limits.Count - 1); }
        int n = pts.Count;
        if (n < 3) throw new InvalidDataException("绕线器轮廓或厚度无效。");
        double area = 0;
        for (int i = 0; i < n; i++) { var a = pts[i]; var b = pts[(i + 1) % n]; area += a.X * b.Y - b.X * a.Y; }
        double sign = area >= 0 ? 1 : -1;

        // At a corner the pulled vertex runs along the other wall, so the two walls there are
        // rounded no further than the corner's clearance to the rest of the outline, less that
        // part's own round: the pulled corner cannot meet it.
        for (int i = 0; i < n; i++)
        {
            int p = (i - 1 + n) % n;
            var n0 = InwardNormal(pts[p], pts[i], sign); var n1 = InwardNormal(pts[i], pts[(i + 1) % n], sign);
            if (Math.Abs(n0.X * n1.Y - n0.Y * n1.X) <= 0.5) continue;
            double c = Math.Max(0, Enumerable.Range(0, n).Where(j => j != i && j != p).Min(j => CableWinderMath.SegmentDistance(pts[i], pts[j], pts[(j + 1) % n]) - radii[j]));
            radii[i] = Math.Min(radii[i], c); radii[p] = Math.Min(radii[p], c);
        }

        // A vertex joins two walls; where they meet at a smooth turn it takes the larger of their
        // rounds so both walls are pulled in with it, within its own fillet limit.
        var r = new double[n];
        for (int i = 0; i < n; i++) r[i] = Math.Max(radii[i], Math.Min(radii[(i - 1 + n) % n], limits[i]));
        // Inward miter of each vertex: a pull of d moves the vertex by d * miter, keeping both
        // walls parallel to themselves; very sharp corners are capped at 4 d. At a corner (walls
        // turning by more than 30 degrees) each wall keeps its own pull instead and the vertex
        // sits where the two pulled walls meet.
        var miter = new CadVector2[n];
        var outward = new CadVector3[n];
        var n0s = new CadVector2[n];
        var n1s = new CadVector2[n];
        var det = new double[n];
        for (int i = 0; i < n; i++)
        {
            var p = pts[(i - 1 + n) % n]; var c = pts[i]; var q = pts[(i + 1) % n];
            var n0 = InwardNormal(p, c, sign); var n1 = InwardNormal(c, q, sign);
            n0s[i] = n0; n1s[i] = n1; det[i] = n0.X * n1.Y - n0.Y * n1.X;
            double mx = n0.X + n1.X, my = n0.Y + n1.Y, ml = Math.Sqrt(mx * mx + my * my);
            if (ml < 1e-9) { miter[i] = n1; }
            else
            {
                mx /= ml; my /= ml;
                double cos = mx * n1.X + my * n1.Y;
                double k = Math.Min(4, 1 / Math.Max(cos, 0.25));
                miter[i] = new CadVector2(mx * k, my * k);
            }
            outward[i] = new CadVector3(-(n0.X + n1.X) / 2, -(n0.Y + n1.Y) / 2, 0);
        }

        // Shared heights: both faces, plus the samples of every distinct round at either face.
        var levels = new List<double> { 0, t };
        foreach (double rr in r.Where(x => x > 1e-9).Distinct())
            for (int k = 1; k <= RoundSteps; k++)
            {
                double h = rr * (1 - Math.Cos(k * Math.PI / 2 / RoundSteps));
                levels.Add(h); levels.Add(t - h);
            }
        levels.Sort();
        var z = new List<double>();
        foreach (double h in levels) if (z.Count == 0 || h - z[^1] > 1e-6) z.Add(h);
        if (t - z[^1] > 1e-9) z.Add(t); else z[^1] = t;
        token.ThrowIfCancellationRequested();

        static double Pull(double rr, double h)
        {
            if (rr <= 1e-9 || h >= rr) return 0;
            double s = rr - h;
            return rr - Math.Sqrt(Math.Max(0, rr * rr - s * s));
        }
        CadVector2 At(int i, double h)
        {
            double face = Math.Min(h, t - h);
            if (Math.Abs(det[i]) > 0.5)
            {
                double d0 = Pull(radii[(i - 1 + n) % n], face), d1 = Pull(radii[i], face);
                var (a, b) = (n0s[i], n1s[i]);
                return new CadVector2(pts[i].X + (d0 * b.Y - d1 * a.Y) / det[i], pts[i].Y + (a.X * d1 - b.X * d0) / det[i]);
            }
            double d = Pull(r[i], face);
            return new CadVector2(pts[i].X + miter[i].X * d, pts[i].Y + miter[i].Y * d);
        }

        var vertices = new List<CadMeshVertex>(n * (z.Count + 2));
        var triangles = new List<int>(n * 6 * z.Count);
        for (int l = 0; l < z.Count; l++)
            for (int i = 0; i < n; i++)
            {
                var p = At(i, z[l]);
                vertices.Add(new CadMeshVertex(new CadVector3(p.X, p.Y, z0 + z[l]), outward[i]));
            }
        for (int l = 0; l + 1 < z.Count; l++)
            for (int i = 0; i < n; i++)
            {
                int a = l * n + i, b = l * n + (i + 1) % n, c = (l + 1) * n + (i + 1) % n, d = (l + 1) * n + i;
                // Counter-clockwise loops face outward with (a, b, c); clockwise ones are reversed.
                if (sign > 0) triangles.AddRange([a, b, c, a, c, d]);
                else triangles.AddRange([a, c, b, a, d, c]);
            }
        Cap(pts.Select((_, i) => At(i, 0)).ToList(), z0, 0, false);
        Cap(pts.Select((_, i) => At(i, t)).ToList(), z1, (z.Count - 1) * n, true);
        return new CadMeshData(vertices.ToArray(), triangles.ToArray());

        void Cap(List<CadVector2> ring, double zc, int first, bool up)
        {
            // The face is triangulated on float copies and mapped back to the ring's own vertices,
            // so the faces share their vertices with the walls.
            var map = new Dictionary<Vector2, int>();
            var flat = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                flat[i] = new Vector2((float)ring[i].X, (float)ring[i].Y);
                if (!map.TryAdd(flat[i], first + i)) throw new InvalidDataException("绕线器轮廓顶点过近，无法生成端面。");
            }
            CadContourExtruder.TriangulatePreservingCoordinates([flat], out var cap, out var idx);
            for (int i = 0; i < idx.Count; i += 3)
            {
                int ia = map[cap[idx[i]]], ib = map[cap[idx[i + 1]]], ic = map[cap[idx[i + 2]]];
                var pa = vertices[ia].Position; var pb = vertices[ib].Position; var pc = vertices[ic].Position;
                double cross = (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X);
                if (Math.Abs(cross) < 1e-18) continue;
                // The top face is wound counter-clockwise seen from +Z, the bottom one clockwise.
                if ((cross > 0) != up) (ib, ic) = (ic, ib);
                triangles.AddRange([ia, ib, ic]);
            }
        }
    }

    private static CadVector2 InwardNormal(CadVector2 a, CadVector2 b, double sign)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
        return new CadVector2(-dy / len * sign, dx / len * sign);
    }

    /// <summary>
    /// The drum cylinder. Its polygon is turned half a step off every clip angle, so the eye of a
    /// cavity that sits against the drum meets a chord, not a vertex.
    /// </summary>
    private static CadMeshData Drum(double radius, double z0, double z1, IEnumerable<double> clipAngles)
    {
        int segments = CableOrganizer.CableOrganizerGeometry.CircleSegments(radius);
        double step = 2 * Math.PI / segments;
        double start = clipAngles.Select(a => a + step / 2).DefaultIfEmpty(0).First();
        var ring = Enumerable.Range(0, segments).Select(i => new CadVector2(radius * Math.Cos(start + step * i), radius * Math.Sin(start + step * i))).ToList();
        return CableOrganizer.CableOrganizerGeometry.FanPrismZ(ring, z0, z1);
    }
}
