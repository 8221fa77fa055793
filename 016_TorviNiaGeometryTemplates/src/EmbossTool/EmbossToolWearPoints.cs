/*
 * Provides a bounded, thread-shared cache for emboss-tool geometry and finds the lowest point that
 * the roller, yoke boxes or hardware parts reach inside a rectangular window. The cache keeps four
 * separate string-keyed buckets: offset regions, results, members and relations. All four share
 * one pair of hit and miss counters. The lowest-point searches take the smallest z from a set of
 * candidates, so a more negative z always wins. Each search returns null when the window is empty
 * or nothing lies in it.
 */
using System.Globalization;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Stencil;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Кэш геометрии инструмента тиснения с ограниченным числом записей.
/// </summary>
public static class EmbossToolGeometryCache
{
    /// <summary>
    /// Each bucket holds at most its limit of entries. The oldest inserted keys are evicted first,
    /// whatever their use.
    /// </summary>
    private static readonly Bounded<Paths64> Regions = new(256);
    private static readonly Bounded<object> Results = new(48);
    private static readonly Bounded<object> Members = new(24);
    private static readonly Bounded<object> Relations = new(24);
    /// <summary>
    /// These counters are shared by every Bounded instance, and Clear does not reset them.
    /// </summary>
    private static long _hits;
    private static long _misses;

    public static long Hits => Interlocked.Read(ref _hits);

    public static long Misses => Interlocked.Read(ref _misses);

    public static void Clear()
    {
        Regions.Clear();
        Results.Clear();
        Members.Clear();
        Relations.Clear();
    }

    /// <summary>
    /// Очищает этот кэш и кэши трафарета, штампа и формы для печенья.
    /// </summary>
    public static void ClearAll()
    {
        Clear();
        StencilGeometryCache.Clear();
        HandStampGeometryCache.Clear();
        CookieCutterGeometryCache.Clear();
    }

    /// <summary>
    /// Ключ региона; берётся из кэша формы для печенья.
    /// </summary>
    public static string GeoKey(Paths64 region) => CookieCutterGeometryCache.GeoKey(region);

    /// <summary>
    /// The "R" round-trip format gives distinct doubles distinct text, so nearby distances never
    /// share a cache key.
    /// </summary>
    public static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Кэшированное скруглённое смещение региона на заданное расстояние.
    /// </summary>
    public static Paths64 Offset(Paths64 region, double distance)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (!double.IsFinite(distance))
        {
            throw new ArgumentOutOfRangeException(nameof(distance));
        }

        // An empty region returns a new empty list without touching the cache or the counters.
        if (region.Count == 0)
        {
            return [];
        }

        // The key joins the region's geometry key with the exact distance text. A repeated call
        // with equal geometry and distance therefore returns the same cached Paths64 instance.
        return Regions.Get(

            $"off|{GeoKey(region)}|{Num(distance)}",
            () => CookieCutterShapes.RoundingOffset(
                region, distance, 0.01));
    }

    /// <summary>
    /// Callers choose the key and the type. The stored object is cast back on every call, including
    /// on hits.
    /// </summary>
    internal static T Result<T>(string key, Func<T> make)
        where T : class => (T)Results.Get(key, make);

    internal static T Member<T>(string key, Func<T> make)
        where T : class => (T)Members.Get(key, make);

    internal static T Relation<T>(string key, Func<T> make)
        where T : class => (T)Relations.Get(key, make);

    private sealed class Bounded<T> where T : class
    {
        private readonly int _limit;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, T> _map;
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _order;

        public Bounded(int limit)
        {
            _limit = limit;
            _map = new System.Collections.Concurrent.ConcurrentDictionary<string, T>(
                StringComparer.Ordinal);
            _order = new System.Collections.Concurrent.ConcurrentQueue<string>();
        }

        /// <summary>
        /// Two threads that miss on the same key may both run make. Only the first TryAdd is
        /// stored, and the losing thread returns the stored value if it is still present.
        /// </summary>
        public T Get(string key, Func<T> make)
        {
            if (_map.TryGetValue(key, out T? hit))
            {
                Interlocked.Increment(ref _hits);
                return hit;
            }

            Interlocked.Increment(ref _misses);
            T value = make();
            if (_map.TryAdd(key, value))
            {
                _order.Enqueue(key);
                // Eviction is FIFO by insertion order. For example, with limit 24 the 25th insert
                // drops the first key still in the queue.
                while (_map.Count > _limit && _order.TryDequeue(out string? old))
                {
                    _map.TryRemove(old, out _);
                }

                return value;
            }

            return _map.TryGetValue(key, out T? raced) ? raced : value;
        }

        public void Clear()
        {
            _map.Clear();
            // The map is emptied before the queue, so a concurrent Get may briefly enqueue a key
            // that is no longer in the map.
            while (_order.TryDequeue(out _))
            {
            }
        }
    }
}

/// <summary>
/// Нижняя точка валка в окне: высота, вклад основы и источник.
/// </summary>
public sealed record EmbossToolLowPoint(
    double Z,
    double? ZBase,
    EmbossToolLowSource Source);

/// <summary>
/// Именованный низ детали оснастки.
/// </summary>
public sealed record EmbossToolLowPart(double Z, string Who);

/// <summary>
/// Поиск нижних точек валка, ярма и крепежа в прямоугольном окне.
/// </summary>
public static class EmbossToolLow
{
    private const double Tol = 1e-12;

    /// <summary>
    /// Радиус валка в направлении al с учётом участков рельефа:
    /// внутри участка — радиус рельефа, рядом — его проекция rt·cos, но не меньше радиуса основы.
    /// </summary>
    public static double LowR(EmbossToolRollerBody body, double al)
    {
        ArgumentNullException.ThrowIfNull(body);
        EmbossToolChain chain = body.Chain;
        double rc = body.Rc;
        double rt = body.Rt;
        // Without a relief layer taller than the base, the roller is a plain cylinder of radius
        // Rc.
        if (rt <= rc + Tol)
        {
            return rc;
        }

        const double Two = 2d * Math.PI;
        // The angle is negated and wrapped into [0, 2π), then turned into an arc position on the
        // R0 circle so it can be compared with the relief spans' U values.
        double a = ((-al % Two) + Two) % Two * chain.R0;
        double speed = chain.C0;
        double low = rc;
        foreach ((double uA, double uB) in body.ReliefU)
        {
            if (a >= uA - Tol && a <= uB + Tol)
            {
                return rt;
            }

            // The distance to each span end is also measured against copies shifted by C0 either
            // way, so spans near the seam count from both sides. It is then converted back to
            // radians.
            double gap = Math.Min(
                Math.Min(Math.Min(Math.Abs(a - uA), Math.Abs(a - uB)), Math.Min(Math.Abs(a - uA - speed), Math.Abs(a - uB - speed))),
                Math.Min(Math.Abs(a - uA + speed), Math.Abs(a - uB + speed))) / chain.R0;
            // A nearby span pushes the radius out to rt·cos(gap). For example, rt = 10, rc = 8 and
            // gap = 0.5 give about 8.78, which beats 8. Beyond π/2 the cosine is not positive and
            // the span is ignored.
            if (gap < Math.PI / 2d)
            {
                low = Math.Max(low, rt * Math.Cos(gap));
            }
        }

        return low;
    }

    /// <summary>
    /// Наименьшее z = −r·cosφ кольцевого сектора [r0, r1]×[fa, fb] в полосе y ∈ [ya, yb].
    /// Проверяются углы сектора, φ = 0 и пересечения дуг и лучей с границами полосы.
    /// </summary>
    public static double? LowSector(
        double r0,
        double r1,
        double fa,
        double fb,
        double ya,
        double yb)
    {
        double? best = null;
        double w = fb - fa;
        double t = 2d * Math.PI;
        // A direction is in the sector when its offset from fa, wrapped into [0, 2π), is at most
        // the width. Offsets just under 2π also count, so fa itself survives rounding.
        bool InSector(double fi)
        {
            double d = (fi - fa) % t;
            if (d < 0)
            {
                d += t;
            }

            return d <= w + Tol || d >= t - Tol;
        }

        // A candidate counts only when its radius is in [r0, r1] with 1e-9 slack, its direction is
        // in the sector and its y is in the band. The lowest z seen so far is kept.
        void Try(double r, double fi)
        {
            if (r < r0 - 1e-9 || r > r1 + 1e-9 || !InSector(fi))
            {
                return;
            }

            double y = r * Math.Sin(fi);
            if (y < ya - 1e-9 || y > yb + 1e-9)
            {
                return;
            }

            double z = -r * Math.Cos(fi);
            if (best is null || z < best.Value)
            {
                best = z;
            }
        }

        foreach (double r in (ReadOnlySpan<double>)[r0, r1])
        {
            // φ = 0 gives z = −r, the lowest any arc can reach. For example, with r1 = 10, a
            // sector containing 0 and a band containing y = 0, the result is −10.
            Try(r, 0);
            Try(r, fa);
            Try(r, fb);
            foreach (double target in (ReadOnlySpan<double>)[ya, yb])
            {
                if (Math.Abs(target) > r)
                {
                    continue;
                }

                // Each band edge meets an arc at asin(y/r) and at π minus that. Edges beyond the
                // radius are skipped.
                double fi = Math.Asin(target / r);
                Try(r, fi);
                Try(r, Math.PI - fi);
            }
        }

        foreach (double rr in (ReadOnlySpan<double>)[fa, fb])
        {
            double si = Math.Sin(rr);
            if (Math.Abs(si) <= Tol)
            {
                continue;
            }

            // Along each sector ray, y = r·sinφ reaches a band edge at r = y/sinφ. Rays with sinφ
            // near zero never cross and are skipped. Negative or out-of-range radii are dropped by
            // Try.
            Try(ya / si, rr);
            Try(yb / si, rr);
        }

        return best;
    }

    /// <summary>
    /// Нижняя точка валка в окне [xa, xb]×[ya, yb] при угле al; null, если окно пусто.
    /// </summary>
    public static EmbossToolLowPoint? In(
        EmbossToolRollerBody body,
        double al,
        double xa,
        double xb,
        double ya,
        double yb)
    {
        ArgumentNullException.ThrowIfNull(body);
        EmbossToolChain chain = body.Chain;
        const double Eps = 1e-7;
        double rc = body.Rc;
        // The x window is clipped to the roller width [−B/2, B/2]. A clipped or y range of at most
        // Eps means no contact.
        double x0 = Math.Max(xa, -chain.B / 2d);
        double x1 = Math.Min(xb, chain.B / 2d);
        if (x1 - x0 <= Eps || yb - ya <= Eps)
        {
            return null;
        }

        // This is the y in [ya, yb] nearest 0. For example, [2, 5] gives 2, [−3, 4] gives 0 and
        // [−5, −2] gives −2. The base circle then reaches −√(rc²−y²), so rc = 5 and y = 3 give −4.
        // No base contribution exists when |y| is at least rc.
        double freeY = Math.Max(ya, Math.Min(0d, yb));
        double? baseContribution = Math.Abs(freeY) >= rc - Eps
            ? null
            : -Math.Sqrt(rc * rc - freeY * freeY);
        double? best = baseContribution;
        EmbossToolLowSource source = EmbossToolLowSource.Base;
        if (body.HasReliefLayer)
        {
            double alN = EmbossToolBoxRelations.Wrap2Pi(al);
            foreach ((double uA, double uB) in body.ReliefUx(x0, x1))
            {
                // Relief spans from ReliefUx are turned into angles on the roller by dividing U by
                // R0 and adding the wrapped rotation.
                double at(double u) => u / chain.R0 + alN;
                double? r = LowSector(rc, body.Rt, at(uA), at(uB), ya, yb);
                // Texture replaces the current best only when lower by more than Tol. The returned
                // point still carries the base value for comparison.
                if (r is double contribution && (best is null || contribution < best.Value - Tol))
                {
                    best = contribution;
                    source = EmbossToolLowSource.Texture;
                }
            }
        }

        return best is null
            ? null
            : new EmbossToolLowPoint(best.Value, baseContribution, source);
    }

    /// <summary>
    /// Нижняя деталь ярма, пересекающая окно.
    /// </summary>
    public static EmbossToolLowPart? YokeIn(
        TorviNia.Core.Templates.EmbossToolChain chain,
        double xa,
        double xb,
        double ya,
        double yb)
    {
        const double Eps = 1e-7;
        EmbossToolLowPart? best = null;
        foreach (EmbossToolYokeBox box in EmbossToolBoxRelations.YokeBoxes(chain))
        {
            // A box counts only when it overlaps the window by more than Eps in both x and y.
            // Among boxes with equal Z0, the first listed is kept.
            if (Math.Min(box.X1, xb) - Math.Max(box.X0, xa) <= Eps
                || Math.Min(box.Y1, yb) - Math.Max(box.Y0, ya) <= Eps)
            {
                continue;
            }

            if (best is null || box.Z0 < best.Z)
            {
                best = new EmbossToolLowPart(box.Z0, box.Name);
            }
        }

        return best;
    }

    /// <summary>
    /// Нижняя точка крепежа в окне: шестигранник по его контуру, иначе круг радиуса Ro.
    /// </summary>
    public static EmbossToolLowPart? HwIn(
        IReadOnlyList<EmbossToolHwPart> parts,
        double xa,
        double xb,
        double ya,
        double yb)
    {
        ArgumentNullException.ThrowIfNull(parts);
        const double Eps = 1e-7;
        EmbossToolLowPart? best = null;
        void Put(double z, string who)
        {
            if (best is null || z < best.Z)
            {
                best = new EmbossToolLowPart(z, who);
            }
        }

        foreach (EmbossToolHwPart part in parts)
        {
            // Parts are filtered on x overlap only. For y, just the window's height is checked.
            if (Math.Min(part.X1, xb) - Math.Max(part.X0, xa) <= Eps || yb - ya <= Eps)
            {
                continue;
            }

            if (part.Hex is double h)
            {
                IReadOnlyList<(double X, double Z)> ring = EmbossToolSeat.HexRing(h);
                for (int i = 0; i < ring.Count; i++)
                {
                    (double xi, double zi) = ring[i];
                    (double xj, double zj) = ring[(i + 1) % ring.Count];
                    // Hex ring vertices whose X lies in [ya, yb] are candidates.
                    if (xi >= ya && xi <= yb)
                    {
                        Put(zi, part.Name);
                    }

                    foreach (double target in (ReadOnlySpan<double>)[ya, yb])
                    {
                        // A product that is not negative means the edge does not strictly cross
                        // this band edge. Otherwise z is linearly interpolated at the crossing.
                        if ((xi - target) * (xj - target) >= 0)
                        {
                            continue;
                        }

                        Put(zi + (zj - zi) * (target - xi) / (xj - xi), part.Name);
                    }
                }

                continue;
            }

            // As in In, the y nearest 0 in the window picks the deepest point of the circle of
            // radius Ro, at −√(Ro²−y²).
            double rc = Math.Max(ya, Math.Min(0d, yb));
            if (Math.Abs(rc) < part.Ro - Eps)
            {
                Put(-Math.Sqrt(part.Ro * part.Ro - rc * rc), part.Name);
            }
        }

        return best;
    }
}
