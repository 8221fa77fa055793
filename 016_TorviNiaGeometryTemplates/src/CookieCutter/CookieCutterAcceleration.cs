/*
 * Indexes the edges of integer polygon regions in a uniform grid, so point location, distance and
 * segment-touch queries check only nearby edges. It also builds content keys and a locked LRU
 * cache keyed by them. Build flattens each path into closed edge arrays, and the constructor
 * buckets every edge by its bounding box into per-cell and per-row lists stored as prefix-offset
 * arrays. Locate and TouchesSegment rely on the exact Int128 orientation test, while Distance
 * grows a square of cells outward until no unvisited edge can be closer. CookieCutterKeyBuilder
 * serializes values into length-prefixed int64 words, CookieCutterGeometryKey hashes them once and
 * compares them exactly, and CookieCutterLruCache uses these keys for lookups.
 */
using System.Runtime.CompilerServices;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Deterministic grid-accelerated containment/distance structure over exact integer boundaries.</summary>
internal sealed class CookieCutterEdgeIndex
{
    /// <summary>
    /// Cap on cells per axis; the cell size doubles until both axes fit, so the grid never exceeds
    /// 1024 by 1024 cells.
    /// </summary>
    private const int MaxCells = 1024;
    /// <summary>
    /// Edge endpoints, A to B, in parallel arrays indexed by edge number.
    /// </summary>
    private readonly long[] _ax, _ay, _bx, _by;
    /// <summary>
    /// Every input vertex, including those of paths too short to form edges; they set the grid
    /// bounds and are exposed by VertexX/VertexY.
    /// </summary>
    private readonly long[] _vx, _vy;
    private readonly long _x0, _y0, _x1, _y1, _cell;
    private readonly int _nx, _ny;
    /// <summary>
    /// _cellStart[k] to _cellStart[k+1] slices _cellEdges for cell k, in row-major order r*_nx+c,
    /// and _rowStart slices _rowEdges the same way for grid row r.
    /// </summary>
    private readonly int[] _cellStart, _cellEdges, _rowStart, _rowEdges;

    private CookieCutterEdgeIndex(long[] ax, long[] ay, long[] bx, long[] by, long[] vx, long[] vy)
    {
        _ax = ax; _ay = ay; _bx = bx; _by = by; _vx = vx; _vy = vy;
        // With no vertices or no edges the lists stay empty; the public queries test EdgeCount
        // first and return before touching the grid.
        if (vx.Length == 0 || ax.Length == 0)
        { _cellStart = _cellEdges = _rowStart = _rowEdges = Array.Empty<int>(); _cell = 1; return; }
        _x0 = vx.Min(); _x1 = vx.Max(); _y0 = vy.Min(); _y1 = vy.Max();
        var area = Math.Max(1.0, (long)_x1 - _x0) * Math.Max(1.0, (long)_y1 - _y0);
        // Cell side is about sqrt(bounding-box area / edge count), aiming at roughly one edge per
        // cell. Example: a 1000 by 500 box with 50 edges gives sqrt(500000/50)=100, so 11 by 6
        // cells.
        _cell = Math.Max(1L, (long)Math.Ceiling(Math.Sqrt(area / Math.Max(1, ax.Length))));
        while ((_x1 - _x0) / _cell + 1 > MaxCells || (_y1 - _y0) / _cell + 1 > MaxCells) _cell *= 2;
        _nx = (int)((_x1 - _x0) / _cell) + 1; _ny = (int)((_y1 - _y0) / _cell) + 1;
        // The extra slot in cnt stays zero, so Prefix's last entry equals the total count and
        // serves as the end bound of the last cell.
        var cnt = new int[_nx * _ny + 1]; var rcnt = new int[_ny + 1];
        // First pass counts, for each cell and each row, the edges whose bounding box overlaps it.
        for (var e = 0; e < ax.Length; e++)
        {
            var (x0, x1, y0, y1) = EdgeCells(e);
            for (var r = y0; r <= y1; r++)
            {
                rcnt[r]++;
                for (var c = x0; c <= x1; c++) cnt[r * _nx + c]++;
            }
        }
        _cellStart = Prefix(cnt); _rowStart = Prefix(rcnt);
        _cellEdges = new int[_cellStart[^1]]; _rowEdges = new int[_rowStart[^1]];
        // Copies of the start offsets act as write cursors. The second pass visits the same cells
        // in the same order as the counting pass, so each slice is filled exactly.
        var cf = (int[])_cellStart.Clone(); var rf = (int[])_rowStart.Clone();
        for (var e = 0; e < ax.Length; e++)
        {
            var (x0, x1, y0, y1) = EdgeCells(e);
            for (var r = y0; r <= y1; r++)
            {
                _rowEdges[rf[r]++] = e;
                for (var c = x0; c <= x1; c++) _cellEdges[cf[r * _nx + c]++] = e;
            }
        }
    }

    /// <summary>Retained indexed form of the exact region: positive outer rings, holes as explicit rings.</summary>
    public static CookieCutterEdgeIndex Build(Clipper2Lib.Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        var ax = new List<long>(); var ay = new List<long>(); var bx = new List<long>(); var by = new List<long>();
        var vx = new List<long>(); var vy = new List<long>();
        foreach (var path in region)
        {
            var n = path.Count;
            for (var i = 0; i < n; i++)
            {
                var p = path[i]; vx.Add(p.X); vy.Add(p.Y);
                // Vertices of one-point paths still widen the bounds but produce no edge.
                if (n < 2) continue;
                // Wrapping to index 0 closes every path, so each path is treated as a ring.
                var q = path[(i + 1) % n];
                if (p == q) continue; // skip zero-length edges
                ax.Add(p.X); ay.Add(p.Y); bx.Add(q.X); by.Add(q.Y);
            }
        }
        return new CookieCutterEdgeIndex(ax.ToArray(), ay.ToArray(), bx.ToArray(), by.ToArray(), vx.ToArray(), vy.ToArray());
    }

    public int EdgeCount => _ax.Length;
    public int VertexCount => _vx.Length;
    public long VertexX(int i) => _vx[i];
    public long VertexY(int i) => _vy[i];
    public (long Ax, long Ay, long Bx, long By) Edge(int i) => (_ax[i], _ay[i], _bx[i], _by[i]);

    /// <summary>Exact point location using orientation predicates plus crossing parity (finite certified query).</summary>
    public CookieCutterPointLocation Locate(long x, long y)
    {
        // Points outside the vertex bounding box can't lie on or inside any ring.
        if (EdgeCount == 0 || x < _x0 || x > _x1 || y < _y0 || y > _y1) return CookieCutterPointLocation.Outside;
        var c = Cx(x); var r = Cy(y);
        // An edge through (x, y) has a bounding box containing the point, so it is registered in
        // the point's own cell; checking that cell alone is enough for the boundary test.
        for (var i = _cellStart[r * _nx + c]; i < _cellStart[r * _nx + c + 1]; i++)
        {
            var e = _cellEdges[i];
            if (OnSegment(x, y, _ax[e], _ay[e], _bx[e], _by[e])) return CookieCutterPointLocation.OnBoundary;
        }
        // Parity of crossings of a ray from the point toward +x. Only edges whose y-range covers
        // row r can cross the horizontal line at y, so the row list suffices.
        var inside = false;
        for (var i = _rowStart[r]; i < _rowStart[r + 1]; i++)
        {
            var e = _rowEdges[i];
            long ay = _ay[e], by = _by[e];
            // Half-open rule: an edge counts only if exactly one endpoint is above y, so a vertex
            // on the ray is counted once and horizontal edges never count.
            if ((ay > y) == (by > y)) continue;
            long ax = _ax[e], bx = _bx[e];
            // Tests x < ax + (y-ay)(bx-ax)/(by-ay) without division by multiplying through by
            // (by-ay); the comparison flips when by < ay.
            var lhs = (Int128)(x - ax) * (by - ay);
            var rhs = (Int128)(y - ay) * (bx - ax);
            if (by > ay ? lhs < rhs : lhs > rhs) inside = !inside;
        }
        return inside ? CookieCutterPointLocation.Inside : CookieCutterPointLocation.Outside;
    }

    /// <summary>Nearest distance to any retained edge, divided by 2^30.</summary>
    public double Distance(long x, long y)
    {
        if (EdgeCount == 0) return double.PositiveInfinity;
        double best = double.PositiveInfinity;
        // Outside the grid, every edge is measured directly.
        if (x < _x0 || x > _x1 || y < _y0 || y > _y1)
        {
            for (var e = 0; e < EdgeCount; e++) best = Math.Min(best, SegDist(x, y, e));
            return best / 1073741824.0;
        }
        var cx = Cx(x); var cy = Cy(y);
        // Visits square rings of cells around the point's cell, ring 0 being the cell itself.
        for (var ring = 0; ; ring++)
        {
            int lx = cx - ring, rx = cx + ring, ry0 = cy - ring, ry1 = cy + ring;
            bool any = false;
            for (var r = Math.Max(0, ry0); r <= Math.Min(_ny - 1, ry1); r++)
            {
                var edgeRow = r == ry0 || r == ry1;
                for (var c = Math.Max(0, lx); c <= Math.Min(_nx - 1, rx); c++)
                {
                    // Inner cells were covered by earlier rings, so only the ring's perimeter is
                    // scanned. An edge spanning several cells may be measured more than once,
                    // which Math.Min absorbs.
                    if (!edgeRow && c != lx && c != rx) continue;
                    any = true;
                    for (var i = _cellStart[r * _nx + c]; i < _cellStart[r * _nx + c + 1]; i++) best = Math.Min(best, SegDist(x, y, _cellEdges[i]));
                }
            }
            // Ends once the square covers the whole grid and this ring has no cell inside it.
            if (!any && lx <= 0 && ry0 <= 0 && rx >= _nx - 1 && ry1 >= _ny - 1) break;
            // Conservative bound on any edge outside the visited square.
            double bound = double.PositiveInfinity;
            // The gap from the point to the nearest side of the visited square that still has
            // cells beyond it. Any edge not yet seen lies wholly outside the square, so it is at
            // least this far away; sides already at the grid border add no limit.
            if (lx > 0) bound = Math.Min(bound, x - (_x0 + (double)lx * _cell));
            if (rx < _nx - 1) bound = Math.Min(bound, (_x0 + (double)(rx + 1) * _cell) - x);
            if (ry0 > 0) bound = Math.Min(bound, y - (_y0 + (double)ry0 * _cell));
            if (ry1 < _ny - 1) bound = Math.Min(bound, (_y0 + (double)(ry1 + 1) * _cell) - y);
            // Stops once the best distance can't be beaten. When the square covers the grid, the
            // bound stays infinite and this ends the loop.
            if (best <= bound) break;
        }
        // The result is scaled down by 2^30 = 1073741824.
        return best / 1073741824.0;
    }

    /// <summary>Whether a closed query segment touches any retained source edge (exact predicates).</summary>
    public bool TouchesSegment(long ax, long ay, long bx, long by)
    {
        if (EdgeCount == 0) return false;
        long lox = Math.Min(ax, bx), hix = Math.Max(ax, bx), loy = Math.Min(ay, by), hiy = Math.Max(ay, by);
        // Rejects segments whose box misses the grid; the remaining box is clamped to the grid
        // before mapping to cells.
        if (hix < _x0 || lox > _x1 || hiy < _y0 || loy > _y1) return false;
        var cx0 = Cx(Math.Max(lox, _x0)); var cx1 = Cx(Math.Min(hix, _x1));
        var cy0 = Cy(Math.Max(loy, _y0)); var cy1 = Cy(Math.Min(hiy, _y1));
        // Any edge the segment touches shares a point with the segment's box, so its own box
        // overlaps one of these cells.
        for (var r = cy0; r <= cy1; r++)
            for (var c = cx0; c <= cx1; c++)
                for (var i = _cellStart[r * _nx + c]; i < _cellStart[r * _nx + c + 1]; i++)
                {
                    var e = _cellEdges[i];
                    if (SegmentsTouch(ax, ay, bx, by, _ax[e], _ay[e], _bx[e], _by[e])) return true;
                }
        return false;
    }

    private double SegDist(long x, long y, int e) => CookieCutterPlanar.SegmentDistance(x, y, _ax[e], _ay[e], _bx[e], _by[e]);
    /// <summary>
    /// Integer division floors for nonnegative offsets; the clamp maps points outside the bounds to
    /// border cells.
    /// </summary>
    private int Cx(long x) => (int)Math.Clamp((x - _x0) / _cell, 0, _nx - 1);
    private int Cy(long y) => (int)Math.Clamp((y - _y0) / _cell, 0, _ny - 1);
    private (int X0, int X1, int Y0, int Y1) EdgeCells(int e) => (Cx(Math.Min(_ax[e], _bx[e])), Cx(Math.Max(_ax[e], _bx[e])), Cy(Math.Min(_ay[e], _by[e])), Cy(Math.Max(_ay[e], _by[e])));
    /// <summary>
    /// Exclusive prefix sum: counts [2,0,3,0] give starts [0,2,2,5].
    /// </summary>
    private static int[] Prefix(int[] count) { var p = new int[count.Length]; var acc = 0; for (var i = 0; i < count.Length; i++) { p[i] = acc; acc += count[i]; } return p; }

    public static int Orient(long ax, long ay, long bx, long by, long cx, long cy)
    {
        // Sign of the cross product (B-A)×(C-A): 1 for counterclockwise, -1 for clockwise, 0 for
        // collinear. The products are taken in Int128 so they don't overflow long.
        var value = (Int128)(bx - ax) * (cy - ay) - (Int128)(by - ay) * (cx - ax);
        return value > 0 ? 1 : (value < 0 ? -1 : 0);
    }

    /// <summary>
    /// Collinear and inside the endpoints' bounding box means the point lies on the closed segment.
    /// </summary>
    public static bool OnSegment(long px, long py, long ax, long ay, long bx, long by) =>
        Orient(ax, ay, bx, by, px, py) == 0 && px >= Math.Min(ax, bx) && px <= Math.Max(ax, bx) && py >= Math.Min(ay, by) && py <= Math.Max(ay, by);

    public static bool SegmentsTouch(long p1x, long p1y, long p2x, long p2y, long q1x, long q1y, long q2x, long q2y)
    {
        var d1 = Orient(p1x, p1y, p2x, p2y, q1x, q1y); var d2 = Orient(p1x, p1y, p2x, p2y, q2x, q2y);
        var d3 = Orient(q1x, q1y, q2x, q2y, p1x, p1y); var d4 = Orient(q1x, q1y, q2x, q2y, p2x, p2y);
        // Proper crossing: each segment's endpoints lie strictly on opposite sides of the other
        // segment.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        // Otherwise touching needs an endpoint collinear with and lying on the other segment,
        // which covers shared endpoints, T-junctions and collinear overlap.
        return (d1 == 0 && OnSegment(q1x, q1y, p1x, p1y, p2x, p2y)) || (d2 == 0 && OnSegment(q2x, q2y, p1x, p1y, p2x, p2y))
            || (d3 == 0 && OnSegment(p1x, p1y, q1x, q1y, q2x, q2y)) || (d4 == 0 && OnSegment(p2x, p2y, q1x, q1y, q2x, q2y));
    }
}

/// <summary>Content-derived key over a tag and int64 words.</summary>
internal sealed class CookieCutterGeometryKey : IEquatable<CookieCutterGeometryKey>
{
    private readonly string _tag;
    private readonly long[] _data;
    private readonly int _hash;
    /// <summary>
    /// The hash over the tag and every word is computed once at construction; the array is stored
    /// as given.
    /// </summary>
    internal CookieCutterGeometryKey(string tag, long[] data) { _tag = tag; _data = data; var h = new HashCode(); h.Add(tag); foreach (var d in data) h.Add(d); _hash = h.ToHashCode(); }
    internal ReadOnlySpan<long> Data => _data;
    internal string Tag => _tag;
    /// <summary>
    /// A hash mismatch rejects cheaply; equal hashes still need an equal tag and equal words.
    /// </summary>
    public bool Equals(CookieCutterGeometryKey? other) => other is not null && (ReferenceEquals(this, other) || (_hash == other._hash && _tag == other._tag && _data.AsSpan().SequenceEqual(other._data)));
    public override bool Equals(object? obj) => Equals(obj as CookieCutterGeometryKey);
    public override int GetHashCode() => _hash;
}

internal sealed class CookieCutterKeyBuilder
{
    private readonly string _tag;
    private readonly List<long> _data = [];
    internal CookieCutterKeyBuilder(string tag) { _tag = tag; }
    internal CookieCutterKeyBuilder Add(long v) { _data.Add(v); return this; }
    /// <summary>
    /// -0.0 compares equal to 0.0 and is replaced by it, so both zeros give the same bits and the
    /// same key.
    /// </summary>
    internal CookieCutterKeyBuilder Add(double v) { _data.Add(BitConverter.DoubleToInt64Bits(v == 0.0 ? 0.0 : v)); return this; }
    internal CookieCutterKeyBuilder Add(bool v) => Add(v ? 1L : 0L);
    /// <summary>
    /// The length prefix, or -1 for null, keeps sequences such as "ab","c" and "a","bc" distinct.
    /// </summary>
    internal CookieCutterKeyBuilder Add(string? v) { if (v is null) return Add(-1); Add(v.Length); foreach (var c in v) _data.Add(c); return this; }
    internal CookieCutterKeyBuilder Add(Clipper2Lib.Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region); _data.Add(region.Count);
        // Count prefixes at region and path level keep different splits of the same points apart.
        foreach (var path in region) { _data.Add(path.Count); foreach (var p in path) { _data.Add(p.X); _data.Add(p.Y); } }
        return this;
    }
    internal CookieCutterKeyBuilder Add(CookieCutterGeometryKey key)
    {
        // Nests another key as its tag plus its length-prefixed words.
        ArgumentNullException.ThrowIfNull(key); Add(key.Tag); Add(key.Data.Length); foreach (var d in key.Data) _data.Add(d); return this;
    }
    internal CookieCutterGeometryKey Build() => new(_tag, _data.ToArray());
}

internal sealed class CookieCutterLruCache<T>
{
    private readonly int _capacity;
    /// <summary>
    /// Mapping keys to list nodes gives constant-time lookup and move. The list runs from most
    /// recently used at the front to least recently used at the back.
    /// </summary>
    private readonly Dictionary<CookieCutterGeometryKey, LinkedListNode<(CookieCutterGeometryKey Key, T Value)>> _map = [];
    private readonly LinkedList<(CookieCutterGeometryKey Key, T Value)> _order = new();
    private readonly object _lock = new();
    /// <summary>
    /// A capacity below 1 is raised to 1.
    /// </summary>
    internal CookieCutterLruCache(int capacity) { _capacity = Math.Max(1, capacity); }
    internal bool TryGet(CookieCutterGeometryKey key, out T value)
    {
        lock (_lock)
        {
            // A hit moves the entry to the front.
            if (_map.TryGetValue(key, out var node)) { _order.Remove(node); _order.AddFirst(node); value = node.Value.Value; return true; }
        }
        value = default!; return false;
    }
    internal void Set(CookieCutterGeometryKey key, T value)
    {
        lock (_lock)
        {
            // Replacing a key drops its old node, so the list holds each key once.
            if (_map.TryGetValue(key, out var old)) _order.Remove(old);
            var node = _order.AddFirst((key, value));
            _map[key] = node;
            // Evicts from the back, the least recently used entry, until the cache is within
            // capacity.
            while (_map.Count > _capacity) { var last = _order.Last!; _order.RemoveLast(); _map.Remove(last.Value.Key); }
        }
    }
    internal void Clear() { lock (_lock) { _map.Clear(); _order.Clear(); } }
}
