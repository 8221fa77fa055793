namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// Reuse of the material queries over one height field. Pieces are restricted
/// to footprint x-strips, and each strip is computed once and kept. Answers for
/// whole windows are kept as well. Every answer comes from the geometry in the
/// strip, never from the point being asked about.
/// </summary>
internal sealed class BookmarkMaterialIndex
{
    /// <summary>
    /// One index per height field; the weak table lets the index be collected together with its
    /// field, so no explicit eviction is needed.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BookmarkHeightField, BookmarkMaterialIndex> Table = new();

    private const int StripLimit = 64;

    private const int MemoLimit = 40_000;

    private readonly BookmarkHeightField _field;
    private readonly Lazy<Strip> _whole;
    private readonly Lazy<(double[] X, double[] Y)[]> _regionRings;
    private readonly CookieCutter.CookieCutterBounds? _bounds;
    private readonly object _gate = new();
    private readonly Dictionary<(long, long), Strip> _strips = new();
    private readonly Dictionary<(long, long, long, long), BookmarkTop> _memo = new();

    private BookmarkMaterialIndex(BookmarkHeightField field)
    {
        _field = field;
        _bounds = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(field.Region);
        _whole = new Lazy<Strip>(() => new Strip(
            PiecesOf(field.Plain), PiecesOf(field.Marked)));
        // Rings with fewer than two points have no edge and are dropped. The rest are converted
        // back from quantized units to plain coordinates.
        _regionRings = new Lazy<(double[], double[])[]>(() =>
            field.Region
                .Where(p => p.Count >= 2)
                .Select(p => (
                    p.Select(v => CookieCutter.CookieCutterPlanar.U(v.X)).ToArray(),
                    p.Select(v => CookieCutter.CookieCutterPlanar.U(v.Y)).ToArray()))
                .ToArray());
    }

    public static BookmarkMaterialIndex Of(BookmarkHeightField field) =>
        Table.GetValue(field, f => new BookmarkMaterialIndex(f));

    /// <summary>Every marked piece of the region.</summary>
    public IReadOnlyList<BookmarkMaterialPiece> MarkedPieces => _whole.Value.Marked;

    /// <summary>
    /// The plain and marked pieces within the window's x-strip. When the strip
    /// spans the region, these are the whole region's pieces. The result is
    /// empty for an empty strip or an empty region.
    /// </summary>
    public (IReadOnlyList<BookmarkMaterialPiece> Plain, IReadOnlyList<BookmarkMaterialPiece> Marked) StripPieces(double x0, double x1)
    {
        if (x1 <= x0 || _bounds is null)
            return (Array.Empty<BookmarkMaterialPiece>(), Array.Empty<BookmarkMaterialPiece>());
        // Quantizing can fold a narrow but positive range into an empty one, hence the second
        // emptiness check below.
        var qx0 = CookieCutter.CookieCutterPlanar.Q(x0);
        var qx1 = CookieCutter.CookieCutterPlanar.Q(x1);
        if (qx1 <= qx0)
            return (Array.Empty<BookmarkMaterialPiece>(), Array.Empty<BookmarkMaterialPiece>());
        var strip = StripOf(qx0, qx1);
        return (strip.Plain, strip.Marked);
    }

    /// <summary>
    /// Describes what lies inside the window from above. It gives the plan area
    /// the material covers, and the tallest top among that cover together with
    /// its part. Answers are kept per quantized window.
    /// </summary>
    public BookmarkTop TopIn(BookmarkWindow window)
    {
        if (!window.HasArea || _bounds is not { } b)
            return BookmarkTop.Empty;
        var qx0 = CookieCutter.CookieCutterPlanar.Q(window.X0);
        var qx1 = CookieCutter.CookieCutterPlanar.Q(window.X1);
        var qy0 = CookieCutter.CookieCutterPlanar.Q(window.Y0);
        var qy1 = CookieCutter.CookieCutterPlanar.Q(window.Y1);
        if (qx1 <= qx0 || qy1 <= qy0)
            return BookmarkTop.Empty;
        var ux0 = CookieCutter.CookieCutterPlanar.U(qx0);
        var ux1 = CookieCutter.CookieCutterPlanar.U(qx1);
        var uy0 = CookieCutter.CookieCutterPlanar.U(qy0);
        var uy1 = CookieCutter.CookieCutterPlanar.U(qy1);
        // A window clear of the whole region contains no material at all.
        if (ux1 <= b.X0 || ux0 >= b.X1 || uy1 <= b.Y0 || uy0 >= b.Y1)
            return BookmarkTop.Empty;
        var key = (qx0, qx1, qy0, qy1);
        // The lock covers only the lookup and the store. Two threads may compute the same window
        // at once, and the later store simply overwrites an equal answer.
        lock (_gate)
        {
            if (_memo.TryGetValue(key, out var memoed))
                return memoed;
        }
        var strip = StripOf(qx0, qx1);
        var (areaPlain, topPlain, enteredPlain) = Cover(strip.Plain, uy0, uy1);
        var (areaMarked, topMarked, enteredMarked) = Cover(strip.Marked, uy0, uy1);
        // A piece that reaches into the interval by more than a sliver counts even when its
        // clipped area falls below the threshold, so thin material is still reported.
        var hasPlain = areaPlain > 1e-6 || enteredPlain;
        var hasMarked = areaMarked > 1e-6 || enteredMarked;
        var result = BookmarkTop.Empty;
        if (areaPlain + areaMarked > 1e-6 || hasPlain || hasMarked)
        {
            var chain = _field.Chain;
            var z = double.NegativeInfinity;
            double? y = null;
            var part = BookmarkPart.None;
            // Plain wins on a tie.
            if (hasPlain)
            {
                // The tallest plain top is taken at the farthest y reached, clipped to the window,
                // so ThicknessAt is evaluated at that y.
                z = _field.ThicknessAt(topPlain);
                y = topPlain;
                part = ZoneOf(chain, topPlain);
            }
            if (hasMarked)
            {
                var zMarked = _field.ThicknessAt(topMarked) + _field.Relief;
                // The marked top stands one relief above the thickness at its y. It replaces the
                // plain top only when strictly higher, which is why plain wins a tie.
                if (zMarked > z)
                {
                    z = zMarked;
                    y = topMarked;
                    // A marked top gets no zone lookup; its part comes from the chain's sign
                    // alone.
                    part = chain.Neg ? BookmarkPart.EngraveFloor : BookmarkPart.Relief;
                }
            }
            result = new BookmarkTop(areaPlain + areaMarked, z, y, part)
            {
                Entered = enteredPlain || enteredMarked,
            };
        }
        lock (_gate)
        {
            // Once the memo reaches its limit it is emptied as a whole rather than trimmed, so
            // memory stays bounded at the cost of recomputing windows seen before.
            if (_memo.Count >= MemoLimit)
                _memo.Clear();
            _memo[key] = result;
        }
        return result;
    }

    /// <summary>
    /// Finds the tallest piece top whose own y-interval overlaps the window's
    /// y-range. The test is on existence over the raw pieces, never on an area
    /// threshold. Returns null when nothing overlaps.
    /// </summary>
    public double? TopNear(BookmarkWindow window)
    {
        if (!window.HasArea || _bounds is not { } b)
            return null;
        var qx0 = CookieCutter.CookieCutterPlanar.Q(window.X0);
        var qx1 = CookieCutter.CookieCutterPlanar.Q(window.X1);
        var qy0 = CookieCutter.CookieCutterPlanar.Q(window.Y0);
        var qy1 = CookieCutter.CookieCutterPlanar.Q(window.Y1);
        if (qx1 <= qx0 || qy1 <= qy0)
            return null;
        // The pixel interval qy0..qy1, written back to the exact grid lines.
        var uy0 = CookieCutter.CookieCutterPlanar.U(qy0);
        var uy1 = CookieCutter.CookieCutterPlanar.U(qy1);
        var strip = StripOf(qx0, qx1);
        var worst = double.NegativeInfinity;
        foreach (var p in strip.Plain)
            if (p.Y0 < uy1 && p.Y1 > uy0)
                worst = Math.Max(worst, _field.ThicknessAt(Math.Min(p.Y1, uy1)));
        foreach (var p in strip.Marked)
            if (p.Y0 < uy1 && p.Y1 > uy0)
                worst = Math.Max(worst, _field.ThicknessAt(Math.Min(p.Y1, uy1)) + _field.Relief);
        return double.IsNegativeInfinity(worst) ? null : worst;
    }

    /// <summary>
    /// The distance from the window rectangle to the nearest ring of the
    /// region. It is <c>0</c> when the rectangle touches or crosses a ring, and
    /// +inf when the region has no rings.
    /// </summary>
    public double BoundaryGap(BookmarkWindow w)
    {
        var best = double.PositiveInfinity;
        Span<double> bx = [w.X0, w.X1, w.X1, w.X0];
        Span<double> by = [w.Y0, w.Y0, w.Y1, w.Y1];
        foreach (var (bix, biy) in _regionRings.Value)
        {
            var d = RingsMinDistance(bx, by, bix, biy);
            if (d < best)
            {
                best = d;
                // Zero cannot be beaten, so the scan stops at the first touching ring.
                if (best == 0) return 0;
            }
        }
        return best;
    }

    /// <summary>
    /// The plan area of the window's material on the face at height
    /// <paramref name="z"/>, clipped to a footprint y-interval. Plain pieces
    /// count on the top face, and marked pieces count on the face one
    /// <paramref name="k"/> above it.
    /// </summary>
    public double FaceArea(BookmarkWindow w, double ya, double yb, double t, double k, double z)
    {
        // The requested height must match the top face or the face one k above it within 1e-7. Any
        // other height has no area.
        var top = Math.Abs(t - z) <= 1e-7;
        var back = Math.Abs(t + k - z) <= 1e-7;
        if (!top && !back)
            return 0;
        var (plain, marked) = StripPieces(w.X0, w.X1);
        var a0 = Math.Max(w.Y0, ya);
        var a1 = Math.Min(w.Y1, yb);
        var area = 0.0;
        // If the window's y-range and the requested interval do not overlap, there is no area.
        if (a1 <= a0)
            return 0;
        if (top)
            foreach (var p in plain)
                area += p.AreaIn(a0, a1);
        if (back)
            foreach (var p in marked)
                area += p.AreaIn(a0, a1);
        return area;
    }

    /// <summary>
    /// The minimum distance between two closed planar rings, measured edge to
    /// edge. It is 0 when any of their edges touch or cross, and +inf when
    /// either ring is empty.
    /// </summary>
    public static double RingsMinDistance(ReadOnlySpan<double> ax, ReadOnlySpan<double> ay,
        ReadOnlySpan<double> bx, ReadOnlySpan<double> by)
    {
        var best = double.PositiveInfinity;
        var n = ax.Length;
        var m = bx.Length;
        for (var i = 0; i < n; i++)
        {
            // The index wraps back to 0, which closes the ring, so the last vertex joins the
            // first.
            var i1 = i + 1 == n ? 0 : i + 1;
            for (var j = 0; j < m; j++)
            {
                var j1 = j + 1 == m ? 0 : j + 1;
                var d = SegmentSegmentDistance(
                    ax[i], ay[i], ax[i1], ay[i1],
                    bx[j], by[j], bx[j1], by[j1]);
                if (d < best)
                {
                    best = d;
                    if (best == 0) return 0;
                }
            }
        }
        return best;
    }

    private static double SegmentSegmentDistance(double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy)
    {
        // A crossing is distance 0. Parallel spans fall through to the
        // endpoint distances.
        var denom = (bx - ax) * (dy - cy) - (by - ay) * (dx - cx);
        // Nearly parallel segments skip the crossing test. The four endpoint-to-segment distances
        // then give the answer, and these are exact for parallel spans.
        if (Math.Abs(denom) > 1e-15)
        {
            var t = ((cx - ax) * (dy - cy) - (cy - ay) * (dx - cx)) / denom;
            var u = ((cx - ax) * (by - ay) - (cy - ay) * (bx - ax)) / denom;
            // Both parameters lie in 0..1 inclusive, so segments that only touch at an endpoint
            // also count as crossing.
            if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
                return 0;
        }
        return Math.Min(
            Math.Min(CookieCutter.CookieCutterPlanar.SegmentDistance(ax, ay, cx, cy, dx, dy),
                     CookieCutter.CookieCutterPlanar.SegmentDistance(bx, by, cx, cy, dx, dy)),
            Math.Min(CookieCutter.CookieCutterPlanar.SegmentDistance(cx, cy, ax, ay, bx, by),
                     CookieCutter.CookieCutterPlanar.SegmentDistance(dx, dy, ax, ay, bx, by)));
    }

    /// <summary>
    /// Accumulates the pieces over a footprint y-interval. It gives the area
    /// they cover, the farthest top they reach, and whether any piece truly
    /// enters the interval.
    /// </summary>
    private static (double Area, double Top, bool Entered) Cover(IReadOnlyList<BookmarkMaterialPiece> pieces, double y0, double y1)
    {
        var area = 0.0;
        var top = double.NegativeInfinity;
        var entered = false;
        foreach (var p in pieces)
        {
            // Pieces that merely touch the interval's edge are skipped. A piece must overlap with
            // positive length.
            if (p.Y0 >= y1 || p.Y1 <= y0) continue;
            area += p.AreaIn(y0, y1);
            top = Math.Max(top, Math.Min(p.Y1, y1));
            if (p.Area > 1e-6 && Math.Min(p.Y1, y1) - Math.Max(p.Y0, y0) > 1e-7)
                entered = true;
        }
        return (area, top, entered);
    }

    private static BookmarkPart ZoneOf(TorviNia.Core.Templates.BookmarkChain c, double y)
    {
        // A chain flagged S01 is all one part, whatever the y.
        if (c.IsS01)
            return BookmarkPart.Slip;
        // The 1e-9 slack keeps y values at the boundary in the lower zone, so a top lying exactly
        // on Y0 counts as the first zone.
        if (y <= c.Y0 + 1e-9)
            return c.IsS03 ? BookmarkPart.Frame : BookmarkPart.Blade;
        if (y < c.Yj - 1e-9)
            return BookmarkPart.Ramp;
        return BookmarkPart.Head;
    }

    private static BookmarkMaterialPiece[] PiecesOf(Clipper2Lib.Paths64 region)
    {
        return CookieCutter.CookieCutterPlanar.Pieces(region)
            .Select(p => new BookmarkMaterialPiece(p))
            .ToArray();
    }

    /// <summary>
    /// The material within one footprint x-strip <c>qx0..qx1</c>. When the
    /// strip spans the region, this is the whole region's material. Otherwise
    /// it is the intersection of the material with the strip rectangle.
    /// </summary>
    private Strip StripOf(long qx0, long qx1)
    {
        var b = _bounds!.Value;
        var wx0 = CookieCutter.CookieCutterPlanar.Q(b.X0);
        var wx1 = CookieCutter.CookieCutterPlanar.Q(b.X1);
        // A strip covering the region's full x extent is answered from the whole region's pieces,
        // which are never evicted.
        if (qx0 <= wx0 && qx1 >= wx1)
            return _whole.Value;
        var key = (qx0, qx1);
        lock (_gate)
        {
            if (_strips.TryGetValue(key, out var memoed))
                return memoed;
        }
        // The rectangle is padded by one unit beyond the region in y, so the intersection never
        // trims material along the top or bottom edge.
        var qy0 = CookieCutter.CookieCutterPlanar.Q(b.Y0 - 1);
        var qy1 = CookieCutter.CookieCutterPlanar.Q(b.Y1 + 1);
        Clipper2Lib.Paths64 rect =
        [
            [
                new Clipper2Lib.Point64(qx0, qy0),
                new Clipper2Lib.Point64(qx1, qy0),
                new Clipper2Lib.Point64(qx1, qy1),
                new Clipper2Lib.Point64(qx0, qy1),
            ],
        ];
        var strip = new Strip(
            PiecesOf(CookieCutter.CookieCutterPlanar.Intersect(_field.Plain, rect)),
            PiecesOf(CookieCutter.CookieCutterPlanar.Intersect(_field.Marked, rect)));
        lock (_gate)
        {
            // When the strip cache reaches its limit it is cleared entirely, so at most 64 strips
            // are kept at a time.
            if (_strips.Count >= StripLimit)
                _strips.Clear();
            _strips[key] = strip;
        }
        return strip;
    }

    private sealed record Strip(BookmarkMaterialPiece[] Plain, BookmarkMaterialPiece[] Marked);
}
