/*
 * Builds the static layout the desktop app uses to present the Design.PatternCoaster template's
 * settings. It has three tabs (shape and size, pattern and cup base, check and output), and each
 * tab is a list of groups holding parameter fields. Per-field tables map stored option values to
 * Chinese display labels. Small helpers generate repeated field sets: paired optional cup
 * measurements, hidden record suffix fields, multiline notes, and the three status groups that
 * head every tab. The whole tree is built once into Definition, and TabOf and GroupOf ask that
 * tree which tab and group a parameter id belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

// 把吸附杯垫的任务语言(外形/图案/杯底/检查/输出)贡献为
// Design.PatternCoaster 的外壳分组(TemplateSettingsPresentation)。
// 只贡献布局;不填 UiTabs/FieldPresentation。
namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Holds no instance state; every member is read-only after static initialization, so all callers
/// share one layout object.
/// </summary>
public static class PatternCoasterSettingsPresentation
{
    // 形状/截面/图案模式/圆字段放置位置/图案来源/匹配方式/匹配单位 等需语义译名。
    private static readonly Dictionary<string, string> ShapeLabels = new() { ["circle"] = "圆形", ["rrect"] = "圆角矩形" };
    /// <summary>
    /// Keys are the values field "sec" holds and must match them exactly; the values are only
    /// display text.
    /// </summary>
    private static readonly Dictionary<string, string> SectionLabels = new() { ["flat"] = "平面", ["groove"] = "浅槽" };
    /// <summary>
    /// Options for "pt.mode", with "none" as its own entry next to the two pattern modes.
    /// </summary>
    private static readonly Dictionary<string, string> ModeLabels = new() { ["none"] = "无图案", ["engrave"] = "凹刻", ["emboss"] = "凸起" };
    /// <summary>
    /// Options for "pt.pos": the pattern sits either in the inner area or on the border band.
    /// </summary>
    private static readonly Dictionary<string, string> PositionLabels = new() { ["inner"] = "内区", ["border"] = "边框" };
    /// <summary>
    /// Options for "pt.src". Like cu.src, cu.kind, q.src and the material fields, that field passes
    /// its table without the trailing true that the other option fields pass.
    /// </summary>
    private static readonly Dictionary<string, string> PatternLabels = new()
    {
        ["waves"] = "同心水波", ["dots"] = "珠纹", ["flower"] = "四瓣花", ["svg"] = "本地 SVG",
    };
    /// <summary>
    /// Each option field gets its own table because one stored value can mean different things:
    /// "circle" is a shape in ShapeLabels but a dot path here, and "flat" is a section in
    /// SectionLabels but a pose in PoseLabels.
    /// </summary>
    private static readonly Dictionary<string, string> DotPathLabels = new() { ["circle"] = "分布圆", ["mid"] = "沿边框带中线" };
    /// <summary>
    /// Options for "pt.unit": normalise to the pattern size or keep the file's own units.
    /// </summary>
    private static readonly Dictionary<string, string> UnitLabels = new() { ["fit"] = "按图案尺寸归一化", ["file"] = "按文件单位" };
    /// <summary>
    /// Shared by "cu.src" and "q.src", so one edit relabels both fields; per the labels, the keys
    /// record whether a value is a demo, user-measured, unknown or unrecorded.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new() { ["demo"] = "示例", ["meas"] = "用户实测", ["unk"] = "未知", ["unrec"] = "来源未记录／待确认" };
    /// <summary>
    /// Options for "cu.kind"; "rrect" here is a cup base type, separate from the same key in
    /// ShapeLabels.
    /// </summary>
    private static readonly Dictionary<string, string> CupLabels = new()
    {
        ["ring"] = "圆形环足凹底", ["disc"] = "圆盘平底", ["rrect"] = "圆角矩形平底",
    };
    /// <summary>
    /// Options for "cu.cav": the cavity is known, or only the outer diameter is.
    /// </summary>
    private static readonly Dictionary<string, string> CavityLabels = new() { ["known"] = "凹腔已知", ["unk"] = "只知外径、凹腔未知" };
    /// <summary>
    /// Options for "out.pose", used in the check tab's output group.
    /// </summary>
    private static readonly Dictionary<string, string> PoseLabels = new() { ["flat"] = "平放（底面贴床）", ["flip"] = "顶面贴床（翻转）" };
    /// <summary>
    /// Shared by "pr.mat", "as.mat" and "ev.mat"; "other" is the catch-all entry.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA", ["PETG"] = "PETG", ["ASA"] = "ASA", ["TPU"] = "TPU", ["other"] = "其他",
    };

    /// <summary>
    /// Turns one optional cup measurement into two fields, in this order. The first is the
    /// measurement itself, which also carries the id from
    /// PatternCoasterTemplateDefinition.SetId(key) and the extra arguments -1 and 2. The second is
    /// a field keyed by that same SetId id, with the trailing true used by the hidden fields. The
    /// cupref group calls this seven times (cu.Do, cu.Di, cu.d, cu.Dd, cu.w, cu.l, cu.rc). That
    /// gives 14 fields between its five leading fields and cu.Hr, 20 in all.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key)
    {
        // 可选的杯底测量值 + 其孪生字段(隐藏)。
        return new[]
        {
            new TemplateSettingsField(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null, PatternCoasterTemplateDefinition.SetId(key)),
            new TemplateSettingsField(PatternCoasterTemplateDefinition.SetId(key), TemplateSettingsEditor.Default, 4, null, false, null, false, true),
        };
    }

    /// 多行文本字段。
    private static TemplateSettingsField Multi(string key)
    {
        // Only the key varies; used for free-text notes in the record groups (ck.note, pr.obs and
        // the as.* and ev.* notes).
        return new TemplateSettingsField(key, TemplateSettingsEditor.MultilineText, 4);
    }

    /// 记录的 ".st" 字段 + 各隐藏后缀字段(均隐藏)。
    private static IEnumerable<TemplateSettingsField> Hidden(string kind)
    {
        // The ".st" field always comes first, so a record group's hidden fields start with it even
        // if the suffix list is empty; for kind "pr" this is "pr.st".
        var list = new List<TemplateSettingsField> { new(kind + ".st", TemplateSettingsEditor.Default, 4, null, false, null, false, true) };
        // Adds one field per entry of RecordHiddenSuffixes, kept in that list's order and named
        // kind, a dot, then the suffix. Each uses the same arguments as the ".st" field.
        list.AddRange(System.Linq.Enumerable.Select(PatternCoasterTemplateDefinition.RecordHiddenSuffixes, s => new TemplateSettingsField(kind + "." + s, TemplateSettingsEditor.Default, 4, null, false, null, false, true)));
        return list;
    }

    // 每页顶部: 需要处理 / 提示 / 生成身份。
    private static IEnumerable<TemplateSettingsGroup> Top(string tab)
    {
        // Group ids carry the tab name as a suffix, so the tabs get distinct ids such as
        // "issues-shape", "issues-cup" and "issues-check", while the BlockId is the same on every
        // tab. These groups have no fields and only name a block. Each tab puts them before its
        // own groups, so every tab opens with issues, tips, identity in that order.
        return new[]
        {
            new TemplateSettingsGroup("issues-" + tab, "需要处理", Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
            new TemplateSettingsGroup("tips-" + tab, "提示（不阻止）", Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
            new TemplateSettingsGroup("identity-" + tab, "生成身份", Array.Empty<TemplateSettingsField>(), BlockId: "identity", BlockFirst: true),
        };
    }

    /// <summary>
    /// Static initializers run in textual order, so the label tables declared above must stay above
    /// this property, or they would still be null when the tree is built. Tabs are listed shape,
    /// cup, check. Each tab starts with its Top(tab) groups and ends with a "summary" block group,
    /// again with a per-tab id (summary-shape, summary-cup, summary-check) and a shared BlockId.
    /// Record groups ck, pr, as and ev come last on the check tab, just before its summary. Every
    /// Concat chain is materialised with ToArray before it is stored.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.PatternCoaster",
        new[]
    {
        new TemplateSettingsTab("shape", "款式与尺寸", Top("shape").Concat(new[]
        {
            new TemplateSettingsGroup("dims", "外形与截面", new[]
            {
                new TemplateSettingsField("sh", TemplateSettingsEditor.Default, 4, ShapeLabels, true),
                new TemplateSettingsField("sec", TemplateSettingsEditor.Default, 4, SectionLabels, true),
                new TemplateSettingsField("b.lock", TemplateSettingsEditor.Default, 4),
            }, BlockId: "preset", BlockFirst: true),
            new TemplateSettingsGroup("body", "主体尺寸", new[]
            {
                new TemplateSettingsField("b.D", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("b.W", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("b.L", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("b.Ro", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("b.T", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("b.bw", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("b.H", TemplateSettingsEditor.Default, 4),
            }, BlockId: "body-readout"),
            new TemplateSettingsGroup("observe", "观察与参考", Array.Empty<TemplateSettingsField>(), BlockId: "observe"),
            new TemplateSettingsGroup("summary-shape", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
        }).ToArray()),
        new TemplateSettingsTab("cup", "图案与杯底", Top("cup").Concat(new[]
        {
            new TemplateSettingsGroup("pattern", "图案", new[]
            {
                new TemplateSettingsField("pt.mode", TemplateSettingsEditor.Default, 4, ModeLabels, true),
                new TemplateSettingsField("pt.pos", TemplateSettingsEditor.Default, 4, PositionLabels, true),
                new TemplateSettingsField("pt.src", TemplateSettingsEditor.Default, 4, PatternLabels),
                new TemplateSettingsField("pt.res", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
                new TemplateSettingsField("dt.path", TemplateSettingsEditor.Default, 4, DotPathLabels, true),
                new TemplateSettingsField("pt.e", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("pt.h", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("pt.unit", TemplateSettingsEditor.Default, 4, UnitLabels, true),
                new TemplateSettingsField("pt.s", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("pt.x", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("pt.y", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("pt.rot", TemplateSettingsEditor.Default, 4),
            }, BlockId: "pattern-readout"),
            new TemplateSettingsGroup("wave", "同心水波", new[]
            {
                new TemplateSettingsField("wv.n", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("wv.r0", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("wv.w", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("wv.p", TemplateSettingsEditor.Default, 4),
            }),
            new TemplateSettingsGroup("dot", "珠纹", new[]
            {
                new TemplateSettingsField("dt.n", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("dt.rd", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("dt.rc", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("dt.a0", TemplateSettingsEditor.Default, 4),
            }),
            new TemplateSettingsGroup("tech", "图案来源与诊断详情（技术）", Array.Empty<TemplateSettingsField>(), true, BlockId: "tech-readout"),
            new TemplateSettingsGroup("cupref", "杯底参考（不打印）", new[]
            {
                new TemplateSettingsField("cu.show", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.use", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.src", TemplateSettingsEditor.Default, 4, SourceLabels),
                new TemplateSettingsField("cu.kind", TemplateSettingsEditor.Default, 4, CupLabels),
                new TemplateSettingsField("cu.cav", TemplateSettingsEditor.Default, 4, CavityLabels, true),
            }.Concat(Optional("cu.Do")).Concat(Optional("cu.Di")).Concat(Optional("cu.d")).Concat(Optional("cu.Dd"))
                    .Concat(Optional("cu.w")).Concat(Optional("cu.l")).Concat(Optional("cu.rc"))
                    .Append(new TemplateSettingsField("cu.Hr", TemplateSettingsEditor.Default, 4)).ToArray(), BlockId: "cup-readout"),
            new TemplateSettingsGroup("cuppos", "杯底位置", new[]
            {
                new TemplateSettingsField("cu.x", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.y", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.rot", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.dz", TemplateSettingsEditor.Default, 4),
            }),
            new TemplateSettingsGroup("cuperr", "测量误差", new[]
            {
                new TemplateSettingsField("cu.eDo", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.eDi", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.ed", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.eDd", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.ew", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.el", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.erc", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.ex", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.ey", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("cu.erot", TemplateSettingsEditor.Default, 4),
            }, true),
            new TemplateSettingsGroup("load", "合力投影与名义支承", new[]
            {
                new TemplateSettingsField("q.src", TemplateSettingsEditor.Default, 4, SourceLabels),
                new TemplateSettingsField("q.x", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("q.y", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("q.e", TemplateSettingsEditor.Default, 4),
            }, BlockId: "support-readout"),
            new TemplateSettingsGroup("proc", "放置过程（竖直下放／提起）", new[] { new TemplateSettingsField("mv.lift", TemplateSettingsEditor.Default, 4) }, BlockId: "path-readout"),
            new TemplateSettingsGroup("summary-cup", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
        }).ToArray()),
        new TemplateSettingsTab("check", "检查与输出", Top("check").Concat(new[]
        {
            new TemplateSettingsGroup("status", "软件几何检查（自动；七层分开报告，不合成总绿灯）", new[] { new TemplateSettingsField("id.log", TemplateSettingsEditor.Default, 4, null, false, null, false, true) }, BlockId: "status-readout"),
            new TemplateSettingsGroup("sec", "剖面（真实截面）", Array.Empty<TemplateSettingsField>(), true, BlockId: "section-readout"),
            // 输出姿态(平放/顶面贴床) + 转角。
            new TemplateSettingsGroup("out", "输出（打印）姿态与转角", new[]
            {
                new TemplateSettingsField("out.pose", TemplateSettingsEditor.Default, 4, PoseLabels, true),
                new TemplateSettingsField("out.rot", TemplateSettingsEditor.Default, 4),
            }, true, BlockId: "pose-readout"),
            // 记录型分组置末尾。
            new TemplateSettingsGroup("ck", "软件检查记录（可选链接）", new[] { Multi("ck.note") }.Concat(Hidden("ck")).ToArray(), true, BlockId: "ck-record"),
            new TemplateSettingsGroup("pr", "更多：实际打印记录（可选链接）", new[]
            {
                new TemplateSettingsField("pr.mat", TemplateSettingsEditor.Default, 4, MaterialLabels),
                new TemplateSettingsField("pr.dev", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("pr.proc", TemplateSettingsEditor.Default, 4),
                Multi("pr.obs"),
            }.Concat(Hidden("pr")).ToArray(), true, BlockId: "pr-record"),
            new TemplateSettingsGroup("as", "更多：实际放置／适配记录（可选链接）", new[]
            {
                new TemplateSettingsField("as.mat", TemplateSettingsEditor.Default, 4, MaterialLabels),
                new TemplateSettingsField("as.dev", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("as.proc", TemplateSettingsEditor.Default, 4),
                Multi("as.cup"), Multi("as.how"), Multi("as.obs"), Multi("as.lim"),
            }.Concat(Hidden("as")).ToArray(), true, BlockId: "as-record"),
            new TemplateSettingsGroup("ev", "更多：实际使用记录（可选链接）", new[]
            {
                new TemplateSettingsField("ev.mat", TemplateSettingsEditor.Default, 4, MaterialLabels),
                new TemplateSettingsField("ev.dev", TemplateSettingsEditor.Default, 4),
                new TemplateSettingsField("ev.proc", TemplateSettingsEditor.Default, 4),
                Multi("ev.cup"),
                Multi("ev.temp"),
                Multi("ev.surf"),
                new TemplateSettingsField("ev.when", TemplateSettingsEditor.Default, 4),
                Multi("ev.obs"),
                Multi("ev.lim"),
            }.Concat(Hidden("ev")).ToArray(), true, BlockId: "ev-record"),
            new TemplateSettingsGroup("summary-check", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
        }).ToArray()),
    });

    /// <summary>
    /// Returns the id of the tab holding parameterId. The id first goes through
    /// PatternCoasterTemplateDefinition.BaseOf, so the lookup uses whatever base id that returns
    /// rather than the raw id.
    /// </summary>
    public static string TabOf(string parameterId)
    {
        // Item1 of Locate's result is the tab id. GroupOf reads Item2 from its own Locate call, so
        // the two lookups are not shared.
        return Definition.Locate(PatternCoasterTemplateDefinition.BaseOf(parameterId)).Item1;
    }

    /// <summary>
    /// Same normalisation through BaseOf as TabOf, but returns the group id, such as "dims" or
    /// "cupref", instead of the tab.
    /// </summary>
    public static string GroupOf(string parameterId)
    {
        return Definition.Locate(PatternCoasterTemplateDefinition.BaseOf(parameterId)).Item2;
    }
}
