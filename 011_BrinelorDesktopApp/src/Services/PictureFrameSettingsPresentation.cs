/*
 * Builds, once per process, a static description of the picture frame settings panel. The
 * description has three tabs. Each tab holds groups of parameter fields with display options:
 * hidden, multiline, or a choice list with Chinese labels. Some groups also name a readout block.
 * TabOf and GroupOf answer lookups against that same Definition, after reducing a parameter id
 * with BaseOf, so they only know about keys placed somewhere in BuildDefinition. Small helper
 * methods generate repeated field patterns: optional values paired with a hidden flag key, hidden
 * record metadata keys, and multiline text fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 【图片相框·设置面板前端定义】（契约：<see cref="PictureFrameTemplateDefinition"/>）
///
/// **只描述呈现，不是模板业务数据。** 分页、页内分组、控件种类与值的中文标签在此；
/// 参数键的归属由 <see cref="PictureFrameTemplateDefinition"/> 提供。
/// 三个分页：照片与相框／装配与支撑／检查与输出。
/// </summary>
public static class PictureFrameSettingsPresentation
{
    /// <summary>
    /// 只读镜像：当前参数 id 落在哪个分页。**直接取自 <see cref="Definition"/> 的 Locate**。
    /// </summary>
    public static string TabOf(string parameterId)
        => Definition.Locate(PictureFrameTemplateDefinition.BaseOf(parameterId)).TabId;

    /// <summary>同上：页内字段组。</summary>
    public static string GroupOf(string parameterId)
        => Definition.Locate(PictureFrameTemplateDefinition.BaseOf(parameterId)).GroupId;

    // —— 值标签（这里只接显示） ————————
    private static readonly Dictionary<string, string> UseLabels = new()
    {
        ["desk"] = "桌面",
        ["wall"] = "壁挂",
    };

    /// <summary>
    /// Shared by the four reference sections (hw.src, ws.src, pm.src, sv.src). The dictionary keys
    /// are the stored values and the dictionary values are what the choice control shows. Adding a
    /// key here offers it in all four places at once.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "示例",
        ["meas"] = "用户实测",
        ["unk"] = "未知",
        ["unrec"] = "来源未记录／待确认",
    };

    // 重心来源**只能**用户实测／未知／来源未记录──不含「示例」项。
    private static readonly Dictionary<string, string> CentreSourceLabels = new()
    {
        ["meas"] = "用户实测",
        ["unk"] = "未知",
        ["unrec"] = "来源未记录／待确认",
    };

    /// <summary>
    /// Choice labels for d.foot in the desk base group, which is also marked CompactChoices so the
    /// two options render in compact form.
    /// </summary>
    private static readonly Dictionary<string, string> FootLabels = new()
    {
        ["full"] = "整面着地",
        ["two"] = "前后两条支脚",
    };

    /// <summary>
    /// Only o.frame gets a choice list. The sibling pose keys o.back, o.keep and o.base are listed
    /// as hidden fields with no labels.
    /// </summary>
    private static readonly Dictionary<string, string> FramePoseLabels = new()
    {
        ["stand"] = "底边贴床（竖立打印）",
        ["front"] = "正面贴床",
    };

    /// <summary>
    /// Every label dictionary must stay above Definition in the file. C# runs static initializers
    /// in textual order, so BuildDefinition would otherwise read these fields while they are still
    /// null. This map is reused by the pr, as and ev record groups. Most keys display as
    /// themselves, and only "other" gets a translated label.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA",
        ["PETG"] = "PETG",
        ["ASA"] = "ASA",
        ["TPU"] = "TPU",
        ["other"] = "其他",
    };

    /// <summary>分页定义。</summary>
    public static TemplateSettingsPresentation Definition { get; } = BuildDefinition();

    /// <summary>
    /// Turns one optional parameter into two fields in a fixed order. The first is the visible key,
    /// whose OptionalFlag names the id returned by SetId(key). The second is a hidden field under
    /// that same id. For "hw.sd", that is the visible "hw.sd" first, then the hidden SetId("hw.sd")
    /// field.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key)
        => new TemplateSettingsField[]
        {
            // 可见项，由具名隐藏键镜像。
            new(key, OptionalFlag: PictureFrameTemplateDefinition.SetId(key)),
            // 具名隐藏键。
            new(PictureFrameTemplateDefinition.SetId(key), IsHidden: true),
        };

    /// <summary>
    /// Flattens Optional over every argument, keeping argument order. Optionals("pm.w", "pm.h")
    /// therefore yields four fields: pm.w, its flag, pm.h, its flag. The result is spread into a
    /// group's field list with "..".
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optionals(params string[] keys) => keys.SelectMany(Optional);

    /// <summary>
    /// Produces the hidden bookkeeping fields for one record kind. "{kind}.st" always comes first.
    /// It is followed by one "{kind}.{suffix}" field for each entry of
    /// PictureFrameTemplateDefinition.RecordHiddenSuffixes, in that order. Hidden("ev") thus starts
    /// with "ev.st". The ck, pr, as and ev groups each append this list after their visible fields.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind)
        => new TemplateSettingsField[] { new($"{kind}.st", IsHidden: true) }
            .Concat(PictureFrameTemplateDefinition.RecordHiddenSuffixes
                .Select(s => new TemplateSettingsField($"{kind}.{s}", IsHidden: true)));

    /// <summary>
    /// Differs from a plain field only by the MultilineText editor. Every other field option keeps
    /// its default, so a Multi field is visible and has no choice labels.
    /// </summary>
    private static TemplateSettingsField Multi(string key)
        => new(key, Editor: TemplateSettingsEditor.MultilineText);

    // 每页置顶三组：需要处理、提示、生成身份。Fields 为空，真实行由面板现场建出。
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) =>
    [
        new($"issues-{tab}", "需要处理", Array.Empty<TemplateSettingsField>(),
            BlockId: "issues", BlockFirst: true),
        new($"tips-{tab}", "提示（不阻止）", Array.Empty<TemplateSettingsField>(),
            BlockId: "tips", BlockFirst: true),
        new($"identity-{tab}", "生成身份", Array.Empty<TemplateSettingsField>(),
            BlockId: "identity", BlockFirst: true),
    ];

    /// <summary>
    /// Runs once, from the Definition initializer. Group ids are unique across the panel because
    /// per-tab copies carry the tab id as a suffix (issues-shape, summary-mount). Their BlockId is
    /// shared, so the same block kind repeats on each tab. Groups given an empty field array exist
    /// only to host their block. Groups marked Collapsed start folded. The same layout pattern
    /// appears on every tab: the three Top groups come first and a summary group comes last.
    /// </summary>
    private static TemplateSettingsPresentation BuildDefinition() => new(
        "Design.PictureFrame",
        [
            new("shape", "照片与相框",
            [
                .. Top("shape"),
                new("use", "使用方式与结构", [new("use", ChoiceLabels: UseLabels, CompactChoices: true)],
                    BlockId: "style-note"),
                new("photo", "设计照片（结构基准）",
                [
                    new("ph.w"), new("ph.h"),
                    new("ph.t"), new("ph.cr"),
                ], BlockId: "photo-readout"),
                new("mask", "窗口与压边",
                [
                    new("k.same"), new("k.a"),
                    new("k.l"), new("k.r"), new("k.b"), new("k.t"),
                    new("f.rw"),
                ], BlockId: "mask-readout"),
                new("frame", "外框", [new("f.e"), new("f.R"), new("f.tf")],
                    BlockId: "frame-readout"),
                new("slot", "照片空区",
                [
                    new("s.cx"), new("s.cy"), new("s.d"),
                    new("s.rc"), new("s.rel"), new("s.rr"),
                ], BlockId: "slot-readout"),
                new("observe", "观察与参考", Array.Empty<TemplateSettingsField>(), BlockId: "observe"),
                new("summary-shape", "成品摘要", Array.Empty<TemplateSettingsField>(),
                    BlockId: "summary", BlockFirst: true),
            ]),

            new("mount", "装配与支撑",
            [
                .. Top("mount"),
                new("back", "背板与导轨",
                [
                    new("b.t"),
                    new("b.ca"), new("b.cl"),
                    new("b.sh"), new("b.en"),
                    new("b.tr"), new("b.cv"),
                    new("b.gw"), new("b.gh"), new("b.gy"), new("b.gd"),
                ], BlockId: "back-readout"),
                new("rail", "后侧筋", [new("r.w"), new("r.d")]),
                new("keep", "封条与紧固结构",
                [
                    new("kp.h"), new("kp.c"),
                    new("kp.hd"), new("kp.nw"),
                    new("kp.nh"), new("kp.nd"),
                    new("kp.hb"),
                    new("kp.cb"), new("kp.cd"),
                ], BlockId: "fast-readout"),
                new("hw", "紧固件参考（另备，不打印）",
                [
                    new("hw.use"),
                    new("hw.src", ChoiceLabels: SourceLabels),
                    .. Optionals("hw.sd", "hw.hD", "hw.hH", "hw.L", "hw.nA", "hw.nE", "hw.nM", "hw.td"),
                ], Collapsed: true),
                new("desk", "桌面底座",
                [
                    new("d.th"), new("d.L"), new("d.c"), new("d.ce"),
                    new("d.Ff"), new("d.Fr"),
                    new("d.we"), new("d.tb"),
                    new("d.foot", ChoiceLabels: FootLabels, CompactChoices: true),
                    new("d.fw"),
                ], BlockId: "desk-readout"),
                new("deskref", "桌面与重心参考（不打印）",
                [
                    new("dk.use"), new("dk.h"), new("dk.y0"),
                    new("dk.y1"),
                    new("cg.use"), new("cg.src", ChoiceLabels: CentreSourceLabels),
                    new("cg.y"), new("cg.z"),
                ], Collapsed: true),
                new("wall", "壁挂挂孔",
                [
                    new("w.sx"), new("w.y"),
                    new("w.Lk"), new("w.De"), new("w.ws"),
                    new("w.tl"), new("w.hp"), new("w.wp"),
                ], BlockId: "wall-readout"),
                new("wsref", "墙面螺钉与墙面参考（另备，不打印）",
                [
                    new("ws.use"),
                    new("ws.src", ChoiceLabels: SourceLabels),
                    .. Optionals("ws.sd", "ws.hD", "ws.hH", "ws.Lu", "ws.sx"),
                    new("ws.e"),
                    new("wall.use"),
                ]),
                new("pm", "照片实测（参考，不打印）",
                [
                    new("pm.use"),
                    new("pm.src", ChoiceLabels: SourceLabels),
                    .. Optionals("pm.w", "pm.h", "pm.t"), new("pm.e"),
                ], BlockId: "pm-readout"),
                new("sv", "保护片（参考，可选）",
                [
                    new("sv.use"),
                    new("sv.src", ChoiceLabels: SourceLabels),
                    .. Optionals("sv.w", "sv.h", "sv.t"),
                ], Collapsed: true),
                new("proc", "装配与换片过程",
                    Array.Empty<TemplateSettingsField>(), BlockId: "path-readout"),
                new("summary-mount", "成品摘要", Array.Empty<TemplateSettingsField>(),
                    BlockId: "summary", BlockFirst: true),
            ]),

            new("check", "检查与输出",
            [
                .. Top("check"),
                new("status", "软件几何检查（自动；七层分开报告，不合成总绿灯）",
                    [new("id.log", IsHidden: true)], BlockId: "status-readout"),
                new("sec", "剖面（真实截面）",
                    Array.Empty<TemplateSettingsField>(), Collapsed: true, BlockId: "section-readout"),
                new("out", "输出（打印）姿态与设备",
                [
                    new("o.frame", ChoiceLabels: FramePoseLabels, CompactChoices: true),
                    new("o.back", IsHidden: true), new("o.keep", IsHidden: true), new("o.base", IsHidden: true),
                ], Collapsed: true, BlockId: "pose-readout"),
                new("ck", "软件检查记录（可选链接）",
                    [Multi("ck.note"), .. Hidden("ck")], BlockId: "ck-record", Collapsed: true),
                new("pr", "更多：实际打印记录（可选链接）",
                [
                    new("pr.mat", ChoiceLabels: MaterialLabels),
                    new("pr.dev"),
                    new("pr.proc"),
                    Multi("pr.obs"), .. Hidden("pr"),
                ], BlockId: "pr-record", Collapsed: true),
                new("as", "更多：实物装配／换片记录（可选链接）",
                [
                    new("as.mat", ChoiceLabels: MaterialLabels),
                    new("as.dev"),
                    new("as.proc"),
                    Multi("as.photo"),
                    Multi("as.hw"),
                    new("as.cnt"),
                    Multi("as.obs"), Multi("as.lim"), .. Hidden("as"),
                ], BlockId: "as-record", Collapsed: true),
                new("ev", "更多：实物使用记录（桌放／壁挂，可选链接）",
                [
                    new("ev.mat", ChoiceLabels: MaterialLabels),
                    new("ev.dev"),
                    new("ev.proc"),
                    Multi("ev.place"),
                    Multi("ev.test"),
                    new("ev.when"),
                    Multi("ev.obs"), Multi("ev.lim"), .. Hidden("ev"),
                ], BlockId: "ev-record", Collapsed: true),
                new("summary-check", "成品摘要", Array.Empty<TemplateSettingsField>(),
                    BlockId: "summary", BlockFirst: true),
            ]),
        ]);
}
