/*
 * Builds the cable-winder template's parameter schema and preset values from static tables. The
 * Definition property runs the Parameters iterator once when the type is initialized, and
 * CreateDefaults reads each descriptor's default back from that Definition. CreatePreset starts
 * from those defaults and overwrites the style, cable and clip entries for one of four preset ids.
 * FieldPlace maps a parameter id, with or without a style prefix, to a (group, item) pair.
 * ClipSequence, ClipIdOf, ClipIds and Renumber handle the "k"-numbered clip ids stored under
 * "A.id" and "B.id".
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static class CableWinderTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const string TemplateId = "stands-holders.cable-winder";
    public const string GeneratorId = "builtin.cable-winder";
    public const string BodyRole = "body";
    public const string BodyName = "绕线器主体";
    public const double DefaultEnvelopeMaximum = 90.0;
    public const double LengthTolerance = 0.0005;
    public const double ContactTolerance = 0.01;
    public const double WallMinimum = 1.2;
    public const double ProngMinimum = 2.0;
    public const double OverhangMinimum = 5.0;
    public const double ArcSag = 0.002;
    public const double OutlineSag = 0.02;
    /// <summary>
    /// MaxLength is the upper bound of the four length parameters "Lt", "LA", "LB" and "Lw" in
    /// Parameters.
    /// </summary>
    public const double MaxLength = 50000.0;
    public const int MaxPositions = 4000;
    /// <summary>
    /// ShowTurns also supplies the trim value of the F11-B preset, giving 80.0 for "LA" and "LB".
    /// </summary>
    public const int ShowTurns = 80;
    public const double PathClashTolerance = 0.05;
    public const double InsertStep = 0.05;
    public const double EdgeRoundMinimum = 0.5;
    public const double EdgeRoundMinimumSmall = 0.3;

    /// <summary>
    /// Static property initializers run in textual order, so these lists, Ends and Sites are
    /// already set when Definition, declared further down, enumerates Parameters. Moving Definition
    /// above them would make Parameters read null.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S01", "S02", "S03", "S04"];
    public static IReadOnlyList<string> LengthExpressions { get; } = ["total", "wind"];
    public static IReadOnlyList<string> Units { get; } = ["mm", "m"];
    public static IReadOnlyList<string> ClipTypes { get; } = ["guide", "narrow"];
    public static IReadOnlyList<string> BendSources { get; } = ["none", "user", "doc"];
    public static IReadOnlyList<string> CrossOrders { get; } = ["XY", "YX"];
    public static IReadOnlyList<string> PoseCandidates { get; } = ["base-down", "side-down"];
    /// <summary>
    /// The order A then B fixes the order of the per-end descriptors, of the ids yielded by ClipIds
    /// and of the allocate calls in Renumber.
    /// </summary>
    public static IReadOnlyList<string> Ends { get; } = ["A", "B"];
    /// <summary>
    /// Keyed by style, these lists become the allowed choices of each style's ".site" parameters.
    /// Every site listed here has a label in SiteNames (20 in all).
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Sites { get; } = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
    {
        ["S01"] = ["endL", "sideLT", "sideLB", "endR", "sideRT", "sideRB"],
        ["S02"] = ["tl", "tr", "bl", "br"],
        ["S03"] = ["xnT", "xnB", "xpT", "xpB", "ynL", "ynR", "ypL", "ypR"],
        ["S04"] = ["bot", "top"]
    };
    public static IReadOnlyDictionary<string, string> SiteNames { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["endL"] = "左耳端面", ["sideLT"] = "左耳上侧", ["sideLB"] = "左耳下侧",
        ["endR"] = "右耳端面", ["sideRT"] = "右耳上侧", ["sideRB"] = "右耳下侧",
        ["tl"] = "上边左半", ["tr"] = "上边右半", ["bl"] = "下边左半", ["br"] = "下边右半",
        ["xnT"] = "−X 臂上侧", ["xnB"] = "−X 臂下侧", ["xpT"] = "+X 臂上侧", ["xpB"] = "+X 臂下侧",
        ["ynL"] = "−Y 臂左侧", ["ynR"] = "−Y 臂右侧", ["ypL"] = "+Y 臂左侧", ["ypR"] = "+Y 臂右侧",
        ["bot"] = "下挡边", ["top"] = "上挡边"
    };

    /// <summary>
    /// Unknown styles fall back to the input string here, whereas StyleKey throws for them.
    /// </summary>
    public static string StyleName(string style) => style switch { "S01" => "双耳", "S02" => "卡片", "S03" => "十字", "S04" => "绕线盘", _ => style };

    /// <summary>
    /// The "s1"–"s4" result is the prefix of style-specific ids such as "s1.L" and "s2.pA.site".
    /// </summary>
    public static string StyleKey(string style) => style switch { "S01" => "s1", "S02" => "s2", "S03" => "s3", "S04" => "s4", _ => throw new ArgumentException("未知款式。", nameof(style)) };

    /// <summary>
    /// Any string other than "S04" counts as flat, unknown styles included.
    /// </summary>
    public static bool IsFlat(string style) => style != "S04";

    /// <summary>把 pA./pB. 开头的位置编号加上款式前缀；其余编号原样返回。</summary>
    public static string PositionKey(string style, string key) =>
        key.Length > 3 && key[0] == 'p' && (key[1] == 'A' || key[1] == 'B') && key[2] == '.' ? StyleKey(style) + "." + key : key;

    public static IReadOnlyList<string> PresetIds { get; } = ["F11-A", "F11-B", "F11-C", "F11-D"];
    public static IReadOnlyList<string> FamilyAliases { get; } = ["线材绕线器", "绕线器", "线缆收纳", "数据线收纳", "耳机线收纳", "绕线卡", "双耳绕线", "十字绕线", "绕线盘", "理线绕线", "cable winder", "cord wrap"];
    public static string PresetName(string presetId) => presetId switch { "F11-A" => "F11-A 双耳数据线收纳", "F11-B" => "F11-B 扁平绕线卡", "F11-C" => "F11-C 十字绕线架", "F11-D" => "F11-D 一体绕线盘", _ => presetId };
    public static string PresetStyle(string presetId) => presetId switch { "F11-A" => "S01", "F11-B" => "S02", "F11-C" => "S03", "F11-D" => "S04", _ => throw new ArgumentException("未登记的 F11 代表款。", nameof(presetId)) };
    /// <summary>
    /// Returns "spool" only for F11-D. Unknown ids throw through PresetStyle.
    /// </summary>
    public static string PresetUsage(string presetId) => PresetStyle(presetId) == "S04" ? "spool" : "flat";

    /// <summary>
    /// Exact-id lookup table, tried before the prefix rules in FieldPlace. Several ids share one
    /// pair. The "st." entries must stay here, because otherwise the 's' rule at the third check
    /// would classify them as ("style", "shape").
    /// </summary>
    private static readonly Dictionary<string, (string Group, string Item)> Places = new(StringComparer.Ordinal)
    {
        ["d"] = ("cable", "cable"), ["unit"] = ("cable", "cable"),
        ["Lt"] = ("cable", "len"), ["LA"] = ("cable", "len"), ["LB"] = ("cable", "len"), ["Lw"] = ("cable", "len"), ["lexp"] = ("cable", "len"),
        ["fit"] = ("cable", "fit"), ["bsrc"] = ("cable", "bend"), ["Rb"] = ("cable", "bend"),
        ["jA.on"] = ("cable", "conn"), ["jB.on"] = ("cable", "conn"),
        ["st.on"] = ("cable", "store"), ["st.w"] = ("cable", "store"), ["st.l"] = ("cable", "store"), ["st.h"] = ("cable", "store"),
        ["g"] = ("style", "wind"), ["me"] = ("style", "wind"), ["mx"] = ("style", "wind"),
        ["style"] = ("style", "style"), ["s3.order"] = ("style", "shape"),
        ["ci"] = ("clip", "end"), ["A.on"] = ("clip", "end"), ["B.on"] = ("clip", "end"), ["A.type"] = ("clip", "end"), ["B.type"] = ("clip", "end"),
        ["pA.site"] = ("clip", "pos"), ["pB.site"] = ("clip", "pos")
    };

    public static (string Group, string Item) FieldPlace(string key)
    {
        // Strips the style prefix only from ids shaped like "sN.p?.", with N from 1 to 4. For
        // example, "s2.pA.site" becomes "pA.site" and then matches Places as ("clip", "pos").
        // "s1.L" is too short and stays as is, so it reaches the 's' rule and yields ("style",
        // "shape").
        var id = key.Length > 3 && key[0] == 's' && key[1] >= '1' && key[1] <= '4' && key[2] == '.' && key.Length > 6 && key[3] == 'p' && key[5] == '.'
            ? key[3..] : key;
        if (Places.TryGetValue(id, out var found)) return found;
        // Any remaining id with '.' as its third character and a leading 's' is a style shape
        // field, as with "s4.Df".
        if (id.StartsWith('s') && id.Length > 2 && id[2] == '.') return ("style", "shape");
        if (id.StartsWith("A.", StringComparison.Ordinal) || id.StartsWith("B.", StringComparison.Ordinal)) return ("clip", "end");
        // This catches prefixed position ids missing from Places, for example "s4.pA.ang" after
        // stripping.
        if (id.StartsWith("pA.", StringComparison.Ordinal) || id.StartsWith("pB.", StringComparison.Ordinal)) return ("clip", "pos");
        // Ids matched by no rule land here, such as "jA.w" or "jB.bl".
        return ("cable", "cable");
    }

    /// <summary>
    /// The parameter array is materialized with a spread, so the iterator runs once and the
    /// descriptor order is the yield order below.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        1,
        1,
        "线材绕线器",
        "双耳、卡片、十字、绕线盘四款绕线器：按实测线径与线长沿同一条连续路径排线计长，两端侧向压入的钥匙孔卡位，检查容量、弯曲与端头",
        ["stands-holders", "lifestyle"],
        ["cable-winder", "cord-wrap", "cable-spool"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Experimental,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.cable-winder",
        "Proprietary");

    /// <summary>
    /// Every yielded id must be unique, because CreateDefaults builds a dictionary with
    /// ToDictionary, which throws on a duplicate key.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "款式", "S01", [.. Styles]);
        yield return Choice("lexp", "长度口径", "total", [.. LengthExpressions]);
        yield return Choice("unit", "长度显示单位", "mm", [.. Units]);
        yield return Flag("fit", "采用目标线长做容量适配", true);
        yield return Choice("bsrc", "弯曲要求来源", "none", [.. BendSources]);
        yield return Number("d", "实测圆线直径 d", 3.0, 0.5, 15.0, step: 0.1);
        yield return Number("Lt", "总柔性线长 L_total", 800.0, 0.0, MaxLength);
        yield return Number("LA", "A 端保留长 L_A", 100.0, 0.0, MaxLength);
        yield return Number("LB", "B 端保留长 L_B", 100.0, 0.0, MaxLength);
        yield return Number("Lw", "待绕线长 L_w", 600.0, 0.0, MaxLength);
        yield return Flag("jA.on", "A 端接头数据", false);
        yield return Number("jA.w", "A 接头宽", 12.0, 1, 80);
        yield return Number("jA.h", "A 接头厚", 6.0, 1, 80);
        yield return Number("jA.l", "A 接头长", 30.0, 1, 150);
        yield return Number("jA.bd", "A 硬护套直径", 5.0, 0, 40);
        yield return Number("jA.bl", "A 硬护套长", 12.0, 0, 80);
        yield return Flag("jB.on", "B 端接头数据", false);
        yield return Number("jB.w", "B 接头宽", 12.0, 1, 80);
        yield return Number("jB.h", "B 接头厚", 6.0, 1, 80);
        yield return Number("jB.l", "B 接头长", 30.0, 1, 150);
        yield return Number("jB.bd", "B 硬护套直径", 5.0, 0, 40);
        yield return Number("jB.bl", "B 硬护套长", 12.0, 0, 80);
        yield return Number("Rb", "线中心线最小弯曲半径", 10.0, 0.5, 300);
        yield return Flag("st.on", "收纳空间", false);
        yield return Number("st.w", "收纳空间长", 100.0, 5, 1000);
        yield return Number("st.l", "收纳空间宽", 60.0, 5, 1000);
        yield return Number("st.h", "收纳空间高", 30.0, 5, 1000);
        yield return Number("g", "圈间名义布置余量 g", 0.2, 0.0, 3.0, step: 0.05);
        yield return Number("me", "首末圈到挡面余量", 0.5, 0.0, 10.0, step: 0.1);
        yield return Number("mx", "外层到挡缘余量", 1.0, 0.0, 20.0, step: 0.1);
        yield return Number("s1.L", "总长（含两耳）", 80.0, 30, 300);
        yield return Number("s1.We", "耳宽", 44.0, 10, 200);
        yield return Number("s1.T", "厚度", 12.0, 3, 60);
        yield return Number("s1.Le", "耳长", 10.0, 4, 80);
        yield return Number("s1.Ww", "腰宽（绕线承托宽）", 20.0, 4, 150);
        yield return Number("s1.rw", "腰部绕线棱圆角", 4.0, 0, 30);
        yield return Number("s1.rr", "耳根圆角（俯视）", 3.0, 0, 30);
        yield return Number("s1.rc", "耳外角圆角（俯视）", 4.0, 0, 30);
        yield return Number("s2.L", "卡片长", 76.0, 30, 300);
        yield return Number("s2.W", "卡片宽", 50.0, 15, 200);
        yield return Number("s2.t", "卡片厚", 6.0, 2, 30);
        yield return Number("s2.nd", "端部槽深", 8.0, 2, 60);
        yield return Number("s2.nw", "端部槽宽", 30.0, 5, 180);
        yield return Number("s2.rf", "翻面圆角（侧视）", 3.0, 0, 15);
        yield return Number("s2.rxy", "外角圆角（俯视）", 5.0, 0, 40);
        yield return Number("s2.rn", "槽口角圆角（俯视）", 1.5, 0, 10);
        yield return Number("s3.L", "臂端距（对边）", 72.0, 30, 300);
        yield return Number("s3.Wa", "臂宽", 28.0, 8, 120);
        yield return Number("s3.T", "厚度", 10.0, 3, 40);
        yield return Number("s3.nd", "臂端槽深", 6.0, 2, 60);
        yield return Number("s3.nw", "臂端槽宽", 14.0, 4, 100);
        yield return Number("s3.rt", "臂端翻面圆角（侧视）", 5.0, 0, 20);
        yield return Number("s3.rh", "臂根圆角（俯视）", 4.0, 0, 30);
        yield return Number("s3.lr", "交叉换层坡道长", 8.0, 2, 60);
        yield return Number("s3.rn", "槽口角圆角（俯视）", 1.0, 0, 10);
        yield return Choice("s3.order", "绕组次序", "XY", [.. CrossOrders]);
        yield return Number("s4.Df", "挡边外径", 64.0, 20, 300);
        yield return Number("s4.Dd", "鼓芯直径", 30.0, 6, 280);
        yield return Number("s4.Win", "挡边内侧净宽", 16.0, 4, 200);
        yield return Number("s4.tf", "挡边厚（每侧）", 2.4, 1, 20);
        yield return Number("s4.rr", "挡边外缘圆润", 0.8, 0, 10);
        // Yields eight descriptors for each end, A first and then B. The ".id" text starts empty,
        // so ClipIds skips an end until an id is assigned.
        foreach (var end in Ends)
        {
            yield return Text(end + ".id", end + " 端卡位编号");
            yield return Flag(end + ".on", end + " 端卡位", true);
            yield return Choice(end + ".type", end + " 端卡位方式", "guide", [.. ClipTypes]);
            // The lower bound of -2 allows a negative total diameter allowance.
            yield return Number(end + ".dl", end + " 直径总余量 δ", 0.4, -2, 3.0, step: 0.1);
            yield return Number(end + ".wg", end + " 导槽最窄入口 w", 3.3, 0.5, 16, step: 0.1);
            yield return Number(end + ".wn", end + " 窄口最窄入口 w", 2.6, 0.5, 16, step: 0.1);
            yield return Number(end + ".re", end + " 入口圆润（俯视）", 0.5, 0, 5, step: 0.1);
            yield return Number(end + ".rce", end + " 腔口面边圆润", 1.0, 0, 10);
        }
        yield return Number("ci", "导槽装入余量", 0.3, 0.05, 2.0, step: 0.05);
        // Each FlatPositions row yields a site, an offset and a depth under a prefix such as
        // "s2.pB". That row gives "s2.pB.site", defaulting to "tr" with the S02 sites as its
        // choices.
        foreach (var (style, end, site, s, c) in FlatPositions)
        {
            var prefix = StyleKey(style) + ".p" + end;
            yield return Choice(prefix + ".site", end + " 卡位座", site, [.. Sites[style]]);
            yield return Number(prefix + ".s", end + " 沿边偏移", s, -150, 150);
            yield return Number(prefix + ".c", end + " 腔心深", c, 1, 60);
        }
        // S04 has no FlatPositions row. Its positions use an angle in degrees ("ang") instead of
        // an along-edge offset.
        yield return Choice("s4.pA.site", "A 卡位座", "bot", [.. Sites["S04"]]);
        // Positional arguments set the unit to "°" and the step to 5. The number of decimals keeps
        // its default of 2.
        yield return Number("s4.pA.ang", "A 方位角", 0.0, 0, 360, "°", 5);
        yield return Number("s4.pA.c", "A 腔心深", 15.3, 1, 60);
        yield return Choice("s4.pB.site", "B 卡位座", "top", [.. Sites["S04"]]);
        yield return Number("s4.pB.ang", "B 方位角", 180.0, 0, 360, "°", 5);
        yield return Number("s4.pB.c", "B 腔心深", 4.5, 1, 60);
    }

    /// <summary>
    /// As an expression-bodied property, this builds a new array on each access. Each default site
    /// is one of the Sites entries for its style, so the Choice built from it lists that default
    /// among its allowed values.
    /// </summary>
    private static (string Style, string Id, string Site, double Offset, double Depth)[] FlatPositions =>
    [
        ("S01", "A", "endL", 0.0, 5.0), ("S01", "B", "endR", 0.0, 5.0),
        ("S02", "A", "tl", -7.5, 4.5), ("S02", "B", "tr", 7.5, 4.5),
        ("S03", "A", "xnT", 0.0, 4.5), ("S03", "B", "ypR", 0.0, 4.5)
    ];

    /// <summary>k 编号的整数序号。非 k 编号或无法解析时返回 0。</summary>
    public static long ClipSequence(string id) =>
        id.Length > 1 && id[0] == 'k' && long.TryParse(id.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Inverse of ClipSequence for positive numbers: ClipIdOf(3) gives "k3", which parses back to
    /// 3. ClipIdOf(-1) gives "k-1", which ClipSequence maps to 0 because NumberStyles.None rejects
    /// a sign.
    /// </summary>
    public static string ClipIdOf(long sequence) => "k" + sequence.ToString(CultureInfo.InvariantCulture);

    /// <summary>按 A、B 顺序给出两端当前的编号，未取值时不参与。</summary>
    public static IEnumerable<string> ClipIds(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Entries that are missing, not text or empty are skipped. If both ends hold the same id,
        // it is yielded twice.
        foreach (var end in Ends)
            if (values.GetValueOrDefault(end + ".id") is TemplateTextValue id && !string.IsNullOrEmpty(id.Value)) yield return id.Value;
    }

    /// <summary>把两端编号分别换成新分配的编号。</summary>
    public static Dictionary<string, TemplateParameterValue> Renumber(IReadOnlyDictionary<string, TemplateParameterValue> values, Func<string> allocate)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(allocate);
        // Copies into a new ordinal dictionary so the caller's map is not modified. The loop adds
        // ".id" entries even where the input had none.
        var next = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // allocate is called exactly twice, first for "A.id" and then for "B.id".
        foreach (var end in Ends) next[end + ".id"] = new TemplateTextValue(allocate());
        return next;
    }

    /// <summary>
    /// Produces one entry per descriptor, each holding that descriptor's default value.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>按代表款 F11-A～F11-D 生成参数值。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Any field the preset does not set below keeps its schema default.
        var values = CreateDefaults();
        void N(string id, double value) => values[id] = new TemplateNumberValue(value);
        // Sets both ends to an enabled guide clip, with entry widths derived from the cable
        // diameter passed in as k. For d = 2.5, ".wg" becomes round(2.5 + 0.3, 3) = 2.8 and ".wn"
        // becomes round(2.5 − 0.4, 3) = 2.1. For d = 3.0, this gives 3.3 and 2.6, the same as the
        // schema defaults.
        void Clips(double k, double rce)
        {
            foreach (var end in Ends)
            {
                values[end + ".on"] = new TemplateBooleanValue(true);
                values[end + ".type"] = new TemplateEnumValue("guide");
                N(end + ".dl", 0.4);
                N(end + ".wg", Math.Round(k + EdgeRoundMinimumSmall, 3));
                N(end + ".wn", Math.Round(k - 0.4, 3));
                N(end + ".re", 0.5);
                N(end + ".rce", rce);
            }
        }
        // An unknown preset id throws here, before any value is changed. The single trim value is
        // used for both "LA" and "LB".
        var (style, d, lt, trim, rce) = presetId switch
        {
            "F11-A" => ("S01", 3.0, 800.0, 100.0, 1.0),
            "F11-B" => ("S02", 2.5, 600.0, (double)ShowTurns, 1.0),
            "F11-C" => ("S03", 3.0, 1000.0, 100.0, 0.8),
            "F11-D" => ("S04", 3.0, 1500.0, 100.0, 0.8),
            _ => throw new ArgumentException("未登记的 F11 代表款。", nameof(presetId))
        };
        values["style"] = new TemplateEnumValue(style);
        N("d", d);
        N("Lt", lt);
        N("LA", trim);
        N("LB", trim);
        // The value is the total length minus both trims. F11-A gives 800 − 200 = 600, F11-B gives
        // 600 − 160 = 440, F11-C gives 800 and F11-D gives 1300.
        N("Lw", lt - 2.0 * trim);
        Clips(d, rce);
        // Every preset uses the fixed ids "k1" and "k2". Renumber can replace them with freshly
        // allocated ids.
        values["A.id"] = new TemplateTextValue("k1");
        values["B.id"] = new TemplateTextValue("k2");
        return values;
    }

    /// <summary>
    /// The label fills both text fields of the descriptor. Lengths default to "mm", a step of 1 and
    /// two decimals.
    /// </summary>
    private static TemplateParameterDescriptor Number(string id, string label, double value, double min, double max,
        string unit = "mm", double step = 1, int decimals = 2) =>
        new(id, TemplateParameterKind.Number, label, label, new TemplateNumberValue(value), unit, min, max, step, decimals);

    /// <summary>
    /// Only the allowed values are set. No unit, range or step applies.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Clip-id text fields start empty, are capped at 32 characters and are marked advanced.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label) =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(""), MaxLength: 32, IsAdvanced: true);
}
