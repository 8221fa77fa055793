/*
 * Lays out one name line for a napkin ring by passing the text to the hand-stamp layout with
 * stencil-separated glyphs, anchored at a zone centre shifted by the name's Dx and Dy. Layout is
 * the entry point: in automatic mode it calls Fit, which searches heights through Shape and Fits
 * and caches the result; in manual mode it uses the stored height. ZoneCenter picks the anchor
 * from VerticalCut's spans and falls back to the plaque pole.
 */
using System.Globalization;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Stencil;

namespace TorviNia.Geometry.Templates.NapkinRing;

// The napkin-ring name layout. The text is centred in the zone and, in automatic mode,
// grown by bisection to the largest height at which it still lies inside the zone.
public static class NapkinRingText
{
    public const int FitIterations = 11;
    public const double FitCeiling = 40;
    public const double CenterSegmentMin = 0.5;

    // A printed glyph carries its position, so two identical characters can be told apart.
    public static string GlyphKey(int index, string character) =>
        "t" + 1.ToString(CultureInfo.InvariantCulture) + ":"
        + index.ToString(CultureInfo.InvariantCulture) + ":" + character;

    public static int ScalarCount(string text) => HandStampText.ScalarCount(text);

    public static HandStampDiagnostic? LengthDiagnostic(NapkinRingNameSpec name, bool plain)
    {
        ArgumentNullException.ThrowIfNull(name);
        // In plain mode no length diagnostic is reported; otherwise the text and its enabled flag
        // are checked through a placeholder line of height 1 at the origin.
        return plain
            ? null
            : HandStampText.LengthDiagnostic(
                new HandStampTextLineInput(1, name.Enabled, name.Text, 1, 0, 0, 0, 0, "c"));
    }

    public static HandStampTextLineInput Input(NapkinRingNameSpec name, double height, double x,
        double y)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The line is always marked enabled here, and a missing or non-finite spacing becomes 0.
        return new(1, true, name.Text, height, x, y, 0,
            name.Spacing is { } s && double.IsFinite(s) ? s : 0, "c");
    }

    // The name is always laid out with separated glyphs.
    public static HandStampTextLine Shape(NapkinRingNameSpec name, HandStampTextGlyphs? glyphs,
        double height, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(name);
        return HandStampText.Layout(Input(name, height, x, y), glyphs is null ? null : StencilText.Separated(glyphs));
    }

    // The middle of the widest vertical span through the centre of the zone's bounds.
    public static (double X, double Y) ZoneCenter(Paths64 zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        if (CookieCutterPlanar.Bounds(zone) is not { } bounds)
        {
            return (0, 0);
        }

        var cx = (bounds.X0 + bounds.X1) / 2;
        // The tallest span on the vertical through the bounds' horizontal middle wins; with no
        // spans FirstOrDefault yields (0, 0), whose zero width sends the code to the pole
        // fallback.
        var split = VerticalCut(zone, cx).OrderByDescending(v => v.High - v.Low).FirstOrDefault();
        if (split.High - split.Low > CenterSegmentMin)
        {
            return (cx, (split.Low + split.High) / 2);
        }

        // Without a wide enough span through the middle, the zone's pole is used instead.
        return NapkinRingPlaque.Pole(zone, 0.05) is { } pole
            ? (pole.X, pole.Y)
            : (0, 0);
    }

    // The spans of material along the vertical line at x.
    public static IReadOnlyList<(double Low, double High)> VerticalCut(Paths64 region, double x)
    {
        ArgumentNullException.ThrowIfNull(region);
        var ys = new List<double>();
        foreach (var path in region)
        {
            var n = path.Count;
            for (var i = 0; i < n; i++)
            {
                var ax = CookieCutterPlanar.U(path[i].X);
                var ay = CookieCutterPlanar.U(path[i].Y);
                var bx = CookieCutterPlanar.U(path[(i + 1) % n].X);
                var by = CookieCutterPlanar.U(path[(i + 1) % n].Y);
                // An edge counts only when its ends lie on opposite sides of x, so a vertex
                // exactly on the line is counted once and bx never equals ax in the division
                // below.
                if (ax <= x != bx <= x)
                {
                    ys.Add(ay
                        + ((x - ax) * (by - ay) / (bx - ax)));
                }
            }
        }
        ys.Sort();
        var spans = new List<(double, double)>();
        // Sorted crossings are paired even-odd into inside spans: a 0..10 square cut at x = 5
        // gives crossings 0 and 10 and the span (0, 10). Slivers thinner than 1e-9 are dropped,
        // and an unpaired last crossing is ignored.
        for (var i = 0; i + 1 < ys.Count; i += 2)
        {
            if (ys[i + 1] - ys[i] > 1e-9)
            {
                spans.Add((ys[i], ys[i + 1]));
            }
        }

        return spans;
    }

    public static bool Fits(Paths64 region, Paths64 zone)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(zone);
        // An empty region never fits; otherwise the part of the region outside the zone may have
        // an area of at most 1e-6.
        return region.Count > 0 && CookieCutterPlanar.Area(CookieCutterPlanar.Difference(region, zone)) <= 1e-6;
    }

    public static NapkinRingNameFit Fit(NapkinRingNameSpec name, HandStampTextGlyphs glyphs, Paths64 zone,
        double minHeight, bool store = true)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(glyphs);
        ArgumentNullException.ThrowIfNull(zone);
        var (zx, zy) = ZoneCenter(zone);
        var cx = zx + Finite(name.Dx);
        var cy = zy + Finite(name.Dy);

        // A name that does not fit at the minimum height is not a fit.
        NapkinRingNameFit Search()
        {
            if (!FitsAt(minHeight))
            {
                return new NapkinRingNameFit(minHeight, false, cx, cy);
            }

            var bounds = CookieCutterPlanar.Bounds(zone).Value;
            var low = minHeight;
            // The upper bound is the zone's height capped at FitCeiling, but never below
            // minHeight.
            var high = Math.Max(minHeight, Math.Min(bounds.Y1 - bounds.Y0, FitCeiling));
            if (FitsAt(high))
            {
                return new NapkinRingNameFit(Math.Floor(high * 100) / 100, true, cx, cy);
            }

            // Each step keeps low at a height that fits and high at one that does not; with
            // minHeight 5 and a 30-high zone, the 25-wide bracket shrinks to about 0.012 after 11
            // halvings.
            for (var i = 0; i < FitIterations; i++)
            {
                var middle = (low + high) / 2;
                if (FitsAt(middle))
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }
            }

            // Rounding down to hundredths keeps the reported height at or below a height that was
            // tested to fit.
            return new NapkinRingNameFit(Math.Floor(low * 100) / 100, true, cx, cy);
        }

        bool FitsAt(double h)
        {
            var line = Shape(name, glyphs, h, cx, cy);
            return line.State == HandStampTextLineState.Ok && NapkinRingText.Fits(line.Region, zone);
        }

        // The key is built from the input at minHeight together with the centre, the zone geometry
        // and the glyph key, so a stored fit is reused only when all of these repeat; store is
        // passed through to the cache.
        return NapkinRingGeometryCache.Result(
            "fit|" + Input(name, minHeight, cx, cy).Key + "|" + NapkinRingGeometryCache.GeoKey(zone)
                + "|" + glyphs.Key,
            Search, store);
    }

    public static NapkinRingNameLayout Layout(NapkinRingNameSpec name, HandStampTextGlyphs? glyphs,
        Paths64 zone, bool store = true)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(zone);
        if (!name.On)
        {
            return NapkinRingNameLayout.None;
        }

        // Any height mode other than "manual", null included, counts as automatic.
        var auto = name.HeightMode != "manual";
        if (glyphs is null)
        {
            // Without glyphs nothing is shaped, and the layout is reported as pending.
            return NapkinRingNameLayout.None with { State = HandStampTextLineState.Pending, Auto = auto };
        }

        double height;
        double x;
        double y;
        NapkinRingNameFit? fit = null;
        if (auto)
        {
            // When the zone falls apart into several pieces, the name is fitted into the first one.
            var pieces = CookieCutterPlanar.Pieces(zone);
            var fitZone = pieces.Count > 1 ? pieces[0].Region : zone;
            fit = Fit(name, glyphs, fitZone, name.MinHeight ?? double.NaN, store);
            height = fit.Height;
            (x, y) = (fit.X, fit.Y);
        }
        else
        {
            // Manual mode skips both fitting and the split into zone pieces, and centres on the
            // whole zone.
            height = name.ManualHeight ?? double.NaN;
            var (zx, zy) = ZoneCenter(zone);
            (x, y) = (zx + Finite(name.Dx), zy + Finite(name.Dy));
        }

        var line = Shape(name, glyphs, height, x, y);
        var list = new List<NapkinRingGlyph>(line.Glyphs.Count);
        foreach (var glyph in line.Glyphs)
        {
            list.Add(new NapkinRingGlyph(GlyphKey(glyph.Index, glyph.Scalar), glyph.Index, glyph.Scalar, glyph.Region));
        }

        return new NapkinRingNameLayout(
            line.State, auto, height, fit, (x, y),
            line.State == HandStampTextLineState.Ok ? line.Region : new Paths64(),
            list.AsReadOnly(), line.Width, line.Height, line.Missing);
    }

    private static double Finite(double? v) => v is { } x && double.IsFinite(x) ? x : 0;
}
