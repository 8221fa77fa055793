/*
 * Turns a rack's retaining holes into millimetre outlines. Each layout point with a slot becomes a
 * 32-sided circle in integer units, and Clipper merges circles that overlap. Each merged ring is
 * then cleaned, given positive area, rotated to a fixed start vertex and checked for
 * self-crossing. One failed ring empties the whole result.
 */
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.ToothbrushRack
{
    public static class ToothbrushRackHoleContour
    {
        /// <summary>
        /// One millimetre maps to a million integer units, so Clipper coordinates resolve to a
        /// millionth of a millimetre.
        /// </summary>
        public const double UnitsPerMillimeter = 1_000_000.0;

        /// <summary>
        /// Finite union of the cross-section of one rack's retaining holes.
        /// </summary>
        public static IReadOnlyList<CadVector2[]> Openings(ToothbrushRackModel model, bool top = false)
        {
            ArgumentNullException.ThrowIfNull(model);
            if (model.Form != "holes" || model.Layout is not { } layout)
                return Array.Empty<CadVector2[]>();
            var clip = new Paths64();
            const int segments = 32;
            foreach (var point in layout.Points)
                if (model.Slots.TryGetValue(point.Id, out var slot))
                {
                    // top picks the Dtop diameter instead of D. A zero or negative radius adds no
                    // circle, and points without a slot entry are skipped.
                    var radius = (top ? slot.Dtop : slot.D) / 2.0;
                    if (radius > 0)
                        clip.Add(new Path64(ToothbrushRackPolygons.Circle(point.X, point.Y, radius, segments).Select(
                            p => new Point64(Scale(p.X), Scale(p.Y)))));
                }
            var union = Clipper.Union(clip, FillRule.NonZero);
            var result = new List<CadVector2[]>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var path in union)
            {
                var ring = Normalize(path);
                // All or nothing: a single degenerate or self-crossing ring returns an empty list.
                if (ring is null) return Array.Empty<CadVector2[]>();

                // Normalized rings share start vertex and orientation, so equal rings give equal
                // keys and a repeated ring is kept once.
                if (keys.Add(string.Join(";", ring.Select(p => p.X + "," + p.Y))))
                    result.Add(ring.Select(p => new CadVector2(p.X / UnitsPerMillimeter,
                        p.Y / UnitsPerMillimeter)).ToArray());
            }
            return result;
        }

        /// <summary>
        /// checked makes a coordinate too large for long throw instead of wrapping; e.g. 2.5 mm
        /// becomes 2,500,000.
        /// </summary>
        static long Scale(double v) => checked((long)Math.Round(v * UnitsPerMillimeter));

        /// <summary>
        /// Returns null when fewer than three vertices survive cleaning or the ring crosses itself.
        /// </summary>
        static List<Point64>? Normalize(Path64 path)
        {
            var ring = new List<Point64>(path.Count);
            foreach (var point in path)
                if (ring.Count == 0 || ring[^1].X != point.X || ring[^1].Y != point.Y) ring.Add(point);
            while (ring.Count > 1 && ring[0].X == ring[^1].X && ring[0].Y == ring[^1].Y) ring.RemoveAt(ring.Count - 1);

            // Repeats until a pass removes nothing and never goes below three vertices. For
            // example, (0,0),(1,0),(2,0),(2,2),(0,2) loses (1,0). A zero cross product also
            // removes back-tracking spikes.
            for (var changed = true; changed && ring.Count > 3; )
            {
                changed = false;
                for (var i = 0; i < ring.Count && ring.Count > 3; i++)
                {
                    var previous = ring[(i - 1 + ring.Count) % ring.Count];
                    var current = ring[i];
                    var next = ring[(i + 1) % ring.Count];
                    if (Cross(previous, current, next) == 0)
                    {
                        ring.RemoveAt(i);
                        changed = true;
                        // Steps back so the vertex that moved into slot i is tested too.
                        i--;
                    }
                }
            }
            if (ring.Count < 3) return null;
            if (Clipper.Area(new Path64(ring)) < 0.0) ring.Reverse();
            // Starts at the lowest X, ties broken by lowest Y, giving a canonical rotation.
            var origin = 0;
            for (var i = 1; i < ring.Count; i++)
                if (ring[i].X < ring[origin].X || ring[i].X == ring[origin].X && ring[i].Y < ring[origin].Y)
                    origin = i;
            var normalized = new List<Point64>();
            normalized.AddRange(ring.Skip(origin));
            normalized.AddRange(ring.Take(origin));
            ring = normalized;
            return IsSimple(ring) ? ring : null;
        }

        /// <summary>
        /// Twice the signed area of triangle a,b,c, and zero means collinear. Int128 keeps the
        /// products of 64-bit differences from overflowing.
        /// </summary>
        static Int128 Cross(Point64 a, Point64 b, Point64 c) =>
            (Int128)(b.X - a.X) * (c.Y - b.Y) - (Int128)(b.Y - a.Y) * (c.X - b.X);

        /// <summary>
        /// Compares every pair of edges that share no endpoint. A triangle has no such pair and is
        /// always simple.
        /// </summary>
        public static bool IsSimple(IReadOnlyList<Point64> ring)
        {
            ArgumentNullException.ThrowIfNull(ring);
            var n = ring.Count;
            if (n < 3) return false;
            for (var i = 0; i < n; i++)
            {
                var a1 = ring[i];
                var a2 = ring[(i + 1) % n];
                for (var j = i + 1; j < n; j++)
                {
                    if (j == i || (j + 1) % n == i || (i + 1) % n == j) continue;
                    if (Intersects(a1, a2, ring[j], ring[(j + 1) % n])) return false;
                }
            }
            return true;
        }

        static int Sign(Int128 v) => v > 0 ? 1 : v < 0 ? -1 : 0;

        /// <summary>
        /// A bounding-box test only; callers use it just for points already known to be collinear.
        /// </summary>
        static bool OnSegment(Point64 p, Point64 q, Point64 r) =>
            Math.Min(p.X, r.X) <= q.X && q.X <= Math.Max(p.X, r.X) &&
            Math.Min(p.Y, r.Y) <= q.Y && q.Y <= Math.Max(p.Y, r.Y);

        /// <summary>
        /// Segments cross when each has the other's endpoints on opposite sides. Collinear cases
        /// count when an endpoint lies on the other segment, so touching counts as crossing.
        /// </summary>
        static bool Intersects(Point64 p1, Point64 q1, Point64 p2, Point64 q2)
        {
            var d1 = Sign(Cross(p1, q1, p2));
            var d2 = Sign(Cross(p1, q1, q2));
            var d3 = Sign(Cross(p2, q2, p1));
            var d4 = Sign(Cross(p2, q2, q1));
            if (d1 != d2 && d3 != d4) return true;
            return d1 == 0 && OnSegment(p1, p2, q1) || d2 == 0 && OnSegment(p1, q2, q1) ||
                   d3 == 0 && OnSegment(p2, p1, q2) || d4 == 0 && OnSegment(p2, q1, q2);
        }

        /// <summary>
        /// Adds the absolute area of each ring, whatever its orientation.
        /// </summary>
        public static double Area(IReadOnlyList<CadVector2[]> rings) =>
            rings.Sum(r => Math.Abs(ToothbrushRackPolygons.Area(r)));
    }
}
