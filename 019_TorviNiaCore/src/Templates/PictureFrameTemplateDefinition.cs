/*
 * Holds the fixed identity, limits, option lists and numeric field table of the picture-frame
 * template, plus helpers that look up fields by key. Parameters turns the choice and flag
 * defaults, every field-table row and the per-kind evidence keys into descriptors, and Definition
 * captures them once. CreatePreset copies those defaults into a new dictionary and then overrides
 * them per preset. Optional numeric fields pair with a boolean key made by appending ".set", and
 * BaseOf strips that suffix so either key resolves to the same field. EvidenceRole sorts any key
 * into condition, record, excluded or geometry using RecordConditions and the record key lists.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 插片相框内置参数模板：桌面与壁挂两个使用分支共用同一参数体系与模板身份。
/// </summary>
public static class PictureFrameTemplateDefinition
{
    /// <summary>布局规则版本。</summary>
    public const int LayoutPolicyVersion = 1;

    /// <summary>几何版本。</summary>
    public const int GeometryVersion = 1;

    /// <summary>证据格式版本。</summary>
    public const int EvidenceFormat = 1;

    /// <summary>检查规则版本。</summary>
    public const int CheckRuleVersion = 1;

    /// <summary>模板标识。</summary>
    public const string TemplateId = "decor.picture-frame";

    /// <summary>生成器标识。</summary>
    public const string GeneratorId = "builtin.picture-frame";

    /// <summary>前框装配角色。</summary>
    public const string FrameRole = "frame";

    /// <summary>背板装配角色。</summary>
    public const string BackRole = "back";

    /// <summary>封条装配角色。</summary>
    public const string KeepRole = "keep";

    /// <summary>底座装配角色（桌面独有）。</summary>
    public const string BaseRole = "base";

    /// <summary>选填字段的布尔选用后缀：键名 = 字段 + ".set"。</summary>
    public const string SetSuffix = ".set";

    /// <summary>外形预算默认上限。</summary>
    public const double DefaultEnvelopeMaximum = 90;

    /// <summary>数值容差（格式化／比较）。</summary>
    public const double NumericEpsilon = 0.0000001;

    /// <summary>近似判定容差。</summary>
    public const double NearTolerance = 0.01;

    public const double MaskMinimum = 1;
    /// <summary>
    /// Besides its own role, this value is the default of the slot depth field s.d in the table
    /// below, so changing it also moves that default (0.8 mm as written).
    /// </summary>
    public const double WallMinimum = 0.8;

    public const double HoldMinimum = 1;

    public const double TailMinimum = 0.5;

    /// <summary>壁厚下限 1.2 mm。</summary>
    public const double ThicknessMinimum = 1.2;

    public const double ExitMargin = 2;

    public const double FingerMinimum = 6;

    /// <summary>单圆分段数。</summary>
    public const int CircleSegments = 96;

    /// <summary>每 90 度圆角的分段数。</summary>
    public const int CornerSegmentsPer90 = 12;

    public const int HoleStairs = 8;

    /// <summary>记录正文上限。</summary>
    public const int EvidenceTextMaximum = 500;

    /// <summary>快照字段上限。</summary>
    public const int EvidenceSnapshotMaximum = 8000;

    /// <summary>链接记录上限。</summary>
    public const int EvidenceLinkMaximum = 1600;

    public const int IdentityLogMaximum = 8;

    /// <summary>使用方式。</summary>
    public static IReadOnlyList<string> Uses { get; } = ["desk", "wall"];

    /// <summary>分支代号：D 桌面、W 壁挂。</summary>
    public static IReadOnlyList<string> Styles { get; } = ["D", "W"];

    /// <summary>测量 / 参考来源。</summary>
    public static IReadOnlyList<string> Sources { get; } = ["demo", "meas", "unk", "unrec"];

    /// <summary>可选来源（未记录另由状态处理）。</summary>
    public static IReadOnlyList<string> SelectableSources { get; } = ["demo", "meas", "unk"];

    /// <summary>重心来源。</summary>
    public static IReadOnlyList<string> CentreSources { get; } = ["meas", "unk", "unrec"];

    /// <summary>可选重心来源。</summary>
    public static IReadOnlyList<string> SelectableCentreSources { get; } = ["meas", "unk"];

    /// <summary>桌放底座底面形式。</summary>
    public static IReadOnlyList<string> Feet { get; } = ["full", "two"];

    /// <summary>前框输出姿态。</summary>
    public static IReadOnlyList<string> FramePoses { get; } = ["stand", "front"];

    /// <summary>记录状态。</summary>
    public static IReadOnlyList<string> EvidenceStates { get; } = ["none", "rec"];

    /// <summary>记录用材料。</summary>
    public static IReadOnlyList<string> EvidenceMaterials { get; } = ["PLA", "PETG", "ASA", "TPU", "other"];

    /// <summary>证据类型编码（用于键名前缀）。</summary>
    public static IReadOnlyList<string> EvidenceKinds { get; } = ["ck", "pr", "as", "ev"];

    /// <summary>带材料字段的记录集。</summary>
    public static IReadOnlyList<string> MaterialKinds { get; } = ["pr", "as", "ev"];

    /// <summary>记录证据的文本键。</summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } = ["ck.note", "pr.dev", "pr.proc", "pr.obs",
        "as.dev", "as.proc", "as.photo", "as.hw", "as.cnt", "as.obs", "as.lim",
        "ev.dev", "ev.proc", "ev.place", "ev.test", "ev.when", "ev.obs", "ev.lim"];

    /// <summary>排除在证据之外的记录正文键。</summary>
    public static IReadOnlyList<string> RecordContentKeys { get; } = ["ck.note", "pr.obs", "as.cnt",
        "as.obs", "as.lim", "ev.when", "ev.obs", "ev.lim"];

    /// <summary>记录证据的隐藏后缀。</summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "prev"];

    /// <summary>数值字段表：键、标签、单位、默认、下限、上限、选填标记（非空时带 .set 选用键）、步长、分组、依赖、可用分支。</summary>
    private static readonly (string Key, string Label, string Unit, double Default, double Minimum, double Maximum, bool? FormalRequired, (double Step, string Owner, string Dependency, string Styles) Place)[] Fields =
    [
        ("ph.w", "设计照片宽 W", "mm", 45, 10, 400, null, (1, "shape", "photo", "D W")),
        ("ph.h", "设计照片高 H", "mm", 60, 10, 400, null, (1, "shape", "photo", "D W")),
        ("ph.t", "设计照片厚 t", "mm", 0.3, 0.05, 5, null, (0.05, "shape", "photo", "D W")),
        ("ph.cr", "照片角半径", "mm", 0, 0, 20, null, (0.5, "shape", "photo", "D W")),
        ("k.a", "统一压边", "mm", 2, -20, 50, null, (0.5, "shape", "mask", "D W")),
        ("k.l", "左压边", "mm", 2, -20, 50, null, (0.5, "shape", "mask", "D W")),
        ("k.r", "右压边", "mm", 2, -20, 50, null, (0.5, "shape", "mask", "D W")),
        ("k.b", "下压边", "mm", 2, -20, 50, null, (0.5, "shape", "mask", "D W")),
        ("k.t", "上压边", "mm", 2, -20, 50, null, (0.5, "shape", "mask", "D W")),
        ("f.e", "照片边到框外边", "mm", 6, 1, 100, null, (1, "shape", FrameRole, "D W")),
        ("f.R", "外轮廓圆角", "mm", 3, 0, 50, null, (0.5, "shape", FrameRole, "D W")),
        ("f.rw", "窗口圆角", "mm", 0, 0, 50, null, (0.5, "shape", FrameRole, "D W")),
        ("f.tf", "前唇厚度", "mm", 2, 0.6, 20, null, (0.1, "shape", FrameRole, "D W")),
        ("s.cx", "照片空区横向单边间隙", "mm", 0.25, -2, 5, null, (0.05, "shape", "slot", "D W")),
        ("s.cy", "照片空区纵向单边间隙", "mm", 0.25, -2, 5, null, (0.05, "shape", "slot", "D W")),
        ("s.d", "照片容纳深度", "mm", WallMinimum, 0.05, 10, null, (0.05, "shape", "slot", "D W")),
        ("s.rc", "照片空区下角圆角", "mm", 0, 0, 20, null, (0.5, "shape", "slot", "D W")),
        ("s.rr", "角部避空半径", "mm", 1, 0.2, 10, null, (0.1, "shape", "slot", "D W")),
        ("b.t", "背板厚度", "mm", 2, 0.6, 20, null, (0.1, "mount", BackRole, "D W")),
        ("b.ca", "导轨轴向余量", "mm", 0.3, -2, 5, null, (0.05, "mount", BackRole, "D W")),
        ("b.cl", "导轨横向单边间隙", "mm", 0.2, -2, 5, null, (0.05, "mount", BackRole, "D W")),
        ("b.sh", "承托肩宽（每边）", "mm", 1.5, 0, 20, null, (0.1, "mount", BackRole, "D W")),
        ("b.en", "后唇咬合量（每边）", "mm", 5, 0, 40, null, (0.5, "mount", BackRole, "D W")),
        ("b.tr", "后唇厚度", "mm", 1.6, 0.4, 20, null, (0.1, "mount", BackRole, "D W")),
        ("b.cv", "背板顶部纵向间隙", "mm", 0.25, -2, 10, null, (0.05, "mount", BackRole, "D W")),
        ("b.gw", "推板凸筋宽", "mm", 16, 2, 200, null, (1, "mount", BackRole, "D W")),
        ("b.gh", "推板凸筋高", "mm", 3, 0.6, 50, null, (0.5, "mount", BackRole, "D W")),
        ("b.gy", "推板凸筋下沿 y", "mm", -20, -400, 400, null, (1, "mount", BackRole, "D W")),
        ("b.gd", "推板凸筋深", "mm", 1.4, 0.2, 20, null, (0.1, "mount", BackRole, "D W")),
        ("r.w", "后侧筋宽", "mm", 9, 2, 100, null, (1, "mount", "rail", "D W")),
        ("r.d", "后侧筋深", "mm", 5, 1, 50, null, (1, "mount", "rail", "D W")),
        ("kp.h", "封条厚度", "mm", 3, 1, 30, null, (0.1, "mount", KeepRole, "D W")),
        ("kp.c", "舌片单边间隙", "mm", 0.15, -2, 5, null, (0.05, "mount", KeepRole, "D W")),
        ("kp.hd", "螺钉孔径", "mm", 2.4, 0.5, 20, null, (0.1, "mount", KeepRole, "D W")),
        ("kp.nw", "螺母槽宽", "mm", 4.3, 1, 30, null, (0.1, "mount", KeepRole, "D W")),
        ("kp.nh", "螺母槽高", "mm", 1.9, 0.5, 20, null, (0.1, "mount", KeepRole, "D W")),
        ("kp.nd", "螺母槽中心距顶面", "mm", 4, 1, 100, null, (1, "mount", KeepRole, "D W")),
        ("kp.hb", "螺钉孔深（自前框顶面）", "mm", 9, 1, 200, null, (1, "mount", KeepRole, "D W")),
        ("kp.cb", "沉孔深度", "mm", 0, 0, 20, null, (0.1, "mount", KeepRole, "D W")),
        ("kp.cd", "沉孔直径", "mm", 4.4, 1, 30, null, (0.1, "mount", KeepRole, "D W")),
        ("hw.sd", "螺钉杆径", "mm", 2, 0.5, 20, true, (0.1, "mount", "hw", "D W")),
        ("hw.hD", "螺钉头径", "mm", 3.8, 0.5, 30, true, (0.1, "mount", "hw", "D W")),
        ("hw.hH", "螺钉头高", "mm", 1.3, 0.1, 20, true, (0.1, "mount", "hw", "D W")),
        ("hw.L", "螺钉头下长度", "mm", 10, 1, 100, true, (0.5, "mount", "hw", "D W")),
        ("hw.nA", "螺母对边", "mm", 4, 0.5, 30, true, (0.1, "mount", "hw", "D W")),
        ("hw.nE", "螺母对角", "mm", 4.62, 0.5, 40, true, (NearTolerance, "mount", "hw", "D W")),
        ("hw.nM", "螺母厚", "mm", 1.6, 0.2, 20, true, (0.1, "mount", "hw", "D W")),
        ("hw.td", "螺丝刀杆径", "mm", 2.5, 0.5, 20, true, (0.1, "mount", "hw", "D W")),
        ("d.th", "倾角（相对竖直向后）", "°", 12, 0, 45, null, (1, "mount", "desk", "D")),
        ("d.L", "槽深（前壁内侧）", "mm", 8, 2, 60, null, (1, "mount", "desk", "D")),
        ("d.c", "槽单边间隙（前后）", "mm", 0.2, -2, 5, null, (0.05, "mount", "desk", "D")),
        ("d.ce", "槽端单边间隙", "mm", 0.3, -2, 10, null, (0.05, "mount", "desk", "D")),
        ("d.Ff", "底座前壁最薄厚度", "mm", 4, 0.6, 100, null, (0.5, "mount", "desk", "D")),
        ("d.Fr", "底座后跨", "mm", 14, 0.6, 200, null, (1, "mount", "desk", "D")),
        ("d.we", "底座端壁厚", "mm", 3, 0.6, 50, null, (0.5, "mount", "desk", "D")),
        ("d.tb", "槽底最薄厚度", "mm", 3, 0.6, 50, null, (0.5, "mount", "desk", "D")),
        ("d.fw", "支脚宽", "mm", 6, 0, 100, null, (1, "mount", "desk", "D")),
        ("dk.h", "桌面凸起高度", "mm", 1, NearTolerance, 50, null, (0.1, "mount", "deskref", "D")),
        ("dk.y0", "桌面凸起起（距底座前面）", "mm", 0, -200, 200, null, (1, "mount", "deskref", "D")),
        ("dk.y1", "桌面凸起止（距底座前面）", "mm", 3, -200, 200, null, (1, "mount", "deskref", "D")),
        ("cg.y", "整套重心 y（模板坐标）", "mm", 2, -400, 400, null, (1, "mount", "deskref", "D")),
        ("cg.z", "整套重心 z（模板坐标）", "mm", 4, -400, 400, null, (1, "mount", "deskref", "D")),
        ("w.sx", "两挂孔中心距", "mm", 48, 0, 400, null, (1, "mount", "wall", "W")),
        ("w.y", "挂孔大入口中心 y", "mm", 12, -400, 400, null, (1, "mount", "wall", "W")),
        ("w.Lk", "挂槽行程", "mm", 8, 1, 100, null, (1, "mount", "wall", "W")),
        ("w.De", "大入口直径", "mm", 6.5, 1, 40, null, (0.1, "mount", "wall", "W")),
        ("w.ws", "窄槽宽", "mm", 3.5, 0.5, 30, null, (0.1, "mount", "wall", "W")),
        ("w.tl", "挂耳板厚", "mm", 2, 0.6, 20, null, (0.1, "mount", "wall", "W")),
        ("w.hp", "头部容纳深度", "mm", 3, 0.5, 30, null, (0.1, "mount", "wall", "W")),
        ("w.wp", "头部容纳宽度", "mm", 6.5, 1, 40, null, (0.1, "mount", "wall", "W")),
        ("ws.sd", "墙面螺钉杆径", "mm", 3, 0.5, 20, true, (0.1, "mount", "wsref", "W")),
        ("ws.hD", "墙面螺钉头径", "mm", 6, 0.5, 40, true, (0.1, "mount", "wsref", "W")),
        ("ws.hH", "墙面螺钉头高", "mm", 2, 0.1, 20, true, (0.1, "mount", "wsref", "W")),
        ("ws.Lu", "头下外露长度", "mm", 2.5, 0, 50, true, (0.1, "mount", "wsref", "W")),
        ("ws.sx", "两墙面螺钉中心距", "mm", 48, 0, 400, true, (0.5, "mount", "wsref", "W")),
        ("ws.e", "墙面螺钉测量偏差", "mm", 0, 0, 5, null, (0.05, "mount", "wsref", "W")),
        ("pm.w", "实测照片宽", "mm", 45, 1, 400, true, (0.1, "mount", "pm", "D W")),
        ("pm.h", "实测照片高", "mm", 60, 1, 400, true, (0.1, "mount", "pm", "D W")),
        ("pm.t", "实测照片厚", "mm", 0.3, NearTolerance, 5, true, (NearTolerance, "mount", "pm", "D W")),
        ("pm.e", "照片测量偏差", "mm", 0, 0, 2, null, (NearTolerance, "mount", "pm", "D W")),
        ("sv.w", "保护片宽", "mm", 45, 1, 400, true, (0.1, "mount", "sv", "D W")),
        ("sv.h", "保护片高", "mm", 60, 1, 400, true, (0.1, "mount", "sv", "D W")),
        ("sv.t", "保护片厚", "mm", 0.5, NearTolerance, 5, true, (0.05, "mount", "sv", "D W")),
    ];

    /// <summary>全部数值字段键。</summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. Fields.Select(f => f.Key)];

    /// <summary>
    /// Built from NumberKeys, which is initialised just above. Static initialisers run in text
    /// order, so this set must stay below NumberKeys. Lookups are ordinal and case-sensitive:
    /// "ph.W" does not match "ph.w".
    /// </summary>
    private static readonly HashSet<string> NumberSet = new(NumberKeys, StringComparer.Ordinal);

    /// <summary>全部选填字段键（带选填标记的字段）。</summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = [.. Fields.Where(f => f.FormalRequired.HasValue).Select(f => f.Key)];

    /// <summary>
    /// Only rows whose marker is non-null land here, and this set alone decides what IsOptional,
    /// IsSetId and SetOptional accept. For example, "hw.sd" and "ws.sx" are in the set, but "ph.w"
    /// is not.
    /// </summary>
    private static readonly HashSet<string> OptionalSet = new(OptionalKeys, StringComparer.Ordinal);

    /// <summary>全部选择与布尔参数键。</summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } = ["use", "k.same", "s.rel", "pm.use", "pm.src", "sv.use", "sv.src",
        "hw.use", "hw.src", "d.foot", "dk.use", "cg.use", "cg.src", "ws.use", "ws.src", "wall.use",
        "o.frame", "o.back", "o.keep", "o.base"];

    /// <summary>键是否为数值字段。</summary>
    public static bool IsNumber(string key) => NumberSet.Contains(key);

    /// <summary>键是否为选填字段。</summary>
    public static bool IsOptional(string key) => OptionalSet.Contains(key);

    /// <summary>选填字段的布尔选用键：字段 + ".set"。</summary>
    public static string SetId(string key) => key + SetSuffix;

    /// <summary>是否为布尔选用键：以 SetSuffix 结尾且其基名是选填字段。</summary>
    public static bool IsSetId(string id) => id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalSet.Contains(id[..^SetSuffix.Length]);

    /// <summary>去掉布尔选用后缀后的字段名；非布尔选用键返回自身不变。</summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>用途 → 分支代号。</summary>
    public static string StyleOf(string use) => use == "wall" ? "W" : "D";

    /// <summary>分支代号 → 用途。</summary>
    public static string UseOf(string style) => style == "W" ? "wall" : "desk";

    /// <summary>分支的装配角色；壁挂分支不含 <see cref="BaseRole"/>。</summary>
    public static IReadOnlyList<string> Members(string style) => style == "W" ? [FrameRole, BackRole, KeepRole] : [FrameRole, BackRole, KeepRole, BaseRole];

    /// <summary>全部装配角色。</summary>
    public static IReadOnlyList<string> AllRoles { get; } = [FrameRole, BackRole, KeepRole, BaseRole];

    /// <summary>装配角色在指定用途下的显示名。</summary>
    public static string RoleName(string role, string style) => role switch
    {
        BackRole => "背板",
        KeepRole => "封条",
        BaseRole => "底座",
        _ => "前框",
    };

    /// <summary>用途的显示名。</summary>
    public static string UseName(string use) => use == "wall" ? "壁挂" : "桌面";

    /// <summary>分支的显示名。</summary>
    public static string StyleName(string style) => style == "W" ? "壁挂插片相框" : "桌面插片相框";

    /// <summary>分支对应的用途。</summary>
    public static string StyleUsage(string style) => UseOf(style);

    /// <summary>角色可选的输出姿态。</summary>
    public static IReadOnlyList<string> PosesFor(string role) => role switch
    {
        BackRole => ["flat"],
        KeepRole => ["top"],
        BaseRole => ["bottom"],
        _ => FramePoses,
    };

    /// <summary>角色输出姿态的参数键。</summary>
    public static string PoseField(string role) => "o." + role;

    /// <summary>角色与姿态对应的朝下面标识（ASCII）。</summary>
    public static string PoseKey(string role, string pose) => role switch
    {
        FrameRole when pose == "front" => "front-down",
        BackRole => "front-down",
        KeepRole => "top-down",
        _ => "base-down",
    };

    /// <summary>全部朝下面标识。</summary>
    public static IReadOnlyList<string> AllPoses { get; } = ["base-down", "front-down", "top-down"];

    /// <summary>角色 + 姿态 → 导出刚体姿态；不可选的姿态改用该角色的第一个姿态。</summary>
    public static CadRigidPose PoseFrame(string role, string pose)
    {
        // An unknown role falls through to FramePoses in PosesFor. For example, role "back" with
        // pose "stand" is not allowed and becomes "flat", and an unknown role with pose "top"
        // becomes "stand".
        if (!PosesFor(role).Contains(pose))
        {
            // Index 0 is safe because every branch of PosesFor returns a non-empty list.
            pose = PosesFor(role)[0];
        }

        // "front" and "flat" share one rotation and "top" has its own. "stand", "bottom" and
        // anything else return the identity pose, so frame-standing and base-bottom output are
        // left as modelled.
        return pose switch
        {
            "front" or "flat" => new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, 0, 1), new CadVector3(0, -1, 0)),
            "top" => new CadRigidPose(CadVector3.Zero, new CadVector3(1, 0, 0), new CadVector3(0, -1, 0), new CadVector3(0, 0, -1)),
            _ => CadRigidPose.Identity,
        };
    }

    /// <summary>预设编码。</summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F25-A", "F25-B", "F25-C"];

    /// <summary>搜索别名。</summary>
    public static IReadOnlyList<string> FamilyAliases { get; } = ["完整相框", "照片相框", "桌面相框", "壁挂相框",
        "插片相框", "相框", "photo frame", "picture frame"];

    /// <summary>预设中文名。</summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F25-B" => "桌面横向插片相框",
        "F25-C" => "壁挂竖向插片相框",
        _ => "桌面竖向插片相框",
    };

    /// <summary>预设的分支代号。</summary>
    public static string PresetStyle(string presetId) => presetId switch
    {
        "F25-C" => "W",
        _ => "D",
    };

    /// <summary>预设的用途。</summary>
    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));

    /// <summary>预设的搜索别名。</summary>
    public static IReadOnlyList<string> PresetAliases(string presetId) => presetId switch
    {
        "F25-B" => ["桌面", "横向", "插片"],
        "F25-C" => ["壁挂", "竖向", "插片", "挂墙"],
        _ => ["桌面", "竖向", "插片"],
    };

    /// <summary>分支的外形预算（三个方向均取默认上限）。</summary>
    public static IReadOnlyList<double> StyleBudget(string style) => [DefaultEnvelopeMaximum, DefaultEnvelopeMaximum, DefaultEnvelopeMaximum];

    /// <summary>模板身份与全部内置参数。</summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        1,
        GeometryVersion,
        "完整相框",
        "桌面 / 壁挂两个使用分支同一参数体系；前框真实开窗、照片空区与背板导轨分开，照片与背板从顶部插入，"
            + "顶部封条＋两颗通孔螺钉锁住入口；桌面配倾斜槽底座，壁挂在后侧筋上一体两个葫芦挂孔；"
            + "压边覆盖、照片／保护片／背板适配、承托与保持、紧固、装配与换片全过程按理想几何检查；"
            + "照片保持、桌放稳定与壁挂承载未经实物验证",
        ["decor", "lifestyle"],
        ["picture frame", "photo frame"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.picture-frame",
        "Proprietary");

    /// <summary>数值字段步长；未登记字段为 1。</summary>
    public static double FieldStep(string key)
    {
        // Fields holds value tuples, so when nothing matches, FirstOrDefault returns the default
        // tuple, whose Key is null. That null key is how a miss is detected here and in the
        // lookups below.
        var field = Fields.FirstOrDefault(f => f.Key == key);
        // Unregistered keys, including ".set" keys (which are not passed through BaseOf here), get
        // a step of 1.
        return field.Key is null ? 1 : field.Place.Step;
    }

    /// <summary>
    /// Definition's initialiser enumerates this eagerly. Every list read here, including Uses,
    /// Sources, Feet, FramePoses, EvidenceKinds, RecordTextKeys and Fields, must therefore be
    /// declared above Definition, or it would still be null when the enumeration runs.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        // Choice and flag descriptors come first, before all numeric fields, and their defaults
        // here are what CreatePreset starts from.
        yield return Choice("use", "使用方式", "desk", [.. Uses]);
        yield return Flag("k.same", "压边四边相同", true);
        yield return Flag("s.rel", "角部避空", false);
        yield return Flag("pm.use", "采用照片实测", true);
        // The source choices offer the full Sources list, including "unrec", which is also the
        // value FillMissingSources writes for absent keys.
        yield return Choice("pm.src", "照片实测来源", "demo", [.. Sources]);
        yield return Flag("sv.use", "采用保护片", false);
        yield return Choice("sv.src", "保护片来源", "demo", [.. Sources]);
        yield return Flag("hw.use", "采用紧固件参考", true);
        yield return Choice("hw.src", "紧固件来源", "demo", [.. Sources]);
        yield return Choice("d.foot", "底座底面形式", "full", [.. Feet]);
        yield return Flag("dk.use", "采用桌面凸起参考", false);
        yield return Flag("cg.use", "采用已知重心", false);
        // The centre source draws from CentreSources, which has no "demo", so its default is "unk"
        // rather than the "demo" used by the other source choices.
        yield return Choice("cg.src", "重心来源", "unk", [.. CentreSources]);
        yield return Flag("ws.use", "采用墙面螺钉参考", true);
        yield return Choice("ws.src", "墙面螺钉来源", "demo", [.. Sources]);
        yield return Flag("wall.use", "采用墙面参考", true);
        // Only the frame has two output poses. The next three choices each allow a single value,
        // matching the one-element lists in PosesFor.
        yield return Choice("o.frame", "前框输出姿态", "stand", [.. FramePoses]);
        yield return Choice("o.back", "背板输出姿态", "flat", ["flat"]);
        yield return Choice("o.keep", "封条输出姿态", "top", ["top"]);
        yield return Choice("o.base", "底座输出姿态", "bottom", ["bottom"]);

        // Each numeric field yields its number descriptor, and optional ones then yield their
        // ".set" flag immediately after, so the two stay adjacent in Definition.Parameters.
        foreach (var field in Fields)
        {
            // Default, minimum, maximum, unit and step come straight from the table row. The label
            // is passed twice, as in the Choice, Flag and Text helpers below.
            yield return new TemplateParameterDescriptor(field.Key, TemplateParameterKind.Number, field.Label, field.Label, new TemplateNumberValue(field.Default), field.Unit, field.Minimum, field.Maximum, field.Place.Step, 4);
            // The flag default is the row's marker value itself. In the table as written, every
            // non-null marker is true, so each ".set" key starts selected.
            if (field.FormalRequired is { } selected)
            {
                yield return Flag(SetId(field.Key), field.Label + "（已输入）", selected);
            }
        }

        // Each evidence kind yields, in order, a state choice, a material choice for pr/as/ev
        // only, its visible text keys, and then its five hidden keys. For "ck" that is ck.st,
        // ck.note, then ck.fmt, ck.cond, ck.sig, ck.lk and ck.prev.
        foreach (var kind in EvidenceKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", [.. EvidenceStates]);
            if (MaterialKinds.Contains(kind))
            {
                // Every material choice defaults to "PETG", regardless of kind.
                yield return Choice(kind + ".mat", MaterialLabel(kind), "PETG", [.. EvidenceMaterials]);
            }

            // Matching on kind plus "." keeps the prefix exact. For example, "pr" selects pr.dev,
            // pr.proc and pr.obs, and no "as." key can match "a".
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                yield return Text(key, RecordFieldLabel(key), EvidenceTextMaximum);
            }

            foreach (var suffix in RecordHiddenSuffixes)
            {
                // The hidden keys reuse the record name as a label prefix and take their length
                // limit from HiddenLimit.
                yield return Text(kind + "." + suffix, HiddenLabel(RecordName(kind), suffix), HiddenLimit(suffix));
            }
        }

        // The identity log key sits outside any evidence kind and uses the snapshot limit of 8000.
        yield return Text("id.log", "生成身份迁移记录", EvidenceSnapshotMaximum);
    }

    /// <summary>证据记录集的显示名（显示文本）。</summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "as" => "实物装配／换片记录",
        _ => "实物使用记录",
    };

    /// <summary>证据材料键的字段显示名。</summary>
    public static string MaterialLabel(string kind) => kind switch
    {
        "pr" => "打印材料",
        "as" => "装配件材料",
        _ => "使用件材料",
    };

    /// <summary>记录键的字段显示名。</summary>
    private static string RecordFieldLabel(string key) => key switch
    {
        "ck.note" => "检查说明",
        "pr.dev" => "打印设备",
        "pr.proc" => "打印工艺",
        "pr.obs" => "打印观察",
        "as.dev" => "装配件打印设备",
        "as.proc" => "装配件打印工艺",
        "as.photo" => "照片与保护片（实物描述）",
        "as.hw" => "螺钉与螺母（实物描述）",
        "as.cnt" => "装配与换片次数",
        "as.obs" => "装配／换片观察",
        "as.lim" => "限制",
        "ev.dev" => "使用件打印设备",
        "ev.proc" => "使用件打印工艺",
        "ev.place" => "位置（桌面材质／墙体与锚固）",
        "ev.test" => "测试条件与时长",
        "ev.when" => "测试时间",
        "ev.obs" => "观察",
        _ => "限制",
    };

    /// <summary>隐藏证据字段标签（前缀显示记录集名）。</summary>
    private static string HiddenLabel(string record, string suffix) => record + suffix switch
    {
        { } when suffix == "fmt" => "快照格式",
        { } when suffix == "cond" => "链接时的条件快照",
        { } when suffix == "sig" => "条件快照散列",
        { } when suffix == "lk" => "链接信息",
        _ => "上一次链接的状态与原因",
    };

    /// <summary>
    /// The format key allows 8 characters, the hash key 64, the link key EvidenceLinkMaximum
    /// (1600), and cond and prev fall to EvidenceSnapshotMaximum (8000).
    /// </summary>
    private static int HiddenLimit(string suffix) => suffix switch
    {
        "fmt" => 8,
        "sig" => 64,
        "lk" => EvidenceLinkMaximum,
        _ => EvidenceSnapshotMaximum,
    };

    /// <summary>
    /// The allowed values are stored as given. The default passed in is not checked against them
    /// here.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Every text parameter is marked as not affecting topology and starts as the given value,
    /// empty unless a caller passes one.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int max, string value = "") =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), MaxLength: max, AffectsTopology: false);

    /// <summary>新建样本的默认值（F25-A 桌面）。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F25-A");

    /// <summary>按预设创建默认值：F25-A 桌面、F25-B 桌面横向、F25-C 壁挂竖向。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Only the three ids in PresetIds are accepted. Any other id, including null, fails the
        // Contains check and throws, so no partial dictionary is returned.
        if (!PresetIds.Contains(presetId))
        {
            throw new ArgumentException("未登记的 F25 预设。", nameof(presetId));
        }

        // A fresh dictionary is built on every call from the descriptors' defaults. ToDictionary
        // would throw if two descriptors shared an id, so ids produced by Parameters must stay
        // unique.
        var values = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        // The preset's style decides use: F25-A and F25-B give "desk", and F25-C gives "wall".
        // F25-A therefore keeps all other defaults unchanged.
        values["use"] = new TemplateEnumValue(UseOf(PresetStyle(presetId)));

        // F25-B is the only preset with further overrides. F25-C differs from the defaults only in
        // its use value.
        if (presetId == "F25-B")
        {
            // The design photo, measured photo and protector sizes are swapped together to
            // landscape 60 × 45 (the defaults are 45 wide by 60 high), so measured and protector
            // sizes keep matching the design photo.
            foreach (var prefix in new[] { "ph", "pm", "sv" })
            {
                values[prefix + ".w"] = new TemplateNumberValue(60);
                values[prefix + ".h"] = new TemplateNumberValue(45);
            }

            // With the shorter 45 mm height, the push-rib lower edge moves from the default -20 to
            // -13.
            values["b.gy"] = new TemplateNumberValue(-13);
        }

        return values;
    }

    /// <summary>写入字段值并同步布尔选用键。</summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        // The dictionary is validated before the key, so a null dictionary throws
        // ArgumentNullException even when the key is also invalid.
        ArgumentNullException.ThrowIfNull(values);
        // Only keys in OptionalSet are accepted. Passing a ".set" key or a plain field such as
        // "ph.w" throws.
        if (!IsOptional(key))
        {
            throw new ArgumentException("不是选填字段。", nameof(key));
        }

        // A null value leaves any existing number untouched. For example, SetOptional(values,
        // "hw.L", null) keeps hw.L at its previous value and only clears hw.L.set.
        if (value is { } v)
        {
            values[key] = new TemplateNumberValue(v);
        }

        // The flag is written in both cases: SetOptional(values, "hw.L", 12) stores 12 and sets
        // hw.L.set to true.
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>补旧产物里没有的来源键（以 unrec 补）；返回补入的键名。</summary>
    public static IReadOnlyList<string> FillMissingSources(IDictionary<string, TemplateParameterValue> values)
    {
        // Only absent keys are added; a key already present keeps whatever value it holds. The
        // returned list follows the fixed order pm, hw, ws, sv, cg, and is empty when nothing was
        // missing.
        ArgumentNullException.ThrowIfNull(values);
        var missing = new List<string>();
        foreach (var key in new[] { "pm.src", "hw.src", "ws.src", "sv.src", "cg.src" })
        {
            if (!values.ContainsKey(key))
            {
                values[key] = new TemplateEnumValue("unrec");
                missing.Add(key);
            }
        }

        return missing;
    }

    /// <summary>字段的中文显示标签；取自字段表。</summary>
    public static string FieldLabel(string id)
    {
        // Stripping ".set" first means "hw.sd.set" is labelled with the hw.sd row's label, not the
        // "（已输入）" flag label from Parameters.
        var key = BaseOf(id);
        // Resolution falls through three steps: the table label, then the descriptor's label for
        // choice, flag and text ids such as "use", and finally the key itself, so an unknown "zz"
        // comes back as "zz".
        return Fields.FirstOrDefault(f => f.Key == key).Label
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey
            ?? key;
    }

    /// <summary>字段的单位显示文本；未登记字段返回空字符串。</summary>
    public static string FieldUnit(string key) => Fields.FirstOrDefault(f => f.Key == key).Unit ?? "";

    /// <summary>字段的下限与上限；未登记字段返回 NaN。</summary>
    public static (double Minimum, double Maximum) FieldRange(string key)
    {
        // This lookup does not apply BaseOf, so a ".set" key such as "hw.sd.set" is treated as
        // unregistered.
        var field = Fields.FirstOrDefault(f => f.Key == key);
        // Callers get NaN for both bounds on a miss. Any comparison with NaN is false, so a check
        // such as value < minimum never trips for such a key.
        return field.Key is not null ? (field.Minimum, field.Maximum) : (double.NaN, double.NaN);
    }

    /// <summary>数值字段的默认值；非数值字段返回 NaN。</summary>
    public static double FieldDefault(string key) => Fields.FirstOrDefault(f => f.Key == key) is { Key: not null } field
        ? field.Default
        : double.NaN;

    /// <summary>字段的分组与依赖；未登记字段返回 null。</summary>
    public static (string Owner, string Dependency)? FieldPlace(string key) => Fields.FirstOrDefault(f => f.Key == BaseOf(key)) is { Key: not null } field
        ? (field.Place.Owner, field.Place.Dependency)
        : null;

    /// <summary>字段可用的分支；"D W" 表示两者可用。</summary>
    public static IReadOnlyList<string> FieldStyles(string key) => Fields.FirstOrDefault(f => f.Key == BaseOf(key)) is { Key: not null } field
        ? field.Place.Styles.Split(' ')
        : Styles;

    /// <summary>字段失效依赖键名：pm、sv、hw、ws、deskref，其余为 geo。</summary>
    public static string FieldDependency(string key)
    {
        // Stripping ".set" first lets "hw.sd.set" map to "hw" like its base field.
        key = BaseOf(key);
        // The prefix is the text before the first dot. IndexOf returns -1 when there is no dot and
        // 0 for a leading dot; both fail "> 0", so the whole key is used. For example, "use" stays
        // "use" and maps to "geo".
        var prefix = key.IndexOf('.') is { } dot and > 0 ? key[..dot] : key;
        // "dk" and "cg" both map to "deskref", so a desk bump height and a centre-of-gravity value
        // share one dependency. Every prefix not listed, such as "ph", "f", "b" or "kp", maps to
        // "geo".
        var dependency = prefix switch
        {
            "pm" => "pm",
            "sv" => "sv",
            "hw" => "hw",
            "ws" => "ws",
            "dk" or "cg" => "deskref",
            _ => "geo",
        };

        return dependency;
    }

    /// <summary>条件键表：键、标签、分组，及其是否属于检查、打印、装配、使用记录。</summary>
    public static IReadOnlyList<(string Key, string Name, string Group, bool Check, bool Print, bool Assembly, bool Use)> RecordConditions { get; } = [
        ("geo.frame", "前框几何", "几何身份", true, true, true, true),
        ("geo.back", "背板几何", "几何身份", true, true, true, true),
        ("geo.keep", "封条几何", "几何身份", true, true, true, true),
        ("geo.base", "底座几何", "几何身份", true, true, false, true),
        ("use", "使用方式", "结构", true, true, true, true),
        ("x.mount", "安装点身份", "结构", true, false, false, true),
        ("x.photo", "设计照片宽高厚与角形", "设计照片", true, false, true, true),
        ("pm.use", "采用照片实测", "照片实测", true, false, true, true),
        ("pm.src", "照片实测来源", "照片实测", true, false, true, true),
        ("x.pm", "实测照片宽高厚", "照片实测", true, false, true, true),
        ("pm.e", "照片测量偏差", "照片实测", true, false, true, true),
        ("sv.use", "采用保护片", "保护片", true, false, true, true),
        ("sv.src", "保护片来源", "保护片", true, false, true, true),
        ("x.sv", "保护片外形与厚度", "保护片", true, false, true, true),
        ("hw.use", "采用紧固件参考", "紧固件", true, false, true, true),
        ("hw.src", "紧固件来源", "紧固件", true, false, true, true),
        ("x.hw", "螺钉与螺母尺寸", "紧固件", true, false, true, true),
        ("d.th", "倾角", "桌面", true, false, false, true),
        ("dk.use", "采用桌面凸起参考", "桌面", true, false, false, true),
        ("x.dk", "桌面凸起", "桌面", true, false, false, true),
        ("cg.use", "采用已知重心", "桌面", true, false, false, true),
        ("x.cg", "重心", "桌面", true, false, false, true),
        ("ws.use", "采用墙面螺钉参考", "墙面", true, false, false, true),
        ("ws.src", "墙面螺钉来源", "墙面", true, false, false, true),
        ("x.ws", "墙面螺钉尺寸、外露与中心距", "墙面", true, false, false, true),
        ("ws.e", "墙面螺钉测量偏差", "墙面", true, false, false, true),
        ("wall.use", "采用墙面参考", "墙面", true, false, false, true),
        ("o.frame", "前框输出姿态", "打印条件", true, true, false, false),
        ("o.back", "背板输出姿态", "打印条件", true, true, false, false),
        ("o.keep", "封条输出姿态", "打印条件", true, true, false, false),
        ("o.base", "底座输出姿态", "打印条件", true, true, false, false),
        ("pr.mat", "打印材料", "打印条件", false, true, false, false),
        ("pr.dev", "打印设备", "打印条件", false, true, false, false),
        ("pr.proc", "打印工艺（层高、壁数、填充等）", "打印条件", false, true, false, false),
        ("as.mat", "装配件材料", "装配条件", false, false, true, false),
        ("as.dev", "装配件打印设备", "装配条件", false, false, true, false),
        ("as.proc", "装配件打印工艺", "装配条件", false, false, true, false),
        ("as.photo", "照片与保护片（实物描述）", "装配条件", false, false, true, false),
        ("as.hw", "螺钉与螺母（实物描述）", "装配条件", false, false, true, false),
        ("ev.mat", "使用件材料", "使用条件", false, false, false, true),
        ("ev.dev", "使用件打印设备", "使用条件", false, false, false, true),
        ("ev.proc", "使用件打印工艺", "使用条件", false, false, false, true),
        ("ev.place", "位置（桌面材质／墙体与锚固）", "使用条件", false, false, false, true),
        ("ev.test", "测试条件与时长", "使用条件", false, false, false, true),
    ];

    /// <summary>条件键是否属于指定记录集。</summary>
    public static bool ConditionIn((string Key, string Name, string Group, bool Check, bool Print, bool Assembly, bool Use) row, string kind) => kind switch
    {
        "ck" => row.Check,
        "pr" => row.Print,
        "as" => row.Assembly,
        _ => row.Use,
    };

    /// <summary>指定记录集的条件键名。</summary>
    public static IReadOnlyList<string> RecordKeys(string kind) => [.. RecordConditions.Where(c => ConditionIn(c, kind)).Select(c => c.Key)];

    /// <summary>旧产物可能缺少的条件键。</summary>
    public static IReadOnlyList<string> LegacyMissingKeys { get; } = ["x.photo"];

    /// <summary>键在证据中的角色。</summary>
    public static PictureFrameEvidenceRole EvidenceRole(string id)
    {
        // As in the other lookups, ".set" is stripped first, so "hw.sd.set" is classified like
        // "hw.sd".
        var key = BaseOf(id);
        // The tests run in order and the first hit wins. "pm.src" and "pr.dev" are conditions even
        // though pr.dev is also a record text key. "ck.st", "ck.fmt" and "id.log" are records.
        // "ck.note" and "pr.obs" are excluded. Any other key, including "ph.w", "hw.sd" or an
        // unknown id, counts as geometry.
        return RecordConditions.Any(c => c.Key == key) ? PictureFrameEvidenceRole.Condition
            : key == "id.log" || EvidenceKinds.Any(kind => key == kind + ".st" || RecordHiddenSuffixes.Any(s => key == kind + "." + s)) ? PictureFrameEvidenceRole.Record
            : RecordContentKeys.Contains(key) ? PictureFrameEvidenceRole.Excluded
            : PictureFrameEvidenceRole.Geometry;
    }
}
