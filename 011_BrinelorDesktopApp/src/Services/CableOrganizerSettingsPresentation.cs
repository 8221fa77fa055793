/*
 * Builds the fixed settings layout for the cable organizer template as three tabs of groups, each
 * group listing the parameter fields it shows and a trailing tag string. Per-route parameters are
 * not written out by hand: SlotFields expands each base name into eight slot ids through
 * CableOrganizerTemplateDefinition.SlotId, and Hole attaches a mirror that pairs each hole field
 * with its own diameter id. Six two-entry label maps turn stored choice values into the Chinese
 * text shown for the six choice fields. TabOf answers which tab holds a given parameter id by
 * asking the finished Definition to locate it.
 */
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>走线组织器设置呈现：三个 Tab 下的分组与字段布局，逐路字段覆盖槽 1..8。</summary>
public static class CableOrganizerSettingsPresentation
{
    /// <summary>
    /// Each label map pairs a stored choice value with its displayed text and is passed as
    /// ChoiceLabels to exactly one field: dmode, expr, entry, mount, lenMode and mpos, in
    /// declaration order.
    /// </summary>
    private static readonly Dictionary<string, string> DModeLabels = new()
        { ["equal"] = "全部等径", ["mixed"] = "逐路不同直径" };
    private static readonly Dictionary<string, string> ExprLabels = new()
        { ["dd"] = "按线径＋余量", ["D"] = "直接按孔净径" };
    private static readonly Dictionary<string, string> EntryLabels = new()
        { ["open"] = "开放导线槽", ["narrow"] = "受控窄口候选" };
    private static readonly Dictionary<string, string> MountLabels = new()
        { ["adhesive"] = "背胶粘贴", ["screw"] = "左右两孔螺钉" };
    private static readonly Dictionary<string, string> LenLabels = new()
        { ["fixed"] = "固定底座长度", ["derived"] = "按孔列推导长度" };
    private static readonly Dictionary<string, string> MposLabels = new()
        { ["auto"] = "随底座分配", ["fixed"] = "固定现有孔距" };

    /// <summary>
    /// Every hole field shows and ranges to 3 decimals and carries a mirror built on the "expr"
    /// parameter with the value "dd", so "eq.D" is tied to "eq.d" and slot k's "D" to slot k's "d",
    /// never to another slot's diameter.
    /// </summary>
    private static TemplateSettingsField Hole(string id, string diameterId) =>
        new(id, TemplateSettingsEditor.Default, DisplayDecimals: 3, RangeDecimals: 3, Mirror: new TemplateFieldMirror(
            "expr", "dd", 0d, "CableOrganizer.Ui.Delta") { OffsetParameter = diameterId });

    /// <summary>
    /// Yields lazily in field-major order, so ("id", "own") gives id for slots 1 to 8 and then own
    /// for slots 1 to 8, sixteen fields in all; callers materialize the sequence with ToArray or
    /// Concat.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> SlotFields(params string[] fields)
    {
        foreach (var field in fields)
        {
            // The slot range is fixed at 1 to 8 inclusive, so every base name always yields eight
            // fields whatever route count is set elsewhere.
            for (var k = 1; k <= 8; k++)
            {
                var id = CableOrganizerTemplateDefinition.SlotId(k, field);
                // The case is chosen on the base name, not the slot: "id" and "own" use the
                // positional constructor, "D" goes through Hole paired with the same slot's "d",
                // and every other name uses 3 display and range decimals when it is "d", "wo" or
                // "wn", otherwise -1 display and 2 range decimals, so "conn.w" of slot 3 gets -1
                // and 2.
                yield return field switch
                {
                    "id" or "own" => new(id, TemplateSettingsEditor.Default, 4, null, false, null, false, true),
                    "D" => Hole(id, CableOrganizerTemplateDefinition.SlotId(k, "d")),
                    _ => new(id, TemplateSettingsEditor.Default, ChoiceColumns: 4,
                        DisplayDecimals: field is "d" or "wo" or "wn" ? 3 : -1,
                        RangeDecimals: field is "d" or "wo" or "wn" ? 3 : 2)
                };
            }
        }
    }

    /// <summary>
    /// Tabs appear in the order cable, layout, mount, and each tab opens with its own issues group
    /// and closes with its own summary group; these two pass true as a fifth argument and share the
    /// tags "issues" and "summary" under distinct group ids. Field-less groups such as observe,
    /// material and sequence carry only their tag; material and sequence alone pass true as the
    /// fourth argument. In the entry group the sixteen wo and wn slot fields sit between the three
    /// shared fields and the trailing "re" and "ci", and the conn group holds thirty-two slot
    /// fields.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.CableOrganizer",
        new[]
        {
            new TemplateSettingsTab("cable", "线缆与入口", new[]
            {
                new TemplateSettingsGroup("issues-cable", "需要处理", System.Array.Empty<TemplateSettingsField>(),
                    false, "issues", true),
                new TemplateSettingsGroup("org", "线径组织与路线", new TemplateSettingsField[]
                    {
                        new("dmode", TemplateSettingsEditor.Default, ChoiceLabels: DModeLabels),
                        new("n", TemplateSettingsEditor.Default)
                    }
                    .Concat(SlotFields("id", "own")).ToArray(), false, "routes"),
                new TemplateSettingsGroup("route", "线径与孔净径", new TemplateSettingsField[]
                    {
                        new("expr", TemplateSettingsEditor.Default, ChoiceLabels: ExprLabels),
                        new("eq.d", TemplateSettingsEditor.Default, ChoiceColumns: 4, DisplayDecimals: 3, RangeDecimals: 3),
                        Hole("eq.D", "eq.d")
                    }
                    .Concat(SlotFields("d", "D")).ToArray(), false, "route-derived"),
                new TemplateSettingsGroup("entry", "入口", new TemplateSettingsField[]
                    {
                        new("entry", TemplateSettingsEditor.Default, ChoiceLabels: EntryLabels),
                        new("eq.wo", TemplateSettingsEditor.Default, ChoiceColumns: 4, DisplayDecimals: 3, RangeDecimals: 3),
                        new("eq.wn", TemplateSettingsEditor.Default, ChoiceColumns: 4, DisplayDecimals: 3, RangeDecimals: 3)
                    }
                    .Concat(SlotFields("wo", "wn"))
                    .Concat(new[]
                    {
                        new TemplateSettingsField("re"),
                        new TemplateSettingsField("ci")
                    }).ToArray(), false, "entry-figure"),
                new TemplateSettingsGroup("conn", "端头穿线 · 接头数据（当前路线，选填）",
                    SlotFields("conn.on", "conn.w", "conn.h", "conn.bd").ToArray(), false, "thread-note"),
                new TemplateSettingsGroup("observe", "观察与参考", System.Array.Empty<TemplateSettingsField>(),
                    false, "observe"),
                new TemplateSettingsGroup("summary-cable", "成品摘要", System.Array.Empty<TemplateSettingsField>(),
                    false, "summary", true),
            }),
            new TemplateSettingsTab("layout", "排列与尺寸", new[]
            {
                new TemplateSettingsGroup("issues-layout", "需要处理", System.Array.Empty<TemplateSettingsField>(),
                    false, "issues", true),
                new TemplateSettingsGroup("base", "底座", new[]
                    {
                        new TemplateSettingsField("lenMode", TemplateSettingsEditor.Default, ChoiceLabels: LenLabels),
                        new TemplateSettingsField("W", TemplateSettingsEditor.Default, ChoiceColumns: 4, DisplayDecimals: 3, RangeDecimals: 3),
                        new TemplateSettingsField("Dp"),
                        new TemplateSettingsField("H"),
                        new TemplateSettingsField("rb")
                    }, false, "base-derived"),
                new TemplateSettingsGroup("arr", "孔列排布与实体", new[]
                    {
                        new TemplateSettingsField("tb"),
                        new TemplateSettingsField("b"),
                        new TemplateSettingsField("e"),
                        new TemplateSettingsField("bs", TemplateSettingsEditor.Default, ChoiceColumns: 4, DisplayDecimals: 3, RangeDecimals: 3),
                        new TemplateSettingsField("es", TemplateSettingsEditor.Default, ChoiceColumns: 4, DisplayDecimals: 3, RangeDecimals: 3)
                    }, false, "arrange-figure"),
                new TemplateSettingsGroup("summary-layout", "成品摘要", System.Array.Empty<TemplateSettingsField>(),
                    false, "summary", true),
            }),
            new TemplateSettingsTab("mount", "安装与检查", new[]
            {
                new TemplateSettingsGroup("issues-mount", "需要处理", System.Array.Empty<TemplateSettingsField>(),
                    false, "issues", true),
                new TemplateSettingsGroup("method", "安装方式", new TemplateSettingsField[]
                    {
                        new("mount", TemplateSettingsEditor.Default, ChoiceLabels: MountLabels)
                    }, false, "mount-note"),
                new TemplateSettingsGroup("pad", "背胶", new[]
                    {
                        new TemplateSettingsField("pad.on"),
                        new TemplateSettingsField("pad.w"),
                        new TemplateSettingsField("pad.l"),
                        new TemplateSettingsField("pad.t")
                    }, false, "pad-note"),
                new TemplateSettingsGroup("screw", "螺钉", new[]
                    {
                        new TemplateSettingsField("mpos", TemplateSettingsEditor.Default, ChoiceLabels: MposLabels),
                        new TemplateSettingsField("mh"),
                        new TemplateSettingsField("ms", TemplateSettingsEditor.Default, ChoiceColumns: 4, DisplayDecimals: 3, RangeDecimals: 3),
                        new TemplateSettingsField("mo", TemplateSettingsEditor.Default, ChoiceColumns: 4, DisplayDecimals: 3, RangeDecimals: 3),
                        new TemplateSettingsField("mi"),
                        new TemplateSettingsField("te"),
                        new TemplateSettingsField("me"),
                        new TemplateSettingsField("hd"),
                        new TemplateSettingsField("hh"),
                        new TemplateSettingsField("td")
                    }, false, "mount-figure"),
                new TemplateSettingsGroup("material", "材料与验证状态", System.Array.Empty<TemplateSettingsField>(),
                    true, "material"),
                new TemplateSettingsGroup("sequence", "装线与安装顺序", System.Array.Empty<TemplateSettingsField>(),
                    true, "sequence"),
                new TemplateSettingsGroup("summary-mount", "成品摘要", System.Array.Empty<TemplateSettingsField>(),
                    false, "summary", true),
            }),
        });

    /// <summary>
    /// Resolves through the whole Definition, so a slot id produced by SlotId, such as a slot's
    /// "wo", maps to the tab of the group that listed it.
    /// </summary>
    public static string TabOf(string parameterId) =>
        CableOrganizerSettingsPresentation.Definition.Locate(parameterId).TabId;
}
