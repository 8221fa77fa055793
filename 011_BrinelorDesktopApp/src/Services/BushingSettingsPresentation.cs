/*
 * Declares how the bushing template's parameters appear in a settings editor: three tabs
 * (dimensions, fit and installation, checks and output), each made of groups that hold fields.
 * Small builders keep the declaration short. Numbers pulls numeric fields from
 * BushingTemplateDefinition by tab and group, Choice attaches a label table to a key, and Hidden
 * marks a key as not shown. Record expands one record kind into its field set, and Top adds the
 * three shared status groups to each tab. TabOf and GroupOf look parameters up in the finished
 * Definition.
 */
namespace Brinelor.Desktop.App.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

public static class BushingSettingsPresentation
{
    /// <summary>
    /// Keys are the choice values a field can take and values are the display text; changing a key
    /// changes which value is offered, while editing the text only changes what is shown.
    /// </summary>
    private static readonly Dictionary<string, string> StructureLabels = new()
    {
        ["S01"] = "S01 直套",
        ["S02"] = "S02 法兰套（带肩轴套）",
    };

    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "演示尺寸／设计候选",
        ["meas"] = "用户输入或实测",
        ["model"] = "只知道型号（未解析）",
        ["unrec"] = "来源未记录／待确认",
    };

    private static readonly Dictionary<string, string> DeltaViewLabels = new()
    {
        ["dia"] = "直径增量 ΔD",
        ["rad"] = "单边径向 Δr",
    };

    private static readonly Dictionary<string, string> FitIntentLabels = new()
    {
        ["clear"] = "间隙／零间隙",
        ["press"] = "过盈试配候选（只计算状态）",
    };

    private static readonly Dictionary<string, string> ShaftSourceLabels = new()
    {
        ["meas"] = "实测轴",
        ["demo"] = "演示参考",
        ["unrec"] = "来源未记录",
    };

    private static readonly Dictionary<string, string> MountSourceLabels = new()
    {
        ["demo"] = "演示孔座",
        ["meas"] = "用户提供的孔座资料",
        ["unk"] = "孔座资料未知",
    };

    private static readonly Dictionary<string, string> PlanLabels = new()
    {
        ["bushing"] = "仅设计轴套（安装未评估）",
        ["install"] = "安装方案（配合与路径为必要条件）",
    };

    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA",
        ["PETG"] = "PETG",
        ["ABS"] = "ABS",
        ["other"] = "其它（在工艺说明里写明）",
    };

    private static readonly Dictionary<string, string> PoseLabels = new()
    {
        ["up"] = "轴线竖直（推荐）",
        ["down"] = "竖直翻转",
        ["side"] = "轴线水平",
    };

    private static readonly Dictionary<string, string> RecordStateLabels = new()
    {
        ["none"] = "未链接",
        ["rec"] = "已链接",
    };

    /// <summary>
    /// Field order follows BushingTemplateDefinition.Fields, and only the key is passed, so every
    /// other field setting keeps its constructor default.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Numbers(string tab, string group)
        => BushingTemplateDefinition.Fields
            .Where(f => f.Tab == tab && f.Group == group)
            .Select(f => new TemplateSettingsField(f.Key));

    /// <summary>
    /// Every choice field gets the same default editor, the same numeric argument 4 and the same
    /// flag; only the key and the label table differ.
    /// </summary>
    private static TemplateSettingsField Choice(
        string key, IReadOnlyDictionary<string, string> labels)
        => new(key, TemplateSettingsEditor.Default, 4, labels, true);

    private static TemplateSettingsField Hidden(string key) => new(key, IsHidden: true);

    /// <summary>
    /// Order is fixed: the hidden link-state field first, then text fields whose keys start with
    /// the kind and a dot, then hidden suffix fields, then the hidden history field. The dot in the
    /// prefix stops kind "ck" from picking up keys of a kind such as "ckx". Keys ending in .obs or
    /// .lim get a multiline editor, and the rest get the default one.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Record(string kind)
    {
        var fields = new List<TemplateSettingsField>
        {
            new($"{kind}.st", ChoiceLabels: RecordStateLabels, IsHidden: true),
        };
        fields.AddRange(BushingTemplateDefinition.RecordTextKeys
            .Where(k => k.StartsWith($"{kind}.", StringComparison.Ordinal))
            .Select(k => k.EndsWith(".obs", StringComparison.Ordinal)
                             || k.EndsWith(".lim", StringComparison.Ordinal)
                ? new TemplateSettingsField(k, TemplateSettingsEditor.MultilineText)
                : new TemplateSettingsField(k)));
        fields.AddRange(BushingTemplateDefinition.RecordHiddenSuffixes
            .Select(s => Hidden($"{kind}.{s}")));
        fields.Add(Hidden(BushingTemplateDefinition.RecordHistoryKey(kind)));
        return fields;
    }

    /// <summary>
    /// Group ids carry the tab id so the three shared groups stay distinct per tab, e.g.
    /// "issues-dim", "issues-fit" and "issues-out"; these groups have no fields of their own.
    /// </summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab)
    =>
    [
        new($"issues-{tab}", "需要处理", [], false, "issues", true),
        new($"tips-{tab}", "提示（不阻止）", [], false, "tips", true),
        new($"identity-{tab}", "生成身份", [], false, "identity", true),
    ];

    /// <summary>
    /// Static initializers run in text order, so the label tables above must stay declared before
    /// this property, or Choice would receive null tables. Within the bore group,
    /// bore.diameterDelta has a presentation rule tied to fit.deltaView being "rad", and that view
    /// choice sits beside it in the same group. Groups with empty field lists only carry their ids
    /// and keys. Record("ck"), "pr", "as" and "us" each expand into a separate record section of
    /// the output tab.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.Bushing",
    [
        new(
            "dim",
            "结构与尺寸",
        [
            ..Top("dim"),
            new("style", "结构（同一个模板做两种轴套；切换不增删成员）",
            [
                Choice("structure", StructureLabels),
                Hidden("tpl"), Hidden("tplVer"),
            ],
                false, "style-readout"),
            new("bore", "内孔与补偿（最终净孔 Dh＝d0＋ΔD；补偿只有一份权威值 ΔD）",
            [
                new("bore.nominalDiameter"),
                Choice("fit.deltaView", DeltaViewLabels),
                new("bore.diameterDelta", PresentationRule: new("fit.deltaView", "rad", null, true)),
            ], false, "bore-readout"),
            new("body", "外径与总长（总长 L 恒含法兰）", [.. Numbers("dim", "body")],
                false, "body-readout"),
            new("flange", "法兰（S02；S01 下休眠，值保留）", [.. Numbers("dim", "flange")],
                false, "flange-readout"),
            new("chamfer", "孔口倒角（高级，45°）",
                [.. Numbers("dim", "chamfer")], true, "chamfer-readout"),
            new("src", "尺寸来源（不按型号名猜尺寸）",
            [
                Choice("source.kind", SourceLabels),
                new("source.note"),
                new("source.model"),
            ], false, "src-readout"),
            new("preset", "候选预设与“安装关系演示”（先列出变化再确认）",
                [Hidden("preset")], true, "preset", true),
            new("sum", "结果摘要 · 状态分开", [], false, "summary", true),
        ]),
        new(
            "fit",
            "配合与安装",
        [
            ..Top("fit"),
            new("shaft", "配合轴参考（有限轴段；只在真实轴向重叠处评估；不输出）",
            [
                new("shaftRef.enabled"),
                Choice("shaftRef.source", ShaftSourceLabels),
                new("shaftRef.note"),
                new("shaftRef.inProduct"),
                .. Numbers("fit", "shaft"),
                Choice("fit.intent", FitIntentLabels),
            ], false, "shaft-readout"),
            new("mount", "安装孔座参考（直通圆孔＋有限厚度＋有边界的支承环；不输出）",
            [
                new("mountRef.enabled"),
                Choice("mountRef.source", MountSourceLabels),
                new("mountRef.note"),
                .. Numbers("fit", "mount"),
            ], false, "mount-readout"),
            new("stop", "法兰止挡与孔座静态关系（只证明 +Z 单向定位）", [], false,
                "stop-readout"),
            new("plan", "安装方案（政策；本次结果另列）",
                [Choice("plan.mode", PlanLabels)], false, "plan-readout"),
            new("j01", "J01 孔轴配合档（依赖服务尚未接入）",
                [Hidden("fit.j01ProfileRef")], false, "j01-readout"),
            new("proc", "工程工艺条件（与 J01 条件比对；不改几何）",
            [
                Choice("process.material", MaterialLabels),
                Hidden("process.device"),
                .. Numbers("fit", "proc"),
            ], true, "proc-readout"),
            new("sum-fit", "结果摘要 · 状态分开", [], true, "summary", true),
        ]),
        new(
            "out",
            "检查与输出",
        [
            ..Top("out"),
            new("status", "检查分层与导出级回读（G F P S D J R；不合成总绿灯）",
                [], false, "status-readout"),
            new("path", "装入路径（同轴直线；全程结论来自解析区间）",
                [], false, "path-readout"),
            new("bom", "打印成员与参考件清单（Print／Purchased／Reference）",
                [], true, "bom-readout"),
            new("out", "输出姿态与本次输出条件（推荐姿态是候选，待切片确认）",
                [Choice("output.pose", PoseLabels)], false, "pose-readout"),
            new("ck", "软件检查记录（当时的结论与条件快照）", [.. Record("ck")],
                true, "ck-record"),
            new("pr", "实际打印记录（可选链接）", [.. Record("pr")], true,
                "pr-record"),
            new("as", "实际装配／试配记录（可选链接）", [.. Record("as")], true,
                "as-record"),
            new("us", "使用／滑动／保持观察（可选链接；不推导耐磨、润滑、承载或寿命）",
                [.. Record("us")], true, "us-record"),
            new("sum-out", "结果摘要 · 状态分开", [], true, "summary", true),
        ]),
    ]);

    /// <summary>
    /// Each helper runs its own Definition.Locate and returns just one id from the located entry.
    /// </summary>
    public static string TabOf(string parameterId) => Definition.Locate(parameterId).TabId;
    public static string GroupOf(string parameterId) => Definition.Locate(parameterId).GroupId;
}
