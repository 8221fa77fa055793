/*
 * Holds the resolver's shared state, its user-facing text tables and the helpers its checks use to
 * report problems. Two lookup tables map issue codes and short label keys to Chinese
 * composite-format strings whose numbered placeholders are filled by callers, and
 * "InstallProgress" maps each installation step onto its own band of a 0–100 progress scale. Build
 * bundles the parameter values, the model being filled, its Collector and a set of numeric fields,
 * so a check can read parameters and report issues through one object. Collector records every
 * error, warning and info onto the model instead of stopping at the first failure. A lock guards a
 * keyed cache of models.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// 耳机支架参数的解算与验证器。
/// </summary>
public static partial class HeadphoneStandParameterResolver
{
    /// <summary>
    /// Lock object for the cache; CacheOrder and CacheIndex describe the same entries, so any
    /// change to one should change the other while this lock is held.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Entries kept in list order, each carrying its own key so a node taken from the list can be
    /// matched back to its CacheIndex entry.
    /// </summary>
    private static readonly LinkedList<(string Key, HeadphoneStandModel Model)> CacheOrder = new();
    /// <summary>
    /// Maps a key to its node in CacheOrder, so an entry can be found, unlinked or moved without
    /// walking the list; keys are compared ordinally (exact, case-sensitive).
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Key, HeadphoneStandModel Model)>> CacheIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Parameter keys, compared exactly as written, that this partial class groups under one array.
    /// </summary>
    private static readonly string[] FitKeys = ["hb.b", "hb.t", "hp.L", "hp.Sx", "hp.Cx", "hp.Cy", "hp.Cz"];

    /// <summary>按问题代码查找的界面文案。</summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["field.nan"] = "请输入数字",
        ["field.range"] = "范围 {0}–{1} {2}",
        ["C-HPH-INCOMPLETE"] = "参数集合不完整。",
        ["N-HPH-DORMANT-FIELD"] = "「{0}」{1}（休眠，不阻止当前生成）",
        ["C-HPH-ARC-CHORD"] = "承托弦长 {0} 超过凸弧半径 {1} 允许的范围（半弦须 ＜ 0.95×半径）：弧形无法成立。",
        ["C-HPH-ARC-THICK"] = "凸弧半径 {0} 减去承托板厚 {1} 后底面半径 ＜ 5：不能保持恒定厚度。",
        ["C-HPH-ROUND-BIG"] = "两端圆润 {0} 大于承托板厚 {1}：圆角会吃穿端面。",
        ["C-HPH-DISCONNECTED"] = "{0}的结构块未连成一体：{1} 与主体只接触或分离（须有 ≥ {2} mm 体积重叠）。",
        ["C-HPH-BAND-WIDE"] = "头梁宽 {0} 大于挡边净距 {1}：要掰开支架或挤压头梁才能放入。",
        ["N-HPH-BAND-TIGHT"] = "头梁宽 {0} 与挡边净距 {1} 总间隙只有 {2}（每侧 {3}）：放入偏紧。",
        ["C-HPH-BAND-ARCH"] =
            "头梁顶部内侧半径 Rb {0} 不大于鞍面左右半宽 {1}（弦长 {2} 加两端圆润）：" +
            "按已输入的头梁拱形，头梁跨不过这个鞍面，落点与接触无解——" +
            "可减小承托弦长，或核对头梁内侧半径（不自动改动测量值）。",
        ["N-HPH-EDGE-CONTACT"] = "头梁顶部内侧半径 {0} 下，头梁只落在鞍面两端圆润处（接触约 {1} mm）：压力集中在边缘，可能压痕；平面鞍面上常见。",
        ["N-HPH-EDGE-CONTACT.2"] = "头梁顶部内侧半径 {0} 下，头梁只落在鞍面两端圆润处（接触约 {1} mm）：压力集中在边缘，可能压痕；凸弧半径 {2} 大于头梁半径。",
        ["N-HPH-LIP-LOW"] = "挡边高出头梁底面 {0} mm ＜ max(3, 头梁厚 {1} 的一半)：头梁可能越过挡边滑出（候选规则，待实物）。",
        ["C-HPH-CUP-TALL"] = "耳罩高 {0} ≥ 悬垂距离 {1}：测量数据互相矛盾（耳罩顶会高过承托基准）。",
        ["C-HPH-CUP-NARROW"] = "左右耳罩内侧间距 {0} 小于鞍面左右宽 {1}：耳机挂不上这个鞍面。",
        ["C-HPH-HP-SHAPE"] = "按头梁内侧半径 {0} 与耳罩中心半跨 {1}，头梁到耳罩顶至少下降 {2}，但悬垂距离减耳罩高只有 {3}：测量数据互相矛盾。",
        ["C-HPH-HP-CALC"] = "耳机参考几何无法按当前输入求得有限坐标：已停止把它用于碰撞与显示（请核对头梁与耳罩测量）。",
        ["N-HPH-DEF90"] = "完整打印支架 {0} 与每个打印件均 ≤ {1}（默认推荐）。",
        ["N-HPH-DEF90.2"] = "完整打印支架 {0} 或某个打印件超出默认推荐 {1}：仍可生成、应用、保存与普通导出；能否打印按设备与姿态另判。",
        ["N-HPH-FIT-UNCHECKED"] = "未输入耳机数据：可以生成裸架，耳机适配“未核对”（不用缩小的示意耳机代替）。",
        ["N-HPH-FIT-PARTIAL"] = "耳机数据不完整（缺 {0}）：只核对已输入的部分，其余标“未核对”。",
        ["N-HPH-FIT-PARTIAL.2"] = "耳机数据不完整（测量数据互相矛盾）：只核对已输入的部分，其余标“未核对”。",
        ["N-HPH-CONTACT-UNKNOWN"] = "未输入头梁顶部内侧半径：头梁落在鞍面哪里（中部 / 两端 / 贴合）未核对；名义投影 {0}×{1} 不是实际接触面积。",
        ["N-HPH-LOAD-UNVERIFIED"] = "轻载、夹持保持、压痕与长期承载均未验证：须用实测耳机、五金、安装基材与打印件做实物试验。",
        ["C-HPH-COL-SHORT"] = "立柱可用高度只有 {0} mm：支架承托高 {1} 不足以放下底座 {2}、承托板 {3} 与弧形支撑。",
        ["C-HPH-COL-WIDE"] = "立柱 {0}×{1} 超出底座 {2}×{3}。",
        ["C-HPH-RIB-OUT"] = "加强筋长 {0} 伸出底座。",
        ["C-HPH-FEET-OUT"] = "防滑垫 Ø{0} 中心距边 {1}：垫子越出底座外轮廓（含圆角）。",
        ["C-HPH-STAB"] = "按输入质量的静态重心投影落在底座实际接触面（受控圆角矩形）之外：明显失稳。",
        ["C-HPH-STAB.2"] = "按输入质量的静态重心投影落在四个另备防滑垫接触圆的凸包之外：明显失稳。",
        ["N-HPH-STAB-LOW"] = "静态重心投影离支承边缘只有 {0} mm。",
        ["N-HPH-NO-PADS"] = "未装另备防滑垫：底座直接接触桌面，不能默认获得胶垫的防滑性能。",
        ["C-HPH-CLAMP-TIGHT"] = "桌板 {0}＋上软垫 {1}＋下软垫 {2}＋压脚 {3} ＝ {4} 大于裸钳口 G {5}：q＝{6} mm（不截为 0，不压薄桌板或软垫）。",
        ["C-HPH-PAD-INSERT"] = "拧紧前下钳口内侧到“桌底＋下软垫”只剩 {0} mm，放不进 {1} mm 压脚（q＝{2}，须 ≥ {3}）。",
        ["C-HPH-STROKE"] = "螺杆行程不足：压脚到位需螺杆端高出下钳口内侧 {0} mm（q {1}＋凹座深 {2}），有效长 {3} 减下钳口厚 {4} 只能伸出 {5}，到位后余量 {6}（须 ≥ {7}）：请换有效长 ≥ {8} 的实测螺杆，或主动减小裸钳口。",
        ["C-HPH-NUT-TURN"] = "螺母座对边 {0} 与螺母对角宽 {1} 只差 {2}：螺母可能在座内转动（须 ≥ {3}）。",
        ["C-HPH-HOLE-SMALL"] = "过孔 {0} 小于螺杆 {1}＋0.2：螺杆穿不过下钳口。",
        ["C-HPH-HOLE-BIG"] = "过孔 {0} 接近或大于螺母对边 {1}：上下壁托不住螺母（轴向承托不成立）。",
        ["C-HPH-NUT-TOP"] = "螺母座上壁 {0} ＜ {1}：通孔与螺母座之间太薄。",
        ["C-HPH-NUT-BEAR"] = "螺母座下壁（承压层）{0} ＜ {1}：拧紧时螺母压在这一层上。",
        ["C-HPH-NUT-SIDE"] = "螺母座角点到夹体另一侧面只剩 {0} mm（＜ {1}）。",
        ["C-HPH-NUT-TIP"] = "螺母座到下钳口末端只剩 {0} mm：螺杆轴太靠末端或喉深不足。",
        ["C-HPH-NUT-ROOT"] = "螺母座到夹体脊内侧只剩 {0} mm：会切断下钳口根部。",
        ["C-HPH-RECESS-DEEP"] = "压脚凹座深 {0} 后残厚 {1} ＜ {2}。",
        ["C-HPH-RECESS-NARROW"] = "凹座直径 {0} 不大于螺杆 {1}＋0.4：螺杆端进不了凹座，压脚无法定位。",
        ["C-HPH-RECESS-WIDE"] = "凹座直径 {0} 太接近压脚直径 {1}。",
        ["C-HPH-PAD-SPINE"] = "压脚外缘伸到夹体脊处（螺杆轴离桌沿 {0}，压脚半径 {1}）：放不进去。",
        ["N-HPH-PAD-EDGE"] = "压脚有 {0} mm 伸出桌沿：桌底接触面积减小。",
        ["N-HPH-EDGE-OTHER"] = "桌沿不是平行上下表面＋直角边：本轮不承诺夹持适用，夹持适配标“未核对”。",
        ["C-HPH-DESK-DEPTH"] = "可夹持平面深度 {0} 小于钳口所需 {1}（上钳口末端 {2}、压脚外缘 {3}）。",
        ["N-HPH-KNOB-ACCESS"] = "手柄周围 {0} mm 手指空间碰到桌底障碍：拧紧可能不便。",
        ["C-HPH-OBST-HIT"] = "桌底障碍（离桌沿 {0}、下垂 {1}）与 {2} 相碰。",
        ["install.blocked"] = "{0}碰{1}",
        ["install.ok"] = "{0}可行",
        ["install.step1"] = "① 夹体未上桌时，螺母从{0}侧槽推入螺母座（对边朝前后，靠槽壁防转）",
        ["install.step2"] = "② 螺杆自下而上拧入螺母，端部缩到下钳口内侧以下",
        ["install.step3"] = "③ 夹体沿桌面推上桌沿（上钳口带上软垫压在桌面上；缩回的螺杆与手柄随夹体移动）",
        ["install.step4"] = "④ 压脚（上表面贴下软垫，凹座朝下）{0}进钳口，停在螺杆正上方",
        ["install.step4.2"] = "④ 压脚（上表面贴下软垫，凹座朝下）{0}进钳口{1}，停在螺杆正上方",
        ["install.blockedIn"] = "（桌内侧方向被{0}挡住）",
        ["install.step5"] = "⑤ 拧手柄：螺杆端进入凹座，把压脚竖直顶到桌底 → 几何到位（不表示预紧力）",
        ["C-HPH-INSTALL-PATH"] = "安装过程「{0}」在安装进度 {1}% 处 {2} 穿入 {3} mm（关键姿态采样，容差 {4}）。",
        ["C-HPH-INSTALL-PATH.2"] = "安装过程「{0}」在安装进度 {1}% 处 {2} 穿入 {3} mm（关键姿态采样，容差 {4}）；可行的装入方向：{5}。",
        ["C-HPH-INSTALL-PATH.3"] = "安装过程「{0}」在安装进度 {1}% 处 {2} 穿入 {3} mm（关键姿态采样，容差 {4}）；三个装入方向都受阻：{5}——请主动调整障碍、螺杆轴位置或压脚尺寸。",
        ["C-HPH-ARM-OUT"] = "悬臂（中心高 {0}、厚 {1}）超出背板高度 0–{2}。",
        ["C-HPH-ARM-WIDE"] = "悬臂宽 {0} 大于背板宽 {1}。",
        ["C-HPH-SAD-WALL"] = "承托离墙 {0} 太小：鞍面与挡边（内侧到 {1}）伸进背板。",
        ["C-HPH-HOLE-SPACING"] = "孔中心距 {0} 太小（须 ≥ 8）。",
        ["C-HPH-HOLE-EDGE"] = "{0}中心到背板圆角外轮廓 {1} mm ＜ 螺钉头半径 {2}＋{3}：头部会越出背板或孔边太薄。",
        ["C-HPH-HOLE-EDGE.2"] = "{0}中心到背板圆角外轮廓 {1} mm ＜ 孔半径＋1（头部未知，只查孔边材料）＋{2}：孔边太薄。",
        ["C-HPH-HEAD-SEAT"] = "螺钉头 Ø{0} 与通孔 Ø{1}：头部比孔还小，同心平头落座时孔外没有承托——不自动补垫圈或换螺钉。",
        ["C-HPH-HEAD-SEAT.2"] = "螺钉头 Ø{0} 与通孔 Ø{1}：孔外每侧承托只有 {2} mm（＜ {3}）——不自动补垫圈或换螺钉。",
        ["N-HPH-HEAD-UNKNOWN"] = "螺钉头直径未输入：头部承托、两颗头部间距与安装后外形“未核对”（不按孔径猜头部、不画螺钉头；" +
                                 "孔边只按孔边材料余量检查，工具空间只按工具外径估计）。",
        ["N-HPH-HEAD-HEIGHT-UNKNOWN"] = "螺钉头高未输入：头部承托与两头间距已按头径核对；头部凸出与安装后外形未核对，不画头部。",
        ["C-HPH-HOLE-ARM"] = "{0}（高 {1}）落在悬臂根部（{2}–{3}）后面：螺钉头无处落座、也拧不到。",
        ["hw.range"] = "；若不改墙孔，也可换用实测头径 {0}–{1} 的螺钉后重新输入（不自动换螺钉、不加垫圈）",
        ["hw.none"] = "；当前孔距下仅换螺钉无法同时满足孔外承托（头径 ≥ {0}）与两头间距",
        ["C-HPH-HEADS-OVERLAP"] = "两颗螺钉头 Ø{0} 的中心距只有 {1}：在同一落座面上互相重叠 {2} mm，不能同时落座" +
                                  "（各自的孔外承托、孔边与悬臂检查都不能代替这一项）{3}。",
        ["C-HPH-TOOL-HEAD"] = "装第二颗螺钉时，它的工具空间（Ø{0}，头部或工具外径取大者每侧加 {1}）会碰到已装好的另一颗螺钉头（中心距 {2} ＜ {3}）：改变先后顺序也无法避免{4}。",
        ["C-HPH-TOOL-PATH"] = "{0}的工具通路（Ø{1}，垂直墙面方向）被{2}挡住：先固定背板也拧不到。",
        ["C-HPH-HP-LOW"] = "耳机最低点 {0} mm（承托基准 {1} − 悬垂 {2}）距{3}顶面 {4} mm，低于所需净距 {5}：不适配；需支架承托高 ≥ {6}。",
        ["C-HPH-HP-LOW.2"] = "耳机最低点 {0} mm（承托基准 {1} − 悬垂 {2}）距{3}顶面 {4} mm，低于所需净距 {5}：不适配（耳罩会压到{3}，缩小参考耳机或调灯光都不能消除）；需支架承托高 ≥ {6}。",
        ["hit.shift"] = "（头梁在挡边内偏向 {0} {1} mm 时）",
        ["hit.more"] = " 等 {0} 处",
        ["C-HPH-HP-HIT"] = "{0}与{1}穿插 {2} mm：耳机放不下（按输入包络）。",
        ["C-HPH-HP-HIT.2"] = "{0}与{1}穿插 {2} mm{3}：耳机放不下（按输入包络）。",
        ["gap.shift"] = "（头梁在挡边内偏移 {0} mm 时）",
        ["C-HPH-HP-GAP"] = "{0}到{1}只有 {2} mm，小于所需间隙 {3}（按包络，偏保守）。",
        ["C-HPH-HP-GAP.2"] = "{0}到{1}只有 {2} mm{3}，小于所需间隙 {4}（按包络，偏保守）。",
        ["C-HPH-PATH-HIT"] = "取出 / 放入时（{0} {1}%）{2}与{3}穿插 {4} mm：最终能放下不代表能取放。",
        ["N-HPH-HAND-SPACE"] = "头梁上方 {0} mm 的手持空间被 {1} 占用：取放可能不便（只提示）。",
        ["fix.hpLow"] = "支架承托高改为 {0}（会超出默认推荐 90，需重新核对稳定与打印条件）",
        ["fix.clampTight"] = "裸钳口 G 改为 {0}（主动改夹体；不压薄桌板、软垫或压脚）",
        ["fix.stroke"] = "裸钳口 G 改为 {0}（主动改夹体，缩短所需伸出）",
        ["fix.nutBear"] = "螺母座下壁改为 {0}",
        ["fix.nutTip"] = "螺杆轴离桌沿改为 {0}",
        ["fix.nutTip.2"] = "喉深改为 {0}",
        ["fix.hpHit.clamp"] = "承托中心离桌沿改为 {0}",
        ["fix.hpHit.wall"] = "承托中心离墙改为 {0}",
        ["fix.hpHit.desk"] = "支架承托高改为 {0}",
        ["fix.bandWide"] = "挡边间净距改为 {0}（总间隙 2）",
        ["fix.lipLow"] = "挡边高改为 {0}",
        ["fix.edgeContact"] = "鞍面改为受控凸弧 Rs {0}",
        ["fix.edgeContact.2"] = "凸弧半径改为 {0}（小于头梁半径，接触移到中部）",
        ["fix.roundBig"] = "两端圆润改为 {0}",
        ["fix.arcChord"] = "凸弧半径改为 {0}",
        ["fix.padIn"] = "压脚装入方向改为自动（可行：{0}）",
        ["fix.padIn.2"] = "压脚装入方向改为{0}",
        ["fix.headsGap"] = "孔中心距改为 {0}（需按新孔距重新打墙孔；头径与下孔位置不变）",
        ["fix.headsGap.2"] = "孔中心距改为 {0}、背板加高到 {1}（需按新孔距重新打墙孔；头径与下孔位置不变）",
        ["fix.headsGap.3"] = "背板加高到 {0}（按背板推导：上下边距不变，孔距增大到 {1}）",
        ["fix.bandArch"] = "承托弦长改为 {0}（鞍面半宽小于头梁内侧半径 {1}）",
        ["fix.feetOut"] = "防滑垫中心距边改为 {0}",
        ["fix.sadWall"] = "承托中心离墙改为 {0}",
        ["fix.za"] = "悬臂中心高改为 {0}（孔位不动）"
    };

    /// <summary>
    /// Short labels for directions, steps, sides, holes, parts, references and headphone parts,
    /// grouped by key prefix; several keys share the same text (for example "under.desk" and
    /// "ref.top"), which is allowed because only keys must be unique. Lookups are ordinal, so a key
    /// must match in case exactly.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Fragments { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["dir.in"] = "从桌内侧（+y）推入",
        ["dir.R"] = "从右侧（+x，沿桌沿）平推",
        ["dir.L"] = "从左侧（−x，沿桌沿）平推",
        ["step.nut"] = "螺母推入",
        ["step.slide"] = "夹体推上桌沿",
        ["step.pad"] = "压脚",
        ["step.turn"] = "拧螺杆顶起压脚",
        ["side.R"] = "右",
        ["side.L"] = "左",
        ["hole.upper"] = "上孔",
        ["hole.lower"] = "下孔",
        ["head.upper"] = "上螺钉头",
        ["head.lower"] = "下螺钉头",
        ["shank.upper"] = "上螺钉杆（示意）",
        ["shank.lower"] = "下螺钉杆（示意）",
        ["under.desk"] = "桌面",
        ["under.base"] = "底座",
        ["path.lift"] = "竖直抬起",
        ["path.up"] = "继续上抬",
        ["path.out"] = "向外移出",
        ["part.base"] = "底座",
        ["part.column"] = "立柱",
        ["part.rib"] = "加强筋",
        ["part.jawU"] = "上钳口",
        ["part.spine"] = "夹体脊",
        ["part.jawLb"] = "下钳口承压层",
        ["part.jawLn"] = "螺母座层",
        ["part.jawLt"] = "下钳口上壁",
        ["part.arm"] = "承托臂",
        ["part.wallArm"] = "悬臂",
        ["part.pad"] = "压脚",
        ["part.plate"] = "背板",
        ["part.saddle"] = "承托鞍面",
        ["part.web"] = "弧形支撑",
        ["part.lipOut"] = "外侧挡边",
        ["part.lipIn"] = "内侧挡边",
        ["role.body.S02"] = "夹体",
        ["role.body"] = "支架主体",
        ["ref.desk"] = "桌板",
        ["ref.obst"] = "桌底障碍",
        ["ref.knob"] = "手柄",
        ["ref.rod"] = "螺杆",
        ["ref.rodRet"] = "螺杆（缩回）",
        ["ref.nut"] = "螺母",
        ["ref.softU"] = "上软垫",
        ["ref.softL"] = "下软垫",
        ["ref.wall"] = "墙面",
        ["ref.top"] = "桌面",
        ["hp.band"] = "头梁",
        ["hp.cupL"] = "左耳罩",
        ["hp.cupR"] = "右耳罩",
        ["hp.acc"] = "硬附件"
    };

    /// <summary>安装步骤在安装进度中的区间：螺母 0–20 / 夹体推入 40–60 /
    /// 压脚 60–80 / 拧紧 80–100；u 为步骤内进度。</summary>
    internal static double InstallProgress(string step, double u)
    {
        // Any step other than "nut", "slide" or "pad" falls into the 80–100 band, and no step uses
        // 20–40.
        var (a, b) = step switch { "nut" => (0d, 20d), "slide" => (40d, 60d), "pad" => (60d, 80d), _ => (80d, 100d) };
        // Linear interpolation inside the band; for "pad" with u = 0.5 the result is 60 + 20 × 0.5
        // = 70. u is not clamped, so u = 1.5 for "nut" gives 30, outside that step's band.
        return a + (b - a) * u;
    }

    /// <summary>
    /// Immutable bundle passed through the checks: the entered values, the model that receives
    /// results, the Collector bound to that model, the form string and a set of numeric fields kept
    /// as given.
    /// </summary>
    private sealed record Build(IReadOnlyDictionary<string, TemplateParameterValue> Values, HeadphoneStandModel Model,
        Collector W, string Form, double Sc, double SR, double St, double Sre, double Sw, double Sh, double Slt)
    {
        /// <summary>
        /// Reads a parameter by forwarding the key and this record's Values to N, so callers need
        /// not pass the dictionary each time.
        /// </summary>
        public double V(string key) => N(Values, key);
        /// <summary>
        /// Forwards to Known with this record's Values to test a key before relying on V.
        /// </summary>
        public bool K(string key) => Known(Values, key);
    }

    /// <summary>收集一切问题（不遇首错即停）。</summary>
    private sealed class Collector(HeadphoneStandModel model)
    {
        /// <summary>
        /// Appends the issue and its context as a pair. Issues and Contexts grow by one entry each,
        /// so for entries added here index i of one matches index i of the other.
        /// </summary>
        public void Error(string code, string message, string field, HeadphoneStandIssueContext? context = null)
        {
            // The field name comes first in the issue constructor, ahead of code and message, even
            // though Error takes code first.
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            // When no context is given, an empty one with a NaN number is added anyway, so the two
            // lists stay the same length.
            model.Contexts.Add(context ?? new HeadphoneStandIssueContext(null, null, double.NaN, null));
        }

        /// <summary>
        /// Warnings go to Notes with severity "warn"; they never touch Issues, so Has and Any
        /// ignore them and a warning alone does not make the model fail.
        /// </summary>
        public void Warn(string code, string message, string field) =>
            model.Notes.Add(new HeadphoneStandNote(field, code, message, "warn"));

        /// <summary>
        /// Same as Warn but tagged "info"; both kinds share the Notes list and differ only by that
        /// severity string.
        /// </summary>
        public void Info(string code, string message, string field) =>
            model.Notes.Add(new HeadphoneStandNote(field, code, message, "info"));

        /// <summary>
        /// Scans every recorded issue and compares codes with ordinal string equality. A suffixed
        /// variant key such as "C-HPH-STAB.2" is a lookup key in Phrases, not a code, so a check
        /// for "C-HPH-STAB" depends on which code the caller passed to Error.
        /// </summary>
        public bool Has(string code) => model.Issues.Any(i => i.Code == code);

        /// <summary>
        /// True once at least one error has been recorded, including issues already in model.Issues
        /// before this collector was created; notes do not count.
        /// </summary>
        public bool Any => model.Issues.Count > 0;
    }
}
