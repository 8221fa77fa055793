/*
 * Builds, once per process, the static layout of the cable winder settings page: three tabs, each
 * a list of groups holding parameter fields by ID plus optional block slots. The label
 * dictionaries map stored choice values to display text and are attached to choice fields. Two
 * iterator helpers generate the repetitive per-end and per-style-per-end fields for the clip tab.
 * TabOf answers which tab holds a parameter ID by querying the built definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// CableWinder 设置页展示：Tab、分组与字段定义。
/// </summary>
public static class CableWinderSettingsPresentation
{
    /// <summary>
    /// Maps stored style values to display labels for the graphic choice field on the style tab;
    /// lookups use the default case-sensitive string comparer.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "双耳", ["S02"] = "卡片", ["S03"] = "十字", ["S04"] = "绕线盘",
    };

    /// <summary>
    /// Labels the two ways of stating cable length for lexp: total length minus the reserves at
    /// both ends, or the length to be wound taken directly.
    /// </summary>
    private static readonly Dictionary<string, string> LexpLabels = new()
    {
        ["total"] = "按总长扣两端保留", ["wind"] = "直接按待绕线长",
    };

    /// <summary>
    /// Units display as their own stored value, so this map only fixes which values carry labels.
    /// </summary>
    private static readonly Dictionary<string, string> UnitLabels = new() { ["mm"] = "mm", ["m"] = "m" };

    /// <summary>
    /// Labels for the bend source field bsrc: not provided, user-given, or taken from reliable
    /// documentation.
    /// </summary>
    private static readonly Dictionary<string, string> BendLabels = new()
    {
        ["none"] = "未提供", ["user"] = "用户给定", ["doc"] = "已有可靠资料",
    };

    /// <summary>
    /// Shared by the type field of both ends, so the A and B ends always offer the same two
    /// choices.
    /// </summary>
    private static readonly Dictionary<string, string> TypeLabels = new()
    {
        ["guide"] = "定位导槽", ["narrow"] = "受控窄口候选",
    };

    /// <summary>
    /// Labels for s3.order, which chooses whether the X group or the Y group comes first.
    /// </summary>
    private static readonly Dictionary<string, string> OrderLabels = new()
    {
        ["XY"] = "先 X 组", ["YX"] = "先 Y 组",
    };

    /// <summary>
    /// Static initializers run in textual order, so this Build call runs only after every label
    /// dictionary above is assigned; moving this property above them would hand null label maps to
    /// the fields. TabOf below reads Item1 of Definition.Locate and so relies on this instance.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = Build();

    /// <summary>参数 ID 所在的 Tab。</summary>
    public static string TabOf(string parameterId) => Definition.Locate(parameterId).Item1;

    /// <summary>
    /// Builds a fresh map from one style's site list to each site's display name. Indexing throws
    /// KeyNotFoundException if the style or a site name is missing, and ToDictionary throws
    /// ArgumentException if a style lists the same site twice.
    /// </summary>
    private static Dictionary<string, string> SiteLabels(string style) =>
        CableWinderTemplateDefinition.Sites[style]
            .ToDictionary(s => s, s => CableWinderTemplateDefinition.SiteNames[s], StringComparer.Ordinal);

    /// <summary>
    /// Lazily yields the seven fields of one cable end, each ID prefixed with the end name, so "A"
    /// gives A.on through A.rce. Build calls it for A and B and materializes the result with
    /// ToArray.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> EndFields(string end)
    {
        yield return new TemplateSettingsField($"{end}.on");
        // The type field of an end chooses between the guide and narrow values labeled by
        // TypeLabels.
        yield return new TemplateSettingsField($"{end}.type", ChoiceLabels: TypeLabels);
        // dl, wg and wn are built with identical explicit positional settings, while the other end
        // fields take all defaults, so a change to one of the three should be mirrored in the
        // other two.
        yield return new TemplateSettingsField($"{end}.dl", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3);
        yield return new TemplateSettingsField($"{end}.wg", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3);
        yield return new TemplateSettingsField($"{end}.wn", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3);
        yield return new TemplateSettingsField($"{end}.re");
        yield return new TemplateSettingsField($"{end}.rce");
    }

    /// <summary>
    /// Yields position fields for every combination of style and end, with styles in the outer
    /// loop, so each style's fields for all ends sit together. With a style key k and end c the IDs
    /// start with k.pc, for example k.pA.site.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Positions()
    {
        foreach (var style in CableWinderTemplateDefinition.Styles)
            foreach (var c in CableWinderTemplateDefinition.Ends)
            {
                var key = $"{CableWinderTemplateDefinition.StyleKey(style)}.p{c}";
                // Each site field gets its own label map restricted to that style's sites, so the
                // site choices differ per style.
                yield return new TemplateSettingsField($"{key}.site", ChoiceLabels: SiteLabels(style));
                // Flat styles place an end by s and c, the others by ang and c; because c appears
                // in both branches, every style and end has a c field.
                if (CableWinderTemplateDefinition.IsFlat(style))
                {
                    yield return new TemplateSettingsField($"{key}.s");
                    yield return new TemplateSettingsField($"{key}.c");
                }
                else
                {
                    yield return new TemplateSettingsField($"{key}.ang");
                    yield return new TemplateSettingsField($"{key}.c");
                }
            }
    }

    /// <summary>
    /// Each tab opens with an issues group that has no fields and shares BlockId "issues" with
    /// BlockFirst set, while the group IDs stay distinct per tab. Several other field-less groups
    /// exist only to host blocks, such as observe, checks, sequence and the summary block shared by
    /// the style and clip tabs. The clip tab's end group joins the A and B end fields, the ci field
    /// and all position fields into one array. The hidden A.id and B.id fields sit in their own
    /// group. The conn, store and sequence groups pass true positionally before their block IDs.
    /// </summary>
    private static TemplateSettingsPresentation Build() =>
        new("Design.CableWinder", new[]
        {
            new TemplateSettingsTab(
                Id: "cable",
                Label: "线材与收纳量",
                Groups: new[]
                {
                    new TemplateSettingsGroup("issues-cable", "需要处理",
                        Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                    new TemplateSettingsGroup("cable", "线材",
                        new[]
                        {
                            new TemplateSettingsField("d", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3),
                            new TemplateSettingsField("unit", ChoiceLabels: UnitLabels),
                        }, BlockId: "cable-note"),
                    new TemplateSettingsGroup("len", "长度口径与长度台账", new[]
                    {
                        new TemplateSettingsField("lexp", ChoiceLabels: LexpLabels),
                        new TemplateSettingsField("Lt"),
                        new TemplateSettingsField("Lw"),
                        new TemplateSettingsField("LA"),
                        new TemplateSettingsField("LB"),
                    }, BlockId: "ledger"),
                    new TemplateSettingsGroup("fit", "收纳量（按真实绕法）", new[]
                    {
                        new TemplateSettingsField("fit"),
                    }, BlockId: "capacity"),
                    new TemplateSettingsGroup("bend", "弯曲（线中心线半径）", new[]
                    {
                        new TemplateSettingsField("bsrc", ChoiceLabels: BendLabels),
                        new TemplateSettingsField("Rb"),
                    }, BlockId: "bend"),
                    new TemplateSettingsGroup("conn", "端头接头（选填）", new[]
                    {
                        new TemplateSettingsField("jA.on"),
                        new TemplateSettingsField("jA.w"), new TemplateSettingsField("jA.h"),
                        new TemplateSettingsField("jA.l"), new TemplateSettingsField("jA.bd"),
                        new TemplateSettingsField("jA.bl"),
                        new TemplateSettingsField("jB.on"),
                        new TemplateSettingsField("jB.w"), new TemplateSettingsField("jB.h"),
                        new TemplateSettingsField("jB.l"), new TemplateSettingsField("jB.bd"),
                        new TemplateSettingsField("jB.bl"),
                    }, true, "conn-note"),
                    new TemplateSettingsGroup("store", "收纳空间（选填）", new[]
                    {
                        new TemplateSettingsField("st.on"),
                        new TemplateSettingsField("st.w"), new TemplateSettingsField("st.l"),
                        new TemplateSettingsField("st.h"),
                    }, true, "store-note"),
                    new TemplateSettingsGroup("observe", "观察与参考", Array.Empty<TemplateSettingsField>(),
                        BlockId: "observe")
                }),
            new TemplateSettingsTab(
                Id: "style",
                Label: "款式与绕线空间",
                Groups: new[]
                {
                    new TemplateSettingsGroup("issues-style", "需要处理",
                        Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                    new TemplateSettingsGroup("style", "款式", new[]
                    {
                        new TemplateSettingsField("style", TemplateSettingsEditor.GraphicChoice, 2,
                            StyleLabels),
                    }, BlockId: "style-note"),
                    new TemplateSettingsGroup("shape", "外形 · 当前款式", new TemplateSettingsField[]
                    {
                        new("s1.L"), new("s1.We"), new("s1.T"), new("s1.Le"), new("s1.Ww"),
                        new("s1.rw"), new("s1.rr"), new("s1.rc"),
                        new("s2.L"), new("s2.W"), new("s2.t"), new("s2.nd"), new("s2.nw"),
                        new("s2.rf"), new("s2.rxy"), new("s2.rn"),
                        new("s3.L"), new("s3.Wa"), new("s3.T"), new("s3.nd"), new("s3.nw"),
                        new("s3.rt"), new("s3.rh"), new("s3.lr"), new("s3.rn"),
                        new("s3.order", ChoiceLabels: OrderLabels),
                        new("s4.Df"), new("s4.Dd"), new("s4.Win"), new("s4.tf"), new("s4.rr"),
                    }, BlockId: "shape-note"),
                    new TemplateSettingsGroup("wind", "绕法与排线空间", new[]
                    {
                        new TemplateSettingsField("g"),
                        new TemplateSettingsField("me"),
                        new TemplateSettingsField("mx"),
                    }, BlockId: "wind-figure"),
                    new TemplateSettingsGroup("summary-style", "成品摘要", Array.Empty<TemplateSettingsField>(),
                        BlockId: "summary", BlockFirst: true),
                }),
            new TemplateSettingsTab(
                Id: "clip",
                Label: "端头卡位与检查",
                Groups: new[]
                {
                    new TemplateSettingsGroup("issues-clip", "需要处理",
                        Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                    new TemplateSettingsGroup("ends", "两端卡位", new TemplateSettingsField[]
                    {
                        new("A.id", IsHidden: true), new("B.id", IsHidden: true),
                    }, BlockId: "ends", BlockFirst: true),
                    new TemplateSettingsGroup("end", "当前端卡位",
                        EndFields("A").Concat(EndFields("B")).Concat(new[] { new TemplateSettingsField("ci") }).Concat(Positions()).ToArray(),
                        BlockId: "clip-figure"),
                    new TemplateSettingsGroup("checks", "检查（按层分开）", Array.Empty<TemplateSettingsField>(), BlockId: "checks"),
                    new TemplateSettingsGroup("sequence", "使用顺序", Array.Empty<TemplateSettingsField>(), true, "sequence"),
                    new TemplateSettingsGroup("summary-clip", "成品摘要", Array.Empty<TemplateSettingsField>(),
                        BlockId: "summary", BlockFirst: true),
                }),
        });
}
