using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Планіметрія контуру: площа, центроїд, сканування, обрізання.</summary>
public static class PenHolderPlanar
{
    /// <summary>Площа з знаком: додатна — CCW (на папері проти годинникової).</summary>
    public static double Area(IReadOnlyList<CadVector2> polygon)
    {
        double sum = 0d;
        for (int i = 0; i < polygon.Count; i++)
        {
            CadVector2 a = polygon[i];
            CadVector2 b = polygon[(i + 1) % polygon.Count];
            sum += (a.X * b.Y) - (b.X * a.Y);
        }

        return sum / 2d;
    }

    /// <summary>Центроїд; для виродженого контуру — початок координат.</summary>
    public static CadVector2 Centroid(IReadOnlyList<CadVector2> polygon)
    {
        double area = 0d;
        double cx = 0d;
        double cy = 0d;
        for (int i = 0; i < polygon.Count; i++)
        {
            CadVector2 a = polygon[i];
            CadVector2 b = polygon[(i + 1) % polygon.Count];
            double cross = (a.X * b.Y) - (b.X * a.Y);
            area += cross;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }

        // Covers empty and collinear outlines; the tolerance is absolute, so very small but valid
        // outlines also fall back to the origin.
        if (Math.Abs(area) < 1e-12)
        {
            return new CadVector2(0d, 0d);
        }

        area /= 2d;
        // Standard polygon centroid; cross sums to twice the area, hence the halving before the
        // 6·A divisor.
        return new CadVector2(cx / (6d * area), cy / (6d * area));
    }

    public static DeskTrayBounds Bounds(IReadOnlyList<CadVector2> polygon)
    {
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double minY = double.MaxValue;
        double maxY = double.MinValue;
        foreach (CadVector2 p in polygon)
        {
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
        }

        // An empty outline would otherwise return the MaxValue/MinValue sentinels.
        return polygon.Count == 0 ? default : new DeskTrayBounds(minX, maxX, minY, maxY);
    }

    /// <summary>Перетини горизонталі y=c (horizontal) або вертикалі x=c (!horizontal) з контуром, усі, відсортовані.</summary>
    public static double[] Hits(IReadOnlyList<CadVector2> polygon, bool horizontal, double c)
    {
        List<double> hits = new();
        for (int i = 0; i < polygon.Count; i++)
        {
            CadVector2 a = polygon[i];
            CadVector2 b = polygon[(i + 1) % polygon.Count];
            // Координати по осі сканування та по поперечній осі — для горизонталі (y=c) це y і x, для вертикалі (x=c) навпаки.
            double u = horizontal ? a.Y : a.X;
            double v = horizontal ? b.Y : b.X;
            double scan = horizontal ? a.X : a.Y;
            double scan2 = horizontal ? b.X : b.Y;
            double du = u - c;
            double dv = v - c;
            // An edge lying on the scan line (both ends equal to c) yields no crossing.
            if ((du <= 0d && dv > 0d) || (du > 0d && dv <= 0d))
            {
                // Linear interpolation to where the edge reaches c. The half-open test (one end
                // ≤0, the other >0) never lets du equal dv here, so no division by zero, and a
                // vertex lying exactly on the line is counted once rather than twice.
                hits.Add(scan + ((scan2 - scan) * du) / (du - dv));
            }
        }

        hits.Sort();
        return hits.ToArray();
    }

    /// <summary>Хорда горизонталі (x низ — x верх, y фіксоване).</summary>
    public static (double Min, double Max) ChordX(IReadOnlyList<CadVector2> polygon, double y)
    {
        double[] xs = Hits(polygon, horizontal: true, y);
        // Uses only the outermost crossings, so for a non-convex outline the chord spans any gaps.
        return xs.Length == 0 ? (0d, 0d) : (xs[0], xs[^1]);
    }

    /// <summary>Хорда вертикалі: (y низ — y верх, x фіксоване).</summary>
    public static (double Min, double Max) ChordY(IReadOnlyList<CadVector2> polygon, double x)
    {
        double[] ys = Hits(polygon, horizontal: false, x);
        return ys.Length == 0 ? (0d, 0d) : (ys[0], ys[^1]);
    }

    /// <summary>Обрізання півплощиною nx·x+ny·y−c≤0 (алгоритм Сазерленда–Ходжмена): точки всередині — без змін, на межі — нова вершина. Контур поза півплощиною — порожній контур.</summary>
    public static CadVector2[] ClipHalfPlane(IReadOnlyList<CadVector2> polygon, double nx, double ny, double c)
    {
        List<CadVector2> result = new();
        for (int i = 0; i < polygon.Count; i++)
        {
            CadVector2 a = polygon[i];
            CadVector2 b = polygon[(i + 1) % polygon.Count];
            double da = (nx * a.X) + (ny * a.Y) - c;
            double db = (nx * b.X) + (ny * b.Y) - c;
            if (da <= 0d)
            {
                result.Add(a);
            }

            // Strict inequalities: an endpoint lying on the boundary is already kept by the da≤0
            // branch, so no duplicate vertex is emitted for it.
            if ((da < 0d && db > 0d) || (da > 0d && db < 0d))
            {
                // t is in (0,1) because da and db have opposite signs; e.g. da=−1, db=3 gives
                // t=0.25.
                double t = da / (da - db);
                result.Add(new CadVector2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
            }
        }

        return result.ToArray();
    }

    /// <summary>Обрізання за xMin≤x≤xMax — кожна межа окремим кроком. Порожній контур — смуга не перетинає контуру.</summary>
    public static CadVector2[] XBand(IReadOnlyList<CadVector2> polygon, double? xMin, double? xMax)
    {
        // Copies the input so the caller's list is never returned or aliased.
        IReadOnlyList<CadVector2> r = polygon.ToArray();
        if (xMin is { } lo)
        {
            r = ClipHalfPlane(r, -1d, 0d, -lo); // x≥lo ⇔ −x+lo≤0
        }

        return xMax is { } hi ? ClipHalfPlane(r, 1d, 0d, hi) : r.ToArray();
    }

    /// <summary>Те саме по y.</summary>
    public static CadVector2[] YBand(IReadOnlyList<CadVector2> polygon, double? yMin, double? yMax)
    {
        IReadOnlyList<CadVector2> r = polygon.ToArray();
        if (yMin is { } lo)
        {
            r = ClipHalfPlane(r, 0d, -1d, -lo);
        }

        return yMax is { } hi ? ClipHalfPlane(r, 0d, 1d, hi) : r.ToArray();
    }

    /// <summary>Сусідні вершини в одній точці зливаються в одну, концовий дубль першої видаляється.</summary>
    public static CadVector2[] Clean(IReadOnlyList<CadVector2> polygon)
    {
        List<CadVector2> ring = new();
        foreach (CadVector2 p in polygon)
        {
            // Absolute tolerance of 1e-9 in model units.
            if (ring.Count == 0 || Distance(ring[^1], p) > 1e-9)
            {
                ring.Add(p);
            }
        }

        // Also drops repeated closing points so the ring is not explicitly closed; a single
        // remaining point stays.
        while (ring.Count > 1 && Distance(ring[0], ring[^1]) <= 1e-9)
        {
            ring.RemoveAt(ring.Count - 1);
        }

        return ring.ToArray();
    }

    /// <summary>Обрізання многокутника-контуру опуклим многокутником (Сазерленд–Ходжмен по півплощинах його ребер). Орієнтація clip-кільця враховується знаком площі — CW теж.</summary>
    public static CadVector2[] ClipConvex(IReadOnlyList<CadVector2> polygon, IReadOnlyList<CadVector2> convex)
    {
        // A CW ring has negative area; flipping edge direction makes every half-plane face inward.
        // A degenerate ring with zero area is treated as CCW.
        double sign = Area(convex) >= 0d ? 1d : -1d;
        CadVector2[] result = polygon.ToArray();
        for (int i = 0; i < convex.Count; i++)
        {
            // Once fully clipped away, further edges cannot add points.
            if (result.Length == 0)
            {
                break;
            }

            CadVector2 a = convex[i];
            CadVector2 b = convex[(i + 1) % convex.Count];
            double dx = (b.X - a.X) * sign;
            double dy = (b.Y - a.Y) * sign;
            // Keeps the side left of edge a→b after orientation is normalised: for a CCW clip ring
            // the interior lies left, e.g. edge (0,0)→(1,0) gives 0·x−1·y−0≤0, i.e. y≥0.
            result = ClipHalfPlane(result, dy, -dx, (dy * a.X) - (dx * a.Y));
        }

        return result;
    }

    /// <summary>Чи лежить точка всередині контуру (ray casting).</summary>
    public static bool Inside(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            CadVector2 pi = polygon[i];
            CadVector2 pj = polygon[j];
            // The first condition guarantees pi.Y and pj.Y differ, so the division is defined;
            // horizontal edges never toggle.
            if ((pi.Y > point.Y) != (pj.Y > point.Y) && point.X < ((pj.X - pi.X) * (point.Y - pi.Y)) / (pj.Y - pi.Y) + pi.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    public static double Distance(CadVector2 a, CadVector2 b)
        => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

    /// <summary>Накопичені довжини дуги кільця: [0] = 0, [i] — до вершини i, [Count] — периметр.</summary>
    public static double[] ArcLengths(IReadOnlyList<CadVector2> ring)
    {
        double[] arc = new double[ring.Count + 1];
        for (int i = 1; i <= ring.Count; i++)
        {
            // i % Count closes the ring with the edge from the last vertex back to the first.
            arc[i] = arc[i - 1] + Distance(ring[i - 1], ring[i % ring.Count]);
        }

        return arc;
    }

    /// <summary>Точка кільця на довжині дуги t (за модулем периметра) та одиничний напрям ребра в ній.</summary>
    public static (CadVector2 Point, CadVector2 Direction) At(IReadOnlyList<CadVector2> ring, double[] arc, double t)
    {
        int n = ring.Count;
        double perimeter = arc[n];
        // Wraps negative t too: with perimeter 10, t=−2 gives 8. A zero perimeter would make this
        // NaN.
        t = ((t % perimeter) + perimeter) % perimeter;
        int lo = 0;
        int hi = n;
        // Binary search for the last lo in [0,n) with arc[lo]≤t; since t<perimeter, lo+1≤n stays
        // in range.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (arc[mid] <= t)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        CadVector2 a = ring[lo];
        CadVector2 b = ring[(lo + 1) % n];
        double segment = arc[lo + 1] - arc[lo];
        // Zero-length edges (duplicate vertices) give u=0 and an unnormalised zero direction
        // instead of dividing by zero.
        double u = segment > 1e-12 ? (t - arc[lo]) / segment : 0d;
        double scale = segment > 1e-12 ? segment : 1d;
        return (
            new CadVector2(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u),
            new CadVector2((b.X - a.X) / scale, (b.Y - a.Y) / scale));
    }
}
