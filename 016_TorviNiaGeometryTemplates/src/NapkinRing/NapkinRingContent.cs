/*
 * Builds the decorated face of a napkin ring plaque from a resolved spec. It takes the plaque core
 * shrunk by a margin, minus an expanded ring hole and root, as the allowed region. It splits the
 * first piece of that region into two zones by layout, then places art items, lays out the name
 * text clear of the art, and carves a border band. Region results go through
 * NapkinRingGeometryCache under string keys built from geometry keys and formatted numbers, with a
 * factory lambda that computes the region. Compute runs art, then text, then border, collects
 * issues and unions the non-empty marks, while Adopt and AdoptInto fit a library graphic into the
 * allowed box and write it into parameter values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>餐巾环牌面内容（纹样区、文字区、边饰带）的装配。</summary>
public static class NapkinRingContent
{
    /// <summary>文字区离开纹样的最小净距（mm）。</summary>
    public const double ArtGap = 0.8;

    /// <summary>边饰带离开内孔与根部的最小净距（mm）。</summary>
    public const double BorderClearance = 0.4;

    /// <summary>纹样与文字的合法区域：牌体内收 <paramref name="margin"/> 后，
    /// 减去外扩 <paramref name="margin"/> 的内孔与根部。</summary>
    public static Paths64 Allowed(Paths64 core, Paths64 root, Paths64 disk, double margin)
    {
        ArgumentNullException.ThrowIfNull(core);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(disk);
        // A non-finite margin returns an empty region before any cache key is built, so NaN never
        // reaches a key.
        if (!double.IsFinite(margin)) return new Paths64();
        // The key joins the three geometry keys and the formatted margin, so the same inputs map
        // to the same key.
        return NapkinRingGeometryCache.Region(
            "allow|" + NapkinRingGeometryCache.GeoKey(core) + "|" +
            NapkinRingGeometryCache.GeoKey(root) + "|" +
            NapkinRingGeometryCache.GeoKey(disk) + "|" +
            NapkinRingGeometryCache.Num(margin),
            () =>
            {
                // A margin at or below 1e-12 skips every offset and uses the raw inputs, with core
                // not cleaned; for example, margin 0 gives core minus the union of disk and root.
                var offset = margin > 1e-12;
                var inner = offset ? NapkinRingGeometryCache.Offset(NapkinRingPlanar.Clean(core), -margin) : core;
                // If shrinking erodes the whole core, nothing remains to subtract from, so the
                // result is empty.
                if (inner.Count == 0) return new Paths64();
                var keepout = CookieCutterPlanar.Union(
                    offset ? NapkinRingGeometryCache.Offset(NapkinRingPlanar.Clean(disk), margin) : disk,
                    offset ? NapkinRingGeometryCache.Offset(root, margin) : root);
                // The difference may leave several separate pieces; Zones works only on the first
                // one.
                return CookieCutterPlanar.Difference(inner, keepout);
            });
    }

    /// <summary>按版式把可用域的第一块切成纹样区和文字区；可用域为空时返回 null。</summary>
    public static NapkinRingZones? Zones(string layout, Paths64 allowed)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        // Only the piece Pieces returns first is split; any other allowed pieces get no zone.
        var allowedPieces = CookieCutterPlanar.Pieces(allowed);
        if (allowedPieces.Count == 0) return null;
        var main = allowedPieces[0].Region;
        // Cut clips the main piece to an axis-aligned rectangle given as x0, x1, y0, y1.
        Paths64 Cut(double x0, double x1, double y0, double y1) =>
            CookieCutterPlanar.Intersect(main, NapkinRingPlanar.Region(NapkinRingPlanar.Rect(
                new NapkinRingRect(x0, x1, y0, y1))));
        // The `!` relies on Bounds returning a value for a non-empty piece.
        var bounds = CookieCutterPlanar.Bounds(main)!.Value;
        var w = bounds.X1 - bounds.X0;
        var h = bounds.Y1 - bounds.Y0;
        // With X0=0 and w=50, "lr" cuts x 19..50 for the first region and x 0..18 for the second,
        // leaving a 1 mm strip between them. "tb" cuts y 0..0.52h and 0.55h..h. Any other layout,
        // including "c", gives both regions the whole main piece, so they overlap.
        return new NapkinRingZones(bounds,
            layout switch
            {
                "lr" => Cut(bounds.X0 + 0.38 * w, bounds.X1, bounds.Y0, bounds.Y1),
                "tb" => Cut(bounds.X0, bounds.X1, bounds.Y0, bounds.Y0 + 0.52 * h),
                _ => main,
            },
            layout switch
            {
                "lr" => Cut(bounds.X0, bounds.X0 + 0.36 * w, bounds.Y0, bounds.Y1),
                "tb" => Cut(bounds.X0, bounds.X1, bounds.Y0 + 0.55 * h, bounds.Y1),
                _ => main,
            });
    }

    /// <summary>纹样区中心；没有纹样区时回落到牌体高度中线。</summary>
    public static (double X, double Y) ArtCenter(NapkinRingZones? zones, NapkinRingChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // The fallback needs both a non-null zones value and a non-empty art region. Otherwise it
        // uses x=0 and the middle of the chain height; Y0=4 and H=20 give (0, 14).
        return zones is { Art.Count: > 0 } ? NapkinRingText.ZoneCenter(zones.Art) : (0d, chain.Y0 + chain.H / 2);
    }

    /// <summary>求牌形、内孔与可用域；链条为素面或不合法时第一项为 false。</summary>
    public static (bool Plain, NapkinRingPlaqueShape Plaque, Paths64 Allowed, NapkinRingChain Chain) FaceDomains(
        NapkinRingSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var chain = spec.Chain;
        // The first item is true only when the chain is neither plain nor invalid. In the false
        // case the plaque is `null!`, so callers must test that flag before touching it.
        if (chain.Plain || !chain.Ok) return (false, null!, new Paths64(), chain);
        var plaque = Plaque(spec, chain);
        var disk = Disk(chain);
        // The chain's M value serves as the margin for the allowed region.
        return (true, plaque, Allowed(plaque.Core, plaque.Root, disk, chain.M), chain);
    }

    /// <summary>按规格求纹样区中心。</summary>
    public static (double X, double Y) ArtCenter(NapkinRingSpec spec)
    {
        var (plain, _, allowed, chain) = FaceDomains(spec);
        // When no face domain exists, the art center is the origin.
        return plain ? ArtCenter(Zones(spec.Layout, allowed), chain) : (0d, 0d);
    }

    /// <summary>求牌形（带缓存）。</summary>
    public static NapkinRingPlaqueShape Plaque(NapkinRingSpec spec, NapkinRingChain chain)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(chain);
        // The plaque depends only on the style and nine chain numbers, and these same values form
        // the cache key below.
        var input = new NapkinRingPlaqueInput(
            spec.Style, chain.W, chain.H, chain.Rc, chain.Nt, chain.Bn,
            chain.Yo, chain.Ov, chain.Rw, chain.Rh);
        return NapkinRingGeometryCache.Result(
            "plaque|" + input.Style + "|" + string.Join(",",
                new[] { input.Width, input.Height, input.Corner, input.SideNotch, input.BottomNotch,
                    input.RingTop, input.Overlap, input.RootWidth, input.RootHeight }.Select(NapkinRingGeometryCache.Num)),
            () => NapkinRingPlaque.Of(input), true);
    }

    /// <summary>圆环内孔求值。</summary>
    public static Paths64 Disk(NapkinRingChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // The segment count comes from A, B and T+R. R reaches the disk key only through that
        // count, alongside A, B and T.
        var segments = NapkinRingEllipse.PointCount(chain.A, chain.B, chain.T + chain.R);
        return NapkinRingGeometryCache.Region(
            "disk|" + string.Join(",", new[] { chain.A, chain.B, chain.T }.Select(NapkinRingGeometryCache.Num)) +
            "|" + segments.ToString(CultureInfo.InvariantCulture),
            () => NapkinRingPlanar.EllipseRegion(chain.A, chain.B, chain.T, segments));
    }

    /// <summary>从用户尺度、旋转和纹样区中心点生成变换。</summary>
    public static CookieCutterInnerTransform TransformOf(NapkinRingArtSpec art, (double X, double Y) center)
    {
        ArgumentNullException.ThrowIfNull(art);
        // A missing scale or rotation is passed on as NaN. A missing or non-finite Dx or Dy counts
        // as 0 before being added to the center.
        return HandStampArt.TransformOf(art.Scale ?? double.NaN, art.Rotation ?? double.NaN,
            center.X + Finite(art.Dx), center.Y + Finite(art.Dy));
    }

    /// <summary>单个件在纹样变换下的区域。</summary>
    public static Paths64 ItemRegion(CookieCutterItem item, NapkinRingArtSpec art, (double X, double Y) center)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(art);
        // A missing line width is passed on as NaN for the item's own width rules to resolve.
        return CookieCutterPattern.ItemRegion(item, TransformOf(art, center), art.LineWidth ?? double.NaN);
    }

    /// <summary>件的实际线宽。</summary>
    public static double ItemWidth(CookieCutterItem item, NapkinRingArtSpec art)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(art);
        return item.EffectiveWidth(art.LineWidth ?? double.NaN);
    }

    /// <summary>边饰带：把牌体向内收 <paramref name="inset"/> 得到外边，再收 <paramref name="width"/>
    /// 得到内边，两段之间的条带；再减去外扩 max(<paramref name="margin"/>, <see cref="BorderClearance"/>)
    /// 的内孔与根部。</summary>
    public static Paths64 Border(Paths64 core, Paths64 root, Paths64 disk, double inset, double width, double margin)
    {
        ArgumentNullException.ThrowIfNull(core);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(disk);
        // A non-finite inset falls back to 0. A non-finite width or margin makes the band empty,
        // as does a missing width from Compute.
        var bi = double.IsFinite(inset) ? inset : 0d;
        if (!double.IsFinite(width) || !double.IsFinite(margin)) return new Paths64();
        return NapkinRingGeometryCache.Region(
            "border|" + NapkinRingGeometryCache.GeoKey(core) + "|" + NapkinRingGeometryCache.GeoKey(root) + "|" +
            NapkinRingGeometryCache.GeoKey(disk) + "|" +
            NapkinRingGeometryCache.Num(bi) + "," + NapkinRingGeometryCache.Num(width) + "," +
            NapkinRingGeometryCache.Num(margin),
            () =>
            {
                var c = NapkinRingPlanar.Clean(core);
                // An inset at or below 1e-12 uses the raw core as the outer edge, but the inner
                // edge is always offset from the cleaned core by -(inset+width).
                var outer = bi > 1e-12 ? NapkinRingGeometryCache.Offset(c, -bi) : core;
                var inner = NapkinRingGeometryCache.Offset(c, -(bi + width));
                // If the inner edge collapses, the whole outer region becomes the band, and if the
                // outer one collapses the band is empty. For a 40×30 core with inset 1 and width
                // 2, the band lies between 38×28 and 34×24.
                var ring = outer.Count > 0 ? inner.Count > 0 ? CookieCutterPlanar.Difference(outer, inner) : outer : new Paths64();
                if (ring.Count == 0) return new Paths64();
                // The keepout grows by at least BorderClearance, so margin 0.2 grows it by 0.4 and
                // margin 1 grows it by 1.
                return CookieCutterPlanar.Difference(ring, NapkinRingGeometryCache.Offset(
                    CookieCutterPlanar.Union(disk, root), Math.Max(margin, BorderClearance)));
            });
    }

    /// <summary>求全部内容：纹样、文字、边饰带、它们的合并区域以及问题列表。
    /// <paramref name="store"/> 传给文字排版。</summary>
    public static NapkinRingContentResult Compute(
        NapkinRingSpec spec,
        NapkinRingChain chain,
        NapkinRingPlaqueShape plaque,
        Paths64 disk,
        HandStampTextGlyphs glyphs,
        bool store = true,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(plaque);
        ArgumentNullException.ThrowIfNull(disk);
        var issues = new List<NapkinRingModelIssue>();

        void Issue(string code, string level, string message, string field) =>
            issues.Add(new NapkinRingModelIssue(code, level, message, field));

        // The allowed region is rebuilt from the plaque and disk given as arguments, not from the
        // spec's own FaceDomains.
        var allowed = Allowed(plaque.Core, plaque.Root, disk, chain.M);
        var zones = Zones(spec.Layout, allowed);
        var center = ArtCenter(zones, chain);
        var artOn = spec.Art.On;
        var nameOn = spec.Name.On;
        // A missing area is an error only when art or name is switched on.
        if (zones is null && (artOn || nameOn))
            Issue("noArea", "error", NapkinRingParameterResolver.Phrase("noArea"), "q.H");

        // Cancellation is checked between stages and throws OperationCanceledException, discarding
        // the partial result.
        token.ThrowIfCancellationRequested();

        // 纹样
        var parts = new List<NapkinRingPart>();
        var art = new Paths64();
        if (artOn)
        {
            var items = spec.Art.Items;
            // Item regions are built even when zones is null, because the center then falls back
            // to the chain midline.
            var itemRegions = items.Select(it => ItemRegion(it, spec.Art, center)).ToArray();
            if (!itemRegions.Any(r => r.Count > 0))
                Issue("noArt", "warn", NapkinRingParameterResolver.Phrase("noArt"), null!);
            else
            {
                // Parts keep item order and skip items whose region came out empty.
                for (var ii = 0; ii < items.Count; ii++)
                    if (itemRegions[ii].Count > 0)
                        parts.Add(new NapkinRingPart("item:" + items[ii].Id, NapkinRingPartKind.Item,
                            itemRegions[ii], items[ii].Name) { Item = items[ii] });
                art = CookieCutterPlanar.Union(parts.Select(p => p.Region));
                // Only line items with an effective width below 0.6 mm (1e-9 tolerance) are
                // flagged, and at most the first two of them.
                foreach (var it in items.Where(it => it.IsLine && ItemWidth(it, spec.Art) < 0.6 - 1e-9).Take(2))
                    issues.Add(new NapkinRingModelIssue("lineThin", "warn",
                        NapkinRingParameterResolver.Phrase("lineThin", it.Name,
                            NapkinRingParameterResolver.R(ItemWidth(it, spec.Art), 3), NapkinRingParameterResolver.R(0.6, 2)), "k.w")
                    { Item = it.Id, Width = ItemWidth(it, spec.Art) });
            }
        }

        token.ThrowIfCancellationRequested();

        // 文字
        var nameLayout = NapkinRingNameLayout.None;
        var text = new Paths64();
        // Text needs zones; with none, the layout stays None and text stays empty.
        if (nameOn && zones is not null)
        {
            var textArea = zones.Text;
            // Outside layout "c", the art is offset outward by ArtGap and cut from the text area.
            // If that removes everything, the uncut area is kept.
            if (art.Count > 0 && spec.Layout != "c")
            {
                var shrunk = NapkinRingGeometryCache.Offset(art, ArtGap);
                var cleared = CookieCutterPlanar.Difference(textArea, shrunk);
                if (cleared.Count > 0) textArea = cleared;
            }
            // The store flag is handed unchanged to text layout.
            nameLayout = NapkinRingText.Layout(spec.Name, glyphs, textArea, store);
            // 自动字高找不到能放下的字号时报错。
            if (nameLayout.Auto && nameLayout.Fit is { Ok: false } && nameLayout.Missing.Count == 0 &&
                nameLayout.State != HandStampTextLineState.Pending)
                issues.Add(new NapkinRingModelIssue("textFit", "error",
                    NapkinRingParameterResolver.Phrase("textFit", spec.Name.Text, NapkinRingParameterResolver.R(spec.Name.MinHeight ?? double.NaN, 1)),
                    "t1.s"));
            // Font unavailable, missing glyphs and inked text are exclusive branches, so a font
            // failure hides glyph errors and any error skips placing glyphs.
            if (nameLayout.FontUnavailable)
                issues.Add(new NapkinRingModelIssue("srcMissing", "error",
                    NapkinRingParameterResolver.Phrase("srcMissing", spec.Name.Font), "t1.f")
                { Font = spec.Name.Font });
            else if (nameLayout.Missing.Count > 0)
            {
                // The message lists at most six missing characters, but the issue carries the full
                // list.
                var glyphList = string.Concat(
                    nameLayout.Missing.Take(6).Select(m => NapkinRingParameterResolver.Phrase("glyphMissing.item", m.Scalar)));
                issues.Add(new NapkinRingModelIssue("glyphMissing", "error",
                    NapkinRingParameterResolver.Phrase("glyphMissing", glyphList, spec.Name.Font),
                    "t1.s") { Missing = nameLayout.Missing });
            }
            else if (nameLayout.HasInk)
            {
                text = nameLayout.Region;
                // Each glyph label uses a 1-based position; index 0 with scalar "A" gives 「A」（第 1
                // 字）.
                foreach (var g in nameLayout.Glyphs)
                    parts.Add(new NapkinRingPart(g.Key, NapkinRingPartKind.Glyph, g.Region,
                            Phrase("part.glyph", g.Scalar, (g.Index + 1).ToString(CultureInfo.InvariantCulture)))
                        { Index = g.Index, Character = g.Scalar });
                // 手动字高时检查文字是否超出可用域。
                if (!nameLayout.Auto && !NapkinRingText.Fits(text, allowed.Count > 0 ? allowed : plaque.Core))
                    Issue("textOut", "error",
                        NapkinRingParameterResolver.Phrase("textOut", NapkinRingParameterResolver.R(
                            nameLayout.Height ?? double.NaN, 2), NapkinRingParameterResolver.R(nameLayout.InkWidth, 2), NapkinRingParameterResolver.R(nameLayout.InkHeight, 2)),
                        "t1.h");
                // 文字与纹样重叠时提醒。
                if (art.Count > 0 && CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(text, art)) > 1e-6)
                    Issue("artOverlap", "warn", NapkinRingParameterResolver.Phrase("artOverlap"), "t1.dx");
            }
        }

        token.ThrowIfCancellationRequested();

        // 边饰带
        var border = new Paths64();
        if (spec.Border.On)
        {
            // Missing inset or width becomes NaN here, which Border turns into inset 0 or an empty
            // band.
            border = Border(plaque.Core, plaque.Root, disk, spec.Border.Inset ?? double.NaN,
                spec.Border.Width ?? double.NaN, chain.M);
            if (border.Count == 0)
                Issue("noBorder", "warn", NapkinRingParameterResolver.Phrase("noBorder"), "bd.i");
        }

        // Empty regions are skipped, and a single mark is returned as it is without a union call.
        var marks = new[] { text, art, border }.Where(r => r.Count > 0).ToList();
        var union = marks.Count == 0
            ? new Paths64()
            : marks.Count == 1 ? marks[0] : CookieCutterPlanar.Union(marks);
        return new NapkinRingContentResult(allowed, zones, center, nameLayout, text, art, border, union,
            parts.AsReadOnly(), issues.AsReadOnly());
    }

    /// <summary>从图元库读取一件图形，缩放进 <paramref name="allowed"/> 的包络盒并居中；
    /// 没有可用域时用 <see cref="DefaultBox"/>。坐标保留 4 位小数。</summary>
    public static NapkinRingGraphicAdoption Adopt(string key, Paths64? allowed, string layout,
        HandStampGraphicStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        var surface = store ?? HandStampGraphicStore.Embedded;
        var ns = HandStampGraphics.NamespaceOf(key);
        // A first read at scale 0.05 only measures the graphic. A missing graphic or a zero-size
        // box fails with the first diagnostic or "noBounds".
        var probe = surface.Read(key, 0.05);
        if (!probe.Available || probe.Svg?.Bounds is not { Width: > 0, Height: > 0 } box)
            return new NapkinRingGraphicAdoption(false, key, ns, Array.Empty<CookieCutterItem>(), 0d, 0.05,
                probe.Diagnostics.Count > 0 ? probe.Diagnostics[0].Detail : "noBounds");
        // Without an allowed region, the 20×16 DefaultBox is the target.
        var bounds = allowed is { Count: > 0 }
            ? CookieCutterPlanar.Bounds(allowed)!.Value
            : DefaultBox;
        // In "lr" the graphic takes 34% of the width and in "tb" 42% of the height; other axes and
        // layouts take 70%. Bounds of 50×30 with a 100×80 graphic in "c" give min(0.35, 0.2625) =
        // 0.2625.
        var portionWidth = layout == "lr" ? 0.34 : 0.7;
        var portionHeight = layout == "tb" ? 0.42 : 0.7;
        var scale = Math.Min(bounds.Width * portionWidth / box.Width, bounds.Height * portionHeight / box.Height);
        // The read scale is inverse to the fit scale so curve flattening stays about 0.02 mm after
        // scaling. For 0.2625 that is 0.0762 before TwoSignificant.
        var readScale = CookieCutterAssetStore.TwoSignificant(0.02 / scale);
        var read = surface.Read(key, readScale);
        if (!read.Available || read.Svg is null)
            return new NapkinRingGraphicAdoption(false, key, ns, Array.Empty<CookieCutterItem>(), 0d, readScale,
                read.Diagnostics.Count > 0 ? read.Diagnostics[0].Detail : null);
        // Points are moved to the graphic's box center, scaled, and rounded to 4 decimals. Item
        // ids are namespace "/" element name, and any fill rule other than "evenodd" becomes
        // "nonzero".
        var c = box.Center;
        var items = read.Svg.Fills.Select(f => CookieCutterItem.Fill(ns + "/" + ElementName(f.ElementId), ns,
            f.Rings.Select(r => r.Select(q => new CookieCutterPoint(Fixed4((q.X - c.X) * scale), Fixed4((q.Y - c.Y) * scale)))),
            f.Rule == "evenodd" ? "evenodd" : "nonzero")).ToArray();
        return new NapkinRingGraphicAdoption(true, key, ns, Array.AsReadOnly(items), scale, readScale, null);
    }

    /// <summary>把 <see cref="AdoptInto"/> 包成图元采用委托。</summary>
    public static NapkinRingGraphicAdopter Adopter(HandStampGraphicStore? store = null) =>
        (values, key) => AdoptInto(values, key, store);

    /// <summary>采用一件库图形后的新参数值集；采用失败时返回 null。</summary>
    public static Dictionary<string, TemplateParameterValue>? AdoptInto(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string graphicKey,
        HandStampGraphicStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(graphicKey);
        // The values are resolved into a spec only to find the current allowed region and layout.
        var spec = NapkinRingParameterResolver.Resolve(values, null);
        var (_, _, allowed, _) = FaceDomains(spec);
        // An empty allowed region is passed as null so Adopt falls back to DefaultBox.
        var adoption = Adopt(graphicKey, allowed is { Count: > 0 } ? allowed : null, spec.Layout, store);
        if (!adoption.Ok) return null;
        // The copy keeps every other value with ordinal keys. It switches art on from the library
        // and resets offset to 0, scale to 100 and rotation to 0.
        return new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal)
        {
            ["i.items"] = new TemplateTextValue(NapkinRingParameterResolver.FormatItems(adoption.Items)),
            ["i.lib"] = new TemplateTextValue(graphicKey),
            ["i.src"] = new TemplateEnumValue("lib"),
            ["i.on"] = new TemplateBooleanValue(true),
            ["i.dx"] = new TemplateNumberValue(0),
            ["i.dy"] = new TemplateNumberValue(0),
            ["i.sc"] = new TemplateNumberValue(100),
            ["i.rot"] = new TemplateNumberValue(0),
        };
    }

    /// <summary>切换件的类型：描边转为填充或填充转为描边。</summary>
    public static CookieCutterToggleResult ToggleKind(CookieCutterItem item) =>
        NapkinRingParameterResolver.ToggleItemKind(item);

    /// <summary>没有可用域时的默认纹样盒。</summary>
    public static CookieCutterBounds DefaultBox { get; } = new(-10, 10, -8, 8);

    /// <summary>本类自带的短语模板；其它键原样作模板，按位置替换 {n} 占位符。</summary>
    public static string Phrase(string key, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Only "part.glyph" has a built-in template; any other key is used as its own template.
        // {i} is replaced literally by the invariant string of argument i.
        var result = key == "part.glyph" ? "「{0}」（第 {1} 字）" : key;
        for (var i = 0; i < args.Length; i++)
            result = result.Replace("{" + i.ToString(CultureInfo.InvariantCulture) + "}",
                Convert.ToString(args[i], CultureInfo.InvariantCulture), StringComparison.Ordinal);
        return result;
    }

    private static string ElementName(string id)
    {
        // A leading '#' is dropped and only the text after the last '/' is kept, so "#a/b/leaf"
        // gives "leaf".
        var s = id.StartsWith('#') ? id[1..] : id;
        var k = s.LastIndexOf('/');
        return k >= 0 ? s[(k + 1)..] : s;
    }

    /// <summary>四位小数；-0 落成 0。</summary>
    private static double Fixed4(double v)
    {
        // Rounding goes through the "F4" invariant string. -0.00001 parses back as -0, which
        // compares equal to 0 and is returned as +0.
        var r = double.Parse(v.ToString("F4", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return r == 0 ? 0d : r;
    }

    /// <summary>
    /// Null, NaN and infinite offsets all count as 0.
    /// </summary>
    private static double Finite(double? v) => v is { } x && double.IsFinite(x) ? x : 0d;
}
