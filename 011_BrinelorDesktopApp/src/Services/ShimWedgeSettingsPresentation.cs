/*
 * Declares the fixed settings layout for the shim/wedge design template. The layout has three tabs
 * of groups, and each group lists its parameter fields, its choice-label tables and the readout
 * block it hosts. The layout is built once into the static Definition. Helper methods expand one
 * key into several fields, so related ids land in the same group. TabOf and GroupOf report where a
 * parameter lives by reducing its id with BaseOf and asking the layout to locate that key.
 */
using Brinelor.Desktop.Content;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

public static class ShimWedgeSettingsPresentation
{
    /// <summary>
    /// Expands one parameter key into a pair of fields. The first is the editable field, which
    /// names its companion id from SetId in its final argument. The second is a hidden field under
    /// that companion id, so the companion is placed in the same group. For example,
    /// Optional("f.a") yields "f.a" followed by a hidden SetId("f.a").
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) => new[]
    {
        new TemplateSettingsField(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null,
            ShimWedgeTemplateDefinition.SetId(key)),
        new TemplateSettingsField(ShimWedgeTemplateDefinition.SetId(key), IsHidden: true)
    };

    /// <summary>
    /// Produces one hidden field for each entry of RecordHiddenSuffixes, named as the kind, a dot,
    /// then the suffix; with kind "pr" and a suffix "s" the name is "pr.s". An empty suffix list
    /// adds no fields.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind) =>
        ShimWedgeTemplateDefinition.RecordHiddenSuffixes
            .Select(s => new TemplateSettingsField(kind + "." + s, IsHidden: true));

    /// <summary>
    /// Shorthand for a field edited as multiline text, used for the free-text entries of the print
    /// and usage records.
    /// </summary>
    private static TemplateSettingsField Multi(string key) =>
        new(key, Editor: TemplateSettingsEditor.MultilineText);

    /// <summary>
    /// Choice tables map each stored option value to its display text, so keys must match the
    /// values the template stores while only the text is shown. These tables are static fields,
    /// which are initialized in textual order, so they must stay above Definition because its
    /// initializer reads them.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "平垫", ["S02"] = "斜楔", ["S03"] = "带防滑槽"
    };

    /// <summary>
    /// Option labels for the "g.base" field in the style group.
    /// </summary>
    private static readonly Dictionary<string, string> BaseLabels = new()
    {
        ["flat"] = "带槽平垫", ["wedge"] = "带槽斜楔"
    };

    /// <summary>
    /// Labels for "k.by", which chooses between entering dimensions directly and deriving them from
    /// a target compensation.
    /// </summary>
    private static readonly Dictionary<string, string> BasisLabels = new()
    {
        ["dir"] = "直接设计尺寸", ["tgt"] = "按目标补偿推导"
    };

    /// <summary>
    /// Labels for "e.side", which sets which top edges get the chamfer.
    /// </summary>
    private static readonly Dictionary<string, string> SideLabels = new()
    {
        ["all"] = "顶面四周", ["sides"] = "顶面两侧长边"
    };

    /// <summary>
    /// Labels for "f.src", which records where the foot reference values came from.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "演示参数", ["user"] = "用户提供", ["meas"] = "已确认测量",
        ["unrec"] = "来源未记录／待确认"
    };

    /// <summary>
    /// Labels for "f.shape"; the text for "other" marks that option as unsupported.
    /// </summary>
    private static readonly Dictionary<string, string> ShapeLabels = new()
    {
        ["rect"] = "实心矩形平面底", ["circle"] = "实心圆形平面底",
        ["other"] = "空心／凹底／软脚／不规则（未支持）"
    };

    /// <summary>
    /// Labels for "gd.type"; as with shapes, the text for "soft" marks it as unsupported.
    /// </summary>
    private static readonly Dictionary<string, string> GroundLabels = new()
    {
        ["flat"] = "刚性平面 Z＝0", ["unk"] = "未知", ["soft"] = "软质或不平（未支持）"
    };

    /// <summary>
    /// Labels for "o.pose", the output orientation on the bed.
    /// </summary>
    private static readonly Dictionary<string, string> PoseLabels = new()
    {
        ["base"] = "底面贴床", ["diag"] = "底面贴床转 45°", ["side"] = "侧面贴床"
    };

    /// <summary>
    /// Material choices shared by "pr.mat" and "ev.mat"; each value doubles as its own text, except
    /// "other".
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA", ["PETG"] = "PETG", ["ASA"] = "ASA", ["other"] = "其他"
    };

    /// <summary>
    /// Each tab opens with issues, tips and identity groups and closes with a summary group. These
    /// groups have no fields and reuse the same block id, and they differ only by the tab suffix on
    /// their group id. Groups whose titles begin with "更多" pass true in the fourth slot. Field
    /// lists mix literal fields with spread helper output, so field order inside a group follows
    /// the order written here.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.ShimWedge",
    [
        new("shape", "款式与尺寸",
        [
            new TemplateSettingsGroup("issues-shape", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", true),
            new TemplateSettingsGroup("tips-shape", "提示（不阻止）", Array.Empty<TemplateSettingsField>(), false, "tips", true),
            new TemplateSettingsGroup("identity-shape", "生成身份", Array.Empty<TemplateSettingsField>(), false, "identity", true),
            new TemplateSettingsGroup("style", "款式", new[]
            {
                new TemplateSettingsField("style", TemplateSettingsEditor.GraphicChoice, 3, ChoiceLabels: StyleLabels),
                new TemplateSettingsField("g.base", ChoiceLabels: BaseLabels)
            }, BlockId: "style-note"),
            new TemplateSettingsGroup("main", "长度、宽度与补偿高度", new[]
            {
                new TemplateSettingsField("k.by", ChoiceLabels: BasisLabels),
                new TemplateSettingsField("k.L"), new TemplateSettingsField("k.W"),
                new TemplateSettingsField("k.h"), new TemplateSettingsField("k.h0"),
                new TemplateSettingsField("k.h1")
            }, BlockId: "height-readout"),
            new TemplateSettingsGroup("detail", "更多：边缘倒角", new[]
            {
                new TemplateSettingsField("e.c"),
                new TemplateSettingsField("e.side", ChoiceLabels: SideLabels)
            }, true, "edge-readout"),
            new TemplateSettingsGroup("observe", "观察与参考", Array.Empty<TemplateSettingsField>(), false, "observe", false),
            new TemplateSettingsGroup("summary-shape", "成品摘要", Array.Empty<TemplateSettingsField>(), false, "summary", true)
        ]),
        new("support", "支承与放置",
        [
            new TemplateSettingsGroup("issues-support", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", true),
            new TemplateSettingsGroup("tips-support", "提示（不阻止）", Array.Empty<TemplateSettingsField>(), false, "tips", true),
            new TemplateSettingsGroup("identity-support", "生成身份", Array.Empty<TemplateSettingsField>(), false, "identity", true),
            new TemplateSettingsGroup("foot", "支承参考（被支承物脚底，不打印）",
            [
                new TemplateSettingsField("f.use"),
                new TemplateSettingsField("f.src", ChoiceLabels: SourceLabels),
                new TemplateSettingsField("f.shape", ChoiceLabels: ShapeLabels),
                ..Optional("f.a"), ..Optional("f.b"), ..Optional("f.d"),
                ..Optional("f.x"), ..Optional("f.H"), ..Optional("f.beta")
            ], BlockId: "contact-readout"),
            new TemplateSettingsGroup("pos", "更多：位置 y* 与目标接触面积",
            [
                ..Optional("f.y"), ..Optional("f.A")
            ], true, "pos-readout"),
            new TemplateSettingsGroup("ground", "更多：局部地面（下表面）",
            [
                new TemplateSettingsField("gd.use"),
                new TemplateSettingsField("gd.type", ChoiceLabels: GroundLabels)
            ], true, "ground-readout"),
            new TemplateSettingsGroup("path", "更多：安装路径与已知障碍",
            [
                new TemplateSettingsField("ins.u"),
                new TemplateSettingsField("ob.use"), new TemplateSettingsField("ob.x0"),
                new TemplateSettingsField("ob.x1"), new TemplateSettingsField("ob.h")
            ], true, "path-readout"),
            new TemplateSettingsGroup("pose", "更多：输出姿态", new[]
            {
                new TemplateSettingsField("o.pose", ChoiceLabels: PoseLabels)
            }, true, "pose-readout"),
            new TemplateSettingsGroup("summary-support", "成品摘要", Array.Empty<TemplateSettingsField>(), false, "summary", true)
        ]),
        new("groove", "纹理与检查",
        [
            new TemplateSettingsGroup("issues-groove", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", true),
            new TemplateSettingsGroup("tips-groove", "提示（不阻止）", Array.Empty<TemplateSettingsField>(), false, "tips", true),
            new TemplateSettingsGroup("identity-groove", "生成身份", Array.Empty<TemplateSettingsField>(), false, "identity", true),
            new TemplateSettingsGroup("groove", "防滑槽（真实下凹结构）",
            [
                new TemplateSettingsField("g.on"), new TemplateSettingsField("g.w"),
                new TemplateSettingsField("g.p"), new TemplateSettingsField("g.g"),
                new TemplateSettingsField("g.e"), new TemplateSettingsField("g.b")
            ], BlockId: "groove-readout"),
            new TemplateSettingsGroup("checks", "检查状态（分开报告）", new[]
            {
                new TemplateSettingsField("id.log", IsHidden: true)
            }, BlockId: "status-readout"),
            new TemplateSettingsGroup("section", "更多：局部剖面", Array.Empty<TemplateSettingsField>(), true, "section-readout"),
            new TemplateSettingsGroup("pr", "更多：实际打印记录（可选链接）",
            [
                new TemplateSettingsField("pr.mat", ChoiceLabels: MaterialLabels),
                new TemplateSettingsField("pr.dev"), new TemplateSettingsField("pr.proc"),
                Multi("pr.obs"),
                new TemplateSettingsField("pr.st", IsHidden: true),
                ..Hidden("pr")
            ], true, "pr-record"),
            new TemplateSettingsGroup("ev", "更多：实物用途记录（可选链接）",
            [
                new TemplateSettingsField("ev.mat", ChoiceLabels: MaterialLabels),
                new TemplateSettingsField("ev.dev"), new TemplateSettingsField("ev.proc"),
                Multi("ev.obj"), Multi("ev.load"), Multi("ev.test"),
                new TemplateSettingsField("ev.when"),
                Multi("ev.slip"), Multi("ev.dent"), Multi("ev.def"),
                Multi("ev.obs"), Multi("ev.lim"),
                new TemplateSettingsField("ev.st", IsHidden: true),
                ..Hidden("ev")
            ], true, "ev-record"),
            new TemplateSettingsGroup("summary-groove", "成品摘要", Array.Empty<TemplateSettingsField>(), false, "summary", true)
        ])
    ]);

    /// <summary>
    /// Finds the tab holding a parameter. The id is first reduced with BaseOf, so the result
    /// depends on Locate finding that base key in Definition.
    /// </summary>
    public static string TabOf(string parameterId)
        => Definition.Locate(ShimWedgeTemplateDefinition.BaseOf(parameterId)).TabId;

    /// <summary>
    /// Same lookup as TabOf but returns the group id; for a base key of "f.use", for example, the
    /// group is "foot".
    /// </summary>
    public static string GroupOf(string parameterId)
        => Definition.Locate(ShimWedgeTemplateDefinition.BaseOf(parameterId)).GroupId;
}
