/*
 * Turns template parameters into flat pendant geometry. Body reads the body record, which feeds
 * BodyPrim and InsetPrim (outer and inset silhouettes centred at the origin) and Snow (a centre
 * circle and spokes). Builtin builds one of three illustrations as rings normalised to unit size,
 * and Transform places their points. LayoutText scales, spaces, centres and rotates glyph
 * outlines. It merges each cluster with Clipper2 and flags clusters whose contours overlap.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.HolidayPendantParameterResolver;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>Плоская геометрия подвески: силуэт корпуса, встроенные иллюстрации, снежинка и
/// раскладка текста.</summary>
public static class HolidayPendantShapes
{
    /// <summary>Размеры корпуса и тип конструкции из параметров.</summary>
    public static HolidayPendantBody Body(IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        // The shape decides which sizes are read: a circle copies L into W, so b.W is ignored, and
        // only "rrect" reads b.R, while other shapes get radius 0.
        string shape = BodyShape(v);
        double l = N(v, "b.L");
        double w = shape == "circle" ? l : N(v, "b.W");
        double r = shape == "rrect" ? N(v, "b.R") : 0;
        double t = N(v, "b.t");
        string structure = Structure(v);
        // Ring width is read only for the "open" structure and is 0 otherwise, so Snow's spokes
        // then run out to L/2.
        return new HolidayPendantBody(
            shape, l, w, r, t, structure,
            structure == "open" ? N(v, "o.w") : 0);
    }

    /// <summary>Наружный примитив базового силуэта.</summary>
    public static HolidayPendantPrim BodyPrim(HolidayPendantBody m) =>
        m.Shape switch
        {
            "circle" => HolidayPendantPrim.Circle(0, 0, m.L / 2),
            "capsule" => HolidayPendantPrim.Capsule(0, 0, (m.L - m.W) / 2, m.W / 2),
            _ => HolidayPendantPrim.RoundRect(0, 0, m.L / 2, m.W / 2, m.R)
        };

    /// <summary>Силуэт корпуса, сжатый внутрь на ширину <paramref name="w"/>.</summary>
    public static HolidayPendantPrim InsetPrim(HolidayPendantBody m, double w) =>
        m.Shape switch
        {
            "circle" => HolidayPendantPrim.Circle(0, 0, m.L / 2 - w),
            "capsule" => HolidayPendantPrim.Capsule(0, 0, (m.L - m.W) / 2, m.W / 2 - w),
            _ => HolidayPendantPrim.RoundRect(0, 0, m.L / 2 - w, m.W / 2 - w, Math.Max(0, m.R - w))
        };

    /// <summary>Контуры нормализуются единым преобразованием с общим масштабом: центр габарита
    /// переносится в начало координат, большая сторона габарита становится равной 1.</summary>
    private static List<(double X, double Y)[]> Normalize(List<(double X, double Y)[]> rings)
    {
        // All rings are flattened so that one bounding box and one scale serve every ring, which
        // keeps parts such as the cake tiers in their relative places.
        List<(double X, double Y)> points = [.. rings.SelectMany(r => r)];
        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        // Dividing by the larger side fits the shape into a unit square: a 2 by 1 box gives k =
        // 0.5, and the result spans [-0.5, 0.5] by [-0.25, 0.25].
        double k = 1 / Math.Max(maxX - minX, maxY - minY);
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        return rings.Select(r => r.Select(q => ((q.X - cx) * k, (q.Y - cy) * k)).ToArray()).ToList();
    }

    /// <summary>Кольцо скруглённого прямоугольника из RoundRect-примитива.</summary>
    private static (double X, double Y)[] RoundRectRing(double cx, double cy, double hw, double hh, double r) =>
        HolidayPendantDomain.PrimRings(HolidayPendantPrim.RoundRect(cx, cy, hw, hh, r), false)[0];

    /// <summary>
    /// Returns the source id, a localised name and normalised rings; any source other than "cake"
    /// or "heart" falls through to the star.
    /// </summary>
    public static (string Source, string Name, IReadOnlyList<(double X, double Y)[]> Rings) Builtin(string source)
    {
        switch (source)
        {
            case "cake":
            {
                // The flame is a 48-point ellipse with half-width 0.045 and half-height 0.07
                // around y = 0.44. Its upper half is narrowed by the factor 1 − 0.35·sin, down to
                // 0.65 of full width at the top, which gives a teardrop.
                const int n = 48;
                (double X, double Y)[] candle = new (double, double)[n];
                for (int i = 0; i < n; i++)
                {
                    double u = 2 * Math.PI * i / n, sy = Math.Sin(u);
                    candle[i] = (0.045 * Math.Cos(u) * (sy < 0 ? 1 : 1 - 0.35 * sy), 0.44 + 0.07 * sy);
                }
                // Three tiers of half-width 0.5, 0.38 and 0.27 are stacked upward, with a thin
                // candle stick and the flame on top. All five rings are normalised together.
                return ("cake", Phrase("obj.cake"),
                    Normalize([RoundRectRing(0, -0.30, 0.5, 0.16, 0.05), RoundRectRing(0, -0.05, 0.38, 0.1, 0.04),
                               RoundRectRing(0, 0.13, 0.27, 0.085, 0.035), RoundRectRing(0, 0.27, 0.035, 0.08, 0.012), candle]));
            }
            case "heart":
            {
                List<(double X, double Y)> a = [];
                // This is the parametric heart curve sampled at 180 points; before normalisation x
                // spans −16 to 16.
                for (int i = 0; i < 180; i++)
                {
                    double u = 2 * Math.PI * i / 180;
                    a.Add((16 * Math.Pow(Math.Sin(u), 3),
                        13 * Math.Cos(u) - 5 * Math.Cos(2 * u) - 2 * Math.Cos(3 * u) - Math.Cos(4 * u)));
                }
                (double X, double Y)[] heart = HolidayPendantDomain.Clean(a);
                // A negative signed area means the opposite winding, so the points are reversed to
                // give the heart the same orientation regardless of sampling direction.
                if (HolidayPendantDomain.Area(heart) < 0) Array.Reverse(heart);
                return ("heart", Phrase("obj.heart"), Normalize([heart]));
            }
            default:
            {
                (double X, double Y)[] star = new (double, double)[2 * 5];
                // Ten vertices alternate between outer radius 0.5 (even i) and inner radius 0.2
                // (odd i) in 36° steps. They start at 90°, so the first tip points along +Y.
                for (int i = 0; i < 2 * 5; i++)
                {
                    double u = Math.PI / 2 + Math.PI * i / 5, rr = i % 2 == 1 ? 0.2 : 0.5;
                    star[i] = (rr * Math.Cos(u), rr * Math.Sin(u));
                }
                return ("star", Phrase("obj.star"), Normalize([star]));
            }
        }
    }

    /// <summary>Координаты иллюстрации: масштаб, зеркало и поворот пользователя плюс сдвиг
    /// на (dx, dy).</summary>
    public static (double X, double Y) Transform((double X, double Y) q, double k, bool mirror,
        double rotationDegrees, double dx, double dy)
    {
        // Mirroring negates X before scaling and rotation. For example, q = (1, 0), k = 2,
        // mirrored and turned 90° gives px = −2, py = 0 and the point (dx, dy − 2).
        double a = rotationDegrees * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
        double px = (mirror ? -q.X : q.X) * k, py = q.Y * k;
        return (dx + px * ca - py * sa, dy + px * sa + py * ca);
    }

    /// <summary>Снежинка: центральный круг r_c и спицы шириной w по углам a0+360·i/N. Спица
    /// начинается с заходом внутрь круга и доходит до кольца корпуса с заданным перекрытием.</summary>
    public static IEnumerable<HolidayPendantContent> Snow(IReadOnlyDictionary<string, TemplateParameterValue> v,
        HolidayPendantBody m)
    {
        // The spoke count is rounded from the parameter; a count of zero or less yields only the
        // centre circle.
        int n = (int)Math.Round(N(v, "sn.n"));
        double rc = N(v, "sn.rc"), w = N(v, "sn.w");
        double a0 = N(v, "sn.a0");
        // Outer is the inner edge of the body ring measured along L/2; for a closed structure it
        // is L/2 itself.
        double outer = m.L / 2 - m.RingWidth;
        // Each spoke starts ov0 inside the centre circle and ends ov1 past the ring edge, so it
        // overlaps both. For example, rc = 5, ov0 = 1 gives r0 = 4, and L = 60, ring 3, ov1 = 1
        // gives r1 = 28.
        double r0 = rc - N(v, "sn.ov0"),
            r1 = outer + N(v, "sn.ov1");
        yield return new HolidayPendantContent("snow", "snow:center", Phrase("obj.center"),
            "solid", HolidayPendantPrim.Circle(0, 0, rc), false, 0);
        for (int i = 0; i < n; i++)
        {
            // Angles are not wrapped: with n = 6 and a0 = 90 the last spoke is labelled 390. Spoke
            // labels and ids count from 1.
            double a = a0 + 360.0 * i / n, u = a * Math.PI / 180;
            var d = (Math.Cos(u), Math.Sin(u));
            yield return new HolidayPendantContent("snow", "snow:spoke" + (i + 1),
                Phrase("obj.spoke", i + 1, R(a, 1)),
                "solid",
                HolidayPendantPrim.Rect((r0 * d.Item1, r0 * d.Item2), (r1 * d.Item1, r1 * d.Item2), w), true, w);
        }
    }

    /// <summary>Раскладка текста: масштаб по наибольшей высоте основного текста и references,
    /// кластеры с шагом spacing, центрирование в (cx, cy) и поворот. Для каждого кластера
    /// контуры объединяются по NonZero; кластеры, у которых площадь по NonZero и EvenOdd
    /// расходится, попадают в список перекрытых.</summary>
    public static HolidayPendantTextLayout? LayoutText(TemplateTextOutline main,
        IReadOnlyList<TemplateTextOutline> references, double height, double spacing,
        double cx, double cy, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(references);
        // Rings with fewer than three points are dropped; if nothing usable remains, there is no
        // layout and null is returned.
        List<CadVector2[]> mainRings = [.. main.Clusters.SelectMany(c => c.Contours).Where(r => r.Length >= 3)];
        if (mainRings.Count == 0) return null;
        double mMinX = mainRings.SelectMany(r => r).Min(p => p.X), mMaxX = mainRings.SelectMany(r => r).Max(p => p.X),
               mMinY = mainRings.SelectMany(r => r).Min(p => p.Y), mMaxY = mainRings.SelectMany(r => r).Max(p => p.Y);
        double extent = 0;
        // References contribute only their vertical extent, and the tallest one is kept.
        foreach (TemplateTextOutline o in references)
        {
            List<CadVector2> pts = [.. o.Clusters.SelectMany(c => c.Contours).SelectMany(x => x)];
            if (pts.Count > 0)
                extent = Math.Max(extent, pts.Max(p => p.Y) - pts.Min(p => p.Y));
        }
        // The taller of the main text and the references is scaled to height. With main 0.7, a
        // reference 1.0 and height 10, sc = 10 and the main text is drawn 7 tall.
        double sc = height / Math.Max(mMaxY - mMinY, extent);
        int n = main.Clusters.Length;
        // Cluster i is shifted by i·spacing on top of its outline position, so the block width is
        // the scaled width plus (n − 1) gaps.
        double mW = (mMaxX - mMinX) * sc, span = mW + (n - 1) * spacing;
        double mH = (mMaxY - mMinY) * sc;
        double rot = rotationDegrees * Math.PI / 180, ca = Math.Cos(rot), sa = Math.Sin(rot);
        // (ox, oy) is the centre of the scaled, spaced block, so Xf moves that centre to (cx, cy)
        // and rotates around it.
        double ox = mMinX * sc + span / 2, oy = mMinY * sc + mH / 2;
        (double X, double Y) Xf(double x, double y) => (cx + (x - ox) * ca - (y - oy) * sa,
            cy + (x - ox) * sa + (y - oy) * ca);
        List<HolidayPendantGlyph> glyphs = [];
        List<string> overlapped = [];
        // Runes pair with clusters by index; a cluster without a matching rune is labelled "?".
        List<string> runes = [.. main.Text.EnumerateRunes().Select(r => r.ToString())];
        for (int i = 0; i < n; i++)
        {
            List<(double X, double Y)[]> rings = [.. main.Clusters[i].Contours.Where(r => r.Length >= 3)
                .Select(r => r.Select(p => Xf(p.X * sc + i * spacing, p.Y * sc)).ToArray())];
            // A skipped cluster still uses up its index i, so the spacing of later clusters does
            // not shift.
            if (rings.Count == 0) continue;
            string text = i < runes.Count ? runes[i] : "?";
            Clipper2Lib.Paths64 paths = new(rings.Select(r => Planter.PlanterPlanar.Path(r)));
            Clipper2Lib.Paths64 nz = Clipper2Lib.Clipper.Union(paths, Clipper2Lib.FillRule.NonZero);
            Clipper2Lib.Paths64 eo = Clipper2Lib.Clipper.Union(paths, Clipper2Lib.FillRule.EvenOdd);
            double nzArea = Planter.PlanterPlanar.AreaMm(nz), eoArea = Planter.PlanterPlanar.AreaMm(eo);
            // EvenOdd drops regions covered twice while NonZero keeps them, so differing areas
            // reveal overlapping contours inside one cluster.
            if (Math.Abs(nzArea - eoArea) > 1e-6) overlapped.Add(text);
            // The glyph keeps the NonZero union, so overlaps are filled rather than punched out.
            glyphs.Add(new HolidayPendantGlyph(text, i, [.. nz.Select(p => Planter.PlanterPlanar.Ring(p))]));
        }
        // span2 is the bounding box of the final rotated glyphs, or all zeros when no glyph was
        // produced; span and mH remain the unrotated block size.
        List<(double X, double Y)> points = [.. glyphs.SelectMany(g => g.Rings).SelectMany(r => r)];
        (double MinX, double MaxX, double MinY, double MaxY) span2 = points.Count == 0
            ? (0, 0, 0, 0)
            : (points.Min(p => p.X), points.Max(p => p.X), points.Min(p => p.Y), points.Max(p => p.Y));
        return new HolidayPendantTextLayout(glyphs, span, mH, span2, sc, runes.Count, overlapped);
    }
}
