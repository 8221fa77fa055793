/*
 * Builds the one settings layout for the light hook template and answers which tab and group a
 * parameter belongs to. The layout has three tabs of groups, and the label dictionaries below
 * supply choice text. Build assembles the tree once and Definition caches it. TabOf and GroupOf
 * reduce an id with LightHookTemplateDefinition.BaseOf and then look it up in that cached
 * instance. Optional and Thin are field factories used only inside Build. Optional turns one key
 * into a visible field plus a hidden companion whose id is SetId(key).
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 轻型挂钩模板的参数表态：选项卡、分组、字段与选项文案。文案用户可见；参数标识不改名；
/// 布局只有这一份声明。分为挂物与尺寸、钩体与安装、取放与检查三个选项卡。
/// </summary>
public static class LightHookSettingsPresentation
{
    /// <summary>
    /// Returns a pair for one key: the visible field, which passes SetId(key) as its last argument,
    /// and a hidden field whose id is that same SetId(key). Call sites spread the pair with `..`
    /// into a group's collection expression, so both always land in the same group. For example,
    /// the five Optional calls in the "body" group add ten fields, five of them hidden.
    /// </summary>
    static IEnumerable<TemplateSettingsField> Optional(string key) => new[]
    {
        new TemplateSettingsField(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null,
            LightHookTemplateDefinition.SetId(key)),
        new TemplateSettingsField(LightHookTemplateDefinition.SetId(key), IsHidden: true),
    };

    /// <summary>
    /// The id goes through BaseOf before Locate, so the lookup runs against a key as declared in
    /// Build. Reading Definition here triggers the type's static initialization on first use, so
    /// Build runs before the first lookup completes.
    /// </summary>
    public static string TabOf(string parameterId) =>
        Definition.Locate(LightHookTemplateDefinition.BaseOf(parameterId)).TabId;

    /// <summary>
    /// Works like TabOf but returns the group id. Some group ids, such as "item" and "hook", repeat
    /// tab ids. A caller must therefore not mix the results of TabOf and GroupOf.
    /// </summary>
    public static string GroupOf(string parameterId) =>
        Definition.Locate(LightHookTemplateDefinition.BaseOf(parameterId)).GroupId;

    /// <summary>
    /// In each label dictionary, the keys are the values a choice field holds and the values are
    /// the text the user sees. This one feeds the "style" field, the only field in the layout that
    /// uses the GraphicChoice editor.
    /// </summary>
    static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "粘贴底座款",
        ["S02"] = "螺钉固定款",
        ["S03"] = "板边挂钩款",
    };

    /// <summary>
    /// Supplies the choice text for "it.k" in the item-reference group.
    /// </summary>
    static readonly Dictionary<string, string> KindLabels = new()
    {
        ["cord"] = "圆截面挂绳",
        ["ring"] = "刚性挂环",
        ["strap"] = "扁挂带",
    };

    /// <summary>
    /// Supplies the choice text for "s.by" in the hole group. SlotLabels below does the same for
    /// "c.by" in the board group.
    /// </summary>
    static readonly Dictionary<string, string> HoleLabels = new()
    {
        ["fixed"] = "固定孔距",
        ["edge"] = "按背板推导",
    };

    /// <summary>
    /// Keys here differ from those in HoleLabels even though both dictionaries back a similar "by"
    /// field. Each field reads only the dictionary passed to it in Build.
    /// </summary>
    static readonly Dictionary<string, string> SlotLabels = new()
    {
        ["margin"] = "板厚＋总余量",
        ["net"] = "板厚＋挂口净距",
    };

    /// <summary>
    /// Backs "ev.mat". Every key except "other" is shown unchanged as its own label.
    /// </summary>
    static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA",
        ["PETG"] = "PETG",
        ["ASA"] = "ASA",
        ["other"] = "其他",
    };

    /// <summary>
    /// Backs "ev.dir". It shares the "other" key with MaterialLabels without conflict, because each
    /// field gets its own dictionary.
    /// </summary>
    static readonly Dictionary<string, string> DirectionLabels = new()
    {
        ["pose"] = "推荐打印姿态",
        ["back"] = "背面贴床",
        ["other"] = "其他",
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below the label dictionaries. If
    /// it moved above them, Build would run while they are still null, and the choice fields would
    /// receive null labels.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = Build();

    /// <summary>
    /// Used for "it.ts", "tp.t", "c.d" and "c.G". Its positional arguments match the visible field
    /// that Optional creates up to the last two numbers, which are 3, 3 here instead of -1, 2.
    /// Unlike Optional, it adds no companion id and no hidden field.
    /// </summary>
    static TemplateSettingsField Thin(string key) =>
        new(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3);

    /// <summary>
    /// Each of the three tabs opens with an issues group and a tips group and closes with a summary
    /// group. All three are BlockFirst and have empty field lists. Their group ids carry a tab
    /// suffix such as "-item", while their BlockId is shared, so the same block repeats on every
    /// tab. Groups with an empty field array show only their block. "body" and "hookMore" start
    /// collapsed. "ev.st", "ev.sig" and "ev.geo" are hidden fields kept in the evidence group.
    /// Collection expressions let Optional pairs be spliced in between ordinary fields.
    /// </summary>
    static TemplateSettingsPresentation Build() => new(
        "Design.LightHook",
        new[]
        {
            // —— 挂物与尺寸 ——
            new TemplateSettingsTab("item", "挂物与尺寸",
                new[]
                {
                    new TemplateSettingsGroup("issues-item", "需要处理",
                        Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                    new TemplateSettingsGroup("tips-item", "提示（不阻止）",
                        Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
                    new TemplateSettingsGroup("style", "安装方式",
                        new[] { new TemplateSettingsField("style", TemplateSettingsEditor.GraphicChoice, 3, StyleLabels) },
                        BlockId: "style-note"),
                    new TemplateSettingsGroup("item", "挂物参考（参考，不打印）", new[]
                    {
                        new TemplateSettingsField("it.use"),
                        new TemplateSettingsField("it.k", ChoiceLabels: KindLabels),
                        new TemplateSettingsField("it.dc"),
                        new TemplateSettingsField("it.Di"),
                        new TemplateSettingsField("it.dr"),
                        new TemplateSettingsField("it.ws"),
                        Thin("it.ts"),
                    }, BlockId: "item-readout"),
                    new TemplateSettingsGroup("open", "钩口与主要外形", new[]
                    {
                        new TemplateSettingsField("h.o"),
                    }, BlockId: "hook-figure"),
                    new TemplateSettingsGroup("size", "完整打印外形",
                        Array.Empty<TemplateSettingsField>(), BlockId: "size-readout"),
                    new TemplateSettingsGroup("body", "更多：被挂物主体（选填包络）",
                    [
                        .. Optional("it.bw"), .. Optional("it.bt"), .. Optional("it.bh"),
                        .. Optional("it.bH"), .. Optional("it.m"),
                    ], Collapsed: true, BlockId: "body-readout"),
                    new TemplateSettingsGroup("observe", "观察与参考",
                        Array.Empty<TemplateSettingsField>(), BlockId: "observe"),
                    new TemplateSettingsGroup("summary-item", "成品摘要",
                        Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
                }),

            // —— 钩体与安装 ——
            new TemplateSettingsTab("hook", "钩体与安装",
                new[]
                {
                    new TemplateSettingsGroup("issues-hook", "需要处理",
                        Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                    new TemplateSettingsGroup("tips-hook", "提示（不阻止）",
                        Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
                    new TemplateSettingsGroup("hook", "钩体（三款共用的固定上翘 J 形）", new[]
                    {
                        new TemplateSettingsField("h.b"),
                        new TemplateSettingsField("h.t"),
                        new TemplateSettingsField("h.u"),
                        new TemplateSettingsField("h.rb"),
                        new TemplateSettingsField("h.z"),
                    }, BlockId: "hook-readout"),
                    new TemplateSettingsGroup("hookMore", "更多：根部与圆润", new[]
                    {
                        new TemplateSettingsField("h.rr"),
                        new TemplateSettingsField("h.rk"),
                        new TemplateSettingsField("h.re"),
                        new TemplateSettingsField("h.rt"),
                    }, Collapsed: true),
                    new TemplateSettingsGroup("plate", "背板", new[]
                    {
                        new TemplateSettingsField("p.w"),
                        new TemplateSettingsField("p.h"),
                        new TemplateSettingsField("p.t"),
                        new TemplateSettingsField("p.rc"),
                    }),
                    new TemplateSettingsGroup("tape", "胶贴（另备件，参考不打印）", new[]
                    {
                        new TemplateSettingsField("tp.use"),
                        new TemplateSettingsField("tp.w"),
                        new TemplateSettingsField("tp.h"),
                        Thin("tp.t"),
                        new TemplateSettingsField("tp.rc"),
                        new TemplateSettingsField("tp.x"),
                        new TemplateSettingsField("tp.z"),
                    }, BlockId: "tape-figure"),
                    new TemplateSettingsGroup("hole", "两孔与螺钉（螺钉、工具另备）",
                    [
                        new TemplateSettingsField("s.by", ChoiceLabels: HoleLabels),
                        new TemplateSettingsField("s.d"),
                        new TemplateSettingsField("s.p"),
                        new TemplateSettingsField("s.e"),
                        new TemplateSettingsField("s.z"),
                        .. Optional("s.hd"), .. Optional("s.hh"), .. Optional("s.td"),
                    ], BlockId: "hole-figure"),
                    new TemplateSettingsGroup("board", "板材（参考，不打印）",
                    [
                        new TemplateSettingsField("c.by", ChoiceLabels: SlotLabels),
                        new TemplateSettingsField("c.T"),
                        Thin("c.d"),
                        Thin("c.G"),
                        new TemplateSettingsField("c.rt"),
                        .. Optional("c.Tm"), .. Optional("c.hm"),
                    ], BlockId: "board-readout"),
                    new TemplateSettingsGroup("frame", "跨桥、挂片与回折臂", new[]
                    {
                        new TemplateSettingsField("c.w"),
                        new TemplateSettingsField("c.tb"),
                        new TemplateSettingsField("c.tf"),
                        new TemplateSettingsField("c.ta"),
                        new TemplateSettingsField("c.ra"),
                        new TemplateSettingsField("c.ri"),
                        new TemplateSettingsField("c.hz"),
                    }, BlockId: "frame-readout"),
                    new TemplateSettingsGroup("summary-hook", "成品摘要",
                        Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
                }),

            // —— 取放与检查 ——
            new TemplateSettingsTab("check", "取放与检查",
                new[]
                {
                    new TemplateSettingsGroup("issues-check", "需要处理",
                        Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                    new TemplateSettingsGroup("tips-check", "提示（不阻止）",
                        Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
                    new TemplateSettingsGroup("path", "安装与取放（同一顺序驱动动画与检查）",
                    [
                        .. Optional("e.it"),
                    ], BlockId: "path-readout"),
                    new TemplateSettingsGroup("section", "关键局部剖面与实际接触",
                        Array.Empty<TemplateSettingsField>(), BlockId: "section-readout"),
                    new TemplateSettingsGroup("env", "板顶环境与未知条件",
                    [
                        .. Optional("e.up"),
                        .. Optional("e.bd"), .. Optional("e.bp"),
                        .. Optional("e.fd"), .. Optional("e.fp"),
                    ], BlockId: "env-readout"),
                    new TemplateSettingsGroup("checks", "检查状态（分开报告）",
                        Array.Empty<TemplateSettingsField>(), BlockId: "status-readout"),
                    new TemplateSettingsGroup("ev", "用途验证记录（可选链接）", new[]
                    {
                        new TemplateSettingsField("ev.mat", ChoiceLabels: MaterialLabels),
                        new TemplateSettingsField("ev.dir", ChoiceLabels: DirectionLabels),
                        new TemplateSettingsField("ev.mnt", TemplateSettingsEditor.MultilineText),
                        new TemplateSettingsField("ev.sub", TemplateSettingsEditor.MultilineText),
                        new TemplateSettingsField("ev.load", TemplateSettingsEditor.MultilineText),
                        new TemplateSettingsField("ev.obs", TemplateSettingsEditor.MultilineText),
                        new TemplateSettingsField("ev.lim", TemplateSettingsEditor.MultilineText),
                        new TemplateSettingsField("ev.st", IsHidden: true),
                        new TemplateSettingsField("ev.sig", IsHidden: true),
                        new TemplateSettingsField("ev.geo", IsHidden: true),
                    }, BlockId: "evidence"),
                    new TemplateSettingsGroup("summary-check", "成品摘要",
                        Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
                }),
        });
}
