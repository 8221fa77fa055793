/*
 * Defines the emboss-tool template's fixed contract: constants, a numeric field table with ranges
 * and steps, option lists, derived-quantity descriptions, four presets, record conditions, issue
 * codes and block codes. Parameters() turns the option lists and FieldTable into the parameter
 * descriptors held by Definition. CreateBase copies those descriptors' defaults, and CreatePreset
 * then overlays one preset's values and its serialized texture items. An optional number may have
 * a companion boolean whose id ends in SetSuffix; BaseOf strips that suffix, so Field, FieldLabel
 * and EvidenceRole resolve both ids to one spec. Static members initialize in textual order, so
 * Definition must stay below every list it reads; record conditions and issues are built lazily.
 */
using System.Collections;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;
namespace TorviNia.Core.Templates;

/// <summary>
/// F32 原生压纹板模板契约：身份、字段表、枚举选项、预设、记录条件、诊断码与阻断码。
/// </summary>
public static partial class EmbossToolTemplateDefinition
{
    /// <summary>
    /// TemplateId and GeneratorId are both passed to the Definition constructor as the template and
    /// generator identities.
    /// </summary>
    public const string TemplateId = "craft.emboss-tool";
    public const string GeneratorId = "builtin.emboss-tool";
    /// <summary>
    /// PlateRole, RollerRole and YokeRole must stay const, because the switch expressions in
    /// RoleName, RoleDescription, PoseKeysOf, PoseParameter, PoseName and PoseFrame use them as
    /// constant patterns. They also label PresetBudget entries and QuickFlows rows.
    /// </summary>
    public const string PlateRole = "plate";
    public const string RollerRole = "roller";
    public const string YokeRole = "yoke";

    public const int GeneratorVersion = 1;
    public const int LayoutPolicyVersion = 1;
    public const int CheckRuleVersion = 1;
    public const int SvgRule = 1;
    public const int ImageRule = 1;
    public const int SourceFormat = 1;
    public const int EvidenceFormat = 1;
    public const int SnapshotFormat = 1;

    // 几何公差与尺寸上限。
    public const double NumEps = 1e-7;
    public const double AreaEps = 1e-6;
    /// <summary>
    /// ArcTol is also the editing step of the fit diameters and several measurement errors, and the
    /// lower bound of ob.w, ob.h and ob.d. Changing it therefore moves those field limits as well.
    /// </summary>
    public const double ArcTol = 0.01;
    public const double CurveTol = 0.02;
    /// <summary>
    /// Reused as the default of y.ga in FieldTable, so changing the minimum line width also changes
    /// the default axial clearance of the yoke.
    /// </summary>
    public const double MinLineWidth = 0.6;
    /// <summary>
    /// Also the upper bound of mv.rk in FieldTable.
    /// </summary>
    public const double DefaultMaxSize = 90.0;
    public const double YokeFuse = 1.0;
    /// <summary>
    /// Reused as the table default of k.w and written into k.w by the P02 and P04 presets, so it
    /// couples the yoke edge minimum with the texture line width.
    /// </summary>
    public const double YokeEdgeMin = 1.2;

    // 资源预算。
    public const int SvgByteBudget = 2000000;
    public const int EdgeBudget = 60000;
    public const int TextBudget = 32;
    public const int UnitBudget = 2000;
    public const int TraceByteBudget = 8000000;

    /// <summary>
    /// Suffix of the companion "entered" flag ids. SetId appends it, and BaseOf removes exactly
    /// SetSuffix.Length characters, so 'ob.w' pairs with 'ob.w.set'.
    /// </summary>
    public const string SetSuffix = ".set";

    /// <summary>
    /// Length limits passed to the Text descriptors in Parameters. ContentMaximum covers drawn,
    /// SVG, item and trace content; KeyMaximum covers preset, o.lib and i.lib; TextSourceMaximum
    /// covers each text line; EvidenceTextMaximum covers record text fields.
    /// EvidenceSnapshotMaximum and EvidenceLinkMaximum bound the hidden record fields through
    /// HiddenLimit, and EvidenceSnapshotMaximum also bounds res.lost and id.log.
    /// </summary>
    public const int ContentMaximum = 4000000;
    public const int KeyMaximum = 512;
    public const int TextSourceMaximum = 2000;
    public const int EvidenceTextMaximum = 500;
    public const int EvidenceSnapshotMaximum = 8000;
    public const int EvidenceLinkMaximum = 1600;
    public const int IdentityLogMaximum = 8;
    /// <summary>
    /// Appears both in Views and as the default shown for the view option in EnumFields.
    /// </summary>
    public const string DefaultView = "tool";

    public const int AssetVersion = 1;
    /// <summary>
    /// Used as a constant pattern in PresetBudget and as a case label in CreatePreset, so it must
    /// remain const. It is also the preset CreateDefaults builds and the default text of the preset
    /// parameter.
    /// </summary>
    public const string RecommendedPresetId = "P01";

    /// <summary>
    /// Rows read as key, label, unit, default, minimum, maximum, tab, group, value category,
    /// editing step and step note, followed by a nullable Optional flag and a whole-number flag. A
    /// non-null Optional makes Parameters emit a companion '.set' boolean right after the number,
    /// with that value as its default. cy.tpu therefore starts unset, while ob.w, ob.h and ob.d
    /// start set. A NaN default, found only on cy.tpu, makes the descriptor fall back to the
    /// minimum.
    /// </summary>
    private static readonly EmbossToolFieldSpec[] FieldTable = new EmbossToolFieldSpec[]
    {
        new("o.W", "板宽", "mm", 70.0, 20.0, 200.0, "shape", "shape", "用户设计值", 1.0, "", null,
            false),
        new("o.H", "板高", "mm", 50.0, 20.0, 200.0, "shape", "shape", "用户设计值", 1.0, "", null,
            false),
        new("o.rc", "外圆角半径 R", "mm", 3.0, 0.0, 30.0, "shape", "shape", "用户设计值", 1.0, "",
            null, false),
        new("o.L", "自绘／SVG 外形长边", "mm", 70.0, 20.0, 200.0, "shape", "shape", "用户设计值",
            1.0, "", null, false),
        new("o.rot", "外形旋转", "°", 0.0, -180.0, 180.0, "shape", "shape", "用户设计值", 1.0, "",
            null, false),
        new("k.t", "板底厚 t", "mm", 3.0, 1.0, 20.0, "shape", "shape", "用户设计值", 0.1,
            "板厚（精细量）", null, false),
        new("k.a", "凸高／凹深 a", "mm", 0.8, 0.1, 20.0, "shape", "pol", "用户设计值", 0.1,
            "高度（≤ 5 mm 的薄特征）", null, false),
        new("k.m", "内容安全边距 m", "mm", 4.0, 0.0, 20.0, "shape", "margin", "检查条件", 0.1,
            "边距（余量类精细量）", null, false),
        new("k.rmin", "最小残厚（检查条件）", "mm", 1.0, 0.2, 10.0, "shape", "margin", "检查条件",
            0.1, "检查阈值（精细量）", null, false),
        new("r.R0", "基体半径 R0", "mm", 16.0, 6.0, 60.0, "shape", RollerRole, "用户设计值", 1.0, "",
            null, false),
        new("r.B", "基体全长 B", "mm", 40.0, 10.0, 180.0, "shape", RollerRole, "用户设计值", 1.0, "",
            null, false),
        new("r.band", "轴向边带", "mm", 2.0, 0.0, 20.0, "shape", RollerRole, "用户设计值", 0.1,
            "余量类精细量", null, false),
        new("r.db", "滚筒轴孔直径 db", "mm", 4.6, 1.0, 30.0, "mold", YokeRole, "用户设计值", ArcTol,
            "配合尺寸（精细量）", null, false),
        new("r.mw", "最小径向材料（检查条件）", "mm", 3.0, 0.5, 30.0, "shape", "margin", "检查条件",
            0.1, "检查阈值（精细量）", null, false),
        new("i.dx", "图案位置 X", "mm", 0.0, -200.0, 200.0, "shape", "place", "用户设计值", 1.0, "",
            null, false),
        new("i.dy", "图案位置 Y／u", "mm", 0.0, -400.0, 400.0, "shape", "place", "用户设计值", 1.0,
            "", null, false),
        new("i.sc", "图案整体缩放", "%", 100.0, 10.0, 400.0, "shape", "place", "用户设计值", 1.0, "",
            null, false),
        new("i.rot", "图案旋转", "°", 0.0, -180.0, 180.0, "shape", "place", "用户设计值", 1.0, "",
            null, false),
        new("k.w", "纹理线宽 w", "mm", YokeEdgeMin, 0.2, 10.0, "shape", "stroke", "用户设计值", 0.1,
            "线宽（≤ 5 mm 的薄特征）", null, false),
        new("t1.h", "主行字高", "mm", 10.0, 2.0, 80.0, "shape", "text1", "用户设计值", 1.0, "", null,
            false),
        new("t1.x", "主行位置 X", "mm", 0.0, -200.0, 200.0, "shape", "text1", "用户设计值", 1.0, "",
            null, false),
        new("t1.y", "主行位置 Y／u", "mm", 0.0, -400.0, 400.0, "shape", "text1", "用户设计值", 1.0,
            "", null, false),
        new("t1.rot", "主行旋转", "°", 0.0, -180.0, 180.0, "shape", "text1", "用户设计值", 1.0, "",
            null, false),
        new("t1.sp", "主行字距", "mm", 0.0, -5.0, 20.0, "shape", "text1", "用户设计值", 0.1,
            "字距（精细量）", null, false),
        new("t2.h", "副行字高", "mm", 6.0, 2.0, 80.0, "shape", "text2", "用户设计值", 1.0, "", null,
            false),
        new("t2.x", "副行位置 X", "mm", 0.0, -200.0, 200.0, "shape", "text2", "用户设计值", 1.0, "",
            null, false),
        new("t2.y", "副行位置 Y／u", "mm", -10.0, -400.0, 400.0, "shape", "text2", "用户设计值", 1.0,
            "", null, false),
        new("t2.rot", "副行旋转", "°", 0.0, -180.0, 180.0, "shape", "text2", "用户设计值", 1.0, "",
            null, false),
        new("t2.sp", "副行字距", "mm", 0.0, -5.0, 20.0, "shape", "text2", "用户设计值", 0.1,
            "字距（精细量）", null, false),
        new("ar.nx", "阵列列数", "个", 6.0, 1.0, 60.0, "art", "array", "用户设计值", 1.0, "", null,
            true),
        new("ar.ny", "阵列行数", "个", 4.0, 1.0, 60.0, "art", "array", "用户设计值", 1.0, "", null,
            true),
        new("ar.px", "X 节距", "mm", 12.0, 1.0, 100.0, "art", "array", "用户设计值", 1.0, "", null,
            false),
        new("ar.py", "Y 节距", "mm", 12.0, 1.0, 100.0, "art", "array", "用户设计值", 1.0, "", null,
            false),
        new("ar.ox", "阵列中心 X", "mm", 0.0, -100.0, 100.0, "art", "array", "用户设计值", 1.0, "",
            null, false),
        new("ar.oy", "阵列中心 Y", "mm", 0.0, -100.0, 100.0, "art", "array", "用户设计值", 1.0, "",
            null, false),
        new("cy.nx", "轴向列数", "个", 6.0, 1.0, 60.0, "art", "cyl", "用户设计值", 1.0, "", null,
            true),
        new("cy.nth", "周向重复数 Nθ", "个", 12.0, 1.0, 120.0, "art", "cyl", "用户设计值", 1.0, "",
            null, true),
        new("cy.px", "轴向节距", "mm", 6.0, 1.0, 100.0, "art", "cyl", "用户设计值", 1.0, "", null,
            false),
        new("cy.ox", "阵列中心 x", "mm", 0.0, -100.0, 100.0, "art", "cyl", "用户设计值", 1.0, "",
            null, false),
        new("cy.tpu", "目标周向节距", "mm", double.NaN, 0.5, 200.0, "art", "cyl", "检查条件", 0.1,
            "目标值（精细量）", false, false),
        new("r.ph", "纹理相位", "°", 0.0, -360.0, 720.0, "art", "seam", "用户设计值", 1.0, "", null,
            false),
        new("r.seam", "空白接缝带", "mm", 0.0, 0.0, 20.0, "art", "seam", "用户设计值", 0.1,
            "余量类精细量", null, false),
        new("y.ga", "轴向净距 ga", "mm", MinLineWidth, 0.1, 5.0, "mold", YokeRole, "用户设计值", 0.1,
            "间隙（精细量）", null, false),
        new("y.tf", "叉臂厚 tf", "mm", 3.0, 1.5, 10.0, "mold", YokeRole, "用户设计值", 0.1, "薄特征",
            null, false),
        new("y.gr", "叉梁径向余量 gr", "mm", 5.0, -3.0, 30.0, "mold", YokeRole, "用户设计值", 0.1,
            "余量类精细量", null, false),
        new("y.df", "叉臂孔直径 df", "mm", 4.4, 1.0, 30.0, "mold", YokeRole, "用户设计值", ArcTol,
            "配合尺寸（精细量）", null, false),
        new("y.bd", "连接梁深", "mm", 4.0, 2.0, 20.0, "mold", YokeRole, "用户设计值", 1.0, "", null,
            false),
        new("y.zh", "叉架半厚", "mm", 4.0, 2.0, 20.0, "mold", YokeRole, "用户设计值", 1.0, "", null,
            false),
        new("y.yf", "叉臂前伸", "mm", 6.0, 3.0, 30.0, "mold", YokeRole, "用户设计值", 1.0, "", null,
            false),
        new("y.hw", "握柄半宽", "mm", 6.0, 3.0, 30.0, "mold", YokeRole, "用户设计值", 1.0, "", null,
            false),
        new("y.hl", "握柄长", "mm", 36.0, 10.0, 120.0, "mold", YokeRole, "用户设计值", 1.0, "", null,
            false),
        new("hw.ds", "光杆直径", "mm", 4.0, 1.0, 28.0, "mold", "hw", "参考", ArcTol,
            "实测量（精细）", null, false),
        new("hw.L", "头下总长", "mm", 54.0, 10.0, 260.0, "mold", "hw", "参考", 0.1,
            "实测量（精细）", null, false),
        new("hw.Ls", "头下光滑段长", "mm", 45.8, 5.0, 260.0, "mold", "hw", "参考", 0.1,
            "实测量（精细）", null, false),
        new("hw.dh", "轴头外径", "mm", 7.0, 1.0, 40.0, "mold", "hw", "参考", 0.1,
            "实测量（精细）", null, false),
        new("hw.th", "轴头厚", "mm", 3.0, 0.5, 20.0, "mold", "hw", "参考", 0.1,
            "实测量（精细）", null, false),
        new("hw.wd", "垫片外径", "mm", 9.0, 1.0, 40.0, "mold", "hw", "参考", 0.1,
            "实测量（精细）", null, false),
        new("hw.wi", "垫片内孔", "mm", 4.4, 0.5, 30.0, "mold", "hw", "参考", 0.1,
            "实测量（精细）", null, false),
        new("hw.wt", "垫片厚", "mm", 0.8, 0.1, 5.0, "mold", "hw", "参考", 0.1,
            "实测量（精细）", null, false),
        new("hw.nt", "螺母厚", "mm", 3.2, 0.5, 20.0, "mold", "hw", "参考", 0.1,
            "实测量（精细）", null, false),
        new("hw.nf", "螺母对边", "mm", 7.0, 1.0, 40.0, "mold", "hw", "参考", 0.1,
            "实测量（精细）", null, false),
        new("hw.ed", "轴径误差 ±", "mm", 0.0, 0.0, 2.0, "mold", "hw", "参考", ArcTol,
            "测量误差（精细）", null, false),
        new("hw.ax", "滚筒轴向位移 aₓ", "mm", 0.0, -5.0, 5.0, "mold", "fit", "观察", 0.001,
            "零判定附近要能一步到达", null, false),
        new("hw.ea", "轴向位置误差 ±", "mm", 0.0, 0.0, 2.0, "mold", "fit", "观察", ArcTol,
            "测量误差（精细）", null, false),
        new("mt.cx", "材料中心 X", "mm", 0.0, -300.0, 300.0, "mold", "mat", "参考", 1.0, "", null,
            false),
        new("mt.cy", "材料中心 Y", "mm", 60.0, -300.0, 300.0, "mold", "mat", "参考", 1.0, "", null,
            false),
        new("mt.w", "材料宽", "mm", 120.0, 10.0, 600.0, "mold", "mat", "参考", 1.0, "", null, false),
        new("mt.d", "材料深", "mm", 160.0, 10.0, 600.0, "mold", "mat", "参考", 1.0, "", null, false),
        new("mt.D", "材料厚 D", "mm", 4.0, 0.1, 50.0, "mold", "mat", "参考", 0.1,
            "实测量（精细）", null, false),
        new("sp.cx", "支承中心 X", "mm", 0.0, -300.0, 300.0, "mold", "sup", "参考", 1.0, "", null,
            false),
        new("sp.cy", "支承中心 Y", "mm", 60.0, -300.0, 300.0, "mold", "sup", "参考", 1.0, "", null,
            false),
        new("sp.w", "支承宽", "mm", 120.0, 10.0, 600.0, "mold", "sup", "参考", 1.0, "", null, false),
        new("sp.d", "支承深", "mm", 160.0, 10.0, 600.0, "mold", "sup", "参考", 1.0, "", null, false),
        new("sp.z", "支承面高 Z", "mm", -4.0, -60.0, 0.0, "mold", "sup", "参考", 0.1,
            "实测量（精细）", null, false),
        new("sp.ez", "支承高度误差 ±", "mm", 0.0, 0.0, 5.0, "mold", "sup", "参考", 0.001,
            "测量误差（零判定附近）", null, false),
        new("mv.p", "计划压入量 p", "mm", 0.4, 0.0, 30.0, "mold", "proc", "观察", 0.001,
            "零判定附近要能一步到达", null, false),
        new("mv.d0", "接近起点高度", "mm", 6.0, 0.5, 50.0, "mold", "proc", "观察", 0.1, "观察范围",
            null, false),
        new("mv.y0", "滚动起点 Y", "mm", 0.0, -200.0, 200.0, "mold", "proc", "观察", 0.1, "观察范围",
            null, false),
        new("mv.n", "滚动圈数", "圈", 1.0, 0.1, 10.0, "mold", "proc", "观察", 0.1, "观察范围", null,
            false),
        new("mv.rk", "手动运动半径 Rk", "mm", 17.0, 3.0, DefaultMaxSize, "mold", "proc", "观察", 0.1,
            "观察范围", null, false),
        new("ob.x", "障碍中心 X", "mm", 0.0, -300.0, 300.0, "mold", "obs", "参考", 0.1,
            "实测量（精细）", null, false),
        new("ob.y", "障碍中心 Y", "mm", 0.0, -300.0, 300.0, "mold", "obs", "参考", 0.1,
            "实测量（精细）", null, false),
        new("ob.z", "障碍中心 Z", "mm", 0.0, -60.0, 120.0, "mold", "obs", "参考", 0.1,
            "实测量（精细）", null, false),
        new("ob.w", "障碍宽", "mm", 1.0, ArcTol, 200.0, "mold", "obs", "参考", ArcTol,
            "实测量（精细）", true, false),
        new("ob.h", "障碍深", "mm", 1.0, ArcTol, 200.0, "mold", "obs", "参考", ArcTol,
            "实测量（精细）", true, false),
        new("ob.d", "障碍高", "mm", 0.2, ArcTol, 200.0, "mold", "obs", "参考", ArcTol,
            "实测量（精细）", true, false),
        new("ob.ex", "障碍位置误差 X ±", "mm", 0.0, 0.0, 5.0, "mold", "obs", "参考", ArcTol,
            "测量误差（精细）", null, false),
        new("ob.ey", "障碍位置误差 Y ±", "mm", 0.0, 0.0, 5.0, "mold", "obs", "参考", ArcTol,
            "测量误差（精细）", null, false),
        new("ob.ez", "障碍位置误差 Z ±", "mm", 0.0, 0.0, 5.0, "mold", "obs", "参考", ArcTol,
            "测量误差（精细）", null, false),
        new("out.rot", "输出转角", "°", 0.0, -180.0, 180.0, "mold", "out", "用户设计值", 1.0, "",
            null, false)
    };

    /// <summary>
    /// Ordinal lookup by key. ToDictionary throws on a repeated key, so a duplicate row in
    /// FieldTable fails static initialization and makes every member of the type unusable.
    /// </summary>
    private static readonly Dictionary<string, EmbossToolFieldSpec> FieldMap =
        FieldTable.ToDictionary(f => f.Key, StringComparer.Ordinal);

    public static IReadOnlyList<EmbossToolFieldSpec> Fields => FieldTable;
    /// <summary>
    /// Keys follow FieldTable order, which is also the order in which the number descriptors appear
    /// in Definition.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = FieldTable.Select(f => f.Key)
        .ToArray();
    /// <summary>
    /// Keys whose Optional is non-null, that is, the fields that own a companion '.set' flag.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = FieldTable
        .Where(f => f.Optional.HasValue)
        .Select(f => f.Key)
        .ToArray();

    /// <summary>
    /// Exact match only: a companion id such as 'ob.w.set' is not a number key, and null returns
    /// false instead of throwing.
    /// </summary>
    public static bool IsNumber(string key) => key is not null && FieldMap.ContainsKey(key);
    /// <summary>
    /// Unlike IsNumber, this strips the companion suffix first, so 'ob.w.set' resolves to the ob.w
    /// spec; null yields null.
    /// </summary>
    public static EmbossToolFieldSpec? Field(string key) =>
        key is not null && FieldMap.TryGetValue(BaseOf(key), out var f) ? f : null;
    /// <summary>
    /// Requires IsNumber, so the companion id itself reports false even though Field would resolve
    /// it to an optional spec.
    /// </summary>
    public static bool IsOptional(string key) =>
        IsNumber(key) && Field(key)?.Optional.HasValue == true;
    /// <summary>
    /// True only for rows marked whole, which are the count fields ar.nx, ar.ny, cy.nx and cy.nth.
    /// </summary>
    public static bool IsInteger(string key) => IsNumber(key) && Field(key)?.Whole == true;

    /// <summary>伴随开关字段名：“已输入”开关与数值字段的精确映射。</summary>
    public static string SetId(string key) => key + SetSuffix;
    /// <summary>去掉伴随开关后缀后的字段名（数值字段必须经此取基码）。</summary>
    public static string BaseOf(string id) =>
        IsSetId(id) ? id[..^SetSuffix.Length] : id;
    /// <summary>编辑步进：表内字段的步进，未知字段按 1 步进。</summary>
    public static double FieldStep(string key) => Field(key)?.Step ?? 1;
    /// <summary>材料厚度 mt.D 的资源编号为 mt.Thick。</summary>
    public static string ResourceId(string id) => id == "mt.D" ? "mt.Thick" : id;

    /// <summary>
    /// Resolves a label in three steps: the FieldTable label, then the LabelKey of a Definition
    /// parameter with the same id (which covers choices, flags and texts), then the bare key. Null
    /// input becomes an empty key.
    /// </summary>
    public static string FieldLabel(string id)
    {
        var key = BaseOf(id ?? "");
        return Field(key)?.Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey
            ?? key;
    }

    public static string FieldUnit(string key) => Field(key)?.Unit ?? "";

    /// <summary>
    /// Unknown keys give a NaN pair, and FieldDefault likewise gives NaN, so callers must test with
    /// double.IsNaN rather than comparing values.
    /// </summary>
    public static (double, double) FieldRange(string key) =>
        Field(key) is { } f ? (f.Min, f.Max) : (double.NaN, double.NaN);

    /// <summary>
    /// cy.tpu also returns NaN here because its table default is NaN, even though its descriptor
    /// default in Definition is the minimum 0.5.
    /// </summary>
    public static double FieldDefault(string key) => Field(key)?.Default ?? double.NaN;

    /// <summary>
    /// Gives the (tab, group) pair that IssuePlace falls back to; returns null for keys outside the
    /// table.
    /// </summary>
    public static (string, string)? FieldPlace(string key) =>
        Field(key) is { } f ? (f.Tab, f.Group) : null;

    /// <summary>
    /// Sorts a key into five classes by prefix or name: mt., sp., ob. and hw. map to 'ref', mv. to
    /// 'view', out.rot to 'out', and the five check thresholds to 'chk'. Anything else, including
    /// unknown keys and non-numeric ids such as 'style', maps to 'geo'. Examples: 'hw.ds' gives
    /// 'ref', 'k.rmin' gives 'chk', 'k.a' gives 'geo'.
    /// </summary>
    public static string FieldDependency(string key)
    {
        // The companion suffix is stripped first, so a '.set' flag is classified together with its
        // number.
        key = BaseOf(key ?? "");
        if (key.StartsWith("mt.", StringComparison.Ordinal) ||
            key.StartsWith("sp.", StringComparison.Ordinal) ||
            key.StartsWith("ob.", StringComparison.Ordinal) ||
            key.StartsWith("hw.", StringComparison.Ordinal))
            return "ref";
        if (key.StartsWith("mv.", StringComparison.Ordinal)) return "view";
        if (key == "out.rot") return "out";
        return key is "k.m" or "k.rmin" or "r.band" or "r.mw" or "cy.tpu" ? "chk" : "geo";
    }

    /// <summary>
    /// Supplies the style choice. Only 'S02' is tested elsewhere (MembersOf, StructureName,
    /// StructureSummary, PresetStructure); any other value is treated as the plate structure.
    /// </summary>
    public static IReadOnlyList<string> Structures { get; } = new[] { "S01", "S02" };
    public static IReadOnlyList<string> Polarities { get; } = new[] { "pos", "neg" };
    public static IReadOnlyList<string> OuterSources { get; } = new[] { "lib", "svg", "draw" };
    public static IReadOnlyList<string> ArtSources { get; } = new[] { "lib", "draw", "svg" };
    public static IReadOnlyList<string> Fonts { get; } = new[] { "sans", "serif" };
    public static IReadOnlyList<string> Alignments { get; } = new[] { "l", "c", "r" };
    public static IReadOnlyList<int> TextLines { get; } = new[] { 1, 2 };
    public static IReadOnlyList<string> ClipModes { get; } = new[] { "keep", "clip" };
    /// <summary>
    /// Includes 'unrec', which FillMissingSources writes for an absent source key. Parameters
    /// passes this full list as the choices of hw.src, mt.src, sp.src and ob.src, so a filled-in
    /// 'unrec' remains a listed enum value. SelectableSources is the same list without it.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } =
        new[] { "demo", "meas", "conf", "unk", "unrec" };
    public static IReadOnlyList<string> SelectableSources { get; } =
        new[] { "demo", "meas", "conf", "unk" };
    public static IReadOnlyList<string> ShaftDirections { get; } = new[] { "tail", "head" };
    public static IReadOnlyList<string> Processes { get; } =
        new[] { "press", "install", "spin", "roll" };
    public static IReadOnlyList<string> RadiusModes { get; } = new[] { "auto", "manual" };
    public static IReadOnlyList<string> Views { get; } =
        new[] { "src", DefaultView, "unroll", "print" };
    /// <summary>
    /// ReferenceKeys adds 'tr' to the four sourced references. Only those four have a '.src' choice
    /// that FillMissingSources may fill.
    /// </summary>
    public static IReadOnlyList<string> ReferenceKeys { get; } =
        new[] { "hw", "mt", "sp", "ob", "tr" };
    public static IReadOnlyList<string> SourcedReferenceKeys { get; } =
        new[] { "hw", "mt", "sp", "ob" };
    /// <summary>
    /// EvidenceRole classes these visibility toggles as Excluded.
    /// </summary>
    public static IReadOnlyList<string> ShowKeys { get; } =
        new[] { "hw.show", "mt.show", "sp.show", "ob.show" };

    public static IReadOnlyList<string> EvidenceStates { get; } = new[] { "none", "rec" };
    public static IReadOnlyList<string> EvidenceMaterials { get; } =
        new[] { "PLA", "PETG", "ASA", "TPU", "other" };
    public static IReadOnlyList<string> EvidenceKinds { get; } = new[] { "ck", "pr", "fit", "us" };
    /// <summary>
    /// Free-text record fields; Parameters picks each kind's fields by the 'kind.' prefix. Seven of
    /// them (pr.dev, pr.proc, fit.hw, fit.how, us.mat, us.how, us.clean) are also RecordConditions
    /// keys, so EvidenceRole returns Condition for them because that check runs first.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } = new[]
    {
        "ck.note", "pr.dev", "pr.proc", "pr.obs", "fit.hw", "fit.how", "fit.obs", "fit.lim",
        "us.mat", "us.how", "us.clean", "us.obs", "us.lim"
    };
    /// <summary>
    /// ck.note and the five observation and limit texts, which EvidenceRole marks Excluded.
    /// Together with the seven condition texts they cover all thirteen RecordTextKeys.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } = new[]
    {
        "ck.note", "pr.obs", "fit.obs", "fit.lim", "us.obs", "us.lim"
    };
    /// <summary>
    /// Hidden per-kind fields: Parameters adds kind + '.' + suffix for each kind (for example
    /// 'fit.sig'), sizes it with HiddenLimit, and EvidenceRole classes it as Record.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } =
        new[] { "fmt", "cond", "sig", "lk", "prev" };
    /// <summary>
    /// Bulky content parameters: drawn and SVG outlines, texture items, SVG art and the trace
    /// image. Parameters bounds all of them by ContentMaximum.
    /// </summary>
    public static IReadOnlyList<string> ContentKeys { get; } = new[]
        { "o.draw", "o.svg", "i.items", "i.svg", "tr" };

    /// <summary>
    /// Descriptive rows for the option controls: key, label, control kind, default as display text,
    /// option text, tab and a behaviour note. Several keys join variants with a full-width slash
    /// (t1.on／t2.on, hw.use／hw.show) or end in '.*', so they are display keys rather than parameter
    /// ids. The real parameter defaults are the ones set in Parameters.
    /// </summary>
    public static IReadOnlyList<EmbossToolEnumFieldSpec> EnumFields { get; } = new EmbossToolEnumFieldSpec[]
    {
        new("style", "结构模式", "分段", "S01",
            "S01 平面压纹板（plate）/ S02 带握柄的圆柱纹理滚轮（roller＋yoke）", "shape",
            "切换一次原子提交：明确退休与新增的成员；新成员新编号，撤销恢复原编号"),
        new("preset", "候选预设", "款式卡", RecommendedPresetId,
            "P01 平面凸纹图案板 / P02 平面重复凹纹板 / P03 周期凸点手柄滚轮 / P04 非对称凹纹与跨缝滚轮",
            "shape", "换预设先列出变化（未采用的二维内容不被覆盖），确认后写入草稿"),
        new("k.pol", "工具极性", "分段", "pos",
            "pos 工具凸纹（材料向工作侧伸出）/ neg 工具凹纹（工作面切入空区）", "shape",
            "只改纹理材料；保底板、轴孔、叉架与握柄不被反转"),
        new("o.src", "板外形来源", "分段", "lib", "lib 参数化外形 / svg 导入 SVG / draw 自绘",
            "shape", "来源切换不丢另一来源的数据（休眠保留）"),
        new("o.lib", "参数化外形", "分段", "rrect", "rrect 圆角矩形 / circle 圆形 / ellipse 椭圆",
            "shape", "换外形时内容保持实际尺寸与位置"),
        new("i.on", "图案层", "开关", "按预设", "true / false", "shape",
            "关闭只使图案层休眠（原路径、填充规则与身份保留）"),
        new("i.src", "图案来源", "分段", "draw", "lib 基础图案 / draw 自绘 / svg 导入 SVG", "shape",
            "来源切换不丢另一来源的数据"),
        new("i.lib", "基础图案", "图案卡", "star",
            "paw 爪印 / star 五角星 / heart 心形 / carrot 胡萝卜 / dino 恐龙 / tree 圣诞树（均为已确认可分发的 App 资源）",
            "shape", "换图案先列出变化；条目在 lib:<id>@1 命名空间"),
        new("t1.on／t2.on", "主行／副行", "开关", "按预设", "true / false", "shape",
            "关闭只使该行休眠（原文与字体保留）"),
        new("t1.s／t2.s", "文字", "文本", "按预设", "每行 0—32 个 Unicode 标量（输入法组合中不截断）",
            "shape", "原文保留；真实字形排版；缺字指出具体字符，不生成方框"),
        new("t1.f／t2.f", "字体", "下拉", "sans", "sans 内置黑体 / serif 内置宋体", "shape",
            "换字体须明确；缺字体保留已保存几何"),
        new("t1.al／t2.al", "对齐", "分段", "c", "l 左 / c 中 / r 右（相对位置 X）", "shape",
            "只改该行排版"),
        new("ar.on", "平面阵列", "开关", "按预设", "true / false", "art",
            "关闭只使阵列休眠（数量与节距保留）"),
        new("ar.clip", "越界策略", "分段", "keep",
            "keep 保留完整单元（越界报错）/ clip 裁切到工作区（明确采用，先预览）", "art",
            "不静默删掉最后一列、压扁图案或减少副本"),
        new("cy.on", "圆周周期阵列", "开关", "按预设", "true / false", "art", "关闭时内容单次包绕"),
        new("hw.use／hw.show", "采用／显示另备件", "开关", "true／true", "true / false", "mold",
            "不采用时打印零件照常设计，装配配合“未核对”（不是通过）"),
        new("hw.src", "另备件来源", "分段", "demo",
            "demo 示例占位 / meas 用户提供 / conf 已确认测量 / unk 存在但尺寸未知", "mold",
            "未知时不从“M4”一类标签补尺寸"),
        new("hw.dir", "穿轴方向", "分段", "tail",
            "tail 轴端先入（轴头留在外侧）/ head 轴头先入（错误顺序）", "mold",
            "错误顺序要明确受阻，不瞬移"),
        new("mt.use／mt.show", "采用／显示材料", "开关", "true／true", "true / false", "mold",
            "不采用时只影响材料用途层"),
        new("mt.src", "材料来源", "分段", "demo", "demo / meas / conf / unk", "mold",
            "示例只支持“在此示例条件下”的几何结论"),
        new("sp.use／sp.show", "采用／显示支承", "开关", "false／true", "true / false", "mold",
            "刚性支承独立于材料"),
        new("sp.src", "支承来源", "分段", "demo", "demo / meas / conf / unk", "mold", ""),
        new("ob.use", "采用参考障碍", "开关", "false", "true / false", "mold", "刚性盒形测试夹具"),
        new("ob.src", "障碍来源", "分段", "demo", "demo / meas / conf / unk", "mold",
            "存在但尺寸未知不是不存在"),
        new("mv.proc", "过程", "分段", "按结构",
            "press 平板压入 / install 安装拆卸 / spin 转动一周 / roll 滚压", "mold", "只改观察与过程检查"),
        new("mv.rkm", "运动半径模式", "分段", "auto", "auto 取最大工作半径 / manual 手动", "mold",
            "手动 Rk 不改制造几何，只改用途条件"),
        new("out.pose／out.rp／out.yp", "输出姿态", "分段", "各成员默认",
            "plate：flat／flip／side；roller：axis／lay；yoke：flat／stand", "mold",
            "先真实旋转顶点再取包络；推荐姿态只是候选，待切片确认"),
        new("view", "展开／印迹视图", "分段", DefaultView,
            "src 源图 / tool 工具工作面 / unroll 展开稿与接缝 / print 理想印迹", "art",
            "只改观察，不改几何、版本或记录"),
        new("tr.use／tr.keep", "描摹参考图", "开关", "false／false", "true / false", "shape",
            "位图只作描摹底图，不进入制造几何；是否保存原图单独选择"),
        new("ck.*", "软件检查记录", "记录", "无记录", "本次软件检查结论与条件快照", "mold",
            "只读查询：记录时→当前"),
        new("pr.*", "实际打印记录", "记录", "无记录", "材料、设备、工艺、打印姿态与观察", "mold", ""),
        new("fit.*", "实物装配／转动记录", "记录", "无记录",
            "实际轴件、锁紧、轴向自由量、转动与叉架变形观察", "mold", ""),
        new("us.*", "实物压纹／脱模／持续使用记录", "记录", "无记录",
            "材料、压入、粘附、脱模、接缝与重复使用观察", "mold", "")
    };

    /// <summary>
    /// Derived read-only quantities with their formulas written as text. With P03 values (R0 16, a
    /// 1, B 40, ga 0.6, tf 3, gr 5, Nθ 12): C0 = 2π·16 ≈ 100.53, pu ≈ 8.378, Rmax = 17, G = 41.2, S
    /// = 47.2 and Yb = 22. S matches the 47.2 yoke width in PresetBudget, and Rmax matches mv.rk's
    /// default of 17.
    /// </summary>
    public static IReadOnlyList<EmbossToolDerivedSpec> Derived { get; } = new EmbossToolDerivedSpec[]
    {
        new("d.env", "完整打印件实测包络", "mm", "各成员最终实体的包围盒（含全部外伸；与解析预算分列）",
            "最终实体"),
        new("d.kit", "正常套件包络", "mm", "正常装配下全部打印成员并集的包围盒（硬件不计）", "最终实体"),
        new("d.mat", "材料面积／体积", "mm²／mm³", "由最终网格散度公式求得，与解析体积对照", "最终实体"),
        new("d.resid", "板名义平区残厚", "mm", "t−a（凹纹）或 t（凸纹）", "平板"),
        new("d.C0", "展开周长 C0", "mm", "2πR0（基准面；不是打印件直线包络）", "滚筒"),
        new("d.pu", "实际周向节距 pu", "mm", "C0／Nθ（只读；不四舍五入成“8”）", "周期"),
        new("d.Rmax", "最大回转半径 Rmax", "mm", "凸纹 R0＋a；凹纹 R0", "滚筒"),
        new("d.Rmin", "沟底最小半径", "mm", "凹纹 R0−a；凸纹 R0", "滚筒"),
        new("d.G", "叉架内净距 G／外宽 S", "mm", "G＝B＋2ga；S＝G＋2tf", "叉架"),
        new("d.Yb", "连接梁前表面 Y", "mm", "Rmax＋gr", "叉架"),
        new("d.Rk", "名义运动半径 Rk／周长 Ck", "mm", "默认 Rk＝Rmax；Ck＝2πRk（不等于 C0；只是运动假设）",
            "过程"),
        new("d.step", "理想行进节距", "mm", "Ck／Nθ", "过程")
    };

    /// <summary>
    /// A hand-kept list independent of Parameters. It includes text ids such as preset, o.lib,
    /// i.lib, t1.s and t2.s, and adding an option to Parameters does not add it here.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } = new[]
    {
        "style", "preset", "k.pol", "o.src", "o.lib", "i.on", "i.src", "i.lib", "t1.on", "t1.s",
        "t1.f", "t1.al", "t2.on", "t2.s", "t2.f", "t2.al", "ar.on", "ar.clip", "cy.on", "hw.use",
        "hw.show", "hw.src", "hw.dir", "mt.use", "mt.show", "mt.src", "sp.use", "sp.show",
        "sp.src", "ob.use", "ob.show", "ob.src", "mv.proc", "mv.rkm", "out.pose", "out.rp",
        "out.yp", "tr.use", "tr.keep"
    };

    /// <summary>
    /// Lists which FieldTable keys each parametric outline reads. A circle uses only o.W, an
    /// ellipse adds o.H, and only the rounded rectangle uses the corner radius o.rc.
    /// </summary>
    public static IReadOnlyList<EmbossToolParamShape> ParamShapes { get; } = new EmbossToolParamShape[]
    {
        new("rrect", "圆角矩形", new[] { "o.W", "o.H", "o.rc" }),
        new("circle", "圆形", new[] { "o.W" }),
        new("ellipse", "椭圆", new[] { "o.W", "o.H" })
    };

    /// <summary>
    /// Linear search that returns null for any key outside the three shapes, including null.
    /// </summary>
    public static EmbossToolParamShape? ParamShape(string key) =>
        ParamShapes.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// Built once during type initialization. Parameters().ToArray() forces the iterator at that
    /// point, so every list and table it reads must be declared above this property. Static
    /// initializers run in textual order, and a list declared later would still be null here.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin", TemplateId, 1, GeneratorId, 1, 1, "压纹板与纹理滚轮",
        "在同一个模板里生成平面压纹板（一件）或带握柄的圆柱纹理滚轮（滚筒与叉架两件）："
        + "纹理是真实的凸凹实体，平板工作面相对源图镜像一次，滚筒在展开稿上定义、0 与周长"
        + "是同一条周期边。轴、垫片与锁紧件另备，不打印；配合、转动、压入、滚压与障碍按名义"
        + "几何解析检查。实际压痕深度、无滑移、纹理转印、粘附脱模、转动顺滑、叉架变形、"
        + "螺纹锁紧与耐久未经实物验证",
        new[] { "craft-molds" }, new[] { "emboss-tool" }, TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Experimental, TemplateSourceKind.BuiltIn, Parameters().ToArray(),
        "Pp.Brush.Brand.Surface", "template.emboss-tool", "Proprietary", null, null, true);

    /// <summary>
    /// Yields descriptors in a fixed order: structure, outline, art and text-line options; then
    /// reference, process, pose and trace options; then one number per FieldTable row, followed by
    /// its '.set' flag when optional; then each evidence kind's state, fields and hidden fields;
    /// finally res.lost and id.log. CreateBase's ToDictionary would throw if two yielded ids were
    /// ever equal.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "结构模式", "S01", Structures.ToArray());
        yield return Text("preset", "候选预设", KeyMaximum, RecommendedPresetId);
        yield return Choice("k.pol", "工具极性", "pos", Polarities.ToArray());
        yield return Choice("o.src", "板外形来源", "lib", OuterSources.ToArray());
        yield return Text("o.lib", "参数化外形", KeyMaximum, "rrect");
        yield return Text("o.draw", "自绘外形", ContentMaximum);
        yield return Text("o.svg", "SVG 外形", ContentMaximum);
        yield return Flag("i.on", "图案层");
        yield return Choice("i.src", "图案来源", "draw", ArtSources.ToArray());
        yield return Text("i.lib", "基础图案", KeyMaximum, "star");
        yield return Text("i.items", "纹理条目", ContentMaximum, "[]");
        yield return Text("i.svg", "SVG 纹理资源", ContentMaximum);
        // Two passes over TextLines produce t1.on, t1.s, t1.f and t1.al, then the same four t2.*
        // ids, labelled through LineName.
        foreach (var line in TextLines)
        {
            var name = LineName(line);
            yield return Flag(LineKey(line, "on"), name);
            yield return Text(LineKey(line, "s"), name + "文字", TextSourceMaximum);
            yield return Choice(LineKey(line, "f"), name + "字体", "sans", Fonts.ToArray());
            yield return Choice(LineKey(line, "al"), name + "对齐", "c", Alignments.ToArray());
        }
        yield return Flag("ar.on", "平面阵列");
        yield return Choice("ar.clip", "越界策略", "keep", ClipModes.ToArray());
        yield return Flag("cy.on", "圆周周期阵列");
        yield return Flag("hw.use", "采用另备件", true);
        yield return Flag("hw.show", "显示另备件", true);
        yield return Choice("hw.src", "另备件来源", "demo", Sources.ToArray());
        yield return Choice("hw.dir", "穿轴方向", "tail", ShaftDirections.ToArray());
        yield return Flag("mt.use", "采用材料", true);
        yield return Flag("mt.show", "显示材料", true);
        yield return Choice("mt.src", "材料来源", "demo", Sources.ToArray());
        yield return Flag("sp.use", "采用支承");
        yield return Flag("sp.show", "显示支承", true);
        yield return Choice("sp.src", "支承来源", "demo", Sources.ToArray());
        yield return Flag("ob.use", "采用参考障碍");
        yield return Flag("ob.show", "显示参考障碍", true);
        yield return Choice("ob.src", "障碍来源", "demo", Sources.ToArray());
        yield return Choice("mv.proc", "过程", "press", Processes.ToArray());
        yield return Choice("mv.rkm", "运动半径模式", "auto", RadiusModes.ToArray());
        // Each pose choice takes its options from PoseKeysOf for its role, so the plate offers
        // flat/flip/side, the roller axis/lay and the yoke flat/stand.
        yield return Choice("out.pose", "压纹板输出姿态", "flat", PoseKeysOf(PlateRole).ToArray());
        yield return Choice("out.rp", "纹理滚筒输出姿态", "axis", PoseKeysOf(RollerRole).ToArray());
        yield return Choice("out.yp", "叉架握柄输出姿态", "flat", PoseKeysOf(YokeRole).ToArray());
        yield return Flag("tr.use", "采用描摹参考图");
        yield return Flag("tr.keep", "将描摹参考图保存到本工程（仅本地，不上传）");
        yield return Text("tr", "描摹参考图", ContentMaximum);
        foreach (var f in FieldTable)
        {
            // cy.tpu is the only row with a NaN default. Its descriptor starts at the minimum 0.5,
            // while FieldDefault still reports NaN.
            var fallback = double.IsNaN(f.Default) ? f.Min : f.Default;
            yield return new TemplateParameterDescriptor(
                f.Key, TemplateParameterKind.Number, f.Label, f.Label,
                new TemplateNumberValue(fallback), f.Unit, f.Min, f.Max, f.Step,
                f.Whole ? 0 : 4, null, null, true, false, true, null, null, null, null, true,
                false);
            // The companion flag follows its number immediately. Its default is the row's Optional
            // value, so ob.w, ob.h and ob.d start as entered and cy.tpu starts as not entered.
            if (f.Optional is { } optional)
                yield return Flag(SetId(f.Key), f.Label + "（已输入）", optional);
        }
        // Example for 'pr': pr.st, pr.mat, pr.dev, pr.proc and pr.obs, then pr.fmt, pr.cond,
        // pr.sig, pr.lk and pr.prev. Only 'pr' gets the material choice.
        foreach (var kind in EvidenceKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", EvidenceStates.ToArray());
            if (kind == "pr")
                yield return Choice("pr.mat", "打印材料", "PLA", EvidenceMaterials.ToArray());
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            foreach (var suffix in RecordHiddenSuffixes)
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix),
                    HiddenLimit(suffix));
        }
        // EvidenceRole classes both texts as Record, and both share the snapshot length limit.
        yield return Text("res.lost", "保存前已缺失的资源", EvidenceSnapshotMaximum);
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    /// <summary>两行文字的键前缀：第一行 t1.*、第二行 t2.*。</summary>
    public static string LineName(int line) => line == 2 ? "副行" : "主行";
    /// <summary>
    /// Invariant formatting keeps the id independent of the current culture; LineKey(2, "al") gives
    /// 't2.al'. Any int is accepted, so 3 would build 't3.*' ids that no descriptor defines.
    /// </summary>
    public static string LineKey(int line, string field) =>
        "t" + line.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + field;
    /// <summary>
    /// The default arm covers 'us' and also any unknown kind, so an unrecognized kind receives the
    /// usage-record name instead of an error.
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "fit" => "实物装配／转动记录",
        _ => "实物压纹／脱模／持续使用记录"
    };
    /// <summary>
    /// The default arm labels us.lim and any unmatched key as 限制.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "观察",
        "fit.hw" => "实际轴件与紧固件",
        "fit.how" => "安装与锁紧方式、轴向自由量",
        "fit.obs" => "观察",
        "fit.lim" => "限制",
        "us.mat" => "实际材料与厚度",
        "us.how" => "压入／滚动方式与次数",
        "us.clean" => "脱模与清洁方式",
        "us.obs" => "观察结论",
        _ => "限制"
    };
    /// <summary>
    /// The switch expression binds tighter than +, so the record name is prefixed to the suffix
    /// label: ('实际打印记录', 'fmt') gives '实际打印记录快照格式'. 'prev' and unknown suffixes take the last arm.
    /// </summary>
    private static string HiddenLabel(string record, string suffix) => record + suffix switch
    {
        "fmt" => "快照格式",
        "cond" => "链接时的条件快照",
        "sig" => "条件快照散列",
        "lk" => "链接信息",
        _ => "上一次链接的状态与原因"
    };
    /// <summary>
    /// Length caps per hidden suffix: fmt 8, sig 64, lk 1600 (EvidenceLinkMaximum), and cond, prev
    /// or any other suffix 8000 (EvidenceSnapshotMaximum).
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => EvidenceLinkMaximum,
        _ => EvidenceSnapshotMaximum
    };

    /// <summary>
    /// Choice, Flag and Text share one descriptor layout. They differ only in kind, value wrapper,
    /// choice list, text maximum, and one boolean that Text alone sets to false.
    /// </summary>
    private static TemplateParameterDescriptor Choice(
        string id, string label, string value, string[] choices) => new(
        id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value),
        null, null, null, null, 1, choices, null, true, false, true, null, null, null, null,
        true, false);

    /// <summary>
    /// Flags default to false unless a value is passed; hw.use, mt.use and the four show toggles
    /// pass true.
    /// </summary>
    private static TemplateParameterDescriptor Flag(string id, string label, bool value = false)
        => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value),
            null, null, null, null, 1, null, null, true, false, true, null, null, null, null,
            true, false);

    /// <summary>
    /// Defaults to an empty string; max is the length limit, for example EvidenceTextMaximum 500
    /// for record texts.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max,
        string value = "") => new(id, TemplateParameterKind.Text, label, label,
            new TemplateTextValue(value), null, null, null, null, 1, null, max, false, false,
            true, null, null, null, null, true, false);

    /// <summary>
    /// Writes an optional number together with its companion flag so the two stay in step. A value
    /// stores the number and sets the flag to true. Null only sets the flag to false and leaves any
    /// earlier number in the dictionary. A '.set' id, an unknown key or a non-optional field such
    /// as 'o.W' throws ArgumentException before anything is written.
    /// </summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key,
        double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!IsOptional(key)) throw new ArgumentException("不是带伴随开关的字段。", nameof(key));
        if (value is { } number) values[key] = new TemplateNumberValue(number);
        values[SetId(key)] = new TemplateBooleanValue(value.HasValue);
    }

    /// <summary>
    /// For each of hw, mt, sp and ob, adds '&lt;ref&gt;.src' = 'unrec' only when that key is
    /// absent; existing values stay untouched whatever they hold. Mutates the dictionary in place
    /// and returns the filled keys in that order, or an empty list. Example: values missing only
    /// sp.src gain sp.src = 'unrec', and the method returns ['sp.src'].
    /// </summary>
    public static IReadOnlyList<string> FillMissingSources(
        IDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var filled = new List<string>();
        foreach (var reference in SourcedReferenceKeys)
        {
            var key = reference + ".src";
            if (values.ContainsKey(key)) continue;
            values[key] = new TemplateEnumValue("unrec");
            filled.Add(key);
        }
        return filled;
    }

    /// <summary>
    /// Classifies an id; the first matching check wins. RecordConditions keys give Condition.
    /// id.log, res.lost, a kind's '.st' and its hidden fields give Record. Content texts, show
    /// toggles, preset and trace settings give Excluded. Everything else, unknown ids included,
    /// gives Geometry. Examples: 'hw.use' is Condition, 'fit.sig' is Record, 'us.obs' is Excluded,
    /// and 'o.W' or 'ob.w.set' is Geometry.
    /// </summary>
    public static EmbossToolEvidenceRole EvidenceRole(string id)
    {
        // Null becomes empty and the '.set' suffix is stripped, so a companion flag shares its
        // number's role.
        var key = BaseOf(id ?? "");
        if (RecordConditions.Any(c => c.Key == key)) return EmbossToolEvidenceRole.Condition;
        if (key is "id.log" or "res.lost" || EvidenceKinds.Any(k => key == k + ".st" ||
                RecordHiddenSuffixes.Any(s => key == k + "." + s)))
            return EmbossToolEvidenceRole.Record;
        if (RecordContentKeys.Contains(key) || ShowKeys.Contains(key) ||
            key is "preset" or "tr" or "tr.use" or "tr.keep")
            return EmbossToolEvidenceRole.Excluded;
        return EmbossToolEvidenceRole.Geometry;
    }

    /// <summary>
    /// Shared graphics catalogue. Graphic does a linear first-match search over it and returns null
    /// for an unknown key.
    /// </summary>
    public static IReadOnlyList<HandStampGraphicEntry> Graphics => HandStampTemplateDefinition.Graphics;
    public static HandStampGraphicEntry? Graphic(string key) =>
        Graphics.FirstOrDefault(g => g.Key == key);

    public static IReadOnlyList<string> AllRoles { get; } = new[] { PlateRole, RollerRole, YokeRole };

    /// <summary>
    /// Only 'S02' yields the two roller members. Any other value, including null or an unknown
    /// structure, yields the single plate, and StructureName and StructureSummary follow the same
    /// rule.
    /// </summary>
    public static IReadOnlyList<string> MembersOf(string structure) =>
        structure == "S02" ? new[] { RollerRole, YokeRole } : new[] { PlateRole };

    public static string StructureName(string structure) =>
        structure == "S02" ? "带握柄的圆柱纹理滚轮" : "平面压纹板";

    public static string StructureSummary(string structure) => structure == "S02"
        ? "roller 与 yoke 两个打印成员；轴、垫片与锁紧件另备（不打印）"
        : "一个连续打印成员 plate；纹理与板体同一实体";

    /// <summary>
    /// As in RoleDescription, PoseKeysOf and PoseParameter, the default arm covers 'plate' and any
    /// unrecognized role.
    /// </summary>
    public static string RoleName(string role) => role switch
    {
        RollerRole => "纹理滚筒",
        YokeRole => "叉架握柄",
        _ => "压纹板"
    };

    public static string RoleDescription(string role) => role switch
    {
        RollerRole => "圆柱基体、全部起伏纹理、贯通轴孔与两端材料一件",
        YokeRole => "左右叉臂、连接梁、握柄与轴孔融合的一件",
        _ => "板体与全部凸纹或凹纹融合的一件"
    };

    /// <summary>
    /// The first entry of each list is the fallback PoseKey uses, and it equals the default
    /// Parameters gives that role's pose choice (flat, axis, flat).
    /// </summary>
    public static IReadOnlyList<string> PoseKeysOf(string role) => role switch
    {
        RollerRole => new[] { "axis", "lay" },
        YokeRole => new[] { "flat", "stand" },
        _ => new[] { "flat", "flip", "side" }
    };

    public static string PoseParameter(string role) => role switch
    {
        RollerRole => "out.rp",
        YokeRole => "out.yp",
        _ => "out.pose"
    };

    /// <summary>
    /// The pose is normalized through PoseKey first, so an unknown pose is named as the role's
    /// first pose. The roller and yoke arms come before the plate's 'flip' and 'side' arms, and an
    /// unknown role is named like a plate.
    /// </summary>
    public static string PoseName(string role, string pose) => (role, PoseKey(role, pose)) switch
    {
        (RollerRole, "lay") => "轴线水平",
        (RollerRole, _) => "轴线竖直（端面贴床）",
        (YokeRole, "stand") => "握柄朝上立放",
        (YokeRole, _) => "叉架平放（侧面贴床）",
        (_, "flip") => "工作面贴床",
        (_, "side") => "侧立（绕 X 轴 90°）",
        _ => "底面贴床（工作面朝上）"
    };

    /// <summary>
    /// A null or unknown pose falls back to the role's first key: PoseKey('roller', 'flat') returns
    /// 'axis'.
    /// </summary>
    public static string PoseKey(string role, string pose)
    {
        var keys = PoseKeysOf(role);
        return keys.Contains(pose) ? pose : keys[0];
    }

    /// <summary>
    /// Builds the output orientation from a fixed matrix m, chosen by role and normalized pose,
    /// followed by a turn of rotationDegrees about Z. Col(j) rotates the x and y parts of column j
    /// and keeps z, so the frame is Rz·m with a zero origin. Example: plate 'flat' at 90° gives c =
    /// 0, s = 1 and the columns (0,1,0), (−1,0,0), (0,0,1).
    /// </summary>
    public static CadRigidPose PoseFrame(string role, string pose, double rotationDegrees)
    {
        // A NaN or infinite angle becomes 0 instead of turning every frame component into NaN.
        var angle = double.IsFinite(rotationDegrees) ? rotationDegrees * Math.PI / 180 : 0;
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        // The matrices are written row by row, and Col reads their columns. Roller 'axis' is a
        // quarter turn about Y with first column (0,0,1). Yoke 'stand' and plate 'side' share a
        // quarter turn about X, and plate 'flip' is a half turn about X. The arms test the raw
        // role, so an unknown role gets the identity even for 'flip'.
        var m = (role, PoseKey(role, pose)) switch
        {
            (RollerRole, "axis") => new double[,] { { 0, 0, -1 }, { 0, 1, 0 }, { 1, 0, 0 } },
            (YokeRole, "stand") or (PlateRole, "side") =>
                new double[,] { { 1, 0, 0 }, { 0, 0, -1 }, { 0, 1, 0 } },
            (PlateRole, "flip") => new double[,] { { 1, 0, 0 }, { 0, -1, 0 }, { 0, 0, -1 } },
            _ => new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }
        };
        CadVector3 Col(int j) =>
            new(c * m[0, j] - s * m[1, j], s * m[0, j] + c * m[1, j], m[2, j]);
        return new CadRigidPose(CadVector3.Zero, Col(0), Col(1), Col(2));
    }

    /// <summary>
    /// The default arm names 'press' and any unknown process.
    /// </summary>
    public static string ProcessName(string process) => process switch
    {
        "install" => "安装与拆卸",
        "spin" => "转动一周",
        "roll" => "滚压过程",
        _ => "平板压入与抬起"
    };

    /// <summary>
    /// Font, glyph-class and text-slot helpers forward unchanged to HandStampTemplateDefinition, so
    /// both templates follow one text-slot convention.
    /// </summary>
    public static string FontFamily(string font) => HandStampTemplateDefinition.FontFamily(font);
    public static int FontStyleIndex(string font) => HandStampTemplateDefinition.FontStyleIndex(font);
    public static string ReferenceClass(System.Text.Rune rune) =>
        HandStampTemplateDefinition.ReferenceClass(rune);
    public static string MainSlot(int line) => HandStampTemplateDefinition.MainSlot(line);
    public static string ReferenceSlot(int line, string referenceClass) =>
        HandStampTemplateDefinition.ReferenceSlot(line, referenceClass);
    public static int SlotLine(string slot) => HandStampTemplateDefinition.SlotLine(slot);
    public static string SlotText(string slot, string lineText) =>
        HandStampTemplateDefinition.SlotText(slot, lineText);
    public static IReadOnlySet<string> LineSlots(int line, string text) =>
        HandStampTemplateDefinition.LineSlots(line, text);

    /// <summary>
    /// The registered presets; CreatePreset rejects any other id. PresetName, PresetSummary,
    /// PresetAliases and PresetStructure fall back to P01 or S01 for unregistered ids, and
    /// PresetBudget returns an empty list for them.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } =
        new[] { RecommendedPresetId, "P02", "P03", "P04" };

    public static IReadOnlyList<string> FamilyAliases { get; } = new[]
    {
        "压纹板与纹理滚轮", "压纹板", "纹理板", "纹理滚轮", "压花滚轮", "texture roller",
        "embossing plate"
    };

    public static string PresetName(string presetId) => presetId switch
    {
        "P02" => "平面重复凹纹板",
        "P03" => "周期凸点手柄滚轮",
        "P04" => "非对称凹纹与跨缝滚轮",
        _ => "平面凸纹图案板"
    };

    /// <summary>
    /// The numbers agree with the presets. P03's C0 ≈ 100.53 is 2π·16. P04's groove radius 15.2 is
    /// R0 − a = 16 − 0.8. P02's residual 2.2 is t − a = 3 − 0.8.
    /// </summary>
    public static string PresetSummary(string presetId) => presetId switch
    {
        "P02" => "板 80×60×3、R3 · 凹深 0.8、平区残厚 2.2 · 6 列×4 行、节距 12 · 单元为开放“>”折线、线宽 1.2 · 24 个语义单元",
        "P03" => "R0 16、B 40、凸高 1 · 两端边带 2 · 轴向 6 列、圆周 12 行共 72 个 ⌀3 凸点 · roller＋yoke，另备轴紧固组 · 展开长 C0≈100.53 不是打印件外形",
        "P04" => "机械基础同 P03 · 凹深 0.8、沟底半径 15.2 · 正读“JS→7”字高 5 放在展开稿圆周中部 · 一条开放线跨过 0／C0 接缝（同一源对象）",
        _ => "板 70×50×3、R3 · 圆心 (−18,0) 半径 6 的圆形凸纹＋向右箭头，凸高 0.8 · 两图案都是独立实心区域 · 用于核对正读、工作面镜像与理想印迹朝向"
    };

    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "P02" => new[] { "平板", "凹纹", "阵列", "重复", "折线" },
        "P03" => new[] { "滚轮", "凸点", "周期", "手柄" },
        "P04" => new[] { "滚轮", "凹纹", "跨缝", "文字", "JS→7", "非对称" },
        _ => new[] { "平板", "凸纹", "箭头", "圆点", "非对称" }
    };

    /// <summary>
    /// Only P03 and P04 are roller presets; CreatePreset writes this result into 'style'.
    /// </summary>
    public static string PresetStructure(string presetId) =>
        presetId is "P03" or "P04" ? "S02" : "S01";

    /// <summary>
    /// Each row pairs a flow key with a preset id. The 'repeat' key is not a member role, unlike
    /// 'plate' and 'roller'.
    /// </summary>
    public static IReadOnlyList<EmbossToolQuickFlow> QuickFlows { get; } = new EmbossToolQuickFlow[]
    {
        new(PlateRole, "平面纹理板", "单图或矩形阵列 → 平板成员 plate；凸纹或凹纹", RecommendedPresetId),
        new("repeat", "重复图案", "单元＋数量＋节距；数量与节距是权威，越界不偷删", "P02"),
        new(RollerRole, "手柄滚轮", "roller＋yoke 两件打印；轴、垫片、锁紧件另备", "P03")
    };

    /// <summary>
    /// Expected bounding sizes per member, plus a 'kit' entry for roller presets; unknown ids give
    /// an empty list. The figures match the preset values. P01's 3.8 is t 3 + raised a 0.8. P02
    /// stays at t 3 because its texture is cut in. P03's roller 34 is 2·(16 + 1). P04's roller 32
    /// is 2·R0 with a cut-in texture. The yoke's 47.2 is B + 2ga + 2tf = 40 + 1.2 + 6.
    /// </summary>
    public static IReadOnlyList<(string, IReadOnlyList<double>)> PresetBudget(string presetId) =>
        presetId switch
        {
            RecommendedPresetId => new (string, IReadOnlyList<double>)[]
            {
                (PlateRole, new[] { 70.0, 50.0, 3.8 })
            },
            "P02" => new (string, IReadOnlyList<double>)[]
            {
                (PlateRole, new[] { 80.0, 60.0, 3.0 })
            },
            "P03" => new (string, IReadOnlyList<double>)[]
            {
                (RollerRole, new[] { 40.0, 34.0, 34.0 }),
                (YokeRole, new[] { 47.2, 68.0, 8.0 }),
                ("kit", new[] { 47.2, 79.0, 34.0 })
            },
            "P04" => new (string, IReadOnlyList<double>)[]
            {
                (RollerRole, new[] { 40.0, 32.0, 32.0 }),
                (YokeRole, new[] { 47.2, 67.0, 8.0 }),
                ("kit", new[] { 47.2, 77.0, 32.0 })
            },
            _ => Array.Empty<(string, IReadOnlyList<double>)>()
        };

    /// <summary>
    /// Defaults mean the recommended preset, not the bare descriptor defaults; CreateBase returns
    /// those.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        CreatePreset(RecommendedPresetId);

    /// <summary>
    /// Builds a fresh dictionary mapping every descriptor id to its default with ordinal keys, so
    /// callers can mutate it freely.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateBase() =>
        Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// Starts from CreateBase, records the preset id, sets style from PresetStructure and switches
    /// on the drawn art layer. It then overlays the preset's own values and stores its items,
    /// serialized by EmbossToolParameterResolver.FormatItems, as i.items text. Values a preset does
    /// not set keep their defaults, so the roller presets keep the default plate outline fields.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Membership is checked first, so the default branch of the switch can only be P04. A null
        // id fails Contains and throws the same ArgumentException.
        if (!PresetIds.Contains(presetId))
            throw new ArgumentException("未登记的 F32 预设。", nameof(presetId));
        var values = CreateBase();
        values["preset"] = new TemplateTextValue(presetId);
        Set(values, ("style", PEnum(PresetStructure(presetId))), ("i.on", PBool(true)),
            ("i.src", PEnum("draw")));
        switch (presetId)
        {
            case RecommendedPresetId:
                // The plate presets move mt.cy and sp.cy from the table's 60 to 0.
                Set(values, ("o.W", PNum(70)), ("o.H", PNum(50)), ("o.rc", PNum(3)),
                    ("k.t", PNum(3)), ("k.a", PNum(0.8)), ("k.pol", PEnum("pos")),
                    ("mv.proc", PEnum("press")), ("mv.p", PNum(0.4)), ("mt.cy", PNum(0)),
                    ("sp.cy", PNum(0)));
                values["i.items"] = new TemplateTextValue(
                    EmbossToolParameterResolver.FormatItems(P01Items()));
                return values;
            case "P02":
                // Cut-in repeated chevron: negative polarity, array on with 6 × 4 cells at a pitch
                // of 12, and line width YokeEdgeMin 1.2.
                Set(values, ("o.W", PNum(80)), ("o.H", PNum(60)), ("o.rc", PNum(3)),
                    ("k.t", PNum(3)), ("k.a", PNum(0.8)), ("k.pol", PEnum("neg")),
                    ("k.w", PNum(YokeEdgeMin)), ("ar.on", PBool(true)), ("ar.nx", PNum(6)),
                    ("ar.ny", PNum(4)), ("ar.px", PNum(12)), ("ar.py", PNum(12)),
                    ("ar.ox", PNum(0)), ("ar.oy", PNum(0)), ("mv.proc", PEnum("press")),
                    ("mv.p", PNum(0.4)), ("mt.cy", PNum(0)), ("sp.cy", PNum(0)));
                values["i.items"] = new TemplateTextValue(
                    EmbossToolParameterResolver.FormatItems(P02Items()));
                return values;
            case "P03":
                // Periodic raised dots: 6 axial columns at pitch 6 times 12 around the
                // circumference gives the 72 dots in the summary. With C0 ≈ 100.53, the
                // circumferential pitch is about 8.38.
                Set(values, ("k.a", PNum(1)), ("k.pol", PEnum("pos")), ("r.R0", PNum(16)),
                    ("r.B", PNum(40)), ("r.band", PNum(2)), ("cy.on", PBool(true)),
                    ("cy.nx", PNum(6)), ("cy.nth", PNum(12)), ("cy.px", PNum(6)),
                    ("cy.ox", PNum(0)), ("mv.proc", PEnum("roll")), ("mv.p", PNum(0.4)));
                values["i.items"] = new TemplateTextValue(
                    EmbossToolParameterResolver.FormatItems(P03Items()));
                return values;
            default:
                // t1.y 50.2655 is π·16, half of C0, which places the text mid-circumference on the
                // unrolled sheet. cy.on is not set here, so it stays off.
                Set(values, ("k.a", PNum(0.8)), ("k.pol", PEnum("neg")),
                    ("k.w", PNum(YokeEdgeMin)), ("r.R0", PNum(16)), ("r.B", PNum(40)),
                    ("r.band", PNum(2)), ("t1.on", PBool(true)), ("t1.s", PText("JS→7")),
                    ("t1.h", PNum(5)), ("t1.x", PNum(0)), ("t1.y", PNum(50.2655)),
                    ("mv.proc", PEnum("roll")), ("mv.p", PNum(0.4)));
                values["i.items"] = new TemplateTextValue(
                    EmbossToolParameterResolver.FormatItems(P04Items()));
                return values;
        }
    }

    /// <summary>
    /// A filled dot of radius 6 at (−18, 0) and a seven-point arrow from x −4 to 20, both using the
    /// nonzero fill rule. The dot's rightmost x is −12, so the two shapes stay apart.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> P01Items() => new[]
    {
        CookieCutterItem.Fill("draw/dot", "draw",
            new IEnumerable<CookieCutterPoint>[] { Circle(-18, 0, 6) }, "nonzero"),
        CookieCutterItem.Fill("draw/arrow", "draw", new IEnumerable<CookieCutterPoint>[]
        {
            new CookieCutterPoint[]
            {
                new(-4, -2), new(12, -2), new(12, -6), new(20, 0), new(12, 6), new(12, 2),
                new(-4, 2)
            }
        }, "nonzero")
    };

    /// <summary>
    /// One three-point '&gt;' spanning 6 × 6 around the origin; P02 switches on the array that
    /// repeats it.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> P02Items() => new[]
    {
        CookieCutterItem.Line("draw/chev", "draw",
            new CookieCutterPoint[] { new(-3, -3), new(3, 0), new(-3, 3) }, false, null, null)
    };

    /// <summary>
    /// Radius 1.5 gives the ⌀3 dot named in the P03 summary; Circle produces 40 points for it.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> P03Items() => new[]
    {
        CookieCutterItem.Fill("draw/dot", "draw",
            new IEnumerable<CookieCutterPoint>[] { Circle(0, 0, 1.5) }, "nonzero")
    };

    /// <summary>
    /// The line runs from y = C0 − 3 to C0 + 3, where C0 = 2π·16 ≈ 100.530964915, so it crosses the
    /// 0/C0 seam.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> P04Items() => new[]
    {
        CookieCutterItem.Line("draw/seam", "draw",
            new CookieCutterPoint[] { new(-10, 97.530964915), new(10, 103.530964915) }, false,
            null, null)
    };

    /// <summary>
    /// Polygonal circle whose vertex count keeps the chord sagitta near 0.005. A chord with sagitta
    /// s on radius r spans 2·acos(1 − s/r), so π / acos(1 − s/r) segments are needed, rounded up to
    /// a multiple of 4 and at least 24. Example r = 6: acos(0.999167) ≈ 0.0408, and 3.1416 / 0.0408
    /// ≈ 77 rounds up to 80 points.
    /// </summary>
    private static CookieCutterPoint[] Circle(double cx, double cy, double r)
    {
        var sagitta = 0.005;
        // Max(−1, …) keeps Acos in range when r is below half the sagitta, including r = 0, where
        // the ratio is infinite. That case gives acos = π, one segment, and the 24-point floor.
        var count = Math.Max(24,
            4 * (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1, 1 - sagitta / r)) / 4));
        var points = new CookieCutterPoint[count];
        for (var i = 0; i < count; i++)
        {
            // The half-step offset centres each vertex in its angular slot. Because count is a
            // multiple of 4, no vertex lands on 0°, 90°, 180° or 270°.
            var angle = (i + 0.5) * 2 * Math.PI / count;
            // Coordinates are rounded to 5 decimals through Fixed.
            points[i] = new CookieCutterPoint(Fixed(cx + r * Math.Cos(angle), 5),
                Fixed(cy + r * Math.Sin(angle), 5));
        }
        return points;
    }

    /// <summary>
    /// Applies changes in order, so a key listed twice ends with its last value; missing keys are
    /// added as well as existing ones replaced.
    /// </summary>
    private static void Set(Dictionary<string, TemplateParameterValue> values,
        params (string Key, TemplateParameterValue Value)[] changes)
    {
        foreach (var (key, value) in changes) values[key] = value;
    }

    private static TemplateNumberValue PNum(double v) => new(v);
    private static TemplateEnumValue PEnum(string v) => new(v);
    private static TemplateBooleanValue PBool(bool v) => new(v);
    private static TemplateTextValue PText(string v) => new(v);

    /// <summary>
    /// Rounds by formatting with the 'F' specifier in the invariant culture and parsing back, which
    /// yields the double nearest the printed decimal. Example: Fixed(100.530964915, 5) gives
    /// 100.53096.
    /// </summary>
    public static double Fixed(double value, int digits) => double.Parse(
        value.ToString("F" + digits.ToString(System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Each condition row holds a key, label, group and four flags. The flags follow EvidenceKinds
    /// order (ck, pr, fit, us), as the pr., fit. and us. rows show by setting only their own kind's
    /// flag; RecordKeys filters through In. Lazy defers building until RecordConditions is first
    /// read and, in its default mode, builds once even under concurrent access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<EmbossToolRecordCondition>> LazyConditions = new(
        () => new EmbossToolRecordCondition[]
        {
            new("geo.plate", "压纹板几何（制造签名）", "几何身份", true, true, true, true),
            new("geo.roller", "纹理滚筒几何（制造签名）", "几何身份", true, true, true, true),
            new("geo.yoke", "叉架握柄几何（制造签名）", "几何身份", true, true, true, false),
            new("x.tool", "工具基体（板外形与板厚，或 R0、B、轴孔）、极性与深度", "工具", true, false,
                true, true),
            new("x.content", "纹理内容（条目身份与摘要、布局、线宽、两行文字原文与字体、字高、位置、字距）",
                "纹理", true, false, true, true),
            new("x.rep", "重复与接缝（阵列或周期、相位、空白接缝带）", "纹理", true, false, true, true),
            new("x.yoke", "叉架（净距、臂厚、径向余量、孔径、梁与握柄）", "叉架", true, false, true,
                false),
            new("x.chk", "检查条件（安全边距、最小残厚、边带、最小径向材料、目标节距）", "检查条件", true,
                false, false, false),
            new("hw.use", "采用另备件", "硬件", true, false, true, false),
            new("hw.src", "另备件来源", "硬件", true, false, true, false),
            new("x.hw", "轴径、长度、轴头、垫片、螺母与直径误差", "硬件", true, false, true, false),
            new("x.ax", "轴向诊断位移与误差", "硬件", true, false, false, false),
            new("mt.use", "采用材料试片", "材料", true, false, false, true),
            new("mt.src", "材料来源", "材料", true, false, false, true),
            new("x.mt", "材料范围与厚度", "材料", true, false, false, true),
            new("sp.use", "采用刚性支承", "支承", true, false, false, true),
            new("sp.src", "支承来源", "支承", true, false, false, true),
            new("x.sp", "支承范围、高度与误差", "支承", true, false, false, true),
            new("ob.use", "采用参考障碍", "参考", true, false, false, false),
            new("ob.src", "参考障碍来源", "参考", true, false, false, false),
            new("x.ob", "参考障碍位置、尺寸与误差", "参考", true, false, false, false),
            new("x.mv", "过程（计划压入量、接近高度、行程、运动半径）", "过程", true, false, false,
                true),
            new("x.fx", "人工测试夹具", "测试条件", true, true, true, true),
            new("x.out", "输出姿态与转角", "打印条件", true, true, false, false),
            new("pr.mat", "打印材料", "打印条件", false, true, false, false),
            new("pr.dev", "打印设备", "打印条件", false, true, false, false),
            new("pr.proc", "打印工艺（喷嘴、层高、打印方向、壁数、填充、支撑）", "打印条件", false, true,
                false, false),
            new("fit.hw", "实际轴件与紧固件（规格、实测）", "装配条件", false, false, true, false),
            new("fit.how", "安装与锁紧方式、轴向自由量", "装配条件", false, false, true, false),
            new("us.mat", "实际材料与厚度", "使用条件", false, false, false, true),
            new("us.how", "压入／滚动方式与次数", "使用条件", false, false, false, true),
            new("us.clean", "脱模与清洁方式", "使用条件", false, false, false, true)
        });

    /// <summary>
    /// Every read returns the same list built on first access.
    /// </summary>
    public static IReadOnlyList<EmbossToolRecordCondition> RecordConditions => LazyConditions.Value;

    /// <summary>
    /// Keys of the conditions whose In(kind) holds, in declaration order.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind) =>
        RecordConditions.Where(c => c.In(kind)).Select(c => c.Key).ToArray();

    public static IReadOnlyList<string> RecordNotIn { get; } = new[]
    {
        "相机、视图（整体、工作面、底面、剖面、展开、正常装配、分件）、参考显隐、过程进度、选择、尺寸层",
        "设备选择（输出时另判）",
        "休眠字段（关闭的图案层与文字行、非当前结构的字段、未采用参考的数值、来源未知的尺寸）"
    };

    public static IReadOnlyList<string> LegacyMissingKeys { get; } = new[] { "x.mt" };

    /// <summary>
    /// Issues are built on the first read of Issues, like RecordConditions.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<EmbossToolIssueSpec>> LazyIssues = new(BuildIssues);

    public static IReadOnlyList<EmbossToolIssueSpec> Issues => LazyIssues.Value;

    /// <summary>
    /// Returns the first ordinal match by code, or null when the code is unknown.
    /// </summary>
    public static EmbossToolIssueSpec? Issue(string code) =>
        Issues.FirstOrDefault(i => i.Code == code);

    /// <summary>
    /// Strict lookup: null throws ArgumentNullException, and an unregistered code throws
    /// ArgumentException naming that code. Example: 'fitHit' returns 'N-EMB-FIT-HIT'.
    /// </summary>
    public static string NativeCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return Issue(code)?.NativeCode
            ?? throw new ArgumentException("未登记的 F32 问题码：" + code, nameof(code));
    }

    /// <summary>
    /// Chooses where an issue is shown. A registered code other than 'range' uses its own tab and
    /// group, with two exceptions. A text1 issue for a 't2.' field moves to text2, and a 'shape'
    /// group becomes 'roller' when roller is true. 'range' and unknown codes use the field's
    /// FieldPlace, otherwise ('mold', 'status'). Examples: ('txtLong', 't2.s') gives ('shape',
    /// 'text2'); ('range', 'k.a') gives ('shape', 'pol').
    /// </summary>
    public static (string Page, string Section) IssuePlace(string code, string? field, bool roller = false)
    {
        var issue = Issue(code);
        // 'range' skips its own registered place and goes to the field's place instead.
        if (issue is not null && issue.Code != "range")
        {
            if (field is not null && field.StartsWith("t2.", StringComparison.Ordinal) &&
                issue.Group == "text1")
                return ("shape", "text2");
            return (issue.Tab, roller && issue.Group == "shape" ? RollerRole : issue.Group);
        }
        if (field is not null && FieldPlace(field) is { } place) return place;
        return ("mold", "status");
    }

    /// <summary>
    /// Each row holds code, native code, level (error, warn or info), tab, group, related field and
    /// owner; IssueTag supplies the short tag. Every row has owner 'core' except svgAdopt, which is
    /// 'ui'.
    /// </summary>
    private static IReadOnlyList<EmbossToolIssueSpec> BuildIssues()
    {
        (string Code, string Native, string Level, string Tab, string Group, string? Field,
            string Owner)[] rows =
        {
            ("outerOverlap", "N-EMB-OUTER-OVERLAP", "error", "shape", "shape", "o.src", "core"),
            ("outerNone", "N-EMB-OUTER-NONE", "error", "shape", "shape", "o.src", "core"),
            ("outerHoles", "N-EMB-OUTER-HOLES", "error", "shape", "shape", "o.src", "core"),
            ("outerMulti", "N-EMB-OUTER-MULTI", "error", "shape", "shape", "o.src", "core"),
            ("outerSelfX", "N-EMB-OUTER-SELF-X", "error", "shape", "shape", "o.src", "core"),
            ("txtLong", "N-EMB-TXT-LONG", "error", "shape", "text1", "t1.s", "core"),
            ("glyphMissing", "N-EMB-GLYPH-MISSING", "error", "shape", "text1", "t1.s", "core"),
            ("textEmpty", "N-EMB-TEXT-EMPTY", "info", "shape", "text1", "t1.s", "core"),
            ("noTexture", "N-EMB-NO-TEXTURE", "warn", "shape", "src", "t1.s", "core"),
            ("contentOut", "N-EMB-CONTENT-OUT", "error", "shape", "place", "i.dx", "core"),
            ("marginIn", "N-EMB-MARGIN-IN", "warn", "shape", "margin", "k.m", "core"),
            ("marginAll", "N-EMB-MARGIN-ALL", "warn", "shape", "margin", "k.m", "core"),
            ("lineThin", "N-EMB-LINE-THIN", "warn", "shape", "stroke", "k.w", "core"),
            ("artOverlap", "N-EMB-ART-OVERLAP", "info", "shape", "src", "i.src", "core"),
            ("residNone", "N-EMB-RESID-NONE", "error", "shape", "pol", "k.a", "core"),
            ("residThin", "N-EMB-RESID-THIN", "warn", "shape", "pol", "k.a", "core"),
            ("grooveIsland", "N-EMB-GROOVE-ISLAND", "info", "shape", "pol", null, "core"),
            ("boreCut", "N-EMB-BORE-CUT", "error", "shape", "pol", "k.a", "core"),
            ("boreBig", "N-EMB-BORE-BIG", "error", "mold", YokeRole, "r.db", "core"),
            ("wallThin", "N-EMB-WALL-THIN", "warn", "shape", "pol", "k.a", "core"),
            ("bandIn", "N-EMB-BAND-IN", "warn", "shape", RollerRole, "r.band", "core"),
            ("arrayOut", "N-EMB-ARRAY-OUT", "error", "art", "array", "ar.nx", "core"),
            ("arrayClip", "N-EMB-ARRAY-CLIP", "info", "art", "array", "ar.nx", "core"),
            ("unitOverlap", "N-EMB-UNIT-OVERLAP", "warn", "art", "array", "cy.px", "core"),
            ("seamOverlap", "N-EMB-SEAM-OVERLAP", "warn", "art", "seam", "cy.nth", "core"),
            ("seamBlank", "N-EMB-SEAM-BLANK", "info", "art", "seam", "r.seam", "core"),
            ("seamBreak", "N-EMB-SEAM-BREAK", "warn", "art", "seam", "r.ph", "core"),
            ("pitchTarget", "N-EMB-PITCH-TARGET", "warn", "art", "cyl", "cy.tpu", "core"),
            ("yokeBad", "N-EMB-YOKE-BAD", "error", "mold", YokeRole, "y.df", "core"),
            ("yokeThin", "N-EMB-YOKE-THIN", "warn", "mold", YokeRole, "y.df", "core"),
            ("hwOff", "N-EMB-HW-OFF", "info", "mold", "hw", null, "core"),
            ("hwUnk", "N-EMB-HW-UNK", "warn", "mold", "hw", "hw.ds", "core"),
            ("demoHw", "N-EMB-DEMO-HW", "info", "mold", "hw", "hw.ds", "core"),
            ("fitHit", "N-EMB-FIT-HIT", "error", "mold", "fit", "r.db", "core"),
            ("fitPoss", "N-EMB-FIT-POSS", "warn", "mold", "fit", "r.db", "core"),
            ("fitPTouch", "N-EMB-FIT-PTOUCH", "info", "mold", "fit", "r.db", "core"),
            ("fitTouch", "N-EMB-FIT-TOUCH", "info", "mold", "fit", "r.db", "core"),
            ("axHit", "N-EMB-AX-HIT", "error", "mold", "fit", "hw.ax", "core"),
            ("axPoss", "N-EMB-AX-POSS", "warn", "mold", "fit", "hw.ax", "core"),
            ("axPTouch", "N-EMB-AX-PTOUCH", "info", "mold", "fit", "hw.ax", "core"),
            ("axTouch", "N-EMB-AX-TOUCH", "info", "mold", "fit", "hw.ax", "core"),
            ("axFace", "N-EMB-AX-FACE", "info", "mold", "fit", "hw.ax", "core"),
            ("smoothShort", "N-EMB-SMOOTH-SHORT", "warn", "mold", "hw", "hw.Ls", "core"),
            ("threadShort", "N-EMB-THREAD-SHORT", "warn", "mold", "hw", "hw.L", "core"),
            ("shaftShort", "N-EMB-SHAFT-SHORT", "error", "mold", "hw", "hw.L", "core"),
            ("seatNone", "N-EMB-SEAT-NONE", "warn", "mold", "hw", "hw.wd", "core"),
            ("headThrough", "N-EMB-HEAD-THROUGH", "error", "mold", "hw", "hw.dh", "core"),
            ("nutThrough", "N-EMB-NUT-THROUGH", "error", "mold", "hw", "hw.nf", "core"),
            ("nutCorner", "N-EMB-NUT-CORNER", "warn", "mold", "hw", "hw.nf", "core"),
            ("nutGap", "N-EMB-NUT-GAP", "error", "mold", "hw", "hw.wi", "core"),
            ("headGap", "N-EMB-HEAD-GAP", "error", "mold", "hw", "hw.wi", "core"),
            ("headBlock", "N-EMB-HEAD-BLOCK", "error", "mold", "hw", "hw.dir", "core"),
            ("headTouch", "N-EMB-HEAD-TOUCH", "info", "mold", "hw", "hw.dir", "core"),
            ("spinBlock", "N-EMB-SPIN-BLOCK", "error", "mold", YokeRole, "y.gr", "core"),
            ("spinTouch", "N-EMB-SPIN-TOUCH", "info", "mold", YokeRole, "y.gr", "core"),
            ("matOff", "N-EMB-MAT-OFF", "info", "mold", "mat", null, "core"),
            ("matUnk", "N-EMB-MAT-UNK", "warn", "mold", "mat", "mt.D", "core"),
            ("matOut", "N-EMB-MAT-OUT", "warn", "mold", "mat", "mt.d", "core"),
            ("demoMat", "N-EMB-DEMO-MAT", "info", "mold", "mat", "mt.D", "core"),
            ("pBg", "N-EMB-P-BG", "warn", "mold", "proc", "mv.p", "core"),
            ("pFlush", "N-EMB-P-FLUSH", "info", "mold", "proc", "mv.p", "core"),
            ("pThrough", "N-EMB-P-THROUGH", "warn", "mold", "proc", "mv.p", "core"),
            ("supUnk", "N-EMB-SUP-UNK", "warn", "mold", "sup", "sp.z", "core"),
            ("supHit", "N-EMB-SUP-HIT", "error", "mold", "sup", "sp.z", "core"),
            ("supPoss", "N-EMB-SUP-POSS", "warn", "mold", "sup", "sp.ez", "core"),
            ("supPTouch", "N-EMB-SUP-PTOUCH", "info", "mold", "sup", "sp.ez", "core"),
            ("supTouch", "N-EMB-SUP-TOUCH", "info", "mold", "sup", "sp.z", "core"),
            ("supOut", "N-EMB-SUP-OUT", "info", "mold", "sup", "sp.w", "core"),
            ("obHit", "N-EMB-OB-HIT", "error", "mold", "obs", "ob.z", "core"),
            ("obPoss", "N-EMB-OB-POSS", "warn", "mold", "obs", "ob.ez", "core"),
            ("obPTouch", "N-EMB-OB-PTOUCH", "info", "mold", "obs", "ob.ez", "core"),
            ("obTouch", "N-EMB-OB-TOUCH", "info", "mold", "obs", "ob.z", "core"),
            ("refUnk", "N-EMB-REF-UNK", "warn", "mold", "obs", "ob.x", "core"),
            ("procInput", "N-EMB-PROC-INPUT", "warn", "mold", "proc", "mv.n", "core"),
            ("def90", "N-EMB-DEF90", "info", "shape", "shape", null, "core"),
            ("realUnverified", "N-EMB-REAL-UNVERIFIED", "info", "mold", "status", null, "core"),
            ("geoRule", "N-EMB-GEO-RULE", "error", "mold", "status", null, "core"),
            ("meshInvalid", "N-EMB-MESH-INVALID", "error", "mold", "status", null, "core"),
            ("libMissing", "N-EMB-LIB-MISSING", "error", "shape", "shape", "o.src", "core"),
            ("srcMissing", "N-EMB-SRC-MISSING", "error", "shape", "src", "o.src", "core"),
            ("svgAdopt", "N-EMB-SVG-ADOPT", "warn", "shape", "src", null, "ui"),
            ("spike", "N-EMB-SPIKE", "warn", "shape", "shape", "o.src", "core"),
            ("edgeBudget", "N-EMB-EDGE-BUDGET", "error", "shape", "src", null, "core"),
            ("island", "N-EMB-ISLAND", "error", "mold", "status", null, "core"),
            ("memberMissing", "N-EMB-MEMBER-MISSING", "error", "mold", "status", null, "core"),
            ("internal", "N-EMB-INTERNAL", "error", "mold", "status", null, "core"),
            ("range", "N-EMB-RANGE", "error", "shape", "shape", null, "core")
        };
        // IssueTag returns an empty string for a code it lacks, so a new row needs its own arm
        // there to receive a tag.
        return rows.Select(r => new EmbossToolIssueSpec(r.Code, r.Native, r.Level, r.Tab,
            r.Group, r.Field, IssueTag(r.Code), r.Owner)).ToArray();
    }

    private static string IssueTag(string code) => code switch
    {
        "outerSelfX" => "外环自交",
        "outerMulti" => "多个外环",
        "outerHoles" => "外形含孔",
        "outerOverlap" => "外环重叠",
        "spike" => "可能的毛刺",
        "glyphMissing" => "缺字",
        "txtLong" => "文字过长",
        "textEmpty" => "空行",
        "artOverlap" => "纹理重叠",
        "contentOut" => "纹理越界",
        "marginIn" => "进入安全边距",
        "marginAll" => "边距带占满",
        "lineThin" => "细线",
        "noTexture" => "没有纹理",
        "residNone" => "凹纹穿底",
        "residThin" => "残厚偏薄",
        "grooveIsland" => "槽内材料岛",
        "boreBig" => "轴孔过大",
        "boreCut" => "纹理切到轴孔",
        "wallThin" => "径向材料偏薄",
        "bandIn" => "进入端部边带",
        "arrayOut" => "阵列越界",
        "arrayClip" => "已裁切到工作区",
        "unitOverlap" => "单元重叠",
        "seamOverlap" => "跨缝重叠",
        "seamBlank" => "空白接缝带",
        "seamBreak" => "接缝不连续",
        "pitchTarget" => "目标节距不符",
        "yokeBad" => "叉架不成立",
        "yokeThin" => "叉臂孔周偏薄",
        "hwOff" => "另备件未采用",
        "hwUnk" => "另备件未知",
        "demoHw" => "示例轴紧固组",
        "fitHit" => "配合确定穿插",
        "fitPoss" => "配合可能穿插",
        "fitPTouch" => "配合可能接触",
        "fitTouch" => "配合零间隙",
        "axHit" => "端面穿插",
        "axPoss" => "端面可能穿插",
        "axPTouch" => "端面可能接触",
        "axTouch" => "端面名义接触",
        "axFace" => "端面共高未接触",
        "smoothShort" => "光滑段不够",
        "threadShort" => "螺纹占位不足",
        "shaftShort" => "轴太短",
        "seatNone" => "垫片无承压",
        "headThrough" => "轴头挡不住",
        "nutThrough" => "螺母零承托",
        "nutCorner" => "螺母只有角部承托",
        "nutGap" => "螺母未落座",
        "headGap" => "轴头未落座",
        "headTouch" => "轴头零间隙穿孔",
        "headBlock" => "穿轴顺序不支持",
        "spinBlock" => "全周受阻",
        "spinTouch" => "纹理贴梁",
        "matOff" => "材料未采用",
        "matUnk" => "材料未知",
        "matOut" => "超出材料范围",
        "demoMat" => "示例材料",
        "pBg" => "背景也进入材料",
        "pFlush" => "基体共高",
        "pThrough" => "超过材料厚度",
        "supUnk" => "支承未知",
        "supHit" => "支承穿插",
        "supPoss" => "支承可能穿插",
        "supPTouch" => "支承可能接触",
        "supTouch" => "支承名义接触",
        "supOut" => "支承范围外",
        "obHit" => "参考障碍干涉",
        "obPoss" => "参考障碍可能干涉",
        "obPTouch" => "参考障碍可能接触",
        "obTouch" => "参考障碍名义接触",
        "refUnk" => "参考尺寸未知",
        "procInput" => "过程输入无效",
        "meshInvalid" => "网格不合法",
        "island" => "实体不相连",
        "memberMissing" => "缺少成员",
        "range" => "输入无效",
        "edgeBudget" => "超预算",
        "srcMissing" => "来源缺失",
        "svgAdopt" => "需要明确采用",
        "libMissing" => "外形缺失",
        "outerNone" => "没有外形",
        "def90" => "超默认推荐 90",
        "geoRule" => "生成规则未知",
        "internal" => "内部错误",
        "realUnverified" => "实物待验证",
        _ => ""
    };

    /// <summary>
    /// Each block key maps to a 'B-EMB-…' code and a message key.
    /// </summary>
    public static IReadOnlyList<EmbossToolBlockSpec> BlockCodes { get; } = new EmbossToolBlockSpec[]
    {
        new("edit2d", "B-EMB-EDIT2D-PENDING", "block.edit2d"),
        new("import", "B-EMB-IMPORT-PENDING", "block.import"),
        new("busy", "B-EMB-BUSY", "block.busy"),
        new("draft", "B-EMB-DRAFT", "block.draft"),
        new("stale", "B-EMB-STALE", "block.stale"),
        new("member", "B-EMB-MEMBER", "block.member"),
        new("identity", "B-EMB-IDENTITY", "block.identity"),
        new("device", "B-EMB-DEVICE", "block.device"),
        new("mesh", "B-EMB-MESH", "block.mesh"),
        new("boolean", "B-EMB-BOOLEAN", "block.boolean")
    };

    /// <summary>
    /// Returns the first match by key, or null for unknown keys.
    /// </summary>
    public static EmbossToolBlockSpec? Block(string key) =>
        BlockCodes.FirstOrDefault(b => b.Key == key);
}
