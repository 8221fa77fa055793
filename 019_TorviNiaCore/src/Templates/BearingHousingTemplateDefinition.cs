/*
 * Holds the static catalogue behind the bearing housing template. It defines tolerance and limit
 * constants, a table of numeric field rows, option lists for choice and text parameters, an issue
 * catalogue, print poses with rotation matrices, presets, scenes, record fields and bearing spec
 * snapshots. Parameters() streams choice, numeric, snapshot and record descriptors, in that order,
 * into one lazily built ParametricTemplateDefinition. CreateBase copies that definition's
 * defaults, CreatePreset patches the copy, and CreateScene patches a preset again, so later
 * patches win. ReadSnapshot and SnapshotPatch move a spec snapshot to and from invariant-culture
 * text values.
 */
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Core.Templates;

/// <summary>轴承座参数模板定义；E01 V1.0 规则 1，候选尺寸，未打印未实物验证。</summary>
public static class BearingHousingTemplateDefinition
{
    /// <summary>
    /// TemplateId and GeneratorId go, with the version numbers below, into the definition built in
    /// LazyDefinition, so they identify the template and its generator to anything that reads
    /// Definition.
    /// </summary>
    public const string TemplateId = "engineering-parts.bearing-housing";
    public const string GeneratorId = "builtin.bearing-housing";
    /// <summary>
    /// The three role names are constants because RoleOrder, RoleName, RoleDescription, PosesOf and
    /// RecordSubName use them as switch patterns. A role string outside these three takes the
    /// fallback arm in each of those switches.
    /// </summary>
    public const string BodyRole = "body";
    public const string RetRole = "ret";
    public const string CapRole = "cap";
    /// <summary>
    /// GeometryRule is the constant pattern in GeometryRuleName, so only the value 1 gets the
    /// known-rule name. FitConditionFormat 2, together with the literal 1, makes up
    /// FitConditionFormats.
    /// </summary>
    public const int TemplateVersion = 1;
    public const int GeneratorVersion = 1;
    public const int GeometryRule = 1;
    public const int LayoutPolicyVersion = 1;
    public const int CheckRuleVersion = 1;
    public const int PrototypeCheckRule = 3;
    public const int SourceFormat = 1;
    public const int EvidenceFormat = 1;
    public const int FitConditionFormat = 2;
    public const string OutputsMetadataKey = "e01.outputs";
    public const string Tone = "blue";
    /// <summary>
    /// In this type only ArcTol is read: it is the step of the measured fields and the lower bound
    /// of seat.lip.h. NearTol 0.02 and NearEps 1e-9 carry the same figures as the 0.02 clearance
    /// and the 1e-9 margin that CheckRuleDescription keeps apart.
    /// </summary>
    public const double NumEps = 1e-7;
    public const double AreaEps = 1e-6;
    public const double NearTol = 0.02;
    public const double NearEps = 1e-9;
    public const double SizeTol = 1e-9;
    public const double ArcTol = 0.01;
    public const double SegTol = 0.005;
    public const double CurveTol = 0.02;
    /// <summary>
    /// ProductLimit 100 is the same 100 mm cap stated in the definition's description and in the
    /// oversize issue titles for product, printed member and output pose.
    /// </summary>
    public const double ProductLimit = 100;
    /// <summary>
    /// These minimums repeat figures written into FieldTable constraint text: WallMin 3 and
    /// WallTarget 4 for seat.w, ShoulderTMin 1.2 for sh.t and fs.t, RetTMin 1.5 for ret.t, FloorMin
    /// 1.2 for the nut pocket floor, EdgeMin 3 for hole edges, and EngageMin 0.8 and ProtrudeMin
    /// 0.5 for screw engagement and protrusion.
    /// </summary>
    public const double WallMin = 3;
    public const double WallTarget = 4;
    public const double EdgeMin = 3;
    public const double ShoulderTMin = 1.2;
    public const double RetTMin = 1.5;
    public const double OverlapMin = 0.5;
    public const double FloorMin = 1.2;
    public const double EngageMin = 0.8;
    public const double ProtrudeMin = 0.5;
    /// <summary>
    /// These two bound the interference candidate range that the fit.dD row states as −0.10 ≤ ΔD
    /// &lt; 0. For example, ΔD −0.05 lies inside that range and −0.2 lies outside it.
    /// </summary>
    public const double PressDomainMin = -0.1;
    public const double PressDomainMax = 0;
    public const double PathClear = 5;
    public const double PenShrink = 0.02;
    /// <summary>
    /// The description strings are plain text paired with the rule and format numbers above. No
    /// method in this type reads them.
    /// </summary>
    public const string GeometryRuleDescription =
        "每个打印成员＝沿 Y 的分层棱柱（XZ 截面：外形∖座孔∖肩开口∖Y 向孔，倒角为真实圆锥）与"
        + "沿 Z 的块（S01/S03 底脚、S03 分体耳：XY 截面∖Z 向孔∖沉台／螺母避让）"
        + "在轴向对齐平面上共面相接；座孔、后肩、前限位、盖与上盖读取同一轴线。"
        + "不做自动填孔、封槽、改孔位或截小圆角。";
    /// <summary>
    /// The check rule text names format 2 as current and 1 as the older format, the same pair
    /// listed in FitConditionFormats.
    /// </summary>
    public const string CheckRuleDescription =
        "E01 检查口径 1（＝设计原型口径 3，V1.1.1 复核修补）：止挡接触分别计算真实名义接触、"
        + "允许环带内接触与带外接触；异向截面的近距判定用精确闭区间投影（边界边裁剪＋带边界截线），不按面积清理丢掉小于 0.02 的近距；"
        + "凸体扫掠近距用真实边界距离；面积清理容差、曲线离散误差（内接、含轴向极值顶点）、"
        + "业务净距 0.02 与数值余量 1e-9 分开；"
        + "J03 适用性逐项比对档位保存的版本化配合条件快照，条件格式只认已登记的格式"
        + "（2 当前、1 旧格式），未知或未记录的格式一律“条件格式无法确认，适用性未确认”。";
    /// <summary>
    /// Describes what a source of format 1 holds: structure, bearing data, fit, shoulders, mounts,
    /// fasteners, product scope, J03 link, process, output poses and the four record kinds.
    /// </summary>
    public const string SourceFormatDescription =
        "源数据格式 1（E01 V1.0：结构、轴承来源与尺寸快照、端面接触资料、座孔配合、后肩、前限位、"
        + "底脚／法兰／分体、安装孔、紧固件选择、成品范围、J03 关联、工艺条件、输出姿态、四类记录）";
    /// <summary>
    /// KeyMaximum limits identifier-like text parameters (preset, spec.ref, j03.ref, proc.dev).
    /// TextMaximum limits free text and every snapshot field. EvidenceSnapshotMaximum limits the
    /// hidden cond and lk record fields.
    /// </summary>
    public const int KeyMaximum = 512;
    /// <summary>
    /// DemoBearingNote is the default text of brg.note, which pairs with the default "demo" value
    /// of brg.src.
    /// </summary>
    public const string DemoBearingNote = "DEMO-B20 虚拟轴承包络算例（不是实际型号）";
    public const int TextMaximum = 2000;
    public const int EvidenceSnapshotMaximum = 16000;

    /// <summary>
    /// These string fragments are shared by many FieldTable rows, so rows with the same
    /// applicability, step wording or effect carry identical text. MmStepNoted is MmStep with an
    /// appended note, and each row uses one or the other.
    /// </summary>
    private const string AllStructures = "S01／S02／S03";
    private const string MmStep = "毫米尺寸／距离按 1 mm（Shift 0.1）";
    private const string MmStepNoted = "毫米尺寸／距离按 1 mm（Shift 0.1；主会话 2026-11-11 J3，CLAUDE.md §9.2）";
    private const string ThinStep = "≤5 mm 薄特征";
    private const string GeometryEffect = "改变制造几何";

    /// <summary>
    /// Each row describes one numeric parameter. Parameters, Field and FieldPlace read its key,
    /// label, unit, default, bounds, step, optional flag, tab and group; the remaining text columns
    /// carry constraint, applicability, failure, remedy and note wording. Only the two rows listed
    /// in OptionalNumberKeys have a null default. Row order is the order of the numeric descriptors
    /// in Definition and of NumberKeys.
    /// </summary>
    private static readonly BearingHousingFieldSpec[] FieldTable =
    {
        new("brg.D", "轴承外径 D", "mm", "权威", 20, 0.5, 90, "D＞d；D＋ΔD＞0；座孔与外围材料不超总预算", ArcTol, "实测量", false, AllStructures, "外圈外圆柱面直径", "始终生效", "body、ret、cap", "D≤d 或非有限", "修正为实测值或改选有资料的规格", "改变配合与止挡判断", "brg", "brg", "虚拟算例／规格快照／用户测量", "座孔配合对象是外径 D（不是内径 d 或轴径）"),
        new("brg.d", "轴承内径 d", "mm", "权威", 8, 0.2, 80, "0＜d＜D", ArcTol, "实测量", false, AllStructures, "内圈内孔直径", "始终生效", "参考", "d≥D", "修正实测值", "只改检查", "brg", "brg", "虚拟算例／规格快照／用户测量", "只用于轴与开口避让，不是座孔配合对象"),
        new("brg.B", "轴承宽度 B", "mm", "权威", 7, 0.2, 60, "B＞0；无前限位时 B≤Lseat；有前限位时 gAxial＝Lstop−B", ArcTol, "实测量", false, AllStructures, "外圈两端面间距", "始终生效", "body、ret、cap", "B 超出座孔或止挡距离", "改设计尺寸（Lseat、盖位）或核对轴承", "改变配合与止挡判断", "brg", "brg", "虚拟算例／规格快照／用户测量", "轴向宽度；改 B 不暗中移动肩或盖"),
        new("brg.cr.ri", "后端面允许接触内半径", "mm", "权威", 8, 0, 45, "ri＜ro≤D/2", ArcTol, "实测量", false, AllStructures, "自轴线", "后端面资料已知时生效", BodyRole, "环带非法", "补齐有来源的资料", "改变配合与止挡判断", "brg", "contact", "虚拟算例／规格快照／用户测量", "后端面允许被后肩作用的环带内缘；其内侧为禁止肩接触区"),
        new("brg.cr.ro", "后端面允许接触外半径", "mm", "权威", 10, 0, 45, "ri＜ro≤D/2", ArcTol, "实测量", false, AllStructures, "自轴线", "后端面资料已知时生效", BodyRole, "环带非法", "补齐有来源的资料", "改变配合与止挡判断", "brg", "contact", "虚拟算例／规格快照／用户测量", "后端面允许接触环带外缘"),
        new("brg.cf.ri", "前端面允许接触内半径", "mm", "权威", 8, 0, 45, "ri＜ro≤D/2", ArcTol, "实测量", false, AllStructures, "自轴线", "前端面资料已知时生效", "ret、cap、body（S03）", "环带非法", "补齐资料", "改变配合与止挡判断", "brg", "contact", "虚拟算例／规格快照／用户测量", "前端面允许被前盖／前半肩作用的环带内缘；其内侧禁止接触"),
        new("brg.cf.ro", "前端面允许接触外半径", "mm", "权威", 10, 0, 45, "ri＜ro≤D/2", ArcTol, "实测量", false, AllStructures, "自轴线", "前端面资料已知时生效", "ret、cap、body（S03）", "环带非法", "补齐资料", "改变配合与止挡判断", "brg", "contact", "虚拟算例／规格快照／用户测量", "前端面允许接触环带外缘"),
        new("brg.eD", "外径误差 ±（可空＝未知）", "mm", "权威", null, 0, 2, "≥0", 0.001, "测量误差", true, AllStructures, "对 D 的对称区间", "始终生效", "检查", "负值", "清空或改正", "只改检查", "brg", "tol", "用户测量／规格快照", "只在资料支持时填写；空＝未知（不写成 0，不按小数位推断）"),
        new("brg.eB", "宽度误差 ±（可空＝未知）", "mm", "权威", null, 0, 2, "≥0", 0.001, "测量误差", true, AllStructures, "对 B 的对称区间", "始终生效", "检查", "负值", "清空或改正", "只改检查", "brg", "tol", "用户测量／规格快照", "空＝未知"),
        new("fit.dD", "座孔直径总修正 ΔD", "mm", "权威", 0.3, -5, 5, "−D＜ΔD；间隙＞0／名义接触＝0／过盈候选 −0.10≤ΔD＜0", ArcTol, "配合增量", false, AllStructures, "座孔直径相对轴承外径", "始终生效", "body、cap", "与配合方式不符或超出支持域", "改配合方式或 ΔD（不自动改成正数）", GeometryEffect, "fit", "fit", "用户设计值（候选）／J03 档", "Dseat＝D＋ΔD；直径语义：名义直径差 cD＝ΔD，单边径向差 cr＝ΔD/2；不另暗加“推荐间隙”或“打印补偿”"),
        new("seat.L", "座孔有效长度 Lseat", "mm", "权威", 7.4, 0.5, 60, "无前限位时 B≤Lseat；入口倒角＋卡边 ＜ Lseat", 1, MmStep, false, AllStructures, "Y＝0 → Y＝Lseat", "始终生效", "body、cap", "轴承超出座孔（不偷偷加深）", "改 Lseat 或核对 B", GeometryEffect, "seat", "seat", "用户设计值（候选）", "后肩工作面 Y＝0 到座孔前端；座体前安装基准面同在 Y＝Lseat（S03 为两半肩工作面间距 Lstop）"),
        new("seat.w", "座孔径向壁厚", "mm", "权威", 4, 0.5, 30, "≥3（候选）；外形不超总预算", 1, MmStepNoted, false, AllStructures, "座孔圆柱面外向", "始终生效", "body、cap", "壁厚低于候选下限", "加厚或改中心高／孔位", GeometryEffect, "seat", "seat", "候选（目标 4，下限 3）", "凸台外半径 Rb＝Dseat/2＋壁厚；3 mm 下限只用于该筒壁"),
        new("seat.cA", "入口倒角轴向长", "mm", "权威", 0.5, 0, 5, "cA＋卡边长 ＜ Lseat", 0.1, ThinStep, false, "S01／S02", "Y＝Lseat 向 −Y", "S01／S02 时生效", BodyRole, "倒角超过座孔", "减小倒角（不截小）", GeometryEffect, "seat", "seat", "候选（本轮设计细化）", "自座孔前端沿 −Y 的倒角长度；不改变轴向尺寸的起止面"),
        new("seat.cR", "入口倒角径向深", "mm", "权威", 0.5, 0, 5, "cR＜壁厚", 0.1, ThinStep, false, "S01／S02", "座孔圆柱面外向", "S01／S02 时生效", BodyRole, "倒角穿出凸台", "减小倒角", GeometryEffect, "seat", "seat", "候选（本轮设计细化）", "倒角在前端面上的径向宽度（入口直径＝Dseat＋2·cR）"),
        new("seat.lip.h", "入口卡边径向凸出", "mm", "权威", 0.3, ArcTol, 3, "h＞0", ArcTol, "余量", false, "S01／S02", "座孔圆柱面内向", "开启入口卡边时生效", BodyRole, "途中干涉（弹性装入不支持）", "关闭卡边或改装入方案", GeometryEffect, "seat", "seat", "候选（演示途中干涉；弹性卡入不支持）", "卡边内半径＝Dseat/2−h；轴承到位时与卡边端面接触，途中会被挡住"),
        new("seat.lip.L", "入口卡边轴向长", "mm", "权威", 0.4, 0.05, 5, "＜Lseat−cA", 0.1, ThinStep, false, "S01／S02", "倒角内端向 −Y", "开启入口卡边时生效", BodyRole, "超出座孔", "减小", GeometryEffect, "seat", "seat", "候选", "卡边位于倒角内侧 Y∈[Lseat−cA−长, Lseat−cA]"),
        new("sh.t", "后肩轴向厚", "mm", "权威", 2, 0.2, 20, "≥1.2（候选）；＞开口倒角", 1, MmStepNoted, false, AllStructures, "Y＝−tR → 0", "始终生效", "body、cap（S03 上半肩）", "后肩过薄", "加厚", GeometryEffect, "seat", "seat", "候选（下限 1.2）", "后肩工作面 Y＝0 之后的轴向材料厚 tR（与法兰厚分开定义）"),
        new("sh.dO", "后肩开口直径（通轴）", "mm", "权威", 16.4, 1, 80, "d＜开口＜D；开口/2＋倒角 ≥ 后端面允许接触内半径", 1, MmStep, false, AllStructures, "自轴线", "始终生效", "body、cap", "不能止挡／压到禁止区／挡轴", "改开口直径", GeometryEffect, "seat", "seat", "候选", "通轴开口；开口半径须＜D/2 才能止挡，且不得进入禁止接触区"),
        new("sh.ch", "后肩开口边倒角", "mm", "权威", 0.5, 0, 3, "＜后肩厚", 0.1, ThinStep, false, AllStructures, "开口边", "始终生效", "body、cap", "倒角穿过后肩", "减小", GeometryEffect, "seat", "seat", "候选（基本倒角 0.5）", "后肩工作面内边缘 45° 倒角；减少实际接触面积"),
        new("fs.t", "前半肩轴向厚（S03）", "mm", "权威", 2, 0.2, 20, "≥1.2", 1, MmStepNoted, false, "S03", "Y＝Lseat → Lseat＋tF", "S03 时生效", "body、cap", "过薄", "加厚", GeometryEffect, "seat", "front", "候选（下限 1.2）", "S03 两端上下半肩之前端；Lstop＝Lseat 来自两端实际工作面，不借用轴向盖的 gFace"),
        new("fs.dO", "前半肩开口直径（S03）", "mm", "权威", 16.4, 1, 80, "d＜开口＜D", 1, MmStep, false, "S03", "自轴线", "S03 时生效", "body、cap", "不能止挡／压到禁止区", "改开口", GeometryEffect, "seat", "front", "候选", "前半肩通轴开口"),
        new("fs.ch", "前半肩开口边倒角（S03）", "mm", "权威", 0.5, 0, 3, "＜前半肩厚", 0.1, ThinStep, false, "S03", "开口边", "S03 时生效", "body、cap", "倒角穿过", "减小", GeometryEffect, "seat", "front", "候选", "前半肩工作面内边缘倒角"),
        new("ret.t", "限位盖厚", "mm", "权威", 3, 0.5, 20, "≥1.5", 1, MmStepNoted, false, "S01／S02", "盖安装基准面向 +Y", "开启轴向限位盖时生效", RetRole, "过薄", "加厚", GeometryEffect, "seat", "front", "候选（下限 1.5）", "盖板轴向厚（盖鼻另计）"),
        new("ret.dO", "限位盖开口直径", "mm", "权威", 16.4, 1, 80, "d＜开口＜D", 1, MmStep, false, "S01／S02", "自轴线", "开启轴向限位盖时生效", RetRole, "不能止挡／压到禁止区", "改开口", GeometryEffect, "seat", "front", "候选", "前限位环带内缘＝开口/2＋倒角；须＜D/2 才能止挡"),
        new("ret.ch", "限位盖开口边倒角", "mm", "权威", 0.5, 0, 3, "＜盖厚（或盖鼻长）", 0.1, ThinStep, false, "S01／S02", "开口边", "开启轴向限位盖时生效", RetRole, "倒角穿过", "减小", GeometryEffect, "seat", "front", "候选", "盖工作面内边缘倒角"),
        new("ret.gF", "盖面间距 gFace", "mm", "权威", 0, -5, 5, "本轮支持 gFace＝0", ArcTol, "间隙", false, "S01／S02", "Y＝Lseat → 盖安装基准面", "开启轴向限位盖时生效", RetRole, "重叠／间隔结构未定义", "改回 0（不静默归零）", GeometryEffect, "seat", "front", "用户设计值", "盖安装基准面与座体前安装面（Y＝Lseat）的间距；0＝正常面接触，负值保留并检重叠，正值须有定位／间隔结构（本轮未定义 → 诊断草稿）"),
        new("ret.pN", "盖鼻轴向投影 pNose", "mm", "权威", 0, 0, 20, "Lstop＝Lseat＋gFace−pNose", 1, MmStepNoted, false, "S01／S02", "盖安装基准面向 −Y", "开启轴向限位盖时生效", RetRole, "盖鼻撞座孔或轴承", "减小 pNose 或盖鼻外径", GeometryEffect, "seat", "front", "用户设计值", "自盖安装基准面沿 −Y 到限位工作面；实际伸入座孔＝max(0, pNose−gFace)"),
        new("ret.dN", "盖鼻外径", "mm", "权威", 19, 1, 80, "开口＜盖鼻外径＜Dseat", 1, MmStep, false, "S01／S02", "自轴线", "盖鼻投影＞0 时生效", RetRole, "盖鼻撞座孔", "减小", GeometryEffect, "seat", "front", "候选", "盖鼻伸入座孔的外径；须＜Dseat"),
        new("ret.x", "盖连接孔心 |X|", "mm", "权威", 17, 3, 60, "螺钉杆不碰凸台；孔边≥3；与安装孔分开", 1, MmStep, false, "S01／S02", "自轴线", "开启轴向限位盖时生效", "body、ret", "杆碰凸台／孔边不足／与安装孔相交", "改孔位", GeometryEffect, "seat", "retfix", "候选（本轮设计细化）", "S01：本体与盖的两耳在 (±x, Hc)；S02：盖耳 (±x, 0)，螺钉穿过法兰孔进背面六角槽螺母"),
        new("ret.r", "盖耳半径", "mm", "权威", 4.8, 1, 20, "耳半径−孔半径≥3", 1, MmStepNoted, false, "S01／S02", "孔心", "开启轴向限位盖时生效", "body、ret", "孔边不足", "加大", GeometryEffect, "seat", "retfix", "候选", "盖与本体连接耳的外圆半径"),
        new("ret.hd", "盖连接孔径", "mm", "权威", 3.2, 0.5, 10, "＞螺钉杆径", 1, MmStepNoted, false, "S01／S02", "孔轴", "开启轴向限位盖时生效", "body、ret", "杆孔过小", "加大孔径", GeometryEffect, "seat", "retfix", "候选（DEMO-M3 通孔）", "盖、耳与法兰上的连接通孔直径"),
        new("ret.L", "盖螺钉长度", "mm", "权威", 16, 4, 150, "按夹紧厚度与螺母位置", 1, MmStep, false, "S01／S02", "头下支承面", "开启轴向限位盖时生效", "另备件", "过短／过长／伸出安装面", "改长度", "不改打印几何（改另备件与成品范围）", "seat", "retfix", "虚拟紧固件（DEMO-M3）", "头下长度；S01 穿通螺栓伸出螺母 ≥0.5、S02 不伸出安装面且啮合 ≥0.8×螺母厚"),
        new("ret.pk", "螺母槽深（S02）", "mm", "权威", 2.6, 0.5, 10, "槽底厚＝tF−槽深 ≥1.2", 1, MmStepNoted, false, "S02", "Y＝−tR 向 +Y", "S02 开启限位盖时生效", BodyRole, "槽底过薄", "减小槽深或加厚法兰", GeometryEffect, "seat", "retfix", "候选", "S02 法兰背面六角螺母槽深（自安装面向 +Y）"),
        new("ret.pc", "螺母槽对边间隙", "mm", "权威", 0.3, 0, 2, "≥0", ArcTol, "间隙", false, "S02", "螺母对边", "S02 开启限位盖时生效", BodyRole, "螺母放不进", "加大", GeometryEffect, "seat", "retfix", "候选", "槽对边＝螺母对边＋间隙"),
        new("base.Hc", "中心高 Hc", "mm", "权威", 20, 1, 150, "Hc−Dseat/2 ≥ 底脚厚（座孔不进底脚）", 1, MmStep, false, "S01／S03", "Z＝0 → 轴心", "S01／S03 时生效", "body、cap", "座孔进入底脚", "加高或改底脚厚", GeometryEffect, "seat", "base", "用户设计值", "底部安装面 Z＝0 到轴心；法兰款休眠"),
        new("base.W", "底脚宽（X）", "mm", "权威", 56, 5, 150, "孔边≥3；成品≤100", 1, MmStep, false, "S01／S03", "对称于 X＝0", "S01／S03 时生效", BodyRole, "孔边不足", "加宽或改孔距", GeometryEffect, "seat", "base", "用户设计值", "底脚 X 向总宽"),
        new("base.D", "底脚深（Y）", "mm", "权威", 28, 5, 150, "≥座体 Y 范围；孔边≥3", 1, MmStep, false, "S01／S03", "以底脚中心 Y 对称", "S01／S03 时生效", BodyRole, "底脚短于座体", "加深", GeometryEffect, "seat", "base", "用户设计值", "底脚 Y 向总深"),
        new("base.T", "底脚厚", "mm", "权威", 5, 0.5, 30, "＞沉台深", 1, MmStepNoted, false, "S01／S03", "Z＝0 → T", "S01／S03 时生效", BodyRole, "沉台穿底", "加厚", GeometryEffect, "seat", "base", "用户设计值", "底脚 Z 向厚"),
        new("base.yc", "底脚中心 Y", "mm", "权威", 0, -50, 50, "底脚覆盖座体 Y 范围", 1, MmStep, false, "S01／S03", "Y＝0", "S01／S03 时生效", BodyRole, "底脚未覆盖座体", "改位置或加深", GeometryEffect, "seat", "base", "用户设计值", "底脚在 Y 向的中心位置（相对后肩工作面）"),
        new("base.web", "腹板宽（X）", "mm", "权威", 24, 1, 150, "腹板与凸台、底脚真实连通", 1, MmStep, false, "S01／S03", "对称于 X＝0", "S01／S03 时生效", BodyRole, "腹板过窄不连通", "加宽", GeometryEffect, "seat", "base", "用户设计值", "连续腹板连接座体与底脚；与凸台融合"),
        new("base.rf", "腹板根圆角", "mm", "权威", 0.5, 0, 5, "≤ 腹板到孔边距离；≤ Hc−Rb−底脚厚（若凸台低）", 0.1, ThinStep, false, "S01／S03", "腹板侧面与底脚顶面交线", "S01／S03 时生效", BodyRole, "圆角超界", "减小", GeometryEffect, "seat", "base", "候选（基本圆角 0.5）", "腹板与底脚顶面的内圆角；超出可行域报错，不截小"),
        new("mnt.px", "底脚孔心 |X|", "mm", "权威", 22, 0, 50, "孔边≥3；头部／工具不碰腹板、凸台与耳", 1, MmStep, false, "S01／S03", "X＝0", "S01／S03 时生效", BodyRole, "孔边不足／头或工具受阻", "改孔位", GeometryEffect, "seat", "mount", "用户设计值", "底脚安装孔 X＝±此值（孔轴沿 Z）"),
        new("mnt.py", "底脚孔 Y 偏移", "mm", "权威", 0, -50, 50, "孔边≥3", 1, MmStep, false, "S01／S03", "底脚中心 Y", "S01／S03 时生效", BodyRole, "孔边不足", "改孔位", GeometryEffect, "seat", "mount", "用户设计值", "两孔：Y＝底脚中心＋此值；四孔：Y＝底脚中心 ± 此值"),
        new("fl.W", "法兰宽（X）", "mm", "权威", 44, 5, 150, "孔边≥3；≥凸台直径", 1, MmStep, false, "S02", "对称于 X＝0", "S02 时生效", BodyRole, "孔边不足／法兰小于凸台", "加宽", GeometryEffect, "seat", "flange", "用户设计值", "法兰 X 向总宽（对称圆角矩形）"),
        new("fl.H", "法兰高（Z）", "mm", "权威", 36, 5, 150, "孔边≥3", 1, MmStep, false, "S02", "对称于 Z＝0", "S02 时生效", BodyRole, "孔边不足", "加高", GeometryEffect, "seat", "flange", "用户设计值", "法兰 Z 向总高"),
        new("fl.t", "法兰厚 tF", "mm", "权威", 4, 0.5, 30, "≥后肩厚；槽底≥1.2", 1, MmStepNoted, false, "S02", "安装面 Y＝−tR 向 +Y", "S02 时生效", BodyRole, "过薄", "加厚", GeometryEffect, "seat", "flange", "用户设计值", "法兰 Y∈[−tR, −tR＋tF]；与后肩厚分开定义"),
        new("fl.rc", "法兰圆角", "mm", "权威", 4, 0, 50, "≤min(W,H)/2；孔边≥3", 1, MmStepNoted, false, "S02", "法兰四角", "S02 时生效", BodyRole, "圆角超界", "减小", GeometryEffect, "seat", "flange", "用户设计值", "四角圆角；超过短边一半或碰孔边时报错，不截小"),
        new("fl.px", "法兰孔心 |X|", "mm", "权威", 16, 0, 50, "孔边≥3；不穿破座孔；头部／工具不碰凸台", 1, MmStep, false, "S02", "轴线", "S02 时生效", BodyRole, "穿破座孔／孔边不足／受阻", "改孔位", GeometryEffect, "seat", "flange", "用户设计值", "四孔 (±px, ±pz)；二孔 (±px, 0)；孔轴沿 Y"),
        new("fl.pz", "法兰孔心 |Z|", "mm", "权威", 12, 0, 50, "同上", 1, MmStep, false, "S02", "轴线", "S02 四孔时生效", BodyRole, "同上", "改孔位", GeometryEffect, "seat", "flange", "用户设计值", "四孔时生效"),
        new("mnt.hd", "安装孔径", "mm", "权威", 3.2, 0.5, 10, "＞螺钉杆径", 1, MmStepNoted, false, AllStructures, "孔轴", "始终生效", BodyRole, "杆孔过小", "加大", GeometryEffect, "seat", "mount", "候选（DEMO-M3 通孔）", "座体安装通孔直径（底脚沿 Z、法兰沿 Y）"),
        new("mnt.cbD", "沉台直径", "mm", "权威", 6.5, 0, 20, "＞头径；孔边≥3", 1, MmStepNoted, false, AllStructures, "孔轴", "沉台深＞0 时生效", BodyRole, "头放不进／孔边不足", "改直径", GeometryEffect, "seat", "mount", "候选", "螺钉头沉台（沉台深＞0 时生效）"),
        new("mnt.cbH", "沉台深", "mm", "权威", 0, 0, 20, "＜底脚厚或法兰厚", 1, MmStepNoted, false, AllStructures, "底脚顶面／法兰前面", "始终生效", BodyRole, "沉台穿透", "减小", GeometryEffect, "seat", "mount", "候选（默认 0＝头压在顶面）", "自安装孔进口面向内的沉台深度"),
        new("mnt.L", "安装螺钉长度", "mm", "权威", 12, 4, 150, "＞夹紧厚度；计入成品时影响成品尺寸", 1, MmStep, false, AllStructures, "头下支承面", "始终生效", "另备件", "过短", "改长度", "不改打印几何（改另备件与成品范围）", "seat", "mount", "虚拟紧固件（DEMO-M3）", "头下长度；伸出部分进入外部工件（工件未知时有效紧固长度未确认）"),
        new("sp.g", "合缝间隙 gSplit", "mm", "权威", 0, -2, 5, "≥0；＞0 时孔周不完整（弧面定义直径）", ArcTol, "间隙", false, "S03", "Z＝Hc 向 +Z", "S03 时生效", "body、cap", "负值重叠", "改回 ≥0", GeometryEffect, "seat", "split", "用户设计值（默认 0＝定位合拢）", "下座合缝面 Z＝Hc（过轴心）、上盖合缝面 Z＝Hc＋gSplit；两半孔弧取同一个圆；不代替 gAxial 或 gFace"),
        new("sp.h", "分体耳厚（上下各）", "mm", "权威", 6, 1, 30, "下耳底 ＞ 底脚顶＋螺母厚＋放入间隙", 1, MmStep, false, "S03", "合缝面", "S03 时生效", "body、cap", "螺母放不进", "改耳厚或中心高", GeometryEffect, "seat", "split", "候选", "下耳 Z∈[Hc−h, Hc]、上耳 Z∈[Hc＋gSplit, Hc＋gSplit＋h]"),
        new("sp.xo", "分体耳外缘 |X|", "mm", "权威", 24, 5, 60, "＞孔心＋孔半径＋3", 1, MmStep, false, "S03", "X＝0", "S03 时生效", "body、cap", "孔边不足", "加大", GeometryEffect, "seat", "split", "候选", "耳块 X∈[Rb, xo]（Rb＝凸台外半径）"),
        new("sp.xh", "分体连接孔心 |X|", "mm", "权威", 19.25, 3, 60, "Rb＋孔半径＋3 ≤ xh ≤ xo−孔半径−3", 1, MmStep, false, "S03", "X＝0", "S03 时生效", "body、cap", "孔边不足", "改孔位", GeometryEffect, "seat", "split", "候选", "竖直连接孔 (±xh, 座体 Y 中心)"),
        new("sp.hd", "分体连接孔径", "mm", "权威", 3.2, 0.5, 10, "＞螺钉杆径", 1, MmStepNoted, false, "S03", "孔轴", "S03 时生效", "body、cap", "杆孔过小", "加大", GeometryEffect, "seat", "split", "候选（DEMO-M3 通孔）", "上下耳竖直通孔"),
        new("sp.L", "上盖螺钉长度", "mm", "权威", 16, 4, 150, "≥两耳厚＋gSplit＋螺母厚＋0.5；尖端不进底脚", 1, MmStep, false, "S03", "头下支承面", "S03 时生效", "另备件", "过短／过长", "改长度", "不改打印几何（改另备件与成品范围）", "seat", "split", "虚拟紧固件（DEMO-M3）", "自上耳顶面向下；穿过两耳与螺母，伸出 ≥0.5"),
        new("env.shaft.d", "轴段参考直径", "mm", "采用条件（参考）", 8, 0.2, 80, "＜开口", ArcTol, "实测量", false, AllStructures, "自轴线", "采用轴段参考时生效", "参考", "挡轴", "改开口", "不改打印几何（只改参考与检查）", "seat", "env", "参考（用户测量）", "只在采用轴段参考时参与开口避让"),
        new("env.shaft.L", "轴段参考长度", "mm", "采用条件（参考）", 40, 1, 300, "声明为成品时成品≤100", 1, MmStep, false, AllStructures, "起点 Y", "采用轴段参考时生效", "参考／成品（声明时）", "成品超限", "缩短或不声明为成品", "不改打印几何（只改参考与检查）", "seat", "env", "参考", "自 Y＝起点沿 +Y 的长度；声明为成品组件时计入成品尺寸"),
        new("env.shaft.y0", "轴段参考起点 Y", "mm", "采用条件（参考）", -20, -150, 150, "—", 1, MmStep, false, AllStructures, "Y＝0", "采用轴段参考时生效", "参考", "—", "—", "不改打印几何（只改参考与检查）", "seat", "env", "参考", "轴段后端 Y 坐标"),
        new("proc.lh", "工艺层高", "mm", "权威", 0.2, 0.05, 1, "—", ArcTol, "工艺参数", false, AllStructures, "—", "始终生效", "检查", "—", "—", "只改检查", "fit", "proc", "工艺条件（与 J03 档比对）", "只参与 J03 档适用性与记录；不改几何"),
    };

    /// <summary>
    /// Ordinal key lookup over FieldTable. It is declared after FieldTable, so the table is already
    /// filled when the map is built. ToDictionary throws during type initialization if two rows
    /// share a key.
    /// </summary>
    private static readonly Dictionary<string, BearingHousingFieldSpec> FieldMap =
        FieldTable.ToDictionary(f => f.Key, StringComparer.Ordinal);

    /// <summary>
    /// Identities and data texts for the demo screw, nut and tool. BomLines uses the screw and nut
    /// names and sources for every purchased fastener line.
    /// </summary>
    public const string ScrewId = "DEMO-M3";
    public const string ScrewName = "DEMO-M3 虚拟内六角圆柱头螺钉";
    public const string ScrewSource = "虚拟测试数据：杆径 3、头径 5.5、头高 3（不是标准件快照）";
    public const string NutId = "DEMO-N3";
    public const string NutName = "DEMO-N3 虚拟六角螺母";
    public const string NutSource = "虚拟测试数据：对边 5.5、厚 2.4";
    public const string ToolId = "DEMO-T";
    public const string ToolName = "DEMO-T 虚拟内六角扳手接近包络";
    public const string ToolSource = "虚拟测试数据：自螺钉头顶面沿螺钉轴外伸 ⌀7×40 的直柱（不代表任何真实工具）";
    public const string PurchasedNote = "另备件，不输出（DEMO 虚拟数据）";
    /// <summary>
    /// "edit" is not one of the pose ids; OutputMatrix answers it with the identity before any pose
    /// lookup.
    /// </summary>
    public const string EditPoseId = "edit";
    /// <summary>
    /// CreateDefaults builds its values through this preset id.
    /// </summary>
    public const string RecommendedPresetId = "A";
    public const string EvidenceFormatDescription =
        "记录格式 1（E01 V1.0：成员签名、配合适用指纹、另备件、成品范围、检查条件、J03 关联、逐成员输出姿态）";
    /// <summary>
    /// Scene ids are constants so that SceneName, SceneSummary, SceneBase and ScenePatch can switch
    /// on them.
    /// </summary>
    public const string SceneBret = "Bret";
    public const string SceneAret = "Aret";

    /// <summary>
    /// Each rotation is nine numbers in one fixed 3×3 layout, and the bore axis of the design is Y.
    /// RxMinus and RxPlus are opposite quarter turns about X that put the bore axis on Z; poses
    /// using them are tagged "V". I3, RyHalf (a half turn about Y) and RyPlus (a quarter turn about
    /// Y) keep the bore along Y and are tagged "H". Index 7 is ±1 in the two X turns and 0 in the
    /// other three, which OutputDirection relies on.
    /// </summary>
    private static readonly double[] I3 = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
    private static readonly double[] RxMinus = { 1, 0, 0, 0, 0, 1, 0, -1, 0 };
    private static readonly double[] RxPlus = { 1, 0, 0, 0, 0, -1, 0, 1, 0 };
    private static readonly double[] RyHalf = { -1, 0, 0, 0, 1, 0, 0, 0, -1 };
    private static readonly double[] RyPlus = { 0, 0, 1, 0, 1, 0, -1, 0, 0 };

    /// <summary>
    /// The accepted fit condition formats: the older 1 first, then the current FitConditionFormat.
    /// </summary>
    public static IReadOnlyList<int> FitConditionFormats { get; } = new[] { 1, FitConditionFormat };
    public static IReadOnlyList<string> CategoryIds { get; } = new[] { "engineering-parts", "engineering" };
    /// <summary>
    /// Search names for the template family, in Chinese and English.
    /// </summary>
    public static IReadOnlyList<string> FamilyAliases { get; } = new[]
    {
        "轴承座", "轴承支座", "立式轴承座", "法兰轴承座", "分体轴承座", "bearing housing", "pillow block",
    };
    public static IReadOnlyList<double> Budget0 { get; } = new[] { 60.0, 45, 45 };
    /// <summary>
    /// The same three codes serve as the choices of the "structure" parameter and as the values
    /// recognised by IsStructure, StructureKind and StructureKey.
    /// </summary>
    public static IReadOnlyList<string> Structures { get; } = new[] { "S01", "S02", "S03" };
    /// <summary>
    /// Layer letters. LayerName names them, DependencyLayer assigns fields to G, F or P, and issue
    /// entries list their layers from this same set.
    /// </summary>
    public static IReadOnlyList<string> Layers { get; } = new[] { "G", "F", "P", "S", "M", "J", "R" };
    /// <summary>
    /// IsStructure is the only exact test. StructureKind maps null, empty and any unknown code to
    /// S01, so StructureKind("S04") returns S01 while IsStructure("S04") is false.
    /// </summary>
    public static bool IsStructure(string structure) => structure is "S01" or "S02" or "S03";
    public static BearingHousingStructure StructureKind(string structure) => structure switch
    {
        "S02" => BearingHousingStructure.S02,
        "S03" => BearingHousingStructure.S03,
        _ => BearingHousingStructure.S01,
    };
    /// <summary>
    /// Inverse of StructureKind for the three enum values; any other enum value comes back as
    /// "S01".
    /// </summary>
    public static string StructureKey(BearingHousingStructure structure) => structure switch
    {
        BearingHousingStructure.S02 => "S02",
        BearingHousingStructure.S03 => "S03",
        _ => "S01",
    };
    /// <summary>
    /// The name and summary go through StructureKind, so an unknown code is named and summarised as
    /// S01.
    /// </summary>
    public static string StructureName(string structure) => StructureKind(structure) switch
    {
        BearingHousingStructure.S02 => "S02 法兰座",
        BearingHousingStructure.S03 => "S03 分体座",
        _ => "S01 立式整体座",
    };
    public static string StructureSummary(string structure) => StructureKind(structure) switch
    {
        BearingHousingStructure.S02 => "法兰安装面垂直轴线；法兰与座孔凸台一件；中心高休眠；前盖可选",
        BearingHousingStructure.S03 => "下座＋上盖两件；过轴心水平分体；轴承从上方径向放入；两端上下半肩限位（定位合拢型）",
        _ => "底脚＋连续腹板＋圆孔座体一件；轴线水平；轴承从前方沿 −Y 装入、靠后肩；前盖可选",
    };
    /// <summary>
    /// S03 always has body and cap and ignores retainerOn. S01 and S02 get body plus ret when the
    /// retainer is on, else the body alone. For example, MembersOf(S02, true) gives body and ret,
    /// while MembersOf(S03, true) gives body and cap.
    /// </summary>
    public static IReadOnlyList<string> MembersOf(BearingHousingStructure structure, bool retainerOn) =>
        structure == BearingHousingStructure.S03 ? new[] { BodyRole, CapRole }
        : retainerOn ? new[] { BodyRole, RetRole }
        : new[] { BodyRole };
    public static IReadOnlyList<string> Roles { get; } = new[] { BodyRole, RetRole, CapRole };
    /// <summary>
    /// Sort key for roles: body 1, ret 2, cap 3, and 9 for any other string, so unknown roles sort
    /// last.
    /// </summary>
    public static int RoleOrder(string role) => role switch
    {
        BodyRole => 1,
        RetRole => 2,
        CapRole => 3,
        _ => 9,
    };
    /// <summary>
    /// With a null structure the body role gets the generic name. An unknown role string is
    /// returned unchanged, as in RoleDescription.
    /// </summary>
    public static string RoleName(string role, BearingHousingStructure? structure = null) => role switch
    {
        BodyRole => structure switch
        {
            BearingHousingStructure.S01 => "立式座体",
            BearingHousingStructure.S02 => "法兰座体",
            BearingHousingStructure.S03 => "下座",
            _ => "座体",
        },
        RetRole => "轴向限位盖",
        CapRole => "分体上盖",
        _ => role,
    };
    public static string RoleDescription(string role) => role switch
    {
        BodyRole => "底脚／法兰、腹板、座孔凸台与后肩一体",
        RetRole => "前侧轴向限位环板（S01/S02 可选，独立打印成员）",
        CapRole => "S03 必需的分体上盖（与轴向限位盖不同角色、不同运动方向）",
        _ => role,
    };
    /// <summary>
    /// Display names for the seven letters in Layers; an unknown letter is returned as it is.
    /// </summary>
    public static string LayerName(string layer) => layer switch
    {
        "G" => "G 制造几何",
        "F" => "F 配合与止挡",
        "P" => "P 装配过程",
        "S" => "S 产品尺寸（100 mm）",
        "M" => "M 目标制造",
        "J" => "J 试片适用（J03）",
        "R" => "R 实物证据",
        _ => layer,
    };
    /// <summary>
    /// Rule 1 is the current rule. Any other positive number is shown as unknown with its invariant
    /// digits, so 2 gives "未知规则 2". Zero or a negative value means no rule was recorded. The
    /// constant arm comes first, so 1 never reaches the "&gt; 0" arm.
    /// </summary>
    public static string GeometryRuleName(int rule) => rule switch
    {
        GeometryRule => "E01 规则 1（V1.0）",
        > 0 => "未知规则 " + rule.ToString(CultureInfo.InvariantCulture),
        _ => "未记录规则",
    };

    /// <summary>
    /// Derived quantities listed for display. With the default D 20, ΔD 0.3 and wall 4, the
    /// formulas give Dseat 20.3, cD 0.3, cr 0.15 and Rb 10.15 + 4 = 14.15. Lseat 7.4 and B 7 give
    /// the gAxial 0.4 quoted in preset C's summary. The area, envelope and volume rows are marked
    /// as coming from final sections or solids, and DerivedValue returns NaN for them.
    /// </summary>
    public static IReadOnlyList<BearingHousingDerivedSpec> Derived { get; } = new[]
    {
        new BearingHousingDerivedSpec("d.Ds", "座孔直径 Dseat", "mm", "D＋ΔD（派生，不另存）", "解析"),
        new BearingHousingDerivedSpec("d.cD", "名义直径差 cD", "mm", "Dseat−D＝ΔD", "解析"),
        new BearingHousingDerivedSpec("d.cr", "名义单边径向差 cr", "mm", "cD/2（同轴）", "解析"),
        new BearingHousingDerivedSpec("d.Rb", "凸台外半径 Rb", "mm", "Dseat/2＋座孔壁厚", "解析"),
        new BearingHousingDerivedSpec("d.Lstop", "止挡距离 Lstop", "mm", "S01/S02：Lseat＋gFace−pNose；S03：两半肩工作面间距 Lseat", "解析"),
        new BearingHousingDerivedSpec("d.gAx", "轴向余隙 gAxial", "mm", "Lstop−B（未开前盖时显示“前端容纳余量 Lseat−B”）", "解析"),
        new BearingHousingDerivedSpec("d.cArea", "后肩实际接触面积", "mm²", "接触平面上真实材料面 ∩ 声明环带（解析＋多边形对照）", "最终截面"),
        new BearingHousingDerivedSpec("d.fArea", "前限位实际接触面积", "mm²", "仅当前限位面与轴承前端面名义接触时非零", "最终截面"),
        new BearingHousingDerivedSpec("d.env", "成品包络", "mm", "正常装配下成品成员与计入的另备件 AABB（实测网格＋解析另备件）", "最终实体"),
        new BearingHousingDerivedSpec("d.mem", "每个打印件包络", "mm", "最终网格", "最终实体"),
        new BearingHousingDerivedSpec("d.out", "输出姿态包络", "mm", "真实旋转全部顶点后落床", "最终实体"),
        new BearingHousingDerivedSpec("d.vol", "材料体积", "mm³", "网格散度公式（与分层解析体积对照）", "最终实体"),
    };

    /// <summary>
    /// Reads the analytic values off a chain that has already been built. A missing Lstop gives
    /// NaN. d.gAx uses GAxial, then Room, then NaN, which fits the row text that shows the front
    /// room Lseat−B when no front cover is fitted.
    /// </summary>
    public static double DerivedValue(BearingHousingChain chain, string key)
    {
        // A null chain throws. A null or unknown key falls into the discard arm and gives NaN
        // instead of throwing.
        ArgumentNullException.ThrowIfNull(chain);
        return key switch
        {
            "d.Ds" => chain.Ds,
            "d.cD" => chain.Cd,
            "d.cr" => chain.Cr,
            "d.Rb" => chain.Rb,
            "d.Lstop" => chain.Lstop ?? double.NaN,
            "d.gAx" => chain.GAxial ?? chain.Room ?? double.NaN,
            _ => double.NaN,
        };
    }
    /// <summary>
    /// Sources includes "unrec" for stored values whose source was never recorded, and brg.src,
    /// brg.cr.src and brg.cf.src take their choices from this full list. SelectableSources leaves
    /// "unrec" out.
    /// </summary>
    public static IReadOnlyList<string> Sources { get; } = new[] { "demo", "meas", "unk", "unrec" };
    public static IReadOnlyList<string> SelectableSources { get; } = new[] { "demo", "meas", "unk" };
    /// <summary>
    /// These are the choice sets of the matching Choice descriptors. In each list the first entry
    /// equals the default that EnumDescriptors passes, for example "4" for fl.pat but "2" for
    /// mnt.pat.
    /// </summary>
    public static IReadOnlyList<string> SpecModes { get; } = new[] { "custom", "spec" };
    public static IReadOnlyList<string> OutsideBands { get; } = new[] { "forbid", "unk" };
    public static IReadOnlyList<string> FitModes { get; } = new[] { "clear", "zero", "press" };
    public static IReadOnlyList<string> FrontModes { get; } = new[] { "none", RetRole };
    public static IReadOnlyList<string> MountPatterns { get; } = new[] { "2", "4" };
    public static IReadOnlyList<string> FlangePatterns { get; } = new[] { "4", "2" };
    public static IReadOnlyList<string> MountScopes { get; } = new[] { "in", "out" };
    public static IReadOnlyList<string> ToolSources { get; } = new[] { "demo", "unk" };
    public static IReadOnlyList<string> ProcessMaterials { get; } = new[] { "PLA", "PETG", "ABS", "other" };
    /// <summary>
    /// BodyPoseKeys is the union of the body pose ids of all three structures. A stored out.body
    /// value can therefore be missing from the current structure's poses, such as "base" under S02;
    /// PoseDef then falls back to that structure's first pose.
    /// </summary>
    public static IReadOnlyList<string> BodyPoseKeys { get; } = new[] { "base", "rear", "side", "mount", "front", "edge" };
    public static IReadOnlyList<string> RetPoseKeys { get; } = new[] { "flat", "inner" };
    public static IReadOnlyList<string> CapPoseKeys { get; } = new[] { "split", "flip" };

    /// <summary>
    /// Holds the same 28 ids, in the same order, that EnumDescriptors yields, covering text and
    /// flag parameters as well as enums. A parameter added to one list and not the other makes the
    /// two disagree.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys { get; } = new[]
    {
        "structure", "preset", "spec.mode", "spec.ref", "brg.src", "brg.note", "brg.meas",
        "brg.cr.src", "brg.cf.src", "brg.cr.out", "brg.cf.out", "fit.mode", "fr.mode", "sh.on", "seat.lip.on",
        "mnt.pat", "fl.pat", "env.mount", "env.mountWhy", "env.shaft.use", "env.shaft.prod", "hw.tool",
        "j03.ref", "proc.mat", "proc.dev", "out.body", "out.ret", "out.cap",
    };

    /// <summary>
    /// Documentation rows for the non-numeric fields, built on first access of EnumFields. The last
    /// array names the parameter ids a row documents: combined rows such as the rear and front
    /// source row cover two ids, and the four record rows cover none. The default column is display
    /// text, not the value EnumDescriptors sets.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<BearingHousingEnumFieldSpec>> LazyEnumFields = new(() => new[]
    {
        new BearingHousingEnumFieldSpec("structure", "结构", "款式卡", "S01", "S01 立式整体座 / S02 法兰座 / S03 分体座", "brg", "换结构是一次成员事务：兼容参数保留、其它休眠，列出成员增减，原子执行、可撤销", new[] { "structure" }),
        new BearingHousingEnumFieldSpec("preset", "候选预设", "款式卡", "A", "A E01-A 立式 / B E01-B 法兰 / C E01-C 分体", "brg", "换预设先列出变化，确认后写入草稿", new[] { "preset" }),
        new BearingHousingEnumFieldSpec("spec.mode", "轴承来源", "分段", "custom", "custom 自定义尺寸（演示默认虚拟算例）/ spec 已有规格快照", "brg", "规格只保存快照（身份、版本、出处、关键尺寸）；版本变更显式预览", new[] { "spec.mode" }),
        new BearingHousingEnumFieldSpec("spec.ref", "规格快照", "下拉", "—", "当前工程里已保存的规格快照（生产没有规格库；型号无版本资料＝规格未解析）", "brg", "型号无资料时显示未解析，不套近似型号", new[] { "spec.ref" }),
        new BearingHousingEnumFieldSpec("brg.src", "轴承尺寸来源", "分段", "demo", "demo 虚拟算例 / meas 用户测量 / unk 未知", "brg", "自定义时生效", new[] { "brg.src", "brg.note", "brg.meas" }),
        new BearingHousingEnumFieldSpec("brg.cr.src／brg.cf.src", "后／前端面接触资料来源", "分段", "demo", "demo / meas / unk", "brg", "未知时肩／盖接触未确认（不显示绿色）", new[] { "brg.cr.src", "brg.cf.src" }),
        new BearingHousingEnumFieldSpec("fit.mode", "配合方式", "分段", "clear", "clear 间隙候选 / zero 名义接触 / press 过盈候选", "fit", "与 ΔD 符号不符时报错，不改数值", new[] { "fit.mode" }),
        new BearingHousingEnumFieldSpec("fr.mode", "前限位（S01/S02）", "开关", "none", "none 只有后肩 / ret 独立轴向限位盖", "seat", "关闭时不显示“双向固定已成立”；S03 固定为两端半肩", new[] { "fr.mode", "sh.on" }),
        new BearingHousingEnumFieldSpec("seat.lip.on", "入口卡边", "开关", "false", "true / false", "seat", "候选：演示途中干涉；弹性卡入不支持", new[] { "seat.lip.on" }),
        new BearingHousingEnumFieldSpec("mnt.pat", "底脚孔型", "分段", "2", "2 两孔 / 4 四孔", "seat", "S01／S03", new[] { "mnt.pat" }),
        new BearingHousingEnumFieldSpec("fl.pat", "法兰孔型", "分段", "4", "4 四孔 / 2 二孔", "seat", "S02", new[] { "fl.pat" }),
        new BearingHousingEnumFieldSpec("env.mount", "安装紧固件是否属于成品", "分段", "in", "in 计入成品 / out 随外部工件（依据必填）", "seat", "改变成品范围定义（不是改角色或隐藏）", new[] { "env.mount" }),
        new BearingHousingEnumFieldSpec("env.mountWhy", "成品范围依据", "文本", "空", "任意文本", "seat", "env.mount＝out 时必填：为空或只有空格＝成品范围未确认（门禁）；随存档与输出摘要保留", new[] { "env.mountWhy" }),
        new BearingHousingEnumFieldSpec("env.shaft.use／prod", "轴段参考／是否属于成品", "开关", "false／false", "true / false", "seat", "默认只作环境避让；声明为成品时计入成品尺寸", new[] { "env.shaft.use", "env.shaft.prod" }),
        new BearingHousingEnumFieldSpec("hw.tool", "工具资料", "分段", "demo", "demo DEMO-T 虚拟包络 / unk 未知", "seat", "未知时工具接近未确认；不填一个很小的工具", new[] { "hw.tool" }),
        new BearingHousingEnumFieldSpec("j03.ref", "J03 配合档", "下拉", "—", "J03 配合档（依赖服务尚未接入时没有可选档位）", "fit", "选择档位先预览，确认后关联；不重复叠加补偿；适用性按档位保存的配合条件快照逐项比对", new[] { "j03.ref" }),
        new BearingHousingEnumFieldSpec("brg.cr.out／brg.cf.out", "允许环带以外（后／前端面）", "分段", "forbid", "forbid 资料写明禁止接触 / unk 资料未说明", "brg", "真实接触伸出允许环带时：禁止→不成立；未说明→未确认（条件项门禁）；旧记录缺失＝未说明", new[] { "brg.cr.out", "brg.cf.out" }),
        new BearingHousingEnumFieldSpec("proc.mat", "工艺材料", "下拉", "PLA", "PLA / PETG / ABS / 其它", "fit", "只参与 J03 适用性与记录", new[] { "proc.mat" }),
        new BearingHousingEnumFieldSpec("proc.dev", "工艺设备", "下拉", "空（宿主打印机配置身份）", "空（宿主打印机配置身份）", "fit", "只参与 J03 适用性与记录", new[] { "proc.dev" }),
        new BearingHousingEnumFieldSpec("out.body／out.ret／out.cap", "逐成员输出姿态", "分段", "按结构", "见 POSES", "fit", "先真实旋转再取包络；孔轴方向参与 J03 方向匹配", new[] { "out.body", "out.ret", "out.cap" }),
        new BearingHousingEnumFieldSpec("ck.*", "软件检查记录", "记录", "无记录", "本次软件检查结论与条件快照", "fit", "只读查询：记录时→当前", Array.Empty<string>()),
        new BearingHousingEnumFieldSpec("pr.*", "实际打印记录", "记录", "无记录", "材料、设备、工艺、打印姿态与观察", "fit", "", Array.Empty<string>()),
        new BearingHousingEnumFieldSpec("as.*", "实际装配／试配记录", "记录", "无记录", "轴承装入、盖件与紧固的实际观察", "fit", "", Array.Empty<string>()),
        new BearingHousingEnumFieldSpec("us.*", "使用／转动／保持观察", "记录", "无记录", "转动、保持、重复拆装观察（不推导承载或寿命）", "fit", "", Array.Empty<string>()),
    });

    public static IReadOnlyList<BearingHousingEnumFieldSpec> EnumFields => LazyEnumFields.Value;

    /// <summary>
    /// Descriptors for every non-numeric input, with the defaults that CreateBase copies. preset,
    /// spec.ref, j03.ref and proc.dev are free text limited to KeyMaximum rather than enums. For
    /// that reason CreatePreset writes "preset" as a TemplateTextValue, so the value kind matches
    /// its descriptor.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> EnumDescriptors()
    {
        yield return Choice("structure", "结构", "S01", Structures);
        yield return Text("preset", "候选预设", KeyMaximum, "A");
        yield return Choice("spec.mode", "轴承来源", "custom", SpecModes);
        yield return Text("spec.ref", "规格快照", KeyMaximum);
        yield return Choice("brg.src", "轴承尺寸来源", "demo", Sources);
        yield return Text("brg.note", "轴承尺寸说明", TextMaximum, DemoBearingNote);
        yield return Text("brg.meas", "测量条件", TextMaximum);
        yield return Choice("brg.cr.src", "后端面接触资料来源", "demo", Sources);
        yield return Choice("brg.cf.src", "前端面接触资料来源", "demo", Sources);
        yield return Choice("brg.cr.out", "后端面允许环带以外", "forbid", OutsideBands);
        yield return Choice("brg.cf.out", "前端面允许环带以外", "forbid", OutsideBands);
        yield return Choice("fit.mode", "配合方式", "clear", FitModes);
        yield return Choice("fr.mode", "前限位", "none", FrontModes);
        // sh.on is the only flag that starts true, so the rear shoulder is on unless it is
        // switched off.
        yield return Flag("sh.on", "后肩", true);
        yield return Flag("seat.lip.on", "入口卡边", false);
        yield return Choice("mnt.pat", "底脚孔型", "2", MountPatterns);
        yield return Choice("fl.pat", "法兰孔型", "4", FlangePatterns);
        yield return Choice("env.mount", "安装紧固件是否属于成品", "in", MountScopes);
        yield return Text("env.mountWhy", "成品范围依据", TextMaximum);
        yield return Flag("env.shaft.use", "采用轴段参考", false);
        yield return Flag("env.shaft.prod", "轴段属于成品", false);
        yield return Choice("hw.tool", "工具资料", "demo", ToolSources);
        yield return Text("j03.ref", "J03 配合档", KeyMaximum);
        yield return Choice("proc.mat", "工艺材料", "PLA", ProcessMaterials);
        yield return Text("proc.dev", "工艺设备", KeyMaximum);
        // Each out.* default is the first pose of its role. "base" exists only for S01 and S03
        // bodies, so preset B's patch sets "mount" explicitly.
        yield return Choice("out.body", "座体输出姿态", "base", BodyPoseKeys);
        yield return Choice("out.ret", "轴向限位盖输出姿态", "flat", RetPoseKeys);
        yield return Choice("out.cap", "分体上盖输出姿态", "split", CapPoseKeys);
    }

    /// <summary>
    /// Display text for a source code. "unrec", null and any unknown code share the not-recorded
    /// wording, and SourceSummary returns empty text for them.
    /// </summary>
    public static string SourceName(string source) => source switch
    {
        "demo" => "虚拟算例",
        "meas" => "用户提供的测量",
        "unk" => "资料未知",
        _ => "来源未记录／待确认",
    };
    public static string SourceSummary(string source) => source switch
    {
        "demo" => "DEMO 虚拟测试数据：不是实际型号、不是用户实测",
        "meas" => "用户输入或测量的值（误差另填，未知不写 0）",
        "unk" => "存在但数值不可用：旧值休眠，不当已知，相关检查未确认",
        _ => "",
    };
    /// <summary>
    /// Unknown modes are echoed back and null becomes empty text, so the result is never null.
    /// </summary>
    public static string FitModeName(string mode) => mode switch
    {
        "zero" => "名义接触",
        "press" => "过盈候选",
        "clear" => "间隙候选",
        _ => mode ?? "",
    };
    /// <summary>
    /// Only "other" is translated; other materials are echoed and null becomes empty text.
    /// </summary>
    public static string MaterialName(string material) => material == "other" ? "其它（在工艺说明里写明）" : material ?? "";
    public static string ReferenceName(string key) => key switch
    {
        "mnt" => "安装基面／外部工件",
        "shaft" => "轴段参考",
        "tool" => "工具接近包络",
        _ => key,
    };
    /// <summary>
    /// Optional numbers whose empty state means unknown. Their descriptors carry 0 through
    /// GetValueOrDefault, but CreateBase drops these keys. A fresh value set therefore has no entry
    /// for them, instead of an error of 0.
    /// </summary>
    public static IReadOnlyList<string> OptionalNumberKeys { get; } = new[] { "brg.eD", "brg.eB" };

    public static IReadOnlyList<BearingHousingFieldSpec> Fields => FieldTable;
    /// <summary>
    /// Copies the keys in table order once, at type initialization.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = FieldTable.Select(f => f.Key).ToArray();
    /// <summary>
    /// Both lookups accept null and answer false or null instead of throwing. Only FieldTable keys
    /// count, so choice, text and record ids are not numbers here.
    /// </summary>
    public static bool IsNumber(string key) => key != null && FieldMap.ContainsKey(key);
    public static BearingHousingFieldSpec? Field(string key)
        => key != null && FieldMap.TryGetValue(key, out var f) ? f : null;
    /// <summary>
    /// Keys that are not numeric fields step by 1.
    /// </summary>
    public static double FieldStep(string key) => Field(key)?.Step ?? 1;
    /// <summary>
    /// Tries the table label, then the descriptor's LabelKey in Definition, then the raw key.
    /// Reaching the second step builds the lazy definition if it does not exist yet. For example,
    /// "fit.mode" gives its descriptor label and an unknown id is returned as it is.
    /// </summary>
    public static string FieldLabel(string key)
    {
        string k = key ?? "";
        return Field(k)?.Label
               ?? Definition.Parameters.FirstOrDefault(p => p.Id == k)?.LabelKey
               ?? k;
    }
    public static string FieldUnit(string key) => Field(key)?.Unit ?? "";
    /// <summary>
    /// Only numeric keys have a place; everything else gives null, which lets LocationOf choose
    /// between the field's place and the issue's place.
    /// </summary>
    public static (string tab, string group)? FieldPlace(string key)
        => Field(key) is { } f ? (f.Tab, f.Group) : null;
    /// <summary>
    /// Sorts a key into a dependency class by prefix. Contact bands, the inner diameter, both error
    /// fields and proc.* feed checks only ("chk"); env.* is reference ("ref"); the three screw
    /// lengths are hardware ("hw"); everything else, brg.D and brg.B included, is geometry. For
    /// example, "brg.cf.ro" gives chk, "env.shaft.L" gives ref, "mnt.L" gives hw and "fl.t" gives
    /// geo. A null key is treated as empty text and lands in geo.
    /// </summary>
    public static string FieldDependency(string key)
    {
        string k = key ?? "";
        if (k.StartsWith("brg.cr.", StringComparison.Ordinal) || k.StartsWith("brg.cf.", StringComparison.Ordinal)
            || k == "brg.d" || k == "brg.eD" || k == "brg.eB" || k.StartsWith("proc.", StringComparison.Ordinal))
        {
            return "chk";
        }
        if (k.StartsWith("env.", StringComparison.Ordinal)) return "ref";
        return k is "ret.L" or "mnt.L" or "sp.L" ? "hw" : "geo";
    }
    /// <summary>
    /// Check and reference dependencies both belong to layer F, hardware to P, and geometry and any
    /// unknown class to G.
    /// </summary>
    public static string DependencyLayer(string dependency) => dependency switch
    {
        "chk" => "F",
        "hw" => "P",
        "ref" => "F",
        _ => "G",
    };
    /// <summary>
    /// ResourceId and ResourceAliases hold the same two renamings of the outer-diameter keys; every
    /// other key maps to itself. An alias added to one of them is unknown to the other.
    /// </summary>
    public static string ResourceId(string key) => key switch
    {
        "brg.D" => "brg.OuterD",
        "spec.snap.D" => "spec.snap.OuterD",
        _ => key,
    };
    public static IReadOnlyDictionary<string, string> ResourceAliases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["brg.D"] = "brg.OuterD",
            ["spec.snap.D"] = "spec.snap.OuterD",
        };

    /// <summary>
    /// Built once, on the first read of Definition. ToArray fixes the descriptor order: choices and
    /// texts, then numbers in table order, then snapshot fields, then record fields.
    /// </summary>
    private static readonly Lazy<ParametricTemplateDefinition> LazyDefinition = new(() => new(
        "builtin", TemplateId, TemplateVersion, GeneratorId, GeneratorVersion, GeometryRule,
        "轴承座", "在同一个模板里做三种轴承座（S01 立式整体座、S02 法兰座＋可选轴向限位盖、"
        + "S03 分体座＋必需上盖）：生成真实闭合的打印成员，按同一条轴线检查配合、止挡、孔位"
        + "与装入／紧固路径，成品、每个打印件与输出姿态执行 E/J 产品 100 mm 硬上限；"
        + "轴承、螺钉、螺母是另备件，不输出。全部尺寸是本模板候选与 DEMO 虚拟数据，压装、转动、"
        + "保持、承载、寿命与紧固未经实物验证",
        CategoryIds, new[] { "bearing-housing" }, TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable, TemplateSourceKind.BuiltIn, Parameters().ToArray(),
        "Pp.Brush.Brand.Surface", "template.bearing-housing", "Proprietary"));

    public static ParametricTemplateDefinition Definition => LazyDefinition.Value;

    /// <summary>
    /// Numeric descriptors use the row label for both label arguments, 0 for a null default and a
    /// fixed 4. They are required unless the row is optional.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        foreach (var parameter in EnumDescriptors()) yield return parameter;
        foreach (var field in FieldTable)
        {
            yield return new(field.Key, TemplateParameterKind.Number, field.Label, field.Label,
                new TemplateNumberValue(field.Default.GetValueOrDefault()), field.Unit, field.Min, field.Max,
                field.Step, 4, IsRequired: !field.Optional);
        }
        foreach (var parameter in SnapshotDescriptors()) yield return parameter;
        foreach (var parameter in RecordDescriptors()) yield return parameter;
    }

    /// <summary>
    /// The spread expression copies the choices into a new array, so the descriptor does not hold
    /// the shared static list.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value,
        IReadOnlyList<string> choices) => new(id, TemplateParameterKind.Enum, label, label,
        new TemplateEnumValue(value), null, null, null, null, 1, [.. choices]);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) => new(
        id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Text parameters are never marked required. max may be null, as it is for the record history
    /// fields.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, int? max, string value = "")
        => new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null,
            null, null, 1, null, max, IsRequired: false);

    /// <summary>
    /// Each call returns a new mutable dictionary, keyed ordinally, with one entry per descriptor
    /// except brg.eD and brg.eB. Replacing its entries leaves Definition unchanged.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateBase() =>
        Definition.Parameters.Where(p => !OptionalNumberKeys.Contains(p.Id))
            .ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// The "R" format with the invariant culture writes a double so that ReadSnapshot's invariant
    /// parse gets the same value back; ReadSnapshot turns non-finite text into NaN.
    /// </summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every tool code other than "unk", null included, gets the demo tool label.
    /// </summary>
    public static string ToolOptionName(string tool) =>
        tool == "unk" ? "工具资料未知" : "DEMO-T 虚拟包络 ⌀7×40";

    /// <summary>
    /// Builds the purchased-parts list from a chain. The bearing comes first, then one screw per
    /// mount point. Screw and nut pairs per side follow when the retainer is on, then the cap pairs
    /// for S03. Mount screws receive mountInProduct where every other line receives true. For
    /// example, an S01 chain with two mount points and the retainer on yields 1 + 2 + 4 = 7 lines.
    /// </summary>
    public static IReadOnlyList<EngineeringBomLine> BomLines(BearingHousingChain chain, bool mountInProduct)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var lines = new List<EngineeringBomLine>
        {
            new(CadPartPurpose.Purchased, chain.Bearing.Label, chain.Bearing.SourceName, 1, "brg", true,
                PurchasedNote),
        };
        // Each mount screw's label and tag carry the point key from MountPoints, so these lines
        // follow that method's order and count.
        foreach (var point in BearingHousingMechanics.MountPoints(chain))
        {
            lines.Add(new(CadPartPurpose.Purchased, ScrewName + "（安装螺钉 " + point.Key + "）", ScrewSource,
                1, "mnt:" + point.Key, mountInProduct, PurchasedNote));
        }
        if (chain.RetainerOn)
        {
            // Each of the two sides, +x and −x, gets a screw line and a nut line. Tags such as
            // "ret:+x" and "retn:+x" stay distinct per side.
            foreach (string side in new[] { "+x", "-x" })
            {
                lines.Add(new(CadPartPurpose.Purchased, ScrewName + "（盖螺钉 " + side + "）", ScrewSource,
                    1, "ret:" + side, true, PurchasedNote));
                // S01 nuts get the plain label. Any other structure gets the flange-back slot
                // wording, which matches the S02 hex nut pocket.
                string where = chain.Structure == BearingHousingStructure.S01
                    ? "（盖螺母 " + side + "）"
                    : "（盖螺母（法兰背面槽）" + side + "）";
                lines.Add(new(CadPartPurpose.Purchased, NutName + where, NutSource,
                    1, "retn:" + side, true, PurchasedNote));
            }
        }
        // S03 adds a cap screw and cap nut per side, whatever RetainerOn says.
        if (chain.Structure == BearingHousingStructure.S03)
        {
            foreach (string side in new[] { "+x", "-x" })
            {
                lines.Add(new(CadPartPurpose.Purchased, ScrewName + "（上盖螺钉 " + side + "）", ScrewSource,
                    1, "cap:" + side, true, PurchasedNote));
                lines.Add(new(CadPartPurpose.Purchased, NutName + "（上盖螺母 " + side + "）", NutSource,
                    1, "capn:" + side, true, PurchasedNote));
            }
        }
        return lines;
    }

    /// <summary>
    /// Issue catalogue keyed by code, such as "wallThin" with the native code "N-BRH-WALL-THIN".
    /// Entries name their severity, the layers and check ids they belong to, and the tab and group
    /// LocationOf uses when no field place applies. Codes must stay unique across Issues and
    /// UnlistedIssues, because LazyIssueMap is built from both.
    /// </summary>
    public static IReadOnlyList<BearingHousingIssueSpec> Issues { get; } = new[]
    {
        new BearingHousingIssueSpec("axialConflict", "N-BRH-AXIAL-CONFLICT", "轴向冲突", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.ax" }, "fit", "status", new[] { "brg/brg" }),
        new BearingHousingIssueSpec("axialMaybe", "N-BRH-AXIAL-MAYBE", "可能轴向冲突", "warn", Array.Empty<string>(), new[] { "F" }, new[] { "f.tol" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("axialOk", "N-BRH-AXIAL-OK", "", "check", new[] { "check:ok" }, new[] { "F" }, new[] { "f.ax" }, "fit", "status"),
        new BearingHousingIssueSpec("axialZero", "N-BRH-AXIAL-ZERO", "轴向名义接触", "info", new[] { "info", "check:info" }, new[] { "F" }, new[] { "f.ax" }, "fit", "status", new[] { "fit/status" }),
        new BearingHousingIssueSpec("bandBad", "N-BRH-BAND-BAD", "接触环带非法", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.rear" }, "fit", "status", new[] { "brg/contact" }),
        new BearingHousingIssueSpec("brgDim", "N-BRH-BRG-DIM", "D 不大于 d", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.dD" }, "fit", "status", new[] { "brg/brg" }),
        new BearingHousingIssueSpec("brgUnk", "N-BRH-BRG-UNK", "轴承尺寸未知", "error", new[] { "error" }, new[] { "F" }, new[] { "f.spec" }, "brg", "brg", new[] { "brg/brg" }),
        new BearingHousingIssueSpec("budget", "N-BRH-BUDGET", "首样板预算", "info", new[] { "info" }, new[] { "S" }, Array.Empty<string>(), "brg", "sum", new[] { "brg/sum" }),
        new BearingHousingIssueSpec("capLen", "N-BRH-CAP-LEN", "", "check", new[] { "check:ok" }, new[] { "P" }, new[] { "h.cap" }, "fit", "status"),
        new BearingHousingIssueSpec("capLong", "N-BRH-CAP-LONG", "上盖螺钉顶底脚", "error", new[] { "error", "check:fail" }, new[] { "P" }, new[] { "h.cap" }, "fit", "status", new[] { "seat/split" }),
        new BearingHousingIssueSpec("capShort", "N-BRH-CAP-SHORT", "上盖螺钉过短", "error", new[] { "error", "check:fail" }, new[] { "P" }, new[] { "h.cap" }, "fit", "status", new[] { "seat/split" }),
        new BearingHousingIssueSpec("cbOver", "N-BRH-CB-OVER", "沉台穿透", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.mnt" }, "fit", "status", new[] { "seat/mount" }),
        new BearingHousingIssueSpec("chOver", "N-BRH-CH-OVER", "倒角超界", "error", new[] { "error", "check:fail" }, new[] { "F", "G" }, new[] { "f.shT", "g.ch", "f.retch", "f.fsT" }, "fit", "status", new[] { "seat/seat", "seat/front" }),
        new BearingHousingIssueSpec("contactForbidden", "N-BRH-CONTACT-FORBIDDEN", "接触进入禁止区", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.rear" }, "brg", "contact", new[] { "seat/seat", "brg/contact" }),
        new BearingHousingIssueSpec("contactOutUnk", "N-BRH-CONTACT-OUT-UNK", "带外接触未确认", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.rear" }, "brg", "contact", new[] { "brg/contact" }),
        new BearingHousingIssueSpec("contactUnk", "N-BRH-CONTACT-UNK", "接触区域未确认", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.rear" }, "brg", "contact", new[] { "brg/contact" }),
        new BearingHousingIssueSpec("depBad", "N-BRH-DEP-BAD", "依赖字段无效", "info", new[] { "info" }, new[] { "G", "F" }, new[] { "g.fl", "g.fle", "f.dD", "f.room", "f.rear", "f.tol", "g.hc" }, "fit", "status", new[] { "seat/flange", "brg/brg" }),
        new BearingHousingIssueSpec("dia", "N-BRH-DIA", "", "check", new[] { "check:ok" }, new[] { "F" }, new[] { "f.dD" }, "fit", "fit"),
        new BearingHousingIssueSpec("dsNeg", "N-BRH-DS-NEG", "座孔非正", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.dD" }, "fit", "status", new[] { "fit/fit" }),
        new BearingHousingIssueSpec("earHoleIn", "N-BRH-EAR-HOLE-IN", "连接孔伸进凸台", "error", new[] { "error" }, new[] { "G" }, new[] { "g.ear" }, "fit", "status", new[] { "seat/split" }),
        new BearingHousingIssueSpec("earNone", "N-BRH-EAR-NONE", "没有连接耳", "error", new[] { "error" }, new[] { "G" }, new[] { "g.ear" }, "fit", "status", new[] { "seat/split" }),
        new BearingHousingIssueSpec("edgeThin", "N-BRH-EDGE-THIN", "孔边不足", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.mnt", "g.fle", "g.ret", "g.ear" }, "fit", "status", new[] { "seat/mount", "seat/flange", "seat/retfix", "seat/split" }),
        new BearingHousingIssueSpec("faceOk", "N-BRH-FACE-OK", "", "check", new[] { "check:ok" }, new[] { "F" }, new[] { "f.face" }, "fit", "status"),
        new BearingHousingIssueSpec("faceOverlap", "N-BRH-FACE-OVERLAP", "盖面重叠", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.face" }, "fit", "status", new[] { "seat/front" }),
        new BearingHousingIssueSpec("filletOver", "N-BRH-FILLET-OVER", "圆角超界", "error", Array.Empty<string>(), new[] { "G" }, new[] { "g.foot" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("fitMode", "N-BRH-FIT-MODE", "配合方式与 ΔD 不符", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.dD" }, "fit", "status", new[] { "fit/fit" }),
        new BearingHousingIssueSpec("fitZero", "N-BRH-FIT-ZERO", "名义接触", "info", new[] { "info", "check:info" }, new[] { "F" }, new[] { "f.dD" }, "fit", "fit", new[] { "fit/fit" }),
        new BearingHousingIssueSpec("flLong", "N-BRH-FL-LONG", "法兰过长", "error", Array.Empty<string>(), new[] { "G" }, new[] { "g.fl" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("flRcOver", "N-BRH-FL-RC-OVER", "法兰圆角超界", "error", new[] { "error" }, new[] { "G" }, new[] { "g.fl" }, "fit", "status", new[] { "seat/flange" }),
        new BearingHousingIssueSpec("flSmall", "N-BRH-FL-SMALL", "法兰小于凸台", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.fl" }, "fit", "status", new[] { "seat/flange" }),
        new BearingHousingIssueSpec("flThin", "N-BRH-FL-THIN", "法兰过薄", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.fl" }, "fit", "status", new[] { "seat/flange" }),
        new BearingHousingIssueSpec("footShort", "N-BRH-FOOT-SHORT", "底脚未覆盖座体", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.foot" }, "fit", "status", new[] { "seat/base" }),
        new BearingHousingIssueSpec("frontOpen", "N-BRH-FRONT-OPEN", "前向保持未建立", "info", new[] { "info", "check:info" }, new[] { "F" }, new[] { "f.room" }, "seat", "front", new[] { "seat/front" }),
        new BearingHousingIssueSpec("gFaceUndef", "N-BRH-G-FACE-UNDEF", "盖间隔结构未定义", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.face" }, "fit", "status", new[] { "seat/front" }),
        new BearingHousingIssueSpec("geoRule", "N-BRH-GEO-RULE", "规则未知", "error", Array.Empty<string>(), new[] { "G" }, Array.Empty<string>(), "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("geomUnsupported", "N-BRH-GEOM-UNSUPPORTED", "本轮不生成", "error", new[] { "error" }, new[] { "G" }, Array.Empty<string>(), "fit", "status", new[] { "fit/status" }),
        new BearingHousingIssueSpec("hcLow", "N-BRH-HC-LOW", "座孔进入底脚", "error", new[] { "error" }, new[] { "G" }, new[] { "g.hc" }, "fit", "status", new[] { "seat/base" }),
        new BearingHousingIssueSpec("holeBore", "N-BRH-HOLE-BORE", "", "check", new[] { "check:ok" }, new[] { "G" }, new[] { "g.flb" }, "fit", "status"),
        new BearingHousingIssueSpec("holeBreak", "N-BRH-HOLE-BREAK", "螺孔穿破座孔", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.flb" }, "fit", "status", new[] { "seat/flange" }),
        new BearingHousingIssueSpec("holeHole", "N-BRH-HOLE-HOLE", "孔间材料不足", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.mnt" }, "fit", "status", new[] { "seat/mount" }),
        new BearingHousingIssueSpec("holeUnderWeb", "N-BRH-HOLE-UNDER-WEB", "孔被腹板挡住", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.mnt" }, "fit", "status", new[] { "seat/mount" }),
        new BearingHousingIssueSpec("holeWall", "N-BRH-HOLE-WALL", "孔与座孔间材料不足", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.flb" }, "fit", "status", new[] { "seat/flange" }),
        new BearingHousingIssueSpec("internal", "N-BRH-INTERNAL", "内部错误", "error", Array.Empty<string>(), new[] { "G" }, Array.Empty<string>(), "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("island", "N-BRH-ISLAND", "分离实体", "error", Array.Empty<string>(), new[] { "G" }, new[] { "g.mesh" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("j03", "N-BRH-J03", "J03 状态", "info", new[] { "info", "warn" }, new[] { "J" }, Array.Empty<string>(), "fit", "j03", new[] { "fit/j03" }),
        new BearingHousingIssueSpec("j03Svc", "N-BRH-J03-SVC", "J03 服务未接入", "info", new[] { "info" }, new[] { "J" }, Array.Empty<string>(), "fit", "j03", new[] { "fit/j03" }),
        new BearingHousingIssueSpec("memberMissing", "N-BRH-MEMBER-MISSING", "成员缺失", "error", Array.Empty<string>(), new[] { "G" }, new[] { "g.mesh" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("memberOver", "N-BRH-MEMBER-OVER", "打印件超过 100", "error", new[] { "error" }, new[] { "S" }, Array.Empty<string>(), "brg", "sum", new[] { "brg/sum" }),
        new BearingHousingIssueSpec("meshInvalid", "N-BRH-MESH-INVALID", "网格无效", "error", Array.Empty<string>(), new[] { "G" }, new[] { "g.mesh" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("mntEngageUnk", "N-BRH-MNT-ENGAGE-UNK", "工件内紧固未确认", "warn", new[] { "warn", "check:warn" }, new[] { "P" }, new[] { "h.mnt" }, "fit", "status", new[] { "seat/mount" }),
        new BearingHousingIssueSpec("mntOut", "N-BRH-MNT-OUT", "安装紧固件不计入成品", "info", new[] { "info" }, new[] { "S" }, Array.Empty<string>(), "seat", "env", new[] { "seat/env" }),
        new BearingHousingIssueSpec("mntShort", "N-BRH-MNT-SHORT", "安装螺钉过短", "error", new[] { "error", "check:fail" }, new[] { "P" }, new[] { "h.mnt" }, "fit", "status", new[] { "seat/mount" }),
        new BearingHousingIssueSpec("mntWhyMissing", "N-BRH-MNT-WHY-MISSING", "成品范围依据为空", "error", new[] { "error" }, new[] { "S" }, Array.Empty<string>(), "seat", "env", new[] { "seat/env" }),
        new BearingHousingIssueSpec("noStop", "N-BRH-NO-STOP", "不能止挡", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.rear", "f.front" }, "fit", "status", new[] { "seat/seat", "seat/front" }),
        new BearingHousingIssueSpec("noseHit", "N-BRH-NOSE-HIT", "盖鼻撞座孔", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.nose" }, "fit", "status", new[] { "seat/front" }),
        new BearingHousingIssueSpec("noseOk", "N-BRH-NOSE-OK", "", "check", new[] { "check:ok" }, new[] { "F" }, new[] { "f.nose" }, "fit", "status"),
        new BearingHousingIssueSpec("noseOut", "N-BRH-NOSE-OUT", "", "check", Array.Empty<string>(), new[] { "F" }, new[] { "f.nose" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("noseThin", "N-BRH-NOSE-THIN", "盖鼻外径不足", "error", Array.Empty<string>(), new[] { "F" }, new[] { "f.nose" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("nutRoom", "N-BRH-NUT-ROOM", "螺母放不下", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.ear" }, "fit", "status", new[] { "seat/split" }),
        new BearingHousingIssueSpec("overlapLow", "N-BRH-OVERLAP-LOW", "承托重叠不足", "error", Array.Empty<string>(), new[] { "F" }, new[] { "f.rear" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("pathHit", "N-BRH-PATH-HIT", "途中确定干涉", "error", new[] { "error" }, new[] { "P" }, Array.Empty<string>(), "fit", "path", new[] { "fit/path", "seat/seat" }),
        new BearingHousingIssueSpec("pathNear", "N-BRH-PATH-NEAR", "接近未确认", "error", new[] { "error" }, new[] { "P" }, Array.Empty<string>(), "fit", "path", new[] { "fit/path" }),
        new BearingHousingIssueSpec("pathPartial", "N-BRH-PATH-PARTIAL", "部分检查", "error", new[] { "error" }, new[] { "P" }, Array.Empty<string>(), "fit", "path", new[] { "fit/path" }),
        new BearingHousingIssueSpec("pathPress", "N-BRH-PATH-PRESS", "预期过盈区", "warn", new[] { "warn" }, new[] { "P" }, Array.Empty<string>(), "fit", "path", new[] { "fit/fit" }),
        new BearingHousingIssueSpec("pocketBore", "N-BRH-POCKET-BORE", "螺母槽近开口", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.ret" }, "fit", "status", new[] { "seat/retfix" }),
        new BearingHousingIssueSpec("pocketEdge", "N-BRH-POCKET-EDGE", "螺母槽边不足", "error", Array.Empty<string>(), new[] { "G" }, new[] { "g.ret" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("pocketFloor", "N-BRH-POCKET-FLOOR", "螺母槽底过薄", "error", Array.Empty<string>(), new[] { "G" }, new[] { "g.ret" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("pocketShallow", "N-BRH-POCKET-SHALLOW", "螺母槽过浅", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.ret" }, "fit", "status", new[] { "seat/retfix" }),
        new BearingHousingIssueSpec("poseOver", "N-BRH-POSE-OVER", "输出姿态超过 100", "error", new[] { "error" }, new[] { "S" }, Array.Empty<string>(), "fit", "out", new[] { "fit/out" }),
        new BearingHousingIssueSpec("pressCand", "N-BRH-PRESS-CAND", "过盈候选", "warn", new[] { "warn", "check:warn" }, new[] { "F" }, new[] { "f.dD" }, "fit", "status", new[] { "fit/fit" }),
        new BearingHousingIssueSpec("pressOut", "N-BRH-PRESS-OUT", "过盈超出支持域", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.dD" }, "fit", "status", new[] { "fit/fit" }),
        new BearingHousingIssueSpec("range", "N-BRH-RANGE", "字段无效", "error", new[] { "error" }, new[] { "G" }, Array.Empty<string>(), "fit", "status", new[] { "seat/flange", "brg/brg" }),
        new BearingHousingIssueSpec("realUnverified", "N-BRH-REAL-UNVERIFIED", "待实物验证", "info", new[] { "info" }, new[] { "R" }, Array.Empty<string>(), "fit", "status", new[] { "fit/status" }),
        new BearingHousingIssueSpec("retEngage", "N-BRH-RET-ENGAGE", "啮合不足", "error", new[] { "error", "check:fail" }, new[] { "P" }, new[] { "h.ret" }, "fit", "status", new[] { "seat/retfix" }),
        new BearingHousingIssueSpec("retLen", "N-BRH-RET-LEN", "", "check", new[] { "check:ok" }, new[] { "P" }, new[] { "h.ret" }, "fit", "status"),
        new BearingHousingIssueSpec("retOut", "N-BRH-RET-OUT", "盖螺钉伸出安装面", "error", new[] { "error", "check:fail" }, new[] { "P" }, new[] { "h.ret" }, "fit", "status", new[] { "seat/retfix" }),
        new BearingHousingIssueSpec("retShankBoss", "N-BRH-RET-SHANK-BOSS", "盖螺钉杆碰凸台", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.ret" }, "fit", "status", new[] { "seat/retfix" }),
        new BearingHousingIssueSpec("retShort", "N-BRH-RET-SHORT", "盖螺钉过短", "error", Array.Empty<string>(), new[] { "P" }, new[] { "h.ret" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("retThin", "N-BRH-RET-THIN", "盖过薄", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.retT" }, "fit", "status", new[] { "seat/front" }),
        new BearingHousingIssueSpec("seatShort", "N-BRH-SEAT-SHORT", "轴承超出座孔", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.room" }, "fit", "status", new[] { "seat/seat" }),
        new BearingHousingIssueSpec("shThin", "N-BRH-SH-THIN", "肩过薄", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.shT", "f.fsT" }, "fit", "status", new[] { "seat/seat", "seat/front" }),
        new BearingHousingIssueSpec("shaftBrg", "N-BRH-SHAFT-BRG", "轴与内圈配合未检查", "info", new[] { "info", "check:info" }, new[] { "F" }, new[] { "f.shaft" }, "seat", "env", new[] { "seat/env" }),
        new BearingHousingIssueSpec("shaftClear", "N-BRH-SHAFT-CLEAR", "轴段不重叠", "check", new[] { "check:ok" }, new[] { "F" }, new[] { "f.shaft" }, "fit", "status"),
        new BearingHousingIssueSpec("shaftEnd", "N-BRH-SHAFT-END", "轴段端面贴合", "info", Array.Empty<string>(), new[] { "F" }, new[] { "f.shaft" }, "seat", "env", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("shaftHit", "N-BRH-SHAFT-HIT", "挡轴", "error", new[] { "error", "check:fail" }, new[] { "F" }, new[] { "f.shaft" }, "seat", "env", new[] { "seat/env" }),
        new BearingHousingIssueSpec("shaftNear", "N-BRH-SHAFT-NEAR", "轴段接近未确认", "warn", new[] { "warn", "check:warn" }, new[] { "F" }, new[] { "f.shaft" }, "seat", "env", new[] { "seat/env" }),
        new BearingHousingIssueSpec("shaftOff", "N-BRH-SHAFT-OFF", "轴参考未采用", "info", new[] { "info", "check:info" }, new[] { "F" }, new[] { "f.shaft" }, "seat", "env", new[] { "seat/env" }),
        new BearingHousingIssueSpec("shaftOk", "N-BRH-SHAFT-OK", "", "check", new[] { "check:ok" }, new[] { "F" }, new[] { "f.shaft" }, "fit", "status"),
        new BearingHousingIssueSpec("shankHole", "N-BRH-SHANK-HOLE", "杆孔过小", "error", Array.Empty<string>(), new[] { "G" }, new[] { "g.ret" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("sizeOver", "N-BRH-SIZE-OVER", "成品超过 100", "error", new[] { "error" }, new[] { "S" }, Array.Empty<string>(), "brg", "sum", new[] { "brg/sum" }),
        new BearingHousingIssueSpec("specUnres", "N-BRH-SPEC-UNRES", "规格未解析", "error", new[] { "error" }, new[] { "F" }, new[] { "f.spec" }, "brg", "brg", new[] { "brg/brg" }),
        new BearingHousingIssueSpec("splitGap", "N-BRH-SPLIT-GAP", "合缝留空", "warn", new[] { "warn", "check:warn" }, new[] { "G" }, new[] { "g.ear" }, "fit", "status", new[] { "seat/split" }),
        new BearingHousingIssueSpec("splitOverlap", "N-BRH-SPLIT-OVERLAP", "合缝重叠", "error", new[] { "error" }, new[] { "G" }, new[] { "g.ear" }, "fit", "status", new[] { "seat/split" }),
        new BearingHousingIssueSpec("splitZero", "N-BRH-SPLIT-ZERO", "", "info", new[] { "info", "check:info" }, new[] { "G" }, new[] { "g.ear" }, "fit", "status", new[] { "fit/status" }),
        new BearingHousingIssueSpec("stopOk", "N-BRH-STOP-OK", "", "check", new[] { "check:ok" }, new[] { "F" }, new[] { "f.rear", "f.front" }, "fit", "status"),
        new BearingHousingIssueSpec("structBad", "N-BRH-STRUCT-BAD", "结构不支持", "error", new[] { "error" }, new[] { "G" }, Array.Empty<string>(), "brg", "style", new[] { "brg/style" }),
        new BearingHousingIssueSpec("tolB", "N-BRH-TOL-B", "", "info", Array.Empty<string>(), new[] { "F" }, new[] { "f.tol" }, "fit", "status", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("tolD", "N-BRH-TOL-D", "", "info", new[] { "info", "check:info" }, new[] { "F" }, new[] { "f.tol" }, "fit", "status", new[] { "fit/status" }),
        new BearingHousingIssueSpec("tolUnk", "N-BRH-TOL-UNK", "", "info", new[] { "info", "check:info" }, new[] { "F" }, new[] { "f.tol" }, "fit", "status", new[] { "fit/status" }),
        new BearingHousingIssueSpec("toolHit", "N-BRH-TOOL-HIT", "工具或头部受阻", "error", new[] { "error" }, new[] { "P" }, Array.Empty<string>(), "seat", "mount", new[] { "seat/flange", "seat/mount" }),
        new BearingHousingIssueSpec("toolNear", "N-BRH-TOOL-NEAR", "工具接近未确认", "warn", new[] { "warn" }, new[] { "P" }, Array.Empty<string>(), "seat", "mount", new[] { "seat/mount" }),
        new BearingHousingIssueSpec("toolUnk", "N-BRH-TOOL-UNK", "工具资料未知", "warn", new[] { "warn" }, new[] { "P" }, Array.Empty<string>(), "seat", "mount", new[] { "seat/mount" }),
        new BearingHousingIssueSpec("wallLow", "N-BRH-WALL-LOW", "壁厚低于目标", "info", new[] { "info", "check:info" }, new[] { "G" }, new[] { "g.wall" }, "fit", "status", new[] { "fit/status" }),
        new BearingHousingIssueSpec("wallThin", "N-BRH-WALL-THIN", "壁厚不足", "error", new[] { "error", "check:fail" }, new[] { "G" }, new[] { "g.wall" }, "fit", "status", new[] { "seat/seat" }),
    };

    /// <summary>
    /// Issues that Issue() and NativeCode() can resolve but that are left out of the public Issues
    /// list.
    /// </summary>
    public static IReadOnlyList<BearingHousingIssueSpec> UnlistedIssues { get; } = new[]
    {
        new BearingHousingIssueSpec("shoulderOff", "N-BRH-SHOULDER-OFF", "后肩被关闭", "error", Array.Empty<string>(), new[] { "G" }, Array.Empty<string>(), "seat", "seat", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("s03ret", "N-BRH-S03-RET", "S03 不叠加前盖", "info", Array.Empty<string>(), new[] { "G" }, Array.Empty<string>(), "seat", "front", Array.Empty<string>(), false),
        new BearingHousingIssueSpec("pathUnres", "N-BRH-PATH-UNRES", "关系未解析", "error", Array.Empty<string>(), new[] { "P" }, Array.Empty<string>(), "fit", "path", Array.Empty<string>(), false),
    };

    /// <summary>
    /// Built during type initialization, after Issues and UnlistedIssues because it is declared
    /// after them. A repeated code throws there, and the type cannot then be initialized.
    /// </summary>
    private static readonly Dictionary<string, BearingHousingIssueSpec> LazyIssueMap = Issues.Concat(UnlistedIssues)
        .ToDictionary(i => i.Code, StringComparer.Ordinal);

    /// <summary>
    /// A null or unknown code gives null rather than throwing, and NativeCode passes that null
    /// through.
    /// </summary>
    public static BearingHousingIssueSpec? Issue(string code)
        => code != null && LazyIssueMap.TryGetValue(code, out var item) ? item : null;

    public static string? NativeCode(string code) => Issue(code)?.NativeCode;

    /// <summary>
    /// A numeric field's own tab and group win over the issue's. Otherwise the issue's place is
    /// used, and ("fit", "status") when the code is unknown. For example, ("wallThin", "seat.w")
    /// gives the seat.w row's place, while ("wallThin", null) gives the issue's ("fit", "status").
    /// ("x", "proc.mat") also falls back, because proc.mat is not a numeric field.
    /// </summary>
    public static (string tab, string group) LocationOf(string code, string? field)
    {
        if (field is not null && FieldPlace(field) is { } place) return place;
        var item = Issue(code);
        return item is null ? ("fit", "status") : (item.Tab, item.Group);
    }

    /// <summary>
    /// Exposes the shared identity array that also serves the edit pose and the horizontal poses.
    /// </summary>
    public static IReadOnlyList<double> EditMatrix => I3;
    /// <summary>
    /// Print poses per role and structure, each with an id, a description, a rotation and a bore
    /// direction tag. The first entry of each list is the default: PoseDef falls back to it and
    /// CreatePreset uses it for out.body. S03 bodies have no side pose, S02 bodies have no base
    /// pose, and an unknown role gets an empty list. Each call builds new arrays.
    /// </summary>
    public static IReadOnlyList<BearingHousingPose> PosesOf(string role, BearingHousingStructure structure) => role switch
    {
        BodyRole => structure switch
        {
            BearingHousingStructure.S02 => new[]
            {
                new BearingHousingPose("mount", "安装面贴床（孔轴竖直）", RxPlus, "V"),
                new BearingHousingPose("front", "凸台端面贴床（孔轴竖直）", RxMinus, "V"),
                new BearingHousingPose("edge", "法兰侧边贴床（孔轴水平）", I3, "H"),
            },
            BearingHousingStructure.S03 => new[]
            {
                new BearingHousingPose("base", "底面贴床（孔轴水平）", I3, "H"),
                new BearingHousingPose("rear", "后端面贴床（孔轴竖直）", RxPlus, "V"),
            },
            _ => new[]
            {
                new BearingHousingPose("base", "底面贴床（孔轴水平）", I3, "H"),
                new BearingHousingPose("rear", "后端面贴床（孔轴竖直）", RxPlus, "V"),
                new BearingHousingPose("side", "侧面贴床（孔轴水平）", RyPlus, "H"),
            },
        },
        RetRole => new[]
        {
            new BearingHousingPose("flat", "外侧面贴床（孔轴竖直）", RxMinus, "V"),
            new BearingHousingPose("inner", "承托面贴床（孔轴竖直）", RxPlus, "V"),
        },
        CapRole => new[]
        {
            new BearingHousingPose("split", "合缝面贴床（拱面朝上）", I3, "H"),
            new BearingHousingPose("flip", "拱顶贴床（翻转）", RyHalf, "H"),
        },
        _ => Array.Empty<BearingHousingPose>(),
    };

    /// <summary>
    /// Copies the pose ids, in pose order, into a read-only wrapper.
    /// </summary>
    public static IReadOnlyList<string> PoseKeysOf(string role, BearingHousingStructure structure)
    {
        var keys = new List<string>();
        keys.AddRange(PosesOf(role, structure).Select(p => p.Id));
        return keys.AsReadOnly();
    }

    /// <summary>
    /// Never fails on unknown input. An unknown role borrows the retainer poses, and an id that is
    /// not offered falls back to the first pose. For example, PoseDef(BodyRole, "base", S02)
    /// returns the "mount" pose, and PoseDef("x", "inner", S01) returns the retainer "inner" pose.
    /// </summary>
    public static BearingHousingPose PoseDef(string role, string poseId, BearingHousingStructure structure)
    {
        var choices = PosesOf(role, structure);
        if (choices.Count == 0) choices = PosesOf(RetRole, structure);
        return choices.FirstOrDefault(p => p.Id == poseId) ?? choices[0];
    }

    /// <summary>
    /// "edit" short-circuits to the identity; every other id, valid or not, goes through PoseDef's
    /// fallbacks.
    /// </summary>
    public static IReadOnlyList<double> OutputMatrix(string role, string poseId, BearingHousingStructure structure)
        => poseId == EditPoseId ? I3 : PoseDef(role, poseId, structure).Matrix;
    /// <summary>
    /// Reads the body poses of the structure whatever member is printed, and tests index 7: ±1 from
    /// an X quarter turn gives "V", and 0 gives "H". For example, "rear" under S01 uses RxPlus and
    /// gives "V". An unknown id under S01 resolves to "base" and gives "H", but under S02 it
    /// resolves to "mount" and gives "V".
    /// </summary>
    public static string OutputDirection(string poseId, BearingHousingStructure structure)
        => Math.Abs(OutputMatrix(BodyRole, poseId, structure)[7]) > 0.5 ? "V" : "H";
    public static string DirectionName(string direction) => direction == "V" ? "孔轴竖直" : "孔轴水平";

    /// <summary>
    /// Each of the presets A, B and C names one structure, and CreatePreset accepts only these ids.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = new[] { "A", "B", "C" };
    public static string PresetName(string presetId) => presetId switch
    {
        "A" => "E01-A 立式",
        "B" => "E01-B 法兰",
        "C" => "E01-C 分体",
        _ => presetId ?? "",
    };
    /// <summary>
    /// Summaries quote values the presets produce. Preset C's patch sets a 60×32 base and four
    /// holes at X ±24 and Y 3.7 ± 10.3, that is Y −6.6 and 14.0.
    /// </summary>
    public static string PresetSummary(string presetId) => presetId switch
    {
        "A" => "S01 · 底脚 56×28×5 · Hc 20 · 两孔 ⌀3.2 X＝±22 · 前盖默认关闭（后肩已定义，前向保持未建立）",
        "B" => "S02 · 法兰 44×36×4 · 四孔 ⌀3.2 (±16,±12) 沿 Y · 前盖默认关闭",
        "C" => "S03 · 底脚 60×32×5 · Hc 20 · gSplit 0 定位合拢 · Lstop 7.4 · gAxial 0.4 · 四孔 (±24, 3.7±10.3)",
        _ => "",
    };
    public static string PresetAlias(string presetId) => presetId switch
    {
        "A" => "立式 底脚 pillow 中心高",
        "B" => "法兰 flange 四孔",
        "C" => "分体 上盖 split 合缝",
        _ => "",
    };
    public static string PresetSource(string presetId) => presetId == "A"
        ? "本轮设计候选（DEMO-B20 虚拟轴承）"
        : "本轮设计候选";
    /// <summary>
    /// A null or unknown preset id maps to S01, as in StructureKind.
    /// </summary>
    public static BearingHousingStructure PresetStructure(string presetId) => presetId switch
    {
        "B" => BearingHousingStructure.S02,
        "C" => BearingHousingStructure.S03,
        _ => BearingHousingStructure.S01,
    };
    /// <summary>
    /// Preset members assume the retainer is off, matching the "none" default of fr.mode.
    /// </summary>
    public static IReadOnlyList<string> PresetMembers(string presetId) =>
        MembersOf(PresetStructure(presetId), retainerOn: false);
    /// <summary>
    /// Expected overall extents of each preset as three numbers; an unknown id gives null.
    /// </summary>
    public static IReadOnlyList<double>? PresetEnvelope(string presetId) => presetId switch
    {
        "A" => new[] { 56.0, 28.0, 41.15 },
        "B" => new[] { 44.0, 17.4, 36.0 },
        "C" => new[] { 60.0, 32.0, 41.15 },
        _ => null,
    };

    /// <summary>
    /// The defaults are the full values of the recommended preset "A".
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset(RecommendedPresetId);

    /// <summary>
    /// Starts from the base defaults, writes the preset id as text, and overlays the preset patch.
    /// If the patch left out.body alone, it then sets it to the first pose of the preset's
    /// structure. Throws ArgumentException for any id outside PresetIds, null included. For
    /// example, "C" has no out.body entry and so gets the S03 "base" pose, while "B" sets "mount"
    /// itself.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        if (!PresetIds.Contains(presetId))
        {
            throw new ArgumentException("未登记的 E01 预设。", nameof(presetId));
        }
        var values = CreateBase();
        values["preset"] = new TemplateTextValue(presetId);
        var patch = PresetPatch(presetId);
        foreach (var (key, value) in patch) values[key] = value;
        // Keeps out.body on a pose of the preset's own structure even when the patch names none.
        if (!patch.ContainsKey("out.body"))
        {
            values["out.body"] = new TemplateEnumValue(PosesOf(BodyRole, PresetStructure(presetId))[0].Id);
        }
        return values;
    }

    /// <summary>
    /// Only the values that differ from the base defaults. B switches to S02 and its mount pose; C
    /// switches to S03 and moves the base and the four holes. A and any other id change nothing,
    /// keeping the default structure "S01".
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> PresetPatch(string presetId) => presetId switch
    {
        "B" => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["structure"] = new TemplateEnumValue("S02"),
            ["out.body"] = new TemplateEnumValue("mount"),
        },
        "C" => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["structure"] = new TemplateEnumValue("S03"),
            ["base.W"] = new TemplateNumberValue(60),
            ["base.D"] = new TemplateNumberValue(32),
            ["base.yc"] = new TemplateNumberValue(3.7),
            ["mnt.pat"] = new TemplateEnumValue("4"),
            ["mnt.px"] = new TemplateNumberValue(24),
            ["mnt.py"] = new TemplateNumberValue(10.3),
        },
        _ => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal),
    };

    /// <summary>
    /// RecordKinds is the order in which RecordDescriptors walks the kinds. RealRecordKinds drops
    /// "ck", the software check, and keeps the actual print, assembly and use records.
    /// </summary>
    public static IReadOnlyList<string> RecordKinds { get; } = new[] { "ck", "pr", "as", "us" };
    public static IReadOnlyList<string> RealRecordKinds { get; } = new[] { "pr", "as", "us" };
    public static IReadOnlyList<string> RecordLinkStates { get; } = new[] { "none", "rec" };

    public static IReadOnlyList<string> RecordStates { get; } = new[]
    {
        "unverified", "record", "oldrule", "stale", "incomplete", "na",
    };

    /// <summary>
    /// The five hidden fields every record kind gets. HiddenLabel names them and RecordDescriptors
    /// sets their length limits.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = new[] { "fmt", "cond", "sig", "lk", "v" };

    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "as" => "实际装配／试配记录",
        "us" => "使用／转动／保持观察",
        _ => kind,
    };
    /// <summary>
    /// Conditions a record snapshot depends on. The four flags follow the RecordKinds order ck, pr,
    /// as, us, as the prefixed keys show: "pr.mat" is true only in the second, "as.how" only in the
    /// third and "us.how" only in the fourth. An optional last text says when a condition applies,
    /// such as only for S03.
    /// </summary>
    public static IReadOnlyList<BearingHousingRecordCondition> RecordConditions { get; } = new[]
    {
        new BearingHousingRecordCondition("geo.body", "座体几何（制造签名）", "几何身份", true, true, true, true),
        new BearingHousingRecordCondition("geo.ret", "轴向限位盖几何（制造签名）", "几何身份", true, true, true, true, "开启前盖时"),
        new BearingHousingRecordCondition("geo.cap", "分体上盖几何（制造签名）", "几何身份", true, true, true, true, "S03"),
        new BearingHousingRecordCondition("x.fit", "配合适用指纹（规格、D、B、ΔD、座孔形式、肩与前限位、工艺、方向）", "配合", true, false, true, true),
        new BearingHousingRecordCondition("x.hw", "另备件（轴承来源、紧固件长度、工具资料）", "另备件", true, false, true, false),
        new BearingHousingRecordCondition("x.env", "成品范围（安装紧固件、轴段）", "成品范围", true, false, false, false),
        new BearingHousingRecordCondition("x.chk", "检查条件（候选下限与检查口径）", "检查条件", true, false, false, false),
        new BearingHousingRecordCondition("x.j03", "J03 配合档关联", "配合", true, false, true, false),
        new BearingHousingRecordCondition("x.out", "逐成员输出姿态", "打印条件", true, true, false, false),
        new BearingHousingRecordCondition("x.fx", "人工测试夹具", "测试条件", true, true, true, true, "只在夹具存在时"),
        new BearingHousingRecordCondition("pr.mat", "打印材料", "打印条件", false, true, false, false),
        new BearingHousingRecordCondition("pr.dev", "打印设备", "打印条件", false, true, false, false),
        new BearingHousingRecordCondition("pr.proc", "打印工艺（喷嘴、层高、方向、壁数、填充、支撑）", "打印条件", false, true, false, false),
        new BearingHousingRecordCondition("as.brg", "实际轴承与紧固件（来源、实测尺寸）", "装配条件", false, false, true, false),
        new BearingHousingRecordCondition("as.how", "装入方式（手推／压装／工具）", "装配条件", false, false, true, false),
        new BearingHousingRecordCondition("us.how", "使用条件（转速、时长、负载描述）", "使用条件", false, false, false, true),
    };

    /// <summary>
    /// Keys of the conditions whose In accepts the given kind, in table order.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind)
    {
        var keys = new List<string>();
        keys.AddRange(RecordConditions.Where(c => c.In(kind)).Select(c => c.Key));
        return keys.AsReadOnly();
    }
    /// <summary>
    /// Short labels for condition keys; unknown keys are echoed back.
    /// </summary>
    public static string RecordShortName(string key) => key switch
    {
        "geo.body" => "座体签名",
        "geo.ret" => "盖签名",
        "geo.cap" => "上盖签名",
        "x.fit" => "配合指纹",
        "x.hw" => "另备件",
        "x.env" => "成品范围",
        "x.chk" => "检查条件",
        "x.j03" => "J03",
        "x.out" => "输出姿态",
        "x.fx" => "夹具",
        "pr.mat" => "材料",
        "pr.dev" => "设备",
        "pr.proc" => "工艺",
        "as.brg" => "实际件",
        "as.how" => "方式",
        "us.how" => "使用",
        _ => key,
    };
    /// <summary>
    /// Names of detail items inside conditions, including the three role constants; unknown items
    /// are echoed back.
    /// </summary>
    public static string RecordSubName(string sub) => sub switch
    {
        "brg" => "轴承来源",
        "mntL" => "安装螺钉长",
        "retL" => "盖螺钉长",
        "capL" => "上盖螺钉长",
        "tool" => "工具资料",
        "mount" => "安装紧固件",
        "shaft" => "轴段（采用/成品）",
        "rule" => "检查口径",
        "wall" => "壁厚下限",
        "edge" => "孔边下限",
        "ovl" => "承托重叠下限",
        BodyRole => "座体",
        RetRole => "限位盖",
        CapRole => "上盖",
        _ => sub,
    };

    /// <summary>
    /// Content text keys per kind, all taken from RecordTextKeys; an unknown kind gets none.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys(string kind) => kind switch
    {
        "ck" => new[] { "ck.note" },
        "pr" => new[] { "pr.obs" },
        "as" => new[] { "as.obs", "as.lim" },
        "us" => new[] { "us.obs", "us.lim" },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Field suffixes listed per kind for record versions. For "as" they name as.brg, as.how,
    /// as.obs and as.lim. "ck" and unknown kinds have none.
    /// </summary>
    public static IReadOnlyList<string> RecordVersionFields(string kind) => kind switch
    {
        "pr" => new[] { "mat", "dev", "proc", "obs" },
        "as" => new[] { "brg", "how", "obs", "lim" },
        "us" => new[] { "how", "obs", "lim" },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Names of record field suffixes; any other suffix is echoed back.
    /// </summary>
    public static string RecordFieldName(string field) => field switch
    {
        "mat" => "材料",
        "dev" => "设备",
        "proc" => "工艺",
        "obs" => "观察",
        "brg" => "实际件",
        "how" => "方式",
        "lim" => "限制",
        "note" => "说明",
        _ => field,
    };

    /// <summary>
    /// Names for the way a history entry ended; unknown reasons are echoed back.
    /// </summary>
    public static string RecordEndName(string endedBy) => endedBy switch
    {
        "relink" => "重新链接前的版本",
        "revise" => "内容修订前的原文",
        "unlink" => "解除链接时的版本",
        _ => endedBy,
    };

    /// <summary>
    /// In RecordDescriptors the prefix up to the first dot decides which kind owns a key, and the
    /// rest goes to RecordFieldName. "ck.note" is the only text of the software check.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } = new[]
    {
        "ck.note", "pr.mat", "pr.dev", "pr.proc", "pr.obs", "as.brg", "as.how", "as.obs", "as.lim",
        "us.how", "us.obs", "us.lim",
    };
    /// <summary>
    /// For example, "pr" gives "rec.pr.hist".
    /// </summary>
    public static string RecordHistoryKey(string kind) => "rec." + kind + ".hist";

    /// <summary>这些状态不进入记录条件。</summary>
    public static IReadOnlyList<string> RecordNotIn { get; } = new[]
    {
        "实例名称、收藏、相机、视图（整体、拆分观察、剖面、过程、输出姿态）、显隐、透明度、过程进度、选择、尺寸层",
        "设备选择（输出时另判）",
        "休眠字段（例如法兰款的中心高与底脚、关闭的前盖）",
    };

    /// <summary>
    /// For each kind this yields a link state choice "&lt;kind&gt;.st" defaulting to "none", the
    /// kind's text fields, the five hidden fields and a history field. For "pr" that is pr.st,
    /// pr.mat, pr.dev, pr.proc, pr.obs, pr.fmt, pr.cond, pr.sig, pr.lk, pr.v and rec.pr.hist,
    /// eleven descriptors in all.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> RecordDescriptors()
    {
        foreach (string kind in RecordKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", RecordLinkStates);
            foreach (string key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                // The slice drops the kind and its dot, so "pr.mat" is labelled with the field
                // name for "mat".
                yield return Text(key, RecordName(kind) + "：" + RecordFieldName(key[(kind.Length + 1)..]), TextMaximum);
            }
            foreach (string suffix in RecordHiddenSuffixes)
            {
                // Length limits: 16 for format and version, 64 for the signature, and
                // EvidenceSnapshotMaximum for the condition snapshot and the link data.
                int max = suffix is "fmt" or "v" ? 16 : suffix == "sig" ? 64 : EvidenceSnapshotMaximum;
                yield return Text(kind + "." + suffix, RecordName(kind) + "：" + HiddenLabel(suffix), max);
            }
            // The history text gets no maximum.
            yield return Text(RecordHistoryKey(kind), RecordName(kind) + "：版本历史", null);
        }
    }

    /// <summary>
    /// Any suffix not listed, "v" included, is labelled as the version number.
    /// </summary>
    private static string HiddenLabel(string suffix) => suffix switch
    {
        "fmt" => "快照格式",
        "cond" => "链接时的条件快照",
        "sig" => "条件快照散列",
        "lk" => "链接信息",
        _ => "版本号",
    };

    /// <summary>
    /// Scenes are named patches laid over a preset; they are not presets themselves.
    /// </summary>
    public static IReadOnlyList<string> SceneIds { get; } = new[] { SceneBret, SceneAret };

    public static string SceneName(string sceneId) => sceneId switch
    {
        SceneBret => "E01-B＋轴向限位盖",
        SceneAret => "E01-A＋轴向限位盖",
        _ => sceneId ?? "",
    };
    public static string SceneSummary(string sceneId) => sceneId switch
    {
        SceneBret => "S02 法兰座＋独立轴向限位盖（DEMO-M3×12 进法兰背面六角槽螺母）；场景不是预设",
        SceneAret => "S01 立式开前盖：底脚孔移到座体后方（Y 偏移 −9）、盖耳 X＝±19，避开盖耳的工具通道；场景不是预设",
        _ => "",
    };
    /// <summary>
    /// SceneBase and ScenePatch both throw ArgumentException for an unregistered scene id, null
    /// included.
    /// </summary>
    public static string SceneBase(string sceneId) => sceneId switch
    {
        SceneBret => "B",
        SceneAret => "A",
        _ => throw new ArgumentException("未登记的 E01 场景。", nameof(sceneId)),
    };
    /// <summary>
    /// Both scenes switch on the front retainer and set its screw position and length. Aret also
    /// sets mnt.py to −9; with preset A's two-hole pattern and base.yc 0, that puts both base holes
    /// at Y −9.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> ScenePatch(string sceneId) => sceneId switch
    {
        SceneBret => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["fr.mode"] = new TemplateEnumValue(RetRole),
            ["ret.x"] = new TemplateNumberValue(17),
            ["ret.L"] = new TemplateNumberValue(12),
        },
        SceneAret => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["fr.mode"] = new TemplateEnumValue(RetRole),
            ["ret.x"] = new TemplateNumberValue(19),
            ["ret.L"] = new TemplateNumberValue(16),
            ["mnt.py"] = new TemplateNumberValue(-9),
        },
        _ => throw new ArgumentException("未登记的 E01 场景。", nameof(sceneId)),
    };
    /// <summary>
    /// Builds the preset the scene is based on, then overwrites it with the scene patch, so the
    /// scene values win. out.body keeps the value the preset set.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateScene(string sceneId)
    {
        var values = CreatePreset(SceneBase(sceneId));
        foreach (var (key, value) in ScenePatch(sceneId)) values[key] = value;
        return values;
    }

    /// <summary>
    /// Snapshot fields are stored as text, so numbers are kept as invariant strings and empty text
    /// means not set.
    /// </summary>
    public static IReadOnlyList<string> SnapshotKeys { get; } = new[]
    {
        "spec.snap.id", "spec.snap.ver", "spec.snap.n", "spec.snap.D", "spec.snap.d", "spec.snap.B",
        "spec.snap.cr.ri", "spec.snap.cr.ro", "spec.snap.cr.out",
        "spec.snap.cf.ri", "spec.snap.cf.ro", "spec.snap.cf.out",
        "spec.snap.eD", "spec.snap.eB", "spec.snap.src", "spec.snap.at",
    };

    /// <summary>
    /// For example, ("X", 3) gives "X@3" and ("X", null) gives "X@?".
    /// </summary>
    public static string SpecKey(string id, int? version) => id + "@" + (version is { } v
        ? v.ToString(CultureInfo.InvariantCulture) : "?");

    /// <summary>
    /// One text descriptor per snapshot key, each limited to TextMaximum.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> SnapshotDescriptors()
    {
        foreach (var key in SnapshotKeys)
        {
            yield return Text(key, SnapshotLabel(key), TextMaximum);
        }
    }

    /// <summary>
    /// The key must start with "spec.snap.", and a shorter key throws from the slice. Any suffix
    /// that is not listed falls to the last arm.
    /// </summary>
    private static string SnapshotLabel(string key) => "规格快照：" + key["spec.snap.".Length..] switch
    {
        "id" => "身份",
        "ver" => "版本",
        "n" => "名称",
        "D" => "外径 D",
        "d" => "内径 d",
        "B" => "宽度 B",
        "cr.ri" => "后端面允许接触内半径",
        "cr.ro" => "后端面允许接触外半径",
        "cr.out" => "后端面允许环带以外",
        "cf.ri" => "前端面允许接触内半径",
        "cf.ro" => "前端面允许接触外半径",
        "cf.out" => "前端面允许环带以外",
        "eD" => "外径误差",
        "eB" => "宽度误差",
        "src" => "出处",
        _ => "日期",
    };

    /// <summary>读取已保存的规格快照（无效为 null）。</summary>
    public static BearingHousingSpecSnapshot? ReadSnapshot(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null dictionary throws; missing keys do not.
        ArgumentNullException.ThrowIfNull(values);
        // A missing key, or a value of another kind, reads as empty text.
        string text(string k) => values.TryGetValue(k, out var value) && value is TemplateTextValue t ? t.Value : "";
        // Parses invariant float text; unparsable text such as "abc", and non-finite text such as
        // "NaN", both become NaN.
        double number(string k) => double.TryParse(text(k), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : double.NaN;
        // Blank text gives null, meaning unknown, and unparsable text also gives null rather than
        // NaN.
        double? optional(string k) => text(k).Trim().Length == 0 ? null : double.IsFinite(number(k)) ? number(k) : null;
        // Reads one contact band. Only the exact text "forbid" gives Forbid; "unk", empty text or
        // anything else gives Unknown. Missing band radii stay NaN and do not make the snapshot
        // invalid.
        BearingHousingSpecFace face(string side) => new(number("spec.snap." + side + ".ri"),
            number("spec.snap." + side + ".ro"),
            text("spec.snap." + side + ".out") == "forbid"
                ? BearingHousingOutsideBand.Forbid : BearingHousingOutsideBand.Unknown);
        string id = text("spec.snap.id");
        // The version must be plain integer text: "2" parses, while "2.0" or empty text gives
        // null, which makes the snapshot invalid.
        int? ver = int.TryParse(text("spec.snap.ver"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int v) ? v : null;
        double d = number("spec.snap.D");
        double inner = number("spec.snap.d");
        double b = number("spec.snap.B");
        // A snapshot is valid only with a non-empty id, an integer version and finite D, d and B.
        // Any failure returns null rather than a partial snapshot.
        if (id.Length == 0 || ver is null || !double.IsFinite(d) || !double.IsFinite(inner)
            || !double.IsFinite(b))
        {
            return null;
        }
        // The name, source and "at" texts pass through as stored, and are empty when missing.
        return new BearingHousingSpecSnapshot(id, ver, text("spec.snap.n"), d, inner, b,
            face("cr"), face("cf"), optional("spec.snap.eD"), optional("spec.snap.eB"),
            text("spec.snap.src"), text("spec.snap.at"));
    }

    /// <summary>
    /// Inverse of ReadSnapshot. It writes every snapshot key as text: numbers through Invariant so
    /// they parse back unchanged, a null version or error as empty text, and bands as "forbid" or
    /// "unk". A snapshot with a null version, once written here, reads back as null.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> SnapshotPatch(BearingHousingSpecSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        static TemplateTextValue n(double v) => new(Invariant(v));
        static TemplateTextValue opt(double? v) => new(v is { } d ? Invariant(d) : "");
        static TemplateTextValue band(BearingHousingOutsideBand o) => new(o == BearingHousingOutsideBand.Forbid ? "forbid" : "unk");
        return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["spec.snap.id"] = new TemplateTextValue(snapshot.Id),
            ["spec.snap.ver"] = new TemplateTextValue(snapshot.Version?.ToString(CultureInfo.InvariantCulture) ?? ""),
            ["spec.snap.n"] = new TemplateTextValue(snapshot.Name),
            ["spec.snap.D"] = n(snapshot.D),
            ["spec.snap.d"] = n(snapshot.InnerD),
            ["spec.snap.B"] = n(snapshot.B),
            ["spec.snap.cr.ri"] = n(snapshot.Rear.Ri),
            ["spec.snap.cr.ro"] = n(snapshot.Rear.Ro),
            ["spec.snap.cr.out"] = band(snapshot.Rear.Outside),
            ["spec.snap.cf.ri"] = n(snapshot.Front.Ri),
            ["spec.snap.cf.ro"] = n(snapshot.Front.Ro),
            ["spec.snap.cf.out"] = band(snapshot.Front.Outside),
            ["spec.snap.eD"] = opt(snapshot.ErrorD),
            ["spec.snap.eB"] = opt(snapshot.ErrorB),
            ["spec.snap.src"] = new TemplateTextValue(snapshot.Source),
            ["spec.snap.at"] = new TemplateTextValue(snapshot.At),
        };
    }

    /// <summary>
    /// Sets every snapshot key to empty text; after this patch is applied, ReadSnapshot returns
    /// null because the id is empty.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> ClearSnapshotPatch() =>
        SnapshotKeys.ToDictionary(k => k, _ => (TemplateParameterValue)new TemplateTextValue(""), StringComparer.Ordinal);
}
