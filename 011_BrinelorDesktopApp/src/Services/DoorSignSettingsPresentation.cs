/*
 * Defines, as fixed data, the desktop settings page for door-sign design: display labels for
 * pattern, layout and shape option keys, a search index for patterns, and the Definition that
 * arranges setting fields into three tabs of groups. Everything is built once by static
 * initializers and exposed read-only, and the label dictionaries are reused by more than one
 * field, so front and back variants of a setting offer the same options. Definition refers to the
 * private label dictionaries, which is why the declaration order of the members matters.
 */
using System.Collections.Generic;

namespace Brinelor.Desktop.App.Services;

/// <summary>门牌设计与图案设置页的桌面端定义。</summary>
public static class DoorSignSettingsPresentation
{
    /// <summary>
    /// Maps each pattern key to its Chinese display label, 29 entries in all. These are the "none"
    /// entry, 24 built-in motifs and four "res" slots labelled as imports. The same instance is
    /// passed to both the frontPattern and backPattern fields, so both faces list the same patterns
    /// in the same order. Its keys are a separate namespace from ShapeLabels, so "house" here is a
    /// motif and not the outline shape of the same key.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PatternLabels { get; } = new Dictionary<string, string>
    {
        ["none"] = "无", ["house"] = "房屋", ["book"] = "书本", ["bed"] = "床", ["bathtub"] = "浴缸",
        ["hanger"] = "衣架", ["blocks"] = "积木", ["folder"] = "文件夹", ["tools"] = "工具", ["paw"] = "爪印",
        ["cat"] = "猫", ["dog"] = "狗", ["rabbit"] = "兔", ["bear"] = "熊", ["fish"] = "鱼",
        ["butterfly"] = "蝴蝶", ["bird"] = "鸟", ["heart"] = "爱心", ["star"] = "星星", ["moon"] = "月亮",
        ["sun"] = "太阳", ["flower"] = "花", ["leaf"] = "叶子", ["crown"] = "皇冠", ["note"] = "音符",
        ["res1"] = "导入 1", ["res2"] = "导入 2", ["res3"] = "导入 3", ["res4"] = "导入 4"
    };

    /// <summary>
    /// Gives each built-in pattern a category and a keyword string, keyed exactly like
    /// PatternLabels minus "none" and the four "res" slots: 24 entries. Keywords is a
    /// space-separated list that mixes Chinese terms with an English word, or an empty string when
    /// a pattern has only its label. Tuple element names are compile-time only, so the unnamed
    /// (string, string) values still convert and callers can read Category and Keywords.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Category, string Keywords)> PatternIndex { get; } =
        new Dictionary<string, (string, string)>
        {
            // Worked example: "bathtub" has Category "房间", and its Keywords "浴室 卫生间 bath" split on
            // spaces into three terms. Motifs such as "cat" carry "" and contribute no extra
            // terms.
            ["house"] = ("房间", "家 home"),
            ["book"] = ("房间", "书房 study"),
            ["bed"] = ("房间", "卧室 bedroom"),
            ["bathtub"] = ("房间", "浴室 卫生间 bath"),
            ["hanger"] = ("房间", "衣帽间 更衣 closet"),
            ["blocks"] = ("房间", "儿童房 玩具 kids"),
            ["folder"] = ("房间", "办公 文件 office"),
            ["tools"] = ("房间", "工作室 工具间 储物 tool"),
            ["paw"] = ("动物", "宠物"),
            ["cat"] = ("动物", ""), ["dog"] = ("动物", ""), ["rabbit"] = ("动物", ""), ["bear"] = ("动物", ""),
            ["fish"] = ("动物", ""), ["butterfly"] = ("动物", ""), ["bird"] = ("动物", ""),
            ["heart"] = ("符号", "爱"), ["star"] = ("符号", ""), ["moon"] = ("符号", "请勿打扰 睡眠"),
            ["sun"] = ("符号", "欢迎 早安"), ["flower"] = ("自然", ""), ["leaf"] = ("自然", ""),
            ["crown"] = ("物品", ""), ["note"] = ("物品", "琴房 音乐")
        };

    /// <summary>
    /// Four composition options, each key naming which element (text or pattern) comes first and on
    /// which axis. The front and back layout fields share this instance, so an option added here
    /// appears for both faces.
    /// </summary>
    private static readonly Dictionary<string, string> LayoutLabels = new()
    {
        ["text-left"] = "左文右图", ["pattern-left"] = "左图右文",
        ["text-top"] = "上文下图", ["pattern-top"] = "上图下文"
    };

    /// <summary>
    /// The eight outline options for the main "shape" field. The knob board has its own two-entry
    /// dictionary whose keys "rrect" and "capsule" reuse keys from this table but carry different
    /// labels.
    /// </summary>
    private static readonly Dictionary<string, string> ShapeLabels = new()
    {
        ["rrect"] = "圆角矩形", ["capsule"] = "胶囊", ["ellipse"] = "椭圆", ["circle"] = "圆形",
        ["arch"] = "拱顶", ["house"] = "房屋轮廓", ["deco"] = "扇饰复古", ["ticket"] = "阶梯票券"
    };

    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.DoorSign",
        new[]
        {
            new TemplateSettingsTab("shape", "外形与安装", new[]
            {
                new TemplateSettingsGroup("purpose", "用途", new[]
                {
                    new TemplateSettingsField("purpose", TemplateSettingsEditor.GraphicChoice, 2, new Dictionary<string, string>
                    {
                        ["room"] = "房间名称牌", ["numroom"] = "门号＋房名", ["icon"] = "图标说明牌", ["hanger"] = "门把状态牌"
                    })
                }, false, "purpose-note", false),
                new TemplateSettingsGroup("mount", "安装方式", new[]
                {
                    new TemplateSettingsField("mount", TemplateSettingsEditor.GraphicChoice, 2, new Dictionary<string, string>
                    {
                        ["flat"] = "平背粘贴", ["screw"] = "螺钉安装", ["cord"] = "双孔绳挂", ["knob"] = "门把悬挂"
                    })
                }, false, "mount-note", false),
                new TemplateSettingsGroup("outline", "外形", new[]
                {
                    new TemplateSettingsField("shape", TemplateSettingsEditor.GraphicChoice, 4, ShapeLabels),
                    new TemplateSettingsField("knobShape", TemplateSettingsEditor.GraphicChoice, 2, new Dictionary<string, string>
                    {
                        ["rrect"] = "圆角矩形下板", ["capsule"] = "胶囊下板"
                    })
                }, false, "shape-note", false),
                new TemplateSettingsGroup("size", "尺寸", new[]
                {
                    new TemplateSettingsField("width"), new TemplateSettingsField("height"),
                    new TemplateSettingsField("diameter"), new TemplateSettingsField("knobWidth"),
                    new TemplateSettingsField("knobHeight"), new TemplateSettingsField("thickness")
                }, false, "summary", false),
                new TemplateSettingsGroup("mount-measure", "安装测量", new[]
                {
                    new TemplateSettingsField("holeCount", TemplateSettingsEditor.Default, 4, new Dictionary<string, string>
                    {
                        ["2"] = "两孔", ["4"] = "四孔"
                    }),
                    new TemplateSettingsField("holeMode", TemplateSettingsEditor.Default, 4, new Dictionary<string, string>
                    {
                        ["fixed"] = "固定孔距（权威）", ["auto"] = "随牌面分配（孔距派生）"
                    }),
                    new TemplateSettingsField("holeDiameter"), new TemplateSettingsField("pitchX"),
                    new TemplateSettingsField("pitchY"), new TemplateSettingsField("autoMarginX"),
                    new TemplateSettingsField("autoMarginY"), new TemplateSettingsField("holeMargin"),
                    new TemplateSettingsField("cordType", TemplateSettingsEditor.Default, 4, new Dictionary<string, string>
                    {
                        ["inner"] = "顶部内孔", ["ears"] = "外接双耳"
                    }),
                    new TemplateSettingsField("cordDiameter"), new TemplateSettingsField("cordPitch"),
                    new TemplateSettingsField("cordDrop"), new TemplateSettingsField("earWall"),
                    new TemplateSettingsField("earOverlap"), new TemplateSettingsField("knobHole"),
                    new TemplateSettingsField("ringWall"), new TemplateSettingsField("ringOverlap"),
                    new TemplateSettingsField("neckMin"), new TemplateSettingsField("knobSection")
                }, false, "mount-measure", false),
                new TemplateSettingsGroup("more-contour", "更多轮廓设置", new[]
                {
                    new TemplateSettingsField("corner"), new TemplateSettingsField("knobCorner"), new TemplateSettingsField("archRatio"),
                    new TemplateSettingsField("roofRatio"), new TemplateSettingsField("stepInset"),
                    new TemplateSettingsField("stepHeightAuto"), new TemplateSettingsField("stepHeight"),
                    new TemplateSettingsField("stepRound"), new TemplateSettingsField("shapeMemory")
                }, true, "contour-note", false)
            }),
            new TemplateSettingsTab("text", "文字", new[]
            {
                new TemplateSettingsGroup("face", "文字面", new[]
                {
                    new TemplateSettingsField("faceMode", TemplateSettingsEditor.Default, 4, new Dictionary<string, string>
                    {
                        ["front"] = "仅正面", ["same"] = "两面同内容", ["separate"] = "两面分别编辑"
                    }),
                    new TemplateSettingsField("backInitialized")
                }, false, "face-target", true),
                new TemplateSettingsGroup("front-content", "内容 · 正面", new[]
                {
                    new TemplateSettingsField("frontTextOn"), new TemplateSettingsField("frontTitle"),
                    new TemplateSettingsField("frontSubOn"), new TemplateSettingsField("frontSubtitle")
                }),
                new TemplateSettingsGroup("back-content", "内容 · 背面", new[]
                {
                    new TemplateSettingsField("backTextOn"), new TemplateSettingsField("backTitle"),
                    new TemplateSettingsField("backSubOn"), new TemplateSettingsField("backSubtitle")
                }),
                new TemplateSettingsGroup("font", "字体与字高", new[]
                {
                    new TemplateSettingsField("fontMain", TemplateSettingsEditor.Font), new TemplateSettingsField("fontSub", TemplateSettingsEditor.FontFace),
                    new TemplateSettingsField("sizeMode", TemplateSettingsEditor.Default, 4, new Dictionary<string, string>
                    {
                        ["auto"] = "自动适应", ["custom"] = "自定义字高"
                    }),
                    new TemplateSettingsField("frontTitleHeight"), new TemplateSettingsField("frontSubHeight"),
                    new TemplateSettingsField("backTitleHeight"), new TemplateSettingsField("backSubHeight"),
                    new TemplateSettingsField("frontRelief", TemplateSettingsEditor.Default, 4, new Dictionary<string, string>
                    {
                        ["emboss"] = "凸字", ["engrave"] = "凹字"
                    }), new TemplateSettingsField("frontRaise"), new TemplateSettingsField("frontDepth"),
                    new TemplateSettingsField("backRelief", TemplateSettingsEditor.Default, 4, new Dictionary<string, string>
                    {
                        ["emboss"] = "凸字", ["engrave"] = "凹字"
                    }), new TemplateSettingsField("backRaise"), new TemplateSettingsField("backDepth")
                }, false, "text-height", false),
                new TemplateSettingsGroup("more-text", "更多排版", new[]
                {
                    new TemplateSettingsField("alignment", TemplateSettingsEditor.Default, 4, new Dictionary<string, string>
                    {
                        ["center"] = "居中", ["left"] = "左对齐", ["right"] = "右对齐"
                    }), new TemplateSettingsField("tracking"), new TemplateSettingsField("lineGap"),
                    new TemplateSettingsField("frontTextX"), new TemplateSettingsField("frontTextY"),
                    new TemplateSettingsField("backTextX"), new TemplateSettingsField("backTextY")
                }, true, "reset-position", false)
            }),
            new TemplateSettingsTab("pattern", "图案与边框", new[]
            {
                new TemplateSettingsGroup("pattern-face", "当前面", System.Array.Empty<TemplateSettingsField>(), false, "face-chip", false),
                new TemplateSettingsGroup("front-pattern", "图案 · 正面", new[]
                {
                    new TemplateSettingsField("frontPattern", TemplateSettingsEditor.GraphicChoice, 5, PatternLabels, true)
                }, false, "pattern-tools", true),
                new TemplateSettingsGroup("back-pattern", "图案 · 背面", new[]
                {
                    new TemplateSettingsField("backPattern", TemplateSettingsEditor.GraphicChoice, 5, PatternLabels, true)
                }, false, "pattern-tools-back", true),
                new TemplateSettingsGroup("pattern-import", "导入与编辑平面图案", new[]
                {
                    new TemplateSettingsField("import1"), new TemplateSettingsField("import2"),
                    new TemplateSettingsField("import3"), new TemplateSettingsField("import4")
                }, false, "import-editor", false),
                new TemplateSettingsGroup("front-layout", "构图", new[]
                {
                    new TemplateSettingsField("frontLayout", TemplateSettingsEditor.GraphicChoice, 4, LayoutLabels, true)
                }),
                new TemplateSettingsGroup("back-layout", "构图 · 背面", new[]
                {
                    new TemplateSettingsField("backLayout", TemplateSettingsEditor.GraphicChoice, 4, LayoutLabels, true)
                }),
                new TemplateSettingsGroup("pattern-more", "更多图案设置", new[]
                {
                    new TemplateSettingsField("frontPatternSize"), new TemplateSettingsField("frontPatternRotation"),
                    new TemplateSettingsField("frontPatternX"), new TemplateSettingsField("frontPatternY"), new TemplateSettingsField("frontPatternRaise"),
                    new TemplateSettingsField("backPatternSize"), new TemplateSettingsField("backPatternRotation"),
                    new TemplateSettingsField("backPatternX"), new TemplateSettingsField("backPatternY"), new TemplateSettingsField("backPatternRaise")
                }, true, "pattern-reset", false),
                new TemplateSettingsGroup("border", "边框", new[]
                {
                    new TemplateSettingsField("border", TemplateSettingsEditor.GraphicChoice, 2), new TemplateSettingsField("borderWidth"),
                    new TemplateSettingsField("borderHeight"), new TemplateSettingsField("borderGap")
                }, false, "border-note", false),
                new TemplateSettingsGroup("deco", "复古细节", new[]
                {
                    new TemplateSettingsField("decoTopOn"), new TemplateSettingsField("decoTopHeight"),
                    new TemplateSettingsField("decoTopWidth"), new TemplateSettingsField("decoSideOn"),
                    new TemplateSettingsField("decoSideWidth"), new TemplateSettingsField("decoRelief")
                }, false, "deco-summary", false)
            })
        });
}
