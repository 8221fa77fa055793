/*
 * Turns a pattern's line items, fill items and requirement text into closed integer regions and
 * merges them into one pattern region. Build drives it: it asks ItemRegion and LayoutText for each
 * part's region, unions them, then checks the union against the base plate and appends issues.
 * Strokes come from Stroke, which uses Dot for single points, and results are shared through
 * CookieCutterGeometryCache under keys built from every input that shapes them. Cancellation is
 * checked between the costly stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.CookieCutterParameterResolver;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// パターン部。項目の閉じた領域と要件テキストの字の領域を内側変換のもとに置いて結合し、
/// 母体の板に対する判定（はみ出し・余白・重なり・線の細さ・うすい箇所・割れる箇所・切れ端）を出す。
/// </summary>
public static class CookieCutterPattern
{
    /// <summary>項目の閉じた領域（線は太さで膨らませ、塗りは輪の領域）。結果はキャッシュする。</summary>
    public static Paths64 ItemRegion(CookieCutterItem item, CookieCutterInnerTransform transform, double globalWidth)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The key joins the item's JSON, the transform key and the global width, so the same item
        // under the same transform and width reuses the stored region.
        return CookieCutterGeometryCache.Region(
            "item|" + item.Json + "|" + transform.Key + "|" + CookieCutterParameterResolver.RoundTrip(globalWidth),
            () => ItemRegionCore(item, transform, globalWidth));
    }

    private static Paths64 ItemRegionCore(CookieCutterItem item, CookieCutterInnerTransform t, double globalWidth)
    {
        if (item.IsLine)
        {
            double w = item.EffectiveWidth(globalWidth);
            // A non-positive, NaN or infinite width, an item with no points, or non-finite
            // geometry yields an empty region rather than an error.
            if (!(w > 0.0) || !double.IsFinite(w) || item.Points.Count < 1 || !item.GeometryFinite)
            {
                return [];
            }

            // Sub-paths count only on closed items and only when they have at least three points;
            // open items always take the single-stroke path.
            var subsRaw = item.Closed ? item.Subs.Where(s => s is { Count: >= 3 }).ToArray() : Array.Empty<IReadOnlyList<CookieCutterPoint>>();
            var centers = item.Points.Select(t.Apply).ToArray();
            if (subsRaw.Length == 0)
            {
                return Stroke(centers, w, item.Closed);
            }

            var subs = subsRaw.Select(s => s.Select(t.Apply).ToArray()).ToArray();
            // In this branch the main center line is also stroked as closed, and each sub-path
            // gets its own ring stroke before everything is unioned.
            return CookieCutterPlanar.Union(new[] { centers }.Concat(subs).Select(s => Stroke(s, w, true)));
        }

        if (item.IsFill)
        {
            if (!item.GeometryFinite)
            {
                return [];
            }

            // Rings under three points are dropped; the even-odd flag picks the fill rule, so
            // nested rings become holes or stay solid.
            var rings = item.Rings.Where(r => r.Count >= 3).Select(r => r.Select(t.Apply).ToArray()).ToArray();
            return rings.Length == 0
                ? []
                : CookieCutterPlanar.Region(rings, item.EvenOdd ? FillRule.EvenOdd : FillRule.NonZero);
        }

        // An item that is neither a line nor a fill contributes no area.
        return [];
    }

    /// <summary>中心線を太さ width の閉じた領域にする。1 点は円、開いた線は往復の外形、閉じた線は内外二つの外形から作る。</summary>
    public static Paths64 Stroke(IReadOnlyList<CookieCutterPoint> points, double width, bool closed)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (!(width > 0.0) || !double.IsFinite(width))
        {
            return [];
        }

        var pts = new List<CookieCutterPoint>();
        foreach (CookieCutterPoint p in points)
        {
            // Consecutive points closer than 1e-9 are collapsed, so repeated clicks do not produce
            // zero-length segments.
            if (pts.Count == 0 || Math.Sqrt(((p.X - pts[^1].X) * (p.X - pts[^1].X)) + ((p.Y - pts[^1].Y) * (p.Y - pts[^1].Y))) > 1e-9)
            {
                pts.Add(p);
            }
        }

        if (pts.Count == 0)
        {
            return [];
        }

        double half = width / 2.0;
        const double tol = 0.01;
        // A closed path whose last point repeats the first loses the duplicate, so the ring is not
        // given a degenerate closing edge.
        if (closed && pts.Count > 2 && Math.Sqrt(((pts[0].X - pts[^1].X) * (pts[0].X - pts[^1].X)) + ((pts[0].Y - pts[^1].Y) * (pts[0].Y - pts[^1].Y))) < 1e-9)
        {
            pts.RemoveAt(pts.Count - 1);
        }

        var segs = new List<IReadOnlyList<CookieCutterPoint>>();
        if (pts.Count == 1)
        {
            segs.Add(Dot(pts[0], half, tol));
        }
        else if (!closed || pts.Count < 3)
        {
            // An open chain is turned into an out-and-back loop: for A,B,C,D the list becomes
            // A,B,C,D,C,B, which offsets as one outline around both sides of the line.
            var chainPts = new List<CookieCutterPoint>(pts);
            for (int i = pts.Count - 2; i >= 1; i--)
            {
                chainPts.Add(pts[i]);
            }

            segs.Add(CookieCutterShapes.RawOffset(chainPts, half, tol));
        }
        else
        {
            // The ring is first put in counter-clockwise order, then offset in both orientations;
            // the two raw outlines are merged below with the Positive fill rule.
            IReadOnlyList<CookieCutterPoint> ccw = CookieCutterPlanar.Ccw(pts);
            segs.Add(CookieCutterShapes.RawOffset(ccw, half, tol));
            segs.Add(CookieCutterShapes.RawOffset(ccw.Reverse().ToArray(), half, tol));
        }

        var pieces = new Paths64();
        foreach (IReadOnlyList<CookieCutterPoint> s in segs)
        {
            // Offsets that collapse to fewer than three points, before or after conversion to
            // integer paths, are skipped.
            if (s.Count < 3)
            {
                continue;
            }

            Path64 p = CookieCutterPlanar.ToPath(s);
            if (p.Count >= 3)
            {
                pieces.Add(p);
            }
        }

        // If every piece was skipped the stroke is empty; otherwise the pieces are unioned,
        // simplified and normalized under NonZero.
        return pieces.Count == 0
            ? []
            : CookieCutterPlanar.Normalize(Clipper.SimplifyPaths(Clipper.Union(pieces, FillRule.Positive), 107.3741824), FillRule.NonZero);
    }

    /// <summary>点を半径 r の多角形にする（弦の誤差 tol、刻みは最大 45°）。</summary>
    private static List<CookieCutterPoint> Dot(CookieCutterPoint c, double r, double tol)
    {
        // The step is the angle whose chord deviates from the arc by tol; for r = 0.5 and tol =
        // 0.01, acos(0.98) ≈ 0.2003, so the step ≈ 0.40 rad.
        double step = r <= tol ? Math.PI / 2.0 : 2.0 * Math.Acos(Math.Max(-1.0, 1.0 - (tol / r)));
        // The step is capped at 45°, so at least eight sides result; the r = 0.5 example gives
        // ceil(6.283 / 0.40) = 16 sides of 22.5°.
        int n = Math.Max(1, (int)Math.Ceiling((Math.PI * 2.0) / Math.Min(step, 45.0 * (Math.PI / 180.0))));
        double a = (Math.PI * 2.0) / n;
        var ring = new List<CookieCutterPoint> { new(c.X + r, c.Y) };
        for (int i = 1; i < n; i++)
        {
            ring.Add(new(c.X + (r * Math.Cos(a * i)), c.Y + (r * Math.Sin(a * i))));
        }

        return ring;
    }

    // ============================================================
    // 17 要件テキストの領域（cc.text）
    // ============================================================

    /// <summary>
    /// 要件テキストの領域（cc.text）。本文の字の外形を、本文と参照のうち高い方が <c>text.Height</c> になるよう縮尺し、
    /// 本文の枠の中央を基点に回転・移動したうえで内側変換にかける。本文の外形がない入力は null。結果はキャッシュする。
    /// </summary>
    public static CookieCutterTextLayout? LayoutText(CookieCutterTextSpec text, CookieCutterTextInput input, CookieCutterInnerTransform transform)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(input);
        // 本文の外形がない入力は配置しない。
        if (input.Main is null)
        {
            // Missing main outlines return null without touching the cache.
            return null;
        }

        // The key covers the text input key, height, position, rotation and transform, so changing
        // any of them lays the text out again.
        return CookieCutterGeometryCache.Text(
            "text|" + input.Key + "|" + CookieCutterParameterResolver.RoundTrip(text.Height) + ","
                + CookieCutterParameterResolver.RoundTrip(text.X) + "," + CookieCutterParameterResolver.RoundTrip(text.Y) + ","
                + CookieCutterParameterResolver.RoundTrip(text.Rotation) + "|" + transform.Key,
            () => LayoutTextCore(text, input, transform));
    }

    private static CookieCutterTextLayout? LayoutTextCore(CookieCutterTextSpec text, CookieCutterTextInput input, CookieCutterInnerTransform t)
    {
        TemplateTextOutline main = input.Main!;
        // Only contours with at least three points feed the bounding box, the same ones later
        // mapped to regions.
        CadVector2[] mainPts = main.Clusters
            .SelectMany(c => c.Contours)
            .Where(r => r.Length >= 3)
            .SelectMany(r => r)
            .ToArray();
        if (mainPts.Length == 0)
        {
            return null;
        }

        double minX = mainPts.Min(p => p.X);
        double maxX = mainPts.Max(p => p.X);
        double minY = mainPts.Min(p => p.Y);
        double mainH = mainPts.Max(p => p.Y) - minY;
        double refH = 0.0;
        foreach (TemplateTextOutline r in input.References)
        {
            CadVector2[] pts = r.Clusters
                .SelectMany(c => c.Contours)
                .Where(c => c.Length >= 3)
                .SelectMany(c => c)
                .ToArray();
            if (pts.Length != 0)
            {
                // Reference outlines only affect the height used for scaling; they are never
                // drawn.
                refH = Math.Max(refH, pts.Max(p => p.Y) - pts.Min(p => p.Y));
            }
        }

        // 規格の高さを、本文と参照のうち大きい方へあてはめる。
        double targetH = text.Height;
        // Example: height 10, main glyphs 700 units tall and references 800 gives sc = 0.0125; if
        // both heights are zero sc is infinite and the check below returns null.
        double sc = targetH / Math.Max(mainH, refH);
        if (!double.IsFinite(sc) || sc <= 0.0)
        {
            return null;
        }

        double advance = maxX - minX;
        double fw = advance * sc;
        double fh = mainH * sc;
        // The origin is the centre of the scaled main box, so rotation and placement turn about
        // the middle of the text rather than its corner.
        double ox = (minX * sc) + (fw / 2.0);
        double oy = (minY * sc) + (fh / 2.0);
        // Non-finite position or rotation values fall back to zero instead of poisoning every
        // mapped point.
        double tx = double.IsFinite(text.X) ? text.X : 0.0;
        double ty = double.IsFinite(text.Y) ? text.Y : 0.0;
        double tr = double.IsFinite(text.Rotation) ? text.Rotation : 0.0;

        CookieCutterPoint Map(double x, double y)
        {
            // Each point is scaled, shifted so the box centre sits at zero, rotated by tr and
            // moved to (tx, ty) at unit scale, then passed through the inner transform.
            CookieCutterPoint basic = CookieCutterInnerTransform.Map(new CookieCutterPoint((x * sc) - ox, (y * sc) - oy), 1.0, tr, tx, ty);
            return t.Apply(basic);
        }

        // 字ごとの領域（NonZero）を作り、最後に合併する。
        var clusters = new List<Paths64>();
        foreach (TemplateGlyphCluster c in main.Clusters)
        {
            IReadOnlyList<CookieCutterPoint>[] group = c.Contours.Where(r => r.Length >= 3).Select(r => (IReadOnlyList<CookieCutterPoint>)r.Select(p => Map(p.X, p.Y)).ToArray()).ToArray();
            if (group.Length == 0)
            {
                continue;
            }

            // Each glyph cluster is filled with NonZero on its own, so overlapping contours within
            // one glyph merge before clusters are unioned.
            Paths64 one = CookieCutterPlanar.Region(group, FillRule.NonZero);
            if (one.Count > 0)
            {
                clusters.Add(one);
            }
        }

        // The layout is returned even when no cluster has area, with an empty region plus the
        // scaled width, height and scale.
        return new CookieCutterTextLayout(clusters.Count == 0 ? [] : CookieCutterPlanar.Union(clusters), fw, fh, sc);
    }

    // ============================================================
    // 17 パターン（cc.col）
    // ============================================================

    /// <summary>cc.col。パターンの領域を組み、母体の板に対する判定を <paramref name="issues"/> へ足す。</summary>
    public static CookieCutterPatternResult Build(CookieCutterSpec spec, CookieCutterTextInput? text, Paths64 basePlate, List<CookieCutterIssue> issues, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(basePlate);
        ArgumentNullException.ThrowIfNull(issues);

        CookieCutterInnerTransform t = CookieCutterInnerTransform.Of(spec.Inner);
        // When the item list is unreadable, no items are processed and the list stays empty.
        var items = new List<CookieCutterItemRegion>(spec.Inner.ItemsReadable ? spec.Inner.Items.Count : 0);
        foreach (CookieCutterItem it in spec.Inner.ItemsReadable ? spec.Inner.Items : Array.Empty<CookieCutterItem>())
        {
            token.ThrowIfCancellationRequested();
            Paths64 reg = ItemRegion(it, t, spec.Inner.Width);
            // Each region is stored with its area so overlap and thin-line checks reuse it without
            // recomputing.
            items.Add(new CookieCutterItemRegion(it, reg, CookieCutterPlanar.Area(reg)));
        }

        CookieCutterTextLayout? textLayout = null;
        var textPending = false;
        IReadOnlyList<string> missing = Array.Empty<string>();
        if (spec.Text.On)
        {
            if (text is null)
            {
                // Text switched on but no input marks the text as pending; no issue is added and
                // no text region joins the pattern.
                textPending = true;
            }
            else if (text.Missing.Count > 0)
            {
                missing = text.Missing;
                // Any missing glyph blocks layout entirely; the missing names are reported joined
                // by "、".
                issues.Add(CookieCutterIssue.Create("glyphMissing", null, "t.s", [spec.Text.Text, string.Join("、", text.Missing)], null, default));
            }
            else
            {
                textLayout = LayoutText(spec.Text, text, t);
            }
        }

        token.ThrowIfCancellationRequested();
        var parts = items.Where(r => r.Region.Count > 0).Select(r => r.Region).ToList();
        if (textLayout?.Region is { Count: > 0 } tr)
        {
            parts.Add(tr);
        }

        // The union is cached under the joined geometry keys of the parts, in their order.
        Paths64 region = parts.Count == 0
            ? []
            : CookieCutterGeometryCache.Region("union|" + string.Join("§", parts.Select(CookieCutterGeometryCache.GeoKey)), () => CookieCutterPlanar.Union(parts));
        double area = CookieCutterPlanar.Area(region);
        double sum = parts.Sum(CookieCutterPlanar.Area);
        // Union area below the sum of part areas means parts overlap: parts of 10 and 8 with a
        // union of 15 leave 3 shared, above 1e-4, so patOverlap is raised.
        if (parts.Count > 1 && sum - area > 1e-4)
        {
            issues.Add(CookieCutterIssue.Create("patOverlap", null, "k.w", [R(area, 3), R(sum, 3)], null, default));
        }

        CookieCutterNecks? diag = null;
        var lineThin = new List<string>();
        if (region.Count == 0)
        {
            issues.Add(CookieCutterIssue.Create("patEmpty", null, "i.src", Array.Empty<string>(), null, default));
        }
        else
        {
            // The part of the pattern outside the base plate is measured first; its first piece's
            // centroid locates the issue.
            Paths64 outside = CookieCutterPlanar.Difference(region, basePlate);
            double outsideArea = CookieCutterPlanar.Area(outside);
            if (outsideArea > 1e-6)
            {
                CookieCutterPoint at = FirstCentroid(outside);
                issues.Add(CookieCutterIssue.Create("patOut", null, "i.dx", [R(outsideArea, 3), R(at.X, 1), R(at.Y, 1)], null, default) with { At = at, Area = outsideArea });
            }
            else
            {
                double margin = spec.Inner.Margin;
                // The margin test runs only when nothing lies outside; a margin of about zero
                // compares against the plate itself, otherwise against the plate shrunk inward by
                // the margin.
                Paths64 marginArea = margin > 1e-9 ? CookieCutterGeometryCache.Offset(basePlate, -margin) : basePlate;
                Paths64 intoMargin = CookieCutterPlanar.Difference(region, marginArea);
                double intoMarginArea = CookieCutterPlanar.Area(intoMargin);
                if (intoMarginArea > 1e-6)
                {
                    CookieCutterPoint at = FirstCentroid(intoMargin);
                    issues.Add(CookieCutterIssue.Create("patMargin", null, "k.m", [R(margin, 2), R(intoMarginArea, 3), R(at.X, 1), R(at.Y, 1)], null, default) with { At = at, Area = intoMarginArea });
                }
            }

            token.ThrowIfCancellationRequested();
            // Neck detection runs on the whole merged region, and its result is returned as Thin
            // even when no issues follow from it.
            diag = CookieCutterModel.Necks(region, 0.39999900000000005);

            // ct.lineThin（線の細さ）。
            var thinItems = items
                .Where(r => r.Item is { IsLine: true, Width: > 0.0 } line && line.Width.Value < 0.7999999000000001)
                .ToList();
            // Every thin item's id is recorded, but only the first three get issues below.
            lineThin.AddRange(thinItems.Select(r => r.Item.Id));
            foreach (CookieCutterItemRegion r in thinItems.Take(3))
            {
                CookieCutterItem it = r.Item;
                double width = it.Width!.Value;
                // The source-width phrase is added only when the source width equals the effective
                // width within 1e-9; otherwise the argument is an empty string.
                string src = it.SourceWidth is double sw && Math.Abs(sw - width) <= 1e-9
                    ? CookieCutterParameterResolver.Phrase("lineThin.src", R(sw, 3))
                    : "";
                CookieCutterPoint? at = r.Region.Count > 0 ? FirstCentroid(r.Region) : null;
                issues.Add(CookieCutterIssue.Create("lineThin", null, "k.w", [it.Name, R(width, 3), R(0.8, 2), src], null, default) with { At = at, Subject = it.Id });
            }

            // ct.patThin（うすい箇所）。細い線の項目の中の箇所は除き、2 件まで。
            foreach (CookieCutterNeck x in diag.Gone.Where(x => !thinItems.Any(r => r.Region.Count > 0 && CookieCutterPlanar.Contains(r.Region, x.At))).Take(2))
            {
                issues.Add(CookieCutterIssue.Create("patThin", null, "k.w", [R(x.At.X, 1), R(x.At.Y, 1), R(0.8, 2), R(x.Area, 3)], null, default) with { At = x.At, Area = x.Area });
            }

            // ct.patNeck（割れる箇所）。2 件まで。
            foreach (CookieCutterNeck x in diag.Necks.Take(2))
            {
                issues.Add(CookieCutterIssue.Create("patNeck", null, "k.w", [R(x.At.X, 1), R(x.At.Y, 1), R(0.8, 2), R(x.Area, 3)], null, default) with { At = x.At, Area = x.Area });
            }

            // ct.patIsland（切れ端）。外形の面積が 1 mm² 未満のもの、2 件まで。
            foreach (CookieCutterPiece x in CookieCutterPlanar.Pieces(region).Where(x => Math.Abs(CookieCutterPlanar.SignedArea(x.Outer)) < 1.0).Take(2))
            {
                CookieCutterPoint c = CookieCutterPlanar.Centroid(x.Outer);
                double areaIsland = Math.Abs(CookieCutterPlanar.SignedArea(x.Outer));
                issues.Add(CookieCutterIssue.Create("patIsland", null, "k.w", [R(c.X, 1), R(c.Y, 1), R(areaIsland, 3)], null, default) with { At = c, Area = areaIsland });
            }
        }

        // The result carries the item regions, text state, merged region, both areas and the thin
        // diagnostics so later stages need not rebuild them.
        return new CookieCutterPatternResult
        {
            Items = items,
            Text = textLayout,
            TextPending = textPending,
            Missing = missing,
            Region = region,
            Area = area,
            SumArea = sum,
            PartCount = parts.Count,
            Thin = diag,
            LineThin = lineThin
        };
    }

    private static CookieCutterPoint FirstCentroid(Paths64 region)
    {
        IReadOnlyList<CookieCutterPiece> pieces = CookieCutterPlanar.Pieces(region);
        // An empty region yields the default point, so issues still get a location value.
        return pieces.Count > 0 ? CookieCutterPlanar.Centroid(pieces[0].Outer) : default;
    }
}
