/*
 * Turns free-text prompts into a simulated CAD flow. A prompt is sorted into an intent and given a
 * title, and default specs are built for four shape types. A spec is then rendered, against a
 * printer rule, into Chinese plan text and candidate-gallery descriptions. Follow-up tweak prompts
 * are read against the current spec and a size limit, giving either an updated spec with change
 * rows or a reason no spec was produced. Diff compares two specs. Every number is formatted
 * through N so output does not depend on the current culture, and the only shared state is three
 * read-only compiled regexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PriraFen.Core.AiCad.Fake;

/// <summary>
/// 仿真用的模型目录：默认参数、意图归类、方案文案与微调解析。<br/>
/// 意图归类用<b>无锚点</b>的正则。
/// </summary>
public static class AiCadFakeCatalog
{
    /// <summary>
    /// Unanchored, so a keyword matches anywhere in the prompt. For example, "熊猫笔筒" matches here
    /// through "熊猫" and also matches StructPattern through "笔筒".
    /// </summary>
    private static readonly Regex LookPattern = new(
        "仓鼠|熊猫|动物|人物|人偶|宝剑|卡通|雕像|雕塑|摆件|手办|恐龙|猫咪|小狗|机甲|猫耳|花纹|浮雕",
        RegexOptions.Compiled);

    /// <summary>
    /// Only used together with LookPattern in Classify. A prompt that matches this pattern alone
    /// gets no intent from it and falls through to the later keyword checks.
    /// </summary>
    private static readonly Regex StructPattern = new("笔筒|内腔|收纳|分格|孔|槽|盒", RegexOptions.Compiled);

    private static readonly Regex MotionPattern = new("折叠|铰链|卡扣|可调|转轴|齿轮|活动", RegexOptions.Compiled);

    // ---- 默认参数 ----

    public static AiCadModelSpec Stand(double slot = 13, double height = 84) => new(
        AiCadShapeType.Stand, 80, 70, height, slot,
        65, 14, 0, 0, 0, 0, 0,
        0, 0);

    /// <summary>
    /// Cells is passed through as given. PlanFor's per-cell width divides by it.
    /// </summary>
    public static AiCadModelSpec Box(double width = 84, double depth = 60, double height = 45, int cells = 3) =>
        new(
            AiCadShapeType.Box, width, depth, height, 0,
            0, 0, cells, 2, 0, 0, 0,
            0, 0);

    public static AiCadModelSpec Plate() => new(
        AiCadShapeType.Plate, 60, 40, 0, 0, 0,
        0, 0, 0, 4, 3.4, 5,
        0, 0);

    public static AiCadModelSpec Frustum() => new(
        AiCadShapeType.Frustum, 0, 0, 20, 0, 0,
        0, 0, 0, 0, 6, 0,
        30, 20);

    /// <summary>
    /// Frustum reports its bottom diameter as both footprint dimensions, and Plate reports
    /// Thickness where the other shapes use Height.
    /// </summary>
    public static string Size(AiCadModelSpec spec) => spec.Type switch
    {
        AiCadShapeType.Frustum => $"{N(spec.BottomDiameter)} × {N(spec.BottomDiameter)} × {N(spec.Height)} mm",
        AiCadShapeType.Plate => $"{N(spec.Width)} × {N(spec.Depth)} × {N(spec.Thickness)} mm",
        AiCadShapeType.Empty => "—",
        _ => $"{N(spec.Width)} × {N(spec.Depth)} × {N(spec.Height)} mm",
    };

    /// <summary>提示里的文字识别出模型类型 + 抽取标题。</summary>
    public static AiCadFakeIntent Classify(string text)
    {
        // Both flags are computed up front because the Mixed check needs them together.
        var look = LookPattern.IsMatch(text);
        var structural = StructPattern.IsMatch(text);

        // The chess-piece check runs before everything else, so "熊猫棋子" becomes Route rather than
        // Appearance.
        if (Regex.IsMatch(text, "象棋|棋子")) return AiCadFakeIntent.Route;
        if (look && structural) return AiCadFakeIntent.Mixed;
        if (look) return AiCadFakeIntent.Appearance;
        // The motion check comes after the look checks but before the shape checks. So "可调支架" is
        // Unsupported, not Stand, while "可调熊猫摆件" is still Appearance.
        if (MotionPattern.IsMatch(text)) return AiCadFakeIntent.Unsupported;
        if (text.Contains("支架", StringComparison.Ordinal)) return AiCadFakeIntent.Stand;
        if (Regex.IsMatch(text, "收纳|分格|笔筒|盒")) return AiCadFakeIntent.Box;
        // Checked last among the shapes, so "支架安装板" is Stand and "收纳板" is Box.
        if (Regex.IsMatch(text, "安装板|板")) return AiCadFakeIntent.Plate;
        return AiCadFakeIntent.Generic;
    }

    public static bool IsAppearance(string text) => LookPattern.IsMatch(text);

    public static string TitleOf(string text, AiCadFakeIntent intent)
    {
        switch (intent)
        {
            case AiCadFakeIntent.Stand: return "固定角度手机支架";
            case AiCadFakeIntent.Box: return text.Contains("笔筒", StringComparison.Ordinal) ? "三格方形笔筒" : "三格桌面收纳盒";
            case AiCadFakeIntent.Plate: return "四孔安装板";
            default:
                // Every group is optional, so this always matches at the start, possibly as an
                // empty string. For "帮我做一个熊猫摆件，高一点" it strips "帮我做一个", leaving "熊猫摆件，高一点".
                var cleaned = Regex.Replace(text, "^(帮我)?(做|设计|画|建)?(一个|一只|一套|个|只)?", string.Empty);
                // Drops everything from the first comma, full stop or semicolon onward, so the
                // example above becomes "熊猫摆件".
                cleaned = Regex.Replace(cleaned, "[，,。；;].*$", string.Empty);
                // Caps the title at 12 UTF-16 chars. If stripping leaves only blanks or nothing,
                // the fallback title "新设计" is used.
                if (cleaned.Length > 12) cleaned = cleaned[..12];
                return string.IsNullOrWhiteSpace(cleaned) ? "新设计" : cleaned;
        }
    }

    /// <summary>按模型类型生成方案文案。</summary>
    public static AiCadPlan PlanFor(AiCadModelSpec spec, int rev, IReadOnlyList<AiCadChange>? changes, AiCadPrinterRule printer)
    {
        // With no AiRange the text names the printer's rule; otherwise it quotes the range itself.
        var printable = printer.AiRange is null
            ? "一体打印 · 按 " + printer.Name + " 已批准的 AI 范围规则检查"
            : $"一体打印 · 在 {printer.Name} 的 AI 允许范围 {printer.AiRange} 内";
        // A null change list becomes an empty array so every AiCadPlan gets a non-null list.
        var change = changes ?? Array.Empty<AiCadChange>();

        switch (spec.Type)
        {
            case AiCadShapeType.Stand:
                return new AiCadPlan(
                    rev,
                    "固定角度手机支架，底部留充电线开口",
                    "底座 · 前挡 · 65° 靠背 · 两侧加强筋",
                    new[]
                    {
                        new AiCadKeyValue("手机槽宽", N(spec.Slot) + " mm", "带壳 " + N(spec.Slot - 1) + " mm + 1 mm 余量"),
                        new AiCadKeyValue("走线开口", N(spec.Channel) + " mm", "贯通前挡和底座前部"),
                        new AiCadKeyValue("整体", Size(spec), null),
                    },
                    printable,
                    new[] { "靠背固定 65°，不能调节角度（可调机构当前未开放）" },
                    new[] { "壁厚 4–6 mm 为推荐值，制作后仍可修改" },
                    change,
                    printer.Name,
                    spec);

            // Height 70 or more switches the wording to a pen holder. Per-cell width is (Width −
            // Wall × (Cells + 1)) / Cells, rounded: width 84, wall 2 and 3 cells give (84 − 8) / 3
            // = 25.33, shown as "约 25 mm".
            case AiCadShapeType.Box:
                return new AiCadPlan(
                    rev,
                    spec.Height >= 70 ? $"方形笔筒，内部等分 {spec.Cells} 格" : $"开口桌面收纳盒，内部等分 {spec.Cells} 格",
                    $"底板 · 四面围壁 · {spec.Cells - 1} 块直隔板",
                    new[]
                    {
                        new AiCadKeyValue("外形", Size(spec), null),
                        new AiCadKeyValue("分格", spec.Cells + " 格等分", "每格约 " + N(Math.Round((spec.Width - spec.Wall * (spec.Cells + 1)) / spec.Cells)) + " mm 宽"),
                        new AiCadKeyValue("壁厚", N(spec.Wall) + " mm", "推荐值"),
                    },
                    printable,
                    new[] { "隔板为等高直壁；不做曲线或不等高隔间" },
                    Array.Empty<string>(),
                    change,
                    printer.Name,
                    spec);

            // Hole spacing is the outer size minus the inset on both sides: 60 × 40 with inset 5
            // gives 50 × 30.
            case AiCadShapeType.Plate:
                return new AiCadPlan(
                    rev,
                    "平板安装板，四角各一个 M3 通孔",
                    "平板 · 4 个圆孔",
                    new[]
                    {
                        new AiCadKeyValue("外形", Size(spec), null),
                        new AiCadKeyValue("孔", "4 × Ø" + N(spec.Hole) + " mm 通孔", "M3 螺丝间隙"),
                        new AiCadKeyValue("孔位", "距边 " + N(spec.Inset) + " mm", "孔距 " + N(spec.Width - 2 * spec.Inset) + " × " + N(spec.Depth - 2 * spec.Inset) + " mm"),
                    },
                    printable,
                    Array.Empty<string>(),
                    new[] { "板厚 4 mm 为推荐值" },
                    change,
                    printer.Name,
                    spec);

            // Catches Frustum and every other type, including Empty, so all of them get the
            // frustum wording.
            default:
                return new AiCadPlan(
                    rev,
                    "中心带孔圆台",
                    "圆台 · 中心贯通孔",
                    new[]
                    {
                        new AiCadKeyValue("下径 / 上径", N(spec.BottomDiameter) + " / " + N(spec.TopDiameter) + " mm", null),
                        new AiCadKeyValue("高", N(spec.Height) + " mm", null),
                        new AiCadKeyValue("中心孔", "Ø" + N(spec.Hole) + " mm 贯通", null),
                    },
                    printable,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    change,
                    printer.Name,
                    spec);
        }
    }

    /// <summary>「候选」画廊上的描述。</summary>
    public static (IReadOnlyList<AiCadKeyValue> KeyValues, string Verdict, IReadOnlyList<string> Checks, IReadOnlyList<string> Confirmation)
        CandidateMeta(AiCadModelSpec spec, AiCadPrinterRule printer)
    {
        // Uses the printer's numeric AI maximum when it has one, otherwise the printer name.
        var range = "外形 " + Size(spec) + "，在 " + (printer.AiMaxMillimeters is double m ? N(m) + " mm" : printer.Name) + " 允许范围内";
        var okChecks = new[]
        {
            range,
            "单件连通，可一体打印",
            "参数程序已随候选保存，可继续修改",
        };

        switch (spec.Type)
        {
            // Stand builds its own check list so it can add the measured slot width, printed with
            // one fixed decimal (13 → "13.0"), unlike N, which trims trailing zeros.
            case AiCadShapeType.Stand:
                return (
                    new[]
                    {
                        new AiCadKeyValue("整体", Size(spec), null),
                        new AiCadKeyValue("手机槽宽", N(spec.Slot) + " mm", null),
                        new AiCadKeyValue("靠背角度", N(spec.Angle) + "°", null),
                        new AiCadKeyValue("走线开口", N(spec.Channel) + " mm", null),
                    },
                    "看过当前候选的 3 张图片：底座、前挡、靠背和走线开口都在，连接正常。",
                    new[]
                    {
                        range,
                        "手机槽宽实测 " + spec.Slot.ToString("0.0", CultureInfo.InvariantCulture) + " mm",
                        "单件连通，可一体打印",
                        "参数程序已随候选保存，可继续修改",
                    },
                    new[] { "手机放进去的松紧", "充电头能否穿过 " + N(spec.Channel) + " mm 开口", "放在桌面上是否稳" });

            case AiCadShapeType.Box:
                return (
                    new[]
                    {
                        new AiCadKeyValue("外形", Size(spec), null),
                        new AiCadKeyValue("分格", spec.Cells + " 格", null),
                        new AiCadKeyValue("壁厚", N(spec.Wall) + " mm", null),
                        new AiCadKeyValue("开口", "顶部敞开", null),
                    },
                    $"看过当前候选的 3 张图片：围壁闭合，{spec.Cells - 1} 块隔板等分且与底板相连。",
                    okChecks,
                    new[] { "放笔和便签的大小是否合适" });

            case AiCadShapeType.Plate:
                return (
                    new[]
                    {
                        new AiCadKeyValue("外形", Size(spec), null),
                        new AiCadKeyValue("孔", "4 × Ø" + N(spec.Hole) + " mm", null),
                        new AiCadKeyValue("孔距", N(spec.Width - 2 * spec.Inset) + " × " + N(spec.Depth - 2 * spec.Inset) + " mm", null),
                        new AiCadKeyValue("板厚", N(spec.Thickness) + " mm", null),
                    },
                    "看过当前候选的 2 张图片：4 个孔均贯通，位置对称。",
                    okChecks,
                    new[] { "和你的螺丝、安装位是否对得上" });

            default:
                return (
                    new[]
                    {
                        new AiCadKeyValue("下径", N(spec.BottomDiameter) + " mm", null),
                        new AiCadKeyValue("上径", N(spec.TopDiameter) + " mm", null),
                        new AiCadKeyValue("高", N(spec.Height) + " mm", null),
                        new AiCadKeyValue("中心孔", "Ø" + N(spec.Hole) + " 贯通", null),
                    },
                    "看过当前候选的 2 张图片：中心孔贯通。",
                    okChecks,
                    new[] { "孔径是否适合你的用途" });
        }
    }

    /// <summary>微调提示解析。</summary>
    public static AiCadFakeChangeResult ParseChange(string text, AiCadModelSpec current, double aiMax)
    {
        // Looks-related tweaks are refused before any number is read, so "猫耳加高 5" is rejected
        // rather than applied as a height change.
        if (IsAppearance(text))
        {
            return new AiCadFakeChangeResult(true, false, null, null, Array.Empty<AiCadChange>());
        }

        // Needs ASCII digits right after the keyword, with optional whitespace between. "加高2.5"
        // reads only 2, and "加高五" does not match and falls through to the later checks.
        var heightMatch = System.Text.RegularExpressions.Regex.Match(text, @"(加高|增高|高度?增加|再高)\s*(\d+)");
        if (heightMatch.Success)
        {
            var inc = double.Parse(heightMatch.Groups[2].Value, CultureInfo.InvariantCulture);
            var next = current.Height + inc;
            // Over the limit, no spec is returned; Overflow carries (next, inc, from) instead.
            // With height 84, "加高 20" and aiMax 100, that is (104, 20, 84).
            if (next > aiMax)
            {
                return new AiCadFakeChangeResult(false, false, (next, inc, current.Height), null, Array.Empty<AiCadChange>());
            }

            return new AiCadFakeChangeResult(
                false,
                false,
                null,
                current with { Height = next },
                new[] { new AiCadChange("整体高度", N(current.Height) + " mm", N(next) + " mm", "按当前值 +" + N(inc)) });
        }

        // Slot changes only apply to Stand. The first run of digits anywhere in the text is the
        // increment, defaulting to 1 mm, and aiMax is not checked.
        if (current.Type == AiCadShapeType.Stand && text.Contains('槽'))
        {
            var slotMatch = System.Text.RegularExpressions.Regex.Match(text, @"(\d+)");
            var inc = slotMatch.Success ? double.Parse(slotMatch.Groups[1].Value, CultureInfo.InvariantCulture) : 1d;
            var next = current.Slot + inc;
            return new AiCadFakeChangeResult(
                false,
                false,
                null,
                current with { Slot = next },
                new[] { new AiCadChange("手机槽宽", N(current.Slot) + " mm", N(next) + " mm", "按当前值 +" + N(inc)) });
        }

        if (text.Contains('宽'))
        {
            // Width always grows by 6 mm but is clamped to aiMax instead of being refused: width
            // 98 with aiMax 100 becomes 100, and the row reads "+2".
            var next = Math.Min(aiMax, current.Width + 6);
            return new AiCadFakeChangeResult(
                false,
                false,
                null,
                current with { Width = next },
                new[] { new AiCadChange(current.Type == AiCadShapeType.Stand ? "底座宽度" : "宽度", N(current.Width) + " mm", N(next) + " mm", "按当前值 +" + N(next - current.Width)) });
        }

        // No rule matched, so NeedsWhich signals that the caller must ask which dimension to
        // change.
        return new AiCadFakeChangeResult(false, true, null, null, Array.Empty<AiCadChange>());
    }

    /// <summary>from→to 的清单行列表。</summary>
    public static IReadOnlyList<AiCadChange> Diff(AiCadModelSpec from, AiCadModelSpec to)
    {
        var changes = new List<AiCadChange>();
        // Only height, width, slot and cell count are compared, and labels follow the source
        // spec's type. Depth, angle and other fields are never listed.
        Add(from.Type == AiCadShapeType.Stand ? "整体高度" : "高度", from.Height, to.Height);
        Add(from.Type == AiCadShapeType.Stand ? "底座宽度" : "宽度", from.Width, to.Width);
        Add("手机槽宽", from.Slot, to.Slot);
        if (from.Cells != to.Cells)
        {
            changes.Add(new AiCadChange("分格数", from.Cells.ToString(CultureInfo.InvariantCulture), to.Cells.ToString(CultureInfo.InvariantCulture)));
        }

        return changes;

        void Add(string key, double a, double b, string unit = " mm")
        {
            // Differences of 0.001 mm or less are treated as equal, so rounding noise does not
            // produce rows.
            if (Math.Abs(a - b) > 0.001) changes.Add(new AiCadChange(key, N(a) + unit, N(b) + unit));
        }
    }

    /// <summary>
    /// Invariant culture with at most two decimals and trailing zeros dropped: 84 → "84", 3.4 →
    /// "3.4", 25.333 → "25.33".
    /// </summary>
    public static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
