/*
 * Lays out one line of hand-stamp text from glyph outlines supplied by the caller, producing
 * per-glyph regions and their union. Layout rejects lines that are off, empty or still waiting for
 * glyphs, and otherwise computes LayoutCore through a geometry cache. LayoutCore first checks that
 * the glyphs match the text and that reference heights exist, reporting failures as a Missing
 * line. It then scales the outlines to the requested height, adds spacing, aligns, rotates and
 * places them. Empty builds every zero-sized result.
 */
using System.Linq;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampGlyphRegion(string Id, string Scalar, int Index, Clipper2Lib.Paths64 Region);
public sealed record HandStampTextLine(int Line, HandStampTextLineState State, Clipper2Lib.Paths64 Region, System.Collections.Generic.IReadOnlyList<HandStampGlyphRegion> Glyphs, double Width, double Height, double Scale, System.Collections.Generic.IReadOnlyList<HandStampMissingGlyph> Missing, System.Collections.Generic.IReadOnlyList<HandStampDiagnostic> Diagnostics)
{
    /// <summary>
    /// Recomputed from Region on every access.
    /// </summary>
    public double Area => CookieCutterPlanar.Area(Region);
}
public static class HandStampText
{
    /// <summary>
    /// Reason codes attached to missing glyphs.
    /// </summary>
    public const string MissingInFont = "missing";
    public const string FontUnavailable = "nofont";
    public const string NoReference = "noref";
    public const string InputMismatch = "mismatch";
    public const string CjkReference = "国";
    public const string LatinReference = "H";
    /// <summary>
    /// Counts Unicode scalar values, so a surrogate pair counts as one; null or empty gives 0.
    /// </summary>
    public static int ScalarCount(string text) => string.IsNullOrEmpty(text) ? 0 : text.EnumerateRunes().Count();
    public static bool IsCjk(string scalar)
    {
        System.ArgumentNullException.ThrowIfNull(scalar);
        // Only the first scalar is checked, and any scalar at or above U+2E80 is treated as CJK;
        // an empty string is not.
        return scalar.Length > 0 && System.Text.Rune.TryGetRuneAt(scalar, 0, out var rune) && rune.Value >= 0x2e80;
    }
    public static HandStampDiagnostic? LengthDiagnostic(HandStampTextLineInput spec)
    {
        System.ArgumentNullException.ThrowIfNull(spec);
        var count = ScalarCount(spec.Text);
        // Reports an error only for an enabled line over 32 scalars: 32 passes, while 33 yields
        // txtLong with Count 33.
        return !spec.On || count <= 32 ? null : new("txtLong", HandStampDiagnosticLevel.Error) { Field = spec.TextField, Line = spec.Line, Subject = spec.Text, Count = count };
    }
    public static HandStampTextLine Layout(HandStampTextLineInput spec, HandStampTextGlyphs? glyphs)
    {
        System.ArgumentNullException.ThrowIfNull(spec);
        if (!spec.On) return Empty(spec.Line, HandStampTextLineState.Off, System.Array.Empty<HandStampDiagnostic>());
        if (ScalarCount(spec.Text) == 0) return Empty(spec.Line, HandStampTextLineState.Empty, new[] { new HandStampDiagnostic("textEmpty", HandStampDiagnosticLevel.Info) { Field = spec.TextField, Line = spec.Line } });
        if (glyphs is null) return Empty(spec.Line, HandStampTextLineState.Pending, System.Array.Empty<HandStampDiagnostic>());
        // The key combines the spec key and the glyph-set key, so identical inputs reuse the
        // cached layout.
        return HandStampGeometryCache.Result($"text|{spec.Key}|{glyphs.Key}", () => LayoutCore(spec, glyphs));
    }
    private static HandStampTextLine LayoutCore(HandStampTextLineInput spec, HandStampTextGlyphs input)
    {
        var missing = new System.Collections.Generic.List<HandStampMissingGlyph>(input.Missing);
        string[] runes = [.. spec.Text.EnumerateRunes().Select(r => r.ToString())];
        var glyphs = input.Glyphs;
        if (missing.Count == 0)
        {
            // Finds the first index where the glyphs and the text differ, including a length
            // difference. For example, with text "AB" and glyphs ["A"], k=1 fails because it
            // reaches glyphs.Count, so "B" is reported as a mismatch. -1 means every position
            // matched.
            var first = System.Linq.Enumerable.Range(0, System.Math.Max(runes.Length, glyphs.Count)).FirstOrDefault(k => k >= runes.Length || k >= glyphs.Count || glyphs[k].Scalar != runes[k], -1);
            if (first >= 0) missing.Add(HandStampMissingGlyph.Of(first < runes.Length ? runes[first] : glyphs[first].Scalar, InputMismatch));
        }
        if (missing.Count == 0)
        {
            // Runs only when nothing is missing yet. A glyph fails if its script's reference
            // height is null, zero or negative, and only the first such glyph is reported. This
            // guarantees the .Value reads below succeed.
            var absent = glyphs.FirstOrDefault(g => (IsCjk(g.Scalar) ? input.CjkReferenceHeight : input.LatinReferenceHeight) is not > 0);
            if (absent is not null) missing.Add(HandStampMissingGlyph.Of(absent.Scalar, NoReference));
        }
        if (missing.Count > 0) return Empty(spec.Line, HandStampTextLineState.Missing, new[] { new HandStampDiagnostic("glyphMissing", HandStampDiagnosticLevel.Error) { Field = spec.TextField, Line = spec.Line, Subject = spec.Text, Glyphs = missing.AsReadOnly() } }, missing.AsReadOnly());
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        // Bounding box in unscaled units over every point, including contours later dropped for
        // having fewer than 3 points.
        foreach (var glyph in glyphs) foreach (var contour in glyph.Contours) foreach (var p in contour)
        {
            minX = System.Math.Min(minX, p.X); maxX = System.Math.Max(maxX, p.X); minY = System.Math.Min(minY, p.Y); maxY = System.Math.Max(maxY, p.Y);
        }
        // With no points maxX stays negative infinity, so this comparison is false.
        if (!(maxX >= minX)) return Empty(spec.Line, HandStampTextLineState.NoInk, System.Array.Empty<HandStampDiagnostic>());
        var rectHeight = maxY - minY;
        var referenceHeight = 0d;
        if (glyphs.Any(g => IsCjk(g.Scalar))) referenceHeight = System.Math.Max(referenceHeight, input.CjkReferenceHeight!.Value);
        if (glyphs.Any(g => !IsCjk(g.Scalar))) referenceHeight = System.Math.Max(referenceHeight, input.LatinReferenceHeight!.Value);
        // Dividing by the larger of the ink and reference heights keeps short ink from being
        // stretched. For example, Height 10, ink 500 and reference 700 give a scale of 10/700.
        var scale = spec.Height / System.Math.Max(rectHeight, referenceHeight);
        // A zero height or zero divisor gives a non-finite or non-positive scale.
        if (!double.IsFinite(scale) || scale <= 0) return Empty(spec.Line, HandStampTextLineState.NoInk, System.Array.Empty<HandStampDiagnostic>());
        var spacing = double.IsFinite(spec.Spacing) ? spec.Spacing : 0;
        var count = glyphs.Count;
        // With ink 1000 wide at scale 0.01 and 3 glyphs spaced 2, width = 10 + 4 = 14. Glyph
        // points keep their own x positions; only z*spacing is added per glyph.
        var width = (maxX - minX) * scale + (count - 1) * spacing;
        var height = rectHeight * scale;
        var x = Finite(spec.X);
        var y = Finite(spec.Y);
        var angle = Finite(spec.Rotation) * System.Math.PI / 180;
        var cos = System.Math.Cos(angle); var sin = System.Math.Sin(angle);
        // "l" maps to 1 and "r" to -1; anything else centres the line. dx shifts the centre along
        // the rotated baseline, so left alignment puts it half a width past (x, y).
        var align = spec.Align == "l" ? 1 : spec.Align == "r" ? -1 : 0;
        var dx = align * width / 2;
        var cx = x + dx * cos;
        var cy = y + dx * sin;
        // The scaled box centre, with spacing included, is subtracted so that it lands on (cx, cy)
        // after rotation.
        var meanX = minX * scale + width / 2;
        var meanY = minY * scale + height / 2;
        var regions = new System.Collections.Generic.List<HandStampGlyphRegion>();
        for (var z = 0; z < count; z++)
        {
            var glyph = glyphs[z];
            var shift = z * spacing;
            var contours = glyph.Contours.Where(c => c is not null && c.Count >= 3).Select(c => c.Select(p =>
            {
                var localX = p.X * scale + shift - meanX;
                var localY = p.Y * scale - meanY;
                return new TorviNia.Core.Templates.CookieCutterPoint(cx + localX * cos - localY * sin, cy + localX * sin + localY * cos);
            }).ToArray()).ToArray();
            // Glyphs without usable contours are skipped, but z still advances, so later spacing
            // and indexes are unchanged.
            if (contours.Length == 0) continue;
            var region = CookieCutterPlanar.Region(contours, Clipper2Lib.FillRule.NonZero);
            // Invariant culture keeps the digits in the id independent of locale.
            if (region.Count > 0) regions.Add(new HandStampGlyphRegion($"t{spec.Line.ToString(System.Globalization.CultureInfo.InvariantCulture)}/0/{z.ToString(System.Globalization.CultureInfo.InvariantCulture)}", glyph.Scalar, z, region));
        }
        var region2 = regions.Count == 0 ? [] : CookieCutterPlanar.Union(regions.Select(r => r.Region));
        // The line is NoInk when no glyph produced a region.
        return new(spec.Line, regions.Count == 0 ? HandStampTextLineState.NoInk : HandStampTextLineState.Ok, region2, regions.AsReadOnly(), width, height, scale, System.Array.Empty<HandStampMissingGlyph>(), System.Array.Empty<HandStampDiagnostic>());
    }
    /// <summary>
    /// Gives zero width, height and scale and no glyphs.
    /// </summary>
    private static HandStampTextLine Empty(int line, HandStampTextLineState state, System.Collections.Generic.IReadOnlyList<HandStampDiagnostic> diagnostics, System.Collections.Generic.IReadOnlyList<HandStampMissingGlyph>? missing = null) => new(line, state, new Clipper2Lib.Paths64(), System.Array.Empty<HandStampGlyphRegion>(), 0, 0, 0, missing ?? System.Array.Empty<HandStampMissingGlyph>(), diagnostics);
    /// <summary>
    /// Maps NaN and infinities to 0.
    /// </summary>
    private static double Finite(double v) => double.IsFinite(v) ? v : 0;
}
