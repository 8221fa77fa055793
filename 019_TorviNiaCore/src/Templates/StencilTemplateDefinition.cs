using System.Globalization;
using System.Text;
using System.Text.Json;
using TorviNia.Core.Models;
namespace TorviNia.Core.Templates;

public static partial class StencilTemplateDefinition
{
    /// <summary>
    /// TemplateId and GeneratorId are the identifiers passed into the Definition constructor below.
    /// </summary>
    public const string TemplateId = "craft.stencil";
    public const string GeneratorId = "builtin.stencil";
    /// <summary>
    /// The only role AllRoles holds, so MembersOf always returns a list with just this entry.
    /// </summary>
    public const string BodyRole = "body";
    public const int GeometryVersion = 1;
    public const int LayoutPolicyVersion = 1;
    public const int CheckRuleVersion = 1;
    public const int SvgRule = 1;
    public const int ImageRule = 1;
    public const int SourceFormat = 1;
    public const int EvidenceFormat = 1;
    public const int SnapshotFormat = 1;
    public const double NumEps = 1e-7;
    public const double AreaEps = 1e-6;
    public const double ConnEps = 5e-3;
    public const double ZEps = 1e-9;
    public const double ArcTolerance = 0.01;
    public const double CurveTolerance = 0.02;
    public const double MinLineWidth = 0.6;
    public const double DefaultMaxSize = 90;
    public const double PathPhaseStart = 0.1;
    public const double PathPhaseEnd = 0.9;
    public const double HoldPhaseStart = 0.4;
    public const double HoldPhaseEnd = 0.6;
    public const int SvgByteBudget = 2_000_000;
    public const int EdgeBudget = 60_000;
    public const int TextBudget = 32;
    public const int BridgeBudget = 40;
    public const int HoleBudget = 12;
    public const int TraceByteBudget = 8_000_000;
    /// <summary>
    /// SetId appends this suffix and BaseOf strips it, so the optional number "ob.w" keeps its
    /// companion flag under "ob.w.set". Helpers that take an id call BaseOf first, so the flag id
    /// resolves to the same field spec as its number.
    /// </summary>
    public const string SetSuffix = ".set";
    /// <summary>
    /// ContentMaximum, KeyMaximum, TextSourceMaximum, EvidenceTextMaximum and
    /// EvidenceSnapshotMaximum are the length caps that Parameters passes to the Text descriptors.
    /// </summary>
    public const int ContentMaximum = 4_000_000;
    public const int KeyMaximum = 512;
    public const int TextSourceMaximum = 2000;
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 8000;
    public const int EvidenceLinkMaximum = 1600;
    public const int IdentityLogMaximum = 8;
    /// <summary>
    /// Upper bound that Counter gives the br.n and hole.n whole-number parameters; their lower
    /// bound is 0.
    /// </summary>
    public const int CounterMaximum = 1_000_000;
    public const string DefaultView = "open";
    public const int AssetVersion = 1;
    /// <summary>
    /// Default text of the hole.items parameter. It holds two entries with ids L and R, which is
    /// why the hole.n counter starts at 2 in Parameters. The P04 preset turns holes on and leaves
    /// this list as it is.
    /// </summary>
    public const string DefaultHolesJson = "[{\"d\":4,\"id\":\"L\",\"role\":\"左定位孔\",\"x\":-30,\"y\":22},{\"d\":4,\"id\":\"R\",\"role\":\"右定位孔\",\"x\":30,\"y\":22}]";
    /// <summary>
    /// Default of the "preset" text parameter and the preset that CreateDefaults builds.
    /// </summary>
    public const string RecommendedPresetId = "P01";
    /// <summary>
    /// Both lists become the allowed values of the o.src and i.src choices. Each default is the
    /// literal "lib" passed in Parameters rather than the first element, so reordering these lists
    /// does not change any default.
    /// </summary>
    public static IReadOnlyList<string> OuterSources { get; } = ["lib", "svg", "draw"];
    public static IReadOnlyList<string> ArtSources { get; } = ["lib", "draw", "svg"];
    public static IReadOnlyList<string> Fonts { get; } = ["sans", "serif"];
    public static IReadOnlyList<string> Alignments { get; } = ["l", "c", "r"];
    public static IReadOnlyList<int> TextLines { get; } = [1, 2];
    public static IReadOnlyList<string> Views { get; } = ["src", DefaultView, "reach", "path"];
    /// <summary>
    /// The Selectable lists leave out "unrec", the value FillMissingSources writes when a value set
    /// has no source entry. That state can therefore appear in data without being offered as a
    /// pick. The descriptors for pp.src, ob.src and pn.src use the full lists, so "unrec" still
    /// validates.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "meas", "unk", "unrec"];
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "meas", "unk"];
    public static IReadOnlyList<string> PenSources { get; } = ["demo", "meas", "conf", "unk", "unrec"];
    public static IReadOnlyList<string> SelectablePenSources { get; } = ["demo", "meas", "conf", "unk"];
    public static IReadOnlyList<string> PenShapes { get; } = ["round", "other"];
    public static IReadOnlyList<string> PenShoulders { get; } = ["none", "known", "unk"];
    public static IReadOnlyList<string> PathKinds { get; } = ["seg", "item"];
    /// <summary>
    /// FillMissingSources walks SourcedReferenceKeys, one entry for each reference that has a
    /// ".src" parameter. "pa" and "tr" appear in ReferenceKeys but get no source parameter in
    /// Parameters.
    /// </summary>
    public static IReadOnlyList<string> ReferenceKeys { get; } = ["pp", "ob", "pn", "pa", "tr"];
    public static IReadOnlyList<string> SourcedReferenceKeys { get; } = ["pp", "ob", "pn"];
    public static IReadOnlyList<string> Poses { get; } = ["flat", "flip", "side"];
    /// <summary>
    /// ElementKey accepts a per-bridge or per-hole key only if its last segment is in the matching
    /// list. Every name here has a "br.items.*." or "hole.items.*." row in FieldTable, and Field
    /// needs that row to resolve an element key.
    /// </summary>
    public static IReadOnlyList<string> BridgeFields { get; } = ["cx", "cy", "ang", "len", "w"];
    public static IReadOnlyList<string> HoleFields { get; } = ["d", "x", "y"];
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "TPU", "other"];
    /// <summary>
    /// For each kind, in this order, Parameters emits a ".st" state choice, the RecordTextKeys that
    /// start with the kind and a dot, and one hidden text for each RecordHiddenSuffixes entry; only
    /// "pr" also gets "pr.mat". EvidenceRole reads the same lists, so adding a kind or suffix
    /// changes both the parameter set and the role mapping.
    /// </summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["ck", "pr", "fit", "us"];
    public static IReadOnlyList<string> RecordTextKeys { get; } =
        ["ck.note", "pr.dev", "pr.proc", "pr.obs", "fit.pen", "fit.paper", "fit.how",
            "fit.obs", "fit.lim", "us.use", "us.ink", "us.clean", "us.obs", "us.lim"];
    /// <summary>
    /// EvidenceRole reports these record texts as Excluded. Every other record text key, such as
    /// pr.dev or fit.pen, is also a RecordConditions key and resolves to Condition first.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } =
        ["ck.note", "pr.obs", "fit.obs", "fit.lim", "us.obs", "us.lim"];
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } =
        ["fmt", "cond", "sig", "lk", "prev"];
    public static IReadOnlyList<string> ContentKeys { get; } =
        ["o.draw", "o.svg", "i.items", "i.svg", "br.items", "hole.items", "pa.split", "tr"];

    private static readonly StencilFieldSpec[] FieldTable =
    [
        new("o.W", "板宽", "mm", 80, 20, 200, "shape", "shape"),
        new("o.H", "板高", "mm", 46, 20, 200, "shape", "shape"),
        new("o.rc", "外圆角半径 R", "mm", 3, 0, 30, "shape", "shape"),
        new("o.L", "自绘／SVG 外形长边", "mm", 80, 20, 200, "shape", "shape"),
        new("o.rot", "外形旋转", "°", 0, -180, 180, "shape", "shape"),
        new("k.t", "板厚 t", "mm", 1.2, 0.6, 4, "shape", "shape", "用户设计值", 0.1, "板厚（≤ 5 mm 的薄特征）"),
        new("k.m", "内容安全边距 m", "mm", 4, 0, 20, "shape", "margin", "检查条件", 0.1, "边距（余量类精细量）"),
        new("i.dx", "图案位置 X", "mm", 0, -100, 100, "shape", "place"),
        new("i.dy", "图案位置 Y", "mm", 0, -100, 100, "shape", "place"),
        new("i.sc", "图案整体缩放", "%", 100, 10, 400, "shape", "place"),
        new("i.rot", "图案旋转", "°", 0, -180, 180, "shape", "place"),
        new("k.w", "线条通槽宽 w", "mm", 3, 0.2, 10, "shape", "stroke", "用户设计值", 0.1, "通槽宽（≤ 5 mm 的薄特征）"),
        new("t1.h", "主行字高", "mm", 22, 2, 80, "shape", "text1"),
        new("t1.x", "主行位置 X", "mm", 0, -100, 100, "shape", "text1"),
        new("t1.y", "主行位置 Y", "mm", 0, -100, 100, "shape", "text1"),
        new("t1.rot", "主行旋转", "°", 0, -180, 180, "shape", "text1"),
        new("t1.sp", "主行字距", "mm", 0, -5, 20, "shape", "text1", "用户设计值", 0.1, "字距（精细量）"),
        new("t2.h", "副行字高", "mm", 10, 2, 80, "shape", "text2"),
        new("t2.x", "副行位置 X", "mm", 0, -100, 100, "shape", "text2"),
        new("t2.y", "副行位置 Y", "mm", -14, -100, 100, "shape", "text2"),
        new("t2.rot", "副行旋转", "°", 0, -180, 180, "shape", "text2"),
        new("t2.sp", "副行字距", "mm", 0, -5, 20, "shape", "text2", "用户设计值", 0.1, "字距（精细量）"),
        new("br.w", "新桥默认宽 b", "mm", 2, 0.6, 6, "art", "bridge", "用户设计值", 0.1, "桥宽（≤ 6 mm 的薄特征）"),
        new("br.items.*.cx", "桥中心 X", "mm", 0, -150, 150, "art", "bridge", "用户设计值", 0.1, "桥位置（≤ 6 mm 薄特征的细调）"),
        new("br.items.*.cy", "桥中心 Y", "mm", 0, -150, 150, "art", "bridge", "用户设计值", 0.1, "桥位置（≤ 6 mm 薄特征的细调）"),
        new("br.items.*.ang", "桥方向", "°", 0, -180, 180, "art", "bridge"),
        new("br.items.*.len", "桥长", "mm", 6, 0.5, 80, "art", "bridge", "用户设计值", 0.1, "桥长（细调）"),
        new("br.items.*.w", "桥宽", "mm", 2, 0.6, 6, "art", "bridge", "用户设计值", 0.1, "桥宽（≤ 6 mm 的薄特征）"),
        new("k.web", "最小连料（检查条件）", "mm", 1.2, 0.2, 5, "art", "web", "检查条件", 0.1, "检查阈值（精细量）"),
        new("k.bmin", "最小有效桥宽（检查条件）", "mm", 1.2, 0.2, 6, "art", "web", "检查条件", 0.1, "检查阈值（精细量）"),
        new("hole.items.*.d", "定位孔直径", "mm", 4, 1, 20, "art", "holes", "用户设计值", 0.1, "孔径（细调）"),
        new("hole.items.*.x", "定位孔中心 X", "mm", 0, -150, 150, "art", "holes"),
        new("hole.items.*.y", "定位孔中心 Y", "mm", 0, -150, 150, "art", "holes"),
        new("pn.d0", "工作端直径", "mm", 0.5, 0.05, 20, "mold", "pen", "参考", 0.01, "实测量（精细）"),
        new("pn.lc", "锥段长", "mm", 3, 0, 50, "mold", "pen", "参考", 0.1, "实测量（精细）"),
        new("pn.dc", "锥段末／直段直径", "mm", 2, 0.05, 30, "mold", "pen", "参考", 0.01, "实测量（精细）"),
        new("pn.uk", "已知轴向范围", "mm", 8, 0.1, 200, "mold", "pen", "参考", 0.1, "实测量（精细）"),
        new("pn.us", "肩部起点", "mm", 5, 0, 200, "mold", "pen", "参考", 0.1, "实测量（精细）"),
        new("pn.dsh", "肩部直径", "mm", 6, 0.05, 40, "mold", "pen", "参考", 0.01, "实测量（精细）"),
        new("pn.ed", "笔头直径误差 ±", "mm", 0, 0, 2, "mold", "pen", "参考", 5e-3, "测量误差（精细）"),
        new("pn.exy", "笔轴位置误差 ±", "mm", 0, 0, 5, "mold", "pen", "参考", 0.01, "测量误差（精细）"),
        new("pn.ez", "笔尖离纸高度误差", "mm", 0, 0, 5, "mold", "pen", "参考", 0.01, "测量误差（精细）"),
        new("pp.x", "纸面中心 X", "mm", 0, -300, 300, "mold", "paper", "参考"),
        new("pp.y", "纸面中心 Y", "mm", 0, -300, 300, "mold", "paper", "参考"),
        new("pp.w", "纸面宽", "mm", 120, 10, 600, "mold", "paper", "参考"),
        new("pp.d", "纸面深", "mm", 90, 10, 600, "mold", "paper", "参考"),
        new("pa.x0", "笔路起点 X", "mm", 0, -150, 150, "mold", "path", "参考", 0.1, "位置精细量"),
        new("pa.y0", "笔路起点 Y", "mm", 0, -150, 150, "mold", "path", "参考", 0.1, "位置精细量"),
        new("pa.x1", "笔路终点 X", "mm", 0, -150, 150, "mold", "path", "参考", 0.1, "位置精细量"),
        new("pa.y1", "笔路终点 Y", "mm", 0, -150, 150, "mold", "path", "参考", 0.1, "位置精细量"),
        new("mv.lift", "提笔高度", "mm", 3, 0.5, 50, "mold", "proc", "观察", 0.1, "观察范围"),
        new("mv.app", "下笔起始高度", "mm", 6, 0.5, 50, "mold", "proc", "观察", 0.1, "观察范围"),
        new("mv.d0", "模板放置起点高度", "mm", 10, 0.5, 50, "mold", "proc", "观察", 0.1, "观察范围"),
        new("ob.x", "障碍中心 X", "mm", 0, -150, 150, "mold", "obs", "参考", 0.1, "实测量（精细）"),
        new("ob.y", "障碍中心 Y", "mm", 0, -150, 150, "mold", "obs", "参考", 0.1, "实测量（精细）"),
        new("ob.z", "障碍中心 Z", "mm", 0.6, -20, 80, "mold", "obs", "参考", 0.1, "实测量（精细）"),
        new("ob.w", "障碍宽", "mm", 1, 0.01, 200, "mold", "obs", "参考", 0.01, "实测量（精细）", true),
        new("ob.h", "障碍深", "mm", 1, 0.01, 200, "mold", "obs", "参考", 0.01, "实测量（精细）", true),
        new("ob.d", "障碍高", "mm", 0.2, 0.01, 200, "mold", "obs", "参考", 0.01, "实测量（精细）", true),
        new("ob.ex", "障碍位置误差 X ±", "mm", 0, 0, 5, "mold", "obs", "参考", 0.01, "测量误差（精细）"),
        new("ob.ey", "障碍位置误差 Y ±", "mm", 0, 0, 5, "mold", "obs", "参考", 0.01, "测量误差（精细）"),
        new("ob.ez", "障碍位置误差 Z ±", "mm", 0, 0, 5, "mold", "obs", "参考", 0.01, "测量误差（精细）"),
        new("out.rot", "输出转角", "°", 0, -180, 180, "mold", "out"),
    ];
    /// <summary>
    /// Built during type initialization with ordinal comparison. ToDictionary throws on a repeated
    /// key, so a duplicated row in FieldTable makes the whole type fail to initialize. The map also
    /// holds the "*" pattern keys, which is why IsNumber has to exclude keys containing '*'
    /// explicitly.
    /// </summary>
    private static readonly Dictionary<string, StencilFieldSpec> FieldMap = FieldTable.ToDictionary(f => f.Key, StringComparer.Ordinal);
    public static IReadOnlyList<StencilFieldSpec> Fields => FieldTable;
    /// <summary>
    /// NumberKeys and ElementPatterns split FieldTable on the '*' marker and keep table order.
    /// OptionalKeys keeps only rows whose Optional is true, whereas IsOptional and Parameters treat
    /// any non-null Optional, true or false, as having a companion flag.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. FieldTable.Where(f => !f.Key.Contains('*')).Select(f => f.Key)];
    public static IReadOnlyList<string> ElementPatterns { get; } = [.. FieldTable.Where(f => f.Key.Contains('*')).Select(f => f.Key)];
    public static IReadOnlyList<string> OptionalKeys { get; } = [.. FieldTable.Where(f => f.Optional == true).Select(f => f.Key)];
    /// <summary>
    /// Specs for measured outputs. Their "d." keys are not in FieldTable, so Field returns null for
    /// them and the other field helpers return their not-found values.
    /// </summary>
    public static IReadOnlyList<StencilDerivedSpec> Derived { get; } =
    [
        new("d.plate", "板外形实际尺寸", "mm", "最终 O 的真实包围盒（离散误差另列）", "板外形"),
        new("d.env", "完整模板包络", "mm", "最终实体的包围盒（含全部外伸；不只量内容区）", "最终实体"),
        new("d.open", "开口面积与开口区数", "mm²／个", "O \\ M 的面积与连通区数（含定位孔，另列描画开口）", "最终材料"),
        new("d.mat", "材料面积与体积", "mm²／mm³", "M 的真实布尔面积；体积＝面积×t（与网格体积对照）", "最终材料"),
        new("d.comps", "保留材料连通分量", "个", "正宽度连通（桥端缩 ε、整体腐蚀 ε）；1＝单连续模板", "最终材料"),
        new("d.brW", "桥有效宽", "mm", "沿桥轴逐站求法向截面的最小值（实际交集；孔、圆角削窄都计入）", "连接桥"),
        new("d.brOcc", "桥遮挡长度", "mm", "桥轴穿过描画开口的长度（桥造成的预期描画缺口）", "连接桥"),
        new("d.hole", "定位孔中心距", "mm", "两孔中心距（设计值，与孔径分开）", "定位孔"),
        new("d.penR", "笔头在板内最大截面", "mm", "笔尖在纸面时板厚范围内的最大直径（板内有效半径×2）", "笔具"),
        new("d.clr", "径向余量", "mm", "笔轴位置到实际材料的有符号距离 − 板内各高度笔半径的最大值（直立同轴圆孔中＝孔半径 − 笔半径；不是任意三维最短距离）", "笔具"),
    ];
    /// <summary>
    /// Hand-kept list of non-numeric ids (choices, flags and some short texts), separate from
    /// Parameters. Adding a descriptor there does not add it here, and long content texts such as
    /// o.draw, i.items or br.items are not in it.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } =
        ["preset", "o.src", "o.lib", "i.on", "i.src", "i.lib", "t1.on", "t1.s", "t1.f",
            "t1.al", "t2.on", "t2.s", "t2.f", "t2.al", "hole.on", "pn.use", "pn.src",
            "pn.shape", "pn.sh", "pp.use", "pp.src", "pa.use", "pa.kind", "pa.ref", "pa.tgt", "ob.use",
            "ob.src", "out.pose", "tr.use", "tr.keep"];
    public static StencilElementKey? ElementKey(string key)
    {
        if (key is null) return null;
        var group = key.StartsWith("br.items.@", StringComparison.Ordinal) ? "br"
            : key.StartsWith("hole.items.@", StringComparison.Ordinal) ? "hole" : "";
        if (group.Length == 0) return null;
        var bang = key.IndexOf('@', StringComparison.Ordinal) + 1;
        var dot = key.LastIndexOf('.');
        if (dot <= bang) return null;
        var id = key[bang..dot];
        var field = key[(dot + 1)..];
        if (id.Contains('.', StringComparison.Ordinal) || !(group == "br" ? BridgeFields : HoleFields).Contains(field)) return null;
        return new(group, id, field, group + ".items.*." + field);
    }
    public static string BridgeKey(string id, string field) => "br.items.@" + id + "." + field;
    public static string HoleKey(string id, string field) => "hole.items.@" + id + "." + field;

    /// <summary>
    /// True for plain FieldTable keys and for well-formed element keys. The "*" patterns and ".set"
    /// ids are not numbers, because neither is a FieldMap key without '*' and ElementKey cannot
    /// parse either of them.
    /// </summary>
    public static bool IsNumber(string key) => key is not null
        && ((FieldMap.ContainsKey(key) && !key.Contains('*')) || ElementKey(key) is not null);
    /// <summary>
    /// Strips a ".set" suffix, then tries an exact FieldMap match, which also succeeds for a "*"
    /// pattern key. Otherwise it resolves an element key through its pattern row and returns a copy
    /// that keeps that row's unit, range, default and step. The copy's Key is the concrete key, and
    /// its Label is prefixed with the bridge or hole word and the element id.
    /// </summary>
    public static StencilFieldSpec? Field(string key)
    {
        if (key is null) return null;
        var canonical = BaseOf(key);
        if (FieldMap.TryGetValue(canonical, out var direct)) return direct;
        var element = ElementKey(canonical);
        if (element is null || !FieldMap.TryGetValue(element.Pattern, out var template)) return null;
        return template with
        {
            Key = canonical,
            Label = (element.Group == "br" ? "桥 " : "定位孔 ") + element.Id + " · " + template.Label,
        };
    }
    /// <summary>
    /// Requires a real number key first, so "ob.w" qualifies but "ob.w.set" does not. The test is
    /// that Optional is non-null, not that it is true. SetOptional relies on this to reject keys
    /// that have no companion flag.
    /// </summary>
    public static bool IsOptional(string key) => IsNumber(key) && Field(key)?.Optional is not null;
    public static string SetId(string key) => key + SetSuffix;
    /// <summary>
    /// BaseOf trims the suffix only when IsSetId accepts the id and otherwise returns the id
    /// unchanged. Field, FieldLabel, FieldDependency and EvidenceRole all apply it, so a companion
    /// flag is classified like its number.
    /// </summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;
    /// <summary>
    /// Each helper has its own not-found fallback: step 1, empty unit, NaN range and default, and
    /// null place. Any comparison with NaN is false, so a range check against an unknown key never
    /// fails or passes by accident.
    /// </summary>
    public static double FieldStep(string key) => Field(key)?.Step ?? 1;
    /// <summary>
    /// Null is treated as empty text. The label falls back from the field spec to the LabelKey of
    /// the descriptor with the same id, which covers choices, flags and texts, and finally to the
    /// key itself.
    /// </summary>
    public static string FieldLabel(string id)
    {
        var key = BaseOf(id ?? ""); return Field(key)?.Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey ?? key;
    }
    public static string FieldUnit(string key) => Field(key)?.Unit ?? "";
    public static (double Min, double Max) FieldRange(string key)
    {
        var s = Field(key); return s is null ? (double.NaN, double.NaN) : (s.Min, s.Max);
    }
    public static double FieldDefault(string key) => Field(key)?.Default ?? double.NaN;
    public static (string Tab, string Group)? FieldPlace(string key)
    {
        var s = Field(key); return s is null ? null : (s.Tab, s.Group);
    }
    /// <summary>
    /// Classifies keys by prefix in a fixed order. Paper, obstacle, pen and path keys give "ref",
    /// process keys give "view" and out.rot gives "out". The margin and check thresholds plus br.w
    /// give "chk", and anything else, including unknown ids and null, gives "geo". For example,
    /// "ob.w.set" is stripped to "ob.w" and yields "ref".
    /// </summary>
    public static string FieldDependency(string key)
    {
        key = BaseOf(key ?? "");
        if (key.StartsWith("pp.", StringComparison.Ordinal) || key.StartsWith("ob.", StringComparison.Ordinal)
            || key.StartsWith("pn.", StringComparison.Ordinal) || key.StartsWith("pa.", StringComparison.Ordinal)) return "ref";
        if (key.StartsWith("mv.", StringComparison.Ordinal)) return "view";
        if (key == "out.rot") return "out";
        return key is "k.m" or "k.web" or "k.bmin" or "br.w" ? "chk" : "geo";
    }
    /// <summary>
    /// Static initializers in this file run top to bottom, and the spread collection enumerates
    /// Parameters at once. Every list and FieldTable that Parameters reads must therefore stay
    /// declared above this property, or they would still be null when it runs.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new("builtin", TemplateId, 1, GeneratorId, 1, 1,
        "描画模板",
        "生成一块可打印的描画模板板：板外形、描画开口（字母、数字、轮廓图案、线条通槽）、把字腔孤岛接回外板的连接桥与可选定位孔，融合成一个贯通全厚、正宽度连通的封闭实体；编辑的就是从操作者一侧看的正读内容，不镜像。偏置为真实等距，连通按正宽度判断；笔具按直立圆截面的有限分段，与有限纸面、参考障碍和放置—描画—取下过程一起按理想二维区域与板厚解析检查。模板平整度、桥条强度与寿命、笔具实际进入、实际线宽与墨水渗边未经实物验证",
        ["craft-molds"], ["stencil"], TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Stable, TemplateSourceKind.BuiltIn,
        [.. Parameters()], "Pp.Brush.Brand.Surface", "template.stencil", "Proprietary", null, null, true);
    /// <summary>
    /// Yields descriptors in a fixed order: sources and content texts, the two text-line groups,
    /// bridge and hole lists with their counters, reference switches and sources, trace and pose.
    /// Then comes one Number for each non-pattern FieldTable row, plus a ".set" flag when Optional
    /// has a value, then the evidence groups and two snapshot texts. Ids must be unique, because
    /// CreateBase builds a dictionary keyed by id with ToDictionary.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Text("preset", "候选预设", KeyMaximum, RecommendedPresetId);
        yield return Choice("o.src", "板外形来源", "lib", [.. OuterSources]);
        yield return Text("o.lib", "参数化外形", KeyMaximum, "rrect");
        yield return Text("o.draw", "自绘外形", ContentMaximum);
        yield return Text("o.svg", "SVG 外形", ContentMaximum);
        yield return Flag("i.on", "图案层", false);
        yield return Choice("i.src", "图案来源", "lib", [.. ArtSources]);
        yield return Text("i.lib", "基础图案", KeyMaximum, "star");
        yield return Text("i.items", "开口条目", ContentMaximum, "[]");
        yield return Text("i.svg", "SVG 开口资源", ContentMaximum);
        // For n = 1 and 2 this yields the on, s, f and al ids of t1 and then t2. The numeric t1
        // and t2 fields come later from FieldTable.
        foreach (var n in TextLines)
        {
            var line = LineName(n);
            yield return Flag(LineKey(n, "on"), line, false);
            yield return Text(LineKey(n, "s"), line + "文字", TextSourceMaximum);
            yield return Choice(LineKey(n, "f"), line + "字体", "sans", [.. Fonts]);
            yield return Choice(LineKey(n, "al"), line + "对齐", "c", [.. Alignments]);
        }
        yield return Text("br.items", "连接桥清单", ContentMaximum, "[]");
        // Counter defaults match the default lists: no bridges in "[]" and two holes in
        // DefaultHolesJson. WriteBridges sets br.n to the number of preset bridges.
        yield return Counter("br.n", "连接桥编号计数", 0);
        yield return Flag("hole.on", "定位孔", false);
        yield return Text("hole.items", "定位孔清单", ContentMaximum, DefaultHolesJson);
        yield return Counter("hole.n", "定位孔编号计数", 2);
        yield return Flag("pn.use", "采用笔具", true);
        yield return Choice("pn.src", "笔具来源", "demo", [.. PenSources]);
        yield return Choice("pn.shape", "笔具截面类型", "round", [.. PenShapes]);
        yield return Choice("pn.sh", "肩部", "none", [.. PenShoulders]);
        yield return Flag("pp.use", "采用纸面", true);
        yield return Choice("pp.src", "纸面来源", "demo", [.. Sources]);
        yield return Flag("pa.use", "采用笔路检查", true);
        yield return Choice("pa.kind", "笔路来源", "seg", [.. PathKinds]);
        yield return Text("pa.ref", "笔路源路径", KeyMaximum);
        yield return Text("pa.tgt", "笔路目标开口", KeyMaximum);
        yield return Text("pa.split", "笔路分段", ContentMaximum);
        yield return Flag("ob.use", "采用参考障碍", false);
        yield return Choice("ob.src", "参考障碍来源", "demo", [.. Sources]);
        yield return Flag("tr.use", "采用描摹参考图", false);
        yield return Flag("tr.keep", "将描摹参考图保存到本工程（仅本地，不上传）", false);
        yield return Text("tr", "描摹参考图", ContentMaximum);
        yield return Choice("out.pose", "输出姿态", "flat", [.. Poses]);
        // Pattern rows are skipped: per-element values get no descriptor of their own and are
        // instead written into the br.items and hole.items texts, as WriteBridges does.
        foreach (var f in FieldTable.Where(f => !f.Key.Contains('*')))
        {
            yield return new TemplateParameterDescriptor(f.Key, TemplateParameterKind.Number,
                f.Label, f.Label, new TemplateNumberValue(f.Default),
                f.Unit, f.Min, f.Max, f.Step, 4, null, null, true, false, true);
            // The companion flag's default is the Optional value itself, so ob.w, ob.h and ob.d
            // start out marked as entered.
            if (f.Optional is { } have) yield return Flag(SetId(f.Key), f.Label + "（已输入）", have);
        }
        // For kind "fit" this yields fit.st, then fit.pen, fit.paper, fit.how, fit.obs and
        // fit.lim, then fit.fmt, fit.cond, fit.sig, fit.lk and fit.prev.
        foreach (var kind in EvidenceKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", [.. EvidenceStates]);
            if (kind == "pr") yield return Choice("pr.mat", "打印材料", "PLA", [.. EvidenceMaterials]);
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            foreach (var suffix in RecordHiddenSuffixes)
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix), HiddenLimit(suffix));
        }
        yield return Text("res.lost", "保存前已缺失的资源", EvidenceSnapshotMaximum);
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }
    /// <summary>
    /// Any line number other than 2 gets the main-line name. LineKey(2, "h") gives "t2.h" and
    /// formats the number with the invariant culture, so the key does not depend on the current
    /// culture.
    /// </summary>
    public static string LineName(int line) => line == 2 ? "副行" : "主行";
    public static string LineKey(int line, string field) =>
        "t" + line.ToString(CultureInfo.InvariantCulture) + "." + field;
    /// <summary>
    /// The discard arm covers "us" and any other string, so an unknown kind gets the usage-record
    /// name rather than an exception.
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录", "pr" => "实际打印记录",
        "fit" => "实物笔具／定位适配记录", _ => "实际描画／持续使用记录"
    };
    /// <summary>
    /// The discard arm returns the limitation label, which covers fit.lim and us.lim as well as any
    /// key not listed.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明", "pr.dev" => "打印设备", "pr.proc" => "打印工艺", "pr.obs" => "观察", "fit.pen" => "实际笔具",
        "fit.paper" => "实际纸面与承托", "fit.how" => "对位与使用方式", "fit.obs" => "观察",
        "fit.lim" => "限制", "us.use" => "描画方式与次数", "us.ink" => "墨水／颜料与纸张", "us.clean" => "清洁方式", "us.obs" => "观察结论", _ => "限制"
    };
    /// <summary>
    /// The switch binds tighter than the concatenation, so the record name is prefixed to the
    /// suffix label. "prev" and any unknown suffix share the last label.
    /// </summary>
    private static string HiddenLabel(string record, string suffix) =>
        record + suffix switch { "fmt" => "快照格式", "cond" => "链接时的条件快照", "sig" => "条件快照散列", "lk" => "链接信息", _ => "上一次链接的状态与原因" };
    /// <summary>
    /// The 1600 and 8000 literals equal EvidenceLinkMaximum and EvidenceSnapshotMaximum but are
    /// written out. Changing those constants does not change these limits.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    { "fmt" => 8, "sig" => 64, "lk" => 1600, _ => 8000 };

    /// <summary>
    /// The default is not checked against the choices. Every call in Parameters passes a default
    /// that is a member of its list.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value,
        string[] choices) => new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), null,
        null, null, null, 1, choices);
    private static TemplateParameterDescriptor Flag(string id, string label, bool value) => new(id,
        TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value), null, null, null, null);
    /// <summary>
    /// max is the length cap given to the descriptor, and the default value is empty text unless
    /// one is passed.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max,
        string value = "") => new(id, TemplateParameterKind.Text, label, label,
            new TemplateTextValue(value), null, null, null, null, 1, null, max, false);
    /// <summary>
    /// The whole-number range runs from 0 to CounterMaximum.
    /// </summary>
    private static TemplateParameterDescriptor Counter(string id, string label, int value) => new(id,
        TemplateParameterKind.WholeNumber, label, label, new TemplateIntegerValue(value), null, 0,
        CounterMaximum, null, 0);

    /// <summary>有数值时写入该数值；伴随开关按是否有数值置真或置假。</summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!IsOptional(key))
            throw new ArgumentException("不是带伴随开关的字段。", nameof(key));
        // When value is null only the flag is written, as false, and any earlier number stays in
        // the dictionary. SetOptional(v, "ob.w", 2.5) writes ob.w = 2.5 and ob.w.set = true. A
        // later SetOptional(v, "ob.w", null) leaves ob.w at 2.5 and sets ob.w.set to false.
        if (value is { } v)
            values[key] = new TemplateNumberValue(v);
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>缺少参考来源字段时补上 unrec，并返回补上的项。</summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var filled = new List<string>();
        foreach (var reference in SourcedReferenceKeys)
        {
            var key = reference + ".src";
            // Existing entries are never overwritten, whatever their value. For a dictionary
            // holding only pn.src, this adds pp.src and ob.src and returns those two ids in
            // SourcedReferenceKeys order.
            if (values.ContainsKey(key)) continue;
            values[key] = new TemplateEnumValue("unrec");
            filled.Add(key);
        }
        return filled;
    }

    /// <summary>
    /// Checks run in order. Record-condition keys give Condition. Record bookkeeping gives Record:
    /// each ".st" state, the hidden-suffix ids, id.log and res.lost. Record content texts and
    /// listed ids such as preset, tr and br.n give Excluded, and anything else, including unknown
    /// ids, gives Geometry. Because conditions come first, "pr.mat" is a Condition, and "ob.w.set"
    /// strips to "ob.w" and is Geometry.
    /// </summary>
    public static StencilEvidenceRole EvidenceRole(string id)
    {
        var key = BaseOf(id ?? "");
        if (RecordConditions.Any(c => c.Key == key)) return StencilEvidenceRole.Condition;
        if (key is "id.log" or "res.lost" || EvidenceKinds.Any(k => key == k + ".st"
            || RecordHiddenSuffixes.Any(s => key == k + "." + s))) return StencilEvidenceRole.Record;
        return RecordContentKeys.Contains(key) || key is "preset" or "tr.use" or "hole.n" or "tr" or "tr.keep" or "br.w" or "br.n"
            ? StencilEvidenceRole.Excluded : StencilEvidenceRole.Geometry;
    }
    /// <summary>
    /// Maps each parametric outer shape to the fields it reads, and "rrect" is the default o.lib
    /// value. ParamShape returns null for any key not listed here.
    /// </summary>
    public static IReadOnlyList<StencilParamShape> ParamShapes { get; } =
    [
        new("rrect", "圆角矩形", ["o.W", "o.H", "o.rc"]),
        new("circle", "圆形", ["o.W"]),
        new("ellipse", "椭圆", ["o.W", "o.H"]),
    ];
    public static StencilParamShape? ParamShape(string key) =>
        ParamShapes.FirstOrDefault(s => s.Key == key);
    /// <summary>
    /// Graphics and the font and slot helpers below forward to HandStampTemplateDefinition, so both
    /// templates share one graphic list and one text slot scheme.
    /// </summary>
    public static IReadOnlyList<HandStampGraphicEntry> Graphics => HandStampTemplateDefinition.Graphics;
    public static HandStampGraphicEntry? Graphic(string key) =>
        Graphics.FirstOrDefault(g => g.Key == key);
    /// <summary>
    /// values is ignored and the result is always the single body role. RoleName and
    /// RoleDescription likewise ignore their argument.
    /// </summary>
    public static IReadOnlyList<string> MembersOf(
        IReadOnlyDictionary<string, TemplateParameterValue>? values = null) => AllRoles;
    public static IReadOnlyList<string> AllRoles { get; } = [BodyRole];
    public static string RoleName(string role) => "模板板";
    public static string RoleDescription(string role) =>
        "模板板、留在板上的字腔材料、连接桥与定位孔之间的剩余材料融合的一件（贯通开口不是打印件）";
    public static string PoseName(string pose) => pose switch
    {
        "flip" => "翻面平放（上表面贴床）", "side" => "侧立（绕 X 轴 90°）", _ => "平放（下表面贴床）",
    };
    /// <summary>
    /// An unknown or null pose falls back to "flat", the same case that the discard arms of
    /// PoseName and PoseFrame handle.
    /// </summary>
    public static string PoseKey(string pose) => Poses.Contains(pose) ? pose : "flat";
    /// <summary>
    /// Builds the rotation as Rz(rotationDegrees) times the pose matrix. Each column of the base
    /// matrix is rotated about Z and passed as one of the three vectors, with zero translation, and
    /// a non-finite angle counts as 0. For example, "flip" at 90° turns column 0 (1,0,0) into
    /// (0,1,0) and column 1 (0,-1,0) into (1,0,0), and leaves column 2 (0,0,-1) unchanged.
    /// </summary>
    public static CadRigidPose PoseFrame(string pose, double rotationDegrees)
    {
        var radians = double.IsFinite(rotationDegrees) ? rotationDegrees * Math.PI / 180 : 0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        // The flip matrix negates Y and Z, and the side matrix turns +Y into +Z and +Z into −Y.
        // Any other pose uses the identity.
        double[,] matrix = pose switch
        {
            "flip" => new double[,] { { 1, 0, 0 }, { 0, -1, 0 }, { 0, 0, -1 } },
            "side" => new double[,] { { 1, 0, 0 }, { 0, 0, -1 }, { 0, 1, 0 } },
            _ => new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } },
        };
        CadVector3 Column(int j) => new(
            cos * matrix[0, j] - sin * matrix[1, j],
            sin * matrix[0, j] + cos * matrix[1, j],
            matrix[2, j]);
        return new CadRigidPose(CadVector3.Zero, Column(0), Column(1), Column(2));
    }
    public static string FontFamily(string font) => HandStampTemplateDefinition.FontFamily(font);
    public static int FontStyleIndex(string font) => HandStampTemplateDefinition.FontStyleIndex(font);
    public static string ReferenceClass(Rune rune) => HandStampTemplateDefinition.ReferenceClass(rune);
    public static string MainSlot(int line) => HandStampTemplateDefinition.MainSlot(line);
    public static string ReferenceSlot(int line, string referenceClass) =>
        HandStampTemplateDefinition.ReferenceSlot(line, referenceClass);
    public static int SlotLine(string slot) => HandStampTemplateDefinition.SlotLine(slot);
    public static string SlotText(string slot, string lineText) =>
        HandStampTemplateDefinition.SlotText(slot, lineText);
    public static IReadOnlySet<string> LineSlots(int line, string text) =>
        HandStampTemplateDefinition.LineSlots(line, text);

    /// <summary>
    /// CreatePreset accepts only these ids. PresetName, PresetSummary and PresetAliases give P01's
    /// texts through their discard arm, so any other id also gets them.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = [RecommendedPresetId, "P02", "P03", "P04"];
    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["描画模板", "字母模板", "数字模板", "绘画模板", "描边板", "镂空模板", "stencil"];
    public static string PresetName(string presetId) => presetId switch
    {
        "P02" => "数字桥接板",
        "P03" => "轮廓与开放笔画板",
        "P04" => "定位描画板",
        _ => "字母桥接板",
    };

    public static string PresetSummary(string presetId) => presetId switch
    {
        "P02" => "圆角矩形 80×46×1.2、R3 · 主行“208”字高 22 居中 · 0 一个内岛、8 两个内岛，各自有桥接回 · 示例笔路沿 2 的底横",
        "P03" => "圆角矩形 76×60×1.2、R3 · 左侧环形通槽（中心 (−16,0)、外半径 12／内半径 8）＋一座水平桥 X[−29,−23]×Y[−1,1] · 右侧开放折线 (6,−10)→(22,0)→(6,10) 宽 3 · 示例笔路＝开放折线中心线",
        "P04" => "圆角矩形 80×60×1.2、R3 · 正读“JS→7”（实际内容框按真实字形复核）· 左／右定位孔 ⌀4，中心 (−30,22)／(30,22)、中心距 60 · 示例笔路沿“→”的横杆",
        _ => "圆角矩形 80×46×1.2、R3 · 主行“ABC”字高 22 居中 · 保留 A、B 字腔，3 座桥（宽 2）把字腔岛接回外板 · 示例笔路沿 C 的左侧竖笔",
    };

    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "P02" => ["数字", "208", "桥接", "字腔", "门牌"],
        "P03" => ["轮廓", "环形", "开放", "折线", "描边"],
        "P04" => ["定位", "对位", "JS→7", "定位孔", "非对称"],
        _ => ["字母", "ABC", "桥接", "字腔", "stencil"],
    };

    /// <summary>
    /// Four entry flows keyed text, art, draw and svg. "draw" and "svg" are also values of
    /// OuterSources and ArtSources, while "text" and "art" are not.
    /// </summary>
    public static IReadOnlyList<StencilQuickFlow> QuickFlows { get; } =
    [
        new("text", "输入文字", "字母或数字 → 字母／数字模板；字腔自动识别，桥接建议需预览后采用"),
        new("art", "选择图案", "基础图案（6 个，含非对称）→ 轮廓图案模板；可再加文字与定位孔"),
        new("draw", "自由绘制", "开口、桥、定位孔都在同一二维画布里画（线条按通槽宽成槽，开放线不闭合）"),
        new("svg", "导入 SVG", "受控导入为板外形或描画开口（先列出接受／舍弃，再明确采用）"),
    ];

    /// <summary>
    /// The defaults are the recommended preset, not the bare descriptor values that CreateBase
    /// returns.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        CreatePreset(RecommendedPresetId);

    /// <summary>
    /// Starts from each descriptor's default value keyed by id, then overrides pa.y0 and pa.y1 with
    /// −6 and 6 while the x endpoints keep their table defaults. P03 keeps these endpoints, because
    /// it switches the path to an item reference instead of calling WritePath.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateBase()
    {
        var v = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        v["pa.y0"] = PNum(-6); v["pa.y1"] = PNum(6);
        return v;
    }

    /// <summary>
    /// Unknown ids are rejected before building, so the switch's default arm only ever handles P04.
    /// Keys a case does not touch keep their base values. P04 writes no bridges, so br.items stays
    /// "[]" and br.n stays 0, and hole.items keeps DefaultHolesJson.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        if (!PresetIds.Contains(presetId))
            throw new ArgumentException("未登记的 F31 预设。", nameof(presetId));
        var v = CreateBase();
        v["preset"] = new TemplateTextValue(presetId);
        switch (presetId)
        {
            case RecommendedPresetId:
                Set(v,
                    ("o.W", PNum(80)), ("o.H", PNum(46)), ("o.rc", PNum(3)),
                    ("t1.on", PBool(true)), ("t1.s", PText("ABC")), ("t1.h", PNum(22)),
                    ("t1.x", PNum(0)), ("t1.y", PNum(0)));
                // Writes the three P01 bridges into br.items and sets br.n to 3.
                WriteBridges(v, P01Bridges);
                WritePath(v, "t1:2:C", 11.675, -7.999, 11.675, 7.901);
                return v;
            case "P02":
                Set(v,
                    ("o.W", PNum(80)), ("o.H", PNum(46)), ("o.rc", PNum(3)),
                    ("t1.on", PBool(true)), ("t1.s", PText("208")), ("t1.h", PNum(22)),
                    ("t1.x", PNum(0)), ("t1.y", PNum(0)));
                WriteBridges(v, P02Bridges);
                WritePath(v, "t1:0:2", -19.797, -9.548, -9.347, -9.548);
                return v;
            case "P03":
                Set(v,
                    ("o.W", PNum(76)), ("o.H", PNum(60)), ("o.rc", PNum(3)),
                    ("i.on", PBool(true)), ("i.src", PEnum("draw")));
                // Items are serialised through StencilParameterResolver.FormatItems. The bridge
                // anchor in P03Bridges and the pa.ref and pa.tgt values below refer to the item
                // ids "draw/ring" and "draw/poly" defined in P03Items, so renaming an item means
                // changing those strings too.
                v["i.items"] = new TemplateTextValue(StencilParameterResolver.FormatItems(P03Items()));
                WriteBridges(v, P03Bridges);
                // Sets the path kind to "item" and points it at the polyline, leaving the pa.x and
                // pa.y endpoints at their CreateBase values.
                Set(v,
                    ("pa.use", PBool(true)), ("pa.kind", PEnum("item")),
                    ("pa.ref", PText("draw/poly")), ("pa.tgt", PText("item:draw/poly")));
                return v;
            // Reached only for P04: holes are turned on, while the hole list and its counter of 2
            // come from the base values.
            default:
                Set(v,
                    ("o.W", PNum(80)), ("o.H", PNum(60)), ("o.rc", PNum(3)),
                    ("t1.on", PBool(true)), ("t1.s", PText("JS→7")), ("t1.h", PNum(15)),
                    ("t1.x", PNum(0)), ("t1.y", PNum(0)), ("hole.on", PBool(true)));
                WritePath(v, "t1:2:→", 10.102, 0.212, 12.252, 0.212);
                return v;
        }
    }

    /// <summary>
    /// Point list for the closed ring item; the embedded newlines are only JSON whitespace.
    /// </summary>
    private const string P03RingJson = "[[-6.00238,0.21815],[-6.02141,0.65403],[-6.05944,1.08867],[-6.11638,1.52123],[-6.19215,1.9509],[-6.28658,2.37686],[-6.3995,2.79829],[-6.5307,3.21439],[-6.67992,3.62438],\n[-6.84689,4.02747],[-7.03127,4.42289],[-7.23273,4.80989],[-7.45088,5.18773],[-7.6853,5.5557],[-7.93555,5.9131],[-8.20116,6.25923],[-8.4816,6.59346],[-8.77636,6.91513],\n[-9.08487,7.22364],[-9.40654,7.5184],[-9.74077,7.79884],[-10.0869,8.06445],[-10.4443,8.3147],[-10.81227,8.54912],[-11.19011,8.76727],[-11.57711,8.96873],[-11.97253,9.15311],\n[-12.37562,9.32008],[-12.78561,9.4693],[-13.20171,9.6005],[-13.62314,9.71342],[-14.0491,9.80785],[-14.47877,9.88362],[-14.91133,9.94056],[-15.34597,9.97859],[-15.78185,9.99762],\n[-16.21815,9.99762],[-16.65403,9.97859],[-17.08867,9.94056],[-17.52123,9.88362],[-17.9509,9.80785],[-18.37686,9.71342],[-18.79829,9.6005],[-19.21439,9.4693],[-19.62438,9.32008],\n[-20.02747,9.15311],[-20.42289,8.96873],[-20.80989,8.76727],[-21.18773,8.54912],[-21.5557,8.3147],[-21.9131,8.06445],[-22.25923,7.79884],[-22.59346,7.5184],[-22.91513,7.22364],\n[-23.22364,6.91513],[-23.5184,6.59346],[-23.79884,6.25923],[-24.06445,5.9131],[-24.3147,5.5557],[-24.54912,5.18773],[-24.76727,4.80989],[-24.96873,4.42289],[-25.15311,4.02747],\n[-25.32008,3.62438],[-25.4693,3.21439],[-25.6005,2.79829],[-25.71342,2.37686],[-25.80785,1.9509],[-25.88362,1.52123],[-25.94056,1.08867],[-25.97859,0.65403],[-25.99762,0.21815],\n[-25.99762,-0.21815],[-25.97859,-0.65403],[-25.94056,-1.08867],[-25.88362,-1.52123],[-25.80785,-1.9509],[-25.71342,-2.37686],[-25.6005,-2.79829],[-25.4693,-3.21439],[-25.32008,-3.62438],\n[-25.15311,-4.02747],[-24.96873,-4.42289],[-24.76727,-4.80989],[-24.54912,-5.18773],[-24.3147,-5.5557],[-24.06445,-5.9131],[-23.79884,-6.25923],[-23.5184,-6.59346],[-23.22364,-6.91513],\n[-22.91513,-7.22364],[-22.59346,-7.5184],[-22.25923,-7.79884],[-21.9131,-8.06445],[-21.5557,-8.3147],[-21.18773,-8.54912],[-20.80989,-8.76727],[-20.42289,-8.96873],[-20.02747,-9.15311],\n[-19.62438,-9.32008],[-19.21439,-9.4693],[-18.79829,-9.6005],[-18.37686,-9.71342],[-17.9509,-9.80785],[-17.52123,-9.88362],[-17.08867,-9.94056],[-16.65403,-9.97859],[-16.21815,-9.99762],\n[-15.78185,-9.99762],[-15.34597,-9.97859],[-14.91133,-9.94056],[-14.47877,-9.88362],[-14.0491,-9.80785],[-13.62314,-9.71342],[-13.20171,-9.6005],[-12.78561,-9.4693],[-12.37562,-9.32008],\n[-11.97253,-9.15311],[-11.57711,-8.96873],[-11.19011,-8.76727],[-10.81227,-8.54912],[-10.4443,-8.3147],[-10.0869,-8.06445],[-9.74077,-7.79884],[-9.40654,-7.5184],[-9.08487,-7.22364],\n[-8.77636,-6.91513],[-8.4816,-6.59346],[-8.20116,-6.25923],[-7.93555,-5.9131],[-7.6853,-5.5557],[-7.45088,-5.18773],[-7.23273,-4.80989],[-7.03127,-4.42289],[-6.84689,-4.02747],\n[-6.67992,-3.62438],[-6.5307,-3.21439],[-6.3995,-2.79829],[-6.28658,-2.37686],[-6.19215,-1.9509],[-6.11638,-1.52123],[-6.05944,-1.08867],[-6.02141,-0.65403],[-6.00238,-0.21815]]";

    /// <summary>
    /// Parses the ring text on every call and throws InvalidOperationException if CookieCutterJson
    /// cannot read it, so a broken ring text shows up the first time P03 is created. Returns a
    /// fresh list holding the ring, built with the arguments true and 4, and the polyline
    /// (6,−10)→(22,0)→(6,10), built with false.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> P03Items()
    {
        if (CookieCutterJson.Parse(P03RingJson) is not { } document)
            throw new InvalidOperationException("P03 预设环形数据无法读取。");
        var ring = CookieCutterJson.ReadPoints(document);
        return
        [
            CookieCutterItem.Line("draw/ring", "draw", ring, true, 4),
            CookieCutterItem.Line("draw/poly", "draw",
                [new(6, -10), new(22, 0), new(6, 10)], false),
        ];
    }

    /// <summary>
    /// Creates each bridge through StencilBridge.Create with source "preset" and an anchor made of
    /// the row's anchor string, "root" and its frame. The list is serialised into br.items, and
    /// br.n is set to the row count.
    /// </summary>
    private static void WriteBridges(Dictionary<string, TemplateParameterValue> v,
        (string Id, double Cx, double Cy, double Ang, double Len, double W, string Anchor, StencilFrame Csg)[] bridges)
    {
        v["br.items"] = new TemplateTextValue(StencilParameterResolver.FormatBridges(
            bridges.Select(b => StencilBridge.Create(b.Id, b.Cx, b.Cy, b.Ang, b.Len, b.W,
                "preset", new StencilAnchor(b.Anchor, "root", b.Csg)))));
        v["br.n"] = new TemplateIntegerValue(bridges.Length);
    }

    /// <summary>
    /// Turns the path check on as a straight segment of kind "seg" with the given target and
    /// endpoints, overwriting the endpoints set by CreateBase.
    /// </summary>
    private static void WritePath(Dictionary<string, TemplateParameterValue> v, string target,
        double x0, double y0, double x1, double y1)
    {
        Set(v, ("pa.use", PBool(true)), ("pa.kind", PEnum("seg")), ("pa.tgt", PText(target)),
            ("pa.x0", PNum(x0)), ("pa.y0", PNum(y0)), ("pa.x1", PNum(x1)), ("pa.y1", PNum(y1)));
    }

    /// <summary>
    /// Applies the pairs in order, so a later pair for the same id wins.
    /// </summary>
    private static void Set(Dictionary<string, TemplateParameterValue> v,
        params (string Id, TemplateParameterValue Value)[] changes)
    {
        foreach (var (id, value) in changes) v[id] = value;
    }

    private static TemplateNumberValue PNum(double v) => new(v);
    private static TemplateEnumValue PEnum(string v) => new(v);
    private static TemplateBooleanValue PBool(bool v) => new(v);
    private static TemplateTextValue PText(string v) => new(v);

    /// <summary>
    /// Each preset bridge row holds an id, a centre, an angle in degrees, a length, a width, an
    /// anchor string and a frame. The frame values are passed unchanged into the bridge anchor by
    /// WriteBridges.
    /// </summary>
    private static readonly (string Key, double Cx, double Cy, double Ang, double Len, double W, string Anchor, StencilFrame Csg)[] P01Bridges =
    [
        ("b1", -3.2986, 4.6754, -180, 6.2551, 2, "t1:1:B/c1", new StencilFrame(-0.15482248578376917, -0.04452443097898527, 22, 0)),
        ("b2", -16.7552, 4.7087, 169.2547, 5.1211, 2, "t1:0:A/c1", new StencilFrame(-14.276069976439627, -0.6304311379769832, 22, 0)),
        ("b3", 1.6783, -8.5639, -72.0226, 5.6106, 2, "t1:1:B/c2", new StencilFrame(-0.15482248578376917, -0.04452443097898527, 22, 0)),
    ];
    private static readonly (string Key, double Cx, double Cy, double Ang, double Len, double W, string Anchor, StencilFrame Csg)[] P02Bridges =
    [
        ("b1", 14.6301, 9.4103, 95.8749, 5.0065, 2, "t1:2:8/c1", new StencilFrame(14.738994584050744, -0.24505996687534493, 22, 0)),
        ("b2", 14.9587, -9.4883, -84.4128, 4.985, 2, "t1:2:8/c2", new StencilFrame(14.738994584050744, -0.24505996687534493, 22, 0)),
        ("b3", -0.0855, 9.2588, 97.0633, 5.2996, 2, "t1:1:0/c1", new StencilFrame(0.1158152947521007, -0.009996349912611472, 22, 0)),
    ];
    private static readonly (string Key, double Cx, double Cy, double Ang, double Len, double W, string Anchor, StencilFrame Csg)[] P03Bridges =
    [
        ("b1", -26, 0, 0, 6, 2, "item:draw/ring/r0h0", new StencilFrame(0, 0, 1, 0)),
    ];

    /// <summary>
    /// Built once on first access through Lazy, whose default mode runs the builder a single time
    /// even when first accessed concurrently. Each row has a key, a description, a group and four
    /// flags. Print rows set only the second flag, fit rows only the third and use rows only the
    /// fourth, which matches the ck, pr, fit, us order of EvidenceKinds.
    /// </summary>
    public static IReadOnlyList<StencilRecordCondition> RecordConditions =>
        LazyConditions.Value;
    private static readonly Lazy<IReadOnlyList<StencilRecordCondition>> LazyConditions = new(() =>
    [
        new("geo.body", "模板几何（制造签名）", "几何身份", true, true, true, true),
        new("x.plate", "板外形（来源身份、尺寸、圆角、旋转）与板厚", "模板", true, false, true, true),
        new("x.content", "描画开口（图案条目身份与摘要、布局、通槽宽、两行文字原文与字体、字高、位置、字距）", "开口",
            true, false, true, true),
        new("x.bridges", "连接桥（身份、位置、方向、长、宽、锚点）", "连接桥", true, false, true, true),
        new("x.holes", "定位孔（身份、直径、坐标）", "定位孔", true, false, true, true),
        new("x.chk", "结构检查条件（安全边距、最小连料、最小有效桥宽）", "检查条件",
            true, false, false, false),
        new("pn.use", "采用笔具", "笔具", true, false, true, true),
        new("pn.src", "笔具来源", "笔具", true, false, true, true),
        new("x.pen", "笔头截面、已知范围、肩部与误差", "笔具", true, false, true, true),
        new("pp.use", "采用纸面", "纸面", true, false, true, true),
        new("pp.src", "纸面来源", "纸面", true, false, true, true),
        new("x.pp", "纸面位置与尺寸", "纸面", true, false, true, true),
        new("pa.use", "采用笔路", "笔路", true, false, true, true),
        new("x.pa", "笔路来源、端点、目标与分段", "笔路", true, false, true, true),
        new("ob.use", "采用参考障碍", "参考", true, false, false, false),
        new("ob.src", "参考障碍来源", "参考", true, false, false, false),
        new("x.ob", "参考障碍位置、尺寸与误差", "参考", true, false, false, false),
        new("x.mv", "过程（提笔高度、下笔起始高度、模板放置起点）", "过程", true, false, false, false),
        new("x.fx", "人工测试夹具", "测试条件", true, true, true, true),
        new("out.pose", "输出姿态", "打印条件", true, true, false, false),
        new("out.rot", "输出转角", "打印条件", true, true, false, false),
        new("pr.mat", "打印材料", "打印条件", false, true, false, false),
        new("pr.dev", "打印设备", "打印条件", false, true, false, false),
        new("pr.proc", "打印工艺（喷嘴、层高、打印方向、壁数、填充、支撑）", "打印条件",
            false, true, false, false),
        new("fit.pen", "实际笔具（型号、笔头实测）", "适配条件", false, false, true, false),
        new("fit.paper", "实际纸面与承托", "适配条件", false, false, true, false),
        new("fit.how", "对位与使用方式（定位、握笔、提笔过桥）", "适配条件", false, false, true, false),
        new("us.use", "描画方式与次数", "使用条件", false, false, false, true),
        new("us.ink", "墨水／颜料与纸张", "使用条件", false, false, false, true),
        new("us.clean", "清洁方式", "使用条件", false, false, false, true),
    ]);
    /// <summary>
    /// Returns, in table order, the keys whose row's In reports membership for the given kind.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind) =>
        [.. RecordConditions.Where(c => c.In(kind)).Select(c => c.Key)];
    public static IReadOnlyList<string> RecordNotIn { get; } =
        ["相机、视图（正面／底面／侧面／等轴、剖面、描画示意）、参考显隐、过程进度、选择、尺寸层",
            "设备选择（输出时另判）", "休眠字段（关闭的图案层与文字行、非当前外形来源的路径、未采用参考的数值、来源未知的尺寸、关闭时的定位孔、失效桥的坐标）"];
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["x.pp"];
    /// <summary>
    /// BuildIssues runs once on first access. Issue searches linearly and returns the first row
    /// with the code, or null.
    /// </summary>
    public static IReadOnlyList<StencilIssueSpec> Issues => LazyIssues.Value;
    private static readonly Lazy<IReadOnlyList<StencilIssueSpec>> LazyIssues = new(BuildIssues);

    public static StencilIssueSpec? Issue(string code) =>
        Issues.FirstOrDefault(i => i.Code == code);
    /// <summary>
    /// Known codes other than "range" use the issue's own place, except that a "t2." field on an
    /// issue grouped under text1 is redirected to the text2 group. "range" and unknown codes fall
    /// back to the field's place and then to mold/status. For example, ("glyphMissing", "t2.s")
    /// gives ("shape", "text2") and ("range", null) gives ("mold", "status").
    /// </summary>
    public static (string Tab, string Group) IssuePlace(string code, string? field = null)
    {
        var i = Issue(code);
        if (i is not null && i.Code != "range")
        {
            if (field is { } f)
                if (f.StartsWith("t2.", StringComparison.Ordinal) && i.Group == "text1") return ("shape", "text2");
            return (i.Tab, i.Group);
        }
        if (field is { } target && FieldPlace(target) is { } place) return place;
        return ("mold", "status");
    }
    /// <summary>
    /// Each row gives a code, a level, a tab, a group, the field it points to (or null) and a tag
    /// column. The spec adds NativeCode from the code and level and a display tag from IssueTag,
    /// and codes must stay unique because Issue returns the first match.
    /// </summary>
    private static IReadOnlyList<StencilIssueSpec> BuildIssues()
    {
        (string Code, string Level, string Tab, string Group, string? Field, string Tag)[] rows =
        [
            ("outerOverlap", "error", "shape", "shape", "o.src", "core"), ("outerNone", "error", "shape", "shape", "o.src", "core"), ("libMissing", "error", "shape", "shape", "o.src", "core"),
            ("srcMissing", "error", "shape", "src", "o.src", "core"), ("svgAdopt", "warn", "shape", "src", null, "ui"), ("outerSelfX", "error", "shape", "shape", "o.src", "core"),
            ("outerMulti", "error", "shape", "shape", "o.src", "core"), ("outerHoles", "error", "shape", "shape", "o.src", "core"),
            ("spike", "warn", "shape", "shape", "o.src", "core"), ("edgeBudget", "error", "shape", "shape", null, "core"),
            ("glyphMissing", "error", "shape", "text1", "t1.s", "core"), ("txtLong", "error", "shape", "text1", "t1.s", "core"),
            ("textEmpty", "info", "shape", "text1", "t1.s", "core"),
            ("artOverlap", "info", "shape", "src", "i.src", "core"), ("contentOut", "error", "shape", "place", "i.dx", "core"),
            ("marginIn", "warn", "shape", "margin", "k.m", "core"), ("marginAll", "warn", "shape", "margin", "k.m", "core"),
            ("lineThin", "warn", "shape", "stroke", "k.w", "core"), ("noOpening", "warn", "shape", "src", "t1.s", "core"),
            ("holeOut", "error", "art", "holes", null, "core"), ("holeContent", "error", "art", "holes", null, "core"),
            ("holeOverlap", "error", "art", "holes", null, "core"),
            ("islandFree", "error", "art", "island", null, "core"), ("bridgeFloat", "error", "art", "island", "br.w", "core"),
            ("bridgeStale", "warn", "art", "bridge", null, "core"), ("bridgeDangling", "error", "art", "bridge", null, "core"),
            ("bridgeIdle", "warn", "art", "bridge", null, "core"), ("bridgeTouch", "error", "art", "bridge", null, "core"),
            ("bridgeCut", "error", "art", "bridge", null, "core"), ("bridgeThin", "warn", "art", "bridge", null, "core"),
            ("bridgeOut", "info", "art", "bridge", null, "core"),
            ("bridgeNoGap", "info", "art", "bridge", null, "core"),
            ("webThin", "warn", "art", "web", "k.web", "core"),
            ("penOff", "info", "mold", "pen", null, "core"), ("penUnk", "warn", "mold", "pen", "pn.uk", "core"),
            ("penLift", "warn", "mold", "pen", "pn.ez", "core"), ("penFace", "info", "mold", "pen", "pn.us", "core"),
            ("reachNone", "warn", "mold", "reach", "pn.d0", "core"), ("reachTouch", "info", "mold", "reach", "pn.d0", "core"),
            ("reachSplit", "info", "mold", "reach", null, "core"),
            ("pathOff", "info", "mold", "path", null, "core"), ("pathStale", "warn", "mold", "path", null, "core"),
            ("pathBlock", "error", "mold", "path", "pa.use", "core"),
            ("pathPoss", "warn", "mold", "path", "pn.ed", "core"), ("pathUnk", "warn", "mold", "path", "pn.uk", "core"),
            ("pathTouch", "info", "mold", "path", null, "core"), ("pathAlign", "warn", "mold", "path", "pa.x0", "core"),
            ("pathPaper", "warn", "mold", "path", "pp.w", "core"), ("pathNoPen", "warn", "mold", "path", null, "core"),
            ("paperOff", "info", "mold", "paper", null, "core"), ("paperUnk", "warn", "mold", "paper", null, "core"),
            ("paperPartial", "warn", "mold", "paper", "pp.w", "core"),
            ("paperOffPlate", "warn", "mold", "paper", "pp.x", "core"),
            ("paperRest", "info", "mold", "paper", null, "core"),
            ("obHit", "error", "mold", "obs", "ob.z", "core"),
            ("obPoss", "warn", "mold", "obs", "ob.ex", "core"),
            ("obPTouch", "info", "mold", "obs", null, "core"), ("refUnk", "warn", "mold", "obs", null, "core"),
            ("pnObUnk", "info", "mold", "obs", null, "core"), ("pathInput", "warn", "mold", "proc", "mv.app", "core"),
            ("meshInvalid", "error", "mold", "status", null, "core"), ("island", "error", "mold", "status", null, "core"),
            ("def90", "info", "shape", "shape", null, "core"), ("geoRule", "error", "mold", "status", null, "core"),
            ("internal", "error", "mold", "status", null, "core"), ("realUnverified", "info", "mold", "rec", null, "core"),
            ("demoPen", "info", "mold", "pen", "pn.d0", "core"), ("range", "error", "shape", "shape", null, "core"),
        ];
        return [.. rows.Select(r => new StencilIssueSpec(
            r.Code, NativeCode(r.Code, r.Level), r.Level, r.Tab, r.Group, r.Field, IssueTag(r.Code), r.Tag))];
    }

    /// <summary>
    /// Starts with E for "error", W for "warn" and N for any other level, then "-STC-", then the
    /// upper-cased code with a hyphen before each uppercase letter after the first character.
    /// "bridgeNoGap" at info gives "N-STC-BRIDGE-NO-GAP". Digits add no hyphen, so "def90" gives
    /// "N-STC-DEF90", and a null code throws.
    /// </summary>
    public static string NativeCode(string code, string level)
    {
        ArgumentNullException.ThrowIfNull(code);
        var builder = new StringBuilder(level switch { "error" => "E", "warn" => "W", _ => "N" }).Append("-STC-");
        for (var i = 0; i < code.Length; i++)
        {
            var ch = code[i];
            if (char.IsUpper(ch) && i > 0) builder.Append('-');
            builder.Append(char.ToUpperInvariant(ch));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Every code listed in BuildIssues has an arm here; any other string gets an empty tag.
    /// </summary>
    private static string IssueTag(string code) => code switch
    {
        "islandFree" => "孤岛未接回", "bridgeFloat" => "悬空桥材料", "bridgeStale" => "失效桥", "bridgeDangling" => "桥端悬空", "bridgeIdle" => "桥未连接孤岛", "bridgeTouch" => "桥端只相切／共边", "bridgeCut" => "桥被定位孔切", "bridgeThin" => "桥偏窄", "bridgeOut" => "桥伸出板外",
        "bridgeNoGap" => "桥未跨开口", "webThin" => "连料偏窄", "holeOut" => "定位孔越界", "holeContent" => "定位孔侵入内容", "holeOverlap" => "定位孔重叠",
        "penOff" => "笔具未采用", "penUnk" => "笔具未确认", "penLift" => "笔尖可能离纸／离板",
        "penFace" => "笔具端面与板顶共高", "demoPen" => "示例笔头", "reachNone" => "笔头放不进",
        "reachTouch" => "只能贴边通过", "reachSplit" => "允许区断开",
        "pathOff" => "笔路未采用", "pathStale" => "笔路失效", "pathBlock" => "笔路确定穿插",
        "pathPoss" => "笔路可能穿插", "pathUnk" => "笔路未确认", "pathTouch" => "贴边",
        "pathAlign" => "未对准目标孔", "pathPaper" => "笔路出纸面", "pathNoPen" => "笔路无笔具", "pathInput" => "过程输入无效",
        "paperOff" => "纸面未采用", "paperUnk" => "纸面未知", "paperPartial" => "纸面部分承托",
        "paperOffPlate" => "模板不在纸面上", "paperRest" => "名义放平",
        "obHit" => "参考障碍干涉", "obPoss" => "参考障碍可能干涉", "obPTouch" => "参考障碍可能接触",
        "refUnk" => "参考尺寸未知", "pnObUnk" => "笔具与障碍未核对",
        "outerSelfX" => "外环自交", "outerMulti" => "多个外环", "outerHoles" => "外形含孔",
        "outerOverlap" => "外环重叠", "spike" => "可能的毛刺",
        "glyphMissing" => "缺字", "txtLong" => "文字过长", "textEmpty" => "空行",
        "artOverlap" => "开口重叠", "contentOut" => "开口越界", "marginIn" => "进入安全边距", "marginAll" => "边距带占满",
        "lineThin" => "细线", "noOpening" => "没有开口", "meshInvalid" => "网格不合法", "island" => "实体不相连",
        "range" => "输入无效", "edgeBudget" => "超预算",
        "srcMissing" => "来源缺失", "svgAdopt" => "需要明确采用", "libMissing" => "外形缺失",
        "outerNone" => "没有外形", "def90" => "超默认推荐 90",
        "geoRule" => "生成规则未知", "internal" => "内部错误", "realUnverified" => "实物待验证", _ => "",
    };

    /// <summary>
    /// Each block entry pairs a lookup key with a fixed code string and a message key.
    /// </summary>
    public static IReadOnlyList<StencilBlockSpec> BlockCodes { get; } =
    [
        new("edit2d", "B-STC-EDIT2D-PENDING", "block.edit2d"),
        new("import", "B-STC-IMPORT-PENDING", "block.import"),
        new("busy", "B-STC-BUSY", "block.busy"),
        new("draft", "B-STC-DRAFT", "block.draft"),
        new("stale", "B-STC-STALE", "block.stale"),
        new("member", "B-STC-MEMBER", "block.member"),
        new("identity", "B-STC-IDENTITY", "block.identity"),
        new("device", "B-STC-DEVICE", "block.device"),
        new("mesh", "B-STC-MESH", "block.mesh"),
        new("boolean", "B-STC-BOOLEAN", "block.boolean"),
    ];
    /// <summary>
    /// Linear search by key that returns null when no entry matches.
    /// </summary>
    public static StencilBlockSpec? Block(string key) =>
        BlockCodes.FirstOrDefault(b => b.Key == key);
}
