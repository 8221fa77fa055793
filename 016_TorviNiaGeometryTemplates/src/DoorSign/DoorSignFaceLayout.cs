/*
 * Lays out one face of a door sign. It resolves the face's content, takes the largest rectangle
 * inside the safe region (mirrored for the back face), scales and places the optional pattern, and
 * fits a title and optional subtitle into the space that is left. Layout drives every step: its
 * local TryPlace measures the text group through GroupSize and LineWidth, builds outlines through
 * Group and Line, then checks that text and pattern lie inside the safe region and stay 2 mm
 * apart. Custom sizing tries the given heights once, while auto sizing binary-searches the title
 * height and then steps down by 0.05 mm. A failure throws DoorSignGenerationException carrying a
 * fix string; on success Assemble records measurements and mirrors back-face geometry.
 */
using System.Globalization;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.DoorSign;

/// <summary>ARCH-004 §2.9 门牌单面内容布局（S03-004）。</summary>
/// <remarks>
/// 图案按长边 PatternSize 缩放、旋转后放置；文字按行排版，与图案保持 2 mm 间隔，且须落在安全区内。
/// 自定义字号超出文字区时直接报错，不自动缩小；自适应字号先二分求能装下的最大主标题高，
/// 再按 0.05 mm 步长向下试排，低于 3 mm 时报错并给出修复候选。反面在镜像后的安全区内校验。
/// </remarks>
public static class DoorSignFaceLayout
{
    /// <summary>图案外包与文字之间的间隔 2 mm。</summary>
    private const double PatternGap = 2.0;

    /// <summary>文字与图案之间的保留带 2 mm。</summary>
    private const double TextPatternClearance = 2.0;

    /// <summary>
    /// Upper bound in mm of the auto-size binary search on the title height; the lower bound is the
    /// 3 mm minimum.
    /// </summary>
    private const double AutoMaximum = 40.0;

    /// <summary>自适应档副标题 = 主标题高 × 0.55（互锁 §2.9.3）。</summary>
    private const double SubRatio = 0.55;

    /// <param name="structure">制品结构（安全区与外廓）。</param>
    /// <param name="token">取消令牌；自适应试排时逐步检查。</param>
    /// <param name="searchFixes">是否搜索修复候选（图案缩小）；搜索时的内层调用传 false，避免重入。</param>
    public static DoorSignFaceArt Layout(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string face,
        DoorSignStructure structure,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        CancellationToken token, bool searchFixes = true)
    {
        DoorSignFace content = DoorSignParameterResolver.Face(values, face);
        bool back = face == "back";
        // The message prefix is used only on the back face; when content.Prefix is not "back", the
        // back face reuses the front content and the message says so.
        string prefix = back ? (content.Prefix == "back" ? "背面 · " : "背面（同正面内容）· ") : string.Empty;
        // p is the parameter-name prefix used to build field keys such as p + "PatternSize" in
        // errors and fix strings.
        string p = content.Prefix;
        // All layout below runs against the mirrored safe region, and Assemble mirrors the result
        // again. The back face is therefore checked in the same orientation as it is later
        // emitted.
        Vector2[][] safe = back ? Mirror(structure.Safe) : structure.Safe; // M3-014：可见面按镜像校验
        // frame is the largest rectangle inside safe. Its centre (X, Y) anchors the pattern and
        // the text, and its size bounds the text area.
        NameplateRectangle frame = DeskPlateGeometryKit.MaximumRectangle(safe, token);
        // Named measurements keyed by face, such as "front.titleHeight"; Assemble adds the
        // clearance entry and passes the dictionary into the result.
        Dictionary<string, double> measures = new(StringComparer.Ordinal);

        // 图案制品与尺寸
        Vector2[][]? art = null;
        if (content.HasPattern)
        {
            // The region must exist under the pattern field and carry the selected asset id; a
            // region left over from another asset counts as missing.
            if (!patterns.TryGetValue(content.PatternField, out TemplateVectorRegion? patternRegion) || patternRegion.AssetId != content.Pattern)
            {
                throw new DoorSignGenerationException(content.PatternField, "W-PATTERN-MISSING", prefix + "图案资源缺失，请重新选择图案。");
            }
            // art is scaled and rotated but not yet positioned; its bounds decide how much of the
            // frame the text loses.
            art = Scaled(patternRegion, content.PatternSize, content.PatternRotation);
            measures[face + ".patternSize"] = content.PatternSize;
        }

        // main is null only when text is off, which routes to the pattern-only branch; the
        // subtitle outline is loaded only when HasSubtitle is set.
        TemplateTextOutline? main = content.TextOn ? Text(texts, content.TitleField, content.Title, prefix) : null;
        TemplateTextOutline? sub = content.HasSubtitle ? Text(texts, content.SubtitleField, content.Subtitle, prefix) : null;
        double tracking = DoorSignParameterResolver.N(values, "tracking");
        double gap = DoorSignParameterResolver.N(values, "lineGap");
        string align = DoorSignParameterResolver.E(values, "alignment");
        bool custom = DoorSignParameterResolver.E(values, "sizeMode") == "custom";

        // 纯图案：图案按偏移放在可用区内，越出安全区时报错
        if (main is null)
        {
            // The pattern centre goes to the frame centre plus the user offset; no text area is
            // computed on this path.
            Vector2[][] artArea = Place(art!, frame.X + content.PatternX, frame.Y + content.PatternY);
            if (!NameplatePlanarGeometry.Contains(safe, artArea))
            {
                throw new DoorSignGenerationException($"{p}PatternSize", "C-PAT-OVERFLOW", prefix + $"图案（长边 {DoorSignParameterResolver.F(content.PatternSize)} mm）超出可用区（约 {DoorSignParameterResolver.F(frame.Width)} × {DoorSignParameterResolver.F(frame.Height)} mm）。",
                    PatternShrinkFix(art!, content, safe, frame));
            }
            // The text ring set is empty here, so Assemble measures clearance from the pattern
            // alone.
            return Assemble(Array.Empty<Vector2[]>(), artArea, content, face, structure, measures, back, token);
        }

        // 图案 + 文字：从可用区扣除图案外包与间隔得到文字区
        NameplateRectangle pb = art is null ? default : NameplatePlanarGeometry.Bounds(art);
        NameplateRectangle textFrame = frame;
        if (art is not null)
        {
            // The text area is the frame with the pattern bounds plus a 2 mm gap cut from one
            // side, and any other layout value cuts from the bottom. Example: a frame 100 wide
            // with a pattern 30 wide under "pattern-left" leaves a text area 68 wide.
            textFrame = content.Layout switch
            {
                "pattern-left" => frame with { Left = frame.Left + pb.Width + 2.0 },
                "text-left" => frame with { Right = frame.Right - pb.Width - 2.0 },
                "pattern-top" => frame with { Top = frame.Top - pb.Height - 2.0 },
                _ => frame with { Bottom = frame.Bottom + pb.Height + 2.0 },
            };
            // A remaining side of 3 mm or less cannot hold the 3 mm minimum title, so the layout
            // fails early with a pattern-shrink suggestion.
            if (textFrame.Width <= 3.0 || textFrame.Height <= 3.0)
            {
                throw new DoorSignGenerationException($"{p}PatternSize", "C-PAT-OVERFLOW", prefix + $"图案长边 {DoorSignParameterResolver.F(content.PatternSize)} mm 挤占了文字区（可用约 {DoorSignParameterResolver.F(frame.Width)} × {DoorSignParameterResolver.F(frame.Height)} mm）。",
                    PatternShrinkFix(art!, content, safe, frame));
            }
        }

        (Vector2[][] text, Vector2[][]? artFinal)? done = null;
        double titleHeight = 0.0, subtitleHeight = 0.0;
        if (custom)
        {
            double hm = content.TitleHeight;
            double hs = sub is null ? 0.0 : content.SubHeight;
            // The first pass uses zero offsets. This separates "too large for the text area" from
            // "the offsets push it out".
            done = TryPlace(hm, hs, false);
            if (done is null)
            {
                (double kw, double kh) = GroupSize(main, sub, hm, hs, tracking, gap);
                // The error reports the measured group size against the text area and suggests
                // auto sizing; custom heights are never reduced here.
                throw new DoorSignGenerationException($"{p}TitleHeight", "C-TXT-CUSTOM-OVERFLOW", prefix + $"文字按 {DoorSignParameterResolver.F(hm)} mm 排版后占 {DoorSignParameterResolver.F(kw)} × {DoorSignParameterResolver.F(kh)} mm，超出文字区（{DoorSignParameterResolver.F(textFrame.Width)} × {DoorSignParameterResolver.F(textFrame.Height)} mm）；不会自动缩小、不压扁、不移动安装孔。", "auto-size");
            }
            // The second pass applies user offsets, so a failure at this point is reported as a
            // position problem through Position.
            done = TryPlace(hm, hs, true);
            if (done is null) { throw Position(content, prefix); }
            titleHeight = hm;
            subtitleHeight = hs;
        }
        else
        {
            // 自适应：二分找能装下的最大主标题高，然后按 0.05 mm 步长向下试排（§2.9.6/.8）
            double min = 3.0, max = AutoMaximum;
            // If even 3 mm does not fit, max collapses to 3 and the step loop runs once with 3.0.
            // TryPlace then fails on size, which leads to the auto-minimum error.
            if (!FitsFrame(main, sub, min, sub is null ? 0.0 : SubRatio * min, tracking, gap, textFrame))
            {
                max = min;
            }
            else
            {
                // Forty halvings of the 37 mm span shrink the interval far below the 0.05 mm step.
                // min always holds a height that is known to fit by bounds.
                for (int i = 0; i < 40; i++)
                {
                    double mid = (min + max) / 2.0;
                    if (FitsFrame(main, sub, mid, sub is null ? 0.0 : SubRatio * mid, tracking, gap, textFrame))
                    {
                        min = mid;
                    }
                    else
                    {
                        max = mid;
                    }
                }
                // max becomes the largest height that fits by bounds alone; the step loop below
                // adds the containment and clearance checks.
                max = min;
            }

            // With the subtitle at 0.55 × title, a 3 mm subtitle needs a title of 3 / 0.55 ≈ 5.45
            // mm; any smaller title that fits still raises the subtitle-minimum error.
            double preferred = sub is null ? 3.0 : 3.0 / SubRatio; // 副标题最低 3 mm ⇒ 主标题不低于此
            // Steps start at max rounded down to a multiple of 0.05, so 12.37 becomes 12.35. The
            // epsilon keeps 3.0 reachable despite drift from the repeated subtraction.
            for (double step = Math.Floor(max * 20.0) / 20.0; step >= 3.0 - 1e-9; step -= 0.05)
            {
                token.ThrowIfCancellationRequested();
                double hm = step;
                double hs = sub is null ? 0.0 : SubRatio * hm;
                (Vector2[][] text, Vector2[][]? artFinal)? candidate = TryPlace(hm, hs, false);
                if (candidate is not null)
                {
                    if (hm < preferred - 1e-9)
                    {
                        // 副标题低于 3 mm：依次给出字距清零、缩小图案、关闭副标题（原文保留）的修复候选
                        string? fix = TextFix(preferred) ?? (art is null ? null : SmallerPatternFix()) ?? $"set:{p}SubOn=false";
                        throw new DoorSignGenerationException(content.SubtitleField, "C-TXT-AUTO-SUB-MIN", prefix + $"自动适配后副标题只有 {DoorSignParameterResolver.F(hs)} mm，低于 3 mm：请缩短文字、缩小图案或增大主板（也可关闭副标题，原文保留）。", fix);
                    }
                    titleHeight = hm;
                    subtitleHeight = hs;
                    // The chosen height is placed again with offsets. If the offsets push the text
                    // out, no smaller height is tried and the error points at position.
                    candidate = TryPlace(hm, hs, true);
                    if (candidate is null) { throw Position(content, prefix); }
                    done = candidate;
                    break;
                }
            }
            if (done is null)
            {
                // The candidate order matches the one above, but the subtitle switch is offered
                // only when a subtitle exists, so fix may be null.
                string? fix = TextFix(Math.Max(3.0, preferred)) ?? (art is null ? null : SmallerPatternFix()) ?? (sub is null ? null : $"set:{p}SubOn=false");
                throw new DoorSignGenerationException(content.TitleField, "C-TXT-AUTO-MIN", prefix + "自动适配后主标题低于 3 mm：请缩短文字、缩小图案或增大主板。", fix);
            }
        }

        measures[face + ".titleHeight"] = titleHeight;
        if (sub is not null)
        {
            measures[face + ".subtitleHeight"] = subtitleHeight;
        }
        // artFinal is an empty array rather than null when there is no pattern, because TryPlace
        // always assigns it.
        return Assemble(done.Value.text, done.Value.artFinal!, content, face, structure, measures, back, token);

        // 排版 + 硬质量检查；成功返回最终几何，否则返回 null。offsets=false 按零偏移排版，
        // offsets=true 应用文字偏移与图案偏移。
        (Vector2[][] text, Vector2[][]? artFinal)? TryPlace(double hm, double hs, bool offsets)
        {
            (double width, double height) = GroupSize(main!, sub, hm, hs, tracking, gap);
            // The cheap bounds check, the same as FitsFrame, runs before any outline is built.
            if (width > textFrame.Width + 1e-9 || height > textFrame.Height + 1e-9)
            {
                return null;
            }

            // Without a pattern, the text column is the whole text area and the group is centred
            // on its Y.
            NameplateRectangle column = textFrame;
            double textAnchor = textFrame.Y;
            double artCx = 0.0, artCy = 0.0;
            if (art is not null)
            {
                if (content.Layout is "pattern-left" or "text-left")
                {
                    // The pattern-plus-text block is centred horizontally on the frame. With
                    // centre alignment the block is only as wide as the text; otherwise it spans
                    // the full text area. Example: pattern 30 and text 50 centred give colW = 82
                    // and left = frame.X − 41. The pattern centre sits at left + 15, and the text
                    // column runs from left + 32 to left + 82.
                    double colW = pb.Width + 2.0 + (align == "center" ? width : textFrame.Width);
                    double left = frame.X - colW / 2.0;
                    bool patternLeft = content.Layout == "pattern-left";
                    artCx = patternLeft ? left + pb.Width / 2.0 : left + colW - pb.Width / 2.0;
                    double textLeft = patternLeft ? left + pb.Width + 2.0 : left;
                    column = new NameplateRectangle(textLeft, textFrame.Bottom, textLeft + colW - pb.Width - 2.0, textFrame.Top);
                    artCy = frame.Y;
                    textAnchor = frame.Y;
                }
                else
                {
                    // The stack is centred vertically on the frame. Example: pattern 20 high and
                    // text 10 give colH = 32 and bottom = frame.Y − 16. With pattern-top, the
                    // pattern centre sits at bottom + 22 and the text centre at bottom + 5.
                    double colH = pb.Height + 2.0 + height;
                    double bottom = frame.Y - colH / 2.0;
                    bool patternTop = content.Layout == "pattern-top";
                    artCy = patternTop ? bottom + colH - pb.Height / 2.0 : bottom + pb.Height / 2.0;
                    textAnchor = patternTop ? bottom + height / 2.0 : bottom + colH - height / 2.0;
                    artCx = frame.X;
                }
            }

            // Offsets shift the group after alignment; the zero-offset pass has already decided
            // the size.
            double dx = offsets ? content.TextX : 0.0;
            double dy = offsets ? content.TextY : 0.0;
            // Glyph rings are unioned into one outline and simplified with a 0.01 tolerance before
            // the containment test.
            Vector2[][] textManual = NameplatePlanarGeometry.SimplifyMeasured(
                NameplatePlanarGeometry.Union(Group(main!, sub, hm, hs, tracking, gap, align, column, textAnchor, dx, dy)), 0.01, token);
            // 文字须在安全区内；图案须在安全区内且与文字保持 2 mm 间隔
            if (!NameplatePlanarGeometry.Contains(safe, textManual))
            {
                return null;
            }

            Vector2[][] artFinal = Array.Empty<Vector2[]>();
            if (art is not null)
            {
                // The pattern is centred on the computed anchor plus its own offset, independently
                // of the text offset.
                artFinal = Place(art, artCx + (offsets ? content.PatternX : 0.0), artCy + (offsets ? content.PatternY : 0.0));
                if (!NameplatePlanarGeometry.Contains(safe, artFinal))
                {
                    return null;
                }
                // Growing the text by just under 2 mm before the intersection test means the
                // pattern must stay about 2 mm clear of the text outline, not just its bounding
                // box. The growth has round corners, so a glyph corner reaches no further.
                if (NameplatePlanarGeometry.Intersects(NameplatePlanarGeometry.Offset(textManual, PatternGap - 0.001, Clipper2Lib.JoinType.Round), artFinal))
                {
                    return null;
                }
            }
            return (textManual, artFinal);
        }

        // 修复候选「字距清零」：去掉字距后能以该字高装下时给出，否则返 null。
        string? TextFix(double height)
        {
            // Offered only when tracking is positive and the group fits by bounds alone at the
            // given height with zero tracking; it is not a full placement check.
            return tracking > 0.0 && FitsFrame(main!, sub, height, sub is null ? 0.0 : SubRatio * height, 0.0, gap, textFrame)
                ? "set:tracking=0" : null;
        }

        // 修复候选「缩小图案」：按 0.5 mm 逐步缩小图案长边，返回首个能排下的尺寸；找不到返 null。
        string? SmallerPatternFix()
        {
            // Inner Layout calls pass searchFixes as false, which stops the search from recursing.
            if (!searchFixes)
            {
                return null;
            }
            // A mutable copy lets each probe change only the pattern size.
            Dictionary<string, TemplateParameterValue> probe = values.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
            // Sizes start at the current size floored to 0.5 mm, minus 0.5. For example, 17.3
            // gives 16.5, then 16.0, and so on down to 3. Each probe runs a full Layout, and the
            // first size that returns without DoorSignGenerationException is suggested; other
            // exceptions propagate.
            for (double size = Math.Floor(content.PatternSize * 2.0) / 2.0 - 0.5; size >= 3.0; size -= 0.5)
            {
                probe[p + "PatternSize"] = new TemplateNumberValue(size);
                try
                {
                    Layout(probe, face, structure, texts, patterns, token, false);
                    return "set:" + p + "PatternSize=" + DoorSignParameterResolver.Invariant(size);
                }
                catch (DoorSignGenerationException)
                {
                    // 该尺寸仍排不下，继续缩小
                }
            }
            return null;
        }
    }

    /// <summary>修复候选「减小图案」（域 §2.9.12 PATTERN_TOO_LARGE）；无候选返 null。</summary>
    private static string? PatternShrinkFix(Vector2[][] art, DoorSignFace content, Vector2[][] safe, NameplateRectangle frame)
    {
        NameplateRectangle b = NameplatePlanarGeometry.Bounds(art);
        // Estimates a size without re-layout: the pattern may use 45 % of the frame width when
        // text is on, otherwise 95 %, and 95 % of the height.
        double width = frame.Width * (content.TextOn ? 0.45 : 0.95);
        double height = frame.Height * 0.95;
        // Example: frame 100 × 60 with text on, and a pattern of size 60 with bounds 60 × 30. The
        // ratios are 45/60 and 57/30, so the factor is 0.75, longest becomes 45, and 45 is
        // suggested.
        double longest = content.PatternSize * Math.Min(1.0, Math.Min(width / b.Width, height / b.Height));
        double patternFit = Math.Floor(longest * 2.0) / 2.0;
        // A value is suggested only when it is at least 3 mm and strictly smaller than the current
        // size.
        return patternFit >= 3.0 && patternFit < content.PatternSize
            ? "set:" + content.Prefix + "PatternSize=" + DoorSignParameterResolver.Invariant(patternFit) : null;
    }

    /// <summary>把图案移到原点、按长边缩放到 longSide，再按 rotation 旋转。</summary>
    public static Vector2[][] Scaled(TemplateVectorRegion region, double longSide, double rotation)
    {
        region.Validate();
        Vector2[][] raw = NameplatePlanarGeometry.FromDomain(region.Contours);
        NameplateRectangle b = NameplatePlanarGeometry.Bounds(raw);
        double size = Math.Max(b.Width, b.Height);
        // The scale maps the longer bounds side to longSide, and the translation moves the bounds
        // centre to the origin. The rotation that follows therefore turns the pattern about its
        // own centre.
        Vector2[][] moved = NameplatePlanarGeometry.Transform(raw, longSide / size, 0.0, -b.X * longSide / size, -b.Y * longSide / size);
        return rotation == 0.0 ? moved : NameplatePlanarGeometry.Transform(moved, 1.0, rotation, 0.0, 0.0);
    }

    private static Vector2[][] Place(Vector2[][] rings, double x, double y)
    {
        NameplateRectangle b = NameplatePlanarGeometry.Bounds(rings);
        // Moves rings so that their bounds centre sits at (x, y), then simplifies them with a
        // 0.002 tolerance.
        return NameplatePlanarGeometry.Simplify(NameplatePlanarGeometry.Transform(rings, 1.0, 0.0, x - b.X, y - b.Y), 0.002);
    }

    /// <summary>反面 X 镜像：x → −x，并反转每环顶点顺序以保持环向。</summary>
    public static Vector2[][] Mirror(Vector2[][] rings)
    {
        // Applying the mirror twice returns the original rings, which is what lets Assemble turn
        // back-face layout into emitted geometry.
        return rings.Select(r => r.Select(v => new Vector2(-v.X, v.Y)).Reverse().ToArray()).ToArray();
    }

    // ---------------------------------------------------------------- internals

    private static TemplateTextOutline Text(IReadOnlyDictionary<string, TemplateTextOutline> texts, string slot, string text, string prefix)
    {
        // The outline must exist for the slot and be built from exactly the current string. The
        // error field is picked by the slot name's "Subtitle" suffix.
        if (!texts.TryGetValue(slot, out TemplateTextOutline? outline) || outline.Text != text)
        {
            // 缺字与轮廓错配共用同一提示「请选择字体」
            throw new DoorSignGenerationException(slot.EndsWith("Subtitle", StringComparison.Ordinal) ? "fontSub" : "fontMain",
                "W-FONT-MISSING", prefix + "文字轮廓与当前字体或文字不一致，请选择本机可用字体。");
        }

        // An outline that has clusters but no contour at all counts as missing glyphs.
        if (!outline.Clusters.SelectMany(c => c.Contours).Any())
        {
            throw new DoorSignGenerationException(slot, "W-FONT-MISSING", prefix + "字体没有可用字形轮廓（缺字）。");
        }

        return outline;
    }

    /// <summary>字形轮廓按字高 height 缩放，底边落在 0，并按簇序号 × tracking 水平偏移。</summary>
    private static Vector2[][] Line(TemplateTextOutline outline, double height, double tracking)
    {
        // The scale uses the vertical extent of every glyph, so height is the ink height of the
        // whole line. Example: a raw extent of 700 units with height 10 gives a scale of 1/70.
        CadVector2[] all = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        double minY = all.Min(p => p.Y);
        double rawHeight = all.Max(p => p.Y) - minY;
        if (rawHeight <= 0.0)
        {
            throw new DoorSignGenerationException("fontMain", "W-FONT-MISSING", "字体可见高度退化。");
        }
        double scale = height / rawHeight;
        // Cluster index i adds i × tracking, which spreads the clusters apart by a fixed amount
        // independent of their widths.
        return outline.Clusters.SelectMany((c, i) => c.Contours.Select(r => r.Select(p =>
            new Vector2((float)(p.X * scale + i * tracking), (float)((p.Y - minY) * scale))).ToArray())).ToArray();
    }

    /// <summary>
    /// Repeats Line's scaling without building rings and returns the horizontal extent including
    /// tracking; the size search calls it many times.
    /// </summary>
    private static double LineWidth(TemplateTextOutline outline, double height, double tracking)
    {
        double yMin = double.MaxValue, yMax = double.MinValue;
        foreach (CadVector2 p in outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r))
        {
            yMin = Math.Min(yMin, p.Y);
            yMax = Math.Max(yMax, p.Y);
        }
        double scale = height / (yMax - yMin);
        double xMin = double.MaxValue, xMax = double.MinValue;
        for (int i = 0; i < outline.Clusters.Length; i++)
        {
            foreach (CadVector2 p in outline.Clusters[i].Contours.SelectMany(r => r))
            {
                double x = p.X * scale + i * tracking;
                xMin = Math.Min(xMin, x);
                xMax = Math.Max(xMax, x);
            }
        }
        return xMax - xMin;
    }

    /// <summary>(最大行宽, 组总高)；有副标题时总高 = hm + gap + hs。</summary>
    private static (double width, double height) GroupSize(TemplateTextOutline main, TemplateTextOutline? sub, double hm, double hs, double tracking, double gap)
    {
        double width = Math.Max(LineWidth(main, hm, tracking), sub is null ? 0.0 : LineWidth(sub, hs, tracking));
        // Example: hm 10, gap 2 and hs 5.5 give a total height of 17.5; without a subtitle the
        // height is hm alone.
        return (width, hm + (sub is null ? 0.0 : gap + hs));
    }

    private static bool FitsFrame(TemplateTextOutline main, TemplateTextOutline? sub, double hm, double hs, double tracking, double gap, NameplateRectangle frame)
    {
        (double width, double height) = GroupSize(main, sub, hm, hs, tracking, gap);
        // The 1e-9 tolerance matches TryPlace's bounds check, so both agree on borderline sizes.
        return width <= frame.Width + 1e-9 && height <= frame.Height + 1e-9;
    }

    /// <summary>定字号组排版（见 S03-001 接口论证）：主标题顶 = centerY + 总高/2 + dy，
    /// 副标题隔 gap，左/中/右对齐。</summary>
    private static Vector2[][] Group(
        TemplateTextOutline main, TemplateTextOutline? sub, double hm, double hs,
        double tracking, double gap, string align, NameplateRectangle column,
        double centerY, double dx, double dy)
    {
        Vector2[][] Aligned(TemplateTextOutline outline, double h, double bottom)
        {
            // Each line is aligned within the column by its own bounds, then shifted so that its
            // bottom lands on the given y.
            Vector2[][] line = Line(outline, h, tracking);
            NameplateRectangle b = NameplatePlanarGeometry.Bounds(line);
            double shiftX = align switch
            {
                "left" => column.Left - b.Left,
                "right" => column.Right - b.Right,
                _ => column.X - b.X,
            };
            return NameplatePlanarGeometry.Transform(line, 1.0, 0.0, shiftX + dx, bottom - b.Bottom);
        }

        (double width, double height) = GroupSize(main, sub, hm, hs, tracking, gap);
        // The title bottom sits at top − hm, and the subtitle bottom sits another gap + hs lower.
        // The whole group is therefore centred on centerY before dy is applied.
        double top = centerY + height / 2.0 + dy;
        List<Vector2[]> rings = Aligned(main, hm, top - hm).ToList();
        if (sub is not null)
        {
            rings.AddRange(Aligned(sub, hs, top - hm - gap - hs));
        }
        return rings.ToArray();
    }

    internal static string F(double value)
    {
        // Up to two decimals in invariant culture; for example, 3.0 formats as "3" and 12.5 as
        // "12.5".
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static DoorSignFaceArt Assemble(
        Vector2[][] text, Vector2[][] pattern, DoorSignFace content, string face,
        DoorSignStructure structure, Dictionary<string, double> measures, bool back,
        CancellationToken token)
    {
        // 记录文字与图案到外廓的最小距离
        Vector2[][] baseHole = back ? Mirror(structure.FrameBase) : structure.FrameBase;
        Vector2[][] occupied = text.Concat(pattern).ToArray();
        if (occupied.Length > 0)
        {
            // Clearance is recorded only when there is text or pattern geometry to measure.
            measures[face + ".clearance"] = NameplatePlanarGeometry.BoundaryClearance(occupied, baseHole, token);
        }
        // 反面输出镜像几何
        return new DoorSignFaceArt(face, back ? Mirror(text) : text, back ? Mirror(pattern) : pattern, content, measures);
    }

    /// <summary>位置越界：图案有偏移/旋转而文字无偏移时指向图案位置，否则指向文字偏移。</summary>
    private static DoorSignGenerationException Position(DoorSignFace content, string prefix)
    {
        // Rotation counts as moving the pattern. The pattern is blamed only when it has been moved
        // and the text has no offset at all.
        bool patternMoved = content.HasPattern && (content.PatternX != 0.0 || content.PatternY != 0.0 || content.PatternRotation != 0.0);
        if (!patternMoved || content.TextX != 0.0 || content.TextY != 0.0)
        {
            return new DoorSignGenerationException(content.Prefix + "TextX", "C-TXT-OFFSET-OUT", prefix + $"文字组偏移 X {DoorSignParameterResolver.F(content.TextX)} / Y {DoorSignParameterResolver.F(content.TextY)} mm 后越界、进入孔区或靠近图案。", "auto-position-" + content.Prefix);
        }
        return new DoorSignGenerationException(content.Prefix + "PatternX", "C-PAT-OFFSET-OUT", prefix + "图案偏移或旋转后越界、进入孔区或与文字重叠。", "pattern-position-" + content.Prefix);
    }
}
