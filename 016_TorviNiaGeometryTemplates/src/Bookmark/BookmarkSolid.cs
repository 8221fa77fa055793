using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.NapkinRing;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>The bookmark's solid. The top is at the flat thickness below the first step line, at
/// the head thickness above the last one and follows the chain's thickness in between; a marked
/// relief is raised on top. Walls close the sides and a cap closes the bottom.</summary>
public static class BookmarkSolid
{
    private const double MinTriangleHeight = 1E-05;

    private const long TJunctionUnits = 16;

    private const double WeldDistance = 1E-05;

    private enum Band { Flat, Low, Ramp, Head }
    private enum Face : byte { Top, Wall, Bottom }

    private readonly record struct Tri(CadVector3 A, CadVector3 B, CadVector3 C, CadVector3 N, Face Kind);

    /// <summary>Welds the plain region and the marked relief, splits both at the step lines,
    /// triangulates each piece at its height, closes the sides with walls and the bottom with a
    /// cap, then repairs T-junctions and slivers before the mesh is checked.</summary>
    public static BookmarkSolidResult Build(BookmarkHeightField field, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(field);
        var c = field.Chain;
        // Without step lines (IsS01) only the flat thickness has to be positive and finite. With
        // step lines the head thickness must be too, and Y0 may not lie above Yj. The negated
        // comparisons also reject NaN.
        if (!c.Ok || !(c.Ts > 0) || !double.IsFinite(c.Ts) ||
            (!c.IsS01 && (!(c.Th > 0) || !double.IsFinite(c.Th) || !(c.Y0 <= c.Yj))))
            throw new ArgumentOutOfRangeException(nameof(field));

        var analytic = AnalyticVolume(field);
        var faults = new List<string>();
        // The step lines are quantised. When Y0 and Yj land on the same value there is a single
        // line and no ramp band, so SplitBands yields only Low and Head pieces.
        var lines = c.IsS01 ? []
            : TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Q(c.Y0) == TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Q(c.Yj)
                ? new[] { TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Q(c.Y0) }
                : new[] { TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Q(c.Y0), TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Q(c.Yj) };
        // Without content the marked region is empty, so no relief pieces are built.
        var (plain, marked) = Prepare(field.Plain, field.HasContent ? field.Marked : [], lines);
        token.ThrowIfCancellationRequested();

        // Plain and marked pieces per band, then every piece conformed to all corners of all
        // pieces so that neighbouring pieces share their boundary points.
        var pieces = new List<(Paths64 P, Band B, bool Lift)>();
        foreach (var (p, b) in SplitBands(plain, lines)) pieces.Add((p, b, false));
        foreach (var (p, b) in SplitBands(marked, lines)) pieces.Add((p, b, true));
        var outline = new HashSet<Point64>();
        foreach (var piece in pieces)
            foreach (var ring in piece.P)
                outline.UnionWith(ring);
        // Every piece takes every corner of every piece, not only its neighbours'. A shared
        // boundary then carries the same points on both sides, and the directed-edge twins found
        // below can match.
        for (var i = 0; i < pieces.Count; i++)
            pieces[i] = (NapkinRingPlanar.Conform(pieces[i].P, outline), pieces[i].B, pieces[i].Lift);

        var relief = field.HasContent ? field.Relief : 0;
        var zLo = lines.Length > 0 ? lines[0] : 0;
        var zHi = lines.Length > 0 ? lines[^1] : 0;
        var tris = new List<Tri>();
        var hinge = new Dictionary<(Point64, Point64), (double Z, double Lo)>();
        var levels = new Dictionary<Point64, List<double>>();

        double TopZ(Band band, bool mark, Point64 p)
        {
            // Ramp pieces clamp to Ts at or below the first line and to Th at or above the last
            // one. Rounding in the split therefore cannot push a ramp corner past either end
            // thickness.
            var t = band switch { Band.Flat or Band.Low => c.Ts, Band.Head => c.Th, _ => p.Y <= zLo ? c.Ts : p.Y >= zHi ? c.Th : field.ThicknessAt(CookieCutterPlanar.U(p.Y)) };
            return mark ? t + relief : t;
        }

        // Every height a corner carries, so the walls can step through all of them.
        void Level(Point64 p, double z)
        {
            if (!levels.TryGetValue(p, out var at)) levels[p] = at = [];
            if (!at.Contains(z)) at.Add(z);
        }

        var nonFiniteVertex = false;
        foreach (var (region, band, mark) in pieces)
        {
            token.ThrowIfCancellationRequested();
            Paths64 mesh;
            try { mesh = Triangulate(region); }
            catch (System.IO.InvalidDataException) { faults.Add("mesh.triangulate"); continue; }
            foreach (var t in mesh)
            {
                var za = TopZ(band, mark, t[0]);
                var zb = TopZ(band, mark, t[1]);
                var zc = TopZ(band, mark, t[2]);
                // The comparisons are negated so that NaN also counts as a failure. A corner at or
                // below 1E-07 would meet or pass through the bottom at zero.
                nonFiniteVertex |= !(za > 1E-07) || !(zb > 1E-07) || !(zc > 1E-07);
                var A = V(t[0], za); var B = V(t[1], zb); var C = V(t[2], zc);
                tris.Add(new(A, B, C, Normal(A, B, C), Face.Top));
                // The non-short-circuit | makes all three edges get recorded even when an earlier
                // one already exists. A directed edge seen twice means two top triangles overlap
                // there.
                if (!hinge.TryAdd((t[0], t[1]), (za, zb)) | !hinge.TryAdd((t[1], t[2]), (zb, zc)) | !hinge.TryAdd((t[2], t[0]), (zc, za)))
                    faults.Add("mesh.overlap");
                Level(t[0], za); Level(t[1], zb); Level(t[2], zc);
            }
        }

        // The solid is rejected before any wall or cap is built, because walls down to zero would
        // fold through the top.
        if (nonFiniteVertex) return Rejected(analytic, pieces.Count, "mesh.through");

        var open = new List<(Point64 From, Point64 To)>();
        // Each directed top edge is stored with its height at the start corner and at the end
        // corner. The twin is the same edge taken the other way by the neighbouring face, so
        // twin.Lo is that face's height at a and twin.Z its height at b.
        foreach (var ((a, b), (hiA, loA)) in hinge)
        {
            if (!hinge.TryGetValue((b, a), out var twin))
            {
                open.Add((a, b));
                // An edge with no twin lies on the outline. It gets a full wall down to zero, and
                // its reverse becomes an edge of the bottom cap.
                Wall(tris, levels, a, b, 0, hiA, 0, loA);
            }
            else if ((hiA - twin.Lo) != 0 || (loA - twin.Z) != 0)
            {
                // A step between two top faces: this side builds the wall when it is the higher
                // one at both ends; a step that is higher at one end only is a fault.
                if (hiA - twin.Lo >= 0 && loA - twin.Z >= 0) Wall(tris, levels, a, b, twin.Lo, hiA, twin.Z, loA);
                else if (!(hiA - twin.Lo <= 0 && loA - twin.Z <= 0)) faults.Add("mesh.cross");
            }
        }
        token.ThrowIfCancellationRequested();

        if (open.Count > 0)
        {
            var cap = Loops(open);
            if (cap is null) faults.Add("mesh.loop");
            else
            {
                try
                {
                    foreach (var t in Triangulate(cap))
                        tris.Add(new(V(t[0], 0), V(t[2], 0), V(t[1], 0), new(0, 0, -1), Face.Bottom));
                }
                catch (System.IO.InvalidDataException) { faults.Add("mesh.triangulate"); }
            }
        }

        token.ThrowIfCancellationRequested();
        // T-junctions are split first; sliver removal then works on the split triangles.
        tris = WithoutSlivers(WithoutTJunctions(tris));

        var mesh2 = ToMesh(tris);
        var check = HandStampSolid.Check(mesh2, [.. faults.Distinct(StringComparer.Ordinal)], token);
        return new(check.Mesh, check.Valid, check.Components, check.Volume, analytic, check.Box, check.Signature, check.Problems)
        {
            Faults = check.Faults,
            PieceCount = pieces.Count,
        };
    }

    /// <summary>The expected volume from region areas: flat thickness below the ramp, head
    /// thickness above it, the linear ramp in between, plus the relief over the marked area.</summary>
    public static double AnalyticVolume(BookmarkHeightField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        var c = field.Chain;
        double B;
        if (c.IsS01)
        {
            B = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Area(field.Region) * c.Ts;
        }
        else
        {
            var lifted = BookmarkPlanar.Band(field.Region, c.Y0, c.Yj);
            var marked = CookieCutterPlanar.Area(lifted);
            B = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Area(BookmarkPlanar.Band(field.Region, double.NegativeInfinity, c.Y0)) * c.Ts
              + TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Area(BookmarkPlanar.Band(field.Region, c.Yj, double.PositiveInfinity)) * c.Th;
            // Moment about y0 over the ramp rows: A(y) = Ts + (Th-Ts) (y-y0) / (yj-y0) inside them.
            if (marked > 0 && c.Yj > c.Y0) B += c.Ts * marked + (c.Th - c.Ts) * (BookmarkPlanar.MomentY(lifted) - c.Y0 * marked) / (c.Yj - c.Y0);
        }
        // The relief adds a constant height over the whole marked area, whichever band it lies in.
        return field.HasContent ? B + field.Relief * CookieCutterPlanar.Area(field.Marked) : B;
    }

    private static BookmarkSolidResult Rejected(double analytic, int pieces, string fault) => new(new([], []), false, 0, 0, analytic, new(0, 0, 0, 0, 0, 0), string.Empty, [fault]) { Faults = [fault], PieceCount = pieces };

    /// <summary>
    /// The zero test keeps a negative zero from ever reaching a vertex, so every bottom corner
    /// carries the same zero.
    /// </summary>
    private static CadVector3 V(Point64 p, double z) => new(CookieCutterPlanar.U(p.X), CookieCutterPlanar.U(p.Y), z == 0 ? 0 : z);

    private static CadVector3 Normal(CadVector3 a, CadVector3 b, CadVector3 c)
    {
        var u = b - a; var v = c - a;
        var x = u.Y * v.Z - u.Z * v.Y;
        var y = u.Z * v.X - u.X * v.Z;
        var z = u.X * v.Y - u.Y * v.X;
        var n = Math.Sqrt(x * x + y * y + z * z);
        // A degenerate triangle gets an upward normal instead of a division by zero.
        return n > 0 ? new(x / n, y / n, z / n) : new(0, 0, 1);
    }

    /// <summary>Welds both regions, conforms each to the other's corners, inserts the points
    /// where ring edges cross the step lines and welds again when anything was inserted.</summary>
    private static (Paths64 Plain, Paths64 Marked) Prepare(Paths64 plain, Paths64 marked, long[] lines)
    {
        (plain, marked) = Regular(plain, marked, lines);
        if (marked.Count > 0)
        {
            // Each region takes the other's corners, so shared boundaries carry the same points.
            var p = new HashSet<Point64>(plain.SelectMany(r => r));
            var m = new HashSet<Point64>(marked.SelectMany(r => r));
            plain = NapkinRingPlanar.Conform(plain, m);
            marked = NapkinRingPlanar.Conform(marked, p);
        }

        if (lines.Length == 0) return (plain, marked);

        var cutPlain = InsertCrossings(plain, lines);
        var cutMarked = InsertCrossings(marked, lines);
        return ReferenceEquals(cutPlain, plain) && ReferenceEquals(cutMarked, marked)
            ? (plain, marked)
            : Regular(cutPlain, cutMarked, lines);
    }

    private static (Paths64 Plain, Paths64 Marked) Regular(Paths64 plain, Paths64 marked, long[] lines)
    {
        // Welding can move corners into reach of one another again, so it repeats. It stops after
        // four passes or as soon as a pass changes nothing.
        for (var pass = 0; pass < 4; pass++)
        {
            var (p, m) = Weld(plain, marked, lines);
            if (ReferenceEquals(p, plain) && ReferenceEquals(m, marked)) break;
            plain = p;
            marked = m;
        }

        return (plain, marked);
    }

    /// <summary>Welds the corners of both regions together. A corner within reach of a step line
    /// is first moved onto the nearest one; then, with corners on a line taken first and the rest
    /// by y and x, each corner joins the nearest anchored corner within reach, or anchors itself
    /// when there is none.</summary>
    private static (Paths64 Plain, Paths64 Marked) Weld(Paths64 plain, Paths64 marked, long[] lines)
    {
        var reach = 10737L;
        Point64 Seam(Point64 p)
        {
            var best = long.MaxValue;
            var to = p.Y;
            foreach (var line in lines)
            {
                var d = Math.Abs(p.Y - line);
                // Only lines within reach are considered. On an equal distance the earlier line in
                // the list wins.
                if (d <= reach && d < best) { best = d; to = line; }
            }
            return to == p.Y ? p : new(p.X, to);
        }
        bool Pinned(Point64 p) => Array.IndexOf(lines, p.Y) >= 0;
        int AnchorFromPinned(Point64 p) => Pinned(p) ? 0 : 1;

        var corners = new HashSet<Point64>();
        foreach (var ring in plain.Concat(marked))
            foreach (var p in ring)
                corners.Add(Seam(p));
        var map = new Dictionary<Point64, Point64>();
        var cells = new Dictionary<(long, long), List<Point64>>();
        // Corners already on a step line are placed first, so they become anchors and are never
        // pulled off their line by a nearby free corner.
        foreach (var p in corners.OrderBy(AnchorFromPinned).ThenBy(q => q.Y).ThenBy(q => q.X))
        {
            // This is floor division, so negative coordinates get their own cells. Example with
            // size 10737: −1 and −10737 fall in cell −1, and −10738 falls in cell −2.
            long Cell(long w, long size) => w < 0 ? -((-w + size - 1) / size) : w / size;
            var cx = Cell(p.X, reach);
            var cy = Cell(p.Y, reach);
            var best = long.MaxValue;
            Point64? nearest = null;
            // The cells have the size of the reach, so every anchor within reach lies in the 3×3
            // block of cells around p.
            for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
                if (cells.TryGetValue((cx + dx, cy + dy), out var bucket))
                    foreach (var q in bucket)
                    {
                        var d2 = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);
                        if (d2 <= reach * reach && d2 < best) { best = d2; nearest = q; }
                    }

            // Only anchors are stored in cells and only non-anchors in map. Every target is
            // therefore an anchor itself, and one lookup settles a corner with no chains to
            // follow.
            if (nearest is { } join) map[p] = join;
            else (cells.TryGetValue((cx, cy), out var own) ? own : cells[(cx, cy)] = []).Add(p);
        }

        Point64 Canon(Point64 p)
        {
            // Keys in map are seamed points, so Seam has to be applied before the lookup.
            var s = Seam(p);
            return map.TryGetValue(s, out var to) ? to : s;
        }
        return (Remap(plain, Canon), Remap(marked, Canon));
    }

    /// <summary>Maps every corner through canon and drops repeated corners, spikes and rings that
    /// lose their area. Returns the input itself when nothing changed.</summary>
    private static Paths64 Remap(Paths64 region, Func<Point64, Point64> canon)
    {
        Paths64? next = null;
        for (var r = 0; r < region.Count; r++)
        {
            var path = region[r];
            var changed = false;
            var mapped = new List<Point64>(path.Count);
            foreach (var p in path)
            {
                var c = canon(p);
                changed |= c != p;
                if (mapped.Count == 0 || mapped[^1] != c) mapped.Add(c);
                else changed = true;
            }

            // A closing corner equal to the first one is dropped, so the ring is stored without a
            // repeat at the end.
            while (mapped.Count > 1 && mapped[0] == mapped[^1]) { mapped.RemoveAt(mapped.Count - 1); changed = true; }
            for (var i = 0; mapped.Count >= 3 && i < mapped.Count;)
                if (Spike(mapped[(i + mapped.Count - 1) % mapped.Count], mapped[i], mapped[(i + 1) % mapped.Count]))
                {
                    mapped.RemoveAt(i);
                    changed = true;
                    // Removing a corner can turn its predecessor into a spike, so the scan steps
                    // back one place.
                    i = Math.Max(0, i - 1);
                }
                else i++;
            // The result is built copy-on-write. Nothing is allocated until the first changed
            // ring, and then the earlier rings are copied in unchanged.
            if (!changed) { next?.Add(path); continue; }
            next ??= [.. region.Take(r)];
            var w = new Path64(mapped);
            // A ring left with fewer than three corners or with zero area is dropped from the
            // region.
            if (mapped.Count >= 3 && Clipper2Lib.Clipper.Area(w) != 0) next.Add(w);
        }

        return next ?? region;
    }

    /// <summary>A repeated corner, or one where the path turns back along its incoming edge within
    /// a small tolerance.</summary>
    private static bool Spike(Point64 a, Point64 b, Point64 c)
    {
        if (a == b || b == c) return true;
        double ux = b.X - a.X, uy = b.Y - a.Y, vx = c.X - b.X, vy = c.Y - b.Y;
        // The dot product is negative when the path turns back. The cross term bounds how far c
        // lies sideways, to about TJunctionUnits units of the longer edge's length.
        return ux * vx + uy * vy < 0 && Math.Abs(ux * vy - uy * vx) <= TJunctionUnits * Math.Max(Math.Sqrt(ux * ux + uy * uy), Math.Sqrt(vx * vx + vy * vy));
    }

    /// <summary>Inserts a point wherever a ring edge strictly crosses a step line, in the edge's
    /// direction. Unchanged rings are reused, and the input comes back when none changed.</summary>
    private static Paths64 InsertCrossings(Paths64 region, long[] lines)
    {
        Paths64? next = null;
        for (var r = 0; r < region.Count; r++)
        {
            var ring = region[r];
            Path64? inserted = null;
            for (var i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                var lo = Math.Min(a.Y, b.Y);
                var hi = Math.Max(a.Y, b.Y);
                List<Point64>? order = null;
                foreach (var line in lines)
                {
                    // The bounds are strict, so an edge that only ends on a line gets no
                    // insertion, and a horizontal edge never gets one.
                    if (line <= lo || line >= hi) continue;
                    (order ??= []).Add(new(CrossX(a, b, line), line));
                }

                if (order is not null && inserted is null)
                {
                    inserted = new(ring.Count + 4);
                    for (var k = 0; k < i; k++) inserted.Add(ring[k]);
                }

                if (inserted is null) continue;
                inserted.Add(a);
                if (order is not null)
                {
                    // Crossings are collected in the order of the line list and reversed for a
                    // falling edge, so they follow the direction of the edge.
                    if (a.Y > b.Y) order.Reverse();
                    inserted.AddRange(order);
                }
            }

            if (inserted is not null) next ??= [.. region.Take(r)];
            next?.Add(inserted ?? ring);
        }

        return next ?? region;
    }

    /// <summary>x where the edge a-b crosses the horizontal line y, rounded half toward positive
    /// infinity.</summary>
    private static long CrossX(Point64 a, Point64 b, long y)
    {
        var (lo, hi) = a.Y < b.Y ? (a, b) : (b, a);
        // Int128 keeps the product of two coordinate differences from overflowing.
        var run = (Int128)(hi.X - lo.X) * (y - lo.Y);
        var rise = (Int128)(hi.Y - lo.Y);
        // The quotient is floor(run/rise + 1/2); rise is positive because the line lies strictly
        // between the ends. Examples: run 5, rise 2 gives 3. Run −5, rise 2 gives −2. Run −2, rise
        // 3 gives −1.
        var numerator = 2 * run + rise;
        var denominator = 2 * rise;
        var quotient = numerator / denominator;
        if (numerator % denominator != 0 && numerator < 0) quotient -= 1; // floor for negative values
        return lo.X + (long)quotient;
    }

    /// <summary>Splits a region into pieces of one band each: below the first step line, between
    /// the lines and above the last one. A region inside one band comes back whole.</summary>
    private static IEnumerable<(Paths64 Region, Band Band)> SplitBands(Paths64 region, long[] lines)
    {
        if (region.Count == 0) yield break;
        if (lines.Length == 0) { yield return (region, Band.Flat); yield break; }

        var x0 = long.MaxValue; var x1 = long.MinValue;
        var y0 = long.MaxValue; var y1 = long.MinValue;
        foreach (var r in region)
            foreach (var p in r)
            {
                x0 = Math.Min(x0, p.X);
                x1 = Math.Max(x1, p.X);
                y0 = Math.Min(y0, p.Y);
                y1 = Math.Max(y1, p.Y);
            }

        var lo = lines[0];
        var hi = lines[^1];
        // The pad widens each strip well past the region's box, so the intersection is cut only by
        // the two y bounds.
        var pad = 1L << 30;

        Paths64 Strip(long from, long to) => Clipper2Lib.Clipper.Intersect(region, [new Path64 { new(x0 - pad, from), new(x1 + pad, from), new(x1 + pad, to), new(x0 - pad, to) }], FillRule.NonZero);

        // A region that lies entirely in one band comes back uncut, so no Clipper rounding is
        // added.
        if (y1 <= lo) { yield return (region, Band.Low); yield break; }
        if (y0 >= hi) { yield return (region, Band.Head); yield break; }
        // When lo equals hi there is no ramp band, and a region touching the line is cut into Low
        // and Head pieces.
        if (y0 >= lo && y1 <= hi && lo < hi) { yield return (region, Band.Ramp); yield break; }

        if (y0 < lo)
        {
            var low = Strip(y0 - pad, lo);
            if (low.Count > 0) yield return (low, Band.Low);
        }

        if (lo < hi)
        {
            var span = Strip(lo, hi);
            if (span.Count > 0) yield return (span, Band.Ramp);
        }

        if (y1 > hi)
        {
            var high = Strip(hi, y1 + pad);
            if (high.Count > 0) yield return (high, Band.Head);
        }
    }

    /// <summary>Ear-clips a piece. When corners repeat, rings are split at the repeats, the
    /// shared corners of rings without positive area are moved a little inward for the clipping
    /// and put back afterwards, and a triangle that then lies flat splits its neighbour at its
    /// middle corner. Throws InvalidDataException when that fails.</summary>
    private static Paths64 Triangulate(Paths64 piece)
    {
        var seen = new HashSet<Point64>();
        var repeated = false;
        foreach (var ring in piece)
            foreach (var p in ring)
                repeated |= !seen.Add(p);
        // Without repeated corners the rings go to the ear clipper as they are.
        if (!repeated) return CadContourExtruder.TriangulateExactPathsByEarClipping(piece);

        var split = SplitAtRepeats(piece);
        var uses = new Dictionary<Point64, int>();
        foreach (var ring in split)
            foreach (var p in ring)
                uses[p] = uses.GetValueOrDefault(p) + 1;

        var back = new Dictionary<Point64, Point64>();
        var rings = new Paths64(split.Count);
        foreach (var ring in split)
        {
            // Only rings without positive area that share a corner are moved. A ring with positive
            // area is kept as it is.
            if (Clipper2Lib.Clipper.Area(ring) > 0 || !ring.Any(p => uses[p] > 1))
            {
                rings.Add(ring);
                continue;
            }

            var moved = new Path64(ring);
            for (var i = 0; i < ring.Count; i++)
            {
                if (uses[ring[i]] < 2) continue;
                // The taken test keeps a moved corner from landing on an existing corner or on one
                // moved earlier.
                var inward = Retreat(split, ring, i, p => uses.ContainsKey(p) || back.ContainsKey(p));
                if (inward is not { } to) throw new System.IO.InvalidDataException("pinch");
                back[to] = ring[i];
                moved[i] = to;
            }

            rings.Add(moved);
        }

        static bool Between(Point64 a, Point64 m, Point64 b) =>
            Math.Min(a.X, b.X) <= m.X && m.X <= Math.Max(a.X, b.X) && Math.Min(a.Y, b.Y) <= m.Y && m.Y <= Math.Max(a.Y, b.Y);

        var ears = CadContourExtruder.TriangulateExactPathsByEarClipping(rings);
        if (back.Count == 0) return ears;

        var kept = new List<Path64>(ears.Count);
        var flat = new List<(Point64 P, Point64 M, Point64 Q)>();
        foreach (var t in ears)
        {
            var a = back.GetValueOrDefault(t[0], t[0]);
            var b = back.GetValueOrDefault(t[1], t[1]);
            var c = back.GetValueOrDefault(t[2], t[2]);
            // A triangle that collapses once the moved corners are put back is dropped.
            if (a == b || b == c || c == a) continue;
            var turn = Turn(a, b, c);
            // A triangle that turns clockwise after restoring is folded over, so the piece is
            // rejected.
            if (turn < 0) throw new System.IO.InvalidDataException("pinch");
            if (turn > 0) kept.Add(new Path64 { a, b, c });
            else flat.Add(Between(a, b, c) ? (a, b, c) : Between(b, c, a) ? (b, c, a) : (c, a, b));
        }

        // The guard bounds how often a flat triangle can be put back while it waits for a kept
        // neighbour on its long edge.
        for (var guard = flat.Count * flat.Count + 4; flat.Count > 0; guard--)
        {
            if (guard == 0) throw new System.IO.InvalidDataException("pinch");
            var (p, m, q) = flat[0];
            flat.RemoveAt(0);
            bool Shares(Path64 t, int k) => (t[k] == p && t[(k + 1) % 3] == q) || (t[k] == q && t[(k + 1) % 3] == p);
            var at = kept.FindIndex(t => Enumerable.Range(0, 3).Any(k => Shares(t, k)));
            if (at < 0)
            {
                flat.Add((p, m, q));
                continue;
            }

            var old = kept[at];
            var edge = Enumerable.Range(0, 3).First(k => Shares(old, k));
            var s0 = old[edge];
            var s1 = old[(edge + 1) % 3];
            var s2 = old[(edge + 2) % 3];
            // The neighbour across P–Q is split at M and keeps its winding. The long edge then
            // carries M on both sides.
            kept[at] = new Path64 { s0, m, s2 };
            kept.Add(new Path64 { m, s1, s2 });
        }

        return new Paths64(kept);
    }

    private static Int128 Turn(Point64 a, Point64 b, Point64 c) =>
        (Int128)(b.X - a.X) * (c.Y - a.Y) - (Int128)(b.Y - a.Y) * (c.X - a.X);

    /// <summary>Splits every ring at its repeated corners into simple loops, keeping those with
    /// at least three corners and nonzero area.</summary>
    private static Paths64 SplitAtRepeats(Paths64 region)
    {
        var result = new Paths64(region.Count);
        foreach (var ring in region)
        {
            var kept = new List<Point64>(ring.Count);
            var index = new Dictionary<Point64, int>(ring.Count);
            foreach (var p in ring)
            {
                if (!index.TryGetValue(p, out var first))
                {
                    index[p] = kept.Count;
                    kept.Add(p);
                    continue;
                }

                var loop = new Path64(kept.Skip(first));
                // The loop closed by the repeat is cut off. The repeated corner stays in kept
                // once, at its first index.
                for (var i = kept.Count - 1; i > first; i--)
                {
                    index.Remove(kept[i]);
                    kept.RemoveAt(i);
                }

                if (loop.Count >= 3 && Clipper2Lib.Clipper.Area(loop) != 0) result.Add(loop);
            }

            if (kept.Count >= 3)
            {
                var rest = new Path64(kept);
                if (Clipper2Lib.Clipper.Area(rest) != 0) result.Add(rest);
            }
        }

        return result;
    }

    /// <summary>A point a short way from ring[index] along the bisector of the free angle there,
    /// inside that angle and not yet taken; null when there is none.</summary>
    private static Point64? Retreat(Paths64 rings, Path64 ring, int index, Func<Point64, bool> taken)
    {
        var at = ring[index];
        var next = ring[(index + 1) % ring.Count];
        var heading = Math.Atan2(next.Y - at.Y, next.X - at.X);
        var best = double.PositiveInfinity;
        var other = next;
        foreach (var r in rings)
            for (var j = 0; j < r.Count; j++)
            {
                if (r[j] != at) continue;
                // All neighbours of this corner in every ring are scanned. The one with the
                // smallest clockwise sweep from the heading bounds the free angle.
                foreach (var m in new[] { r[(j + r.Count - 1) % r.Count], r[(j + 1) % r.Count] })
                {
                    if (m == next) continue;
                    var sweep = heading - Math.Atan2(m.Y - at.Y, m.X - at.X);
                    while (sweep <= 0) sweep += 2 * Math.PI;
                    if (sweep < best) { best = sweep; other = m; }
                }
            }

        if (other == next) return null;

        var bisector = heading - best / 2;
        var turn = Turn(at, other, next);
        // The distance doubles from 8 up to 2^20 units until a free point is found inside the
        // angle.
        for (var step = 8; step <= 1 << 20; step *= 2)
        {
            var q = new Point64(at.X + (long)Math.Round(step * Math.Cos(bisector)), at.Y + (long)Math.Round(step * Math.Sin(bisector)));
            var left = Turn(at, other, q) > 0;
            var right = Turn(at, q, next) > 0;
            // A convex corner needs the point left of both sides. A reflex corner needs it left of
            // either side. A straight corner needs it left of the first side.
            if ((turn > 0 ? left & right : turn < 0 ? left | right : left) && !taken(q)) return q;
        }

        return null;
    }

    /// <summary>Stitches the open edges into closed rings, taking at every corner with several
    /// outgoing edges the one that turns furthest left from the edge followed in. Returns null
    /// when some outgoing edge is missing or no ring results.</summary>
    private static Paths64? Loops(List<(Point64 From, Point64 To)> open)
    {
        var out1 = new Dictionary<Point64, List<Point64>>();
        foreach (var (a, b) in open)
        {
            if (!out1.TryGetValue(a, out var leave)) out1[a] = leave = [];
            leave.Add(b);
        }

        var result = new Paths64();
        foreach (var (s0, s1) in open)
        {
            if (!out1.TryGetValue(s0, out var fan) || !fan.Remove(s1)) continue; // this ring is already drawn

            var ring = new Path64 { s0 };
            // The walk bound stops a missing link from looping forever; in that case the whole
            // stitch fails.
            var from = s0; var at = s1; var walk = open.Count + 1;
            while (at != s0)
            {
                if (walk-- == 0 || !out1.TryGetValue(at, out var fan1) || fan1.Count == 0) return null;

                var turn = 0;
                if (fan1.Count > 1)
                {
                    var best = double.NegativeInfinity;
                    var backX = at.X - from.X; var backY = at.Y - from.Y;
                    for (var i = 0; i < fan1.Count; i++)
                    {
                        // atan2 of cross and dot gives the signed turn from the incoming
                        // direction. The largest value is the sharpest left turn.
                        var angle = Math.Atan2(backX * (fan1[i].Y - at.Y) - backY * (fan1[i].X - at.X), backX * (fan1[i].X - at.X) + backY * (fan1[i].Y - at.Y));
                        if (angle > best) { best = angle; turn = i; }
                    }
                }

                ring.Add(at); from = at; at = fan1[turn]; fan1.RemoveAt(turn);
            }

            if (ring.Count >= 3) result.Add(ring);
        }

        return result.Count > 0 ? result : null;
    }

    private static CadMeshData ToMesh(List<Tri> tris)
    {
        // Each triangle gets its own three vertices with its face normal, so no vertex is shared.
        var vertices = new CadMeshVertex[tris.Count * 3];
        var indices = new int[tris.Count * 3];
        for (var i = 0; i < tris.Count; i++)
        {
            var t = tris[i];
            vertices[i * 3] = new(t.A, t.N, default);
            vertices[i * 3 + 1] = new(t.B, t.N, default);
            vertices[i * 3 + 2] = new(t.C, t.N, default);
            indices[i * 3] = i * 3;
            indices[i * 3 + 1] = i * 3 + 1;
            indices[i * 3 + 2] = i * 3 + 2;
        }

        return new(vertices, indices);
    }

    /// <summary>Splits a triangle whose open edge has another open edge's corner lying strictly
    /// inside it, so both sides of the seam share that corner. Each new edge is tested again.</summary>
    private static List<Tri> WithoutTJunctions(List<Tri> tris)
    {
        var owner = new Dictionary<(CadVector3, CadVector3), int>(tris.Count * 3);
        var counts = new Dictionary<(CadVector3, CadVector3), int>(tris.Count * 3);
        void Count(int i, int delta)
        {
            var t = tris[i];
            foreach (var directed in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
            {
                var n = counts.GetValueOrDefault(directed) + delta;
                if (n == 0) counts.Remove(directed); else counts[directed] = n;
                if (delta > 0) owner[directed] = i;
                else if (owner.TryGetValue(directed, out var o) && o == i) owner.Remove(directed);
            }
        }

        // An edge is open when it is used exactly once and its reverse is never used.
        bool Open((CadVector3, CadVector3) e) => counts.GetValueOrDefault(e) == 1 && !counts.ContainsKey((e.Item2, e.Item1));

        for (var i = 0; i < tris.Count; i++) Count(i, 1);

        var work = new Stack<(CadVector3, CadVector3)>(
            [.. counts.Keys.Where(e => counts.GetValueOrDefault(e) == 1 && !counts.ContainsKey((e.Item2, e.Item1)))]);
        if (work.Count == 0) return tris;
        tris = [.. tris];
        var outgoingByStart = new Dictionary<CadVector3, List<CadVector3>>();
        foreach (var (a, b) in work)
        {
            if (!outgoingByStart.TryGetValue(a, out var successors))
                outgoingByStart[a] = successors = [];
            successors.Add(b);
        }

        var linear = 1.4901161193847656E-08;
        // The guard bounds the work, since every split pushes two new edges.
        for (var guard = 4 * tris.Count + 16; work.TryPop(out var d) && guard > 0; guard--)
        {
            var (p, q) = d;
            if (!(Open(d) && owner.TryGetValue(d, out var ti) &&
                outgoingByStart.TryGetValue(q, out var outgoing)))
                continue;
            var foot = (CadVector3?)null;
            foreach (var v in outgoing)
                if (v != p && Open((q, v)) && OnSegment(v, p, q, linear)) { foot = v; break; }

            if (foot is not { } m) continue;

            var tri = tris[ti];
            // s is the corner opposite edge p–q.
            var s = tri.A != p && tri.A != q ? tri.A : tri.B != p && tri.B != q ? tri.B : tri.C;
            Count(ti, -1);
            // The split keeps the order p→m→q, so the winding and the normal are kept.
            tris[ti] = new(p, m, s, tri.N, tri.Kind);
            tris.Add(new(m, q, s, tri.N, tri.Kind));
            Count(ti, 1);
            Count(tris.Count - 1, 1);
            // The new edge p–m is recorded as outgoing from p, so later splits can find it.
            if (!outgoingByStart.TryGetValue(p, out var incoming)) outgoingByStart[p] = incoming = [];
            incoming.Add(m);
            work.Push((p, m));
            work.Push((m, q));
        }

        return tris;
    }

    private static bool OnSegment(CadVector3 w, CadVector3 u, CadVector3 v, double tol)
    {
        var e = v - u;
        var d = w - u;
        var len2 = e.X * e.X + e.Y * e.Y + e.Z * e.Z;
        if (!(len2 > 0)) return false;

        var t = (d.X * e.X + d.Y * e.Y + d.Z * e.Z) / len2;
        if (!(t > 0 && t < 1)) return false;

        var cx = d.Y * e.Z - d.Z * e.Y;
        var cy = d.Z * e.X - d.X * e.Z;
        var cz = d.X * e.Y - d.Y * e.X;
        return Math.Sqrt((cx * cx + cy * cy + cz * cz) / len2) <= tol;
    }

    /// <summary>Removes slivers by flipping their longest edge with the neighbouring triangle on
    /// the same plane and face kind. When the mesh is not manifold, a flip is not possible or the
    /// work bound runs out, the input comes back unchanged.</summary>
    private static List<Tri> WithoutSlivers(List<Tri> tris)
    {
        var work = new Stack<int>();
        for (var i = 0; i < tris.Count; i++) if (Sliver(tris[i])) work.Push(i);
        if (work.Count == 0) return tris;

        var cleaned = new List<Tri>(tris);
        var owner = new Dictionary<(CadVector3, CadVector3), int>(cleaned.Count * 3);
        var manifold = true;
        void Link(int i, bool add)
        {
            var t = cleaned[i];
            foreach (var directed in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
            {
                if (!add) owner.Remove(directed);
                else if (!owner.TryAdd(directed, i)) manifold = false;
            }
        }

        for (var i = 0; i < cleaned.Count; i++) Link(i, true);
        if (!manifold) return tris;

        // If the guard runs out, the input comes back unchanged rather than a partly flipped mesh.
        for (var guard = 2 * cleaned.Count + 8; work.TryPop(out var i); guard--)
        {
            if (guard == 0) return tris;
            var t = cleaned[i];
            if (!Sliver(t)) continue;

            var (p, q, r) = LongestFirst(t.A, t.B, t.C);
            // Any failure returns the whole input, so the flips are applied all or none.
            if (!owner.TryGetValue((q, p), out var j) || j == i) return tris; // boundary edge: nothing to flip with

            var o = cleaned[j];
            var s = o.A != q && o.A != p ? o.A : o.B != q && o.B != p ? o.B : o.C;
            if (o.Kind != t.Kind || !SamePlane(o, r) || s == r || owner.ContainsKey((r, s)) || owner.ContainsKey((s, r)))
                return tris; // the flip would leave the plane or duplicate an edge
            Link(i, false);
            Link(j, false);
            // The flip swaps the shared edge p–q for r–s. Both triangles take the neighbour's
            // normal and face kind.
            cleaned[i] = new(q, r, s, o.N, o.Kind);
            cleaned[j] = new(r, p, s, o.N, o.Kind);
            Link(i, true);
            Link(j, true);
            work.Push(i);
            work.Push(j);
        }

        return cleaned;
    }

    private static bool SamePlane(Tri n, CadVector3 m)
    {
        var e = m - n.A;
        return Math.Abs(e.X * n.N.X + e.Y * n.N.Y + e.Z * n.N.Z) <= 1E-09;
    }

    /// <summary>A degenerate triangle, or one whose height over its longest edge is below
    /// MinTriangleHeight.</summary>
    private static bool Sliver(Tri t)
    {
        if (CadTriangleGeometry.IsDegenerate(t.A, t.B, t.C)) return true;

        var (p, q, r) = LongestFirst(t.A, t.B, t.C);
        var e = q - p;
        var f = r - p;
        var cx = e.Y * f.Z - e.Z * f.Y;
        var cy = e.Z * f.X - e.X * f.Z;
        var cz = e.X * f.Y - e.Y * f.X;
        // The cross-product length divided by the longest edge is the triangle's height over that
        // edge.
        return Math.Sqrt(cx * cx + cy * cy + cz * cz) < MinTriangleHeight * Math.Sqrt(e.X * e.X + e.Y * e.Y + e.Z * e.Z);
    }

    private static (CadVector3 P, CadVector3 Q, CadVector3 R) LongestFirst(CadVector3 a, CadVector3 b, CadVector3 c)
    {
        static double Length2(CadVector3 u, CadVector3 v) => (u.X - v.X) * (u.X - v.X) + (u.Y - v.Y) * (u.Y - v.Y) + (u.Z - v.Z) * (u.Z - v.Z);
        var ab = Length2(a, b); var bc = Length2(b, c); var ca = Length2(c, a);
        return ab >= bc && ab >= ca ? (a, b, c) : bc >= ca ? (b, c, a) : (c, a, b);
    }

    /// <summary>Adds the vertical wall under edge a-b, from loA to hiA at a and from loB to hiB at
    /// b, stepping through every level the two corners carry so the wall meets the neighbouring
    /// faces corner to corner.</summary>
    private static void Wall(List<Tri> tris, Dictionary<Point64, List<double>> levels, Point64 a, Point64 b, double loA, double hiA, double loB, double hiB)
    {
        static List<double> Chain(List<double> at, double lo, double hi)
        {
            // When hi is not above lo, the chain holds only lo and that side of the wall shrinks
            // to a point.
            var levels = new List<double> { lo };
            if (hi > lo)
            {
                levels.AddRange(at.Where(z => z > lo && z < hi).Order());
                levels.Add(hi);
            }

            return levels;
        }

        // Part gives a level's fraction of its own side's height, 0 at the bottom and 1 at the
        // top. A single-level side counts as 1.
        static double Part(List<double> chain, int i) => chain.Count == 1 ? 1 : (chain[i] - chain[0]) / (chain[^1] - chain[0]);

        var hinge = Chain(levels[a], loA, hiA);
        var worn = Chain(levels[b], loB, hiB);

        var u = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.U(b.X) - TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.U(a.X);
        var v = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.U(b.Y) - TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.U(a.Y);
        var len = Math.Sqrt(u * u + v * v);
        // Nothing is built for a zero-length edge or when both sides have no height.
        if (!(len > 0) || (hinge.Count == 1 && worn.Count == 1)) return;
        // The normal is horizontal and points to the right of a→b.
        var N = new CadVector3(v / len, -u / len, 0);

        // The side whose next level comes first, as a fraction of its own height, advances.
        int ihi = 0, ilo = 0;
        while (ihi < hinge.Count - 1 || ilo < worn.Count - 1)
        {
            if (ihi >= hinge.Count - 1 || (ilo < worn.Count - 1 && Part(worn, ilo + 1) <= Part(hinge, ihi + 1)))
            { tris.Add(new(V(a, hinge[ihi]), V(b, worn[ilo]), V(b, worn[ilo + 1]), N, Face.Wall)); ilo++; }
            else
            { tris.Add(new(V(a, hinge[ihi]), V(b, worn[ilo]), V(a, hinge[ihi + 1]), N, Face.Wall)); ihi++; }
        }
    }
}
