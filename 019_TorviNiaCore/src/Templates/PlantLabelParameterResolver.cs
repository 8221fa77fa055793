/*
 * Reads typed plant-label parameter values and turns them into display numbers, field checks,
 * editor-panel placement, text slots to shape, and the socket dimension chain for the swappable
 * insert. Every reader goes through E, N, B or T, which cast the stored value directly, so a
 * missing key or a wrong type throws and callers must pass a complete value map. An optional field
 * counts only when its set flag is true. ActiveKeys narrows the numeric fields by style and
 * switches, and FieldErrors and DormantErrors split validation between active and inactive keys.
 * Apply merges edits into a copy, and InputKey fingerprints the result so changes can be detected.
 */
using System.Globalization;
using System.Text;

namespace TorviNia.Core.Templates;

/// <summary>
/// F21 植物标签参数的纯解析层：类型化读取、显示数字、字段校验、面板位置、文字槽与插座尺寸链。
/// 不读写文件。记录链接与生成身份在同一类的另两个文件里。
/// </summary>
public static partial class PlantLabelParameterResolver
{
    /// <summary>
    /// Slack for range checks, so float noise just past a bound still passes: for a range of 0 to
    /// 5, the value 5.0000000001 is accepted.
    /// </summary>
    private const double Eps = 1e-9;
    /// <summary>
    /// These markers and the list and clause separators are public constants for callers; nothing
    /// in this class body reads them.
    /// </summary>
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";

    /// <summary>唯一的类型化读取入口。类型不符是构造错误，调用方不得塞默认值。</summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;

    /// <summary>
    /// Integer values are widened to double. Any other type throws, naming the key.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) =>
        values[id] switch { TemplateNumberValue n => n.Value, TemplateIntegerValue i => i.Value, _ => throw new InvalidCastException(id) };

    /// <summary>
    /// A direct cast: a missing key throws KeyNotFoundException and a non-boolean value throws
    /// InvalidCastException.
    /// </summary>
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>
    /// Same contract as B, for text values.
    /// </summary>
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateTextValue)values[id]).Value;

    /// <summary>选填字段只有“已输入”标志为真时才有值；其余字段总是有值。</summary>
    private static bool Filled(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        !PlantLabelTemplateDefinition.IsOptional(key)
        || values.GetValueOrDefault(PlantLabelTemplateDefinition.SetId(key)) is TemplateBooleanValue { Value: true };

    /// <summary>
    /// The order matters: Filled and ContainsKey run before N, because N throws on a missing key.
    /// NaN or infinity reads as unknown, not as zero.
    /// </summary>
    private static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Filled(values, key) && values.ContainsKey(key) && double.IsFinite(N(values, key));

    /// <summary>未输入与无效值都不是一个有效数，也不是 0。</summary>
    public static double? Optional(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Known(values, key) ? N(values, key) : null;

    /// <summary>可换插片款（S03）：插座连插杆与文字插片两件。</summary>
    public static bool IsInsert(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "style") == "S03";

    /// <summary>
    /// The main-line switch is tx.on, and the sub-line switch below is tx.son.
    /// </summary>
    public static bool MainOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => B(values, "tx.on");

    public static bool SubOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => B(values, "tx.son");

    /// <summary>主行或副行任一开启；开启但为空白的行也算（空白由求值报错）。</summary>
    public static bool AnyText(IReadOnlyDictionary<string, TemplateParameterValue> values) => MainOn(values) || SubOn(values);

    /// <summary>
    /// Any relief value other than "engraved" gives false.
    /// </summary>
    public static bool Engraved(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "tx.rel") == "engraved";

    /// <summary>
    /// Null, empty and whitespace-only text all count as blank.
    /// </summary>
    public static bool Blank(string? text) => string.IsNullOrWhiteSpace(text);

    /* ---------- 显示用数字（不是持久化格式）---------- */

    /// <summary>四舍五入（中点远离零）后取最短字符串；非有限数显示为“—”。</summary>
    public static string R(double value, int digits = 2)
    {
        if (!double.IsFinite(value)) return "—";
        // Rounds half away from zero: R(2.5, 0) gives "3". The "0.##" pattern drops trailing
        // zeros, so R(1.20, 2) gives "1.2".
        var text = digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        // A small negative that rounds to zero formats as "-0"; it is shown as "0".
        return text == "-0" ? "0" : text;
    }

    /// <summary>字段名单一事实源：来自 PlantLabelTemplateDefinition.FieldLabel，不另备表。</summary>
    public static string Label(string id) => PlantLabelTemplateDefinition.FieldLabel(id);

    /* ---------- 状态层的代码集合 ---------- */

    /// <summary>列表中是否出现任一代码。</summary>
    public static bool Has(IEnumerable<string> present, IEnumerable<string> codes)
    {
        // The present codes are hashed once, so each lookup is constant time; an empty codes list
        // gives false.
        var set = present.ToHashSet(StringComparer.Ordinal);
        return codes.Any(set.Contains);
    }

    /// <summary>列表中属于代码集合的代码，按出现顺序去重。</summary>
    public static IReadOnlyList<string> Pick(IEnumerable<string> present, IEnumerable<string> codes)
    {
        // Output follows the order of present, not of codes: present [b, a, b] with codes {a, b}
        // gives [b, a].
        var wanted = codes.ToHashSet(StringComparer.Ordinal);
        return [.. present.Where(wanted.Contains).Distinct(StringComparer.Ordinal)];
    }

    /* ---------- 字段集合 ---------- */

    /// <summary>
    /// 当前款式与开关下能影响生成或检查的数字字段。款式归属来自定义表；环境组受 en.use／en.Duse／en.ob，
    /// 装入障碍只在可换插片且 io.use 时有效。
    /// </summary>
    private static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var style = E(values, "style");
        var envUse = B(values, "en.use");
        var keys = new List<string>();
        foreach (var key in PlantLabelTemplateDefinition.NumberKeys)
        {
            // The style filter from the definition runs first; the switch filters below only
            // narrow the remaining keys further.
            if (!PlantLabelTemplateDefinition.FieldStyles(key).Contains(style)) continue;
            // en. keys need en.use. en.D also needs en.Duse, and eo. keys need both en.use and
            // en.ob.
            if (key.StartsWith("en.", StringComparison.Ordinal) && !envUse) continue;
            if (key == "en.D" && !B(values, "en.Duse")) continue;
            if (key.StartsWith("eo.", StringComparison.Ordinal) && !(envUse && B(values, "en.ob"))) continue;
            // This line checks only io.use; any restriction to one style comes from the
            // FieldStyles check above.
            if (key.StartsWith("io.", StringComparison.Ordinal) && !B(values, "io.use")) continue;
            keys.Add(key);
        }
        return keys;
    }

    /// <summary>当前款式下编辑面板显示的字段（含开关、枚举、选填标志与记录字段）；不随使用开关变化。</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var style = E(values, "style");
        var insert = style == "S03";
        // These switches, enums and text fields are shown for every style, whatever their on/off
        // values.
        var keys = new HashSet<string>(StringComparer.Ordinal)
        {
            "style", "tx.on", "tx.m", "tx.son", "tx.s", "tx.f", "tx.al", "tx.mode", "tx.rel", "en.use", "en.src", "en.Duse", "en.ob", "o.pb",
        };
        // The direction field appears only for S02, and io.use and o.pi appear only for the insert
        // style S03.
        if (style == "S02") keys.Add("ar.dir");
        if (insert) keys.UnionWith(new[] { "io.use", "o.pi" });
        foreach (var key in PlantLabelTemplateDefinition.NumberKeys)
        {
            if (!PlantLabelTemplateDefinition.FieldStyles(key).Contains(style)) continue;
            keys.Add(key);
            // Each optional number brings its set flag with it, so the panel can offer both.
            if (PlantLabelTemplateDefinition.IsOptional(key)) keys.Add(PlantLabelTemplateDefinition.SetId(key));
        }
        // The assembly record belongs to the swappable insert only; the other records show for every style.
        foreach (var kind in PlantLabelTemplateDefinition.EvidenceKinds.Where(k => insert || k != "as"))
        {
            // For each evidence kind shown, its material key and every record text key with the
            // same prefix are added.
            keys.Add(kind + ".mat");
            keys.UnionWith(PlantLabelTemplateDefinition.RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)));
        }
        return keys;
    }

    /// <summary>字段在编辑面板中的位置（页、组）；定义表没有给出时按面板分组归类。</summary>
    public static (string Tab, string Group) PlaceOf(string key)
    {
        // A place given by the definition wins. Otherwise the key is reduced with BaseOf and
        // classified by prefix, then by exact name.
        if (PlantLabelTemplateDefinition.FieldPlace(key) is { } place) return place;
        key = PlantLabelTemplateDefinition.BaseOf(key);
        foreach (var kind in PlantLabelTemplateDefinition.EvidenceKinds)
            if (key.StartsWith(kind + ".", StringComparison.Ordinal)) return ("fit", kind);
        // Any key not matched by name lands in ("shape", "main").
        return key switch
        {
            "style" or "ar.dir" => ("shape", "style"),
            "tx.on" or "tx.m" or "tx.son" or "tx.s" or "tx.f" or "tx.al" => ("text", "text"),
            "tx.mode" => ("text", "size"),
            "tx.rel" => ("text", "relief"),
            "en.use" or "en.src" or "en.Duse" or "en.ob" => ("fit", "env"),
            "io.use" => ("fit", "path"),
            "o.pb" or "o.pi" => ("fit", "pose"),
            "id.log" => ("fit", "checks"),
            _ => ("shape", "main"),
        };
    }

    /// <summary>生成失败可以指名的字段：定义中的全部参数，记录行与 id.log 除外（它们不是生成输入）。</summary>
    public static IReadOnlySet<string> GenerationFieldNames { get; } = PlantLabelTemplateDefinition.Definition.Parameters
        .Select(p => p.Id)
        .Where(id => id != "id.log" && !PlantLabelTemplateDefinition.EvidenceKinds.Any(k => id.StartsWith(k + ".", StringComparison.Ordinal)))
        .ToHashSet(StringComparer.Ordinal);

    /* ---------- 字段校验 ---------- */

    /// <summary>
    /// 数字字段校验：无效数与越界各给出一条消息；未输入的选填字段不检查。没有键表时检查当前有效字段；
    /// <paramref name="whole"/> 时另查整牌规则（每行文字最多 TextMaximum 个字符）。
    /// </summary>
    public static List<(string Key, string Message)> FieldErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string>? keys = null, bool whole = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        var list = new List<(string Key, string Message)>();
        foreach (var key in keys ?? ActiveKeys(values))
        {
            // When explicit keys are given they replace ActiveKeys. Non-number keys and unfilled
            // optional fields are skipped.
            if (!PlantLabelTemplateDefinition.NumberKeys.Contains(key) || !Filled(values, key)) continue;
            var v = N(values, key);
            // A non-finite value gets the required message and skips the range test, so each key
            // yields at most one message.
            if (!double.IsFinite(v)) { list.Add((key, Phrase("field.required"))); continue; }
            var (lo, hi) = PlantLabelTemplateDefinition.FieldRange(key);
            // Bounds are widened by Eps. For a range of 1 to 10, the value 10.001 is rejected, and
            // the message shows the bounds with up to three decimals.
            if (v < lo - Eps || v > hi + Eps)
                list.Add((key, Phrase("field.range", R(lo, 3), R(hi, 3), PlantLabelTemplateDefinition.FieldUnit(key))));
        }
        if (!whole) return list;
        // The text descriptors allow four UTF-16 units per character; the character limit itself
        // counts Unicode scalars.
        foreach (var (slot, on) in new[] { (PlantLabelTemplateDefinition.MainSlot, MainOn(values)), (PlantLabelTemplateDefinition.SubSlot, SubOn(values)) })
        {
            if (!on) continue;
            // Counting runes, a character outside the BMP counts once even though it takes two
            // UTF-16 units.
            var count = T(values, slot).EnumerateRunes().Count();
            if (count > PlantLabelTemplateDefinition.TextMaximum)
                list.Add((slot, Phrase("text.long", PlantLabelTemplateDefinition.TextMaximum, count)));
        }
        return list;
    }

    /// <summary>休眠字段校验：只检查当前款式与开关下不活跃的数字字段，返回有错误的键；值本身原样保留。</summary>
    public static IReadOnlyList<string> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
        // Inactive keys are checked with whole left false, so text length is not checked here. The
        // result lists keys only, each at most once.
        return FieldErrors(values, PlantLabelTemplateDefinition.NumberKeys.Where(k => !active.Contains(k))).Select(e => e.Key).ToList();
    }

    /* ---------- 合并与指纹 ---------- */

    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // The result is an ordinal copy, so the input map is never changed. Keys in changes
        // overwrite or add entries; an empty change map gives a plain copy.
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) result[key] = value;
        return result;
    }

    /// <summary>输入变化检测用的逐字指纹：键按 Ordinal 排序，数值用往返格式，值带类型标签；包含全部字段。</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var text = new StringBuilder(values.Count * 16);
        // Sorting ordinally makes the fingerprint independent of the dictionary's enumeration
        // order.
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            text.Append(key).Append('=');
            switch (value)
            {
                // The round-trip format makes distinct doubles produce distinct text. The type
                // letter keeps integer 1 ("i1") apart from number 1 ("n1").
                case TemplateNumberValue n: text.Append('n').Append(n.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case TemplateIntegerValue i: text.Append('i').Append(i.Value.ToString(CultureInfo.InvariantCulture)); break;
                case TemplateEnumValue e: text.Append('e').Append(e.Value); break;
                case TemplateBooleanValue b: text.Append(b.Value ? "b1" : "b0"); break;
                // The length before ':' keeps a text holding '=' or U+001F from running into the next field.
                case TemplateTextValue t: text.Append('t').Append(t.Value.Length).Append(':').Append(t.Value); break;
                // An unrecognised subclass writes '?' and its type name; a null value writes only
                // '?'.
                default: text.Append('?').Append(value?.GetType().Name); break;
            }
            // The unit separator closes every entry, so neighbouring entries cannot merge.
            text.Append('\u001F');
        }
        return text.ToString();
    }

    /* ---------- 文字槽 ---------- */

    /// <summary>
    /// 需要宿主整形的文字槽与其文字：开启且非空白的主行／副行；有任一行时再加汉字与拉丁参照字（定字高用，不检查覆盖）。
    /// </summary>
    public static IReadOnlyList<(string Key, string Line)> RequiredTextSlots(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var slots = new List<(string Key, string Line)>();
        // A line that is switched on but blank is left out, so the two reference slots are added
        // only when at least one real line exists.
        if (MainOn(values) && T(values, PlantLabelTemplateDefinition.MainSlot) is var main && !Blank(main))
            slots.Add((PlantLabelTemplateDefinition.MainSlot, main));
        if (SubOn(values) && T(values, PlantLabelTemplateDefinition.SubSlot) is var sub && !Blank(sub))
            slots.Add((PlantLabelTemplateDefinition.SubSlot, sub));
        if (slots.Count == 0) return slots;
        slots.Add((PlantLabelTemplateDefinition.HanReferenceSlot, PlantLabelTemplateDefinition.HanReference));
        slots.Add((PlantLabelTemplateDefinition.LatinReferenceSlot, PlantLabelTemplateDefinition.LatinReference));
        return slots;
    }

    /* ---------- 插座尺寸链（可换插片）---------- */

    /// <summary>
    /// 插座坐标：X 以插片中线为 0，Y 自插座底向上，Z 自背面向前。导槽宽＝Wi＋Cw，槽深＝Ti＋Cz；插片坐在底止挡 b 上、
    /// 厚度方向居中；前压边各伸入 p 形成窗口，窗口下沿是前侧挡边 l；插座顶在片顶以上 u，取片耳露出 eh−u。
    /// </summary>
    public static PlantLabelSocketChain SocketChain(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // All thirteen inputs are read with N, so a missing key throws before any arithmetic.
        double iW = N(values, "i.W"), iH = N(values, "i.H"), iT = N(values, "i.T"), iEh = N(values, "i.eh");
        double cW = N(values, "c.w"), cZ = N(values, "c.z"), cS = N(values, "c.s"), cTb = N(values, "c.tb"), cTf = N(values, "c.tf");
        double cB = N(values, "c.b"), cU = N(values, "c.u"), cP = N(values, "c.p"), cL = N(values, "c.l");
        // Example: Wi 20 and Cw 0.4 give a guide width of 20.4. With p 1.5 the window is 17.4, and
        // each side covers (20 − 17.4) / 2 = 1.3.
        var guideWidth = iW + cW;
        var guideDepth = iT + cZ;
        var windowWidth = guideWidth - 2 * cP;
        var insertTop = cB + iH;
        // Outer width adds the side wall on both sides, and thickness stacks back wall, guide
        // depth and front wall. With tb 2, Ti 3 and Cz 0.4, the guide spans Z 2 to 5.4 and the
        // insert starts at Z 2.2.
        return new PlantLabelSocketChain(
            GuideWidth: guideWidth,
            OuterWidth: guideWidth + 2 * cS,
            GuideDepth: guideDepth,
            Thickness: cTb + guideDepth + cTf,
            HeadHeight: insertTop + cU,
            WindowWidth: windowWidth,
            WindowBottom: cB + cL,
            GuideZ0: cTb,
            GuideZ1: cTb + guideDepth,
            InsertZ0: cTb + cZ / 2,
            Cover: (iW - windowWidth) / 2,
            TabExposed: iEh - cU,
            InsertTop: insertTop,
            Stop: cB);
    }

    /* ---------- 文本表 ---------- */

    /// <summary>句子模板表（同一套 {0} 占位）。本源码不含这些文本：表为空。</summary>
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    /// <summary>
    /// The lazy table is built once on first access and uses ordinal keys.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> LazyPhrases = new(() => new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>按键取文本，有参数时以不变区域格式化（double 按四位小数）；表中没有的键原样返回键本身。</summary>
    public static string Phrase(string key, params object[] args)
    {
        if (!Phrases.TryGetValue(key, out var template)) return key;
        // Doubles are formatted by R with four decimals, so 0.1 + 0.2 shows as "0.3"; other
        // arguments pass to string.Format unchanged.
        return args.Length == 0 ? template : string.Format(CultureInfo.InvariantCulture, template,
            args.Select(a => a is double d ? R(d, 4) : a).ToArray());
    }
}
