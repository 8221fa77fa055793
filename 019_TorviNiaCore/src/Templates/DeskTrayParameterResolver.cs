/*
 * Turns a dictionary of desk-tray parameter values into a checked shell model, the field limits an
 * editor needs, and candidate corrections. The typed readers (E, N, T, B) feed SolveOuter and
 * DeskTrayOutline, and Evaluate runs the checks in stage order, returning early with whatever
 * geometry exists once a stage reports an issue. Resolve copies the input, marks which fields
 * apply, tightens their bounds from the evaluated model, and asks Fixes for one action per field.
 * Fixes builds "set:" actions that Verify applies through Correct and re-evaluates, keeping only
 * those that clear the issue without tripping an earlier stage. The Switch and ConvertSplit
 * helpers work on copies and return new values for the caller to apply, while Hits, ClipHalfPlane
 * and Inside cut the floor ring into zones and locate points in them.
 */
namespace TorviNia.Core.Templates;

using System.Buffers;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using TorviNia.Core.Models;

/// <summary>
/// 内置文件盘模板的壳体参数求解与校验（`mvp-desk-tray-template-v1.md`）。界面编辑 `W/D(/Dm/S)` 即开口外缘，
/// `H` 为外总高，`t` 为底厚，`tw` 为侧壁，`rf` 为底角过渡；平底 = 外轮廓按截面整体内偏移。
/// 诊断按阶段门控，修正候选均经重评验证。
/// </summary>
public static class DeskTrayParameterResolver
{
    /// <summary>
    /// Slack for float noise in comparisons: F uses it to decide whether a value prints with two
    /// decimals, and the rolled-rim, notch and inner-bound checks use it so a value equal to a
    /// limit after rounding error is not reported.
    /// </summary>
    private const double Epsilon = 1e-9;
    /// <summary>
    /// Looser tolerance used for the inner-basis size bounds and for ConvertSplit's check that the
    /// divider centre line has not moved.
    /// </summary>
    private const double SwitchTolerance = 1e-6;

    /// <summary>
    /// 阶段门控：前阶段未通过时不报后续诊断。
    /// 0 = 字段；1 = 形状-布局；2 = 深度；3 = 尺寸界限；4 = 求解形状/内轮廓坍缩/平底；5 = 分区；
    /// 未列出的问题码视为阶段 6。
    /// </summary>
    private static readonly Dictionary<string, int> Stages = new(StringComparer.Ordinal)
    {
        ["C-FIELD"] = 0, ["C-TRAY-TXT"] = 0,
        ["C-TRAY-LAYOUT-SHAPE"] = 1,
        ["C-TRAY-DEPTH"] = 2, ["C-TRAY-ROLL-THIN"] = 2, ["C-TRAY-ROLL-LOW"] = 2,
        ["C-TRAY-DIM-MIN-X"] = 3, ["C-TRAY-DIM-MIN-Y"] = 3, ["C-TRAY-DIM-MAX-X"] = 3,
        ["C-TRAY-DIM-MAX-Y"] = 3, ["C-TRAY-HEART-ASPECT"] = 3, ["C-TRAY-R-MAX"] = 3,
        ["C-TRAY-SHAPE"] = 4, ["C-TRAY-COLLAPSE"] = 4, ["C-TRAY-FLOOR-SMALL"] = 4, ["C-TRAY-ZONE-SMALL"] = 5,
        ["C-TRAY-MAIN-SMALL"] = 5
    };

    /// <summary>
    /// Casts straight to the enum value, so a missing key throws KeyNotFoundException and a value
    /// of another kind throws InvalidCastException; callers rely on field validation having passed
    /// first.
    /// </summary>
    public static string E(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id) => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Accepts both number and integer values, widening integers to double; any other value kind
    /// throws InvalidCastException carrying the parameter id.
    /// </summary>
    public static double N(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id) => values[id] switch
        {
            TemplateNumberValue { Value: var number } => number,
            TemplateIntegerValue { Value: var integer } => integer,
            _ => throw new InvalidCastException(id)
        };

    /// <summary>
    /// Same cast pattern as E, for text values.
    /// </summary>
    public static string T(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id) => ((TemplateTextValue)values[id]).Value;

    /// <summary>
    /// Same cast pattern as E, for boolean values.
    /// </summary>
    public static bool B(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id) => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>
    /// Formats numbers for messages: when the value sits within Epsilon of its two-decimal rounding
    /// it prints at most two decimals, otherwise up to six. For example 12.5 prints "12.5", while
    /// 1.23456 differs from 1.23 by 0.00456 and so prints "1.23456".
    /// </summary>
    public static string F(double value)
    {
        // Math.Round here uses the default banker's rounding, unlike Round6.
        var r2 = Math.Round(value, 2);
        return Math.Abs(value - r2) <= Epsilon
            ? r2.ToString("0.##", CultureInfo.InvariantCulture)
            : value.ToString("0.######", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Round-trip "R" format, so a value written into an action string is read back unchanged by
    /// double.Parse in Correct.
    /// </summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to 6 decimals with midpoints going away from zero, trimming the noise that repeated
    /// step multiplication leaves.
    /// </summary>
    public static double Round6(double value) => Math.Round(value, 6, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rounds down to a multiple of step; the 1e-7 nudge on the quotient keeps a division that
    /// lands just below a whole step, such as 2.9999999, from losing a whole step. Floor(12.34,
    /// 0.1) gives 123.4 steps, floored to 123, so 12.3.
    /// </summary>
    private static double Floor(double value, double step) => Round6(Math.Floor(value / step + 1e-7) * step);

    /// <summary>
    /// Rounds up to a multiple of step; the 1e-7 pull-back keeps a quotient such as 3.0000001 from
    /// gaining an extra step. Ceil(6.61, 0.1) gives 66.1 steps, raised to 67, so 6.7.
    /// </summary>
    private static double Ceil(double value, double step) => Round6(Math.Ceiling(value / step - 1e-7) * step);

    /// <summary>平面前侧存在条件（模板文档 §3.7）。</summary>
    public static bool HasFlatFront(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Reads the shape once; only rrect, hex and a wider-than-deep capsule count, so circle,
        // heart and any other shape have no flat front.
        var shape = E(values, "shape");
        // For a capsule the comparison uses whichever size pair the basis edits (Wf/Df for inner,
        // W/D otherwise) and is strict, so a capsule with equal width and depth has no flat front.
        return shape is "rrect" or "hex" ||
            (shape == "capsule" && (E(values, "basis") == "inner" ? N(values, "Wf") > N(values, "Df") : N(values, "W") > N(values, "D")));
    }

    /// <summary>
    /// "textpat" counts for both text and pattern, so a mixed mode can need a font and a pattern at
    /// once.
    /// </summary>
    private static bool HasText(string mode) => mode is "text" or "textpat";

    /// <summary>
    /// Pairs with HasText; "pat" alone never needs a font.
    /// </summary>
    private static bool HasPattern(string mode) => mode is "pat" or "textpat";

    /// <summary>盘底装饰是否开启（模板文档 §3.6）。</summary>
    public static bool FloorOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        E(values, "flMode") != "none";

    /// <summary>前侧装饰是否开启：需有平面前侧（模板文档 §3.7）。</summary>
    public static bool FrontOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        HasFlatFront(values) && E(values, "frMode") != "none";

    /// <summary>
    /// Text made only of whitespace counts as empty, so no font is requested for it.
    /// </summary>
    public static bool FloorNeedsFont(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        FloorOn(values) && HasText(E(values, "flMode")) && T(values, "flText").Trim().Length > 0;

    /// <summary>
    /// Also false whenever the shape has no flat front, because FrontOn already checks that.
    /// </summary>
    public static bool FrontNeedsFont(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        FrontOn(values) && HasText(E(values, "frMode")) && T(values, "frText").Trim().Length > 0;

    /// <summary>
    /// A pattern id of "none" counts as no pattern even in a pattern mode.
    /// </summary>
    public static bool FloorHasPattern(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        FloorOn(values) && HasPattern(E(values, "flMode")) && E(values, "flPat") != "none";

    /// <summary>
    /// Mirrors FloorHasPattern and also needs a flat front through FrontOn.
    /// </summary>
    public static bool FrontHasPattern(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        FrontOn(values) && HasPattern(E(values, "frMode")) && E(values, "frPat") != "none";

    /// <summary>
    /// True when at least one of text or pattern would produce a shape; Evaluate uses it to tell a
    /// chosen but empty decoration apart from a real one.
    /// </summary>
    public static bool FloorActive(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        FloorNeedsFont(values) || FloorHasPattern(values);

    /// <summary>
    /// Front counterpart of FloorActive, used both by Evaluate and by Resolve's activation.
    /// </summary>
    public static bool FrontActive(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        FrontNeedsFont(values) || FrontHasPattern(values);

    /// <summary>
    /// 装饰需要的字体槽 `(slot, fontslot)`：外部管线据此解析字体。只包含「真的会产出形状」的槽。
    /// </summary>
    public static IReadOnlyList<(string Slot, string FontSlot)> RequiredTextSlots(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Floor slot comes before front slot; the list is empty when neither decoration has
        // non-blank text.
        var slots = new List<(string, string)>();
        if (FloorNeedsFont(values)) slots.Add(("flText", "flFont"));
        if (FrontNeedsFont(values)) slots.Add(("frText", "frFont"));
        return slots;
    }

    /// <summary>真会产出形状的内置图形 (槽, id)。</summary>
    public static IReadOnlyList<(string Slot, string PatternId)> RequiredPatterns(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Same order as RequiredTextSlots; the second item is the selected pattern id, never
        // "none".
        var slots = new List<(string, string)>();
        if (FloorHasPattern(values)) slots.Add(("flPat", E(values, "flPat")));
        if (FrontHasPattern(values)) slots.Add(("frPat", E(values, "frPat")));
        return slots;
    }

    /// <summary>分区布局的区域 id。</summary>
    public static IReadOnlyList<string> RegionIds(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        E(values, "layout") switch
        {
            "L02" => ["A1", "A2"],
            "L03" => ["A1", "B1", "B2"],
            "L04" => ["A1", "S1"],
            _ => ["A1"]
        };

    /// <summary>
    /// 尺寸字段随形状与尺寸依据变化（模板文档 §1.5/§6）。
    /// </summary>
    public static (string X, string Y) SizeFields(string shape, string basis) => basis == "inner"
        ? shape switch { "circle" => ("Dmf", "Dmf"), "hex" => ("Sf", "Sf"), _ => ("Wf", "Df") }
        : shape switch { "circle" => ("Dm", "Dm"), "hex" => ("S", "S"), _ => ("W", "D") };

    /// <summary>净壁截面（模板文档 §3.1）。</summary>
    public static DeskTraySection Section(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        DeskTraySection.Create(
            E(values, "rim"), N(values, "H"), N(values, "t"), N(values, "tw"),
            N(values, "rf"), N(values, "al"), N(values, "tr"), N(values, "eo"));

    /// <summary>
    /// 壳体尺寸求解（模板文档 §1.5）：得到**外**开口尺寸。「外定义」＝界面
    /// 编辑的那组尺寸；「内定义」＝平底尺寸。
    /// </summary>
    public static (double OuterX, double OuterY, double S) SolveOuter(
        IReadOnlyDictionary<string, TemplateParameterValue> values, DeskTraySection section)
    {
        // Only hex sets s; for every other shape it stays 0 and is returned as such.
        var shape = E(values, "shape");
        // Floor inset from the wall section; inner-basis sizes grow by twice this per axis.
        var nFloor = section.NFloor;
        double outerX;
        double outerY;
        var s = 0d;
        // Outer basis takes the edited sizes as they are.
        if (E(values, "basis") == "outer")
        {
            // A circle uses the same diameter on both axes.
            if (shape == "circle")
                outerX = outerY = N(values, "Dm");
            else if (shape == "hex")
            {
                // Hex only knows the flat-to-flat size here; outer X and Y are filled in after the
                // branches.
                s = N(values, "S");
                outerX = outerY = 0;
            }
            else
            {
                outerX = N(values, "W");
                outerY = N(values, "D");
            }
        }
        else
        {
            // 内定义：每个轴「平底 + 2 × 内偏移量」。
            if (shape == "circle")
                outerX = outerY = N(values, "Dmf") + 2 * nFloor;
            else if (shape == "hex")
            {
                // Example: Sf 80 with nFloor 3 gives s = 86.
                s = N(values, "Sf") + 2 * nFloor;
                outerX = outerY = 0;
            }
            else if (shape == "heart")
            {
                // 心形的深度方向平底不等于外深 − 2 n，于是外深需迭代，
                // 直至外轮廓内偏移后的平底深度等于目标平底深度。
                var floorDepth = N(values, "Df");
                // Width is still the simple floor-plus-twice-inset sum; only depth needs the loop
                // below.
                outerX = N(values, "Wf") + 2 * nFloor;
                // Starting guess for depth, treating the heart like a rectangle; the loop corrects
                // it.
                outerY = floorDepth + 2 * nFloor;
                // Up to 40 correction steps: each one builds the heart at the current depth,
                // measures its floor depth at nFloor and adds the shortfall. With a target of 100
                // and a measured 97, outerY grows by 3 and is measured again.
                for (var iter = 0; iter < 40; iter++)
                {
                    var outline = DeskTrayOutline.Create(
                        "heart", outerX, outerY, 0, 0, 0, N(values, "rt"), N(values, "rn"), out _);
                    // When the outline cannot be built the loop stops and keeps the last depth;
                    // Evaluate then reports the construction failure itself.
                    if (outline is null) break;
                    var delta = floorDepth - outline.Bounds(nFloor).Depth;
                    outerY += delta;
                    // Stops once the correction is below 1e-10; otherwise the 40-step cap ends the
                    // loop.
                    if (Math.Abs(delta) < 1e-10) break;
                }
            }
            else
            {
                // Other shapes offset the floor sizes straight outward on both axes.
                outerX = N(values, "Wf") + 2 * nFloor;
                outerY = N(values, "Df") + 2 * nFloor;
            }
        }
        // For hex, Y is the flat-to-flat size and X the corner-to-corner width 2s/√3; s = 86 gives
        // X ≈ 99.30.
        if (shape == "hex")
        {
            outerY = s;
            outerX = 2 * s / Math.Sqrt(3);
        }
        return (outerX, outerY, s);
    }

    /// <summary>给定外深时心形的平底深度；轮廓无法构造时为 null。</summary>
    private static double? HeartFloorDepth(
        IReadOnlyDictionary<string, TemplateParameterValue> values, double n, double outerDepth)
    {
        // Builds the heart at width Wf + 2n and the given outer depth and returns its floor depth
        // at inset n; Resolve uses it to turn the outer depth limits 30 and 200 into Df limits.
        var outline = DeskTrayOutline.Create(
            "heart", N(values, "Wf") + 2 * n, outerDepth, 0, 0, 0, N(values, "rt"), N(values, "rn"), out _);
        return outline?.Bounds(n).Depth;
    }

    /// <summary>
    /// 确定性壳体求解（mm，全程浮点不量化）：按阶段校验，推导得到的几何与问题、提示一并返回。
    /// </summary>
    public static DeskTrayModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null dictionary throws at once rather than becoming an issue.
        ArgumentNullException.ThrowIfNull(values);
        // The issues and notes lists are filled through the local Add and Note helpers and
        // attached by Final on every return path.
        var issues = new List<TemplateValidationIssue>();
        var notes = new List<DeskTrayNote>();
        // These enum reads and Section run before field validation, so a missing or wrongly typed
        // shape, basis, layout or rim throws instead of being reported.
        var shape = E(values, "shape");
        var basis = E(values, "basis");
        var layout = E(values, "layout");
        var rim = E(values, "rim");
        var section = Section(values);

        // ── 阶段 0：字段 ─────────────────────────────────────────────────────
        foreach (var issue in TemplateParameterValidator.Validate(DeskTrayTemplateDefinition.Definition, values).Issues)
            Add(issue.ParameterId, "C-FIELD", $"「{Label(issue.ParameterId)}」{issue.Message}");
        // Both text slots are checked even when their decoration is off, so stored text must
        // always be a single valid line.
        foreach (var key in new[] { "flText", "frText" })
        {
            var text = T(values, key);
            // Line and paragraph separators U+2028/U+2029 are rejected along with control
            // characters; ValidUnicode catches unpaired surrogates.
            if (text.Any(ch => char.IsControl(ch) || ch is '\u2028' or '\u2029') || !ValidUnicode(text))
                Add(key, "C-TRAY-TXT", $"{Label(key)}只能是一行有效文字（不含换行或控制字符）。");
        }
        // Stage 0 gate: any field or text issue ends evaluation with a model that has no outline.
        if (issues.Count > 0) return Final(null);

        // ── 阶段 1：形状-布局 ────────────────────────────────────────────────
        if (!DeskTrayTemplateDefinition.LayoutsFor(shape).Contains(layout))
        {
            // The layout must be one the shape supports; nothing after this runs for a mismatched
            // pair.
            Add("layout", "C-TRAY-LAYOUT-SHAPE", $"{DeskTrayTemplateDefinition.LayoutName(layout)} 不适用于{DeskTrayTemplateDefinition.ShapeName(shape)}。");
            return Final(null);
        }

        // ── 阶段 2：深度（C-TRAY-DEPTH）─────────────────────────────────────
        var h = section.H;
        // Depth check: H − t must be at least 5 mm. With H 6 and t 1.6 the net depth is 4.4, so
        // the issue is filed on t.
        var tFloor = section.T;
        var tw = section.Tw;
        if (h - tFloor < 5 - 1e-9)
            Add("t", "C-TRAY-DEPTH", $"净深 H − t = {F(h - tFloor)} mm < {F(5)} mm：外总高不是净深。");
        if (rim == "rolled")
        {
            // A negative Ib is reported as a rolled rim thinner than wall plus eo; the bead-height
            // check only runs when this passes.
            if (section.Ib < -Epsilon)
                Add("tr", "C-TRAY-ROLL-THIN", $"口沿厚 {F(section.Tr)} mm < 壁厚 {F(tw)} + 外凸 {F(section.Eo)} mm：上口不能比下部壁更薄。");
            else if (section.Zb - Math.Max(section.Eo, section.Ib) < tFloor + section.Rf + 2 - Epsilon)
                Add("tr", "C-TRAY-ROLL-LOW", $"圆润口沿占高 {F(section.BeadHeight)} mm，与底角过渡之间不足 2 mm 直壁（外总高 {F(h)} mm）。");
        }
        // Stage 2 gate: depth or rim problems stop before any outline is solved.
        if (issues.Count > 0) return Final(null);

        // ── 阶段 3：求解形状 ─────────────────────────────────────────────────
        var (outerX, outerY, s) = SolveOuter(values, section);
        var (fieldX, fieldY) = SizeFields(shape, basis);
        // Kept for the floor ring used by zoning further down.
        var nFloor = section.NFloor;

        // 内定义推得的外尺寸界限（模板文档 §6.8）
        if (basis == "inner")
        {
            // Bounds on the outer size implied by inner values: circle checks outerX and hex
            // checks s against 40–200, other shapes check X against 40–260 and Y against 30–200.
            // Wf 250 with nFloor 6 gives 262, so C-TRAY-DIM-MAX-X is filed on Wf; MIN and MAX
            // cannot both fire for one axis.
            foreach (var (value, min, max, field, axis, label) in shape == "circle"
                         ? new[] { (outerX, 40d, 200d, fieldX, "X", Label("Dm")) }
                         : shape == "hex"
                             ? new[] { (s, 40d, 200d, fieldX, "X", Label("S")) }
                             : new[] { (outerX, 40d, 260d, fieldX, "X", Label("W")), (outerY, 30d, 200d, fieldY, "Y", Label("D")) })
            {
                if (value < min - SwitchTolerance)
                    Add(field, $"C-TRAY-DIM-MIN-{axis}", $"由平底推得{label} {F(value)} mm（平底 + 2 × {F(section.NFloor)}）低于 {F(min)} mm。");
                else if (value > max + SwitchTolerance)
                    Add(field, $"C-TRAY-DIM-MAX-{axis}", $"由平底推得{label} {F(value)} mm（平底 + 2 × {F(section.NFloor)}）超过可设范围 {F(max)} mm；不会自动缩小输入。");
            }
        }
        // Heart aspect is checked on the solved outer sizes, so for inner basis it uses the
        // iterated depth.
        if (shape == "heart")
        {
            var ratio = outerY / outerX;
            // The ratio must lie in 0.80–1.05; 90/100 passes and 110/100 fails.
            if (ratio < 0.8 - 1e-9 || ratio > 1.05 + 1e-9)
                Add(fieldY, "C-TRAY-HEART-ASPECT", $"心形 H1 受控范围：外深/外宽 = 0.80–1.05，当前 {ratio.ToString("0.###", CultureInfo.InvariantCulture)}（{F(outerY)}/{F(outerX)}）。不接受任意长宽，以免尖底与内偏移失真。");
        }
        var r = N(values, "r");
        // Corner radius may reach min(outerX, outerY)/2 − 0.01; a 100 × 60 tray allows r up to
        // 29.99.
        if (shape == "rrect" && r > Math.Min(outerX, outerY) / 2 - 0.01 + Epsilon)
            Add("r", "C-TRAY-R-MAX", $"外圆角 r {F(r)} mm 超过 min(外宽, 外深)/2 = {F(Math.Min(outerX, outerY) / 2)} mm。");
        // Stage 3 gate: size and aspect issues stop before the outline is built.
        if (issues.Count > 0) return Final(null);

        // rh, rt and rn are passed for every shape; failure is only set when Create returns null.
        var outline = DeskTrayOutline.Create(
            shape, outerX, outerY, s, r, N(values, "rh"), N(values, "rt"), N(values, "rn"), out var failure);
        // Only heart construction failures are described, and any failure code other than tangent
        // or direction falls to the notch-transition message.
        if (outline is null)
        {
            Add(fieldY, "C-TRAY-SHAPE", failure switch
            {
                "tangent" => "心形轮廓无法构造：尖底圆角与圆瓣无法形成外切直边（外深过小）。",
                "direction" => "心形轮廓无法构造：侧边切线方向无效（宽深比超出 H1 受控范围）。",
                _ => "心形轮廓无法构造：凹口过渡无法与圆瓣相切。"
            });
            return Final(null);
        }
        // Bounds are taken at four insets: 0 for the outer edge, then NOpen, NFloor and NBottom
        // from the section.
        var model = new DeskTrayModel
        {
            Shape = shape, Basis = basis, LayoutId = layout, Section = section, Outline = outline,
            W = outline.Width, D = outline.Depth, S = s, Td = N(values, "td"),
            Outer = outline.Bounds(0), Opening = outline.Bounds(section.NOpen),
            Floor = outline.Bounds(section.NFloor), Bottom = outline.Bounds(section.NBottom)
        };
        // The envelope's front edge starts at the outer front; stage 6 may push it further out for
        // front relief.
        model = model with { EnvelopeY0 = outline.Bounds(0).Y0 };

        // ── 阶段 4：内轮廓坍缩/平底 ──────────────────────────────────────────
        var collapse = outline.Validity(Math.Max(section.NFloor, section.MaximumN));
        // Validity is checked at the larger of the floor inset and the section's maximum inset, so
        // a collapse anywhere up the wall is caught.
        if (collapse is not null)
        {
            // Reported inset is rounded to two decimals before formatting.
            var n = F(Math.Round(Math.Max(section.NFloor, section.MaximumN), 2));
            // A flared rim files the issue on the angle field, any other rim on wall thickness.
            var field = rim == "flared" ? "al" : "tw";
            var message = collapse.Code switch
            {
                "ellipse" => $"平底内偏移 {n} mm 超过椭圆最小曲率半径 {F(Math.Round(collapse.Value, 2))} mm，内轮廓会出现尖点或自交；不生成假有效尺寸。",
                "lobe" => $"平底内偏移 {n} mm 使心形圆瓣内偏移后半径不足 2 mm；不生成假有效尺寸。",
                "side" => $"平底内偏移 {n} mm 使心形尖底过渡吞没侧边直线（内偏移坍缩）；不生成假有效尺寸。",
                "axis" => $"平底内偏移 {n} mm 后心形中轴（尖底至凹口）平底只剩 {F(Math.Round(collapse.Value, 2))} mm；不生成假有效尺寸。",
                _ => $"平底内偏移 {n} mm 后{DeskTrayTemplateDefinition.ShapeName(shape)}内轮廓跨度不足 {F(16)} mm，内轮廓坍缩；不生成假有效尺寸。"
            };
            // The message text depends on which part of the outline collapsed, with a generic span
            // message for any other code.
            Add(field, "C-TRAY-COLLAPSE", message);
            // Outline is dropped so callers reading Outline see no usable shape, while the bounds
            // already computed stay on the model.
            return Final(model with { Outline = null });
        }
        // The floor must be at least 16 mm in both directions; unlike a collapse, the outline is
        // kept.
        if (model.Floor.Width < 16 - 1e-9 || model.Floor.Depth < 16 - 1e-9)
        {
            Add(fieldX, "C-TRAY-FLOOR-SMALL", $"真实平底 {F(model.Floor.Width)} × {F(model.Floor.Depth)} mm，任一方向需 ≥ {F(16)} mm。");
            // Returns before zoning, so the model has no zones, dividers or joints.
            return Final(model);
        }
        // ── 分区与最小区（模板文档 §7.1–§7.8）────────────────────────────────
        var floor = outline.FineRing(nFloor);
        // Any shape other than rrect gets a note that directional spans are not a rectangular
        // placement area.
        if (shape != "rrect")
            Note(fieldX, "N-TRAY-CURVED", "曲线轮廓：方向跨度≠矩形放置区，放置物以实际轮廓为准。");
        var td = N(values, "td");
        // Zoning always runs at this point, including L01, which yields one whole-floor zone.
        var (allZones, dividers, joints, zoneMetrics) = SolveZones(values, floor, td);
        model = model with { FloorRing = floor, Zones = allZones, Dividers = dividers, Joints = joints, Metrics = zoneMetrics };
        if (layout == "L02")
        {
            // The issue goes to p2 in ratio mode and to w2 in fixed mode, whichever field moves
            // the divider.
            var zoneField = E(values, "m2") == "ratio" ? "p2" : "w2";
            // Both sides need 10 mm. With a 100 mm span and td 2, available is 98; p2 at 8% gives
            // A = 7.84, so A1 is reported.
            if (zoneMetrics.A < 10 - 1e-9 || zoneMetrics.B < 10 - 1e-9)
            {
                // Names the smaller side; on a tie A2 is named.
                var axis = zoneMetrics.A < zoneMetrics.B ? "A1" : "A2";
                var small = F(Math.Round(Math.Min(zoneMetrics.A, zoneMetrics.B), 2));
                // Available plus td restores the full centre-line floor span for the message.
                var allow = F(Math.Round(zoneMetrics.Available + td, 2));
                var used = F(Math.Round(zoneMetrics.Available, 2));
                Add(zoneField, "C-TRAY-ZONE-SMALL", zoneMetrics.Axis == "x"
                    ? $"{axis} 净宽 {small} mm < 最小 {F(10)} mm（中线平底跨度 {allow} − 隔板 {F(td)} = {used}）。"
                    : $"{axis} 净深 {small} mm < 最小 {F(10)} mm（中线平底跨度 {allow} − 隔板 {F(td)} = {used}）。");
            }
        }
        else if (layout == "L03")
        {
            // L03 checks the side column width and the small-cell depth separately, so both issues
            // can be filed.
            if (zoneMetrics.SideWidth < 10 - 1e-9)
                Add("Wm", "C-TRAY-ZONE-SMALL", $"小格侧净宽 {F(Math.Round(zoneMetrics.SideWidth, 2))} mm < {F(10)} mm：主区净宽 {F(N(values, "Wm"))} + 隔板 {F(td)} 已接近中线平底宽 {F(Math.Round(zoneMetrics.Fx, 2))}。");
            if (zoneMetrics.SmallDepth < 10 - 1e-9)
                Add(fieldY, "C-TRAY-ZONE-SMALL", $"小格净深 {F(Math.Round(zoneMetrics.SmallDepth, 2))} mm < {F(10)} mm。");
        }
        else if (layout == "L04")
        {
            // L04 reports when the main area left beside the locked slot is under 10 mm.
            if (zoneMetrics.MainDepth < 10 - 1e-9)
                Add(fieldY, "C-TRAY-MAIN-SMALL", $"主盘净深 {F(Math.Round(zoneMetrics.MainDepth, 2))} mm < {F(10)} mm：中线平底深 {F(Math.Round(zoneMetrics.Fy, 2))} − 锁定长槽 {F(N(values, "Ls"))} − 隔板 {F(td)}。不会缩小锁定的长槽净宽。");
        }
        // Stage 5 gate: zone issues return a model with zones but no notch or decoration results.
        if (issues.Count > 0) return Final(model);

        // ── 阶段 5：取物缺口绑定与动态上限 ───────────────────────────────────
        DeskTrayNotch? notch = null;
        // Notch handling only runs when the notch is switched on; otherwise Notch stays null.
        if (B(values, "ntOn"))
        {
            var boundEdge = E(values, "ntEdge");
            // Edge reports whether the outline can host a notch on that edge and gives its centre,
            // tangent, normal and usable half length.
            var info = outline.Edge(boundEdge);
            // Rejected when the outline cannot give the edge or the shape's rules do not allow it;
            // no notch is then built.
            if (!info.Ok || !AllowedEdges(values).Contains(boundEdge))
            {
                // Each message names the edges the shape accepts; shapes other than hex and heart
                // get the capsule straight-length message.
                var edgeRule = shape switch
                {
                    "hex" => $"取物缺口「{DeskTrayTemplateDefinition.EdgeName(boundEdge)}」不适用于正六边形：左右为顶点尖角，可放在前侧或后侧。",
                    "heart" => $"取物缺口「{DeskTrayTemplateDefinition.EdgeName(boundEdge)}」不适用于心形：前侧为尖底、后侧为凹口，可放在左侧或右侧。",
                    _ => $"取物缺口「{DeskTrayTemplateDefinition.EdgeName(boundEdge)}」不适用于当前胶囊：该侧直段 {F(Math.Round(Math.Abs(outline.Width - outline.Depth), 2))} mm 不足 12 mm。"
                };
                Add("ntEdge", "C-TRAY-NT-EDGE", edgeRule);
            }
            else
            {
                var width = N(values, "ntW");
                var drop = N(values, "ntD");
                var off = N(values, "ntOff");
                // Drop limit is H − t − 3, leaving at least 3 mm of wall; H 30 with t 2 allows 25.
                var maxDrop = h - tFloor - 3;
                if (drop > maxDrop + Epsilon)
                    Add("ntD", "C-TRAY-NT-DEEP", $"缺口下降深 {F(drop)} mm 超过动态上限 {F(maxDrop)} mm（H {F(h)} − t {F(tFloor)} − 最小残留挡边 {F(3)}）：不能切到底部。");
                // Offset magnitude plus half width must fit in the edge's half length; the issue
                // goes to ntOff when an offset is set, otherwise to ntW.
                if (Math.Abs(off) + width / 2 > info.Half + Epsilon)
                    Add(Math.Abs(off) > 0 ? "ntOff" : "ntW", "C-TRAY-NT-WIDE", info.Curved
                        ? $"缺口超出{DeskTrayTemplateDefinition.EdgeName(boundEdge)}可用弦段：可用半长 {F(Math.Round(info.Half, 2))} mm，|偏移| {F(Math.Abs(off))} + 半宽 {F(width / 2)}。"
                        : $"缺口超出{DeskTrayTemplateDefinition.EdgeName(boundEdge)}直段（会切进圆角或顶点过渡）：可用半长 {F(Math.Round(info.Half, 2))} mm，|偏移| {F(Math.Abs(off))} + 半宽 {F(width / 2)}。");
                // Notch centre slides along the edge tangent by the signed offset.
                var center = new CadVector2(info.Center.X + info.Tangent.X * off, info.Center.Y + info.Tangent.Y * off);
                // The zone probe sits NFloor + 2 inward from the edge, opposite the normal, so it
                // lands on the floor; a probe outside every zone gives null and no zone conflict
                // is reported.
                var gateZone = ZoneAt(allZones, new CadVector2(center.X - info.Normal.X * (section.NFloor + 2), center.Y - info.Normal.Y * (section.NFloor + 2)));
                // How far the notch reaches inward, used for the divider clearance test below.
                var reach = NotchReach(outline, info, center, width, section);
                var boundZone = E(values, "ntZone");
                if (gateZone is not null && gateZone != boundZone)
                    Add("ntEdge", "C-TRAY-NT-ZONE", $"取物缺口原绑定区域 {boundZone}，按当前分区该位置属于 {gateZone}。不把缺口移到别的区域还称原位置：请确认改绑定或关闭缺口。");
                // For each divider end, inset is its distance into the tray from the notch centre
                // and along its distance sideways along the edge.
                foreach (var joint in joints)
                {
                    var dx = joint.Point.X - center.X;
                    var dy = joint.Point.Y - center.Y;
                    var inset = -(dx * info.Normal.X + dy * info.Normal.Y);
                    var along = dx * info.Tangent.X + dy * info.Tangent.Y;
                    // A clash needs the joint within reach + 2 inward and within half width + half
                    // td + 2 sideways; only the first clash is reported.
                    if (inset < reach + 2 && Math.Abs(along) < width / 2 + td / 2 + 2)
                    {
                        Add("ntOff", "C-TRAY-NT-DIV", $"缺口与{DeskTrayTemplateDefinition.EdgeName(boundEdge)}内壁处的隔板端部相交：缺口不能切掉隔板端部（净距需 ≥ 2 mm）。");
                        break;
                    }
                }
                // The notch is built even if drop, width, zone or divider issues were just filed;
                // the seventh argument is the smallest of 4, drop and half width.
                notch = new DeskTrayNotch(boundEdge, info, center, width, drop, off, Math.Min(4, Math.Min(drop, width / 2)), gateZone, reach);
            }
        }
        // Notch is null when switched off or when its edge was rejected.
        model = model with { Notch = notch };

        // ── 阶段 6：装饰（§3.6/§3.7）─────────────────────────────────────────
        DeskTrayFrontArea? area = null;
        var relief = 0d;
        // Front decoration is only measured when the shape has a flat front and frMode is not
        // none.
        if (FrontOn(values))
        {
            // FrontArea returns null when the flat segment is under 14 mm or the shape has none.
            area = FrontArea(values, model);
            // FrontHalf is recomputed here only to show the short segment length in the message.
            if (area is null)
                Add("frMode", "C-TRAY-FR-NONE", $"前侧标识区不可用：前侧平面段仅 {F(Math.Round(2 * FrontHalf(values, model), 2))} mm < {F(14)} mm。");
            else if (area.S1 - area.S0 < 3.5 - 1e-9)
                Add("frMode", "C-TRAY-FR-AREA", area.Cut
                    ? $"前侧标识区可用高只剩 {F(Math.Round(area.S1 - area.S0, 2))} mm（已扣取物缺口、口沿与留边）。"
                    : $"前侧标识区可用高只剩 {F(Math.Round(area.S1 - area.S0, 2))} mm（已扣口沿与留边）。");
            // Relief stays 0 unless the front decoration produces content and an area exists, so
            // the envelope is not widened for empty decoration.
            if (!FrontActive(values))
                Note("frText", "N-TRAY-FR-EMPTY", "前侧已选装饰但内容为空：不生成、不计外形。");
            else if (area is not null) relief = N(values, "frRel");
        }
        // 外形无平面前侧时前侧内容休眠保留、不生成；切回有平面前侧的外形时重新生效并重新检查
        else if (E(values, "frMode") != "none")
            Note("frMode", "N-TRAY-FR-DORMANT", $"{DeskTrayTemplateDefinition.ShapeName(shape)}没有平面前侧：前侧内容保存不变但不生成；切回有平面前侧的外形时自动重新生效并重新检查。");
        // Marks whether the floor decoration will actually be engraved; it drives EngraveDepth
        // below.
        var floorDecoration = false;
        if (FloorOn(values))
        {
            var zone = E(values, "flZone");
            // The bound zone must exist in the current layout even when the decoration content is
            // empty.
            if (allZones.All(z => z.Id != zone))
                Add("flZone", "C-TRAY-FL-ZONE", $"盘底装饰绑定的区域 {zone} 在当前分区中不存在（分区已变化）。");
            if (!FloorActive(values))
                Note("flText", "N-TRAY-FL-EMPTY", "盘底已选装饰但内容为空：不生成。");
            else
            {
                floorDecoration = true;
                var d = N(values, "flD");
                // At least 1.6 mm must remain under the engraving; t 2 with d 0.6 leaves 1.4 and
                // is reported.
                if (tFloor - d < 1.6 - 1e-9)
                    Add("flD", "C-TRAY-RESID", $"凹刻后剩余底厚 t − d = {F(tFloor)} − {F(d)} = {F(Round6(tFloor - d))} mm < {F(1.6)} mm；两字段各自在范围内不代表组合合法。");
            }
        }
        // The envelope front edge moves to the relief surface at the top of the front area when
        // relief is applied.
        var y0 = model.Outer.Y0;
        if (area is not null && relief > 0) y0 = Math.Min(y0, area.YAt(area.S1, relief));
        // Issues from the notch and decoration stages do not stop evaluation, so the returned
        // model carries both geometry and those issues.
        return Final(model with
        {
            Front = area, FrontRelief = relief,
            FloorDecoration = floorDecoration,
            EngraveDepth = floorDecoration ? N(values, "flD") : 0,
            EnvelopeY0 = y0
        });

        // Builds the model on every return: without a partial model it makes a bare one with only
        // shape, basis, layout, section and td, and in both cases attaches the shared issue and
        // note lists.
        DeskTrayModel Final(DeskTrayModel? partial)
        {
            var d = partial ?? new DeskTrayModel
            {
                Shape = shape, Basis = basis, LayoutId = layout, Section = section,
                Td = N(values, "td")
            };
            return d with { Issues = issues, Notes = notes };
        }

        // Appends to the issues list that Final attaches; nothing is deduplicated.
        void Add(string field, string code, string message) => issues.Add(new TemplateValidationIssue(field, code, message));
        // Notes never block stages; region is left null by every call here.
        void Note(string field, string code, string message, string? region = null) => notes.Add(new DeskTrayNote(field, code, message, region));
    }

    /// <summary>允许取物缺口绑定的边集合（模板文档 §5.6）。</summary>
    public static IReadOnlyList<string> AllowedEdges(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Allowed edges depend only on shape, plus capsule sizes; the outline is not consulted.
        var shape = E(values, "shape");
        switch (shape)
        {
            // Left and right of a hex are corners, so only front and back qualify.
            case "hex": return ["front", "back"];
            // Heart front and back are the tip and notch, so only left and right qualify.
            case "heart": return ["left", "right"];
            case "capsule": break;
            // rrect, circle and any other shape accept every edge the definition lists.
            default: return DeskTrayTemplateDefinition.Edges;
        }
        // Capsule sizes come from the pair the basis edits, not from the solved outline.
        var inner = E(values, "basis") == "inner";
        var width = N(values, inner ? "Wf" : "W");
        var depth = N(values, inner ? "Df" : "D");
        // The longer direction needs at least 12 mm more than the shorter for all edges to open. W
        // 100, D 60 gives all edges; W 65, D 60 gives left and right; W 60, D 65 gives front and
        // back; equal sizes give left and right.
        if (width >= depth)
            return width - depth >= 12 ? DeskTrayTemplateDefinition.Edges : ["left", "right"];
        return depth - width >= 12 ? DeskTrayTemplateDefinition.Edges : ["front", "back"];
    }

    /// <summary>包含点的分区，否则 null（模板文档 §7.4）。</summary>
    public static string? ZoneAt(IReadOnlyList<DeskTrayZone> zones, CadVector2 point) =>
        zones.FirstOrDefault(z => Inside(point, z.Polygon))?.Id;

    /// <summary>取物缺口落在的区域：缺口中心沿边法向向内 n+2 处所在的分区（模板文档 §5.4）。</summary>
    public static string? NotchZone(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // 以 ntZone=A1 重评，避免原绑定冲突影响几何
        var stripped = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every other value is kept, so edge, offset and layout come from the input.
        stripped["ntZone"] = new TemplateEnumValue("A1");
        // Runs the full evaluation on the modified copy; the probe below needs its zones.
        var model = Evaluate(stripped);
        // No geometry or no zones means no zone can be named.
        if (!model.HasGeometry || model.Zones.Count == 0) return null;
        var edge = model.Outline.Edge(E(values, "ntEdge"));
        // An edge the outline cannot host yields null rather than a zone.
        if (!edge.Ok) return null;
        var off = N(values, "ntOff");
        var center = new CadVector2(edge.Center.X + edge.Tangent.X * off, edge.Center.Y + edge.Tangent.Y * off);
        var step = model.Section.NFloor + 2;
        // Same probe as Evaluate: NFloor + 2 inward from the offset centre, so both agree on which
        // zone the notch falls in.
        var anchor = new CadVector2(center.X - edge.Normal.X * step, center.Y - edge.Normal.Y * step);
        return ZoneAt(model.Zones, anchor);
    }

    /// <summary>缺口沿绑定边法向伸入的最大深度（含最大内偏移与 1 mm 余量）。</summary>
    private static double NotchReach(
        DeskTrayOutline outline, DeskTrayEdge info, CadVector2 center, double width, DeskTraySection section)
    {
        // Scans the outer ring for points in front of the notch and keeps the deepest inward
        // distance among them.
        var reach = 0d;
        foreach (var point in outline.FineRing(0))
        {
            var dx = point.X - center.X;
            var dy = point.Y - center.Y;
            var along = dx * info.Tangent.X + dy * info.Tangent.Y;
            var inset = -(dx * info.Normal.X + dy * info.Normal.Y);
            // Points count when they lie within half width + 0.5 sideways, are not behind the edge
            // beyond 1e-6, and sit less than half the outline depth inward, which keeps the far
            // wall out of the scan.
            if (Math.Abs(along) <= width / 2 + 0.5 && inset >= -1e-6 && inset < outline.Depth / 2)
                reach = Math.Max(reach, inset);
        }
        // Adds the section's largest inset and a 1 mm margin; on a straight edge the scan gives
        // about 0, so reach is MaximumN + 1.
        return reach + section.MaximumN + 1;
    }

    /// <summary>内偏移 n 处前侧平面段的半长（模板文档 §3.7）。</summary>
    private static double FrontHalfAt(IReadOnlyDictionary<string, TemplateParameterValue> values, DeskTrayModel model, double n)
    {
        // Half length of the flat front at inset n, worked out per shape from the outline's own
        // sizes.
        var outline = model.Outline;
        // rrect with a corner: Width/2 − n − max(Corner − n, min(0.05, Corner)). W 100, corner 10,
        // n 2 gives 50 − 10 = 40; at n 12 the corner term drops to 0.05, giving 37.95.
        var half = model.Shape switch
        {
            "rrect" when outline.Corner > 0 => outline.Width / 2 - (n + Math.Max(outline.Corner - n, Math.Min(0.05, outline.Corner))),
            "rrect" => outline.Width / 2 - n,
            "capsule" => (outline.Width - outline.Depth) / 2,
            "hex" when outline.Vertex > 0 => (outline.Flats - 2 * n) / (2 * Math.Sqrt(3)) - Math.Max(outline.Vertex - n, Math.Min(0.05, outline.Vertex)) / Math.Sqrt(3),
            "hex" => (outline.Flats - 2 * n) / (2 * Math.Sqrt(3)),
            _ => 0
        };
        // Shapes without a rule give 0, which FrontArea treats as too short.
        return half;
    }

    /// <summary>
    /// Returns a function from height z to the front face inset and the highest usable z: rolled
    /// rims use a constant Eo and stop 0.5 below the bead base, flared rims inset by (H − z)·tan α,
    /// largest at z 0 and zero at H, and other rims have no inset up to H.
    /// </summary>
    private static (Func<double, double>, double) FrontProfile(DeskTraySection section) => section.Rim switch
    {
        "rolled" => (_ => section.Eo, section.Zb - Math.Max(section.Eo, 0) - 0.5),
        "flared" => (z => (section.H - z) * Math.Tan(section.Alpha), section.H),
        _ => (_ => 0, section.H)
    };

    private static double FrontHalf(IReadOnlyDictionary<string, TemplateParameterValue> values, DeskTrayModel model)
    {
        // The usable front length is the shorter of the flat segment at the bottom and at the top
        // of the area, since the inset changes with height on a flared wall.
        var (inset, zHigh) = FrontProfile(model.Section);
        var top = FrontTop(model, zHigh);
        // A negative top is clamped to 0 so the profile is not evaluated below the base.
        return Math.Min(FrontHalfAt(values, model, inset(0)), FrontHalfAt(values, model, inset(Math.Max(0, top))));
    }

    private static double FrontTop(DeskTrayModel model, double zHigh)
    {
        // Keeps 1.5 mm below the profile's top; a front notch lowers it to 1.5 mm below the notch
        // floor.
        var top = zHigh - 1.5;
        var notch = model.Notch;
        if (notch is not null && notch.Edge == "front") top = Math.Min(top, model.H - notch.Drop - 1.5);
        return top;
    }

    /// <summary>前侧标识区几何（模板文档 §3.7）；
    /// 前侧真实平面段 &lt; 14 返回 null = 自动不生成。</summary>
    public static DeskTrayFrontArea? FrontArea(IReadOnlyDictionary<string, TemplateParameterValue> values, DeskTrayModel model)
    {
        // Only rrect, capsule and hex have a flat front; a missing outline also yields null.
        if (model.Outline is null || model.Shape is not ("rrect" or "capsule" or "hex")) return null;
        var section = model.Section;
        var (inset, zHigh) = FrontProfile(section);
        var top = FrontTop(model, zHigh);
        var half = FrontHalf(values, model);
        // Under 14 mm of flat length the area is not produced at all.
        if (2 * half < 14 - 1e-9) return null;
        // Dividing by cos α turns vertical heights into distances along the tilted face; with α 0
        // the area runs from 2 to top.
        var c = Math.Cos(section.Alpha);
        // Horizontal limits sit 2 mm inside each end of the flat segment; the last argument
        // records whether a front notch lowered the top.
        return new DeskTrayFrontArea(
            half, -half + 2, half - 2,
            2 / c, top / c, section.Alpha, model.Outline.Depth, section.H, inset(0), model.Notch?.Edge == "front");
    }

    /// <summary>分区布局求解（模板文档 §7.1–§7.8）：按隔板半厚以半平面裁剪平底轮廓，
    /// 得到各分区、隔板、隔板端点与度量。</summary>
    public static (IReadOnlyList<DeskTrayZone> Zones, IReadOnlyList<DeskTrayDivider> Dividers, IReadOnlyList<DeskTrayJoint> Joints, DeskTrayLayoutMetrics Metrics) SolveZones(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CadVector2[] floor, double td)
    {
        // Zones are built from the floor ring alone, with each divider occupying td centred on its
        // line.
        var layout = E(values, "layout");
        // Zones stop half a divider thickness short of each divider line.
        var half = td / 2;
        var zones = new List<DeskTrayZone>();
        var dividers = new List<DeskTrayDivider>();
        var joints = new List<DeskTrayJoint>();
        // Extents along the centre lines: x crossings of y = 0 and y crossings of x = 0; a ring
        // that misses a line gives 0 for both ends.
        var xHits = Hits(floor, true, 0);
        var yHits = Hits(floor, false, 0);
        var xl = xHits.Length > 0 ? xHits[0] : 0;
        var xr = xHits.Length > 0 ? xHits[^1] : 0;
        var yf = yHits.Length > 0 ? yHits[0] : 0;
        var yb = yHits.Length > 0 ? yHits[^1] : 0;
        // Fx and Fy, read below, come from these metrics.
        var metrics = new DeskTrayLayoutMetrics { XL = xl, XR = xr, YF = yf, YB = yb };

        (double, double) EdgeYs(double x)
        {
            // Front and back floor edges on the vertical line at x; (0, 0) when the line misses
            // the ring.
            var hits = Hits(floor, false, x);
            return hits.Length == 0 ? (0, 0) : (hits[0], hits[^1]);
        }
        (double, double) EdgeXs(double y)
        {
            // Left and right floor edges on the horizontal line at y; (0, 0) when the line misses.
            var hits = Hits(floor, true, y);
            return hits.Length == 0 ? (0, 0) : (hits[0], hits[^1]);
        }

        // Any layout other than the four cases leaves all lists empty.
        switch (layout)
        {
            case "L01":
            {
                // 不分区、无隔板（模板文档 §7.2）
                var yl = EdgeYs(0);
                // L01 keeps the whole ring as one zone with its centre-line width and depth as
                // measures.
                var xf = EdgeXs(0);
                zones.Add(new DeskTrayZone("A1", "whole", floor, metrics.Fx, metrics.Fy,
                [
                    Measure(xf.Item1, 0, xf.Item2, 0, "floor-width"),
                    Measure(0, yl.Item1, 0, yl.Item2, "floor-depth")
                ]));
                break;
            }
            case "L02":
            {
                // Which axis the single L02 divider crosses and how its position is set.
                var axis = E(values, "ax2");
                var isRatio = E(values, "m2") == "ratio";
                // A zone is locked only in fixed mode; s2 picks whether A1 or A2 keeps the w2
                // width.
                var lockB = !isRatio && E(values, "s2") == "b";
                var lockA = !isRatio && E(values, "s2") == "a";
                var denom = axis == "x" ? metrics.Fx : metrics.Fy;
                var start = axis == "x" ? xl : yf;
                var available = denom - td;
                // Ratio mode gives A1 p2 percent of available; fixed mode gives A1 w2 when A is
                // locked, otherwise the remainder. Fx 100, td 2 and p2 40 give available 98, w1
                // 39.2, w2 58.8.
                var w1 = isRatio ? N(values, "p2") / 100 * available : lockA ? N(values, "w2") : available - N(values, "w2");
                var w2 = available - w1;
                // Divider centre sits half a thickness past A1, at xl + 39.2 + 1 in that example.
                var center = start + w1 + half;
                if (axis == "x")
                {
                    // Each zone's depth is measured across the floor at the middle of that zone.
                    var p1 = EdgeYs(xl + w1 / 2);
                    var p2 = EdgeYs(center + half + w2 / 2);
                    // A1 keeps x ≤ centre − half and A2 keeps x ≥ centre + half, written as −x ≤
                    // −(centre + half).
                    zones.Add(new DeskTrayZone("A1", lockA ? "lock" : "rest", ClipHalfPlane(floor, 1, 0, center - half), w1, p1.Item2 - p1.Item1,
                        [Measure(xl, 0, center - half, 0, "net-width", lockA), Measure(xl + w1 / 2, p1.Item1, xl + w1 / 2, p1.Item2, "mid-depth")]));
                    zones.Add(new DeskTrayZone("A2", lockB ? "lock" : "rest", ClipHalfPlane(floor, -1, 0, -(center + half)), w2, p2.Item2 - p2.Item1,
                        [Measure(center + half, 0, xr, 0, "net-width", lockB), Measure(center + half + w2 / 2, p2.Item1, center + half + w2 / 2, p2.Item2, "mid-depth")]));
                    dividers.Add(new DeskTrayDivider("A1|A2", 'y', center, null, null));
                    var dy = EdgeYs(center);
                    // Divider ends are where its line meets the floor ring, front and back.
                    joints.Add(new DeskTrayJoint(new CadVector2(center, dy.Item1), "A1|A2"));
                    joints.Add(new DeskTrayJoint(new CadVector2(center, dy.Item2), "A1|A2"));
                    metrics = metrics with { A = w1, B = w2, C = center, Available = available, Axis = axis, DividerLength = dy.Item2 - dy.Item1 };
                }
                else
                {
                    // Same split along y: A1 keeps the front part, A2 the back, widths measured at
                    // each zone's middle.
                    var p1 = EdgeXs(yf + w1 / 2);
                    var p2 = EdgeXs(center + half + w2 / 2);
                    zones.Add(new DeskTrayZone("A1", lockA ? "lock" : "rest", ClipHalfPlane(floor, 0, 1, center - half), p1.Item2 - p1.Item1, w1,
                        [Measure(0, yf, 0, center - half, "net-depth", lockA), Measure(p1.Item1, yf + w1 / 2, p1.Item2, yf + w1 / 2, "mid-width")]));
                    zones.Add(new DeskTrayZone("A2", lockB ? "lock" : "rest", ClipHalfPlane(floor, 0, -1, -(center + half)), p2.Item2 - p2.Item1, w2,
                        [Measure(0, center + half, 0, yb, "net-depth", lockB), Measure(p2.Item1, center + half + w2 / 2, p2.Item2, center + half + w2 / 2, "mid-width")]));
                    dividers.Add(new DeskTrayDivider("A1|A2", 'x', center, null, null));
                    var dx = EdgeXs(center);
                    joints.Add(new DeskTrayJoint(new CadVector2(dx.Item1, center), "A1|A2"));
                    joints.Add(new DeskTrayJoint(new CadVector2(dx.Item2, center), "A1|A2"));
                    metrics = metrics with { A = w1, B = w2, C = center, Available = available, Axis = axis, DividerLength = dx.Item2 - dx.Item1 };
                }
                break;
            }
            case "L03":
            {
                // Main zone goes on the left unless side3 is "right".
                var left = E(values, "side3") != "right";
                var wm = N(values, "Wm");
                // Left example: xl −50, xr 50, Wm 60, td 2 give mainC 11 and sideW 50 − 11 − 1 =
                // 38.
                var mainC = left ? xl + wm + half : xr - wm - half;
                var sideW = left ? xr - mainC - half : mainC - half - xl;
                // Branch divider splits the side column at the midpoint of the floor's front and
                // back extents.
                var dc = (yf + yb) / 2;
                // Each small cell is reported as half the centre-line depth less the divider.
                var smallC = (metrics.Fy - td) / 2;
                var mainHave = ClipHalfPlane(floor, left ? 1 : -1, 0, left ? mainC - half : -(mainC + half));
                // The side column is cut first, then split front and back into B1 and B2.
                var branchHave = ClipHalfPlane(floor, left ? -1 : 1, 0, left ? -(mainC + half) : (mainC - half));
                var smallBX = left ? mainC + half + sideW / 2 : xl + sideW / 2;
                var pmain = EdgeYs(left ? xl + wm / 2 : xr - wm / 2);
                var pt = EdgeXs(yf + smallC / 2);
                var pb = EdgeXs(dc + half + smallC / 2);
                var mainAv = left ? xl + wm / 2 : xr - wm / 2;
                zones.Add(new DeskTrayZone("A1", "lock", mainHave, wm, pmain.Item2 - pmain.Item1,
                    [Measure(left ? xl : mainC + half, 0, left ? mainC - half : xr, 0, "net-width", true), Measure(mainAv, pmain.Item1, mainAv, pmain.Item2, "mid-depth")]));
                zones.Add(new DeskTrayZone("B1", "sub", ClipHalfPlane(branchHave, 0, 1, dc - half), sideW, smallC,
                    [Measure(left ? mainC + half : pt.Item1, yf + smallC / 2, left ? pt.Item2 : mainC - half, yf + smallC / 2, "net-width"), Measure(smallBX, yf, smallBX, dc - half, "net-depth")]));
                zones.Add(new DeskTrayZone("B2", "sub", ClipHalfPlane(branchHave, 0, -1, -(dc + half)), sideW, smallC,
                    [Measure(left ? mainC + half : pb.Item1, dc + half + smallC / 2, left ? pb.Item2 : mainC - half, dc + half + smallC / 2, "net-width"), Measure(smallBX, dc + half, smallBX, yb, "net-depth")]));
                dividers.Add(new DeskTrayDivider("main", 'y', mainC, null, null));
                dividers.Add(new DeskTrayDivider("branch", 'x', dc, mainC, left ? "right" : "left"));
                var jd = EdgeYs(mainC);
                joints.Add(new DeskTrayJoint(new CadVector2(mainC, jd.Item1), "main"));
                joints.Add(new DeskTrayJoint(new CadVector2(mainC, jd.Item2), "main"));
                var jbr = EdgeXs(dc);
                // Only one branch joint is stored, at the outer wall end, because the other end
                // meets the main divider.
                joints.Add(new DeskTrayJoint(new CadVector2(left ? jbr.Item2 : jbr.Item1, dc), "branch"));
                metrics = metrics with { MainCenter = mainC, SideWidth = sideW, BranchCenter = dc, SmallDepth = smallC };
                break;
            }
            case "L04":
            {
                // Slot goes at the back unless side4 is "front".
                var back = E(values, "side4") != "front";
                var ls = N(values, "Ls");
                // Back example: yf −40, yb 40, Ls 20, td 2 give slotC 19 and a main depth of 19 −
                // 1 + 40 = 58.
                var slotC = back ? yb - ls - half : yf + ls + half;
                var mainDepth = back ? slotC - half - yf : yb - slotC - half;
                var slotFrom = back ? slotC + half : yf;
                var slotTo = back ? yb : slotC - half;
                var mainFrom = back ? yf : slotC + half;
                var mainTo = back ? slotC - half : yb;
                var slotEdge = back ? slotC + half : slotC - half;
                var pm = EdgeXs(slotEdge);
                var edgeY = back ? yb : yf;
                // Ring points within 0.002 of the slot-side extreme y mark the straight run of
                // wall there.
                var edgeSpan = floor
                    .Where(q => Math.Abs(q.Y - edgeY) < 0.002)
                    .ToArray();
                // Slot length along that wall is the x spread of those points, or 0 when none lie
                // on it.
                var slotFull = edgeSpan.Length > 0 ? edgeSpan.Max(q => q.X) - edgeSpan.Min(q => q.X) : 0;
                var mainMid = (mainFrom + mainTo) / 2;
                var pmMain = EdgeXs(mainMid);
                zones.Add(new DeskTrayZone("A1", "rest", ClipHalfPlane(floor, 0, back ? 1 : -1, back ? slotC - half : -(slotC + half)),
                    pmMain.Item2 - pmMain.Item1, mainDepth,
                    [Measure(0, mainFrom, 0, mainTo, "net-depth"), Measure(pmMain.Item1, mainMid, pmMain.Item2, mainMid, "mid-width")]));
                // The slot zone is locked: its width is the fixed Ls and its length is measured at
                // the divider face.
                zones.Add(new DeskTrayZone("S1", "lock", ClipHalfPlane(floor, 0, back ? -1 : 1, back ? -(slotC + half) : slotC - half),
                    pm.Item2 - pm.Item1, ls,
                    [Measure(0, slotFrom, 0, slotTo, "slot-width", true), Measure(pm.Item1, slotEdge, pm.Item2, slotEdge, "slot-length")]));
                dividers.Add(new DeskTrayDivider("slot", 'x', slotC, null, null));
                var jm = EdgeXs(slotC);
                joints.Add(new DeskTrayJoint(new CadVector2(jm.Item1, slotC), "slot"));
                joints.Add(new DeskTrayJoint(new CadVector2(jm.Item2, slotC), "slot"));
                metrics = metrics with { C = slotC, MainDepth = mainDepth, SlotAtDivider = pm.Item2 - pm.Item1, SlotFull = slotFull };
                break;
            }
        }

        // Zone polygons share their ring points with the floor ring; only clipped edges add new
        // points.
        return (zones, dividers, joints, metrics);

        // Builds a measure line between two points with a kind tag and lock flag.
        DeskTrayMeasure Measure(double ax, double ay, double bx, double by, string kind, bool locked = false) =>
            new(new CadVector2(ax, ay), new CadVector2(bx, by), kind, locked);
    }

    /// <summary>
    /// 参数解析：字段激活状态、动态上下限、问题与每个字段的首个已验证修正动作。
    /// </summary>
    public static TemplateParameterResolution Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string? region = null)
    {
        // The caller's dictionary is copied, so nothing written during resolution reaches it.
        ArgumentNullException.ThrowIfNull(values);
        var definition = DeskTrayTemplateDefinition.Definition;
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every field starts inactive with the definition's static bounds; later steps only
        // activate or tighten.
        var fields = definition.Parameters.ToDictionary(
            p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var validation = TemplateParameterValidator.Validate(definition, copy).Issues;
        // A missing parameter or a type, finite, allowlist or unknown failure returns the raw
        // validation issues with all fields inactive and no actions, because the steps below would
        // throw on such values.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || validation.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
        {
            return new TemplateParameterResolution(
                new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
                validation.ToArray(),
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        }

        var shape = E(copy, "shape");
        var basis = E(copy, "basis");
        var layout = E(copy, "layout");
        var rim = E(copy, "rim");
        // Fields that apply to every shape and layout.
        Activate(true, "shape", "basis", "H", "t", "tw", "rf", "layout", "rim", "ntOn", "flMode", "refKind");
        var (sizeX, sizeY) = SizeFields(shape, basis);
        // Only the size pair matching shape and basis is active.
        Activate(true, sizeX, sizeY);
        Activate(shape == "rrect", "r");
        Activate(shape == "hex", "rh");
        Activate(shape == "heart", "rt", "rn");
        Activate(layout != "L01", "td");
        Activate(layout == "L02", "ax2", "m2");
        // m2 picks whether the L02 split is edited as p2 or as s2 and w2.
        Activate(layout == "L02" && E(copy, "m2") == "ratio", "p2");
        Activate(layout == "L02" && E(copy, "m2") == "fixed", "s2", "w2");
        Activate(layout == "L03", "side3", "Wm");
        Activate(layout == "L04", "side4", "Ls");
        Activate(rim == "rolled", "tr", "eo");
        Activate(rim == "flared", "al");
        // Notch fields show only while the notch is on.
        Activate(B(copy, "ntOn"), "ntEdge", "ntW", "ntD", "ntOff");
        var floorOn = FloorOn(copy);
        var floorMode = E(copy, "flMode");
        // Floor decoration fields show whenever floor mode is not none, even if the content is
        // still empty.
        Activate(floorOn, "flZone", "flRot", "flHm", "flD", "flDx", "flDy");
        Activate(floorOn && E(copy, "flHm") == "custom", "flTh");
        Activate(floorOn && HasText(floorMode), "flText");
        // Font slot shows only for non-blank text, matching RequiredTextSlots.
        Activate(FloorNeedsFont(copy), "flFont");
        Activate(floorOn && HasPattern(floorMode), "flPat");
        // frMode itself is hidden on shapes without a flat front, but its stored value is kept.
        Activate(HasFlatFront(copy), "frMode");
        var frontOn = FrontOn(copy);
        var frontMode = E(copy, "frMode");
        Activate(frontOn, "frHm", "frRel", "frDx");
        Activate(frontOn && E(copy, "frHm") == "custom", "frTh");
        Activate(frontOn && HasText(frontMode), "frText");
        Activate(FrontNeedsFont(copy), "frFont");
        Activate(frontOn && HasPattern(frontMode), "frPat");

        // Inner-size bounds are the outer limits less twice the floor inset; nFloor 3 gives Wf in
        // 34–254.
        var nFloor = Section(copy).NFloor;
        CapMaximum("Wf", 260 - 2 * nFloor);
        RaiseMinimum("Wf", 40 - 2 * nFloor);
        var heart = shape == "heart";
        // For a heart the depth limits come from measuring the floor of hearts 200 and 30 deep,
        // falling back to the straight offset when the outline cannot be built.
        CapMaximum("Df", (heart ? HeartFloorDepth(copy, nFloor, 200) : null) ?? 200 - 2 * nFloor);
        RaiseMinimum("Df", (heart ? HeartFloorDepth(copy, nFloor, 30) : null) ?? 30 - 2 * nFloor);
        CapMaximum("Dmf", 200 - 2 * nFloor);
        RaiseMinimum("Dmf", 40 - 2 * nFloor);
        CapMaximum("Sf", 200 - 2 * nFloor);
        RaiseMinimum("Sf", 40 - 2 * nFloor);
        // Same drop limit as Evaluate's notch check.
        CapMaximum("ntD", N(copy, "H") - N(copy, "t") - 3);
        // Same 1.6 mm residual floor as Evaluate.
        CapMaximum("flD", N(copy, "t") - 1.6);
        if (rim == "rolled")
        {
            // tr and eo limit each other: tr ≥ tw + eo and eo ≤ tr − tw.
            RaiseMinimum("tr", N(copy, "tw") + N(copy, "eo"));
            CapMaximum("eo", N(copy, "tr") - N(copy, "tw"));
        }

        // Geometry-dependent limits need a full evaluation of the copy.
        var model = Evaluate(copy);
        if (model.Outline is { } outline)
        {
            if (shape == "rrect")
                CapMaximum("r", Math.Min(model.W, model.D) / 2 - 0.01);
            if (B(copy, "ntOn"))
            {
                var edge = outline.Edge(E(copy, "ntEdge"));
                if (edge is { Ok: true })
                {
                    var off = Math.Abs(N(copy, "ntOff"));
                    var width = N(copy, "ntW");
                    // Width and offset limit each other inside the edge's half length, floored to
                    // 0.1; Half 30, offset 5 and width 20 give ntW ≤ 50 and ntOff within ±20.
                    CapMaximum("ntW", Floor(2 * (edge.Half - off), 0.1));
                    CapMaximum("ntOff", Floor(edge.Half - width / 2, 0.1));
                    RaiseMinimum("ntOff", -Floor(edge.Half - width / 2, 0.1));
                }
            }
        }
        // Layout limits need zones, which only exist when stages up to zoning passed.
        if (model.HasGeometry && model.Zones.Count > 0)
        {
            var metrics = model.Metrics;
            var td = N(copy, "td");
            if (layout == "L02" && metrics.Available > 0)
            {
                // Keeps both L02 sides at 10 mm. Available 98 gives w2 ≤ 88 and p2 within
                // 10.2041–89.7959.
                CapMaximum("w2", Floor(metrics.Available - 10, 0.01));
                RaiseMinimum("p2", Ceil(1000 / metrics.Available, 0.0001));
                CapMaximum("p2", Floor(100 * (1 - 10 / metrics.Available), 0.0001));
            }
            if (layout == "L03")
                CapMaximum("Wm", Floor(metrics.Fx - td - 10, 0.01));
            if (layout == "L04")
                CapMaximum("Ls", Floor(metrics.Fy - td - 10, 0.01));
        }

        // First action per field wins, following issue order and then candidate order from Fixes.
        var actions = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var fix in Fixes(copy, model))
            actions.TryAdd(fix.Field, fix.Action);
        // Returned issues come from Evaluate, not from the raw validation run above.
        return new TemplateParameterResolution(
            new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
            model.Issues,
            new ReadOnlyDictionary<string, string>(actions));

        // Only ever sets IsActive to true, so a false call never hides a field another call
        // activated.
        void Activate(bool enabled, params string[] ids)
        {
            foreach (var id in ids)
            {
                if (enabled) fields[id] = fields[id] with { IsActive = true };
            }
        }

        // New maximum is the smaller of the given and existing limits but never below the current
        // minimum, or below 0 when there is none; minimum 10, maximum 50, cap 5 gives 10.
        void CapMaximum(string id, double maximum)
        {
            var field = fields[id];
            fields[id] = field with
            {
                Maximum = Math.Max(field.Minimum.GetValueOrDefault(), Math.Min(maximum, field.Maximum.GetValueOrDefault(maximum)))
            };
        }

        // New minimum is the larger of the given and existing limits but never above the current
        // maximum.
        void RaiseMinimum(string id, double minimum)
        {
            var field = fields[id];
            fields[id] = field with
            {
                Minimum = Math.Min(field.Maximum.GetValueOrDefault(minimum), Math.Max(minimum, field.Minimum.GetValueOrDefault(minimum)))
            };
        }
    }

    /// <summary>
    /// 修正候选（模板文档 §7.9）：每个问题码给出纯参数候选，经重评验证后保留。
    /// </summary>
    public static IReadOnlyList<DeskTrayFix> Fixes(
        IReadOnlyDictionary<string, TemplateParameterValue> values, DeskTrayModel? evaluated = null)
    {
        // Reuses a model already evaluated by the caller to avoid a second evaluation.
        var model = evaluated ?? Evaluate(values);
        var fixes = new List<DeskTrayFix>();
        // A valid model yields no fixes.
        if (model.IsValid) return fixes;
        var shape = model.Shape;
        var basis = model.Basis;
        var (fieldX, fieldY) = SizeFields(shape, basis);
        var t = N(values, "t");

        // Each issue code is handled once, using the parameter id of its first issue.
        foreach (var issue in model.Issues.DistinctBy(i => i.Code))
        {
            // Candidates are collected per code and only kept after Verify re-evaluates them.
            var candidates = new List<(string, string)>();
            switch (issue.Code)
            {
                case "C-TRAY-RESID":
                    // Either reduce the engraving to t − 1.6 (when that leaves at least 0.2) or
                    // raise t to flD + 1.6 (when that stays ≤ 5); t 2 and flD 0.6 give flD 0.4 or
                    // t 2.2.
                    if (t - 1.6 >= 0.2 - 1e-9) Add("flD", Floor(t - 1.6, 0.01), "凹刻深改为 " + F(Floor(t - 1.6, 0.01)));
                    if (Ceil(N(values, "flD") + 1.6, 0.01) <= 5) Add("t", Ceil(N(values, "flD") + 1.6, 0.01), "底厚改为 " + F(Ceil(N(values, "flD") + 1.6, 0.01)));
                    break;
                case "C-TRAY-DEPTH":
                    // Lowering t is offered only when H − 5 reaches 1.6; raising H to t + 5 is
                    // always offered. H 6 with t 1.6 offers only H 6.6.
                    if (N(values, "H") - 5 >= 1.6 - 1e-9) Add("t", Floor(N(values, "H") - 5, 0.1), "底厚改为 " + F(Floor(N(values, "H") - 5, 0.1)));
                    Add("H", Ceil(t + 5, 0.1), "外总高改为 " + F(Ceil(t + 5, 0.1)));
                    break;
                case "C-TRAY-NT-DEEP":
                    // Same limit as Evaluate, floored to 0.1; offered only when at least 2 mm
                    // remains.
                    var droplim = Floor(model.H - model.T - 3, 0.1);
                    if (droplim >= 2) Add("ntD", droplim, "下降深改为 " + F(droplim));
                    break;
                case "C-TRAY-NT-WIDE":
                {
                    if (model.Outline is null) break;
                    var info = model.Outline.Edge(E(values, "ntEdge"));
                    // Zeroing the offset also recomputes which zone the centred notch falls in.
                    if (N(values, "ntOff") != 0) Set("偏移归零", "set:ntOff=0" + Rebind(values, E(values, "ntEdge"), 0));
                    // Widest notch that still fits beside the current offset, offered only when at
                    // least 10 mm.
                    var wMax = Floor(2 * (info.Half - Math.Abs(N(values, "ntOff"))), 0.1);
                    if (wMax >= 10) Add("ntW", wMax, "缺口宽改为 " + F(wMax));
                    break;
                }
                case "C-TRAY-NT-DIV":
                {
                    // 改到其他可用边，或给出与隔板端部保持净距的最近偏移（模板文档 §5.6/§7.9）
                    if (model.Outline is null) break;
                    // Every other allowed edge is offered with a zero offset and a recomputed
                    // zone.
                    foreach (var other in AllowedEdges(values).Where(e => e != E(values, "ntEdge")))
                        Set("改到" + DeskTrayTemplateDefinition.EdgeName(other), "set:ntEdge=" + other + ";ntOff=0" + Rebind(values, other, 0));
                    var info = model.Outline.Edge(E(values, "ntEdge"));
                    var width = N(values, "ntW");
                    var off = N(values, "ntOff");
                    // 2.1 mm clearance is 0.1 beyond the 2 mm Evaluate demands, so rounding to 0.1
                    // cannot land back inside it.
                    var clearance = width / 2 + model.Td / 2 + 2.1;
                    var offCandidates = new List<double>();
                    foreach (var joint in model.Joints)
                    {
                        var dx = joint.Point.X - info.Center.X;
                        var dy = joint.Point.Y - info.Center.Y;
                        var along = dx * info.Tangent.X + dy * info.Tangent.Y;
                        // Each joint gives offsets just left and right of it; joint along 10,
                        // width 20, td 2 give −3.1 and 23.1.
                        offCandidates.Add(along - clearance);
                        offCandidates.Add(along + clearance);
                    }
                    // Candidates must fit the edge and stay within 120 mm; the two closest to the
                    // current offset are kept.
                    foreach (var c in offCandidates
                                 .Select(x => Math.Round(x * 10) / 10)
                                 .Where(x => Math.Abs(x) + width / 2 <= info.Half && Math.Abs(x) <= 120)
                                 .Distinct()
                                 .OrderBy(x => Math.Abs(x - off))
                                 .Take(2))
                        Set("缺口偏移改为 " + F(c), "set:ntOff=" + Invariant(c) + Rebind(values, E(values, "ntEdge"), c));
                    break;
                }
                case "C-TRAY-NT-EDGE":
                    // 改到任一可用边（可用集随形状变化；模板文档 §5.6）
                    foreach (var other in AllowedEdges(values).Take(2))
                        Set("改到" + DeskTrayTemplateDefinition.EdgeName(other), "set:ntEdge=" + other + ";ntOff=0" + Rebind(values, other, 0));
                    break;
                case "C-TRAY-NT-ZONE":
                {
                    // 改绑定到当前所在分区，或关闭缺口
                    var gateZone = model.Notch?.Zone;
                    if (gateZone is null) break;
                    Set("改绑定到 " + gateZone, "set:ntZone=" + gateZone);
                    // Turning the notch off keeps its other parameters.
                    Set("关闭缺口（参数保留）", "set:ntOn=false");
                    break;
                }
                case "C-TRAY-ZONE-SMALL":
                    if (model.LayoutId == "L02")
                    {
                        var available = model.Metrics.Available;
                        // With 20 mm or less available both sides cannot reach 10 mm, so nothing
                        // is offered.
                        if (available <= 20) break;
                        if (E(values, "m2") == "ratio")
                        {
                            // 较小侧按 0.1% 取整到刚好满足 10 mm
                            var up = Ceil(1000 / available, 0.1);
                            var down = Floor(100 * (1 - 10 / available), 0.1);
                            var target = N(values, "p2") < 50 ? up : down;
                            Add("p2", target, "占比改为 " + F(target) + "%");
                        }
                        else
                        {
                            // w2 goes to 10 when it is the smaller side, otherwise to available −
                            // 10.
                            var v = N(values, "w2") < available / 2 ? 10 : Floor(available - 10, 0.01);
                            Add("w2", v, "固定侧净宽改为 " + F(v));
                        }
                    }
                    else if (model.LayoutId == "L03" && issue.ParameterId == "Wm")
                    {
                        // Offered only for the Wm issue; the small-depth issue gets no candidate.
                        var mu = Floor(model.Metrics.Fx - model.Td - 10, 0.01);
                        if (mu >= 10) Add("Wm", mu, "主区净宽改为 " + F(mu));
                    }
                    break;
                case "C-TRAY-MAIN-SMALL":
                {
                    var deficit = 10 - model.Metrics.MainDepth;
                    // Raises the depth field by the shortfall plus 0.01; MainDepth 7.5 with D 80
                    // gives 82.51.
                    var up = Ceil(N(values, fieldY) + deficit + 0.01, 0.01);
                    Add(fieldY, up, $"{Label(fieldY)}改为 {F(up)}（长槽 {F(N(values, "Ls"))} 锁定不变）");
                    break;
                }
                case "C-TRAY-HEART-ASPECT":
                {
                    // Proposes depth 0.92 × width, inside the 0.80–1.05 range.
                    var ny = Floor(N(values, fieldX) * 0.92, 0.01);
                    Add(fieldY, ny, Label(fieldY) + "改为 " + F(ny));
                    break;
                }
                case "C-TRAY-R-MAX":
                {
                    // 0.1 inside the limit, offered only when at least 2 mm.
                    var rw = Floor(Math.Min(model.W, model.D) / 2 - 0.1, 0.1);
                    if (rw >= 2) Add("r", rw, "外圆角改为 " + F(rw));
                    break;
                }
                case "C-TRAY-COLLAPSE":
                    // Fixed fallback values that reduce the insets causing collapse, each offered
                    // only if it lowers the current value.
                    if (E(values, "rim") == "flared") Add("al", 5, "外扩角改为 5°");
                    if (N(values, "tw") > 1.6) Add("tw", 1.6, "壁厚改为 1.6");
                    if (N(values, "rf") > 0.5) Add("rf", 0.5, "底角过渡改为 0.5");
                    break;
                case "C-TRAY-ROLL-THIN":
                {
                    // At least 3.2 and at least tw + eo, offered only up to 6.
                    var t2 = Math.Max(3.2, Ceil(N(values, "tw") + N(values, "eo"), 0.01));
                    if (t2 <= 6) Add("tr", t2, "口沿厚改为 " + F(t2));
                    break;
                }
                case "C-TRAY-DIM-MAX-X" or "C-TRAY-DIM-MAX-Y" or "C-TRAY-DIM-MIN-X" or "C-TRAY-DIM-MIN-Y":
                {
                    var isMax = issue.Code.Contains("MAX");
                    var isX = issue.Code.EndsWith('X');
                    var nFloor = model.Section.NFloor;
                    // Same outer limits as Evaluate; fixedValue is that limit less twice the floor
                    // inset, rounded inward, so MAX-X with nFloor 6 gives Wf 248.
                    double m = shape is "circle" or "hex" ? (isMax ? 200 : 40) : isX ? (isMax ? 260 : 40) : (isMax ? 200 : 30);
                    var fixedValue = isMax ? Floor(m - 2 * nFloor, 0.0001) : Ceil(m - 2 * nFloor, 0.0001);
                    if (fixedValue >= 10) Add(issue.ParameterId, fixedValue, Label(issue.ParameterId) + "改为 " + F(fixedValue));
                    break;
                }
                case "C-TRAY-FL-ZONE":
                    Set("改放到 A1", "set:flZone=A1");
                    break;
                case "C-TRAY-FR-NONE" or "C-TRAY-FR-AREA":
                    Set("关闭前侧装饰（内容休眠保留）", "set:frMode=none");
                    break;
                default:
                    // Codes without a rule produce no candidates.
                    continue;
            }
            foreach (var (label, action) in candidates)
            {
                // Verify returns null for actions it cannot apply or that leave the problem or an
                // earlier stage failing.
                var verified = Verify(values, action, issue.Code);
                // The fifth argument is true when the corrected values have no issues at all.
                if (verified is { } v) fixes.Add(new DeskTrayFix(issue.Code, issue.ParameterId, label, action, v.Eliminated == 0, v.Message, v.Eliminated));
            }

            // Writes one numeric setting in round-trip form for Correct to parse.
            void Add(string ids, double value, string label) => Set(label, "set:" + ids + "=" + Invariant(value));
            void Set(string label, string action) => candidates.Add((label, action));
        }
        return fixes;

        static string Rebind(IReadOnlyDictionary<string, TemplateParameterValue> values, string edge, double offset)
        {
            // 缺口换边/偏移后 ntZone 按落点重算（模板文档 §7.9），避免绑定冲突
            var next = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // Edge and offset are set as given before the zone lookup, so the lookup sees the
            // moved notch.
            next["ntEdge"] = new TemplateEnumValue(edge);
            next["ntOff"] = new TemplateNumberValue(offset);
            // Adds ntZone only when the moved notch lands in a zone; otherwise the action leaves
            // ntZone as it is.
            return NotchZone(next) is { } zone ? ";ntZone=" + zone : "";
        }
    }

    private static (int Eliminated, string? Message)? Verify(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action, string code)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> next;
        // Malformed actions or text that fails to parse drop the candidate; other exceptions are
        // not caught.
        try { next = Correct(values, action); }
        catch (Exception ex) when (ex is NotSupportedException or FormatException) { return null; }
        var evaluated = Evaluate(next);
        // Codes missing from Stages count as stage 6.
        var gate = Stages.GetValueOrDefault(code, 6);
        // Rejected if the same code remains, any field issue appears, or any issue from an earlier
        // stage appears, because that stage would stop the target check from running. A
        // corner-radius fix that causes a depth issue is dropped; one that leaves only a zone
        // issue is kept.
        var blocked = evaluated.Issues.Any(i => i.Code == code || i.Code == "C-FIELD"
            || Stages.GetValueOrDefault(i.Code, 6) < gate);
        // Returns the remaining issue count and, when issues remain, the first message.
        return blocked ? null : (evaluated.Issues.Count, evaluated.IsValid ? null : evaluated.Issues[0].Message);
    }

    /// <summary>
    /// 按「修正」动作生成新的参数值副本，不修改输入。动作格式：`set:key=value[;...]`。
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Correct(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        // Only "set:" actions are recognised; anything else throws NotSupportedException.
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未注册修正动作。");
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Pairs after the prefix are split on ';' with empty pairs skipped, so a trailing ';' is
        // harmless.
        foreach (var part in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = part.IndexOf('=');
            // '=' must exist and not be first, so every pair names a key.
            if (split <= 0) throw new NotSupportedException("修正动作格式无效。");
            var id = part[..split];
            // Only keys already present can be set; an unknown key throws.
            if (!copy.TryGetValue(id, out var existing)) throw new NotSupportedException("修正动作引用了未知参数。");
            var raw = part[(split + 1)..];
            // The new value keeps the old value's kind; text values cannot be rewritten, and bad
            // numeric or boolean text throws FormatException from the parse call.
            copy[id] = existing switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(raw, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(raw, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(raw),
                TemplateBooleanValue => new TemplateBooleanValue(bool.Parse(raw)),
                _ => throw new NotSupportedException("修正动作不能改写该类型参数。")
            };
        }
        // Applies every pair in order, so a later pair for the same key overwrites an earlier one.
        return copy;
    }

    /// <summary>
    /// 尺寸依据切换：返回换算后的值副本，由调用方应用。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> SwitchBasis(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // Only "outer" and "inner" are accepted.
        if (to != "outer" && to != "inner") throw new ArgumentException("未知尺寸依据。", nameof(to));
        var next = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

        void Put(string id, double value)
        {
            // Converted sizes are stored as number values rounded to six decimals.
            next[id] = new TemplateNumberValue(Round6(value));
        }
        // Switching to the current basis returns an unchanged copy.
        if (E(values, "basis") == to) return next;
        // Conversion reads solved geometry, so the current values must evaluate at least to an
        // outline.
        var model = Evaluate(values);
        if (model.Outline is null)
            throw new InvalidOperationException("当前输入无法求得外形，不能换算尺寸依据。");
        var shape = E(values, "shape");
        if (to == "inner")
        {
            // To inner: floor bounds become the inner sizes, hex taking its flat-to-flat size from
            // floor depth.
            var floor = model.Floor;
            switch (shape)
            {
                case "circle": Put("Dmf", floor.Width); break;
                case "hex": Put("Sf", floor.Depth); break;
                default: Put("Wf", floor.Width); Put("Df", floor.Depth); break;
            }
        }
        else
        {
            // To outer: solved outer sizes replace the outer fields; the inner fields stay as they
            // were.
            switch (shape)
            {
                case "circle": Put("Dm", model.W); break;
                case "hex": Put("S", model.S); break;
                default: Put("W", model.W); Put("D", model.D); break;
            }
            // 换算结果与原外尺寸相差不足 1e-5 时保留原值，避免往返切换产生漂移
            foreach (var id in new[] { "W", "D", "Dm", "S" })
            {
                // Only number values are compared; integer values are left as converted.
                if (values[id] is TemplateNumberValue original
                    && next[id] is TemplateNumberValue derived
                    && Math.Abs(original.Value - derived.Value) < 1e-5)
                    next[id] = original;
            }
        }
        // Basis is written last, after the sizes it governs.
        next["basis"] = new TemplateEnumValue(to);
        return next;
    }

    /// <summary>外形切换预览（模板文档 §6）：给出切换后的值、差异行，
    /// 以及不支持的布局、缺口边、前侧装饰与绑定区域的处置。取消不改输入。
    /// </summary>
    public static DeskTraySwitch SwitchShape(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // Only the copy is changed; the caller applies or drops it.
        var next = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var from = E(values, "shape");
        next["shape"] = new TemplateEnumValue(to);
        var lines = new List<DeskTraySwitchLine>();
        var valueChanged = false;
        var notesOnly = false;
        // Size display follows the current basis.
        var inner = E(values, "basis") == "inner";
        // Formats the size text for a group: dm shows the diameter, s shows the hex size and, for
        // outer basis, its corner width, so S 86 shows "86|99.3"; other groups show width × depth.
        string Size(IReadOnlyDictionary<string, TemplateParameterValue> v, string group) => group switch
        {
            "dm" => F(N(v, inner ? "Dmf" : "Dm")),
            "s" => inner ? F(N(v, "Sf")) : F(N(v, "S")) + "|" + F(Math.Round(N(v, "S") * 2 / Math.Sqrt(3), 2)),
            _ => inner ? F(N(v, "Wf")) + "×" + F(N(v, "Df")) : F(N(v, "W")) + "×" + F(N(v, "D"))
        };
        // Same group gives a single size line; a cross-group switch also lists the old group's
        // sizes and shape.
        var (fromGroup, toGroup) = (DeskTrayTemplateDefinition.SizeGroup(from), DeskTrayTemplateDefinition.SizeGroup(to));
        lines.Add(fromGroup == toGroup
            ? new DeskTraySwitchLine("size-same", [toGroup, inner ? "inner" : "outer", Size(next, toGroup)])
            : new DeskTraySwitchLine("size-cross", [toGroup, inner ? "inner" : "outer", Size(next, toGroup), fromGroup, Size(values, fromGroup), from]));

        // 目标形状不支持当前布局时复位为 L01，旧布局数值保留
        var layout = E(values, "layout");
        // An unsupported layout resets to L01; the old layout's values stay in the dictionary.
        if (!DeskTrayTemplateDefinition.LayoutsFor(to).Contains(layout))
        {
            notesOnly = valueChanged = true;
            next["layout"] = new TemplateEnumValue("L01");
            // Detail for the reset line: "L02" itself, the Wm value for L03, the Ls value
            // otherwise.
            var dormant = layout switch { "L02" => "L02", "L03" => F(N(values, "Wm")), _ => F(N(values, "Ls")) };
            lines.Add(new DeskTraySwitchLine("layout-reset", [layout, dormant]));
        }

        // A notch on an edge the new shape does not allow is switched off, keeping its width,
        // depth and edge.
        if (B(values, "ntOn") && !AllowedEdges(next).Contains(E(values, "ntEdge")))
        {
            valueChanged = true;
            next["ntOn"] = new TemplateBooleanValue(false);
            lines.Add(new DeskTraySwitchLine("notch-off", [E(values, "ntEdge"), F(N(values, "ntW")), F(N(values, "ntD")), string.Join("|", AllowedEdges(next))]));
        }
        else if (B(values, "ntOn") && notesOnly && E(values, "ntZone") != "A1")
        {
            valueChanged = true;
            next["ntZone"] = new TemplateEnumValue("A1");
            lines.Add(new DeskTraySwitchLine("notch-rebind", [E(values, "ntZone")]));
        }
        // 外形无平面前侧时前侧内容休眠保存；切回有平面前侧的外形时重新生效
        if (E(values, "frMode") != "none" && HasFlatFront(values) && !HasFlatFront(next))
        {
            valueChanged = true;
            lines.Add(new DeskTraySwitchLine("front-dormant", [T(values, "frText")]));
        }
        else if (E(values, "frMode") != "none" && !HasFlatFront(values) && HasFlatFront(next))
            lines.Add(new DeskTraySwitchLine("front-restore", [T(values, "frText")]));
        // Floor decoration is rebound to A1 only when the layout was reset.
        if (notesOnly && FloorOn(values) && E(values, "flZone") != "A1")
        {
            valueChanged = true;
            next["flZone"] = new TemplateEnumValue("A1");
            lines.Add(new DeskTraySwitchLine("floor-rebind", [E(values, "flZone")]));
        }
        // 心形宽深比受控范围提示（模板文档 §5.6）
        if (to == "heart")
        {
            // Aspect hint uses the entered sizes, with no tolerance, rather than a solved outline.
            var x0 = N(values, inner ? "Wf" : "W");
            var ratio = N(values, inner ? "Df" : "D") / x0;
            if (ratio < 0.8 || ratio > 1.05)
                lines.Add(new DeskTraySwitchLine("heart-aspect", [ratio.ToString("0.###", CultureInfo.InvariantCulture)]));
        }

        // Cancelling only needs the caller to drop this result.
        return new DeskTraySwitch(next, lines, valueChanged, notesOnly);
    }

    /// <summary>布局切换预览（模板文档 §7.9）：只改布局，旧布局数值保留；
    /// 缺口与盘底装饰的绑定区域不在新分区集时改绑到首个分区；取消不改输入。</summary>
    public static DeskTraySwitch SwitchLayout(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // Only the copy is modified; layout values of the old layout are kept.
        var next = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Divider counts per layout for the change line; L04 and L02 both count one.
        int Dividers(string layout) => layout switch { "L01" => 0, "L03" => 2, _ => 1 };
        var from = E(values, "layout");
        next["layout"] = new TemplateEnumValue(to);
        // Region ids before and after decide whether bindings need moving.
        var before = RegionIds(values);
        var after = RegionIds(next);
        var lines = new List<DeskTraySwitchLine>
        {
            new("layout-change",
                [from, to, Dividers(from).ToString(CultureInfo.InvariantCulture), Dividers(to).ToString(CultureInfo.InvariantCulture),
                    string.Join("|", before), string.Join("|", after)])
        };
        // L02 has no single dormant value to show, so its detail is empty.
        if (from != "L01") lines.Add(new DeskTraySwitchLine("layout-dormant",
            [from, from switch { "L02" => "", "L03" => F(N(values, "Wm")), _ => F(N(values, "Ls")) }]));
        // L04 keeps the slot width locked, so the line shows Ls.
        if (to == "L04") lines.Add(new DeskTraySwitchLine("slot-locked", [F(N(values, "Ls"))]));
        // 取物缺口 ntZone / 装饰 flZone 绑定 id 不在目标分区集 → 改绑定并写入差异行
        if (B(values, "ntOn"))
        {
            // A binding missing from the new regions moves to the first region, which is A1 for
            // every layout RegionIds knows.
            if (!after.Contains(E(values, "ntZone")))
            {
                next["ntZone"] = new TemplateEnumValue(after[0]);
                lines.Add(new DeskTraySwitchLine("notch-rebind-layout", [E(values, "ntZone"), after[0]]));
            }
            else lines.Add(new DeskTraySwitchLine("notch-kept", [E(values, "ntZone")]));
        }
        // Floor binding is checked only while floor decoration is on.
        if (FloorOn(values) && !after.Contains(E(values, "flZone")))
        {
            next["flZone"] = new TemplateEnumValue(after[0]);
            lines.Add(new DeskTraySwitchLine("floor-rebind-layout", [E(values, "flZone"), after[0]]));
        }
        // A layout switch always reports a value change and is never notes-only.
        return new DeskTraySwitch(next, lines, true, false);
    }

    /// <summary>L02 的 `m2`/`s2` 切换（模板文档 §7.6/§7.9）：按当前分区宽度换算 `p2` 或 `w2`；
    /// 换算后隔板中线不变时返回新值，否则返回 null。</summary>
    public static Dictionary<string, TemplateParameterValue>? ConvertSplit(
        IReadOnlyDictionary<string, TemplateParameterValue> before, string field, string value)
    {
        // Converts only from a valid L02 model, so both zone widths are known.
        var model = Evaluate(before);
        if (!model.IsValid || model.LayoutId != "L02") return null;
        var wMid = model.Metrics.A;
        var wSide = model.Metrics.B;
        var available = model.Metrics.Available;
        var next = before.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // field is expected to be m2 or s2; the target value is applied before reading the mode
        // back.
        next[field] = new TemplateEnumValue(value);
        var mode = E(next, "m2");
        var lock2 = E(next, "s2");
        if (mode == "ratio")
        {
            // Ratio keeps A1's width as a share of available: A 39.2 of 98 gives p2 40.
            next["p2"] = new TemplateNumberValue(100 * wMid / available);
        }
        else
        {
            // Fixed mode stores the width of whichever side s2 locks.
            next["w2"] = new TemplateNumberValue(lock2 == "a" ? wMid : wSide);
        }
        var check = Evaluate(next);
        // Rejected when the new values fail or the divider moves more than SwitchTolerance, so
        // switching mode never shifts the layout.
        if (!check.IsValid || Math.Abs(check.Metrics.C - model.Metrics.C) > SwitchTolerance) return null;
        return next;
    }

    /// <summary>
    /// Falls back to the id itself when the definition has no such parameter.
    /// </summary>
    public static string Label(string id) => DeskTrayTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;

    /// <summary>水平/竖直扫描线与多边形的交点（升序）。</summary>
    public static double[] Hits(CadVector2[] polygon, bool horizontal, double c)
    {
        // Scans every edge of the closed polygon, wrapping the last point to the first.
        var h = new List<double>();
        for (var i = 0; i < polygon.Length; i++)
        {
            var p1 = polygon[i];
            var p2 = polygon[(i + 1) % polygon.Length];
            var v1 = horizontal ? p1.Y : p1.X;
            var v2 = horizontal ? p2.Y : p2.X;
            var o1 = horizontal ? p1.X : p1.Y;
            var o2 = horizontal ? p2.X : p2.Y;
            var q1 = v1 - c;
            var q2 = v2 - c;
            // Half-open test, one end ≤ c and the other > c, counts a vertex on the line once, and
            // skips edges lying on it. Crossing coordinates come from linear interpolation; the
            // square from −1 to 1 cut at c 0 gives −1 and 1.
            if (q1 <= 0 && q2 > 0 || q1 > 0 && q2 <= 0) h.Add(o1 + (o2 - o1) * q1 / (q1 - q2));
        }
        // Sorted so callers can take the first and last crossings as the extent.
        h.Sort();
        return h.ToArray();
    }

    /// <summary>保留多边形在 `nx·x + ny·y ≤ c` 一侧的部分。</summary>
    public static CadVector2[] ClipHalfPlane(CadVector2[] polygon, double nx, double ny, double c)
    {
        // One pass of polygon clipping against a single half-plane.
        var output = new List<CadVector2>();
        for (var i = 0; i < polygon.Length; i++)
        {
            var p1 = polygon[i];
            var p2 = polygon[(i + 1) % polygon.Length];
            // Signed distances times the normal length: ≤ 0 is kept, > 0 is cut away.
            var d1 = nx * p1.X + ny * p1.Y - c;
            var d2 = nx * p2.X + ny * p2.Y - c;
            // Kept vertices go out in ring order, so the result keeps the input orientation.
            if (d1 <= 0) output.Add(p1);
            // An intersection is added only when an edge strictly crosses; an edge starting on the
            // line adds no extra point.
            if (d1 < 0 && d2 > 0 || d1 > 0 && d2 < 0)
            {
                var tt = d1 / (d1 - d2);
                // Linear interpolation at fraction d1 / (d1 − d2) along the edge.
                output.Add(new CadVector2(p1.X + (p2.X - p1.X) * tt, p1.Y + (p2.Y - p1.Y) * tt));
            }
        }
        return output.ToArray();
    }

    /// <summary>射线奇偶规则判定点是否在多边形内。</summary>
    public static bool Inside(CadVector2 point, CadVector2[] polygon)
    {
        // Even-odd crossing count; points on an edge may land either way.
        var inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            // Division by b.Y − a.Y only happens when the two ends lie on opposite sides of the
            // point's y, so it is never zero.
            if ((a.Y > point.Y) != (b.Y > point.Y)
                && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>多边形形心；面积为零时返回原点。</summary>
    public static CadVector2 Centroid(CadVector2[] polygon)
    {
        // Shoelace sums: area collects twice the signed area, so dividing by 3 × area equals the
        // usual division by 6A; either winding gives the same point.
        double area = 0, cx = 0, cy = 0;
        for (var i = 0; i < polygon.Length; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Length];
            var cross = p.X * q.Y - q.X * p.Y;
            area += cross;
            cx += (p.X + q.X) * cross;
            cy += (p.Y + q.Y) * cross;
        }
        // Near-zero area, such as a degenerate or empty polygon, returns the origin.
        return Math.Abs(area) < 1e-12 ? new CadVector2(0, 0) : new CadVector2(cx / (3 * area), cy / (3 * area));
    }

    private static bool ValidUnicode(string text)
    {
        // Walks the text one Unicode scalar at a time; an empty string is valid.
        var span = text.AsSpan();
        while (!span.IsEmpty)
        {
            // An unpaired surrogate, including a high surrogate at the end, makes decoding stop
            // short of Done and fails the text.
            if (Rune.DecodeFromUtf16(span, out _, out var consumed) != OperationStatus.Done) return false;
            span = span[consumed..];
        }
        return true;
    }
}
