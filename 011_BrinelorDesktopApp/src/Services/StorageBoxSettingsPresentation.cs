/*
 * Declares the storage box settings panel as one static TemplateSettingsPresentation made of three
 * tabs of grouped fields. Each field names a template parameter and may carry an editor kind, a
 * number and an option-label map. Label maps come from the static dictionaries below or are built
 * inline once, together with Definition. The pattern field reuses the door sign pattern labels.
 * The region group's twelve fields come from CreateOrderedTwelve, which gets the per-index
 * parameter names from StorageBoxTemplateDefinition.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services
{
    /// <summary>收纳盒设置面板声明；图案选项复用标牌。</summary>
    public static class StorageBoxSettingsPresentation
    {
        /// <summary>
        /// Maps each basis option key to the label shown by its graphic choice. Static initializers
        /// run in textual order, so these maps must stay above Definition; if moved below it,
        /// Definition would receive null maps.
        /// </summary>
        private static readonly Dictionary<string, string> BasisLabels = new()
        {
            ["outer"] = "按外尺寸", ["inner"] = "按内腔尺寸", ["space"] = "按放置空间"
        };
        /// <summary>
        /// Two shape options, rect and rrect. The r field is listed after the choice in the same
        /// group.
        /// </summary>
        private static readonly Dictionary<string, string> ShapeLabels = new() { ["rect"] = "矩形", ["rrect"] = "圆角矩形" };
        /// <summary>
        /// Six layout keys with their labels, used only by the layout group's graphic choice.
        /// </summary>
        private static readonly Dictionary<string, string> LayoutLabels = new()
        {
            ["L01"] = "单格", ["L02"] = "条格等分", ["L03"] = "网格等分", ["L04"] = "自定格宽", ["L05"] = "长格＋小格", ["L06"] = "低前口"
        };
        /// <summary>
        /// Shared by ax2 and ax4, so both axis selectors offer the same two options.
        /// </summary>
        private static readonly Dictionary<string, string> AxisLabels = new() { ["x"] = "沿宽（左右排列）", ["y"] = "沿深（前后排列）" };

        /// <summary>
        /// Built once, on first use of the class, and every read returns the same instance along
        /// with its inline dictionaries. Groups given an empty field array show only what their
        /// trailing key names, such as issues, summary, cell-map or front-elevation. Each tab
        /// starts with its own issues group; the ids differ per tab while the key "issues" is
        /// shared.
        /// </summary>
        public static TemplateSettingsPresentation Definition { get; } = new(
            "Design.StorageBox",
            new[]
            {
                new TemplateSettingsTab("size", "尺寸与外形", new[]
                {
                    new TemplateSettingsGroup("issues-size", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", true),
                    new TemplateSettingsGroup("basis", "尺寸依据", new[] { new TemplateSettingsField("basis", TemplateSettingsEditor.GraphicChoice, 3, BasisLabels) }, false, "basis-note"),
                    new TemplateSettingsGroup("dims", "盒身尺寸", new[] { new TemplateSettingsField("Wo"), new TemplateSettingsField("Do"), new TemplateSettingsField("Ho"), new TemplateSettingsField("Wi"), new TemplateSettingsField("Di"), new TemplateSettingsField("Hi") }, false, "dims-derived"),
                    new TemplateSettingsGroup("space", "放置空间与预留", new[] { new TemplateSettingsField("Sw"), new TemplateSettingsField("Sd"), new TemplateSettingsField("Sh"), new TemplateSettingsField("gx"), new TemplateSettingsField("gy"), new TemplateSettingsField("gz") }, false, "space-budget"),
                    new TemplateSettingsGroup("space-ref", "参考放置空间（对照）", Array.Empty<TemplateSettingsField>(), true, "space-reference"),
                    new TemplateSettingsGroup("shape", "外形", new[] { new TemplateSettingsField("shape", TemplateSettingsEditor.GraphicChoice, 2, ShapeLabels), new TemplateSettingsField("r") }, false, "shape-note"),
                    new TemplateSettingsGroup("thick", "壁厚与底厚", new[] { new TemplateSettingsField("tw"), new TemplateSettingsField("tb") }, false, "thick-note"),
                    new TemplateSettingsGroup("summary", "尺寸摘要", Array.Empty<TemplateSettingsField>(), false, "summary"),
                }),
                new TemplateSettingsTab("grid", "分格与高度", new[]
                {
                    new TemplateSettingsGroup("issues-grid", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", true),
                    new TemplateSettingsGroup("layout", "分格布局", new[] { new TemplateSettingsField("layout", TemplateSettingsEditor.GraphicChoice, 3, LayoutLabels) }, false, "layout-note"),
                    new TemplateSettingsGroup("layout-params", "布局参数", new[]
                    {
                        new TemplateSettingsField("ax2", TemplateSettingsEditor.Default, 4, AxisLabels), new TemplateSettingsField("n2"),
                        new TemplateSettingsField("m3"), new TemplateSettingsField("n3"),
                        new TemplateSettingsField("ax4", TemplateSettingsEditor.Default, 4, AxisLabels), new TemplateSettingsField("n4"),
                        new TemplateSettingsField("alloc4", TemplateSettingsEditor.Default, 4, new Dictionary<string, string> { ["equal"] = "未锁定条格等分", ["ratio"] = "按比例权重" }),
                        new TemplateSettingsField("side5", TemplateSettingsEditor.Default, 4, new Dictionary<string, string> { ["front"] = "前（靠前壁）", ["back"] = "后", ["left"] = "左", ["right"] = "右" }),
                        new TemplateSettingsField("Ld"), new TemplateSettingsField("m5"), new TemplateSettingsField("n5"), new TemplateSettingsField("n6"),
                        new TemplateSettingsField("td"),
                    }, false, "layout-params-note"),
                    new TemplateSettingsGroup("cells", "俯视分格与区域", Array.Empty<TemplateSettingsField>(), false, "cell-map"),
                    new TemplateSettingsGroup("region", "所选区域", CreateOrderedTwelve(), false, "region", true),
                    new TemplateSettingsGroup("low", "低前口高度", new[] { new TemplateSettingsField("hfO"), new TemplateSettingsField("hfI") }, false, "low-help", true),
                }),
                new TemplateSettingsTab("detail", "标签与细节", new[]
                {
                    new TemplateSettingsGroup("issues-detail", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", true),
                    new TemplateSettingsGroup("front", "前壁立面（共同避让）", Array.Empty<TemplateSettingsField>(), false, "front-elevation"),
                    new TemplateSettingsGroup("label", "前壁文字 / 图案", new[]
                    {
                        new TemplateSettingsField("lbOn"), new TemplateSettingsField("lbLay", TemplateSettingsEditor.Default, 4, new Dictionary<string, string> { ["text"] = "文字", ["patText"] = "图案＋文字", ["pat"] = "仅图案" }),
                        new TemplateSettingsField("lbText"), new TemplateSettingsField("font", TemplateSettingsEditor.Font),
                        new TemplateSettingsField("lbHm", TemplateSettingsEditor.Default, 4, new Dictionary<string, string> { ["auto"] = "自动适应", ["custom"] = "自定义字高" }), new TemplateSettingsField("lbTh"),
                        new TemplateSettingsField("lbPos", TemplateSettingsEditor.Default, 4, new Dictionary<string, string> { ["center"] = "居中于可用区", ["left"] = "固定左边距" }), new TemplateSettingsField("lbX"), new TemplateSettingsField("lbRel"),
                    }, false, "label-note"),
                    new TemplateSettingsGroup("pattern", "图案", new[] { new TemplateSettingsField("lbPat", TemplateSettingsEditor.GraphicChoice, 5, DoorSignSettingsPresentation.PatternLabels!, true) }, false, "pattern-tools", true),
                    new TemplateSettingsGroup("hole", "前壁圆孔", new[] { new TemplateSettingsField("hoOn"), new TemplateSettingsField("hoD"), new TemplateSettingsField("hoX"), new TemplateSettingsField("hoZ") }, false, "hole-note"),
                    new TemplateSettingsGroup("notch", "取物缺口", new[] { new TemplateSettingsField("ntOn"), new TemplateSettingsField("ntW"), new TemplateSettingsField("ntD") }, false, "notch-note"),
                    new TemplateSettingsGroup("rim", "口沿", new[] { new TemplateSettingsField("rmMode", TemplateSettingsEditor.Default, 4, new Dictionary<string, string> { ["none"] = "无", ["out"] = "外侧加强" }), new TemplateSettingsField("rmE"), new TemplateSettingsField("rmH") }, false, "rim-note"),
                }),
            });

        /// <summary>
        /// Produces the region group's fields: lock, width and weight parameters for indexes 1 to
        /// 6, interleaved per index. The order runs Lock(1), Width(1), Weight(1), Lock(2) …
        /// Weight(6), twelve fields in all.
        /// </summary>
        private static IReadOnlyList<TemplateSettingsField> CreateOrderedTwelve()
        {
            // The initial capacity of 12 equals six indexes times three fields, so the list never
            // grows while filling.
            var fields = new List<TemplateSettingsField>(12);
            // Indexes start at 1, not 0, and are passed unchanged to the name helpers.
            for (var index = 1; index <= 6; index++)
            {
                // The name helpers in StorageBoxTemplateDefinition produce these names, so the
                // panel follows whatever names they return.
                fields.Add(new TemplateSettingsField(StorageBoxTemplateDefinition.LockParameter(index)));
                fields.Add(new TemplateSettingsField(StorageBoxTemplateDefinition.WidthParameter(index)));
                fields.Add(new TemplateSettingsField(StorageBoxTemplateDefinition.WeightParameter(index)));
            }
            // Returned as the concrete list behind IReadOnlyList. It is called once, while
            // Definition is being initialized.
            return fields;
        }
    }
}
