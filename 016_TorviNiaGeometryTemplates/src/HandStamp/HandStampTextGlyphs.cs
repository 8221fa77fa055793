/*
 * Holds per-character hand-stamp glyph outlines with missing-glyph records, optional reference ink
 * heights and a font key, and hashes all of them into a SHA-256 content key. FromLocal places
 * caller-supplied local rings side by side along X by summing advances. FromOutline maps a shaped
 * main-font outline to one glyph per rune by cluster index, and uses InkHeight to measure the
 * reference outlines. Key is recomputed by BuildKey on every read.
 */
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp
{
public sealed record HandStampTextGlyphs(
    IReadOnlyList<HandStampGlyph> Glyphs,
    IReadOnlyList<HandStampMissingGlyph> Missing,
    double? CjkReferenceHeight,
    double? LatinReferenceHeight,
    string FontKey)
{
    /// <summary>Stable content key; no collection references or object hash codes.</summary>
    public string Key => BuildKey();

    /// <summary>Each glyph's local-space rings, shifted along X by the sum of
    /// the advances of the glyphs before it.</summary>
    public static HandStampTextGlyphs FromLocal(
        IEnumerable<(string Scalar, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Contours, double Advance)> glyphs,
        IReadOnlyList<HandStampMissingGlyph>? missing,
        double? cjkReferenceHeight,
        double? latinReferenceHeight,
        string fontKey)
    {
        ArgumentNullException.ThrowIfNull(glyphs);
        var result = new List<HandStampGlyph>();
        var penX = 0.0;
        foreach (var (scalar, contours, advance) in glyphs)
        {
            // The first glyph gets offset 0; with advances 10 and 12, the second glyph shifts by
            // 10 and the third by 22.
            var dx = penX;
            result.Add(new HandStampGlyph(
                scalar,
                Array.AsReadOnly(contours.Select(c => (IReadOnlyList<CookieCutterPoint>)Array.AsReadOnly(
                    c.Select(p => new CookieCutterPoint(p.X + dx, p.Y)).ToArray())).ToArray()),
                advance));
            penX += advance;
        }
        // A null missing list becomes an empty one, so Missing is never null for BuildKey.
        return new HandStampTextGlyphs(result.AsReadOnly(), missing ?? [], cjkReferenceHeight, latinReferenceHeight, fontKey);
    }

    /// <summary>Main-font outlines fused by source cluster, one glyph per input
    /// scalar with a NaN advance. An unavailable or empty CJK/Latin reference
    /// yields a null reference height.</summary>
    public static HandStampTextGlyphs FromOutline(
        TemplateTextOutline main,
        TemplateTextOutline? cjkReference,
        TemplateTextOutline? latinReference,
        IReadOnlyList<HandStampMissingGlyph>? missing = null)
    {
        ArgumentNullException.ThrowIfNull(main);
        // Entries sharing a cluster value have their contours concatenated, so one rune's several
        // outline pieces become one glyph.
        var byCluster = main.Clusters
            .GroupBy(c => c.Cluster)
            .ToDictionary(
                g => g.Key,
                g => g.SelectMany(c => c.Contours).ToArray());
        var glyphs = new List<HandStampGlyph>();
        // Cluster values are matched against each rune's position in main.Text (0, 1, 2…). A rune
        // with no matching entry gets an empty contour list but still gets a glyph.
        uint cluster = 0;
        foreach (var scalar in main.Text.EnumerateRunes())
        {
            var contours = byCluster.TryGetValue(cluster, out var c)
                ? c
                : Array.Empty<CadVector2[]>();
            glyphs.Add(new HandStampGlyph(
                scalar.ToString(),
                Array.AsReadOnly(contours
                    .Select(c => (IReadOnlyList<CookieCutterPoint>)Array.AsReadOnly(
                        c.Select(p => new CookieCutterPoint(p.X, p.Y)).ToArray()))
                    .ToArray()),
                double.NaN));
            cluster++;
        }
        return new HandStampTextGlyphs(
            glyphs.AsReadOnly(),
            missing ?? [],
            InkHeight(cjkReference),
            InkHeight(latinReference),
            main.Font.Key);
    }

    private static double? InkHeight(TemplateTextOutline? outline)
    {
        if (outline is null) return null;
        // Only contours with at least three points count, so point-like or line-like contours do
        // not affect the height.
        var points = outline.Clusters
            .SelectMany(c => c.Contours)
            .Where(c => c.Length >= 3)
            .SelectMany(c => c)
            .ToArray();
        // Height is the Y span over all counted points; points with Y from -2 to 8 give 10. No
        // counted points gives null.
        return points.Length == 0 ? null : points.Max(p => p.Y) - points.Min(p => p.Y);
    }

    private string BuildKey()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The header joins the font key, each reference height (or "-" when null) and the missing
        // entries as Kind:CodePoint, separated by "|".
        hash.AppendData(Encoding.UTF8.GetBytes(
            $"{FontKey}|{(CjkReferenceHeight is { } c ? HandStampGeometryCache.Num(c) : "-")}|" +
            $"{(LatinReferenceHeight is { } l ? HandStampGeometryCache.Num(l) : "-")}|" +
            string.Join(",", Missing.Select(m => m.Kind + ":" + m.CodePoint.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
        foreach (var glyph in Glyphs)
        {
            // The U+001E and U+001F control characters mark where each glyph starts and where its
            // scalar ends and its ring data begins.
            hash.AppendData(Encoding.UTF8.GetBytes("\u001E" + glyph.Scalar + "\u001F"));
            hash.AppendData(Encoding.UTF8.GetBytes(HandStampGeometryCache.RingsKey(glyph.Contours)));
        }
        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
}
