/*
 * Builds, once, the settings layout for the sponge drain rack template: three tabs of grouped
 * fields, with option labels for the enumerated parameters, plus lookups that map a parameter id
 * to the tab and group that hold it. Build assembles every tab and group from a few small factory
 * helpers and hands the result to TemplateSettingsPresentation, which Definition then keeps for
 * the life of the process. TabOf and GroupOf first reduce a parameter id through
 * SpongeRackTemplateDefinition.BaseOf, so a derived id resolves to the same place as its base. The
 * label maps are static fields declared above Definition, and C# runs static initializers in
 * textual order, so the maps are filled before Build reads them.
 */
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 海绵沥水架模板右侧「模板设置」的分页与分组。
/// </summary>
public static class SpongeRackSettingsPresentation
{
    // --- 枚举标签 ---

    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "台面沥水",
        ["S02"] = "挂边沥水",
        ["S03"] = "两孔固定",
    };

    /// <summary>
    /// Keys are the stored option values and values are the displayed labels; keys only need to be
    /// unique within one map, since "dry" here and in DripLabels are unrelated options.
    /// </summary>
    private static readonly Dictionary<string, string> OrientLabels = new()
    {
        ["L"] = "长边水平侧立",
        ["W"] = "短边水平侧立",
    };

    /// <summary>
    /// "unk" is a third option alongside the two measured states, so an unstated condition has its
    /// own key.
    /// </summary>
    private static readonly Dictionary<string, string> StateLabels = new()
    {
        ["dry"] = "干态实测",
        ["wet"] = "使用后湿态实测",
        ["unk"] = "未说明",
    };

    /// <summary>
    /// Picks whether the main size fields are read as the full outer shape or as the free space for
    /// the sponge.
    /// </summary>
    private static readonly Dictionary<string, string> DimByLabels = new()
    {
        ["outer"] = "按完整外形",
        ["net"] = "按放置净空间",
    };

    /// <summary>
    /// Picks which of the slope group's two fields, "dr.a" or "dr.dh", describes the drain slope.
    /// </summary>
    private static readonly Dictionary<string, string> SlopeByLabels = new()
    {
        ["angle"] = "按坡角",
        ["rise"] = "按高差",
    };

    /// <summary>
    /// Shares its "unchecked" label text with the "unk" key in DripLabels, although the keys differ
    /// ("none" here).
    /// </summary>
    private static readonly Dictionary<string, string> EnvLabels = new()
    {
        ["none"] = "去向未核对",
        ["edge"] = "盆沿／台面边沿",
    };

    /// <summary>
    /// Used by the "dst.mode" field in the drain tab's drip destination group.
    /// </summary>
    private static readonly Dictionary<string, string> DripLabels = new()
    {
        ["unk"] = "去向未核对",
        ["sink"] = "下方为水槽内",
        ["dry"] = "下方为台面或柜体",
    };

    /// <summary>
    /// Five of the eight shapes carry "not supported" only in their label text; nothing in this
    /// class rejects them.
    /// </summary>
    private static readonly Dictionary<string, string> EdgeLabels = new()
    {
        ["flat"] = "直边平顶",
        ["round"] = "直边圆顶",
        ["lip"] = "顶部局部包边",
        ["wide"] = "水平宽台面（不支持）",
        ["roll"] = "翻卷薄边（不支持）",
        ["wrap"] = "厚包边（包住侧面，不支持）",
        ["tube"] = "圆管（不支持）",
        ["seam"] = "双层接缝（不支持）",
    };

    /// <summary>
    /// Used by the hook group's "k.gm" field.
    /// </summary>
    private static readonly Dictionary<string, string> HookModeLabels = new()
    {
        ["derive"] = "按边厚推导",
        ["fixed"] = "固定净距",
    };

    /// <summary>
    /// Used by the "k.os" field in the obstacle group.
    /// </summary>
    private static readonly Dictionary<string, string> SideLabels = new()
    {
        ["near"] = "架体一侧（托沿）",
        ["far"] = "回折臂一侧（外凸沿）",
    };

    /// <summary>
    /// Reuses the keys "fixed" and "derive" from HookModeLabels in reverse order; the two maps are
    /// read independently by their own fields.
    /// </summary>
    private static readonly Dictionary<string, string> HoleBasisLabels = new()
    {
        ["fixed"] = "固定孔距",
        ["derive"] = "按侧缘推导",
    };

    /// <summary>
    /// Initialized once when the type is first used; it must stay below the label maps, or Build
    /// would run while they are still null.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = Build();

    /// <summary>
    /// Returns the first item of the tuple that Locate gives for the base id.
    /// </summary>
    public static string TabOf(string parameterId) =>
        Definition.Locate(SpongeRackTemplateDefinition.BaseOf(parameterId)).Item1;

    /// <summary>
    /// Same lookup as TabOf but returns the tuple's second item, so each call repeats the search.
    /// </summary>
    public static string GroupOf(string parameterId) =>
        Definition.Locate(SpongeRackTemplateDefinition.BaseOf(parameterId)).Item2;

    /// <summary>
    /// Every field in this class is created through here, so the arguments that are not parameters
    /// keep the same fixed values across the whole layout; only key, editor, span, labels, the
    /// override flag and the optional id vary.
    /// </summary>
    private static TemplateSettingsField Field(
        string key,
        TemplateSettingsEditor editor,
        int span,
        IReadOnlyDictionary<string, string> labels,
        bool isOverride,
        string optionalId) =>
        new TemplateSettingsField(key, editor, span, labels, false, null, false, isOverride, -1, 2, null, optionalId, null);

    /// <summary>
    /// Plain value field with the default editor and a span of 4.
    /// </summary>
    private static TemplateSettingsField Num(string key) =>
        Field(key, TemplateSettingsEditor.Default, 4, null, false, null);

    /// <summary>
    /// Same editor and span as Num, but with a label map for the option keys.
    /// </summary>
    private static TemplateSettingsField Enum(string key, IReadOnlyDictionary<string, string> labels) =>
        Field(key, TemplateSettingsEditor.Default, 4, labels, false, null);

    /// <summary>
    /// Uses the graphic choice editor with a narrower span of 3; only the "style" field uses it.
    /// </summary>
    private static TemplateSettingsField Graphic(string key, IReadOnlyDictionary<string, string> labels) =>
        Field(key, TemplateSettingsEditor.GraphicChoice, 3, labels, false, null);

    /// <summary>
    /// Passes true for the override flag; Optional uses it for the switch field that pairs with a
    /// value.
    /// </summary>
    private static TemplateSettingsField Override(string key) =>
        Field(key, TemplateSettingsEditor.Default, 4, null, true, null);

    /// <summary>
    /// Field-less group whose fifth argument is "issues"; its id is given per tab so each tab's
    /// copy stays distinct.
    /// </summary>
    private static TemplateSettingsGroup Issues(string id) =>
        new TemplateSettingsGroup(id, "需要处理", System.Array.Empty<TemplateSettingsField>(), false, "issues", true);

    /// <summary>
    /// Same shape as Issues with "tips" as the fifth argument, and it is likewise placed second in
    /// every tab.
    /// </summary>
    private static TemplateSettingsGroup Tips(string id) =>
        new TemplateSettingsGroup(id, "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), false, "tips", true);

    /// <summary>
    /// Placed last in every tab, with per-tab ids such as "summary-drain".
    /// </summary>
    private static TemplateSettingsGroup Summary(string id) =>
        new TemplateSettingsGroup(id, "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", true);

    /// <summary>
    /// Returns two fields in a fixed order: the value field under the raw key, carrying SetId(key)
    /// as its optional id, then an override field whose key is SetId(key). For "k.T" that is "k.T"
    /// followed by SetId("k.T").
    /// </summary>
    private static System.Collections.Generic.IEnumerable<TemplateSettingsField> Optional(string key)
    {
        // 值与可选项开关是两个字段。
        return new[]
        {
            Field(key, TemplateSettingsEditor.Default, 4, null, false, SpongeRackTemplateDefinition.SetId(key)),
            Override(SpongeRackTemplateDefinition.SetId(key)),
        };
    }

    /// <summary>
    /// Produces three tabs in the order sponge, drain, mount; each opens with its issues and tips
    /// groups and closes with its summary. The groups whose ids end in "More" pass true as the
    /// fourth argument, and groups with no fields still appear for their fifth-argument value.
    /// </summary>
    private static TemplateSettingsPresentation Build()
    {
        // Source name handed to the presentation together with the tabs.
        var source = "Design.SpongeRack";
        // In the edge group, the typed array plus the Concat chain yields eight fields in this
        // order: k.shape, k.T, SetId(k.T), k.rr, k.lw, SetId(k.lw), k.lh, SetId(k.lh). The screw
        // group builds its six fields from three Optional pairs in the same way.
        var tabs = new[]
        {
            new TemplateSettingsTab("sponge", "海绵与尺寸", new[]
            {
                Issues("issues-sponge"),
                Tips("tips-sponge"),
                new TemplateSettingsGroup("style", "使用预设", new[] { Graphic("style", StyleLabels) }, false, "style-note", false),
                new TemplateSettingsGroup("sponge", "海绵（实测，参考不打印）", new[]
                {
                    Num("s.L"),
                    Num("s.W"),
                    Num("s.T"),
                    Num("s.use"),
                    Enum("s.or", OrientLabels),
                    Enum("s.st", StateLabels),
                }, false, "sponge-readout", false),
                new TemplateSettingsGroup("spongeMore", "更多：海绵角部圆角", new[] { Num("s.r") }, true, null, false),

                new TemplateSettingsGroup("size", "主体尺寸", new[]
                {
                    Enum("dimBy", DimByLabels),
                    Num("W"),
                    Num("D"),
                    Num("dL"),
                    Num("dT"),
                    Num("H"),
                    Num("r"),
                }, false, "size-readout", false),
                new TemplateSettingsGroup("sizeMore", "更多：壁厚与底厚", new[]
                {
                    Num("tw"),
                    Num("tf"),
                }, true, null, false),
                new TemplateSettingsGroup("regions", "结构区域", System.Array.Empty<TemplateSettingsField>(), false, "regions", false),
                new TemplateSettingsGroup("observe", "观察与参考", System.Array.Empty<TemplateSettingsField>(), false, "observe", false),
                Summary("summary-sponge"),
            }, null),

            new TemplateSettingsTab("drain", "承托与沥水", new[]
            {
                Issues("issues-drain"),
                Tips("tips-drain"),
                new TemplateSettingsGroup("grid", "承托底与通槽", new[]
                {
                    Num("g.n"),
                    Num("g.ws"),
                    Num("g.bw"),
                }, false, "grid-figure", false),
                new TemplateSettingsGroup("gridMore", "更多：留边", new[]
                {
                    Num("g.m"),
                    Num("g.me"),
                }, true, null, false),

                new TemplateSettingsGroup("rails", "前后栏与防滑落挡边", new[]
                {
                    Num("hF"),
                    Num("hB"),
                    Num("b.lip"),
                    Num("b.win"),
                }, false, "rails-figure", false),
                new TemplateSettingsGroup("railsMore", "更多：侧窗框宽", new[] { Num("b.fr") }, true, null, false),

                new TemplateSettingsGroup("slope", "导水面与汇水区", new[]
                {
                    Num("a.cl"),
                    Num("a.gap"),
                    Enum("dr.by", SlopeByLabels),
                    Num("dr.a"),
                    Num("dr.dh"),
                }, false, "drain-figure", false),
                new TemplateSettingsGroup("slopeMore", "更多：导水底厚", new[] { Num("tb") }, true, null, false),

                new TemplateSettingsGroup("outlet", "出口与出水嘴", new[]
                {
                    Num("dr.wo"),
                    Num("dr.uo"),
                    Num("dr.hs"),
                    Num("dr.keep"),
                    Num("dr.ls"),
                }, false, "outlet-readout", false),
                new TemplateSettingsGroup("dest", "向下滴水去向", new[]
                {
                    Enum("dst.mode", DripLabels),
                    Num("dst.n"),
                    Num("dst.d"),
                }, false, "drip-readout", false),
                Summary("summary-drain"),
            }, null),

            new TemplateSettingsTab("mount", "安装与检查", new[]
            {
                Issues("issues-mount"),
                Tips("tips-mount"),
                new TemplateSettingsGroup("desk", "台面支承与出水嘴相对盆沿", new[]
                {
                    Enum("env.mode", EnvLabels),
                    Num("env.x"),
                    Num("env.h"),
                    Num("env.t"),
                }, false, "desk-readout", false),

                new TemplateSettingsGroup(
                    "edge",
                    "被挂边截面（实测，参考）",
                    new TemplateSettingsField[]
                    {
                        Enum("k.shape", EdgeLabels),
                    }.AsEnumerable()
                        .Concat(Optional("k.T"))
                        .Concat(new[] { Num("k.rr") })
                        .Concat(Optional("k.lw"))
                        .Concat(Optional("k.lh"))
                        .ToArray(),
                    false,
                    "edge-readout",
                    false),

                new TemplateSettingsGroup("hook", "挂耳", new[]
                {
                    Enum("k.gm", HookModeLabels),
                    Num("k.dh"),
                    Num("k.G"),
                    Num("k.e"),
                    Num("k.ew"),
                    Num("k.hr"),
                }, false, "hook-figure", false),
                new TemplateSettingsGroup("hookMore", "更多：挂耳截面", new[]
                {
                    Num("k.ta"),
                    Num("k.tbr"),
                }, true, null, false),

                new TemplateSettingsGroup("obst", "下方障碍（参考）", new[]
                {
                    Num("k.ob"),
                    Enum("k.os", SideLabels),
                    Num("k.oz"),
                    Num("k.op"),
                    Num("k.oh"),
                }, false, "obst-readout", false),

                new TemplateSettingsGroup("holes", "安装孔", new[]
                {
                    Enum("w.hb", HoleBasisLabels),
                    Num("w.s"),
                    Num("w.e"),
                    Num("w.zh"),
                    Num("w.d"),
                }, false, "plate-figure", false),
                new TemplateSettingsGroup("holesMore", "更多：背板", new[]
                {
                    Num("w.tp"),
                    Num("w.rp"),
                }, true, null, false),

                new TemplateSettingsGroup(
                    "screw",
                    "另备螺钉与工具（实测，可留空）",
                    Optional("w.dk")
                        .Concat(Optional("w.hk"))
                        .Concat(Optional("w.tool"))
                        .ToArray(),
                    false,
                    "screw-readout",
                    false),
                Summary("summary-mount"),
            }, null),
        };
        // Tab and group order is kept as built, so moving a group in the arrays above changes
        // where it appears.
        return new TemplateSettingsPresentation(source, tabs);
    }
}
