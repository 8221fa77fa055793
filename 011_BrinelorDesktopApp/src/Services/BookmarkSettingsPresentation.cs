/*
 * Builds a fixed description of the bookmark design's settings screen: three tabs of groups that
 * list parameter keys, editor kinds and display labels for choice values. Every tab opens with the
 * same three field-less groups from Top. The mold tab ends with four record groups that Record
 * assembles from key lists held on BookmarkTemplateDefinition. Everything is built once during
 * static initialization, and TabOf and GroupOf answer lookups against the finished Definition.
 */
using System;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

public static class BookmarkSettingsPresentation
{
    /// <summary>
    /// Produces the trailing fields shared by one record kind, used as the last part of each Record
    /// list.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<TemplateSettingsField> Hidden(string kind)
    {
        // The kind's ".st" key comes first. It uses the same positional form, with the final flag
        // set to true, that appears on keys like "preset" and "batch.src" in Definition.
        var list = new System.Collections.Generic.List<TemplateSettingsField>{new(kind + ".st", TemplateSettingsEditor.Default, 4, null, false, null, false, true)};
        // One key per suffix follows, in suffix order. For kind "ck" that gives "ck.st", then
        // "ck." joined with each entry of RecordHiddenSuffixes.
        list.AddRange(BookmarkTemplateDefinition.RecordHiddenSuffixes.Select(s => new TemplateSettingsField(kind + "." + s, TemplateSettingsEditor.Default, 4, null, false, null, false, true)));
        return list;
    }

    /// <summary>
    /// Record uses this for content keys. It sets the multiline editor and passes the same
    /// ChoiceColumns value of 4 that other fields pass positionally.
    /// </summary>
    private static TemplateSettingsField Multi(string key) => new(key, Editor: TemplateSettingsEditor.MultilineText, ChoiceColumns: 4);

    /// <summary>
    /// Assembles one record group's fields in a fixed order: an optional material choice, then the
    /// kind's text keys, then the Hidden keys.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<TemplateSettingsField> Record(string kind)
    {
        var list = new System.Collections.Generic.List<TemplateSettingsField>();
        // Only the "pr" record gets a leading material choice labelled by MaterialLabels. Every
        // other kind adds nothing at this step.
        list.AddRange(kind == "pr" ? new[] { new TemplateSettingsField("pr.mat", ChoiceLabels: MaterialLabels) } : Array.Empty<TemplateSettingsField>());
        // The prefix test includes the dot and is ordinal, so kind "pr" takes "pr.x" but not a key
        // whose name only begins with the same letters. Keys also present in RecordContentKeys
        // become multiline fields through Multi, and the rest become plain fields. The order
        // follows RecordTextKeys.
        list.AddRange(BookmarkTemplateDefinition.RecordTextKeys.Where(k=>k.StartsWith(kind+".",StringComparison.Ordinal)).Select(k=>BookmarkTemplateDefinition.RecordContentKeys.Contains(k)?Multi(k):new TemplateSettingsField(k)));
        // The ".st" and suffix keys always come after the text keys.
        list.AddRange(Hidden(kind));
        return list;
    }

    /// <summary>
    /// Supplies the three groups that open every tab, before that tab's own groups.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<TemplateSettingsGroup> Top(string tab)
    {
        // Each group id carries the tab name ("issues-shape", "issues-art", "issues-mold"), so the
        // three copies stay distinct. The readout key ("issues", "tips", "identity") is the same
        // in every tab. None of these groups lists any fields.
        return new TemplateSettingsGroup[]
        {
            new("issues-"+tab,"需要处理",Array.Empty<TemplateSettingsField>(),false,"issues",true),
            new("tips-"+tab,"提示（不阻止）",Array.Empty<TemplateSettingsField>(),false,"tips",true),
            new("identity-"+tab,"生成身份",Array.Empty<TemplateSettingsField>(),false,"identity",true)
        };
    }

    /// <summary>
    /// Maps each stored choice value to the label shown to the user. The same pattern holds for
    /// every dictionary below.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "薄片书签", ["S02"] = "牌头插片", ["S03"] = "U 槽夹页"
    };
    private static readonly System.Collections.Generic.Dictionary<string, string> EndLabels = new() { ["rrect"]="圆角长片", ["round"]="圆头长片" };
    private static readonly System.Collections.Generic.Dictionary<string, string> HeadLabels = new() { ["rrect"]="圆角矩形", ["cloud"]="云朵", ["ticket"]="票券", ["flower"]="花形" };
    private static readonly System.Collections.Generic.Dictionary<string, string> PolarityLabels = new() { ["pos"]="凸字", ["neg"]="凹字" };
    private static readonly System.Collections.Generic.Dictionary<string, string> FontLabels = new() { ["sans"]="内置黑体", ["serif"]="内置宋体" };
    private static readonly System.Collections.Generic.Dictionary<string, string> HeightLabels = new() { ["auto"]="自动适配", ["manual"]="手动" };
    private static readonly System.Collections.Generic.Dictionary<string, string> DirectionLabels = new() { ["l90"]="沿长轴（由下向上读）", ["l270"]="沿长轴（由上向下读）", ["top"]="顶部横排" };
    private static readonly System.Collections.Generic.Dictionary<string, string> LayoutLabels = new() { ["c"]="居中", ["lr"]="左右图文", ["tb"]="图上字下" };
    private static readonly System.Collections.Generic.Dictionary<string, string> ArtSourceLabels = new() { ["lib"]="基础图案", ["draw"]="自绘", ["svg"]="导入 SVG" };
    private static readonly System.Collections.Generic.Dictionary<string, string> SourceLabels = new() { ["demo"]="示例", ["meas"]="用户提供的测量", ["unk"]="存在但尺寸未知", ["unrec"]="来源未记录／待确认" };
    private static readonly System.Collections.Generic.Dictionary<string, string> PoseLabels = new() { ["flat"]="背面贴床", ["edge"]="侧立", ["stand"]="竖立" };
    /// <summary>
    /// Record("pr") reads MaterialLabels while Definition is being initialized. Static initializers
    /// run in textual order, so these maps must stay declared above Definition or the choice fields
    /// would receive null.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> MaterialLabels = new() { ["PLA"]="PLA", ["PETG"]="PETG", ["ASA"]="ASA", ["TPU"]="TPU", ["other"]="其他" };

    /// <summary>
    /// Each tab's groups are Top(tab) followed by its own groups, so the shared three always come
    /// first and a summary group comes last. Most choice fields use the positional form, with a
    /// label map and true in fifth place. "t1.dir" and "pg.src" pass only ChoiceLabels by name and
    /// leave the other arguments at their defaults. The four groups before the mold summary ("ck",
    /// "pr", "fit", "us") take their fields from Record with a matching kind.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.Bookmark",
        new TemplateSettingsTab[]
        {
            new("shape", "款式与尺寸", Top("shape").Concat(new TemplateSettingsGroup[]{
            new("style","结构（三种基础结构；每种一个 body）",new[]{new TemplateSettingsField("style",TemplateSettingsEditor.Default,4,StyleLabels,true)},false,"style-readout",false),
            new("len","总长（含牌头与尾端；默认推荐不超过 90，不是限制）",new[]{new TemplateSettingsField("b.L")},false,"len-readout",false),
            new("slip","长片（端部都在总长内完成）",new[]{new TemplateSettingsField("b.end",TemplateSettingsEditor.Default,4,EndLabels,true),new TemplateSettingsField("b.W"),new TemplateSettingsField("b.rc")},false,"slip-readout",false),
            new("plaque","牌头（留在书页外的厚区）",new[]{new TemplateSettingsField("q.sh",TemplateSettingsEditor.Default,4,HeadLabels,true),new TemplateSettingsField("q.W"),new TemplateSettingsField("q.H"),new TemplateSettingsField("q.rc"),new TemplateSettingsField("q.nt")},false,"plaque-readout",false),
            new("rod","插片／外框杆",new[]{new TemplateSettingsField("s.W"),new TemplateSettingsField("b.rt")},false,"rod-readout",false),
            new("preset","候选预设（换预设先列出变化）",new[]{new TemplateSettingsField("preset",TemplateSettingsEditor.Default,4,null,false,null,false,true)},false,"preset",true),
            new("sum","成品摘要 · 状态分开",Array.Empty<TemplateSettingsField>(),false,"summary",true)}).ToArray()),
            new("art", "文字与图案", Top("art").Concat(new TemplateSettingsGroup[]{
            new("name","姓名／短句（真实字形轮廓）",new[]{new TemplateSettingsField("t1.on"),new TemplateSettingsField("t1.s"),new TemplateSettingsField("t1.f",TemplateSettingsEditor.Default,4,FontLabels,true),new TemplateSettingsField("t1.am",TemplateSettingsEditor.Default,4,HeightLabels,true),new TemplateSettingsField("t1.h"),new TemplateSettingsField("t1.hmin"),new TemplateSettingsField("t1.hcap"),new TemplateSettingsField("t1.sp"),new TemplateSettingsField("batch.src",TemplateSettingsEditor.Default,4,null,false,null,false,true)},false,"name-readout",false),
            new("lay","方向与构图",new[]{new TemplateSettingsField("t1.dir",ChoiceLabels:DirectionLabels),new TemplateSettingsField("b.tz"),new TemplateSettingsField("lay",TemplateSettingsEditor.Default,4,LayoutLabels,true),new TemplateSettingsField("t1.dx"),new TemplateSettingsField("t1.dy")},true,"lay-readout",false),
            new("pat","图案（基础图案／自绘／导入 SVG 可以混用）",new[]{new TemplateSettingsField("i.on"),new TemplateSettingsField("i.src",TemplateSettingsEditor.Default,4,ArtSourceLabels,true),new TemplateSettingsField("i.lib",TemplateSettingsEditor.Default,4,null,false,null,false,true),new TemplateSettingsField("i.items",TemplateSettingsEditor.Default,4,null,false,null,false,true),new TemplateSettingsField("i.svg",TemplateSettingsEditor.Default,4,null,false,null,false,true),new TemplateSettingsField("i.dx"),new TemplateSettingsField("i.dy"),new TemplateSettingsField("i.sc"),new TemplateSettingsField("i.rot"),new TemplateSettingsField("k.w")},true,"art-source",false),
            new("batch","批量名单（一行一个独立书签实例）",Array.Empty<TemplateSettingsField>(),true,"batch",true),
            new("trace","描摹参考图（位图只作描摹底图，不进入制造几何）",new[]{new TemplateSettingsField("tr.use"),new TemplateSettingsField("tr.keep"),new TemplateSettingsField("tr",TemplateSettingsEditor.Default,4,null,false,null,false,true)},true,"trace-readout",false),
            new("view","内容排版（解释图，不是打印件）",Array.Empty<TemplateSettingsField>(),true,"art-view",false),
            new("sum-art","成品摘要 · 状态分开",Array.Empty<TemplateSettingsField>(),true,"summary",true)}).ToArray()),
            new("mold","夹页与细节", Top("mold").Concat(new TemplateSettingsGroup[]{
            new("thin","薄厚与过渡（真实斜坡，不是台阶）",new[]{new TemplateSettingsField("b.ts"),new TemplateSettingsField("q.th"),new TemplateSettingsField("q.lam"),new TemplateSettingsField("q.ov")},false,"thin-readout",false),
            new("slot","U 槽与中心舌（U 槽是平面内的侧向缝，不是可夹纸厚）",new[]{new TemplateSettingsField("u.T"),new TemplateSettingsField("u.G"),new TemplateSettingsField("u.Ls"),new TemplateSettingsField("u.gr"),new TemplateSettingsField("u.rc"),new TemplateSettingsField("u.tr"),new TemplateSettingsField("u.amin"),new TemplateSettingsField("u.tmin")},true,"slot-readout",false),
            new("hole","可选顶孔（S01）",new[]{new TemplateSettingsField("hl.on"),new TemplateSettingsField("hl.d"),new TemplateSettingsField("hl.y")},true,"hole-readout",false),
            new("relief","凸／凹字与边框（真实切除或加高）",new[]{new TemplateSettingsField("k.pol",TemplateSettingsEditor.Default,4,PolarityLabels,true),new TemplateSettingsField("k.h"),new TemplateSettingsField("k.d"),new TemplateSettingsField("k.rmin"),new TemplateSettingsField("q.m"),new TemplateSettingsField("bd.on"),new TemplateSettingsField("bd.w"),new TemplateSettingsField("bd.i")},true,"relief-readout",false),
            new("ref","页面参考（有限矩形纸层；刚性局部模型，不是书本仿真）",new[]{new TemplateSettingsField("pg.use"),new TemplateSettingsField("pg.show"),new TemplateSettingsField("pg.src",ChoiceLabels:SourceLabels),new TemplateSettingsField("pg.Gz"),new TemplateSettingsField("pg.D"),new TemplateSettingsField("pg.zb"),new TemplateSettingsField("pg.dx"),new TemplateSettingsField("pg.pu"),new TemplateSettingsField("pg.pl"),new TemplateSettingsField("pg.x0"),new TemplateSettingsField("pg.x1"),new TemplateSettingsField("pg.y0"),new TemplateSettingsField("pg.E"),new TemplateSettingsField("pg.eG"),new TemplateSettingsField("pg.ez"),new TemplateSettingsField("pg.ed"),new TemplateSettingsField("pg.ex")},true,"ref-readout",false),
            new("proc","插入过程（进度 0—40 接近、40—60 到位保持、60—100 退出）",new[]{new TemplateSettingsField("mv.g")},true,"proc-readout",false),
            new("status","软件结构检查（自动；分层报告，不合成总绿灯）",new[]{new TemplateSettingsField("id.log",TemplateSettingsEditor.Default,4,null,false,null,false,true),new TemplateSettingsField("res.lost",TemplateSettingsEditor.Default,4,null,false,null,false,true)},false,"status-readout",false),
            new("out","本次输出姿态与设备（推荐姿态是候选，待切片确认）",new[]{new TemplateSettingsField("out.pose",TemplateSettingsEditor.Default,4,PoseLabels,true),new TemplateSettingsField("out.rot")},true,"pose-readout",false),
            new("ck","软件结构／几何检查记录（当时的结论与条件快照）",Record("ck").ToArray(),true,"ck-record",false),
            new("pr","实际打印记录（可选链接）",Record("pr").ToArray(),true,"pr-record",false),
            new("fit","实际插页／取出观察（可选链接）",Record("fit").ToArray(),true,"fit-record",false),
            new("us","S03 夹持／反复使用及书页影响（可选链接）",Record("us").ToArray(),true,"us-record",false),
            new("sum-mold","成品摘要 · 状态分开",Array.Empty<TemplateSettingsField>(),true,"summary",true)}).ToArray())
        });

    /// <summary>
    /// Runs Locate on Definition and keeps the first item of the returned tuple.
    /// </summary>
    public static string TabOf(string parameterId) => Definition.Locate(parameterId).Item1;
    /// <summary>
    /// Makes its own Locate call, separate from TabOf, so a caller that needs both the tab and the
    /// group performs two lookups.
    /// </summary>
    public static string GroupOf(string parameterId) => Definition.Locate(parameterId).Item2;
}
