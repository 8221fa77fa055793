using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.NapkinRing;
using TorviNia.Geometry.Templates.Stencil;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>The name layout state.</summary>
public sealed record BookmarkNameLayout(
    HandStampTextLineState State,
    bool Auto,
    double? Height,
    BookmarkNameFit? Fit,
    (double X, double Y)? Center,
    Paths64 Region,
    IReadOnlyList<BookmarkGlyph> Glyphs,
    double InkWidth,
    double InkHeight,
    IReadOnlyList<HandStampMissingGlyph> Missing)
{
    public double Rotation { get; init; }

    public static BookmarkNameLayout None { get; } = new(HandStampTextLineState.Off, true, null, null, null,
        [], Array.Empty<BookmarkGlyph>(), 0, 0, Array.Empty<HandStampMissingGlyph>());
    public static BookmarkNameLayout Empty { get; } = None with { State = HandStampTextLineState.Empty };

    /// <summary>True when every missing scalar is missing because no font was available.</summary>
    public bool FontUnavailable =>
        Missing.Count > 0 && Missing.All(m => m.Kind == "nofont");
    public bool HasInk => State == HandStampTextLineState.Ok && Region.Count > 0;
}

/// <summary>
/// The bookmark's name: a hand-stamp text line whose height is either solved to fit its zone or set by hand,
/// placed about the zone's centre plus the user's offset.
/// </summary>
public static class BookmarkText
{
    public const int FitIterations = 11;
    public const double FitCeiling = 40.0;
    public const double CenterSegmentMin = 0.5;

    /// <summary>The key a bookmark letter is addressed by: the line, the scalar index and the scalar.</summary>
    public static string GlyphKey(int index, string character)
    {
        // The line number is always 1, because a bookmark has a single name line.
        return "t" + 1.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
            index.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + character;
    }

    public static int ScalarCount(string text)
    {
        return HandStampText.ScalarCount(text);
    }

    /// <summary>The length rule on its own, without needing a font.</summary>
    public static HandStampDiagnostic LengthDiagnostic(BookmarkNameSpec name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Only the text and the enabled flag matter for the length rule, so the size and position
        // are placeholders.
        return HandStampText.LengthDiagnostic(new HandStampTextLineInput(1, name.Enabled,
            name.Text, 1.0, 0.0, 0.0, 0.0, 0.0, "c"));
    }

    /// <summary>The text line input the shared layout consumes.</summary>
    public static HandStampTextLineInput Input(BookmarkNameSpec name, double height, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(name);
        return new HandStampTextLineInput(1, true,
            name.Text, height, x, y, name.Rotation, Finite(name.Spacing), "c");
    }

    /// <summary>The name's shaped line at the given height and position.</summary>
    public static HandStampTextLine Shape(BookmarkNameSpec name, HandStampTextGlyphs? glyphs,
        double height, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(name);
        return HandStampText.Layout(Input(name, height, x, y), glyphs is null ? null : Cleaned(glyphs));
    }

    /// <summary>The supplied glyphs with their letters separated, cached under the glyph set's key.</summary>
    public static HandStampTextGlyphs Cleaned(HandStampTextGlyphs glyphs)
    {
        ArgumentNullException.ThrowIfNull(glyphs);
        // Glyphs are frozen before separation so that the cached result never aliases lists the
        // caller can still change.
        return BookmarkGeometryCache.Result("glyphs|" + glyphs.Key, () => StencilText.Separated(Frozen(glyphs)), store: true);
    }

    /// <summary>A read-only copy of the glyphs, their contours and their missing scalars.</summary>
    private static HandStampTextGlyphs Frozen(HandStampTextGlyphs glyphs)
    {
        HandStampGlyph[] source = new HandStampGlyph[glyphs.Glyphs.Count];
        for (int i = 0; i < source.Length; i++)
        {
            HandStampGlyph glyph = glyphs.Glyphs[i];
            var contours = new IReadOnlyList<CookieCutterPoint>[glyph.Contours.Count];
            for (int c = 0; c < contours.Length; c++)
                contours[c] = Array.AsReadOnly(glyph.Contours[c].ToArray());
            source[i] = new HandStampGlyph(glyph.Scalar, Array.AsReadOnly(contours), glyph.Advance);
        }
        return new HandStampTextGlyphs(Array.AsReadOnly(source),
            Array.AsReadOnly(glyphs.Missing.ToArray()), glyphs.CjkReferenceHeight, glyphs.LatinReferenceHeight,
            glyphs.FontKey);
    }

    /// <summary>The zone's centre: the midpoint of its horizontal span, and vertically the midpoint of the longest
    /// cut through the zone at that column. When that cut is too short, the plaque pole of the zone.</summary>
    public static (double X, double Y) ZoneCenter(Paths64 zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        CookieCutterBounds? bounds = CookieCutterPlanar.Bounds(zone);
        if (bounds is null)
            return (0, 0);
        double x = (bounds.Value.X0 + bounds.Value.X1) / 2.0;
        (double Start, double End) column = BookmarkPlanar.LineCut(zone, true, x)
            .OrderByDescending(v => v.Item2 - v.Item1).FirstOrDefault();
        // Segments at or below this length are treated as a grazing cut, and the centre falls back
        // to the pole.
        if (column.End - column.Start > CenterSegmentMin)
            return (x, (column.Start + column.End) / 2.0);
        NapkinRingPole? p = NapkinRingPlaque.Pole(zone, 0.05);
        // An empty or degenerate zone gives the origin instead of throwing.
        return p is { } pole ? (pole.X, pole.Y) : ((double X, double Y))(0, 0);
    }

    /// <summary>True when the region is not empty and lies inside the zone, within a small area tolerance.</summary>
    public static bool Fits(Paths64 region, Paths64 zone)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(zone);
        // A tolerance of 1e-6 in area absorbs rounding slivers from the clipping. An empty region
        // never counts as fitting.
        return region.Count > 0 && CookieCutterPlanar.Area(
            CookieCutterPlanar.Difference(region, zone)) <= 1e-6;
    }

    /// <summary>Solves the largest height at which the whole shaped line, placed at the zone centre plus the
    /// user's offset, lies inside the zone, bisected from the minimum height up to the ceiling. When even the
    /// minimum does not fit, the result carries the minimum and is marked unsolved. The solved height is rounded
    /// down to the hundredth.</summary>
    public static BookmarkNameFit Fit(BookmarkNameSpec name, HandStampTextGlyphs glyphs, Paths64 zone,
        double minHeight, double capHeight, bool store = true)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(glyphs);
        ArgumentNullException.ThrowIfNull(zone);
        var zoneCenter = ZoneCenter(zone);
        double cx = zoneCenter.X + Finite(name.Dx);
        double cy = zoneCenter.Y + Finite(name.Dy);
        // The cache key is built from the input at the minimum height together with the cap, the
        // zone geometry and the glyph set, so a change to any of them forces a new solve.
        return BookmarkGeometryCache.Result("fit|" + Input(name, minHeight, cx, cy).Key + "|" +
            BookmarkGeometryCache.Num(capHeight) + "|" + BookmarkGeometryCache.GeoKey(zone) + "|" +
            glyphs.Key, () =>
        {
            bool ok(double h)
            {
                HandStampTextLine p = Shape(name, glyphs, h, cx, cy);
                return p.State == HandStampTextLineState.Ok && Fits(p.Region, zone);
            }

            // An unsolved fit still carries the minimum and the centre so the layout can shape and
            // report the line. A NaN minimum fails here, because it cannot yield an Ok line.
            if (!ok(minHeight))
                return new BookmarkNameFit(minHeight, false, cx, cy);

            // The bounds cannot be null here, because a fitting region at the minimum height
            // requires a non-empty zone.
            CookieCutterBounds b = CookieCutterPlanar.Bounds(zone)!.Value;
            double ceiling = double.IsFinite(capHeight) ? capHeight : FitCeiling;
            double lo = minHeight;
            // The upper bound is the zone's larger side, capped by the user's maximum (or the
            // ceiling when none is set) and by the ceiling itself, and never below the minimum. A
            // 12 by 30 zone with no maximum gives 30; a 60 by 80 zone gives 40.
            double hi = Math.Max(minHeight, Math.Min(Math.Min(
                Math.Max(b.Y1 - b.Y0, b.X1 - b.X0), ceiling), FitCeiling));
            // When the upper bound already fits, bisection is skipped; the bound is taken as the
            // answer, rounded down to the hundredth.
            if (ok(hi))
                return new BookmarkNameFit(Math.Floor(hi * 100.0) / 100.0, true, cx, cy);
            // Each step halves the bracket, so eleven steps narrow a bracket of 39 down to about
            // 0.02. lo always holds a height that fits and hi one that does not.
            for (int i = 0; i < FitIterations; i++)
            {
                double mid = (lo + hi) / 2.0;
                if (ok(mid))
                    lo = mid;
                else
                    hi = mid;
            }
            // Rounding lo down keeps the reported height at or below a height that was shown to
            // fit.
            return new BookmarkNameFit(Math.Floor(lo * 100.0) / 100.0, true, cx, cy);
        }, store);
    }

    /// <summary>The whole layout. A name that is off yields the empty or the no-name layout, and a name without
    /// glyphs yields a pending layout with no region.</summary>
    public static BookmarkNameLayout Layout(BookmarkNameSpec name, HandStampTextGlyphs? glyphs,
        Paths64 zone, bool store = true)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(zone);
        if (!name.On)
            return name.Enabled ? BookmarkNameLayout.Empty : BookmarkNameLayout.None;

        bool auto = !string.Equals(name.HeightMode, "manual", StringComparison.Ordinal);
        if (glyphs is null)
            return BookmarkNameLayout.None with { State = HandStampTextLineState.Pending, Auto = auto,
                Rotation = name.Rotation };

        double height;
        double x;
        double y;
        BookmarkNameFit? fit = null;
        if (auto)
        {
            // Only the fit uses the first piece. The zone centre and the final placement in the
            // manual branch use the whole zone.
            var pieces = CookieCutterPlanar.Pieces(zone);
            // When the zone splits into several pieces, only the first piece is fitted against, so
            // the name never has to straddle a gap.
            Paths64 fitZone = pieces.Count > 1 ? pieces[0].Region : zone;
            fit = Fit(name, glyphs, fitZone, name.MinHeight ?? double.NaN, name.MaxHeight ?? double.NaN, store);
            height = fit.Height;
            x = fit.X;
            y = fit.Y;
        }
        else
        {
            height = name.ManualHeight ?? double.NaN;
            // A manual height is placed about the zone centre without any fit check, and a missing
            // height is passed on as NaN for the shared layout to judge.
            var center = ZoneCenter(zone);
            x = center.X + Finite(name.Dx);
            y = center.Y + Finite(name.Dy);
        }

        HandStampTextLine placed = Shape(name, glyphs, height, x, y);
        var outline = new List<BookmarkGlyph>(placed.Glyphs.Count);
        foreach (HandStampGlyphRegion g in placed.Glyphs)
            outline.Add(new BookmarkGlyph(GlyphKey(g.Index, g.Scalar), g.Index, g.Scalar, g.Region));
        return new BookmarkNameLayout(placed.State, auto, height, fit, (x, y),
            placed.State == HandStampTextLineState.Ok ? placed.Region : [], outline.AsReadOnly(),
            placed.Width, placed.Height, placed.Missing) { Rotation = name.Rotation };
    }

    private static double Finite(double? v)
    {
        // Null, NaN and infinities all fall back to 0, so a bad offset or spacing never moves the
        // line off the centre.
        return v is double d && double.IsFinite(d) ? d : 0;
    }
}
