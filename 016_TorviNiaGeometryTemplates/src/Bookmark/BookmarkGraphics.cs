using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// Bookmark art helpers: placement transforms between authored and body coordinates, item regions and widths,
/// border bands kept clear of a band, library-graphic adoption into typed fill items, and the ⊙/⋄ kind toggle.
/// The app builds its graphic options from these; the relief band is derived per-domain in
/// <see cref="BookmarkContent"/>.
/// </summary>
public static class BookmarkGraphics
{
    /// <summary>Graphics keep this much back and clear of the printed edge.</summary>
    public const double BorderClearance = 0.4;

    /// <summary>The fixed draw-set namespace.</summary>
    public static string DrawNamespace => "draw";

    /// <summary>The library-graphic namespace for a key — identical to the hand-stamp key's.</summary>
    public static string LibraryNamespace(string graphicKey) => BookmarkParameterResolver.GraphicNamespace(graphicKey);

    /// <summary>The SVG-graphic namespace for a resource text — identical to the hand-stamp tray's.</summary>
    public static string SvgNamespace(string resource) => BookmarkParameterResolver.SvgNamespace(resource);

    /// <summary>The placement transform of one art spec, with the bookmark center as the origin.</summary>
    public static CookieCutterInnerTransform TransformOf(BookmarkArtSpec art, (double X, double Y) center)
    {
        ArgumentNullException.ThrowIfNull(art);
        // Missing scale and rotation are passed on as NaN, and any handling of that is left to
        // HandStampArt. The offset is filled in below because it is relative to the center.
        var t = HandStampArt.TransformOf(art.Scale ?? double.NaN, art.Rotation ?? double.NaN, 0, 0);
        return t with { Dx = center.X + Finite(art.Dx), Dy = center.Y + Finite(art.Dy) };
    }

    /// <summary>An authored point → checker-body coordinates (placement transform + center origin).</summary>
    public static CookieCutterPoint ToBody(CookieCutterPoint point, BookmarkArtSpec art, (double X, double Y) center) =>
        TransformOf(art, center).Apply(point);

    /// <summary>A checker/region point → authored coordinates (the exact inverse of the placement).</summary>
    public static CookieCutterPoint ToItem(CookieCutterPoint point, BookmarkArtSpec art, (double X, double Y) center)
    {
        var t = TransformOf(art, center);
        // This undoes the placement: subtract the offset, rotate by minus the angle, then divide
        // by the scale. A zero scale would give infinities here.
        double angle = (-t.Rotation) * Math.PI / 180.0, cos = Math.Cos(angle), sin = Math.Sin(angle);
        double dx = point.X - t.Dx, dy = point.Y - t.Dy;
        return new CookieCutterPoint((dx * cos - dy * sin) / t.Scale, (dx * sin + dy * cos) / t.Scale);
    }

    /// <summary>One item's exact region in body coordinates (<see cref="CookieCutterPattern.ItemRegion"/>).</summary>
    public static Paths64 ItemRegion(CookieCutterItem item, BookmarkArtSpec art, (double X, double Y) center)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(art);
        return CookieCutterPattern.ItemRegion(item, TransformOf(art, center), art.LineWidth ?? double.NaN);
    }

    /// <summary>An item's effective visible width in millimeters.</summary>
    public static double ItemWidth(CookieCutterItem item, BookmarkArtSpec art)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(art);
        return item.EffectiveWidth(art.LineWidth ?? double.NaN);
    }

    /// <summary>The sub-0.6 mm lines.</summary>
    public static IReadOnlyList<CookieCutterItem> ThinLines(BookmarkArtSpec art)
    {
        ArgumentNullException.ThrowIfNull(art);
        var list = new List<CookieCutterItem>();
        // The threshold sits just under 0.6 so widths that round to 0.6 mm do not count as thin.
        list.AddRange(art.Items.Where(it => it.IsLine && ItemWidth(it, art) < 0.599999999));
        return new ReadOnlyCollection<CookieCutterItem>(list);
    }

    /// <summary>Planar union of a set of regions; empty regions are skipped.</summary>
    public static Paths64 Union(IEnumerable<Paths64> regions)
    {
        ArgumentNullException.ThrowIfNull(regions);
        var live = regions.Where(r => r.Count > 0).ToList();
        // A single region is returned as it is, without a clean-up union, so it may keep
        // self-overlaps.
        return live.Count == 0 ? [] : live.Count == 1 ? live[0] : CookieCutterPlanar.Union(live);
    }

    /// <summary>The border band: the strip between the core inset by <paramref name="inset"/> and the core inset by
    /// <paramref name="inset"/> plus <paramref name="width"/>, minus <paramref name="band"/> grown by the larger of
    /// <paramref name="margin"/> and <see cref="BorderClearance"/>. Empty for a non-finite width or margin or an
    /// empty core.</summary>
    public static Paths64 Border(Paths64 core, Paths64 band, double inset, double width, double margin)
    {
        ArgumentNullException.ThrowIfNull(core);
        ArgumentNullException.ThrowIfNull(band);
        // A non-finite inset counts as 0. A non-finite width or margin instead empties the whole
        // border.
        double bi = double.IsFinite(inset) ? inset : 0;
        if (!double.IsFinite(width) || !double.IsFinite(margin) || core.Count == 0)
        {
            return [];
        }
        // The cache key records every input, including the inset after its fallback, so equal
        // geometry and numbers reuse one cached band.
        string key =
            "border|" + BookmarkGeometryCache.GeoKey(core) + "|" + BookmarkGeometryCache.GeoKey(band) + "|"
            + BookmarkGeometryCache.Num(bi) + "," + BookmarkGeometryCache.Num(width) + "," + BookmarkGeometryCache.Num(margin);
        return BookmarkGeometryCache.Region(key, () =>
        {
            var span = BookmarkPlanar.Clean(core);
            // For an inset of 1e-12 or less, the raw core is used rather than the cleaned one, so
            // no offset is taken.
            var outer = bi > 1e-12 ? BookmarkGeometryCache.Offset(span, -bi) : core;
            var inner = BookmarkGeometryCache.Offset(span, -(bi + width));
            // If the inner offset vanishes because the band is wider than the core, the whole
            // outer ring becomes the strip.
            var open = outer.Count > 0
                ? (inner.Count > 0 ? CookieCutterPlanar.Difference(outer, inner) : outer)
                : new Paths64(0);
            return open.Count == 0
                ? new Paths64(0)
                : CookieCutterPlanar.Difference(open, BookmarkGeometryCache.Offset(band, Math.Max(margin, BorderClearance)));
        });
    }

    /// <summary>Read and normalize one library graphic: a first read at 0.05 gives its bounds, the fit scale
    /// follows from the <paramref name="allowed"/> bounds (or <see cref="DefaultBox"/>) and the layout, the graphic
    /// is read again at a tolerance of 0.02 mm in graphic units, and its fills become items centered on the
    /// graphic's own center, rounded to four decimals. A failed read yields an unavailable adoption with its
    /// diagnostic reason.</summary>
    public static BookmarkGraphicAdoption Adopt(
        string key, Paths64? allowed, string layout,
        HandStampGraphicStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        var store0 = store ?? HandStampGraphicStore.Embedded;
        var ns = LibraryNamespace(key);
        // This coarse first read is needed only for the bounds. The fit scale depends on them, and
        // the fine tolerance depends on the scale.
        var nominal = store0.Read(key, 0.05);
        if (!nominal.Available || nominal.Svg?.Bounds is not { Width: > 0, Height: > 0 } nb)
        {
            return new BookmarkGraphicAdoption(
                false, key, ns, Array.Empty<CookieCutterItem>(), 0, 0.05,
                nominal.Diagnostics.Count > 0 ? nominal.Diagnostics[0].Detail : "noBounds");
        }
        var box = allowed is { Count: > 0 } ? CookieCutterPlanar.Bounds(allowed)!.Value : DefaultBox;
        // The lr layout gives the graphic 34% of the box width and tb gives it 42% of the height,
        // and any other layout gets 70% on both axes, so room is left for the other content beside
        // or above it.
        double width = layout == "lr" ? 0.34 : 0.7, height = layout == "tb" ? 0.42 : 0.7;
        // The smaller axis ratio wins so the graphic fits both ways with its aspect kept. For
        // example, on the default 20 × 16 box with a 100 × 50 graphic, min(14/100, 11.2/50) gives
        // 0.14.
        double userScale = Math.Min(box.Width * width / nb.Width, box.Height * height / nb.Height);
        // The tolerance is 0.02 mm expressed in graphic units and rounded to two significant
        // figures. At a scale of 0.14 that is 0.02/0.14 ≈ 0.143, which becomes 0.14.
        double tolerance = CookieCutterAssetStore.TwoSignificant(0.02 / userScale);
        var read = store0.Read(key, tolerance);
        if (!read.Available || read.Svg is null)
        {
            return new BookmarkGraphicAdoption(
                false, key, ns, Array.Empty<CookieCutterItem>(), 0, tolerance,
                read.Diagnostics.Count > 0 ? read.Diagnostics[0].Detail : null);
        }
        // Items are centered on the bounds from the first read and not the second, so the offset
        // matches the box the scale was fitted to.
        var center = nb.Center;
        var items = read.Svg.Fills.Select(f => CookieCutterItem.Fill(
            BookmarkParameterResolver.ItemId(ns, ElementName(f.ElementId)), ns,
            f.Rings.Select(r => r.Select(q => new CookieCutterPoint(
                Fixed4((q.X - center.X) * userScale),
                Fixed4((q.Y - center.Y) * userScale)))),
            f.Rule == "evenodd" ? "evenodd" : "nonzero")).ToArray();
        return new BookmarkGraphicAdoption(true, key, ns, Array.AsReadOnly(items), userScale, tolerance, null);
    }

    /// <summary>An injectable adopter bound to one graphic store (null ⇒ the embedded store): hand a system
    /// entry asset to the adoption boundary by key — the print path and the test double both substitute this.</summary>
    public static BookmarkGraphicAdopter Adopter(HandStampGraphicStore? store = null) =>
        (values, key) => AdoptInto(values, key, store);

    /// <summary>Adopt the chosen graphic inside the engrave domain (when the face domains resolve one) and return
    /// the values with the graphic overrides — `i.items`/`i.lib`/`i.src` plus the i-group defaults. Null when the
    /// adoption is unavailable.</summary>
    public static Dictionary<string, TemplateParameterValue>? AdoptInto(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string graphicKey,
        HandStampGraphicStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(graphicKey);
        var art = BookmarkParameterResolver.Resolve(values, null);
        var domains = BookmarkContent.FaceDomains(art);
        // A graphic is fitted to the engrave domain only when the face domains resolve a non-empty
        // one. Otherwise DefaultBox is used.
        var allowed = domains.Ok && domains.Allowed.Count > 0 ? domains.Allowed : null;
        var adopt = Adopt(graphicKey, allowed, art.Layout, store);
        if (!adopt.Ok)
        {
            return null;
        }
        // The graphic overrides are copied on top of the input values, so the input is never
        // changed. The i-group placement is reset to centered at 100 and unrotated, to match the
        // normalized items.
        return new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal)
        {
            ["i.items"] = new TemplateTextValue(BookmarkParameterResolver.FormatItems(adopt.Items)),
            ["i.lib"] = new TemplateTextValue(graphicKey),
            ["i.src"] = new TemplateEnumValue("lib"),
            ["i.on"] = new TemplateBooleanValue(true),
            ["i.dx"] = new TemplateNumberValue(0),
            ["i.dy"] = new TemplateNumberValue(0),
            ["i.sc"] = new TemplateNumberValue(100),
            ["i.rot"] = new TemplateNumberValue(0),
        };
    }

    private static string ElementName(string id)
    {
        // This strips a leading '#' and any path up to the last '/', so "#a/b" becomes "b".
        string bare = id.StartsWith('#') ? id[1..] : id;
        int slash = bare.LastIndexOf('/');
        return slash < 0 ? bare : bare[(slash + 1)..];
    }

    private static double Fixed4(double v)
    {
        // Rounding goes through invariant-culture text so the value equals what a four-decimal
        // format writes, whatever the current locale.
        double r = double.Parse(v.ToString("F4", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture);
        // This folds a -0 result, such as -0.00001 rounded, into +0 so formatted items never show
        // "-0".
        return r == 0 ? 0 : r;
    }

    private static double Finite(double? v) => v is double d && double.IsFinite(d) ? d : 0;

    /// <summary>The bounds a graphic fits when no allowed region is given, centered on the origin.</summary>
    public static CookieCutterBounds DefaultBox { get; } = new(-10, 10, -8, 8);

    /// <summary>The ⊙/⋄ affordance: toggle a fill or line item between the two cutting kinds.</summary>
    public static CookieCutterToggleResult ToggleKind(CookieCutterItem item) => BookmarkParameterResolver.ToggleItemKind(item);
}
