/*
 * Builds the artwork for one desk-plate face: border bands, then either a pattern-and-text layout
 * or a QR-code layout, all kept inside a safe region. Layout insets the outline by the border
 * occupancy plus 3 mm to get that region and takes its largest inscribed rectangle as the working
 * frame. It hands both to Classic or Qr, then adds the border bands to the DeskPlateFaceArt they
 * return. Both branches size content with bounding-box estimates first and then check the real
 * outlines with containment and intersection tests. When something does not fit they throw
 * DeskPlateGenerationException with a parameter id, a code and an optional repair hint; the sizes
 * they choose go into a measures dictionary keyed by face.
 */
namespace TorviNia.Geometry.Templates.DeskPlate;

using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

public static class DeskPlateFaceLayout
{
    /// <summary>
    /// Minimum distance in mm kept between the placed text and the pattern, enforced by growing the
    /// text outline by this amount (less 0.001) and testing for intersection.
    /// </summary>
    private const double PatternGap = 2.0;
    /// <summary>
    /// Horizontal space in mm between a title-row icon and the title text; it is added only when
    /// both are present.
    /// </summary>
    private const double IconGap = 1.5;
    /// <summary>
    /// Space in mm removed from the text frame on the pattern's side, in addition to the pattern's
    /// own width or height.
    /// </summary>
    private const double TextPatternClearance = 2.0;

    /// <summary>
    /// Entry point for one face; values must hold every parameter id read here, and qr must be
    /// non-null when the "use" parameter is "qr".
    /// </summary>
    public static DeskPlateFaceArt Layout(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string face,
        Vector2[][] outline, IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        TemplateQrCodeSnapshot? qr, CancellationToken token)
    {
        string border = E(values, "border"); double borderWidth = N(values, "borderWidth");
        // Occupancy is the inward depth the border takes up, which can differ from borderWidth;
        // the safe region and the inner edge of the border are both derived from it.
        double occupancy = DeskPlateGeometryRules.BorderOccupancy(border, borderWidth);
        var borderBands = new List<Vector2[]>();
        if (border != "none")
        {
            // An inward offset can split a narrow outline into several pieces or erase it
            // entirely, so anything other than exactly one ring means no continuous border band
            // exists.
            Vector2[][] inner = NameplatePlanarGeometry.Offset(outline, -occupancy);
            if (inner.Length != 1) throw new DeskPlateGenerationException("borderWidth", "C-BORDER", "当前边框宽度无法沿牌面形成完整环带，请减小边框宽或改为单道边。", null);
            // Every border kind except "rounded" gets an outer band one borderWidth deep;
            // "rounded" adds no band and only sets the RoundedBorder flag later.
            if (border != "rounded") borderBands.AddRange(NameplatePlanarGeometry.Difference(outline, NameplatePlanarGeometry.Offset(outline, -borderWidth)));
            // "double" adds a second band from 1.8 × borderWidth inward down to the occupancy
            // edge. For example, with borderWidth 1 the outer band spans 0 to 1 mm and the inner
            // band starts at 1.8 mm.
            if (border == "double") borderBands.AddRange(NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Offset(outline, -1.8 * borderWidth), inner));
        }
        // The safe region sits 3 mm inside the border occupancy; every placed outline is later
        // tested for containment against it.
        Vector2[][] safe = NameplatePlanarGeometry.Offset(outline, -(3.0 + occupancy));
        if (safe.Length == 0) throw new DeskPlateGenerationException("width", "C-SAFE-EMPTY", "牌面扣除边框和 3 mm 留白后没有可用区域。", null);
        // The frame is an axis-aligned rectangle inside the safe region. Its X and Y are used as
        // its centre throughout, and Left, Right, Top and Bottom as its edges.
        NameplateRectangle frame = DeskPlateGeometryKit.MaximumRectangle(safe, token);
        var measures = new Dictionary<string, double>(StringComparer.Ordinal);
        // The measures dictionary is created here and filled by whichever branch runs.
        DeskPlateFaceArt art = E(values, "use") == "qr"
            ? Qr(values, face, outline, safe, frame, texts, patterns, qr ?? throw new InvalidOperationException("缺少二维码码阵。"), measures, token)
            : Classic(values, face, outline, safe, frame, texts, patterns, measures, token);
        // The branches build art with empty border data; this copy supplies the bands and the
        // rounded flag.
        return art with { BorderBands = borderBands.ToArray(), RoundedBorder = border == "rounded" };
    }

    /// <summary>
    /// Lays out an optional pattern plus a title and optional subtitle. The pattern is placed first
    /// and narrows the text frame, then the text is sized (custom or automatic) and placed so it
    /// stays inside the safe region and PatternGap away from the pattern.
    /// </summary>
    private static DeskPlateFaceArt Classic(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string face,
        Vector2[][] outline, Vector2[][] safe, NameplateRectangle frame,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        Dictionary<string, double> measures, CancellationToken token)
    {
        DeskPlateClassicFace c = DeskPlateParameterResolver.ClassicFace(values, face);
        // Prefix added to every error message so that problems on the back face can be told apart.
        string prefix = c.TitleField.StartsWith("back", StringComparison.Ordinal) ? "背面 · " : "";
        Vector2[][]? art = null; NameplateRectangle textFrame = frame;
        // A pattern is used only when the layout is not "center" and a pattern is selected; the
        // supplied region must carry the same asset id as the current selection.
        if (c.Layout != "center" && c.Pattern != "none")
        {
            if (!patterns.TryGetValue(c.PatternField, out TemplateVectorRegion? region) || region.AssetId != c.Pattern)
                throw new DeskPlateGenerationException(c.PatternField, "W-PATTERN-MISSING", prefix + "图案资源缺失，请重新选择图案。", null);
            double longSide = N(values, "patternSize");
            // ScaleRegion returns the pattern centred on the origin with its longer side equal to
            // patternSize.
            art = ScaleRegion(region, longSide);
            NameplateRectangle ab = NameplatePlanarGeometry.Bounds(art);
            // Start from the frame centre; a layout value not handled by the switch below keeps
            // the pattern centred and the text frame unchanged.
            double cx = frame.X, cy = frame.Y;
            switch (c.Layout)
            {
                // Each side layout pushes the pattern against one frame edge and cuts its width or
                // height plus TextPatternClearance from the text frame. For example, a 20 mm wide
                // frame with a 6 mm pattern leaves 20 − 6 − 2 = 12 mm for text.
                case "pattern-left": cx = frame.Left + ab.Width / 2; textFrame = frame with { Left = frame.Left + ab.Width + TextPatternClearance }; break;
                case "text-left": cx = frame.Right - ab.Width / 2; textFrame = frame with { Right = frame.Right - ab.Width - TextPatternClearance }; break;
                case "pattern-top": cy = frame.Top - ab.Height / 2; textFrame = frame with { Top = frame.Top - ab.Height - TextPatternClearance }; break;
            }
            // ab.X and ab.Y are the bounds centre, so this translation moves the pattern's centre
            // onto (cx, cy).
            art = NameplatePlanarGeometry.Simplify(NameplatePlanarGeometry.Transform(art, 1, 0, cx - ab.X, cy - ab.Y), 0.002);
            // Suggested upper limit for the pattern: up to half the frame height for
            // "pattern-top", otherwise up to 45 % of the frame width, and never more than the
            // other dimension.
            double available = c.Layout == "pattern-top" ? Math.Min(frame.Width, frame.Height * 0.5) : Math.Min(frame.Height, frame.Width * 0.45);
            // The hint is floored to 0.1 mm with a 6 mm minimum, for example available 13.47 gives
            // "set:patternSize=13.4". It is attached only when available is at least 6.
            string? fit = "set:patternSize=" + Math.Max(6.0, Math.Floor(available * 10) / 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Fails if the real pattern outline leaves the safe region or the remaining text frame
            // is 3 mm or less in either direction.
            if (!NameplatePlanarGeometry.Contains(safe, art) || textFrame.Width <= 3 || textFrame.Height <= 3)
                throw new DeskPlateGenerationException("patternSize", "C-PAT-OVERFLOW", prefix + $"图案长边 {F(longSide)} mm 超出可用区或挤占文字区（可用约 {F(frame.Width)} × {F(frame.Height)} mm）。", available >= 6 ? fit : null);
            measures[face + ".patternSize"] = longSide;
        }
        // Text throws when the outline for the slot is missing, was built for different text, or
        // has no contours.
        TemplateTextOutline main = Text(texts, c.TitleField, c.Title, prefix);
        // A subtitle takes part only when it is enabled and non-empty; otherwise sub stays null
        // and every helper skips it.
        TemplateTextOutline? sub = c.SubtitleOn && c.Subtitle.Length > 0 ? Text(texts, c.SubtitleField, c.Subtitle, prefix) : null;
        double tracking = N(values, "tracking"); double gap = N(values, "lineGap");
        bool custom = E(values, "sizeMode") == "custom"; double dx = N(values, "textX"), dy = N(values, "textY"); string align = E(values, "alignment");
        (Vector2[][] Text, double Main, double Sub)? best = null;
        // Custom mode uses the entered heights and never shrinks them. It checks the bounding box
        // and an unshifted placement first, so that size errors are reported separately from
        // offset errors.
        if (custom)
        {
            double hm = N(values, "titleHeight"), hs = N(values, "subtitleHeight");
            if (!FitsFrame(main, sub, hm, hs, tracking, gap, textFrame)
                || Place(hm, hs, 0, 0) is null)
            {
                var size = GroupSize(main, sub, hm, hs, tracking, gap);
                throw new DeskPlateGenerationException("titleHeight", "C-TXT-CUSTOM-OVERFLOW", prefix + $"标题按 {F(hm)} mm 排版后占 {F(size.Width)} × {F(size.Height)} mm，超出文字区（{F(textFrame.Width)} × {F(textFrame.Height)} mm），不会自动缩小。", "auto-size");
            }
            // The same heights are then placed with the user offset; failing only here means the
            // offset is the cause.
            if (Place(hm, hs, dx, dy) is not { } moved)
                throw OffsetError();
            best = moved;
        }
        else
        {
            // Binary search on the bounding-box estimate for the largest title height in [3, 30]
            // mm, with the subtitle at 0.55 × title. Forty halvings narrow the range far below the
            // 0.05 mm step used next.
            double lo = 3.0, hi = 30.0;
            // If even 3 mm does not fit the estimate, the search is skipped and the stepping below
            // starts at 3 mm.
            if (!FitsFrame(main, sub, lo, sub is null ? 0 : 0.55 * lo, tracking, gap, textFrame))
                hi = lo;
            else
                for (int i = 0; i < 40; i++) { double mid = (lo + hi) / 2; if (FitsFrame(main, sub, mid, sub is null ? 0 : 0.55 * mid, tracking, gap, textFrame)) lo = mid; else hi = mid; }
            // floor is the smallest title height whose 0.55 subtitle is still at least 3 mm,
            // namely 3 / 0.55 ≈ 5.45 mm; without a subtitle it is 3 mm.
            hi = lo; double floor = sub is null ? 3.0 : 3 / 0.55;
            // The estimate ignores the safe-region shape and the pattern gap, so real placements
            // are tried downward in 0.05 mm steps. For example, lo = 7.234 starts at 7.2 and
            // continues with 7.15 and so on. The limit 2.999999999 absorbs floating drift from the
            // repeated subtraction so that 3.0 is still tried.
            for (double m = Math.Floor(hi * 20) / 20; m >= 2.999999999; m -= 0.05)
            {
                token.ThrowIfCancellationRequested();
                double hs = sub is null ? 0 : 0.55 * m;
                if (Place(m, hs, 0, 0) is not null)
                {
                    // The first height that fits is the largest one; if its subtitle falls below 3
                    // mm the layout is rejected rather than accepted.
                    if (m < floor - 1e-9) throw new DeskPlateGenerationException(c.SubtitleField, "C-TXT-AUTO-SUB-MIN", prefix + $"自动适配后副标题只有 {F(hs)} mm，低于 3 mm（与自定义同一下限）。", AutoTextRepair(floor));
                    // The offset is applied only after the height is fixed, so moving the text
                    // never lowers the chosen size.
                    if (Place(m, hs, dx, dy) is not { } chosen) throw OffsetError();
                    best = chosen; break;
                }
            }
            // Reached when no step down to 3 mm gives a valid placement.
            if (best is null)
                throw new DeskPlateGenerationException(c.TitleField, "C-TXT-AUTO-MIN", prefix + "自动适配后主标题低于 3 mm：请缩短文字、缩小图案或扩大牌面。", AutoTextRepair(Math.Max(3.0, floor)));
        }
        // best is always set here: every path above that leaves it null has already thrown.
        measures[face + ".titleHeight"] = best!.Value.Main;
        if (sub is not null) measures[face + ".subtitleHeight"] = best.Value.Sub;
        // Records how close the final text comes to the face outline.
        measures[face + ".clearance"] = NameplatePlanarGeometry.BoundaryClearance(best.Value.Text, outline, token);
        return new DeskPlateFaceArt(face, outline, best.Value.Text, art ?? [], [], false, [], null, measures);

        (Vector2[][] Text, double Main, double Sub)? Place(double hm, double hs, double ox, double oy)
        {
            // Builds the aligned title and subtitle outlines, merges them, and simplifies the
            // merged outline before testing.
            Vector2[][] text = NameplatePlanarGeometry.SimplifyMeasured(NameplatePlanarGeometry.Union(Group(main, sub, hm, hs, tracking, gap, align, textFrame, ox, oy)), 0.01, token);
            if (!NameplatePlanarGeometry.Contains(safe, text)) return null;
            // Growing the text by PatternGap and testing for intersection with the pattern
            // enforces a gap of about 2 mm between them.
            if (art is not null && NameplatePlanarGeometry.Intersects(NameplatePlanarGeometry.Offset(text, PatternGap - 1e-3), art)) return null;
            return (text, hm, hs);
        }

        // Suggests removing tracking only when tracking is in use and the bounding-box estimate
        // fits at the given height once tracking is zero.
        string? AutoTextRepair(double height)
            => tracking > 0 && FitsFrame(main, sub, height, sub is null ? 0 : 0.55 * height, 0, gap, textFrame)
                ? "set:tracking=0"
                : null;

        DeskPlateGenerationException OffsetError()
            => new("textX", "C-TXT-OFFSET-OUT", prefix + $"文字组在 X {F(dx)} / Y {F(dy)} mm 偏移后超出文字区或靠近图案。", "auto-position");
    }

    /// <summary>
    /// Lays out a QR block (matrix plus quiet zone) with an optional title row, subtitle and icon,
    /// side by side or stacked with the block on top. It chooses the heading height, stacks rows
    /// from the top with qrGap between them, applies the user offset to the block only, and checks
    /// the real outlines before building module geometry.
    /// </summary>
    private static DeskPlateFaceArt Qr(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string face,
        Vector2[][] outline, Vector2[][] safe, NameplateRectangle frame,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        TemplateQrCodeSnapshot code, Dictionary<string, double> measures, CancellationToken token)
    {
        DeskPlateQrFace c = DeskPlateParameterResolver.QrFace(values, face);
        // Unlike Classic, the back-face prefix depends only on the face name.
        string prefix = face == "back" ? "背面 · " : "";
        // q is the quiet-zone width in modules on each side, and size is the matrix width in
        // modules.
        int q = (int)N(values, "qrQuietZone"), size = code.Size;
        bool totalMode = E(values, "qrSizeMode") == "total";
        string sizeField = c.SizePrefix + (totalMode ? "Total" : "Module");
        // In total mode the entered size covers the matrix plus both quiet zones. For example, a
        // 25-module code with q = 4 and a total of 33 mm gives 33 / 33 = 1 mm per module.
        double module = totalMode ? c.Total / (size + 2.0 * q) : c.Module;
        // block is the full square side including the quiet zones; gap separates stacked rows and
        // also keeps text and icon away from the block.
        double block = (size + 2.0 * q) * module, gap = N(values, "qrGap");
        TemplateTextOutline? title = c.Title.Length > 0 ? Text(texts, c.TitlePrefix + "Title", c.Title, prefix) : null;
        TemplateTextOutline? subtitle = c.SubtitleOn && c.Subtitle.Length > 0 ? Text(texts, c.TitlePrefix + "Subtitle", c.Subtitle, prefix) : null;
        string icon = E(values, "qrIcon");
        Vector2[][]? iconArt = null;
        // When an icon is used it is looked up under the fixed key "qrIcon" and scaled so its
        // longer side equals qrIconSize.
        if (icon != "none")
        {
            string iconAsset = E(values, "qrIconPattern");
            if (!patterns.TryGetValue("qrIcon", out TemplateVectorRegion? iconRegion) || iconRegion.AssetId != iconAsset)
                throw new DeskPlateGenerationException("qrIconPattern", "W-PATTERN-MISSING", "码外图标素材缺失，请重新选择图标。", null);
            iconArt = ScaleRegion(iconRegion, N(values, "qrIconSize"));
        }
        double iconW = iconArt is null ? 0 : NameplatePlanarGeometry.Bounds(iconArt).Width;
        double iconH = iconArt is null ? 0 : NameplatePlanarGeometry.Bounds(iconArt).Height;
        double tracking = N(values, "tracking");

        bool customTitle = E(values, "qrTitleMode") == "custom";
        string layout = E(values, "qrLayout");
        bool top = layout == "top";
        // For the side layouts the text column is whatever width the block and the gap leave.
        double columnWidth = top ? frame.Width : frame.Width - block - gap;
        // A column of 3 mm or less cannot hold any content, so the error reports the largest block
        // that would leave room for 3 mm text.
        if (!top && columnWidth <= 3.0 && (title is not null || subtitle is not null || iconArt is not null))
        {
            // 无法证明最小字高放得下时仍擅自建议改布局不可取；只报告可用阈值。
            double maxBlock = Math.Max(0, Math.Min(frame.Height, frame.Width - gap - ColumnNeed(3, tracking)));
            throw QrContentError(maxBlock, "码区与文字列之间空间不足");
        }
        double heading;
        // With no title or subtitle the heading value is arbitrary; it only feeds row calculations
        // where the title terms are zero.
        if (title is null && subtitle is null) heading = 6;
        else if (customTitle)
        {
            // A custom title height is checked as entered and is never reduced.
            heading = N(values, "qrTitleHeight");
            if (!FitsQr(heading))
                throw new DeskPlateGenerationException("qrTitleHeight", "C-QR-TEXT", prefix + $"标题按 {F(heading)} mm 放不下（可用 {F(columnWidth)} × {F(frame.Height)} mm），不裁字、不自动缩小。", "qr-auto-title");
        }
        else
        {
            // Automatic heading search over [3, 12] mm using FitsQr, which checks column width and
            // total stack height.
            double lo = 3.0, hi = 12.0;
            if (!FitsQr(lo))
            {
                // textNeed is the column width needed at 3 mm; comparing it with the available
                // width tells whether width or height is the limit.
                double textNeed = ColumnNeed(lo, tracking);
                // Width suffices, so the height is what fails. When stacked, the block is reduced
                // by the height overflow, for example block 33 and a stack 5 mm too tall suggest
                // 28 mm. When side by side there is no block-size hint.
                if (textNeed <= columnWidth + 1e-9)
                {
                    if (top)
                        throw QrContentError(Math.Max(0, Math.Min(frame.Width, block - (QrHeight(lo) - frame.Height))), "码区、标题与说明的总高度超出可用区");
                    throw new DeskPlateGenerationException(c.TitlePrefix + "Title", "C-QR-TEXT", prefix + "标题、说明与图标在 3 mm 字高下的总高度超出可用高 " + F(frame.Height) + " mm；不裁字、不自动缩小。", null);
                }
                // Width fails in a side layout: if narrowing the block would leave a square of at
                // least 20 mm next to the needed column, a block-size change is suggested.
                if (!top)
                {
                    double side = Math.Min(frame.Width - gap - textNeed, frame.Height);
                    if (side >= 20) throw QrContentError(side, "码区与文字列并排时宽度不足");
                }
                // Otherwise the message names tracking when it is non-zero, and suggests zero
                // tracking if that alone would make 3 mm text fit.
                string? repair = tracking > 0 && ColumnNeed(lo, 0) <= columnWidth + 1e-9 ? "set:tracking=0" : null;
                throw new DeskPlateGenerationException(tracking > 0 ? "tracking" : c.TitlePrefix + "Title", "C-QR-TEXT",
                    prefix + $"标题或说明在 3 mm 字高{(tracking > 0 ? "、字距 " + F(tracking) + " mm" : "")}下需要 {F(textNeed)} mm 宽，超出可用宽 {F(columnWidth)} mm；不裁字、不自动缩小。", repair);
            }
            // Forty halvings leave lo as the largest height that FitsQr accepts.
            for (int i = 0; i < 40; i++) { double mid = (lo + hi) / 2; if (FitsQr(mid)) lo = mid; else hi = mid; }
            heading = lo;
        }

        // The whole stack is centred vertically in the frame; cursor starts at its top edge and
        // Advance moves it down by each row plus gap.
        double total = QrHeight(heading);
        // Layout "left" places the block on the left and centres the text column in the right-hand
        // part of the frame; any other side layout does the opposite.
        double cursor = frame.Y + total / 2, centerX = top ? frame.X
            : layout == "left" ? frame.Right - columnWidth / 2 : frame.Left + columnWidth / 2;
        double left = top ? frame.X - block / 2
            : layout == "left" ? frame.Left : frame.Right - block;
        // For side layouts the block is centred vertically in the frame; the stacked layout
        // replaces this once the title row has been placed.
        double bottom = frame.Y - block / 2;
        // TitleRowAt gives the row width as icon width (plus IconGap when a title follows) plus
        // title width, and the row height as the taller of the title and an icon placed in the
        // row.
        var group2 = TitleRow(heading);
        Vector2[][]? main = null, sub = null, icon2 = null;
        double groupWidth = group2.Width, groupHeight = group2.Height;
        // A zero-height row means neither a title nor a title-row icon is present, so no row and
        // no gap are used.
        if (groupHeight > 0)
        {
            double x = centerX - groupWidth / 2;
            // The icon and the title are each centred vertically within the row, with the icon
            // placed first on the left.
            if (icon == "title" && iconArt is not null)
            {
                icon2 = Place(iconArt, x, cursor - groupHeight / 2 - iconH / 2);
                x += iconW + (title is null ? 0 : IconGap);
            }
            if (title is not null) main = PlaceLine(title, heading, tracking, x, cursor - groupHeight / 2 - heading / 2, token);
            Advance(groupHeight);
        }
        // In the stacked layout the block comes right below the title row, and the cursor moves
        // past it.
        if (top) { bottom = cursor - block; Advance(block); }
        if (subtitle is not null)
        {
            // Subtitle height is 0.55 × heading but never below 3 mm, and each line is centred
            // horizontally on the column.
            double subH = SubtitleHeight(heading);
            sub = PlaceLine(subtitle, subH, tracking, centerX - LineWidth(subtitle, subH, tracking) / 2, cursor - subH, token);
            Advance(subH); measures[face + ".subtitleHeight"] = subH;
        }
        if (icon == "bottom" && iconArt is not null)
        {
            icon2 = Place(iconArt, centerX - iconW / 2, cursor - iconH);
            Advance(iconH);
        }

        // The offsets move only the code block; the text and icon stay where the stack put them.
        left += N(values, "qrOffsetX"); bottom += N(values, "qrOffsetY");
        Vector2[][] moved = Rect(left, bottom, left + block, bottom + block);
        bool offsetActive = N(values, "qrOffsetX") != 0 || N(values, "qrOffsetY") != 0;
        // When the offset block leaves the safe region, the unshifted position is checked too: if
        // that one fits, the offset is blamed and a reset is suggested.
        if (!NameplatePlanarGeometry.Contains(safe, moved))
        {
            Vector2[][] aligned = Rect(left - N(values, "qrOffsetX"), bottom - N(values, "qrOffsetY"), left - N(values, "qrOffsetX") + block, bottom - N(values, "qrOffsetY") + block);
            if (offsetActive && NameplatePlanarGeometry.Contains(safe, aligned))
                throw new DeskPlateGenerationException("qrOffsetX", "C-QR-QUIET", prefix + "移动后二维码静区超出牌面可用区（含边框与 3 mm 留白）。", "qr-reset-offset");
            // Otherwise the hint block size is block minus how far the unshifted square sticks out
            // on each side. The indices [0][0] and [0][2] are the bottom-left and top-right
            // corners that Rect creates.
            throw QrContentError(block - Math.Max(aligned[0][2].X - frame.Right, 0) - Math.Max(frame.Left - aligned[0][0].X, 0) - Math.Max(aligned[0][2].Y - frame.Top, 0) - Math.Max(frame.Bottom - aligned[0][0].Y, 0), "码区（含静区）超出牌面可用区或收窄处");
        }
        // 提交前一次性证明所有实际轮廓。
        Vector2[][] all = new[] { main, sub, icon2 }.Where(x => x is not null).SelectMany(x => x!).ToArray();
        // The row sizes were estimates, so each real outline is checked against the safe region.
        foreach (var item in new[] { (main, c.TitlePrefix + "Title"), (sub, c.TitlePrefix + "Subtitle"), (icon2, "qrIconSize") })
            if (item.Item1 is not null && !NameplatePlanarGeometry.Contains(safe, item.Item1))
                throw new DeskPlateGenerationException(item.Item2, "C-QR-TEXT", prefix + "标题、说明或图标的实际轮廓超出牌面可用区。", null);
        // Text and icon must stay at least gap away from the quiet-zone edge; the offset is blamed
        // only when it is non-zero.
        if (all.Length > 0 && NameplatePlanarGeometry.Intersects(NameplatePlanarGeometry.Offset(moved, gap - 1e-3), all))
            throw new DeskPlateGenerationException(offsetActive ? "qrOffsetX" : "qrGap", "C-QR-QUIET", prefix + $"文字或图标侵入静区外 {F(gap)} mm 间距。", offsetActive ? "qr-reset-offset" : null);
        // Growing by 0.999 mm keeps the icon at least about 1 mm from the title and from the
        // subtitle.
        if (main is not null && icon2 is not null && NameplatePlanarGeometry.Intersects(NameplatePlanarGeometry.Offset(main, 0.999), icon2))
            throw new DeskPlateGenerationException("qrIconSize", "C-QR-TEXT", prefix + "码外图标与标题实际轮廓重叠或间距不足 1 mm。", null);
        if (sub is not null && icon2 is not null && NameplatePlanarGeometry.Intersects(NameplatePlanarGeometry.Offset(sub, 0.999), icon2))
            throw new DeskPlateGenerationException("qrIconSize", "C-QR-TEXT", prefix + "码外图标与说明实际轮廓重叠或间距不足 1 mm。", null);

        // The module check runs after the geometry checks, so a layout error is reported before a
        // module-size error.
        if (DeskPlateGeometryRules.QrMinimumModule(E(values, "qrTarget")) is { } need && module < need - 1e-9)
        {
            // In total mode the hint is the smallest total, rounded up to 0.1 mm, that reaches the
            // minimum module. For example, 33 modules × 0.5 mm gives 16.5 mm; in module mode the
            // minimum is suggested directly.
            string? fit = totalMode
                ? "set:" + sizeField + "=" + (Math.Ceiling((size + 2.0 * q) * need * 10) / 10).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "set:" + sizeField + "=" + need.ToString(System.Globalization.CultureInfo.InvariantCulture);
            throw new DeskPlateGenerationException(sizeField, "C-QR-MODULE", prefix + $"模块 {F(module)} mm 低于所选配置候选下限 {F(need)} mm（v{code.Version} · {size}×{size}）；不删内容、不切静区、不降纠错。", fit);
        }
        // left and bottom are the outer corner of the quiet zone; Modules adds the quiet-zone
        // offset itself.
        Vector2[][] qr = Modules(code.Matrix(), left, bottom, q, module);
        measures[face + ".qr.module"] = module; measures[face + ".qr.total"] = block;
        measures[face + ".qr.matrix"] = size * module; measures[face + ".qr.version"] = code.Version;
        measures[face + ".qr.size"] = size; measures[face + ".qr.x"] = left; measures[face + ".qr.y"] = bottom;
        // titleHeight is recorded only when a title is drawn, because heading is otherwise either
        // unused or a fallback value.
        if (main is not null) measures[face + ".titleHeight"] = heading;
        Vector2[][] artwork = new[] { main, sub }.Where(x => x is not null).SelectMany(x => x!).ToArray();
        // Title and subtitle become the text artwork, the icon goes in the separate art slot, and
        // the QR rectangle is the block including the quiet zones.
        return new DeskPlateFaceArt(face, outline, artwork, icon2 ?? [], [], false, qr, new NameplateRectangle(left, bottom, left + block, bottom + block), measures);

        (double Width, double Height) TitleRow(double h) => TitleRowAt(h, tracking);

        (double Width, double Height) TitleRowAt(double h, double spacing)
            => ((icon == "title" ? iconW + (title is null ? 0 : IconGap) : 0) + (title is null ? 0 : LineWidth(title, h, spacing)),
                Math.Max(title is null ? 0 : h, icon == "title" ? iconH : 0));

        // Width the text column needs at title height h: the wider of the title row and the
        // subtitle, with the subtitle kept at 3 mm or more.
        double ColumnNeed(double h, double spacing)
            => Math.Max(TitleRowAt(h, spacing).Width, subtitle is null ? 0 : LineWidth(subtitle, Math.Max(3.0, 0.55 * h), spacing));

        // Height of the vertical stack: rows that are present, plus one gap between each pair. For
        // example, stacked with block 33, row 8, subtitle 4.4 and gap 2 gives 33 + 8 + 4.4 + 2 × 2
        // = 49.4.
        double QrHeight(double h)
        {
            var row = TitleRow(h);
            double sum = 0; int rows = 0;
            if (top) Add(block);
            Add(row.Height);
            if (subtitle is not null) Add(SubtitleHeight(h));
            if (icon == "bottom") Add(iconH);
            return sum + Math.Max(0, rows - 1) * gap;

            void Add(double height)
            {
                // Rows of zero height do not count, so an absent title, subtitle or icon adds
                // neither height nor gap.
                if (height <= 0) return;
                sum += height;
                rows++;
            }
        }

        // A heading fits when the title row and the subtitle both fit the column width and the
        // stack fits the frame height, allowing 1e-9 for rounding.
        bool FitsQr(double h)
            => TitleRow(h).Width <= columnWidth + 1e-9
               && (subtitle is null || LineWidth(subtitle, SubtitleHeight(h), tracking) <= columnWidth + 1e-9)
               && QrHeight(h) <= frame.Height + 1e-9;

        void Advance(double height)
        {
            cursor -= height + gap;
        }

        // Builds the block-size error and turns an available square size into a repair hint that
        // depends on how the size is entered.
        DeskPlateGenerationException QrContentError(double fit, string reason)
        {
            // Floored to 0.1 mm so a suggested value never exceeds the space that was measured.
            fit = Math.Floor(fit * 10) / 10;
            string? repair = null;
            // Total mode suggests the square itself when it is at least 20 mm. Module mode
            // suggests square ÷ (size + 2q) floored to 0.001 when that is at least 0.4, for
            // example 30.5 / 33 gives 0.924.
            if (fit >= 20 && totalMode)
                repair = "set:" + sizeField + "=" + fit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (fit > 0 && !totalMode && fit / (size + 2 * q) >= 0.4)
                repair = $"set:{sizeField}={Math.Floor(fit / (size + 2 * q) * 1000) / 1000}";
            return new DeskPlateGenerationException(sizeField, "C-QR-QUIET", prefix + $"{reason}：需要 {F(block)} mm 见方（含每侧 {q} 模块静区），可用约 {F(frame.Width)} × {F(frame.Height)} mm；不自动削静区。", repair);
        }
    }

    /// <summary>
    /// Converts a QR matrix into merged module outlines. The quiet zone lies between (x, y) and the
    /// first module, and row 0 is the top row.
    /// </summary>
    public static Vector2[][] Modules(bool[][] matrix, double x, double y, int quiet, double module)
    {
        int n = matrix.Length;
        float[] xs = new float[n + 1], ys = new float[n + 1];
        // Grid lines are computed once as floats, so neighbouring squares share identical edge
        // coordinates and merge cleanly in the union.
        for (int i = 0; i <= n; i++) { xs[i] = (float)(x + (quiet + i) * module); ys[i] = (float)(y + (quiet + n - i) * module); }
        var raw = new List<Vector2[]>();
        // Row r spans from ys[r + 1] up to ys[r], because ys decreases as the row index grows.
        for (int r = 0; r < n; r++) for (int c = 0; c < n; c++) if (matrix[r][c])
            raw.Add([new Vector2(xs[c], ys[r + 1]), new Vector2(xs[c + 1], ys[r + 1]), new Vector2(xs[c + 1], ys[r]), new Vector2(xs[c], ys[r])]);
        // 合并后对称内缩不超过 0.01 mm，不改码阵中心。
        return NameplatePlanarGeometry.Offset(NameplatePlanarGeometry.Union(raw), -Math.Min(0.01, module * 0.01));
    }

    /// <summary>
    /// Returns the outline for a text slot only if it was built for exactly this text and has at
    /// least one contour.
    /// </summary>
    private static TemplateTextOutline Text(IReadOnlyDictionary<string, TemplateTextOutline> texts, string slot, string text, string prefix)
    {
        // A missing or mismatched outline is reported against the main or subtitle font parameter,
        // chosen by the slot's suffix.
        if (!texts.TryGetValue(slot, out TemplateTextOutline? outline) || outline.Text != text)
            throw new DeskPlateGenerationException(slot.EndsWith("Subtitle", StringComparison.Ordinal) ? "fontSub" : "fontMain", "W-FONT-MISSING", prefix + "文字轮廓与当前字体或文字不一致，请选择本机可用字体。", null);
        if (!outline.Clusters.SelectMany(c => c.Contours).Any()) throw new DeskPlateGenerationException(slot, "W-FONT-MISSING", prefix + "字体没有可用字形轮廓。", null);
        return outline;
    }

    /// <summary>
    /// Centres a vector region on the origin and scales it uniformly so its longer side equals
    /// longSide. For example, a 40 × 20 region with longSide 12 scales by 0.3 to 12 × 6.
    /// </summary>
    private static Vector2[][] ScaleRegion(TemplateVectorRegion region, double longSide)
    {
        region.Validate();
        Vector2[][] rings = NameplatePlanarGeometry.FromDomain(region.Contours);
        NameplateRectangle box = NameplatePlanarGeometry.Bounds(rings);
        double scale = longSide / Math.Max(box.Width, box.Height);
        return NameplatePlanarGeometry.Transform(NameplatePlanarGeometry.Transform(rings, 1, 0, -box.X, -box.Y), scale, 0, 0, 0);
    }

    /// <summary>
    /// Moves rings so that their bounding box's lower-left corner lands on (left, bottom).
    /// </summary>
    private static Vector2[][] Place(Vector2[][] rings, double left, double bottom)
    {
        NameplateRectangle box = NameplatePlanarGeometry.Bounds(rings);
        return NameplatePlanarGeometry.Transform(rings, 1, 0, left - box.Left, bottom - box.Bottom);
    }

    /// <summary>
    /// Closed square as a single ring: bottom-left, bottom-right, top-right, top-left.
    /// </summary>
    private static Vector2[][] Rect(double left, double bottom, double right, double top)
        => [[
            new((float)left, (float)bottom), new((float)right, (float)bottom),
            new((float)right, (float)top), new((float)left, (float)top)
        ]];

    /// <summary>
    /// Scales a text outline uniformly so its total vertical extent equals height with the lowest
    /// point at y = 0. Each cluster is shifted right by its index × tracking.
    /// </summary>
    private static Vector2[][] Line(TemplateTextOutline outline, double height, double tracking)
    {
        CadVector2[] points = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        double minY = points.Min(p => p.Y), span = points.Max(p => p.Y) - minY;
        // A zero vertical extent would make the scale factor infinite.
        if (span <= 0) throw new DeskPlateGenerationException("fontMain", "W-FONT-MISSING", "字体可见高度退化。", null);
        double s = height / span;
        return outline.Clusters.SelectMany((c, index) => c.Contours.Select(r => r.Select(p => new Vector2((float)(p.X * s + index * tracking), (float)((p.Y - minY) * s))).ToArray()).ToArray()).ToArray();
    }

    /// <summary>
    /// Computes the same horizontal extent that Line would produce, without building the scaled
    /// outlines.
    /// </summary>
    private static (double Left, double Right) LineSpan(TemplateTextOutline outline, double height, double tracking)
    {
        double resourceMin = double.MaxValue, resourceMax = double.MinValue;
        foreach (CadVector2 p in outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r))
        {
            resourceMin = Math.Min(resourceMin, p.Y);
            resourceMax = Math.Max(resourceMax, p.Y);
        }
        // Uses the same vertical-extent scale as Line, so widths measured here match the geometry
        // that is placed later.
        double scale = height / (resourceMax - resourceMin);
        double left = double.MaxValue, right = double.MinValue;
        for (int i = 0; i < outline.Clusters.Length; i++)
            foreach (CadVector2 p in outline.Clusters[i].Contours.SelectMany(r => r))
            {
                double x = p.X * scale + i * tracking;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
            }
        return (left, right);
    }

    private static double LineWidth(TemplateTextOutline outline, double height, double tracking)
    {
        (double left, double right) = LineSpan(outline, height, tracking);
        return right - left;
    }

    /// <summary>
    /// Builds one text line, moves its bounding box to (left, bottom), then merges and simplifies
    /// it.
    /// </summary>
    private static Vector2[][] PlaceLine(TemplateTextOutline outline, double height, double tracking, double left, double bottom, CancellationToken token)
    {
        Vector2[][] line = Line(outline, height, tracking);
        NameplateRectangle box = NameplatePlanarGeometry.Bounds(line);
        return NameplatePlanarGeometry.SimplifyMeasured(NameplatePlanarGeometry.Union(NameplatePlanarGeometry.Transform(line, 1, 0, left - box.Left, bottom - box.Bottom)), 0.01, token);
    }

    /// <summary>
    /// Estimated size of the title plus subtitle: the wider line's width, and the heights plus gap
    /// when a subtitle is present.
    /// </summary>
    private static (double Width, double Height) GroupSize(TemplateTextOutline main, TemplateTextOutline? sub, double hm, double hs, double tracking, double gap)
        => (Math.Max(LineWidth(main, hm, tracking), sub is null ? 0 : LineWidth(sub, hs, tracking)), hm + (sub is null ? 0 : gap + hs));

    /// <summary>
    /// Bounding-box test only; it ignores the safe-region shape and the pattern, which Place checks
    /// on the real outlines.
    /// </summary>
    private static bool FitsFrame(TemplateTextOutline main, TemplateTextOutline? sub, double hm, double hs, double tracking, double gap, NameplateRectangle frame)
    {
        var size = GroupSize(main, sub, hm, hs, tracking, gap);
        return size.Width <= frame.Width + 1e-9 && size.Height <= frame.Height + 1e-9;
    }

    /// <summary>
    /// Builds the title and the optional subtitle in the text frame: each line aligned left, right
    /// or centre, the pair centred vertically, then shifted by dx and dy.
    /// </summary>
    private static Vector2[][] Group(TemplateTextOutline main, TemplateTextOutline? sub, double hm, double hs, double tracking, double gap, string align, NameplateRectangle frame, double dx, double dy)
    {
        Vector2[][] Aligned(TemplateTextOutline outline, double h, double bottom)
        {
            Vector2[][] line = Line(outline, h, tracking);
            NameplateRectangle box = NameplatePlanarGeometry.Bounds(line);
            // Any alignment other than "left" or "right" centres the line on the frame.
            double deltaX = align switch { "left" => frame.Left - box.Left, "right" => frame.Right - box.Right, _ => frame.X - box.X };
            return NameplatePlanarGeometry.Transform(line, 1, 0, deltaX + dx, bottom - box.Bottom);
        }
        var size = GroupSize(main, sub, hm, hs, tracking, gap);
        // cursor is the top of the group; the title sits below it and the subtitle a gap below the
        // title.
        double cursor = frame.Y + size.Height / 2 + dy;
        var result = Aligned(main, hm, cursor - hm).ToList();
        if (sub is not null) result.AddRange(Aligned(sub, hs, cursor - hm - gap - hs));
        return result.ToArray();
    }

    /// <summary>
    /// Reads an enum parameter; the id must be present and hold an enum value.
    /// </summary>
    private static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Reads a numeric parameter, accepting decimal and integer values alike; any other kind throws
    /// with the parameter id as the message.
    /// </summary>
    private static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => values[id] switch
        {
            TemplateNumberValue value => value.Value,
            TemplateIntegerValue value => value.Value,
            _ => throw new InvalidCastException(id)
        };

    /// <summary>
    /// Formats millimetres for messages with at most two decimals, for example 3.456 as "3.46" and
    /// 2.0 as "2".
    /// </summary>
    private static string F(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// QR subtitle height: 0.55 × the heading with a 3 mm minimum, for example 8 gives 4.4 and 4
    /// gives 3.
    /// </summary>
    private static double SubtitleHeight(double heading) => Math.Max(3.0, 0.55 * heading);
}
