/*
 * Converts the greeting text for one target into vector outlines in model coordinates, placed
 * inside a layout zone. Layout first builds glyph atoms from pre-shaped outlines that must match
 * each non-blank paragraph. All ink is measured against one shared vertical extent, so a text
 * height maps to a single scale factor. Local functions wrap, measure and test fit: a custom
 * height is only checked, while auto mode bisects the largest height over candidate vertical
 * centres. The resulting lines are aligned, unioned, simplified and checked once more against the
 * zone rectangle. Each failure throws LiddedBoxGenerationException carrying a parameter id and a
 * code.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.LiddedBox;

/// <summary>将祝福文字排版为矢量路径（模型坐标）。</summary>
public static partial class LiddedBoxTextLayout
{
    /// <summary>
    /// Three token kinds: a run of Latin letters, digits, apostrophes and the listed punctuation
    /// together with its trailing whitespace, which wraps as one unit; a run of whitespace; or any
    /// other single character, so each CJK character is its own break point.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9'’.,!?&\-]+\s*|\s+|.", RegexOptions.CultureInvariant)]
    private static partial Regex Tokens();

    /// <summary>按换行与中英混排排版；自动文字宽度受排版区约束。若超过四行，或真实墨迹超出排版区，失败退出且绝不压扁/缩字。</summary>
    public static LiddedBoxTextArt Layout(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string target,
        IReadOnlyDictionary<string, TemplateTextOutline> texts, LiddedBoxZone zone,
        IReadOnlyList<CadVector2> region, IReadOnlyList<LiddedBoxKeep> keeps,
        CancellationToken token)
    {
        // Maps a field name to this target's parameter id; every value and error field below is
        // looked up through it.
        string Text(string field) => LiddedBoxTemplateDefinition.TextId(target, field);
        var paragraphs = LiddedBoxParameterResolver.Paragraphs(LiddedBoxParameterResolver.T(values, Text("text")));

        // 非空行必须具备与当前文字一致的真实字形轮廓，否则失败退出。
        var atoms = new List<Atom>();
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        for (int p = 0; p < paragraphs.Count; p++)
        {
            // A blank paragraph contributes no atoms, but WrapLines still emits an empty line for
            // it, so it adds a line of height and counts toward the four-line limit.
            if (paragraphs[p].Trim().Length == 0) { continue; }
            var text = paragraphs[p];
            var slotId = LiddedBoxParameterResolver.LineSlot(target, p);
            // The outline slot must have been shaped from exactly this paragraph text, otherwise
            // cluster offsets would point into a different string.
            if (!texts.TryGetValue(slotId, out var slot) || slot.Text != text)
            {
                throw new LiddedBoxGenerationException(Text("font"), "W-FONT-MISSING",
                    "缺少与当前祝福一致的字形轮廓，请选择本机可用字体。");
            }
            // Clusters are sorted by character offset, so each atom covers [its offset, the next
            // cluster's offset), and the last atom runs to the end of the paragraph.
            var clusters = slot.Clusters.OrderBy(c => c.Cluster).ToArray();
            for (int i = 0; i < clusters.Length; i++)
            {
                int start = (int)clusters[i].Cluster;
                int end = i + 1 < clusters.Length ? (int)clusters[i + 1].Cluster : text.Length;
                var shape = clusters[i];
                var contourPoints = shape.Contours;
                // 字形包围盒按字体单位提供，排版时按统一外框高度缩放。
                bool emptyGlyph = contourPoints.Length == 0 || contourPoints.All(r => r.Length == 0);
                double x0 = emptyGlyph ? 0 : contourPoints.SelectMany(r => r).Min(q => q.X);
                double x1 = emptyGlyph ? 0 : contourPoints.SelectMany(r => r).Max(q => q.X);
                // minY and maxY span every glyph in every paragraph, so all lines share one scale
                // and one bottom reference.
                if (!emptyGlyph)
                {
                    minY = Math.Min(minY, contourPoints.SelectMany(r => r).Min(q => q.Y));
                    maxY = Math.Max(maxY, contourPoints.SelectMany(r => r).Max(q => q.Y));
                }
                atoms.Add(new Atom(p, start, end, contourPoints, x0, x1, emptyGlyph));
            }
        }
        // All() is true on an empty list, so text consisting only of blank paragraphs also fails
        // here, as does ink with no vertical extent.
        if (atoms.All(a => a.Space) || !(maxY > minY))
        {
            throw new LiddedBoxGenerationException(Text("font"), "W-FONT-GLYPH",
                "所选字体没有这些文字的字形（缺字），请选择覆盖全部文字的字体。");
        }
        // Font-unit height of all ink: with minY = -200 and maxY = 800, unit is 1000, so a 10 mm
        // text height gives a scale of 0.01 mm per unit.
        double unit = maxY - minY;

        double ls = LiddedBoxParameterResolver.N(values, Text("ls"));
        double lg = LiddedBoxParameterResolver.N(values, Text("lg"));
        double dx = LiddedBoxParameterResolver.N(values, Text("dx"));
        double dy = LiddedBoxParameterResolver.N(values, Text("dy"));
        bool auto = LiddedBoxParameterResolver.E(values, Text("wrap")) == "auto";
        string align = LiddedBoxParameterResolver.E(values, Text("align"));
        // Horizontal centre of the content box, shifted by dx; cy is the default vertical centre,
        // shifted by dy.
        double cx0 = (zone.X0 + zone.X1) / 2 + dx;
        double cy = (zone.Y0 + zone.Y1) / 2 + dy;

        // 自动换行：按词元累加，超出排版区宽度即换行；非自动时每段一行。
        IReadOnlyList<Line> WrapLines(double th)
        {
            double k = th / unit;
            double L = zone.Width;
            var lines = new List<Line>();
            for (int p = 0; p < paragraphs.Count; p++)
            {
                var cand = atoms.Where(a => a.Paragraph == p).ToList();
                if (!auto || cand.Count == 0) { lines.Add(Trim(cand, paragraphs[p])); continue; }
                var buf = new List<Atom>();
                foreach (System.Text.RegularExpressions.Match token in Tokens().Matches(paragraphs[p]))
                {
                    // Atoms belong to the token whose character range contains their start offset.
                    var tokenAtoms = cand.Where(a => a.Start >= token.Index && a.Start < token.Index + token.Length).ToList();
                    var trial = buf.Concat(tokenAtoms).ToList();
                    // The buf.Count > 0 guard places a token on its own line even when it alone is
                    // wider than the zone; the size check in Why then rejects it.
                    if (buf.Count > 0 && Width(Trim(trial, paragraphs[p]), k) > L + 1e-6)
                    {
                        lines.Add(Trim(buf, paragraphs[p]));
                        // Leading spaces of the token that starts the new line are dropped.
                        buf = tokenAtoms.SkipWhile(a => a.Space).ToList();
                    }
                    else { buf = trial; }
                }
                lines.Add(Trim(buf, paragraphs[p]));
            }
            return lines;
        }

        // Ink span from the leftmost X0 to the rightmost X1 of non-space atoms, scaled, plus ls
        // for each gap between atoms, including gaps beside interior spaces; this matches the j *
        // ls shift applied when placing glyphs.
        double Width(Line line, double k) =>
            line.Atoms.Count == 0 ? 0
            : (line.Atoms.Where(a => !a.Space).Max(a => a.X1) - line.Atoms.Where(a => !a.Space).Min(a => a.X0)) * k
              + (line.Atoms.Count - 1) * ls;

        // 按字高换行，并给出内容的宽与高。
        (IReadOnlyList<Line> Lines, double W, double H) Measure(double th)
        {
            var lines = WrapLines(th);
            double k = th / unit;
            double w = lines.Count == 0 ? 0 : lines.Max(l => Width(l, k));
            // Height is n lines of th plus (n - 1) gaps of lg, e.g. 3 lines at 8 mm with lg 2
            // gives 28 mm.
            return (lines, w, lines.Count * th + (lines.Count - 1) * lg);
        }

        // Thirteen evenly spaced vertical centres from Y0 (i = 0) to Y0 + Height (i = 12).
        double WayPoint(int i) => zone.Y0 + zone.Height * i / 12;

        // 阻断式失败：返回 null 表示能放得下，否则返回流程约定的工艺原因代码。
        string? Why(double th, double cy)
        {
            var (lines, w, h) = Measure(th);
            // The line count is tested before size, so a height that needs too many lines reports
            // "lines" even if it is also too large.
            if (lines.Count > 4) { return "lines"; }
            if (w > zone.Width + 1e-6 || h > zone.Height + 1e-6) { return "zone"; }
            // 内容外框必须落在可用多边形内且避开所有压槽。
            return LiddedBoxPlanar.RectIn(region, cx0 - w / 2, cy - h / 2, cx0 + w / 2, cy + h / 2, keeps);
        }

        Line Trim(List<Atom> atoms, string paragraph)
        {
            int left = atoms.FindIndex(a => !a.Space);
            int right = atoms.FindLastIndex(a => !a.Space);
            // A line made only of spaces becomes an empty line with no atoms.
            if (left < 0) { return new Line([], ""); }
            var kept = atoms.GetRange(left, right - left + 1);
            int from = kept[0].Start;
            // End is clamped to the paragraph length before slicing out the line's text.
            int to = Math.Min(paragraph.Length, kept[^1].End);
            return new Line(kept, paragraph[from..to]);
        }

        double th, scale, minXOffset = minY;
        if (LiddedBoxParameterResolver.E(values, Text("hm")) == "custom")
        {
            th = LiddedBoxParameterResolver.N(values, Text("th"));
            // 指定字高：行数或宽高任一放不下都失败退出，绝不裁切、压扁或自动缩字。
            if (Why(th, cy) is { } bad)
            {
                var m = Measure(th);
                throw new LiddedBoxGenerationException(Text("th"),
                    bad == "lines" ? "C-LID-TEXT-LINES" : "C-LID-TEXT-FIT",
                    bad == "lines"
                        ? $"{LiddedBoxTemplateDefinition.TargetName(target)}：指定字高 {LiddedBoxParameterResolver.F(th)} mm 自动换行后需要 {m.Lines.Count} 行 > 4；不压扁、不自动缩字。"
                        : $"{LiddedBoxTemplateDefinition.TargetName(target)}：指定字高 {LiddedBoxParameterResolver.F(th)} mm 放不下（内容 {LiddedBoxParameterResolver.F(Math.Round(m.W, 1))}×{LiddedBoxParameterResolver.F(Math.Round(m.H, 1))} 超出可用 {LiddedBoxParameterResolver.F(Math.Round(zone.Width, 1))}×{LiddedBoxParameterResolver.F(Math.Round(zone.Height, 1))}）；不压扁、不自动缩字。");
            }
        }
        else
        {
            // 自动最大字号：在每个基线候选下二分求能容纳的最大字高，取所有候选中字高最大者；
            // 设置了垂直偏移时只验证该基线。
            double bestH = -1, bestCY = cy;
            // With dy set, only the offset centre is tried; otherwise the 13 waypoints and the
            // default centre all compete.
            double[] candidates = dy != 0 ? [cy]
                : [.. Enumerable.Range(0, 13).Select(WayPoint), cy];
            foreach (double candidate in candidates)
            {
                token.ThrowIfCancellationRequested();
                double lo = 0, hi = 12;
                // Heights are capped at 12 mm; if 12 fits, no search is run for this candidate.
                if (Why(hi, candidate) is null) { lo = hi; }
                else
                {
                    // Each step halves the interval, so after 24 steps it is 12 / 2^24, about 7e-7
                    // mm. lo always holds a height that fitted, or 0, which assumes fit is
                    // monotone in height.
                    for (int i = 0; i < 24; i++)
                    {
                        double mid = (lo + hi) / 2;
                        if (Why(mid, candidate) is null) { lo = mid; } else { hi = mid; }
                    }
                }
                // 按 1e-6 容差比较；平局取更靠近默认线的候选。
                if (lo > bestH + 1e-6 || (Math.Abs(lo - bestH) <= 1e-6 && Math.Abs(candidate - cy) < Math.Abs(bestCY - cy)))
                {
                    bestH = lo;
                    bestCY = candidate;
                }
            }
            // Truncates to 0.001 mm, e.g. 7.41239 becomes 7.412; the 1e-7 keeps a value such as
            // 7.4119999999 from dropping to 7.411.
            th = Math.Floor(bestH * 1000 + 1e-7) / 1000;
            if (th < 3 - 1e-9)
            {
                // The failure reason is recomputed at the 3 mm minimum and the default centre to
                // choose the error code and message.
                string? why = Why(3, cy);
                var paramText = LiddedBoxParameterResolver.T(values, Text("text"));
                throw new LiddedBoxGenerationException(Text("text"), why == "lines" ? "C-LID-TEXT-LINES" : "C-LID-TEXT-FIT",
                    why == "lines"
                        ? $"{LiddedBoxTemplateDefinition.TargetName(target)}放不下「{paramText.Replace("\n", "⏎", StringComparison.Ordinal)}」：自动换行到最小字高 {LiddedBoxParameterResolver.F(3)} mm 仍需 {WrapLines(3).Count} 行 > 4；不无限缩字。"
                        : $"{LiddedBoxTemplateDefinition.TargetName(target)}放不下「{paramText.Replace("\n", "⏎", StringComparison.Ordinal)}」：自动字高只能到 {LiddedBoxParameterResolver.F(Math.Round(Math.Max(0, th), 1))} mm < 最小 {LiddedBoxParameterResolver.F(3)}；不无限缩字。");
            }
            cy = bestCY;
        }
        var (laid, contentW, contentH) = Measure(th);
        scale = th / unit;
        // Lines are stacked downward from the top of a content box centred on cy.
        double textTop = cy + contentH / 2;
        // 左 / 居中 / 右对齐都按真实墨迹的左右包围盒。
        double startX = cx0 - contentW / 2;
        var outlines = new List<Vector2[]>();
        for (int p = 0; p < laid.Count; p++)
        {
            token.ThrowIfCancellationRequested();
            var line = laid[p];
            // Empty lines place nothing, but p still advances, so they leave a vertical gap.
            if (line.Atoms.Count == 0) { continue; }
            // 行首行尾空格已由 Trim 去掉。
            double contentLeft = Width(line, scale);
            // "L" aligns to the content box's left edge and "R" to its right edge; any other value
            // centres the line on cx0.
            double left = align switch { "L" => startX, "R" => startX + contentW - contentLeft, _ => cx0 - contentLeft / 2 };
            // Subtracting the line's leftmost ink X0 makes the line's ink start exactly at left,
            // even after wrapping.
            double origin = line.Atoms.Where(a => !a.Space).Min(a => a.X0);
            // Bottom edge of line p, moving down one th + lg pitch per line index.
            double bottom = textTop - p * (th + lg) - th;
            for (int j = 0; j < line.Atoms.Count; j++)
            {
                foreach (var contour in line.Atoms[j].Contours)
                {
                    outlines.Add(contour
                        .Select(q => new Vector2((float)(left + (q.X - origin) * scale + j * ls),
                                                  (float)(bottom + (q.Y - minXOffset) * scale)))
                        .ToArray());
                }
            }
        }
        // 合并重叠墨迹，并按公差 0.01 mm 简化。
        var final = NameplatePlanarGeometry.SimplifyMeasured(NameplatePlanarGeometry.Union(outlines), 0.01, token);

        // The recorded bounds are the measured content box, not the bounds of the final outlines.
        var art = new LiddedBoxTextArt(target, final, th, [.. laid.Select(l => l.Text)],
            cx0 - contentW / 2, cx0 + contentW / 2, cy - contentH / 2, cy + contentH / 2);
        // 最终按真实矢量几何检查是否落在排版区内。
        var renderRegion = new[] { new Vector2((float)zone.X0, (float)zone.Y0), new Vector2((float)zone.X1, (float)zone.Y0),
            new Vector2((float)zone.X1, (float)zone.Y1), new Vector2((float)zone.X0, (float)zone.Y1) };
        // Earlier checks use the measured box; this one tests the merged outlines themselves
        // against the zone rectangle and is skipped when the union is empty.
        if (final.Length != 0 && !NameplatePlanarGeometry.Contains([renderRegion], final))
        {
            throw new LiddedBoxGenerationException(Text("text"), "C-LID-TEXT-FIT",
                LiddedBoxTemplateDefinition.TargetName(target) + "祝福的真实轮廓超出排版区；请缩短文字或减小字高。");
        }
        return art;
    }

    /// <summary>
    /// Space is set when a cluster has no contour points, and such atoms count as gaps rather than
    /// ink in width and alignment.
    /// </summary>
    private sealed record Atom(int Paragraph, int Start, int End, CadVector2[][] Contours, double X0, double X1, bool Space);
    private sealed record Line(IReadOnlyList<Atom> Atoms, string Text);
}
