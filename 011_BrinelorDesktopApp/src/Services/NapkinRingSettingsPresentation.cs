/*
 * Builds the settings layout for the napkin ring template as one static
 * TemplateSettingsPresentation with three tabs. Each tab starts with the same three status groups
 * from Top, followed by groups of parameter fields keyed by dotted ids. Choice fields point at the
 * ordinal label tables, which map stored option values to the Chinese captions the user sees. The
 * four record groups at the end of the mold tab are not listed by hand: Record takes their keys
 * from NapkinRingTemplateDefinition and Hidden appends the hidden record keys, so changing those
 * lists changes these groups. TabOf and GroupOf look parameter ids up in Definition, which is
 * built once when the class is initialized.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>牌头餐巾环模板的参数页签、分组与选项标签。</summary>
public static class NapkinRingSettingsPresentation
{
    /// <summary>
    /// Keys are the stored values of the style parameter and must match them exactly, because
    /// Ordinal comparison is case-sensitive and ignores culture. For example, "Cloud" would not
    /// find the "cloud" caption.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new(StringComparer.Ordinal)
    {
        ["cloud"] = "云朵牌头",
        ["flower"] = "花形牌头",
        ["ticket"] = "圆角／票券牌头",
        ["plain"] = "素环",
    };

    /// <summary>
    /// Each one-line table below follows the same pattern: key is the stored choice value, value is
    /// its caption, compared ordinally. Several tables reuse a key such as "auto" or "unk", which
    /// is fine because each field points at its own table.
    /// </summary>
    private static readonly Dictionary<string, string> HoleLabels = new(StringComparer.Ordinal) { ["circle"] = "圆孔", ["ellipse"] = "椭圆孔" };
    private static readonly Dictionary<string, string> PolarityLabels = new(StringComparer.Ordinal) { ["pos"] = "凸字", ["neg"] = "凹字" };
    private static readonly Dictionary<string, string> FontLabels = new(StringComparer.Ordinal) { ["sans"] = "内置黑体", ["serif"] = "内置宋体" };
    private static readonly Dictionary<string, string> HeightLabels = new(StringComparer.Ordinal) { ["auto"] = "自动适配", ["manual"] = "手动" };
    private static readonly Dictionary<string, string> LayoutLabels = new(StringComparer.Ordinal) { ["c"] = "居中", ["lr"] = "左右图文", ["tb"] = "图上字下" };
    private static readonly Dictionary<string, string> ArtSourceLabels = new(StringComparer.Ordinal) { ["lib"] = "基础图案", ["draw"] = "自绘", ["svg"] = "导入 SVG" };
    /// <summary>
    /// Used by nk.src. Unlike most other choice fields, nk.src does not pass CompactChoices.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new(StringComparer.Ordinal)
    {
        ["demo"] = "示例",
        ["meas"] = "用户提供的测量",
        ["unk"] = "存在但尺寸未知",
        ["unrec"] = "来源未记录／待确认",
    };
    private static readonly Dictionary<string, string> SectionLabels = new(StringComparer.Ordinal) { ["cyl"] = "圆柱", ["ell"] = "椭圆柱" };
    private static readonly Dictionary<string, string> CoverageLabels = new(StringComparer.Ordinal) { ["full"] = "整束均匀完整", ["part"] = "只测到一段" };
    private static readonly Dictionary<string, string> KnotLabels = new(StringComparer.Ordinal) { ["none"] = "无", ["known"] = "尺寸已知", ["unk"] = "有但尺寸未知" };
    private static readonly Dictionary<string, string> TargetLabels = new(StringComparer.Ordinal) { ["auto"] = "环深中点", ["manual"] = "手动" };
    private static readonly Dictionary<string, string> PoseLabels = new(StringComparer.Ordinal) { ["flat"] = "牌头背面贴床", ["lay"] = "环轴水平", ["flip"] = "环前口贴床" };
    /// <summary>
    /// Only the pr.mat field, added by Record("pr"), uses this table. Keys are upper-case material
    /// names, so a lower-case stored value gets no caption.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new(StringComparer.Ordinal) { ["PLA"] = "PLA", ["PETG"] = "PETG", ["ASA"] = "ASA", ["TPU"] = "TPU", ["other"] = "其他" };

    /// <summary>
    /// Builds the hidden fields for one record kind. The kind + ".st" key comes first, followed by
    /// kind + "." + each suffix in RecordHiddenSuffixes, in that order. For kind "fit" the first
    /// key is "fit.st". Every field here is created with IsHidden set, so no editor is shown for
    /// it.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind)
    {
        var result = new List<TemplateSettingsField>
        {
            new(kind + ".st", TemplateSettingsEditor.Default, IsHidden: true),
        };
        // AddRange enumerates the Select right away, so the list holds the suffixes as they are at
        // call time rather than a deferred query.
        result.AddRange(NapkinRingTemplateDefinition.RecordHiddenSuffixes.Select(s =>
            new TemplateSettingsField(kind + "." + s, TemplateSettingsEditor.Default, IsHidden: true)));
        return result;
    }

    /// <summary>
    /// Shorthand for a field that uses the multiline text editor. Record uses it for record content
    /// keys.
    /// </summary>
    private static TemplateSettingsField Multi(string key) => new(key, TemplateSettingsEditor.MultilineText);

    /// <summary>
    /// Assembles the field list for one record group in a fixed order: the material choice (only
    /// for "pr"), then the kind's visible text keys, then the hidden keys from Hidden. The caller
    /// passes the group id as the kind, so the group id and its field prefix stay the same.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Record(string kind)
    {
        var result = new List<TemplateSettingsField>();
        // The conditional collection expression yields either a one-element array or an empty one.
        // Kinds other than "pr" add nothing at this step.
        result.AddRange(kind == "pr"
            ? [new TemplateSettingsField("pr.mat", TemplateSettingsEditor.Default, ChoiceLabels: MaterialLabels)]
            : []);
        // The prefix includes the dot so kind "pr" matches "pr.x" but not a key from a kind that
        // merely begins with "pr". Keys keep the order of RecordTextKeys. A key that also appears
        // in RecordContentKeys gets the multiline editor; any other key becomes a field with the
        // constructor's default arguments.
        result.AddRange(NapkinRingTemplateDefinition.RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal))
            .Select(k => NapkinRingTemplateDefinition.RecordContentKeys.Contains(k) ? Multi(k) : new TemplateSettingsField(k)));
        result.AddRange(Hidden(kind));
        return result;
    }

    /// <summary>
    /// Produces the three fieldless status groups that open every tab. The tab name is appended to
    /// each id, so "issues-shape", "issues-art" and "issues-mold" stay distinct while all three
    /// share the "issues" string in the fifth position. Each call returns a new array.
    /// </summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) => new TemplateSettingsGroup[]
    {
        new("issues-" + tab, "需要处理", [], false, "issues", true),
        new("tips-" + tab, "提示（不阻止）", [], false, "tips", true),
        new("identity-" + tab, "生成身份", [], false, "identity", true),
    };

    /// <summary>
    /// Each group is built positionally as id, title, fields, a flag, a readout key and an optional
    /// second flag; the values are passed through unchanged. The summary groups repeat this
    /// pattern: their ids differ (sum, sum-art, sum-mold) while their readout key is the same
    /// "summary". Fields such as preset, batch.src, i.lib, tr and id.log are declared with
    /// IsHidden, so they are placed in a tab and group without showing an editor. Fields built with
    /// only a key rely on the constructor's default editor.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new("Design.NapkinRing",
    [
        new TemplateSettingsTab("shape", "款式与尺寸",
        [
            ..Top("shape"),
            new("style", "款式（四款同一模板；一个 body）", [new("style", TemplateSettingsEditor.Default, ChoiceLabels: StyleLabels, CompactChoices: true)], false, "style-readout"),
            new("bore", "环孔与环深", new[]
            {
                new TemplateSettingsField("h.sh", TemplateSettingsEditor.Default, ChoiceLabels: HoleLabels, CompactChoices: true),
                new TemplateSettingsField("h.D", TemplateSettingsEditor.Default),
                new TemplateSettingsField("h.A", TemplateSettingsEditor.Default),
                new TemplateSettingsField("h.B", TemplateSettingsEditor.Default),
                new TemplateSettingsField("r.L", TemplateSettingsEditor.Default),
            }, false, "bore-readout"),
            new("plaque", "牌头尺寸（位于环外侧上方，不横跨内孔）", new[]
            {
                new TemplateSettingsField("q.W", TemplateSettingsEditor.Default),
                new TemplateSettingsField("q.H", TemplateSettingsEditor.Default),
            }, false, "plaque-readout"),
            new("preset", "候选预设（换预设先列出变化）", [new("preset", TemplateSettingsEditor.Default, IsHidden: true)], true, "preset", true),
            new("sum", "成品摘要 · 状态分开", [], false, "summary", true),
        ]),
        new TemplateSettingsTab("art", "姓名与图案",
        [
            ..Top("art"),
            new("name", "姓名（真实字形轮廓）", new[]
            {
                new TemplateSettingsField("t1.on", TemplateSettingsEditor.Default),
                new TemplateSettingsField("t1.s", TemplateSettingsEditor.Default),
                new TemplateSettingsField("t1.f", TemplateSettingsEditor.Default, ChoiceLabels: FontLabels, CompactChoices: true),
                new TemplateSettingsField("t1.am", TemplateSettingsEditor.Default, ChoiceLabels: HeightLabels, CompactChoices: true),
                new TemplateSettingsField("t1.h", TemplateSettingsEditor.Default),
                new TemplateSettingsField("t1.hmin", TemplateSettingsEditor.Default),
                new TemplateSettingsField("t1.sp", TemplateSettingsEditor.Default),
                new TemplateSettingsField("batch.src", TemplateSettingsEditor.Default, IsHidden: true),
            }, false, "name-readout"),
            new("lay", "构图（字图可用区已扣边距、环外缘和根部安全区）", new[]
            {
                new TemplateSettingsField("lay", TemplateSettingsEditor.Default, ChoiceLabels: LayoutLabels, CompactChoices: true),
                new TemplateSettingsField("t1.dx", TemplateSettingsEditor.Default),
                new TemplateSettingsField("t1.dy", TemplateSettingsEditor.Default),
            }, false, "lay-readout"),
            new("pat", "图案（基础图案／自绘／导入 SVG 可以混用）", new[]
            {
                new TemplateSettingsField("i.on", TemplateSettingsEditor.Default),
                new TemplateSettingsField("i.src", TemplateSettingsEditor.Default, ChoiceLabels: ArtSourceLabels, CompactChoices: true),
                new TemplateSettingsField("i.lib", TemplateSettingsEditor.Default, IsHidden: true),
                new TemplateSettingsField("i.items", TemplateSettingsEditor.Default, IsHidden: true),
                new TemplateSettingsField("i.svg", TemplateSettingsEditor.Default, IsHidden: true),
                new TemplateSettingsField("i.dx"), new TemplateSettingsField("i.dy"), new TemplateSettingsField("i.sc"), new TemplateSettingsField("i.rot"),
                new TemplateSettingsField("k.w"),
            }, false, "art-source"),
            new("batch", "批量姓名（名单逐行形成独立实例）", [], true, "batch", true),
            new("trace", "描摹参考图（位图只作描摹底图，不进入制造几何）", new[]
            {
                new TemplateSettingsField("tr.use", TemplateSettingsEditor.Default), new TemplateSettingsField("tr.keep", TemplateSettingsEditor.Default),
                new TemplateSettingsField("tr", TemplateSettingsEditor.Default, IsHidden: true),
            }, true, "trace-readout"),
            new("view", "牌面排版（解释图，不是打印件）", [], true, "art-view"),
            new("sum-art", "成品摘要 · 状态分开", [], true, "summary", true),
        ]),
        new TemplateSettingsTab("mold", "环体与细节",
        [
            ..Top("mold"),
            new("ring", "环壁与内圆润", new[]
            {
                new TemplateSettingsField("r.t", TemplateSettingsEditor.Default), new TemplateSettingsField("r.fo", TemplateSettingsEditor.Default),
                new TemplateSettingsField("r.rf", TemplateSettingsEditor.Default),
            }, false, "ring-readout"),
            new("root", "牌厚与根部（实测，不用中心线或矩形包围盒）", new[]
            {
                new TemplateSettingsField("q.tp", TemplateSettingsEditor.Default), new TemplateSettingsField("q.ov", TemplateSettingsEditor.Default),
                new TemplateSettingsField("q.rw", TemplateSettingsEditor.Default), new TemplateSettingsField("q.rh", TemplateSettingsEditor.Default),
                new TemplateSettingsField("q.bn", TemplateSettingsEditor.Default), new TemplateSettingsField("q.rc", TemplateSettingsEditor.Default),
                new TemplateSettingsField("q.nt", TemplateSettingsEditor.Default),
            }, false, "root-readout"),
            new("relief", "凸／凹字与边框（真实切除或加高）", new[]
            {
                new TemplateSettingsField("k.pol", TemplateSettingsEditor.Default, ChoiceLabels: PolarityLabels, CompactChoices: true),
                new TemplateSettingsField("k.h", TemplateSettingsEditor.Default), new TemplateSettingsField("k.d", TemplateSettingsEditor.Default),
                new TemplateSettingsField("k.rmin", TemplateSettingsEditor.Default), new TemplateSettingsField("q.m", TemplateSettingsEditor.Default),
                new TemplateSettingsField("bd.on", TemplateSettingsEditor.Default), new TemplateSettingsField("bd.w", TemplateSettingsEditor.Default),
                new TemplateSettingsField("bd.i", TemplateSettingsEditor.Default),
            }, false, "relief-readout"),
            new("ref", "穿入参考（折叠束刚性包络；不是布料仿真）", new[]
            {
                new TemplateSettingsField("nk.use", TemplateSettingsEditor.Default), new TemplateSettingsField("nk.show", TemplateSettingsEditor.Default),
                new TemplateSettingsField("nk.src", TemplateSettingsEditor.Default, ChoiceLabels: SourceLabels),
                new TemplateSettingsField("nk.sh", TemplateSettingsEditor.Default, ChoiceLabels: SectionLabels, CompactChoices: true),
                new TemplateSettingsField("nk.D"), new TemplateSettingsField("nk.A"), new TemplateSettingsField("nk.B"), new TemplateSettingsField("nk.ang"), new TemplateSettingsField("nk.L"),
                new TemplateSettingsField("nk.x"), new TemplateSettingsField("nk.y"), new TemplateSettingsField("nk.eD"), new TemplateSettingsField("nk.ex"), new TemplateSettingsField("nk.ey"), new TemplateSettingsField("nk.ez"),
                new TemplateSettingsField("nk.cov", TemplateSettingsEditor.Default, ChoiceLabels: CoverageLabels, CompactChoices: true),
                new TemplateSettingsField("nk.s0"), new TemplateSettingsField("nk.s1"),
                new TemplateSettingsField("nk.kn", TemplateSettingsEditor.Default, ChoiceLabels: KnotLabels, CompactChoices: true),
                new TemplateSettingsField("nk.kp"), new TemplateSettingsField("nk.kl"), new TemplateSettingsField("nk.kd"),
            }, false, "ref-readout"),
            new("proc", "穿入过程（进度 0—40 接近、40—60 保持、60—100 取出）", new[]
            {
                new TemplateSettingsField("mv.g"),
                new TemplateSettingsField("mv.zm", TemplateSettingsEditor.Default, ChoiceLabels: TargetLabels, CompactChoices: true),
                new TemplateSettingsField("mv.zc"),
            }, false, "proc-readout"),
            new("status", "软件几何检查（自动；分层报告，不合成总绿灯）", new[]
            {
                new TemplateSettingsField("id.log", TemplateSettingsEditor.Default, IsHidden: true), new TemplateSettingsField("res.lost", TemplateSettingsEditor.Default, IsHidden: true),
            }, false, "status-readout"),
            new("out", "本次输出姿态与设备（推荐姿态是候选，待切片确认）", new[]
            {
                new TemplateSettingsField("out.pose", TemplateSettingsEditor.Default, ChoiceLabels: PoseLabels, CompactChoices: true),
                new TemplateSettingsField("out.rot"),
            }, true, "pose-readout"),
            new("ck", "软件几何／适配检查记录（当时的结论与条件快照）", Record("ck").ToArray(), true, "ck-record", false),
            new("pr", "实际打印记录（可选链接）", Record("pr").ToArray(), true, "pr-record", false),
            new("fit", "实际餐巾穿入／取下记录（可选链接）", Record("fit").ToArray(), true, "fit-record", false),
            new("us", "持续使用／清洗观察记录（可选链接）", Record("us").ToArray(), true, "us-record", false),
            new("sum-mold", "成品摘要 · 状态分开", [], true, "summary", true),
        ]),
    ]);

    /// <summary>
    /// Returns the first element of the tuple from Definition.Locate. For example, "h.D" is
    /// declared under tab "shape" in group "bore".
    /// </summary>
    public static string TabOf(string parameterId) => Definition.Locate(parameterId).Item1;
    /// <summary>
    /// Returns the second element of the same Locate tuple. A record key such as "ck.st" is
    /// declared in group "ck" on the mold tab, because Record("ck") fills that group.
    /// </summary>
    public static string GroupOf(string parameterId) => Definition.Locate(parameterId).Item2;
}
