/*
 * Switching logic for the lidded box template: each Switch method copies the current parameter
 * map, rewrites the entries the change touches, and returns a LiddedBoxSwitch carrying the new
 * map, language-neutral lines (a key plus string arguments for later wording) and, when the change
 * cannot be applied as asked, a list of acceptable choices or a reason. SwitchBasis converts sizes
 * between inner and outer basis through SolveOuter, and SwitchBasisRefusal reruns it to
 * range-check the result, so the two stay in step. Adopt records a measured fit value, and the
 * private helpers place labels and probe outlines. The input map is only read.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 方程求解、Kernel 缺口释文与几何封装。
/// </summary>
public static partial class LiddedBoxParameterResolver
{
    /// <summary>
    /// Placeholders: {0} item, {1} area in mm², {2} location text, {3} and {4} representative
    /// coordinates; parsing once lets repeated formatting skip the parse.
    /// </summary>
    private static readonly System.Text.CompositeFormat OverhangFormat =
        System.Text.CompositeFormat.Parse("{0} 约 {1} mm² 落在{2}（代表位置 {3}, {4}）");
    /// <summary>
    /// {0} item, {1} its reach |x|, {2} where the zone under the pressed edge begins, {3} the bump
    /// height that exceeds {4}, the vertical allowance.
    /// </summary>
    private static readonly System.Text.CompositeFormat PathLipFormat =
        System.Text.CompositeFormat.Parse("{0} 伸到 |x| = {1}（进入压边下方 |x| ≥ {2}，凸起 {3} > 上下余量 {4}）");
    private static readonly System.Text.CompositeFormat PathSafeFormat =
        System.Text.CompositeFormat.Parse("{0} 伸到 |x| = {1}（超出安全区 ±{2}）");
    private static readonly System.Text.CompositeFormat PathEndsFormat =
        System.Text.CompositeFormat.Parse("{0}（超出滑片前后端）");

    /// <summary>释文片段，按键查取。</summary>
    public static IReadOnlyDictionary<string, string> Fragments { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["layer.cavity"] = "盒内腔", ["layer.plugOuter"] = "内塞裙边外缘", ["layer.plugInner"] = "内塞裙边内缘",
            ["layer.skirtOuter"] = "外套盖外轮廓", ["dir.in"] = "向内", ["dir.out"] = "向外",
            ["feature.knob"] = "圆钮", ["feature.ribbon"] = "缎带", ["feature.pattern"] = "图案", ["feature.bow"] = "蝴蝶结",
            ["feature.text"] = "文字", ["feature.border"] = "边框", ["feature.ribbonX"] = "横向缎带", ["feature.ribbonY"] = "纵向缎带",
            ["where.notch"] = "取盖缺口处", ["where.slot"] = "取片槽处", ["where.edge"] = "盖顶边缘外",
        };
    /// <summary>校验编码的归属阶段。</summary>
    private static readonly Dictionary<string, int> Stages = new(StringComparer.Ordinal)
    {
        ["C-FIELD"] = 0, ["C-LID-TEXT-LEN"] = 0, ["C-LID-TEXT-LINES"] = 0, ["C-LID-TEXT-CHARS"] = 0,
        ["C-LID-SHAPE-LID"] = 0, ["C-LID-SHAPE-USAGE"] = 0, ["C-LID-RANGE"] = 1,
        ["C-LID-CORNER"] = 1, ["C-LID-COLLAPSE"] = 2, ["C-LID-OVERLAP-LONG"] = 3, ["C-LID-NOTCH-HIGH"] = 3,
        ["C-LID-PLUG-DEEP"] = 3, ["C-LID-RAIL-ENGAGE"] = 3, ["C-LID-TAB-WIDE"] = 3, ["C-LID-THREAD-FLAT"] = 3,
        ["C-LID-THREAD-CREST"] = 3, ["C-LID-THREAD-ROOT"] = 3, ["C-LID-THREAD-NECK"] = 3,
        ["C-LID-THREAD-GAP"] = 3, ["C-LID-THREAD-VERIFY"] = 3, ["C-LID-CELL-LOCK-SMALL"] = 3,
        ["C-LID-CELL-LOCK-ALL"] = 3, ["C-LID-CELL-SMALL"] = 3, ["C-LID-CELL-SHALLOW"] = 3,
        ["C-LID-DIVIDER-LOW"] = 3, ["C-LID-NET-LOW"] = 3,
    };
    private static readonly double[] WallSteps = [2.4, 2.0, 1.6];
    private static readonly double[] HeartRatios = [1.0, 0.9, 1.1];

    /// <summary>
    /// shape 主导尺寸显示：circle→Dm；square→S；heart→HL|HK；rrect/ellipse→W×D。
    /// 内基准时取对应的内尺寸（Dmn、Sn、HLn、Wn×Dn）。
    /// </summary>
    public static string SizeSummary(IReadOnlyDictionary<string, TemplateParameterValue> values, string shape)
    {
        // Only the exact value "inner" selects inner sizes; any other basis value reads the outer
        // fields.
        var inner = E(values, "basis") == "inner";
        var dim = shape switch
        {
            "circle" => inner ? "Dmn" : "Dm",
            "square" => inner ? "Sn" : "S",
            "heart" => inner ? "HLn" : "HL",
            _ => inner ? "Wn×Dn" : "W×D",
        };
        // Heart pairs its lobe dimension with HK, read from the same field on either basis; every
        // other shape, ellipse and rrect included, prints width×depth, e.g. ellipse on outer basis
        // with W=120, D=80 joins the two formatted numbers with ×.
        var head = shape switch
        {
            "circle" or "square" => F(N(values, dim)),
            "heart" => F(N(values, dim)) + "|" + F(N(values, "HK")),
            _ => F(N(values, inner ? "Wn" : "W")) + "×" + F(N(values, inner ? "Dn" : "D")),
        };
        return head;
    }

    /// <summary>§2.4 用途切换：value / lines / refusal（语言中立）。</summary>
    public static LiddedBoxSwitch SwitchUsage(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var from = E(values, "usage");
        var shape = E(values, "shape");
        var next = Copy(values);
        next["usage"] = new TemplateEnumValue(to);
        var lines = new List<LiddedBoxSwitchLine>
        {
            new("usage", [from, to]),
        };
        IReadOnlyList<string>? refusal = null;
        // A shape not allowed for the new usage is either converted (square only) or left in place
        // with a refusal; usage itself is changed in both cases.
        if (!LiddedBoxTemplateDefinition.ShapeInUsage(shape, to))
        {
            if (shape == "square")
            {
                // Square becomes an rrect of equal width and depth on the same basis, so the
                // footprint is unchanged: S=60 on outer basis writes W=60 and D=60 and leaves S in
                // the map.
                var innerBasis = E(values, "basis") == "inner";
                var value = N(values, innerBasis ? "Sn" : "S");
                next["shape"] = new TemplateEnumValue("rrect");
                if (innerBasis)
                {
                    next["Wn"] = new TemplateNumberValue(value);
                    next["Dn"] = new TemplateNumberValue(value);
                }
                else
                {
                    next["W"] = new TemplateNumberValue(value);
                    next["D"] = new TemplateNumberValue(value);
                }
                lines.Add(new LiddedBoxSwitchLine("usage-square", [F(value)]));
            }
            else
            {
                // Other shapes get the three shapes offered as choices, while the returned map
                // still holds the disallowed shape with the new usage.
                refusal = ("rrect|circle|ellipse").Split('|');
                lines.Add(new LiddedBoxSwitchLine("usage-need-shape", [shape]));
            }
        }
        // The closing line depends only on whether the target is storage and is appended even
        // after a refusal.
        lines.Add(new LiddedBoxSwitchLine(to == "storage" ? "usage-keep-gift" : "usage-gift-open", []));
        return new LiddedBoxSwitch(next, lines, refusal);
    }

    /// <summary>§2.5 形状切换：value / lines / 可选盖型（语言中立）。</summary>
    public static LiddedBoxSwitch SwitchShape(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var from = E(values, "shape");
        var lid = E(values, "lid");
        var usage = E(values, "usage");
        var next = Copy(values);
        next["shape"] = new TemplateEnumValue(to);
        // The size line compares SizeSummary of the new shape over the unchanged dimensions (next
        // differs from values only in shape) with the old shape's summary, showing which stored
        // fields the target shape will read.
        var lines = new List<LiddedBoxSwitchLine>
        {
            new("shape", [from, to, usage]),
            new("size", [to, E(values, "basis"), SizeSummary(next, to), from, SizeSummary(values, from)]),
        };
        IReadOnlyList<string>? refusal = null;
        // An incompatible lid is not replaced: the lids the target shape accepts go into the
        // fourth constructor slot, not the third slot SwitchUsage uses, and the shape change stays
        // in the returned map.
        if (!LiddedBoxTemplateDefinition.LidsFor(to).Contains(lid))
        {
            refusal = LiddedBoxTemplateDefinition.LidsFor(to);
            lines.Add(new LiddedBoxSwitchLine("shape-need-lid", [lid, to, string.Join('|', refusal)]));
        }
        // Partition settings are kept but flagged as dormant when the new shape cannot hold
        // partitions.
        if (PartitionOn(values) && !LiddedBoxTemplateDefinition.ShapePartitions(to))
        {
            lines.Add(new LiddedBoxSwitchLine("shape-partition-dormant", [E(values, "part.n")]));
        }
        // Front text or decoration only yields a line when the front kind actually changes; the
        // line names pad or face for the target and carries the fixed 0.8 figure.
        if (LiddedBoxTemplateDefinition.FrontKind(from) != LiddedBoxTemplateDefinition.FrontKind(to))
        {
            if (B(values, LiddedBoxTemplateDefinition.TextId("front", "on")) ||
                E(values, LiddedBoxTemplateDefinition.DecoId("front", "kind")) != "none")
            {
                lines.Add(new LiddedBoxSwitchLine(
                    LiddedBoxTemplateDefinition.FrontKind(to) == "pad" ? "shape-front-pad" : "shape-front-face", [F(0.8)]));
            }
        }
        if (B(values, LiddedBoxTemplateDefinition.TextId("top", "on")))
        {
            // Multi-line top text is flattened with " / " so it fits in one argument.
            lines.Add(new LiddedBoxSwitchLine("shape-top-text",
                [T(values, LiddedBoxTemplateDefinition.TextId("top", "text")).Replace("\n", " / ", StringComparison.Ordinal)]));
        }
        return new LiddedBoxSwitch(next, lines, null, refusal);
    }

    /// <summary>§2.4 盖型切换：value / lines / refusal。</summary>
    public static LiddedBoxSwitch SwitchLid(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var from = E(values, "lid");
        var shape = E(values, "shape");
        var basis = E(values, "basis");
        var next = Copy(values);
        // Rejection happens before anything is written: the returned copy equals the input, with
        // no lines and LidWhy(to) in the fifth slot.
        if (!LiddedBoxTemplateDefinition.LidsFor(shape).Contains(to))
        {
            return new LiddedBoxSwitch(next, [], null, null, LiddedBoxTemplateDefinition.LidWhy(to));
        }
        next["lid"] = new TemplateEnumValue(to);
        var lines = new List<LiddedBoxSwitchLine>
        {
            new("lid", [from, to]),
        };
        var tf = N(values, "tf");
        // Li only takes effect under C02, so each side contributes Li or 0 and a line appears only
        // when that contribution changes, e.g. C01→C02.
        var li0 = from == "C02" ? N(values, "Li") : 0.0;
        var li1 = to == "C02" ? N(values, "Li") : 0.0;
        if (Math.Abs(li1 - li0) > Epsilon)
        {
            // Outer basis keeps H fixed, so net height is H−tf−Li: with H=50, tf=2, Li=5, C01→C02
            // emits lid-net-down with 5, 48 and 43.
            if (basis == "outer")
            {
                var h = N(values, "H");
                lines.Add(new LiddedBoxSwitchLine(li1 > li0 ? "lid-net-down" : "lid-net-up",
                    [F(li1), F(h - tf - li0), F(h - tf - li1)]));
            }
            else
            {
                // Inner basis keeps Hn fixed and reports the overall height becoming Hn+tf+li1
                // instead; Hn=40, tf=2, moving to C02 with Li=5 gives 47.
                lines.Add(new LiddedBoxSwitchLine("lid-height", [F(N(values, "Hn")), F(N(values, "Hn") + tf + li1)]));
            }
        }
        if (to == "C01" &&
            (B(values, LiddedBoxTemplateDefinition.TextId("front", "on")) ||
             E(values, LiddedBoxTemplateDefinition.DecoId("front", "kind")) != "none"))
        {
            // SolveOuter runs on next, where lid is already C01, so the rim height reflects the
            // new lid; the reported limit is that rim minus Lo minus a 2.0 margin.
            var rimC = SolveOuter(next).Item4;
            lines.Add(new LiddedBoxSwitchLine("lid-forbid", [F(rimC - N(values, "Lo") - 2.0)]));
        }
        if (to == "C03")
        {
            lines.Add(new LiddedBoxSwitchLine("lid-rail", [F(N(values, "tro"))]));
        }
        if (to == "C04")
        {
            // C04 carries a fixed code argument rather than a value from the map.
            lines.Add(new LiddedBoxSwitchLine("lid-thread", ["PP-F08-T1"]));
        }
        if (PartitionOn(values))
        {
            // Dividers get a note with 0.5 whenever partitions are on; C02 selects the plug
            // variant.
            lines.Add(new LiddedBoxSwitchLine(to == "C02" ? "lid-divider-plug" : "lid-divider", [F(0.5)]));
        }
        // Each side's grip setting is read through that lid's own grip key, the target from next
        // and the source from values.
        lines.Add(new LiddedBoxSwitchLine("lid-grip",
        [
            to, E(next, LiddedBoxTemplateDefinition.GripKey(to)), from, E(values, LiddedBoxTemplateDefinition.GripKey(from)),
        ]));
        // lid-fit is always the last line of an accepted lid change.
        lines.Add(new LiddedBoxSwitchLine("lid-fit", []));
        return new LiddedBoxSwitch(next, lines);
    }

    /// <summary>§2.5 换底：按当前外形把尺寸与高度换算到目标基准；越界由 `SwitchBasisRefusal` 另判。</summary>
    public static Dictionary<string, TemplateParameterValue> SwitchBasis(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var next = Copy(values);
        // Keep writes only when the converted value differs by at least Epsilon, so a conversion
        // that lands back on the stored number leaves the original entry untouched.
        void Keep(string id, double value)
        {
            if (Math.Abs(N(values, id) - value) >= Epsilon)
            {
                next[id] = new TemplateNumberValue(value);
            }
        }
        var shape = E(values, "shape");
        var tw = N(values, "tw");
        var tf = N(values, "tf");
        // Li is counted only under C02, matching SwitchLid.
        var li0 = E(values, "lid") == "C02" ? N(values, "Li") : 0.0;
        // Both directions start from the solved outer footprint (Item1 width, Item2 depth) and rim
        // height (Item4) of the current parameters.
        var solved = SolveOuter(values);
        var wo = solved.Item1;
        var dOut = solved.Item2;
        var rim = solved.Item4;
        if (to == "inner")
        {
            switch (shape)
            {
                case "rrect" or "ellipse":
                    // Inner sizes subtract one wall per side: wo=100, tw=2 gives Wn=96.
                    Keep("Wn", wo - 2.0 * tw);
                    Keep("Dn", dOut - 2.0 * tw);
                    break;
                case "square":
                    Keep("Sn", wo - 2.0 * tw);
                    break;
                case "circle":
                    Keep("Dmn", wo - 2.0 * tw);
                    break;
                // Any shape not listed, heart included, lands here; HeartInnerSpan takes the
                // larger outer extent, HK and tw, and when it yields no tuple HLn keeps its old
                // value.
                default:
                    if (HeartInnerSpan(Math.Max(wo, dOut), N(values, "HK"), tw) is var (hl, _, _))
                    {
                        Keep("HLn", hl);
                    }
                    break;
            }
            // Inner height removes tf and the C02 Li from the rim: rim=60, tf=2, Li=5 gives Hn=53;
            // for other lids it gives 58.
            Keep("Hn", rim - tf - li0);
        }
        else
        {
            // Outer basis stores the solved outer values directly, and H becomes the rim height.
            switch (shape)
            {
                case "rrect" or "ellipse":
                    Keep("W", wo);
                    Keep("D", dOut);
                    break;
                case "square":
                    Keep("S", wo);
                    break;
                case "circle":
                    Keep("Dm", wo);
                    break;
                default:
                    Keep("HL", Math.Max(wo, dOut));
                    break;
            }
            Keep("H", rim);
        }
        // basis is always rewritten, even when no size changed.
        next["basis"] = new TemplateEnumValue(to);
        return next;
    }

    /// <summary>§2.4 换底限制，只读：换底后逐项检查尺寸与高度字段的范围；
    /// 越界时回传 (parameterId, value, minimum, maximum, label)，全部合法时为 null。</summary>
    public static IReadOnlyList<string>? SwitchBasisRefusal(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // Conversion runs first, so a value legal on the current basis can still be refused once
        // translated.
        var next = SwitchBasis(values, to);
        var shape = E(values, "shape");
        foreach (var id in SizeFields(shape, to).Append(HeightField(to)))
        {
            // Single throws unless exactly one parameter carries the id, so each checked size and
            // height field must be defined once.
            var parameter = LiddedBoxTemplateDefinition.Definition.Parameters.Single(p => p.Id == id);
            var value = N(next, id);
            // A missing bound leaves that side open.
            var minimum = parameter.Minimum ?? double.MinValue;
            var maximum = parameter.Maximum ?? double.MaxValue;
            // Checking stops at the first field out of range, size fields before the height field;
            // Eps absorbs rounding from the conversion.
            if (value < minimum - Eps || value > maximum + Eps)
            {
                return [id, F(Math.Round(value, 3)), F(minimum), F(maximum), Label(id)];
            }
        }
        return null;
    }

    /// <summary>§2.5.1 格数切换：只改格数，并列出移除或恢复的锁定格（语言中立）。</summary>
    public static LiddedBoxSwitch SwitchCount(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var next = Copy(values);
        next["part.n"] = new TemplateEnumValue(to);
        // Both counts go through int.Parse with the invariant culture, so a non-numeric value
        // throws.
        var n0 = int.Parse(E(values, "part.n"), CultureInfo.InvariantCulture);
        var n1 = int.Parse(to, CultureInfo.InvariantCulture);
        var lines = new List<LiddedBoxSwitchLine>
        {
            new("count", [n0.ToString(CultureInfo.InvariantCulture), to]),
        };
        if (n1 < n0)
        {
            // AllCells is taken in order, so shrinking from 6 to 4 removes the entries at
            // positions 4 and 5; each removed cell whose lock is on is listed with its lock
            // height.
            var gone = LiddedBoxTemplateDefinition.AllCells.Skip(n1).Take(n0 - n1).ToArray();
            var heights = gone.Where(id => B(values, LiddedBoxTemplateDefinition.LockOnId(id)))
                .Select(id => id + " " + F(N(values, LiddedBoxTemplateDefinition.LockId(id)))).ToArray();
            // count-gone is added even when none of the removed cells was locked, with an empty
            // second argument.
            lines.Add(new LiddedBoxSwitchLine("count-gone", [string.Join('|', gone), string.Join('|', heights)]));
        }
        else
        {
            // Growing restores positions n0 to n1−1 and reports only locked ones, whose lock
            // settings are still in the map; equal counts also land here and add nothing.
            var backs = LiddedBoxTemplateDefinition.AllCells.Skip(n0).Take(n1 - n0)
                .Where(id => B(values, LiddedBoxTemplateDefinition.LockOnId(id)))
                .Select(id => id + " " + F(N(values, LiddedBoxTemplateDefinition.LockId(id)))).ToArray();
            if (backs.Length != 0)
            {
                lines.Add(new LiddedBoxSwitchLine("count-back", [string.Join('|', backs)]));
            }
        }
        return new LiddedBoxSwitch(next, lines);
    }

    /// <summary>采用实测值：写入该字段，并把回填记录（字段、值、试样、材料、方向、基准指纹、日期）一并写入。
    /// 材料只认 PLA / PETG，其余记为 other。</summary>
    public static Dictionary<string, TemplateParameterValue> Adopt(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string field, double value, Guid coupon, string material, string direction, string baseFingerprint, DateOnly date)
    {
        var next = Copy(values);
        // The field gets the measured value, and the fitRec entries hold a single record that
        // overwrites any earlier one.
        next[field] = new TemplateNumberValue(value);
        next["fitRec.on"] = new TemplateBooleanValue(true);
        next["fitRec.field"] = new TemplateEnumValue(field);
        next["fitRec.value"] = new TemplateNumberValue(value);
        // The "N" format writes the Guid as 32 hex digits without hyphens.
        next["fitRec.coupon"] = new TemplateTextValue(coupon.ToString("N"));
        // The match is ordinal and case-sensitive, so "pla" is stored as other.
        next["fitRec.mat"] = new TemplateEnumValue((material == "PLA" || material == "PETG") ? material : "other");
        next["fitRec.dir"] = new TemplateTextValue(direction);
        next["fitRec.baseFp"] = new TemplateTextValue(baseFingerprint);
        // The date is written as year-month-day regardless of the current culture.
        next["fitRec.date"] = new TemplateTextValue(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return next;
    }

    /// <summary>
    /// 从格点向区域形心按 4% 步长移动，返回首个能放下边长 size 方块的位置；都放不下时为 null。
    /// </summary>
    /// <param name="size">方块边长。</param>
    /// <param name="band">区域、保留区与形心。</param>
    /// <param name="cell">格点坐标。</param>
    private static CadVector2? RepresentativePoint(double size, ref LiddedBoxParameterResolver.BandScope band, ref LiddedBoxParameterResolver.CellScope cell)
    {
        // Twenty-six steps with k from 0 to 1.0: the first probe is the cell point itself and the
        // last is the centroid.
        for (var s = 0; s <= 25; s++)
        {
            var k = s * 0.04;
            double cx = cell.px + (band.centroid.X - cell.px) * k, cy = cell.py + (band.centroid.Y - cell.py) * k;
            // A square of side size centred on the probe is accepted when RectIn returns null,
            // i.e. it fits the region clear of the kept areas.
            if (LiddedBoxPlanar.RectIn(band.region, cx - size / 2, cy - size / 2, cx + size / 2, cy + size / 2, band.keeps) is null)
            {
                return new CadVector2(cx, cy);
            }
        }

        return null;
    }

    /// <summary>
    /// 轮廓在横坐标 u 处最低交点相对 yMin 的高度；无交点时为 99。
    /// </summary>
    /// <param name="u">局部横坐标。</param>
    /// <param name="shape">轮廓与其 yMin。</param>
    private static double RingDrop(double u, ref LiddedBoxParameterResolver.RingScope shape)
    {
        var xs = PenHolderPlanar.Hits(shape.ring, false, u);
        // With no hit, 99.0 is returned in place of a height; otherwise the lowest crossing is
        // measured up from yMin.
        return xs.Length == 0 ? 99.0 : xs.Min() - shape.yMin;
    }

    /// <summary>
    /// 交换坐标分量：(x, y) → (y, x)。
    /// </summary>
    /// <param name="q">原始点。</param>
    internal static CadVector2 SwapAxes(CadVector2 q) => new(q.Y, q.X);

    /// <summary>
    /// 悬空区位置的释文：缺口、取片槽，其余为盖顶边缘外。
    /// </summary>
    /// <param name="w">位置代码。</param>
    internal static string WhereLabel(string w)
    {
        // Any code other than notch or slot, null included, maps to the edge fragment, so the
        // lookup always uses a key present in Fragments.
        return Fragments[w switch { "notch" => "where.notch", "slot" => "where.slot", _ => "where.edge" }];
    }
}
