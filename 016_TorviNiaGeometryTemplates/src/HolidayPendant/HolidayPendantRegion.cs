/*
 * Holds one connected region as integer Clipper rings and derives millimetre views of it through
 * PlanterPlanar. These views are the converted rings, an outer bounding box, a point-in-region
 * test that excludes holes, and a representative interior point. Area is supplied at construction
 * and is never recomputed from the rings.
 */
using Clipper2Lib;

using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>经 Clipper 布尔分出的一个连通区域。</summary>
public sealed class HolidayPendantRegion {
    /// <summary>外环，逆时针。</summary>
    public required Path64 Outer { get; init; }
    /// <summary>其孔，顺时针。</summary>
    public required IReadOnlyList<Path64> Holes { get; init; }
    /// <summary>净面积（外环减去诸孔）。</summary>
    public required double Area { get; init; }

    /// <summary>外环毫米化。</summary>
    public (double X, double Y)[] OuterMm => PlanterPlanar.Ring(Outer);
    /// <summary>诸孔之毫米环。</summary>
    public IEnumerable<(double X, double Y)[]> HolesMm => Holes.Select(PlanterPlanar.Ring);
    /// <summary>此区域的路径形态：外环在前，诸孔随后。</summary>
    public Paths64 Paths {
        get {
            // Builds a new list on each call, with the outer ring first and the holes after it.
            Paths64 r = [Outer];
            foreach (Path64 h in Holes) {
                r.Add(h);
            }
            return r;
        }
    }
    /// <summary>外环之毫米包围盒。</summary>
    public (double X0, double X1, double Y0, double Y1) Box {
        get {
            // Computed from the outer ring only, since the holes lie inside it.
            long mnx = Outer.Min(p => p.X), mxx = Outer.Max(p => p.X), mny = Outer.Min(p => p.Y), mxy = Outer.Max(p => p.Y);
            return (PlanterPlanar.U(mnx), PlanterPlanar.U(mxx), PlanterPlanar.U(mny), PlanterPlanar.U(mxy));
        }
    }
    /// <summary>点 <paramref name="q"/> 是否在外环内且不在任何孔内。</summary>
    public bool Contains((double X, double Y) q) => HolidayPendantDomain.Pip(q, OuterMm) && !HolesMm.Any(h => HolidayPendantDomain.Pip(q, h));
    /// <summary>区域内的一个代表点：优先取外环形心；否则沿水平扫描线取弦中点；都不行则取外环首个顶点。</summary>
    public (double X, double Y) Point {
        // The centroid can fall outside a concave or holed region, hence the scanline fallback.
        get {
            (double X, double Y)[] a = OuterMm;
            (double cx, double cy) = HolidayPendantDomain.Centroid(a);

            if (Contains((cx, cy))) {
                return (cx, cy);
            }

            double miny = a.Min(p => p.Y);
            double maxy = a.Max(p => p.Y);
            List<(double X, double Y)[]> rings = [a];
            rings.AddRange(HolesMm);
            // Tries 39 horizontal lines strictly between the minimum and maximum Y; with Y from 0
            // to 40 the lines are at 1, 2, …, 39.
            for (int step = 1; step < 40; step++) {
                double y = miny + (maxy - miny) * step / 40.0;
                List<double> xs = [];
                foreach (var ring in rings) {
                    for (int i = 0, n = ring.Length - 1; i < ring.Length; n = i, i++) {
                        var v = ring[n];
                        var w = ring[i];
                        // An edge counts only when exactly one end is at or below y, so a
                        // horizontal edge is never used and never causes a division by zero.
                        if ((v.Y <= y) != (w.Y <= y)) {
                            xs.Add(v.X + ((y - v.Y) * (w.X - v.X) / (w.Y - v.Y)));
                        }
                    }
                }
                // Sorted crossings pair up into candidate inside spans, and each span's midpoint
                // is still checked with Contains.
                xs.Sort();
                for (int i = 0; i + 1 < xs.Count; i += 2) {
                    (double X, double Y) mid = ((xs[i] + xs[i + 1]) / 2.0, y);
                    if (Contains(mid)) {
                        return mid;
                    }
                }
            }
            // Last resort: a vertex on the boundary, which is not necessarily inside the region.
            return a[0];
        }
    }
}
