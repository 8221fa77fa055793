/*
 * Turns a planter-and-tray parameter dictionary into derived facts, validation messages, record
 * tokens and display sentences, without changing the dictionary it is given. Typed accessors and
 * style predicates feed ActiveKeys, VisibleKeys and RecordApplies, which decide which field ids
 * currently matter, and FieldErrors checks numbers against PlanterTemplateDefinition ranges.
 * RecordLink and LinkPatch hash and store a condition snapshot, and RecordState later compares
 * that snapshot with freshly built tokens to classify the record. Identity, version, migration-log
 * and style-switch helpers work only on data passed in, and sentences are assembled through Phrase
 * and the Phrases table.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>花盆与底托 v1.3 求值式（右 B SSOT §8.1 / plan §9）。</summary>
/// <remarks>纯 .NET；不返回 UI 控件，不读写交互状态。</remarks>
public static class PlanterParameterResolver
{
    /// <summary>
    /// Tolerance for the integer and range tests in FieldErrors. A value of 3.0000000001 still
    /// counts as an integer, and a range of 0…10 accepts 10.0000000005 before reporting it as out
    /// of range.
    /// </summary>
    private const double Eps = 1e-9;
    // 记录 token 哨兵。
    public const string EvidenceNotApplied = "#na";
    /// <summary>
    /// Marks a condition that applies but has no usable value. Examples are a dormant optional
    /// number, empty text, a non-number value type, or a geometry or fit signature that neither the
    /// official map nor the facts supply.
    /// </summary>
    public const string EvidenceUnknown = "#unk";
    /// <summary>
    /// Prefix put before invalid original text, or before a non-finite number, so that it becomes a
    /// token distinct from EvidenceUnknown. RecordShow strips it again for display.
    /// </summary>
    public const string EvidenceRawPrefix = "#raw:";
    /// <summary>
    /// Joins list items inside one sentence (RecordWhy, SwitchLines, ListFour), while
    /// ClauseSeparator joins whole clauses.
    /// </summary>
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    /// <summary>
    /// Reads an enum value. A missing id throws KeyNotFoundException from the dictionary, and a
    /// value of another type throws InvalidCastException from the cast; E, B and T all follow this
    /// strict contract.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Accepts either a number or an integer value and widens integers to double, so callers can
    /// treat both kinds of numeric field the same. Any other value type throws InvalidCastException
    /// with the id as its message.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => values[id] switch
        {
            TemplateNumberValue n => n.Value,
            TemplateIntegerValue i => i.Value,
            _ => throw new InvalidCastException(id),
        };

    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateBooleanValue)values[id]).Value;

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateTextValue)values[id]).Value;

    /// <summary>休眠字段的译码（R03）：条件未启用时值不参与任何求值、不校验、不出诊断、不清值。</summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => !PlanterTemplateDefinition.IsOptional(key)
           || values.GetValueOrDefault(PlanterTemplateDefinition.SetId(key)) is TemplateBooleanValue sb && sb.Value;

    /// <summary>
    /// Returns the number only when Known says the key is not dormant and the value is finite.
    /// Otherwise it returns null, so an optional key whose switch is off yields null even if it
    /// holds a valid number such as 12.
    /// </summary>
    public static double? Optional(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => Known(values, key) && double.IsFinite(N(values, key)) ? N(values, key) : null;

    /// <summary>
    /// Style codes are compared as fixed strings: S04 selects the standalone tray, S02 the cone,
    /// S03 the square. Roundness is decided by PlanterTemplateDefinition.IsRound, so predicates
    /// built on it follow that definition rather than a literal list.
    /// </summary>
    public static string Style(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "style");
    public static bool IsTray(IReadOnlyDictionary<string, TemplateParameterValue> values) => Style(values) == "S04";
    public static bool IsRound(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => PlanterTemplateDefinition.IsRound(Style(values));
    public static bool IsCone(IReadOnlyDictionary<string, TemplateParameterValue> values) => Style(values) == "S02";
    public static bool IsSquare(IReadOnlyDictionary<string, TemplateParameterValue> values) => Style(values) == "S03";
    /// <summary>
    /// The foot block counts as switched on whenever f.e differs from zero by more than 1e-12, and
    /// also when f.e is NaN or infinite. A non-finite f.e therefore keeps the dependent foot keys
    /// active, and the bad input stays visible to FieldErrors instead of being hidden.
    /// </summary>
    public static bool FootOn(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        double e = N(values, "f.e");
        return !double.IsFinite(e) || Math.Abs(e) > 1e-12;
    }

    public static bool DrainOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => B(values, "d.on");
    /// <summary>
    /// A ring array requires both a round style and d.pr equal to "ring". A grid array requires
    /// style S03 specifically and d.ps equal to "grid", so a stale d.ps value on a round pot never
    /// makes GridArray true.
    /// </summary>
    public static bool RingArray(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => IsRound(values) && E(values, "d.pr") == "ring";
    public static bool GridArray(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => IsSquare(values) && E(values, "d.ps") == "grid";
    /// <summary>独立托盘内轮廓是否为圆角矩形（R04）。</summary>
    public static bool TrayRoundedRect(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => E(values, "t.sh") == "rrect";
    public static bool WaterUsed(IReadOnlyDictionary<string, TemplateParameterValue> values) => B(values, "w.use");
    /// <summary>独立托盘下采用目标花盆参考（W.2/A.1；R06）。</summary>
    public static bool ReferenceUsed(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => IsTray(values) && B(values, "r.use");
    /// <summary>
    /// Unlike ReferenceUsed, this reads r.sh without checking the style or r.use, so callers
    /// combine it with those checks themselves (ActiveKeys and RecordApplies do).
    /// </summary>
    public static bool ReferenceRoundedRect(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => E(values, "r.sh") == "rrect";
    /// <summary>两个装配记录及其评级当且仅当当前组合包含托与目标花盆时适用。</summary>
    public static bool AssemblyRecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => !IsTray(values) || B(values, "r.use");

    /// <summary>
    /// Formats a number for display with away-from-zero rounding and trailing zeros removed by the
    /// '#' pattern. For example R(2.10) is "2.1", R(1.5, 0) is "2", R(-2.5, 0) is "-3", and NaN or
    /// infinity become "—".
    /// </summary>
    public static string R(double value, int digits = 2)
    {
        if (!double.IsFinite(value)) return "—";
        // C digits 统一四舍五入，不因尾数奇偶产生平台差异
        string s = digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero)
                .ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        // Small negatives that round to zero format as "-0" under invariant culture, so R(-0.004)
        // would read "-0" without this replacement and now reads "0".
        return s == "-0" ? "0" : s;
    }

    /// <summary>
    /// Formats each dimension with R at two decimals and joins them with "×", so [120, 80.456, 3]
    /// becomes "120×80.46×3".
    /// </summary>
    public static string Size(IReadOnlyList<double> size) => string.Join("×", size.Select(v => R(v)));
    public static string Label(string id) => PlanterTemplateDefinition.FieldLabel(id);

    /// <summary>当前真实生效的字段清单 ID 顺序集合（底栈 O2/O3）。</summary>
    /// <remarks>固定只读顺序的来源；不回写样本或 Pref；S04 不导出花盆字段。</remarks>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The order of appends here is the order that FieldErrors reports in when no explicit key
        // list is given, so moving a block changes the order of diagnostics.
        var keys = new List<string>();
        string style = Style(values);
        // The standalone tray lists only its own inner-outline keys and, when r.use is on, the
        // reference keys. None of the pot, foot, drain or t.g keys appear for S04.
        if (style == "S04")
        {
            // S04 不继承花盆的条件可见区（R03）
            if (TrayRoundedRect(values)) keys.AddRange(["t.L", "t.W", "t.R"]);
            else keys.Add("t.D");
            // Inside the S04 branch this test is equivalent to ReferenceUsed. The reference shape
            // picks either the diameter or the L/W/R trio, and r.hz joins in both cases.
            if (B(values, "r.use"))
            {
                if (ReferenceRoundedRect(values)) keys.AddRange(["r.L", "r.W", "r.R"]);
                else keys.Add("r.D");
                keys.Add("r.hz");
            }
        }
        else
        {
            // S01 has a single diameter and S02 has the pair p.Dt/p.Db. Every other non-tray style
            // falls through to the L/W/R trio, so a new style code would be treated like S03 here.
            if (style == "S01") keys.Add("p.D");
            else if (style == "S02") keys.AddRange(["p.Dt", "p.Db"]);
            else keys.AddRange(["p.L", "p.W", "p.R"]);
            // f.e is listed unconditionally because its own value decides, through FootOn, whether
            // the remaining foot keys are active.
            keys.AddRange(["p.H", "p.t", "p.tb", "f.e"]);
            if (FootOn(values))
            {
                keys.AddRange(["f.a", "f.b", "f.in", "f.c"]);
                // f.n and f.a0 are added only for round styles and only while the foot block is
                // on. Square pots never activate them.
                if (PlanterTemplateDefinition.IsRound(style)) { keys.AddRange(["f.n", "f.a0"]); }
            }
            // d.dh is active whenever drainage is on, while the ring or grid key sets depend on
            // the array choice. At most one of the two sets is added, because RingArray needs a
            // round style and GridArray needs S03.
            if (DrainOn(values))
            {
                keys.Add("d.dh");
                if (RingArray(values)) keys.AddRange(PlanterTemplateDefinition.RingKeys);
                if (GridArray(values)) keys.AddRange(PlanterTemplateDefinition.GridKeys);
            }
            keys.Add("t.g");
        }
        // These three tray keys are active for every style, including S04. w.h joins them only
        // while the working water level is switched on.
        keys.AddRange(["t.Ht", "t.w", "t.tt"]);
        if (WaterUsed(values)) keys.Add("w.h");
        return keys;
    }

    /// <summary>输入域错误（五件套 Wrong，R07）：输入值与规则来源类型、有限性、支持域区间、整数标记。</summary>
    /// <remarks>只读诊断、不改 TemplateValues.Values；范围与失败格式来自 <see cref="PlanterTemplateDefinition"/>。休眠字段的译码见 <see cref="Known"/>。</remarks>
    /// <returns>(字段 ID, 受影响事实句)；禁用休眠项不出现。</returns>
    public static List<(string id, string fact)> FieldErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string>? keys = null)
    {
        // keys defaults to ActiveKeys, so a normal call reports only live fields. DormantErrors
        // reuses this method by passing the inactive number keys instead.
        ArgumentNullException.ThrowIfNull(values);
        var result = new List<(string, string)>();
        foreach (string key in keys ?? ActiveKeys(values))
        {
            // Non-numeric keys are skipped, and so are optional keys whose enabling switch is off,
            // because Known treats their values as not taking part in any check.
            if (!PlanterTemplateDefinition.NumberKeys.Contains(key) || !Known(values, key))
            {
                continue;
            }
            double v = N(values, key);
            (double lo, double hi) = PlanterTemplateDefinition.FieldRange(key);
            // The checks run in a fixed order and yield at most one fact per key: non-finite
            // first, then the integer test, then the range. An integer key holding 3.5 reports
            // only "field.int" even if 3.5 is also outside the range.
            if (!double.IsFinite(v)) result.Add((key, Phrase("field.nan")));
            else if (PlanterTemplateDefinition.IsInteger(key) && Math.Abs(v - Math.Round(v)) > Eps)
                result.Add((key, Phrase("field.int")));
            else if (v < lo - Eps || v > hi + Eps)
                result.Add((key, Phrase("field.range", R(lo, 3), R(hi, 3), PlanterTemplateDefinition.FieldUnit(key))));
        }
        return result;
    }

    /// <summary>休眠字段中存在错误的字段 ID（N-PLN-DORMANT，O13）。</summary>
    public static IReadOnlyList<string> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A key is dormant when it is a number key missing from the active list. Known still
        // filters inside FieldErrors, so a disabled optional key is not reported even here. After
        // switching S01 to S03, for example, a non-finite p.D shows up in this list.
        HashSet<string> active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
        var result = new List<string>();
        result.AddRange(FieldErrors(
            values, PlanterTemplateDefinition.NumberKeys.Where(k => !active.Contains(k))).Select(e => e.id));
        return result;
    }

    /// <summary>盆壁比较链的唯一生成入口（R02，O4）：只有直筒与锥形圆盆返回 chain；其余为 null。</summary>
    public static PlanterConeChain? ConeChain(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // S01 passes p.D for both diameter slots, so a straight pot is the cone chain with equal
        // diameters. Every style other than S01 and S02 returns null, tray included.
        return Style(values) switch
        {
            "S01" => new PlanterConeChain(N(values, "p.D"), N(values, "p.D"), N(values, "p.H"), N(values, "p.t"), N(values, "p.tb")),
            "S02" => new PlanterConeChain(N(values, "p.Dt"), N(values, "p.Db"), N(values, "p.H"), N(values, "p.t"), N(values, "p.tb")),
            _ => null,
        };
    }

    /// <summary>当前样式可见的字段集合（底栈 O6）。</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        string style = Style(values);
        // Visibility ignores the enabling switches. Foot, drain and array fields stay visible even
        // when FootOn or DrainOn is false, so dormant values can still be seen and edited, whereas
        // ActiveKeys drops them.
        var visible = new HashSet<string>(StringComparer.Ordinal) { "style", "t.Ht", "t.w", "t.tt", "w.use", "w.h", "o.pt" };
        if (style != "S04")
        {
            if (style == "S01") visible.Add("p.D");
            else if (style == "S02") visible.UnionWith(["p.Dt", "p.Db"]);
            else visible.UnionWith(["p.L", "p.W", "p.R"]);
            visible.UnionWith(["p.H", "p.t", "p.tb", "f.e", "f.a", "f.b", "f.in", "f.c"]);
            // The array selector and the array keys follow roundness alone, not the current d.pr
            // or d.ps value. A round pot therefore always shows the ring keys, even when d.pr
            // selects another arrangement.
            if (PlanterTemplateDefinition.IsRound(style)) visible.UnionWith(["f.n", "f.a0", "d.pr"]);
            else visible.Add("d.ps");
            visible.UnionWith(["d.on", "d.dh"]);
            visible.UnionWith(PlanterTemplateDefinition.IsRound(style) ? PlanterTemplateDefinition.RingKeys
                : PlanterTemplateDefinition.GridKeys);
            visible.UnionWith(["t.g", "o.pp"]);
        }
        else
        {
            // The standalone tray shows both inner-outline variants and every reference field at
            // once, regardless of t.sh, r.use or r.sh.
            visible.UnionWith(["t.sh", "t.D", "t.L", "t.W", "t.R",
                "r.use", "r.src", "r.sh", "r.D", "r.L", "r.W", "r.R", "r.hz"]);
        }
        visible.Add("ck.note");
        // W1.3：实施路线字段恒可见
        visible.UnionWith(["pr.mat", "pr.dev", "pr.proc", "pr.obs"]);
        // The assembly record fields are hidden only for a standalone tray without a reference.
        // The other record groups are added for every style.
        if (AssemblyRecordApplies(values)) visible.UnionWith(["as.mat", "as.dev", "as.proc", "as.cnt", "as.obs", "as.lim"]);
        visible.UnionWith(["ev.mat", "ev.dev", "ev.proc", "ev.plant", "ev.place", "ev.test", "ev.when", "ev.drain", "ev.leak", "ev.obs", "ev.lim"]);
        return visible;
    }

    /// <summary>字段在参数组件／材料面板中的分组坐标（W1.4；底栈 O1 态可达矩阵）。</summary>
    public static (string section, string cards) PlaceOf(string key)
    {
        // An explicit placement from the template definition wins. Otherwise the key is passed
        // through BaseOf and matched by prefix first, then by exact id, and anything unmatched
        // falls back to ("shape", "main").
        if (PlanterTemplateDefinition.FieldPlace(key) is { } place) return place;
        key = PlanterTemplateDefinition.BaseOf(key);
        if (key.StartsWith("ck.", StringComparison.Ordinal)) return ("check", "ck");
        if (key.StartsWith("pr.", StringComparison.Ordinal)) return ("check", "pr");
        if (key.StartsWith("as.", StringComparison.Ordinal)) return ("check", "as");
        if (key.StartsWith("ev.", StringComparison.Ordinal)) return ("check", "ev");
        if (key == "d.on" || key == "d.pr" || key == "d.ps") return ("drain", "hole");
        if (key == "t.sh") return ("drain", "tray");
        if (key == "w.use") return ("drain", "water");
        if (key == "r.use" || key == "r.sh" || key == "r.src") return ("drain", "ref");
        if (key == "o.pp" || key == "o.pt") return ("check", "out");
        return ("shape", "main");
    }

    /// <summary>应用一次字段编辑，得到合并后的参数值（底栈 O6）。</summary>
    /// <remarks>返回新 dict，不改输入值。</remarks>
    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // The copy uses ordinal keys, and each change overwrites or adds an entry. Applying
        // {style: S03} to a map with style S01 yields a new map with S03, while the input still
        // holds S01.
        var draft = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach ((string k, TemplateParameterValue v) in changes) draft[k] = v;
        return draft;
    }

    /// <summary>参数值的规格化编码。</summary>
    /// <remarks>日志 id.log 表示“此前记录”，不是几何事实，编码跳过。顺序为 ID 字典序。</remarks>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sb = new StringBuilder();
        // Entries are sorted ordinally so the encoding does not depend on dictionary order, and
        // id.log is left out. No type tag is written, so a number 1.0 and an integer 1 both encode
        // as "1" here, unlike InputKey.
        foreach ((string key, TemplateParameterValue value) in
            values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (key == "id.log") continue;
            sb.Append(key).Append('=');
            sb.Append(value switch
            {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateEnumValue e => e.Value,
                TemplateBooleanValue b => b.Value ? "1" : "0",
                TemplateTextValue t => t.Value,
                _ => "?",
            });
            sb.Append('\u001F');
        }
        return sb.ToString();
    }

    /// <summary>值快照编码（含类型标签 n／i／e／b／t；不跳过 id.log）。编辑改变／切回原值都要看得见。</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Unlike Canonical, each value carries a type tag and id.log is included, so any edit,
        // including changing only the log, gives a different key.
        var sb = new StringBuilder(values.Count * 16);
        foreach ((string key, TemplateParameterValue value) in
            values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            sb.Append(key).Append('=');
            switch (value)
            {
                case TemplateNumberValue n: sb.Append('n').Append(n.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case TemplateIntegerValue i: sb.Append('i').Append(i.Value.ToString(CultureInfo.InvariantCulture)); break;
                case TemplateEnumValue e: sb.Append('e').Append(e.Value); break;
                case TemplateBooleanValue b: sb.Append(b.Value ? "b1" : "b0"); break;
                // Text is length-prefixed, so a text value that itself contains "=" or U+001F
                // cannot be mistaken for the boundary of the next entry. For example "ab" encodes
                // as "t2:ab".
                case TemplateTextValue t: sb.Append('t').Append(t.Value.Length).Append(':').Append(t.Value); break;
                default: sb.Append('?').Append(value?.GetType().Name); break;
            }
            sb.Append('\u001F');
        }
        return sb.ToString();
    }

    /// <summary>状态布尔：记录条件项当前是否适用（R10）。</summary>
    /// <remarks>不属于该记录类型的条件集或不在当前样式可见区 ⇒ 不适用。</remarks>
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An unknown key yields the default tuple, whose Item1 is null, so it is reported as not
        // applicable. A key is also inapplicable when PlanterTemplateDefinition.ConditionIn says
        // it does not belong to this record kind.
        var cond = PlanterTemplateDefinition.RecordConditions
            .FirstOrDefault(c => c.Item1 == key);
        if (cond.Item1 is null || !PlanterTemplateDefinition.ConditionIn(cond, kind)) return false;
        string style = Style(values);
        bool tray = style == "S04", round = PlanterTemplateDefinition.IsRound(style);
        bool square = style == "S03";
        if (kind == "as" && !AssemblyRecordApplies(values)) return false;
        // Pot-related keys (the listed ids and every p., f. and d. prefix) never apply to a
        // standalone tray. Within a pot style, each diameter or size key applies only to the style
        // that uses it.
        if (key is "geo.pot" or "x.fit" or "o.pp" or "t.g" || key.StartsWith("p.", StringComparison.Ordinal) ||
            key.StartsWith("f.", StringComparison.Ordinal) || key.StartsWith("d.", StringComparison.Ordinal))
        {
            if (tray) return false;
            if (key == "p.D") return style == "S01";
            if (key is "p.Dt" or "p.Db") return style == "S02";
            if (key is "p.L" or "p.W" or "p.R") return square;
            // Foot keys other than f.e need FootOn, and f.n and f.a0 additionally need a round
            // style. f.e itself falls through to the final true, because it is what switches the
            // foot block.
            if (key.StartsWith("f.", StringComparison.Ordinal) && key != "f.e")
            {
                if (!FootOn(values)) return false;
                if (key is "f.n" or "f.a0") return round;
                return true;
            }
            // Drain keys other than d.on need DrainOn. The array selector must match the style's
            // roundness, ring and grid keys follow RingArray or GridArray, and d.dh falls through
            // to true.
            if (key.StartsWith("d.", StringComparison.Ordinal) && key != "d.on")
            {
                if (!DrainOn(values)) return false;
                if (key == "d.pr") return round;
                if (key == "d.ps") return square;
                if (PlanterTemplateDefinition.RingKeys.Contains(key)) return RingArray(values);
                if (PlanterTemplateDefinition.GridKeys.Contains(key)) return GridArray(values);
                return true;
            }
            return true;
        }
        // Tray inner-outline keys apply only to S04. t.D applies to the round outline, and L/W/R
        // to the rounded rectangle.
        if (key is "t.sh" or "t.D" or "t.L" or "t.W" or "t.R")
        {
            if (!tray) return false;
            if (key == "t.sh") return true;
            return key == "t.D" ? !TrayRoundedRect(values) : TrayRoundedRect(values);
        }
        // Reference keys apply only to S04. r.use always applies there, while every other r. key
        // needs r.use on, with r.D or L/W/R chosen by r.sh. r.hz, r.sh and r.src apply whenever
        // the reference is used.
        if (key.StartsWith("r.", StringComparison.Ordinal))
        {
            if (!tray) return false;
            if (key == "r.use") return true;
            if (!B(values, "r.use")) return false;
            if (key == "r.D") return !ReferenceRoundedRect(values);
            return key is "r.L" or "r.W" or "r.R" ? ReferenceRoundedRect(values) : true;
        }
        // Among the keys reaching this line, only w.h has a further condition (WaterUsed). All
        // remaining conditions apply.
        return key == "w.h" ? WaterUsed(values) : true;
    }

    public static string Q4(double v) => R(v, 4);

    /// <summary>RecordCurrent 的核心：记录 token 化当前状态。§9.6.</summary>
    public static string RecordToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        PlanterRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The order of checks sets precedence. Inapplicable beats everything, raw text beats
        // stored values, and only then are the value kinds distinguished. A raw entry for an
        // inapplicable key still yields "#na".
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
        // R09：无效原文必须成为记录 token——否则 raw 输入会与 unknown 恒等；raw 不进唯一合法签名集
        if (raw is not null && raw.TryGetValue(key, out string? rawText))
            return EvidenceRawPrefix + rawText;
        if (key is "geo.pot" or "geo.tray")
        {
            // For geometry keys a non-empty official signature ("pot" or "tray" entry) is
            // preferred over the cached one in facts. When both are empty or missing the token is
            // EvidenceUnknown.
            string? fromOfficial = official?.GetValueOrDefault(key == "geo.pot" ? "pot" : "tray");
            string? cached = key == "geo.pot" ? facts.PotSignature : facts.TraySignature;
            return string.IsNullOrEmpty(fromOfficial)
                ? (string.IsNullOrEmpty(cached) ? EvidenceUnknown : cached!)
                : fromOfficial!;
        }
        if (key == "x.fit")
        {
            return string.IsNullOrEmpty(facts.Fit) ? EvidenceUnknown : facts.Fit!;
        }
        if (PlanterTemplateDefinition.NumberKeys.Contains(key))
        {
            if (!Known(values, key)) return EvidenceUnknown;
            double v = N(values, key);
            // Finite numbers use the round-trip format, e.g. 12.5 gives "12.5". NaN becomes
            // "#raw:NaN", so an invalid number never equals EvidenceUnknown or a valid value.
            return double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : EvidenceRawPrefix + v.ToString("R", CultureInfo.InvariantCulture);
        }
        // Non-number keys are read directly, so a missing key throws. Booleans become
        // "true"/"false" and empty text becomes EvidenceUnknown. Integer values that are not in
        // NumberKeys fall to EvidenceUnknown as well.
        TemplateParameterValue p = values[key];
        return p switch
        {
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateEnumValue e => e.Value,
            TemplateTextValue t => t.Value.Length == 0 ? EvidenceUnknown : t.Value,
            _ => EvidenceUnknown,
        };
    }

    public static IReadOnlyList<(string key, string token)> RecordCurrent(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Produces one (key, token) pair per key from RecordKeys(kind), in that order. The same
        // list feeds RecordHash and SnapshotJson when linking, and the comparison in RecordState.
        return PlanterTemplateDefinition.RecordKeys(kind)
            .Select(k => (k, RecordToken(values, k, facts, kind, raw, official)))
            .ToList();
    }

    /// <summary>记录校验码（id.log）。</summary>
    public static string RecordHash(IReadOnlyList<(string key, string token)> cond, string kind)
    {
        // The hashed text is a fixed prefix, the kind and two fixed "1" fields, followed by the
        // key=token pairs joined with U+001F in list order. Reordering the pairs therefore changes
        // the hash even when the content is the same.
        string core = "F22" + kind + 1.ToString(CultureInfo.InvariantCulture) + "|"
            + 1.ToString(CultureInfo.InvariantCulture) + "|"
            + string.Join("\u001F", cond.Select(c => c.key + "=" + c.token));
        // Lower-case SHA-256 hex gives 64 characters, the same shape that IsFingerprint accepts.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(core)));
    }

    /// <summary>记录快照的紧凑 JSON：条件数组（对 id.log．{kind}．cond）。</summary>
    public static string SnapshotJson(IReadOnlyList<(string key, string token)> cond)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before the stream is read, which flushes its buffered output.
        // Reading inside the using block could return incomplete JSON.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartArray();
            foreach ((string key, string token) in cond)
            {
                // Each pair is written as a two-string array, so the whole snapshot looks like
                // [["p.H","80"],["w.h","#na"]].
                w.WriteStartArray(); w.WriteStringValue(key); w.WriteStringValue(token); w.WriteEndArray();
            }
            w.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>记录的历史条件快照（无快照／JSON 非数组／形状不符 ⇒ null→评未知，不当缺组件；R10）。</summary>
    public static IReadOnlyList<(string key, string token)>? RecordSnapshot(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing kind.cond entry, or one that is not text, is treated like an empty string and
        // yields null.
        string stored = values.TryGetValue(kind + ".cond", out TemplateParameterValue? runtime) && runtime is TemplateTextValue snapshot ? snapshot.Value : "";
        if (stored.Length == 0) return null;
        try
        {
            using var document = JsonDocument.Parse(stored);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return null;
            var result = new List<(string, string)>();
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                // Validation is all-or-nothing: one item that is not exactly two strings makes the
                // whole snapshot null. RecordState then reports it as unreadable rather than using
                // part of it.
                if (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() != 2
                    || item[0].ValueKind != JsonValueKind.String || item[1].ValueKind != JsonValueKind.String)
                {
                    return null;
                }
                result.Add((item[0].GetString()!, item[1].GetString()!));
            }
            return result;
        }
        catch (JsonException)
        {
            // Text that is not valid JSON also yields null instead of throwing, so a corrupted
            // stored snapshot shows up as incomplete in RecordState.
            return null;
        }
    }

    /// <summary>ck 的检查口径版本（ck.lk；格式 fmt=…;n=…;ckRule=ver;…）（R19）：缺／非整数⇒null。</summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        string lk = values.TryGetValue("ck.lk", out TemplateParameterValue? lkv) && lkv is TemplateTextValue t ? t.Value : "";
        // Scans the semicolon-separated parts in order and returns the first "ckRule=" part that
        // parses as an invariant integer. In "fmt=1;geo=…;n=12;ckRule=1" it returns 1, while
        // "ckRule=x" is skipped and the scan goes on; no match gives null.
        foreach (string part in lk.Split(';'))
        {
            if (part.StartsWith("ckRule=", StringComparison.Ordinal)
                && int.TryParse(part["ckRule=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rule))
            {
                return rule;
            }
        }
        return null;
    }

    /// <summary>记录状态（R08/R09）。</summary>
    public static PlanterEvidence RecordState(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        string lk = values.TryGetValue(kind + ".lk", out TemplateParameterValue? lkv) && lkv is TemplateTextValue t ? t.Value : "";
        // The check-rule version is read only for a ck record whose state is "rec". For other
        // kinds it stays null, which keeps RecordLabel from appending a rule note.
        int? ckRule = kind == "ck" && E(values, "ck.st") == "rec" ? CheckRuleOf(values) : null;
        // Assembly records are ruled out before the state is read, so a standalone tray without a
        // reference reports "na" even if as.st says "rec".
        if (kind == "as" && !AssemblyRecordApplies(values))
            return new PlanterEvidence(kind, "na", [], [], "", lk, null);
        // Anything other than "rec" (for example "none" after RecordUnlink or RecordsForCopy)
        // reports "unverified" with no comparison.
        if (E(values, kind + ".st") != "rec")
            return new PlanterEvidence(kind, "unverified", [], [], "", lk, null);
        IReadOnlyList<(string key, string token)> current = RecordCurrent(values, facts, kind, raw, official);
        IReadOnlyList<(string key, string token)>? snapshot = RecordSnapshot(values, kind);
        string fmt = T(values, kind + ".fmt");
        // Only format "1", the value LinkPatch writes, counts as readable. LegacyRecordFixture
        // writes "0", so its records always carry a format complaint.
        bool formatOk = fmt == 1.ToString(CultureInfo.InvariantCulture);
        string broken = "";
        var changes = new List<PlanterEvidenceChange>();
        var missing = new List<(string, string, string)>();
        ValueTuple<string, string, string, bool, bool, bool, bool>[] conditionals = PlanterTemplateDefinition.RecordConditions
            .Where(c => PlanterTemplateDefinition.ConditionIn(c, kind)).ToArray();
        // Without a readable snapshot, every condition whose current token is not "#na" is listed
        // as missing. No changes can be found, so the state ends as "incomplete" at best.
        if (snapshot is null)
        {
            broken = Phrase("ev.unreadable");
            foreach (ValueTuple<string, string, string, bool, bool, bool, bool> c in conditionals)
            {
                string token = current.First(x => x.key == c.Item1).token;
                if (token != EvidenceNotApplied) missing.Add((c.Item1, c.Item2, c.Item3));
            }
        }
        else
        {
            // At most one broken reason is kept. A bad format suppresses the hash check, and the
            // hash is compared only for a recognised format.
            if (!formatOk)
            {
                broken = Phrase("ev.format", fmt.Length == 0 ? "—" : fmt);
            }
            else if (RecordHash(snapshot, kind) != T(values, kind + ".sig"))
            {
                broken = Phrase("ev.hashMismatch");
            }
            // If the snapshot repeats a key, the first occurrence wins. This mirrors
            // RecordConditionText, so display and state agree.
            Dictionary<string, string> saved = snapshot.GroupBy(p => p.Item1, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);
            foreach (ValueTuple<string, string, string, bool, bool, bool, bool> c in conditionals)
            {
                string now = current.First(x => x.key == c.Item1).token;
                // A condition absent from the snapshot is missing unless it is currently
                // inapplicable. Present ones are compared by exact token text, so 80 against 80.0
                // never differ, because both format as "80".
                if (!saved.TryGetValue(c.Item1, out string? was))
                {
                    if (now != EvidenceNotApplied) missing.Add((c.Item1, c.Item2, c.Item3));
                    continue;
                }
                if (was != now) changes.Add(new PlanterEvidenceChange(c.Item1, c.Item2, c.Item3, was, now));
            }
        }

        // Changes outrank everything else. A record with one changed token, say p.H "80" becoming
        // "90", is "stale" even when the hash also mismatched, and the broken reason and missing
        // list travel along with it.
        if (changes.Count > 0)
        {
            return new PlanterEvidence(kind, "stale", changes, missing, broken, lk, ckRule);
        }
        if (broken.Length > 0 || missing.Count > 0)
        {
            return new PlanterEvidence(kind, "incomplete", changes, missing, broken, lk, ckRule);
        }
        return new PlanterEvidence(kind, "record", [], [], "", lk, ckRule);
    }

    /// <summary>token 的只读展示（底栈 O14）：几何字段短签、记录字段可读值、有效值与无效原文分开。</summary>
    public static string RecordShow(string key, string? token)
    {
        // A null token means the historical snapshot had no entry for the key, which is different
        // from a saved "#unk".
        if (token is null) return Phrase("ev.notSaved");
        if (token == EvidenceNotApplied) return Phrase("ev.na");
        if (token == EvidenceUnknown)
        {
            return key.StartsWith("geo.", StringComparison.Ordinal) || key == "x.fit" ? Phrase("ev.noGeo")
                : key == "r.hz" ? Phrase("ev.unspecified") : Phrase("ev.unk");
        }
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
        {
            return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        }
        // Geometry and fit tokens are shown as their first eight characters, so a 64-character
        // signature displays as a short prefix.
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key == "x.fit")
            return token.Length <= 8 ? token : token[..8]; // 只读短签（旧「指纹 xxxxxxxx」）
        if (token == "true") return Phrase("ev.yes");
        if (token == "false") return Phrase("ev.no");
        // Numeric tokens are reparsed and shown at four decimals, so "12.34567" displays as
        // "12.3457". Tokens that fail to parse fall through to the key-specific mapping.
        if (PlanterTemplateDefinition.NumberKeys.Contains(key) && double.TryParse(token,
            NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
            return R(n, 4);
        // For the listed enum-like keys the token is looked up in Phrases by building a key such
        // as "arr."+token. All other tokens are shown as stored.
        return key switch
        {
            "style" => $"{token} {PlanterTemplateDefinition.StyleName(token)}",
            "d.pr" or "d.ps" => Phrase("arr." + token),
            "t.sh" or "r.sh" => Phrase("shape." + token),
            "r.src" => Phrase("src." + token),
            "o.pp" or "o.pt" => Phrase("pose." + token),
            "pr.mat" or "as.mat" or "ev.mat" => token == "other" ? Phrase("evmat.other") : token,
            _ => token,
        };
    }

    /// <summary>记录状态的原因句（底栈 O15）。</summary>
    /// <remarks>变更按分组排（同组多项编成一句）；有变更时缺失项附在其后，否则软坏与缺失项各成一句。</remarks>
    public static string RecordWhy(PlanterEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var parts = new List<string>();
        // GroupBy keeps the order in which groups first appear, so the sentence lists groups in
        // condition order. Several changes within one group are joined into a single clause.
        foreach (IGrouping<string, PlanterEvidenceChange> g in evidence.Changes.GroupBy(c => c.Group))
            parts.Add(Phrase("ev.group", g.Key, string.Join(ListSeparator, g.Select(
                c => Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To))))));
        var why = new List<string>();
        if (parts.Count > 0)
        {
            // When there are changes, the broken reason is left out of the text and missing items
            // are appended as an "also" clause.
            string s = Phrase("ev.changes", string.Join(ClauseSeparator, parts));
            if (evidence.Missing.Count > 0)
                s += ClauseSeparator + Phrase("ev.missingAlso", string.Join(ListSeparator, evidence.Missing.Select(x => x.Item2)));
            why.Add(s);
        }
        else
        {
            // Without changes, the broken reason and the missing list each become separate
            // clauses. A record in state "record" has neither, so an empty string results.
            if (evidence.Broken.Length > 0) why.Add(evidence.Broken);
            if (evidence.Missing.Count > 0)
                why.Add(Phrase("ev.missing", string.Join(ListSeparator, evidence.Missing.Select(x => x.Item2))));
        }
        return string.Join(ClauseSeparator, why);
    }

    /// <summary>链接的说明句（底栈 O15）：kind 化；ck 多携检查口径版本。</summary>
    public static string RecordLabel(PlanterEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The label key is composed as "rec.{kind}.{state}", so every kind/state pair produced by
        // RecordState needs an entry in Phrases.
        string l = Phrase("rec." + evidence.Kind + "." + evidence.State);
        string why = RecordWhy(evidence);
        if (full && why.Length > 0) l = Phrase("ev.labelWhy", l, why);
        // The check-rule note is added for ck records in a compared state whenever the rule is not
        // 1, including when it is null. A legacy fixture with ckRule=0 therefore shows version 0.
        if (evidence.Kind == "ck" && evidence.State is not ("unverified" or "na") && evidence.CheckRule != 1)
            l += Phrase("ev.ckRule", evidence.CheckRule is int r ? r.ToString(CultureInfo.InvariantCulture) : Phrase("ev.ckRuleMissing"));
        return l;
    }

    private static Dictionary<string, TemplateParameterValue> LinkPatch(
        string kind, IReadOnlyList<(string key, string token)> cond, string lk)
    {
        // Signature and snapshot are built from the same list, so RecordState sees a matching hash
        // and equal tokens immediately after the patch is applied, unless the values change
        // afterwards.
        string sig = RecordHash(cond, kind);
        string snap = SnapshotJson(cond);
        return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(1.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(snap),
            [kind + ".sig"] = new TemplateTextValue(sig),
            [kind + ".lk"] = new TemplateTextValue(lk.Length > 1200 ? lk[..1200] : lk),
        };
    }

    /// <summary>链接到当前条件：落当前全量条件快照与校验码（R10）。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values, PlanterRecordFacts facts,
        string kind, string info = "",
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Linking is refused (null) when the facts are not valid, when any raw text is pending, or
        // when an assembly record does not apply. Because of that check, raw is passed as null
        // below without changing the result.
        if (!facts.Valid || (raw is not null && raw.Count > 0) || (kind == "as" && !AssemblyRecordApplies(values)))
            return null;
        IReadOnlyList<(string key, string token)> cond = RecordCurrent(values, facts, kind, null, official);
        string Short(string key)
        {
            string t = cond.FirstOrDefault(h => h.key == key).token ?? "";
            // Tokens longer than 16 characters are cut to 16 unless they are sentinels starting
            // with '#', which are kept whole. A missing key gives an empty string.
            return t.Length > 16 && !t.StartsWith('#') ? t[..16] : (cond.FirstOrDefault(i => i.key == key).token ?? "");
        }
        string geo = Short("geo.pot");
        // The pot geometry token is preferred. The tray's is used when the pot token is empty or
        // not applicable, which is the case for the standalone tray style.
        if (geo.Length == 0 || geo == EvidenceNotApplied) geo = Short("geo.tray");
        // Builds text such as "fmt=1;geo=<16 chars>;n=14;ckRule=1;sum=…". Semicolons in the
        // summary are replaced with a full-width comma, so splitting on ';' in CheckRuleOf is not
        // disturbed; info is appended as given.
        string lk = "fmt=" + 1.ToString(CultureInfo.InvariantCulture)
            + ";geo=" + geo + ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture)
            + (kind == "ck" ? ";ckRule=" + 1.ToString(CultureInfo.InvariantCulture) + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") : "")
            + (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, cond, lk);
    }

    /// <summary>未知历史夹附：缺失类项记为未知，旧记录升级为软性过期。</summary>
    public static Dictionary<string, TemplateParameterValue>? LegacyRecordFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values, PlanterRecordFacts facts, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The fixture snapshot drops the LegacyMissingKeys entries. RecordState later finds those
        // keys missing and, because of format "0", also reports a format problem, so the record
        // reads "incomplete" rather than "stale" unless values change.
        var snapshot = RecordCurrent(values, facts, kind)
            .Where(c => !PlanterTemplateDefinition.LegacyMissingKeys.Contains(c.key))
            .ToList();
        Dictionary<string, TemplateParameterValue> patch = LinkPatch(kind, snapshot,
            "fmt=0;n=" + snapshot.Count.ToString(CultureInfo.InvariantCulture) + (kind == "ck" ? ";ckRule=0" : "") + ";fixture=legacy");
        // 历史夹附用格式 0；现行写入仍用格式 1
        patch[kind + ".fmt"] = new TemplateTextValue("0");
        return patch;
    }

    /// <summary>重新链接：仅对失效或不完整的记录落新快照，并保存此前状态与原因。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(
        IReadOnlyDictionary<string, TemplateParameterValue> values, PlanterRecordFacts facts,
        string kind, string info = "",
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Only records currently "stale" or "incomplete" are relinked. A record that is valid,
        // absent or not applicable returns null, and so does a refused link.
        PlanterEvidence prev = RecordState(values, facts, kind, raw, official);
        if (prev.State is "record" or "unverified" or "na") return null;
        Dictionary<string, TemplateParameterValue>? patch = RecordLink(values, facts, kind, info, raw, official, summary);
        if (patch is null) return null;
        // 此前状态、链接说明与原因句一并保留
        string prevText = prev.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(prev);
        patch[kind + ".prev"] = new TemplateTextValue(prevText.Length > 8000 ? prevText[..8000] : prevText);
        return patch;
    }

    /// <summary>解除只动状态。</summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind)
        => new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    /// <summary>“复制样式”的记录清空补丁（F.2）：各记录状态归为无记录、隐藏字段清空，日志清空。</summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        // Emptying id.log and setting every evidence kind to "none" makes RecordState report
        // "unverified" for the copy. The hidden suffix fields are blanked so no old snapshot or
        // signature remains.
        var p = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["id.log"] = new TemplateTextValue("") };
        foreach (string k in PlanterTemplateDefinition.EvidenceKinds)
        {
            p[k + ".st"] = new TemplateEnumValue("none");
            foreach (string suffix in PlanterTemplateDefinition.RecordHiddenSuffixes)
                p[k + "." + suffix] = new TemplateTextValue("");
        }
        return p;
    }

    /// <summary>历史记录快照（某类型当时的条件集）的人读表示，只读（旧「当时条件」列＝历史条件事实，族二 3.1）。</summary>
    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        IReadOnlyList<(string key, string token)>? snapshot = RecordSnapshot(values, kind);
        if (snapshot is null) return Phrase("ev.noSnapshot");
        // Duplicate snapshot keys keep their first token, matching the comparison in RecordState.
        Dictionary<string, string> byKey = snapshot.GroupBy(p => p.key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().token, StringComparer.Ordinal);
        int n = 0;
        var groups = new List<(string group, List<string> items)>();
        foreach (ValueTuple<string, string, string, bool, bool, bool, bool> c in PlanterTemplateDefinition.RecordConditions
            .Where(c => PlanterTemplateDefinition.ConditionIn(c, kind)))
        {
            // n counts every condition present in the snapshot, even those skipped from the
            // display below. The shown count can therefore exceed the number of listed items.
            if (!byKey.TryGetValue(c.Item1, out string? token)) continue;
            n++;
            // Inapplicable tokens, the record kind's own fields and the two enabling switches are
            // counted but not listed.
            bool skip = token == EvidenceNotApplied || c.Item1.StartsWith(kind + ".", StringComparison.Ordinal)
                || c.Item1 is "w.use" or "r.use"; // R3-A2 W2.3：启用项与 .lk 独评已在标签行可见
            if (skip) continue;
            (string group, List<string> items) g = groups.FirstOrDefault(x => x.group == c.Item3);
            if (g.items is null) { g = (c.Item3, new List<string>()); groups.Add(g); }
            g.items.Add(c.Item2 + " " + RecordShow(c.Item1, token));
        }
        return Phrase("ev.condText", n, string.Join("；", groups.Select(
            g => g.group + " " + string.Join(" / ", g.items))));
    }

    /// <summary>几何身份判定：按记录的生成规则重建并与保存的签名核对。</summary>
    public static PlanterIdentityState IdentityDecide(
        int rule, bool structureValid,
        IReadOnlyDictionary<string, string> saved,
        Func<int, IReadOnlyDictionary<string, string>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // An unknown rule is reported first. The reason text depends on whether the rule is not
        // positive (missing) or simply unrecognised, and a current-rule rebuild is requested only
        // when the structure is valid.
        if (!PlanterGeometryRules.IsKnown(rule))
        {
            return new PlanterIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule",
                !structureValid, saved, null, structureValid ? rebuild(PlanterGeometryRules.Current) : null);
        }
        if (!structureValid)
            return new PlanterIdentityState("invalid", rule, "id.why.invalid", true, saved, null, null);
        // Saved identities must be present and all be 64-hex fingerprints. Otherwise the result is
        // unknown, and the current-rule rebuild is attached for preview only.
        if (saved.Count == 0 || saved.Values.Any(s => !IsFingerprint(s)))
        {
            return new PlanterIdentityState("unknown", rule, "id.why.savedMissing", false, saved, null,
                rebuild(PlanterGeometryRules.Current));
        }
        // The rebuild for the recorded rule is reused when that rule is already current, which
        // avoids a second call to rebuild.
        IReadOnlyDictionary<string, string>? rebuilt = rebuild(rule);
        IReadOnlyDictionary<string, string>? current = rule == PlanterGeometryRules.Current ? rebuilt : rebuild(PlanterGeometryRules.Current);
        // Identity requires exact equality in both directions: every saved key must be rebuilt
        // with the same value, and the rebuild must not add keys. A rebuild of null also counts as
        // a mismatch.
        if (rebuilt is null
            || saved.Any(p => rebuilt.GetValueOrDefault(p.Key) is not { } r || r != p.Value)
            || rebuilt.Keys.Any(k => !saved.ContainsKey(k)))
        {
            return new PlanterIdentityState("unknown", rule, "id.why.mismatch", false, saved, rebuilt, current);
        }
        // A verified identity under an older rule is "pending" until migration is confirmed. Only
        // the current rule with matching signatures gives "normal".
        if (rule != PlanterGeometryRules.Current)
            return new PlanterIdentityState("pending", rule, "id.why.pending", false, saved, rebuilt, current);
        return new PlanterIdentityState("normal", rule, "", false, saved, rebuilt, current);
    }

    /// <summary>64 位十六进制签名。</summary>
    public static bool IsFingerprint(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>实例与各成员的版本计划：参数改变或确认迁移时实例版本加一。</summary>
    public static PlanterVersionPlan VersionPlan(
        int instance, bool parametersChanged, bool migrationConfirmed,
        IReadOnlyDictionary<string, (int?, bool)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        var plan = new Dictionary<string, (int, int, bool)>(StringComparer.Ordinal);
        foreach ((string id, (int? version, bool changed)) in members)
        {
            // A member with a known version v moves to v+1 when it changed or when migration is
            // confirmed. The third flag is true only for unchanged members carried along by the
            // migration. Members without a version start at (1, 1, false).
            plan[id] = version is int v
                ? (v, changed | migrationConfirmed ? v + 1 : v, migrationConfirmed && !changed)
                : (1, 1, false);
        }
        // Example: instance 3, no parameter change, migration confirmed, member a at version 2
        // unchanged gives a (2, 3, true) and instance 4.
        return new PlanterVersionPlan(instance, parametersChanged | migrationConfirmed ? instance + 1 : instance, plan);
    }

    /// <summary>迁移确认令牌：编辑草稿（或仅确认）、保存签名、规则与实例版本的短哈希。</summary>
    public static string MigrationToken(
        IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        IReadOnlyDictionary<string, string> saved, int rule, int instance)
    {
        // The token binds the draft (or "confirm" when there is none), the saved signatures in
        // ordinal key order, the rule and the instance. Canonical leaves out id.log, so appending
        // a log entry does not change the token.
        string core = (draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|"
            + string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value))
            + "|" + rule.ToString(CultureInfo.InvariantCulture)
            + "|" + instance.ToString(CultureInfo.InvariantCulture);
        // Only the first 32 hex characters of the SHA-256 are kept.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(core)))[..32];
    }

    /// <summary>读取迁移日志（id.log）；形状不符时返回空列表与 false。</summary>
    public static (IReadOnlyList<PlanterMigration> log, bool ok) MigrationLog(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        static int? I(JsonElement element, string name)
            => element.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int v)
                ? v : null;

        static bool? Bo(JsonElement element, string name)
            => element.TryGetProperty(name, out JsonElement p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? p.GetBoolean() : null;

        ArgumentNullException.ThrowIfNull(values);
        string log = values.TryGetValue("id.log", out TemplateParameterValue? stored) && stored is TemplateTextValue text ? text.Value : "";
        // An absent or empty log counts as a valid empty history, which is different from a
        // malformed one.
        if (log.Length == 0) return ([], true);
        try
        {
            using var document = JsonDocument.Parse(log);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return ([], false);
            var result = new List<PlanterMigration>();
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) return ([], false);
                // Each entry needs at, how, r1, v0, v1 and an object m. r0 is optional and stays
                // null when absent. Any invalid entry or member discards the whole log with ok
                // false.
                if (StringOf(item, "at") is not { } at || StringOf(item, "how") is not { } how
                    || I(item, "r1") is not int ruleTo || I(item, "v0") is not int instanceFrom || I(item, "v1") is not int instanceTo
                    || !item.TryGetProperty("m", out JsonElement m) || m.ValueKind != JsonValueKind.Object)
                {
                    return ([], false);
                }
                var members = new Dictionary<string, (string, string, bool, int, int)>(StringComparer.Ordinal);
                foreach (JsonProperty member in m.EnumerateObject())
                {
                    JsonElement v = member.Value;
                    if (v.ValueKind != JsonValueKind.Object
                        || StringOf(v, "g0") is not { } g0 || StringOf(v, "g1") is not { } g1
                        || Bo(v, "same") is not bool same || I(v, "b0") is not int b0 || I(v, "b1") is not int b1)
                    {
                        return ([], false);
                    }
                    members[member.Name] = (g0, g1, same, b0, b1);
                }
                result.Add(new PlanterMigration(at, how, I(item, "r0"), ruleTo, instanceFrom, instanceTo, members));
            }
            return (result, true);
        }
        catch (JsonException)
        {
            return ([], false);
        }
    }

    /// <summary>追加一条迁移记录：最多保留 8 条，超过 8000 字符时丢弃最旧的。</summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, PlanterMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // A malformed stored log reads as empty, so appending to it starts a fresh history. Only
        // the last eight entries, the new one included, are kept.
        List<PlanterMigration> log = MigrationLog(values).log.Append(record).TakeLast(8).ToList();
        while (true)
        {
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartArray();
                foreach (PlanterMigration m in log)
                {
                    w.WriteStartObject();
                    w.WriteString("at", m.At);
                    w.WriteString("how", m.How);
                    // A missing r0 is written as JSON null, which MigrationLog reads back as null.
                    if (m.RuleFrom is int from) w.WriteNumber("r0", from);
                    else w.WriteNull("r0");
                    w.WriteNumber("r1", m.RuleTo);
                    w.WriteNumber("v0", m.InstanceFrom);
                    w.WriteNumber("v1", m.InstanceTo);
                    w.WriteStartObject("m");
                    // Members are written in ordinal key order, so the same log always serialises
                    // to the same text.
                    foreach ((string id, (string g0, string g1, bool same, int b0, int b1)) in
                        m.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        w.WriteStartObject(id);
                        w.WriteString("g0", g0);
                        w.WriteString("g1", g1);
                        w.WriteBoolean("same", same);
                        w.WriteNumber("b0", b0);
                        w.WriteNumber("b1", b1);
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            string json = Encoding.UTF8.GetString(stream.ToArray());
            // When the JSON exceeds 8000 characters, the oldest entry is dropped and the array is
            // rewritten. A single remaining entry is returned even if it is still longer.
            if (json.Length <= 8000 || log.Count <= 1) return json;
            log.RemoveAt(0);
        }
    }

    /// <summary>样式切换时新增与移除的成员。</summary>
    public static PlanterMemberPlan MemberPlan(string from, string to)
    {
        // Added holds members of the target style that the source lacks, and Removed the reverse,
        // each in the order of its own style's list.
        IReadOnlyList<string> m0 = PlanterTemplateDefinition.Members(from);
        IReadOnlyList<string> m1 = PlanterTemplateDefinition.Members(to);
        return new PlanterMemberPlan(from, to,
            [.. m1.Where(r => !m0.Contains(r))],
            [.. m0.Where(r => !m1.Contains(r))]);
    }

    /// <summary>切换样式的说明行。</summary>
    public static List<string> SwitchLines(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        string from = Style(values);
        // The switch is simulated with Apply, so the tray dimensions and dormant errors below
        // describe the state after the switch while the input stays unchanged.
        Dictionary<string, TemplateParameterValue> after = Apply(values,
            new Dictionary<string, TemplateParameterValue> { ["style"] = new TemplateEnumValue(to) });
        PlanterMemberPlan plan = MemberPlan(from, to);
        var lines = new List<string>
        {
            Phrase("switch.style", PlanterTemplateDefinition.StyleName(from), PlanterTemplateDefinition.StyleName(to)),
        };
        // The pot line appears only between two pot styles. It says whether the hole-array
        // settings change, which happens when roundness differs, e.g. S01 to S03.
        if (from != "S04" && to != "S04")
        {
            bool arrayChanged = PlanterTemplateDefinition.IsRound(from) != PlanterTemplateDefinition.IsRound(to);
            lines.Add(Phrase("switch.pot", PlanterTemplateDefinition.StyleLabel(to), arrayChanged
                ? Phrase("switch.pot.array", Phrase(to == "S03" ? "kind.square" : "kind.round"))
                : Phrase("switch.pot.keep")));
        }
        string role = to == "S04" ? Phrase("role.trayAlone") : Phrase("role.tray");
        // Switching to S04 shows the stored tray dimensions, as L/W/R or as a diameter depending
        // on t.sh. Switching to a pot style says the tray is derived instead.
        string tray = to == "S04"
            ? Phrase("switch.tray.auth", TrayRoundedRect(after)
                ? Phrase("tray.rrect", R(N(after, "t.L")), R(N(after, "t.W")), R(N(after, "t.R")))
                : Phrase("tray.round", R(N(after, "t.D"))))
            : Phrase("switch.tray.derive");
        lines.Add(Phrase("switch.tray", role, tray));
        if (plan.Added.Count > 0)
            lines.Add(Phrase("switch.add", string.Join(ListSeparator, plan.Added.Select(r => PlanterTemplateDefinition.RoleName(r, to)))));
        if (plan.Removed.Count > 0)
            lines.Add(Phrase("switch.remove", string.Join(ListSeparator, plan.Removed.Select(r => PlanterTemplateDefinition.RoleName(r, from)))));
        lines.Add(Phrase("switch.keep"));
        // Dormant errors are computed on the simulated state, so fields that go dormant because of
        // the switch are listed if their values are invalid.
        IReadOnlyList<string> dormant = DormantErrors(after);
        if (dormant.Count > 0)
            lines.Add(Phrase("switch.dormant", string.Join(ListSeparator, dormant.Select(Label))));
        return lines;
    }

    public static string SwitchTitle(string from, string to)
        => Phrase("switch.title", PlanterTemplateDefinition.StyleName(from), PlanterTemplateDefinition.StyleName(to));

    /// <summary>启用开关（排水孔／工作水位／目标花盆参考）的补丁与说明句。</summary>
    public static (Dictionary<string, TemplateParameterValue> patch, IReadOnlyList<string> lines) UseSwitch(string key, bool on)
    {
        // "w.use" and "r.use" have their own wording, and every other key falls back to the
        // drainage wording.
        string use = key switch
        {
            "w.use" => "water",
            "r.use" => "ref",
            _ => "drain",
        };
        // The patch changes only the switch itself. Dependent values are left untouched, so
        // turning the switch back on restores them as they were.
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = new TemplateBooleanValue(on) };
        string line = on
            ? Phrase("use.on", Phrase(use == "drain" ? "use.onDrain" : "use.onRef"), Phrase("use." + use), Phrase("use." + use + ".what"))
            : Phrase("use.off", Phrase("use." + use), Phrase("use." + use + ".what"), Phrase(use == "drain" ? "use.off.drain" : "use.off.unk"));
        return (patch, [line]);
    }

    /// <summary>按键取短语；double 参数按四位小数格式化。</summary>
    public static string Phrase(string key, params object[] args)
    {
        // An unknown key throws KeyNotFoundException from the dictionary. Without arguments the
        // text is returned unformatted, so literal braces pass through.
        string text = Phrases[key];
        if (args.Length == 0) return text;
        // Double arguments are pre-formatted with four decimals, e.g. 3.14159 becomes "3.1416".
        // Other arguments are formatted by string.Format with invariant culture.
        return string.Format(CultureInfo.InvariantCulture, text, args.Select(a => a is double d ? R(d, 4) : a).ToArray());
    }

    /// <summary>
    /// Up to four items are joined directly. Six items give the "list.more" phrase built from the
    /// first four and the total count 6.
    /// </summary>
    public static string ListFour(IReadOnlyList<string> items)
        => items.Count <= 4
            ? string.Join(ListSeparator, items)
            : Phrase("list.more", string.Join(ListSeparator, items.Take(4)), items.Count);

    /// <summary>
    /// Several keys are built at run time ("rec."+kind+"."+state, "arr."+token, "use."+use+".what",
    /// "id.why.*"), so renaming an entry must also cover those composed names. Placeholders are
    /// positional {0}, {1}… filled by Phrase.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["field.nan"] = "请输入数字",
        ["field.int"] = "请输入整数（原文保留，不四舍五入）",
        ["field.range"] = "超出本轮候选支持域 {0}…{1} {2}（原值保留，不夹成合法值）",
        ["src.demo"] = "演示参数",
        ["src.user"] = "用户提供",
        ["src.meas"] = "已确认测量",
        ["src.unrec"] = "来源未记录／待确认",
        ["shape.round"] = "圆形",
        ["shape.rrect"] = "圆角矩形",
        ["arr.center"] = "单中心孔",
        ["arr.ring"] = "中心孔＋环形阵列",
        ["arr.grid"] = "矩形阵列",
        ["pose.up"] = "支脚贴床（盆口朝上）",
        ["pose.up45"] = "支脚贴床 · 绕 Z 转 45°",
        ["pose.down"] = "托底贴床（托口朝上）",
        ["pose.down45"] = "托底贴床 · 绕 Z 转 45°",
        ["pose.up.sup"] = "支脚底面贴床；盆底跨在支脚之间存在悬空区域，是否需要支撑或桥接由切片与实物决定（不预填“无需支撑”）",
        ["pose.up45.sup"] = "与“支脚贴床”相同的贴床面，只在平台内转 45°；包络按真实旋转后的几何重新求",
        ["pose.down.sup"] = "平整托底贴床；托壁竖直，无悬垂",
        ["pose.down45.sup"] = "与“托底贴床”相同的贴床面，只在平台内转 45°",
        ["style.S01"] = "直筒",
        ["style.S02"] = "锥形",
        ["style.S03"] = "方盆",
        ["style.S04"] = "独立托盘",
        ["styleLabel.S01"] = "直筒圆盆",
        ["styleLabel.S02"] = "锥形圆盆",
        ["styleLabel.S03"] = "圆角方盆",
        ["styleLabel.S04"] = "独立托盘",
        ["role.pot"] = "花盆",
        ["role.tray"] = "底托",
        ["role.trayAlone"] = "独立托盘",
        ["kind.round"] = "圆盆",
        ["kind.square"] = "方盆",
        ["kind.point"] = "点",
        ["kind.line"] = "线",
        ["where.width"] = "宽度方向",
        ["where.length"] = "长度方向",
        ["where.corner"] = "角部",
        ["hole.center"] = "中心孔",
        ["hole.ring"] = "环孔 {0}",
        ["hole.grid"] = "孔 {0}-{1}",
        ["foot.n"] = "支脚 {0}",
        ["foot.ring"] = "环脚",
        ["seat.feet"] = "{0} 只支脚",
        ["seat.ring"] = "环脚",
        ["seat.body"] = "主体底面",
        ["seat.footBottom"] = "支脚底面",
        ["seat.footShort"] = "支脚",
        ["def.member"] = "{0} {1}",
        ["def.asm"] = "正常装配整体 {0}",
        ["device.name"] = "当前机型 · 名义 {0}×{1}×{2}",
        ["foot.centerRound"] = "脚心半径＝外底半径 {0} − 内缩 {1}＝{2}",
        ["foot.centerSquare"] = "脚心＝（±{0}，±{1}）",
        ["foot.out"] = "{0} 越出 {1}",
        ["foot.overlap"] = "{0}／{1} 重叠",
        ["foot.touch"] = "{0}／{1} 接触",
        ["hole.overlap"] = "{0}与{1} 重叠 {2}",
        ["hole.touch"] = "{0}与{1}",
        ["hole.web"] = "{0}与{1} 孔间材料 {2}",
        ["hole.edgeRound"] = "{0} 越过内底边界 {1}",
        ["hole.edgeSquare"] = "{0} 越过内底真实圆角边界 {1}",
        ["hole.edgeTouch"] = "{0} 与内壁相切",
        ["hole.edgeDiscrete"] = "{0} 离散后越界（设计余量 {1} 小于离散误差）",
        ["hole.edgeThin"] = "{0} 余量 {1}",
        ["hole.footIn"] = "{0} 穿入{1}",
        ["hole.footOn"] = "{0} 贴着{1}",
        ["hole.footThin"] = "{0}—{1} {2}",
        ["list.more"] = "{0} 等 {1} 处",
        ["mesh.dup"] = "重复有向边 {0} 条（重复面或零厚度接触）",
        ["mesh.neg"] = "体积为负（面法向朝内／反向面）",
        ["mesh.hole"] = "孔不在所属外环内或与外环接触",
        ["mesh.cross"] = "同面孔环相交、接触或互相包含",
        ["mesh.coplanar"] = "同面各环不共面",
        ["mesh.dir"] = "孔与外环方向相同",
        ["mesh.triangulate"] = "面不能保坐标三角化",
        ["mesh.more"] = "{0} 等 {1} 处",
        ["ref.unk.size"] = "目标花盆尺寸输入无效（{0}）",
        ["ref.unk.radius"] = "目标外圆角无效",
        ["ref.unk.tray"] = "托内轮廓字段无效",
        ["ref.hzBad"] = "目标轮廓有效高度输入无效（按未知处理）",
        ["ref.hzNone"] = "目标花盆只知底部外轮廓",
        ["fx.ob"] = "中途障碍 X {0}…{1}、Y {2}…{3}、Z {4}…{5}（固定刚性块）",
        ["fx.obOff"] = "中途障碍（已明确不采用）",
        ["fx.dz"] = "落座偏移 {0}",
        ["fx.ring"] = "完整环脚 r {0}…{1}（替换支脚）",
        ["part.foot"] = "支脚 {0}",
        ["part.footChamfer"] = "支脚 {0}（切角段）",
        ["part.ring"] = "环脚（测试夹具）",
        ["part.bottom"] = "盆底（底厚 tb，含排水孔）",
        ["part.wall"] = "盆壁",
        ["layer.feet"] = "支脚",
        ["layer.chamfer"] = "脚底切角",
        ["layer.bottom"] = "盆底",
        ["layer.wall"] = "盆壁",
        ["layer.trayBottom"] = "托底",
        ["layer.trayWall"] = "托壁",
        ["layer.ring"] = "环脚（测试夹具）",
        ["solid.trayFloor"] = "底托（托底）",
        ["solid.trayWall"] = "底托（托壁）",
        ["solid.obstacle"] = "测试障碍（固定刚性块）",
        ["pair"] = "{0} ↔ {1}",
        ["path.name"] = "花盆放入／取出",
        ["phase.1"] = "阶段1 完全退出（花盆最低处高于托沿 {0}）",
        ["phase.2"] = "阶段2 竖直向下放入（入口交接与中间过程）",
        ["phase.3"] = "阶段3 落座（支脚落到托底）",
        ["phase.4"] = "阶段4 竖直向上取出",
        ["phase.5"] = "阶段5 退出完成",
        ["read.lift"] = "花盆上移 {0}",
        ["action.exit"] = "完全退出",
        ["action.mid"] = "放入中",
        ["action.seat"] = "落座",
        ["action.out"] = "取出",
        ["path.hit.final"] = "{0} 与 {1} 在 {2}% 开始干涉（上移 {3}）且落座位置仍干涉",
        ["path.hit.mid"] = "{0} 与 {1} 在 {2}% 开始干涉（上移 {3} → {4}）",
        ["path.block.target"] = "；落座位置本身也干涉",
        ["path.block.mid"] = "——起点与终点都不碰撞也不放行",
        ["state.ok"] = "成立",
        ["state.partial"] = "部分",
        ["state.bad"] = "不成立",
        ["state.unknown"] = "未核对",
        ["state.na"] = "不适用",
        ["state.unverified"] = "未验证",
        ["state.record"] = "有记录",
        ["state.path.partial"] = "部分检查／完整路径未确认",
        ["state.path.nominal"] = "名义成立",
        ["layer.geom"] = "打印几何",
        ["layer.fit"] = "配合",
        ["layer.seat"] = "落座",
        ["layer.drain"] = "排水",
        ["layer.water"] = "水位",
        ["layer.path"] = "路径",
        ["layer.mfg"] = "设备",
        ["layer.real"] = "实物",
        ["layerName.geom"] = "打印几何合法性",
        ["layerName.fit"] = "名义配合",
        ["layerName.seat"] = "落座／接触",
        ["layerName.drain"] = "排水连通",
        ["layerName.water"] = "水位条件",
        ["layerName.path"] = "操作路径",
        ["layerName.mfg"] = "当前设备制造条件",
        ["layerName.real"] = "实物记录适用性",
        ["status.lim"] = "{0}（{1}）",
        ["status.item"] = "{0} {1}",
        ["why.geom.ok"] = "各成员网格闭合、连通、面合法{0}",
        ["why.geom.ray"] = "；{0} 个孔射线核对贯通",
        ["why.fit.round"] = "底托内轮廓＝花盆托壁高度内最大真实截面偏置 g {0}（托内径 {1}）",
        ["why.fit.rrect"] = "底托内轮廓＝花盆托壁高度内最大真实截面偏置 g {0}（托内 {1}×{2} R{3}）",
        ["why.ref.off"] = "未采用目标花盆参考",
        ["why.fit.refUnk"] = "{0}：目标配合未确认",
        ["why.fit.refOk"] = "目标花盆完整轮廓在托内",
        ["lim.cover"] = "检查范围有限：{0}",
        ["lim.src"] = "目标来源：{0}",
        ["lim.unk"] = "未确认：{0}",
        ["cov.none"] = "有效高度未知",
        ["cov.noneBad"] = "有效高度输入无效",
        ["cov.part"] = "只知到 {0}／托内深 {1}",
        ["cov.unk"] = "托内深无效",
        ["why.seat.face"] = "有效面接触：{0}与托底真实接触面积 {1} mm²",
        ["why.seat.pen"] = "材料穿插 {0}",
        ["why.seat.near"] = "小正间隙 {0}（未接触，面积 0）",
        ["why.seat.gap"] = "未到位 {0}",
        ["why.seat.edge"] = "边界{0}接触（面积 0）",
        ["why.seat.refUnk"] = "{0}：落座未确认",
        ["why.seat.refOk"] = "目标花盆按平底直接落在托底（参考）",
        ["why.seat.refBad"] = "目标花盆放不进托内",
        ["why.drain.tray"] = "独立托盘没有打印花盆：出口与连通不适用",
        ["why.drain.unknown"] = "花盆字段无效：排水未核对",
        ["why.drain.off"] = "无排水孔（用户明确选择）：不宣称具备排水",
        ["why.drain.ok"] = "{0} 个孔贯通全底厚、出口离托底 {1}、与盆外集水区连通（按真实空区并集）；不承诺排水流量或长期不积水",
        ["drain.unk.pen"] = "落座穿插：空区连通未确认",
        ["why.water.bad"] = "{0}无效：水位结论与至水位容量未确认（不沿用旧值或默认值）",
        ["lim.water"] = "水位输入无效，未确认",
        ["why.water.ht"] = "托内深无效：水位与口沿未比较",
        ["lim.ht"] = "托内深无效，未确认",
        ["why.water.off"] = "未采用工作水位",
        ["why.water.over"] = "目标水位超口沿",
        ["why.water.ok"] = "名义水位 {0}{1}",
        ["why.water.dry"] = "，未淹没出口",
        ["why.path.ok"] = "竖直放入／取出：完全退出（上移 {0}）→ 入口交接 → 中间过程 → 落座，按材料层解析求区间无穿插{1}",
        ["why.path.fixture"] = "（含测试夹具障碍）",
        ["why.path.refUnk"] = "{0}：放入路径未确认",
        ["why.path.refBad"] = "目标花盆放入时碰托壁（已知底部外轮廓已越出托内轮廓；覆盖不完整也不影响这一确定干涉）",
        ["why.path.coverUnk"] = "托内深无效，覆盖范围不能判断；已知部分不碰托壁",
        ["why.path.coverNone"] = "目标外轮廓只知底部（{0}），托壁高度 0…{1} 内未核对；已知部分不碰托壁",
        ["why.path.coverPart"] = "目标外轮廓只知到 {0}，{0}…{1} 未核对；已知部分不碰托壁",
        ["why.path.nominal"] = "名义成立：目标外轮廓覆盖整个托壁高度 0…{0}，竖直放入不碰托壁（平底、竖直放入、按已输入的目标外轮廓（{1}））",
        ["why.mfg.bad"] = "{0} 放不下：{1}（按本次姿态真实几何；不阻止合法编辑与普通导出，不自动缩放）",
        ["why.mfg.ok"] = "{0}：各件按本次姿态可放（逐件；整套同板另判）",
        ["why.real"] = "{0}：{1}",
        ["plate.row"] = "沿 X 并排（间距 {0}）",
        ["plate.col"] = "沿 Y 并排（间距 {0}）",
        ["plate.none"] = "并排放不下（需分板／逐件输出）",
        ["sec.midRound"] = "纵剖面（过中心与支脚 1，方位 {0}°）：看盆腔、底厚、贯通孔、支脚与托盘的真实连续",
        ["sec.midCenter"] = "纵剖面（过中心）：看盆腔、底厚、贯通孔与托盘的真实连续",
        ["sec.midSquare"] = "纵剖面 Y＝{0}（过支脚 1 与一排孔）",
        ["sec.midTray"] = "纵剖面 Y＝0（托底、托壁）",
        ["sec.floor"] = "盆底横剖面 Z＝{0}（花盆局部 z＝{1}）：看排水孔是否贯通、孔间与孔到内壁的材料",
        ["sec.foot"] = "支脚横剖面 Z＝{0}：看支脚截面与出口位置",
        ["sec.name.mid"] = "纵剖面（过中心与支脚 1：盆腔、底厚、贯通孔、支脚、托底与托壁）",
        ["sec.name.floor"] = "盆底横剖面（底厚中间：排水孔与外底轮廓）",
        ["sec.name.foot"] = "支脚横剖面（支脚中间：脚印与托底）",
        ["sec.name.midTray"] = "纵剖面 Y＝0（托底、托壁）",
        ["cap.tag.over"] = "至口沿 Ht {0}",
        ["cap.tag.h"] = "h {0}",
        ["cap.tag.rim"] = "h {0}，口沿几何极限",
        ["cap.overTxt"] = "目标水位 {0} mm 超出口沿 {1} mm（超 {2}），无法满足",
        ["cap.text.off"] = "未采用工作水位",
        ["cap.text.noGeo"] = "盆外有效集水 未确认（无有效几何）",
        ["cap.text.over"] = "目标水位 {0} mm 超出口沿，无法满足；至口沿 {1} mm 的盆外有效集水空间{2}",
        ["cap.text.overVal"] = "为 {0} mL（网格 {1}）",
        ["cap.text.overUnk"] = " 未确认：{0}",
        ["cap.short.over"] = "超口沿；至口沿 h＝{0} 的盆外容量 {1} mL",
        ["cap.short.overUnk"] = "超口沿；至口沿盆外容量 未确认",
        ["cap.text.ok"] = "盆外有效集水（h {0}{1}）{2} mL（网格 {3}）",
        ["cap.text.rim"] = "，口沿几何极限",
        ["cap.short.ok"] = "盆外有效集水（h {0}{1}）{2} mL",
        ["cap.short.rim"] = "，口沿极限",
        ["cap.text.unk"] = "盆外有效集水 未确认：{0}",
        ["cap.short.unk"] = "盆外有效集水 未确认",
        ["cap.note.waterBad"] = "工作水位输入无效：至水位容量与盆外有效集水未确认（不沿用旧值或默认值）",
        ["cap.note.seatBad"] = "落座不成立：盆外集水空间未确认",
        ["cap.note.fitBad"] = "配合不成立：盆外集水空间未确认",
        ["cap.note.mouth"] = "水位高过盆口（盆口离托内底面 {0}）：水会漫入盆腔；盆腔不计入托盘储水（统计口径，不是碰撞）",
        ["cap.note.refUnk"] = "{0}：带盆有效容量未确认",
        ["cap.note.refFit"] = "目标花盆与托内轮廓干涉：带盆有效容量未确认",
        ["cap.note.refHz"] = "目标花盆轮廓有效高度{0}：带盆有效容量未确认（可算：空托容量；不可算：目标占位）",
        ["cap.note.hzBad"] = "输入无效（按未知处理）",
        ["cap.note.hzNone"] = "未知",
        ["cap.note.refLow"] = "目标花盆轮廓只知到 {0}（低于水位 {1}）：0…{0} 可算，{0}…{1} 不可算——带盆有效容量未确认",
        ["cap.note.refOff"] = "未采用目标花盆参考：带盆有效容量未确认（不按目标占位为 0 计）",
        ["occ.ring"] = "环脚 {0} mm² × {1}",
        ["occ.feet"] = "{0} 只支脚 {1} mm³（截面 {2} mm²{3}，水层 y {4}…{5}）",
        ["occ.chamfer"] = "，含切角段",
        ["occ.body"] = "盆体外轮廓 {0} mm³（水层 y {1}…{2}；盆腔与排水孔不算储水，也不重复扣支脚）",
        ["occ.above"] = "盆口（y {0}）以上没有盆体：{0}…{1} 按托内全截面计，不按锥面或圆角方形外推",
        ["occ.ref"] = "目标花盆外轮廓 {0} mm² × {1}（按平底直接落在托底）",
        ["cap.cavity"] = "花盆内腔",
        ["cap.rim"] = "空托至口沿",
        ["cap.toH"] = "空托至水位",
        ["cap.outside"] = "盆外有效集水",
        ["cap.unk"] = "未确认",
        ["cap.mL"] = "{0} mL",
        ["cap.mesh"] = "{0} mL（网格 {1}）",
        ["ev.na"] = "不适用／未采用",
        ["ev.unk"] = "未输入",
        ["ev.unspecified"] = "未知",
        ["ev.noGeo"] = "无有效几何",
        ["ev.notSaved"] = "（旧记录未保存）",
        ["ev.raw"] = "「{0}」（无效原文）",
        ["ev.yes"] = "是",
        ["ev.no"] = "否",
        ["evmat.other"] = "其他",
        ["ev.group"] = "{0}：{1}",
        ["ev.change"] = "{0} {1} → {2}",
        ["ev.changes"] = "记录时 → 当前：{0}",
        ["ev.missing"] = "历史条件不完整：记录没有保存 {0}（不按当前值倒填；适用性待确认）",
        ["ev.missingAlso"] = "另：记录缺少 {0}",
        ["ev.unreadable"] = "记录没有可读的条件快照",
        ["ev.hashMismatch"] = "记录快照校验不符",
        ["ev.format"] = "记录格式 {0} 无法识别",
        ["ev.labelWhy"] = "{0}（{1}）",
        ["ev.noSnapshot"] = "（没有可读的条件快照）",
        ["ev.condText"] = "{0} 项 · {1}",
        ["ev.ckRule"] = "（检查口径版本 {0}；当时结论保留原文，当前结论以本次检查为准）",
        ["ev.ckRuleMissing"] = "未记录",
        ["rec.ck.unverified"] = "无软件检查记录",
        ["rec.ck.record"] = "软件检查记录适用于当前条件",
        ["rec.ck.stale"] = "软件检查记录已失效",
        ["rec.ck.incomplete"] = "软件检查记录条件不完整／待确认",
        ["rec.ck.na"] = "不适用",
        ["rec.pr.unverified"] = "无实际打印记录",
        ["rec.pr.record"] = "实际打印记录适用于当前几何与打印条件",
        ["rec.pr.stale"] = "实际打印记录不适用于当前条件",
        ["rec.pr.incomplete"] = "实际打印记录条件不完整／待确认",
        ["rec.pr.na"] = "不适用",
        ["rec.as.unverified"] = "无实物配合／放取记录",
        ["rec.as.record"] = "配合／放取记录适用于当前配合条件",
        ["rec.as.stale"] = "配合／放取记录已失效／不适用于当前条件",
        ["rec.as.incomplete"] = "配合／放取记录历史条件不完整／待确认",
        ["rec.as.na"] = "不适用（独立托盘未采用目标花盆）",
        ["rec.ev.unverified"] = "未验证（无排水／防漏／用途记录）",
        ["rec.ev.record"] = "已链接用途记录（适用于当前条件）",
        ["rec.ev.stale"] = "用途记录已失效／不适用于当前条件",
        ["rec.ev.incomplete"] = "历史条件不完整／当前适用性待确认",
        ["rec.ev.na"] = "不适用",
        ["id.why.missing"] = "生成规则缺失（保存的实例没有记录生成规则）",
        ["id.why.unknownRule"] = "生成规则无法识别（记录的规则 {0} 不在当前规则表中）",
        ["id.why.savedMissing"] = "保存的几何身份缺失或格式错（不以当前规则重算的签名补上）",
        ["id.why.mismatch"] = "签名不匹配（按记录的生成规则重建的几何与保存的几何身份不同）",
        ["id.why.invalid"] = "当前检查下结构无效",
        ["id.why.pending"] = "旧几何已按记录的生成规则 {0} 重建并核对身份；当前规则 {1} 生成结果不同，需确认迁移",
        ["id.preview"] = "视口显示的是当前规则预览；确认迁移前不得按这份新几何输出",
        ["id.histBad"] = "旧规则与签名已核对，但历史网格不合法；保留诊断，不能输出",
        ["C-PLN-TEMPLATE"] = "不是 F22 花盆与底托参数：{0} 个未知参数（如 {1}）",
        ["C-PLN-TEMPLATE.2"] = "不是 F22 花盆与底托参数：缺少必需参数或类型不符",
        ["C-PLN-RANGE"] = "{0}：{1}",
        ["C-PLN-CONE-INVERSE"] = "口部内径 {0} 小于内底直径 {1}：倒锥不在本轮候选支持域（只支持上大下小）；保留输入，不交换两个直径",
        ["C-PLN-INNER-RADIUS"] = "内圆角 {0} 大于内长／内宽的一半（{1}）：不静默夹小",
        ["C-PLN-BOTTOM-RADIUS"] = "主体外底或内底半径不为正（外底 {0}、内底 {1}）",
        ["C-PLN-CHAMFER-BIG"] = "脚底切角 {0} 大于 min(a, b)/2＝{1}：底面会翻转",
        ["C-PLN-CHAMFER-HIGH"] = "脚底切角 {0} 大于支脚高 {1}：切角会切进盆底",
        ["C-PLN-FOOT-CENTER"] = "脚心位置无效：{0} 不为正：派生位置不静默夹成合法值",
        ["C-PLN-FOOT-CENTER.2"] = "环脚夹具尺寸无效",
        ["C-PLN-FOOT-OUT"] = "支脚越出主体外底：{0}——支脚必须完全落在盆底材料内（与盆底真实求并）",
        ["C-PLN-FOOT-EDGE"] = "支脚外缘与主体外底边缘零间距：{0}（非流形接缝，本轮不支持）",
        ["C-PLN-FOOT-OVERLAP"] = "支脚相互{0}：相交支脚不在本轮支持域（空区连通与接触不再按分离支脚判断）",
        ["C-PLN-HOLE-OVERLAP"] = "排水孔重叠：{0}——本轮候选使用分离圆孔；保留输入，不自动删孔、移孔或缩孔（诊断几何的空区按真实并集）",
        ["C-PLN-HOLE-TOUCH"] = "排水孔相切：{0}——零厚度孔间材料（非流形），不能作为合格阵列提交",
        ["C-PLN-HOLE-EDGE"] = "排水孔越过盆内底边界：{0}——孔会切进盆壁或外底；保留输入并定位",
        ["C-PLN-HOLE-FOOT"] = "排水孔与支脚相交：{0}——孔不能穿入脚或被脚封住（出口被实心支脚挡住）；不自动移孔或改支脚",
        ["C-PLN-HOLE-BLIND"] = "网格射线核对：{0} 不贯通整个底厚（盲孔或错误封孔）",
        ["C-PLN-TRAY-RADIUS"] = "托内圆角 {0} 大于内长／内宽的一半（{1}）",
        ["C-PLN-TRAY-NONE"] = "托内轮廓不存在（单侧间隙 {0} 使托内尺寸 ≤ 0）",
        ["C-PLN-FIT-NEG"] = "单侧间隙 g＝{0}：底托内轮廓小于花盆在托壁高度范围内的最大真实外轮廓（干涉 {1}）——本轮是刚性竖直放入，不把负间隙解释成可挤入",
        ["C-PLN-MESH-OPEN"] = "{0}网格不闭合（{1} 条边未成对）：自检门禁，不输出",
        ["C-PLN-MESH-INVALID"] = "{0}网格面不合法（{1}）",
        ["C-PLN-DISCONNECTED"] = "{0}不是一个连续实体（{1} 个分离部分）：支脚、盆底与盆壁必须真实求并",
        ["C-PLN-NOT-SEATED"] = "材料穿插 {0}：花盆最低处压入托底（{1} Z {2} ＜ 托内底面 {3}）——超出计算误差的负净距是干涉，不是“容差接触”",
        ["C-PLN-PATH-HIT"] = "放入过程在 {0}%（上移 {1} 处）被挡住：{2}{3}（按区间解析，不靠采样）",
        ["C-PLN-OUTLET-SEALED"] = "支脚高 e＝0：排水出口贴住实心托底（出口封堵）——恢复支脚高度后复查；系统不会自动关闭排水来消除这一错误",
        ["C-PLN-DRAIN-CLOSED"] = "出口与盆外集水区不连通：{0}（被支脚围住的封闭空区）——有出口高度差 {1} 也不能判排水通过",
        ["C-PLN-WATER-OVER"] = "工作水位 h {0} 高于托内深 Ht {1}（超口沿 {2}）：保留原值、不截断；托盘不能容纳超出口沿的水量",
        ["C-PLN-REF-RADIUS"] = "目标外圆角 {0} 大于外长／外宽的一半",
        ["C-PLN-REF-FIT"] = "目标花盆与托内轮廓干涉：{0}越出 {1}{2}{3}——不静默圆化目标、不暗中扩大托盘",
        ["ref.at"] = "（目标外轮廓点 ({0}, {1})）",
        ["ref.cornerOnly"] = "；宽长 {0}×{1} 小于托内 {2}×{3} 能放，但角部干涉",
        ["N-PLN-DORMANT"] = "休眠字段有待处理输入（不影响本次生成；重新启用时需要修正）：{0}",
        ["N-PLN-FIXTURE"] = "人工测试夹具：{0}——只用于测试，不是花盆预设，也不是用户功能",
        ["N-PLN-CONE-FLAT"] = "口部内径等于内底直径：锥度为 0（直壁退化情况，按直筒几何生成）",
        ["N-PLN-WALL-THIN"] = "壁厚 {0} 小于 {1}（本模板候选）：可能漏水或易裂；以实物为准",
        ["N-PLN-BOT-THIN"] = "底厚 {0} 小于 {1}（本模板候选）",
        ["N-PLN-FOOT-POINT"] = "脚底切角 {0}＝min(a, b)/2：脚底退化为点，与托底只有点接触（面积 0）",
        ["N-PLN-FOOT-LINE"] = "脚底切角 {0}＝min(a, b)/2：脚底退化为线，与托底只有线接触（面积 0）",
        ["N-PLN-FOOT-SMALL"] = "支脚平面尺寸 {0}×{1} 小于 {2}（候选）：承托与打印都偏弱",
        ["N-PLN-HOLE-SMALL"] = "孔径 {0} 小于 {1}（候选）：易被土或根堵塞；几何开口面积不代表排水流量",
        ["N-PLN-HOLE-WEB"] = "孔间材料偏薄（＜ {0} 候选）：{1}",
        ["N-PLN-HOLE-EDGE-THIN"] = "孔到内壁的材料偏薄（＜ {0} 候选）：{1}",
        ["N-PLN-HOLE-FOOT-THIN"] = "孔与支脚之间材料偏薄（＜ {0} 候选）：{1}",
        ["N-PLN-NO-DRAIN"] = "无排水孔：用户明确选择；孔阵列字段休眠保留原值、不参与生成；本件不再宣称具备排水",
        ["N-PLN-TRAY-WALL-THIN"] = "托壁厚 {0} 小于 {1}（候选）",
        ["N-PLN-TRAY-BOT-THIN"] = "托底厚 {0} 小于 {1}（候选）：防漏与刚度以实物为准",
        ["N-PLN-FIT-ZERO"] = "单侧间隙为 0：花盆外壁与托内壁理论贴合（零间距侧面接触，不是干涉）；实际可放入性依赖设备与工艺",
        ["N-PLN-FIT-NEAR"] = "单侧间隙 {0}：小正间隙／未接触（不是确定接触）",
        ["N-PLN-FIT-TIGHT"] = "单侧间隙 {0} 小于 {1}（候选）：偏紧",
        ["N-PLN-POT-ABOVE"] = "支脚高 {0} 不小于托内深 {1}：盆体不进入托内，底托按盆体外底轮廓推导",
        ["N-PLN-TRAY-WAIT"] = "花盆结构无效：底托由花盆实际轮廓推导，暂不生成",
        ["N-PLN-DEF90"] = "超过默认推荐 90：{0}——合法自定义照常建模、完成、保存与普通导出；不截断、不缩放（不能靠拆开打印掩盖装配超 90）",
        ["N-PLN-SEAT-NEAR"] = "小正间隙 {0}（{1}离托内底面）——未接触，接触面积 0；不虚构接触",
        ["N-PLN-SEAT-GAP"] = "未到位：{0}（{1}离托内底面）——未接触，接触面积 0；不虚构接触",
        ["N-PLN-SEAT-EDGE"] = "零间距{0}接触（{1} 处最低点）：没有正的面接触面积；承托依赖真实打印的支脚底面",
        ["N-PLN-SIDE-CONTACT"] = "侧面零间距接触面积 {0} mm²（另计，不并入托底承托面积）",
        ["N-PLN-WATER-RIM"] = "工作水位 h＝Ht：口沿几何极限，没有余量",
        ["N-PLN-OUTLET-DRY"] = "名义水位 h {0} 低于排水出口高度 {1}：名义水位未淹没出口（空气余量 {2}；只是几何判断，不承诺不回水）",
        ["N-PLN-OUTLET-LEVEL"] = "名义水位 h 等于出口高度 {0}：出口处没有正的空气余量",
        ["N-PLN-OUTLET-SUBMERGED"] = "名义水位 h {0} 高于出口高度 {1}：出口浸没 {2}，可能回水或盆底长时间泡水",
        ["N-PLN-WATER-OFF"] = "未采用工作水位：出口浸没与“至水位”的集水容量标未采用（原值保留）",
        ["N-PLN-REF-EDGE"] = "目标花盆与托内壁零间距（{0}）：理论贴合",
        ["N-PLN-REF-NEAR"] = "目标花盆与托内壁小正间隙 {0}：未接触",
        ["N-PLN-REF-PARTIAL"] = "{0}：托壁高度范围内的轮廓未核对（检查范围有限；完整放入路径未确认）；已知轮廓的确定干涉照常报告",
        ["N-PLN-REF-PARTIAL.2"] = "目标花盆外轮廓只知到 {0}（低于托内深 {1}）：以上部分未核对（检查范围有限；完整放入路径未确认）",
        ["N-PLN-REF-OFF"] = "未采用目标花盆参考：只检查托盘本身；带盆有效容量与配合未确认",
        ["N-PLN-REAL-UNVERIFIED"] = "实物未验证：配合放取、承托、排水、积水、防漏、耐候与承重都没有实物证据；网格闭合只说明拓扑，不证明防漏",
        ["N-PLN-CK-STALE"] = "软件检查记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接",
        ["N-PLN-PR-STALE"] = "实际打印记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接",
        ["N-PLN-AS-STALE"] = "实物配合／放取记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接",
        ["N-PLN-EV-STALE"] = "实物排水／防漏／用途记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接",
        ["N-PLN-CK-INCOMPLETE"] = "软件检查记录：{0}",
        ["N-PLN-PR-INCOMPLETE"] = "实际打印记录：{0}",
        ["N-PLN-AS-INCOMPLETE"] = "实物配合／放取记录：{0}",
        ["N-PLN-EV-INCOMPLETE"] = "实物排水／防漏／用途记录：{0}",
        ["N-PLN-CK-RULE"] = "软件检查记录的检查口径版本{0}与当前（{1}）不同：只说明适用性，当时结论保留原文，不改写、不自动重新链接",
        ["Fix.C-PLN-CONE-INVERSE"] = "口部内径改为 {0}（与内底直径相等＝直壁；不交换两个直径）",
        ["Fix.C-PLN-CONE-INVERSE.2"] = "内底直径改为 {0}（与口部内径相等）",
        ["Fix.C-PLN-INNER-RADIUS"] = "内圆角改为 {0}",
        ["Fix.C-PLN-CHAMFER"] = "脚底切角改为 {0}",
        ["Fix.C-PLN-CHAMFER.2"] = "脚底切角改为 0（无切角）",
        ["Fix.seek"] = "{0}改为 {1}",
        ["Fix.C-PLN-FIT-NEG"] = "单侧间隙 g 改为 1.2（演示候选，以试印为准）",
        ["Fix.C-PLN-TRAY-RADIUS"] = "托内圆角改为 {0}",
        ["Fix.C-PLN-OUTLET-SEALED"] = "支脚高 e 改为 4（恢复支脚，出口离托底 4；改后重新检查）",
        ["Fix.C-PLN-OUTLET-SEALED.2"] = "关闭排水孔（明确选择“无排水孔”）",
        ["Fix.C-PLN-WATER-OVER"] = "工作水位改为 {0}（口沿极限；使用条件，请确认）",
        ["Fix.C-PLN-WATER-OVER.2"] = "托内深 Ht 改为 {0}（加深托盘）",
        ["Fix.C-PLN-WATER-OVER.3"] = "不采用工作水位（原值保留）",
        ["Fix.C-PLN-REF"] = "不采用目标花盆参考（原值保留）",
        ["Fix.C-PLN-PATH-HIT"] = "明确不采用这块测试障碍（人工测试夹具）",
        ["Fix.C-PLN-NOT-SEATED"] = "取消测试夹具的落座偏移",
        ["fix.verified"] = "已按完整组合复核",
        ["fix.rest"] = "已消除此项；仍有 {0} 项需另处理",
        ["fix.newNotes"] = "{0}；新增提示：{1}",
        ["switch.title"] = "切换款式：{0} → {1}",
        ["switch.style"] = "款式：{0} → {1}（成员与几何同一事务提交，一步撤销）",
        ["switch.pot"] = "花盆 pot：编号保留，几何整体改写（{0}）；{1}",
        ["switch.pot.array"] = "孔阵列改用{0}自己的设置（另一套休眠保留）",
        ["switch.pot.keep"] = "孔阵列设置保留",
        ["switch.tray"] = "{0} tray：编号保留；{1}",
        ["switch.tray.auth"] = "内尺寸改用独立托盘的权威内尺寸（{0}，原休眠值）",
        ["switch.tray.derive"] = "内轮廓改由花盆实际轮廓与 g 推导",
        ["tray.rrect"] = "内长 {0}×内宽 {1} R{2}",
        ["tray.round"] = "内径 {0}",
        ["switch.add"] = "新增成员：{0}（新身份；不复用曾退役成员的编号）",
        ["switch.remove"] = "移除成员：{0}（退役：从物品树与输出中删除，编号不再复用；花盆参数休眠保留）",
        ["switch.keep"] = "保留：托内深、托壁厚、托底厚、工作水位（采用状态与数值）、输出姿态、记录（按条件重新判断适用性）",
        ["switch.envelope"] = "正常装配／完整外形：{0} → {1}",
        ["switch.dormant"] = "休眠字段中仍有待处理输入：{0}（不被静默清掉）",
        ["switch.todo"] = "切换后需处理：{0}",
        ["switch.ok"] = "切换后可直接生成",
        ["use.water"] = "工作水位",
        ["use.water.what"] = "出口浸没、水位与“至水位”的集水容量",
        ["use.ref"] = "目标花盆参考",
        ["use.ref.what"] = "配合、承托、放入与带盆容量",
        ["use.drain"] = "排水孔",
        ["use.drain.what"] = "孔阵列、贯通、出口与连通",
        ["use.on"] = "重新{0}{1}：{2}立即恢复检查（原值原样保留）",
        ["use.onDrain"] = "开启",
        ["use.onRef"] = "采用",
        ["use.off"] = "{0}原值保留；{1}变为{2}；相关记录按条件重新判断（不自动重新链接）",
        ["use.off.drain"] = "“无排水孔（明确选择）”，不再宣称具备排水",
        ["use.off.unk"] = "未采用／未确认",
    };

    /// <summary>
    /// Returns the property's string only when it exists and is a JSON string. MigrationLog uses
    /// this to reject entries whose at, how, g0 or g1 field is missing or not text.
    /// </summary>
    internal static string? StringOf(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
