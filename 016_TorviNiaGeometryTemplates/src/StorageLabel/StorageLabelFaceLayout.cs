/*
 * Lays out one storage-label face by placing title, subtitle, an optional pattern or number badge
 * inside the largest rectangle that fits the face's safe outline, and returns the text, pattern
 * and ring contours with metrics and diagnostics. Layout reads all inputs once. Its local
 * functions Measure, Fits and Solve share that captured state (frame, gap, k, art, badge,
 * available area) and are called repeatedly for candidate title heights. The title height is
 * either taken as given or found by bisection, snapped down to a 0.05 mm grid and confirmed by a
 * full placement. Failures throw StorageLabelGenerationException with a parameter, a code and an
 * optional fix string; fix searches re-run Layout on a copied parameter set with searchFixes off.
 */
using System.Numerics;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.DoorSign;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.StorageLabel;

/// <summary>
/// 抽插标签一个牌面 / 一个插片的文字、图案与编号排版。
///
/// <see cref="Layout"/> 在牌面 Safe Zone 内取最大矩形作为可用区。
/// 文字自动模式从 40.00 mm 向下以 0.05 mm 量子整体等比收缩，找不到 ≥ 3 mm、且在可用区内的最大字高时抛出错误；
/// 不压扁、不拉伸、不自动换行。只有显式自定义请求才允许低于可读下限。
/// </summary>
public static class StorageLabelFaceLayout
{
    /// <summary>
    /// Ceiling for the automatic title height in mm; the search also never starts above
    /// AutoRatioCap times the frame height.
    /// </summary>
    private const double AutoMaximum = 40.0;
    /// <summary>
    /// Fraction of the frame height allowed for the auto title: a 30 mm frame caps the title at
    /// 18.6 mm.
    /// </summary>
    private const double AutoRatioCap = 0.62;
    private const double LineGapRatio = 0.28;   // 行距 = 0.28 × 主标题字高（义务清单 §3.4.4）
    /// <summary>
    /// Readability floor used for the subtitle diagnostic and in the error text; the auto search
    /// writes its own 3.0 literal.
    /// </summary>
    private const double MinimumHeight = 3.0;

    /// <summary>
    /// searchFixes is false on the nested calls made by PatternFits and Patch, so a nested Layout
    /// never searches for fixes again and recursion stops one level down.
    /// </summary>
    public static StorageLabelArt Layout(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        StorageLabelFace face,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        CancellationToken token,
        bool searchFixes = true)
    {
        var metrics = new Dictionary<string, double>(StringComparer.Ordinal);
        var diagnostics = new List<string>();

        var safe = face.Safe;
        // Every later position is relative to this rectangle: frame.X and frame.Y serve as its
        // centre, and Left and Right are used for alignment.
        var frame = DeskPlateGeometryKit.MaximumRectangle(safe, token);
        var fullWidth = frame.Width;
        var fullHeight = frame.Height;
        metrics["area.w"] = fullWidth;
        metrics["area.h"] = fullHeight;

        var layout = StorageLabelParameterResolver.E(values, "layout");
        var align = StorageLabelParameterResolver.E(values, "alignment");

        // 自动字高上限以“预览选中的文字集合”为准（义务清单 §3.4.5）：未选标题就不按标题定义域收。
        var hasTitle = StorageLabelParameterResolver.HasTitle(values);
        var hasSubtitle = StorageLabelParameterResolver.HasSubtitle(values);
        var hasNumber = StorageLabelParameterResolver.HasNumber(values);
        var hasPattern = StorageLabelParameterResolver.HasPattern(values);

        var title = hasTitle ? Outline(texts, "title", StorageLabelParameterResolver.T(values, "title")) : null;
        var sub = hasSubtitle ? Outline(texts, "subtitle", StorageLabelParameterResolver.T(values, "subtitle")) : null;
        var numberOutline = hasNumber ? Outline(texts, "number", StorageLabelParameterResolver.T(values, "number")) : null;
        // Spacing between pattern or badge and text: a 20 mm frame gives 2.4 mm, a 5 mm frame is
        // raised to 1.2 mm, and a 40 mm frame is held at 3.0 mm.
        double gap = Math.Clamp(0.12 * fullHeight, 1.2, 3.0);
        // Subtitle-to-title height ratio, read as a percentage, so 60 becomes 0.6.
        var k = StorageLabelParameterResolver.N(values, "subRatio") / 100;
        var dx = StorageLabelParameterResolver.N(values, "textX");
        var dy = StorageLabelParameterResolver.N(values, "textY");

        Vector2[][]? art = null;
        var ps = 0.0;
        if (hasPattern)
        {
            // The cached region must match the selected pattern asset; a stale or absent region is
            // reported as a missing pattern rather than drawn.
            if (!patterns.TryGetValue("pattern", out var region)
                || region.AssetId != StorageLabelParameterResolver.E(values, "pattern"))
            {
                throw new StorageLabelGenerationException("pattern", "W-PATTERN-MISSING",
                    "图案资源缺失，请重新选择图案。");
            }
            // Auto size depends on layout: beside the text it may take up to 86% of the height or
            // 30% of the width, and otherwise 42% of the height or half the width.
            ps = StorageLabelParameterResolver.E(values, "patternMode") == "custom"
                ? StorageLabelParameterResolver.N(values, "patternSize")
                : (layout == "patLeft"
                    ? Math.Min(fullHeight * 0.86, fullWidth * 0.30)
                    : Math.Min(fullHeight * 0.42, fullWidth * 0.50));
            art = DoorSignFaceLayout.Scaled(region, ps, 0);
            metrics["pattern.size"] = ps;
        }
        // 编号章：圆角方框内放编号，排在文字左侧（仅无图案时）。
        (double Width, double Height, double NumberHeight, Vector2[][] Ring, Vector2[][] Text)? badge = null;
        if (numberOutline is not null)
        {
            // Badge sizing with a 15 mm frame: height min(12.6, 18) = 12.6, number height 7.056,
            // corner radius 2.772, stroke max(0.8, 1.134) = 1.134 mm.
            var badgeHeight = Math.Min(fullHeight * 0.84, 18.0);
            var ringHeight = badgeHeight * 0.56;
            // The badge is at least square and widens for long numbers to leave 0.22 × badge
            // height of padding on each side.
            var width = Math.Max(badgeHeight, LineWidth(numberOutline, ringHeight) + badgeHeight * 0.44);
            var radius = badgeHeight * 0.22;
            var strokeWidth = Math.Max(0.8, badgeHeight * 0.09);
            var outer = NameplatePlanarGeometry.Shape("rounded-rectangle", width, badgeHeight, radius);
            var inner = NameplatePlanarGeometry.Shape("rounded-rectangle",
                width - 2 * strokeWidth, badgeHeight - 2 * strokeWidth, Math.Max(0.3, radius - strokeWidth));
            var line = Line(numberOutline, ringHeight);
            var rb = NameplatePlanarGeometry.Bounds(line);
            // The ring is the outer rounded rectangle minus the inner one. The number is shifted
            // by its bounds' X and Y so it sits around the origin, and Solve later moves ring and
            // number together to the badge position.
            badge = (width, badgeHeight, ringHeight,
                NameplatePlanarGeometry.Difference(outer, inner),
                NameplatePlanarGeometry.Transform(line, 1, 0, -rb.X, -rb.Y));
            metrics["number.h"] = ringHeight;
            metrics["badge.w"] = width;
            metrics["badge.h"] = badgeHeight;
        }

        // Only one side of the text area shrinks. The branches are tested in order, so a patLeft
        // or textTop pattern takes precedence over the badge.
        double availableWidth = fullWidth, availableHeight = fullHeight;
        if (art is not null && layout == "patLeft") availableWidth = fullWidth - ps - gap;
        else if (art is not null && layout == "textTop") availableHeight = fullHeight - ps - gap;
        else if (badge is { } bg) availableWidth = fullWidth - bg.Width - gap;
        var hasText = title is not null || sub is not null;

        // §3.2：图案单独放不下按图案错误报告，绝不改道到“文字放不下”。
        if (art is { Length: > 0 })
        {
            var pb = NameplatePlanarGeometry.Bounds(art);
            var spanWidth = pb.Right - pb.Left;
            var spanHeight = pb.Top - pb.Bottom;
            // This check uses the whole frame, not the text area, so a pattern too large on its
            // own is blamed on its size and never reported as crowded text.
            if (spanWidth > fullWidth + 1e-9 || spanHeight > fullHeight + 1e-9)
            {
                throw new StorageLabelGenerationException("patternSize", "C-LAYOUT-CROWD",
                    $"图案（{StorageLabelParameterResolver.F(spanWidth)} × {StorageLabelParameterResolver.F(spanHeight)} mm）"
                    + $"超出{face.AreaName}（约 {StorageLabelParameterResolver.F(fullWidth)} × {StorageLabelParameterResolver.F(fullHeight)} mm），图案本身放不下。",
                    StorageLabelParameterResolver.E(values, "patternMode") == "custom" ? "set:patternMode=auto" : null);
            }
        }

        // A text area of 1 mm or less in either direction leaves no room for text. The blame goes
        // to the pattern if one exists, otherwise to the number badge, and auto mode is suggested
        // only for a custom pattern size.
        if (hasText && (availableWidth <= 1 || availableHeight <= 1))
        {
            var area = art is not null ? "patternSize" : "number";
            var code = "C-LAYOUT-CROWD";
            throw new StorageLabelGenerationException(area, code,
                $"{(art is not null ? "图案" : "编号")}占满{face.AreaName}（约 {StorageLabelParameterResolver.F(fullWidth)} × {StorageLabelParameterResolver.F(fullHeight)} mm），文字放不下。",
                art is not null && StorageLabelParameterResolver.E(values, "patternMode") == "custom" ? "set:patternMode=auto" : null);
        }

        Vector2[][] lineContours = [];
        Vector2[][] patternContours = [];
        Vector2[][] ringContours = [];
        var titleHeight = 0.0;

        if (!hasText)
        {
            // With no text the height argument is unused, so only the pattern or badge placement
            // with offsets is checked.
            if (Solve(0, true, out lineContours, out patternContours, out ringContours) is null)
                throw Error(face.AreaName);
        }
        else if (StorageLabelParameterResolver.E(values, "sizeMode") == "custom")
        {
            titleHeight = StorageLabelParameterResolver.N(values, "titleHeight");
            // In custom mode the height is never reduced. The box is compared with the text area
            // and then placed without offsets, so a failure here is reported as a size problem,
            // not an offset problem.
            var box = Measure(titleHeight);
            if (box.Width > availableWidth + 1e-6 || box.Height > availableHeight + 1e-6
                || Solve(titleHeight, false, out _, out _, out _) is null)
            {
                throw new StorageLabelGenerationException("titleHeight", "C-TXT-CUSTOM",
                    $"自定义字高 {StorageLabelParameterResolver.F(titleHeight)} mm 放不下："
                    + $"需要 {StorageLabelParameterResolver.F(box.Width)} × {StorageLabelParameterResolver.F(box.Height)} mm，"
                    + $"{face.AreaName}内文字可用约 {StorageLabelParameterResolver.F(availableWidth)} × {StorageLabelParameterResolver.F(availableHeight)} mm；"
                    + "不会自动缩小、压扁或移动安装尺寸。", "auto-size");
            }
            // The second solve adds the user offsets; if only this one fails, Error attributes it
            // to the offset.
            if (Solve(titleHeight, true, out lineContours, out patternContours, out ringContours) is null)
                throw Error(face.AreaName);
        }
        else
        {
            var maxT = Math.Min(AutoMaximum, AutoRatioCap * fullHeight);
            // Without a title, hm still drives the layout but only the subtitle is drawn at k ×
            // hm, so the caps are divided by k. With k = 0.6 and a 30 mm frame, maxT becomes
            // min(66.7, 31) = 31 and the subtitle reaches 18.6 mm. The 0.01 floor keeps k of zero
            // from dividing by zero.
            if (title is null) maxT = Math.Min(AutoMaximum / Math.Max(k, 0.01), maxT / Math.Max(k, 0.01));
            var low = 0.0;
            // Fits checks only the text box against the text area; 40 halvings narrow low to the
            // largest height that passes that check.
            if (Fits(maxT)) low = maxT;
            else for (var i = 0; i < 40; i++)
            {
                var mid = (low + maxT) / 2;
                if (Fits(mid)) low = mid; else maxT = mid;
            }
            // The 3 mm floor is in subtitle units when there is no title: with k = 0.5 the title
            // height searched must be at least 6 mm.
            var minimumHeight = title is null ? 3.0 / Math.Max(k, 0.01) : 3.0;
            var chosen = 0.0;
            if (low >= minimumHeight - 1e-9 && Solve(minimumHeight, false, out _, out _, out _) is not null)
            {
                var fitsLow = minimumHeight;
                // The upper bound is nudged just above low so that low itself can be found inside
                // the interval.
                var fitsHigh = low + 1e-6;
                if (Solve(low, false, out _, out _, out _) is not null) fitsLow = low;
                else for (var i = 0; i < 18 && fitsHigh - fitsLow > 0.01; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var middle = (fitsLow + fitsHigh) / 2;
                    if (Solve(middle, false, out _, out _, out _) is not null) fitsLow = middle;
                    else fitsHigh = middle;
                }
                // Snaps down to the 0.05 mm grid without going below the floor: 7.437 becomes
                // floor(148.74) / 20 = 7.40. If the snapped value fails, the unsnapped fitsLow is
                // used instead.
                chosen = Math.Max(minimumHeight, Math.Floor(fitsLow * 20) / 20);
                if (Solve(chosen, false, out _, out _, out _) is null) chosen = fitsLow;
            }
            // chosen stays 0 when even the floor does not fit, and that ends in an error.
            if (chosen <= 0)
            {
                var visible = 0.0;
                var impossible = minimumHeight;
                // Finds roughly the largest height that still places, within 0.05 mm, only so the
                // message can report it; the result is converted to subtitle height when there is
                // no title.
                for (var i = 0; i < 12 && impossible - visible > 0.05; i++)
                {
                    var middle = (visible + impossible) / 2;
                    if (middle > 0 && Solve(middle, false, out _, out _, out _) is not null) visible = middle;
                    else impossible = middle;
                }
                var titleVisible = title is null ? k * visible : visible;
                string? minimumFix = null;
                if (searchFixes)
                {
                    // Shrinking the pattern is tried first. Turning the subtitle off is suggested
                    // only when a title would remain, and only if the patched parameters pass a
                    // full Layout.
                    minimumFix = art is not null ? MinimumPatternFix() : null;
                    if (minimumFix is null && hasSubtitle && title is not null
                        && Patch("subOn", new TemplateBooleanValue(false)))
                        minimumFix = "set:subOn=false";
                }
                throw new StorageLabelGenerationException("title", "C-TXT-AUTO-MIN",
                    $"自动字高最多只能到 {StorageLabelParameterResolver.F(titleVisible)} mm，低于 {StorageLabelParameterResolver.F(MinimumHeight)} mm 可读下限："
                    + $"缩短文字、缩小或关闭图案，或增大{(face.AreaName == "可见区" ? "插片" : "牌面")}宽度。",
                    minimumFix);
            }
            titleHeight = chosen;
            // The final solve adds offsets, so an offset that pushes a fitting size outside the
            // safe outline is reported through Error.
            if (Solve(chosen, true, out lineContours, out patternContours, out ringContours) is null)
                throw Error(face.AreaName);
        }

        if (title is not null) metrics["title.h"] = titleHeight;
        if (sub is not null)
        {
            metrics["subtitle.h"] = k * titleHeight;
            // A subtitle below 3 mm is only a diagnostic; the layout still succeeds.
            if (k * titleHeight < MinimumHeight - 1e-9)
                diagnostics.Add($"副标题实际字高 {StorageLabelParameterResolver.F(k * titleHeight)} mm 低于 3 mm，可能难以辨认。");
        }
        // The content bounds are measured over the final placed contours, offsets included, and
        // are skipped when nothing was drawn.
        var combined = lineContours.Concat(patternContours).Concat(ringContours).ToArray();
        if (combined.Length > 0)
        {
            var bounds = NameplatePlanarGeometry.Bounds(combined);
            metrics["content.minU"] = bounds.Left;
            metrics["content.maxU"] = bounds.Right;
            metrics["content.minV"] = bounds.Bottom;
            metrics["content.maxV"] = bounds.Top;
        }

        return new StorageLabelArt(lineContours, patternContours, ringContours, metrics, diagnostics);

        // --- 求解 ---

        /// <summary>主标题字高 hm 下的文字块宽与高（副标题 = K × hm；行距 = 0.28 × hm）。</summary>
        (double Width, double Height) Measure(double hm)
        {
            var sh = k * hm;
            var width = Math.Max(title is null ? 0 : LineWidth(title, hm), sub is null ? 0 : LineWidth(sub, sh));
            // For hm = 10 and k = 0.6 the block is 10 + 2.8 gap + 6 = 18.8 mm tall; the gap is
            // added only when both lines exist.
            var height = (title is null ? 0 : hm) + (sub is null ? 0 : (title is null ? 0 : LineGapRatio * hm) + sh);
            return (width, height);
        }

        /// <summary>主标题字高 <paramref name="hm"/> 下放置文字/图案/编号（左右对齐，分栏布局见 §3.4.2）。
        /// textTop 下文字在块顶部、图案在块底部居中（§3.4.3）；返回 null 表示任一片元落出可用区。
        /// 无图案时编号章排在文字栏左侧。</summary>
        Vector2[][]? Solve(double hm, bool offsets, out Vector2[][] text, out Vector2[][] pattern, out Vector2[][] ring)
        {
            text = [];
            pattern = [];
            ring = [];

            // 文字块尺寸（含行距）与图案草稿、整体跨度。
            double tw, th;
            if (!hasText) { tw = 0; th = 0; }
            else (tw, th) = Measure(hm);

            double blockW, blockH;
            // The block combines text with the pattern or badge so it can be aligned as one unit:
            // beside the text, widths add with a gap and the height is the larger; on top, heights
            // add with a gap and the width is the larger.
            if (art is not null && layout == "patLeft")     { blockW = ps + (tw > 0 ? gap + tw : 0); blockH = Math.Max(ps, th); }
            else if (art is not null && layout == "textTop") { blockW = Math.Max(ps, tw); blockH = th + (th > 0 ? gap : 0) + ps; }
            else if (badge is { } bg)                        { blockW = bg.Width + (tw > 0 ? gap + tw : 0); blockH = Math.Max(bg.Height, th); }
            else                                             { blockW = tw; blockH = th; }

            // 块的水平中心按对齐方式贴左/右边或居中；偏移只移块不缩放。
            var cx = (align == "left" ? frame.Left + blockW / 2 : align == "right" ? frame.Right - blockW / 2 : frame.X)
                + (offsets ? dx : 0);
            // Vertically the block is always centred on the frame; only dy moves it.
            var cy = frame.Y + (offsets ? dy : 0);
            var left = cx - blockW / 2;
            var top = cy + blockH / 2;
            var lines = new List<Vector2[]>();
            // In textTop the text is centred over the pattern whatever the alignment setting.
            var lineAlign = layout == "textTop" ? "center" : align;

            if (art is not null && layout == "patLeft")
            {
                pattern = NameplatePlanarGeometry.Transform(art, 1, 0, left + ps / 2, cy);
                if (hasText) Column(left + ps + gap, cy + th / 2, tw, lineAlign);
            }
            else if (art is not null && layout == "textTop")
            {
                if (hasText) Column(cx - tw / 2, top, tw, "center");
                // The pattern centre sits ps / 2 above the block's bottom edge, below the text and
                // gap.
                pattern = NameplatePlanarGeometry.Transform(art, 1, 0, cx, top - blockH + ps / 2);
            }
            else if (badge is { } placed)
            {
                ring = NameplatePlanarGeometry.Transform(placed.Ring, 1, 0, left + placed.Width / 2, cy);
                lines.AddRange(NameplatePlanarGeometry.Transform(placed.Text, 1, 0, left + placed.Width / 2, cy));
                if (hasText) Column(left + placed.Width + gap, cy + th / 2, tw, lineAlign);
            }
            else if (hasText) Column(cx - tw / 2, cy + th / 2, tw, lineAlign);
            // All text lines, including the badge number, are merged and simplified at 0.01 mm;
            // the ring and pattern stay separate sets.
            text = lines.Count == 0 ? [] : NameplatePlanarGeometry.SimplifyMeasured(NameplatePlanarGeometry.Union(lines), 0.01, token);

            var all = text.Concat(pattern).Concat(ring).ToArray();
            // An empty result is returned as success, not null, so a face with nothing to draw
            // still passes.
            if (all.Length == 0) return all;
            // The whole layout is rejected if any contour falls outside the face's safe outline,
            // even when the text box fit the rectangle.
            return NameplatePlanarGeometry.Contains(safe, all) ? all : null;

            // 文字列：主标题在上、副标题在下，行距 = 0.28 × 主标题字高。
            void Column(double x0, double top, double columnWidth, string lineAlign)
            {
                var sh = k * hm;
                var y = top;
                if (title is not null)
                {
                    lines.AddRange(Place(Line(title, hm), x0, columnWidth, y - hm, lineAlign));
                    // The cursor drops by the title height plus the 0.28 × hm gap when a subtitle
                    // follows, so the subtitle's top sits one gap below the title's bottom.
                    y -= hm + (sub is null ? 0 : LineGapRatio * hm);
                }
                if (sub is not null) lines.AddRange(Place(Line(sub, sh), x0, columnWidth, y - sh, lineAlign));
            }
        }

        // --- 尺寸判定（仅自动模式） ---

        bool Fits(double hm)
        {
            var (w, h) = Measure(hm);
            // The 1e-9 tolerance stops rounding from rejecting a height that exactly fills the
            // area.
            return w <= availableWidth + 1e-9 && h <= availableHeight + 1e-9;
        }

        /// <summary>求能让整套排版通过的最大自定义图案尺寸（0.5 mm 步进，从 3 mm 起二分）。</summary>
        string? MinimumPatternFix()
        {
            if (art is null) return null;
            // Sizes are counted in half millimetres, from 3 mm (6) to just below the current size:
            // with ps = 12.3 the range is 6 to 23, that is 3.0 to 11.5 mm.
            int l = 6, h = (int)Math.Floor(ps * 2) - 1;
            // If even 3 mm fails, no pattern fix is offered.
            if (h < l || !PatternFits(l / 2.0)) return null;
            while (l < h)
            {
                // Rounding the midpoint up keeps l = m from looping forever when l and h are
                // adjacent.
                var m = (l + h + 1) / 2;
                if (PatternFits(m / 2.0)) l = m; else h = m - 1;
            }
            return "set:patternMode=custom;patternSize=" + StorageLabelParameterResolver.Invariant(l / 2.0);
        }

        bool PatternFits(double size)
        {
            // Copies the parameters so the caller's dictionary is untouched, then forces custom
            // mode at the trial size.
            var changed = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            changed["patternMode"] = new TemplateEnumValue("custom");
            changed["patternSize"] = new TemplateNumberValue(size);
            try
            {
                // A size passes only if the whole Layout completes without a generation exception;
                // other exception types propagate.
                Layout(changed, face, texts, patterns, token, false);
                return true;
            }
            catch (StorageLabelGenerationException) { return false; }
        }

        /// <summary>隔离一个修复动作后的整套重校验（义务清单 §3.4.5：极端组合验证）。</summary>
        bool Patch(string id, TemplateParameterValue value)
        {
            var changed = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            changed[id] = value;
            try
            {
                Layout(changed, face, texts, patterns, token, false);
                return true;
            }
            catch (StorageLabelGenerationException) { return false; }
        }

        StorageLabelGenerationException Error(string area)
        {
            // Blames whichever offset is larger in magnitude, textX on a tie, and offers
            // auto-position only when some offset is set.
            var parameter = Math.Abs(dx) >= Math.Abs(dy) ? "textX" : "textY";
            return new StorageLabelGenerationException(parameter, "C-LAYOUT-OFFSET",
                $"文字/图案偏移（{StorageLabelParameterResolver.F(dx)}, {StorageLabelParameterResolver.F(dy)} mm）后超出{area}"
                + (area == "可见区" ? "，会进入压边或导轨区域" : "") + "。",
                dx != 0 || dy != 0 ? "auto-position" : null);
        }
    }

    // --- 文字轮廓与测量 ---

    private static TemplateTextOutline Outline(IReadOnlyDictionary<string, TemplateTextOutline> texts, string slot, string text)
    {
        // The cached outline must belong to the same slot and exact current text; a mismatch is
        // reported against that slot's font parameter.
        if (!texts.TryGetValue(slot, out var outline) || outline.Text != text)
            throw new StorageLabelGenerationException(
                StorageLabelParameterResolver.FontParameter(slot), "W-FONT-MISSING",
                "文字轮廓与当前字体或文字不一致，请选择本机可用字体。");
        // An outline with no contours at all is treated as missing glyphs.
        if (outline.Clusters.SelectMany(c => c.Contours).Any() == false)
            throw new StorageLabelGenerationException(slot, "W-FONT-MISSING", "字体没有可用字形轮廓（缺字）。");
        return outline;
    }

    /// <summary>一行文字的外轮廓，按缓存轮廓的自身包围盒缩放到目标字高（Y 向上）。</summary>
    private static Vector2[][] Line(TemplateTextOutline outline, double height)
    {
        // Scaling uses the ink bounds of all contours, not font metrics, so the drawn line's
        // height equals the requested height exactly.
        var all = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        var minY = all.Min(p => p.Y);
        var visibleHeight = all.Max(p => p.Y) - minY;
        if (visibleHeight <= 0)
            throw new StorageLabelGenerationException("fontMain", "W-FONT-MISSING", "字体可见高度退化。");
        // Example: ink from Y = -200 to 800 at 5 mm gives factor 0.005, and subtracting minY puts
        // the lowest point at Y = 0.
        var factor = height / visibleHeight;
        return outline.Clusters.SelectMany(c => c.Contours)
            .Select(r => r.Select(p => new Vector2((float)(p.X * factor), (float)((p.Y - minY) * factor))).ToArray()).ToArray();
    }

    private static double LineWidth(TemplateTextOutline outline, double height)
    {
        var all = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        var minY = all.Min(p => p.Y);
        var maxY = all.Max(p => p.Y);
        // Uses the same ink-height factor as Line, so the width matches the drawn line at that
        // height.
        return (all.Max(p => p.X) - all.Min(p => p.X)) * height / (maxY - minY);
    }

    /// <summary>把一行文字按对齐方式贴进指定文字区后平移（义务清单 §3.4.2：左/右/居中对齐文字块）。</summary>
    private static Vector2[][] Place(Vector2[][] rings, double columnLeft, double columnWidth, double bottom, string align)
    {
        var b = NameplatePlanarGeometry.Bounds(rings);
        // The left and right cases align the line's bounds to the column edges; any other value
        // centres the line on the column's midpoint using b.X.
        var dx = align switch
        {
            "left" => columnLeft - b.Left,
            "right" => columnLeft + columnWidth - b.Right,
            _ => columnLeft + columnWidth / 2 - b.X,
        };
        // Vertically the line's lowest point is moved to the given bottom.
        return NameplatePlanarGeometry.Transform(rings, 1, 0, dx, bottom - b.Bottom);
    }
}
