/*
 * Reads, checks and fingerprints flower-frog template parameters held in a string-keyed dictionary
 * of typed values. Typed readers, shape and layout normalization, and the active, visible and
 * dormant field sets drive range validation against FlowerFrogTemplateDefinition. The same inputs
 * feed record evidence: RecordCurrent turns each applicable condition into a token, and RecordLink
 * stores the tokens as a JSON snapshot with a SHA-256 signature. RecordState later parses that
 * snapshot and compares it with fresh tokens to classify the record. Identity, version-plan and
 * migration-log helpers decide over the data they are given, and the methods that change
 * parameters return a new dictionary or patch instead of editing their input. All display text
 * comes from Phrase, which reads a lazily built table merged from four phrase arrays.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>
/// F24 参数契约的纯解析层。它只读取与合并参数值，并保留每个无效值的原文。
/// 不读写文件。
/// </summary>
public static class FlowerFrogParameterResolver
{
    /// <summary>
    /// Tolerance shared by the integer and range tests in FieldErrors. For example, 7.0000000005
    /// still counts as the integer 7, and an upper bound of 50 accepts values up to 50.000000001.
    /// </summary>
    private const double Eps = 1e-9;
    /// <summary>
    /// Token stored for a record condition that does not apply under the current inputs.
    /// RecordState never lists a condition holding this token as missing.
    /// </summary>
    public const string EvidenceNotApplied = "#na";
    /// <summary>
    /// Token for an unfilled optional number, an empty text value, or a body that has no signature
    /// from either source.
    /// </summary>
    public const string EvidenceUnknown = "#unk";
    /// <summary>
    /// Prefix placed in front of invalid typed input, so the stored token keeps the text exactly as
    /// entered; "1,5" becomes "#raw:1,5".
    /// </summary>
    public const string EvidenceRawPrefix = "#raw:";
    /// <summary>
    /// Full-width separators used by RecordWhy: the list separator joins changes inside one group,
    /// and the clause separator joins groups and clauses.
    /// </summary>
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";
    /// <summary>
    /// Suffixes that ObstacleSummary appends to "ob.". Their order fixes the digest input, so
    /// reordering them changes every obstacle digest computed afterwards.
    /// </summary>
    static readonly string[] ObstacleAxes = { "x0", "x1", "y0", "y1", "z0", "z1", "e" };

    /// <summary>唯一的类型化读取入口。类型不符是构造错误，调用方不得塞默认值。</summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;
    /// <summary>
    /// Number and integer values both come back as double, so integer fields go through the same
    /// range checks. Any other value type throws InvalidCastException carrying the id, and an
    /// absent id throws from the dictionary indexer.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        values[id] switch { TemplateNumberValue n => n.Value, TemplateIntegerValue i => i.Value, _ => throw new InvalidCastException(id) };
    /// <summary>
    /// Like E, the boolean and text readers cast directly. A wrong value type is an
    /// InvalidCastException, never a default value.
    /// </summary>
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateTextValue)values[id]).Value;
    /// <summary>可选组只由使用开关决定是否有值；必填项总是有值。</summary>
    public static bool Filled(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        !FlowerFrogTemplateDefinition.IsOptional(key) || values.GetValueOrDefault(FlowerFrogTemplateDefinition.SetId(key)) is TemplateBooleanValue b && b.Value;
    /// <summary>有输入：存在、可填且为有限数。</summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Filled(values, key) && values.ContainsKey(key) && double.IsFinite(N(values, key));
    /// <summary>未填与原文无效都不是一个有效数，也不是 0。</summary>
    public static double? Optional(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) => Known(values, key) ? N(values, key) : null;

    /// <summary>
    /// Returns the fallback when the key is absent or holds a non-enum value. Shape and Layout read
    /// through this method, so unlike E they never throw.
    /// </summary>
    static string EnumAt(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string fallback) =>
        values.TryGetValue(key, out var value) && value is TemplateEnumValue e ? e.Value : fallback;
    /// <summary>
    /// Any value other than exactly "square" normalizes to "round", including an absent row and an
    /// unexpected enum value.
    /// </summary>
    public static string Shape(IReadOnlyDictionary<string, TemplateParameterValue> values) => EnumAt(values, "sh", "round") == "square" ? "square" : "round";
    /// <summary>只有真正的 "zone" 才是分区；缺失行或其他非法值归于 uni（与 Shape 一致）。</summary>
    public static string Layout(IReadOnlyDictionary<string, TemplateParameterValue> values) => EnumAt(values, "lay", "uni") == "zone" ? "zone" : "uni";
    /// <summary>
    /// Style is built from the normalized shape and layout. HoleKeys, VisibleKeys, SwitchLines and
    /// the hole summary all branch on this style string.
    /// </summary>
    public static string Style(IReadOnlyDictionary<string, TemplateParameterValue> values) => FlowerFrogTemplateDefinition.StyleOf(Shape(values), Layout(values));
    public static bool IsSquare(IReadOnlyDictionary<string, TemplateParameterValue> values) => Shape(values) == "square";
    /// <summary>
    /// These toggles are read with B, so a missing "g.on" or "c.on" row throws instead of counting
    /// as off.
    /// </summary>
    public static bool RingOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => B(values, "g.on");
    public static bool ChamferOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => B(values, "c.on");
    /// <summary>
    /// A group's source is usable only when its "&lt;group&gt;.use" toggle is on and its
    /// "&lt;group&gt;.src" enum is neither "unk" nor "unrec". When the toggle is off, the source
    /// row is not read at all.
    /// </summary>
    public static bool SourceOk(IReadOnlyDictionary<string, TemplateParameterValue> values, string group)
    {
        if (!B(values, group + ".use")) return false;
        var src = E(values, group + ".src");
        return src is not "unk" and not "unrec";
    }

    /* ---------- 显示用数字（不是持久化格式；存储永远保留原输入串）---------- */

    /// <summary>四舍五入（中点远离零）。先按小数位规整再做最小字符串。</summary>
    public static string R(double value, int digits = 2)
    {
        // Non-finite input is displayed as an em dash instead of "NaN" or "Infinity".
        if (!double.IsFinite(value)) return "—";
        // The value is rounded first and then formatted with "0." plus one '#' per digit, which
        // drops trailing zeros. R(0.125) rounds to 0.13 and prints "0.13"; R(3.0) prints "3".
        var text = digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        // A small negative value such as -0.004 rounds to negative zero, which formats as "-0".
        // That case is shown as "0".
        return text == "-0" ? "0" : text;
    }
    /// <summary>
    /// Q4 gives four-digit display. The gap formatter that follows also uses four digits, except
    /// for a non-zero gap below 0.0001 in magnitude, which gets seven digits so it never collapses
    /// to "0". So 0.00003 prints "0.00003", while 0.00012 prints "0.0001".
    /// </summary>
    public static string Q4(double v) => R(v, 4);
    /// <summary>间隙默认四位显示；绝对值小于 0.0001 的非零间隙显示七位，不折成 0。</summary>
    public static string G(double? gap) => gap is double g && double.IsFinite(g) ? (g == 0 || Math.Abs(g) >= 0.0001 ? R(g, 4) : R(g, 7)) : "—";
    /// <summary>
    /// Each dimension is formatted with two-digit R, and the results are joined with "×"; [120,
    /// 80.5, 3] gives "120×80.5×3".
    /// </summary>
    public static string Size(IReadOnlyList<double> size) => string.Join("×", size.Select(v => R(v)));
    /// <summary>把几何值规整到 9 位小数（中点远离零），不把浮点尾数写进字段。</summary>
    public static double Dec(double v) => double.IsFinite(v) ? Math.Round(v, 9, MidpointRounding.AwayFromZero) : v;
    /// <summary>字段名单一事实源：label 来自 FlowerFrogTemplateDefinition.FieldLabel，不另备表。</summary>
    public static string Label(string id) => FlowerFrogTemplateDefinition.FieldLabel(id);

    /// <summary>消息头：在成对括号之外的首个全角冒号或连续双破折号处截断；没有则返回整条消息。</summary>
    public static string Head(string message)
    {
        // Depth counts opening ASCII parentheses, curly double quotes, corner brackets and
        // full-width parentheses. Any closing mark of these kinds decrements depth, never below
        // zero, so opening and closing kinds do not have to match.
        var depth = 0;
        for (var i = 0; i < message.Length; i++)
        {
            switch (message[i])
            {
                case '(' or '“' or '「' or '（': depth++; continue;
                case ')' or '”' or '」' or '）': depth = Math.Max(0, depth - 1); continue;
            }
            // Once outside all brackets, the message is cut at the first full-width colon or at
            // two consecutive em dashes. "A（x：y）：z" yields "A（x：y）", and a single em dash never
            // cuts.
            if (depth != 0) continue;
            if (message[i] == '：' || (message[i] == '—' && i + 1 < message.Length && message[i + 1] == '—')) return message[..i];
        }
        // With no separator outside brackets, the whole message is returned. BuildPhrases reads
        // that as "no separate head".
        return message;
    }

    /// <summary>字段候选值校验：必填缺失、非法数字、非整数与越界各给出一条消息；
    /// 未启用的可选组字段不检查。</summary>
    public static List<(string Key, string Message)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string>? keys = null, IReadOnlyDictionary<string, string>? raw = null)
    {
        // Returns one (key, message) pair per failing field. An empty list means every checked
        // field passed.
        ArgumentNullException.ThrowIfNull(values);
        var list = new List<(string, string)>();
        // When no key list is passed, only the currently active keys are checked. DormantErrors
        // passes the inactive keys instead.
        foreach (var key in keys ?? ActiveKeys(values))
        {
            // Non-number fields produce no message. Fields of a switched-off optional group also
            // produce none, because Filled is false for them.
            if (!FlowerFrogTemplateDefinition.IsNumber(key) || !Filled(values, key)) continue;
            // An entry in raw means the typed text could not be used as a number. That entry takes
            // precedence over whatever number is stored for the key.
            var text = raw is not null && raw.TryGetValue(key, out var rawText) ? rawText : null;
            var v = N(values, key);
            // Raw text or a non-finite stored value ends the checks for that key. Blank or absent
            // text gives the required message; otherwise the format message quotes the text. Range
            // checks are skipped in both cases.
            if (text is not null || !double.IsFinite(v))
            {
                if (string.IsNullOrWhiteSpace(text)) list.Add((key, Phrase("field.required")));
                else list.Add((key, Phrase("field.format", text)));
                continue;
            }
            // Bounds come from the definition. Integer fields are tested for wholeness first, so
            // 2.5 in an integer field reports the integer message showing "2.5", not a range
            // message.
            var (lo, hi) = FlowerFrogTemplateDefinition.FieldRange(key);
            if (FlowerFrogTemplateDefinition.IsInteger(key) && Math.Abs(v - Math.Round(v)) > Eps)
                list.Add((key, Phrase("field.integer", R(v, 6))));
            else if (v < lo - Eps || v > hi + Eps)
                list.Add((key, FlowerFrogTemplateDefinition.IsInteger(key) && v < 0 ? Phrase("field.negative") : Phrase("field.range", R(lo, 3), R(hi, 3), FlowerFrogTemplateDefinition.FieldUnit(key))));
        }
        // Each visited key yields at most one message, and messages follow the order of the keys.
        return list;
    }

    /// <summary>休眠输入校验：只检查当前形状／布局与开关下**不**活跃的数字字段，
    /// 返回有错误的键；值本身原样保留。</summary>
    public static IReadOnlyList<string> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Dormant keys are the definition's number keys that are not active under the current
        // shape, layout and toggles. FieldErrors still skips those in disabled optional groups.
        // Only the failing keys are returned, and their values stay untouched.
        var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
        var dormant = FlowerFrogTemplateDefinition.NumberKeys.Where(k => !active.Contains(k));
        return FieldErrors(values, dormant, raw).Select(e => e.Key).ToList();
    }

    /// <summary>
    /// Lists the hole field ids for each style. "SZ" and any unrecognized style share the last
    /// list. The "zz." entries are left out of HolesSummary, and RecordToken reads one of them for
    /// "x.zone".
    /// </summary>
    public static IReadOnlyList<string> HoleKeys(string style) => style switch
    {
        "RU" => new[] { "u.d", "u.n", "u.R", "u.a" },
        "RZ" => new[] { "zc.d", "zc.n", "zc.r", "zo.d", "zo.n", "zo.r", "zo.a", "zz.r" },
        "SU" => new[] { "q.d", "q.nx", "q.ny", "q.px", "q.py" },
        _ => new[] { "zl.d", "zl.nx", "zl.ny", "zl.px", "zl.py", "zl.cx", "zl.cy", "zr.d", "zr.nx", "zr.ny", "zr.px", "zr.py", "zr.cx", "zr.cy", "zz.x" },
    };

    /// <summary>当前有效输入能影响生成结果或检查的数字字段（随形状／布局／所选输入变化）。
    /// 方形专属字段只在方形时进入；花茎／瓶口／障碍组受 *.use 开关控制（关闭时参考字段休眠）。</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The two base plate keys are always active, and "o.rot" is always added last, whatever
        // the toggles.
        var keys = new List<string> { "p.D", "p.t" };
        var square = IsSquare(values);
        // "p.R" is active only on square plates. RecordApplies uses the same rule for the "p.R"
        // condition.
        if (square) keys.Add("p.R");
        if (RingOn(values))
        {
            // With the ring on, square plates use "g.L" plus "g.R", and round plates use "g.D".
            // The width and height fields are shared by both shapes.
            keys.AddRange(new[] { square ? "g.L" : "g.D", "g.w", "g.h" });
            if (square) keys.Add("g.R");
        }
        if (ChamferOn(values)) keys.Add("c.c");
        // Hole fields follow the style, so a layout or shape switch swaps the whole hole set while
        // the old values stay in the dictionary.
        keys.AddRange(HoleKeys(Style(values)));
        if (B(values, "v.use"))
        {
            // Vase dimension fields count only when the source is usable, and "v.sh" decides which
            // ones. The four placement fields after them count whenever the vase group is on, even
            // with an unknown source.
            if (SourceOk(values, "v"))
                keys.AddRange(E(values, "v.sh") == "square"
                    ? new[] { "v.Li", "v.Lo", "v.Ri", "v.Ro" }
                    : new[] { "v.Di", "v.Do" });
            keys.AddRange(new[] { "v.Lk", "v.dx", "v.dy", "v.rot" });
        }
        if (B(values, "s.use"))
        {
            // The stem group follows the same pattern. "s.d" needs a usable source, and the three
            // node fields need "s.nn" to be "known".
            if (SourceOk(values, "s")) keys.Add("s.d");
            keys.AddRange(new[] { "s.ox", "s.oy", "s.dep", "s.L" });
            if (E(values, "s.nn") == "known") keys.AddRange(new[] { "s.Dn", "s.u0", "s.u1" });
        }
        // The obstacle fields are active all together or not at all, depending only on "ob.use".
        if (B(values, "ob.use")) keys.AddRange(new[] { "ob.x0", "ob.x1", "ob.y0", "ob.y1", "ob.z0", "ob.z1", "ob.e" });
        keys.Add("o.rot");
        // Distinct ensures each key appears only once in the returned list.
        return [.. keys.Distinct()];
    }

    /// <summary>当前形状／布局下在编辑面板中显示的字段（含开关、枚举与记录字段）。</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var style = Style(values);
        var square = IsSquare(values);
        // Unlike ActiveKeys, visibility ignores use toggles and sources. Toggles, enums and every
        // group's fields stay visible, so a dormant group can still be edited.
        var keys = new HashSet<string>(StringComparer.Ordinal) { "sh", "lay", "p.D", "p.t", "g.on", "g.w", "g.h", "c.on", "c.c", "o.pose", "o.rot" };
        // The shape chooses between the three square-only fields and "g.D".
        if (square) keys.UnionWith(new[] { "p.R", "g.L", "g.R" });
        else keys.Add("g.D");
        // The "u.c" toggle is shown only for style "RU".
        if (style == "RU") keys.Add("u.c");
        keys.UnionWith(HoleKeys(style));
        keys.UnionWith(new[] { "v.use", "v.src", "v.sh", "v.Lk", "v.dx", "v.dy", "v.rot" });
        // Vase dimension fields follow "v.sh" even while the vase group is off. E throws if that
        // row is absent.
        keys.UnionWith(E(values, "v.sh") == "square"
            ? new[] { "v.Li", "v.Lo", "v.Ri", "v.Ro" }
            : new[] { "v.Di", "v.Do" });
        keys.UnionWith(new[] { "s.use", "s.src", "s.hole", "s.d", "s.ox", "s.oy", "s.dep", "s.L", "s.nn", "s.Dn", "s.u0", "s.u1" });
        keys.UnionWith(new[] { "ob.use", "ob.x0", "ob.x1", "ob.y0", "ob.y1", "ob.z0", "ob.z1", "ob.e" });
        // Note and record fields for the evidence kinds are always visible, whatever the shape or
        // toggles.
        keys.Add("ck.note");
        keys.UnionWith(new[] { "pr.mat", "pr.dev", "pr.proc", "pr.obs" });
        keys.UnionWith(new[] { "as.mat", "as.dev", "as.proc", "as.vase", "as.cnt", "as.obs", "as.lim" });
        keys.UnionWith(new[] { "ev.mat", "ev.dev", "ev.proc", "ev.flower", "ev.place", "ev.test", "ev.when", "ev.wobble", "ev.obs", "ev.lim" });
        return keys;
    }

    /// <summary>字段在编辑面板中的位置（页、块）；定义表没有给出时按字段前缀归类。</summary>
    public static (string, string) PlaceOf(string key)
    {
        // A place defined in the definition table wins. Otherwise the key is reduced with BaseOf
        // and classified by its prefix.
        if (FlowerFrogTemplateDefinition.FieldPlace(key) is { } place) return place;
        key = FlowerFrogTemplateDefinition.BaseOf(key);
        // A key that begins with an evidence kind followed by a dot is placed on the "check" page,
        // in the block named after that kind.
        foreach (var kind in FlowerFrogTemplateDefinition.EvidenceKinds)
            if (key.StartsWith(kind + ".", StringComparison.Ordinal)) return ("check", kind);
        // Remaining toggles and enums are placed by explicit name. Anything unmatched falls back
        // to ("shape", "main").
        return key switch
        {
            "sh" or "lay" => ("shape", "main"),
            "g.on" => ("shape", "ring"),
            "u.c" or "c.on" => ("shape", "holes"),
            "v.sh" or "v.use" or "v.src" => ("mount", "vase"),
            "s.nn" or "s.use" or "s.src" or "s.hole" => ("mount", "stem"),
            "ob.use" => ("mount", "obst"),
            "o.pose" => ("check", "out"),
            _ => ("shape", "main"),
        };
    }

    /// <summary>
    /// "RZ" and "SZ" map to the "zones" group. Every other style string, unknown ones included,
    /// maps to "holes".
    /// </summary>
    public static string HoleGroup(string style) => style is "RZ" or "SZ" ? "zones" : "holes";

    /* ---------- 外形／布局切换：用户级输入可完全一致重建，休眠组不删除 ---------- */

    public static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // The result is a fresh dictionary with ordinal keys. Entries in changes overwrite or add
        // keys, and keys not mentioned, dormant groups included, survive unchanged. Neither input
        // dictionary is modified.
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) result[key] = value;
        return result;
    }

    /// <summary>稳定指纹：字典枚举顺序不参与（字段按 Ordinal 排序）；id.log 只是迁移审计，不是生成输入，不参与。</summary>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var text = new StringBuilder();
        // Entries are sorted ordinally, so two dictionaries with the same content give the same
        // string whatever their insertion order.
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // "id.log" is skipped, so appending a migration record changes neither this
            // fingerprint nor MigrationToken.
            if (key == "id.log") continue;
            text.Append(key).Append('=');
            // Values carry no type tag. Number 3 and integer 3 both print "3", and an enum and a
            // text with equal values print alike; InputKey tells these apart. Each entry ends with
            // U+001F, so {a: 3.5, b: true} gives "a=3.5", U+001F, "b=1", U+001F.
            text.Append(value switch
            {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateEnumValue e => e.Value,
                TemplateBooleanValue b => b.Value ? "1" : "0",
                TemplateTextValue t => t.Value,
                _ => "?",
            }).Append('\U0000001F');
        }
        return text.ToString();
    }

    /// <summary>输入变化检测用的**逐字**指纹：数值用往返格式（同值不同写法的数字字面串不同），
    /// 类型标签防止文本与数值串扰；包含全部字段。</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The 16 characters per entry only set the builder's starting capacity.
        var text = new StringBuilder(values.Count * 16);
        // Unlike Canonical, every field is included, "id.log" too, so any stored change alters
        // this key.
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            text.Append(key).Append('=');
            switch (value)
            {
                // Round-trip "R" formatting keeps distinct doubles distinct, and the 'n' and 'i'
                // tags keep number 3 apart from integer 3.
                case TemplateNumberValue n: text.Append('n').Append(n.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case TemplateIntegerValue i: text.Append('i').Append(i.Value.ToString(CultureInfo.InvariantCulture)); break;
                case TemplateEnumValue e: text.Append('e').Append(e.Value); break;
                case TemplateBooleanValue b: text.Append(b.Value ? "b1" : "b0"); break;
                // Text values are prefixed with their length, so "ab" becomes "t2:ab". A text
                // containing U+001F or "=" therefore cannot imitate a following entry.
                case TemplateTextValue t: text.Append('t').Append(t.Value.Length).Append(':').Append(t.Value); break;
                // A null entry appends only "?", because the type name of a null value is null.
                default: text.Append('?').Append(value?.GetType().Name); break;
            }
            text.Append('\U0000001F');
        }
        return text.ToString();
    }

    /// <summary>记录条件在当前输入下是否适用（条件表来自 definition 的 RecordConditions）。</summary>
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An unknown key, or a key not listed for this kind, never applies.
        var c = FlowerFrogTemplateDefinition.RecordConditions.FirstOrDefault(cond => cond.Item1 == key);
        if (c.Item1 is null || !FlowerFrogTemplateDefinition.ConditionIn(c, kind)) return false;
        // The tests below run in order, so specific keys are settled before the broad "v." and
        // "s." prefix rules.
        if (key == "p.R") return IsSquare(values);
        if (key == "x.zone") return Layout(values) == "zone";
        if (key == "x.ring") return RingOn(values);
        if (key == "c.c") return ChamferOn(values);
        if (key == "x.vase") return SourceOk(values, "v");
        // Every other "v." key, including the placement fields, applies whenever the vase group is
        // on. The "v.use" toggle itself falls through to the last line and always applies.
        if (key.StartsWith("v.", StringComparison.Ordinal) && key != "v.use") return B(values, "v.use");
        if (key.StartsWith("s.", StringComparison.Ordinal) && key != "s.use")
        {
            // Stem keys need the stem group. "s.d" additionally needs a usable source, and the
            // three node keys need "s.nn" to be "known".
            if (!B(values, "s.use")) return false;
            if (key == "s.d") return SourceOk(values, "s");
            return key is not ("s.Dn" or "s.u0" or "s.u1") || E(values, "s.nn") == "known";
        }
        // All remaining keys apply, except "x.ob", which needs the obstacle group.
        return key != "x.ob" || B(values, "ob.use");
    }

    /* ---------- 记录链接 ---------- */

    /// <summary>数字条件的取值：有原文即 #raw，未填即 #unk，否则为往返格式数字。</summary>
    static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw)
    {
        // Raw text wins even when a finite number is stored, so an invalid edit is recorded as
        // typed and not as the previous number.
        if (raw is not null && raw.TryGetValue(key, out var t)) return EvidenceRawPrefix + t;
        // An unfilled optional field becomes "#unk", never 0.
        if (!Filled(values, key)) return EvidenceUnknown;
        var v = N(values, key);
        // Finite values use round-trip text, so 0.1 stays "0.1". A non-finite stored value becomes
        // a "#raw:" token such as "#raw:NaN", so it never reads as a number.
        return double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : EvidenceRawPrefix + v.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the first 16 lowercase hex characters, which is 64 bits, of the SHA-256 hash of the
    /// UTF-8 text.
    /// </summary>
    static string Digest(string text) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
    /// <summary>
    /// Joins the tokens of the style's hole fields, without "zz." entries, with commas, then
    /// appends "|C" or "|noC" from "u.c". That toggle is read for every style, so its row must
    /// exist. For "RU" with 5, 6, 30 and 0 and "u.c" on, the hashed text is "5,6,30,0|C".
    /// </summary>
    public static string HolesSummary(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        return Digest(string.Join(",", HoleKeys(Style(values)).Where(k => !k.StartsWith("zz.", StringComparison.Ordinal)).Select(k => NumberToken(values, k, raw))) + "|" + (B(values, "u.c") ? "C" : "noC"));
    }
    /// <summary>
    /// The square ring summary covers four fields and the round one three. A raw entry on any of
    /// them changes the digest.
    /// </summary>
    public static string RingSummary(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = IsSquare(values) ? new[] { "g.L", "g.R", "g.w", "g.h" } : new[] { "g.D", "g.w", "g.h" };
        return Digest(string.Join(",", keys.Select(k => NumberToken(values, k, raw))));
    }
    /// <summary>
    /// The vase summary follows "v.sh", independently of the plate's own shape.
    /// </summary>
    public static string VaseSummary(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = E(values, "v.sh") == "square" ? new[] { "v.Li", "v.Lo", "v.Ri", "v.Ro" } : new[] { "v.Di", "v.Do" };
        return Digest(string.Join(",", keys.Select(k => NumberToken(values, k, raw))));
    }
    /// <summary>
    /// Hashes the seven "ob." axis tokens in ObstacleAxes order.
    /// </summary>
    public static string ObstacleSummary(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        return Digest(string.Join(",", ObstacleAxes.Select(q => NumberToken(values, "ob." + q, raw))));
    }

    /// <summary>一项记录条件的当前取值；不适用时为 #na。</summary>
    public static string RecordToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, FlowerFrogRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // A condition that does not apply returns "#na" before any value is read, so fields of
        // switched-off groups need not be present or valid.
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
        switch (key)
        {
            // 正式签名优先，其次用几何事实中的签名
            case "geo.body":
            {
                // A non-empty "body" entry in official wins. Next comes a non-empty
                // facts.BodySignature, and otherwise the token is "#unk".
                var official2 = official?.GetValueOrDefault("body");
                return official2 is { Length: > 0 } ? official2 : facts.BodySignature is { Length: > 0 } bs ? bs : EvidenceUnknown;
            }
            case "x.holes": return HolesSummary(values, raw);
            // The zone condition is a single number token: "zz.x" on square plates and "zz.r" on
            // round ones.
            case "x.zone": return NumberToken(values, IsSquare(values) ? "zz.x" : "zz.r", raw);
            case "x.ring": return RingSummary(values, raw);
            case "x.vase": return VaseSummary(values, raw);
            case "x.ob": return ObstacleSummary(values, raw);
            // A non-empty target-hole text is stored with a "hole:" prefix. RecordShow strips that
            // prefix before describing the hole.
            case "s.hole": return T(values, "s.hole") is { Length: > 0 } k ? "hole:" + k : EvidenceUnknown;
        }
        // Other number keys go through NumberToken. Remaining values become "true" or "false", the
        // enum value, or the text; empty text and other types become "#unk". A missing key throws
        // from the indexer.
        if (FlowerFrogTemplateDefinition.IsNumber(key)) return NumberToken(values, key, raw);
        return values[key] switch { TemplateBooleanValue b => b.Value ? "true" : "false", TemplateEnumValue e => e.Value, TemplateTextValue t => t.Value.Length == 0 ? EvidenceUnknown : t.Value, _ => EvidenceUnknown };
    }

    /// <summary>
    /// Returns one (name, token) pair per RecordKeys(kind) entry, in definition order. RecordLink
    /// stores exactly this list as the snapshot and signs it, and RecordState compares against it
    /// by name.
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> RecordCurrent(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var list = new List<(string, string)>();
        list.AddRange(FlowerFrogTemplateDefinition.RecordKeys(kind).Select(k => (k, RecordToken(values, k, facts, kind, raw, official))));
        return list;
    }

    /// <summary>SHA-256("F24"+kind+"1"+"|"+"1"+"|"+逐条“键=值”以 U+001F 连接)，小写十六进制。</summary>
    public static string RecordHash(IReadOnlyList<(string Name, string Value)> cond, string kind) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("F24" + kind + "1" + "|" + "1" + "|" + string.Join("\U0000001F", cond.Select(c => c.Name + "=" + c.Value)))));

    /// <summary>
    /// Writes the conditions as a compact JSON array of two-string arrays, for example
    /// [["a","1"],["b","#na"]], which RecordSnapshot parses back.
    /// </summary>
    public static string SnapshotJson(IReadOnlyList<(string Name, string Value)> cond)
    {
        using var stream = new MemoryStream();
        // The writer is disposed at the end of this block, before ToArray, so its buffered output
        // has been flushed into the stream.
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var (k, v) in cond) { writer.WriteStartArray(); writer.WriteStringValue(k); writer.WriteStringValue(v); writer.WriteEndArray(); }
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>读取当时条件快照（*.cond 的短 JSON 数组）；缺失或格式不符时为 null。</summary>
    public static IReadOnlyList<(string Name, string Value)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing row, a non-text value or an empty text all give null, which RecordState
        // reports as an unreadable snapshot.
        var raw = values.TryGetValue(kind + ".cond", out var v) && v is TemplateTextValue t ? t.Value : "";
        if (raw.Length == 0) return null;
        try
        {
            // Malformed JSON raises JsonException, which the handler below turns into null.
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            // The root must be an array. An object or a scalar is rejected outright.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
            var list = new List<(string, string)>();
            foreach (var pair in doc.RootElement.EnumerateArray())
            {
                // Each element must be exactly two strings. A single malformed pair rejects the
                // whole snapshot instead of being dropped, and duplicate names are kept for
                // callers to resolve.
                if (pair.ValueKind != System.Text.Json.JsonValueKind.Array || pair.GetArrayLength() != 2 ||
                    pair[0].ValueKind != System.Text.Json.JsonValueKind.String || pair[1].ValueKind != System.Text.Json.JsonValueKind.String) return null;
                list.Add((pair[0].GetString()!, pair[1].GetString()!));
            }
            return list;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>从 ck.lk 中读出记录时的检查规则版本（ckRule=）；没有或无法解析时为 null。</summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing or non-text "ck.lk" becomes an empty string, which contains no rule.
        var lk = values.TryGetValue("ck.lk", out var v) && v is TemplateTextValue t ? t.Value : "";
        // For "fmt=1;geo=ab;n=12;ckRule=1" the result is 1. A "ckRule=" part that does not parse
        // as an integer is skipped, and later parts are still tried.
        foreach (var part in lk.Split(';'))
            if (part.StartsWith("ckRule=", StringComparison.Ordinal) && int.TryParse(part[7..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rule)) return rule;
        return null;
    }

    /// <summary>
    /// Compares the saved condition snapshot with the conditions computed now and returns the
    /// evidence state with its changes, missing conditions and broken reason. RelinK, labels and
    /// explanations all start from this result.
    /// </summary>
    public static FlowerFrogEvidence RecordState(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The link text is carried into every result, unverified ones included, for display.
        var lk = values.TryGetValue(kind + ".lk", out var v) && v is TemplateTextValue t ? t.Value : "";
        // A rule version is extracted only for recorded software-check ("ck") records. Other kinds
        // get null.
        var rule = kind == "ck" && E(values, "ck.st") == "rec" ? CheckRuleOf(values) : null;
        // Any state other than "rec", including "none" from RecordUnlink, yields "unverified", and
        // nothing else is read.
        if (E(values, kind + ".st") != "rec")
            return new FlowerFrogEvidence(kind, "unverified", Array.Empty<FlowerFrogEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, null);
        var cond = RecordCurrent(values, facts, kind, raw, official);
        var snapshot = RecordSnapshot(values, kind);
        var formatText = T(values, kind + ".fmt");
        // The format must be exactly "1". The format-0 fixture or an empty value marks the record
        // as broken.
        var formatOk = formatText == "1";
        var broken = ""; var changes = new List<FlowerFrogEvidenceChange>(); var missing = new List<(string, string, string)>();
        // Only conditions belonging to this kind are compared, and they are visited in definition
        // order.
        var conditions = FlowerFrogTemplateDefinition.RecordConditions.Where(c => FlowerFrogTemplateDefinition.ConditionIn(c, kind)).ToArray();
        if (snapshot is null)
        {
            // Without a readable snapshot nothing can be compared, so every condition applicable
            // now is listed as missing.
            broken = Phrase("ev.unreadable");
            foreach (var c in conditions)
                if (cond.First(x => x.Name == c.Item1).Value != EvidenceNotApplied) missing.Add((c.Item1, c.Item2, c.Item3));
        }
        else
        {
            // The signature is checked only when the format is recognized. RecordHash is
            // recomputed over the snapshot as saved, not over the current tokens.
            if (!formatOk) broken = Phrase("ev.format", formatText.Length == 0 ? "—" : formatText);
            else if (RecordHash(snapshot, kind) != T(values, kind + ".sig")) broken = Phrase("ev.hashMismatch");
            // If a name occurs more than once in the snapshot, its first value is used.
            var saved = snapshot.GroupBy(p => p.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
            foreach (var c in conditions)
            {
                var now = cond.First(x => x.Name == c.Item1).Value;
                // A condition absent from the snapshot counts as missing unless it is "#na" now. A
                // present condition whose token differs becomes a change carrying both tokens.
                if (!saved.TryGetValue(c.Item1, out var before))
                { if (now != EvidenceNotApplied) missing.Add((c.Item1, c.Item2, c.Item3)); continue; }
                if (before != now) changes.Add(new FlowerFrogEvidenceChange(c.Item1, c.Item2, c.Item3, before, now));
            }
        }
        // Precedence: any change makes the record "stale", even if it is also broken or has
        // missing conditions. Otherwise a broken reason or missing conditions make it
        // "incomplete", and only a clean match is "record". A snapshot lacking one applicable key,
        // with no differing tokens, is therefore incomplete.
        return changes.Count > 0 ? new FlowerFrogEvidence(kind, "stale", changes, missing, broken, lk, rule)
            : broken.Length > 0 || missing.Count > 0 ? new FlowerFrogEvidence(kind, "incomplete", changes, missing, broken, lk, rule)
            : new FlowerFrogEvidence(kind, "record", Array.Empty<FlowerFrogEvidenceChange>(), Array.Empty<(string, string, string)>(), "", lk, rule);
    }

    /// <summary>
    /// Turns a stored token into display text. The checks run in order, so evidence tokens are
    /// handled before key-specific formatting.
    /// </summary>
    public static string RecordShow(string key, string token)
    {
        if (token is null) return Phrase("ev.notSaved");
        if (token == EvidenceNotApplied) return Phrase("ev.na");
        // The wording for "#unk" depends on the key: geometry and summary keys, "v.Lk", or the
        // general "not entered" text.
        if (token == EvidenceUnknown) return key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal) ? Phrase("ev.noGeo") : key == "v.Lk" ? Phrase("ev.lkEmpty") : Phrase("ev.unk");
        // "s.hole" is resolved before the raw-prefix test, because its tokens carry the "hole:"
        // prefix instead.
        if (key == "s.hole") return token.StartsWith("hole:", StringComparison.Ordinal) ? FlowerFrogHoles.KeyDescription(token[5..]) : token;
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        // Geometry and summary digests are shortened to their first 8 characters; the numeric
        // "x.zone" token is excluded from this shortening.
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal) && key != "x.zone") return token.Length > 8 ? token[..8] : token;
        if (token == "true") return Phrase("ev.yes");
        if (token == "false") return Phrase("ev.no");
        // Number tokens are parsed again and shown with four digits, so "12.345678" becomes
        // "12.3457". Text that does not parse is shown unchanged.
        if (FlowerFrogTemplateDefinition.IsNumber(key) || key == "x.zone") return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? R(v, 4) : token;
        // Enum tokens map to phrase keys built from the token, such as "shape.square". A token
        // with no matching phrase key makes Phrase throw.
        return key switch
        {
            "sh" or "v.sh" => Phrase("shape." + token),
            "lay" => Phrase("layout." + token),
            "v.src" or "s.src" => Phrase("src." + token),
            "s.nn" => Phrase("node." + token),
            "o.pose" => Phrase("pose." + token),
            "pr.mat" or "as.mat" or "ev.mat" => token == "other" ? Phrase("evmat.other") : token,
            _ => token,
        };
    }

    public static string RecordWhy(FlowerFrogEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var parts = new List<string>();
        // Changes are grouped by Group. Each group becomes one phrase listing "name from → to",
        // with both sides rendered by RecordShow.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
            parts.Add(Phrase("ev.group", group.Key, string.Join(ListSeparator, group.Select(c => Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To))))));
        var clauses = new List<string>();
        // When there are changes, the broken reason is not shown, and missing names follow as an
        // extra clause.
        if (parts.Count > 0)
        {
            var why = Phrase("ev.changes", string.Join(ClauseSeparator, parts));
            if (evidence.Missing.Count > 0) why += ClauseSeparator + Phrase("ev.missingAlso", string.Join(ListSeparator, evidence.Missing.Select(x => x.Name)));
            clauses.Add(why);
        }
        else
        {
            // Without changes, the broken reason and the missing list each become a separate
            // clause. The result is empty when there is nothing to explain.
            if (evidence.Broken.Length > 0) clauses.Add(evidence.Broken);
            if (evidence.Missing.Count > 0) clauses.Add(Phrase("ev.missing", string.Join(ListSeparator, evidence.Missing.Select(x => x.Name))));
        }
        return string.Join(ClauseSeparator, clauses);
    }

    public static string RecordLabel(FlowerFrogEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The lead phrase key is "rec.<kind>.<state>", for example "rec.pr.stale".
        var lead = Phrase("rec." + evidence.Kind + "." + evidence.State);
        var why = RecordWhy(evidence);
        // A full label puts the explanation in brackets after the lead. A "ck" record in any state
        // other than unverified or na, whose rule is not 1 or is unknown, also gets a rule note; 1
        // is the value RecordLink writes.
        string text = full && why.Length > 0 ? Phrase("ev.labelWhy", lead, why) : lead;
        // 记录时的检查规则版本与当前版本不同（或未记录）时附上说明
        if (evidence.Kind == "ck" && evidence.State is not ("unverified" or "na") && evidence.CheckRule != 1)
            text += Phrase("ev.ckRule", evidence.CheckRule?.ToString(CultureInfo.InvariantCulture) ?? Phrase("ev.ckRuleMissing"));
        return text;
    }

    /// <summary>
    /// Writes the five hidden rows together: state "rec", format "1", snapshot JSON, a signature
    /// over the same list, and link text capped at 1600 characters. Because the signature and
    /// snapshot come from one list, RecordState finds them consistent and reports "record" until
    /// the inputs change.
    /// </summary>
    static Dictionary<string, TemplateParameterValue> LinkPatch(string kind, IReadOnlyList<(string Name, string Value)> cond, string lk) =>
        new(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue("1"),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind)),
            [kind + ".lk"] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk),
        };

    /// <summary>按当前有效输入和几何身份生成记录链接补丁（状态、格式、条件快照、签名与标签）；
    /// 几何无效或仍有无效原文时为 null。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordLink(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogRecordFacts facts, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // No link is made when the geometry facts are invalid or any invalid typed text remains,
        // so a new record never captures "#raw:" tokens.
        if (!facts.Valid || raw is { Count: > 0 }) return null;
        // raw is known to be empty at this point, so null is passed and numbers come from stored
        // values.
        var cond = RecordCurrent(values, facts, kind, null, official);
        // Returns a condition's token shortened to 16 characters. Evidence tokens and tokens of 16
        // characters or fewer stay whole, and an absent key gives an empty string.
        string Short(string key)
        {
            var t = cond.FirstOrDefault(g => g.Name == key).Value;
            // # 开头的值是证据词（#na／#unk／#raw:），不截断。
            return t is null || t.Length <= 16 || t.StartsWith('#') ? cond.FirstOrDefault(h => h.Name == key).Value ?? "" : t[..16];
        }
        var body = Short("geo.body");
        // For kind "pr" with 10 conditions and body "0123456789abcdef0123", the link text is
        // "fmt=1;geo=0123456789abcdef;n=10". For "ck", semicolons in the summary become full-width
        // commas, so the ';' split in CheckRuleOf keeps its parts intact.
        var lk = "fmt=" + "1" + ";geo=" + body + ";n=" + cond.Count.ToString(CultureInfo.InvariantCulture) +
            (kind == "ck" ? ";ckRule=" + "1" + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") : "") +
            (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, cond, lk);
    }

    /// <summary>生成格式 0 的旧记录测试样本（去掉旧格式没有的条件键）；只用于测试。</summary>
    public static Dictionary<string, TemplateParameterValue> LegacyRecordFixture(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogRecordFacts facts, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Drops the conditions that format-0 records did not have. The patch below then sets
        // format "0", so RecordState reports an unrecognized format and lists dropped conditions
        // that apply now as missing.
        var cond = RecordCurrent(values, facts, kind).Where(c => !FlowerFrogTemplateDefinition.LegacyMissingKeys.Contains(c.Name)).ToList();
        var patch = LinkPatch(kind, cond, "fmt=0;n=" + cond.Count.ToString(CultureInfo.InvariantCulture) + (kind == "ck" ? ";ckRule=0" : "") + ";fixture=legacy");
        patch[kind + ".fmt"] = new TemplateTextValue("0");
        return patch;
    }

    /// <summary>显式‘重新链接’：只在记录已失效或不完整时产出补丁，并把旧状态存入 *.prev。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogRecordFacts facts, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Only "stale" or "incomplete" evidence reaches RecordLink; every other state returns
        // null.
        var evidence = RecordState(values, facts, kind, raw, official);
        if (evidence.State is "record" or "unverified" or "na") return null;
        // RecordLink can still decline because of invalid geometry or leftover typed text. No
        // patch is produced then.
        var patch = RecordLink(values, facts, kind, info, raw, official, summary);
        if (patch is null) return null;
        // The previous state, the old link text and the explanation are joined with '|' and stored
        // in "<kind>.prev", capped at 8000 characters. T requires the link row to exist.
        var prev = evidence.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(evidence);
        patch[kind + ".prev"] = new TemplateTextValue(prev.Length > 8000 ? prev[..8000] : prev);
        return patch;
    }
    /// <summary>
    /// Only the state is set to "none". The snapshot, signature and link rows are left in place,
    /// and RecordState reports such a record as unverified.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind) => new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };
    /// <summary>把当时条件快照写成按组归并的短文；不适用项、记录自身字段与 *.use 开关只计数不列出。</summary>
    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing or unreadable snapshot gives a fixed phrase instead of a count.
        var snapshot = RecordSnapshot(values, kind);
        if (snapshot is null) return Phrase("ev.noSnapshot");
        // If a name occurs more than once in the snapshot, its first value is used.
        var saved = snapshot.GroupBy(p => p.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
        var non = 0; var groups = new List<(string Group, List<string> Items)>();
        foreach (var cond in FlowerFrogTemplateDefinition.RecordConditions.Where(cond => FlowerFrogTemplateDefinition.ConditionIn(cond, kind)))
        {
            // The count covers every saved condition of this kind, including those filtered from
            // the listing just below.
            if (!saved.TryGetValue(cond.Item1, out var before)) continue;
            non++;
            // Not-applicable conditions, fields of the evidence kinds themselves and ".use"
            // toggles are counted but not listed.
            if (before == EvidenceNotApplied || FlowerFrogTemplateDefinition.EvidenceKinds.Any(k => cond.Item1.StartsWith(k + ".", StringComparison.Ordinal)) || cond.Item1.EndsWith(".use", StringComparison.Ordinal)) continue;
            // Groups appear in the order they are first met. The tuple is a copy, but it shares
            // its list with the stored entry, so adding to group.Items also updates that entry.
            var group = groups.FirstOrDefault(g => g.Group == cond.Item3);
            if (group.Items is null) { group = (cond.Item3, new List<string>()); groups.Add(group); }
            group.Items.Add(cond.Item2 + " " + RecordShow(cond.Item1, before));
        }
        // The result is the count followed by the groups, each group's items joined with " / ".
        return Phrase("ev.condText", non, string.Join("；", groups.Select(g => g.Group + " " + string.Join(" / ", g.Items))));
    }

    /// <summary>复制专用：清空 id.log 与各记录的隐藏行，记录状态改为 none。</summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        // Returns a patch to be applied to a copied instance: "id.log" is emptied, and each
        // evidence kind gets state "none" and blank hidden rows.
        var result = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["id.log"] = new TemplateTextValue("") };
        foreach (var kind in FlowerFrogTemplateDefinition.EvidenceKinds)
        {
            result[kind + ".st"] = new TemplateEnumValue("none");
            foreach (var suffix in FlowerFrogTemplateDefinition.RecordHiddenSuffixes) result[kind + "." + suffix] = new TemplateTextValue("");
        }
        return result;
    }

    /* ---------- 身份规则分流（纯函数，无文件）---------- */

    public static FlowerFrogIdentityState IdentityDecide(int rule, bool structureValid, IReadOnlyDictionary<string, string> saved, Func<int, IReadOnlyDictionary<string, string>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // An unknown rule is reported with the "missing" reason when it is zero or below, and with
        // the "unknown rule" reason otherwise. The current-rule rebuild runs only when the
        // structure is valid.
        if (!FlowerFrogGeometryRules.IsKnown(rule))
            return new FlowerFrogIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule", !structureValid, saved, null, structureValid ? rebuild(FlowerFrogGeometryRules.Current) : null);
        // An invalid structure returns without calling rebuild at all.
        if (!structureValid)
            return new FlowerFrogIdentityState("invalid", rule, "id.why.invalid", true, saved, null, null);
        // The saved identity must be non-empty, and every value must be 64 hex digits. Otherwise
        // the state is unknown, and only a current-rule preview is built.
        if (saved.Count == 0 || saved.Values.Any(s => !IsFingerprint(s)))
            return new FlowerFrogIdentityState("unknown", rule, "id.why.savedMissing", false, saved, null, rebuild(FlowerFrogGeometryRules.Current));
        var rebuilt = rebuild(rule);
        // rebuild runs at most twice. The current-rule result is reused when the recorded rule is
        // already current.
        var currentRebuilt = rule == FlowerFrogGeometryRules.Current ? rebuilt : rebuild(FlowerFrogGeometryRules.Current);
        // The rebuilt and saved dictionaries must match exactly, with the same keys and equal
        // values; a null rebuild also counts as a mismatch.
        if (rebuilt is null || saved.Any(p => rebuilt.GetValueOrDefault(p.Key) != p.Value) || rebuilt.Keys.Any(k => !saved.ContainsKey(k)))
            return new FlowerFrogIdentityState("unknown", rule, "id.why.mismatch", false, saved, rebuilt, currentRebuilt);
        // A match under an older rule becomes "pending", and a match under the current rule
        // becomes "normal" with an empty reason.
        if (rule != FlowerFrogGeometryRules.Current)
            return new FlowerFrogIdentityState("pending", rule, "id.why.pending", false, saved, rebuilt, currentRebuilt);
        return new FlowerFrogIdentityState("normal", rule, "", false, saved, rebuilt, currentRebuilt);
    }

    /// <summary>64 位十六进制指纹。</summary>
    public static bool IsFingerprint(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>版本推进计划：生成输入变化或确认迁移时当前实例 +1；
    /// 有当时签名或确认迁移的成员地板 +1；没有地板的成员从 1 开始。</summary>
    public static FlowerFrogVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed, IReadOnlyDictionary<string, (int? Floor, bool HadSignature)> members)
    {
        // Example: with instance 4, no parameter change, migration confirmed, and a member with
        // floor 2 and no signature, the member plans (2, 3, true) and the instance goes from 4 to
        // 5. A member without a floor always plans (1, 1, false).
        ArgumentNullException.ThrowIfNull(members);
        var next = new Dictionary<string, (int, int, bool)>(StringComparer.Ordinal);
        foreach (var (key, m) in members)
            next[key] = m.Floor is { } f
                ? (f, f + (m.HadSignature || migrationConfirmed ? 1 : 0), migrationConfirmed && !m.HadSignature)
                : (1, 1, false);
        return new FlowerFrogVersionPlan(instance, instance + ((parametersChanged || migrationConfirmed) ? 1 : 0), next);
    }

    /// <summary>
    /// Hashes "confirm" or "edit|" plus the canonical draft, then the sorted saved pairs, the rule
    /// and the instance, and keeps 32 hex characters. With no draft, saved {b: "y", a: "x"}, rule 3
    /// and instance 7, the hashed text is "confirm|a:x,b:y|3|7".
    /// </summary>
    public static string MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft, IReadOnlyDictionary<string, string> saved, int rule, int instance) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
            (draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|" +
            string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value)) + "|" +
            rule.ToString(CultureInfo.InvariantCulture) + "|" + instance.ToString(CultureInfo.InvariantCulture))))[..32];

    /* ---------- 迁移记录 ---------- */

    /// <summary>解析 id.log 中的迁移记录；格式不符时返回空表与 false。</summary>
    public static (IReadOnlyList<FlowerFrogMigration> Records, bool Valid) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Returns an integer only for a JSON number that fits Int32. A missing property, null, 2.5
        // or 3e10 all give null.
        static int? I(System.Text.Json.JsonElement o, string name) =>
            o.TryGetProperty(name, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number && e.TryGetInt32(out var n) ? n : null;
        // Only the JSON literals true and false count. Strings such as "true" give null.
        static bool? Bo(System.Text.Json.JsonElement o, string name) =>
            o.TryGetProperty(name, out var e) && e.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False ? e.GetBoolean() : null;

        ArgumentNullException.ThrowIfNull(values);
        var raw = values.TryGetValue("id.log", out var v) && v is TemplateTextValue t ? t.Value : "";
        // A missing or empty log is valid and has no records.
        if (raw.Length == 0) return (Array.Empty<FlowerFrogMigration>(), true);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            // If the root or any record or member is malformed, the whole log is invalid and the
            // list is empty; bad entries are not skipped.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return (Array.Empty<FlowerFrogMigration>(), false);
            var list = new List<FlowerFrogMigration>();
            foreach (var o in doc.RootElement.EnumerateArray())
            {
                if (o.ValueKind != System.Text.Json.JsonValueKind.Object || StringAt(o, "at") is not { } at || StringAt(o, "how") is not { } how ||
                    I(o, "r1") is not int r1 || I(o, "v0") is not int v0 || I(o, "v1") is not int v1 ||
                    !o.TryGetProperty("m", out var m) || m.ValueKind != System.Text.Json.JsonValueKind.Object) return (Array.Empty<FlowerFrogMigration>(), false);
                // Member tuples are filled from g0, g1, same, b0 and b1, in that order. A repeated
                // member name keeps its last occurrence.
                var members = new Dictionary<string, (string From, string To, bool Same, int Floor, int Instance)>(StringComparer.Ordinal);
                foreach (var p in m.EnumerateObject())
                {
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Object || StringAt(p.Value, "g0") is not { } g0 || StringAt(p.Value, "g1") is not { } g1 ||
                        Bo(p.Value, "same") is not bool same || I(p.Value, "b0") is not int b0 || I(p.Value, "b1") is not int b1) return (Array.Empty<FlowerFrogMigration>(), false);
                    members[p.Name] = (g0, g1, same, b0, b1);
                }
                // r0 可为 null
                list.Add(new FlowerFrogMigration(at, how, I(o, "r0"), r1, v0, v1, members));
            }
            return (list, true);
        }
        catch (System.Text.Json.JsonException) { return (Array.Empty<FlowerFrogMigration>(), false); }
    }

    // 读取字符串属性；缺失或不是字符串时为 null
    internal static string? StringAt(System.Text.Json.JsonElement o, string name) => o.TryGetProperty(name, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null;

    /// <summary>追加一条记录：保留最近八条、总长 8000 以内，超限删最旧；返回新的 id.log 文本。</summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // An invalid log reads as empty, so it is replaced by the new record alone. At most the
        // last eight records are kept.
        var list = MigrationLog(values).Records.Append(record).TakeLast(8).ToList();
        // Serializes the records, and while the text exceeds 8000 characters, drops the oldest
        // record and serializes again.
        while (true)
        {
            using var stream = new MemoryStream();
            using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var record2 in list)
                {
                    writer.WriteStartObject();
                    writer.WriteString("at", record2.At); writer.WriteString("how", record2.How);
                    // A null starting rule is written as JSON null, which MigrationLog reads back
                    // as null.
                    if (record2.RuleFrom is { } rf) writer.WriteNumber("r0", rf); else writer.WriteNull("r0");
                    writer.WriteNumber("r1", record2.RuleTo); writer.WriteNumber("v0", record2.InstanceFrom); writer.WriteNumber("v1", record2.InstanceTo);
                    writer.WriteStartObject("m");
                    // Members are written in ordinal key order, so equal records always serialize
                    // to the same text.
                    foreach (var (name, member) in record2.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        writer.WriteStartObject(name);
                        writer.WriteString("g0", member.From); writer.WriteString("g1", member.To); writer.WriteBoolean("same", member.Same);
                        writer.WriteNumber("b0", member.Floor); writer.WriteNumber("b1", member.Instance);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject(); writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            var text = Encoding.UTF8.GetString(stream.ToArray());
            // Returns once the text fits or only one record is left, so a single oversized record
            // is still returned whole.
            if (text.Length <= 8000 || list.Count <= 1) return text;
            list.RemoveAt(0);
        }
    }

    /* ---------- 切换计划 ---------- */

    public static Dictionary<string, TemplateParameterValue> SwitchedValues(IReadOnlyDictionary<string, TemplateParameterValue> values, string toStyle)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Only "sh" and "lay" change. Hole fields of the old style stay dormant in the dictionary
        // and are restored if the style is switched back.
        return Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["sh"] = new TemplateEnumValue(FlowerFrogTemplateDefinition.ShapeOf(toStyle)),
            ["lay"] = new TemplateEnumValue(FlowerFrogTemplateDefinition.LayoutOf(toStyle)),
        });
    }

    /// <summary>
    /// Both styles are shown by their display names, taken from the definition.
    /// </summary>
    public static string SwitchTitle(string from, string to) => Phrase("switch.title", FlowerFrogTemplateDefinition.StyleName(from), FlowerFrogTemplateDefinition.StyleName(to));

    public static List<string> SwitchLines(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The source style is read from the current values; the target is the style passed in.
        var from = Style(values);
        var shape = FlowerFrogTemplateDefinition.ShapeOf(from);
        var toShape = FlowerFrogTemplateDefinition.ShapeOf(to);
        var layout = FlowerFrogTemplateDefinition.LayoutOf(from);
        var toLayout = FlowerFrogTemplateDefinition.LayoutOf(to);
        // Each part reports "from → to" when it differs and a fixed "unchanged" phrase otherwise.
        var shapeText = shape != toShape ? Phrase("switch.shape", FlowerFrogTemplateDefinition.ShapeName(shape), FlowerFrogTemplateDefinition.ShapeName(toShape)) : Phrase("switch.shapeSame");
        var layoutText = layout != toLayout ? Phrase("switch.layout", FlowerFrogTemplateDefinition.LayoutName(layout), FlowerFrogTemplateDefinition.LayoutName(toLayout)) : Phrase("switch.layoutSame");
        // The dormant line names at most the first four hole fields of the old style. Switching
        // away from "RU" lists the labels of all four "u." fields.
        return [Phrase("switch.head", shapeText, layoutText),
            Phrase("switch.body"),
            Phrase("switch.dormant", FlowerFrogTemplateDefinition.StyleName(from), string.Join("、", HoleKeys(from).Take(4).Select(Label)))];
    }

    public static List<string> UseSwitchLines(string key, bool on)
    {
        // Only "g.on", "c.on" and "u.c" use the structural phrases; every other key uses the
        // reference phrases.
        bool structure = key is "g.on" or "c.on" or "u.c";
        // Phrase keys "use.<key>" and "use.<key>.what" must exist for the key passed in, otherwise
        // Phrase throws.
        string title = Phrase("use." + key), why = Phrase("use." + key + ".what");
        return [on ? Phrase(structure ? "use.onStructure" : "use.onRef", title, why) : Phrase(structure ? "use.offStructure" : "use.offRef", title, why)];
    }

    /// <summary>
    /// The phrase table is built on first access and shared afterwards.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    /// <summary>
    /// ExecutionAndPublication lets exactly one thread run BuildPhrases while any concurrent
    /// callers wait for the same table.
    /// </summary>
    static readonly Lazy<Dictionary<string, string>> LazyPhrases = new(BuildPhrases, LazyThreadSafetyMode.ExecutionAndPublication);
    static Dictionary<string, string> BuildPhrases()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Add throws on a key repeated across the four arrays, so a duplicate phrase key fails on
        // the first Phrase call.
        foreach (var (key, text) in BasePhrases.Concat(IssuePhrases).Concat(GeometryPhrases).Concat(StatusPhrases)) result.Add(key, text);
        foreach (var (code, message) in IssuePhrases)
        {
            // 为每条问题消息另存消息头（head.<code>），只在消息头不同于整条且不只是占位符时
            var head = Head(message);
            // A head is stored only when it is shorter than the message and contains text beyond
            // placeholders. For "{0}：{1}" the head "{0}" strips to nothing, so no "head." entry is
            // added.
            if (head != message && head.Length > 0 && Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0) result["head." + code] = head;
        }
        return result;
    }

    /// <summary>按键取文本，有参数时以不变区域格式化；double 参数按四位小数显示。</summary>
    public static string Phrase(string key, params object[] args)
    {
        // A missing key throws KeyNotFoundException from the dictionary indexer.
        var template = Phrases[key]; // 遗漏翻译必须暴露为缺键，绝不回退旧英文
        // Formatting uses the invariant culture. Boxed doubles are rendered first with R(d, 4), so
        // 0.123456 shows "0.1235" and NaN shows "—"; other argument types pass through unchanged.
        return args.Length == 0 ? template : string.Format(CultureInfo.InvariantCulture, template,
            args.Select(a => a is double d ? R(d, 4) : a).ToArray());
    }

    /// <summary>
    /// Field, enum, switch, use-toggle, evidence, record-state, identity, automatic-change and
    /// suggestion text, grouped by key prefix. RecordLabel needs "rec.&lt;kind&gt;.&lt;state&gt;"
    /// for each kind and state it can produce, and keys must be unique across all four arrays.
    /// </summary>
    private static readonly (string Key, string Text)[] BasePhrases =
    {
        ("field.required", "请输入数值（必填）"), ("field.format", "格式错误：「{0}」不是数字（原文保留，不改成 0 或旧值）"), ("field.integer", "请输入整数（原文「{0}」保留，不四舍五入）"), ("field.negative", "不能为负数（原值保留，不夹成合法值）"), ("field.range", "超出本轮候选支持域 {0}…{1} {2}（原值保留，不夹成合法值）"),
        ("shape.round", "圆形"), ("shape.square", "方形"), ("layout.uni", "均布孔"), ("layout.zone", "分区孔"), ("src.demo", "示例"), ("src.meas", "用户实测"), ("src.unk", "未知"), ("src.unrec", "来源未记录／待确认"), ("node.none", "无加粗段"), ("node.known", "已知加粗段"), ("node.unk", "有加粗段，尺寸未知"),
        ("pose.top", "上表面贴床（定位圈朝上）"), ("pose.bottom", "下表面贴床（定位圈朝下）"),
        ("pose.top.sup", "盘体上表面贴床，定位圈是竖直壁、向上生长，无悬垂；孔口倒角在贴床面上（对贴床面的影响待切片确认）"),
        ("pose.bottom.sup", "定位圈端面贴床，盘体在定位圈之外的部分悬空（悬垂宽度见输出说明），可能需要支撑——由切片与实物决定，不预填“免支撑”"),
        ("device.name", "当前机型 · 名义 {0}×{1}×{2}"),
        ("zone.center", "中心区"), ("zone.outer", "外围区"), ("zone.left", "左区"), ("zone.right", "右区"),
        ("hole.zoneName", "{0} {1}（⌀{2}）"), ("hole.centerName", "中心孔 {0}（⌀{1}）"), ("hole.name", "{0}（⌀{1}）"), ("hole.rowCol", "第 {0} 行第 {1} 列"), ("hole.ring", "圆周第 {0} 孔（自起始角逆时针）"), ("hole.ringOuter", "外围区圆周第 {0} 孔（自起始角逆时针）"), ("hole.ringCenter", "中心区圆周第 {0} 孔（自起始角逆时针）"),
        ("hole.zc", "中心区中心孔"), ("hole.center", "盘心"), ("hole.none", "（未选）"), ("hole.option", "{0} · {1}"),
        ("holeKey.grid", "{0} 第 {1} 行第 {2} 列（{3}）"), ("holeKey.zoneGridL", "{0} 左区第 {1} 行第 {2} 列"), ("holeKey.zoneGridR", "{0} 右区第 {1} 行第 {2} 列"),
        ("holeKey.zc", "{0} 中心区中心孔（Z1）"), ("holeKey.center", "{0} 中心孔 C"), ("holeKey.ring", "{0} 圆周第 {1} 孔（{2}）"), ("holeKey.ringCenter", "{0} 中心区圆周第 {1} 孔（{2}）"), ("holeKey.ringOuter", "{0} 外围区圆周第 {1} 孔（{2}）"), ("holeKey.bad", "{0}（无法识别的孔标识）"),
        ("switch.title", "切换外形／孔位：{0} → {1}"), ("switch.shape", "外形：{0} → {1}"), ("switch.shapeSame", "外形不变"), ("switch.layout", "孔位布局：{0} → {1}"), ("switch.layoutSame", "孔位布局不变"),
        ("switch.head", "{0}；{1}（几何同一事务提交，一步撤销）"), ("switch.body", "定位盘 body：编号保留，几何整体改写；分区只是孔位组织方式，不产生分隔墙或额外打印件"), ("switch.dormant", "休眠保留：{0} 的专属参数（{1}…）原值保留，切回时恢复并重新校验"),
        ("switch.refLost", "注意：花茎目标孔「{0}」（中心 ({1}, {2})）在新布局中不存在——切换后引用失效，保留原引用，需要重新选择{3}"), ("switch.refLost.2", "注意：花茎目标孔「{0}」在新布局中不存在——切换后引用失效，保留原引用，需要重新选择{1}"),
        ("switch.sameId", "（新布局里也有显示编号 {0} 的孔，但它是另一个孔，不自动改指）"), ("switch.noRebind", "（不改指同名、相邻或第一个孔）"),
        ("switch.vase", "注意：瓶口参考为{0}，与新盘体外形不同——按真实几何检查（不把方瓶口圆化），不自动改瓶口参考"),
        ("switch.envelope", "完整外形：{0} → {1}；孔数 {2} → {3}"), ("switch.dormantInput", "休眠字段中仍有待处理输入：{0}（不被静默清掉）"), ("switch.todo", "切换后需处理：{0}"), ("switch.ok", "切换后可直接生成"), ("switch.refOk", "切换后可生成定位盘；花茎检查须先重新选择目标孔（引用失效期间为未确认，不是通过）"),
        // 可选组开关说明（onStructure／offStructure 用于一体定位圈、孔口倒角、中心孔）
        ("use.v.use", "瓶口参考"), ("use.v.use.what", "瓶口支撑、定位圈配合与盘下空间"), ("use.s.use", "花茎参考"), ("use.s.use.what", "花茎穿入与取出"), ("use.ob.use", "瓶内障碍"), ("use.ob.use.what", "定位圈放入／取下与花茎穿入／取出"),
        ("use.g.on", "一体下定位圈"), ("use.g.on.what", "定位圈配合与横向定位（几何会改变）"), ("use.c.on", "孔口倒角"), ("use.c.on.what", "孔口圆锥面与按倒角后孔口计算的连料（几何会改变）"), ("use.u.c", "中心孔"), ("use.u.c.what", "中心孔（几何会改变）"),
        ("use.onRef", "重新采用{0}：{1}立即重新检查（原值原样保留）"), ("use.onStructure", "重新开启{0}：{1}立即重新检查（原值原样保留）"),
        ("use.offRef", "{0}原值保留；{1}变为“未采用”（不是通过）；相关记录按条件重新判断（不自动重新链接）"), ("use.offStructure", "{0}原值保留；{1}变为“关闭”；相关记录按条件重新判断（不自动重新链接）"),
        // 记录证据
        ("ev.na", "不适用／未采用"), ("ev.unk", "未输入"), ("ev.noGeo", "无有效几何"), ("ev.lkEmpty", "未知（留空）"), ("ev.notSaved", "（旧记录未保存）"), ("ev.raw", "「{0}」（无效原文）"),
        ("ev.yes", "是"), ("ev.no", "否"), ("evmat.other", "其他"), ("ev.group", "{0}：{1}"),
        ("ev.change", "{0} {1} → {2}"), ("ev.changes", "记录时 → 当前：{0}"), ("ev.missing", "历史条件不完整：记录没有保存 {0}（不按当前值倒填；适用性待确认）"), ("ev.missingAlso", "另：记录缺少 {0}"),
        ("ev.unreadable", "记录没有可读的条件快照"), ("ev.hashMismatch", "记录快照校验不符"), ("ev.format", "记录格式 {0} 无法识别"), ("ev.labelWhy", "{0}（{1}）"),
        ("ev.noSnapshot", "（没有可读的条件快照）"), ("ev.condText", "{0} 项 · {1}"), ("ev.ckRule", "（检查口径版本 {0}；当时结论保留原文，当前结论以本次检查为准）"), ("ev.ckRuleMissing", "未记录"),
        // 记录名称与状态
        ("recName.ck", "软件检查记录"), ("recName.pr", "实际打印记录"), ("recName.as", "实物落位／插取记录"), ("recName.ev", "实物使用记录"),
        ("rec.ck.unverified", "无软件检查记录"), ("rec.ck.record", "软件检查记录适用于当前条件"), ("rec.ck.stale", "软件检查记录已失效"), ("rec.ck.incomplete", "软件检查记录条件不完整／待确认"), ("rec.ck.na", "不适用"),
        ("rec.pr.unverified", "无实际打印记录"), ("rec.pr.record", "实际打印记录适用于当前几何与打印条件"), ("rec.pr.stale", "实际打印记录不适用于当前条件"), ("rec.pr.incomplete", "实际打印记录条件不完整／待确认"), ("rec.pr.na", "不适用"),
        ("rec.as.unverified", "无实物落位／插取记录"), ("rec.as.record", "落位／插取记录适用于当前条件"), ("rec.as.stale", "落位／插取记录已失效／不适用于当前条件"), ("rec.as.incomplete", "落位／插取记录历史条件不完整／待确认"), ("rec.as.na", "不适用"),
        ("rec.ev.unverified", "待实物验证（无使用记录）"), ("rec.ev.record", "已链接使用记录（适用于当前条件）"), ("rec.ev.stale", "使用记录已失效／不适用于当前条件"), ("rec.ev.incomplete", "历史条件不完整／当前适用性待确认"), ("rec.ev.na", "不适用"),
        ("ck.noGeo", "无有效几何"),
        // 几何身份
        ("id.why.missing", "生成规则缺失（保存的实例没有记录生成规则）"), ("id.why.unknownRule", "生成规则无法识别（记录的规则 {0} 不在当前规则表中）"), ("id.why.savedMissing", "保存的几何身份缺失或格式错（不以当前规则重算的签名补上）"), ("id.why.mismatch", "签名不匹配（按记录的生成规则重建的几何与保存的几何身份不同）"), ("id.why.invalid", "当前检查下结构无效"),
        ("id.why.pending", "旧几何已按记录的生成规则 {0} 重建并核对签名；当前规则 {1} 生成结果不同，需确认迁移"), ("id.preview", "视口显示的是当前规则预览；确认迁移前不得按这份新几何输出"), ("id.histBad", "旧规则与签名已核对，但历史网格不合法；保留诊断，不能输出"),
        // 自动修正
        ("Fix.seek", "{0}改为 {1}"), ("Fix.seekGroup", "{0}改为 {1}"), ("Fix.groupD", "目标孔所在组的孔径"), ("Fix.holesOne", "孔数改为 1"),
        ("Fix.chamferOff", "关闭孔口倒角（连料按竖直孔口计算）"), ("Fix.chamferOff.2", "关闭孔口倒角"), ("Fix.plateR", "方盘外圆角改为 {0}（半边长）"), ("Fix.ringR", "定位圈外圆角改为 {0}（半边长）"),
        ("Fix.ringOff", "关闭下定位圈（只靠口沿承放，横向不定位）"), ("Fix.ringOn", "开启下定位圈（孔位限定在定位圈内侧）"), ("Fix.hole", "目标孔改为 {0}（{1}）"),
        ("Fix.unuseVase", "明确不采用瓶口参考（原值保留；不是通过）"), ("Fix.unuseStem", "明确不采用花茎参考（原值保留；不是通过）"),
        ("fix.verified", "已按完整组合复核"), ("fix.rest", "已消除此项；仍有 {0} 项需另处理"), ("fix.newNotes", "；新增提示：{0}"),
        ("sug.none", "没有可用的实测瓶口（未采用、来源未知或尺寸无效）：不生成建议"), ("sug.cross", "盘体外形（{0}）与瓶口形状（{1}）不同：本轮不自动生成跨形状建议，请手动设计并由真实几何检查核对"),
        ("sug.vaseSq", "方形"), ("sug.vaseRd", "圆形"), ("sug.plate", "盘体外径 {0} → {1}（＝瓶口外径 {2}＋2×5）"), ("sug.plateSq", "盘体边长 {0} → {1}（＝瓶口外边长 {2}＋2×5）"),
        ("sug.ring", "定位圈外径 {0} → {1}（单边间隙 0.4）"), ("sug.ringSq", "定位圈外边长 {0} → {1}（单边间隙 0.4）"), ("sug.ringR", "定位圈外圆角 {0} → {1}（＝瓶口内圆角 − 0.4，等距）"),
        ("sug.same", "当前设计已与建议尺寸一致：无需改动"), ("sug.todo", "应用后仍需处理：{0}"), ("sug.ok", "应用后几何与配合检查可通过（仍需实物验证）"),
    };

    /// <summary>
    /// Issue messages keyed by issue code. BuildPhrases also derives a "head.&lt;code&gt;" entry
    /// from each of these messages when Head finds a separator.
    /// </summary>
    private static readonly (string Key, string Text)[] IssuePhrases =
    {
        ("C-FFG-TPL-UNKNOWN", "不是 F24 插花定位盘参数"), ("C-FFG-GEO-RULE", "生成规则 {0} 无法识别：不按当前规则替身生成"),
        ("C-FFG-RANGE", "{0}：{1}"), ("C-FFG-NODE-RANGE", "加粗段止（距茎端）不大于起：加粗段无效（原值保留）"), ("C-FFG-OB-RANGE", "瓶内障碍的上界须大于下界：障碍无效（原值保留）"),
        ("C-FFG-VASE-BAD", "瓶口尺寸不成立：外径须大于内径（口沿宽度 {0}）——瓶口参考无效，支撑与配合未确认"), ("C-FFG-VASE-BAD.2", "瓶口尺寸不成立：外边长／外圆角须大于内边长（圆角不大于半边长）（口沿宽度 {0}）——瓶口参考无效，支撑与配合未确认"),
        ("C-FFG-PLATE-R", "方盘外圆角 R {0} 大于半边长 {1}：轮廓不成立（不自动改小）"), ("C-FFG-CHAMFER-DEEP", "孔口倒角 {0} 不小于盘厚 {1}：孔壁不成立"), ("C-FFG-RING-R", "定位圈外圆角 {0} 大于半边长 {1}：定位圈轮廓不成立"), ("C-FFG-RING-SOLID", "定位圈壁厚 {0} 不小于其半宽：内侧没有空间（定位圈成实心，孔下方被封）"), ("C-FFG-RING-OUT", "定位圈外缘越出盘体轮廓 {0}：根部只部分接在盘体上，不能作为一体件提交"), ("C-FFG-RING-EDGE", "定位圈外缘与盘体外缘零距离（非流形接缝）：不能提交"),
        ("C-FFG-HOLES-ZERO", "孔数为 0：定位盘没有可插花的孔（保留输入；不自动改回默认孔数）"), ("C-FFG-HOLE-EDGE", "{0} 越过盘边 {1}：孔不完整（不静默删孔或缩孔）"), ("C-FFG-HOLE-EDGE.2", "{0} 越过盘边 {1}（按倒角后孔口半径 r＋{2} 计算）：孔不完整（不静默删孔或缩孔）"),
        ("C-FFG-EDGE-WEB", "{0} 到盘边的连料 {1} 低于本模板候选 2：不满足结构条件（不是强度认证）"), ("C-FFG-EDGE-WEB.2", "{0} 到盘边的连料 {1}（按倒角后孔口半径 r＋{2} 计算）低于本模板候选 2：不满足结构条件（不是强度认证）"),
        ("C-FFG-HOLE-OVERLAP", "{0} 与 {1} 重叠 {2}：两孔合成一个空区——不能按分离孔提交（诊断空区按真实并集，不把重叠部分填实）"), ("C-FFG-HOLE-OVERLAP.2", "{0} 与 {1} 重叠 {2}（跨区：{3}／{4}）：两孔合成一个空区——不能按分离孔提交（诊断空区按真实并集，不把重叠部分填实）"), ("C-FFG-HOLE-OVERLAP.3", "{0} 与 {1} 重叠 {2}（按倒角后孔口半径 r＋{3} 计算）：两孔合成一个空区——不能按分离孔提交（诊断空区按真实并集，不把重叠部分填实）"), ("C-FFG-HOLE-OVERLAP.4", "{0} 与 {1} 重叠 {2}（跨区：{3}／{4}）（按倒角后孔口半径 r＋{5} 计算）：两孔合成一个空区——不能按分离孔提交（诊断空区按真实并集，不把重叠部分填实）"),
        ("C-FFG-HOLE-TOUCH", "{0} 与 {1} 相切：零厚度连料（非流形），不能提交"), ("C-FFG-HOLE-TOUCH.2", "{0} 与 {1} 相切（跨区：{2}／{3}）：零厚度连料（非流形），不能提交"),
        ("C-FFG-HOLE-WEB", "{0} 与 {1} 之间净连料 {2}（＝中心距 {3} − {4} − {5}）低于本模板候选 2：不满足结构条件"), ("C-FFG-HOLE-WEB.2", "{0} 与 {1} 之间净连料 {2}（跨区：{3}／{4}）（＝中心距 {5} − {6} − {7}）低于本模板候选 2：不满足结构条件"), ("C-FFG-HOLE-WEB.3", "{0} 与 {1} 之间净连料 {2}（按倒角后孔口半径 r＋{3} 计算）（＝中心距 {4} − {5} − {6}）低于本模板候选 2：不满足结构条件"), ("C-FFG-HOLE-WEB.4", "{0} 与 {1} 之间净连料 {2}（跨区：{3}／{4}）（按倒角后孔口半径 r＋{5} 计算）（＝中心距 {6} − {7} − {8}）低于本模板候选 2：不满足结构条件"),
        ("C-FFG-HOLE-RING", "{0} 与定位圈壁在平面上重叠 {1}：孔下方被定位圈挡住（不是贯通孔），或孔落在定位圈外侧的口沿上方"), ("C-FFG-ZONE-CROSS", "{0} 越过分区边界 {1}：孔与区域划分不一致（{2}的孔须整孔在本区）"),
        ("C-FFG-MESH-OPEN", "定位盘网格不闭合（{0} 条未成对边）"), ("C-FFG-DISCONNECTED", "定位盘不是一个连续实体（{0} 个分量）：定位圈或孔间材料没有与盘体真实相接"), ("C-FFG-MESH-INVALID", "定位盘网格面不合法（{0}）"),
        ("C-FFG-SUP-NONE", "盘体小于瓶口（距瓶口内壁 {0}）：没有压在口沿上，会落入瓶内——与瓶口没有实体碰撞，但支撑不成立（未落位）"), ("C-FFG-SUP-NONE.2", "盘体与瓶口内壁名义接触（零间隙）：没有压在口沿上，会落入瓶内——与瓶口没有实体碰撞，但支撑不成立（未落位）"),
        ("C-FFG-SUP-NONE.3", "盘体有一侧没有盖住瓶口内缘（最多差 {0}，在 {1}, {2} 附近）：瓶口相对盘体偏移 {3}——未落位（离位距离不是穿透量）；支撑不成立"), ("C-FFG-SUP-NONE.4", "盘体有一侧没有盖住瓶口内缘（最多差 {0}，在 {1}, {2} 附近）：盘体尺寸不足；支撑不成立"),
        ("C-FFG-SUP-LINE", "盘体外缘与瓶口内缘重合（零宽度）：只有边缘线接触，不是有效支撑"),
        ("C-FFG-SUP-NARROW", "有效支撑宽度 {0}（盘体盖住口沿的宽度）低于本模板候选 2：不满足支撑条件"), ("C-FFG-SUP-NARROW.2", "有效支撑宽度 {0}（口沿本身宽度）低于本模板候选 2：不满足支撑条件"), ("C-FFG-HOLE-RIM", "{0} 与瓶口口沿重叠 {1}：破坏支撑面，孔下方被口沿挡住"),
        ("C-FFG-FIT-OFF", "{0}：{1}；{2}"),
        ("C-FFG-FIT-PEN", "定位圈外壁越出瓶口内壁 {0}（单边；＝(瓶口内径 {1} − 定位圈外径 {2})/2）：定位圈进不去——干涉，不按小数位吞掉"), ("C-FFG-FIT-PEN.2", "定位圈外壁越出瓶口内壁 {0}（单边；理想几何：真实圆角、偏移与转角）：定位圈进不去——干涉，不按小数位吞掉"),
        ("C-FFG-STEM-AIM", "{0}：{1}"),
        ("C-FFG-STEM-HIT", "{0}：干涉——{1}"), ("C-FFG-STEM-HIT.2", "{0}：干涉 {1}（理想几何）"), ("C-FFG-STEM-HIT.3", "{0}：干涉 {1}（理想几何；倒角段 Z＝{2} 截面的径向余量 {3}，不是三维最短距离）"), ("C-FFG-STEM-HIT.4", "{0}：干涉 {1}（理想几何）——输出网格读数 {2} 在离散偏差 {3} 内未检出，仍按理想几何判干涉"), ("C-FFG-STEM-HIT.5", "{0}：干涉 {1}（理想几何；倒角段 Z＝{2} 截面的径向余量 {3}，不是三维最短距离）——输出网格读数 {4} 在离散偏差 {5} 内未检出，仍按理想几何判干涉"),
        ("C-FFG-PATH-HIT", "{0}：{1}——{2}——{3}；起点与终点都不碰也查中途"),
        ("N-FFG-DORMANT", "休眠字段有待处理输入（不影响本次生成与检查；重新启用时需要修正）：{0}"),
        ("N-FFG-FIXTURE", "人工测试夹具：{0}——只用于测试，不是预设，也不是用户功能"),
        ("N-FFG-THIN-PLATE", "盘厚 {0} 小于 1.2（本模板候选）：易断；以实物为准"), ("N-FFG-RING-THIN", "定位圈壁厚 {0} 小于 1.2（本模板候选）：有效厚度偏薄，易断；以实物为准"), ("N-FFG-RING-OFF-NOTE", "未开下定位圈：盘体只靠瓶口口沿承放，横向没有几何定位（只靠摩擦，待实物验证）"),
        ("N-FFG-HOLE-RING-TOUCH", "{0} 与定位圈内壁名义接触（零距离）：花茎贴壁"),
        ("N-FFG-DEF90", "实际外形 {0} mm 超过默认推荐 90：合法自定义照常建模、完成、保存与普通导出；不截断、不缩放；当前设备资格按本次输出姿态另判"),
        ("N-FFG-FIT-TOUCH", "定位圈与瓶口内壁名义接触（单边间隙 0）：不保证打印后能装入或不晃动"), ("N-FFG-FIT-NEAR", "定位圈与瓶口内壁小正间隙 {0}（单边，未接触）：打印偏差可能使其进不去"), ("N-FFG-FIT-TIGHT", "定位圈单边间隙 {0} 小于 0.1（本模板候选）：偏紧"), ("N-FFG-FIT-DEPTH", "定位圈配合只核对已知瓶颈部分：{0}——超出部分未确认"),
        ("N-FFG-STEM-REF", "目标孔「{0}」属于{1}，当前孔位布局为{2}（切换布局后原孔身份不存在）——引用失效；保留原引用，不改指同名、相邻、最近或第一个孔，请重新选择目标孔"), ("N-FFG-STEM-REF.2", "目标孔「{0}」在当前孔位中不存在（行列数或孔数改变）——引用失效；保留原引用，不改指同名、相邻、最近或第一个孔，请重新选择目标孔"), ("N-FFG-STEM-REF.3", "目标孔「{0}」无法识别——引用失效；保留原引用，不改指同名、相邻、最近或第一个孔，请重新选择目标孔"),
        ("N-FFG-STEM-TOUCH", "{0}：名义接触（净距 0）——不保证能顺畅插入或不伤茎"), ("N-FFG-STEM-TOUCH.2", "{0}：名义接触（倒角段 Z＝{1} 截面径向余量 0）——不保证能顺畅插入或不伤茎"), ("N-FFG-STEM-NEAR", "{0}：小正间隙 {1}（未接触）"), ("N-FFG-STEM-NEAR.2", "{0}：小正间隙 {1}（倒角段截面径向余量）（未接触）"), ("N-FFG-STEM-UNK", "{0}：{1}"),
        ("N-FFG-PATH-UNK", "定位盘放入／取下（{0}）：{1}——{2}"),
        ("N-FFG-CK-STALE", "软件检查记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"), ("N-FFG-PR-STALE", "实际打印记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"), ("N-FFG-AS-STALE", "实物落位／插取记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"), ("N-FFG-EV-STALE", "实物使用记录已失效／不适用于当前条件——{0}。原记录、日期与快照保留；需要时重新链接"),
        ("N-FFG-CK-INCOMPLETE", "软件检查记录：{0}"), ("N-FFG-PR-INCOMPLETE", "实际打印记录：{0}"), ("N-FFG-AS-INCOMPLETE", "实物落位／插取记录：{0}"), ("N-FFG-EV-INCOMPLETE", "实物使用记录：{0}"),
        ("N-FFG-REAL-UNVERIFIED", "实物未验证：瓶口落位、承载、抗倾覆、抗滑、花茎插取与持续使用都没有实物证据；名义接触不等于能顺畅插入、打印后能配合、不伤茎或不晃动"),
    };

    /// <summary>
    /// Display text for geometry, stem, process and path readings. The numbered placeholders are
    /// filled positionally by Phrase.
    /// </summary>
    private static readonly (string, string)[] GeometryPhrases =
    {
        ("basis.ideal", "理想几何"), ("basis.mesh", "测量网格（偏差内未确认）"), ("basis.disc", "离散多边形计算值"), ("basis.meshHit", "测量网格，超出偏差"),
        ("pair", "{0} ↔ {1}"), ("seg.base", "花茎 ⌀{0}"), ("seg.node", "加粗段 ⌀{0}（距茎端 {1}…{2}）"), ("seg.unkL", "花茎已知长度以外（距茎端 {0} 以上）"), ("seg.unkN", "加粗段（存在但尺寸与位置未知）"),
        ("tgt.hole", "目标孔"), ("tgt.holeFace", "{0}孔口上沿（截面下端面贴在盘面 Z＝{1}）"), ("tgt.holeCh", "{0}倒角段截面（Z＝{1}）"), ("tgt.holeSt", "{0}最窄截面"), ("tgt.ringIn", "定位圈内壁"), ("tgt.vase", "瓶口"), ("tgt.neck", "瓶颈内壁（已知深度 {0}）"), ("tgt.neckUnk", "瓶颈内壁（已知深度未知）"), ("tgt.ob", "瓶内障碍"), ("tgt.obBad", "瓶内障碍（输入无效）"),
        ("tgt.miss", "{0}（未对准：落在盘面上）"), ("tgt.missFace", "{0}（未对准：截面下端面落到盘面 Z＝{1}）"), ("tgt.missShort", "{0}（未对准）"), ("tgt.bottom", "{0}下沿（截面上端面经过盘底面 Z＝0）"), ("tgt.lipFace", "{0}孔口上沿（截面下端面落到盘面 Z＝{1}）"),
        ("tgt.ringTop", "定位圈上缘（截面下端面到达 Z＝0）"), ("tgt.ringBottom", "定位圈下缘（截面上端面经过 Z＝{0}）"), ("tgt.lip", "口沿平面（截面下端面到达 Z＝0）"), ("tgt.vaseOff", "瓶口（未对准：茎在{0}）"), ("loc.out", "瓶外"), ("loc.rim", "口沿上"), ("tgt.neckKnown", "瓶颈内壁（已知深度）"),
        ("tgt.neckBelow", "瓶颈已知深度以下"), ("tgt.neckUnknown", "瓶颈（深度未知）"), ("tgt.belowUnk", "盘下瓶内空间（瓶口未知）"), ("tgt.belowNo", "盘下瓶内空间（未采用瓶口参考）"),
        ("ref.deep", "花茎在瓶颈已知深度以下（{0}…{1}）"), ("ref.below", "盘下瓶内空间"),
        ("stem.src", "花茎来源为{0}（茎径不可用；旧值休眠，不当已知）"), ("stem.bad", "花茎尺寸输入无效"),
        ("why.unkN", "加粗段存在但尺寸与位置未知：穿孔未确认（不用细茎直径代替）"), ("why.unkL", "花茎已知长度 {0} 小于盘下深度＋盘厚 {1}：经过孔的部分有未知截面"), ("why.miss", "未对准目标孔：茎轴偏离孔轴 {0}，不小于孔半径 {1}——花茎落在盘面上（不是孔内穿透量）"),
        ("why.vaseOff", "花茎不在瓶口内（{0}）：未对准瓶口——{1}；离位距离不当穿透量"), ("off.out", "茎轴在瓶外，距瓶口外壁 {0}"), ("off.rim", "茎轴在口沿上"), ("off.hit", "与口沿实体相撞"), ("off.clear", "与瓶口实体不碰，但没有插进瓶里"),
        ("why.neckUnk", "瓶颈深度未知：口沿以下全部未确认"), ("why.obBad", "瓶内障碍输入无效：未确认"), ("why.deep", "插入深度 {0} 超过瓶颈已知深度 {1}：超出部分未确认（不把瓶口截面外推为瓶内全部空间）"), ("why.belowUnk", "瓶口未知：盘下空间未确认"), ("why.belowOff", "未采用瓶口参考：盘下空间未核对"),
        // 障碍平面读数（verdict）
        ("ob.hit", "测量网格：网格表面向内收缩偏差 {0} 后仍相交（{1}）——超出偏差的实体相交"), ("ob.unk", "测量网格：三维最短距离 {0} 不大于偏差 ±{1}（{2}）——是否接触未确认，不判确定接触或干涉"),
        ("ob.unk0", "测量网格：名义重叠不超过偏差 ±{0}（收缩偏差后不相交）（{1}）——是否接触未确认，不判确定接触或干涉"), ("ob.clear", "测量网格：三维最短距离 {0} ＞ 偏差 ±{1}（{2}）——分离"), ("ob.pz", "{0}、{1}"),
        ("obpl.overlap", "平面与盘体材料重叠"), ("obpl.cross", "{0}，平面重叠深度 {1}"), ("obpl.crossLb", "{0}，平面重叠深度 ≥ {1}"), ("obpl.mat", "平面与{0}材料相交"), ("obpl.touch", "平面边界相接（净距 {0}）"), ("obpl.gap", "平面净距 {0}"), ("obpl.relGap", "{0}，平面净距 {1}"),
        ("obrel.cavity", "障碍整个在定位圈内腔里"), ("obrel.out", "障碍在定位圈外轮廓之外"), ("obrel.cover", "障碍盒包住整个定位圈"), ("obrel.part", "障碍与部分圈壁相交"), ("obrel.hole", "障碍整个在孔的空区里"), ("obrel.outP", "障碍在盘体外轮廓之外"), ("obrel.body", "障碍与盘体材料相交"),
        ("obz.ov", "Z 向名义重叠 {0}"), ("obz.gap", "Z 向间隙 {0}"),
        ("mat.ring", "定位圈"), ("mat.body", "盘体"), ("mat.mover", "运动件"),
        // 间隙说明句（geomDetail）与余量（gapText）
        ("g.sec", "截面径向余量 {0}（倒角段 Z＝{1} 截面的径向余量，不是三维最短距离）"), ("g.gap", "净距 {0}"), ("g.area", "实体相交（平面重叠 {0} mm²，不是穿透深度）"),
        ("gs.clear", "分离（三维 {0}）"), ("gs.unk", "偏差内（三维 {0}）"), ("gs.unk0", "偏差内（名义重叠）"), ("gs.hit", "超出偏差相交"), ("gs.unknown", "未确认"), ("gs.sec", "截面余量 {0}（Z＝{1}）"),
        ("sup.src", "瓶口来源为{0}（尺寸不可用；旧值休眠，不当已知）"), ("sup.bad", "瓶口尺寸输入无效"), ("fit.na", "未开定位圈：横向没有几何定位"), ("fit.unknown", "瓶口尺寸未知"), ("fit.depthUnk", "瓶颈深度未知"),
        ("fit.depthShort", "瓶颈只知道口沿以下 {0}（定位圈向下 {1}）"), ("fit.offHead", "定位圈不在瓶口内（瓶口偏移 {0}）"), ("fit.misSq", "定位圈外形与瓶口形状不同（方形定位圈／圆形瓶口），定位圈越过整个瓶口壁厚"), ("fit.misRd", "定位圈外形与瓶口形状不同（圆形定位圈／方形瓶口），定位圈越过整个瓶口壁厚"), ("fit.overWall", "定位圈外形越过整个瓶口壁厚"),
        ("fit.overlap", "放下时定位圈端面压到口沿上——与瓶口实体相撞（离散多边形计算：平面重叠 {0} mm²）"), ("fit.apart", "与瓶口实体不相交（离散多边形计算：最近 {0}）"), ("fit.tailOff", "未落位——离位距离不是穿透量"), ("fit.tailWall", "放不进瓶口——越过壁厚，不按单边间隙表示"),
        ("mesh.dup", "重复有向边 {0} 条（重复面或零厚度接触）"), ("mesh.neg", "体积为负（面法向朝内／反向面）"), ("mesh.hole", "孔环不在外环内或互相接触"),
        ("mesh.cross", "同面孔环相交、接触或互相包含"), ("mesh.triangulate", "面不能保坐标三角化"), ("fx.default", "定位圈与盘体之间留空隙（未真实相接）"),
        // 过程检查
        ("proc.plateIn", "放入定位盘"), ("proc.plateOut", "取下定位盘"), ("proc.stemIn", "花茎穿入"), ("proc.stemOut", "花茎取出"), ("phase.label", "阶段{0} {1}"),
        ("phase.open", "准备：定位盘在瓶口上方、花茎在盘上方（完全离开参考）"), ("phase.plateIn", "放入定位盘：盘体沿 −Z 下降到口沿（瓶口与花茎不动）"),
        ("phase.seat", "落位：盘体下表面承放在口沿，定位圈在瓶口内"), ("phase.seat1", "落位：盘体下表面承放在口沿"), ("phase.stemIn", "花茎穿入目标孔：花茎沿 −Z 插到目标深度（定位盘与瓶口不动）"),
        ("phase.use", "正常使用"), ("phase.stemOut", "取出花茎：沿 +Z 退出（定位盘与瓶口不动）"), ("phase.plateOut", "取下定位盘：沿 +Z 离开瓶口（花茎已取出）"),
        ("action.open", "准备"), ("action.plateIn", "放入定位盘"), ("action.seat", "落位"), ("action.stemIn", "插入花茎"), ("action.use", "正常使用"), ("action.stemOut", "取出花茎"), ("action.plateOut", "取下定位盘"),
        ("vwhy.src", "瓶口来源为{0}"), ("vwhy.bad", "瓶口尺寸不成立"), ("vwhy.invalid", "瓶口尺寸输入无效"),
        ("p.ringVase", "定位圈 ↔ 瓶口内壁"), ("p.ringVaseOff", "定位圈 ↔ 瓶口（离位：落在口沿上）"), ("p.ringLip", "定位圈下端面 ↔ 口沿平面（Z＝0）"), ("p.why.ringLip", "定位圈下端面与口沿平面在 Z 向相接（间隙 0），再下降即与瓶口实体相交"),
        ("p.ringNeckUnk", "定位圈 ↔ 瓶颈（深度未知）"), ("p.why.ringNeckUnk", "瓶颈深度未知：定位圈进入口沿以下的部分未确认"), ("p.ringNeckDeep", "定位圈下部 ↔ 瓶颈已知深度以下"), ("p.why.ringNeckDeep", "定位圈下部超出瓶颈已知深度 {0}：未确认"),
        ("p.ringVaseUnk", "定位圈 ↔ 瓶口（尺寸未知）"), ("p.why.ringVaseUnk", "{0}：定位圈进入瓶口未确认"), ("p.ringVaseNo", "定位圈 ↔ 瓶口（未采用瓶口参考）"), ("p.why.ringVaseNo", "未采用瓶口参考：定位圈进入瓶口未核对"),
        ("p.ringOb", "定位圈 ↔ 瓶内障碍"), ("p.seat", "盘体下表面 ↔ 口沿（预期承托接触）"), ("p.note.seat", "到位时盘体下表面压在口沿上——这是预期的名义承托接触，不是实体穿透"),
        ("p.seatBad", "盘体 ↔ 口沿（支撑）"), ("p.seatUnk", "盘体 ↔ 口沿（瓶口未知）"), ("p.why.seatUnk", "{0}：落位与口沿承托未确认"), ("p.seatNo", "盘体 ↔ 口沿（未采用瓶口参考）"), ("p.why.seatNo", "未采用瓶口参考：落位与口沿承托未核对"),
        ("p.bodyOb", "盘体下表面 ↔ 瓶内障碍"), ("p.plateObBad", "定位盘 ↔ 瓶内障碍（输入无效）"), ("p.stemOff", "花茎（未采用花茎参考）"), ("p.why.stemOff", "未采用花茎参考：花茎穿入、正常使用与取出未核对"), ("p.stemUnk", "花茎（尺寸未知）"),
        ("p.stemRefLost", "花茎（目标孔引用失效）"), ("p.why.stemUnknown", "花茎或目标孔未知"), ("p.why.stemWhole", "{0}——花茎经过定位盘及盘下空间的进度全部未确认（不用休眠旧尺寸代替）"),
        ("p.why.unkN", "加粗段存在但尺寸与位置未知（不用细茎直径代替）"), ("p.why.unkL", "花茎已知长度以外的截面经过孔：未确认"), ("p.why.bottom", "截面上端面与盘底面在 Z 向相接（间隙 0）"),
        ("p.why.missFace", "截面下端面与盘面在 Z 向相接（间隙 0），再下降即压入盘体"), ("p.why.lipFace", "截面下端面与盘面在 Z 向相接（间隙 0），再下降即与孔口上沿实体相交"), ("p.why.chamfer", "倒角段截面径向余量 0（截面下端在 Z＝{0}，该处孔半径 {1} 等于截面所需半径），再下降即与孔壁实体相交"),
        ("p.why.ringTop", "截面下端面到达定位圈上缘（Z 向间隙 0），再下降即与圈壁实体相交"), ("p.why.ringBottom", "截面上端面与定位圈下端面在 Z 向相接（间隙 0）"), ("p.why.lip", "截面下端面到达口沿平面（Z 向间隙 0），再下降即与瓶口实体相交"),
        ("p.why.vaseOff", "花茎没有插进瓶口（未对准）"), ("p.why.neckBelow", "插入超过瓶颈已知深度 {0}：超出部分未确认"), ("p.why.neckUnknown", "瓶颈深度未知：口沿以下未确认"), ("p.why.belowUnk", "{0}：盘下瓶内空间未确认"), ("p.why.belowNo", "未采用瓶口参考：盘下瓶内空间未核对"),
        // 过程标签
        ("tag.neckUnk", "瓶颈深度未知"), ("tag.neckDeep", "瓶颈已知深度以下"), ("tag.vaseUnk", "瓶口未知"), ("tag.vase", "瓶口参考"), ("tag.obBand", "障碍偏差内"), ("tag.supBad", "支撑不成立"), ("tag.obBad", "障碍输入无效"),
        ("tag.stem", "花茎参考"), ("tag.refLost", "目标孔引用失效"), ("tag.stemSrc", "花茎来源{0}"), ("tag.stemBad", "花茎尺寸无效"), ("tag.vaseOff", "未对准瓶口"), ("tag.nodeUnk", "加粗段未知"), ("tag.lenUnk", "花茎已知长度以外"),
        // 过程判词（where／holdInterval／iv／kt／transitions）
        ("hold.plate", "落位至取下前，进度 30%–80%"), ("hold.stem", "正常使用，进度 56%–64%"),
        ("where.finHit", "到位干涉（{0}进度 {1}）"), ("where.finHit0", "到位干涉"), ("where.mid", "中途干涉（{0}进度 {1}；到位名义接触）"), ("where.mid2", "中途干涉（{0}进度 {1}；到位不干涉）"), ("where.touchFin", "到位名义接触（{0}）"), ("where.touchMid", "运动途中名义接触（{0}进度 {1}）"),
        ("detail", "{0}：{1}"), ("detail.solid", "实体相交"),
        ("iv.fin", "到位时：{0}"), ("iv.range", "{0}进度 {1}"), ("iv.rangeFin", "{0}进度 {1}，含到位"),
        ("kt.edge", "{0}：{1}——{2}（理想几何；由分离转为穿透的临界位置）"), ("kt.ob", "{0}：{1}"), ("kt.obHit", "{0}：{1}；{2}"),
        ("kt.item", "{0}：{1}（依据：{2}）"), ("kt.bare", "{0}（依据：{1}）"), ("kt.tailTouch", "{0}；名义接触"), ("kt.tailNear", "{0}；小正间隙（未接触）"), ("kt.tailHit", "{0}；{1}"), ("kt.rng", "{0}——{1}"),
        ("kt.unkList", "未确认：{0}"), ("kt.offList", "未采用／未核对：{0}"), ("kt.also", "另有 {0}"), ("kt.checked", "已检查：{0}"), ("kt.none", "没有生成检查对象"), ("kt.unseat", "到位后支撑不成立：{0}"), ("kt.opt", "未采用（本过程不检查）：{0}"),
        ("kind.hit", "干涉：{0}"), ("kind.unk", "未确认：{0}"), ("kind.off", "未采用／未核对（不是通过）：{0}"), ("kind.partial", "已检查部分无干涉，仍有未确认范围：{0}"), ("kind.touch", "无穿透；名义接触：{0}"), ("kind.ok", "全程无干涉：{0}"),
        ("hint.hit", "干涉 {0}"), ("hint.hitMore", "干涉 {0} · 另有未确认／未核对"), ("hint.off", "未采用／未核对"), ("hint.unk", "未确认"), ("hint.partial", "部分检查"), ("hint.partialU", "部分检查 · 未确认 {0}"), ("hint.partialO", "部分检查 · 未核对 {0}"), ("hint.partialUO", "部分检查 · 未确认 {0} · 未核对 {1}"), ("hint.touch", "名义接触"), ("hint.ok", "无干涉"),
        ("pw.hit", "干涉"), ("pw.unk", "未确认"), ("pw.off", "未采用／未核对"), ("pw.partial", "已检查部分无干涉，仍有未确认范围"), ("pw.touch", "名义接触"), ("pw.ok", "无干涉"),
        ("sum.item", "{0} {1}"), ("sum.tail", "{0}（Z 向区间解析，含到位与交接点；直花茎、竖直插取）"),
        ("lim.item", "{0}：{1}"), ("lim.off", "未采用{0}"), ("lbl.progress", "进度 {0}%"), ("lbl.hit", "干涉（{0}）"), ("lbl.unk", "未确认（{0}）"), ("lbl.touch", "名义接触（{0}）"), ("lbl.off", "未采用／未核对（{0}）"),
    };

    /// <summary>
    /// State, layer and summary words for the status display; these keys too must not repeat any
    /// key from the other three arrays.
    /// </summary>
    private static readonly (string, string)[] StatusPhrases =
    {
        ("state.ok", "成立"), ("state.bad", "已知失败"), ("state.partial", "部分检查"), ("state.unknown", "未知"), ("state.off", "未采用"), ("state.na", "不适用"), ("state.out", "超出本轮支持域"),
        ("state.unverified", "待实物验证"), ("state.record", "有记录"), ("state.path.partial", "部分检查／全路径未确认"),
        ("status.lim", "{0}（{1}）"), ("status.item", "{0} {1}"),
        ("layer.geom", "打印几何"), ("layer.holes", "孔位"), ("layer.support", "瓶口支撑"), ("layer.fit", "定位圈配合"), ("layer.stem", "花茎穿入"), ("layer.path", "安装／取出过程"),
        ("layer.mfg", "当前设备资格"), ("layer.real", "实物记录适用性"),
        ("st.noSolid", "实体未生成"), ("st.geom.field", "几何字段无效：实体暂不生成（上次有效模型另标）"),
        ("st.geom.bad", "实体不成立"), ("st.geom.okRing", "一个打印件（定位盘）：网格闭合、单一连通实体、面合法；定位圈与盘体下表面真实相接"),
        ("st.geom.okNoRing", "一个打印件（定位盘）：网格闭合、单一连通实体、面合法；未开定位圈"), ("st.holes", "{0} 个贯通孔；最小孔间连料 {1}、最小孔边连料 {2}"), ("st.holes.ch", "{0} 个贯通孔；最小孔间连料 {1}、最小孔边连料 {2}（按倒角后孔口）"),
        ("st.holesZ", "{0} 个贯通孔（{1}）；最小孔间连料 {2}、最小孔边连料 {3}"), ("st.holesZ.ch", "{0} 个贯通孔（{1}）；最小孔间连料 {2}、最小孔边连料 {3}（按倒角后孔口）"),
        ("st.zoneR", "中心区 {0}、外围区 {1}"), ("st.zoneS", "左区 {0}、右区 {1}"), ("st.zoneUnk", "分区边界输入无效，分区归属未确认"),
        ("st.sup.off", "未采用瓶口参考：支撑未核对（原值保留；不是通过）"),
        ("st.sup.ok", "在当前几何条件下获得所要求的支撑区域：有效支撑宽度 {0}（口沿宽 {1}、盘体盖住内缘 {2}）≥ 本模板候选 2；承载、抗倾覆、抗滑待实物验证"),
        ("st.fit.off", "未采用瓶口参考：配合未核对"), ("st.fit", "定位圈外壁到瓶口内壁单边 {0}（理想几何）"), ("st.fitHit", "定位圈外壁到瓶口内壁单边 {0}（理想几何）：干涉，进不去"), ("st.fitTouch", "定位圈外壁到瓶口内壁单边 {0}（理想几何）：名义接触，不保证配合"),
        ("st.fitDepth", "{0}，超出部分未确认"), ("lim.fitDepth", "只核对已知瓶颈部分"),
        ("st.stem.off", "未采用花茎参考：穿入未核对（不是通过）"), ("st.stem", "目标孔 {0}：{1}（直花茎沿 −Z 插入；倾斜插入不在本轮）"),
        ("st.itemSep", "，"), ("st.si", "{0}：{1}"), ("st.siHit", "{0}：{1}（干涉）"), ("st.siUnk", "{0}：{1}（未确认）"), ("st.siTouch", "{0}：{1}（名义接触）"), ("st.siOff", "{0}：未核对（未采用瓶口参考）"),
        ("st.mfg.ok", "{0}：本次姿态（{1}，平台内转 {2}°）占用 {3} 可放"), ("st.mfg.bad", "{0}：本次姿态（{1}，平台内转 {2}°）占用 {3} 放不下——阻止该设备的切片／发送，不阻止保存与普通导出"),
        ("st.realItem", "{0}：{1}"),
        // 显示词典
        ("word.unseated", "未落位"), ("word.line", "只有边缘线接触"), ("word.touch", "名义接触"), ("word.near", "小正间隙（未接触）"),
        // 过程合并词
        ("word.stemUnk", "部分检查（未确认项）"), ("word.stemOff", "部分检查（未核对项：未采用瓶口参考）"), ("word.pathPartial", "部分检查（仍有未确认／未核对范围）"), ("word.pathUnk", "未确认"), ("word.pathOff", "未采用参考：过程未核对（不是通过）"), ("word.pathHitMore", "已知失败（另有未确认／未核对项）"),
    };
}
