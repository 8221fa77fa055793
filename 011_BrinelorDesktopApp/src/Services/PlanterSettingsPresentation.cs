/*
 * Builds the fixed left-panel layout for the Design.Planter identity. Label tables turn the stored
 * values for style, drain array, shape, reference source, output pose and material into Chinese
 * text. A single Definition tree holds three tabs, and each tab's groups list their parameter
 * fields in display order. Small helpers build the repeated pieces: the leading groups shared by
 * every tab, hidden record fields, multiline fields, and an optional field paired with its
 * set-flag field. TabOf and GroupOf normalize a parameter id through PlanterTemplateDefinition and
 * ask Definition where it sits.
 */
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 身份 <c>Design.Planter</c> 的左侧栏表现：款式、排水孔阵列、形状、参考来源、输出姿态与材料的中文标签，
/// 以及 3 个页签里各分组与字段的排序归属。
/// </summary>
public static class PlanterSettingsPresentation
{
    // 款式中文标签。
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "直筒圆盆",
        ["S02"] = "锥形圆盆",
        ["S03"] = "圆角方盆",
        ["S04"] = "独立托盘",
    };

    // 排水孔阵列枚举的中文标签，屏幕上不显示原始枚举值；圆形与矩形各用一套选项。
    private static readonly Dictionary<string, string> RoundArrayLabels = new()
    {
        ["center"] = "单中心孔",
        ["ring"] = "中心孔＋环形阵列",
    };
    /// <summary>
    /// Round and square drain layouts each get their own option table. d.pr is bound to center or
    /// ring, and d.ps to center or grid. Both tables reuse the key center with the same label.
    /// </summary>
    private static readonly Dictionary<string, string> SquareArrayLabels = new()
    {
        ["center"] = "单中心孔",
        ["grid"] = "矩形阵列",
    };

    // 形状标签（底托与目标花盆参考共用）。
    private static readonly Dictionary<string, string> ShapeLabels = new()
    {
        ["round"] = "圆形",
        ["rrect"] = "圆角矩形",
    };

    // 参考来源 r.src 的中文标签，不显示原字符串。
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "演示参数",
        ["user"] = "用户提供",
        ["meas"] = "已确认测量",
        ["unrec"] = "来源未记录／待确认",
    };

    // 姿态中文标签（不出现 up／up45／down／down45）。
    private static readonly Dictionary<string, string> PotPoseLabels = new()
    {
        ["up"] = "支脚贴床（盆口朝上）",
        ["up45"] = "支脚贴床 · 绕 Z 转 45°",
    };
    /// <summary>
    /// Pot and tray poses also use separate tables: o.pp is bound to the up variants above, and
    /// o.pt to these down variants.
    /// </summary>
    private static readonly Dictionary<string, string> TrayPoseLabels = new()
    {
        ["down"] = "托底贴床（托口朝上）",
        ["down45"] = "托底贴床 · 绕 Z 转 45°",
    };

    // 记录中的材料标签（pr.mat／as.mat／ev.mat）。
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA",
        ["PETG"] = "PETG",
        ["ASA"] = "ASA",
        ["other"] = "其他",
    };

    /// <summary>
    /// Static initializers run in textual order, so this property must stay below the label
    /// dictionaries. If it were moved above them, every label argument here would still be null
    /// when the tree is built. Each tab is the three shared groups from Top, then its own groups,
    /// ending in a summary group. The last string of each group names the readout block it shows;
    /// groups with an empty field array carry only that block.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.Planter",
        [
            new TemplateSettingsTab("shape", "款式与尺寸", Top("shape").Concat(
            [
                new TemplateSettingsGroup("style", "款式", new[]
                {
                    new TemplateSettingsField("style", TemplateSettingsEditor.GraphicChoice, 4, StyleLabels),
                }, false, "style-note"),
                new TemplateSettingsGroup("main", "盆腔尺寸", new[]
                {
                    new TemplateSettingsField("p.D"), new TemplateSettingsField("p.Dt"),
                    new TemplateSettingsField("p.Db"), new TemplateSettingsField("p.L"),
                    new TemplateSettingsField("p.W"),
                    new TemplateSettingsField("p.R"),
                    new TemplateSettingsField("p.H"), new TemplateSettingsField("p.t"), new TemplateSettingsField("p.tb"),
                }, false, "shape-readout"),
                new TemplateSettingsGroup("foot", "支脚（与盆底真实求并）", new[]
                {
                    new TemplateSettingsField("f.e"), new TemplateSettingsField("f.n"), new TemplateSettingsField("f.a"),
                    new TemplateSettingsField("f.b"), new TemplateSettingsField("f.in"),
                    new TemplateSettingsField("f.a0"), new TemplateSettingsField("f.c"),
                }, true, "foot-readout"),
                new TemplateSettingsGroup("observe", "观察与参考", System.Array.Empty<TemplateSettingsField>(), false, "observe"),
                new TemplateSettingsGroup("summary-shape", "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", BlockFirst: true),
            ]).ToList(), null),
            new TemplateSettingsTab("drain", "排水与底托", Top("drain").Concat(
            [
                new TemplateSettingsGroup("hole", "排水孔", new[]
                {
                    new TemplateSettingsField("d.on"), new TemplateSettingsField("d.pr", TemplateSettingsEditor.Default, 4, RoundArrayLabels),
                    new TemplateSettingsField("d.ps", TemplateSettingsEditor.Default, 4, SquareArrayLabels), new TemplateSettingsField("d.dh"),
                    new TemplateSettingsField("d.N"), new TemplateSettingsField("d.Rr"), new TemplateSettingsField("d.a0"),
                    new TemplateSettingsField("d.nx"), new TemplateSettingsField("d.ny"), new TemplateSettingsField("d.px"),
                    new TemplateSettingsField("d.py"),
                }, false, "hole-readout"),
                new TemplateSettingsGroup("tray", "底托", new[]
                {
                    new TemplateSettingsField("t.g"), new TemplateSettingsField("t.sh", TemplateSettingsEditor.Default, 4, ShapeLabels),
                    new TemplateSettingsField("t.D"), new TemplateSettingsField("t.L"), new TemplateSettingsField("t.W"),
                    new TemplateSettingsField("t.R"), new TemplateSettingsField("t.Ht"), new TemplateSettingsField("t.w"),
                    new TemplateSettingsField("t.tt"),
                }, false, "tray-readout"),
                new TemplateSettingsGroup("water", "工作水位与容量", new[] { new TemplateSettingsField("w.use"), new TemplateSettingsField("w.h") }, false, "water-readout"),
                new TemplateSettingsGroup("ref", "目标花盆参考（独立托盘）", new[]
                {
                    new TemplateSettingsField("r.use"),
                    new TemplateSettingsField("r.src", TemplateSettingsEditor.Default, 4, SourceLabels),
                    new TemplateSettingsField("r.sh", TemplateSettingsEditor.Default, 4, ShapeLabels),
                    new TemplateSettingsField("r.D"), new TemplateSettingsField("r.L"), new TemplateSettingsField("r.W"),
                    new TemplateSettingsField("r.R"),
                }.Concat(Optional("r.hz")).ToList(), false, "ref-readout"),
                new TemplateSettingsGroup("summary-drain", "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", BlockFirst: true),
            ]).ToList(), null),
            new TemplateSettingsTab("check", "检查与输出", Top("check").Concat(
            [
                new TemplateSettingsGroup("status", "软件几何检查（分开报告）", new[] { new TemplateSettingsField("id.log", IsHidden: true) }, false, "status-readout"),
                new TemplateSettingsGroup("path", "放入／取出过程", System.Array.Empty<TemplateSettingsField>(), false, "path-readout"),
                new TemplateSettingsGroup("section", "剖面", System.Array.Empty<TemplateSettingsField>(), true, "section-readout"),
                new TemplateSettingsGroup("out", "输出姿态与设备", new[] { new TemplateSettingsField("o.pp", TemplateSettingsEditor.Default, 4, PotPoseLabels), new TemplateSettingsField("o.pt", TemplateSettingsEditor.Default, 4, TrayPoseLabels) }, true, "pose-readout"),
                new TemplateSettingsGroup("ck", "软件检查记录（可选链接）", new[] { Multi("ck.note") }.Concat(Hidden("ck")).ToList(), true, "ck-record"),
                new TemplateSettingsGroup("pr", "更多：实际打印记录（可选链接）", new[] { new TemplateSettingsField("pr.mat", TemplateSettingsEditor.Default, 4, MaterialLabels), new TemplateSettingsField("pr.dev"), new TemplateSettingsField("pr.proc"), Multi("pr.obs") }.Concat(Hidden("pr")).ToList(), true, "pr-record"),
                new TemplateSettingsGroup("as", "更多：实物配合／放取记录（可选链接）", new[] { new TemplateSettingsField("as.mat", TemplateSettingsEditor.Default, 4, MaterialLabels), new TemplateSettingsField("as.dev"), new TemplateSettingsField("as.proc"), new TemplateSettingsField("as.cnt"), Multi("as.obs"), Multi("as.lim") }.Concat(Hidden("as")).ToList(), true, "as-record"),
                new TemplateSettingsGroup("ev", "更多：实物排水／防漏／用途记录（可选链接）", new[] { new TemplateSettingsField("ev.mat", TemplateSettingsEditor.Default, 4, MaterialLabels), new TemplateSettingsField("ev.dev"), new TemplateSettingsField("ev.proc"), Multi("ev.plant"), Multi("ev.place"), Multi("ev.test"), new TemplateSettingsField("ev.when"), Multi("ev.drain"), Multi("ev.leak"), Multi("ev.obs"), Multi("ev.lim") }.Concat(Hidden("ev")).ToList(), true, "ev-record"),
                new TemplateSettingsGroup("summary-check", "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", BlockFirst: true),
            ]).ToList(), null),
        ]);

    /// <summary>
    /// 可选字段：本字段关联其设置开关字段，后者作为可选字段紧随其后。
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key)
    {
        // The visible field spells out the full positional argument list so it can name
        // PlanterTemplateDefinition.SetId(key) as its associated set-flag field. For r.hz, this
        // r.hz row comes out first.
        yield return new TemplateSettingsField(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null, PlanterTemplateDefinition.SetId(key), null);
        // The set-flag field follows immediately and is hidden, so the calling group holds both
        // ids. Because this is a lazy iterator, both rows are created only when the caller's
        // ToList enumerates it.
        yield return new TemplateSettingsField(PlanterTemplateDefinition.SetId(key), IsHidden: true);
    }

    /// <summary>
    /// Builds the hidden tail of a record group. For ck, that is ck.st followed by
    /// ck.&lt;suffix&gt; for each entry of PlanterTemplateDefinition.RecordHiddenSuffixes. These
    /// ids sit in the same group as the visible note fields but are not displayed.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind)
    {
        var rows = new List<TemplateSettingsField> { new(kind + ".st", IsHidden: true) };
        // Select keeps the order of RecordHiddenSuffixes, so suffix fields follow the status field
        // in that order. An empty suffix list leaves only the status field.
        rows.AddRange(PlanterTemplateDefinition.RecordHiddenSuffixes.Select(s => new TemplateSettingsField(kind + "." + s, IsHidden: true)));
        return rows;
    }

    /// <summary>
    /// Used for the free-text record entries such as observations and limitations; every other
    /// field keeps its default editor or one passed explicitly.
    /// </summary>
    private static TemplateSettingsField Multi(string key) => new(key, TemplateSettingsEditor.MultilineText);

    /// <summary>
    /// Gives each tab the same three leading groups (issues, tips and identity), each with no
    /// fields and BlockFirst set. The tab name is appended to keep group ids distinct: Top("drain")
    /// yields issues-drain, tips-drain and identity-drain, while the block names stay shared.
    /// </summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) =>
    [
        new TemplateSettingsGroup("issues-" + tab, "需要处理", System.Array.Empty<TemplateSettingsField>(), false, "issues", BlockFirst: true),
        new TemplateSettingsGroup("tips-" + tab, "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), false, "tips", BlockFirst: true),
        new TemplateSettingsGroup("identity-" + tab, "生成身份", System.Array.Empty<TemplateSettingsField>(), false, "identity", BlockFirst: true),
    ];

    /// <summary>某层参数属于哪个页签／分组。</summary>
    public static string TabOf(string parameterId) => Definition.Locate(PlanterTemplateDefinition.BaseOf(parameterId)).Item1;

    /// <summary>
    /// Like TabOf, this maps the id to its base form with PlanterTemplateDefinition.BaseOf, calls
    /// Definition.Locate, and takes the second element as the group id. Each method runs its own
    /// lookup, so asking for both tab and group searches twice.
    /// </summary>
    public static string GroupOf(string parameterId) => Definition.Locate(PlanterTemplateDefinition.BaseOf(parameterId)).Item2;
}
