/*
 * Checks an assembled winding path and stores the results on it. Run is the entry point. It
 * flattens the pieces in Clash and measures bend radii through Bends, which calls Radius3 at each
 * sampled vertex. It then tests clip cover, builds the package box and per-group footprints, lists
 * cross levels and sums the length ledger, writing each result into the path and passing clash and
 * cover findings to the issue sink. The ledger reuses the polyline length that Clash returns, so
 * clash must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Models;
using static TorviNia.Core.Templates.CableWinderParameterResolver;

namespace TorviNia.Core.Templates;

/// <summary>
/// Checks on the assembled winding path: self-clash, bend radii, clip cover,
/// package bounds, footprints, cross levels and the length ledger. Findings
/// are handed to the issue sink.
/// </summary>
public static class CableWinderPathChecks
{
    /// <summary>
    /// Path–path clash on the assembled polyline. Segment pairs whose arc-length
    /// gap is within the adjacency distance are excused, so consecutive pieces
    /// meeting at a shared joint are not reported.
    /// </summary>
    public static CableWinderClash Clash(IReadOnlyList<CableWinderPiece> pieces, double d, double tol = 0.05)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        // Flatten in assembly order; s is arc length (for reporting only).
        var segs = new List<(CadVector3 P, CadVector3 Q, double S0, double S1, int Piece)>();
        // s is the running arc length. The first point of each piece normally forms a segment from
        // the previous piece's last point. That segment is skipped when the two points coincide
        // within 1e-9, so a shared joint adds no zero-length segment, while a gap between pieces
        // is bridged.
        double s = 0;
        CadVector3? prev = null;
        for (int pi = 0; pi < pieces.Count; pi++)
        {
            var pts = pieces[pi].Points;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                if (prev is { } q && !(i == 0 && CableWinderMath.Dist(p, q) < 1e-9))
                {
                    double l = CableWinderMath.Dist(p, q);
                    segs.Add((q, p, s, s + l, pi));
                    s += l;
                }
                prev = p;
            }
        }

        // The cell size is kept at least 0.5. Each segment's box is grown by d/2 per side and
        // registered in every cell it overlaps. If two segments come closer than d, the midpoint
        // of their closest points lies in both grown boxes, so they share a cell and get tested.
        double cell = Math.Max(0.5, d);
        var grid = new Dictionary<(long, long, long), List<int>>();
        for (int i = 0; i < segs.Count; i++)
        {
            var (a, b, _, _, _) = segs[i];
            double minX = Math.Min(a.X, b.X) - d / 2, maxX = Math.Max(a.X, b.X) + d / 2;
            double minY = Math.Min(a.Y, b.Y) - d / 2, maxY = Math.Max(a.Y, b.Y) + d / 2;
            double minZ = Math.Min(a.Z, b.Z) - d / 2, maxZ = Math.Max(a.Z, b.Z) + d / 2;
            for (long cx = (long)Math.Floor(minX / cell); cx <= (long)Math.Floor(maxX / cell); cx++)
                for (long cy = (long)Math.Floor(minY / cell); cy <= (long)Math.Floor(maxY / cell); cy++)
                    for (long cz = (long)Math.Floor(minZ / cell); cz <= (long)Math.Floor(maxZ / cell); cz++)
                    {
                        if (!grid.TryGetValue((cx, cy, cz), out var list)) grid[(cx, cy, cz)] = list = new();
                        list.Add(i);
                    }
        }

        double adjS = CableWinderFillSolver.Adjacent(d);
        var hits = new List<CableWinderClashHit>();
        var seen = new HashSet<long>();
        double min = double.PositiveInfinity;
        foreach (var list in grid.Values)
            for (int x = 0; x < list.Count; x++)
                for (int y = x + 1; y < list.Count; y++)
                {
                    var (p1, q1, s0a, s1a, pa) = segs[list[x]];
                    var (p2, q2, s0b, s1b, pb) = segs[list[y]];
                    // Ordering the pair by start arc length makes hi.S0 − lo.S1 the arc length
                    // between them. Consecutive segments have a gap of 0, so they are skipped
                    // whenever the gap is within CableWinderFillSolver.Adjacent(d).
                    var (lo, hi) = s0a < s0b ? ((p1, q1, s0a, s1a, pa), (p2, q2, s0b, s1b, pb)) : ((p2, q2, s0b, s1b, pb), (p1, q1, s0a, s1a, pa));
                    if (hi.Item3 - lo.Item4 <= adjS) continue;                 // adjacent neighbours / the shared joint
                    // A pair overlapping several cells is met once per cell, so an ordered index
                    // key lets it be measured only once.
                    long key = list[x] < list[y] ? (long)list[x] * 10_000_000 + list[y] : (long)list[y] * 10_000_000 + list[x];
                    if (!seen.Add(key)) continue;
                    var (dist, at) = CableWinderMath.SegmentDistance3(p1, q1, p2, q2);
                    // min tracks every non-adjacent pair measured, reported or not, and stays
                    // infinite when no pair is measured.
                    min = Math.Min(min, dist);
                    // A pair is reported only when it is closer than d by more than tol. For
                    // example, with d = 2 and tol = 0.05, a distance of 1.96 passes and 1.94 is a
                    // hit.
                    if (dist < d - tol)
                        hits.Add(new CableWinderClashHit(dist, at, pieces[lo.Item5].Kind, pieces[hi.Item5].Kind, pieces[lo.Item5].I, pieces[hi.Item5].I, lo.Item3, hi.Item3));
                }
        // Hits are sorted by ascending distance, so Hits[0] is the closest pair, which Run
        // describes.
        hits.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        return new CableWinderClash(hits, min, segs.Count, s);
    }

    /// <summary>
    /// Circumradius of abc; infinite when a leg is degenerate or the points
    /// are collinear.
    /// </summary>
    public static double Radius3(CadVector3 a, CadVector3 b, CadVector3 c)
    {
        // area2 holds the triangle's area (half the cross-product length), and the circumradius is
        // ab·bc·ca / (4·area). For example, (0,0,0), (1,1,0), (2,0,0) give ab = bc = √2, ca = 2
        // and area 1, so R = 4/4 = 1. Only the two legs at b are tested for length; collinear
        // points are caught by the area test.
        double ab = CableWinderMath.Dist(a, b), bc = CableWinderMath.Dist(b, c), ca = CableWinderMath.Dist(c, a);
        if (ab < 1e-4 || bc < 1e-4) return double.PositiveInfinity;
        var u = CableWinderMath.Sub(b, a);
        var v = CableWinderMath.Sub(c, a);
        double cx = u.Y * v.Z - u.Z * v.Y, cy = u.Z * v.X - u.X * v.Z, cz = u.X * v.Y - u.Y * v.X;
        double area2 = Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2;
        return area2 < 1e-12 ? double.PositiveInfinity : ab * bc * ca / (4 * area2);
    }

    /// <summary>
    /// Smallest bend radius per role on the assembled path (clips excluded,
    /// the ends of the lead-in and lead-out skipped), plus each clip's own
    /// radius when a winding is in use.
    /// </summary>
    public static List<CableWinderBend> Bends(CableWinderPathContext g, IReadOnlyList<CableWinderPiece> pieces)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(pieces);
        var lanes = g.Lanes;
        double d = g.D;
        var map = new Dictionary<string, CableWinderBend>(StringComparer.Ordinal);
        var order = new List<string>();
        // bend keeps the smallest finite radius seen for each key and records keys in first-seen
        // order. leadIn, leadOut and switch are grouped as "path", and every other key as "wind".
        void bend(string key, string where, double r, CadVector3 at)
        {
            if (!(r < double.PositiveInfinity)) return;
            if (!map.TryGetValue(key, out var hit)) order.Add(key);
            if (hit == null || r < hit.R)
                map[key] = new CableWinderBend(key is "leadIn" or "leadOut" or "switch" ? "path" : "wind", key, where, r, at);
        }
        // The turn label uses MinWhere with its first two characters dropped.
        string turnWhere = "b.turn." + lanes.MinWhere[2..];
        foreach (var p in pieces)
        {
            if (p.Kind is "clipA" or "clipB") continue;
            var pts = p.Points;
            // Only interior vertices are sampled, since each needs both neighbours. The first 14
            // vertices of a leadIn and the last 13 of a leadOut are also left out.
            int skipLead = p.Kind == "leadIn" ? 14 : 0, skipOut = p.Kind == "leadOut" ? 13 : 0;
            for (int i = 1 + skipLead; i < pts.Count - 1 - skipOut; i++)
            {
                var tags = p.Tags;
                // On tagged turns, a vertex whose neighbour carries a different tag is skipped, so
                // a radius straddling a climb or step boundary is charged to neither.
                if (p.Kind == "turn" && tags != null && (tags[i - 1] != tags[i] || tags[i + 1] != tags[i])) continue;
                double r = Radius3(pts[i - 1], pts[i], pts[i + 1]);
                if (p.Kind == "turn")
                {
                    string? t = p.Tags?[i];
                    string kk = t == "climb" ? "climb" : t == "step" ? "step" : "turn";
                    bend(kk, kk == "turn" ? turnWhere : "b." + kk, r, pts[i]);
                }
                else bend(p.Kind, "b." + p.Kind, r, pts[i]);
            }
        }
        var items = order.Select(k => map[k]).ToList();
        // Clip entries follow the path bends, only when the path has Used set. Each carries radius
        // Rce + d/2 and no location.
        foreach (var (side, c) in new (string Side, CableWinderClip Clip)[] { ("A", g.A), ("B", g.B) })
        {
            if (c == null || g.Path.Used == null) continue;
            items.Add(new CableWinderBend("clip" + side, "clip" + side, "b.clip" + side, c.Rce + d / 2, null));
        }
        return items;
    }

    /// <summary>
    /// Runs the path checks and stores their results on the path: clash, bends,
    /// clip cover, package box, footprints, cross levels and the length ledger.
    /// </summary>
    public static void Run(CableWinderPathContext g, CableWinderIssueSink add)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(add);

        var path = g.Path;
        var pieces = path.Pieces;
        // With no pieces, nothing is stored on the path.
        if (pieces == null) return;

        var lanes = g.Lanes;
        var shape = g.Shape;
        double d = g.D;

        // path–path clash  (assembled wire)
        var clash = Clash(pieces, d);
        path.Clash = clash;
        if (clash.Hits.Count > 0)
        {
            var h = clash.Hits[0];
            add("error", "C-WIND-PATH-CLASH", Phrase("C-WIND-PATH-CLASH",
            [clash.Hits.Count.ToString(CultureInfo.InvariantCulture), R(h.Distance, 2), Fragments["seg." + h.KindA],
                Fragments["seg." + h.KindB], R(h.At.X, 1) + ", " + R(h.At.Y, 1) + ", " + R(h.At.Z, 1)]), "d",
                new CableWinderIssueContext(null));
        }

        // bend radii (assembled wire, excluding the clips)
        var bends = Bends(g, pieces);
        path.Bends = bends;
        // MinBend is the smallest radius over all entries, clip entries included. On a tie the
        // earlier entry is kept, and it is null when the list is empty.
        path.MinBend = bends.Count > 0 ? bends.Aggregate((x, y) => y.R < x.R ? y : x) : null;

        // Only turn and switch points count as bundles that can cover a clip.
        var bundles = pieces.Where(p => p.Kind is "turn" or "switch").SelectMany(p => p.Points).ToList();
        foreach (var (side, c) in new (string Side, CableWinderClip Clip)[] { ("A", g.A), ("B", g.B) })
        {
            if (c == null) continue;
            bool covered = false;
            if (!g.Spool)  // wind side
            {
                // On the wind side the test is in the XY plane. A clip is covered when a bundle
                // point is within R + Rce + d/2 of the clip centre, or within HalfEntry + Rce +
                // d/2 of the segment from Mid to Center.
                double rs = c.R + c.Rce + d / 2, near = c.Keyhole.HalfEntry + c.Rce + d / 2;
                covered = bundles.Any(q => Math.Sqrt((q.X - c.Center.X) * (q.X - c.Center.X) + (q.Y - c.Center.Y) * (q.Y - c.Center.Y)) < rs - 1e-6
                       || CableWinderMath.SegmentDistance(new CadVector2(q.X, q.Y), c.Mid, c.Center) < near - 1e-6);
            }
            else if (side == "B")  // spool side
            {
                // Cavity-exit clearance: rIn = CavityRadius − R − Rce; the clip is
                // covered when a bundle's outer face (track centre + d/2) reaches past it.
                double rIn = c.CavityRadius - c.R - c.Rce;
                // The distance is measured from the origin in XY. For example, CavityRadius 20, R
                // 5 and Rce 1 give rIn = 14, and with d = 2 a point at radius 13.5 reaches 14.5,
                // so the clip is covered.
                covered = bundles.Any(q => Math.Sqrt(q.X * q.X + q.Y * q.Y) + d / 2 > rIn + 1e-6);
            }
            // spool-A clip: no structural cover check — reported as a note
            c.Covered = covered || (g.Spool && side == "A");
            // Only side B raises an error. Side A gets an info note when covered on the wind side,
            // or always on a spool.
            if (covered && side == "B")
                add("error", "C-WIND-CLIP-COVER", Phrases["C-WIND-CLIP-COVER"], g.PosKey(g.Spool ? "pB.c" : "pB.s"),
                    new CableWinderIssueContext(null, "B", g.Spool ? "clipCoverSpool" : "clipCover"));
            if (side == "A" && (covered || g.Spool))
                add("info", "N-WIND-COVER-A", Phrases[g.Spool ? "N-WIND-COVER-A.2" : "N-WIND-COVER-A"], g.PosKey(g.Spool ? "pA.ang" : "pA.s"),
                    new CableWinderIssueContext(null, "A"));
        }

        // The package box spans every path point grown by d/2 on each axis, joined with the body
        // box. With no points, the body box alone remains.
        double[] lo = [double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity];
        double[] hi = [double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity];
        foreach (var p in pieces)
            foreach (var q in p.Points)
            {
                lo[0] = Math.Min(lo[0], q.X - d / 2); hi[0] = Math.Max(hi[0], q.X + d / 2);
                lo[1] = Math.Min(lo[1], q.Y - d / 2); hi[1] = Math.Max(hi[1], q.Y + d / 2);
                lo[2] = Math.Min(lo[2], q.Z - d / 2); hi[2] = Math.Max(hi[2], q.Z + d / 2);
            }
        double[] lw, hw;
        if (!g.Spool)
        {
            var pts = shape.LoopPoints;
            lw = [pts.Min(p => p.X), pts.Min(p => p.Y), 0];
            hw = [pts.Max(p => p.X), pts.Max(p => p.Y), shape.T];
        }
        else
        {
            // The spool body spans ±FlangeR in X and Y and runs from 0 to 2·Tf + Win in Z.
            lw = [-shape.FlangeR, -shape.FlangeR, 0]; hw = [shape.FlangeR, shape.FlangeR, 2 * shape.Tf + shape.Win];
        }
        for (int k = 0; k < 3; k++) { lo[k] = Math.Min(lo[k], lw[k]); hi[k] = Math.Max(hi[k], hw[k]); }
        path.PackageBox = (new CadVector3(lo[0], lo[1], lo[2]), new CadVector3(hi[0], hi[1], hi[2]));
        if (!g.Spool)
        {
            var boxes = new Dictionary<string, double[]>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var p in pieces.Where(p => p.Kind == "turn"))
            {
                string key = p.Group ?? "a";
                // Each turn group (null becomes "a") gets an XY box [minX, maxX, minY, maxY] grown
                // by d/2, listed in first-seen group order.
                if (!boxes.TryGetValue(key, out var b)) { boxes[key] = b = [double.PositiveInfinity, double.NegativeInfinity, double.PositiveInfinity, double.NegativeInfinity]; order.Add(key); }
                foreach (var q in p.Points) { b[0] = Math.Min(b[0], q.X - d / 2); b[1] = Math.Max(b[1], q.X + d / 2); b[2] = Math.Min(b[2], q.Y - d / 2); b[3] = Math.Max(b[3], q.Y + d / 2); }
            }
            path.Footprint = order.Select(k => boxes[k]).ToList();
        }

        if (lanes.Axis == "cross")
        {
            var u = path.Used;
            if (u != null)
            {
                var c = new List<CableWinderCrossLevel>();
                // Each pair j < k of blocks in different groups yields the level difference
                // Off(k/2) + Dh(k) − Off(j/2) − Dh(j). For example, k = 3 and j = 0 give Off(1) +
                // Dh(3) − Off(0) − Dh(0). Blocks 2 and 3 share Off(1) through integer division.
                for (int k = 1; k < u.Blocks; k++)
                    for (int j = 0; j < k; j++)
                        if (lanes.GroupOfB(j) != lanes.GroupOfB(k))
                            c.Add(new CableWinderCrossLevel(j, k, lanes.Off(k / 2) + lanes.Dh(k) - (lanes.Off(j / 2) + lanes.Dh(j))));
                path.Cross = c;
            }
        }

        // the length ledger, by role: LEAD-IN + full turns + SWITCH + the
        // part turn + LEAD-OUT, against the target length. Climb legs are
        // counted among the full turns.
        int nfull = 0, climbs = 0, nsw = 0;
        double flen = 0, climbLen = 0, swlen = 0, part = 0, partLen = 0;
        foreach (var p in pieces)
        {
            // The lead-in is taken from path.LeadIn, and lead-out and clipB pieces match no branch
            // below, so only switch and turn pieces are summed here.
            if (p.Kind is "clipA" or "leadIn") continue;
            if (p.Kind == "switch")
            {
                // A switch counts only when complete (F within 1e-9 of 1), but its length is
                // always added.
                nsw += p.F >= 1 - 1e-9 ? 1 : 0;
                swlen += p.Length;
            }
            else if (p.Kind == "turn")
            {
                if (p.F >= 1 - 1e-9)
                {
                    nfull++; flen += p.Length;
                    if (p.Zt == "climb") { climbs++; climbLen += p.Length; }
                }
                else { part = p.F; partLen = p.Length; }
            }
        }
        double leadIn = path.LeadIn.Length, leadOut = path.LeadOut?.Length ?? 0;
        path.Ledger = new CableWinderLedger
        {
            LeadIn = leadIn, Full = nfull, FullLength = flen, ClimbCount = climbs, ClimbLength = climbLen,
            SwitchCount = nsw, SwitchLength = swlen, PartFraction = part, PartLength = partLen,
            LeadOut = leadOut, Extra = path.Fill?.Extra ?? 0, Sum = leadIn + flen + swlen + partLen + leadOut,
            Target = g.Lw, Polyline = clash.Length, Over = path.Fill?.Over ?? false,
        };
    }
}
