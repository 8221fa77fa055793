/*
 * Reads typed template parameter values for a lidded box and turns them into derived facts: grip,
 * knob, notch and partition flags, cell lists, text and pattern slots, outer dimensions, and the
 * set of parameter ids that form the model signature. Every method is static and reads only the
 * dictionary it is given. The E/N/T/B accessors sit under every other method, so a missing id or a
 * value of the wrong kind surfaces as an exception from whichever query asked for it. Heart
 * dimensions chain SolveOuter → HeartOuterFromInner → HeartInnerSpan → HeartBox, and ModelKeys
 * combines most of the other queries to decide which ids count.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

/// <summary>
/// sdd §数据结构.1.3 模型域解析 + 参数/文字工具 —— 纯逻辑/无状态（sdd §数据结构.1.6）。
/// 活参数集按 盒形×尺寸基准×盖型×把手 解析；其余参数保留但不计入模型签名（r1 D6）。
/// </summary>
public static partial class LiddedBoxParameterResolver
{
    /// <summary>
    /// Tolerance used by F to decide whether a value is close enough to its 2-decimal rounding to
    /// be printed in the short form.
    /// </summary>
    private const double Epsilon = 0.000000001;

    private const double Eps = 0.0005;

    public const string ListSeparator = "、";

    public const string ItemSeparator = "；";

    public const string OverhangPhrase = "{0} 约 {1} mm² 落在{2}（代表位置 {3}, {4}）";

    public const string PathLipPhrase = "{0} 伸到 |x| = {1}（进入压边下方 |x| ≥ {2}，凸起 {3} > 上下余量 {4}）";

    public const string PathSafePhrase = "{0} 伸到 |x| = {1}（超出安全区 ±{2}）";

    public const string PathEndsPhrase = "{0}（超出滑片前后端）";

    /// <summary>
    /// An absent id throws KeyNotFoundException, and a value of another kind throws
    /// InvalidCastException from the cast; T and B behave the same way.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Accepts both number and integer values and widens integers to double; any other kind throws
    /// InvalidCastException carrying the id.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        var p = values[id];
        switch (p)
        {
            case TemplateNumberValue n: return n.Value;
            case TemplateIntegerValue i: return i.Value;
            default: throw new InvalidCastException(id);
        }
    }

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateTextValue)values[id]).Value;

    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>
    /// 参数读回/导出的数值表述：与 2 位小数之差不超过 1e-9 时按 2 位小数输出，否则保留至 6 位小数。
    /// </summary>
    public static string F(double value)
    {
        // Example: 12.3400000001 rounds to 12.34 with a gap of 1e-10, so it prints as "12.34";
        // 1.2345 differs from 1.23 by far more than 1e-9, so it prints as "1.2345".
        var r = Math.Round(value, 2);
        var s = Math.Abs(value - r) <= Epsilon
            ? r.ToString("0.##", CultureInfo.InvariantCulture)
            : value.ToString("0.######", CultureInfo.InvariantCulture);
        // A tiny negative such as -1e-10 rounds to negative zero, which formats as "-0"; this maps
        // it to "0".
        return s == "-0" ? "0" : s;
    }

    public static string L3(double value)
    {
        // Rounds to three places with midpoints away from zero, so -0.0004 becomes negative zero;
        // the next line normalises that to "0".
        var s = Math.Round(value, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    /// <summary>
    /// The "R" round-trip format gives text that parses back to the same double, unlike the
    /// shortened forms from F and L3.
    /// </summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// The lid value picks which grip parameter is read, so each lid type keeps its own grip
    /// choice.
    /// </summary>
    public static string Grip(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, LiddedBoxTemplateDefinition.GripKey(E(values, "lid")));

    /// <summary>
    /// Only C01/C02 with a "knob" grip or C04 with "ribsKnob" have a knob; every other lid or grip
    /// gives false.
    /// </summary>
    public static bool HasKnob(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "lid") switch
    {
        "C01" or "C02" => Grip(values) == "knob",
        "C04" => Grip(values) == "ribsKnob",
        _ => false
    };

    public static bool HasNotch(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "lid") is "C01" or "C02" && Grip(values) == "flat";

    /// <summary>
    /// The &amp;&amp; short-circuit means "part.on" is read only for shapes that allow partitions.
    /// </summary>
    public static bool PartitionOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => LiddedBoxTemplateDefinition.ShapePartitions(E(values, "shape")) && B(values, "part.on");

    public static IReadOnlyList<string> CellIds(IReadOnlyDictionary<string, TemplateParameterValue> values) => !PartitionOn(values)
        ? new[] { "A1" }
        : LiddedBoxTemplateDefinition.AllCells.Take(int.Parse(E(values, "part.n"), CultureInfo.InvariantCulture)).ToList();

    public static bool IsLocked(IReadOnlyDictionary<string, TemplateParameterValue> values, string cell) =>
        PartitionOn(values) && CellIds(values).Contains(cell) && B(values, LiddedBoxTemplateDefinition.LockOnId(cell));

    /// <summary>字数（规范 §字数）：去换行后按整数字符计。</summary>
    public static int TextCount(string text) => text.Replace("\r", "").Replace("\n", "").EnumerateRunes().Count();

    /// <summary>段落按换行拆分，去除各段行尾空白。</summary>
    public static IReadOnlyList<string> Paragraphs(string text) => text.Replace("\r", "")
        .Split('\n').Select(s => s.TrimEnd()).ToList();

    /// <summary>
    /// Text counts as active only when its switch is on and the text is non-blank after trimming;
    /// whitespace-only text is treated as off.
    /// </summary>
    public static bool TextActive(IReadOnlyDictionary<string, TemplateParameterValue> values, string target) =>
        B(values, LiddedBoxTemplateDefinition.TextId(target, "on"))
        && TextCount(T(values, LiddedBoxTemplateDefinition.TextId(target, "text")).Trim()) > 0;

    /// <summary>
    /// A target has an active pattern only when its decoration kind is "pattern" and a real pattern
    /// is chosen, not "none".
    /// </summary>
    public static bool PatternActive(IReadOnlyDictionary<string, TemplateParameterValue> values, string target) =>
        E(values, LiddedBoxTemplateDefinition.DecoId(target, "kind")) == "pattern"
        && E(values, LiddedBoxTemplateDefinition.DecoId(target, "pat")) != "none";

    public static string LineSlot(string target, int paragraph) => $"{LiddedBoxTemplateDefinition.TextId(target, "text")}.{paragraph}";

    /// <summary>今值下需补发 font 的文字行（规范 §导出证据结构：仅对要导出的非空行按行补发）。</summary>
    public static IReadOnlyList<(string Slot, string FontId, string Line)> RequiredTextSlots(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var slots = new List<(string Slot, string FontId, string Line)>();
        foreach (var target in LiddedBoxTemplateDefinition.Targets)
        {
            // Inactive targets are skipped without reading their text.
            if (!TextActive(values, target)) continue;
            var lines = Paragraphs(T(values, LiddedBoxTemplateDefinition.TextId(target, "text")));
            for (var i = 0; i < lines.Count; i++)
            {
                // Blank lines are not emitted but still take an index, so "A\n\nB" gives slots
                // ending in .0 and .2; every line of one target shares that target's font id.
                if (lines[i].Trim().Length > 0)
                    slots.Add((LineSlot(target, i), LiddedBoxTemplateDefinition.TextId(target, "font"), lines[i]));
            }
        }
        return slots;
    }

    /// <summary>今值下需补发 pattern 的对象（规范 §条件补发集）。</summary>
    public static IReadOnlyList<(string Slot, string PatternId)> RequiredPatterns(
        IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        LiddedBoxTemplateDefinition.Targets.Where(t => PatternActive(values, t))
            .Select(t => (LiddedBoxTemplateDefinition.DecoId(t, "pat"), E(values, LiddedBoxTemplateDefinition.DecoId(t, "pat"))))
            .ToList();

    /// <summary>
    /// Any shape outside rrect, ellipse, square and circle falls to the heart fields; HK is used
    /// under both bases.
    /// </summary>
    public static IReadOnlyList<string> SizeFields(string shape, string basis) => basis == "inner"
        ? shape switch
        {
            "rrect" or "ellipse" => new[] { "Wn", "Dn" },
            "square" => new[] { "Sn" },
            "circle" => new[] { "Dmn" },
            _ => new[] { "HLn", "HK" }
        }
        : shape switch
        {
            "rrect" or "ellipse" => new[] { "W", "D" },
            "square" => new[] { "S" },
            "circle" => new[] { "Dm" },
            _ => new[] { "HL", "HK" }
        };

    public static string HeightField(string basis) => basis == "inner" ? "Hn" : "H";

    /// <summary>
    /// 求外形尺寸（规范 §求外形尺寸）。返回 (外长径, 外宽径, r, H)。
    /// inner：矩形系 Wn/Dn/(S) + 2tw + tf/Li；圆 Dmn + 2tw；心形由内腔尺寸求外形。
    /// </summary>
    public static (double Length, double Width, double R, double H) SolveOuter(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var shape = E(values, "shape");
        var basis = E(values, "basis");
        // tf is read for every shape and basis, even though only the inner height uses it.
        var tw = N(values, "tw");
        var tf = N(values, "tf");
        // 矩形系（rrect/ellipse）r 为内角半径（规范 §3.2）
        double length, width, r = N(values, "r"), h;
        switch (shape)
        {
            case "rrect" or "ellipse":
                // Under the inner basis one wall thickness is added on each side: Wn=100, Dn=60,
                // tw=2 gives 104 × 64.
                length = basis == "inner" ? N(values, "Wn") + 2 * tw : N(values, "W");
                width = basis == "inner" ? N(values, "Dn") + 2 * tw : N(values, "D");
                if (shape == "ellipse") r = 0; // 椭圆无角半径
                break;
            case "square":
                if (basis == "inner") { length = width = N(values, "Sn") + 2 * tw; }
                else { length = width = N(values, "S"); }
                break;
            case "circle":
                if (basis == "inner") { length = width = N(values, "Dmn") + 2 * tw; }
                else { length = width = N(values, "Dm"); }
                r = 0;
                break;
            default: // heart
                if (basis == "inner")
                {
                    // A failed inner-to-outer solve becomes NaN, which then carries through
                    // HeartBox into both length and width instead of throwing.
                    var length1 = HeartOuterFromInner(N(values, "HLn"), N(values, "HK"), tw) ?? double.NaN;
                    (length, width) = HeartBox(length1, N(values, "HK"));
                }
                else { (length, width) = HeartBox(N(values, "HL"), N(values, "HK")); }
                r = 0;
                break;
        }
        h = basis != "inner" ? N(values, "H")
            : N(values, "Hn") + tf + (E(values, "lid") == "C02" ? N(values, "Li") : 0);
        return (length, width, r, h);
    }

    /// <summary>心形的外盒：k ≤ 1 时为 (长, 长 × k)，否则为 (长 / k, 长)。</summary>
    public static (double Length, double Width) HeartBox(double length, double k) =>
        k <= 1 ? (length, length * k) : (length / k, length);

    /// <summary>
    /// Builds the heart outline for a given outer length and returns null when creation fails or
    /// Validity reports a problem at this wall thickness; otherwise it returns the bounds at tw,
    /// with the longer side as LongInner.
    /// </summary>
    public static (double LongInner, double LongInterval, double ShortInterval)? HeartInnerSpan(double length, double k, double tw)
    {
        var (longAxis, shortAxis) = HeartBox(length, k);
        if (LiddedBoxOutline.Create("heart", longAxis, shortAxis, 0, out _) is not { } outline) return null;
        if (outline.Validity(tw) is not null) return null;
        var bounds = outline.Bounds(tw);
        return (Math.Max(bounds.Width, bounds.Depth), bounds.Width, bounds.Depth);
    }

    /// <summary>
    /// 心形由内腔尺寸求外长：二分查找使内长径达到给定值的最小外长。
    /// </summary>
    public static double? HeartOuterFromInner(double innerLong, double k, double tw)
    {
        // The negated comparisons also reject NaN, which plain <= tests would let through.
        if (!(innerLong > 0) || !(k > 0) || !(tw >= 0)) return null;
        var low = innerLong;
        // The search range starts at the inner length itself and extends by 4tw + 20.
        var high = innerLong + 4 * tw + 20;
        for (int index = 0; index < 80 && high - low > 0.0000000001; index++)
        {
            var middle = (low + high) / 2;
            var span = HeartInnerSpan(middle, k, tw);
            // A middle length whose outline is invalid is treated like one that is too small,
            // pushing the search toward longer lengths; the loop stops after 80 halvings or once
            // the range is narrower than 1e-10.
            if (span is null || span.Value.LongInner < innerLong) low = middle; else high = middle;
        }
        // high is returned only if its outline is valid; otherwise the result is null.
        return HeartInnerSpan(high, k, tw) is not null ? high : null;
    }

    /// <summary>
    /// 模型签名属性集 Θ_model（规范 §data.model.key.spec）：管全生命周期（属性变更须重置/重新确认）的活参数。
    /// </summary>
    public static IReadOnlySet<string> ModelKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var shape = E(values, "shape");
        var basis = E(values, "basis");
        var lid = E(values, "lid");
        var grip = Grip(values);
        // Ordinal comparison keeps ids case-sensitive; the set removes duplicates, such as Li,
        // which is added both here and in the C02 grip list.
        var keys = new HashSet<string>(StringComparer.Ordinal)
        {
            "usage", "shape", "lid", "basis", "tw", "tf", "surf",
            "border.on", "refKind", LiddedBoxTemplateDefinition.GripKey(lid), HeightField(basis)
        };
        foreach (var field in SizeFields(shape, basis)) keys.Add(field);
        // r and part.on count only for shapes that can be partitioned, and only then can partition
        // settings enter the signature.
        if (LiddedBoxTemplateDefinition.ShapePartitions(shape))
        {
            keys.Add("r");
            keys.Add("part.on");
        }
        if (PartitionOn(values))
        {
            keys.Add("td");
            keys.Add("part.n");
            keys.Add("part.ax");
            foreach (var c in CellIds(values))
            {
                keys.Add(LiddedBoxTemplateDefinition.LockOnId(c));
                // A cell's lock value enters the signature only while that cell is locked; its
                // on/off switch is always included.
                if (IsLocked(values, c)) keys.Add(LiddedBoxTemplateDefinition.LockId(c));
            }
        }
        if (lid == "C02" && basis == "inner") keys.Add("Li");
        // C03 takes tab dimensions or slot dimensions depending on its grip; the default branch
        // covers every lid besides C01–C03, including C04.
        string[] gripParameters = lid switch
        {
            "C01" => ["tL", "tT", "c", "Lo"],
            "C02" => ["tT", "c", "Li", "ts2"],
            "C03" => ["ts", "cn", "cl", "ca", "tro", "tp", "tlip", grip == "tab" ? "tabL" : "slotW", grip == "tab" ? "tabW" : "slotD"],
            _ => ["tL", "tT", "P", "Le", "thd", "cr", "cf", "trw", "gRibW", "gRibE", "gRibP"]
        };
        foreach (var id in gripParameters) keys.Add(id);
        if (HasKnob(values)) { keys.Add("kd"); keys.Add("kh"); }
        if (HasNotch(values)) { keys.Add("nW"); keys.Add("nH"); }
        if (E(values, "surf") == "ribs") { keys.Add("ribW"); keys.Add("ribE"); keys.Add("ribP"); }
        foreach (var target in LiddedBoxTemplateDefinition.Targets)
        {
            keys.Add(LiddedBoxTemplateDefinition.TextId(target, "on"));
            keys.Add(LiddedBoxTemplateDefinition.DecoId(target, "kind"));
            var textOn = B(values, LiddedBoxTemplateDefinition.TextId(target, "on"));
            var patternOn = PatternActive(values, target);
            // With top text off but a top pattern on, the pattern's relief picks depth over raise;
            // in every other case only the text's own relief decides.
            var textRelief = target == "top" && patternOn && !textOn
                ? E(values, LiddedBoxTemplateDefinition.DecoId("top", "prelief")) == "engraved"
                : textOn && E(values, LiddedBoxTemplateDefinition.TextId(target, "relief")) == "engraved";
            if (textOn)
            {
                foreach (var suffix in new[] { "text", "wrap", "align", "ls", "lg", "hm", "font", "relief", "dx", "dy" })
                    keys.Add(LiddedBoxTemplateDefinition.TextId(target, suffix));
                // th 仅 hm=custom 入模型（规范 §模型属性变更）
                if (E(values, LiddedBoxTemplateDefinition.TextId(target, "hm")) == "custom")
                    keys.Add(LiddedBoxTemplateDefinition.TextId(target, "th"));
            }
            if (textOn || patternOn)
                keys.Add(LiddedBoxTemplateDefinition.TextId(target, textRelief ? "dep" : "rel"));
            // An engraved top pattern adds the top depth even when text relief chose the raise id,
            // so both ids can enter the signature.
            if (target == "top" && patternOn && E(values, LiddedBoxTemplateDefinition.DecoId("top", "prelief")) == "engraved")
                keys.Add(LiddedBoxTemplateDefinition.TextId("top", "dep"));
            if (patternOn)
            {
                keys.Add(LiddedBoxTemplateDefinition.DecoId(target, "pat"));
                keys.Add(LiddedBoxTemplateDefinition.DecoId(target, "psz"));
                if (E(values, LiddedBoxTemplateDefinition.DecoId(target, "psz")) == "custom")
                    keys.Add(LiddedBoxTemplateDefinition.DecoId(target, "ps"));
            }
        }
        var formKind = E(values, LiddedBoxTemplateDefinition.DecoId("top", "kind"));
        // Top decoration settings depend on the kind, and drel is shared by the ribbon and bow
        // kinds.
        if (formKind != "none") keys.Add(LiddedBoxTemplateDefinition.DecoId("top", "comp"));
        if (formKind == "pattern") keys.Add(LiddedBoxTemplateDefinition.DecoId("top", "prelief"));
        if (formKind == "ribbon")
        {
            keys.Add(LiddedBoxTemplateDefinition.DecoId("top", "ribAx"));
            keys.Add(LiddedBoxTemplateDefinition.DecoId("top", "ribbonW"));
            keys.Add(LiddedBoxTemplateDefinition.DecoId("top", "drel"));
        }
        if (formKind == "bow")
        {
            keys.Add(LiddedBoxTemplateDefinition.DecoId("top", "bowL"));
            keys.Add(LiddedBoxTemplateDefinition.DecoId("top", "drel"));
            keys.Add(LiddedBoxTemplateDefinition.DecoId("top", "bowRib"));
            // 助筋开关计入签名；助筋宽复用 ribbonW
            if (B(values, LiddedBoxTemplateDefinition.DecoId("top", "bowRib"))) keys.Add(LiddedBoxTemplateDefinition.DecoId("top", "ribbonW"));
        }
        // Layout counts only for the front target, and only while its pattern is active.
        if (PatternActive(values, "front")) keys.Add(LiddedBoxTemplateDefinition.DecoId("front", "lay"));
        if (B(values, "border.on"))
        {
            keys.Add("border.w");
            keys.Add("border.inset");
        }
        return keys;
    }
}
