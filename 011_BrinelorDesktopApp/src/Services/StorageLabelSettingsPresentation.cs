/*
 * Declares the settings form for the storage-label design template as one static, read-only tree
 * of constructor calls: three tabs (outline, fit, text and pattern), each holding titled sections
 * made of fields and an optional block id. Option fields take an editor kind, a number and a map
 * from stored option key to the label shown. Three of those maps are named fields shared across
 * the tree; the rest are written inline. The pattern map is taken from the door-sign settings
 * presentation, so both templates show the same pattern choices.
 */
using Brinelor.Desktop.Localization;
using System.Collections.Generic;
using System.Text.Json;
namespace Brinelor.Desktop.App.Services;
public static class StorageLabelSettingsPresentation {
    /// <summary>
    /// Structure option keys S01 to S04 are paired with their display names and referenced by the
    /// "structure" field below.
    /// </summary>
    private static readonly Dictionary<string, string> StructureLabels = new() {
        ["S01"] = "贴附平标签", ["S02"] = "穿绳挂牌", ["S03"] = "可换插片座", ["S04"] = "板边挂夹标签"
    };
    /// <summary>
    /// These outline keys are separate from the "insertShape" map below, which reuses the keys
    /// "rect" and "rrect" with different labels.
    /// </summary>
    private static readonly Dictionary<string, string> ShapeLabels = new() {
        ["rrect"] = "圆角矩形", ["rect"] = "矩形", ["chamfer"] = "切角", ["capsule"] = "胶囊"
    };
    /// <summary>
    /// Layout option keys; the "layout" field passes this map with an extra true argument, as the
    /// pattern field does.
    /// </summary>
    private static readonly Dictionary<string, string> LayoutLabels = new() {
        ["textOnly"] = "纯文字", ["patLeft"] = "左图右文", ["textTop"] = "上文下图", ["numName"] = "编号＋名称"
    };
    /// <summary>
    /// Static initializers run in textual order, so the three label maps above must stay declared
    /// before this property; placed after it, they would still be null when the tree is built.
    /// Sections with an empty field list, such as "mount", "coupon" and "paper", contribute only
    /// their block id. BlockFirst is set on those and on "pattern". Collapsed is set only on
    /// "more-contour" and "more".
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.StorageLabel", [
            new("shape", "标签外形", [
                new("structure", "结构", [new("structure", TemplateSettingsEditor.GraphicChoice, 2, StructureLabels)], BlockId: "structure-note"),
                new("insert-mode", "插片方式", [new("insertMode", TemplateSettingsEditor.GraphicChoice, 2, new Dictionary<string,string>{["print"]="打印文字插片",["paper"]="使用纸卡"})], BlockId: "mode-note"),
                new("outline","外形",[
                    new("shape",TemplateSettingsEditor.GraphicChoice,4,ShapeLabels),
                    new("insertShape",TemplateSettingsEditor.GraphicChoice,2,new Dictionary<string,string>{["rect"]="矩形插片",["rrect"]="小圆角矩形插片"})],BlockId:"shape-note"),
                new("size","尺寸",[new("width"),new("height"),new("thickness"),new("insertWidth"),new("insertHeight")],BlockId:"summary"),
                new("border","边框",[new("border",TemplateSettingsEditor.GraphicChoice,2),new("borderWidth")],BlockId:"border-note"),
                new("more-contour","更多外形设置",[new("corner"),new("chamfer"),new("insertCorner"),new("holderCorner")],Collapsed:true,BlockId:"contour-note")
            ]),
            new("fit", "安装与尺寸", [
                new("mount", "安装方式", Fields:[],BlockFirst:true,BlockId:"mount-note"),
                new("holes", "穿绳孔", [new("holePosition",TemplateSettingsEditor.Default,4,new Dictionary<string,string>{["left"]="左侧单孔",["right"]="右侧单孔",["top2"]="顶部双孔"}),new("holeDiameter"),new("holeMargin"),new("holePitch")],BlockId:"hole-measure"),
                new("slot", "插片与槽宽配合", [new("insertThickness"),new("paperThickness"),new("clearance")],BlockId:"slot-measure"),
                new("gap","侧向与顶部让位",[new("sideClearance"),new("topClearance")],BlockId:"gap-measure"),
                new("rail","压边、止挡与壁厚",[new("lipWidth"),new("stopLip"),new("lipThickness"),new("sideWall"),new("bottomWall"),new("backPlate")],BlockId:"rail-measure"),
                new("notch","取出缺口与插入路径",[new("notchWidth"),new("notchDepth")],BlockId:"path-measure"),
                new("clip", "挂夹配合（先实测）", [new("edgeThickness"),new("gapMode",TemplateSettingsEditor.Default,4,new Dictionary<string,string>{["auto"]="按总间隙",["manual"]="直接输入净距"}),new("hookClearance"),new("hookGap"),new("hookDepth"),new("hookWall"),new("hookWidth")],BlockId:"clip-measure"),
                new("coupon","小型试配片",[],BlockId:"coupon")
            ]),
            new("text", "文字与图案", [
                new("paper","纸卡说明",[],BlockFirst:true,BlockId:"paper-note"),
                new("content","文字",[new("title"),new("subOn"),new("subtitle"),new("number")],BlockId:"content-note"),
                new("font","字体与字高",[new("fontMain",TemplateSettingsEditor.Font),new("fontSub",TemplateSettingsEditor.FontFace),new("sizeMode",TemplateSettingsEditor.Default,4,new Dictionary<string,string>{["auto"]="自动适应",["custom"]="自定义字高"}),new("titleHeight"),new("subRatio")],BlockId:"text-height"),
                new("layout","构图与位置",[new("layout",TemplateSettingsEditor.GraphicChoice,4,LayoutLabels,true),new("alignment",TemplateSettingsEditor.Default,4,new Dictionary<string,string>{["center"]="居中",["left"]="左对齐",["right"]="右对齐"}),new("textX"),new("textY")],BlockId:"reset-position"),
                new("pattern","图案",[new("pattern",TemplateSettingsEditor.GraphicChoice,5,DoorSignSettingsPresentation.PatternLabels,true),new("patternMode",TemplateSettingsEditor.Default,4,new Dictionary<string,string>{["auto"]="随构图",["custom"]="指定长边"}),new("patternSize")],BlockFirst:true,BlockId:"pattern-tools"),
                new("pattern-import","导入与编辑平面图案",[new("import1"),new("import2"),new("import3"),new("import4")],BlockId:"import-editor"),
                new("more","更多设置",[new("relief"),new("textRelief",TemplateSettingsEditor.Default,4,new Dictionary<string,string>{["emboss"]="凸字",["engrave"]="凹字"}),new("textDepth")],Collapsed:true,BlockId:"relief-note")
            ])
        ]);
}
