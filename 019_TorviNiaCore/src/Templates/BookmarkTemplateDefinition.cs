/*
 * Describes the bookmark template as static data plus lookups: numeric field rows with defaults,
 * ranges and steps, choice and text parameters, derived-value formulas, evidence record
 * conditions, issue codes and block codes. Parameters() turns these tables into the ordered
 * descriptor list held by Definition. CreateBase, CreatePreset and CreatePrototypePreset build a
 * fresh value dictionary from those descriptor defaults and then apply preset overrides. Most
 * lookups fall back to a default label, NaN or null on unknown keys, while CreatePreset and
 * NativeCode throw on unregistered ids. Static initializers run in text order, so every table
 * Parameters() reads must stay declared above Definition.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// All state is static. The plain initializers run once at type initialization, and
/// RecordConditions and Issues are built on first access. The shared tables are never changed after
/// that; each Create method returns a new dictionary per call.
/// </summary>
public static class BookmarkTemplateDefinition
{
    /// <summary>
    /// TemplateId and GeneratorId, together with the three version numbers below, are passed into
    /// Definition.
    /// </summary>
    public const string TemplateId = "decor.bookmark";
    public const string GeneratorId = "builtin.bookmark";
    public const string BodyRole = "body";
    public const int GeneratorVersion = 1;
    public const int LayoutPolicyVersion = 1;
    public const int CheckRuleVersion = 1;
    public const int SvgRule = 1;
    public const int ImageRule = 1;
    public const int SourceFormat = 1;
    public const int EvidenceFormat = 1;
    public const int SnapshotFormat = 1;
    /// <summary>
    /// BatchSourceKey names the last text parameter in Parameters(). FillMissingSources adds it as
    /// empty text when absent, it is listed in NonSemanticKeys, and EvidenceRole classes it as
    /// Excluded.
    /// </summary>
    public const string BatchSourceKey = "batch.src";
    public const string OutputsMetadataKey = "f34.outputs";
    public const string Tone = "blue";
    public const double NumEps = 0.0000001;
    public const double AreaEps = 0.000001;
    public const double ArcTol = 0.01;
    public const double CurveTol = 0.02;
    /// <summary>
    /// TextBudget matches the 32-scalar limit stated for t1.s in EnumFields and beside the txtLong
    /// issue. The t1.s descriptor itself caps source text at TextSourceMaximum (2,000), so text
    /// longer than 32 scalars can still be stored.
    /// </summary>
    public const int TextBudget = 32;
    public const int BatchMax = 50;
    public const double RootMin = 4.0;
    public const double HoleMin = 1.5;
    public const double MinLineWidth = 0.6;
    /// <summary>
    /// DefaultMaxSize becomes the new b.L default through ProductDefaultChanges (70 → 90), inside
    /// b.L's range of 30 to 240.
    /// </summary>
    public const double DefaultMaxSize = 90.0;
    public const double GapRoom = 0.2;
    public const int SvgByteBudget = 2_000_000;
    public const int EdgeBudget = 60_000;
    public const int UnitBudget = 2_000;
    public const int TraceByteBudget = 8_000_000;
    public const double ApproachEnd = 0.4;
    public const double HoldEnd = 0.6;
    /// <summary>
    /// ContentMaximum caps the i.items, i.svg and tr text parameters, and TextSourceMaximum caps
    /// t1.s.
    /// </summary>
    public const int ContentMaximum = 4_000_000;
    public const int KeyMaximum = 512;
    public const int TextSourceMaximum = 2_000;
    public const int BatchSourceMaximum = 512;
    /// <summary>
    /// EvidenceTextMaximum caps each record text field. EvidenceSnapshotMaximum caps res.lost,
    /// id.log and every cond and prev hidden field, and EvidenceLinkMaximum caps the lk fields;
    /// HiddenLimit makes that choice.
    /// </summary>
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 8_000;
    public const int EvidenceLinkMaximum = 1_600;
    public const int IdentityLogMaximum = 8;
    public const int AssetVersion = 1;
    public const int NameLine = 1;
    public const string Process = "insert";
    /// <summary>
    /// RecommendedPresetId heads PresetIds and is what CreateDefaults builds. FixturePresetId is
    /// not in PresetIds, yet CreatePreset accepts it and every preset switch below has a case for
    /// it.
    /// </summary>
    public const string RecommendedPresetId = "P01";
    public const string FixturePresetId = "PD";

    /// <summary>
    /// Each read of an expression-bodied property allocates a new array. Unlike the `{ get; } =`
    /// lists below, two reads return different instances.
    /// </summary>
    public static IReadOnlyList<string> CategoryIds => new[] { "decor", "lifestyle" };
    public static IReadOnlyList<double> NominalDeviceSize => new[] { 100.0, 100.0, 100.0 };

    /// <summary>
    /// Styles through Sources supply the choice arrays of the Choice descriptors in Parameters().
    /// The name switches such as StyleName, HeadName and DirectionName map any unlisted value to
    /// the label of their default choice.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S01", "S02", "S03"];
    public static IReadOnlyList<string> Ends { get; } = ["rrect", "round"];
    public static IReadOnlyList<string> Heads { get; } = ["rrect", "cloud", "ticket", "flower"];
    public static IReadOnlyList<string> Polarities { get; } = ["pos", "neg"];
    public static IReadOnlyList<string> Fonts { get; } = ["sans", "serif"];
    public static IReadOnlyList<string> HeightModes { get; } = ["auto", "manual"];
    public static IReadOnlyList<string> Directions { get; } = ["l90", "l270", "top"];
    public static IReadOnlyList<string> Layouts { get; } = ["c", "lr", "tb"];
    public static IReadOnlyList<string> ArtSources { get; } = ["lib", "draw", "svg"];
    /// <summary>
    /// Sources includes "unrec", which SelectableSources leaves out. In this class only
    /// FillMissingSources writes it, when stored values lack pg.src.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "meas", "unk", "unrec"];
    /// <summary>
    /// SelectableSources is Sources minus "unrec", the same three values EnumFields describes for
    /// pg.src.
    /// </summary>
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "meas", "unk"];
    public static IReadOnlyList<string> ReferenceKeys { get; } = ["pg", "tr"];
    public static IReadOnlyList<string> ShowKeys { get; } = ["pg.show"];
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "TPU", "other"];
    /// <summary>
    /// EvidenceKinds drives the per-kind block of parameters in Parameters() and the Record test in
    /// EvidenceRole. A new kind also needs a RecordName case, because any unmatched kind falls to
    /// the us label.
    /// </summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["ck", "pr", "fit", "us"];
    /// <summary>
    /// Parameters() assigns each key to a kind by the "kind." prefix. An entry that starts with no
    /// EvidenceKinds prefix therefore never becomes a parameter.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } =
        ["ck.note", "pr.dev", "pr.proc", "pr.obs", "fit.book", "fit.how", "fit.obs", "fit.lim", "us.how", "us.paper", "us.obs", "us.lim"];
    /// <summary>
    /// This subset of RecordTextKeys is classed as Excluded by EvidenceRole. The other text keys
    /// (pr.dev, pr.proc, fit.book, fit.how, us.how, us.paper) also appear in RecordConditions and
    /// resolve to Condition first.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } =
        ["ck.note", "pr.obs", "fit.obs", "fit.lim", "us.obs", "us.lim"];
    /// <summary>
    /// Each suffix gives one hidden text field per kind, such as ck.fmt, ck.cond, ck.sig, ck.lk and
    /// ck.prev, so four kinds yield twenty fields. HiddenLabel and HiddenLimit choose the label and
    /// cap by suffix.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];
    /// <summary>
    /// These are the three large text parameters whose descriptors are capped at ContentMaximum.
    /// </summary>
    public static IReadOnlyList<string> ContentKeys { get; } = ["i.items", "i.svg", "tr"];
    /// <summary>
    /// Within this class, EvidenceRole treats pg.show and batch.src as Excluded and id.log and
    /// res.lost as Record.
    /// </summary>
    public static IReadOnlyList<string> NonSemanticKeys { get; } = ["pg.show", BatchSourceKey, "id.log", "res.lost"];

    /// <summary>
    /// 手工输入的长度必须是整数毫米（R12）。小数（Core 仍接受）只能由程序产出。
    /// 纯整数且非负但超过 int.MaxValue 也非法（NóC-062）。
    /// </summary>
    public static IReadOnlyList<string> R12WholeMillimeterKeys { get; } =
        ["b.rc", "b.rt", "q.rc", "q.nt", "u.tr", "q.lam", "q.ov", "u.T", "u.gr", "u.tmin", "hl.d", "hl.y", "b.tz", "mv.g"];

    /// <summary>
    /// Exposes FieldTable in declaration order. The number descriptors in Parameters() and
    /// NumberKeys follow the same order.
    /// </summary>
    public static IReadOnlyList<BookmarkFieldSpec> Fields => FieldTable;

    /// <summary>
    /// Each row's positional arguments begin key, label, unit, default, min, max, tab, group, and
    /// the tenth is the step read by FieldStep and the descriptors. Keys must be unique, since
    /// FieldMap's ToDictionary throws on a duplicate during type initialization.
    /// </summary>
    private static readonly BookmarkFieldSpec[] FieldTable =
    [
        // 一．基本结构与总长
        new("b.L", "总长", "mm", 70, 30, 240, "shape", "len", "用户设计值", 1, "", "权威", "始终生效", "改变 body 制造几何", "60—180"),
        new("b.W", "薄片宽", "mm", 22, 8, 60, "shape", "slip", "用户设计值", 1, "", "权威", "S01 时生效", "改变 body 制造几何", "15—40"),
        new("b.rc", "端角半径", "mm", 3, 0, 20, "shape", "slip", "用户设计值", 1, "", "权威", "S01 圆角长片时生效", "改变 body 制造几何", ""),
        new("s.W", "插片／杆宽", "mm", 18, 6, 40, "shape", "rod", "用户设计值", 1, "", "权威", "S02／S03 时生效", "改变 body 制造几何", "14—28（S03）"),
        new("b.rt", "尾端圆角", "mm", 3, 0, 20, "shape", "rod", "候选（本轮设计细化）", 1, "", "候选（权威）", "S02／S03 时生效", "改变 body 制造几何", ""),
        // 二．牌头
        new("q.W", "牌头宽", "mm", 48, 15, 120, "shape", "plaque", "用户设计值", 1, "", "权威", "S02／S03 时生效", "改变 body 制造几何", "30—75"),
        new("q.H", "牌头高", "mm", 16, 8, 60, "shape", "plaque", "用户设计值", 1, "", "权威", "S02／S03 时生效", "改变 body 制造几何", "14—30"),
        new("q.rc", "牌头圆角", "mm", 3, 0, 12, "shape", "plaque", "用户设计值", 1, "", "权威", "圆角矩形／票券牌头时生效", "改变 body 制造几何", ""),
        new("q.nt", "票券凹口半径", "mm", 3, 0, 8, "shape", "plaque", "用户设计值", 1, "", "权威", "票券牌头时生效", "改变 body 制造几何", ""),
        // 三．文字
        new("t1.h", "手动字高", "mm", 7, 1, 40, "art", "name", "用户设计值", 0.1, "字高（细调）", "权威", "文字开启且手动字高时生效", "改变 body 制造几何", ""),
        new("t1.hmin", "自动字高下限", "mm", 3, 1, 12, "art", "name", "候选（本轮设计细化；未设工艺配置）", 0.1, "字高（细调）", "候选（权威）", "文字开启且自动字高时生效", "只改检查与自动结果", ""),
        new("t1.hcap", "自动字高上限", "mm", 12, 2, 40, "art", "name", "候选（本轮设计细化）", 0.5, "字高（细调）", "候选（权威）", "文字开启且自动字高时生效", "改变 body 制造几何", ""),
        new("t1.sp", "字距", "mm", 0, -2, 10, "art", "name", "用户设计值", 0.1, "排版（细调）", "权威", "文字开启时生效", "改变 body 制造几何", ""),
        new("t1.dx", "文字偏移 X", "mm", 0, -60, 60, "art", "lay", "用户设计值", 0.1, "排版（细调）", "权威", "文字开启时生效", "改变 body 制造几何", ""),
        new("t1.dy", "文字偏移 Y", "mm", 0, -120, 120, "art", "lay", "用户设计值", 0.1, "排版（细调）", "权威", "文字开启时生效", "改变 body 制造几何", ""),
        new("b.tz", "顶部内容区高", "mm", 16, 6, 40, "art", "lay", "候选（本轮设计细化）", 1, "", "候选（权威）", "S01 顶部横排时生效", "改变 body 制造几何", ""),
        // 四．图案、线条与旋转
        new("i.dx", "图案偏移 X", "mm", 0, -60, 60, "art", "pat", "用户设计值", 0.1, "排版（细调）", "权威", "图案开启时生效", "改变 body 制造几何", ""),
        new("i.dy", "图案偏移 Y", "mm", 0, -120, 120, "art", "pat", "用户设计值", 0.1, "排版（细调）", "权威", "图案开启时生效", "改变 body 制造几何", ""),
        new("i.sc", "图案缩放", "%", 100, 5, 400, "art", "pat", "用户设计值", 1, "", "权威", "图案开启时生效", "改变 body 制造几何", ""),
        new("i.rot", "图案旋转", "°", 0, -180, 180, "art", "pat", "用户设计值", 1, "", "权威", "图案开启时生效", "改变 body 制造几何", ""),
        new("k.w", "线条默认宽度", "mm", 1.2, 0.1, 6, "art", "pat", "用户设计值", 0.1, "线宽（细调）", "权威", "图案开启时生效", "改变 body 制造几何", ""),
        // 五．薄特征
        new("b.ts", "插页薄厚", "mm", 1.2, 0.4, 3, "mold", "thin", "用户设计值", 0.1, "薄特征", "权威", "始终生效", "改变 body 制造几何", "0.8—1.8"),
        new("q.th", "牌头厚", "mm", 2.4, 0.8, 6, "mold", "thin", "用户设计值", 0.1, "薄特征", "权威", "S02／S03 时生效", "改变 body 制造几何", "1.6—4"),
        new("q.lam", "过渡长", "mm", 3, 0.5, 20, "mold", "thin", "候选（本轮设计细化）", 1, "", "候选（权威）", "S02／S03 时生效", "改变 body 制造几何", ""),
        new("q.ov", "平面搭接", "mm", 2, 0, 12, "mold", "thin", "候选（本轮设计细化）", 1, "", "候选（权威）", "S02／S03 时生效", "改变 body 制造几何", ""),
        // 六．U 形贯通槽
        new("u.T", "中心舌宽", "mm", 8, 2, 30, "mold", "slot", "用户设计值", 1, "", "权威", "S03 时生效", "改变 body 制造几何", "6—16"),
        new("u.G", "U 槽净宽", "mm", 1.2, 0.3, 6, "mold", "slot", "用户设计值", 0.1, "薄特征", "权威", "S03 时生效", "改变 body 制造几何", "0.8—2"),
        new("u.Ls", "槽纵向范围", "mm", 40, 5, 200, "mold", "slot", "用户设计值", 1, "", "权威", "S03 时生效", "改变 body 制造几何", "30—80"),
        new("u.gr", "完整根部带", "mm", 4, 1, 30, "mold", "slot", "候选（本轮设计细化）", 1, "", "候选（权威）", "S03 时生效", "改变 body 制造几何", ""),
        new("u.rc", "槽空区圆角", "mm", 0, 0, 3, "mold", "slot", "候选（本轮设计细化）", 0.05, "薄特征", "候选（权威）", "S03 时生效", "改变 body 制造几何", ""),
        new("u.tr", "舌尖圆角", "mm", 0, 0, 8, "mold", "slot", "候选（本轮设计细化）", 1, "", "候选（权威）", "S03 时生效", "改变 body 制造几何", ""),
        new("u.amin", "直侧条下限", "mm", 2.4, 0.5, 10, "mold", "slot", "候选（本模板支持条件）", 0.1, "检查阈值", "候选（权威）", "S03 时生效", "只改检查", ""),
        new("u.tmin", "尾部最小留量", "mm", 4, 1, 40, "mold", "slot", "候选（本模板支持条件）", 1, "", "候选（权威）", "S03 时生效", "只改检查", ""),
        // 七．顶孔
        new("hl.d", "顶孔直径", "mm", 3, 1, 10, "mold", "hole", "候选（本轮设计细化）", 1, "", "候选（权威）", "S01 开启顶孔时生效", "改变 body 制造几何", ""),
        new("hl.y", "孔心距顶端", "mm", 6, 2, 40, "mold", "hole", "候选（本轮设计细化）", 1, "", "候选（权威）", "S01 开启顶孔时生效", "改变 body 制造几何", ""),
        // 八．凸起、浅刻、边距与边框
        new("k.h", "凸起高度", "mm", 0.6, 0.1, 4, "mold", "relief", "用户设计值", 0.1, "薄特征", "权威", "凸字时生效", "改变 body 制造几何", "0.4—1.2"),
        new("k.d", "浅刻深度", "mm", 0.3, 0.05, 4, "mold", "relief", "用户设计值", 0.01, "零判定附近要能一步到达", "权威", "凹字时生效", "改变 body 制造几何", "0.2—0.6"),
        new("k.rmin", "最小残厚（支持条件）", "mm", 0.4, 0, 2, "mold", "relief", "候选（本模板支持条件）", 0.1, "检查阈值", "候选（权威）", "凹字时生效", "只改检查", ""),
        new("q.m", "内容边距", "mm", 1.2, 0, 6, "mold", "relief", "候选（本轮设计细化）", 0.1, "薄特征", "候选（权威）", "始终生效", "只改排版与检查", ""),
        new("bd.w", "边框宽", "mm", 0.8, 0.2, 4, "mold", "relief", "用户设计值", 0.1, "薄特征", "权威", "S02／S03 开启边框时生效", "改变 body 制造几何", ""),
        new("bd.i", "边框内缩", "mm", 1, 0, 6, "mold", "relief", "用户设计值", 0.1, "薄特征", "权威", "S02／S03 开启边框时生效", "改变 body 制造几何", ""),
        // 九．页间参考（只参与用途检查；不能改变打印几何）
        new("pg.Gz", "页间净距", "mm", 2, 0.1, 60, "mold", "ref", "参考", 0.001, "实测量；零判定附近要能一步到达", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.pu", "上页厚", "mm", 0.1, 0.01, 40, "mold", "ref", "参考", 0.01, "实测量（精细）", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.pl", "下页厚", "mm", 0.1, 0.01, 40, "mold", "ref", "参考", 0.01, "实测量（精细）", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.x0", "页面 X 下界", "mm", -50, -300, 300, "mold", "ref", "参考", 1, "", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.x1", "页面 X 上界", "mm", 50, -300, 300, "mold", "ref", "参考", 1, "", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.y0", "页面 Y 下界", "mm", -10, -300, 300, "mold", "ref", "参考", 1, "", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.E", "页面上边缘 Y", "mm", 70, -300, 300, "mold", "ref", "参考", 1, "", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.zb", "书签背面位置", "mm", 0.4, -60, 60, "mold", "ref", "参考", 0.01, "实测量（精细）", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.dx", "书签 X 偏移", "mm", 0, -200, 200, "mold", "ref", "参考", 0.1, "观察范围", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.D", "最终插入深度", "mm", 50, 0, 300, "mold", "ref", "参考", 0.01, "实测量（精细）", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.eG", "净距误差 ±", "mm", 0, 0, 20, "mold", "ref", "参考", 0.001, "测量误差（精细）", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.ez", "Z 位置误差 ±", "mm", 0, 0, 20, "mold", "ref", "参考", 0.01, "测量误差（精细）", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.ed", "插入深度误差 ±", "mm", 0, 0, 20, "mold", "ref", "参考", 0.01, "测量误差（精细）", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("pg.ex", "X 位置误差 ±", "mm", 0, 0, 20, "mold", "ref", "参考", 0.01, "测量误差（精细）", "采用条件", "采用页面且来源已知时生效", "不改打印几何（只改用途检查）", ""),
        new("mv.g", "起点尾端离页边", "mm", 2, 0, 200, "mold", "proc", "观察", 1, "", "观察／过程", "始终生效", "不改打印几何（只改用途检查）", ""),
        // 十．输出姿态
        new("out.rot", "输出转角", "°", 0, -180, 180, "mold", "out", "用户设计值", 1, "", "权威", "始终生效", "只改输出姿态", "")
    ];

    /// <summary>
    /// Ordinal lookup by key. A duplicate key in FieldTable throws here, and the type initializer
    /// then fails, which makes every member of the class unusable.
    /// </summary>
    private static readonly Dictionary<string, BookmarkFieldSpec> FieldMap =
        FieldTable.ToDictionary(f => f.Key, StringComparer.Ordinal);

    /// <summary>
    /// A one-time copy of the FieldTable keys in table order, starting b.L, b.W, b.rc.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. FieldTable.Select(f => f.Key)];

    /// <summary>
    /// These rows are descriptive text only. Some ids join two keys (pg.use／pg.show,
    /// tr.use／tr.keep) or use wildcards (ck.*), so they do not map one-to-one onto descriptor ids.
    /// The k.pol row names a structure-dependent default, while its descriptor default is neg.
    /// </summary>
    public static IReadOnlyList<BookmarkEnumFieldSpec> EnumFields { get; } =
    [
        new("style", "结构", "款式卡", "S01", "S01 薄片书签 / S02 牌头插片 / S03 U 槽夹页", "shape", "切结构是同一个 body 的一次事务；休眠字段保留，再启用重验"),
        new("preset", "候选预设", "款式卡", RecommendedPresetId, "P01 轻薄阅读签 / P02 姓名牌头签 / P03 Read here 夹页签", "shape", "换预设先列出变化，确认后写入草稿"),
        new("b.end", "端部", "分段", "rrect", "rrect 圆角长片 / round 圆头长片", "shape", "只用于 S01；圆头半径不另加长度"),
        new("q.sh", "牌头外形", "款式卡", "rrect", "rrect 圆角矩形 / cloud 云朵 / ticket 票券 / flower 花形", "shape", "只用于 S02／S03；不增加结构；根部、可用区与包络按真实轮廓重算"),
        new("hl.on", "顶孔", "开关", "false", "true / false", "mold", "只用于 S01；孔边材料按真实轮廓与字图检查"),
        new("bd.on", "边框", "开关", "false", "true / false", "mold", "只用于 S02／S03 牌头内侧，与字图同极性"),
        new("k.pol", "字图极性", "分段", "按结构", "pos 凸字 / neg 凹字", "mold", "S01 页间区默认浅刻；S01 凸字只能在顶部内容区"),
        new("t1.on", "文字", "开关", "true", "true / false", "art", "关闭只使文字休眠（原文保留，不制造默认文字）"),
        new("t1.s", "姓名／短句", "文本", "Read", "单行 0—32 个 Unicode 标量（输入法组合中不截断）；手动清空合法", "art", "原文保留；真实字形排版；缺字指出具体字符，不生成方框"),
        new("t1.f", "字体", "下拉", "sans", "sans 内置黑体 / serif 内置宋体", "art", "换字体须明确；缺字体保留已保存几何"),
        new("t1.am", "字高模式", "分段", "auto", "auto 自动适配 / manual 手动", "art", "手动字高不自动缩小；自动显示最终实际字高"),
        new("t1.dir", "S01 方向", "分段", "l90", "l90 沿长轴（由下向上读）/ l270 沿长轴（由上向下读）/ top 顶部横排", "art", "整体旋转，不是竖排排版引擎；旋转角与顺序保存"),
        new("lay", "构图", "分段", "c", "c 居中 / lr 左右图文 / tb 图上字下", "art", "只改内容排版"),
        new("i.on", "图案层", "开关", "false", "true / false", "art", "关闭只使图案层休眠（原路径、填充规则与身份保留）"),
        new("i.src", "图案来源", "分段", "draw", "lib 基础图案 / draw 自绘 / svg 导入 SVG", "art", "来源切换不丢另一来源的数据"),
        new("i.lib", "基础图案", "图案卡", "star", "paw 爪印 / star 五角星 / heart 心形 / carrot 胡萝卜 / dino 恐龙 / tree 圣诞树（均为已确认可分发的 App 资源）", "art", "换图案先列出变化；条目在 lib:<id>@1 命名空间"),
        new("pg.use／pg.show", "采用／显示页面参考", "开关", "false／true", "true / false", "mold", "不采用时裸件合法，插页用途未核对；显隐只改观察，隐藏仍检查"),
        new("pg.src", "页面来源", "分段", "demo", "demo 示例 / meas 用户提供的测量 / unk 存在但尺寸未知", "mold", "未知时旧值休眠，不给确定结论；示例不写“已适配你的书”"),
        new("out.pose", "输出姿态", "分段", "flat", "flat 背面贴床 / edge 侧立 / stand 竖立", "mold", "先真实旋转顶点再取包络；推荐姿态只是候选，待切片确认"),
        new("tr.use／tr.keep", "描摹参考图", "开关", "false／false", "true / false", "art", "位图只作描摹底图，不进入制造几何；是否保存原图单独选择"),
        new("ck.*", "软件结构／几何检查记录", "记录", "无记录", "本次软件检查结论与条件快照", "mold", "只读查询：记录时→当前"),
        new("pr.*", "实际打印记录", "记录", "无记录", "材料、设备、工艺、打印姿态与观察", "mold", ""),
        new("fit.*", "实际插页／取出观察", "记录", "无记录", "实际书页、纸张、插入取出观察", "mold", ""),
        new("us.*", "S03 夹持／反复使用及书页影响", "记录", "无记录", "开合、夹持、压痕或擦伤观察", "mold", "")
    ];

    /// <summary>
    /// The formulas are stored as text and nothing here evaluates them. For d.a, the P03 summary
    /// gives a rod width of 18, tongue width 8 and slot width 1.2, so a = (18−8−2×1.2)/2 = 3.8. The
    /// fixture's 14, 12 and 1.2 give (14−12−2.4)/2 = −0.2, as its summary states.
    /// </summary>
    public static IReadOnlyList<BookmarkDerivedSpec> Derived { get; } =
    [
        new("d.env", "完整 body 实测包络", "mm", "最终实体的包围盒（含牌头、装饰、凸字和尾端；与解析预算分列）", "最终实体"),
        new("d.mat", "材料体积", "mm³", "由最终网格散度公式求得，与解析体积对照", "最终实体"),
        new("d.Yj", "牌头下界 Yj", "mm", "L−Hh", "解析"),
        new("d.Y0", "过渡起点 Y0", "mm", "Yj−λ", "解析"),
        new("d.a", "直侧条宽 a", "mm", "(W−T−2G)/2；只对应直侧段", "解析"),
        new("d.Yu", "槽顶 Yu", "mm", "Y0−gr", "解析"),
        new("d.Yl", "槽底 Yl", "mm", "Yu−Ls", "解析"),
        new("d.tip", "舌尖 Y", "mm", "Yl＋G", "解析"),
        new("d.free", "自由舌长", "mm", "Ls−G；不等于槽外包络纵长 Ls", "解析"),
        new("d.neck", "根部实测最窄宽", "mm", "插片与牌头之间能通过的最大圆径（腐蚀二分，精度 ±0.05）", "最终区域"),
        new("d.resid", "局部最小残厚", "mm", "实际被切除位置的剩余厚度；没有切除时等于当地厚度", "最终区域"),
        new("d.hact", "实际字高", "mm", "排版后的实际墨迹高度（自动适配时是结果，不是输入）", "字形"),
        new("d.cov", "覆盖范围内最大材料厚", "mm", "已进入已知页面范围的实际材料最大厚度；不是整件总厚", "解析")
    ];

    /// <summary>
    /// Lists the non-numeric user choice keys, with pg.use, pg.show, tr.use and tr.keep named
    /// separately. The large text keys i.items, i.svg and tr and the record fields are not listed.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } =
        ["style", "preset", "b.end", "q.sh", "hl.on", "bd.on", "k.pol", "t1.on", "t1.s", "t1.f", "t1.am", "t1.dir", "lay", "i.on", "i.src", "i.lib", "pg.use", "pg.show", "pg.src", "out.pose", "tr.use", "tr.keep"];

    /// <summary>
    /// The null check must run first, because Dictionary lookups throw on a null key.
    /// </summary>
    public static bool IsNumber(string key) => key != null && FieldMap.ContainsKey(key);
    /// <summary>
    /// Returns null for a null or unregistered key, so the helpers below can fall back with `?.`
    /// and `??`.
    /// </summary>
    public static BookmarkFieldSpec? Field(string key) => key != null && FieldMap.TryGetValue(key, out var f) ? f : null;
    /// <summary>
    /// An unregistered key gets a step of 1.
    /// </summary>
    public static double FieldStep(string key) => Field(key)?.Step ?? 1;
    public static string ResourceId(string id) => id;
    /// <summary>
    /// The fallback chain is: the number row's label, then the LabelKey of a descriptor with that
    /// Id (so choice, text and record keys still get labels), then the id itself, and "" for null.
    /// </summary>
    public static string FieldLabel(string id) => Field(id ?? "")?.Label
        ?? Definition.Parameters.FirstOrDefault(p => p.Id == (id ?? ""))?.LabelKey ?? id ?? "";
    public static string FieldUnit(string key) => Field(key)?.Unit ?? "";
    /// <summary>
    /// An unknown key returns (NaN, NaN). Every comparison with NaN is false, so a test like v
    /// &gt;= min &amp;&amp; v &lt;= max rejects unknown keys.
    /// </summary>
    public static (double Min, double Max) FieldRange(string key) =>
        Field(key) is { } f ? (f.Min, f.Max) : (double.NaN, double.NaN);
    public static double FieldDefault(string key) => Field(key)?.Default ?? double.NaN;
    /// <summary>
    /// Returns null for keys outside FieldTable. IssuePlace relies on this to fall back to the
    /// issue's own placement.
    /// </summary>
    public static (string Tab, string Group)? FieldPlace(string key) =>
        Field(key) is { } f ? (f.Tab, f.Group) : null;

    /// <summary>
    /// Classifies a key by prefix or name, not by table lookup. pg.Gz and the non-numeric pg.use
    /// both give "ref", mv.g gives "view", and out.rot gives "out".
    /// </summary>
    public static string FieldDependency(string key)
    {
        // With null turned into "", StartsWith cannot throw, and the key falls through to "geo".
        key ??= "";
        if (key.StartsWith("pg.", StringComparison.Ordinal)) return "ref";
        if (key.StartsWith("mv.", StringComparison.Ordinal)) return "view";
        if (key == "out.rot") return "out";
        // The three "chk" keys are the FieldTable rows whose effect column says they change only
        // the check. Every other key, including unregistered ones, reads as "geo".
        return key is "k.rmin" or "u.amin" or "u.tmin" ? "chk" : "geo";
    }

    /// <summary>
    /// 正式参数图：工具入口直接读这个值。新增长度字段必须先登记在
    /// FieldTable（含上下限），不能只靠应用层拦截。
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin", TemplateId, GeneratorVersion, GeneratorId, LayoutPolicyVersion, CheckRuleVersion,
        "个性书签",
        "在同一个模板里做三种一体书签（S01 薄片书签、S02 牌头插片、S03 U 槽夹页）：薄片、厚度斜坡过渡、牌头、U 形贯通槽与凸凹字都做在同一件实体里；可按两页有限的刚性纸层参考检查插入与取出全程，名单可一次插入成多个互相独立的实例。实际插页与取出、夹持、边缘触感、纸张压痕或擦伤、开合恢复与耐久未经实物验证",
        CategoryIds,
        ["bookmark"], TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn, [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.bookmark",
        "Proprietary");

    /// <summary>
    /// Yields 25 fixed choice, flag and text descriptors, then one number descriptor per FieldTable
    /// row, then the evidence block per kind, then three trailing text fields. CreateBase feeds the
    /// ids to ToDictionary, so they must stay unique.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        // Each Choice passes a fresh copy of its list as the allowed values; the default given
        // here must be one of them.
        yield return Choice("style", "结构", "S01", Styles.ToArray());
        // preset is free text up to 512 characters, not an Enum, so any string can be stored here.
        // CreatePreset is where preset ids are checked.
        yield return Text("preset", "候选预设", 512, RecommendedPresetId);
        yield return Choice("b.end", "端部", "rrect", Ends.ToArray());
        yield return Choice("q.sh", "牌头外形", "rrect", Heads.ToArray());
        yield return Flag("hl.on", "顶孔", false);
        yield return Flag("bd.on", "边框", false);
        // The descriptor default is neg. P02, P03 and the fixture set pos in CreatePreset.
        yield return Choice("k.pol", "字图极性", "neg", Polarities.ToArray());
        yield return Flag("t1.on", "文字", true);
        // The source text of t1.s may run to TextSourceMaximum characters; the default text is
        // Read.
        yield return Text("t1.s", "姓名／短句", TextSourceMaximum, "Read");
        yield return Choice("t1.f", "字体", "sans", Fonts.ToArray());
        yield return Choice("t1.am", "字高模式", "auto", HeightModes.ToArray());
        yield return Choice("t1.dir", "S01 方向", "l90", Directions.ToArray());
        yield return Choice("lay", "构图", "c", Layouts.ToArray());
        yield return Flag("i.on", "图案层", false);
        yield return Choice("i.src", "图案来源", "draw", ArtSources.ToArray());
        yield return Text("i.lib", "基础图案", 512, "star");
        // i.items defaults to the text "[]", while i.svg and tr default to empty text.
        yield return Text("i.items", "图案条目", ContentMaximum, "[]");
        yield return Text("i.svg", "SVG 图案资源", ContentMaximum, "");
        yield return Flag("pg.use", "采用页面参考", false);
        yield return Flag("pg.show", "显示页面参考", true);
        yield return Choice("pg.src", "页面来源", "demo", Sources.ToArray());
        // Poses is an expression-bodied property declared further down. It is evaluated on call,
        // so the initializer order that binds the `{ get; } =` lists does not apply to it.
        yield return Choice("out.pose", "输出姿态", "flat", Poses.ToArray());
        yield return Flag("tr.use", "采用描摹参考图", false);
        yield return Flag("tr.keep", "将描摹参考图保存到本工程（仅本地，不上传）", false);
        yield return Text("tr", "描摹参考图", ContentMaximum, "");
        // One descriptor per row, in table order, so FieldTable order decides where the numbers
        // appear among the parameters.
        foreach (var field in FieldTable)
        {
            // Default, unit, min, max and step come from the row, and the label fills both label
            // slots. The remaining arguments are the same for every row.
            yield return new TemplateParameterDescriptor(field.Key, TemplateParameterKind.Number,
                field.Label, field.Label, new TemplateNumberValue(field.Default), field.Unit,
                field.Min, field.Max, field.Step, 4, null, null, true, false);
        }
        // For each kind the order is: state, pr.mat for pr only, the kind's text keys, then five
        // hidden fields.
        foreach (var kind in EvidenceKinds)
        {
            // For example ck.st, an Enum over none and rec that defaults to none.
            yield return Choice(kind + ".st", RecordName(kind), "none", EvidenceStates.ToArray());
            if (kind == "pr")
            {
                // pr.mat is added only for pr, directly after pr.st, with PLA as its default.
                yield return Choice("pr.mat", "打印材料", "PLA", EvidenceMaterials.ToArray());
            }
            // For ck this yields ck.note; for pr, pr.dev, pr.proc and pr.obs; fit and us get four
            // each, all empty by default.
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            }
            foreach (var suffix in RecordHiddenSuffixes)
            {
                // The cap depends on the suffix: fmt 8, sig 64, lk 1,600, and cond and prev 8,000.
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix),
                    HiddenLimit(suffix));
            }
        }
        // These three text fields belong to no record kind. batch.src is capped at a literal 512
        // and defaults to empty.
        yield return Text("res.lost", "保存前已缺失的资源", EvidenceSnapshotMaximum);
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
        yield return Text(BatchSourceKey, "来源批次信息", 512, "");
    }

    /// <summary>
    /// The default arm gives the us label to "us" and to any other unmatched string.
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件结构／几何检查记录",
        "pr" => "实际打印记录",
        "fit" => "实际插页／取出观察",
        _ => "S03 夹持／反复使用及书页影响"
    };

    /// <summary>
    /// The default arm gives 限制 to fit.lim, us.lim and any unlisted key.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "观察",
        "fit.book" => "实际书页（纸张、页间净距、书本）",
        "fit.how" => "插入／取出方式",
        "fit.obs" => "观察",
        "fit.lim" => "限制",
        "us.how" => "开合与使用情况",
        "us.paper" => "纸张条件",
        "us.obs" => "观察结论",
        _ => "限制"
    };

    /// <summary>
    /// The default arm covers prev and any other suffix.
    /// </summary>
    private static string HiddenLabel(string record, string suffix) => suffix switch
    {
        "fmt" => record + "快照格式",
        "cond" => record + "链接时的条件快照",
        "sig" => record + "条件快照散列",
        "lk" => record + "链接信息",
        _ => record + "上一次链接的状态与原因"
    };

    /// <summary>
    /// cond, prev and any unlisted suffix get EvidenceSnapshotMaximum.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => EvidenceLinkMaximum,
        _ => EvidenceSnapshotMaximum
    };

    /// <summary>
    /// Builds an Enum descriptor. This method does not check the default value against the choices.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices)
        => new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), null, null, null, null, 1, choices);
    /// <summary>
    /// Builds a Boolean descriptor with only id, labels and default.
    /// </summary>
    private static TemplateParameterDescriptor Flag(string id, string label, bool value)
        => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));
    /// <summary>
    /// Builds a Text descriptor capped at max characters. The default value is empty unless one is
    /// given.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "")
        => new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null, 1,
            null, max, false);

    /// <summary>
    /// Changes the caller's dictionary in place and returns the keys it added, in the order pg.src
    /// then batch.src. Keys already present are never overwritten, so an empty value that is
    /// present stays as it is. Throws on a null dictionary.
    /// </summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var filled = new List<string>();
        if (!values.ContainsKey("pg.src"))
        {
            // Writes "unrec" rather than the descriptor default demo. A missing source is
            // therefore marked by a value that the selectable list never offers.
            values["pg.src"] = new TemplateEnumValue("unrec");
            filled.Add("pg.src");
        }
        // The batch source is filled with empty text, matching its descriptor default.
        if (!values.ContainsKey(BatchSourceKey))
        {
            values[BatchSourceKey] = new TemplateTextValue("");
            filled.Add(BatchSourceKey);
        }
        return filled;
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins, so a key that is both a condition
    /// and a record text key counts as Condition.
    /// </summary>
    public static BookmarkEvidenceRole EvidenceRole(string id)
    {
        var key = id ?? "";
        // A linear scan of RecordConditions, which builds that table on first use. For example
        // pr.dev and us.paper stop here.
        if (RecordConditions.Any(c => c.Key == key)) return BookmarkEvidenceRole.Condition;
        // Matches id.log, res.lost, each kind's .st key and each kind's hidden suffix keys, such
        // as ck.st or fit.sig.
        if (key is "id.log" or "res.lost" ||
            EvidenceKinds.Any(k => key == k + ".st" || RecordHiddenSuffixes.Any(s => key == k + "." + s))) return BookmarkEvidenceRole.Record;
        // Covers content-style record text (ck.note, fit.lim and so on), pg.show, preset, the
        // tracing keys and batch.src.
        if (RecordContentKeys.Contains(key) || ShowKeys.Contains(key) || key is "preset" or "tr" or "tr.use" or "tr.keep" or BatchSourceKey) return BookmarkEvidenceRole.Excluded;
        // Everything else is Geometry, including number fields, most choices, unregistered keys
        // and null, which was turned into "".
        return BookmarkEvidenceRole.Geometry;
    }

    /// <summary>记录写入值（哈希／散列）用 InvariantCulture 的 Round-trip 小数串。</summary>
    public static string Invariant(double value)
        => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Graphics and Graphic come from HandStampTemplateDefinition. Graphic returns the first entry
    /// whose key matches, or null.
    /// </summary>
    public static IReadOnlyList<HandStampGraphicEntry> Graphics => HandStampTemplateDefinition.Graphics;
    public static HandStampGraphicEntry? Graphic(string key) => Graphics.FirstOrDefault(g => g.Key == key);

    /// <summary>
    /// The template has a single role, so AllRoles and MembersOf both hold only body.
    /// </summary>
    public static IReadOnlyList<string> AllRoles { get; } = [BodyRole];
    /// <summary>
    /// The style argument is ignored, and every style gets the same one-member list.
    /// </summary>
    public static IReadOnlyList<string> MembersOf(string style) => [BodyRole];

    /// <summary>
    /// Unrecognized strings, null included, map to S01. StyleKey reverses the mapping for all three
    /// enum values.
    /// </summary>
    public static BookmarkStyle StyleKind(string style) => style switch { "S02" => BookmarkStyle.S02, "S03" => BookmarkStyle.S03, _ => BookmarkStyle.S01 };
    public static string StyleKey(BookmarkStyle style) => style switch { BookmarkStyle.S02 => "S02", BookmarkStyle.S03 => "S03", _ => "S01" };

    /// <summary>
    /// Any style other than S02 or S03 gets the S01 name, and StyleSummary below does the same.
    /// </summary>
    public static string StyleName(string style) => style switch
    {
        "S02" => "S02 牌头插片",
        "S03" => "S03 U 槽夹页",
        _ => "S01 薄片书签"
    };

    public static string StyleSummary(string style) => style switch
    {
        "S02" => "页外厚牌头＋薄插片，真实融合并带明确过渡",
        "S03" => "牌头、外框、尾框与中心舌连成一件；U 形贯通避让槽（真实夹持待实物验证）",
        _ => "一片连续长薄板；圆角或圆头；可选顶孔与浅刻字"
    };

    /// <summary>
    /// Only "round" is special; every other end value is named as the rounded-rectangle strip.
    /// </summary>
    public static string EndName(string end) => end == "round" ? "圆头长片" : "圆角长片";
    public static string HeadName(string head) => head switch
    {
        "cloud" => "云朵",
        "ticket" => "票券",
        "flower" => "花形",
        _ => "圆角矩形"
    };

    /// <summary>
    /// Unrecognized directions are named as l90, the descriptor default.
    /// </summary>
    public static string DirectionName(string direction) => direction switch
    {
        "l270" => "沿长轴（由上向下读）",
        "top" => "顶部横排",
        _ => "沿长轴（由下向上读）"
    };

    /// <summary>
    /// Core 横排假设「内容向上（+Y）、竖排首字到尾端」。
    /// l90 逆时针旋转；l270 顺时针；top 不旋转（横排）。
    /// </summary>
    public static double DirectionRotation(string direction) => direction switch
    {
        "l270" => -90,
        "top" => 0,
        _ => 90
    };

    /// <summary>
    /// The role argument is ignored, since body is the only role.
    /// </summary>
    public static string RoleName(string role) => "书签";
    public static string RoleDescription(string role) =>
        "薄片、过渡、牌头、外框、中心舌、边框与字图融合的一件";

    /// <summary>
    /// A new array is built on each read; index 0, flat, is the fallback pose.
    /// </summary>
    public static IReadOnlyList<string> Poses => new[] { "flat", "edge", "stand" };
    public static IReadOnlyList<string> PoseKeysOf(string role) => Poses;
    /// <summary>
    /// Values not in Poses, null included, become flat, so PoseName and PoseFrame never see an
    /// unknown pose.
    /// </summary>
    public static string PoseKey(string pose) => Poses.Contains(pose) ? pose : Poses[0];
    public static string PoseName(string pose) => PoseKey(pose) switch
    {
        "edge" => "侧立（长边贴床）",
        "stand" => "竖立（长轴竖直）",
        _ => "背面贴床（厚度向上）"
    };

    /// <summary>
    /// 输出姿态：先按姿态旋转，再绕 Z 转输出转角；原点不平移。
    /// </summary>
    public static CadRigidPose PoseFrame(string pose, double rotationDegrees)
    {
        // Converts degrees to radians. NaN or infinite input is treated as 0°, so the frame falls
        // back to the bare pose rotation.
        var a = double.IsFinite(rotationDegrees) ? rotationDegrees * Math.PI / 180.0 : 0;
        var c = Math.Cos(a);
        var s = Math.Sin(a);
        // The columns of R are where the part's X, Y and Z axes land. edge sends X to (0,0,−1) and
        // Z to (1,0,0). stand sends Y to (0,0,1) and Z to (0,−1,0). flat is the identity.
        double[,] R = PoseKey(pose) switch
        {
            "edge" => new[,] { { 0.0, 0.0, 1.0 }, { 0.0, 1.0, 0.0 }, { -1.0, 0.0, 0.0 } },
            "stand" => new[,] { { 1.0, 0.0, 0.0 }, { 0.0, 0.0, -1.0 }, { 0.0, 1.0, 0.0 } },
            _ => new[,] { { 1.0, 0.0, 0.0 }, { 0.0, 1.0, 0.0 }, { 0.0, 0.0, 1.0 } }
        };
        // Rotating each column of R about Z equals Rz·R, so the pose applies first and the output
        // angle second. At 90° with flat, X maps to (0,1,0), Y to (−1,0,0), and Z stays unchanged.
        CadVector3 Col(int j) => new(
            c * R[0, j] - s * R[1, j],
            s * R[0, j] + c * R[1, j],
            R[2, j]);
        // The origin stays at zero and the three rotated columns are passed in X, Y, Z order.
        return new CadRigidPose(CadVector3.Zero, Col(0), Col(1), Col(2));
    }

    /// <summary>
    /// The process argument is ignored and the same phase label is always returned.
    /// </summary>
    public static string ProcessName(string process) => "插入、保持与退出";

    /// <summary>
    /// Font family and style index come from HandStampTemplateDefinition. Only the display name
    /// below is defined here, and anything other than serif counts as the sans font.
    /// </summary>
    public static string FontFamily(string font) => HandStampTemplateDefinition.FontFamily(font);
    public static int FontStyleIndex(string font) => HandStampTemplateDefinition.FontStyleIndex(font);
    public static string FontName(string font) => font == "serif" ? "内置宋体" : "内置黑体";

    /// <summary>
    /// Character classification and the slot helpers below are all handled by
    /// HandStampTemplateDefinition.
    /// </summary>
    public static string ReferenceClass(System.Text.Rune rune) => HandStampTemplateDefinition.ReferenceClass(rune);

    public static string MainSlot(int line = 1) => HandStampTemplateDefinition.MainSlot(line);
    public static string ReferenceSlot(int line, string referenceClass) => HandStampTemplateDefinition.ReferenceSlot(line, referenceClass);
    public static int SlotLine(string slot) => HandStampTemplateDefinition.SlotLine(slot);
    public static string SlotText(string slot, string lineText) => HandStampTemplateDefinition.SlotText(slot, lineText);
    public static IReadOnlySet<string> NameSlots(string? text) => HandStampTemplateDefinition.LineSlots(1, text);

    /// <summary>
    /// These are the selectable presets. The fixture id is left out, though it is still accepted by
    /// CreatePreset.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = [RecommendedPresetId, "P02", "P03"];
    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["个性书签", "书签", "姓名书签", "阅读书签", "夹页书签", "bookmark"];

    /// <summary>
    /// The default arm returns the P01 name for P01 and for any unknown id.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "P02" => "姓名牌头签",
        "P03" => "Read here 夹页签",
        FixturePresetId => "不合法组合（测试夹具）",
        _ => "轻薄阅读签"
    };

    /// <summary>
    /// Summaries are fixed text and are not built from the field values. The fixture line's −0.2
    /// matches the d.a formula traced above.
    /// </summary>
    public static string PresetSummary(string presetId) => presetId switch
    {
        "P02" => "S02 总长 70 · 圆角矩形牌头 48×16、厚 2.4 · 插片宽 18、薄厚 1.2 · 过渡 3 · Alex 凸 0.6",
        "P03" => "S03 总长 70 · 牌头 48×16、厚 2.4 · 外框杆宽 18、中心舌宽 8、U 槽净宽 1.2、槽长 40 · Read here 凸 0.6（实际夹持待验证）",
        FixturePresetId => "F34-D：杆宽 14、舌宽 12、两侧槽各 1.2，侧条宽为 −0.2，必须报错",
        _ => "S01 总长 70、宽 22、薄厚 1.2 · 圆角长片 R3 · 短字 Read 浅刻 0.3 · 顶孔默认关闭"
    };

    /// <summary>
    /// The fixture preset has no aliases, so alias matching cannot find it.
    /// </summary>
    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "P02" => ["牌头", "插片", "姓名", "alex"],
        "P03" => ["U槽", "夹页", "read here", "中心舌"],
        FixturePresetId => [],
        _ => ["薄片", "阅读", "浅刻", "read"]
    };

    /// <summary>
    /// Matches the style CreatePreset writes: P02 gives S02, P03 and the fixture give S03, and
    /// anything else gives S01.
    /// </summary>
    public static string PresetStyle(string presetId) => presetId switch
    {
        "P02" => "S02",
        "P03" or FixturePresetId => "S03",
        _ => "S01"
    };

    /// <summary>
    /// Only P03 and the fixture have their own source text; other ids share the default.
    /// </summary>
    public static string PresetSource(string presetId) => presetId switch
    {
        "P03" => "本轮候选（保留 APP 示例的文字牌头＋细长 U 形开槽辨识结构；不是 APP 精确原始模型）",
        FixturePresetId => "测试夹具，不是默认可用卡",
        _ => "本轮候选"
    };

    /// <summary>预算：主尺寸／总长外轮廓／薄区厚度范围。总厚不是单一参数（不含牌头厚等装饰）。</summary>
    public static IReadOnlyList<double> PresetBudget(string presetId) => presetId switch
    {
        RecommendedPresetId => [22.0, 70.0, 1.2],
        "P02" or "P03" => [48.0, 70.0, 3.0],
        _ => null!
    };

    /// <summary>
    /// 产品默认值相对旧预设的变化（键、旧值、新值）。
    /// </summary>
    public static IReadOnlyList<(string Key, double Old, double New)> ProductDefaultChanges { get; } =
    [
        ("b.L", 70.0, DefaultMaxSize),
        ("u.Ls", 40.0, 46.0),
        ("pg.D", 50.0, 70.0)
    ];

    /// <summary>
    /// The default document is the P01 preset, which is the plain descriptor defaults plus the
    /// preset id.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults()
        => CreatePreset(RecommendedPresetId);

    /// <summary>
    /// Builds a new Ordinal-keyed dictionary from the descriptor ids and default values on every
    /// call. Callers can change it without touching Definition's list.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateBase() => Definition.Parameters.ToDictionary(
        p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// Starts from CreateBase and overrides only the keys each preset needs. The order is check id,
    /// build base, stamp preset, apply overrides.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Null or any id other than P01, P02, P03 or the fixture throws ArgumentException before
        // any dictionary is built.
        if (!PresetIds.Contains(presetId) && presetId != FixturePresetId)
        {
            throw new ArgumentException("未登记的 F34 预设。", nameof(presetId));
        }
        var values = CreateBase();
        // The preset is stored as text to match its Text descriptor.
        values["preset"] = new TemplateTextValue(presetId);
        // P01 has no case, so it is exactly the base defaults plus the preset id.
        switch (presetId)
        {
            // P02 switches to S02, raised text, the name Alex and horizontal top text.
            case "P02":
                values["style"] = new TemplateEnumValue("S02");
                // 默认极性为按结构：S02 牌头凸才合法
                values["k.pol"] = new TemplateEnumValue("pos");
                values["t1.s"] = new TemplateTextValue("Alex");
                values["t1.dir"] = new TemplateEnumValue("top");
                break;
            case "P03":
                values["style"] = new TemplateEnumValue("S03");
                values["k.pol"] = new TemplateEnumValue("pos");
                values["t1.s"] = new TemplateTextValue("Read here");
                values["t1.dir"] = new TemplateEnumValue("top");
                break;
            // With u.G left at its default of 1.2, these widths give a side strip of
            // (14−12−2×1.2)/2 = −0.2, the case its summary says must be rejected.
            case FixturePresetId:
                values["style"] = new TemplateEnumValue("S03");
                values["s.W"] = new TemplateNumberValue(14);
                values["u.T"] = new TemplateNumberValue(12);
                values["k.pol"] = new TemplateEnumValue("pos");
                values["t1.s"] = new TemplateTextValue("Read here");
                values["t1.dir"] = new TemplateEnumValue("top");
                break;
        }
        // Values not overridden by a case keep their descriptor defaults.
        return values;
    }

    /// <summary>产品默认预设 = 旧预设值＋ProductDefaultChanges 的新默认值。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePrototypePreset(string presetId)
    {
        // Builds the registered preset first, so an unknown id throws here as it does in
        // CreatePreset.
        var values = CreatePreset(presetId);
        // Overwrites each listed key with its new value whatever the preset holds; the Old column
        // is not compared. For example P02 ends with b.L 90, u.Ls 46 and pg.D 70.
        foreach (var c in ProductDefaultChanges)
        {
            values[c.Key] = new TemplateNumberValue(c.New);
        }
        return values;
    }

    /// <summary>
    /// Rounds by formatting with fixed decimals and parsing back, using the invariant culture both
    /// ways so the decimal separator matches. For example Fixed(2.345678, 2) formats "2.35" and
    /// returns 2.35.
    /// </summary>
    public static double Fixed(double value, int digits)
        => double.Parse(value.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// The table is built once on first access, and Lazy&lt;T&gt; by default makes that first build
    /// thread-safe.
    /// </summary>
    public static IReadOnlyList<BookmarkRecordCondition> RecordConditions => LazyConditions.Value;

    /// <summary>
    /// Each row gives key, label and group, then four flags. RecordKeys selects rows by In(kind),
    /// and EvidenceRole returns Condition for every key listed here.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<BookmarkRecordCondition>> LazyConditions = new(() =>
    [
        new("geo.body", "书签几何（制造签名）", "几何身份", true, true, true, true),
        new("x.body", "结构、总长、薄厚区与过渡、插片或长片宽", "主体", true, false, true, true),
        new("x.head", "牌头外形与尺寸、搭接", "牌头", true, false, false, true),
        new("x.slot", "U 槽、中心舌、根部带与圆角", "U 槽", true, false, true, true),
        new("x.content", "字图内容（文字、字体、方向、构图、图案身份与摘要、极性与深度、边框）", "字图", true, false, false, false),
        new("x.chk", "检查条件（内容边距、最小残厚、侧条与尾部下限）", "检查条件", true, false, false, false),
        new("pg.use", "采用页面参考", "参考", true, false, true, false),
        new("pg.src", "页面来源", "参考", true, false, true, false),
        new("x.pg", "页面范围、净距、页厚、位姿与误差", "参考", true, false, true, false),
        new("x.mv", "过程（起点距离）", "过程", true, false, false, false),
        new("x.fx", "人工测试夹具", "测试条件", true, true, true, true),
        new("x.out", "输出姿态与转角", "打印条件", true, true, false, false),
        new("pr.mat", "打印材料", "打印条件", false, true, false, false),
        new("pr.dev", "打印设备", "打印条件", false, true, false, false),
        new("pr.proc", "打印工艺（喷嘴、层高、打印方向、壁数、填充、支撑）", "打印条件", false, true, false, false),
        new("fit.book", "实际书页（纸张、页间净距、书本）", "插页条件", false, false, true, false),
        new("fit.how", "插入／取出方式", "插页条件", false, false, true, false),
        new("us.how", "开合与使用情况", "使用条件", false, false, false, true),
        new("us.paper", "纸张条件", "使用条件", false, false, false, true)
    ]);

    /// <summary>
    /// Returns the keys of conditions whose In accepts the kind, in table order, as a new list per
    /// call.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind)
    {
        var keys = new List<string>();
        keys.AddRange(RecordConditions.Where(c => c.In(kind)).Select(c => c.Key));
        return keys;
    }

    /// <summary>
    /// Text notes only; no code here reads them.
    /// </summary>
    public static IReadOnlyList<string> RecordNotIn { get; } =
        ["相机、视图（整体、尺寸、剖面、插入示意、开合示意、输出姿态）、参考显隐、过程进度、选择、尺寸层",
         "设备选择（输出时另判）",
         "休眠字段（关闭的文字与图案、S01 的牌头与槽、S02 的中心舌）"];

    /// <summary>老证据迁移时允许缺失的键。</summary>
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["x.pg"];

    /// <summary>
    /// Like RecordConditions, the issue table is built once on first access through BuildIssues.
    /// </summary>
    public static IReadOnlyList<BookmarkIssueSpec> Issues => LazyIssues.Value;

    private static readonly Lazy<IReadOnlyList<BookmarkIssueSpec>> LazyIssues = new(BuildIssues);

    /// <summary>
    /// A linear search that returns the first issue with that code, or null for an unknown code.
    /// </summary>
    public static BookmarkIssueSpec? Issue(string code)
        => Issues.FirstOrDefault(i => i.Code == code);

    /// <summary>
    /// 登记表里的本机码（NóC-062：登记表是唯一真相）。未登记的码必须先加进
    /// Issues，否则在这里就失败。
    /// </summary>
    public static string NativeCode(string code)
    {
        // Null throws ArgumentNullException. An unregistered code throws ArgumentException, so
        // callers cannot get a native code for an issue missing from the table.
        ArgumentNullException.ThrowIfNull(code);
        return Issue(code)?.NativeCode
               ?? throw new ArgumentException("未登记的 F34 问题码：" + code, nameof(code));
    }

    /// <summary>
    /// Chooses where an issue is shown. The field's FieldTable tab and group win, then the issue's
    /// own tab and group, then ("mold", "status").
    /// </summary>
    public static (string Tab, string Group) IssuePlace(string code, string? field)
    {
        // Only number fields have a place, so a non-numeric field such as k.pol or t1.s falls
        // through to the issue row. pgHit with pg.Gz resolves to ("mold", "ref") here.
        if (field != null && FieldPlace(field) is var place && place.HasValue)
        {
            return place.Value;
        }
        // An unregistered code with no numeric field lands in the mold status group instead of
        // throwing.
        return Issue(code) is { } issue ? (issue.Tab, issue.Group) : ("mold", "status");
    }

    /// <summary>
    /// Each tuple holds code, native code, severity (error, warn or info), tab, group, related
    /// field key or null, and scope (core, ui or batch).
    /// </summary>
    private static IReadOnlyList<BookmarkIssueSpec> BuildIssues()
    {
        (string Key, string Native, string Severity, string Tab, string Group, string? Field, string Scope)[] raw =
        [
            // 解析几何（製造）
            ("thickOrder", "N-BMK-THICK-ORDER", "error", "mold", "thin", "q.th", "core"),
            ("rampOver", "N-BMK-RAMP-OVER", "error", "mold", "thin", "q.lam", "core"),
            ("headNarrow", "N-BMK-HEAD-NARROW", "error", "shape", "plaque", "q.W", "core"),
            ("ovOver", "N-BMK-OV-OVER", "error", "mold", "thin", "q.ov", "core"),
            ("noArea", "N-BMK-NO-AREA", "error", "shape", "plaque", "q.H", "core"),
            ("def90", "N-BMK-DEF90", "info", "shape", "sum", null, "core"),
            ("rcOver", "N-BMK-RC-OVER", "error", "shape", "slip", "b.rc", "core"),
            ("stripNone", "N-BMK-STRIP-NONE", "error", "mold", "slot", "u.T", "core"),
            ("stripThin", "N-BMK-STRIP-THIN", "error", "mold", "slot", "u.T", "core"),
            ("slotShort", "N-BMK-SLOT-SHORT", "error", "mold", "slot", "u.Ls", "core"),
            ("slotOver", "N-BMK-SLOT-OVER", "error", "mold", "slot", "u.Ls", "core"),
            ("slotRc", "N-BMK-SLOT-RC", "error", "mold", "slot", "u.rc", "core"),
            ("tailThin", "N-BMK-TAIL-THIN", "error", "mold", "slot", "u.Ls", "core"),
            // 夹持是假设，不是官方已证能力（NóC-035B #24 分类确认）
            ("clipPending", "N-BMK-CLIP-PENDING", "info", "mold", "slot", "u.G", "core"),
            ("holeOut", "N-BMK-HOLE-OUT", "error", "mold", "hole", "hl.y", "core"),
            ("holeEdge", "N-BMK-HOLE-EDGE", "warn", "mold", "hole", "hl.y", "core"),
            ("holeHit", "N-BMK-HOLE-HIT", "error", "art", "lay", "i.dy", "core"),
            ("rootTangent", "N-BMK-ROOT-TANGENT", "error", "mold", "thin", "q.ov", "core"),
            ("rootNarrow", "N-BMK-ROOT-NARROW", "error", "mold", "thin", "s.W", "core"),
            ("rootCut", "N-BMK-ROOT-CUT", "error", "mold", "relief", "i.dy", "core"),
            ("glyphMissing", "N-BMK-GLYPH-MISSING", "error", "art", "name", "t1.s", "core"),
            // 32 标量；被截断不能进制造（NóC-035B #16）
            ("txtLong", "N-BMK-TXT-LONG", "error", "art", "name", "t1.s", "core"),
            ("textFit", "N-BMK-TEXT-FIT", "error", "art", "name", "t1.s", "core"),
            ("textOut", "N-BMK-TEXT-OUT", "error", "art", "name", "t1.h", "core"),
            ("textHOrder", "N-BMK-TEXT-H-ORDER", "error", "art", "name", "t1.hcap", "core"),
            // --- 图层 ---
            ("noArt", "N-BMK-NO-ART", "warn", "art", "pat", null, "core"),
            ("lineThin", "N-BMK-LINE-THIN", "warn", "art", "pat", "k.w", "core"),
            ("artOverlap", "N-BMK-ART-OVERLAP", "warn", "art", "lay", "t1.dx", "core"),
            ("contentOut", "N-BMK-CONTENT-OUT", "error", "art", "lay", "t1.dy", "core"),
            ("contentRod", "N-BMK-CONTENT-ROD", "error", "art", "lay", "t1.dy", "core"),
            ("posZone", "N-BMK-POS-ZONE", "error", "mold", "relief", "k.pol", "core"),
            ("marginIn", "N-BMK-MARGIN-IN", "warn", "mold", "relief", "q.m", "core"),
            ("noBorder", "N-BMK-NO-BORDER", "warn", "mold", "relief", "bd.i", "core"),
            ("residZero", "N-BMK-RESID-ZERO", "error", "mold", "relief", "k.d", "core"),
            ("residThrough", "N-BMK-RESID-THROUGH", "error", "mold", "relief", "k.d", "core"),
            ("residLow", "N-BMK-RESID-LOW", "error", "mold", "relief", "k.d", "core"),
            ("island", "N-BMK-ISLAND", "error", "mold", "status", null, "core"),
            // --- 页面参考 ---
            ("pgOff", "N-BMK-PG-OFF", "info", "mold", "ref", null, "core"),
            ("pgDemo", "N-BMK-PG-DEMO", "info", "mold", "ref", "pg.Gz", "core"),
            ("pgUnk", "N-BMK-PG-UNK", "warn", "mold", "ref", "pg.Gz", "core"),
            ("pgHit", "N-BMK-PG-HIT", "error", "mold", "ref", "pg.Gz", "core"),
            ("pgPoss", "N-BMK-PG-POSS", "warn", "mold", "ref", "pg.eG", "core"),
            ("pgPTouch", "N-BMK-PG-PTOUCH", "info", "mold", "ref", "pg.eG", "core"),
            ("pgTouch", "N-BMK-PG-TOUCH", "info", "mold", "ref", "pg.Gz", "core"),
            ("pgPart", "N-BMK-PG-PART", "warn", "mold", "ref", "pg.x0", "core"),
            ("pgPos", "N-BMK-PG-POS", "warn", "mold", "ref", "pg.dx", "core"),
            ("pgShort", "N-BMK-PG-SHORT", "warn", "mold", "ref", "pg.D", "core"),
            ("procInput", "N-BMK-PROC-INPUT", "warn", "mold", "proc", "mv.g", "core"),
            ("realUnverified", "N-BMK-REAL-UNVERIFIED", "info", "mold", "status", null, "core"),
            ("geoRule", "N-BMK-GEO-RULE", "error", "mold", "status", null, "core"),
            ("meshInvalid", "N-BMK-MESH-INVALID", "error", "mold", "status", null, "core"),
            ("range", "N-BMK-RANGE", "error", "mold", "status", null, "core"),
            ("plaqueNone", "N-BMK-PLAQUE-NONE", "error", "shape", "plaque", "q.H", "core"),
            ("rootGap", "N-BMK-ROOT-GAP", "error", "mold", "thin", "q.ov", "core"),
            // --- 路径与资源 ---
            ("srcMissing", "N-BMK-SRC-MISSING", "error", "art", "pat", "t1.f", "core"),
            // 建议采用 SVG（action），没有 FieldKey 可对应
            ("svgAdopt", "N-BMK-SVG-ADOPT", "warn", "art", "pat", null, "ui"),
            // 预算硬上限，不是性能建议
            ("edgeBudget", "N-BMK-EDGE-BUDGET", "error", "art", "pat", null, "core"),
            ("memberMissing", "N-BMK-MEMBER-MISSING", "error", "mold", "status", null, "core"),
            // 捕到的未预料失败；绝不写成书签规则（NóC-035B #21）
            ("internal", "N-BMK-INTERNAL", "error", "mold", "status", null, "core"),
            // --- 批处理 ---
            ("rowEmpty", "N-BMK-ROW-EMPTY", "error", "art", "name", "t1.s", "batch")
        ];
        // The result keeps the tuple order, so Issue's first-match search depends on that order
        // only if codes repeat.
        var built = new List<BookmarkIssueSpec>();
        // The tag comes from IssueTag by code; a code with no arm there gets an empty tag.
        built.AddRange(raw.Select(r => new BookmarkIssueSpec(r.Key, r.Native, r.Severity, r.Tab, r.Group, r.Field, IssueTag(r.Key), r.Scope)));
        return built;
    }

    /// <summary>
    /// Short display tags keyed by issue code; the default arm returns "".
    /// </summary>
    private static string IssueTag(string code) => code switch
    {
        "rcOver" => "圆角超出外形",
        "thickOrder" => "牌头薄于薄区",
        "rampOver" => "牌头过渡占满",
        "headNarrow" => "牌头过窄",
        "ovOver" => "搭接超过牌头高",
        "plaqueNone" => "牌头没有材料",
        "noArea" => "没有内容可用区",
        "stripNone" => "侧条不成立",
        "stripThin" => "侧条过窄",
        "slotShort" => "没有自由舌",
        "slotOver" => "槽越界",
        "slotRc" => "圆角过大",
        "tailThin" => "尾部留量不足",
        "holeOut" => "孔切到边缘",
        "holeEdge" => "孔边偏窄",
        "holeHit" => "内容压到孔",
        "glyphMissing" => "缺字",
        "txtLong" => "文字过长",
        "textFit" => "字高放不下",
        "textOut" => "手动字高越界",
        "textHOrder" => "字高上下限颠倒",
        "artOverlap" => "字图重叠",
        "noArt" => "图案为空",
        "lineThin" => "细线",
        "contentOut" => "内容越界",
        "contentRod" => "内容进入细杆",
        "posZone" => "凸字不在顶部区",
        "marginIn" => "进入边距",
        "noBorder" => "边框为空",
        "rootGap" => "根部脱离",
        "rootTangent" => "根部相切",
        "rootNarrow" => "根部过窄",
        "rootCut" => "根部被切",
        "residZero" => "刻深触底",
        "residThrough" => "刻深穿底",
        "residLow" => "残厚低于支持条件",
        "pgHit" => "页面确定穿插",
        "pgPoss" => "可能穿插",
        "pgPTouch" => "可能接触",
        "pgTouch" => "名义接触",
        "pgUnk" => "参考未知",
        "pgPart" => "范围未核对",
        "pgPos" => "未对准",
        "pgShort" => "插入深度不足",
        "pgOff" => "用途未核对",
        "pgDemo" => "示例参考",
        "clipPending" => "夹持待验证",
        "range" => "字段无效",
        "edgeBudget" => "超出预算",
        "meshInvalid" => "网格无效",
        "island" => "分离实体",
        "memberMissing" => "成员缺失",
        "geoRule" => "规则未知",
        "internal" => "内部错误",
        "realUnverified" => "待实物验证",
        "def90" => "超默认 90",
        "srcMissing" => "源路径缺失",
        "svgAdopt" => "SVG 待采用",
        "procInput" => "过程输入无效",
        "rowEmpty" => "空行",
        _ => ""
    };

    /// <summary>
    /// Each row gives key, code and resource key; Block looks them up by key.
    /// </summary>
    public static IReadOnlyList<BookmarkBlockSpec> BlockCodes { get; } =
    [
        new("edit2d", "B-BMK-EDIT2D-PENDING", "block.edit2d"),
        new("import", "B-BMK-IMPORT-PENDING", "block.import"),
        new("busy", "B-BMK-BUSY", "block.busy"),
        new("draft", "B-BMK-DRAFT", "block.draft"),
        new("stale", "B-BMK-STALE", "block.stale"),
        new("member", "B-BMK-MEMBER", "block.member"),
        new("identity", "B-BMK-IDENTITY", "block.identity"),
        new("device", "B-BMK-DEVICE", "block.device"),
        new("mesh", "B-BMK-MESH", "block.mesh"),
        new("batch", "B-BMK-BATCH-PENDING", "block.batch")
    ];

    /// <summary>
    /// A linear search by key that returns null when no block matches.
    /// </summary>
    public static BookmarkBlockSpec? Block(string key) => BlockCodes.FirstOrDefault(b => b.Key == key);

}
