/*
 * Holds every status, fix-suggestion and output phrase as ordered key/value pairs and looks them
 * up by key. Keys starting with bms feed the status rows, bmf feed fix suggestions and bmo feed
 * the output and device lines. Table is an ordinal dictionary built from Phrases, and T reads from
 * it and formats with the invariant culture. A duplicate key in Phrases would make ToDictionary
 * throw during static initialization, so every key must be unique.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

// 五轴账本月单（§7.3 在规范 `#32`；`bookmark-status-lexicon.test.mjs`）。
// 固定文本（审查残留 13，规范 §11）：取值共存层三词、过程位置静态说明、有限矩形页段与正式输出；
// `{N}` 一律走本类 `Phrases`，**禁止**在调用点再拼一份占位语法（§9.3 `L`）。
//
// **怎么写** 只承载文本本身（规范 §7.6 `R`「原文按钮 + **结构化格式规则**」——`%` 行距与二位小数不是配方，
// 而是 `string.Format(InvariantCulture, "{0:0.##}%", value)`；不得塞进月单模块）。
public static class BookmarkStatusText {
    // `string.Format` 用 `InvariantCulture`，不随默认区域设置变化。
    public static string T(string key, params object[] args) {
        // A null key throws ArgumentNullException, and an unknown key throws KeyNotFoundException
        // from the indexer. Without arguments the raw text is returned unformatted, placeholders
        // included. With arguments, for example T("bms.partial", "A、B") gives "部分（A、B）". A
        // placeholder index beyond the arguments throws FormatException.
        ArgumentNullException.ThrowIfNull(key);
        var format = Table[key];
        return args is { Length: > 0 } ? string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args) : format;
    }

    // key:原文（**无 locale**，规范 `#32`「不输出中文月单外的默认文本 key」）；`T` 是格式化入口。
    public static IReadOnlyList<(string Key, string Value)> Phrases { get; } = [
        // 多处模板的一体原文（规范 §7.6 `R`）：项头「实体未生成」＝ `geom.Why` 标题与 `str…` 行的
        // `fallback` 共用此一句。
        ("bms.noSolid", "实体未生成"),
        ("bms.geom.word", "部分（{0}提示）"),
        ("bms.geom.why", "一个连续 body {0} mm"),
        ("bms.partial", "部分（{0}）"),
        ("bms.tex.blank", "成立（空白内容合法）"),
        ("bms.str.slip", "一片连续长薄板"),
        ("bms.str.neck", "根部实测 ≈{0} mm"),
        ("bms.str.slot", "；直侧条 {0}；尾部留量 {1}；舌尖空隙 {2}（自由端不焊回尾框）"),
        ("bms.model.off", "页面参考未采用（用途未核对）"),
        ("bms.off", "未核对"),
        ("bms.path.off.why", "结构已检查，插页用途未核对"),
        ("bms.model.unk", "已采用但数据不足"),
        ("bms.tgt.unk", "已保留／未核验"),
        ("bms.path.unk.why", "旧值休眠，不给确定结论"),
        ("bms.model.page", "{0}刚性页面（有限矩形纸层）{1}"), // {0} 示例/测量 {1} 局部已知（范围外未核对）
        ("bms.model.demo", "示例"),
        ("bms.model.meas", "测量"),
        ("bms.model.part", " · 局部已知（范围外未核对）"),
        ("bms.tgt.none", "—"),
        ("bms.path.none", "未核对（没有已检查的关系行）"),
        // 规范 `#32` 只标**当前内置手机型号**为资料话名义范围；自定义设备名不得借用型号名（§7.1）。
        ("bms.clip.unk", "结构未成立：夹页用途未确认"),
        ("bms.device.m100", "当前机型 · 名义 {0}"),
        ("bms.device", "当前设备 · {0}"),
        // 句子原文（规范 §7.3 #32）。
        ("bms.mfg.why", "{0}：{1} {2} mm"),
        ("bms.mfg.def90", "超默认 90（合法）；"),
        ("bms.mfg.default", "默认 ≤ 90；"),
        ("bms.mfg.fit", "当前设备放得下"),
        ("bms.mfg.out", "当前设备放不下"),
        ("bms.ck.why", "{0}（软件记录不计为实物）"),
        ("bms.real.item", "{0}：{1}"),
        ("bms.real.tail", "。实际插入、夹持、边缘触感、压痕与耐久都待实物验证"),
        ("bms.recheck", "按当前规则与检查口径重新校验不通过：{0}"),
        ("bms.recheck.none", "当前参数不能生成"),
        ("bms.recheck.same", "实体照常生成、签名一致（生成身份一致）；用途检查不通过，不能作为当前有效结果输出"),
        // §7.3 #32 / 技能书 §19.2 文案（原文，不得二体拆分）。
        ("bmf.autoHeight", "改为自动适配字高（比例不变，显示实际字高）"),
        ("bmf.height", "手动字高改为 {0} mm"),
        ("bmf.artScale", "图案缩放改为 {0}%（等比）"),
        ("bmf.headW", "牌头宽改为 {0} mm"),
        ("bmf.headH", "牌头高改为 {0} mm"),
        ("bmf.slipW", "薄片宽改为 {0} mm"),
        ("bmf.holeOff", "关闭顶孔"),
        ("bmf.neg", "字图改为浅刻（页间区默认）"),
        ("bmf.top", "文字改为顶部横排"),
        ("bmf.ov2", "平面搭接改为 2 mm（插片上端进入牌头）"),
        ("bmf.ov4", "平面搭接改为 4 mm"),
        ("bmf.ovHead", "平面搭接改为 {0} mm（牌头高）"),
        // 上下同义 = **一条可执行项**有上下两端（规范 §7.6，技能书 §19.2）；二词不得吸成「下同」。
        ("bmf.hcapUp", "自动字高上限改为 {0} mm（等于下限）"),
        ("bmf.hminDown", "自动字高下限改为 {0} mm（等于上限）"),
        ("bmf.rodW18", "插片／杆宽改为 18 mm"),
        ("bmf.pos", "字图改为凸字（不再切根部）"),
        ("bmf.artUp", "图案上移 3 mm"),
        ("bmf.textUp", "文字上移 3 mm"),
        ("bmf.depth", "刻深改为 {0} mm（残厚＝支持条件 {1}）"),
        ("bmf.th", "牌头厚改为 {0} mm"),
        ("bmf.ts", "薄厚改为 {0} mm"),
        ("bmf.tongue", "中心舌宽改为 {0} mm（侧条＝下限 {1}）"),
        ("bmf.rodW", "杆宽改为 {0} mm（侧条＝下限 {1}）"),
        ("bmf.slotLs", "槽纵向范围改为 {0} mm（尾部留量＝下限 {1}）"),
        ("bmf.length", "总长改为 {0} mm（不缩槽）"),
        ("bmf.slotLsDefault", "槽纵向范围改为默认 {0} mm"),
        ("bmf.slotRc0", "槽空区圆角改为 0（解析基准）"),
        ("bmf.tongueRc0", "舌尖圆角改为 0"),
        ("bmf.lengthPlain", "总长改为 {0} mm"),
        ("bmf.holeY", "孔心距顶改为 {0} mm"),
        ("bmf.lineThin", "把「{0}」线宽 {1} → {2} mm…"),
        ("bmf.gap.ts", "按当前页间净距：薄厚改为 {0} mm（上方留 {1}，本模板候选）"),
        ("bmf.gap.depth", "按当前过渡起点：插入深度改为 {0} mm（厚区留在页外；只改参考位姿）"),
        ("bmf.pgOff", "明确不再采用页面参考：按裸件继续；用途写未核对，不是通过（原值保留）"),
        ("bmf.verified", "已按完整组合复核"),
        ("bmf.verifiedRest", "已消除此项；仍有 {0} 项需另处理"),
        ("bmf.envelope", "；包络 {0} → {1}{2}"),
        ("bmf.envelope90", "（超默认推荐 90，不是限制）"),
        ("bmo.lead", "当前有效"),
        // 五分支句子原文（规范 §7.3 #32；含分号、换号、容差与横杠不得另拆）。
        ("bmo.ok", "{0} · 本次姿态 {1} mm · 可输出"),
        ("bmo.limit", "制造限制：本次输出姿态 {0}（打印高度 {1}）超出 {2}{3}"),
        ("bmo.limit.slice", " · 不能按此设备切片"),
        ("bmo.limit.export", " · 可导出模型，但该设备放不下"),
        ("bmo.status", " · {0}"),
        ("bmo.def90", " · 超默认推荐 90（合法，照常输出）"),
        ("bmo.real", " · 实物（打印、插页、取出与夹持）待验证"),
        ("bmo.bad", "{0}：不能确认尺寸与设备资格 · 不输出"),
        ("bmo.pending", "{0} · 不输出"),
        ("bmo.advice.row", "{0}：悬空下表面 {1} mm² · 贴床 {2} mm²{3}{4}"),
        ("bmo.pose.flat", "背面贴床"),
        ("bmo.pose.edge", "侧立"),
        ("bmo.pose.stand", "竖立"),
        ("bmo.advice.noBed", "（只有线／点接触床面：不作推荐）"),
        ("bmo.advice.rec", " · 候选推荐"),
        ("bmo.advice", "推荐姿态候选：{0}（待切片确认；只说明几何支撑影响）"),
        ("bmo.envelope", "本次包络 {0} mm · {1}"),
        ("bmo.envelope.fit", "放得下"),
        ("bmo.envelope.out", "放不下（阻止该设备切片；仍可保存与普通导出）"),
        ("bmo.group", "本次输出姿态与设备（推荐姿态是候选，待切片确认）"),
        ("bmo.note", "先按本次姿态与转角真实旋转全部顶点再取包络（不交换尺寸数组，也不转相机）；未切片不写“无需支撑”、耗材或时长。薄片、舌片翘曲和接触边属于原生切片与实物待验。"),
        ("bmo.refs", "只有 body 进入生产模型：书页、开合示意、描摹图、尺寸线、过程位置与批量表格不输出、不计入包络"),
        ("bmo.fileName", "书签"),
    ];

    /// <summary>
    /// Static initializers run in textual order, and the Phrases backing field is declared above,
    /// so it is already set here. If this field were moved above Phrases, ToDictionary would
    /// receive null and the type initializer would fail.
    /// </summary>
    private static readonly Dictionary<string, string> Table =
        Phrases.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
}
