/*
 * Builds one static, read-only description of how the flower-frog template's settings are laid out
 * for editing: three tabs, each opening with the issue, tip and identity groups from Top, then
 * groups of parameter fields and named readout slots. The label dictionaries map stored choice
 * codes to display text and are handed to choice fields as ChoiceLabels. Optional, Hidden and
 * Multi expand a key into the field records the editor needs, keeping the group lists short. TabOf
 * and GroupOf reduce a composite id with FlowerFrogTemplateDefinition.BaseOf before looking it up
 * in Definition. Static initializers run in textual order, so the dictionaries must stay above
 * Definition or its fields would receive null labels.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 定制花泥托 `Design.FlowerFrog` 的人读界面说明：三页签
/// （外形与孔位 / 瓶口与花茎 / 检查与输出），每页先列提示与生成身份，再列可改参数与读数分组。
/// </summary>
public static class FlowerFrogSettingsPresentation
{
    /// <summary>
    /// Labels for the "sh" field; the keys are the stored values, so renaming a key changes what is
    /// matched, while editing the text only changes the display.
    /// </summary>
    private static readonly Dictionary<string, string> ShapeLabels = new()
    {
        ["round"] = "圆形",
        ["square"] = "方形"
    };
    /// <summary>
    /// Labels for the "lay" field; its two values correspond to the "holes" group (uniform, u.* and
    /// q.* fields) and the "zones" group (zc, zo, zl, zr and zz fields).
    /// </summary>
    private static readonly Dictionary<string, string> LayoutLabels = new()
    {
        ["uni"] = "均布孔",
        ["zone"] = "分区孔"
    };
    /// <summary>
    /// Shared by v.src and s.src, so a new source code added here appears for both the vase and the
    /// stem reference at once.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "示例",
        ["meas"] = "用户实测",
        ["unk"] = "未知",
        ["unrec"] = "来源未记录／待确认"
    };
    /// <summary>
    /// Same keys as ShapeLabels but with vase-mouth wording, which is why the dictionary is
    /// separate instead of reusing ShapeLabels for v.sh.
    /// </summary>
    private static readonly Dictionary<string, string> VaseShapeLabels = new()
    {
        ["round"] = "圆形瓶口",
        ["square"] = "方形瓶口"
    };
    /// <summary>
    /// Labels for s.nn; the s.Dn field placed right after it in the stem group holds the
    /// thickened-segment size for the "known" case.
    /// </summary>
    private static readonly Dictionary<string, string> NodeLabels = new()
    {
        ["none"] = "无加粗段",
        ["known"] = "已知加粗段",
        ["unk"] = "有加粗段，尺寸未知"
    };
    /// <summary>
    /// Labels for o.pose in the output group; each entry spells out which face sits on the bed and
    /// the resulting direction of the integral locating ring.
    /// </summary>
    private static readonly Dictionary<string, string> PoseLabels = new()
    {
        ["top"] = "上表面贴床（定位圈朝上）",
        ["bottom"] = "下表面贴床（定位圈朝下）"
    };
    /// <summary>
    /// Shared by pr.mat, as.mat and ev.mat; every key except "other" maps to itself, so only that
    /// one shows different text.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA", ["PETG"] = "PETG", ["ASA"] = "ASA", ["TPU"] = "TPU", ["other"] = "其他"
    };

    // 可选字段：可见的值字段，外加一个隐藏的「已设置」标记字段。
    private static IEnumerable<TemplateSettingsField> Optional(string key)
        => [
            new TemplateSettingsField(key, TemplateSettingsEditor.Default,
                OptionalFlag: FlowerFrogTemplateDefinition.SetId(key)),
            new TemplateSettingsField(FlowerFrogTemplateDefinition.SetId(key),
                TemplateSettingsEditor.Default, IsHidden: true)
        ];

    // 隐藏记录字段：状态字段 + 各记录后缀字段。
    private static IEnumerable<TemplateSettingsField> Hidden(string kind)
    {
        // The status field is added first, so for Hidden("ck") the list is "ck.st" followed by
        // "ck.<suffix>" for each entry in RecordHiddenSuffixes, all hidden from view.
        var list = new List<TemplateSettingsField>
        {
            new(kind + ".st", TemplateSettingsEditor.Default, IsHidden: true)
        };
        // Field order follows the order of RecordHiddenSuffixes; adding a suffix there adds a
        // hidden field to all four record groups (ck, pr, as, ev) without touching this file.
        list.AddRange(FlowerFrogTemplateDefinition.RecordHiddenSuffixes.Select(s =>
            new TemplateSettingsField(kind + "." + s, TemplateSettingsEditor.Default, IsHidden: true)));
        // The list is built once per call, so each group that uses Hidden gets its own field
        // objects rather than a shared lazy sequence.
        return list;
    }

    /// <summary>
    /// Multiline text editor used for free-text notes in the record groups, such as ck.note, pr.obs
    /// and the as.* and ev.* observation and limitation fields.
    /// </summary>
    private static TemplateSettingsField Multi(string key) => new(key, TemplateSettingsEditor.MultilineText);

    // 每页先「需要处理 / 提示」再「生成身份」。
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) =>
    [
        new("issues-" + tab, "需要处理", [], false, "issues", true),
        new("tips-" + tab, "提示（不阻止）", [], false, "tips", true),
        new("identity-" + tab, "生成身份", [], false, "identity", true)
    ];

    /// <summary>Flower Frog 完整描述：固定顺序的三页签。</summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.FlowerFrog",
        [
            new TemplateSettingsTab("shape", "外形与孔位", [
                .. Top("shape"),
                new TemplateSettingsGroup("style", "外形与孔位布局", [
                    new("sh", TemplateSettingsEditor.Default, ChoiceLabels: ShapeLabels, CompactChoices: true),
                    new("lay", TemplateSettingsEditor.Default, ChoiceLabels: LayoutLabels, CompactChoices: true)
                ], false, "style-note"),
                new TemplateSettingsGroup("main", "盘体（外形与厚度）", [
                    new("p.D"), new("p.t"), new("p.R")
                ]),
                new TemplateSettingsGroup("holes", "孔位（均布）", [
                    new("u.c"), new("u.d"), new("u.n"), new("u.R"), new("u.a"),
                    new("q.d"), new("q.nx"), new("q.ny"), new("q.px"), new("q.py")
                ]),
                new TemplateSettingsGroup("zones", "孔位（分区：各区独立孔径、数量与位置）", [
                    new("zc.d"), new("zc.n"), new("zc.r"),
                    new("zo.d"), new("zo.n"), new("zo.r"), new("zo.a"), new("zz.r"),
                    new("zl.d"), new("zl.nx"), new("zl.ny"), new("zl.px"), new("zl.py"),
                    new("zl.cx"), new("zl.cy"),
                    new("zr.d"), new("zr.nx"), new("zr.ny"), new("zr.px"), new("zr.py"),
                    new("zr.cx"), new("zr.cy"), new("zz.x")
                ]),
                new TemplateSettingsGroup("chamfer", "孔口 45° 倒角与孔位读数", [
                    new("c.on"), new("c.c")
                ], false, "holes-readout"),
                new TemplateSettingsGroup("ring", "一体下定位圈（与盘体同一打印件）", [
                    new("g.on"), new("g.D"), new("g.L"), new("g.R"), new("g.w"), new("g.h")
                ], false, "ring-readout"),
                new TemplateSettingsGroup("observe", "观察与参考", [], false, "observe"),
                new TemplateSettingsGroup("summary-shape", "成品摘要", [], false, "summary", true)
            ]),
            new TemplateSettingsTab("mount", "瓶口与花茎", [
                .. Top("mount"),
                new TemplateSettingsGroup("vase", "瓶口参考（使用环境，不打印）", [
                    new("v.use"), new("v.src", TemplateSettingsEditor.Default, ChoiceLabels: SourceLabels),
                    new("v.sh", TemplateSettingsEditor.Default, ChoiceLabels: VaseShapeLabels, CompactChoices: true),
                    new("v.Di"), new("v.Do"), new("v.Li"), new("v.Lo"), new("v.Ri"), new("v.Ro"),
                    .. Optional("v.Lk"), new("v.dx"), new("v.dy"), new("v.rot")
                ], false, "vase-readout"),
                new TemplateSettingsGroup("stem", "花茎参考（直花茎，沿 −Z 插入；不打印）", [
                    new("s.use"), new("s.src", TemplateSettingsEditor.Default, ChoiceLabels: SourceLabels),
                    new("s.hole", TemplateSettingsEditor.Default, IsHidden: true),
                    new("s.d"), new("s.ox"), new("s.oy"), new("s.dep"), new("s.L"),
                    new("s.nn", TemplateSettingsEditor.Default, ChoiceLabels: NodeLabels), new("s.Dn"),
                    new("s.u0"), new("s.u1")
                ], false, "stem-readout"),
                new TemplateSettingsGroup("obst", "瓶内已知障碍（测量网格参考）", [
                    new("ob.use"), new("ob.x0"), new("ob.x1"), new("ob.y0"), new("ob.y1"),
                    new("ob.z0"), new("ob.z1"), new("ob.e")
                ], true, "obst-readout"),
                new TemplateSettingsGroup("proc", "安装与取出过程", [], false, "path-readout"),
                new TemplateSettingsGroup("summary-mount", "成品摘要", [], false, "summary", true)
            ]),
            new TemplateSettingsTab("check", "检查与输出", [
                .. Top("check"),
                new TemplateSettingsGroup("status", "软件几何检查（自动；八层分开报告，不合成总绿灯）", [
                    new("id.log", TemplateSettingsEditor.Default, IsHidden: true)
                ], false, "status-readout"),
                new TemplateSettingsGroup("sec", "剖面（真实截面）", [], true, "section-readout"),
                new TemplateSettingsGroup("out", "输出（打印）姿态与设备", [
                    new("o.pose", TemplateSettingsEditor.Default, ChoiceLabels: PoseLabels),
                    new("o.rot")
                ], true, "pose-readout"),
                new TemplateSettingsGroup("ck", "软件检查记录（可选链接）", [
                    Multi("ck.note"), .. Hidden("ck")
                ], true, "ck-record"),
                new TemplateSettingsGroup("pr", "更多：实际打印记录（可选链接）", [
                    new("pr.mat", TemplateSettingsEditor.Default, ChoiceLabels: MaterialLabels), new("pr.dev"), new("pr.proc"),
                    Multi("pr.obs"), .. Hidden("pr")
                ], true, "pr-record"),
                new TemplateSettingsGroup("as", "更多：实物落位／插取记录（可选链接）", [
                    new("as.mat", TemplateSettingsEditor.Default, ChoiceLabels: MaterialLabels), new("as.dev"), new("as.proc"),
                    Multi("as.vase"), new("as.cnt"), Multi("as.obs"), Multi("as.lim"), .. Hidden("as")
                ], true, "as-record"),
                new TemplateSettingsGroup("ev", "更多：实物使用记录（可选链接）", [
                    new("ev.mat", TemplateSettingsEditor.Default, ChoiceLabels: MaterialLabels), new("ev.dev"), new("ev.proc"),
                    Multi("ev.flower"), Multi("ev.place"), Multi("ev.test"), new("ev.when"),
                    Multi("ev.wobble"), Multi("ev.obs"), Multi("ev.lim"), .. Hidden("ev")
                ], true, "ev-record"),
                new TemplateSettingsGroup("summary-check", "成品摘要", [], false, "summary", true)
            ])
        ]);

    /// <summary>composite id 所在页签 id。</summary>
    public static string TabOf(string parameterId) => Definition.Locate(FlowerFrogTemplateDefinition.BaseOf(parameterId)).TabId;

    /// <summary>composite id 所在分组 id。</summary>
    public static string GroupOf(string parameterId) => Definition.Locate(FlowerFrogTemplateDefinition.BaseOf(parameterId)).GroupId;
}
