/*
 * Locates and names the enclosed islands of a stencil: closed holes inside glyph strokes and
 * inside art item shapes. Identify finds the smallest glyph contour or item hole that contains a
 * point and builds a stable key from it. Points inside no hole get a key hashed from the rounded
 * position instead. NameOf turns an identity into a display name by ranking it among the other
 * identities that share the same part. PointInRing is the containment test used throughout, and
 * RootOf picks the piece that forms the outer body.
 */
using System.Security.Cryptography;
using System.Text;

using Clipper2Lib;

using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Enclosed stencil islands: holes inside glyph strokes and art shapes.
/// </summary>
public static class StencilIslands
{
    /// <summary>
    /// Even-odd ray cast: counts edges crossed by a ray from q toward +X. The straddle test skips
    /// horizontal edges, so the division never sees b.Y == a.Y. An empty ring returns false, and
    /// points exactly on an edge may fall either way.
    /// </summary>
    public static bool PointInRing(CookieCutterPoint q, IReadOnlyList<CookieCutterPoint> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            CookieCutterPoint a = ring[i];
            CookieCutterPoint b = ring[j];
            if ((a.Y > q.Y) != (b.Y > q.Y)
                && q.X < (b.X - a.X) * (q.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>The root piece: largest overlap with the outer wall first, else the piece with the largest outer ring.</summary>
    public static int RootOf(IReadOnlyList<CookieCutterPiece> pieces, Paths64 outer)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        ArgumentNullException.ThrowIfNull(outer);
        if (pieces.Count == 0)
        {
            return -1;
        }
        // wall is what remains of outer after subtracting its −0.01 offset. Pieces are scored by
        // the area they share with it, and the strict > keeps the first piece on ties.
        Paths64 wall = CookieCutterPlanar.Difference(outer, StencilGeometryCache.Offset(outer, -0.01));
        int index = -1;
        double best = 0;
        for (int i = 0; i < pieces.Count; i++)
        {
            double overlap = CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(pieces[i].Region, wall));
            if (overlap > best)
            {
                best = overlap;
                index = i;
            }
        }
        if (index >= 0)
        {
            return index;
        }
        // This fallback runs only when no piece touches the wall. Because area starts at −1, a
        // non-empty list always yields an index.
        double area = -1;
        for (int i = 0; i < pieces.Count; i++)
        {
            double a = Math.Abs(CookieCutterPlanar.SignedArea(pieces[i].Outer));
            if (a > area)
            {
                area = a;
                index = i;
            }
        }
        return index;
    }

    /// <summary>
    /// Of all holes containing q, the one with the smallest area wins, since Offer accepts only a
    /// strictly smaller area. Parts whose bounds exclude q are skipped before any ring test.
    /// </summary>
    internal static StencilIslandIdentity Identify(IReadOnlyList<StencilPart> parts, CookieCutterPoint q)
    {
        double bestArea = double.PositiveInfinity;
        string? key = null;
        StencilPart? part = null;
        void Offer(double area, string n, StencilPart p)
        {
            if (!(area < bestArea))
            {
                return;
            }
            bestArea = area;
            key = n;
            part = p;
        }
        foreach (StencilPart candidate in parts)
        {
            CookieCutterBounds? bounds = CookieCutterPlanar.Bounds(candidate.Region);
            if (bounds is not { } b || q.X < b.X0 || q.X > b.X1 || q.Y < b.Y0 || q.Y > b.Y1)
            {
                continue;
            }
            if (candidate.Kind == StencilPartKind.Glyph)
            {
                foreach (StencilGlyphContour c in candidate.Contours)
                {
                    // Only odd-depth contours count as islands. q must also lie inside the
                    // contour's parent, when a parent with that index exists.
                    if (c.Depth % 2 != 1 || !PointInRing(q, c.Ring))
                    {
                        continue;
                    }
                    StencilGlyphContour? owner = candidate.Contours.FirstOrDefault(h => h.Index == c.Parent);
                    if (owner is not null && !PointInRing(q, owner.Ring))
                    {
                        continue;
                    }
                    Offer(c.Area, StencilParameterResolver.GlyphIslandKey(candidate.Line, candidate.Index, candidate.Character, c.Index), candidate);
                }
            }
            else
            {
                // For item parts, q must lie inside a piece's outer ring and one of its holes. The
                // key records the item id, the piece index and the hole index.
                IReadOnlyList<CookieCutterPiece> pieces = StencilMaterial.PiecesOf(candidate.Region);
                for (int p = 0; p < pieces.Count; p++)
                {
                    if (!PointInRing(q, pieces[p].Outer))
                    {
                        continue;
                    }
                    for (int h = 0; h < pieces[p].Holes.Count; h++)
                    {
                        IReadOnlyList<CookieCutterPoint> hole = pieces[p].Holes[h];
                        if (PointInRing(q, hole))
                        {
                            Offer(Math.Abs(CookieCutterPlanar.SignedArea(hole)), StencilParameterResolver.ItemIslandKey(candidate.Item.Id, p, h), candidate);
                        }
                    }
                }
            }
        }
        return key is null
            ? new StencilIslandIdentity("enc:" + PositionHash(q), null)
            : new StencilIslandIdentity(key, part);
    }

    /// <summary>
    /// Coordinates are rounded to two decimals before hashing, so (1.234, −5) hashes the text
    /// "1.23,-5.00". Nearby points that round alike share a key, and only the first 8 hex
    /// characters are kept.
    /// </summary>
    internal static string PositionHash(CookieCutterPoint q)
    {
        string text = q.X.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
            + ","
            + q.Y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..8];
    }

    internal static string NameOf(StencilIslandIdentity id, CookieCutterPoint at, IReadOnlyList<(StencilIslandIdentity Key, CookieCutterPoint At)> all)
    {
        StencilPart? part = id.Part;
        if (part is null)
        {
            return StencilParameterResolver.EnclosedIslandName();
        }
        // Siblings are the identities in all whose part is this same instance. An id that is not
        // in all gets index −1.
        List<(StencilIslandIdentity Key, CookieCutterPoint At)> siblings = all.Where(x => ReferenceEquals(x.Key.Part, part)).ToList();
        if (part.Kind == StencilPartKind.Glyph)
        {
            // Glyph islands are numbered in reading order: highest Y first, then left to right.
            // Item islands keep their order in all.
            List<(StencilIslandIdentity Key, CookieCutterPoint At)> reading = siblings
                .OrderByDescending(x => x.At.Y)
                .ThenBy(x => x.At.X)
                .ToList();
            return StencilParameterResolver.GlyphIslandName(
                part.Line,
                part.Character,
                part.Index,
                reading.FindIndex(x => ReferenceEquals(x.Key, id)),
                reading.Count);
        }
        return StencilParameterResolver.ItemIslandName(
            part.Name,
            siblings.FindIndex(x => ReferenceEquals(x.Key, id)),
            siblings.Count);
    }
}
