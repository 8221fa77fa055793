/*
 * Builds the fixed settings layout for the plant clip template. It has three tabs (shape, mount,
 * check), each made of groups of fields, and each field names a parameter id and an editor kind.
 * The label dictionaries map each stored choice value to the text shown for it. Top, Optional,
 * Hidden and Multi build repeated group or field patterns, which are spliced into the tab lists
 * with spread syntax. TabOf and GroupOf read a parameter's tab and group back out of Definition:
 * they first reduce the id with PlantClipTemplateDefinition.BaseOf, then ask Definition.Locate
 * where it sits.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>设计／安装／检查 表单的展示绑定（界面文字实体化于此，不绑算法标识）。</summary>
public static class PlantClipSettingsPresentation
{
    /// <summary>
    /// Keys are the stored style values and the values are the labels shown for them. The
    /// dictionary is passed as ChoiceLabels to the "style" graphic-choice field, which shows three
    /// columns, one per entry here.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "环形夹", ["S02"] = "双孔夹", ["S03"] = "绑带孔连接座",
    };

    /// <summary>
    /// Labels for the "m.src" choice, which is shown compactly. The key "meas" also appears in
    /// SourceLabels with a different label; the two lookups are separate dictionaries, so they
    /// never clash.
    /// </summary>
    private static readonly Dictionary<string, string> ModeLabels = new()
    {
        ["direct"] = "直接设计尺寸", ["meas"] = "按当前实测推导", ["goal"] = "按预留目标推导",
    };

    /// <summary>
    /// Shared by the three source fields "r.src", "k.src" and "t.src". Changing a label here
    /// changes it in all three groups at once.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "示例", ["meas"] = "用户实测", ["unk"] = "未知", ["unrec"] = "来源未记录／待确认",
    };

    /// <summary>
    /// Used by "r.nn". NodeLabels and CapLabels use the same three keys ("none", "known", "unk")
    /// but show different text, so each field must be given its own dictionary.
    /// </summary>
    private static readonly Dictionary<string, string> NodeLabels = new()
    {
        ["none"] = "无粗节", ["known"] = "已知粗节", ["unk"] = "有粗节，尺寸未知",
    };

    /// <summary>
    /// Labels for "k.cap". It has the same key set as NodeLabels but different wording.
    /// </summary>
    private static readonly Dictionary<string, string> CapLabels = new()
    {
        ["none"] = "无杆帽", ["known"] = "已知杆帽", ["unk"] = "有杆帽，尺寸未知",
    };

    /// <summary>
    /// Labels for the strap order choice "t.ord". It has two values: "tail" and "head".
    /// </summary>
    private static readonly Dictionary<string, string> OrderLabels = new()
    {
        ["tail"] = "自由端穿孔，扣头留在外侧", ["head"] = "扣头须经过孔槽",
    };

    /// <summary>
    /// Labels for "t.pm", the last field of the strap group.
    /// </summary>
    private static readonly Dictionary<string, string> LoopLabels = new()
    {
        ["loose"] = "松绑限位", ["contact"] = "要求接触",
    };

    /// <summary>
    /// Labels for "o.pb". The text is identical to ClosurePoseLabels, but the keys carry a "b-"
    /// prefix instead of "c-". The two pose fields therefore store different values even when the
    /// same text is shown.
    /// </summary>
    private static readonly Dictionary<string, string> BodyPoseLabels = new()
    {
        ["b-flat"] = "端面贴床（轴向朝上）", ["b-flat45"] = "端面贴床 · 绕 Z 转 45°",
    };

    /// <summary>
    /// Labels for "o.pc". The keys are prefixed "c-", so they stay distinct from the "b-" keys used
    /// by "o.pb".
    /// </summary>
    private static readonly Dictionary<string, string> ClosurePoseLabels = new()
    {
        ["c-flat"] = "端面贴床（轴向朝上）", ["c-flat45"] = "端面贴床 · 绕 Z 转 45°",
    };

    /// <summary>
    /// Shared by the three record groups through "pr.mat", "as.mat" and "ev.mat". Each material key
    /// is shown as itself, except "other".
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA", ["PETG"] = "PETG", ["ASA"] = "ASA", ["TPU"] = "TPU", ["other"] = "其他",
    };

    /// <summary>
    /// Expands one key into two fields, in order. The first is the field for the key itself, which
    /// passes PlantClipTemplateDefinition.SetId(key) as its last argument. The second is a field
    /// whose own id is that SetId(key) value, and it has true in the eighth position where the
    /// first has false. For example, Optional("r.Dg") splices these two fields into the plant group
    /// right after "r.Ds".
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) =>
    [
        new(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null, PlantClipTemplateDefinition.SetId(key)),
        new(PlantClipTemplateDefinition.SetId(key), TemplateSettingsEditor.Default, 4, null, false, null, false, true),
    ];

    /// <summary>
    /// Builds the fields for one record group from a prefix. It starts with kind + ".st", then adds
    /// kind + "." + s for each suffix in PlantClipTemplateDefinition.RecordHiddenSuffixes, keeping
    /// their order. For example, Hidden("ck") yields "ck.st" first, followed by one "ck."-prefixed
    /// field per suffix. It is spread at the end of the ck, pr, as and ev groups.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind)
    {
        // The ".st" field always comes first and is not one of the suffixes. Each record group
        // therefore gets one more field than RecordHiddenSuffixes holds.
        var list = new List<TemplateSettingsField> { new(kind + ".st", TemplateSettingsEditor.Default, 4, null, false, null, false, true) };
        // Every field here uses the same argument list as the ".st" field, including true in the
        // eighth position. Only the id differs.
        list.AddRange(PlantClipTemplateDefinition.RecordHiddenSuffixes.Select(s =>
            new TemplateSettingsField(kind + "." + s, TemplateSettingsEditor.Default, 4, null, false, null, false, true)));
        // A new list is built on each call, so the four record groups never share field instances.
        return list;
    }

    /// <summary>
    /// Fields built here use the multiline text editor instead of Default. They are used for the
    /// free-text notes in the record groups.
    /// </summary>
    private static TemplateSettingsField Multi(string key) =>
        new(key, TemplateSettingsEditor.MultilineText, ChoiceColumns: 4);

    /// <summary>
    /// Three header groups with no fields, spliced at the top of every tab. Their ids get the tab
    /// name as a suffix: Top("mount") gives "issues-mount", "tips-mount" and "identity-mount". This
    /// keeps the ids distinct across the three tabs, even though the titles and kind strings
    /// repeat. The "summary-" groups at the end of each tab follow the same pattern.
    /// </summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) => new TemplateSettingsGroup[]
    {
        new("issues-" + tab, "需要处理", [], false, "issues", true),
        new("tips-" + tab, "提示（不阻止）", [], false, "tips", true),
        new("identity-" + tab, "生成身份", [], false, "identity", true),
    };

    /// <summary>
    /// Built once, when the class is first initialised. Static field and property initialisers run
    /// in source order, so the label dictionaries above are already assigned when this runs. If
    /// this property were moved above them, the choice fields would capture null labels. Groups
    /// with an empty field list carry only a BlockId or kind. Within a group, fields appear in the
    /// order listed, so Optional and Hidden place their fields exactly where they are spread.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new("Design.PlantClip",
    [
        new TemplateSettingsTab("shape", "款式与尺寸",
        [
            .. Top("shape"),
            new TemplateSettingsGroup("style", "款式",
            [
                new("style", TemplateSettingsEditor.GraphicChoice, ChoiceColumns: 3, ChoiceLabels: StyleLabels),
            ], BlockId: "style-note"),
            new TemplateSettingsGroup("main", "关键尺寸（植物腔、支杆腔与中心距）",
            [
                new("m.src", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: ModeLabels, CompactChoices: true),
                new("c.Dc", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.gs", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.Dp", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.gp", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.P", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.t", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.b", TemplateSettingsEditor.Default, ChoiceColumns: 4),
            ], BlockId: "main-readout"),
            new TemplateSettingsGroup("body", "贴合耳／连接桥／连接座",
            [
                new("c.eh", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.wb", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.hs", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.ex", TemplateSettingsEditor.Default, ChoiceColumns: 4),
            ], Collapsed: true, BlockId: "body-readout"),
            new TemplateSettingsGroup("close", "闭合件与止挡",
            [
                new("c.k", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("c.kw", TemplateSettingsEditor.Default, ChoiceColumns: 4),
            ], Collapsed: true, BlockId: "close-readout"),
            new TemplateSettingsGroup("slot", "穿带通道与残厚／支杆窗口",
            [
                new("s.win", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("s.W", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("s.H", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("s.res", TemplateSettingsEditor.Default, ChoiceColumns: 4),
            ], Collapsed: true, BlockId: "slot-readout"),
            new TemplateSettingsGroup("observe", "观察与参考", [], BlockId: "observe"),
            new TemplateSettingsGroup("summary-shape", "成品摘要", [], false, "summary", true),
        ]),
        new TemplateSettingsTab("mount", "安装与植物",
        [
            .. Top("mount"),
            new TemplateSettingsGroup("plant", "植物茎参考（不打印）",
            [
                new("r.use", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("r.src", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: SourceLabels),
                new("r.Ds", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                .. Optional("r.Dg"),
                new("r.dx", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("r.dy", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("r.z0", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("r.z1", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("r.nn", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: NodeLabels),
                new("r.Dn", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("r.zn0", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("r.zn1", TemplateSettingsEditor.Default, ChoiceColumns: 4),
            ], BlockId: "plant-readout"),
            new TemplateSettingsGroup("stake", "支杆参考（不打印）",
            [
                new("k.use", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("k.src", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: SourceLabels),
                new("k.Dr", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("k.P0", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("k.dy", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("k.z0", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("k.z1", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("k.cap", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: CapLabels),
                new("k.Dc", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("k.zc", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("k.hc", TemplateSettingsEditor.Default, ChoiceColumns: 4),
            ], BlockId: "stake-readout"),
            new TemplateSettingsGroup("strap", "绑带与扣头（另备件，不打印）",
            [
                new("t.use", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("t.src", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: SourceLabels),
                new("t.B", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("t.T", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("t.hw", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("t.hh", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("t.hl", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("t.ord", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: OrderLabels),
                new("t.Lb", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("t.Lt", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                .. Optional("t.La"),
                new("t.pm", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: LoopLabels),
            ], BlockId: "strap-readout"),
            new TemplateSettingsGroup("obst", "枝叶占位（简单几何参考）",
            [
                new("ob.use", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("ob.x0", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("ob.x1", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("ob.y0", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("ob.y1", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("ob.z0", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("ob.z1", TemplateSettingsEditor.Default, ChoiceColumns: 4),
            ], Collapsed: true, BlockId: "obst-readout"),
            new TemplateSettingsGroup("proc", "安装与取下过程", [], BlockId: "path-readout"),
            new TemplateSettingsGroup("summary-mount", "成品摘要", [], false, "summary", true),
        ]),
        new TemplateSettingsTab("check", "检查与输出",
        [
            .. Top("check"),
            new TemplateSettingsGroup("status", "软件几何检查（九层分开报告）",
            [
                new("id.log", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
            ], BlockId: "status-readout"),
            new TemplateSettingsGroup("sec", "剖面（真实截面）", [], Collapsed: true, BlockId: "section-readout"),
            new TemplateSettingsGroup("out", "输出姿态与设备（逐件）",
            [
                new("o.pb", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: BodyPoseLabels),
                new("o.pc", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: ClosurePoseLabels),
            ], Collapsed: true, BlockId: "pose-readout"),
            new TemplateSettingsGroup("ck", "软件检查记录（可选链接）",
            [
                Multi("ck.note"),
                .. Hidden("ck"),
            ], Collapsed: true, BlockId: "ck-record"),
            new TemplateSettingsGroup("pr", "更多：实际打印记录（可选链接）",
            [
                new("pr.mat", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: MaterialLabels),
                new("pr.dev", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("pr.proc", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                Multi("pr.obs"),
                .. Hidden("pr"),
            ], Collapsed: true, BlockId: "pr-record"),
            new TemplateSettingsGroup("as", "更多：实物安装／取下记录（可选链接）",
            [
                new("as.mat", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: MaterialLabels),
                new("as.dev", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("as.proc", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                Multi("as.plant"),
                new("as.cnt", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                Multi("as.obs"),
                Multi("as.lim"),
                .. Hidden("as"),
            ], Collapsed: true, BlockId: "as-record"),
            new TemplateSettingsGroup("ev", "更多：实物保持／植物接触／持续使用记录（可选链接）",
            [
                new("ev.mat", TemplateSettingsEditor.Default, ChoiceColumns: 4, ChoiceLabels: MaterialLabels),
                new("ev.dev", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                new("ev.proc", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                Multi("ev.plant"),
                Multi("ev.place"),
                Multi("ev.test"),
                new("ev.when", TemplateSettingsEditor.Default, ChoiceColumns: 4),
                Multi("ev.hold"),
                Multi("ev.contact"),
                Multi("ev.obs"),
                Multi("ev.lim"),
                .. Hidden("ev"),
            ], Collapsed: true, BlockId: "ev-record"),
            new TemplateSettingsGroup("summary-check", "成品摘要", [], false, "summary", true),
        ]),
    ]);

    /// <summary>
    /// Strips the parameter id down with BaseOf, then finds it in Definition and returns the id of
    /// the tab that holds it. GroupOf uses the same two steps, so for the same input the two
    /// methods look up the same field.
    /// </summary>
    public static string TabOf(string parameterId) => Definition.Locate(PlantClipTemplateDefinition.BaseOf(parameterId)).TabId;

    /// <summary>
    /// Uses the same BaseOf and Locate path as TabOf, but returns the id of the group that holds
    /// the field rather than the tab.
    /// </summary>
    public static string GroupOf(string parameterId) => Definition.Locate(PlantClipTemplateDefinition.BaseOf(parameterId)).GroupId;
}
