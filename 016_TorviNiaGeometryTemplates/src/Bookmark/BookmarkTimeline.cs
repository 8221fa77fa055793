namespace TorviNia.Geometry.Templates.Bookmark;

using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

/// <summary>
/// Čas ako funkcia percenta prieniku. V tej parametrizácii použije každá
/// topologická udalosť percento `prienik / timeSpan`.
/// </summary>
public static class BookmarkTimeline
{
    /// <summary>
    /// Progress values closer together than this are treated as one node when Partition merges its
    /// edges.
    /// </summary>
    public const double NodeGap = 1e-11;
    /// <summary>
    /// Events are rounded to 12 digits so that nearly equal planes coming from different sources
    /// collapse into one entry in the sorted sets.
    /// </summary>
    private const int EventDigits = 12;

    /// <summary>
    /// This is a fixed grid of 101 values from 0 to 1 in steps of 0.01. RunsOf adds it to the
    /// events so that no interval is ever wider than 0.01.
    /// </summary>
    public static IReadOnlyList<double> Percent { get; } = [.. Enumerable.Range(0, 101).Select(i => i / 100.0)];

    /// <summary>
    /// Materiálové roviny osadeného modelu; predlžené pásy translácií materiálu
    /// ležia len na nich. Pás sa berie s chybou ±XError stránky, takže vznikajú
    /// pásy o šírke bookmarkDX ± XError. Keď existuje vybranie, pridávajú sa aj
    /// roviny vybraných kusov, ktoré sa pásu dotýkajú okrajom.
    /// </summary>
    public static IReadOnlyList<double> MaterialEventsY(BookmarkHeightField field, BookmarkPageReference page, double dx)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(page);
        BookmarkMaterialIndex index = BookmarkMaterialIndex.Of(field);
        SortedSet<double> events = [];
        // Three passes are made: the nominal strip, a strip widened by XError on both sides, and
        // one narrowed by it.
        foreach (double dxError in new[] { 0, page.XError, -page.XError })
        {
            double x0 = page.X0 - dx - dxError,
                x1 = page.X1 - dx + dxError;
            // A narrowing pass can make the strip empty or inverted. A NaN edge also fails this
            // test, so such passes are skipped.
            if (!(x1 > x0)) continue;
            var (overlap, adjacent) = index.StripPieces(x0, x1);
            foreach (var piece in overlap)
            {
                events.Add(Math.Round(piece.Y0, EventDigits));
                events.Add(Math.Round(piece.Y1, EventDigits));
            }
            foreach (var piece in adjacent)
            {
                events.Add(Math.Round(piece.Y0, EventDigits));
                events.Add(Math.Round(piece.Y1, EventDigits));
            }
            // Pri reliéfe bez vybrania sa pridávajú aj vybrané kusy, ktoré sa
            // pásu dotýkajú ľavým alebo pravým okrajom.
            if (field.Relief > 0 && !field.Chain.Neg)
                foreach (var piece in index.MarkedPieces)
                    if (Math.Abs(piece.X1 - x0) <= 1e-07 || Math.Abs(piece.X0 - x1) <= 1e-07)
                    {
                        events.Add(Math.Round(piece.Y0, EventDigits));
                        events.Add(Math.Round(piece.Y1, EventDigits));
                    }
        }
        return [.. events];
    }

    /// <summary>
    /// Udalosti hĺbky pre stránku: roviny materiálu, roviny reťaze a roviny,
    /// v ktorých hrúbka reťaze dosiahne Gz alebo Pl. Každá sa pridá aj posunutá
    /// o výšku stránky a o ± chybu hĺbky.
    /// </summary>
    public static IReadOnlyList<double> PageEvents(BookmarkHeightField field, BookmarkPageReference page)
    {
        ArgumentNullException.ThrowIfNull(page);
        return PageEvents(field, page, page.Dx);
    }

    public static IReadOnlyList<double> PageEvents(BookmarkHeightField field, BookmarkPageReference page, double dx)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(page);
        TorviNia.Core.Templates.BookmarkChain ch = field.Chain;
        double h = page.Height;
        SortedSet<double> set = [];

        void Add(double y)
        {
            // Each plane is recorded twice, once as given and once shifted by the page height.
            // Each of those is also recorded at ±DepthError.
            foreach (double v in new[] { y, y + h })
            {
                set.Add(Math.Round(v, EventDigits));
                set.Add(Math.Round(v + page.DepthError, EventDigits));
                set.Add(Math.Round(v - page.DepthError, EventDigits));
            }
        }
        foreach (double y in MaterialEventsY(field, page, dx)) Add(y);
        Add(0);
        Add(ch.Y0);
        Add(ch.Yj);
        Add(ch.L);
        // Thickness planes are only searched for when the chain is not S01 and Th exceeds Ts.
        if (!ch.IsS01 && ch.Th > ch.Ts)
        {
            // Reliéf sa berie do úvahy len pri neprázdnom obsahu.
            double[] rTaply = field.Content.Count > 0 ? [0, field.Relief] : [0];
            // Every combination of Zb ± ZbError, relief offset and Gz ± GzError gives its own
            // plane. That is up to 3 × 2 × 3 thickness planes plus the Pl planes.
            foreach (double zb in new[] { page.Zb - page.ZbError, page.Zb, page.Zb + page.ZbError })
            foreach (double rTaple in rTaply)
            {
                foreach (double gz in new[] { page.Gz - page.GzError, page.Gz, page.Gz + page.GzError })
                {
                    // YAtThickness may return null, and then no plane is added for that
                    // combination.
                    if (BookmarkMechanics.YAtThickness(ch, gz - zb - rTaple) is { } y) Add(y);
                }
                if (BookmarkMechanics.YAtThickness(ch, -page.Pl - zb - rTaple) is { } yPl) Add(yPl);
            }
        }

        return [.. set];
    }

    /// <summary>
    /// V tej parametrizácii použije každá topologická udalosť percento `prienik / timeSpan`.
    /// </summary>
    public static IReadOnlyList<double> ProgressOfDepth(BookmarkPageReference page, double startGap, double dc)
    {
        ArgumentNullException.ThrowIfNull(page);
        double span = page.D + startGap;
        // A zero, negative or NaN span gives no progress points.
        if (!(span > 0)) return [];
        // Depth dc maps to a fraction: dc = D gives 1, and dc = D − span gives 0. For example,
        // with D=10, startGap=2 and dc=4, the fraction is 1 − 6/12 = 0.5.
        double fraction = 1.0 - (page.D - dc) / span;
        // Depths outside the travel, beyond a 1e-12 tolerance, produce no event.
        if (!(fraction >= -1e-12 && fraction <= 1 + 1e-12)) return [];
        // Insertion covers progress 0..0.4 and withdrawal mirrors it over 0.6..1. A fraction of
        // 0.5 therefore gives 0.2 and 0.8.
        return [0.4 * fraction, 1.0 - 0.4 * fraction];
    }

    /// <summary>
    /// Každá udalosť hĺbky stránky sa prevedie na percentá prieniku pri
    /// zasúvaní aj vysúvaní.
    /// </summary>
    public static IReadOnlyList<double> ProgressEvents(BookmarkHeightField field, BookmarkPageReference page, double startGap)
    {
        List<double> result = [];
        foreach (double y in PageEvents(field, page))
            result.AddRange(ProgressOfDepth(page, startGap, y));
        return result;
    }

    public static BookmarkInsertPose PoseOf(BookmarkPageReference page, double startGap, double s)
    {
        ArgumentNullException.ThrowIfNull(page);
        double span = page.D + startGap;
        // triem is span at s=0, stays 0 during the hold phase 0.4..0.6 and returns to span at s=1.
        // This inverts ProgressOfDepth, so that page.D − triem equals the event depth.
        double triem = s <= 0.4 ? span * (1.0 - s / 0.4)
            : s <= 0.6 ? 0.0
            : span * (s - 0.6) / 0.4;
        return new BookmarkInsertPose(triem, page.D - triem, page.E - page.D + triem, page.Dx, page.Zb);
    }

    public static BookmarkPhaseAt PhaseAt(BookmarkPageReference page, double startGap, double s)
    {
        // The 1e-12 bias assigns the exact boundaries 0.4 and 0.6 to the earlier phase.
        s = Math.Max(0, Math.Min(1, s));
        (BookmarkPhase kind, double from, double to) =
            s <= 0.4 + 1e-12 ? (BookmarkPhase.Approach, 0.0, 0.4)
            : s <= 0.6 + 1e-12 ? (BookmarkPhase.Hold, 0.4, 0.6)
            : (BookmarkPhase.Exit, 0.6, 1.0);
        double span = to - from;
        // The second value is the local progress 0..1 within the phase.
        return new BookmarkPhaseAt(kind, (s - from) / span, from, to, PoseOf(page, startGap, s));
    }

    /// <summary>
    /// Vybrané materiálové kusy, ktoré sa okna iba dotýkajú (neprekrývajú ho).
    /// Zo všetkých sa berú tie s najvyšším vrchom (hrúbka + reliéf); vráti sa
    /// ich vrch, dĺžka dotyku s okrajmi okna, plocha dotyku v rozsahu
    /// nástroja a hrúbka pod nimi. Bez takých kusov vráti null.
    /// </summary>
    public static BookmarkEdgeTouch EdgeTouch(BookmarkHeightField field, BookmarkWindow window,
        double gz, double zb, double upperThickness)
    {
        ArgumentNullException.ThrowIfNull(field);
        TorviNia.Core.Templates.BookmarkChain ch = field.Chain;
        double r = field.Relief;
        // There is no edge contact without content, with a Neg chain, or with zero, negative or
        // NaN relief.
        if (field.Content.Count == 0 || ch.Neg || !(r > 0)) return null;
        BookmarkWindow w = window;

        // The window corners are given as a rectangle ring for the distance test against the piece
        // rings.
        var lowerTouch = new[] { w.X0, w.X1, w.X1, w.X0 };
        var upperTouch = new[] { w.Y0, w.Y0, w.Y1, w.Y1 };
        static double Overlap(double a0, double a1, double lo, double hi)
            => Math.Max(0, Math.Min(Math.Max(a0, a1), hi) - Math.Max(Math.Min(a0, a1), lo));
        static bool On(double a, double b, double v) => Math.Abs(a - v) <= 1e-07 && Math.Abs(b - v) <= 1e-07;

        double best = double.NegativeInfinity, touching = 0, area = 0, toolThickness = 0;
        bool found = false;
        foreach (BookmarkMaterialPiece piece in BookmarkMaterialIndex.Of(field).MarkedPieces)
        {
            // This is a cheap bounding-box rejection with 1e-06 slack, so pieces that only touch
            // the window still pass.
            if (piece.X1 < w.X0 - 1e-06 || piece.X0 > w.X1 + 1e-06 || piece.Y1 < w.Y0 - 1e-06 || piece.Y0 > w.Y1 + 1e-06) continue;
            // Pieces that actually overlap the window are excluded; only contact along the edge
            // counts here.
            if (piece.AreaInRect(w) > 1e-06) continue;
            double dist = double.PositiveInfinity;
            // The loop stops as soon as a ring touches, since the distance cannot go lower than 0.
            for (int ring = 0; ring < piece.RingCount && dist > 0; ring++)
                dist = Math.Min(dist, BookmarkMaterialIndex.RingsMinDistance(lowerTouch, upperTouch, piece.RingX(ring), piece.RingY(ring)));
            if (dist > 1e-07) continue;

            // Dĺžka hrán kusu, ktoré ležia na okrajoch okna.
            double membersTouching = 0;
            for (int ring = 0; ring < piece.RingCount; ring++)
            {
                double[] rx = piece.RingX(ring), ry = piece.RingY(ring);
                for (int e = 0; e < rx.Length; e++)
                {
                    // The closing edge wraps around from the last vertex to the first.
                    int f = e + 1 == rx.Length ? 0 : e + 1;
                    // An edge is measured only when both of its ends lie on the same window side.
                    // Its length is clipped to the window span.
                    if (On(ry[e], ry[f], w.Y0) || On(ry[e], ry[f], w.Y1)) membersTouching += Overlap(rx[e], rx[f], w.X0, w.X1);
                    else if (On(rx[e], rx[f], w.X0) || On(rx[e], rx[f], w.X1)) membersTouching += Overlap(ry[e], ry[f], w.Y0, w.Y1);
                }
            }
            double py = Math.Max(w.Y0, Math.Min(w.Y1, (piece.Y0 + piece.Y1) / 2));
            // Thickness is taken on the shared boundary when the piece abuts the window top or
            // bottom. Otherwise it is taken at the piece midpoint, clamped into the window.
            double pt = field.ThicknessAt(Math.Abs(piece.Y0 - w.Y1) <= 1e-07 ? piece.Y0 : Math.Abs(piece.Y1 - w.Y0) <= 1e-07 ? piece.Y1 : py);
            double top = pt + r;
            // v is the overlap of the piece band [zb+pt, zb+top] with the tool band [gz,
            // gz+upperThickness]. For example, with zb=0, pt=1, top=3, gz=2 and upper=5, v = 3 − 2
            // = 1.
            double v = Math.Max(0, Math.Min(zb + top, gz + upperThickness) - Math.Max(zb + pt, gz));
            // A strictly higher top replaces the totals. Tops within 1e-12 of the best add their
            // length and area to it.
            if (!found || top > best + 1e-12) { found = true; best = top; touching = membersTouching; area = membersTouching * v; toolThickness = pt; }
            else if (Math.Abs(top - best) <= 1e-12) { touching += membersTouching; area += membersTouching * v; }
        }
        return found ? new BookmarkEdgeTouch(best, touching, area, toolThickness) : null;
    }

    /// <summary>
    /// Rozdelí [0, 1] podľa udalostí na body a intervaly. Interval nesie hodnotu
    /// v svojom strede; bod sa zapíše, keď sa jeho hodnota líši od oboch
    /// susedných intervalov. Susedné intervaly s rovnakou hodnotou sa zlúčia.
    /// </summary>
    public static List<(double S0, double S1, T Value, bool Point)> Partition<T>(
        IEnumerable<double> events, Func<double, T> at) where T : struct
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(at);
        // The ends 0 and 1 are always edges. Events more than 1e-12 outside [0, 1] are dropped,
        // and the rest are clamped.
        SortedSet<double> edges = [0, 1];
        foreach (double e in events)
            if (e >= -1e-12 && e <= 1 + 1e-12) edges.Add(Math.Min(1, Math.Max(0, e)));
        List<double> e_ = new(edges.Count);
        foreach (double e in edges)
            if (e_.Count == 0 || e - e_[^1] > NodeGap) e_.Add(e);

        var val = new T[e_.Count];
        var mid = new T[Math.Max(0, e_.Count - 1)];
        for (int i = 0; i < e_.Count; i++)
        {
            val[i] = at(e_[i]);
            // The value at the midpoint stands for the whole open interval.
            if (i + 1 < e_.Count) mid[i] = at((e_[i] + e_[i + 1]) / 2);
        }
        List<(double S0, double S1, T Value, bool Point)> result = [];
        for (int i = 0; i < e_.Count; i++)
        {
            bool left = i > 0;
            bool right = i < mid.Length;
            // A point is written only when it differs from every neighbouring interval. The ends 0
            // and 1 have just one neighbour.
            if ((!left || !Same(val[i], mid[i - 1])) && (!right || !Same(val[i], mid[i]))) Append(e_[i], e_[i], val[i], true);
            if (right) Append(e_[i], e_[i + 1], mid[i], false);
        }
        return result;

        void Append(double a, double b, T k, bool pt)
        {
            // An interval is merged into the previous one only if that is also an interval with
            // the same value and they join exactly.
            if (!pt && result.Count > 0 && !result[^1].Point && Same(result[^1].Value, k)
                && Math.Abs(result[^1].S1 - a) < 1e-12)
                result[^1] = (result[^1].S0, b, k, false);
            else result.Add((a, b, k, pt));
        }
    }

    /// <summary>
    /// Úseky priebehu s rovnakou triedou vzťahu; udalosti sa dopĺňajú o mriežku
    /// <see cref="Percent"/>.
    /// </summary>
    public static IReadOnlyList<BookmarkRun> RunsOf(IEnumerable<double> events,
        Func<double, TorviNia.Core.Templates.BookmarkRelationClass> at)
    {
        ArgumentNullException.ThrowIfNull(events);
        List<BookmarkRun> dáta = [];

        dáta.AddRange(Partition(events.Concat(Percent), at)
            .Select(r => new BookmarkRun(r.S0, r.S1, r.Value, r.Point)));
        return [.. dáta];
    }

    public static TorviNia.Core.Templates.BookmarkRelationClass WorstOf(IEnumerable<BookmarkRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // The loop starts from this class, so an empty sequence returns it.
        TorviNia.Core.Templates.BookmarkRelationClass worst = TorviNia.Core.Templates.BookmarkRelationClass.Sep;
        foreach (BookmarkRun run in runs)
            if (TorviNia.Core.Templates.BookmarkRelationClassifier.Rank(run.Class) > TorviNia.Core.Templates.BookmarkRelationClassifier.Rank(worst))
                worst = run.Class;
        return worst;
    }

    private static bool Same<T>(T a, T b) where T : struct => EqualityComparer<T>.Default.Equals(a, b);
}
