/*
 * Describes how the soap dish template's settings are laid out in the editor: three tabs of
 * groups, each group listing parameter fields with an editor kind and, for choice fields, a map
 * from stored value to display label. Everything is built once into the static Definition, which
 * TabOf then reads. TabOf reduces a parameter id with SoapDishTemplateDefinition.BaseOf and asks
 * Definition where that id sits. TabOfRole maps a role name straight to a tab id without
 * consulting Definition. The label maps and the Optional helper feed the Definition initializer,
 * so they must exist before it runs.
 */
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Definition has only a getter and is created once during type initialization, so every caller
/// shares the same instance.
/// </summary>
public static class SoapDishSettingsPresentation
{
    /// <summary>
    /// Produces a pair of fields for one parameter: first the visible field for key, whose last
    /// argument names a companion id from SoapDishTemplateDefinition.SetId(key), then a hidden
    /// field carrying that companion id. Callers concatenate the pair into a group's field list, so
    /// both always land in the same group with the visible field first. It is used for s.wmin, w.lv
    /// and w.tgt; for "w.lv" the water group gains "w.lv" followed by SetId("w.lv").
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key)
    {
        // Because this is an iterator, nothing is built until the caller enumerates it; the
        // ToArray calls in Definition force that during type initialization.
        yield return new TemplateSettingsField(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null, SoapDishTemplateDefinition.SetId(key));
        // The companion reuses the visible field's editor kind and third argument but is marked
        // hidden, so it takes a place in the group without being shown.
        yield return new TemplateSettingsField(SoapDishTemplateDefinition.SetId(key), TemplateSettingsEditor.Default, 4, IsHidden: true);
    }

    /// <summary>
    /// Labels for the style field's three preset values; this is the only map used with the
    /// GraphicChoice editor. Lookups use the default string comparer, so a stored value must equal
    /// "S01", "S02" or "S03" exactly, case included.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S02"] = "格栅＋接水盘",
        ["S03"] = "可拆双层外排",
        ["S01"] = "一体斜排水"
    };

    /// <summary>
    /// Labels for s.shape, keyed by the stored values block and oval.
    /// </summary>
    private static readonly Dictionary<string, string> ShapeLabels = new()
    {
        ["block"] = "圆角块",
        ["oval"] = "椭圆块",
    };

    /// <summary>
    /// Labels for s.rot; the keys are the strings "0" and "90", so a rotation must be looked up in
    /// exactly that text form, and a value written as "90.0" would find no label.
    /// </summary>
    private static readonly Dictionary<string, string> RotLabels = new()
    {
        ["0"] = "长边沿左右（x）",
        ["90"] = "长边沿前后（y）",
    };

    /// <summary>
    /// Labels for dimBy's two modes, outer and soap; the size fields W, D, ex, ey, H and r follow
    /// it in the same group.
    /// </summary>
    private static readonly Dictionary<string, string> DimByLabels = new()
    {
        ["outer"] = "按完整外形",
        ["soap"] = "按肥皂放置空间",
    };

    /// <summary>
    /// Labels for dr.dir; each of the four directions shows its axis and sign in the label, with
    /// front and back on y and left and right on x.
    /// </summary>
    private static readonly Dictionary<string, string> DirLabels = new()
    {
        ["front"] = "前（−y）",
        ["right"] = "右（+x）",
        ["back"] = "后（+y）",
        ["left"] = "左（−x）",
    };

    /// <summary>
    /// Labels for dr.by's two modes, angle and rise; dr.a and dr.dh sit next to it in the drain
    /// group.
    /// </summary>
    private static readonly Dictionary<string, string> SlopeByLabels = new()
    {
        ["angle"] = "按坡角",
        ["rise"] = "按高差",
    };

    /// <summary>
    /// Labels for t.feet: none, center2 and corner4, with t.fd and t.fi listed after it in the feet
    /// group.
    /// </summary>
    private static readonly Dictionary<string, string> FeetLabels = new()
    {
        ["none"] = "无支脚",
        ["center2"] = "中线 2 个",
        ["corner4"] = "四角 4 个",
    };

    /// <summary>
    /// Labels for env.mode, none and edge; env.x, env.h and env.t follow it in the env group.
    /// </summary>
    private static readonly Dictionary<string, string> EnvLabels = new()
    {
        ["none"] = "去向未核对",
        ["edge"] = "台面边沿（输入位置与挡坎）",
    };

    /// <summary>
    /// C# runs static initializers in textual order, so this one runs after the label maps above
    /// it; moving it above them would hand the fields null label maps. Each tab opens with issues
    /// and tips groups and closes with a summary group. These reuse the BlockId values issues, tips
    /// and summary across tabs, while their group ids carry a tab suffix such as issues-soap so
    /// group ids stay distinct. Groups with empty field arrays only host a block, and the four
    /// Collapsed groups are soapMore, sizeMore, gridMore and fitMore.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.SoapDish",
        new[]
        {
            new TemplateSettingsTab("soap", "肥皂与尺寸", new[]
            {
                new TemplateSettingsGroup("issues-soap", "需要处理", System.Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-soap", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("style", "使用预设", new[]
                {
                    new TemplateSettingsField("style", TemplateSettingsEditor.GraphicChoice, 3, StyleLabels),
                }, BlockId: "style-note", BlockFirst: false),
                new TemplateSettingsGroup("soapIn", "肥皂（实测，参考不打印）", new[]
                {
                    new TemplateSettingsField("s.L", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("s.W", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("s.T", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("s.shape", TemplateSettingsEditor.Default, 4, ChoiceLabels: ShapeLabels),
                    new TemplateSettingsField("s.rot", TemplateSettingsEditor.Default, 4, ChoiceLabels: RotLabels),
                }, BlockId: "soap-readout", BlockFirst: false),
                new TemplateSettingsGroup(
                    "soapMore",
                    "更多：皂块圆角与最小残块",
                    new List<TemplateSettingsField>
                    {
                        new("s.r", TemplateSettingsEditor.Default, 4),
                    }.Concat(Optional("s.wmin")).ToArray(),
                    Collapsed: true),
                new TemplateSettingsGroup("size", "主体尺寸", new[]
                {
                    new TemplateSettingsField("dimBy", TemplateSettingsEditor.Default, 4, ChoiceLabels: DimByLabels),
                    new TemplateSettingsField("W", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("D", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("ex", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("ey", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("H", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("r", TemplateSettingsEditor.Default, 4),
                }, BlockId: "size-readout", BlockFirst: false),
                new TemplateSettingsGroup("sizeMore", "更多：壁厚与底厚", new[]
                {
                    new TemplateSettingsField("tw", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("tb", TemplateSettingsEditor.Default, 4),
                }, Collapsed: true),
                new TemplateSettingsGroup("observe", "观察与参考", System.Array.Empty<TemplateSettingsField>(), BlockId: "observe", BlockFirst: false),
                new TemplateSettingsGroup("summary-soap", "成品摘要", System.Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            }),
            new TemplateSettingsTab("support", "承托与排水", new[]
            {
                new TemplateSettingsGroup("issues-support", "需要处理", System.Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-support", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("ribs", "承托筋", new[]
                {
                    new TemplateSettingsField("rb.n", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("rb.b", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("rb.p", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("rb.h", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("rb.g", TemplateSettingsEditor.Default, 4),
                }, BlockId: "rib-figure", BlockFirst: false),
                new TemplateSettingsGroup("grid", "格栅皂托", new[]
                {
                    new TemplateSettingsField("g.n", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("g.ws", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("g.bw", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("g.t", TemplateSettingsEditor.Default, 4),
                }, BlockId: "grid-figure", BlockFirst: false),
                new TemplateSettingsGroup(
                    "gridMore",
                    "更多：外框与槽端留边",
                    new List<TemplateSettingsField>
                    {
                        new("g.m", TemplateSettingsEditor.Default, 4),
                        new("g.me", TemplateSettingsEditor.Default, 4),
                    }.ToArray(),
                    Collapsed: true),
                new TemplateSettingsGroup("drain", "排水方向与坡面", new[]
                {
                    new TemplateSettingsField("dr.dir", TemplateSettingsEditor.Default, 4, ChoiceLabels: DirLabels),
                    new TemplateSettingsField("dr.by", TemplateSettingsEditor.Default, 4, ChoiceLabels: SlopeByLabels),
                    new TemplateSettingsField("dr.a", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("dr.dh", TemplateSettingsEditor.Default, 4),
                }, BlockId: "drain-figure", BlockFirst: false),
                new TemplateSettingsGroup("outlet", "出口与出水嘴", new[]
                {
                    new TemplateSettingsField("dr.wo", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("dr.uo", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("dr.hs", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("dr.keep", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("dr.ho", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("dr.ls", TemplateSettingsEditor.Default, 4),
                }, BlockId: "outlet-readout", BlockFirst: false),
                new TemplateSettingsGroup("env", "出口外去向", new[]
                {
                    new TemplateSettingsField("env.mode", TemplateSettingsEditor.Default, 4, ChoiceLabels: EnvLabels),
                    new TemplateSettingsField("env.x", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("env.h", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("env.t", TemplateSettingsEditor.Default, 4),
                }, BlockId: "env-readout", BlockFirst: false),
                new TemplateSettingsGroup("waterPath", "水路", System.Array.Empty<TemplateSettingsField>(), BlockId: "waterpath-note", BlockFirst: false),
                new TemplateSettingsGroup("summary-support", "成品摘要", System.Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            }),
            new TemplateSettingsTab("tray", "接水与拆洗", new[]
            {
                new TemplateSettingsGroup("issues-tray", "需要处理", System.Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-tray", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("fit", "落座与定位", new[]
                {
                    new TemplateSettingsField("t.c", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("t.wl", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("t.hs", TemplateSettingsEditor.Default, 4),
                }, BlockId: "seat-figure", BlockFirst: false),
                new TemplateSettingsGroup(
                    "fitMore",
                    "更多：防溅内沿",
                    new List<TemplateSettingsField>
                    {
                        new("t.lip", TemplateSettingsEditor.Default, 4),
                    }.ToArray(),
                    Collapsed: true),
                new TemplateSettingsGroup("feet", "皂托支脚", new[]
                {
                    new TemplateSettingsField("t.feet", TemplateSettingsEditor.Default, 4, ChoiceLabels: FeetLabels),
                    new TemplateSettingsField("t.fd", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("t.fi", TemplateSettingsEditor.Default, 4),
                }, BlockId: "feet-readout", BlockFirst: false),
                new TemplateSettingsGroup("pick", "提取与清理", new[]
                {
                    new TemplateSettingsField("t.notch", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("t.nw", TemplateSettingsEditor.Default, 4),
                    new TemplateSettingsField("t.nd", TemplateSettingsEditor.Default, 4),
                }, BlockId: "clean-readout", BlockFirst: false),
                new TemplateSettingsGroup(
                    "water",
                    "接水容量与液面",
                    new List<TemplateSettingsField>
                    {
                        new("w.res", TemplateSettingsEditor.Default, 4),
                        new("w.dry", TemplateSettingsEditor.Default, 4),
                    }.Concat(Optional("w.lv")).Concat(Optional("w.tgt")).ToArray(),
                    BlockId: "level-figure"),
                new TemplateSettingsGroup("cleanBody", "出口清理与使用去向", System.Array.Empty<TemplateSettingsField>(), BlockId: "body-clean"),
                new TemplateSettingsGroup("summary-tray", "成品摘要", System.Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            }),
        });

    /// <summary>
    /// Finds the tab that holds a parameter. The id is first reduced with
    /// SoapDishTemplateDefinition.BaseOf, then Definition.Locate is asked for its position, and
    /// Item1 of the returned tuple is taken as the tab id, such as soap, support or tray. Only the
    /// reduced id reaches Locate, so a match depends on BaseOf returning an id listed in
    /// Definition.
    /// </summary>
    public static string TabOf(string parameterId) =>
        Definition.Locate(SoapDishTemplateDefinition.BaseOf(parameterId)).Item1;

    /// <summary>
    /// Maps a role name to a tab id by exact, case-sensitive match: soapSupport gives support and
    /// waterTray gives tray. Every other string, and null, falls to the discard and returns null,
    /// so no role leads to the soap tab. The returned strings are tab ids used in Definition, so
    /// renaming a tab there needs the same change here.
    /// </summary>
    public static string? TabOfRole(string role) => role switch
    {
        "soapSupport" => "support",
        "waterTray" => "tray",
        _ => null
    };
}
