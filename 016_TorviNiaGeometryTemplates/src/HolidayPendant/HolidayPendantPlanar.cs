/*
 * Builds planar regions from primitives with Clipper2. Primitives are first registered as rings
 * under an as-void flag. Seal then splits every pair of overlapping rings at their proper
 * crossings, so both rings share those vertices. After that, Term, Union and Domain union,
 * subtract and combine the prepared rings. Registration must come before sealing: Term seals on
 * first use, and a later lookup of an unregistered primitive throws. Static helpers intersect,
 * subtract, measure area and break a result into connected regions sorted by area.
 */
using System.Runtime.CompilerServices;
using System.Threading;

using Clipper2Lib;

using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>以 Clipper2 执行的平面布尔运算上下文：登记图元的环，插入交叉点后求并、差、交。</summary>
public sealed class HolidayPendantPlanar {
    /// <summary>
    /// One entry per (primitive, asVoid) pair, with primitives compared by reference. Seal rewrites
    /// the Paths in place. Fill is EvenOdd only for a Poly primitive without NonZero, and NonZero
    /// otherwise.
    /// </summary>
    private readonly List<(HolidayPendantPrim Prim, bool AsVoid, List<Path64> Paths, FillRule Fill)> _sets = [];
    /// <summary>
    /// Set once Seal finishes; it blocks new entries so that every stored ring has been split at
    /// every crossing.
    /// </summary>
    private bool _sealed;

    /// <summary>
    /// Returns the index of the entry for q with this asVoid, adding the entry on first sight, so
    /// one primitive registered as solid and as void yields two entries. Rings with fewer than
    /// three points are dropped both before and after conversion to Path64, so an entry may hold an
    /// empty path list.
    /// </summary>
    private int Set(HolidayPendantPrim q, bool asVoid) {
        for (int i = 0; i < _sets.Count; i++) {
            if (ReferenceEquals(_sets[i].Prim, q) && _sets[i].AsVoid == asVoid) {
                return i;
            }
        }
        // Reached only for a new pair; looking up a pair that is already registered still works
        // after sealing.
        if (_sealed) {
            throw new InvalidOperationException("平面布尔上下文已封闭：新图元须在插入交叉点之前登记。");
        }

        List<Path64> paths = HolidayPendantDomain.PrimRings(q, asVoid)
            .Where(r => r.Length >= 3)
            .Select(r => PlanterPlanar.Path(r))
            .Where(p => p.Count >= 3)
            .ToList();
        _sets.Add((q, asVoid, paths, q.Kind == HolidayPendantPrimKind.Poly && !q.NonZero ? FillRule.EvenOdd : FillRule.NonZero));
        return _sets.Count - 1;
    }

    /// <summary>登记图元的环；差集图元拆为两项，减项的 <paramref name="asVoid"/> 取反。</summary>
    public void Register(HolidayPendantPrim q, bool asVoid) {
        // A difference is not stored itself: its minuend keeps asVoid and its subtrahend gets the
        // flipped flag, recursing through nested differences. For example, Diff(A, Diff(B, C))
        // with asVoid false registers A as false, B as true and C as false.
        if (q.Kind == HolidayPendantPrimKind.Diff) {
            Register(q.DiffA, asVoid);
            Register(q.DiffB, !asVoid);
            return;
        }
        Set(q, asVoid);
    }

    /// <summary>在所有已登记环两两之间插入交叉点，之后不可再登记新图元。</summary>
    public void Seal(CancellationToken token = default) {
        if (_sealed) {
            return;
        }

        // Flattens all rings into (set, path) pairs so that each pair of rings is visited once,
        // including two rings of the same primitive.
        List<(int Set, int Path)> items = [];
        for (int s = 0; s < _sets.Count; s++) {
            for (int k = 0; k < _sets[s].Paths.Count; k++) {
                items.Add((s, k));
            }
        }
        // Boxes come from the rings before any insertion; a rounded crossing lies within its
        // edge's integer bounds, so the boxes still cover the rewritten rings.
        List<(long X0, long X1, long Y0, long Y1)> boxes = items.Select(f => Box(_sets[f.Set].Paths[f.Path])).ToList();
        for (int e = 0; e < items.Count; e++) {
            for (int g = e + 1; g < items.Count; g++) {
                token.ThrowIfCancellationRequested();
                (long X0, long X1, long Y0, long Y1) h = boxes[e];
                (long X0, long X1, long Y0, long Y1) o = boxes[g];
                // Boxes that merely touch count as overlapping; disjoint pairs skip the
                // edge-by-edge test.
                if (h.X1 >= o.X0 && o.X1 >= h.X0 && h.Y1 >= o.Y0 && o.Y1 >= h.Y0) {
                    (int si, int pi) = items[e];
                    (int sj, int pj) = items[g];
                    (Path64 pa, Path64 pb) = InsertCrossings(_sets[si].Paths[pi], _sets[sj].Paths[pj]);
                    // The split rings replace the stored ones, so a later pair involving either
                    // ring works on the already split version.
                    _sets[si].Paths[pi] = pa;
                    _sets[sj].Paths[pj] = pb;
                }
            }
        }
        _sealed = true;
    }

    /// <summary>
    /// Bounding box as (minX, maxX, minY, maxY) in integer units; the path must be non-empty, which
    /// the three-point filter in Set ensures for stored rings.
    /// </summary>
    private static (long X0, long X1, long Y0, long Y1) Box(Path64 p) => (p.Min(q => q.X), p.Max(q => q.X), p.Min(q => q.Y), p.Max(q => q.Y));

    /// <summary>单个图元的区域；差集图元递归求差。</summary>
    public Paths64 Term(HolidayPendantPrim q, bool asVoid) {
        // Sealing here means the first query freezes registration.
        if (!_sealed) {
            Seal();
        }

        // Mirrors Register, with the minuend under asVoid and the subtrahend under the flipped
        // flag, so each lookup finds the entry that Register created.
        if (q.Kind == HolidayPendantPrimKind.Diff) {
            Paths64 a = Term(q.DiffA, asVoid);
            Paths64 b = Term(q.DiffB, !asVoid);
            if (b.Count != 0) {
                return Clipper.Difference(a, b, FillRule.NonZero);
            }
            return a;
        }

        (HolidayPendantPrim Prim, bool AsVoid, List<Path64> Paths, FillRule Fill) set = _sets[Set(q, asVoid)];
        // A primitive's own rings are unioned under its fill rule, which resolves self-overlap
        // and, under EvenOdd, turns nested rings into holes.
        if (set.Paths.Count != 0) {
            return Clipper.Union(new Paths64(set.Paths), set.Fill);
        }
        return [];
    }

    /// <summary>多个图元区域之并。</summary>
    public Paths64 Union(IEnumerable<HolidayPendantPrim> prims, bool asVoid) {
        // Every term is collected first and then unioned once with NonZero, so overlapping terms
        // merge into a single area.
        Paths64 all = [];
        foreach (HolidayPendantPrim p in prims) {
            all.AddRange(Term(p, asVoid));
        }
        if (all.Count != 0) {
            return Clipper.Union(all, FillRule.NonZero);
        }
        return [];
    }

    /// <summary>域：正项之并减去负项之并。</summary>
    public Paths64 Domain(HolidayPendantDomainSet d) {
        // Positive terms use asVoid false and negative terms use true, so they must have been
        // registered with those flags; when there is no positive area the negatives are never
        // evaluated.
        Paths64 pos = Union(d.Pos, false);
        if (pos.Count == 0) {
            return [];
        }
        Paths64 neg = Union(d.Neg, true);
        if (neg.Count != 0) {
            return Clipper.Difference(pos, neg, FillRule.NonZero);
        }
        return pos;
    }

    /// <summary>
    /// If either side is empty, the result is empty without calling Clipper.
    /// </summary>
    public static Paths64 And(Paths64 a, Paths64 b) {
        if (a.Count != 0 && b.Count != 0) {
            return Clipper.Intersect(a, b, FillRule.NonZero);
        }
        return [];
    }

    /// <summary>
    /// An empty subtrahend returns a itself, not a copy.
    /// </summary>
    public static Paths64 Minus(Paths64 a, Paths64 b) {
        if (a.Count != 0) {
            if (b.Count != 0) {
                return Clipper.Difference(a, b, FillRule.NonZero);
            }
            return a;
        }
        return [];
    }

    public static double AreaMm(Paths64 paths) {
        if (paths.Count != 0) {
            return PlanterPlanar.AreaMm(paths);
        }
        return 0.0;
    }

    /// <summary>将路径以 NonZero 并集破开为各连通区域（CCW 外环与 CW 孔），按面积降序。</summary>
    public static List<HolidayPendantRegion> Regions(Paths64 paths) {
        List<HolidayPendantRegion> list = [];
        if (paths.Count == 0) {
            return list;
        }

        // A PolyTree keeps the nesting of outers and holes that a flat union result would lose.
        PolyTree64 tree = [];
        Clipper64 c = new();
        c.AddSubject(paths);
        c.Execute(ClipType.Union, FillRule.NonZero, tree);
        V(tree, list);
        // Sorted by net area, largest first.
        return list.OrderByDescending(r => r.Area).ToList();

        // Walks the tree depth first. Each non-hole node becomes a region together with its direct
        // hole children. Holes are recursed into as well, because islands inside a hole appear as
        // their children.
        static void V(PolyPath64 node, List<HolidayPendantRegion> list) {
            for (int i = 0; i < node.Count; i++) {
                PolyPath64 ch = node[i];
                if (ch.Polygon is null) {
                    continue;
                }
                if (!ch.IsHole) {
                    List<Path64> holes = [];
                    for (int j = 0; j < ch.Count; j++) {
                        PolyPath64 hl = ch[j];
                        if (hl.Polygon is not null) {
                            holes.Add(hl.Polygon);
                        }
                    }
                    // Net area is the outer area minus the hole areas, all taken as absolute
                    // values so ring orientation does not matter, then divided by the fixed
                    // constant. For example, an outer of 100 with holes of 20 and 30 gives 50
                    // before the division.
                    double net = Math.Abs(Clipper.Area(ch.Polygon)) - holes.Sum(h => Math.Abs(Clipper.Area(h)));
                    list.Add(new HolidayPendantRegion {
                        Outer = Ccw(ch.Polygon),
                        Holes = [.. holes.Select(Cw)],
                        Area = net / 1.152921504606847e18
                    });
                }
                V(ch, list);
            }
        }
    }

    /// <summary>
    /// Reverses the ring only when its signed area is negative; Cw does the opposite for positive
    /// area.
    /// </summary>
    private static Path64 Ccw(Path64 p) => Clipper.Area(p) < 0 ? new Path64(p.AsEnumerable().Reverse()) : p;

    private static Path64 Cw(Path64 p) => Clipper.Area(p) > 0 ? new Path64(p.AsEnumerable().Reverse()) : p;

    /// <summary>在两环的每处真交叉点插入共享顶点，使其后的布尔运算中两边在同一顶点相接。</summary>
    private static (Path64 A, Path64 B) InsertCrossings(Path64 a, Path64 b) {
        (long ax0, long ax1, long ay0, long ay1) ab = Box(a);
        (long bx0, long bx1, long by0, long by1) ob = Box(b);
        // Disjoint boxes mean no crossing, so both rings are returned unchanged.
        if (ab.ax1 < ob.bx0 || ob.bx1 < ab.ax0 || ab.ay1 < ob.by0 || ob.by1 < ab.ay0) {
            return (a, b);
        }

        // The cross product is computed in Int128 so that products of 64-bit coordinate
        // differences cannot overflow; its sign tells on which side of the line through o and p
        // the point q2 lies.
        static Int128 Cross(Point64 o, Point64 p, Point64 q2) => ((Int128)p.X - (Int128)o.X) * ((Int128)q2.Y - (Int128)o.Y) - ((Int128)p.Y - (Int128)o.Y) * ((Int128)q2.X - (Int128)o.X);
        // Per-edge lists of (parameter, point) to insert, left null for edges without crossings.
        // Edge i runs from point i to the next point, and the last edge wraps to point 0.
        List<(double t, Point64 p)>[] insA = new List<(double, Point64)>[a.Count];
        List<(double t, Point64 p)>[] insB = new List<(double, Point64)>[b.Count];
        for (int i = 0; i < a.Count; i++) {
            Point64 a1 = a[i];
            Point64 a2 = a[(i + 1) % a.Count];
            long aMinX = Math.Min(a1.X, a2.X);
            long aMaxX = Math.Max(a1.X, a2.X);
            long aMinY = Math.Min(a1.Y, a2.Y);
            long aMaxY = Math.Max(a1.Y, a2.Y);
            // Edges of a that lie outside b's whole box are skipped early.
            if (aMaxX < ob.bx0 || ob.bx1 < aMinX || aMaxY < ob.by0 || ob.by1 < aMinY) {
                continue;
            }
            for (int j = 0; j < b.Count; j++) {
                Point64 b1 = b[j];
                Point64 b2 = b[(j + 1) % b.Count];
                if (Math.Max(b1.X, b2.X) < aMinX || aMaxX < Math.Min(b1.X, b2.X) || Math.Max(b1.Y, b2.Y) < aMinY || aMaxY < Math.Min(b1.Y, b2.Y)) {
                    continue;
                }
                Int128 d1 = Cross(a1, a2, b1);
                Int128 d2 = Cross(a1, a2, b2);
                Int128 d3 = Cross(b1, b2, a1);
                Int128 d4 = Cross(b1, b2, a2);
                // Only proper crossings pass: each segment's endpoints must lie strictly on
                // opposite sides of the other segment's line. Any zero cross product, from
                // touching, endpoint contact or collinear overlap, is skipped.
                if (!(((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))) {
                    continue;
                }
                // ta is the fraction along a1→a2 where b's line is met, d3/(d3−d4); for example,
                // d3 = 2 and d4 = −6 give 0.25. tb is the same fraction along b.
                double ta = (double)d3 / ((double)d3 - (double)d4);
                double tb = (double)d1 / ((double)d1 - (double)d2);
                // The point is computed from edge a only and rounded to integers, then inserted
                // into both rings so they share exactly the same vertex.
                Point64 cross = new((long)Math.Round(a1.X + ((a2.X - a1.X) * ta)), (long)Math.Round(a1.Y + ((a2.Y - a1.Y) * ta)));
                // Rounding can land on an endpoint; in that case no vertex is added to that edge.
                if (cross != a1 && cross != a2) {
                    (insA[i] ??= [])!.Add((ta, cross));
                }
                if (cross != b1 && cross != b2) {
                    (insB[j] ??= [])!.Add((tb, cross));
                }
            }
        }
        return (Ins(a, insA), Ins(b, insB));
    }

    /// <summary>
    /// Rebuilds the ring, placing each edge's inserted points after its start vertex, sorted by
    /// parameter so they follow the edge direction.
    /// </summary>
    internal static Path64 Ins(Path64 p, List<(double t, Point64 p)>[] ins) {
        // Returns the original instance when there is nothing to insert.
        if (ins.All(x => x is null)) {
            return p;
        }

        Path64 o = new(p.Count + 8);
        for (int i = 0; i < p.Count; i++) {
            o.Add(p[i]);
            if (ins[i] is not null) {
                foreach ((double, Point64) t in ins[i].OrderBy(x => x.t)) {
                    Point64 q = t.Item2;
                    // Skips a point equal to the one just added, so two crossings that round to
                    // the same position produce a single vertex.
                    if (o[o.Count - 1] != q) {
                        o.Add(q);
                    }
                }
            }
        }
        return o;
    }
}
