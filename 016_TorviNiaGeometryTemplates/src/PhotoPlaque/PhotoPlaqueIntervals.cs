/*
 * Provides set operations on one-dimensional intervals with open or closed ends, plus a validation
 * pass over triangle meshes. The interval helpers take and return plain lists, so callers can
 * chain them: clip to a window, subtract blocked spans, then render the result as text. A
 * tolerance of 1e-12 decides touching, zero length and containment throughout. The mesh check
 * walks the vertex and triangle arrays several times and gathers readable problem messages and
 * summary figures into one report record.
 */
using static TorviNia.Core.Templates.PhotoPlaqueParameterResolver;
namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>带开闭端的一维区间集合运算：裁剪、合并、差集、并集、包含判断与文本。</summary>
public static class PhotoPlaqueIntervals
{
    /// <summary>
    /// Clamps each interval to [a, b] and keeps only results longer than 1e-12. An interval lying
    /// wholly outside the window clamps to a negative length and vanishes.
    /// </summary>
    public static List<PhotoPlaqueInterval> ClipOpen(IEnumerable<PhotoPlaqueInterval> l, double a, double b) => l.Select(i => PhotoPlaqueInterval.Span(Math.Max(a, i.Lo), Math.Min(b, i.Hi))).Where(i => i.Hi - i.Lo > 1e-12).ToList();
    /// <summary>
    /// Unlike ClipOpen, this keeps zero-length results, so an interval touching the window at one
    /// point within tolerance survives as a point.
    /// </summary>
    public static List<PhotoPlaqueInterval> ClipClosed(IEnumerable<PhotoPlaqueInterval> l, double a, double b) => l.Where(i => i.Hi >= a - 1e-12 && i.Lo <= b + 1e-12).Select(i => PhotoPlaqueInterval.Span(Math.Max(a, i.Lo), Math.Min(b, i.Hi))).ToList();

    public static List<PhotoPlaqueInterval> Merge(IEnumerable<PhotoPlaqueInterval> l)
    {
        var o = new List<PhotoPlaqueInterval>();
        // Sorting by Lo lets a single pass merge. An interval starting within 1e-12 of the last
        // kept end joins it, so [0,1], [1,2] and [3,4] become [0,2] and [3,4].
        foreach (var i in l.OrderBy(x => x.Lo))
        {
            if (o.Count > 0 && i.Lo <= o[^1].Hi + 1e-12) o[^1] = PhotoPlaqueInterval.Span(o[^1].Lo, Math.Max(o[^1].Hi, i.Hi)); else o.Add(PhotoPlaqueInterval.Span(i.Lo, i.Hi));
        }
        return o;
    }
    /// <summary>a 减 b（闭区间语义），结果合并。</summary>
    public static List<PhotoPlaqueInterval> Subtract(IEnumerable<PhotoPlaqueInterval> a, IEnumerable<PhotoPlaqueInterval> b)
    {
        // Copies a, so that r can be replaced wholesale for each subtrahend without touching the
        // input.
        var r = a.Select(i => PhotoPlaqueInterval.Span(i.Lo, i.Hi)).ToList();
        foreach (var x in b)
        {
            var n = new List<PhotoPlaqueInterval>();
            foreach (var p in r)
            {
                // Intervals that only touch x at an end are kept whole.
                if (x.Hi <= p.Lo || x.Lo >= p.Hi) { n.Add(p); continue; }
                if (p.Lo <= x.Lo) n.Add(PhotoPlaqueInterval.Span(p.Lo, Math.Min(p.Hi, x.Lo)));
                if (x.Hi <= p.Hi) n.Add(PhotoPlaqueInterval.Span(Math.Max(p.Lo, x.Hi), p.Hi));
            }
            r = n;
        }
        // Merging rejoins remainders that touch.
        return Merge(r);
    }
    /// <summary>开区间集合差：非正长度结果丢弃。</summary>
    public static List<PhotoPlaqueInterval> SubtractOpen(IEnumerable<PhotoPlaqueInterval> a, IEnumerable<PhotoPlaqueInterval> b) =>
        Subtract(a, b).Where(i => i.Hi - i.Lo > 1e-12).ToList();
    /// <summary>按开区间并集，仅合并真正重叠的（共享端点不合并）。</summary>
    public static List<PhotoPlaqueInterval> UnionOpen(IEnumerable<PhotoPlaqueInterval> l)
    {
        var o = new List<PhotoPlaqueInterval>();
        foreach (var i in l.Select(x => PhotoPlaqueInterval.Span(x.Lo, x.Hi)).OrderBy(x => x.Lo))
        {
            // The strict comparison keeps [0,1] and [1,2] apart, because as open intervals they
            // share no point.
            if (o.Count > 0 && i.Lo < o[^1].Hi) o[^1] = PhotoPlaqueInterval.Span(o[^1].Lo, Math.Max(o[^1].Hi, i.Hi)); else o.Add(i);
        }
        return o;
    }
    /// <summary>全部转为开区间。</summary>
    public static List<PhotoPlaqueInterval> Open(IEnumerable<PhotoPlaqueInterval> l) => l.Select(i => new PhotoPlaqueInterval(i.Lo, i.Hi, false, false)).ToList();
    public static List<PhotoPlaqueInterval> Closed(IEnumerable<PhotoPlaqueInterval> l) => l.Select(i => new PhotoPlaqueInterval(i.Lo, i.Hi, true, true)).ToList();
    /// <summary>按窗口 [a, b] 裁剪：越出窗口的一端取闭端；零长度结果仅在两端皆闭时保留为点。</summary>
    public static List<PhotoPlaqueInterval> Clip(IEnumerable<PhotoPlaqueInterval> l, double a, double b)
    {
        var o = new List<PhotoPlaqueInterval>();
        foreach (var i in l)
        {
            // Only ends beyond the window by more than 1e-12 count as crossing it. Such ends are
            // replaced by the window edge and become closed.
            bool il = i.Lo < a - 1e-12, ih = i.Hi > b + 1e-12;
            double lo = il ? a : i.Lo, hi = ih ? b : i.Hi;
            bool lc = il || i.LoClosed, hc = ih || i.HiClosed;
            if (hi - lo > 1e-12) o.Add(new PhotoPlaqueInterval(lo, hi, lc, hc));
            else if (hi - lo >= -1e-12 && lc && hc) o.Add(new PhotoPlaqueInterval(lo, lo, true, true));
        }
        return o;
    }
    /// <summary>包含判断：开端不含端点、闭端含端点（容差）。</summary>
    public static bool Contains(PhotoPlaqueInterval i, double d) => (d > i.Lo + 1e-12 || (i.LoClosed && Math.Abs(d - i.Lo) <= 1e-12)) && (d < i.Hi - 1e-12 || (i.HiClosed && Math.Abs(d - i.Hi) <= 1e-12));

    /// <summary>开区间数值文本 (a, b)，闭端 [、]；零长度点轨迹 {a}。</summary>
    public static string Text(PhotoPlaqueInterval i)
    {
        // Any interval within 1e-12 of zero length prints as a single value, whatever its end
        // flags.
        if (Math.Abs(i.Hi - i.Lo) <= 1e-12) return "{" + G(i.Lo) + "}";
        return (i.LoClosed ? "[" : "(") + G(i.Lo) + ", " + G(i.Hi) + (i.HiClosed ? "]" : ")");
    }
    /// <summary>区间集合拼接：多个用 、 分隔。</summary>
    public static string Text(IEnumerable<PhotoPlaqueInterval> l) => string.Join("、", l.Select(Text));
}
/// <summary>平板网格水密性/质量报告（值语义）。</summary>
public sealed record PhotoPlaqueMeshReport(bool Valid, bool Closed, IReadOnlyList<string> Bad, int Nv, int Nt, double Volume, (double X, double Y, double Z)? Centroid, int Components, PhotoPlaqueBox Box, (double X, double Y, double Z) Size);
/// <summary>平板网格验证：坐标有限；水密=每条有向边都有反向边；有向边重复=非流形；重复三角形；符号体积须>0；统计连通分量。</summary>
public static class PhotoPlaqueMeshCheck
{
    public static PhotoPlaqueMeshReport Check(PhotoPlaqueMesh m)
    {
        // key packs a directed edge into one long. Because b is below nv, a and b come back by
        // division and remainder.
        ArgumentNullException.ThrowIfNull(m); var v = m.V; var t = m.T; int nv = v.Length / 3; long key(int a, int b) => (long)a * nv + b;
        var bad = new List<string>();
        // The loop stops at the first non-finite coordinate, so that message appears only once.
        foreach (var x in v) if (!double.IsFinite(x)) { bad.Add(Phrase("mesh.nonFinite")); break; }
        var dir = new Dictionary<long, int>();
        for (int i = 0; i < t.Length / 3; i++) for (int k = 0; k < 3; k++) { int a = t[i * 3 + k], b = t[i * 3 + (k + 1) % 3]; long kk = key(a, b); dir[kk] = (dir.TryGetValue(kk, out int c) ? c : 0) + 1; }
        int boundary = 0, nonmani = 0;
        foreach (var (kk, c) in dir)
        {
            // A directed edge used more than once counts as non-manifold. One whose reverse never
            // appears counts as an open boundary edge.
            long a = kk / nv, b = kk % nv; int r = dir.TryGetValue(b * nv + a, out int cc) ? cc : 0;
            if (c > 1) nonmani++; if (r == 0) boundary++;
        }
        int dup = 0; var seen = new HashSet<(int, int, int)>();
        // The indices are sorted, with the middle one found as sum minus min minus max. A reversed
        // copy of a triangle therefore also counts as a duplicate.
        for (int i = 0; i < t.Length / 3; i++) { int a = t[i * 3], b = t[i * 3 + 1], c = t[i * 3 + 2]; var s = (Math.Min(a, Math.Min(b, c)), a + b + c - Math.Min(a, Math.Min(b, c)) - Math.Max(a, Math.Max(b, c)), Math.Max(a, Math.Max(b, c))); if (!seen.Add(s)) dup++; }
        double vol = 0, cx = 0, cy = 0, cz = 0;
        // Sums the signed volumes of the tetrahedra formed by each triangle and the origin, each
        // being the scalar triple product over 6. Each tetrahedron's centroid (a+b+c+origin)/4 is
        // weighted by its volume, so a closed mesh wound outward gives a positive volume.
        for (int i = 0; i < t.Length / 3; i++) { int a = t[i * 3] * 3, b = t[i * 3 + 1] * 3, c = t[i * 3 + 2] * 3; double s = (v[a] * (v[b + 1] * v[c + 2] - v[b + 2] * v[c + 1]) - v[a + 1] * (v[b] * v[c + 2] - v[b + 2] * v[c]) + v[a + 2] * (v[b] * v[c + 1] - v[b + 1] * v[c])) / 6; vol += s; cx += s * (v[a] + v[b] + v[c]) / 4; cy += s * (v[a + 1] + v[b + 1] + v[c + 1]) / 4; cz += s * (v[a + 2] + v[b + 2] + v[c + 2]) / 4; }
        var par = new int[t.Length / 3]; for (int i = 0; i < par.Length; i++) par[i] = i;
        // Union-find over triangle indices, with path halving.
        int fnd(int a) { while (par[a] != a) { par[a] = par[par[a]]; a = par[a]; } return a; }
        var edgeTri = new Dictionary<long, int>();
        // Triangles sharing an undirected edge, in either direction, join one component. The first
        // triangle seen on each edge serves as the anchor for later ones.
        for (int i = 0; i < t.Length / 3; i++) for (int k = 0; k < 3; k++) { int a = t[i * 3 + k], b = t[i * 3 + (k + 1) % 3]; long e = key(Math.Min(a, b), Math.Max(a, b)); if (edgeTri.TryGetValue(e, out int o)) { int ra = fnd(o), rb = fnd(i); if (ra != rb) par[ra] = rb; } else edgeTri[e] = i; }
        var roots = new HashSet<int>(); for (int i = 0; i < t.Length / 3; i++) roots.Add(fnd(i));
        if (boundary > 0) bad.Add(Phrase("mesh.open", boundary.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (nonmani > 0) bad.Add(Phrase("mesh.nonManifold", nonmani.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (dup > 0) bad.Add(Phrase("mesh.duplicate", dup.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // Written as !(vol > 0) so that a NaN volume is reported too.
        if (!(vol > 0)) bad.Add(Phrase("mesh.volume", R(vol, 3)));
        var bx = m.Box();
        // Valid requires no messages at all, while Closed requires only that there are no boundary
        // edges. The centroid is divided out only for positive volume and is null otherwise.
        return new PhotoPlaqueMeshReport(bad.Count == 0, boundary == 0, bad, nv, t.Length / 3, vol, vol > 0 ? (cx / vol, cy / vol, cz / vol) : null, roots.Count, bx, (bx.X1 - bx.X0, bx.Y1 - bx.Y0, bx.Z1 - bx.Z0));
    }
}
