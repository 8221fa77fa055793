/*
 * Builds the fixed settings layout for the cookie-cutter template: three ordered tabs, shape, art
 * and mold, each opening with the same three status bands from Top and then listing groups of
 * parameter keys, some hidden and some given choice label maps. Small helpers produce the repeated
 * shapes: optional keys paired with their set ids, and the four record groups, with key lists and
 * set-id naming taken from CookieCutterTemplateDefinition. Definition is built once when the class
 * initializes. TabOf and GroupOf look up against it after reducing a parameter id to its base key.
 */
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Cookie-cutter presentation: names the ordered tabs and groups and maps each field key onto them.
/// </summary>
public static class CookieCutterSettingsPresentation
{
    /// <summary>
    /// Display labels keyed by the stored choice value, shown only by fields that pass this map as
    /// ChoiceLabels. All these maps are static fields declared above Definition, and C# runs static
    /// initializers in textual order, so they exist when Definition is built; placing Definition
    /// above them would pass it null maps.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> StructureLabels = new()
    {
        ["S01"] = "S01 仅外切模",
        ["S02"] = "S02 外切模＋压印器",
    };

    /// <summary>
    /// Choices for o.src; the lib, draw and svg values match the three hidden o.* fields grouped
    /// with it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> OuterSourceLabels = new()
    {
        ["lib"] = "外框库",
        ["svg"] = "导入 SVG",
        ["draw"] = "自绘",
    };

    /// <summary>
    /// Choices for i.src; the set and svg values match the hidden i.set and i.svg fields beside it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> InnerSourceLabels = new()
    {
        ["none"] = "无印纹",
        ["set"] = "成套图案",
        ["draw"] = "自绘与文字",
        ["svg"] = "导入 SVG",
    };

    /// <summary>
    /// Choices for the t.f font field in the text group.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> FontLabels = new()
    {
        ["sans"] = "内置黑体",
        ["serif"] = "内置宋体",
    };

    /// <summary>
    /// Shared by m.src, sp.src and ob.src, so one edit here changes the choices of all three
    /// reference blocks.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "示例",
        ["meas"] = "用户提供／测量",
        ["unk"] = "存在但尺寸未知",
        ["unrec"] = "来源未记录／待确认",
    };

    /// <summary>
    /// Choices for out.cpose in the output group.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> CutterPoseLabels = new()
    {
        ["flange"] = "握边贴床（刃口朝上，推荐）",
        ["blade"] = "刃口贴床",
    };

    /// <summary>
    /// Choices for out.spose, placed right after the cutter pose field.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> StampPoseLabels = new()
    {
        ["handle"] = "握柄顶端贴床（工作面朝上，推荐）",
        ["face"] = "工作面贴床",
    };

    /// <summary>
    /// Used only by the pr.who field that Record adds for the print record.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> PrintedLabels = new()
    {
        ["all"] = "全部成员",
        ["cutter"] = "仅外切模",
        ["stamp"] = "仅压印器",
    };

    /// <summary>
    /// Used only by pr.mat; the "other" key is the only entry whose label differs from its key.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA",
        ["PETG"] = "PETG",
        ["ASA"] = "ASA",
        ["TPU"] = "TPU",
        ["other"] = "其他",
    };

    /// <summary>Optional key mirrored onto its set id, plus that set id as a hidden field.</summary>
    private static System.Collections.Generic.IEnumerable<TemplateSettingsField> Optional(string key)
    {
        // Two fields per key: the visible editor, which takes the set id from
        // CookieCutterTemplateDefinition.SetId as its last constructor argument, then a hidden
        // field keyed by that same set id, so the set id lands in the same group right after its
        // key.
        return new[]
        {
            new TemplateSettingsField(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null,
                CookieCutterTemplateDefinition.SetId(key)),
            new TemplateSettingsField(CookieCutterTemplateDefinition.SetId(key), TemplateSettingsEditor.Default, IsHidden: true),
        };
    }

    private static System.Collections.Generic.IEnumerable<TemplateSettingsField> Optionals(params string[] keys)
    {
        // SelectMany flattens the pairs in argument order: Optionals("o.k", "o.n") yields o.k,
        // SetId("o.k"), o.n, SetId("o.n"); an empty call yields no fields.
        return keys.SelectMany(Optional);
    }

    /// <summary>Hidden state keys carried by every record.</summary>
    private static System.Collections.Generic.IEnumerable<TemplateSettingsField> Hidden(string kind)
    {
        // The kind.st key is placed first, ahead of the shared suffixes; for kind "ck" the list
        // starts with ck.st, then "ck." plus each entry of RecordHiddenSuffixes in that
        // collection's order.
        var fields = new System.Collections.Generic.List<TemplateSettingsField> { new(kind + ".st", TemplateSettingsEditor.Default, IsHidden: true) };
        // Select is lazy, but AddRange enumerates it immediately, so the suffix list is read while
        // Hidden runs.
        fields.AddRange(CookieCutterTemplateDefinition.RecordHiddenSuffixes.Select(s => new TemplateSettingsField(
            kind + "." + s, TemplateSettingsEditor.Default, IsHidden: true)));
        return fields;
    }

    /// <summary>Multiline text editor for record content keys.</summary>
    private static TemplateSettingsField Multi(string key)
    {
        // Record uses this for keys that RecordContentKeys lists; its other text keys get the
        // default editor.
        return new TemplateSettingsField(key, TemplateSettingsEditor.MultilineText, ChoiceColumns: 4);
    }

    /// <summary>
    /// Builds one record group's fields in a fixed order: the printed-members and material choices
    /// for "pr" only, then that kind's text keys, then the hidden state keys from Hidden.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<TemplateSettingsField> Record(string kind)
    {
        var fields = new System.Collections.Generic.List<TemplateSettingsField>();
        // Only the print record gets choice fields; ck, as and ev records start directly with
        // their text keys.
        if (kind == "pr")
        {
            fields.Add(new TemplateSettingsField("pr.who", TemplateSettingsEditor.Default, ChoiceLabels: PrintedLabels, CompactChoices: true));
            fields.Add(new TemplateSettingsField("pr.mat", TemplateSettingsEditor.Default, ChoiceLabels: MaterialLabels));
        }
        // The prefix includes the dot and compares ordinally, so kind "pr" keeps pr.x but not a
        // key like prx.y. Kept keys stay in their RecordTextKeys order, and each becomes a
        // multiline editor when RecordContentKeys also lists it.
        fields.AddRange(CookieCutterTemplateDefinition.RecordTextKeys
            .Where(k => k.StartsWith(kind + ".", System.StringComparison.Ordinal))
            .Select(k => CookieCutterTemplateDefinition.RecordContentKeys.Contains(k)
                ? Multi(k)
                : new TemplateSettingsField(k, TemplateSettingsEditor.Default)));
        // Hidden keys go last, after every visible field of the record.
        fields.AddRange(Hidden(kind));
        return fields;
    }

    /// <summary>The bands at the top of every tab: unresolved issues, non-blocking tips and the
    /// generation identity. Each belongs to its own tab, so the same ids are minted per tab.</summary>
    private static System.Collections.Generic.IEnumerable<TemplateSettingsGroup> Top(string tab)
    {
        // Top("art") yields issues-art, tips-art and identity-art, each with an empty field array.
        // Definition puts these in front of each tab's own groups with Concat, so they sit above
        // every tab's content.
        return new[]
        {
            new TemplateSettingsGroup("issues-" + tab, "需要处理", System.Array.Empty<TemplateSettingsField>(), false, "issues", true),
            new TemplateSettingsGroup("tips-" + tab, "提示（不阻止）", System.Array.Empty<TemplateSettingsField>(), false, "tips", true),
            new TemplateSettingsGroup("identity-" + tab, "生成身份", System.Array.Empty<TemplateSettingsField>(), false, "identity", true),
        };
    }

    /// <summary>
    /// Array order is the on-screen order of tabs, groups and fields. Groups with empty field
    /// arrays, such as observe, imprint and sec, still appear and carry only their string tag; some
    /// tags repeat, like summary on every tab. In obs, the three optional size keys with their
    /// hidden set ids are spliced between ob.z and ob.ex. ToArray materializes each concatenated
    /// sequence once, and the whole tree is created a single time and returned to every caller.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } =
        new("Design.CookieCutter", new TemplateSettingsTab[]
    {
        new("shape", "外形与款式", Top("shape").Concat(new TemplateSettingsGroup[]
        {
            new("style", "候选预设与结构", new[]
            {
                new TemplateSettingsField("preset", TemplateSettingsEditor.Default, IsHidden: true),
                new TemplateSettingsField("mt", TemplateSettingsEditor.Default, ChoiceLabels: StructureLabels, CompactChoices: true),
            }, false, "preset", true),
            new("src", "外框来源", new[]
            {
                new TemplateSettingsField("o.src", TemplateSettingsEditor.Default, ChoiceLabels: OuterSourceLabels, CompactChoices: true),
                new TemplateSettingsField("o.lib", TemplateSettingsEditor.Default, IsHidden: true),
                new TemplateSettingsField("o.draw", TemplateSettingsEditor.Default, IsHidden: true),
                new TemplateSettingsField("o.svg", TemplateSettingsEditor.Default, IsHidden: true),
            }, false, "outer-source", false),
            new("size", "目标切出尺寸", new[]
            {
                new TemplateSettingsField("o.L", TemplateSettingsEditor.Default),
                new TemplateSettingsField("o.W", TemplateSettingsEditor.Default),
                new TemplateSettingsField("o.H", TemplateSettingsEditor.Default),
                new TemplateSettingsField("o.lock", TemplateSettingsEditor.Default),
                new TemplateSettingsField("o.rot", TemplateSettingsEditor.Default),
            }, false, "size-readout", false),
            new("form", "外形参数", Optionals("o.k", "o.n", "o.rt", "o.rv", "o.rc", "o.amp", "o.pitch").ToArray(), true, null, false),
            new("observe", "观察与参考", System.Array.Empty<TemplateSettingsField>(), false, "observe", false),
            new("summary-shape", "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", true),
        }).ToArray()),
        new("art", "图案与文字", Top("art").Concat(new TemplateSettingsGroup[]
        {
            new("inner", "印纹来源与内容", new[]
            {
                new TemplateSettingsField("i.src", TemplateSettingsEditor.Default, ChoiceLabels: InnerSourceLabels, CompactChoices: true),
                new TemplateSettingsField("i.set", TemplateSettingsEditor.Default, IsHidden: true),
                new TemplateSettingsField("i.items", TemplateSettingsEditor.Default, IsHidden: true),
                new TemplateSettingsField("i.svg", TemplateSettingsEditor.Default, IsHidden: true),
            }, false, "inner-source", false),
            new("place", "印纹整体位置与缩放", new[]
            {
                new TemplateSettingsField("i.dx", TemplateSettingsEditor.Default),
                new TemplateSettingsField("i.dy", TemplateSettingsEditor.Default),
                new TemplateSettingsField("i.sc", TemplateSettingsEditor.Default),
                new TemplateSettingsField("i.rot", TemplateSettingsEditor.Default),
            }, false, null, false),
            new("text", "文字", new[]
            {
                new TemplateSettingsField("t.s", TemplateSettingsEditor.Default),
                new TemplateSettingsField("t.f", TemplateSettingsEditor.Default, ChoiceLabels: FontLabels, CompactChoices: true),
                new TemplateSettingsField("t.h", TemplateSettingsEditor.Default),
                new TemplateSettingsField("t.x", TemplateSettingsEditor.Default),
                new TemplateSettingsField("t.y", TemplateSettingsEditor.Default),
                new TemplateSettingsField("t.rot", TemplateSettingsEditor.Default),
            }, false, "text-readout", false),
            new("stroke", "印纹线宽、凸出与边余", new[]
            {
                new TemplateSettingsField("k.w", TemplateSettingsEditor.Default),
                new TemplateSettingsField("k.d", TemplateSettingsEditor.Default),
                new TemplateSettingsField("k.m", TemplateSettingsEditor.Default),
            }, false, "stroke-readout", false),
            new("trace", "描摹参考图（只在 2D 画布显示，不进入制造路径）", new[]
            {
                new TemplateSettingsField("tr.use", TemplateSettingsEditor.Default),
                new TemplateSettingsField("tr.keep", TemplateSettingsEditor.Default),
                new TemplateSettingsField("tr", TemplateSettingsEditor.Default, IsHidden: true),
            }, true, "trace-readout", false),
            new("imprint", "印迹预览与工作面", System.Array.Empty<TemplateSettingsField>(), false, "imprint-readout", false),
            new("summary-art", "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", true),
        }).ToArray()),
        new("mold", "模具与配合", Top("mold").Concat(new TemplateSettingsGroup[]
        {
            new("cutter", "外切模", new[]
            {
                new TemplateSettingsField("c.H", TemplateSettingsEditor.Default),
                new TemplateSettingsField("c.tw", TemplateSettingsEditor.Default),
                new TemplateSettingsField("c.te", TemplateSettingsEditor.Default),
                new TemplateSettingsField("c.hb", TemplateSettingsEditor.Default),
                new TemplateSettingsField("c.g", TemplateSettingsEditor.Default),
                new TemplateSettingsField("c.hg", TemplateSettingsEditor.Default),
            }, false, "cutter-readout", false),
            new("stamp", "压印器与配合", new[]
            {
                new TemplateSettingsField("k.c", TemplateSettingsEditor.Default),
                new TemplateSettingsField("k.tb", TemplateSettingsEditor.Default),
                new TemplateSettingsField("k.hd", TemplateSettingsEditor.Default),
                new TemplateSettingsField("k.hh", TemplateSettingsEditor.Default),
                new TemplateSettingsField("k.rr", TemplateSettingsEditor.Default),
            }, false, "fit-readout", false),
            new("mat", "目标材料与诊断位置（参考，不打印）", new[]
            {
                new TemplateSettingsField("m.use", TemplateSettingsEditor.Default),
                new TemplateSettingsField("m.src", TemplateSettingsEditor.Default, ChoiceLabels: SourceLabels),
                new TemplateSettingsField("m.D", TemplateSettingsEditor.Default),
                new TemplateSettingsField("m.eD", TemplateSettingsEditor.Default),
                new TemplateSettingsField("m.Bauto", TemplateSettingsEditor.Default),
                new TemplateSettingsField("m.B", TemplateSettingsEditor.Default),
            }, false, "mat-readout", false),
            new("sup", "承托面（参考，不打印）", new[]
            {
                new TemplateSettingsField("sp.use", TemplateSettingsEditor.Default),
                new TemplateSettingsField("sp.src", TemplateSettingsEditor.Default, ChoiceLabels: SourceLabels),
                new TemplateSettingsField("sp.z", TemplateSettingsEditor.Default),
                new TemplateSettingsField("sp.ez", TemplateSettingsEditor.Default),
            }, false, null, false),
            new("proc", "切压过程（四阶段）", new[]
            {
                new TemplateSettingsField("mv.zc", TemplateSettingsEditor.Default),
                new TemplateSettingsField("mv.sx", TemplateSettingsEditor.Default),
                new TemplateSettingsField("mv.sy", TemplateSettingsEditor.Default),
                new TemplateSettingsField("mv.ex", TemplateSettingsEditor.Default),
                new TemplateSettingsField("mv.ey", TemplateSettingsEditor.Default),
                new TemplateSettingsField("mv.lift", TemplateSettingsEditor.Default),
            }, false, "path-readout", false),
            new("obs", "刚性障碍与手部占位（参考，不打印）", new[]
            {
                new TemplateSettingsField("ob.use", TemplateSettingsEditor.Default),
                new TemplateSettingsField("ob.src", TemplateSettingsEditor.Default, ChoiceLabels: SourceLabels),
                new TemplateSettingsField("ob.x", TemplateSettingsEditor.Default),
                new TemplateSettingsField("ob.y", TemplateSettingsEditor.Default),
                new TemplateSettingsField("ob.z", TemplateSettingsEditor.Default),
            }.Concat(Optionals("ob.w", "ob.h", "ob.d"))
                .Concat(new TemplateSettingsField[]
            {
                new("ob.ex", TemplateSettingsEditor.Default),
                new("ob.ey", TemplateSettingsEditor.Default),
                new("ob.ez", TemplateSettingsEditor.Default),
                new("hd.use", TemplateSettingsEditor.Default),
            }).ToArray(), true, "refs-readout", false),
            new("status", "软件几何检查（自动；八层分开报告，不合成总绿灯）", new[]
            {
                new TemplateSettingsField("id.log", TemplateSettingsEditor.Default, IsHidden: true),
                new TemplateSettingsField("res.lost", TemplateSettingsEditor.Default, IsHidden: true),
            }, false, "status-readout", false),
            new("sec", "剖面（真实材料截面）", System.Array.Empty<TemplateSettingsField>(), true, "section-readout", false),
            new("out", "输出（打印）姿态与设备", new[]
            {
                new TemplateSettingsField("out.cpose", TemplateSettingsEditor.Default, ChoiceLabels: CutterPoseLabels, CompactChoices: true),
                new TemplateSettingsField("out.spose", TemplateSettingsEditor.Default, ChoiceLabels: StampPoseLabels, CompactChoices: true),
                new TemplateSettingsField("out.rot", TemplateSettingsEditor.Default),
            }, true, "pose-readout", false),
            new("ck", "软件检查记录（可选链接）", Record("ck").ToArray(), true, "ck-record", false),
            new("pr", "更多：实际打印记录（可选链接）", Record("pr").ToArray(), true, "pr-record", false),
            new("as", "更多：实际切割／压印／脱模记录（可选链接）", Record("as").ToArray(), true, "as-record", false),
            new("ev", "更多：用途／清洁／接触条件记录（可选链接）", Record("ev").ToArray(), true, "ev-record", false),
            new("summary-mold", "成品摘要", System.Array.Empty<TemplateSettingsField>(), false, "summary", true),
        }).ToArray()),
    });

    /// <summary>Tab that holds the base key of a parameter id.</summary>
    public static string TabOf(string parameterId) => Definition.Locate(CookieCutterTemplateDefinition.BaseOf(parameterId)).Item1;

    /// <summary>
    /// Like TabOf, reduces the id with CookieCutterTemplateDefinition.BaseOf before calling Locate,
    /// so ids sharing a base key report the same result; this returns the second item of Locate's
    /// tuple.
    /// </summary>
    public static string GroupOf(string parameterId) => Definition.Locate(CookieCutterTemplateDefinition.BaseOf(parameterId)).Item2;
}
