/*
 * Builds the one static settings layout for the plant label design, keyed "Design.PlantLabel":
 * three tabs (shape, text, fit), each made of groups of parameter fields. Label dictionaries turn
 * stored choice values into the Chinese names shown on the page. Small helpers build the pieces
 * that repeat: per-tab header groups, optional-value field pairs, hidden record fields and
 * multiline notes. TabOf and GroupOf first reduce a parameter id with
 * PlantLabelTemplateDefinition.BaseOf, then ask Definition.Locate for the tab id (Item1) or group
 * id (Item2), so lookups run on the base id rather than the raw one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// PlantLabel 的页面表述（本体见 <see cref="TorviNia.Core.Templates.PlantLabelTemplateDefinition"/>）。
/// </summary>
public static class PlantLabelSettingsPresentation
{
    /// <summary>
    /// Choice labels for the "style" field, shown in a three-column graphic picker: S01 straight
    /// stake, S02 arrow, S03 replaceable insert. These dictionaries are static fields declared
    /// above Definition. Static initializers run in text order, so they are already filled when
    /// Definition is built; moving Definition above them would hand null ChoiceLabels to its
    /// fields.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new Dictionary<string, string>
    {
        { "S01", "直插牌" }, { "S02", "箭头牌" }, { "S03", "可换插片" }
    };

    /// <summary>
    /// Labels for "ar.dir", the pointing direction (right or left).
    /// </summary>
    private static readonly Dictionary<string, string> DirLabels = new Dictionary<string, string>
    {
        { "right", "指右" }, { "left", "指左" }
    };

    /// <summary>
    /// Labels for "tx.al", the text alignment; the keys are the stored values and the entries are
    /// the captions shown.
    /// </summary>
    private static readonly Dictionary<string, string> AlignLabels = new Dictionary<string, string>
    {
        { "center", "居中" }, { "left", "左对齐" }, { "right", "右对齐" }
    };

    /// <summary>
    /// Labels for "tx.mode": "auto" fits the text automatically, while "manual" means a hand-set
    /// text height (the "tx.h" field in the same group).
    /// </summary>
    private static readonly Dictionary<string, string> ModeLabels = new Dictionary<string, string>
    {
        { "auto", "自动适配" }, { "manual", "手动字高" }
    };

    /// <summary>
    /// Labels for "tx.rel": raised or engraved lettering. Its depth fields "tx.e" and "tx.d" follow
    /// it in the relief group.
    /// </summary>
    private static readonly Dictionary<string, string> ReliefLabels = new Dictionary<string, string>
    {
        { "raised", "凸字" }, { "engraved", "凹字" }
    };

    /// <summary>
    /// Labels for "en.src", which records where the environment values came from: demo values,
    /// user-supplied, confirmed measurement, or not recorded / to be confirmed.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new Dictionary<string, string>
    {
        { "demo", "演示参数" }, { "user", "用户提供" }, { "meas", "已确认测量" }, { "unrec", "来源未记录／待确认" }
    };

    /// <summary>
    /// Labels for "o.pb", the output pose of the label body: back on the bed, or back on the bed
    /// turned 45°.
    /// </summary>
    private static readonly Dictionary<string, string> BodyPoseLabels = new Dictionary<string, string>
    {
        { "back", "背面贴床" }, { "diag", "背面贴床转 45°" }
    };

    /// <summary>
    /// Labels for "o.pi", the insert's output pose. It has a single option, back on the bed with
    /// the text facing up.
    /// </summary>
    private static readonly Dictionary<string, string> InsertPoseLabels = new Dictionary<string, string>
    {
        { "back", "背面贴床（文字朝上）" }
    };

    /// <summary>
    /// Shared by "pr.mat", "as.mat" and "ev.mat", so the print, assembly and use records offer the
    /// same material choices. The three filament names map to themselves, and "other" gets a
    /// Chinese label.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new Dictionary<string, string>
    {
        { "PLA", "PLA" }, { "PETG", "PETG" }, { "ASA", "ASA" }, { "other", "其他" }
    };

    /// <summary>
    /// Yields two fields for one optional value: a visible field built positionally, whose last
    /// argument is the companion id from PlantLabelTemplateDefinition.SetId(key), and a hidden
    /// field under that same companion id. Because both land in the same group, "en.d", "en.D" and
    /// "en.rh" each add two entries to the env group.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) => new[]
    {
        new TemplateSettingsField(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null, PlantLabelTemplateDefinition.SetId(key)),
        new TemplateSettingsField(PlantLabelTemplateDefinition.SetId(key), IsHidden: true),
    };

    /// <summary>
    /// Yields the hidden fields for one record group: first kind + ".st", then kind + "." + s for
    /// each entry in RecordHiddenSuffixes, in that order. For example, Hidden("pr") gives "pr.st"
    /// followed by one "pr.&lt;suffix&gt;" per suffix. It is appended after the visible fields of
    /// the pr, as and ev groups.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind) => new[]
    {
        new TemplateSettingsField(kind + ".st", IsHidden: true),
    }.Concat(PlantLabelTemplateDefinition.RecordHiddenSuffixes
        .Select(s => new TemplateSettingsField(kind + "." + s, IsHidden: true)));

    /// <summary>
    /// Plain field that uses the multiline text editor. The record groups use it for free-text
    /// notes such as observations ("*.obs") and limits ("*.lim").
    /// </summary>
    private static TemplateSettingsField Multi(string key) =>
        new TemplateSettingsField(key, Editor: TemplateSettingsEditor.MultilineText);

    /// <summary>
    /// Opens every tab with three field-less groups: issues, tips and generation identity. Group
    /// ids carry the tab name (Top("fit") gives "issues-fit", "tips-fit", "identity-fit"), so the
    /// ids differ from tab to tab, while the BlockId stays the same ("issues", "tips", "identity").
    /// The same holds for the three "summary-*" groups at the end of each tab, which all share
    /// BlockId "summary".
    /// </summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) => new[]
    {
        new TemplateSettingsGroup("issues-" + tab, "需要处理", Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
        new TemplateSettingsGroup("tips-" + tab, "提示（不阻止）", Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
        new TemplateSettingsGroup("identity-" + tab, "生成身份", Array.Empty<TemplateSettingsField>(), BlockId: "identity", BlockFirst: true),
    };

    /// <summary>
    /// Each tab puts Top(tab) ahead of its own groups and turns the result into an array. "tx.m"
    /// appears twice: once in the shape tab's main-size group, marked IsReference, and once as a
    /// plain field in the text tab. The env group is concatenated piece by piece, so the order of
    /// its fields is exactly the order of the Concat calls. "id.log" is listed but hidden inside
    /// the checks group. Collapsed groups (more, section, pose, pr, as, ev) hold the secondary
    /// settings and records.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new TemplateSettingsPresentation(
        "Design.PlantLabel",
        new[]
        {
            new TemplateSettingsTab("shape", "款式与尺寸", Top("shape").Concat(
                new[]
                {
                    new TemplateSettingsGroup("style", "款式", new[]
                    {
                        new TemplateSettingsField(
                            "style",
                            Editor: TemplateSettingsEditor.GraphicChoice,
                            ChoiceColumns: 3,
                            ChoiceLabels: StyleLabels),
                        new TemplateSettingsField("ar.dir", ChoiceLabels: DirLabels),
                    }, BlockId: "style-note"),
                    new TemplateSettingsGroup("main", "主要尺寸", new[]
                    {
                        new TemplateSettingsField("h.W"), new TemplateSettingsField("h.H"), new TemplateSettingsField("h.t"),
                        new TemplateSettingsField("h.tip"), new TemplateSettingsField("i.W"), new TemplateSettingsField("i.H"),
                        new TemplateSettingsField("i.T"), new TemplateSettingsField("s.L"), new TemplateSettingsField("tx.m", IsReference: true),
                    }, BlockId: "shape-readout"),
                    new TemplateSettingsGroup("more", "更多：插杆与边缘", new[]
                    {
                        new TemplateSettingsField("s.w"), new TemplateSettingsField("s.tp"), new TemplateSettingsField("s.bt"),
                        new TemplateSettingsField("s.rf"), new TemplateSettingsField("h.r"), new TemplateSettingsField("h.tr"),
                        new TemplateSettingsField("s.t"),
                    }, Collapsed: true, BlockId: "stem-readout"),
                    new TemplateSettingsGroup("observe", "观察与参考", Array.Empty<TemplateSettingsField>(), BlockId: "observe"),
                    new TemplateSettingsGroup("summary-shape", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
                }).ToArray()),
            new TemplateSettingsTab("text", "文字与排版", Top("text").Concat(
                new[]
                {
                    new TemplateSettingsGroup("text", "文字内容", new[]
                    {
                        new TemplateSettingsField("tx.on"),
                        new TemplateSettingsField("tx.m"),
                        new TemplateSettingsField("tx.son"), new TemplateSettingsField("tx.s"), new TemplateSettingsField("tx.f", Editor: TemplateSettingsEditor.Font, ChoiceColumns: 4), new TemplateSettingsField("tx.al", ChoiceLabels: AlignLabels),
                    }, BlockId: "front-figure"),
                    new TemplateSettingsGroup("size", "字高与排版", new[]
                    {
                        new TemplateSettingsField("tx.mode", ChoiceLabels: ModeLabels), new TemplateSettingsField("tx.h"),
                        new TemplateSettingsField("tx.sh"), new TemplateSettingsField("tx.g"), new TemplateSettingsField("tx.mg"),
                    }, BlockId: "text-readout"),
                    new TemplateSettingsGroup("relief", "凸字／凹字", new[]
                    {
                        new TemplateSettingsField("tx.rel", ChoiceLabels: ReliefLabels), new TemplateSettingsField("tx.e"),
                        new TemplateSettingsField("tx.d"),
                    }, BlockId: "relief-readout"),
                    new TemplateSettingsGroup("summary-text", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
                }).ToArray()),
            new TemplateSettingsTab("fit", "插装与检查", Top("fit").Concat(
                new[]
                {
                    new TemplateSettingsGroup("fit", "插片与插座配合（可换插片）", new[]
                    {
                        new TemplateSettingsField("c.w"), new TemplateSettingsField("c.z"), new TemplateSettingsField("c.s"),
                        new TemplateSettingsField("c.tb"), new TemplateSettingsField("c.tf"), new TemplateSettingsField("c.b"),
                        new TemplateSettingsField("c.u"), new TemplateSettingsField("c.p"), new TemplateSettingsField("c.l"),
                        new TemplateSettingsField("i.ew"), new TemplateSettingsField("i.eh"), new TemplateSettingsField("c.r"),
                    }, BlockId: "fit-readout"),
                    new TemplateSettingsGroup("env", "插装环境（参考，不打印）", new[]
                    {
                        new TemplateSettingsField("en.use"), new TemplateSettingsField("en.src", ChoiceLabels: SourceLabels),
                    }.Concat(Optional("en.d")).Concat(new[]
                    {
                        new TemplateSettingsField("en.Duse"),
                    }).Concat(Optional("en.D")).Concat(Optional("en.rh")).Concat(new[]
                    {
                        new TemplateSettingsField("en.ob"),
                        new TemplateSettingsField("eo.x0"), new TemplateSettingsField("eo.x1"), new TemplateSettingsField("eo.d0"),
                        new TemplateSettingsField("eo.d1"), new TemplateSettingsField("eo.z0"), new TemplateSettingsField("eo.z1"),
                    }).ToArray(), BlockId: "env-readout"),
                    new TemplateSettingsGroup("path", "装入／取出与插土过程", new[]
                    {
                        new TemplateSettingsField("io.use"), new TemplateSettingsField("io.x0"), new TemplateSettingsField("io.x1"),
                        new TemplateSettingsField("io.y0"), new TemplateSettingsField("io.y1"), new TemplateSettingsField("io.z0"),
                        new TemplateSettingsField("io.z1"),
                    }, BlockId: "path-readout"),
                    new TemplateSettingsGroup("section", "剖面", Array.Empty<TemplateSettingsField>(), Collapsed: true, BlockId: "section-readout"),
                    new TemplateSettingsGroup("checks", "软件几何检查（分开报告）", new[]
                    {
                        new TemplateSettingsField("id.log", IsHidden: true),
                    }, BlockId: "status-readout"),
                    new TemplateSettingsGroup("pose", "更多：输出姿态", new[]
                    {
                        new TemplateSettingsField("o.pb", ChoiceLabels: BodyPoseLabels), new TemplateSettingsField("o.pi", ChoiceLabels: InsertPoseLabels),
                    }, Collapsed: true, BlockId: "pose-readout"),
                    new TemplateSettingsGroup("pr", "更多：实际打印记录（可选链接）", new[]
                    {
                        new TemplateSettingsField("pr.mat", ChoiceLabels: MaterialLabels), new TemplateSettingsField("pr.dev"),
                        new TemplateSettingsField("pr.proc"), Multi("pr.obs"),
                    }.Concat(Hidden("pr")).ToArray(), Collapsed: true, BlockId: "pr-record"),
                    new TemplateSettingsGroup("as", "更多：实物装配／换片记录（可选链接）", new[]
                    {
                        new TemplateSettingsField("as.mat", ChoiceLabels: MaterialLabels), new TemplateSettingsField("as.dev"),
                        new TemplateSettingsField("as.proc"), new TemplateSettingsField("as.cnt"),
                        Multi("as.obs"), Multi("as.lim"),
                    }.Concat(Hidden("as")).ToArray(), Collapsed: true, BlockId: "as-record"),
                    new TemplateSettingsGroup("ev", "更多：用途／阅读／耐候记录（可选链接）", new[]
                    {
                        new TemplateSettingsField("ev.mat", ChoiceLabels: MaterialLabels), new TemplateSettingsField("ev.dev"),
                        new TemplateSettingsField("ev.proc"), Multi("ev.plant"), Multi("ev.place"), Multi("ev.test"),
                        new TemplateSettingsField("ev.when"), Multi("ev.read"), Multi("ev.weather"), Multi("ev.hold"),
                        Multi("ev.obs"), Multi("ev.lim"),
                    }.Concat(Hidden("ev")).ToArray(), Collapsed: true, BlockId: "ev-record"),
                    new TemplateSettingsGroup("summary-fit", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
                }).ToArray()),
        });

    /// <summary>字段所在页面 id。</summary>
    public static string TabOf(string parameterId) => PlantLabelSettingsPresentation.Definition.Locate(PlantLabelTemplateDefinition.BaseOf(parameterId)).Item1;

    /// <summary>字段所在组 id。</summary>
    public static string GroupOf(string parameterId) => PlantLabelSettingsPresentation.Definition.Locate(PlantLabelTemplateDefinition.BaseOf(parameterId)).Item2;
}
