/*
 * Builds the static description of the pen-holder template's settings editor: three tabs ("style",
 * "cells", "look"), each a list of groups that name stored field ids together with an editor kind,
 * a numeric argument, optional choice labels and decimal places. Choice fields map stored keys to
 * the display text held in the label dictionaries. The per-cell and per-label fields are generated
 * by RegionFields and LabelFields from the cell lists and label targets of
 * PenHolderTemplateDefinition, so their ids follow that type's HeightId, LockOnId, LockId and
 * LabelId schemes. Everything is built once into Definition, and no code here changes it
 * afterwards.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Static field initializers run in textual order, so the label dictionaries must stay declared
/// above Definition; if Definition moved above them, RegionFields, LabelFields and the inline
/// groups would read null dictionaries while building it.
/// </summary>
public static class PenHolderSettingsPresentation
{
    /// <summary>
    /// Keys are the values stored by the "struct" field; the same codes are compared in DepthLabels
    /// ("S04") and iterated in RegionFields ("S02" to "S04").
    /// </summary>
    private static readonly Dictionary<string, string> StructureLabels = new()
    {
        ["S01"] = "单筒",
        ["S02"] = "并排多格",
        ["S03"] = "前低后高",
        ["S04"] = "后筒＋前托盘"
    };
    /// <summary>
    /// Keys stored by the "shape" field, shown through a graphic choice editor.
    /// </summary>
    private static readonly Dictionary<string, string> ShapeLabels = new()
    {
        ["circle"] = "圆形",
        ["ellipse"] = "椭圆",
        ["rrect"] = "圆角矩形",
        ["hex"] = "正六边形"
    };
    private static readonly Dictionary<string, string> BasisLabels = new()
    {
        ["outer"] = "按外尺寸",
        ["inner"] = "按内尺寸"
    };
    /// <summary>
    /// Choice labels for the four row-mode ids that RegionFields emits first.
    /// </summary>
    private static readonly Dictionary<string, string> RowModeLabels = new()
    {
        ["same"] = "与同排一致",
        ["each"] = "单独设置"
    };
    /// <summary>
    /// Cell counts are stored as the strings "1" to "4", not as numbers, so they are used as the
    /// choice keys for s2.n, s3.nF, s3.nB and s4.nB.
    /// </summary>
    private static readonly Dictionary<string, string> CountLabels = new()
    {
        ["1"] = "1 格",
        ["2"] = "2 格",
        ["3"] = "3 格",
        ["4"] = "4 格"
    };
    /// <summary>
    /// Keys for each label target's "mode" field, attached in LabelFields.
    /// </summary>
    private static readonly Dictionary<string, string> ModeLabels = new()
    {
        ["none"] = "无",
        ["text"] = "文字",
        ["pat"] = "图案",
        ["textpat"] = "文字＋图案"
    };
    private static readonly Dictionary<string, string> LayoutLabels = new()
    {
        ["row"] = "图案在左",
        ["col"] = "图案在上"
    };
    private static readonly Dictionary<string, string> HeightLabels = new()
    {
        ["auto"] = "自动",
        ["custom"] = "指定字高"
    };

    /// <summary>
    /// A new dictionary is built on each call (here twice, for S03 and S04); only the "front" and
    /// "back" texts depend on the structure, with S04 getting wording of its own, while the three
    /// keys stay the same for both.
    /// </summary>
    private static Dictionary<string, string> DepthLabels(string structure) => new()
    {
        ["ratio"] = "按占比",
        ["front"] = structure == "S04" ? "锁定托盘净深" : "锁定前排净深",
        ["back"] = structure == "S04" ? "锁定后筒净深" : "锁定后排净深"
    };

    /// <summary>
    /// Yields the fields of the "region" group in a fixed order: row modes, the matching numeric
    /// fields, per-cell heights, then lock pairs; Definition materializes it once with ToArray.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> RegionFields()
    {
        // Each of these ids gets a choice between "same" and "each" via RowModeLabels.
        foreach (var id in new[] { "s2.hm", "s3.hmF", "s3.hmB", "s4.hmB" })
            yield return new TemplateSettingsField(id, TemplateSettingsEditor.Default, 4, RowModeLabels);
        foreach (var id in new[] { "s2.hs", "s3.hsF", "s3.hsB", "s4.hsB" })
            yield return new TemplateSettingsField(id, TemplateSettingsEditor.Default, 4);
        // S01 is left out of both cell loops, so the single structure gets no per-cell height or
        // lock fields here.
        foreach (var structure in new[] { "S02", "S03", "S04" })
        {
            // The field id comes from HeightId, so it must match the id scheme
            // PenHolderTemplateDefinition uses when reading values.
            foreach (var cell in PenHolderTemplateDefinition.AllCells(structure))
                yield return new TemplateSettingsField(PenHolderTemplateDefinition.HeightId(structure, cell), TemplateSettingsEditor.Default, 4);
        }
        foreach (var structure in new[] { "S02", "S03", "S04" })
        {
            // Cell "T1" is filtered out, so it still gets a height field above but never a lock
            // switch or lock value.
            foreach (var cell in PenHolderTemplateDefinition.AllCells(structure).Where(c => c != "T1"))
            {
                // Switch and value are yielded as a pair per cell, the switch before its value.
                yield return new TemplateSettingsField(PenHolderTemplateDefinition.LockOnId(structure, cell), TemplateSettingsEditor.Default, 4);
                // Unlike the other region fields, the lock value is displayed and range-checked
                // with 3 decimals.
                yield return new TemplateSettingsField(PenHolderTemplateDefinition.LockId(structure, cell), TemplateSettingsEditor.Default, 4, DisplayDecimals: 3, RangeDecimals: 3);
            }
        }
    }

    /// <summary>
    /// Yields ten fields per label target, in order: mode, text, font, lay, hm, then th, dx, dz,
    /// gap and rel; with two targets this would give twenty fields. Pattern fields are not included
    /// here.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> LabelFields()
    {
        // Target order from LabelTargets decides field order in the "label" group, and the same
        // list drives the separate "label-pattern" group in Definition.
        foreach (var target in PenHolderTemplateDefinition.LabelTargets)
        {
            yield return new TemplateSettingsField(PenHolderTemplateDefinition.LabelId(target, "mode"), TemplateSettingsEditor.Default, 4, ModeLabels);
            yield return new TemplateSettingsField(PenHolderTemplateDefinition.LabelId(target, "text"), TemplateSettingsEditor.Default, 4);
            // Only the font field uses the Font editor; the others use Default with or without
            // choice labels.
            yield return new TemplateSettingsField(PenHolderTemplateDefinition.LabelId(target, "font"), TemplateSettingsEditor.Font, 4);
            yield return new TemplateSettingsField(PenHolderTemplateDefinition.LabelId(target, "lay"), TemplateSettingsEditor.Default, 4, LayoutLabels);
            yield return new TemplateSettingsField(PenHolderTemplateDefinition.LabelId(target, "hm"), TemplateSettingsEditor.Default, 4, HeightLabels);
            // These five get no choice labels or decimal settings and so use the constructor
            // defaults.
            foreach (var dim in new[] { "th", "dx", "dz", "gap", "rel" })
                yield return new TemplateSettingsField(PenHolderTemplateDefinition.LabelId(target, dim), TemplateSettingsEditor.Default, 4);
        }
    }

    /// <summary>
    /// Each tab opens with an "issues" group that has no fields, the shared "issues" key and
    /// BlockFirst set; several other groups also carry only a key string and no fields. The
    /// "refKind" labels are defined inline rather than as a field. The pattern group builds one
    /// GraphicChoice field per label target with LabelId(t, "pat") and reuses
    /// DoorSignSettingsPresentation.PatternLabels, so its choice keys are shared with the door-sign
    /// template. The "s3.pd"/"s4.pd" fields use 4 decimals and "s3.dl"/"s4.dl" use 3.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.PenHolder",
        new[]
        {
        new TemplateSettingsTab("style", "款式与尺寸", new[]
        {
            new TemplateSettingsGroup("issues-style", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", BlockFirst: true),
            new TemplateSettingsGroup("structure", "结构款式", new[] { new TemplateSettingsField("struct", TemplateSettingsEditor.GraphicChoice, 2, StructureLabels) }, false, "struct-note"),
            new TemplateSettingsGroup("shape", "单筒外形", new[] { new TemplateSettingsField("shape", TemplateSettingsEditor.GraphicChoice, 4, ShapeLabels) }, false, "shape-note"),
            new TemplateSettingsGroup("basis", "尺寸依据", new[] { new TemplateSettingsField("basis", TemplateSettingsEditor.GraphicChoice, 2, BasisLabels) }, false, "basis-note"),
            new TemplateSettingsGroup("dims", "外形与厚度", new[]
            {
                new TemplateSettingsField("W", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2),
                new TemplateSettingsField("D", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2),
                new TemplateSettingsField("Dm", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2),
                new TemplateSettingsField("S", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2),
                new TemplateSettingsField("Wi", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2),
                new TemplateSettingsField("Di", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2),
                new TemplateSettingsField("Dmi", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2),
                new TemplateSettingsField("Si", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2),
                new TemplateSettingsField("H1", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("tw", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("tf", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("td", TemplateSettingsEditor.Default, 4)
            }, false, "dims-derived"),
            new TemplateSettingsGroup("more", "更多：圆角", new[]
            {
                new TemplateSettingsField("r", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2),
                new TemplateSettingsField("ri", TemplateSettingsEditor.Default, 4, DisplayDecimals: 2, RangeDecimals: 2)
            }, true, null),
            new TemplateSettingsGroup("summary", "成品摘要", new[] { new TemplateSettingsField("refKind", TemplateSettingsEditor.Default, 4, new Dictionary<string, string> { ["none"] = "无", ["pens"] = "笔", ["mix3"] = "笔、直尺与剪刀", ["step"] = "笔与橡皮", ["tray"] = "便签与回形针盒" }) }, false, "summary", BlockFirst: true),
            new TemplateSettingsGroup("fit", "放入空间检查", new[]
            {
                new TemplateSettingsField("fitOn", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("fitW", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("fitD", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("fitH", TemplateSettingsEditor.Default, 4)
            }, true, "fit-note"),
            new TemplateSettingsGroup("measure", "俯视测量示意", Array.Empty<TemplateSettingsField>(), true, "measure-figure")
        }),
        new TemplateSettingsTab("cells", "分区与高度", new[]
        {
            new TemplateSettingsGroup("issues-cells", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", BlockFirst: true),
            new TemplateSettingsGroup("single", "内腔 A1", Array.Empty<TemplateSettingsField>(), false, "single-note"),
            new TemplateSettingsGroup("layout", "格数与排布", new[]
            {
                new TemplateSettingsField("s2.n", TemplateSettingsEditor.Default, 4, CountLabels),
                new TemplateSettingsField("s3.nF", TemplateSettingsEditor.Default, 4, CountLabels),
                new TemplateSettingsField("s3.nB", TemplateSettingsEditor.Default, 4, CountLabels),
                new TemplateSettingsField("s4.nB", TemplateSettingsEditor.Default, 4, CountLabels),
                new TemplateSettingsField("s3.dm", TemplateSettingsEditor.Default, 4, DepthLabels("S03")),
                new TemplateSettingsField("s3.pd", TemplateSettingsEditor.Default, 4, DisplayDecimals: 4, RangeDecimals: 4),
                new TemplateSettingsField("s3.dl", TemplateSettingsEditor.Default, 4, DisplayDecimals: 3, RangeDecimals: 3),
                new TemplateSettingsField("s4.dm", TemplateSettingsEditor.Default, 4, DepthLabels("S04")),
                new TemplateSettingsField("s4.pd", TemplateSettingsEditor.Default, 4, DisplayDecimals: 4, RangeDecimals: 4),
                new TemplateSettingsField("s4.dl", TemplateSettingsEditor.Default, 4, DisplayDecimals: 3, RangeDecimals: 3)
            }, false, "rows-note"),
            new TemplateSettingsGroup("map", "编号俯视图 · 侧视高度阶梯", Array.Empty<TemplateSettingsField>(), false, "cell-map"),
            new TemplateSettingsGroup("region", "当前区域", RegionFields().ToArray(), false, "region", BlockFirst: true),
            new TemplateSettingsGroup("notch", "托盘取物缺口", new[]
            {
                new TemplateSettingsField("s4.ntOn", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("s4.ntW", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("s4.ntD", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("s4.ntOff", TemplateSettingsEditor.Default, 4)
            }, true, "notch-note"),
            new TemplateSettingsGroup("joints", "共用墙、台阶与连接规则", Array.Empty<TemplateSettingsField>(), true, "joints-note")
        }),
        new TemplateSettingsTab("look", "标识与外观", new[]
        {
            new TemplateSettingsGroup("issues-look", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", BlockFirst: true),
            new TemplateSettingsGroup("surface", "外表面", new[]
            {
                new TemplateSettingsField("surf", TemplateSettingsEditor.GraphicChoice, 2),
                new TemplateSettingsField("ribW", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("ribE", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("ribP", TemplateSettingsEditor.Default, 4)
            }, false, "ribs-note"),
            new TemplateSettingsGroup("target", "标识目标", Array.Empty<TemplateSettingsField>(), false, "label-target"),
            new TemplateSettingsGroup("label", "标识内容", LabelFields().ToArray(), false, "label-figure"),
            new TemplateSettingsGroup("label-pattern", "标识图案", PenHolderTemplateDefinition.LabelTargets.Select(t => new TemplateSettingsField(PenHolderTemplateDefinition.LabelId(t, "pat"), TemplateSettingsEditor.GraphicChoice, 5, DoorSignSettingsPresentation.PatternLabels, CompactChoices: true)).ToArray(), false, "pattern-tools", true),
            new TemplateSettingsGroup("rim", "口沿", new[]
            {
                new TemplateSettingsField("rim", TemplateSettingsEditor.GraphicChoice, 2),
                new TemplateSettingsField("rimK", TemplateSettingsEditor.Default, 4)
            }, false, "rim-figure"),
            new TemplateSettingsGroup("resources", "资源与依赖", Array.Empty<TemplateSettingsField>(), true, "resources")
        })
        }
    );
}
