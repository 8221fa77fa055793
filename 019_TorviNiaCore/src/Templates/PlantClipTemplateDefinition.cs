/*
 * Holds the plant clip template's whole parameter schema as static data and derives the rest from
 * it. A private table of numeric fields gives each key its label, unit, default, range, optional
 * marker, step, role, part and applicable styles. The key lists, lookup sets, lookup helpers and
 * the descriptor sequence from Parameters all read that table. Choice lists, poses, presets and
 * evidence-record slots are built around it, and Definition materialises the descriptors once.
 * CreatePreset copies values out of Definition, and EvidenceRole sorts any parameter id into
 * condition, record, excluded content or geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>植物支撑夹模板的单一定义源：款式、数值字段、选项、输出姿态、典型款预设与佐证记录字段。</summary>
/// <remarks>
/// 选填量用派生键 <c>k.set</c> 表达用户是否给值，量本身始终保存有限的默认值。
/// </remarks>
public static class PlantClipTemplateDefinition
{
    // --- identity ---------------------------------------------------------------

    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const int EvidenceFormat = 1;
    public const int CheckRuleVersion = 1;

    /// <summary>
    /// Passed as the template id when Definition is built.
    /// </summary>
    public const string TemplateId = "garden.plant-clip";
    /// <summary>
    /// Passed as the generator id when Definition is built.
    /// </summary>
    public const string GeneratorId = "builtin.plant-clip";

    // 部件角色与选填量派生键后缀
    public const string BodyRole = "body";
    /// <summary>
    /// Members returns this role for every style except S03, and RoleName and PoseParameter branch
    /// on it; any other role string is treated as the body.
    /// </summary>
    public const string ClosureRole = "closure";
    /// <summary>
    /// SetId appends this suffix and IsSetId/BaseOf strip it, always with ordinal comparison, so
    /// "r.Dg" and "r.Dg.set" form a pair.
    /// </summary>
    public const string SetSuffix = ".set";

    // --- numeric constants ------------------------------------------------------
    public const double DefaultEnvelopeMaximum = 90;
    public const double NumericEpsilon = 1e-7;
    public const double NearTolerance = 0.01;
    public const double AreaTolerance = 0.01;
    public const double LengthTolerance = 0.0005;
    public const double WallMinimum = 1.2;
    public const double CavityMinimum = 2.0;
    /// <summary>
    /// Besides its own meaning, this 0.2 mm value is the lower bound of strap width and of head
    /// width, thickness and length in the field table.
    /// </summary>
    public const double GapTight = 0.2;
    /// <summary>
    /// Also used as the 0.1 mm step of the fine-grained fields in the table and as the minimum
    /// strap thickness t.T.
    /// </summary>
    public const double StrapClearance = 0.1;
    public const double ExitMargin = 2.0;
    /// <summary>
    /// The same 14 mm value is the default of c.Dc in the field table, so changing it moves that
    /// default too.
    /// </summary>
    public const double ExplodeGap = 14.0;
    public const int CircleSegments = 96;
    public const int CornerSegmentsPer90 = 12;
    public const double Big = 1000.0;

    /// <summary>
    /// Length limit given to every Text descriptor built from RecordTextKeys.
    /// </summary>
    public const int EvidenceTextMaximum = 500;       // 文本字段上限
    /// <summary>
    /// Limit for id.log and, through HiddenLimit's fallback, for the "cond" and "prev" hidden
    /// slots.
    /// </summary>
    public const int EvidenceSnapshotMaximum = 8000;  // 身份迁移记录上限
    /// <summary>
    /// Limit HiddenLimit returns for the "lk" hidden slot.
    /// </summary>
    public const int EvidenceLinkMaximum = 1600;      // 链接信息上限
    public const int IdentityLogMaximum = 8;

    // 数值字段：键、标签、单位、默认值、最小、最大、选填，以及（步长、角色、部件、适用款式）
    private static readonly (string Key, string Label, string Unit, double Default, double Minimum, double
        Maximum, bool? Optional, (double Step, string Role, string Children, string Stages))[] Fields =
    {
        ("c.Dc", "植物腔净径 Dc", "mm", ExplodeGap, 2, 60, null, (1, "shape", "main", "S01 S02 S03")),
        ("c.gs", "植物侧单侧间隙 gs", "mm", 3, 0, 20, null, (StrapClearance, "shape", "main", "S01 S02 S03")),
        ("c.Dp", "支杆腔净径 Dp", "mm", 6.8, 1, 40, null, (1, "shape", "main", "S01 S02 S03")),
        ("c.gp", "支杆侧单侧间隙 gp", "mm", 0.4, 0, 10, null, (StrapClearance, "shape", "main", "S01 S02 S03")),
        ("c.P", "设计中心距 P", "mm", 22, 3, 200, null, (1, "shape", "main", "S01 S02 S03")),
        ("c.t", "环壁厚 t", "mm", 2.4, 0.6, 10, null, (StrapClearance, "shape", "main", "S01 S02")),
        ("c.b", "轴向宽度 b", "mm", 8, 3, 60, null, (1, "shape", "main", "S01 S02 S03")),
        ("c.eh", "贴合耳高 eh", "mm", 6, 2, 40, null, (1, "shape", BodyRole, "S01")),
        ("c.wb", "连接桥高 wb", "mm", 8, 1, 40, null, (1, "shape", BodyRole, "S02")),
        ("c.hs", "座高 Hs", "mm", 10, 3, 60, null, (1, "shape", BodyRole, "S03")),
        ("c.ex", "座端余量 ex", "mm", 2.8, 0.5, 30, null, (StrapClearance, "shape", BodyRole, "S03")),
        ("c.k", "闭合件内凸筋高 k", "mm", 0, 0, 20, null, (StrapClearance, "shape", "close", "S01 S02")),
        ("c.kw", "内凸筋宽", "mm", 3, 0.5, 20, null, (StrapClearance, "shape", "close", "S01 S02")),
        ("s.W", "通道净宽 Wslot", "mm", 3.8, 0.5, 30, null, (StrapClearance, "shape", "slot", "S01 S02 S03")),
        ("s.H", "通道净厚 Hslot", "mm", 1.6, 0.3, 10, null, (StrapClearance, "shape", "slot", "S01 S03")),
        ("s.res", "目标残厚 res", "mm", 2.0, 0.3, 10, null, (StrapClearance, "shape", "slot", "S01 S03")),
        ("r.Ds", "当前茎径 Ds", "mm", 8, 0.30, 60, null, (StrapClearance, "mount", "plant", "S01 S02 S03")),
        ("r.Dg", "预留目标茎径 Dg", "mm", 12, 0.30, 60, true, (StrapClearance, "mount", "plant", "S01 S02 S03")),
        ("r.dx", "茎轴偏移 X", "mm", 0, -30, 30, null, (StrapClearance, "mount", "plant", "S01 S02 S03")),
        ("r.dy", "茎轴偏移 Y", "mm", 0, -30, 30, null, (StrapClearance, "mount", "plant", "S01 S02 S03")),
        ("r.z0", "茎已知区间起 Z", "mm", -20, -500, 500, null, (1, "mount", "plant", "S01 S02 S03")),
        ("r.z1", "茎已知区间止 Z", "mm", 28, -500, 500, null, (1, "mount", "plant", "S01 S02 S03")),
        ("r.Dn", "粗节直径", "mm", 11, 0.30, 80, null, (StrapClearance, "mount", "plant", "S01 S02 S03")),
        ("r.zn0", "粗节起 Z", "mm", 12, -500, 500, null, (1, "mount", "plant", "S01 S02 S03")),
        ("r.zn1", "粗节止 Z", "mm", 16, -500, 500, null, (1, "mount", "plant", "S01 S02 S03")),
        ("k.Dr", "支杆外径 Dr", "mm", 6, 0.30, 60, null, (StrapClearance, "mount", "stake", "S01 S02 S03")),
        ("k.P0", "实际中心距 P0", "mm", 22, 0, 200, null, (StrapClearance, "mount", "stake", "S01 S02 S03")),
        ("k.dy", "支杆轴偏移 Y", "mm", 0, -30, 30, null, (StrapClearance, "mount", "stake", "S01 S02 S03")),
        ("k.z0", "杆已知区间起 Z", "mm", -60, -500, 500, null, (1, "mount", "stake", "S01 S02 S03")),
        ("k.z1", "杆已知区间止 Z", "mm", 40, -500, 500, null, (1, "mount", "stake", "S01 S02 S03")),
        ("k.Dc", "杆帽直径", "mm", 12, 0.30, 80, null, (StrapClearance, "mount", "stake", "S01 S02 S03")),
        ("k.zc", "杆帽底 Z", "mm", 30, -500, 500, null, (1, "mount", "stake", "S01 S02 S03")),
        ("k.hc", "杆帽高", "mm", 8, 0.30, 100, null, (1, "mount", "stake", "S01 S02 S03")),
        ("t.B", "带宽 B", "mm", 3, GapTight, 30, null, (StrapClearance, "mount", "strap", "S01 S02 S03")),
        ("t.T", "带厚 T", "mm", 1, StrapClearance, 10, null, (StrapClearance, "mount", "strap", "S01 S02 S03")),
        ("t.hw", "扣头宽", "mm", 5, GapTight, 40, null, (StrapClearance, "mount", "strap", "S01 S02 S03")),
        ("t.hh", "扣头厚", "mm", 4, GapTight, 40, null, (StrapClearance, "mount", "strap", "S01 S02 S03")),
        ("t.hl", "扣头长", "mm", 6, GapTight, 60, null, (StrapClearance, "mount", "strap", "S01 S02 S03")),
        ("t.Lb", "扣头内消耗／搭接", "mm", 6, 0, 200, null, (1, "mount", "strap", "S01 S02 S03")),
        ("t.Lt", "尾端余量", "mm", 10, 0, 500, null, (1, "mount", "strap", "S01 S02 S03")),
        ("t.La", "可用带长 Lavail", "mm", 150, 1, 3000, true, (1, "mount", "strap", "S01 S02 S03")),
        ("ob.x0", "占位 X 起", "mm", -2, -500, 500, null, (1, "mount", "obst", "S01 S02 S03")),
        ("ob.x1", "占位 X 止", "mm", 2, -500, 500, null, (1, "mount", "obst", "S01 S02 S03")),
        ("ob.y0", "占位 Y 起", "mm", 11, -500, 500, null, (1, "mount", "obst", "S01 S02 S03")),
        ("ob.y1", "占位 Y 止", "mm", 13, -500, 500, null, (1, "mount", "obst", "S01 S02 S03")),
        ("ob.z0", "占位 Z 起", "mm", 3, -500, 500, null, (1, "mount", "obst", "S01 S02 S03")),
        ("ob.z1", "占位 Z 止", "mm", 5, -500, 500, null, (1, "mount", "obst", "S01 S02 S03"))
    };

    /// <summary>
    /// FieldStyles returns this full list for keys without a table row, so it means "applies to
    /// every style".
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = new[] { "S01", "S02", "S03" };
    /// <summary>
    /// FieldDependency gives special treatment to "meas" and "goal"; "direct" gets no special case
    /// there.
    /// </summary>
    public static IReadOnlyList<string> Modes { get; } = new[] { "direct", "meas", "goal" };

    // 来源取值：全部合法值与选择器可选值（unrec 不可在选择器中选择）
    public static IReadOnlyList<string> Sources { get; } = new[] { "demo", "meas", "unk", "unrec" };
    /// <summary>
    /// Leaves out "unrec", which only FillMissingSources writes. The r.src, k.src and t.src
    /// descriptors still allow the full Sources list, so a filled-in legacy value stays a legal
    /// choice.
    /// </summary>
    public static IReadOnlyList<string> SelectableSources { get; } = new[] { "demo", "meas", "unk" };
    public static IReadOnlyList<string> Nodes { get; } = new[] { "none", "known", "unk" };
    public static IReadOnlyList<string> Caps { get; } = new[] { "none", "known", "unk" };
    public static IReadOnlyList<string> Orders { get; } = new[] { "tail", "head" };

    /// <summary>
    /// Values of t.pm, whose descriptor is labelled as applying to S03.
    /// </summary>
    public static IReadOnlyList<string> PlantLoops { get; } = new[] { "loose", "contact" };

    // 姿态按角色分组
    public static IReadOnlyList<string> BodyPoses { get; } = new[] { "b-flat", "b-flat45" };
    /// <summary>
    /// Closure counterpart of BodyPoses; PoseKey and PoseFrame treat both "-flat45" entries the
    /// same way.
    /// </summary>
    public static IReadOnlyList<string> ClosurePoses { get; } = new[] { "c-flat", "c-flat45" };

    // 记录状态：无／已记录
    public static IReadOnlyList<string> EvidenceStates { get; } = new[] { "none", "rec" };

    /// <summary>
    /// Choices for each ".mat" record parameter; Parameters makes "PETG" the default.
    /// </summary>
    public static IReadOnlyList<string> EvidenceMaterials { get; } =
        new[] { "PLA", "PETG", "ASA", "TPU", "other" };

    /// <summary>
    /// The order here fixes the order of evidence parameters: each kind yields its ".st" status, an
    /// optional ".mat", its text keys and then its hidden slots.
    /// </summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = new[] { "ck", "pr", "as", "ev" };

    // 带材料选择的记录种类（键 = 前缀 + ".mat"）
    public static IReadOnlyList<string> MaterialKinds { get; } = new[] { "pr", "as", "ev" };
    /// <summary>
    /// Keys are assigned to a kind by the ordinal prefix "kind."; "ck" owns only ck.note, while the
    /// other three kinds own several.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } = new[]
    {
        "ck.note", "pr.dev", "pr.proc", "pr.obs", "as.dev", "as.proc", "as.plant", "as.cnt", "as.obs", "as.lim",
        "ev.dev", "ev.proc", "ev.plant", "ev.place", "ev.test", "ev.when", "ev.hold", "ev.contact", "ev.obs", "ev.lim"
    };
    // 记录内容字段，不作为条件
    public static IReadOnlyList<string> RecordContentKeys { get; } =
        new[] { "ck.note", "pr.obs", "as.cnt", "as.obs", "as.lim", "ev.when", "ev.hold", "ev.contact", "ev.obs", "ev.lim" };
    /// <summary>
    /// Each kind gets one text slot per suffix, such as "pr.fmt" or "ev.sig"; EvidenceRole classes
    /// these as Record.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } =
        new[] { "fmt", "cond", "sig", "lk", "prev" };
    /// <summary>
    /// Built from the field table in its row order, so adding a row automatically adds a number
    /// key.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } =
        Fields.Select(f => f.Key).ToList();
    /// <summary>
    /// Only rows whose Optional marker is true qualify, which in the table are r.Dg and t.La; null
    /// means a required field.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } =
        Fields.Where(f => f.Optional == true).Select(f => f.Key).ToList();

    /// <summary>
    /// Ordinal lookup sets behind IsNumber, IsOptional and IsSetId. Static initialisers run in text
    /// order, so these must stay below the lists they copy.
    /// </summary>
    private static readonly HashSet<string> NumberSet = new(NumberKeys, StringComparer.Ordinal);
    private static readonly HashSet<string> OptionalSet = new(OptionalKeys, StringComparer.Ordinal);

    /// <summary>
    /// The same ids as the enum and flag descriptors that open Parameters, from "style" to "o.pc".
    /// Derived ".set" flags and evidence ".st"/".mat" choices are not included, so the two places
    /// must be kept in step.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } =
        new[]
        {
            "style", "m.src",
            "s.win",
            "r.use", "r.src", "r.nn",
            "k.use", "k.src", "k.cap",
            "t.use", "t.src", "t.ord", "t.pm",
            "ob.use",
            "o.pb", "o.pc"
        };

    /// <summary>键是否为数值字段。</summary>
    public static bool IsNumber(string key) => NumberSet.Contains(key);

    /// <summary>键是否为有派生键（如 <c>r.Dg.set</c>）的选填量。</summary>
    public static bool IsOptional(string key) => OptionalSet.Contains(key);

    /// <summary>选填键的派生键名。</summary>
    public static string SetId(string key) => key + SetSuffix;

    /// <summary>是否为选填键的合法派生键名。</summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalSet.Contains(id[..^SetSuffix.Length]);

    /// <summary>派生键名去掉后缀得到基础键；其它键原样返回。</summary>
    public static string BaseOf(string id) =>
        IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>款式部件集。S03 仅有主体。</summary>
    public static IReadOnlyList<string> Members(string style) =>
        style == "S03" ? new[] { BodyRole } : new[] { BodyRole, ClosureRole };

    /// <summary>该款式是否有闭合件（S03 仅主体）。</summary>
    public static bool HasClosure(string style) => style != "S03";

    /// <summary>部件角色显示名。</summary>
    public static string RoleName(string role, string style) =>
        role == ClosureRole ? "闭合件" : (style == "S02" ? "双腔主体" : style == "S03" ? "连接座" : "环主体");

    /// <summary>
    /// Any value other than S02 or S03, including unknown ones, gets the ring name; StyleLabel and
    /// StyleUsage use the same fallback.
    /// </summary>
    public static string StyleName(string style) =>
        style == "S02" ? "双孔" : (style == "S03" ? "固定绑带孔式" : "环形");

    public static string StyleLabel(string style) =>
        style == "S02" ? "双孔夹" : (style == "S03" ? "绑带孔连接座" : "环形夹");

    /// <summary>款式值 → usage（ring／dual／seat）。</summary>
    public static string StyleUsage(string style) =>
        style == "S02" ? "dual" : (style == "S03" ? "seat" : "ring");

    // --- 姿态 ---------------------------------------------------------------------
    // 语义姿态（主体 b／闭合件 c × flat／flat45）到姿态键的映射
    public static string PoseKey(string pose) =>
        pose is "b-flat45" or "c-flat45" ? "base-down-diag" : "base-down";

    /// <summary>
    /// The two values PoseKey can return.
    /// </summary>
    public static IReadOnlyList<string> AllPoses { get; } = new[] { "base-down", "base-down-diag" };

    /// <summary>角色对应的姿态参数键（主体 o.pb／闭合件 o.pc）。</summary>
    public static string PoseParameter(string role) => role == ClosureRole ? "o.pc" : "o.pb";

    /// <summary>角色允许的语义姿态取值。</summary>
    public static IReadOnlyList<string> PosesFor(string role) =>
        role == ClosureRole ? ClosurePoses : BodyPoses;

    /// <summary>语义姿态对应的姿态帧：45° 姿态绕 Z 轴旋转 45°，其余为恒等。</summary>
    public static CadRigidPose PoseFrame(string pose)
    {
        // cos 45° and sin 45° are both √0.5 ≈ 0.7071.
        double t45 = Math.Sqrt(0.5);
        // The three vectors are unit length and mutually perpendicular: X turned to (0.707, 0.707,
        // 0), Y turned to (−0.707, 0.707, 0), Z unchanged, with the origin at zero. Every other
        // pose string, including unknown ones, yields the identity.
        return pose is "b-flat45" or "c-flat45"
            ? new CadRigidPose(CadVector3.Zero, new CadVector3(t45, t45, 0), new CadVector3(-t45, t45, 0),
                new CadVector3(0, 0, 1))
            : CadRigidPose.Identity;
    }

    // --- F23 典型款预设 -----------------------------------------------------------

    public static IReadOnlyList<string> PresetIds { get; } = new[] { "F23-A", "F23-B", "F23-C" };

    /// <summary>模板名称别名。</summary>
    public static IReadOnlyList<string> FamilyAliases { get; } = new[]
        { "植物支撑夹", "植物夹", "茎夹", "支杆夹", "园艺绑带座", "支撑夹", "plant clip", "plant support clip" };

    /// <summary>
    /// Unknown ids fall to the F23-A name; PresetStyle and PresetAliases use the same fallback, but
    /// CreatePreset rejects them.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F23-B" => "F23-B 双孔夹",
        "F23-C" => "F23-C 绑带孔连接座",
        _ => "F23-A 环形夹"
    };

    /// <summary>
    /// F23-A maps to S01, F23-B to S02 and F23-C to S03.
    /// </summary>
    public static string PresetStyle(string presetId) => presetId switch
    {
        "F23-B" => "S02",
        "F23-C" => "S03",
        _ => "S01"
    };

    /// <summary>
    /// Chains two lookups; for example "F23-B" gives S02, which gives "dual".
    /// </summary>
    public static string PresetUsage(string presetId) =>
        StyleUsage(PresetStyle(presetId));

    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F23-B" => new[] { "双孔", "双腔", "支杆夹" },
        "F23-C" => new[] { "绑带座", "园艺绑带座", "绑带孔" },
        _ => new[] { "环形", "圆环", "茎夹", "植物夹" }
    };

    /// <summary>
    /// Styles other than S02 and S03 get the S01 triple.
    /// </summary>
    public static IReadOnlyList<double> StyleBudget(string style) => style switch
    {
        "S02" => new[] { 60.0, 35.0, 12.0 },
        "S03" => new[] { 40.0, 25.0, 12.0 },
        _ => new[] { 45.0, 35.0, 12.0 }
    };

    /// <summary>模板定义。选填量未给值时保存有限的默认值，
    /// 派生键 <c>{key}.set</c> 表达“是否用户给了值”。</summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        1,
        1,
        "植物支撑夹",
        "环形、双孔与固定绑带孔式三方向同一参数体系；真实植物腔、支杆腔或鞍口、贯通穿带槽与支杆窗口，主体与闭合件按止挡真实接触闭合；植物净空间、支杆适配、绑带回路与安装／取下全过程按理想几何检查；夹持、抗滑、防伤茎、闭合保持与耐候未经实物验证",
        new[] { "garden", "lifestyle" },
        new[] { "plant clip", "plant support clip" },
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        Parameters().ToArray(),
        "Pp.Brush.Brand.Surface",
        "template.plant-clip",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>数值参数步长；非数值键为 1。</summary>
    public static double FieldStep(string key)
    {
        // FirstOrDefault over a value-tuple array returns an all-default tuple when nothing
        // matches, so a null Key is the "not found" signal. The other table lookups test it the
        // same way.
        var field = Fields.FirstOrDefault(x => x.Key == key);
        // For example, "c.gs" gives 0.1, "c.P" gives 1, and a non-number key such as "style" also
        // gives 1.
        return field.Key == null ? 1 : field.Item8.Step;
    }

    /// <summary>
    /// Yields descriptors lazily in a fixed order: choices and flags, numeric fields with their
    /// ".set" flags, evidence slots, then id.log. Definition calls ToArray on it during static
    /// initialisation, so every list read here must be declared above Definition, or it would still
    /// be null at that point.
    /// </summary>
    static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        // The "S01" default matches the style CreatePreset sets for F23-A.
        yield return Choice("style", "款式", "S01", Styles.ToArray());
        yield return Choice("m.src", "尺寸来源", "direct", Modes.ToArray());
        // 窗口
        yield return Flag("s.win", "支杆窗口（S02）", true);
        // 植物
        yield return Flag("r.use", "采用植物茎参考", true);
        // Like the other two source choices, this accepts "unrec" as well as the selectable
        // values.
        yield return Choice("r.src", "茎径来源", "demo", Sources.ToArray());
        yield return Choice("r.nn", "粗节", "none", Nodes.ToArray());
        // 支杆
        yield return Flag("k.use", "采用支杆参考", true);
        yield return Choice("k.src", "杆径来源", "demo", Sources.ToArray());
        yield return Choice("k.cap", "杆帽", "none", Caps.ToArray());
        // 带
        yield return Flag("t.use", "采用另备绑带", true);
        yield return Choice("t.src", "绑带来源", "demo", Sources.ToArray());
        yield return Choice("t.ord", "穿带顺序", "tail", Orders.ToArray());
        // Offered for every style; only its label ties it to S03.
        yield return Choice("t.pm", "S03 植物回路", "loose", PlantLoops.ToArray());
        // 占位
        yield return Flag("ob.use", "采用枝叶占位", false);
        // 姿态
        yield return Choice("o.pb", "主体输出姿态", "b-flat", BodyPoses.ToArray());
        yield return Choice("o.pc", "闭合件输出姿态", "c-flat", ClosurePoses.ToArray());

        // 数值字段；选填量另附“已输入”开关
        foreach (var f in Fields)
        {
            // null for required fields; true for r.Dg and t.La.
            bool? needsSet = f.Optional;
            // Range and step come straight from the table row, so the descriptor agrees with
            // FieldRange and FieldStep.
            yield return new TemplateParameterDescriptor(
                f.Key, TemplateParameterKind.Number, f.Label, f.Label,
                new TemplateNumberValue(f.Default),
                f.Unit, f.Minimum, f.Maximum, f.Item8.Step, 4);
            // "is { } provided" matches only a non-null marker, so required fields get no flag.
            // Each optional key gets a ".set" flag whose default is its marker, currently true for
            // both optional keys.
            if (needsSet is { } provided)
                yield return Flag(SetId(f.Key), f.Label + "（已输入）", provided);
        }

        // 佐证记录：状态＋材料＋记录文本槽＋隐藏槽
        foreach (var kind in EvidenceKinds)
        {
            // Every kind, including "ck", gets a status choice that starts at "none".
            yield return Choice(kind + ".st", RecordName(kind), "none", EvidenceStates.ToArray());
            // "ck" is not in MaterialKinds, so there is no "ck.mat".
            if (MaterialKinds.Contains(kind))
                yield return Choice(kind + ".mat", MaterialLabel(kind), "PETG", EvidenceMaterials.ToArray());
            // The trailing dot in the prefix keeps a kind from matching keys of a longer kind
            // name.
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            // For example, "pr" yields "pr.fmt" (limit 8), "pr.cond" (8000), "pr.sig" (64),
            // "pr.lk" (1600) and "pr.prev" (8000).
            foreach (var suffix in RecordHiddenSuffixes)
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix),
                    HiddenLimit(suffix));
        }

        // 身份迁移记录
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    /// <summary>
    /// Any kind other than ck, pr or as, including "ev", gets the use-record name.
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "as" => "实物安装／取下记录",
        _ => "实物保持／植物接触／持续使用记录"
    };

    /// <summary>
    /// Parameters calls this only for MaterialKinds; "ev" and anything else take the default label.
    /// </summary>
    public static string MaterialLabel(string kind) => kind switch
    {
        "pr" => "打印材料",
        "as" => "安装件材料",
        _ => "用途件材料"
    };

    /// <summary>
    /// The default covers "ev.lim"; "as.lim" has its own row with the same text.
    /// </summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "打印观察",
        "as.dev" => "安装件打印设备",
        "as.proc" => "安装件打印工艺",
        "as.plant" => "植物与支杆（品种、状态）",
        "as.cnt" => "安装与取下次数",
        "as.obs" => "安装／取下观察",
        "as.lim" => "限制",
        "ev.dev" => "用途件打印设备",
        "ev.proc" => "用途件打印工艺",
        "ev.plant" => "植物（品种、生长阶段）",
        "ev.place" => "位置（室内／室外、风雨）",
        "ev.test" => "测试条件与时长",
        "ev.when" => "测试时间",
        "ev.hold" => "保持观察",
        "ev.contact" => "植物接触观察",
        "ev.obs" => "其它观察",
        _ => "限制"
    };

    /// <summary>
    /// "prev" and any unknown suffix fall to the last label.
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
    /// "cond", "prev" and unknown suffixes fall back to the snapshot limit.
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => EvidenceLinkMaximum,
        _ => EvidenceSnapshotMaximum
    };

    /// <summary>
    /// The plain defaults are exactly the F23-A preset, which sets style S01.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F23-A");

    /// <summary>某 F23 典型款的默认值：设置款式；F23-B 的 c.P／k.P0 为 18 mm，
    /// F23-C 的 c.P／k.P0 为 20 mm，其余键原样。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Checked explicitly because PresetStyle would otherwise silently map an unknown id to
        // S01.
        if (!PresetIds.Contains(presetId))
            throw new ArgumentException("未登记的 F23 代表款。", nameof(presetId));
        // A new ordinal dictionary per call, holding every descriptor's default, including ".set"
        // flags and evidence slots, so callers can change it freely.
        var values = Definition.Parameters.ToDictionary(
            p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        // For F23-A this rewrites the same "S01" the descriptor already defaults to.
        values["style"] = new TemplateEnumValue(PresetStyle(presetId));
        // Only B and C differ from the defaults, and each sets design distance c.P and actual
        // distance k.P0 to the same value (18 or 20 mm). The default 22 mm applies to A.
        switch (presetId)
        {
            case "F23-B":
                values["c.P"] = new TemplateNumberValue(18);
                values["k.P0"] = new TemplateNumberValue(18);
                break;
            case "F23-C":
                values["c.P"] = new TemplateNumberValue(20);
                values["k.P0"] = new TemplateNumberValue(20);
                break;
        }
        return values;
    }

    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        // Both the dictionary and the key are checked before anything is written, so a rejected
        // call leaves values unchanged.
        ArgumentNullException.ThrowIfNull(values);
        // Only r.Dg and t.La pass; a key such as "c.P" throws.
        if (!IsOptional(key))
            throw new ArgumentException("不是选填字段。", nameof(key));
        // With null, the stored number is kept, so the value stays finite and only the flag
        // records the absence.
        if (value.HasValue)
            values[key] = new TemplateNumberValue(value.Value);
        // Always written. For example, SetOptional(v, "r.Dg", null) sets "r.Dg.set" to false and
        // leaves r.Dg at whatever it held, such as the default 12.
        values[SetId(key)] = new TemplateBooleanValue(value.HasValue);
    }

    /// <summary>容忍旧输入记录：来源键（r.src／k.src／t.src）缺失时记为 unrec（已有值不被替换）。</summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        // The dictionary is changed in place; the return value only reports what was added.
        ArgumentNullException.ThrowIfNull(values);
        var missing = new List<string>();
        // Only presence is tested, so an existing key keeps its value whatever it holds.
        foreach (var key in new[] { "r.src", "k.src", "t.src" })
            if (!values.ContainsKey(key))
            {
                values[key] = new TemplateEnumValue("unrec");
                missing.Add(key);
            }
        // Lists the added keys in r, k, t order; empty when all three were present.
        return missing;
    }

    /// <summary>参数标签。</summary>
    public static string FieldLabel(string id) =>
        Fields.FirstOrDefault(f => f.Key == BaseOf(id)).Label ??
        Definition.Parameters.FirstOrDefault(p => p.Id == BaseOf(id))?.LabelKey ?? BaseOf(id);

    /// <summary>数值参数单位；非数值键为空。</summary>
    public static string FieldUnit(string key) => Fields.FirstOrDefault(f => f.Key == key).Unit ?? "";

    /// <summary>数值参数合法范围（下限与上限，均含）；非数值键返回 NaN 对。</summary>
    public static (double Minimum, double Maximum) FieldRange(string key)
    {
        // Unlike FieldPlace and FieldStyles, the key is not passed through BaseOf, so "r.Dg.set"
        // has no range.
        var field = Fields.FirstOrDefault(x => x.Key == key);
        // Both bounds are inclusive; for example, "r.dx" gives (−30, 30).
        return field.Key == null ? (double.NaN, double.NaN) : (field.Minimum, field.Maximum);
    }

    /// <summary>数值参数的默认值；非数值键返回 NaN。</summary>
    public static double FieldDefault(string key)
    {
        // Looks up the exact key, so ".set" ids also give NaN.
        var field = Fields.FirstOrDefault(x => x.Key == key);
        // For example, "c.Dc" gives 14 and "c.P" gives 22, before any preset changes.
        return field.Key == null ? double.NaN : field.Default;
    }

    /// <summary>参数的角色与影响部件。</summary>
    public static (string Role, string Part)? FieldPlace(string key)
    {
        // BaseOf lets a ".set" flag report the place of its base field, so "r.Dg.set" gives
        // ("mount", "plant").
        var field = Fields.FirstOrDefault(x => x.Key == BaseOf(key));
        // The part is the table's part column, such as "main", "slot" or "strap".
        return field.Key == null ? null : (field.Item8.Role, field.Item8.Children);
    }

    /// <summary>适用款式集合（去掉派生键后缀）。</summary>
    public static IReadOnlyList<string> FieldStyles(string key)
    {
        // Also strips ".set", so a flag applies to the same styles as its number.
        var field = Fields.FirstOrDefault(x => x.Key == BaseOf(key));
        // The space-separated column is split, so "c.t" gives S01 and S02; keys without a row
        // apply to all styles.
        return field.Key == null ? Styles : field.Item8.Stages.Split(' ');
    }

    /// <summary>参数所属依赖组：按尺寸来源驱动几何的茎径／杆径与 c.／s. 字段为 geo；
    /// 其余按前缀分 plant／stake／strap／obst，未知键为 geo。</summary>
    public static string FieldDependency(string key, string mode)
    {
        // Normalised first, so "r.Dg.set" falls in the same group as r.Dg.
        key = BaseOf(key);
        // The "or" pattern binds to "is" before "&&" applies. In "meas" mode, r.Ds and k.Dr count
        // as geometry; in "goal" mode, r.Dg and k.Dr do. With "direct", r.Ds stays in "plant".
        if ((mode == "meas" && key is "r.Ds" or "k.Dr") || (mode == "goal" && key is "r.Dg" or "k.Dr"))
            return "geo";
        // Clip and slot fields always drive geometry, whatever the mode.
        if (key.StartsWith("c.", StringComparison.Ordinal) || key.StartsWith("s.", StringComparison.Ordinal))
            return "geo";
        if (key.StartsWith("r.", StringComparison.Ordinal))
            return "plant";
        if (key.StartsWith("k.", StringComparison.Ordinal))
            return "stake";
        if (key.StartsWith("t.", StringComparison.Ordinal))
            return "strap";
        // Keys without a known prefix, such as "style" or "o.pb", count as geometry.
        return key.StartsWith("ob.", StringComparison.Ordinal) ? "obst" : "geo";
    }

    // 记录条件：键、标签、分组，以及是否属于检查／打印／安装／使用记录
    public static IReadOnlyList<(string Key, string Label, string Group, bool Plan, bool Pr, bool As, bool Ev)>
        RecordConditions { get; } = new[]
    {
        ("geo.body", "主体几何", "几何身份", true, true, true, true),
        ("geo.closure", "闭合件几何", "几何身份", true, true, true, true),
        ("style", "款式", "款式与尺寸", true, true, true, true),
        ("m.src", "尺寸来源", "款式与尺寸", true, false, true, true),
        ("x.Dc", "生效植物腔净径", "腔体与闭合界面", true, false, true, true),
        ("x.Dp", "生效支杆腔净径", "腔体与闭合界面", true, false, true, true),
        ("c.P", "设计中心距 P", "腔体与闭合界面", true, false, true, true),
        ("c.t", "环壁厚", "夹体", true, false, true, true),
        ("c.b", "轴向宽度", "夹体", true, false, true, true),
        ("c.eh", "贴合耳高", "夹体", true, false, true, true),
        ("c.wb", "连接桥高", "夹体", true, false, true, true),
        ("c.hs", "座高", "夹体", true, false, true, true),
        ("c.ex", "座端余量", "夹体", true, false, true, true),
        ("c.k", "内凸筋高", "腔体与闭合界面", true, false, true, true),
        ("c.kw", "内凸筋宽", "腔体与闭合界面", true, false, true, true),
        ("s.W", "通道净宽", "孔槽", true, false, true, true),
        ("s.H", "通道净厚", "孔槽", true, false, true, true),
        ("s.res", "目标残厚（槽位）", "孔槽", true, false, true, true),
        ("s.win", "支杆窗口", "孔槽", true, false, true, true),
        ("r.use", "采用植物茎参考", "植物茎", true, false, true, true),
        ("r.src", "茎径来源", "植物茎", true, false, true, true),
        ("r.Ds", "当前茎径", "植物茎", true, false, true, true),
        ("r.Dg", "预留目标茎径", "植物茎", true, false, false, true),
        ("r.dx", "茎轴偏移 X", "植物茎", true, false, true, true),
        ("r.dy", "茎轴偏移 Y", "植物茎", true, false, true, true),
        ("r.z0", "茎已知区间起", "植物茎", true, false, true, true),
        ("r.z1", "茎已知区间止", "植物茎", true, false, true, true),
        ("r.nn", "粗节", "植物茎", true, false, true, true),
        ("r.Dn", "粗节直径", "植物茎", true, false, true, true),
        ("r.zn0", "粗节起", "植物茎", true, false, true, true),
        ("r.zn1", "粗节止", "植物茎", true, false, true, true),
        ("k.use", "采用支杆参考", "支杆", true, false, true, true),
        ("k.src", "杆径来源", "支杆", true, false, true, true),
        ("k.Dr", "支杆外径", "支杆", true, false, true, true),
        ("k.P0", "实际中心距 P0", "支杆", true, false, true, true),
        ("k.dy", "支杆轴偏移 Y", "支杆", true, false, true, true),
        ("k.z0", "杆已知区间起", "支杆", true, false, true, true),
        ("k.z1", "杆已知区间止", "支杆", true, false, true, true),
        ("k.cap", "杆帽", "支杆", true, false, true, true),
        ("k.Dc", "杆帽直径", "支杆", true, false, true, true),
        ("k.zc", "杆帽底", "支杆", true, false, true, true),
        ("k.hc", "杆帽高", "支杆", true, false, true, true),
        ("t.use", "采用另备绑带", "绑带", true, false, true, true),
        ("t.src", "绑带来源", "绑带", true, false, true, true),
        ("t.B", "带宽", "绑带", true, false, true, true),
        ("t.T", "带厚", "绑带", true, false, true, true),
        ("t.hw", "扣头宽", "绑带", true, false, true, true),
        ("t.hh", "扣头厚", "绑带", true, false, true, true),
        ("t.hl", "扣头长", "绑带", true, false, true, true),
        ("t.ord", "穿带顺序", "绑带", true, false, true, true),
        ("t.Lb", "扣头内消耗／搭接", "绑带", true, false, true, true),
        ("t.Lt", "尾端余量", "绑带", true, false, true, true),
        ("t.La", "可用带长", "绑带", true, false, true, true),
        ("t.pm", "S03 植物回路", "绑带", true, false, true, true),
        ("ob.use", "采用枝叶占位", "占位", true, false, true, false),
        ("x.ob", "枝叶占位范围", "占位", true, false, true, false),
        ("o.pb", "主体输出姿态", "打印条件", true, true, false, false),
        ("o.pc", "闭合件输出姿态", "打印条件", true, true, false, false),
        ("pr.mat", "打印材料", "打印条件", false, true, false, false),
        ("pr.dev", "打印设备", "打印条件", false, true, false, false),
        ("pr.proc", "打印工艺（层高、壁数、填充等）", "打印条件", false, true, false, false),
        ("as.mat", "安装件材料", "安装条件", false, false, true, false),
        ("as.dev", "安装件打印设备", "安装条件", false, false, true, false),
        ("as.proc", "安装件打印工艺", "安装条件", false, false, true, false),
        ("as.plant", "植物与支杆（品种、状态）", "安装条件", false, false, true, false),
        ("ev.mat", "用途件材料", "使用条件", false, false, false, true),
        ("ev.dev", "用途件打印设备", "使用条件", false, false, false, true),
        ("ev.proc", "用途件打印工艺", "使用条件", false, false, false, true),
        ("ev.plant", "植物（品种、生长阶段）", "使用条件", false, false, false, true),
        ("ev.place", "位置（室内／室外、风雨）", "使用条件", false, false, false, true),
        ("ev.test", "测试条件与时长", "使用条件", false, false, false, true),
    };

    /// <summary>
    /// Picks the column for a record kind; any kind other than ck, pr or as reads the Ev column.
    /// </summary>
    public static bool ConditionIn((string Key, string Label, string Group, bool Plan, bool Pr, bool As, bool Ev) row,
        string kind) => kind switch
        {
            "ck" => row.Plan,
            "pr" => row.Pr,
            "as" => row.As,
            _ => row.Ev
        };

    // 某种记录所含条件键
    public static IReadOnlyList<string> RecordKeys(string kind) =>
        RecordConditions.Where(c => ConditionIn(c, kind)).Select(c => c.Key).ToList();

    /// <summary>旧记录中可能缺失的条件键。</summary>
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = new[] { "c.b" };

    /// <summary>
    /// The checks run in a fixed order, and the first match wins.
    /// </summary>
    public static PlantClipEvidenceRole EvidenceRole(string id)
    {
        // ".set" ids are classified like their base key, so "r.Dg.set" is a condition.
        var key = BaseOf(id);
        // Runs first, so "pr.dev" and "pr.mat" count as conditions even though they are also
        // record slots.
        if (RecordConditions.Any(c => c.Key == key))
            return PlantClipEvidenceRole.Condition;
        // Status choices, hidden slots and id.log hold the record itself.
        if (key == "id.log" || EvidenceKinds.Any(k =>
            key == k + ".st" || RecordHiddenSuffixes.Any(s => key == k + "." + s)))
            return PlantClipEvidenceRole.Record;
        // Content keys such as "ck.note" are excluded. Everything else falls to Geometry,
        // including numbers missing from the condition rows such as c.gs and c.Dc.
        return RecordContentKeys.Contains(key)
            ? PlantClipEvidenceRole.Excluded
            : PlantClipEvidenceRole.Geometry;
    }

    /// <summary>
    /// AllowedValues is passed by name, so the descriptor's other optional settings keep their
    /// defaults.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value),
            AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Text slots start empty unless a value is passed.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "") =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value),
            MaxLength: max);
}
