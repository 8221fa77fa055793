/*
 * Builds the printable content of a bookmark: the region where content may go, the art and text
 * zones inside it, the art items, the name text, the border and the combined ink. Allowed derives
 * the usable region from the chain and domains and caches it. ZoneOptions and Zones split that
 * region by layout. Compute runs these steps in order, collecting issue records as it goes, and
 * checks the token between stages. Helpers such as FaceDomains and ArtCenter(spec) repeat the
 * first steps so the art centre can be found without a full compute.
 */
using System.Globalization;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.NapkinRing;

namespace TorviNia.Geometry.Templates.Bookmark;

public static class BookmarkContent
{
    /// <summary>
    /// Clearance added around the art union before it is cut out of the name area in Compute.
    /// </summary>
    public const double ArtGap = 0.8;
    /// <summary>
    /// Half-width in x of the rectangle used to cut the region above the top limit in Zones.
    /// </summary>
    const double Far = 10000;

    /// <summary>
    /// Returns the region content may occupy, or an empty set when M is not finite or the host
    /// shape is empty. The cache key records the mode, the host and band shapes, M and, only for
    /// S01 chains with a hole, L, Hd and Hy. Any input that changes the result must also appear in
    /// this key, or a stale region is returned.
    /// </summary>
    public static Paths64 Allowed(
        BookmarkDomainSet domains)
    {
        ArgumentNullException.ThrowIfNull(domains);
        var chain = domains.Chain;
        var m = chain.M;
        if (!double.IsFinite(m)) return [];
        var host = chain.IsS01 ? domains.Outline : domains.Core;
        if (host.Count == 0) return [];
        return BookmarkGeometryCache.Region(
            "allow|" +
                (chain.IsS01 ? "s" : "h") + "|" +
                BookmarkGeometryCache.GeoKey(host) + "|" +
                BookmarkGeometryCache.GeoKey(domains.Band) + "|" +
                BookmarkGeometryCache.Num(m) + "|" +
                (chain.IsS01 && chain.Hole
                    ? BookmarkGeometryCache.Num(chain.L) + "," +
                      BookmarkGeometryCache.Num(chain.Hd) + "," +
                      BookmarkGeometryCache.Num(chain.Hy)
                    : "-"),
            () =>
            {
                // M values at or below 1e-12 count as zero, so the host and band are used as they
                // are, without an offset.
                var inset = m > 1e-12;
                // A negative offset shrinks the cleaned host by M. An M larger than half the
                // host's width can leave nothing, which gives the empty result below.
                var inner = inset
                    ? BookmarkGeometryCache.Offset(BookmarkPlanar.Clean(host), -m)
                    : host;
                if (inner.Count == 0) return [];
                if (chain.IsS01)
                {
                    if (!chain.Hole) return inner;
                    // The hole is cut as a circle centred at x 0, y L − Hy, with radius Hd/2 + M.
                    // This keeps the same M clearance around the hole as around the edge. For
                    // example, Hd 4 and M 1 give a radius of 3.
                    var ring = NapkinRingPlanar.Region(
                        NapkinRingPlanar.Circle(
                            0,
                            chain.L - chain.Hy,
                            chain.Hd / 2 + m,
                            0.02));
                    return CookieCutterPlanar.Difference(inner, ring);
                }
                // Outside S01 mode the band is grown by M, not shrunk, so content keeps M clear of
                // it on both sides.
                var band = inset
                    ? BookmarkGeometryCache.Offset(domains.Band, m)
                    : domains.Band;
                return CookieCutterPlanar.Difference(inner, band);
            });
    }

    /// <summary>
    /// Only S01 chains get zone options. With direction "top", content is limited to y at or above
    /// L − Tz. Any other direction switches to the lengthwise split. Other chains get neither
    /// option.
    /// </summary>
    public static (double? TopY, bool Lengthwise) ZoneOptions(
        BookmarkChain chain,
        string direction)
    {
        ArgumentNullException.ThrowIfNull(chain);
        if (!chain.IsS01) return (null, false);
        return direction == "top"
            ? (chain.L - chain.Tz, false)
            : (null, true);
    }

    /// <summary>
    /// Returns null when the allowed region has no pieces, or when the top cap is not finite or
    /// leaves nothing. Only the first piece from Pieces is split. Other disconnected pieces of the
    /// allowed region are ignored.
    /// </summary>
    public static BookmarkZones? Zones(
        string layout,
        Paths64 allowed,
        double? topY = null,
        bool lengthwise = false)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        var pieces = CookieCutterPlanar.Pieces(allowed);
        if (pieces.Count == 0) return null;
        var main = pieces[0].Region;
        Paths64 Cut(double x0, double x1, double y0, double y1) =>
            CookieCutterPlanar.Intersect(
                main,
                BookmarkPlanar.Rect(x0, x1, y0, y1));

        if (topY is double limit)
        {
            // The cap rectangle spans ±Far in x and runs from the limit up to y 100000. The first
            // piece of that intersection becomes the region to split.
            if (!double.IsFinite(limit)) return null;
            var cap = CookieCutterPlanar.Pieces(
                CookieCutterPlanar.Intersect(
                    main,
                    BookmarkPlanar.Rect(-Far, Far, limit, 100000)));
            if (cap.Count == 0) return null;
            main = cap[0].Region;
        }
        var b = CookieCutterPlanar.Bounds(main)!.Value;
        var w = b.X1 - b.X0;
        var h = b.Y1 - b.Y0;
        // The lengthwise split stacks the zones along y. With h 100, "lr" puts the art ribbon at y
        // Y0+38 to Y1 and the text at Y0 to Y0+36, with a 2-unit gap between them. "tb" mirrors
        // this with the art below. Any other layout gives the whole region to both.
        if (lengthwise)
        {
            Paths64 ribbon;
            if (layout == "lr")
                ribbon = Cut(
                    b.X0,
                    b.X1,
                    b.Y0 + 0.38 * h,
                    b.Y1);
            else if (layout == "tb")
                ribbon = Cut(
                    b.X0,
                    b.X1,
                    b.Y0,
                    b.Y0 + 0.62 * h);
            else
                ribbon = main;
            Paths64 textRibbon;
            if (layout == "lr")
                textRibbon = Cut(
                    b.X0,
                    b.X1,
                    b.Y0,
                    b.Y0 + 0.36 * h);
            else if (layout == "tb")
                textRibbon = Cut(
                    b.X0,
                    b.X1,
                    b.Y0 + 0.64 * h,
                    b.Y1);
            else
                textRibbon = main;
            return new BookmarkZones(b, ribbon, textRibbon);
        }
        // The cross split for "lr" puts text in the left 36% of the width and art in the right
        // 62%. For "tb" the art takes the lower 52% of the height and the text starts at 55%. Any
        // other layout, such as "c", shares the whole region.
        Paths64 art;
        if (layout == "lr")
            art = Cut(
                b.X0 + 0.38 * w,
                b.X1,
                b.Y0,
                b.Y1);
        else if (layout == "tb")
            art = Cut(
                b.X0,
                b.X1,
                b.Y0,
                b.Y0 + 0.52 * h);
        else
            art = main;
        Paths64 text;
        if (layout == "lr")
            text = Cut(
                b.X0,
                b.X0 + 0.36 * w,
                b.Y0,
                b.Y1);
        else if (layout == "tb")
            text = Cut(
                b.X0,
                b.X1,
                b.Y0 + 0.55 * h,
                b.Y1);
        else
            text = main;
        return new BookmarkZones(b, art, text);
    }

    /// <summary>
    /// Uses the centre of the art zone when it has paths. Otherwise it falls back to the middle of
    /// the chain: (0, L/2) for S01, or (0, Yj + H/2) for other chains.
    /// </summary>
    public static (double X, double Y) ArtCenter(
        BookmarkZones? zones,
        BookmarkChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        if (zones?.Art is { Count: > 0 } art)
            return BookmarkText.ZoneCenter(art);
        return chain.IsS01
            ? (0, chain.L / 2)
            : (0, chain.Yj + chain.H / 2);
    }

    /// <summary>
    /// Returns Ok false, with empty regions and null domains, when the spec's geometry is not ready
    /// or the chain is not Ok. The face is the outline for S01 chains and the core for others,
    /// matching the host used by Allowed.
    /// </summary>
    public static (
        bool Ok,
        Paths64 Face,
        Paths64 Allowed,
        BookmarkChain Chain,
        BookmarkDomainSet? Domains)
        FaceDomains(BookmarkSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var chain = spec.Chain;
        if (!spec.GeometryReady || !chain.Ok)
            return (false, [], [], chain, null);
        var domains = BookmarkGeometryCache.Domains(
            chain,
            spec.Head?.Shape);
        return (
            true,
            chain.IsS01 ? domains.Outline : domains.Core,
            Allowed(domains),
            chain,
            domains);
    }

    /// <summary>
    /// Repeats the zone steps of Compute without laying out any content. It returns (0, 0) when
    /// FaceDomains fails, so that case cannot be told apart from a real centre at the origin.
    /// </summary>
    public static (double X, double Y) ArtCenter(
        BookmarkSpec spec)
    {
        var face = FaceDomains(spec);
        if (!face.Ok) return (0, 0);
        var (topY, lengthwise) = ZoneOptions(
            face.Chain,
            spec.Name.Direction);
        return ArtCenter(
            Zones(
                spec.Layout,
                face.Allowed,
                topY,
                lengthwise),
            face.Chain);
    }

    /// <summary>
    /// Order matters. Art is built before the name so the name area can avoid it. The art union and
    /// text ink then feed the overlap check, and the border is added last. Issues are returned as
    /// data, not thrown. Only cancellation throws.
    /// </summary>
    public static BookmarkContentResult Compute(
        BookmarkSpec spec,
        BookmarkDomainSet domains,
        HandStampTextGlyphs? glyphs,
        bool store = true,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(domains);
        var chain = domains.Chain;
        var issues = new List<BookmarkModelIssue>();
        // Appends one issue record. Later steps rely on this: they use issues[^1] right after Add
        // to attach extra fields.
        void Add(
            string code,
            string level,
            string message,
            string? field = null) =>
            issues.Add(new BookmarkModelIssue(
                code,
                level,
                message,
                field));

        var allowed = Allowed(domains);
        var (topY, lengthwise) = ZoneOptions(
            chain,
            spec.Name.Direction);
        var zones = Zones(
            spec.Layout,
            allowed,
            topY,
            lengthwise);
        var center = ArtCenter(zones, chain);
        bool artOn = spec.Art.On,
            nameOn = spec.Name.On;
        // The issue points at the field that most affects the available area: b.W for S01 chains
        // and q.H for others.
        if (zones is null && (artOn || nameOn))
        {
            var field = chain.IsS01 ? "b.W" : "q.H";
            Add(
                "noArea",
                "error",
                BookmarkParameterResolver.Phrase("noArea"),
                field);
        }

        token.ThrowIfCancellationRequested();
        var parts = new List<BookmarkContentPart>();
        var art = new Paths64();
        if (artOn)
        {
            // Every item is placed around the same centre. The array is indexed in step with
            // Items, so index i refers to the same item in both.
            var artResults = spec.Art.Items
                .Select(it => BookmarkGraphics.ItemRegion(
                    it,
                    spec.Art,
                    center))
                .ToArray();
            // Items with empty regions are skipped. If every item is empty, a single noArt warning
            // replaces all the parts.
            if (!artResults.Any(r => r.Count > 0))
            {
                Add(
                    "noArt",
                    "warn",
                    BookmarkParameterResolver.Phrase("noArt"),
                    null);
            }
            else
            {
                for (var i = 0; i < spec.Art.Items.Count; i++)
                {
                    if (artResults[i].Count == 0) continue;
                    parts.Add(new BookmarkContentPart(
                        "item:" + spec.Art.Items[i].Id,
                        BookmarkContentPartKind.Item,
                        artResults[i],
                        spec.Art.Items[i].Name)
                    {
                        Item = spec.Art.Items[i]
                    });
                }
                art = BookmarkGraphics.Union(
                    parts.Select(p => p.Region));
                // At most two thin-line warnings are reported. The 0.6 figure is only formatted
                // into the message text and is not used as a threshold here.
                foreach (var thin in BookmarkGraphics
                    .ThinLines(spec.Art)
                    .Take(2))
                {
                    var width = BookmarkGraphics.ItemWidth(
                        thin,
                        spec.Art);
                    Add(
                        "lineThin",
                        "warn",
                        BookmarkParameterResolver.Phrase(
                            "lineThin",
                            thin.Name,
                            BookmarkParameterResolver.R(width, 3),
                            BookmarkParameterResolver.R(
                                0.6,
                                2)),
                        "k.w");
                    // Replaces the record just added with a copy that names the item and its
                    // width.
                    issues[^1] = issues[^1] with
                    {
                        Item = thin.Id,
                        Width = width
                    };
                }
            }
        }
        token.ThrowIfCancellationRequested();
        // When the name is enabled but switched off, the layout is Empty rather than None, so
        // callers can tell the two states apart.
        BookmarkNameLayout nameLayout = spec.Name.Enabled && !nameOn
            ? BookmarkNameLayout.Empty
            : BookmarkNameLayout.None;
        var textInk = new Paths64();
        if (nameOn && zones is not null)
        {
            var nameArea = zones.Text;
            // For every layout except "c", the art union grown by ArtGap is removed from the text
            // zone. If that would leave nothing, the full text zone is kept.
            if (art.Count > 0 && spec.Layout != "c")
            {
                var expanded = BookmarkGeometryCache.Offset(
                    art,
                    ArtGap);
                var free = CookieCutterPlanar.Difference(
                    nameArea,
                    expanded);
                if (free.Count > 0) nameArea = free;
            }
            nameLayout = BookmarkText.Layout(
                spec.Name,
                glyphs,
                nameArea,
                store);
            // The fit error is raised only for auto height, when Fit exists and reports not Ok, no
            // glyphs are missing, and the layout is not pending. A null Fit makes the comparison
            // false, so no error is raised.
            if (nameLayout.Auto &&
                !nameLayout.Fit?.Ok == true &&
                nameLayout.Missing.Count == 0 &&
                nameLayout.State != HandStampTextLineState.Pending)
            {
                Add(
                    "textFit",
                    "error",
                    BookmarkParameterResolver.Phrase(
                        "textFit",
                        spec.Name.Text,
                        BookmarkParameterResolver.R(
                            spec.Name.MinHeight ?? double.NaN,
                            1)),
                    "t1.s");
            }
            // A missing font, missing glyphs and usable ink are exclusive. When the font is
            // missing, glyph checks and ink are skipped.
            if (nameLayout.FontUnavailable)
            {
                Add(
                    "srcMissing",
                    "error",
                    BookmarkParameterResolver.Phrase(
                        "srcMissing",
                        BookmarkTemplateDefinition.FontName(
                            spec.Name.Font)),
                    "t1.f");
                issues[^1] = issues[^1] with
                {
                    Font = spec.Name.Font
                };
            }
            else if (nameLayout.Missing.Count > 0)
            {
                var builder = new System.Text.StringBuilder();
                // Only the first six missing scalars are listed in the message, but the full list
                // is stored on the issue. A space is shown using its own phrase.
                foreach (var miss in nameLayout.Missing.Take(6))
                    builder.Append(BookmarkParameterResolver.Phrase(
                        "glyphMissing.item",
                        miss.Scalar == " "
                            ? BookmarkParameterResolver.Phrase("glyph.space")
                            : miss.Scalar));
                Add(
                    "glyphMissing",
                    "error",
                    BookmarkParameterResolver.Phrase(
                        "glyphMissing",
                        builder.ToString(),
                        BookmarkTemplateDefinition.FontName(
                            spec.Name.Font)),
                    "t1.s");
                issues[^1] = issues[^1] with
                {
                    Missing = nameLayout.Missing
                };
            }
            else if (nameLayout.HasInk)
            {
                textInk = nameLayout.Region;
                // One part is added per glyph, with a 1-based index in its label, while Index
                // keeps the 0-based value.
                foreach (var glyph in nameLayout.Glyphs)
                    parts.Add(new BookmarkContentPart(
                        glyph.Key,
                        BookmarkContentPartKind.Glyph,
                        glyph.Region,
                        Phrase(
                            "part.glyph",
                            glyph.Scalar,
                            (glyph.Index + 1).ToString(
                                CultureInfo.InvariantCulture)))
                    {
                        Index = glyph.Index,
                        Character = glyph.Scalar
                    });
                var face = chain.IsS01
                    ? domains.Outline
                    : domains.Core;
                // Manual heights are checked against the allowed region, or against the face when
                // allowed is empty. Auto heights are covered by the fit check above.
                if (!nameLayout.Auto)
                {
                    var fits = BookmarkText.Fits(
                        textInk,
                        allowed.Count > 0
                            ? allowed
                            : face);
                    if (!fits)
                        Add(
                            "textOut",
                            "error",
                            BookmarkParameterResolver.Phrase(
                                "textOut",
                                BookmarkParameterResolver.R(
                                    nameLayout.Height ??
                                        double.NaN,
                                    2),
                                BookmarkParameterResolver.R(
                                    nameLayout.InkWidth,
                                    2),
                                BookmarkParameterResolver.R(
                                    nameLayout.InkHeight,
                                    2)),
                            "t1.h");
                }
                if (art.Count > 0)
                {
                    var overlap =
                        CookieCutterPlanar.Intersect(
                            textInk,
                            art);
                    // Overlaps with an area of 1e-6 or less are treated as touching and are not
                    // reported.
                    if (CookieCutterPlanar.Area(overlap) > 1e-6)
                        Add(
                            "artOverlap",
                            "warn",
                            BookmarkParameterResolver.Phrase("artOverlap"),
                            "t1.dx");
                }
            }
        }
        else if (nameOn && glyphs is null)
        {
            nameLayout = BookmarkNameLayout.None with
            {
                State = HandStampTextLineState.Pending,
                Auto = spec.Name.HeightMode != "manual",
                Rotation = spec.Name.Rotation
            };
        }
        token.ThrowIfCancellationRequested();
        var border = new Paths64();
        // Borders apply only to chains that are not S01. Missing inset or width values are passed
        // on as NaN, which can give the empty result warned about below.
        if (spec.Border.On && !chain.IsS01)
        {
            border = BookmarkGraphics.Border(
                domains.Core,
                domains.Band,
                spec.Border.Inset ?? double.NaN,
                spec.Border.Width ?? double.NaN,
                chain.M);
            if (border.Count == 0)
                Add(
                    "noBorder",
                    "warn",
                    BookmarkParameterResolver.Phrase("noBorder"),
                    "bd.i");
        }
        // The full ink is the union of whichever layers are non-empty. A single layer is used as
        // it is, with no union call.
        var ink = new[] { textInk, art, border }
            .Where(r => r.Count > 0)
            .ToList();
        var full = ink.Count == 0
            ? []
            : ink.Count == 1
                ? ink[0]
                : CookieCutterPlanar.Union(ink);
        return new BookmarkContentResult(
            allowed,
            zones,
            center,
            nameLayout,
            textInk,
            art,
            border,
            full,
            parts.AsReadOnly(),
            issues.AsReadOnly());
    }

    /// <summary>
    /// Fills "{0}", "{1}" and so on with each argument, formatted in the invariant culture and
    /// matched by ordinal comparison. Only "part.glyph" has a template. Any other key is itself
    /// used as the text. For example, Phrase("part.glyph", "A", "3") fills the glyph template with
    /// A and 3.
    /// </summary>
    public static string Phrase(
        string key,
        params object[] args)
    {
        ArgumentNullException.ThrowIfNull(key);
        var text = key == "part.glyph"
            ? "「{0}」（第 {1} 字）"
            : key;
        for (var i = 0; i < args.Length; i++)
            text = text.Replace(
                "{" + i + "}",
                Convert.ToString(
                    args[i],
                    CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        return text;
    }
}
