/*
 * Splits a lidded box's cavity into a row of cells separated by dividers, and builds top outlines
 * for the lid variants. Partition measures the distributable width on a mid-line chord of the
 * cavity ring. It gives each locked cell its locked width and shares the remainder equally among
 * the unlocked cells. It then cuts a cell band and a divider band per gap, reporting problems
 * through the issue callback as it goes. TopOuterAt picks an inset outline by lid code, and the
 * C03 case comes from SlidePlate; SafeRect is a related inset rectangle for the same slide fit.
 */
namespace TorviNia.Core.Templates;

using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

/// <summary>收口规定 §六 — 参数解析 / 联锁 / 格子切分。</summary>
public static partial class LiddedBoxParameterResolver
{
    /// <summary>把腔体切成格。IssueContext 携带本次事件的结构化数据。</summary>
    private static LiddedBoxModel Partition(IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model, Action<string, string, string, LiddedBoxIssueContext> issue)
    {
        var ring = model.CavityRing;
        var ext = model.Cavity;

        // 未开隔板时单格覆盖腔体。
        if (!PartitionOn(values))
            return model with
            {
                Cells = new[] { new LiddedBoxCell("A1", ring, ext.Width, ext.Depth, false, new(
                    (ext.X0 + ext.X1) / 2, (ext.Y0 + ext.Y1) / 2)) },
            };

        // 隔板方向 = part.ax
        var alongY = E(values, "part.ax") == "y";
        var normed = Norm(ring);
        // A second ring, from the outline at Tw - 0.6, is used only to cut the first of each
        // divider's two bands.
        var normedRound = Norm(model.Outline.FineRing(model.Tw - 0.6));
        var td = N(values, "td");
        var halfT = td / 2;
        var ids = CellIds(values);
        var n = ids.Count;
        // 中线弦长扣除隔板厚度 = 可分配宽；柔性格均摊余量，锁定格照旧
        var chordY = PenHolderPlanar.ChordY(normed, 0);
        var ym = (chordY.Min + chordY.Max) / 2;
        var chord = PenHolderPlanar.ChordX(normed, ym);
        var avail = chord.Max - chord.Min - (n - 1) * td;
        var locked = ids.Where(cell => IsLocked(values, cell)).ToArray();
        var lockedSum = locked.Sum(CellValue(values));
        var flex = n - locked.Length;
        // Example: avail 96 with one cell locked at 30 leaves (96 - 30) / 2 = 33 for each of the
        // other two cells; null when every cell is locked.
        var free = flex > 0 ? (avail - lockedSum) / flex : (double?)null;
        var part = new LiddedBoxPartition(alongY ? "y" : "x", chord.Max - chord.Min, avail, lockedSum, free);

        // 锁定值过小
        foreach (var l in locked)
        {
            var lw = N(values, LiddedBoxTemplateDefinition.LockId(l));
            // The locked value is only reported, never changed.
            if (lw < 12 - Eps)
                issue.Invoke(LiddedBoxTemplateDefinition.LockId(l), "C-LID-CELL-LOCK-SMALL",
                    $"{l} 锁定净宽 {L3(lw)} mm 低于 F08 最小格净宽 {F(12)} mm（锁定格不豁免）。输入已保留：改为 ≥ {F(12)}，或解除锁定。",
                    new LiddedBoxIssueContext(Region: l, Value: lw, Limit: 12));
        }

        // 锁定和 ≠ 可分配 = 用户输入问题
        if (flex == 0 && Math.Abs(avail - lockedSum) > Eps)
            issue.Invoke(LiddedBoxTemplateDefinition.LockId(locked[^1]), "C-LID-CELL-LOCK-ALL",
                $"全部 {n} 格都已锁定，合计 {L3(lockedSum)} ≠ 可分配 {L3(avail)} mm：至少留一格不锁定吸收差值。",
                new LiddedBoxIssueContext(Region: locked[^1], Value: lockedSum, Limit: avail));
        else if (free is double f && f < 12 - Eps)
            issue.Invoke(locked.Length > 0 ? LiddedBoxTemplateDefinition.LockId(locked[0]) : "part.n", "C-LID-CELL-SMALL",
                $"剩余格净宽 {L3(f)} mm < F08 最小格 {F(12)} mm（可分配 {F(Math.Round(avail, 2))}）：不缩锁定值、不减薄隔板。",
                new LiddedBoxIssueContext(Region: ids.First(x => !locked.Contains(x)), Value: f, Limit: 12));

        // 切格：第 i 格区间 = [上一格末 + td, 本格末]，首尾格不设外侧界。全部锁定时差值归最后一格。
        if (free <= 0.5 || locked.Any(l => CellValue(values)(l) < 0.5))
            return model with
            {
                Partition = part,
                Cells = new[] { new LiddedBoxCell("A1", ring, ext.Width, ext.Depth, false, new((ext.X0 + ext.X1) / 2, (ext.Y0 + ext.Y1) / 2)) },
            };

        var lens = ids.Select(CellValue(values)).ToArray();
        // With every cell locked, the last cell absorbs the mismatch, e.g. avail 96 and locked sum
        // 90 adds 6 to it.
        if (flex == 0) lens[^1] += avail - lockedSum;
        var cells = new List<LiddedBoxCell>();
        var dividers = new List<LiddedBoxDivider>();
        var lo = chord.Min;
        for (var i = 0; i < n; i++)
        {
            var a = lo;
            var b = lo + lens[i];
            // The first cell gets no lower cut and the last no upper cut, so the end cells run out
            // to the ring wall.
            var band = PenHolderPlanar.Clean(PenHolderPlanar.XBand(normed, i > 0 ? a : null, i < n - 1 ? b : null));
            var mC = (a + b) / 2;
            // Depth is the ring's Y extent at the cell's centre line, not its minimum depth.
            var cy = PenHolderPlanar.ChordY(normed, mC);
            var d = cy.Max - cy.Min;
            var dc = new CadVector2(mC, (cy.Min + cy.Max) / 2);
            // Only the centre point is swapped back here; the band goes through ConvToModel.
            cells.Add(new LiddedBoxCell(ids[i], ConvToModel(band), lens[i], d, locked.Contains(ids[i]), alongY ? Conv(dc) : dc));
            // A shallow cell is reported but still kept.
            if (d < 12 - Eps)
                issue.Invoke("r", "C-LID-CELL-SHALLOW", $"{ids[i]} 中心线净深 {L3(d)} mm < {F(12)} mm。",
                    new LiddedBoxIssueContext(Region: ids[i], Value: d, Limit: 12));
            if (i < n - 1)
            {
                // The divider occupies [b, b + td], so boundary is its centre line and both bands
                // are cut ±halfT around it.
                var boundary = b + halfT;
                var band1 = PenHolderPlanar.Clean(PenHolderPlanar.XBand(normedRound, boundary - halfT, boundary + halfT));
                var band2 = PenHolderPlanar.Clean(PenHolderPlanar.XBand(normed, boundary - halfT, boundary + halfT));
                dividers.Add(new LiddedBoxDivider($"{ids[i]}|{ids[i + 1]}", boundary, ConvToModel(band1), ConvToModel(band2)));
            }
            // The next cell starts after the divider's thickness, so the cell widths plus (n -
            // 1)·td fill the chord.
            lo = b + td;
        }

        // 隔板顶离内底过近时提示。
        if (model.DividerTop < model.Tf + 3 - Eps)
            issue.Invoke(model.Lid == "C02" ? "Li" : "H", "C-LID-DIVIDER-LOW",
                $"隔板顶只能到 z＝{F(model.DividerTop)}（{(model.Lid == "C02" ? $"内塞裙边下端 {F(model.H - N(values, "Li"))}" : "盖底")} − 留隙 {F(0.5)}），离内底不足 {F(3)} mm。",
                new LiddedBoxIssueContext(Value: model.DividerTop, Limit: model.Tf + 3));

        return model with { Partition = part, Cells = cells, Dividers = dividers };

        // The partition works in a frame where the dividers cut across X: with dividers along Y
        // the axes are swapped (and the ring reversed to keep its winding); swapping again maps
        // back to the model.
        CadVector2[] Norm(IReadOnlyList<CadVector2> polygon) => alongY ? [.. polygon.Reverse().Select(Conv)] : [.. polygon];
        // Swapping X/Y and reversing twice restores the original polygon, so mapping back reuses
        // Norm.
        CadVector2[] ConvToModel(IReadOnlyList<CadVector2> polygon) => Norm(polygon);
        CadVector2 Conv(CadVector2 p) => new(p.Y, p.X);
        // A locked cell keeps its locked width; the flexible cells share what the locked ones leave.
        Func<string, double> CellValue(IReadOnlyDictionary<string, TemplateParameterValue> v) => cell =>
            IsLocked(v, cell) ? N(v, LiddedBoxTemplateDefinition.LockId(cell))
                : (avail - locked.Sum(c => N(v, LiddedBoxTemplateDefinition.LockId(c)))) / (n - locked.Length);
    }

    /// <summary>顶外轮廓（模型坐标）at 收给定侧壁。</summary>
    public static CadVector2[] TopOuterAt(LiddedBoxModel model, double n)
    {
        var o = model.Outline;
        switch (model.Lid)
        {
            case "C01":
                // For C01 the inset is measured from the skirt's outer offset rather than from the
                // outline itself.
                return o.FineRing(model.Skirt.OuterN + n);
            case "C02":
                var a = o.FineRing(n);
                if (model.Notch?.Circle is not { } c) return a;
                // The notch disc grows by the same inset that shrinks the ring, so the cut-out
                // keeps its clearance.
                return LiddedBoxPlanar.CutDisc(a, c with { R = c.R + n });
            case "C03":
                return SlidePlate(model.Slide, n);
            default:
                // Default case: a circle of diameter Dlid shrunk by n, segmented through
                // CircleSegments with 0.002.
                var r = model.Thread.Dlid / 2 - n;
                return LiddedBoxPlanar.Circle(0, 0, r, LiddedBoxPlanar.CircleSegments(r, 0.002));
        }
    }

    /// <summary>C03 卡槽板（俯视，含槽口）at 收 n。</summary>
    public static CadVector2[] SlidePlate(LiddedBoxSlideFit slide, double n)
    {
        // Every edge moves inward by n: the half-width shrinks, the front edge YF moves up and the
        // back edge YB moves down.
        var wh = slide.Wp / 2 - n;
        var yf = slide.YF + n;
        var yb = slide.YB - n;
        if (slide.SlotCut is not { } cut)
            return LiddedBoxPlanar.Rect(-wh, yf, wh, yb);
        var (ws, l) = cut;
        // Around the slot the plate edge also moves into the material: the opening widens by n per
        // side and ends at YF + l + n.
        var xh = ws / 2 + n;
        var ye = slide.YF + l + n;
        // The outline runs along the front edge and detours around the slot opening, eight
        // vertices in all.
        return new[]
        {
            new CadVector2(-wh, yf), new CadVector2(-xh, yf), new CadVector2(-xh, ye),
            new CadVector2(xh, ye), new CadVector2(xh, yf), new CadVector2(wh, yf),
            new CadVector2(wh, yb), new CadVector2(-wh, yb),
        };
    }

    /// <summary>C03 安全带矩形 = safe − inset，上缘留槽顶 2.0 + inset。</summary>
    public static CadVector2[] SafeRect(LiddedBoxSlideFit slide, double inset = 0)
    {
        var sh = slide.Safe - inset;
        // The lower edge clears the slot end, or YF when there is no slot, by 2 plus the inset.
        var yg = slide.YF + (slide.SlotCut is { } cut ? cut.Item2 + 2 : 2) + inset;
        // The upper edge keeps 2 plus the inset below YB.
        var yd = slide.YB - 2 - inset;
        return LiddedBoxPlanar.Rect(-sh, yg, sh, yd);
    }
}
