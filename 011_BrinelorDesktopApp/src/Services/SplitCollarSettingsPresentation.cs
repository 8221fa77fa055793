/*
 * Builds one static description of how the split-collar template's settings appear in the editor,
 * as three tabs ("dim", "fit", "out"). Each tab holds groups of fields. Numeric fields are pulled
 * from SplitCollarTemplateDefinition.Fields by matching tab and group, choice fields get the fixed
 * label maps below, and keys that must stay in the settings but not be shown are marked hidden.
 * Most groups carry a BlockId naming the readout block shown with them. TabOf and GroupOf answer
 * reverse lookups through Definition.Locate. Static initializers run in textual order, so the
 * label maps and SpecVisibleKeys must stay declared above Definition, or it would be built with
 * null references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 夹紧环体的参数呈现与分层编辑定义。
/// 这里只定义界面如何分页、分组与呈现各字段。
/// </summary>
public static class SplitCollarSettingsPresentation
{
    /// <summary>
    /// Each key is the stored value of the "structure" choice, and each value is its display text.
    /// Every Choice field uses a map like this, with the stored key on the left.
    /// </summary>
    private static readonly Dictionary<string, string> StructureLabels = new()
    {
        ["S01"] = "S01 单开口",
        ["S02"] = "S02 两半式",
    };

    /// <summary>
    /// Labels for fit.deltaView. That field is hidden, but its "rad" value is the one named in the
    /// presentation rule on bore.diameterDelta.
    /// </summary>
    private static readonly Dictionary<string, string> DeltaViewLabels = new()
    {
        ["dia"] = "直径增量 ΔD",
        ["rad"] = "单边径向 Δr",
    };

    /// <summary>
    /// Labels for shaft.source. They distinguish a measured shaft, demo dimensions and an
    /// unrecorded source.
    /// </summary>
    private static readonly Dictionary<string, string> ShaftSourceLabels = new()
    {
        ["meas"] = "实测轴",
        ["demo"] = "演示尺寸",
        ["unrec"] = "来源未记录",
    };

    /// <summary>
    /// Labels for evaluation.target, either design the collar only or also check the install plan.
    /// </summary>
    private static readonly Dictionary<string, string> TargetLabels = new()
    {
        ["designOnly"] = "仅设计环体",
        ["install"] = "核对安装方案",
    };

    /// <summary>
    /// Labels for install.dir. The keys are the literal strings "+Z" and "-Z", and each label
    /// states which shaft end the part enters from.
    /// </summary>
    private static readonly Dictionary<string, string> DirectionLabels = new()
    {
        ["+Z"] = "+Z（从轴的 −Z 端进入）",
        ["-Z"] = "−Z（从轴的 +Z 端进入）",
    };

    /// <summary>
    /// Labels for process.material. Picking "other" asks the user to name the material in the
    /// process note.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA",
        ["PETG"] = "PETG",
        ["ABS"] = "ABS",
        ["other"] = "其它（在工艺说明里写明）",
    };

    /// <summary>
    /// Labels for output.pose. The "seam" pose is labelled as applying to the S02 structure.
    /// </summary>
    private static readonly Dictionary<string, string> PoseLabels = new()
    {
        ["flat"] = "轴线竖直（推荐）",
        ["seam"] = "缝面贴床（S02）",
        ["side"] = "轴线水平",
    };

    /// <summary>
    /// Labels for the hidden ".st" link-state field that Record adds for every record kind.
    /// </summary>
    private static readonly Dictionary<string, string> RecordStateLabels = new()
    {
        ["none"] = "未链接",
        ["rec"] = "已链接",
    };

    /// <summary>规格页对用户可见的字段（其余隐藏）。</summary>
    private static readonly string[] SpecVisibleKeys =
    {
        "fastener.spec.screw.sourceText",
        "fastener.spec.screw.confirmedAt",
        "fastener.spec.nut.sourceText",
        "fastener.spec.nut.confirmedAt",
    };

    /// <summary>
    /// The same array that Spec() checks, so adding a key here both shows it on the spec group and
    /// lists it as editable.
    /// </summary>
    public static IReadOnlyList<string> SpecEditableKeys => SpecVisibleKeys;

    /// <summary>按分页与分组取出的数值字段。</summary>
    private static IEnumerable<TemplateSettingsField> Numbers(string tab, string group) =>
        SplitCollarTemplateDefinition.Fields
            .Where(f => f.Tab == tab && f.Group == group)
            .Select(f => new TemplateSettingsField(f.Key));

    /// <summary>
    /// Every Choice field is rendered with compact choices. fit.deltaView and the record ".st"
    /// fields are built directly instead, because they are also hidden.
    /// </summary>
    private static TemplateSettingsField Choice(string key, IReadOnlyDictionary<string, string> labels) =>
        new(key, ChoiceLabels: labels, CompactChoices: true);

    /// <summary>
    /// Used for keys the settings must carry but the user should not edit directly, such as
    /// template identity, member ids and the preset.
    /// </summary>
    private static TemplateSettingsField Hidden(string key) => new(key, IsHidden: true);

    /// <summary>规格快照字段：来源与确认时间可见，其余隐藏。</summary>
    private static IEnumerable<TemplateSettingsField> Spec() => SplitCollarTemplateDefinition.SpecKeys.Select(k =>
        SpecVisibleKeys.Contains(k, StringComparer.Ordinal) ? new TemplateSettingsField(k) : Hidden(k));

    /// <summary>实际链接记录区：链接状态隐藏；文本字段单独编辑（观察与限制为多行）；
    /// 隐藏后缀字段与状态历史不开放手改。</summary>
    private static IEnumerable<TemplateSettingsField> Record(string kind)
    {
        // The link state comes first. For kind "ck" the key is "ck.st"; it is hidden but still
        // carries its labels.
        var fields = new List<TemplateSettingsField> { new(kind + ".st", ChoiceLabels: RecordStateLabels, IsHidden: true) };
        // Text keys are picked by the prefix kind + "." using ordinal comparison, so "pr" takes
        // "pr.obs" but not a key starting "prx.". Keys ending ".obs" or ".lim" get a multiline
        // editor, and the rest use the default editor. If no key matches, the group holds only
        // hidden fields.
        fields.AddRange(SplitCollarTemplateDefinition.RecordTextKeys
            .Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal))
            .Select(k => k.EndsWith(".obs", StringComparison.Ordinal) || k.EndsWith(".lim", StringComparison.Ordinal)
                ? new TemplateSettingsField(k, Editor: TemplateSettingsEditor.MultilineText)
                : new TemplateSettingsField(k)));
        // Every shared hidden suffix is repeated per kind. A suffix s yields "ck.s", "pr.s",
        // "as.s" and "us.s" across the four record groups.
        fields.AddRange(SplitCollarTemplateDefinition.RecordHiddenSuffixes.Select(s => Hidden(kind + "." + s)));
        // The history key's name comes from RecordHistoryKey(kind), not from a suffix pattern, so
        // it is appended separately.
        fields.Add(Hidden(SplitCollarTemplateDefinition.RecordHistoryKey(kind)));
        // Resulting order is state, then text keys in RecordTextKeys order, then hidden suffixes,
        // then history.
        return fields;
    }

    /// <summary>每个分页顶部的需要处理、提示与生成身份三个区，仅在有内容时展开。</summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) => new[]
    {
        new TemplateSettingsGroup("issues-" + tab, "需要处理", System.Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
        new TemplateSettingsGroup("tips-" + tab, "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
        new TemplateSettingsGroup("identity-" + tab, "生成身份", System.Array.Empty<TemplateSettingsField>(), BlockId: "identity", BlockFirst: true),
    };

    /// <summary>
    /// Every Numbers() and Spec() sequence is materialized with ToList while the type initializes,
    /// so later changes to the definition's field lists are not seen. The "dim" tab gets its top
    /// groups from Top, while "fit" and "out" spell out the same three inline. Group ids such as
    /// "issues-fit" are unique, whereas BlockIds like "issues" and "summary" repeat on every tab.
    /// The "fit" shaft and proc groups put their fixed fields before the numeric ones.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.SplitCollar",
        new[]
        {
            new TemplateSettingsTab("dim", "结构与尺寸", Top("dim").Concat(new[]
            {
                new TemplateSettingsGroup("style", "结构（两种结构；切换先列出成员新增、停用、恢复与编号）", new[]
                {
                    Choice("structure", StructureLabels),
                    // 模板标识与版本随当前结构同步，不得手工修改。
                    Hidden("tpl"), Hidden("tplVer"), Hidden("mem.ids"),
                }, BlockId: "style-readout"),
                new TemplateSettingsGroup("bore", "内孔与补偿（最终净孔 Dh＝d0＋ΔD；补偿只有一份权威值 ΔD）", new[]
                {
                    new TemplateSettingsField("bore.nominalDiameter"),
                    new TemplateSettingsField("fit.deltaView", ChoiceLabels: DeltaViewLabels, IsHidden: true),
                    new TemplateSettingsField("bore.diameterDelta", PresentationRule: new TemplateFieldPresentationRule("fit.deltaView", "rad", null, true)),
                }, BlockId: "bore-readout"),
                new TemplateSettingsGroup("body", "外径与环宽（不含耳）", Numbers("dim", "body").ToList(), BlockId: "body-readout"),
                new TemplateSettingsGroup("split", "自由缝（真实切缝宽度，不是弹性压缩量）", Numbers("dim", "split").ToList(), BlockId: "split-readout"),
                new TemplateSettingsGroup("lug", "夹紧耳（耳根搭接、耳外伸、承压面半距）", Numbers("dim", "lug").ToList(), BlockId: "lug-readout"),
                new TemplateSettingsGroup("hole", "螺钉位与通孔（只切耳，不钻入圆环）", Numbers("dim", "hole").ToList(), BlockId: "hole-readout"),
                new TemplateSettingsGroup("material", "真实材料读数（解析与导出级回读并排）", System.Array.Empty<TemplateSettingsField>(), BlockId: "material-readout"),
                new TemplateSettingsGroup("preset", "候选预设（先列出变化再确认）", new[] { Hidden("preset") }, Collapsed: true, BlockId: "preset", BlockFirst: true),
                new TemplateSettingsGroup("sum", "结果摘要 · 状态分开", System.Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            }).ToList()),

            new TemplateSettingsTab("fit", "配合与安装", new[]
            {
                new TemplateSettingsGroup("issues-fit", "需要处理", System.Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-fit", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("identity-fit", "生成身份", System.Array.Empty<TemplateSettingsField>(), BlockId: "identity", BlockFirst: true),
                new TemplateSettingsGroup("shaft", "有限轴参考（开关、成品范围、来源、尺寸、覆盖；不输出）", new[]
                {
                    new TemplateSettingsField("shaft.enabled"),
                    new TemplateSettingsField("shaft.inProduct"),
                    Choice("shaft.source", ShaftSourceLabels),
                    new TemplateSettingsField("shaft.note"),
                }.Concat(Numbers("fit", "shaft")).ToList(), BlockId: "shaft-readout"),
                new TemplateSettingsGroup("fast", "螺钉与螺母（尺寸、长度、杆孔、承压、有限三维关系）", Numbers("fit", "fast").ToList(), BlockId: "fast-readout"),
                new TemplateSettingsGroup("spec", "紧固件来源与规格快照（不凭名称猜尺寸）", Spec().ToList(), BlockId: "spec-readout"),
                new TemplateSettingsGroup("path", "装入顺序与通路（凸体平移全程；结论来自解析区间）", new[] { Choice("install.dir", DirectionLabels) }, BlockId: "path-readout"),
                new TemplateSettingsGroup("target", "检查目标（必要条件逐项、本次结果）", new[] { Choice("evaluation.target", TargetLabels) }, BlockId: "target-readout"),
                new TemplateSettingsGroup("proc", "工程工艺条件（只进记录与本次条件；不改几何）", new[]
                {
                    Choice("process.material", MaterialLabels),
                    Hidden("process.device"),
                }.Concat(Numbers("fit", "proc")).ToList(), Collapsed: true, BlockId: "proc-readout"),
                new TemplateSettingsGroup("sum-fit", "结果摘要 · 状态分开", System.Array.Empty<TemplateSettingsField>(), Collapsed: true, BlockId: "summary", BlockFirst: true),
            }),

            new TemplateSettingsTab("out", "检查与输出", new[]
            {
                new TemplateSettingsGroup("issues-out", "需要处理", System.Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-out", "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("identity-out", "生成身份", System.Array.Empty<TemplateSettingsField>(), BlockId: "identity", BlockFirst: true),
                new TemplateSettingsGroup("status", "分层检查与导出级回读（G F P S D J R；不合成总绿灯）", System.Array.Empty<TemplateSettingsField>(), BlockId: "status-readout"),
                new TemplateSettingsGroup("bom", "成员与另备件清单（编号与停用编号）", System.Array.Empty<TemplateSettingsField>(), BlockId: "bom-readout"),
                new TemplateSettingsGroup("out", "输出姿态与本次条件（每成员包络、排布、本次工艺身份）", new[] { Choice("output.pose", PoseLabels) }, BlockId: "pose-readout"),
                new TemplateSettingsGroup("ck", "软件检查记录（当时的结论与条件快照）", Record("ck").ToList(), Collapsed: true, BlockId: "ck-record"),
                new TemplateSettingsGroup("pr", "实际打印记录（可选链接；只看打印成员几何与打印条件）", Record("pr").ToList(), Collapsed: true, BlockId: "pr-record"),
                new TemplateSettingsGroup("as", "实际装配／试配记录（可选链接）", Record("as").ToList(), Collapsed: true, BlockId: "as-record"),
                new TemplateSettingsGroup("us", "使用／保持观察（可选链接；不推导夹紧力、保持力或寿命）", Record("us").ToList(), Collapsed: true, BlockId: "us-record"),
                new TemplateSettingsGroup("sum-out", "结果摘要 · 状态分开", System.Array.Empty<TemplateSettingsField>(), Collapsed: true, BlockId: "summary", BlockFirst: true),
            }),
        });

    /// <summary>
    /// Locate returns a tuple whose first item is the tab id. What happens for an unknown parameter
    /// id is decided by Locate.
    /// </summary>
    public static string TabOf(string parameterId) => Definition.Locate(parameterId).Item1;

    /// <summary>
    /// The second tuple item is the group id. Each call runs Locate again rather than reusing an
    /// earlier lookup.
    /// </summary>
    public static string GroupOf(string parameterId) => Definition.Locate(parameterId).Item2;
}
