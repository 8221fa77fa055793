/*
 * Holds the fixed tables behind the toothbrush rack template: groups of check codes, a
 * parameter-descriptor lookup built from the template definition, fix and mode-switch sentences,
 * the derived-key list, the main message and label table, and the storage for a keyed model cache.
 * Every field is static readonly, so each is assigned once, when the class is first used, and the
 * initializers that read ToothbrushRackTemplateDefinition run at that point. The sentence tables
 * share one key scheme: a code names its base text, a ".2"/".3"/".4" suffix names an alternative
 * wording, and FixPhrases puts "Fix." in front of the same code. The texts use numbered
 * composite-format placeholders, so arguments are matched by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>
/// 牙刷收纳架的语义层：表现字段、派生字段、修复 / 换算句与说明短语。
/// </summary>
public static partial class ToothbrushRackParameterResolver
{
    #region 归因与说明入口码

    /// <summary>
    /// Ordered list of codes grouped under the pass category, covering hole passage, cell width,
    /// ring fit, tail and segment-measurement checks. Each of the 14 codes has a base entry of the
    /// same name in Phrases, so a code added here needs a matching text there. C-TBR-RING-FIT also
    /// appears in DrawableStructure, which means membership in these groups can overlap.
    /// </summary>
    static readonly IReadOnlyList<string> PassCodes = ["C-TBR-PASS-TIGHT", "C-TBR-CELL-NARROW", "C-TBR-RING-FIT", "C-TBR-TAIL-TIGHT", "C-TBR-TAIL-FALL", "C-TBR-GUIDE-BIG", "C-TBR-TAIL-BIG", "C-TBR-SEC-CORNER", "C-TBR-SEG-PAIR", "C-TBR-SEG-ORDER", "C-TBR-HOLE-NEED-MEASURE", "C-TBR-TAIL-SEG-PAIR", "C-TBR-TAIL-SEG-ORDER", "C-TBR-TAIL-SEG-BIG"];
    /// <summary>
    /// Four head and pull codes, grouped the same way as PassCodes. Each one has a base text in
    /// Phrases, and each also has a "Fix." entry except C-TBR-HEAD-FRAME.
    /// </summary>
    static readonly IReadOnlyList<string> HeadCodes = ["C-TBR-HEAD-PLATE", "C-TBR-HEAD-FRAME", "C-TBR-HEADS-HIT", "C-TBR-PULL-HIT"];
    /// <summary>
    /// Five water and drainage codes. Each has a base text in Phrases; only C-TBR-DRIP-MISS has no
    /// "Fix." sentence in FixPhrases.
    /// </summary>
    static readonly IReadOnlyList<string> WaterCodes = ["C-TBR-DRAIN-BLOCKED", "C-TBR-CELL-SEALED", "C-TBR-DRIP-MISS", "C-TBR-DRIP-OUT", "C-TBR-TRAY-SHALLOW"];
    /// <summary>
    /// Four tray-fit and lift codes. Each has a base text in Phrases, and C-TBR-LIFT-HIT is the
    /// only one here with no "Fix." sentence.
    /// </summary>
    static readonly IReadOnlyList<string> FitCodes = ["C-TBR-FIT-NONE", "C-TBR-SEAT-SHORT", "C-TBR-SKIRT-FLOOR", "C-TBR-LIFT-HIT"];

    /// <summary>
    /// Unordered set of six structural codes, built for constant-time membership tests. Ordinal
    /// comparison makes the match exact and case-sensitive. If a duplicate were added in the
    /// initializer, HashSet.Add would ignore it without an error. Each code has a base text in
    /// Phrases.
    /// </summary>
    static readonly HashSet<string> DrawableStructure = new(StringComparer.Ordinal)
    {
        "C-TBR-HOLE-WEB", "C-TBR-HOLE-EDGE", "C-TBR-HOLE-WALL", "C-TBR-TAIL-WEB", "C-TBR-RING-FIT", "C-TBR-BAR-THIN",
    };

    #endregion

    #region 表现字段

    /// <summary>
    /// Maps each template parameter Id to its descriptor, with ordinal, case-sensitive keys.
    /// ToDictionary throws if two parameters share an Id. Because this runs inside the type
    /// initializer, such a duplicate makes every later use of this class fail with
    /// TypeInitializationException. The lookup is a snapshot of Definition.Parameters taken at
    /// first use of the class.
    /// </summary>
    static readonly IReadOnlyDictionary<string, TemplateParameterDescriptor> Descriptors
        = ToothbrushRackTemplateDefinition.Definition.Parameters.ToDictionary(p => p.Id, StringComparer.Ordinal);

    #endregion

    #region 修复 / 换算句按变体

    /// <summary>
    /// Repair sentences keyed by "Fix." plus a check code, with a ".n" suffix for each extra
    /// alternative; every such code also has a base text in Phrases. The four lowercase "fix." keys
    /// are different: they are placeholder-free labels for the layout keys W, D, h.px and h.py that
    /// open DerivedKeys. Ordinal comparison keeps "fix." and "Fix." distinct. Placeholders are
    /// positional, so string.Format("外宽改为 {0}", 120) gives "外宽改为 120". Some entries, such as those
    /// with 0.8, 3 or 0.3, carry a literal target value and take no arguments. Any literal brace
    /// would have to be written as {{ or }}.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FixPhrases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["fix.h.px"] = "孔心距",
        ["fix.h.py"] = "排距",
        ["fix.W"] = "外宽",
        ["fix.D"] = "外深",
        ["Fix.C-TBR-COUNT-MAX"] = "牙刷位数改为 4（分隔架 1–4 格）",
        ["Fix.C-TBR-ROWS-NEED-TWO"] = "改为单排",
        ["Fix.C-TBR-LAY-NO-ROOM"] = "外宽改为 {0}",
        ["Fix.C-TBR-LAY-NO-ROOM.2"] = "外深改为 {0}",
        ["Fix.C-TBR-LAY-NO-ROOM.3"] = "改为按孔距推导外形（孔心距 {0}）",
        ["Fix.C-TBR-R-BIG"] = "俯视外圆角改为 {0}",
        ["Fix.C-TBR-HOLE-EDGE"] = "外宽改为 {0}（孔心不变，留边加大）",
        ["Fix.C-TBR-HOLE-EDGE.2"] = "外深改为 {0}（孔心不变，留边加大）",
        ["Fix.C-TBR-HOLE-EDGE.3"] = "端孔缘左右留边改为 {0}（外形随之加大）",
        ["Fix.C-TBR-HOLE-EDGE.4"] = "孔缘前后留边改为 {0}（外形随之加大）",
        ["Fix.C-TBR-HOLE-WEB"] = "{0}改为 {1}（孔径不变）",
        ["Fix.C-TBR-HOLE-WEB.2"] = "改为单排（孔径不变）",
        ["Fix.C-TBR-HEADS-HIT"] = "{0}改为 {1}（取刷途中与相邻牙刷留 ≥ {2}；测量不变）",
        ["Fix.C-TBR-HEADS-HIT.2"] = "{0}改为 {1}（刷头与手柄分开）",
        ["Fix.C-TBR-HEADS-HIT.3"] = "{0} 净格宽改为 {1}",
        ["Fix.C-TBR-PASS-TIGHT"] = "{0} 孔净径改为 {1}（必须通过 {2}＋0.8）",
        ["Fix.C-TBR-PASS-TIGHT.2"] = "{0} 改为按牙刷推导孔径（D＝{1}＋{2}）",
        ["Fix.C-TBR-PASS-TIGHT.3"] = "{0} 总装入余量改为 0.8",
        ["Fix.C-TBR-HEAD-PLATE"] = "导向板顶高改为 {0}（刷头底高出板顶 ≥ {1}）",
        ["Fix.C-TBR-HEAD-PLATE.2"] = "格框顶高改为 {0}（刷头底高出格框顶 ≥ {1}）",
        ["Fix.C-TBR-PULL-HIT"] = "导向板顶高改为 {0}（取刷时尾端先越过板顶＋{1}）",
        ["Fix.C-TBR-PULL-HIT.2"] = "前挡高改为 {0}（取刷时尾端先越过前挡顶＋{1}）",
        ["Fix.C-TBR-CELL-NARROW"] = "外宽改为 {0}（等分后每格加宽）",
        ["Fix.C-TBR-CELL-NARROW.2"] = "{0} 净格宽改为 {1}",
        ["Fix.C-TBR-TAIL-TIGHT"] = "{0} 定位环内径改为 {1}（容纳下定位区内的已测手柄）",
        ["Fix.C-TBR-TAIL-TIGHT.2"] = "尾端定位总余量 δt 改为 1",
        ["Fix.C-TBR-TAIL-TIGHT.3"] = "定位环高改为 {0}（定位环只包住其下的尾端段；不改实测）",
        ["Fix.C-TBR-HOLE-NEED-MEASURE"] = "{0} 重新采用这支牙刷的测量",
        ["Fix.C-TBR-HOLE-NEED-MEASURE.2"] = "{0} 改为手动尺寸（孔净径 {1}、定位环内径 {2}，保持停用测量）",
        ["Fix.C-TBR-HOLE-NEED-MEASURE.3"] = "{0} 改为手动尺寸（定位环内径 {1}，保持停用测量）",
        ["Fix.C-TBR-SEC-CORNER"] = "{0} 不采用这支牙刷的测量，只设计架体（适配标“未核对”，实测值保留）；孔 / 定位环改为手动 {1} / {2}",
        ["Fix.C-TBR-SEC-CORNER.2"] = "{0} 不采用这支牙刷的测量，只设计架体（适配标“未核对”，实测值保留）；定位环改为手动 {1}",
        ["Fix.C-TBR-SEC-CORNER.3"] = "{0} 不采用这支牙刷的测量，只设计架体（适配标“未核对”，实测值保留）",
        ["Fix.C-TBR-SEC-CORNER.4"] = "{0} 改为直接测外接圆直径（dPass {1}）",
        ["Fix.C-TBR-DRAIN-BLOCKED"] = "支脚高改为 {0}",
        ["Fix.C-TBR-GUIDE-LOW"] = "导向板顶高改为 {0}",
        ["Fix.C-TBR-CELL-SEALED"] = "底板排水槽宽改为 3",
        ["Fix.C-TBR-CELL-SEALED.2"] = "外深改为 {0}（定位环前留出排水槽）",
        ["Fix.C-TBR-FIT-NONE"] = "定位单边间隙改为 0.3",
        ["Fix.C-TBR-SEAT-SHORT"] = "定位裙边内缩改为 {0}（底盘上缘承托带加宽）",
        ["Fix.C-TBR-SEAT-SHORT.2"] = "底盘壁厚改为 {0}",
        ["Fix.C-TBR-SKIRT-FLOOR"] = "定位裙边深改为 {0}",
        ["Fix.C-TBR-SKIRT-FLOOR.2"] = "底盘外高改为 {0}（导向板顶高不变，架体相应变矮）",
        ["Fix.C-TBR-TRAY-SHALLOW"] = "底盘外高改为 {0}",
        ["Fix.C-TBR-DRIP-OUT"] = "定位裙边左右内缩改为 {0}",
        ["Fix.C-TBR-DRIP-OUT.2"] = "定位裙边前后内缩改为 {0}",
    };

    /// <summary>
    /// Result sentences for switching between paired input modes: outer size versus pitch (LAY),
    /// per-cell versus equal cells (CELL), manual versus derived holes (HOLE), and per-brush versus
    /// shared values (PER). Each family has success wordings and REJECT wordings; the REJECT texts
    /// say the original mode was kept because the switch could not be represented equivalently.
    /// S-TBR-LAY-REJECT.4 and S-TBR-CELL-REJECT.3 take four arguments in this order: field name,
    /// converted value, range minimum, range maximum. For example, "外宽", 400, 30, 300 reads as 外宽
    /// 400 outside 30–300.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SwitchPhrases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["S-TBR-LAY-OUTER"] = "已换算：外宽 {0}、外深 {1}（孔心不动）",
        ["S-TBR-LAY-PITCH"] = "已换算：孔心距 {0}、排距 {1}（外形与孔心不变）",
        ["S-TBR-LAY-PITCH.2"] = "已换算：孔心距 {0}（外形与孔心不变）",
        ["S-TBR-LAY-PITCH.3"] = "已换算：排距 {0}（外形与孔心不变）",
        ["S-TBR-LAY-PITCH.4"] = "已换算：外形与孔心不变",
        ["S-TBR-LAY-REJECT"] = "当前孔径或留边无效，推导不出外形：已保留“按孔距推导外形”。",
        ["S-TBR-LAY-REJECT.2"] = "固定外形下派生孔心距 {0} 不是正数：按孔距推导不能等价表示，已保留“固定外形”。",
        ["S-TBR-LAY-REJECT.3"] = "固定外形下派生排距 {0} 不是正数：按孔距推导不能等价表示，已保留“固定外形”。",
        ["S-TBR-LAY-REJECT.4"] = "换算后的 {0} {1} 超出本模板范围 {2}–{3}：不能等价表示，已保留原外形依据。",
        ["S-TBR-CELL-EACH"] = "已展开：每格净宽 {0}（外宽不变）",
        ["S-TBR-CELL-EQUAL"] = "已换算：外宽 {0}（各格 {1}）",
        ["S-TBR-CELL-REJECT"] = "当前等分净格宽不是正数：已保留“等分”。",
        ["S-TBR-CELL-REJECT.2"] = "逐格净宽不相等（{0}）：等分不能等价表示，已保留“逐格净宽”；如需等分请先把各格改为相同宽度。",
        ["S-TBR-CELL-REJECT.3"] = "换算后的 {0} {1} 超出本模板范围 {2}–{3}：不能等价表示，已保留原分格依据。",
        ["S-TBR-HOLE-MANUAL"] = "已换算：{0} 孔净径 {1}、定位环内径 {2}（几何不变）",
        ["S-TBR-HOLE-MANUAL.2"] = "已换算：{0} 定位环内径 {1}（几何不变）",
        ["S-TBR-HOLE-DERIVE"] = "已换算：{0} 总装入余量 δ {1}（按当前实际余量，孔径不变）",
        ["S-TBR-HOLE-DERIVE.2"] = "已换算：{0} 按牙刷推导（定位环不变）",
        ["S-TBR-HOLE-REJECT"] = "{0} 当前推导不出孔径（测量未采用或无效）：请直接改为手动并输入尺寸，已保留“按牙刷推导”。",
        ["S-TBR-HOLE-REJECT.2"] = "{0} 的测量未采用：不能按牙刷推导，已保留手动尺寸。",
        ["S-TBR-HOLE-REJECT.3"] = "{0} 手动孔净径 {1} 比必须通过的 {2} 小或余量超出范围：按牙刷推导不能等价表示（会改孔径），已保留手动。",
        ["S-TBR-HOLE-REJECT.4"] = "{0} 定位环内径 {1} ≠ 下定位区最大包络 {2}＋定位总余量 {3}：按牙刷推导会改变定位环，已保留手动；可先把定位环内径改为 {4}。",
        ["S-TBR-PER-EACH"] = "已展开：{0} 以当前共用值逐位保存（几何不变）",
        ["S-TBR-PER-SAME"] = "已采用 {0} 的测量与孔 / 格设置作为共用值：会影响 {1}；各位原逐位数据保留为休眠，切回逐位时以当前共用值重新展开。",
        ["S-TBR-PER-SAME.2"] = "已采用 {0} 的测量与孔 / 格设置作为共用值（其余各位与它相同）；各位原逐位数据保留为休眠，切回逐位时以当前共用值重新展开。",
    };

    #endregion

    #region 派生字段

    /// <summary>
    /// Keys of values computed rather than typed: four rack-level keys first, then four per-brush
    /// keys for each scope. The scopes come in ToothbrushRackTemplateDefinition.Scopes order, and
    /// each gives BrushId(scope, …) for "D", "Dt", "dd" and "cw" in that order. The list therefore
    /// holds 4 + 4 × (number of scopes) entries; with two scopes that is 12. The spread expression
    /// runs once, so a later change to Scopes is not reflected here.
    /// </summary>
    public static readonly IReadOnlyList<string> DerivedKeys =
    [
        "W", "D", "h.px", "h.py",
        .. ToothbrushRackTemplateDefinition.Scopes.SelectMany(
            scope => new[] { ToothbrushRackTemplateDefinition.BrushId(scope, "D"), ToothbrushRackTemplateDefinition.BrushId(scope, "Dt"), ToothbrushRackTemplateDefinition.BrushId(scope, "dd"), ToothbrushRackTemplateDefinition.BrushId(scope, "cw") }),
    ];

    #endregion

    #region 说明短语

    /// <summary>
    /// Main text table, holding short label fragments (field., seg., part., mv., ob., env., pair.,
    /// head., drip., pull., clean.) and full messages keyed by C-TBR and N-TBR codes with optional
    /// ".n" variants. Variants of one code take the same positional arguments: composite formatting
    /// ignores surplus arguments but throws FormatException for an index past the supplied ones.
    /// This lets C-TBR-PASS-TIGHT.2 drop the {6} used by C-TBR-PASS-TIGHT. It also explains why
    /// N-TBR-RING-LOOSE.3 can print {2} before {1} while reusing the N-TBR-RING-LOOSE argument
    /// list. The ＋ and ＝ characters inside the texts are full-width.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Phrases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["field.nan"] = "请输入数字",
        ["field.int"] = "请输入整数",
        ["field.range"] = "范围 {0}–{1} {2}",
        ["brush.common"] = "共用测量（全部 {0} 位）",
        ["seg.tail"] = "尾端段 {0}–{1} mm 段 Ø{2}",
        ["seg.k"] = "第 {0} 段 {1}–{2} mm 段 Ø{3}",
        ["seg.rect"] = "{0}–{1} mm 段（矩形 {2}×{3}，外接圆 Ø{4}）",
        ["seg.main"] = "{0}–{1} mm 段 Ø{2}",
        ["seg.low"] = "{0}（与环高重叠 {1}–{2} mm）",
        ["part.base"] = "底板",
        ["part.bar"] = "十字承托条 {0}",
        ["part.ring"] = "定位环 {0}",
        ["part.footR"] = "右支脚",
        ["part.footL"] = "左支脚",
        ["part.wallR"] = "右支撑板",
        ["part.wallL"] = "左支撑板",
        ["part.guide"] = "导向孔板",
        ["part.guideTop"] = "导向孔板（孔口倒角）",
        ["part.frame"] = "外框",
        ["part.lip"] = "前挡",
        ["part.divider"] = "隔板 {0}",
        ["part.skirt"] = "定位裙边",
        ["part.trayFloor"] = "盘底",
        ["part.trayWall"] = "盘壁",
        ["mv.handle"] = "手柄",
        ["mv.tail"] = "手柄尾端段",
        ["mv.head"] = "刷头",
        ["mv.whole"] = "牙刷顶",
        ["ob.handle"] = "{0} 手柄",
        ["ob.handleExt"] = "{0} 手柄（测量范围外延伸段）",
        ["ob.head"] = "{0} 刷头",
        ["ob.ceiling"] = "上方柜体",
        ["env.rot"] = "矩形转动包络（外接圆 Ø{0}）",
        ["env.extrap"] = "测量覆盖范围外的延伸段",
        ["env.other"] = "另一支的矩形转动包络或延伸段",
        ["pair.heads"] = "刷头与刷头",
        ["pair.headHandle"] = "{0} 刷头与 {1} 手柄",
        ["head.noLength"] = "{0}（总长未输入）",
        ["head.noHead"] = "{0}（刷头包络未输入）",
        ["drip.tail"] = "{0} 尾端出水孔",
        ["drip.slot"] = "排水槽",
        ["pull.topGuide"] = "导向板顶",
        ["pull.topFrame"] = "外框顶",
        ["pull.topLip"] = "前挡顶",
        ["pull.stageLift"] = "竖直上提阶段",
        ["pull.stageSlide"] = "横移阶段",
        ["pull.whyHead"] = "刷头越过{0}＋{1}",
        ["pull.whyWhole"] = "整支越过{0}＋{1}",
        ["pull.whyHit"] = "{0}；只上提 {1} 时{2}会在 {3}% 处碰到「{4}」",
        ["pull.step0"] = "① 竖直上提 {0} / {1} mm（{2}后才横移）",
        ["pull.step1"] = "② 已上提 {0} mm（{1}），向前移出 {2} mm",
        ["pull.step1.2"] = "② 已上提 {0} mm（{1}），向后移出 {2} mm",
        ["pull.base"] = "尾端越过{0}＋{1}",
        ["clean.step0"] = "① 先逐支取出牙刷（{0}%）",
        ["clean.step1"] = "② 竖直提起架体 {0} mm（裙边底越过底盘上缘 {1} mm）",
        ["clean.step2"] = "③ 移开架体",
        ["clean.step3"] = "④ 取出底盘倒水清洗",
        ["C-TBR-INCOMPLETE"] = "牙刷收纳架参数集合不完整或排列不是 6 个牙刷位身份的排列。",
        ["N-TBR-DORMANT-FIELD"] = "「{0}」{1}（休眠字段，不阻止当前生成）",
        ["C-TBR-COUNT-MAX"] = "分隔架本轮支持 1–4 格：当前 {0} 位（孔架支持 1–6 孔）。",
        ["C-TBR-ROWS-NEED-TWO"] = "两排至少需要 2 个牙刷位：当前 {0} 位。",
        ["C-TBR-SEG-PAIR"] = "{0} 分段测量第 {1} 段的上界与直径须同时填写（第 1 段必填）。",
        ["C-TBR-SEG-ORDER"] = "{0} 分段测量第 {1} 段上界 {2} 不高于前一段 {3}：各段须自尾端起逐段升高。",
        ["C-TBR-TAIL-SEG-PAIR"] = "{0} 尾端段的上界与直径须同时填写（或都留空：留空时下定位区按需穿过孔的最大外接圆核对）。",
        ["C-TBR-TAIL-SEG-ORDER"] = "{0} 尾端段上界 {1} 须小于该最大值覆盖到的 {2}：尾端段是覆盖范围内最下面的一段。",
        ["C-TBR-TAIL-SEG-BIG"] = "{0} 尾端段最大外接圆 {1} 大于需穿过孔的最大外接圆 {2}：测量矛盾（需穿过孔的最大外接圆是含尾端段在内的整段最大值），请核对。",
        ["C-TBR-SEC-CORNER"] = "{0} 矩形截面圆角 {1} 大于较短边的一半 {2}：当前受控截面不能表示，保留原输入、不截小；请核对实测或改用“直接测外接圆直径”，也可不采用这支牙刷的测量。",
        ["C-TBR-GUIDE-BIG"] = "{0} 最终导向段局部直径 {1} 大于需穿过孔的最大外接圆 {2}：测量矛盾（导向段也要先穿过上孔），请核对。",
        ["C-TBR-TAIL-BIG"] = "{0} 尾端接触直径 {1} 大于尾端附近的外接圆 {2}：测量矛盾（尾端最先穿过上孔），请核对。",
        ["N-TBR-MEAS-OFF"] = "{0} 未采用这支牙刷的测量：只设计架体，通过、承托、刷头与取刷都标“未核对”；实测值保留，重新采用后立即重新检查。",
        ["C-TBR-HOLE-NEED-MEASURE"] = "{0} 的孔净径与定位环内径按牙刷推导，但这支牙刷的测量未采用：不能用停用的测量生成尺寸；可重新采用测量，或改为手动尺寸（输入孔净径与定位环内径）。",
        ["C-TBR-HOLE-NEED-MEASURE.2"] = "{0} 的定位环内径按牙刷推导，但这支牙刷的测量未采用：不能用停用的测量生成尺寸；可重新采用测量，或改为手动尺寸（输入定位环内径）。",
        ["C-TBR-CALC-NAN"] = "当前组合算不出有效外形（外宽 {0}、外深 {1}）：请检查孔径、留边与数量。",
        ["C-TBR-LAY-NO-ROOM"] = "固定外宽 {0} 减去两侧留边与孔口后没有空间排 {1} 列（派生孔心距 {2}）：不缩小孔径或留边，可改外宽或改为按孔距推导。",
        ["C-TBR-LAY-NO-ROOM.2"] = "固定外深 {0} 减去前后留边与孔口后没有空间排两排（派生排距 {1}）：不缩小孔径或留边，可改外深或改为按孔距推导。",
        ["C-TBR-DIM-DERIVED"] = "推导出的外形 {0}×{1} 超出本模板外形范围。",
        ["C-TBR-R-BIG"] = "俯视外圆角 {0} 大于半宽/半深 {1}：不能形成受控圆角矩形。",
        ["C-TBR-WALL-THIN"] = "侧板/外壁厚 {0} 小于 {1}（本模板候选）。",
        ["C-TBR-BAR-THIN"] = "十字承托条宽 {0} 小于 {1}（本模板候选）。",
        ["C-TBR-RING-THIN"] = "定位环壁厚 {0} 小于 {1}（本模板候选）。",
        ["C-TBR-DRAIN-BLOCKED"] = "支脚高 {0} 小于 {1}：底板直接压在台面上，台面会挡住底部出水口（不能底孔与台面重合却称已排出）。",
        ["C-TBR-PLATE-THIN"] = "导向板厚 {0} 小于 {1}（牙刷倚靠在孔缘上，本模板候选）。",
        ["C-TBR-GUIDE-LOW"] = "导向板下表面 {0} 不高于尾端定位环顶 {1}＋1：没有导向跨距。",
        ["C-TBR-DIV-THIN"] = "隔板厚 {0} 小于 {1}（本模板候选）。",
        ["C-TBR-LIP-HIGH"] = "前挡顶 {0} 高于格框顶 {1}：前面没有放取与清理开口。",
        ["C-TBR-HOLE-EDGE"] = "{0} 孔口（Ø{1}）到导向板圆角外轮廓只剩 {2} mm（须 ≥ {3}，按实际圆角轮廓）。",
        ["C-TBR-HOLE-WALL"] = "{0} 孔口到侧板内面只剩 {1} mm（须 ≥ {2}）：孔会切到支撑侧板。",
        ["C-TBR-HOLE-WEB"] = "{0} 与 {1} 两孔已相交：中心距 {2} 小于两孔半径和 {3}；孔间实体须 ≥ {4}（本模板候选）。只支持互相独立的圆孔，不合成长槽；与是否填写牙刷测量无关。",
        ["C-TBR-HOLE-WEB.2"] = "{0} 与 {1} 两孔相切（中心距 {2}），孔间实体为 0；孔间实体须 ≥ {3}（本模板候选）。只支持互相独立的圆孔，不合成长槽；与是否填写牙刷测量无关。",
        ["C-TBR-HOLE-WEB.3"] = "{0} 与 {1} 孔缘间只剩 {2} mm 实体；孔间实体须 ≥ {3}（本模板候选）。只支持互相独立的圆孔，不合成长槽；与是否填写牙刷测量无关。",
        ["C-TBR-TAIL-WEB"] = "{0} 与 {1} 的尾端出水孔之间只剩 {2} mm 底板实体（须 ≥ {3}）。",
        ["C-TBR-INNER-NEG"] = "外深 {0} 不够两侧外壁。",
        ["C-TBR-CELL-NARROW"] = "{0} 手柄矩形截面 {1}×{2} 放不进净格 {3}×{4}（每向至少留 {5}）。",
        ["C-TBR-CELL-NARROW.2"] = "{0} 手柄最大外接圆 {1} 放不进净格 {2}×{3}（每向至少留 {4}）。",
        ["C-TBR-CELL-NARROW.3"] = "{0} 净格宽 {1} 不是正数：外宽不够 {2} 格与隔板。",
        ["C-TBR-RING-FIT"] = "{0} 定位环外径 {1} 放不进净格 {2}×{3}（定位环按下定位区内 {4} 推导；可填写尾端段测量，或降低定位环高）。",
        ["C-TBR-RING-FIT.2"] = "{0} 定位环外径 {1} 放不进净格 {2}×{3}（定位环按下定位区内 {4} 推导；核对分段测量或降低定位环高）。",
        ["C-TBR-RING-FIT.3"] = "{0} 定位环外径 {1} 放不进净格 {2}×{3}。",
        ["C-TBR-TAIL-TIGHT"] = "{0} 定位环内径 {1} 放不下下定位区（自尾端 0–{2} mm，尾端先入时会进入定位环）内的已测手柄：{3}；上孔够大不代表下定位腔够大。",
        ["C-TBR-TAIL-TIGHT.2"] = "{0} 定位环内径 {1} 不大于尾端 {2}＋0.2：尾端放不进定位环。",
        ["N-TBR-RING-LOOSE"] = "{0} 定位环内径 {1}（容纳下定位区内的 {2}）：尾端 {3} 在环内单侧可侧移约 {4} mm（定位变松，不是保持力判据）；如这段不必进入定位环，可把定位环高降到 {5}。",
        ["N-TBR-RING-LOOSE.2"] = "{0} 定位环内径 {1}（容纳下定位区内的 {2}）：尾端 {3} 在环内单侧可侧移约 {4} mm（定位变松，不是保持力判据）。",
        ["N-TBR-RING-LOOSE.3"] = "{0} 定位环按下定位区内的 {2} 推导为内径 {1}：尾端 {3} 在环内单侧可侧移约 {4} mm（定位变松，不是保持力判据）；如这段不必进入定位环，可把定位环高降到 {5}。",
        ["N-TBR-RING-LOOSE.4"] = "{0} 定位环按下定位区内的 {2} 推导为内径 {1}：尾端 {3} 在环内单侧可侧移约 {4} mm（定位变松，不是保持力判据）。",
        ["C-TBR-TAIL-FALL"] = "{0} 出水口内切直径 {1} 接近尾端 {2}：尾端可能落入出水口（排水孔不能比尾端有效支承还大）。",
        ["N-TBR-DRAIN-SMALL"] = "{0} 尾端出水口内切直径只有 {1} mm（小于 {2}）：易被水膜封住、难清理。",
        ["C-TBR-PASS-TIGHT"] = "{0} 第 {1} 段（{2}–{3} mm）最大外接圆 {4} 大于孔净径 {5}：尾端先入时这段要穿过上孔，装不进（最终孔高处局部 {6} 能放下，不代表能装入）。",
        ["C-TBR-PASS-TIGHT.2"] = "{0} 第 {1} 段（{2}–{3} mm）最大外接圆 {4} 大于孔净径 {5}：尾端先入时这段要穿过上孔，装不进。",
        ["C-TBR-PASS-TIGHT.3"] = "{0} 需穿过孔的手柄段最大外接圆 {1} 大于孔净径 {2}：尾端先入时这段要穿过上孔，装不进（最终孔高处局部 {3} 能放下，不代表能装入）。",
        ["C-TBR-PASS-TIGHT.4"] = "{0} 需穿过孔的手柄段最大外接圆 {1} 大于孔净径 {2}：尾端先入时这段要穿过上孔，装不进。",
        ["N-TBR-PASS-SNUG"] = "{0} 孔净径比必须通过的 {1} 只大 {2} mm（小于 {3}）：偏紧（正余量只说明名义关系，不代表制造误差已验证）。",
        ["N-TBR-PASS-COVER"] = "{0} 测量只覆盖到自尾端 {1} mm，必须通过的长度为 {2} mm：超出部分未核对（不按最细段放行）。",
        ["N-TBR-SPAN-SHORT"] = "{0} 上导向与尾端定位只相距 {1} mm（小于 {2}）：导向过近，牙刷易晃。",
        ["N-TBR-LEAN-BIG"] = "{0} 静置时可倾斜约 {1}°（大于 {2}°）：孔或定位环间隙偏大（几何估算，未验证会否碰倒）。",
        ["N-TBR-LEAN-BIG.2"] = "{0} 静置时可倾斜约 {1}°（大于 {2}°）：格子相对手柄偏大或前挡偏低（几何估算，未验证会否碰倒）。",
        ["C-TBR-HEAD-PLATE"] = "{0} 刷头底 {1} 低于导向板顶 {2}＋{3}：牙刷过短或导向板过高，放入时刷头会碰到孔板（刷头不经过导向孔，也不靠刷头卡住孔板承重）。",
        ["C-TBR-HEAD-FRAME"] = "{0} 刷头底 {1} 低于格框顶 {2}，且刷头 {3}×{4} 放不进净格 {5}×{6}：放入时刷头会碰到格框。",
        ["N-TBR-HEAD-IN-CELL"] = "{0} 刷头有一部分在格框顶以下，按包络放得进本格（软刷毛与摩擦未验证）。",
        ["N-TBR-HEADS-MAYBE"] = "{0} 与 {1}：{2}按{3}重叠 {4} mm——不能确认会相碰，也不能确认不碰（不是确定穿插）。",
        ["C-TBR-HEADS-HIT"] = "{0} 与 {1}：{2}在同一高度相交 {3} mm（孔间实体足够也不能标全部适配；不靠软刷毛变形消除已知相交）。",
        ["C-TBR-HEADS-HIT.2"] = "{0} 与 {1}：{2}在同一高度相交 {3} mm（下部已分格也不代表上方刷头不碰；不靠软刷毛变形消除已知相交）。",
        ["N-TBR-HEADS-CLOSE"] = "{0} 与 {1}：{2}最终净距只有 {3} mm（小于 {4}）。",
        ["N-TBR-HEAD-UNKNOWN"] = "{0}：刷头高度与相邻避让未核对；不补造统一小刷头后报告互不接触。",
        ["C-TBR-SKIRT-NEG"] = "定位裙边内缩后没有空间（裙边外形 {0}×{1}）。",
        ["C-TBR-SKIRT-THIN"] = "定位裙边壁厚 {0} 小于 {1}（本模板候选）。",
        ["C-TBR-TRAY-THIN"] = "底盘壁厚 {0} 小于 {1}（本模板候选）。",
        ["C-TBR-TRAY-THIN.2"] = "底盘底厚 {0} 小于 {1}（本模板候选）。",
        ["C-TBR-FIT-NONE"] = "定位单边间隙 {0}：裙边与底盘接纳净形没有正间隙，提起/放入会卡住或穿插。",
        ["N-TBR-FIT-TIGHT"] = "定位单边间隙 {0} mm 偏紧（小于 {1}，本模板候选；手感与打印误差待实物验证）。",
        ["N-TBR-FIT-LOOSE"] = "定位单边间隙 {0} mm 偏大（大于 {1}）：架体在底盘上会晃动。",
        ["C-TBR-SEAT-SHORT"] = "架体底面压在底盘上缘的承托带只有 {0} mm（左右 {1} / 前后 {2}，须 ≥ {3}）：架体可能掉进底盘或单边悬空（正间隙不说明不会掉入）。",
        ["C-TBR-SKIRT-FLOOR"] = "定位裙边底 {0} 离盘内底 {1} 只有 {2} mm（须 ≥ {3}）：裙边会顶到盘底，变成落座面。",
        ["N-TBR-LOC-SHORT"] = "定位裙边只插入 {0} mm（小于 {1}）：定位不足。",
        ["N-TBR-SLOT-SKIP"] = "部分列间排水槽与定位环过近已省略（槽到环外缘须 ≥ {0}）；底板四周开放，环外的水可从前后边流出。",
        ["C-TBR-CELL-SEALED"] = "{0} 格底在定位环外没有排水槽空间（环前只有 {1} mm）：环外格底会成为封闭积水区。",
        ["C-TBR-CELL-SEALED.2"] = "{0} 格底排水槽在定位裙边内放不下（格心 x {1}）：环外格底会成为封闭积水区。",
        ["C-TBR-CELL-SEALED.3"] = "{0} 未开排水槽：定位环外的格底被外壁、隔板与前挡围住，会成为封闭积水区（环内四瓣出水口只排尾端下方的水）。",
        ["N-TBR-CLEAN-TIGHT"] = "导向板下与定位环之间的前后开口只有 {0} mm 高（小于 {1}）：孔板下表面与尾端承托不易清理。",
        ["N-TBR-CLEAN-TIGHT.2"] = "最窄格只有 {0} mm 宽（小于 {1}）：格底不易清理。",
        ["N-TBR-CLEAN-DEEP"] = "前挡高出底板 {0} mm（大于 {1}）：格底难以接近（高深盲杯）。",
        ["C-TBR-DRIP-OUT"] = "架体有 {0} 个出水开口落在定位裙边内侧 1 mm 以外（{1}）：这些水会落在底盘外或裙边上，不能只看底盘够大就称接住。",
        ["C-TBR-TRAY-SHALLOW"] = "建议液面 {0}（＝min(最低溢流 {1} − 预留, 尾端落座面 {2} − 离水余量)）不高于盘内底 {3}＋0.5：底盘没有可用接水深度。",
        ["N-TBR-LV-OVERFLOW"] = "目标液面 {0} 高于最低溢流边 {1}：会溢出底盘（只示意后果，不作为推荐保存）。",
        ["N-TBR-LV-TAIL"] = "目标液面 {0} 已到牙刷尾端落座面 {1}：尾端泡水，不能写“干放成立”。",
        ["N-TBR-LV-OVER-REC"] = "目标液面 {0} 超过建议液面 {1}：应倒水。",
        ["N-TBR-TRAY-USE"] = "接水底盘是封闭收集容器：需定期先取牙刷、再提起架体、最后取下底盘倒水清洗；不宣称永不积水、不渗漏或牙刷永不接触积水。",
        ["C-TBR-DRIP-MISS"] = "另备接水面 {0}×{1} 小于架体底部投影 {2}×{3}：部分滴水落在接水面外。",
        ["N-TBR-DRIP-COUNTER"] = "直接放在台面上：底部出水会留在台面（去向不成立），需要另备接水面或改用可拆底盘款。",
        ["N-TBR-DEST-UNKNOWN"] = "底部直接向下沥水：未声明接水位置，去向未核对（不能写“台面保持干燥”）；普通台面无外部接水条件时推荐可拆底盘款。",
        ["N-TBR-PULL-RAISE"] = "{0} 取刷：先上提 {1}（{2}），再向前移出；需要上方净空 ≥ {3}。",
        ["N-TBR-PULL-RAISE.2"] = "{0} 取刷：先上提 {1}（{2}），再向后移出；需要上方净空 ≥ {3}。",
        ["C-TBR-PULL-HIT"] = "{0} 取刷路径在 {1}% 处（{2}）{3}碰到「{4}」（俯视重叠 {5} mm、高度已重叠 {6} mm；两部位都是已测尺寸，是确定相交，不是包络未确认；检查按其它牙刷都在架上）（已试上提 {7}；路径含当前牙刷完整手柄各段与刷头、其它已放牙刷、定位环与实际架体）。",
        ["C-TBR-PULL-HIT.2"] = "{0} 取刷路径在 {1}% 处（{2}）{3}碰到「{4}」 {5} mm（已试上提 {6}；路径含当前牙刷完整手柄各段与刷头、其它已放牙刷、定位环与实际架体）。",
        ["C-TBR-PULL-HIT.3"] = "{0} 取刷：上方净空 {1} mm，上提到 {2}% 时牙刷顶碰到上方柜体——需要先上提 {3}（{4}）（需要净空 ≥ {5}）。",
        ["C-TBR-PULL-HIT.4"] = "{0} 取刷：上方净空 {1} mm，上提到 {2}% 时牙刷顶碰到上方柜体——尾端还没越过{3}＋{4} 就要横移（需要净空 ≥ {5}）。",
        ["N-TBR-PULL-CLOSE"] = "{0} 取刷在 {1}% 处（{2}）{3}与「{4}」最近净距只有 {5} mm（小于 {6}，与最终摆放的净距偏小同一阈值）：不相交，但取放时会擦碰。",
        ["N-TBR-PULL-MAYBE"] = "{0} 取刷在 {1}% 处{2}按{3}与「{4}」重叠 {5} mm：不能确认会相碰，也不能确认能通过（不是确定穿插）。",
        ["N-TBR-PULL-TOP-UNKNOWN"] = "取刷需要上方净空 ≥ {0} mm（按检查选定的上提量：尾端越过{1}＋{2}，刷头或整支需越过外框时更高）；未输入上方净空，抬升空间未核对。",
        ["N-TBR-PULL-UNKNOWN"] = "{0} 总长未输入：取刷路径未核对。",
        ["C-TBR-LIFT-HIT"] = "提起架体在 {0}% 处裙边碰到{1} {2} mm。",
        ["N-TBR-CLEAN-ORDER"] = "拆洗顺序：先逐支取出牙刷 → 竖直提起架体（裙边越过底盘上缘 {0} mm 后移开）→ 取下底盘倒水清洗；放回按逆序。不新增抽屉滑轨，不要求满载牙刷带水抽盘。",
        ["N-TBR-STABILITY-NOTE"] = "牙刷明显高于架体会改变整体重心；重量、重心与碰触未知，静态几何只筛查悬空、缺支承与明显倾斜，不宣称随手碰触也不倒。",
        ["C-TBR-DISCONNECTED"] = "{0}的结构块未连成一体：{1} 与主体只接触、分离或接触区落在开口里。",
        ["C-TBR-BELOW-BASE"] = "有实体低于台面 z＝0（最低 {0}）。",
        ["N-TBR-DEF90"] = "完整装配 {0}（含底盘、裙边与全部实际结构）与每个打印件均不超过 {1}（默认推荐）。",
        ["N-TBR-DEF90.2"] = "完整裸架 {0}（含支脚与全部实际结构）与每个打印件均不超过 {1}（默认推荐）。",
        ["N-TBR-DEF90.3"] = "完整装配 {0} 或某个打印件超出默认推荐 {1}：仍可生成、应用、保存与普通导出；能否打印按设备与姿态另判。",
        ["N-TBR-DEF90.4"] = "完整裸架 {0} 或某个打印件超出默认推荐 {1}：仍可生成、应用、保存与普通导出；能否打印按设备与姿态另判。",
        ["N-TBR-BRUSH-TOP"] = "参考牙刷顶 {0}（不计入打印件尺寸）。",
        ["N-TBR-REAL-UNVERIFIED"] = "实物放刷与取刷手感、湿手柄打滑、防倾倒、积水与渗水、清理与打印误差都未验证：须用实测牙刷与打印件试用；不编造干燥时间、抗菌或隔离效果。",
    };

    #endregion

    /// <summary>
    /// Private lock object that guards CacheOrder and CacheIndex. Neither LinkedList nor Dictionary
    /// is thread-safe, and the two must change together.
    /// </summary>
    static readonly object CacheGate = new();
    /// <summary>
    /// Cache entries kept as a linked list of key and model pairs, so the position of an entry can
    /// be changed or removed in constant time once its node is known.
    /// </summary>
    static readonly LinkedList<(string Key, ToothbrushRackModel Model)> CacheOrder = new();
    /// <summary>
    /// Maps each cache key, with ordinal matching, to its node in CacheOrder. An entry can then be
    /// found without scanning the list. The two collections stay consistent only if every add or
    /// remove updates both while CacheGate is held.
    /// </summary>
    static readonly Dictionary<string, LinkedListNode<(string Key, ToothbrushRackModel Model)>> CacheIndex
        = new(StringComparer.Ordinal);
}
