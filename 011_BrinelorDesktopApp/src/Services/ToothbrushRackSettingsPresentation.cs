/*
 * Builds one static, read-only layout for the toothbrush rack template's settings screen: three
 * tabs, each made of titled groups of fields, with display labels for the choice-valued
 * parameters. The label dictionaries feed `ChoiceLabels`. `Optional` and `Brush` expand short
 * field names into concrete field entries, and `Brush` repeats each name once per scope listed in
 * `ToothbrushRackTemplateDefinition.Scopes`. `Definition` puts all of this together when the class
 * is first used. `TabOf` and `GroupOf` then answer, for any parameter id, which tab and group it
 * sits in.
 */
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

public static class ToothbrushRackSettingsPresentation
{
    /// <summary>
    /// Each label dictionary maps a stored choice key to the text shown for it. The keys have to
    /// match the values the template itself uses, because a key missing here has no label. These
    /// fields must stay above `Definition`, since static initializers run in textual order and
    /// `Definition` reads them while it is being built.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "立式孔架",
        ["S02"] = "分隔架",
        ["S03"] = "可拆底盘款",
    };

    private static readonly Dictionary<string, string> FormLabels = new()
    {
        ["holes"] = "孔式架体",
        ["cells"] = "分隔架体",
    };

    private static readonly Dictionary<string, string> PerLabels = new()
    {
        ["same"] = "全部相同",
        ["each"] = "逐位设置",
    };

    private static readonly Dictionary<string, string> LayLabels = new()
    {
        ["row"] = "单排",
        ["two"] = "两排",
    };

    private static readonly Dictionary<string, string> LayByLabels = new()
    {
        ["pitch"] = "按孔距推导外形",
        ["outer"] = "固定外形",
    };

    private static readonly Dictionary<string, string> CellByLabels = new()
    {
        ["equal"] = "等分",
        ["each"] = "逐格净宽",
    };

    /// <summary>
    /// This is the only label set with three keys, and one of them, "unk", stands for a destination
    /// that has not been checked yet.
    /// </summary>
    private static readonly Dictionary<string, string> DripLabels = new()
    {
        ["unk"] = "去向未核对",
        ["catch"] = "放在另备接水面上",
        ["counter"] = "直接放在台面上",
    };

    private static readonly Dictionary<string, string> MeasureLabels = new()
    {
        ["max"] = "保守最大值",
        ["seg"] = "分段测量",
    };

    private static readonly Dictionary<string, string> SectionLabels = new()
    {
        ["circ"] = "直接测外接圆直径",
        ["rect"] = "矩形截面",
    };

    /// <summary>
    /// "free" describes a head that can turn, sized by its circumscribed circle, while "x" and "y"
    /// say which horizontal axis the wide side of the head lies along.
    /// </summary>
    private static readonly Dictionary<string, string> HeadLabels = new()
    {
        ["free"] = "可转动（按外接圆）",
        ["x"] = "宽边沿左右",
        ["y"] = "宽边沿前后",
    };

    private static readonly Dictionary<string, string> HoleModeLabels = new()
    {
        ["derive"] = "按牙刷推导",
        ["manual"] = "手动尺寸",
    };

    /// <summary>
    /// Turns one optional parameter into two entries. The first is a visible value field whose last
    /// constructor argument is the id returned by `SetId(key)`. The second is a hidden field with
    /// that same id. This ties the value to its hidden companion. The positional arguments keep the
    /// order the `TemplateSettingsField` constructor defines.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) => new TemplateSettingsField[]
    {
        new(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null, ToothbrushRackTemplateDefinition.SetId(key)),
        new(ToothbrushRackTemplateDefinition.SetId(key), IsHidden: true),
    };

    /// <summary>
    /// Expands brush measurement names into per-scope fields, going field by field and, inside each
    /// field, scope by scope. For example, with two scopes, `Brush("hm", "dd")` yields hm for scope
    /// one, hm for scope two, dd for scope one, then dd for scope two. Because this is a lazy
    /// iterator, callers in `Definition` call `ToArray` on it so the list is built only once.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Brush(params string[] fields)
    {
        foreach (var field in fields)
        {
            foreach (var scope in ToothbrushRackTemplateDefinition.Scopes)
            {
                // The id comes from both scope and field, so the same field name gives a different
                // parameter id in each scope.
                var id = ToothbrushRackTemplateDefinition.BrushId(scope, field);
                // Optional ids produce the two-entry pair from `Optional` in place of a single
                // field. Each such id therefore adds one extra entry to the count of fields times
                // scopes.
                if (ToothbrushRackTemplateDefinition.IsOptional(id))
                {
                    foreach (var optional in Optional(id)) { yield return optional; }
                    // Without `continue`, an optional id would also get a second, ordinary field
                    // from the switch below.
                    continue;
                }

                // Four field names get label sets. The diameters D, Dt, cw and dd display 3
                // decimals. Every other name gets `DisplayDecimals` -1, the same value the fuller
                // constructor call in `Optional` passes in that position.
                yield return field switch
                {
                    "mm" => new TemplateSettingsField(id, ChoiceLabels: MeasureLabels),
                    "sec" => new TemplateSettingsField(id, ChoiceLabels: SectionLabels),
                    "ho" => new TemplateSettingsField(id, ChoiceLabels: HeadLabels),
                    "hm" => new TemplateSettingsField(id, ChoiceLabels: HoleModeLabels),
                    _ => new TemplateSettingsField(
                        id,
                        DisplayDecimals: field is "D" or "Dt" or "cw" or "dd" ? 3 : -1),
                };
            }
        }
    }

    /// <summary>
    /// Built once, in the order the tabs and groups are listed. Every tab starts with groups whose
    /// id prefix is issues and tips and ends with one whose prefix is summary. These groups, like
    /// observe and clean, carry no fields; only their id, title and block argument set them apart.
    /// Per-scope brush fields come from `Brush`. Fields such as W, D, h.px and h.py use the long
    /// constructor with 3, 3 in the last two places where others use defaults. Groups marked
    /// `Collapsed` hold the secondary settings. The cells group appends the per-scope cw fields
    /// after its three shared ones. The tail group does the reverse and puts the per-scope Dt
    /// fields first. In the water and env groups, `Optional` contributes value-and-hidden pairs.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.ToothbrushRack",
        new[]
        {
            new TemplateSettingsTab("brush", "牙刷与尺寸", new TemplateSettingsGroup[]
            {
                new("issues-brush", "需要处理", System.Array.Empty<TemplateSettingsField>(), false, "issues", true),
                new("tips-brush", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), false, "tips", true),
                new(
                    "style",
                    "款式",
                    new TemplateSettingsField[]
                    {
                        new(
                            "style",
                            TemplateSettingsEditor.GraphicChoice,
                            3,
                            ChoiceLabels: StyleLabels),
                        new("rk.form", ChoiceLabels: FormLabels),
                    },
                    BlockId: "style-note"),
                new(
                    "count",
                    "牙刷位",
                    new TemplateSettingsField[]
                    {
                        new("n"),
                        new("per", ChoiceLabels: PerLabels),
                        new("order", IsHidden: true),
                    },
                    BlockId: "positions"),
                new(
                    "brushMain",
                    "牙刷测量（当前位，参考不打印）",
                    Brush("use", "mm", "sec", "dP", "cov", "dG", "dT").ToArray(),
                    BlockId: "measure-readout"),
                new(
                    "brushSeg",
                    "分段测量（自尾端起）",
                    Brush("z1", "d1", "z2", "d2", "z3", "d3").ToArray()),
                new(
                    "brushRect",
                    "矩形截面",
                    Brush("ra", "rb", "rr").ToArray()),
                new(
                    "brushTail",
                    "更多：尾端段（选填）",
                    Brush("zL", "dL").ToArray(),
                    Collapsed: true),
                new(
                    "brushHead",
                    "更多：总长与刷头包络（选填）",
                    Brush("L", "hw", "ht", "hh", "ho").ToArray(),
                    Collapsed: true),
                new(
                    "size",
                    "架体主要尺寸",
                    new TemplateSettingsField[]
                    {
                        new("layBy", ChoiceLabels: LayByLabels),
                        new("W", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3),
                        new("D", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3),
                        new("H"),
                        new("r"),
                    },
                    BlockId: "size-readout"),
                new(
                    "sizeMore",
                    "更多：壁厚",
                    new[]
                    {
                        new TemplateSettingsField("tw"),
                    },
                    Collapsed: true),
                new("observe", "观察与参考", System.Array.Empty<TemplateSettingsField>(), BlockId: "observe"),
                new("summary-brush", "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", true),
            }),
            new TemplateSettingsTab("holes", "孔位与承托", new TemplateSettingsGroup[]
            {
                new("issues-holes", "需要处理", System.Array.Empty<TemplateSettingsField>(), false, "issues", true),
                new("tips-holes", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), false, "tips", true),
                new(
                    "hole",
                    "孔径（当前位）",
                    Brush("hm", "dd", "D").ToArray(),
                    BlockId: "hole-readout"),
                new(
                    "layout",
                    "孔位与排布",
                    new TemplateSettingsField[]
                    {
                        new("lay", ChoiceLabels: LayLabels),
                        new("h.px", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3),
                        new("h.py", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3),
                        new("h.ex"),
                        new("h.ey"),
                    },
                    BlockId: "plan-figure"),
                new(
                    "guide",
                    "导向板",
                    new[]
                    {
                        new TemplateSettingsField("h.tg"),
                    }),
                new(
                    "guideMore",
                    "更多：孔口倒角",
                    new[]
                    {
                        new TemplateSettingsField("h.ch"),
                    },
                    Collapsed: true),
                new(
                    "cells",
                    "分格",
                    new[]
                    {
                        new TemplateSettingsField("c.by", ChoiceLabels: CellByLabels),
                        new TemplateSettingsField("c.td"),
                        new TemplateSettingsField("c.lf"),
                    }.Concat(Brush("cw")).ToArray(),
                    BlockId: "cells-readout"),
                new(
                    "tail",
                    "尾端承托",
                    Brush("Dt").Concat(new[]
                    {
                        new TemplateSettingsField("t.dd"),
                        new TemplateSettingsField("t.hl"),
                        new TemplateSettingsField("tB"),
                        new TemplateSettingsField("hFt"),
                    }).ToArray(),
                    BlockId: "rest-figure"),
                new(
                    "tailMore",
                    "更多：定位环壁厚与承托条",
                    new[]
                    {
                        new TemplateSettingsField("t.rw"),
                        new TemplateSettingsField("t.bc"),
                    },
                    Collapsed: true),
                new(
                    "drainSlots",
                    "排水槽",
                    new[]
                    {
                        new TemplateSettingsField("d.sw"),
                    }),
                new("summary-holes", "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", true),
            }),
            new TemplateSettingsTab("tray", "底盘与拆洗", new TemplateSettingsGroup[]
            {
                new("issues-tray", "需要处理", System.Array.Empty<TemplateSettingsField>(), false, "issues", true),
                new("tips-tray", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), false, "tips", true),
                new(
                    "trayBody",
                    "接水底盘",
                    new[]
                    {
                        new TemplateSettingsField("tr.hT"),
                        new TemplateSettingsField("tr.tw"),
                        new TemplateSettingsField("tr.tf"),
                    },
                    BlockId: "tray-figure"),
                new(
                    "fit",
                    "定位与落座",
                    new[]
                    {
                        new TemplateSettingsField("tr.c"),
                        new TemplateSettingsField("tr.sx"),
                        new TemplateSettingsField("tr.sy"),
                        new TemplateSettingsField("tr.sd"),
                    }),
                new(
                    "fitMore",
                    "更多：裙边壁厚",
                    new[]
                    {
                        new TemplateSettingsField("tr.st"),
                    },
                    Collapsed: true),
                new(
                    "water",
                    "离水与接水",
                    new List<TemplateSettingsField>
                    {
                        new("tr.top"),
                        new("tr.dry"),
                    }
                        .Concat(Optional("tr.lv"))
                        .ToArray(),
                    BlockId: "water-readout"),
                new("clean", "清理与拆洗顺序", System.Array.Empty<TemplateSettingsField>(), BlockId: "clean-note"),
                new(
                    "dest",
                    "排水去向",
                    new[]
                    {
                        new TemplateSettingsField("dst.mode", ChoiceLabels: DripLabels),
                        new TemplateSettingsField("dst.w"),
                        new TemplateSettingsField("dst.d"),
                    },
                    BlockId: "dest-readout"),
                new(
                    "env",
                    "取刷路径与上方净空",
                    Optional("env.top").ToArray(),
                    BlockId: "pull-figure"),
                new("summary-tray", "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", true),
            }),
        });

    /// <summary>
    /// Passes the id through `BaseOf` before asking `Definition.Locate` for its position, and
    /// returns only the tab id of what `Locate` gives back.
    /// </summary>
    public static string TabOf(string parameterId) => Definition.Locate(ToothbrushRackTemplateDefinition.BaseOf(parameterId)).TabId;

    /// <summary>
    /// Uses the same `BaseOf` and `Locate` lookup as `TabOf` but returns the group id, so the two
    /// methods always agree on which entry they look at for a given parameter id.
    /// </summary>
    public static string GroupOf(string parameterId) => Definition.Locate(ToothbrushRackTemplateDefinition.BaseOf(parameterId)).GroupId;
}
