/*
 * Declares, as one static value, how the tube-cap template's parameters are laid out in the
 * settings UI: three tabs, each a list of groups that either hold parameter fields or are empty
 * groups identified only by a BlockId. The label dictionaries supply the text shown for each
 * stored option key. The small builders produce field shapes that recur, and Definition assembles
 * the whole layout once, at type initialization. TabOf and GroupOf answer lookups against that
 * finished layout. The issues, tips, identity and summary blocks recur in every tab under distinct
 * group ids that share one BlockId per kind.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>UI 呈现：下拉标签与分区。不持有原始数值。</summary>
public static class TubeCapSettingsPresentation
{
    /// <summary>
    /// Static initializers run in declaration order, so every label dictionary must stay above
    /// Definition; if one were moved below it, Definition would capture a null ChoiceLabels. The
    /// keys here are the values stored for the style field, which is shown as a two-column graphic
    /// picker.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "圆管外套帽", ["S02"] = "圆管内塞盖",
        ["S03"] = "方管外套帽", ["S04"] = "方管内塞盖",
    };

    /// <summary>
    /// Display text for the two fit.by options, keyed by the stored value.
    /// </summary>
    private static readonly Dictionary<string, string> FitLabels = new()
    {
        ["der"] = "按管件测量推导", ["free"] = "自由设计配合轮廓",
    };

    /// <summary>
    /// Display text for the two pl.by options, keyed by the stored value.
    /// </summary>
    private static readonly Dictionary<string, string> PlateLabels = new()
    {
        ["ext"] = "按管外轮廓外扩", ["fix"] = "固定盖面尺寸",
    };

    /// <summary>
    /// Options for t.src; unrec is the key whose label marks the source as unrecorded or awaiting
    /// confirmation.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "演示参数", ["user"] = "用户提供",
        ["meas"] = "已确认测量", ["unrec"] = "来源未记录／待确认",
    };

    /// <summary>
    /// Options for t.lsEnd. The labels mark neck and weld as unsupported, but this map only
    /// supplies text and enforces nothing itself.
    /// </summary>
    private static readonly Dictionary<string, string> StraightLabels = new()
    {
        ["unk"] = "直段之后未知", ["stop"] = "刚性挡止（整截面）",
        ["neck"] = "局部缩口（不支持）", ["weld"] = "焊缝／卷边／凸起（不支持）",
    };

    /// <summary>
    /// Options for t.end. As with the straight-section labels, the unsupported markings are text
    /// only.
    /// </summary>
    private static readonly Dictionary<string, string> EndLabels = new()
    {
        ["flat"] = "平整（已确认）", ["unk"] = "未确认",
        ["burr"] = "毛刺／卷边（不支持）", ["bevel"] = "斜切口（不支持）",
    };

    /// <summary>
    /// The keys are strings, not numbers: tr.n stores "1" or "3", and only the label for "3"
    /// carries the ±0.10 note.
    /// </summary>
    private static readonly Dictionary<string, string> CountLabels = new()
    {
        ["1"] = "单个（当前余量）", ["3"] = "三个（±0.10）",
    };

    /// <summary>
    /// Options for ft.res; "none" is the key shown as not filled in.
    /// </summary>
    private static readonly Dictionary<string, string> ResultLabels = new()
    {
        ["none"] = "未填写", ["loose"] = "偏松", ["ok"] = "合适",
        ["tight"] = "偏紧", ["no"] = "装不进",
    };

    /// <summary>
    /// Shared by ft.mat and ev.mat, so changing one entry changes the label in both record
    /// sections.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA", ["PETG"] = "PETG", ["ASA"] = "ASA",
        ["TPU"] = "TPU（不在本轮刚性款）", ["other"] = "其他",
    };

    /// <summary>
    /// Shared by ft.dir and ev.dir, so both record sections offer the same three direction choices.
    /// </summary>
    private static readonly Dictionary<string, string> DirectionLabels = new()
    {
        ["pose"] = "推荐打印姿态", ["side"] = "侧放", ["other"] = "其他",
    };

    /// <summary>
    /// Returns a pair in fixed order: first a field for key itself, whose last argument is
    /// SetId(key), then a field whose id is SetId(key) and whose eighth argument is true. For
    /// example, Optional("t.D") inserts t.D and then SetId("t.D") between t.src and t.sec, in the
    /// order the Concat chain lists them.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key)
    {
        // 开关本身；数值字段随它显隐（镜像后端显现资格）。
        return
        [
            new TemplateSettingsField(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null,
                TubeCapTemplateDefinition.SetId(key)),
            new TemplateSettingsField(TubeCapTemplateDefinition.SetId(key),
                TemplateSettingsEditor.Default, 4, null, false, null, false, true),
        ];
    }

    /// <summary>
    /// Builds a field with 3 and 3 as its ninth and tenth arguments; it is used only for k.c and
    /// k.ax.
    /// </summary>
    private static TemplateSettingsField Thin(string key) => new(
        key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3);

    /// <summary>
    /// Builds one field per entry of RecordHiddenSuffixes, with the id formed as kind + "." +
    /// suffix; a suffix "x" would make Hidden("ft") yield ft.x. These fields use the same argument
    /// pattern as ft.st, ev.st and id.log, and they are appended after the visible record fields.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind) =>
        TubeCapTemplateDefinition.RecordHiddenSuffixes.Select(s => new TemplateSettingsField(
            kind + "." + s, TemplateSettingsEditor.Default, 4, null, false, null, false, true));

    /// <summary>三个工作台：款式与尺寸 · 配合与安装 · 试配与检查。
    /// 所有后端参数仍唯一地属于一个分组；不新增伪参数。</summary>
    public static TemplateSettingsPresentation Definition { get; } = new("Design.TubeCap", new TemplateSettingsTab[]
    {
        new("shape", "款式与尺寸", new[]
        {
            new TemplateSettingsGroup("issues-shape", "需要处理", System.Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
            new TemplateSettingsGroup("tips-shape", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
            new TemplateSettingsGroup("identity-shape", "生成身份", System.Array.Empty<TemplateSettingsField>(), BlockId: "identity", BlockFirst: true),
            new("style", "款式", new[]
            {
                new TemplateSettingsField("style", TemplateSettingsEditor.GraphicChoice, ChoiceColumns: 2, ChoiceLabels: StyleLabels),
            }, BlockFirst: false, BlockId: "style-note"),
            new("main", "配合与主尺寸", new[]
            {
                new TemplateSettingsField("fit.by", TemplateSettingsEditor.Default, ChoiceLabels: FitLabels),
                Thin("k.c"),
                new TemplateSettingsField("fc.D"), new TemplateSettingsField("fc.A"),
                new TemplateSettingsField("fc.R"),
                new TemplateSettingsField("fp.d"), new TemplateSettingsField("fp.a"),
                new TemplateSettingsField("fp.r"),
                new TemplateSettingsField("k.L"), new TemplateSettingsField("k.w"), new TemplateSettingsField("k.tb"),
                new TemplateSettingsField("pl.by", TemplateSettingsEditor.Default, ChoiceLabels: PlateLabels),
                new TemplateSettingsField("pl.e"), new TemplateSettingsField("pl.D"), new TemplateSettingsField("pl.A"),
                new TemplateSettingsField("pl.R"),
            }, BlockFirst: false, BlockId: "fit-readout"),
            new("detail", "更多：导入段、外缘圆润与下缘倒角", new[]
            {
                new TemplateSettingsField("ld.on"),
                new TemplateSettingsField("ld.a"), new TemplateSettingsField("ld.r"),
                new TemplateSettingsField("k.er"),
                new TemplateSettingsField("pl.ch"),
            }, Collapsed: true, BlockId: "detail-readout", BlockFirst: false),
            new TemplateSettingsGroup("observe", "观察与参考", System.Array.Empty<TemplateSettingsField>(), BlockId: "observe", BlockFirst: false),
            new TemplateSettingsGroup("summary-shape", "成品摘要", System.Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
        }),
        new("fit", "配合与安装", new[]
        {
            new TemplateSettingsGroup("issues-fit", "需要处理", System.Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
            new TemplateSettingsGroup("tips-fit", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
            new TemplateSettingsGroup("identity-fit", "生成身份", System.Array.Empty<TemplateSettingsField>(), BlockId: "identity", BlockFirst: true),
            new("tube", "管件参考（不打印）", new List<TemplateSettingsField>
            {
                new TemplateSettingsField("t.use"),
                new TemplateSettingsField("t.src", TemplateSettingsEditor.Default, ChoiceLabels: SourceLabels),
            }
            .Concat(Optional("t.D"))
            .Concat(Optional("t.d"))
            .Concat(Optional("t.A"))
            .Concat(Optional("t.RA"))
            .Concat(Optional("t.a"))
            .Concat(Optional("t.ra"))
            .Concat(new[]
            {
                new TemplateSettingsField("t.sec"),
                new TemplateSettingsField("t.end", TemplateSettingsEditor.Default, ChoiceLabels: EndLabels),
            })
            .ToArray(), BlockId: "tube-readout", BlockFirst: false),
            new("depth", "深度与障碍", new List<TemplateSettingsField>()
            {
            }
            .Concat(Optional("t.ls"))
            .Concat(new[]
            {
                new TemplateSettingsField("t.lsEnd", TemplateSettingsEditor.Default, ChoiceLabels: StraightLabels),
                Thin("k.ax"),
            })
            .ToArray(), BlockId: "depth-readout", BlockFirst: false),
            new TemplateSettingsGroup("seat", "落座与承托（真实材料）", System.Array.Empty<TemplateSettingsField>(), BlockId: "seat-readout", BlockFirst: false),
            new TemplateSettingsGroup("path", "插拔路径（同一函数驱动动画与检查）", System.Array.Empty<TemplateSettingsField>(), BlockId: "path-readout", BlockFirst: false),
            new TemplateSettingsGroup("section", "局部剖面", System.Array.Empty<TemplateSettingsField>(), BlockId: "section-readout", BlockFirst: false),
            new TemplateSettingsGroup("summary-fit", "成品摘要", System.Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
        }),
        new("trial", "试配与检查", new[]
        {
            new TemplateSettingsGroup("issues-trial", "需要处理", System.Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
            new TemplateSettingsGroup("tips-trial", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
            new TemplateSettingsGroup("identity-trial", "生成身份", System.Array.Empty<TemplateSettingsField>(), BlockId: "identity", BlockFirst: true),
            new("trial", "试配片（短段，独立辅助物品）", new[]
            {
                new TemplateSettingsField("tr.n", TemplateSettingsEditor.Default, ChoiceLabels: CountLabels),
                new TemplateSettingsField("tr.L"),
                new TemplateSettingsField("tr.t"),
            }, BlockId: "trial-readout", BlockFirst: false),
            new("ft", "截面试配记录（可选链接试配片）", new List<TemplateSettingsField>
            {
                new TemplateSettingsField("ft.res", TemplateSettingsEditor.Default, ChoiceLabels: ResultLabels),
                new TemplateSettingsField("ft.mat", TemplateSettingsEditor.Default, ChoiceLabels: MaterialLabels),
                new TemplateSettingsField("ft.dir", TemplateSettingsEditor.Default, ChoiceLabels: DirectionLabels),
                new TemplateSettingsField("ft.obs", TemplateSettingsEditor.MultilineText),
                new TemplateSettingsField("ft.st", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
                new TemplateSettingsField("ft.trial", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
            }.Concat(Hidden("ft")).ToArray(), BlockId: "ft-record", BlockFirst: false),
            new("ev", "完整用途记录（可选链接）", new List<TemplateSettingsField>
            {
                new TemplateSettingsField("ev.mat", TemplateSettingsEditor.Default, ChoiceLabels: MaterialLabels),
                new TemplateSettingsField("ev.dir", TemplateSettingsEditor.Default, ChoiceLabels: DirectionLabels),
                new TemplateSettingsField("ev.tube", TemplateSettingsEditor.MultilineText),
                new TemplateSettingsField("ev.use", TemplateSettingsEditor.MultilineText),
                new TemplateSettingsField("ev.cyc", TemplateSettingsEditor.MultilineText),
                new TemplateSettingsField("ev.obs", TemplateSettingsEditor.MultilineText),
                new TemplateSettingsField("ev.lim", TemplateSettingsEditor.MultilineText),
                new TemplateSettingsField("ev.st", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
            }.Concat(Hidden("ev")).ToArray(), BlockId: "ev-record", BlockFirst: false),
            new("checks", "检查状态（分开报告）", new[]
            {
                new TemplateSettingsField("id.log", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
            }, BlockId: "status-readout", BlockFirst: false),
            new TemplateSettingsGroup("summary-trial", "成品摘要", System.Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
        }),
    });

    /// <summary>
    /// The id is passed through BaseOf first, so this returns the tab in which Locate finds that
    /// base id. Definition is only queried here, never rebuilt.
    /// </summary>
    public static string TabOf(string parameterId) => Definition.Locate(TubeCapTemplateDefinition.BaseOf(parameterId)).TabId;

    /// <summary>
    /// Uses the same BaseOf-then-Locate path as TabOf, but returns the group id instead of the tab
    /// id.
    /// </summary>
    public static string GroupOf(string parameterId) => Definition.Locate(TubeCapTemplateDefinition.BaseOf(parameterId)).GroupId;
}
