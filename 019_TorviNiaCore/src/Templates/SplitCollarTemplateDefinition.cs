/*
 * Holds the fixed definition of the E03 collar template as static tables and lookup functions. It
 * covers number fields with bounds, choice fields, fastener spec snapshot keys, issue codes,
 * record conditions, output poses and presets. The parameter definition is assembled lazily from
 * the enum, spec, number, member-table and record descriptors, and CreateBase, CreatePreset and
 * FieldLabel read it. Spec snapshots round-trip through SpecPatch and ReadSpec, and SpecState
 * compares a snapshot with the current dimensions. Pose helpers turn a role, a pose key and a
 * structure into a row-major 3×3 matrix and classify its axis direction. Static field initializers
 * depend on textual order, so FieldTable must come before FieldMap and NumberKeys.
 */
using System.Globalization;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// E03 分体轴环与限位环（S01 单开口 / S02 两半式）的参数模板定义：字段表、预设、输出姿态、
/// 紧固件规格快照、问题码与记录条件；产品启用 100 mm 硬上限。
/// </summary>
public static class SplitCollarTemplateDefinition
{
    /// <summary>
    /// TemplateId and GeneratorId go into the lazily built ParametricTemplateDefinition together
    /// with TemplateVersion and GeneratorVersion. PrototypeTemplateId holds the same text as
    /// TemplateCode, which is the default of the hidden tpl parameter.
    /// </summary>
    public const string TemplateId = "engineering-parts.split-collar";
    public const string GeneratorId = "builtin.split-collar";
    public const string PrototypeTemplateId = "E03";
    /// <summary>
    /// Role keys are constants so that RoleName, RoleDescription and the other switch expressions
    /// can use them as patterns. PrintRoles splits them into printed members (collarBody for S01,
    /// the two halves for S02). PurchasedRoles splits them into bought fasteners (the +X pair for
    /// S01, both pairs for S02).
    /// </summary>
    public const string CollarBodyRole = "collarBody";
    public const string HalfPosYRole = "halfPosY";
    public const string HalfNegYRole = "halfNegY";
    public const string ScrewPosXRole = "screwPosX";
    public const string NutPosXRole = "nutPosX";
    public const string ScrewNegXRole = "screwNegX";
    public const string NutNegXRole = "nutNegX";
    /// <summary>
    /// ShaftKey serves several purposes at once: a name in RoleName, an entry of ReferenceKeys, the
    /// group of the shaft number fields, and the group of the fit issues in the issue table and
    /// CodeLocations. Changing its value moves all of these together.
    /// </summary>
    public const string ShaftKey = "shaft";
    public const int TemplateVersion = 1;
    public const int GeneratorVersion = 1;
    public const int GeometryRule = 1;
    // The name other parts use for the same rule.
    public const int GeometryRuleVersion = GeometryRule;
    public const int LayoutPolicyVersion = 1;
    public const int CheckRuleVersion = 1;
    public const int PrototypeCheckRule = 2;
    public const int SourceFormat = 1;
    public const int EvidenceFormat = 1;
    public const int PrototypeEvidenceFormat = 1;
    public const int SourceConditionFormat = 1;
    /// <summary>成员编号表格式（软件内部状态 JSON）。</summary>
    public const int MemberTableFormat = 1;
    /// <summary>成员编号表模板键。</summary>
    public const string MemberTableKey = "mem.ids";
    public const string OutputsMetadataKey = "e03.outputs";
    public const string Tone = "blue";
    public const double EpsG = 1e-6;
    public const double NumEps = 1e-9;
    public const double AreaEps = 1e-9;
    public const double SegTol = 5e-3;
    public const double StlEps = 2e-5;
    public const double GjkTol = 1e-10;
    /// <summary>候选阈值近距（关系提示距离，不是制造标准）。</summary>
    public const double Near = 0.05;
    /// <summary>
    /// ProductLimit is also the Max of body.outerDiameter and body.width in the field table, so
    /// each of those inputs alone stays within the hard limit. Ears, fastener overhang and an
    /// in-product shaft can still push the finished envelope past it, which is the case
    /// SizePolicyDescription describes.
    /// </summary>
    public const double ProductLimit = 100.0;
    public const double SizeTol = 1e-9;
    /// <summary>产品尺寸策略（E/J 工具单产物）。</summary>
    public const string SizePolicyId = "EJ-100";
    public const int SizePolicyVersion = 1;
    /// <summary>
    /// Only SizePolicyId is interpolated into this text. The v1, 100 mm and 1e-9 figures are
    /// literals and do not follow SizePolicyVersion, ProductLimit or SizeTol.
    /// </summary>
    public const string SizePolicyDescription =
        $"E/J 产品尺寸策略 {SizePolicyId} v1：成品（含另备紧固件外伸与显式计入成品的轴）、" +
        "每个打印成员、本次实际输出姿态的单件包络各轴 0＜extent≤100 mm（硬上限；" +
        "数值比较容差 1e-9 mm，与制造余量分开）";
    public const string RulesetId = "E03-R1";
    public const int RulesetVersion = 1;
    /// <summary>关键材料下限 tMin。</summary>
    public const double MaterialMin = 1.2;
    /// <summary>夹紧耳名义厚度 tEar＝q−a 的下限。</summary>
    public const double EarMin = 2.0;
    /// <summary>自由缝 g 的最小值（候选可制造与设计范围下限）。</summary>
    public const double GapMin = 0.2;
    /// <summary>
    /// The figures 1.20, 2.00, 0.20 and 0.05 in this text are literals matching MaterialMin,
    /// EarMin, GapMin and Near; they are not read from those constants. Near is also the Min and
    /// fine step of process.layerHeight and the fine values of bore.diameterDelta in the field
    /// table.
    /// </summary>
    public const string RulesetDescription =
        "E03 候选阈值 E03-R1 v1（待工艺验证）：关键材料 tMin 1.20（环壁、耳根、孔至耳端、孔至内侧、孔至上下端面）、" +
        "耳名义厚度 tEar 2.00、自由缝最小 0.20；近距提示 0.05（真实三维最小距离；当前候选提示距离，" +
        "不是安全间隙或制造标准）";
    /// <summary>
    /// With P01 values (g 1.00, so a＝0.5), the S01 cut removes the strip X≥0, |Y|＜0.5. For S02 the
    /// whole band |Y|＜0.5 is removed, leaving halves at Y≥0.5 and Y≤−0.5. This is why
    /// PresetMemberEnvelopes gives each P02 half a Y extent of R−a＝12−0.5＝11.5.
    /// </summary>
    public const string GeometryRuleDescription =
        "截面 Ω＝（圆环 r…R ∪ 夹紧耳矩形）∖ 接缝带：S01 切除 X≥0 且 |Y|＜a 的径向缝（−X 侧保留连体背桥）；" +
        "S02 切除完整接缝带 |Y|＜a，得到正 Y 半环（Y≥a）与负 Y 半环（Y≤−a）。Ω 沿 Z 挤出 0…W；" +
        "每只耳沿 Y 打通孔（孔轴 X＝±(R＋uBolt)、Z＝W/2，净径 h），孔穿过缝面与耳外侧承压面，缝中空气不重复扣除。" +
        "外圆内接（顶点在 R 上，含 90°、180°、270°），内孔与螺钉孔外切（最小通径＝名义），弦高 ≤0.005 mm；" +
        "不做自动补缝、缩放或融合。";
    public const string CheckRuleDescription =
        "E03 检查口径 1（＝设计原型口径 2，V1.1）：几何、名义连接与配合、装入路径、产品尺寸、目标制造、局部试配（未接入）、实物分层；" +
        "材料读数按解析式与导出级回读分开报告；紧固件、轴与环体的有限三维关系按凸体符号距离" +
        "（GJK 距离区间、腐蚀二分与方向支撑给穿透上下界）；声明路径为凸体平移，符号距离是行程的凸函数，" +
        "全程最小值按三分法与 1-利普希茨下界求得；承压面积按真实集合（头下或螺母投影∩耳面∖耳孔）求，" +
        "外轮廓落入耳面与存在完整有效承压区分开判断；装入路径对已传入的有限障碍逐步检查" +
        "（成员实体按与网格同一截面Ω的凸剖分求距离区间，覆盖件给下界、内含件给上界，夹在中间记未解析）；" +
        "螺母↔杆按随行程变化的有限区间求重叠与间隔（分离、端面相接、部分结合、完整覆盖分开）";
    public const string SourceFormatDescription =
        "源数据格式 1（E03 V1.0：结构、内孔与补偿、外径与环宽、自由缝、耳与螺钉位、紧固件尺寸与配套快照、有限轴、检查目标、装入方向、工艺条件、输出姿态、四类记录）";

    /// <summary>
    /// Default text of the hidden tpl parameter, which EnumDescriptors caps at 16 characters.
    /// </summary>
    public const string TemplateCode = "E03";

    /// <summary>
    /// Default text of shaft.note, matching the default shaft.source value demo.
    /// </summary>
    public const string DemoShaftNote = "演示尺寸（不是实测）";

    /// <summary>
    /// Expression-bodied list properties like this one build a new array on every read, so a caller
    /// cannot change the values other callers see. The Lazy tables and NumberKeys below are built
    /// once and shared.
    /// </summary>
    public static IReadOnlyList<string> CategoryIds =>
        new[] { "engineering-parts", "engineering" };

    public static IReadOnlyList<string> FamilyAliases =>
        new[] { "分体轴环", "限位环", "轴环", "开口轴环", "两半轴环",
                "夹紧环", "止动环", "shaft collar", "split collar", "clamp collar" };

    public static IReadOnlyList<double> Budget0 => new[] { 45.0, 40.0, 25.0 };

    /// <summary>结构键。</summary>
    public static IReadOnlyList<string> Structures => new[] { "S01", "S02" };

    /// <summary>检查层键。</summary>
    public static IReadOnlyList<string> Layers => new[] { "G", "F", "P", "S", "D", "J", "R" };

    /// <summary>全部打印成员角色。</summary>
    public static IReadOnlyList<string> AllPrintRoles => new[] { CollarBodyRole, HalfPosYRole, HalfNegYRole };

    /// <summary>全部另备件角色。</summary>
    public static IReadOnlyList<string> AllPurchasedRoles =>
        new[] { ScrewPosXRole, NutPosXRole, ScrewNegXRole, NutNegXRole };

    /// <summary>
    /// IsStructure accepts only the exact keys S01 and S02. StructureKind and the name and summary
    /// helpers map any other string to S01, so code that must reject an unknown key has to test
    /// IsStructure first.
    /// </summary>
    public static bool IsStructure(string structure) => structure == "S01" || structure == "S02";

    /// <summary>结构键到结构类型的对应（未知键按 S01）。</summary>
    public static SplitCollarStructure StructureKind(string structure) =>
        structure == "S02" ? SplitCollarStructure.S02 : SplitCollarStructure.S01;

    /// <summary>结构类型到模板键的对应。</summary>
    public static string StructureKey(SplitCollarStructure structure) =>
        structure == SplitCollarStructure.S02 ? "S02" : "S01";

    /// <summary>
    /// Goes through StructureKind, so an unknown or empty key gets the S01 name; StructureSummary
    /// below does the same.
    /// </summary>
    public static string StructureName(string structure) =>
        StructureKind(structure) == SplitCollarStructure.S02 ? "S02 两半式" : "S01 单开口";

    public static string StructureSummary(string structure) =>
        StructureKind(structure) == SplitCollarStructure.S02
            ? "两个可分别打印、分别识别的半环，两处接缝、±X 两组紧固接口；打印 2 件，另备螺钉 2、螺母 2"
            : "一个带径向开缝、两只夹紧耳和一个紧固通孔的连体环；−X 侧背桥连通；打印 1 件，另备螺钉 1、螺母 1";

    /// <summary>当前结构的打印成员。</summary>
    public static IReadOnlyList<string> PrintRoles(SplitCollarStructure structure) =>
        structure == SplitCollarStructure.S02
            ? Array.AsReadOnly(new[] { HalfPosYRole, HalfNegYRole })
            : Array.AsReadOnly(new[] { CollarBodyRole });

    /// <summary>
    /// S01 returns only the +X screw and nut, and S02 adds the −X pair. These give the 2 and 4
    /// purchased counts that DerivedReadings reports under d.mem.purchased.
    /// </summary>
    public static IReadOnlyList<string> PurchasedRoles(SplitCollarStructure structure) =>
        structure == SplitCollarStructure.S02
            ? Array.AsReadOnly(new[] { ScrewPosXRole, NutPosXRole, ScrewNegXRole, NutNegXRole })
            : Array.AsReadOnly(new[] { ScrewPosXRole, NutPosXRole });

    /// <summary>
    /// IsPrintRole ignores structure, so halfPosY counts as a print role even under S01. PosesOf
    /// uses PrintRoles(structure).Contains when the structure matters.
    /// </summary>
    public static bool IsPrintRole(string role) =>
        role == CollarBodyRole || role == HalfPosYRole || role == HalfNegYRole;

    /// <summary>
    /// PurchasedSide returns +1 for the +X screw and nut, −1 for the −X pair, and 0 for anything
    /// else, including print roles and the shaft. IsScrewRole picks the two screws out of the four
    /// purchased roles.
    /// </summary>
    public static bool IsPurchasedRole(string role) =>
        role == ScrewPosXRole || role == NutPosXRole || role == ScrewNegXRole || role == NutNegXRole;

    /// <summary>符号：+X 组为 +1，−X 组为 −1；非紧固件为 0。</summary>
    public static int PurchasedSide(string role) =>
        role == ScrewPosXRole || role == NutPosXRole ? 1 : role == ScrewNegXRole || role == NutNegXRole ? -1 : 0;

    public static bool IsScrewRole(string role) =>
        role == ScrewPosXRole || role == ScrewNegXRole;

    /// <summary>
    /// Covers every role plus ShaftKey. Any other string, including an empty one, comes back
    /// unchanged instead of failing.
    /// </summary>
    public static string RoleName(string role) => role switch
    {
        CollarBodyRole => "连体环体",
        HalfPosYRole => "正 Y 半环",
        HalfNegYRole => "负 Y 半环",
        ScrewPosXRole => "+X 螺钉",
        NutPosXRole => "+X 螺母",
        ScrewNegXRole => "−X 螺钉",
        NutNegXRole => "−X 螺母",
        ShaftKey => "有限轴",
        _ => role,
    };

    /// <summary>
    /// Unlike RoleName, this has no arm for ShaftKey, so asking for the shaft description returns
    /// the raw key.
    /// </summary>
    public static string RoleDescription(string role) => role switch
    {
        CollarBodyRole => "S01 唯一打印成员：带径向开缝、两只夹紧耳与一个紧固通孔的连体环（−X 侧背桥连通）",
        HalfPosYRole => "S02 打印成员：Y≥a 的半环，±X 各一只耳与通孔",
        HalfNegYRole => "S02 打印成员：Y≤−a 的半环（与正 Y 半环几何全等，身份独立）",
        ScrewPosXRole => "另备件：+X 组外露头螺钉（螺钉从 +Y 向 −Y 插入）",
        NutPosXRole => "另备件：+X 组外露六角螺母（贴负 Y 耳外侧）",
        ScrewNegXRole => "另备件：−X 组外露头螺钉（S02）",
        NutNegXRole => "另备件：−X 组外露六角螺母（S02）",
        _ => role,
    };

    /// <summary>检查层显示名。</summary>
    public static string LayerName(string layer) => layer switch
    {
        "G" => "G 制造几何",
        "F" => "F 名义连接与配合",
        "P" => "P 装入路径",
        "S" => "S 产品尺寸（100 mm）",
        "D" => "D 目标制造",
        "J" => "J 局部试配",
        "R" => "R 实际证据",
        "ck" => "软件检查记录",
        _ => layer,
    };

    /// <summary>记录显示名按规则 ID 读取。</summary>
    public static string GeometryRuleName(int rule) => rule switch
    {
        1 => "E03 规则 1（V1.0）",
        _ => rule > 0 ? "未知规则 " + rule.ToString(CultureInfo.InvariantCulture) : "未记录规则",
    };

    /// <summary>
    /// Built on first read of Derived, and Lazy's default mode runs the factory only once even with
    /// concurrent readers. Each band key here is extended with a suffix by DerivedReadings (d.Rr
    /// becomes d.Rr.R, d.Rr.r and d.Rr.a). With P01 (D 24, Dh 8.2, g 1), the formula text gives R
    /// 12, r 4.1, a 0.5.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SplitCollarDerivedSpec>> LazyDerived = new(() => new[]
    {
        new SplitCollarDerivedSpec("d.Dh", "最终净孔 Dh", "mm",
            "d0＋ΔD（两半式为剩余内圆弧的共同基准直径）", "解析"),
        new SplitCollarDerivedSpec("d.Cd", "名义直径差 Cd／单边 Cr", "mm",
            "Cd＝Dh−Ds，Cr＝Cd/2（自由状态名义读数，不计算夹紧力）", "解析"),
        new SplitCollarDerivedSpec("d.Rr", "外半径 R／内半径 r／半缝 a", "mm",
            "R＝D/2，r＝Dh/2，a＝g/2", "解析"),
        new SplitCollarDerivedSpec("d.x", "耳区与孔轴", "mm",
            "x0＝R−uRoot，x1＝R＋eOut，孔轴 X＝±(R＋uBolt)、Z＝W/2", "解析"),
        new SplitCollarDerivedSpec("d.t", "材料读数 tRing／tRoot／tEnd／tInner／tZ／tEar", "mm",
            "R−r；√(R²−q²)−(R−uRoot)；eOut−uBolt−h/2；uRoot＋uBolt−h/2；W/2−h/2；q−g/2",
            "解析（只作本支持域的必要检查，不代替布尔结果与导出级回读）"),
        new SplitCollarDerivedSpec("d.Ge", "名义夹持跨距 G／杆端外伸 e", "mm",
            "G＝2q（含中间自由缝）；e＝Ls−2q−mn", "解析"),
        new SplitCollarDerivedSpec("d.A", "头下／螺母名义承压面积", "mm²",
            "承压外形与耳面矩形求交，再扣通孔（局部名义面积，不是承载力）", "解析"),
        new SplitCollarDerivedSpec("d.Lov", "有限轴重叠 Loverlap", "mm",
            "max(0, min(W, z0＋L)−max(0, z0))（只回答轴向覆盖）", "解析"),
        new SplitCollarDerivedSpec("d.mem", "成员数量", "个",
            "S01：打印 1、另备 2；S02：打印 2、另备 4", "解析"),
        new SplitCollarDerivedSpec("d.env", "成品与成员包络", "mm",
            "打印成员最终网格（装配坐标）＋另备紧固件真实外形＋显式计入成品的轴", "最终实体"),
        new SplitCollarDerivedSpec("d.out", "输出姿态包络", "mm",
            "真实旋转全部顶点后取包络（每个打印成员）", "最终实体"),
        new SplitCollarDerivedSpec("d.vol", "材料体积", "mm³", "网格散度公式（与独立解析表达式、多边形精确体积对照）", "最终实体"),
        new SplitCollarDerivedSpec("d.rel", "有限三维关系", "mm",
            "凸体符号距离区间：分离／近距／名义接触／穿透／未解析", "凸体距离（GJK）"),
        new SplitCollarDerivedSpec("d.path", "路径覆盖与各层状态", "—",
            "声明路径的步骤、对象、方向、区间、方法与最差关系", "凸函数全程解析"),
        new SplitCollarDerivedSpec("d.rb", "导出级回读", "mm",
            "对最终网格按截面回读：连通、闭合、自由缝、背桥、耳厚、环壁、孔轴与通道、孔到耳端／端面、" +
            "孔只切耳、剩余圆弧共同圆心与通径", "最终实体"),
    });

    /// <summary>派生量说明表。</summary>
    public static IReadOnlyList<SplitCollarDerivedSpec> Derived => LazyDerived.Value;

    /// <summary>派生量读数（按当前参数链求出）。</summary>
    public static IReadOnlyList<(string Band, double Value)> DerivedReadings(SplitCollarChain chain)
    {
        // Fails fast on a null chain, since every reading below dereferences it.
        ArgumentNullException.ThrowIfNull(chain);
        // Readings are taken from the chain's properties in the order of the Derived table; d.x.zb
        // is computed here as W/2. With P01 numbers (uRoot 3, eOut 6, q 6, uBolt 2, h 3.4, W 12,
        // Ls 16, mn 3), the formulas give x0 9, x1 18, xb 14, tRing 7.9 and tRoot √108−9≈1.39.
        // They also give tEnd 2.3, tInner 3.3, tZ 4.3, tEar 5.5, G 12 and e＝16−12−3＝1.
        var r = new List<(string, double)>
        {
            ("d.Dh", chain.Dh),
            ("d.Cd.Cd", chain.ShaftDiameterClearance),
            ("d.Cd.Cr", chain.ShaftRadialClearance),
            ("d.Rr.R", chain.OuterRadius),
            ("d.Rr.r", chain.BoreRadius),
            ("d.Rr.a", chain.HalfGap),
            ("d.x.x0", chain.X0),
            ("d.x.x1", chain.X1),
            ("d.x.xb", chain.Xb),
            ("d.x.zb", chain.W / 2.0),
            ("d.t.tRing", chain.TRing),
            ("d.t.tRoot", chain.TRoot),
            ("d.t.tEnd", chain.TEnd),
            ("d.t.tInner", chain.TInner),
            ("d.t.tZ", chain.TZ),
            ("d.t.tEar", chain.TEar),
            ("d.Ge.G", chain.ClampSpan),
            ("d.Ge.e", chain.ShankProtrusion),
        };
        // The shaft overlap is added only when the shaft reference is on or counted in the
        // product, so the list length varies: a dormant shaft gives no d.Lov band at all rather
        // than a zero. With P01 (z0 −5, L 30, W 12) the formula gives max(0, min(12, 25) − max(0,
        // −5))＝12.
        if (chain.Shaft.On || chain.Shaft.InProduct)
        {
            r.Add(("d.Lov", chain.ShaftOverlap));
        }
        // Member counts are read from the role lists, so they always agree with PrintRoles and
        // PurchasedRoles: 1 and 2 for S01, 2 and 4 for S02.
        r.Add(("d.mem.print", PrintRoles(chain.Structure).Count));
        r.Add(("d.mem.purchased", PurchasedRoles(chain.Structure).Count));
        return r;
    }

    /// <summary>单个派生量的值（未知键为 NaN）。</summary>
    public static double DerivedValue(SplitCollarChain chain, string key)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // Only four bare keys are answered. Any other key, including the suffixed bands such as
        // d.Cd.Cd or d.Rr.R that DerivedReadings emits, yields NaN. d.mem returns just the
        // print-member count, and d.Lov is NaN while the shaft is neither on nor in the product.
        return key switch
        {
            "d.Dh" => chain.Dh,
            "d.Cd" => chain.ShaftDiameterClearance,
            "d.Lov" => chain.Shaft.On || chain.Shaft.InProduct ? chain.ShaftOverlap : double.NaN,
            "d.mem" => PrintRoles(chain.Structure).Count,
            _ => double.NaN,
        };
    }

    /// <summary>
    /// These keys pair with TargetName and TargetSummary, which treat every value other than
    /// install as designOnly.
    /// </summary>
    public static IReadOnlyList<string> Targets =>
        new[] { "designOnly", "install" };

    /// <summary>
    /// The −Z key uses an ASCII hyphen. InstallDirectionName matches that exact "-Z" and shows
    /// every other value, including one written with a Unicode minus, as +Z.
    /// </summary>
    public static IReadOnlyList<string> InstallDirections =>
        new[] { "+Z", "-Z" };

    public static IReadOnlyList<string> DeltaViews =>
        new[] { "dia", "rad" };

    /// <summary>轴来源钥匙集（meas／demo／unrec）。</summary>
    public static IReadOnlyList<string> ShaftSources =>
        new[] { "meas", "demo", "unrec" };

    /// <summary>紧固件规格来源类型（catalog 目录资料／meas 用户实测／demo 演示夹具／unrec 未记录）。</summary>
    public static IReadOnlyList<string> SpecSourceKinds =>
        new[] { "catalog", "meas", "demo", "unrec" };

    /// <summary>工艺材料钥匙集（other 取工艺说明原文）。</summary>
    public static IReadOnlyList<string> ProcessMaterials =>
        new[] { "PLA", "PETG", "ABS", "other" };

    /// <summary>
    /// Template bookkeeping parameters: the tpl code text, the tplVer whole number and the member
    /// table JSON text under MemberTableKey.
    /// </summary>
    public static IReadOnlyList<string> HiddenKeys =>
        new[] { "tpl", "tplVer", MemberTableKey };

    /// <summary>
    /// Not every key listed here is an Enum parameter. EnumDescriptors declares shaft.enabled and
    /// shaft.inProduct as Boolean flags, and preset, shaft.note and process.device as Text
    /// parameters.
    /// </summary>
    public static IReadOnlyList<string> ChoiceKeys =>
        new[]
        {
            "structure", "preset", "fit.deltaView",
            "shaft.enabled", "shaft.source", "shaft.note", "shaft.inProduct",
            "evaluation.target", "install.dir",
            "process.device", "process.material",
            "output.pose",
        };

    /// <summary>
    /// Built on first read of EnumFields, which is when SpecKeys inside it is evaluated. The
    /// fastener.spec row passes SpecKeys, so it stands for all 22 snapshot keys, while the ck, pr,
    /// as and us record rows pass empty key arrays.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SplitCollarEnumFieldSpec>> LazyEnumFields = new(() => new[]
    {
        new SplitCollarEnumFieldSpec("structure", "结构", "款式卡",
            "S01", "S01 单开口 / S02 两半式", "dim",
            "切换只保留／转换相同语义的输入，不暗中套用另一份预设；成员按新增、停用、恢复规则处理",
            new[] { "structure" }),
        new SplitCollarEnumFieldSpec("preset", "候选预设", "款式卡",
            "P01", "P01 单开口／8 mm 轴演示 / P02 两半式／8 mm 轴演示 / P03 两半式／12 mm 轴演示", "dim",
            "整体赋值操作：先列出变化，确认后写入草稿", new[] { "preset" }),
        new SplitCollarEnumFieldSpec("fit.deltaView", "补偿表示", "分段",
            "dia", "dia 直径增量 ΔD / rad 单边径向 Δr（ΔD＝2Δr）", "dim",
            "只换显示：不重复补偿、不改变 Dh", new[] { "fit.deltaView" }),
        new SplitCollarEnumFieldSpec("fastener.spec", "紧固件规格快照", "记录",
            "DEMO-A", "种类、id、版本、来源类型（目录资料／用户实测／演示夹具／未记录）、来源文本、确认日期、适用条件、配套关系、有效牙区（可空＝有效螺纹啮合未确认）", "fit",
            "不凭“M3”等名称自动填尺寸；杆径相同不代表螺钉与螺母相配；手改尺寸后标“与来源快照不一致”，不抹掉追溯",
            SpecKeys),
        new SplitCollarEnumFieldSpec("shaft.enabled", "有限轴参考", "开关",
            "true", "true / false", "fit",
            "关闭且未计入成品时尺寸与来源保留但休眠；计入成品时不能用关闭参考休眠",
            new[] { "shaft.enabled", "shaft.note" }),
        new SplitCollarEnumFieldSpec("shaft.source", "轴来源", "分段",
            "demo", "meas 实测 / demo 演示尺寸 / unrec 未记录", "fit", "来源缺失时配合未确认",
            new[] { "shaft.source" }),
        new SplitCollarEnumFieldSpec("shaft.inProduct", "轴是否属于本套成品（envelopeScope）", "开关",
            "false", "true / false", "fit",
            "默认外部环境参考；显式计入成品时为另备件并计入成品尺寸；inProduct＝true 且 enabled＝false " +
            "是范围冲突（阻止提交，读档保留原值并报告）",
            new[] { "shaft.inProduct" }),
        new SplitCollarEnumFieldSpec("evaluation.target", "检查目标", "分段",
            "designOnly", "designOnly 仅设计环体 / install 核对安装方案", "fit",
            "不得后台自动切回；切回须显式操作并重新预检", new[] { "evaluation.target" }),
        new SplitCollarEnumFieldSpec("install.dir", "S01 轴向装入方向", "分段",
            "+Z", "+Z / −Z", "fit", "只开放受控方向；S02 两半径向接近为固定顺序",
            new[] { "install.dir" }),
        new SplitCollarEnumFieldSpec("process.device", "工程工艺设备", "下拉",
            "空（宿主打印机配置身份）", "空（宿主打印机配置身份）", "fit",
            "工程配置；本次输出另按目标设备的工艺身份判断", new[] { "process.device" }),
        new SplitCollarEnumFieldSpec("process.material", "工程材料", "下拉",
            "PLA", "PLA / PETG / ABS / 其它", "fit",
            "本次输出继承工程配置（没有临时覆盖入口）", new[] { "process.material" }),
        new SplitCollarEnumFieldSpec("output.pose", "输出姿态", "分段",
            "flat", "flat 轴线竖直（推荐） / seam 缝面贴床（S02） / side 轴线水平", "out",
            "实际输出矩阵是唯一依据；编辑摆放读物品的编辑转角", new[] { "output.pose" }),
        new SplitCollarEnumFieldSpec("ck.*", "软件检查记录", "记录",
            "无记录", "本次软件检查结论与条件快照", "out",
            "只读查询：记录时→当前", Array.Empty<string>()),
        new SplitCollarEnumFieldSpec("pr.*", "实际打印记录", "记录",
            "无记录", "打印成员、材料、设备、工艺与观察", "out", string.Empty, Array.Empty<string>()),
        new SplitCollarEnumFieldSpec("as.*", "实际装配／试配记录", "记录",
            "无记录", "轴、紧固件、安装方式与自由／安装后状态", "out", string.Empty, Array.Empty<string>()),
        new SplitCollarEnumFieldSpec("us.*", "使用／保持观察", "记录",
            "无记录", "夹紧／限位用途观察与试验条件（不推导夹紧力、保持力或寿命）", "out", string.Empty, Array.Empty<string>()),
    });

    /// <summary>选项字段类型化表。</summary>
    public static IReadOnlyList<SplitCollarEnumFieldSpec> EnumFields => LazyEnumFields.Value;

    /// <summary>紧固件规格快照键前缀。</summary>
    public const string SpecPrefix = "fastener.spec.";

    /// <summary>演示配套规格标记（不是标准件／目录资料）。</summary>
    public const string DemoSpecMark = "演示尺寸（不是标准件、不是实物）";

    /// <summary>规格快照与当前尺寸的比较容差。</summary>
    public const double SpecCompareEps = 1e-12;

    /// <summary>演示配套 A／B 钥匙。</summary>
    public const string DemoPairA = "DEMO-A";
    /// <summary>
    /// DemoPairs and DemoPairName know only A and B. DemoSpec throws ArgumentException for any
    /// other key, and PresetSpecPair picks B only for P03.
    /// </summary>
    public const string DemoPairB = "DEMO-B";

    /// <summary>规格与记录文本字段的长度上限（字符数）。</summary>
    public const int TextMaximum = 2000;

    /// <summary>
    /// KeyMaximum is the length cap SpecDescriptors gives every snapshot key except sourceText,
    /// cond and thread, which get TextMaximum. It is also the cap of the preset and process.device
    /// text parameters.
    /// </summary>
    public const int KeyMaximum = 512;

    /// <summary>记录快照文本的长度上限。</summary>
    public const int EvidenceSnapshotMaximum = 16000;

    /// <summary>规格快照分段内容字段（顺序固定）。</summary>
    public static IReadOnlyList<string> SpecPartFields =>
        new[] { "kind", "id", "version", "sourceKind", "sourceText", "confirmedAt", "cond" };

    /// <summary>快照字段键到尺寸字段键的映射。</summary>
    public static IReadOnlyList<(string Key, string Dimension)> FastKeys => new[]
    {
        ("ds", "fastener.shankDiameter"),
        ("Ls", "fastener.underHeadLength"),
        ("dk", "fastener.headDiameter"),
        ("kh", "fastener.headHeight"),
        ("s", "fastener.nutAcrossFlats"),
        ("mn", "fastener.nutThickness"),
    };

    /// <summary>规格快照键全集（配套关系键＋螺钉各字段＋螺母各字段＋有效牙区键＋快照六键）。</summary>
    public static IReadOnlyList<string> SpecKeys =>
        new List<string> { $"{SpecPrefix}pair" }
            .Concat(SpecPartFields.Select(f => $"{SpecPrefix}screw.{f}"))
            .Concat(SpecPartFields.Select(f => $"{SpecPrefix}nut.{f}"))
            .Append($"{SpecPrefix}thread")
            .Concat(FastKeys.Select(k => $"{SpecPrefix}snap.{k.Key}"))
            .ToArray();

    /// <summary>键是否属于规格快照。</summary>
    public static bool IsSpecKey(string key) =>
        key != null && key.StartsWith(SpecPrefix, StringComparison.Ordinal);

    /// <summary>演示配套名（未登记返回 null）。</summary>
    public static string? DemoPairName(string pair) => pair switch
    {
        DemoPairA => "演示配套 A",
        DemoPairB => "演示配套 B",
        _ => null,
    };

    /// <summary>演示配套规格快照。</summary>
    public static SplitCollarFastenerSpec DemoSpec(string pair)
    {
        // The switch throws before any snapshot is built, so an unknown pair never yields a
        // partial spec; label only feeds the two source texts.
        var label = pair switch
        {
            DemoPairA => "A",
            DemoPairB => "B",
            _ => throw new ArgumentException("未登记的演示配套。", nameof(pair)),
        };
        // Pair A's snapshot values equal the field-table defaults (ds 3, Ls 16, dk 6, kh 3, s 6,
        // mn 3), and pair B's equal the P03 patch (4, 20, 8, 4, 7, 3.5). A fresh P01, P02 or P03
        // value set therefore compares equal to its own snapshot in SpecState.
        var snapshot = pair == DemoPairA
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ds"] = "3", ["Ls"] = "16", ["dk"] = "6", ["kh"] = "3", ["s"] = "6", ["mn"] = "3",
            }
            : new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ds"] = "4", ["Ls"] = "20", ["dk"] = "8", ["kh"] = "4", ["s"] = "7", ["mn"] = "3.5",
            };
        // Ids are the pair key plus -SCREW or -NUT, and the confirmation date and thread texts are
        // empty. Both parts carry the source kind demo, so SpecState reports either demo pair as a
        // demo source with a null thread.
        return new SplitCollarFastenerSpec(
            Pair: pair,
            Screw: new SplitCollarSpecPart("screw", $"{pair}-SCREW", "1",
                "demo", $"演示配套 {label}：本轮几何算例用的外露头螺钉（不是标准型号、未实测）", "",
                "仅几何算例"),
            Nut: new SplitCollarSpecPart("nut", $"{pair}-NUT", "1",
                "demo", $"演示配套 {label}：本轮几何算例用的六角螺母（不是标准型号、未实测）", "",
                "仅几何算例"),
            Thread: "",
            Snapshot: snapshot);
    }

    /// <summary>
    /// Yields one Text descriptor per SpecKeys entry, in SpecKeys order, with pair A's values as
    /// defaults. This is why CreateBase already carries the spec that the P01 preset uses.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> SpecDescriptors()
    {
        // The cast below relies on SpecPatch writing every SpecKeys key as a TemplateTextValue. A
        // key added to SpecKeys but not to SpecPatch would throw KeyNotFoundException when the
        // definition is first built.
        var demo = SpecPatch(DemoSpec(DemoPairA));
        foreach (var key in SpecKeys)
        {
            // The free-text tails sourceText, cond and thread get TextMaximum (2000). Ids,
            // versions, source kinds, dates, the pair key and the six snap values get KeyMaximum
            // (512).
            yield return Text(key, SpecLabel(key),
                key.EndsWith(".sourceText", StringComparison.Ordinal)
                || key.EndsWith(".cond", StringComparison.Ordinal)
                || key.EndsWith(".thread", StringComparison.Ordinal)
                    ? TextMaximum : KeyMaximum,
                ((TemplateTextValue)demo[key]).Value);
        }
    }

    /// <summary>
    /// Derives a display label from the key's tail after SpecPrefix. pair and thread have fixed
    /// labels, and snap keys go through FastKeys to their dimension field, so snap.ds gets the
    /// label of fastener.shankDiameter. First throws on an unlisted snap key, and Field(dim)! would
    /// throw if a FastKeys dimension were missing from the field table.
    /// </summary>
    private static string SpecLabel(string key)
    {
        // Slicing assumes the key starts with SpecPrefix; here it is called only from
        // SpecDescriptors with SpecKeys entries.
        var tail = key[SpecPrefix.Length..];
        if (tail == "pair")
        {
            return "紧固件规格快照：配套";
        }
        if (tail == "thread")
        {
            return "紧固件规格快照：有效牙区";
        }
        if (tail.StartsWith("snap.", StringComparison.Ordinal))
        {
            var snap = tail["snap.".Length..];
            var dim = FastKeys.First(x => x.Key == snap).Dimension;
            return "紧固件规格快照：" + Field(dim)!.Label;
        }
        // Anything that is not pair, thread or snap is treated as a part field, and any tail not
        // starting with screw. is labelled as a nut field.
        var part = tail.StartsWith("screw.", StringComparison.Ordinal) ? "螺钉" : "螺母";
        // The field name is the text after the first dot, so screw.sourceKind gives sourceKind.
        // Any unmatched name, including cond, falls to the condition label.
        var field = tail[(tail.IndexOf('.', StringComparison.Ordinal) + 1)..] switch
        {
            "kind" => "种类",
            "id" => "身份",
            "version" => "版本",
            "sourceKind" => "来源类型",
            "sourceText" => "来源原文",
            "confirmedAt" => "确认日期",
            _ => "适用条件",
        };
        return "紧固件规格快照：" + part + field;
    }

    /// <summary>规格 → 快照参数补丁。</summary>
    public static Dictionary<string, TemplateParameterValue> SpecPatch(SplitCollarFastenerSpec spec)
    {
        // Produces exactly the 22 SpecKeys keys, all as TemplateTextValue. The result can be
        // merged into a parameter dictionary, as PresetPatch does, or read back with ReadSpec for
        // a round trip.
        ArgumentNullException.ThrowIfNull(spec);
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [$"{SpecPrefix}pair"] = new TemplateTextValue(spec.Pair),
        };
        void Part(string name, SplitCollarSpecPart p)
        {
            // This array must keep the order of SpecPartFields (kind, id, version, sourceKind,
            // sourceText, confirmedAt, cond) because the loop pairs them by index. Reordering
            // either side would store values under the wrong keys.
            var values = new[] { p.Kind, p.Id, p.Version, p.SourceKind, p.SourceText, p.ConfirmedAt, p.Condition };
            for (var i = 0; i < SpecPartFields.Count; i++)
            {
                patch[$"{SpecPrefix}{name}.{SpecPartFields[i]}"] = new TemplateTextValue(values[i]);
            }
        }
        Part("screw", spec.Screw);
        Part("nut", spec.Nut);
        patch[$"{SpecPrefix}thread"] = new TemplateTextValue(spec.Thread);
        // Every FastKeys entry gets a snap key. A snapshot lacking one of the six stores an empty
        // string, which SpecState later reports as differing because it does not parse.
        foreach (var (key, _) in FastKeys)
        {
            patch[$"{SpecPrefix}snap.{key}"] = new TemplateTextValue(
                spec.Snapshot.TryGetValue(key, out var v) ? v : "");
        }
        return patch;
    }

    /// <summary>清空规格快照的补丁（只清快照值，不动尺寸）。</summary>
    public static Dictionary<string, TemplateParameterValue> ClearSpecPatch() =>
        SpecKeys.ToDictionary(k => k, _ => (TemplateParameterValue)new TemplateTextValue("")
            , StringComparer.Ordinal);

    /// <summary>当前参数值 → 规格快照。</summary>
    public static SplitCollarFastenerSpec ReadSpec(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Inverse of SpecPatch: reads the 22 snapshot keys back into a spec.
        ArgumentNullException.ThrowIfNull(values);
        // A missing key or a value that is not text reads as an empty string, so a partly filled
        // or absent snapshot never throws here.
        string T(string k) => values.TryGetValue(SpecPrefix + k, out var v) && v is TemplateTextValue t ? t.Value : "";
        SplitCollarSpecPart Part(string name) => new SplitCollarSpecPart(
            T($"{name}.kind"), T($"{name}.id"), T($"{name}.version"),
            T($"{name}.sourceKind"), T($"{name}.sourceText"), T($"{name}.confirmedAt"), T($"{name}.cond"));
        // The rebuilt snapshot always holds all six FastKeys entries, empty where nothing was
        // stored; SpecState indexes it by those keys without a lookup check.
        return new SplitCollarFastenerSpec(
            Pair: T("pair"),
            Screw: Part("screw"),
            Nut: Part("nut"),
            Thread: T("thread"),
            Snapshot: FastKeys.ToDictionary(k => k.Key, k => T("snap." + k.Key), StringComparer.Ordinal));
    }

    /// <summary>当前规格状态（快照与当前尺寸的差异、来源、配套）。</summary>
    public static SplitCollarSpecState SpecState(
        IReadOnlyDictionary<string, TemplateParameterValue> values, Func<string, double> current)
    {
        // The callback supplies the current value of the mapped dimension key (for example
        // fastener.shankDiameter for ds). How current values are read is left to the caller.
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(current);
        var spec = ReadSpec(values);
        // differing stays null when there is no snapshot, which is distinct from an empty list,
        // meaning a snapshot that matches.
        IReadOnlyList<string>? differing = null;
        if (spec.HasSnapshot)
        {
            var list = new List<string>();
            foreach (var (snapKey, dimKey) in FastKeys)
            {
                var c = current(dimKey);
                bool cur = double.IsFinite(c);
                // A key is reported in three cases: the current value is not finite, the snapshot
                // text does not parse as an invariant-culture float or is not finite, or the two
                // differ by SpecCompareEps or more. For example, snapshot "3" with current 3.0
                // matches, but current 3.1 or snapshot "" adds ds. The negated less-than also
                // counts a NaN difference as a mismatch.
                bool snpOk = double.TryParse(spec.Snapshot[snapKey], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                    && double.IsFinite(s);
                if (!cur || !snpOk || !(Math.Abs(c - s) < SpecCompareEps))
                {
                    list.Add(snapKey);
                }
            }
            differing = list;
        }
        // allKnown needs both source kinds to be demo, meas or catalog. pairKnown needs a pair key
        // and both part ids to be non-empty, and demo is true if either part has a demo source.
        bool allKnown = SourceKnown(spec.Screw.SourceKind) && SourceKnown(spec.Nut.SourceKind);
        bool pairKnown = spec.Pair.Length > 0 && spec.Screw.Id.Length > 0 && spec.Nut.Id.Length > 0;
        bool demo = spec.Screw.SourceKind == "demo" || spec.Nut.SourceKind == "demo";
        // Registered demo pairs get their display name, other pair keys are shown raw, and an
        // empty pair becomes the unrecorded-pair text.
        string pairName = spec.Pair.Length > 0 ? DemoPairName(spec.Pair) ?? spec.Pair : "未记录配套";
        // A whitespace-only thread counts as absent (null); otherwise the untrimmed text is kept.
        return new SplitCollarSpecState(spec, differing, allKnown, pairKnown, demo,
            spec.Thread.Trim().Length > 0 ? spec.Thread : null, pairName);
    }

    /// <summary>数值字段类型化表（键／默认／范围／步长／单位唯一来源）。</summary>
    public static IReadOnlyList<SplitCollarFieldSpec> Fields => FieldTable;

    /// <summary>
    /// Single source of the number parameters: LazyDefinition reads each entry's Key, Label, Unit,
    /// Default, Min, Max and Step, and FieldPlace reads its Tab and Group (the short pair such as
    /// dim, bore). The defaults here are the P01 values, which is why PresetPatch writes nothing
    /// for P01. Several bounds reuse constants (GapMin, Near, ProductLimit), so changing those
    /// constants moves the inputs too.
    /// </summary>
    private static readonly SplitCollarFieldSpec[] FieldTable =
    {
        new("bore.nominalDiameter", "基准孔径 d0", "mm", 8.0, 2.0, 60.0,
            "Dh＞0；Dh＜D；g＜Dh", 1.0, 0.1, "毫米尺寸／距离按 1 mm（Shift 0.1；CLAUDE.md §9.2）", "S01／S02",
            "孔基准直径", "始终生效", "Dh≤0／无壁", "改 d0 或 ΔD；或增大 D", "改变制造几何", "dim", "bore",
            "演示尺寸／用户输入", "自由状态净孔的基准；最终净孔 Dh＝d0＋ΔD（两半式指剩余内圆弧的共同基准直径，不是两件包围盒宽度）"),
        new("bore.diameterDelta", "直径补偿 ΔD", "mm", GapMin, -1.0, 2.0,
            "Dh＝d0＋ΔD＞0", Near, Near, "配合补偿（精细量，沿用指令步长）", "S01／S02",
            "直径语义", "始终生效", "Dh≤0", "改 ΔD", "改变制造几何", "dim", "bore", "用户设计值（候选）",
            "直径增量：正值扩孔、负值缩孔；径向视图 Δr＝ΔD/2 只是同一量的显示，两种表达互斥、不累加；" +
            "外购轴的实际直径 Ds 不叠加打印试件补偿"),
        new("body.outerDiameter", "外径 D（不含耳）", "mm", 24.0, 8.0, ProductLimit,
            "D＞Dh；tRing＝R−r ≥1.20；成品各轴 ≤100（含耳与紧固件）",
            1.0, 0.5, "毫米尺寸／距离按 1 mm（Shift 0.1；CLAUDE.md §9.2）", "S01／S02",
            "圆环外圆直径", "始终生效", "无壁／壁薄／超 100", "增大 D 或减小 Dh；超 100 时减小 D 或耳外伸", "改变制造几何", "dim",
            "body", "演示尺寸／用户输入", "圆环外径；耳、螺钉头、螺母与杆端外伸另算进成品"),
        new("body.width", "环宽 W", "mm", 12.0, 6.0, ProductLimit,
            "tZ＝W/2−h/2 ≥1.20；成品 Z ≤100",
            1.0, 0.5, "毫米尺寸／距离按 1 mm（Shift 0.1；CLAUDE.md §9.2）", "S01／S02", "Z＝0…W",
            "始终生效", "孔到端面不足／超 100", "增大 W 或减小 h", "改变制造几何", "dim", "body",
            "演示尺寸／用户输入", "沿 Z 的总环宽（环体 Z＝0…W）；孔在中面 Z＝W/2"),
        new("split.freeGap", "自由缝 g", "mm", 1.0, GapMin, 8.0,
            "0.20≤g＜Dh；tEar＝q−g/2 ≥2.00", 0.1, 0.1, "间隙类（沿用指令步长）", "S01／S02",
            "|Y|＜g/2 切除", "始终生效", "缝过小／缝≥孔径", "恢复合法缝宽", "改变制造几何", "dim", "split", "用户设计值（候选）",
            "设计自由状态下的真实切缝宽度（S02 两处接缝各为 g）；不是弹性压缩量，不按 g/π 推算夹紧后孔径，零缝、负缝不融合"),
        new("lug.rootInset", "耳根搭接 uRoot", "mm", 3.0, 0.5, 20.0,
            "x0＞r（耳不进孔）；tRoot＝√(R²−q²)−x0 ≥1.20", 1.0, 0.1,
            "毫米尺寸／距离按 1 mm（Shift 0.1；CLAUDE.md §9.2）——支持域跨度大于 5 mm，照 E01 审计 J3、E02 R11 先例", "S01／S02",
            "x0＝R−uRoot", "始终生效", "耳根连接不足／耳进孔", "增大 uRoot（或减小 q）", "改变制造几何", "dim", "lug",
            "用户设计值（候选）",
            "耳根从圆环最外侧向内的搭接量：耳区 X＝R−uRoot…R＋eOut"),
        new("lug.outerExtension", "耳外伸 eOut", "mm", 6.0, 2.0, 20.0,
            "tEnd＝eOut−uBolt−h/2 ≥1.20", 1.0, 0.1,
            "毫米尺寸／距离按 1 mm（Shift 0.1；CLAUDE.md §9.2）", "S01／S02",
            "x1＝R＋eOut", "始终生效", "孔到耳端不足", "增大 eOut 或减小 uBolt", "改变制造几何", "dim", "lug", "用户设计值（候选）",
            "耳外端超出圆环最外侧的长度：x1＝R＋eOut（计入成品 X 向尺寸）"),
        new("lug.seatHalfSpan", "承压面半距 q", "mm", 6.0, 1.0, 40.0,
            "a＜q＜R；tEar＝q−a ≥2.00；tRoot＝√(R²−q²)−(R−uRoot) ≥1.20",
            1.0, 0.1, "毫米尺寸／距离按 1 mm（Shift 0.1；CLAUDE.md §9.2）", "S01／S02",
            "耳 Y＝a…q", "始终生效", "耳过薄／耳根不足", "调整 q（大环上头／螺母可能碰本体时增大 q）", "改变制造几何",
            "dim", "lug", "用户设计值（候选）",
            "从 Y＝0 到耳外侧承压面的距离；名义夹持跨距 G＝2q（含中间自由缝）"),
        new("fastener.radialOffset", "螺钉位 uBolt", "mm", 2.0, 0.0, 20.0,
            "uBolt−h/2＞εg（孔只切耳）；tEnd、tInner ≥1.20", 1.0, 0.1,
            "毫米尺寸／距离按 1 mm（Shift 0.1；CLAUDE.md §9.2）——支持域跨度大于 5 mm，照 E01 审计 J3、E02 R11 先例", "S01／S02", "xb＝R＋uBolt",
            "始终生效", "孔钻入主圆环／孔边不足", "调整 uBolt", "改变制造几何", "dim", "hole", "用户设计值（候选）",
            "螺钉轴线相对圆环外半径的 X 偏移：孔轴 X＝±(R＋uBolt)、Z＝W/2，方向沿 Y"),
        new("fastener.clearanceDiameter", "通孔净径 h", "mm", 3.4, 1.0, 12.0,
            "ds≤h＜dk、h＜s（安装核对的必要条件）；tEnd、tInner、tZ ≥1.20", 0.1, 0.1, "孔径间隙类（沿用指令步长）", "S01／S02",
            "孔外切多边形", "始终生效", "孔边不足／杆孔干涉", "减小 h 或增大 eOut、W", "改变制造几何", "dim", "hole",
            "用户设计值（候选）", "打印耳上的紧固通孔净径（不是螺纹孔，也不是螺母孔）"),
        new("fastener.shankDiameter", "杆外径 ds", "mm", 3.0, 0.5, 10.0,
            "ds≤h（＝h 只记名义接触）", 0.1, 0.1, "外购件规格／实测量", "S01／S02",
            "有限圆柱包络", "始终生效", "杆孔干涉", "换实际规格或增大 h",
            "改变名义连接与装配判断（不改打印几何）", "fit", "fast", "另备件规格（快照／实测）",
            "外购螺钉杆部外径；本轮螺母名义等效孔径与之相同（由 ds 派生的名义结合边界，不是实际牙底孔径）"),
        new("fastener.underHeadLength", "头下长度 Ls", "mm", 16.0, 2.0, 120.0,
            "e≥0（名义覆盖螺母厚度；有效啮合另需资料）；杆端外伸计入成品", 0.5, 0.5, "外购件规格量（沿用指令步长）",
            "S01／S02", "杆部 Y＝q−Ls…q",
            "始终生效", "长度不足／成品超 100", "换实际长度",
            "改变名义连接与装配判断（不改打印几何）", "fit", "fast", "另备件规格（快照／实测）",
            "头下到杆端的长度（不含头高）；外伸 e＝Ls−2q−mn；输入上限 120 只为能准确显示并拒绝超限组合，不代表支持 120 mm 成品"),
        new("fastener.headDiameter", "头径 dk", "mm", 6.0, 1.0, 40.0,
            "h＜dk；头下支承完整落在耳面；头与环体／轴无穿透", 0.1, 0.1, "外购件规格／实测量",
            "S01／S02", "头部 Y＝q…q＋kh", "始终生效", "支承超界／头碰环体或轴", "换头径或调整 q、uBolt",
            "改变名义连接与装配判断（不改打印几何）", "fit", "fast", "另备件规格（快照／实测）", "外露圆柱头外径"),
        new("fastener.headHeight", "头高 kh", "mm", 3.0, 0.5, 20.0,
            "有限正数", 0.1, 0.1, "外购件规格／实测量",
            "S01／S02", "Y＝q…q＋kh", "始终生效", "非有限正数", "填写规格",
            "改变名义连接与装配判断（不改打印几何）", "fit", "fast", "另备件规格（快照／实测）", "头部沿 Y 的高度（计入成品外伸）"),
        new("fastener.nutAcrossFlats", "螺母对边 s", "mm", 6.0, 1.0, 30.0,
            "h＜s；承压面完整落在耳面；螺母与环体／轴无穿透", 0.1, 0.1, "外购件规格／实测量",
            "S01／S02", "六角棱柱 Y＝−q−mn…−q", "始终生效", "支承超界／螺母碰环体", "换螺母或调整 q、uBolt",
            "改变名义连接与装配判断（不改打印几何）", "fit", "fast", "另备件规格（快照／实测）",
            "外六角对边；外圆半径 Rc＝s/√3，顶点沿 ±X，Z 范围 W/2±s/2"),
        new("fastener.nutThickness", "螺母厚 mn", "mm", 3.0, 0.5, 20.0,
            "e＝Ls−2q−mn ≥0", 0.1, 0.1, "外购件规格／实测量", "S01／S02",
            "Y＝−q−mn…−q", "始终生效", "长度不足", "换螺母或螺钉长度",
            "改变名义连接与装配判断（不改打印几何）", "fit", "fast", "另备件规格（快照／实测）", "螺母沿 Y 的厚度"),
        new("shaft.diameter", "轴径 Ds", "mm", 8.0, 0.5, 60.0,
            "Cd＝Dh−Ds、Cr＝Cd/2（自由状态名义读数，不计算夹紧力）", 0.1, 0.1, "实测量（沿用指令步长）", "S01／S02",
            "轴外圆直径", "轴参考开启时生效（计入成品时始终生效）", "非有限正数", "填写实测值",
            "改变名义连接与装配判断（不改打印几何）", "fit", ShaftKey, "参考（实测／演示）",
            "有限轴实际直径（实测或演示尺寸）；不叠加打印试件补偿"),
        new("shaft.length", "轴长", "mm", 30.0, 0.1, 500.0,
            "有限正数；核对安装方案要求轴段覆盖 [0, W]", 1.0, 0.5, "毫米尺寸／距离按 1 mm（Shift 0.1；CLAUDE.md §9.2）", "S01／S02",
            "有限轴段", "轴参考开启时生效（计入成品时始终生效）", "非有限正数", "填写轴段长度",
            "改变名义连接与装配判断（不改打印几何）", "fit", ShaftKey, "参考（实测／演示）",
            "有限轴段长度（不当成无限长）；轴段 Z＝startZ…startZ＋length"),
        new("shaft.startZ", "轴起点 Z", "mm", -5.0, -500.0, 500.0,
            "有限数", 1.0, 0.5, "毫米尺寸／距离按 1 mm（Shift 0.1；CLAUDE.md §9.2）",
            "S01／S02", "模板局部 Z", "轴参考开启时生效（计入成品时始终生效）", "非有限", "填写起点",
            "改变名义连接与装配判断（不改打印几何）", "fit", ShaftKey, "参考（演示）",
            "轴段起点在模板局部 Z 上的位置；Loverlap＝max(0, min(W, z0＋L)−max(0, z0))"),
        new("process.layerHeight", "层高", "mm", GapMin, Near, 1.0,
            "有限正数", Near, null, "工艺精细量", "S01／S02", "工程配置",
            "始终生效", "非有限正数", "改为当前工艺层高", "只改检查与记录条件", "fit", "proc",
            "工程配置（宿主当前工艺）", "只参与记录与本次输出条件；不改几何"),
    };

    /// <summary>
    /// Static initializers run in textual order, so FieldMap and NumberKeys must stay below
    /// FieldTable; placed above it, they would read a null array and the type initializer would
    /// throw. ToDictionary also throws at type load if two entries share a key.
    /// </summary>
    private static readonly Dictionary<string, SplitCollarFieldSpec> FieldMap = FieldTable.ToDictionary(
        f => f.Key, f => f, StringComparer.Ordinal);

    /// <summary>数值字段键集（与字段表同序）。</summary>
    public static IReadOnlyList<string> NumberKeys { get; } =
        new List<string>(FieldTable.Select(f => f.Key)).AsReadOnly();

    public static IReadOnlyDictionary<string, string> WideFineSteps =>
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["split.freeGap"] = "间隙类（自由缝，0.1 mm 步长，支持域 0.2—8）",
            ["fastener.clearanceDiameter"] = "孔径间隙类（通孔净径，0.1 mm 步长，支持域 1—12）",
            ["fastener.shankDiameter"] = "外购件规格／实测量（杆外径，0.1 mm 读数）",
            ["fastener.underHeadLength"] = "外购件规格量（头下长度，0.5 mm 步长，沿用指令步长）",
            ["fastener.headDiameter"] = "外购件规格／实测量（头径，0.1 mm 读数）",
            ["fastener.headHeight"] = "外购件规格／实测量（头高，0.1 mm 读数）",
            ["fastener.nutAcrossFlats"] = "外购件规格／实测量（螺母对边，0.1 mm 读数）",
            ["fastener.nutThickness"] = "外购件规格／实测量（螺母厚，0.1 mm 读数）",
            ["shaft.diameter"] = "实测量（轴径，0.1 mm 读数，沿用指令步长）",
        };

    /// <summary>
    /// Both listed fields have a step of 1.0 in the field table but a fractional Min: 0.5 for
    /// lug.rootInset and 0.1 for shaft.length.
    /// </summary>
    public static IReadOnlyList<string> WholeStepFractionalBounds =>
        new[] { "lug.rootInset", "shaft.length" };

    /// <summary>是否数值字段。</summary>
    public static bool IsNumber(string key) => key != null && FieldMap.ContainsKey(key);

    /// <summary>字段规格（未知键返回 null）。</summary>
    public static SplitCollarFieldSpec? Field(string key) =>
        key != null && FieldMap.TryGetValue(key, out var f) ? f : null;

    /// <summary>字段步长（未知键回退 1 mm）。</summary>
    public static double FieldStep(string key) => Field(key)?.Step ?? 1.0;

    /// <summary>字段标签（未知键回退键本身）。</summary>
    public static string FieldLabel(string key)
    {
        // A null key is treated as empty and ends up returned as "".
        var k = key ?? "";
        // Lookup falls from the number-field label to the template parameter's LabelKey, then to
        // the key itself, so enum, text and record keys also get a label. Reading Definition here
        // builds the whole template on first use.
        return Field(k)?.Label ?? Definition.Parameters.FirstOrDefault(p => p.Id == k)?.LabelKey ?? k;
    }

    /// <summary>字段单位。</summary>
    public static string FieldUnit(string key) => Field(key)?.Unit ?? "";

    /// <summary>字段归位（页名／分组；未知键返回 null）。</summary>
    public static (string Tab, string Group)? FieldPlace(string key)
        => Field(key) is { } f ? (f.Tab, f.Group) : null;

    /// <summary>字段依赖类别（ref／chk／fast／geo）。</summary>
    public static string FieldDependency(string key)
    {
        // Classification is by key prefix: every shaft.* key is ref, process.layerHeight is chk,
        // and the six fastener size keys are fast. Everything else is geo, including
        // fastener.radialOffset, fastener.clearanceDiameter, non-number keys and null.
        key ??= "";
        if (key.StartsWith("shaft.", StringComparison.Ordinal))
        {
            return "ref";
        }
        if (key == "process.layerHeight")
        {
            return "chk";
        }
        // fastener.headHeight passes through the fastener.head prefix and fastener.nutThickness
        // through fastener.nut. radialOffset and clearanceDiameter match none of the four prefixes
        // and so stay geo, matching the field table, which marks them as changing printed
        // geometry. FieldLayer then maps ref and fast to layer F, and geo and chk to G.
        return IsFastenerSizeKey(key) ? "fast" : "geo";
    }

    /// <summary>是否外购紧固件尺寸键（杆、头、螺母）。</summary>
    public static bool IsFastenerSizeKey(string? key) =>
        key != null
        && key.StartsWith("fastener.", StringComparison.Ordinal)
        && (key.StartsWith("fastener.shank", StringComparison.Ordinal)
            || key.StartsWith("fastener.underHead", StringComparison.Ordinal)
            || key.StartsWith("fastener.head", StringComparison.Ordinal)
            || key.StartsWith("fastener.nut", StringComparison.Ordinal));

    /// <summary>依赖类别到检查层（ref／fast→F，其余→G）。</summary>
    public static string DependencyLayer(string dependency) =>
        dependency is "ref" or "fast" ? "F" : "G";

    /// <summary>参数键所在检查层。</summary>
    public static string FieldLayer(string key) => DependencyLayer(FieldDependency(key));

    /// <summary>
    /// Built on first read of Definition. Parameter order is the enum and hidden descriptors, the
    /// 22 spec texts, the 20 number fields, the member-table JSON and the record descriptors.
    /// CreateBase turns this list into a dictionary, so every id must be unique across all the
    /// groups.
    /// </summary>
    private static readonly Lazy<ParametricTemplateDefinition> LazyDefinition = new(() => new ParametricTemplateDefinition(
       "builtin",
       TemplateId,
       TemplateVersion,
       GeneratorId,
       GeneratorVersion,
       1,
       "分体轴环与限位环",
       "在同一个模板里做两种轴环（S01 单开口、S02 两半式）：截面 Ω 沿 Z 挤出、沿 Y 打螺钉通孔，" +
                    "生成真实闭合的打印成员；另备螺钉与螺母按真实外形计入成品尺寸与装配检查；按解析式检查环壁、" +
                    "耳根、孔到耳端／内侧／端面与耳厚，并对网格做导出级截面回读；有限轴、紧固件与环体的三维关系按" +
                    "凸体距离区间判断，声明的装入路径按凸体平移全程检查；成品、打印成员与输出姿态执行 E/J 产品 100 mm" +
                    " 硬上限。全部尺寸与阈值是本轮设计候选，夹紧力、预紧、扭矩、轴向保持与寿命未经实物验证",
       CategoryIds,
       new[] { "split-collar" },
       TemplateResultKind.GeneratedMesh,
       TemplateLifecycleState.Stable,
       TemplateSourceKind.BuiltIn,
       EnumDescriptors().Concat(SpecDescriptors()).Concat(FieldTable.Select(f => new TemplateParameterDescriptor(
           f.Key, TemplateParameterKind.Number, f.Label, f.Label, new TemplateNumberValue(f.Default),
           f.Unit, f.Min, f.Max, f.Step, 4, null, null, true))).Concat(new[]
           {
               Text(MemberTableKey, "成员编号表", null, SplitCollarMemberTable.Empty.ToJson()),
           }).Concat(RecordDescriptors()).ToList(),
       "Pp.Brush.Brand.Surface",
       "template.split-collar",
       "Proprietary",
       null,
       null,
       true));

    public static ParametricTemplateDefinition Definition => LazyDefinition.Value;

    /// <summary>
    /// The four helpers fix the descriptor shape per parameter kind. Choice copies its choices into
    /// a new array, Whole supplies bounds 0 to 1000 with step 1, and Text passes its optional
    /// length cap through.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, IReadOnlyList<string> choices) =>
  new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), null, null, null, null,
      1, choices.ToArray(), null, true);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value), null, null, null, null,
            1, null, null, true);

    private static TemplateParameterDescriptor Text(string id, string label, int? max, string value = "") =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null,
            1, null, max, false);

    private static TemplateParameterDescriptor Whole(string id, string label, int value) =>
        new(id, TemplateParameterKind.WholeNumber, label, label, new TemplateIntegerValue(value), null,
            0, 1000, 1, 0, null, null, false);

    /// <summary>
    /// Each parameter's default becomes its starting value. ToDictionary throws ArgumentException
    /// on a duplicate id, so a clash between descriptor groups shows up here.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateBase() =>
        Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>数值的往返文本（不变区域）。</summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// The yield order here becomes the parameter order at the head of the definition. tpl defaults
    /// to TemplateCode, tplVer to TemplateVersion, structure to S01 and output.pose to
    /// RecommendedPoseId; together with the pair A spec and the field defaults, these equal P01.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> EnumDescriptors()
    {
        yield return Text("tpl", "模板代号", 16, TemplateCode);
        yield return Whole("tplVer", "模板版本", TemplateVersion);
        yield return Choice("structure", "结构", "S01", Structures);
        // preset is a Text parameter, not a Choice, so CreatePreset writes a TemplateTextValue for
        // it, while structure, a Choice, is patched with a TemplateEnumValue.
        yield return Text("preset", "候选预设", KeyMaximum, RecommendedPresetId);
        yield return Choice("fit.deltaView", "补偿表示", "dia", DeltaViews);
        yield return Flag("shaft.enabled", "有限轴参考", true);
        yield return Choice("shaft.source", "轴来源", "demo", ShaftSources);
        yield return Text("shaft.note", "轴说明", TextMaximum, DemoShaftNote);
        yield return Flag("shaft.inProduct", "轴是否属于本套成品", false);
        yield return Choice("evaluation.target", "检查目标", "designOnly", Targets);
        yield return Choice("install.dir", "S01 轴向装入方向", "+Z", InstallDirections);
        yield return Text("process.device", "工程工艺设备", KeyMaximum, "");
        yield return Choice("process.material", "工程材料", "PLA", ProcessMaterials);
        // The choices come from PoseKeys, which leaves out EditPoseId; edit is handled only by
        // OutputMatrix.
        yield return Choice("output.pose", "输出姿态", RecommendedPoseId, PoseKeys);
    }

    // ——问题码——
    public const string BlockMemberCode = "B-SCL-MEMBER";

    public const string BlockIdentityCode = "B-SCL-IDENTITY";

    /// <summary>
    /// Every native code in the issue table begins with this prefix. PrototypeCode maps back by
    /// exact match on the whole native code, not by stripping the prefix.
    /// </summary>
    public const string NativeCodePrefix = "N-SCL-";

    /// <summary>
    /// Built on first read of Issues. Each row's first two strings are the prototype code (the key
    /// used by Issue) and its native code. Rows whose code is another code plus Ok, such as
    /// earThinOk for earThin, carry true in the fourth position and an empty label. The tab and
    /// group strings (such as dim, lug) repeat what CodeLocations holds.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SplitCollarIssueSpec>> LazyIssues = new(() => new SplitCollarIssueSpec[]
    {
        new("bearNone", "N-SCL-BEAR-NONE", "无有效承压", false, ["warn"], ["error"], ["F"], [], "fit", "fast",
            ["fit/fast"], ["fastener.headDiameter", "fastener.nutAcrossFlats"], true, true, false, false, false, false, "real"),
        new("bearOk", "N-SCL-BEAR-OK", "承压完整", false, ["info"], ["info"], ["F"], [], "fit", "fast",
            ["fit/fast"], ["fastener.headDiameter", "fastener.nutAcrossFlats"], false, false, false, false, false, false, "real"),
        new("bearPartial", "N-SCL-BEAR-PARTIAL", "支承超界", false, ["warn"], ["error"], ["F"], [], "fit", "fast",
            ["fit/fast"], ["fastener.headDiameter", "fastener.nutAcrossFlats"], true, true, false, false, false, false, "real"),
        new("budget", "N-SCL-BUDGET", "首样板预算", false, ["info"], ["info"], ["S"], [], "dim", "sum",
            ["dim/sum"], [], false, false, false, false, false, false, "real"),
        new("clampScope", "N-SCL-CLAMP-SCOPE", "限位范围", false, ["info"], ["info"], ["F"], [], "fit", "target",
            ["fit/target"], [], false, false, false, true, false, false, "real"),
        new("congruent", "N-SCL-CONGRUENT", "两半全等", false, ["info", "error"], ["info"], ["G"], [], "out", "rb",
            ["out/rb"], [], true, false, false, false, false, false, "real"),
        new("dhNonPos", "N-SCL-DH-NON-POS", "净孔非正", false, ["error"], [], ["G"], ["g.dh"], "dim", "bore",
            ["dim/bore"], ["bore.diameterDelta"], true, false, false, false, false, true, "constructed"),
        new("dhNonPosOk", "N-SCL-DH-NON-POS-OK", "", true, ["info"], ["info"], ["G"], ["g.dh"], "out", "status",
            ["dim/bore"], ["bore.diameterDelta"], false, false, false, false, false, false, "real"),
        new("earThin", "N-SCL-EAR-THIN", "耳过薄", false, ["error"], ["error"], ["G"], ["g.ear"], "dim", "lug",
            ["dim/lug"], ["lug.seatHalfSpan"], true, false, false, false, false, false, "real"),
        new("earThinOk", "N-SCL-EAR-THIN-OK", "", true, ["info"], ["info"], ["G"], ["g.ear"], "out", "status",
            ["dim/lug"], ["lug.seatHalfSpan"], false, false, false, false, false, false, "real"),
        new("endThin", "N-SCL-END-THIN", "孔到耳端不足", false, ["error"], ["error"], ["G"], ["g.end"], "dim", "lug",
            ["dim/lug"], ["lug.outerExtension"], true, false, false, false, false, false, "real"),
        new("endThinOk", "N-SCL-END-THIN-OK", "", true, ["info"], ["info"], ["G"], ["g.end"], "out", "status",
            ["dim/lug"], ["lug.outerExtension"], false, false, false, false, false, false, "real"),
        new("fitClear", "N-SCL-FIT-CLEAR", "名义间隙", false, ["info"], ["info"], ["F"], [], "fit", ShaftKey,
            ["fit/shaft"], [], false, false, false, false, false, false, "real"),
        new("fitInterf", "N-SCL-FIT-INTERF", "名义干涉", false, ["warn"], ["error"], ["F"], [], "fit", ShaftKey,
            ["dim/bore"], ["bore.diameterDelta"], true, true, false, false, false, false, "real"),
        new("fitNA", "N-SCL-FIT-NA", "配合未评估", false, ["info"], [], ["F"], [], "fit", ShaftKey,
            ["fit/shaft"], ["shaft.enabled"], false, false, false, true, false, false, "real"),
        new("fitNear", "N-SCL-FIT-NEAR", "近距", false, ["warn"], ["warn"], ["F"], [], "fit", ShaftKey,
            ["dim/bore"], ["bore.diameterDelta"], false, false, false, false, false, false, "real"),
        new("fitZero", "N-SCL-FIT-ZERO", "名义接触", false, ["warn"], ["warn"], ["F"], [], "fit", ShaftKey,
            ["dim/bore"], ["bore.diameterDelta"], false, false, false, false, false, false, "real"),
        new("gapBore", "N-SCL-GAP-BORE", "缝超支持域", false, ["error"], [], ["G"], ["g.gapBore"], "dim", "split",
            ["dim/split"], ["split.freeGap"], true, false, false, false, false, true, "real"),
        new("gapBoreOk", "N-SCL-GAP-BORE-OK", "", true, ["info"], ["info"], ["G"], ["g.gapBore"], "out", "status",
            ["dim/split"], ["split.freeGap"], false, false, false, false, false, false, "real"),
        new("geoRule", "N-SCL-GEO-RULE", "规则未知", false, ["error"], [], ["G"], [], "out", "status",
            ["out/status"], [], false, false, false, false, false, false, "constructed"),
        new("halfGap", "N-SCL-HALF-GAP", "两半接缝", false, ["info"], ["info"], ["F"], [], "fit", "path",
            ["dim/split"], ["split.freeGap"], false, false, false, false, false, false, "real"),
        new("holeBreak", "N-SCL-HOLE-BREAK", "孔破边", false, ["error"], [], ["G"], [], "dim", "hole",
            ["dim/hole"], ["fastener.clearanceDiameter"], true, false, false, false, false, false, "real"),
        new("holeFit", "N-SCL-HOLE-FIT", "杆孔", false, ["info", "warn"], ["info", "warn", "error"], ["F"], [], "fit", "fast",
            ["dim/hole"], ["fastener.clearanceDiameter"], true, true, false, false, false, false, "real"),
        new("holeInRing", "N-SCL-HOLE-IN-RING", "孔钻入主环", false, ["error"], ["error"], ["G"], ["g.hb"], "dim", "hole",
            ["dim/hole"], ["fastener.radialOffset"], true, false, false, false, false, false, "real"),
        new("holeInRingOk", "N-SCL-HOLE-IN-RING-OK", "", true, ["info"], ["info"], ["G"], ["g.hb"], "out", "status",
            ["dim/hole"], ["fastener.radialOffset"], false, false, false, false, false, false, "real"),
        new("innerThin", "N-SCL-INNER-THIN", "孔到内侧不足", false, ["error"], ["error"], ["G"], ["g.inner"], "dim", "hole",
            ["dim/hole"], ["fastener.radialOffset"], true, false, false, false, false, false, "real"),
        new("innerThinOk", "N-SCL-INNER-THIN-OK", "", true, ["info"], ["info"], ["G"], ["g.inner"], "out", "status",
            ["dim/hole"], ["fastener.radialOffset"], false, false, false, false, false, false, "real"),
        new("installOk", "N-SCL-INSTALL-OK", "名义装配通过", false, [], ["info"], ["F"], [], "fit", "target",
            ["fit/target"], [], false, false, false, false, false, false, "real"),
        new("internal", "N-SCL-INTERNAL", "内部错误", false, ["error"], [], ["G"], [], "out", "status",
            ["out/status"], [], false, false, false, false, false, false, "constructed"),
        new("island", "N-SCL-ISLAND", "分离实体", false, ["error"], [], ["G"], [], "out", "status",
            ["out/status"], [], true, false, false, false, false, false, "constructed"),
        new("jNA", "N-SCL-J-NA", "局部试配未接入", false, ["info"], ["info"], ["J"], [], "out", "status",
            ["out/status"], [], false, false, false, true, false, false, "real"),
        new("lenOk", "N-SCL-LEN-OK", "长度覆盖", false, ["info"], ["info"], ["F"], [], "fit", "fast",
            ["fit/fast"], ["fastener.underHeadLength"], false, false, false, false, false, false, "real"),
        new("lenShort", "N-SCL-LEN-SHORT", "长度不足", false, ["warn"], ["error"], ["F"], [], "fit", "fast",
            ["fit/fast"], ["fastener.underHeadLength"], true, true, false, false, false, false, "real"),
        new("lugDetached", "N-SCL-LUG-DETACHED", "耳根未连接", false, ["error"], [], ["G"], ["g.rootConn"], "dim", "lug",
            ["dim/lug"], ["lug.rootInset"], true, false, false, false, false, true, "real"),
        new("lugDetachedOk", "N-SCL-LUG-DETACHED-OK", "", true, ["info"], ["info"], ["G"], ["g.rootConn"], "out", "status",
            ["dim/lug"], ["lug.rootInset"], false, false, false, false, false, false, "real"),
        new("lugInBore", "N-SCL-LUG-IN-BORE", "耳进内孔", false, ["error"], [], ["G"], ["g.lugIn"], "dim", "lug",
            ["dim/lug"], ["lug.rootInset"], true, false, false, false, false, true, "real"),
        new("lugInBoreOk", "N-SCL-LUG-IN-BORE-OK", "", true, ["info"], ["info"], ["G"], ["g.lugIn"], "out", "status",
            ["dim/lug"], ["lug.rootInset"], false, false, false, false, false, false, "real"),
        new("memberOver", "N-SCL-MEMBER-OVER", "打印件超 100", false, [], [], ["S"], [], "dim", "sum",
            [], [], false, false, false, false, false, false, "none"),
        new("meshInvalid", "N-SCL-MESH-INVALID", "网格无效", false, ["error"], ["error"], ["G"], [], "out", "status",
            ["out/status"], [], true, false, false, false, false, false, "real"),
        new("noWall", "N-SCL-NO-WALL", "没有环壁", false, ["error"], [], ["G"], ["g.wall0"], "dim", "body",
            ["dim/body"], ["body.outerDiameter"], true, false, false, false, false, true, "real"),
        new("noWallOk", "N-SCL-NO-WALL-OK", "", true, ["info"], ["info"], ["G"], ["g.wall0"], "out", "status",
            ["dim/body"], ["body.outerDiameter"], false, false, false, false, false, false, "real"),
        new("pathCov", "N-SCL-PATH-COV", "部分覆盖", false, ["info"], ["error"], ["P"], [], "fit", "path",
            ["fit/shaft"], ["shaft.startZ"], true, true, false, false, false, false, "real"),
        new("pathHit", "N-SCL-PATH-HIT", "路径穿透", false, ["warn"], ["error"], ["P"], [], "fit", "path",
            ["fit/path"], [], true, true, false, false, false, false, "real"),
        new("pathNear", "N-SCL-PATH-NEAR", "路径近距", false, ["warn"], ["warn"], ["P"], [], "fit", "path",
            ["fit/path"], [], false, false, false, false, false, false, "real"),
        new("pathOff", "N-SCL-PATH-OFF", "路径未启用", false, ["info"], ["error"], ["P"], [], "fit", "path",
            ["fit/path"], ["shaft.enabled"], true, false, false, true, false, false, "real"),
        new("pathStatic", "N-SCL-PATH-STATIC", "静态与路径终点不一致", false, ["error"], [], ["G"], [], "out", "status",
            ["out/status"], [], true, false, false, false, false, false, "constructed"),
        new("pathTouch", "N-SCL-PATH-TOUCH", "路径非承压面接触", false, ["warn"], ["warn"], ["P"], [], "fit", "path",
            ["fit/path"], [], false, false, false, false, false, false, "real"),
        new("pathUnres", "N-SCL-PATH-UNRES", "路径未解析", false, ["warn"], ["error"], ["P"], [], "fit", "path",
            ["fit/path"], [], true, true, true, false, false, false, "real"),
        new("planNoShaft", "N-SCL-PLAN-NO-SHAFT", "安装方案缺轴", false, [], ["error"], ["F"], [], "fit", "target",
            ["fit/target"], ["shaft.enabled"], true, false, false, false, false, false, "real"),
        new("poseOver", "N-SCL-POSE-OVER", "输出姿态超 100", false, ["error"], ["error"], ["S"], [], "out", "out",
            ["out/out"], ["output.pose"], true, false, false, false, false, false, "real"),
        new("qRange", "N-SCL-Q-RANGE", "承压面超支持域", false, ["error"], [], ["G"], ["g.q"], "dim", "lug",
            ["dim/lug"], ["lug.seatHalfSpan"], true, false, false, false, false, true, "real"),
        new("qRangeOk", "N-SCL-Q-RANGE-OK", "", true, ["info"], ["info"], ["G"], ["g.q"], "out", "status",
            ["dim/lug"], ["lug.seatHalfSpan"], false, false, false, false, false, false, "real"),
        new("range", "N-SCL-RANGE", "字段无效", false, ["error"], ["error"], ["G", "F"], [], "out", "status",
            ["dim/split", "dim/body", "fit/fast", "fit/proc", "fit/shaft"],
            ["split.freeGap", "body.outerDiameter", "fastener.underHeadLength", "process.layerHeight", "shaft.diameter"],
            true, false, false, false, false, false, "real"),
        new("rbMismatch", "N-SCL-RB-MISMATCH", "回读与解析不符", false, ["error"], ["error"], ["G"], [], "out", "rb",
            ["out/rb"], [], true, false, false, false, false, false, "real"),
        new("rbUnk", "N-SCL-RB-UNK", "导出级未确认", false, ["warn"], ["warn"], ["G"], [], "out", "rb",
            ["out/rb"], [], false, false, true, false, true, false, "real"),
        new("realUnverified", "N-SCL-REAL-UNVERIFIED", "夹紧／保持待验证", false, ["info"], ["info"], ["R"], [], "out", "status",
            ["out/status"], [], false, false, false, false, false, false, "real"),
        new("relNear", "N-SCL-REL-NEAR", "近距", false, ["warn"], ["warn"], ["F"], [], "fit", "fast",
            ["dim/lug"], ["lug.seatHalfSpan"], false, false, false, false, false, false, "real"),
        new("relPen", "N-SCL-REL-PEN", "禁止穿透", false, ["warn"], ["error"], ["F"], [], "fit", "fast",
            ["dim/lug", "fit/fast"], ["lug.seatHalfSpan", "fastener.headDiameter"], true, true, false, false, false, false, "real"),
        new("relTouch", "N-SCL-REL-TOUCH", "非承压面接触", false, ["warn"], ["warn"], ["F"], [], "fit", "fast",
            ["dim/lug"], ["lug.seatHalfSpan"], false, false, false, false, false, false, "real"),
        new("relUnres", "N-SCL-REL-UNRES", "关系未解析", false, ["warn"], ["error"], ["F"], [], "fit", "fast",
            ["fit/fast", "dim/lug"],
            ["fastener.headDiameter", "fastener.shankDiameter", "fastener.nutAcrossFlats", "lug.rootInset"],
            true, true, true, false, false, false, "real"),
        new("ringThin", "N-SCL-RING-THIN", "环壁不足", false, ["error"], ["error"], ["G"], ["g.ring"], "dim", "body",
            ["dim/body"], ["body.outerDiameter"], true, false, false, false, false, false, "real"),
        new("ringThinOk", "N-SCL-RING-THIN-OK", "", true, ["info"], ["info"], ["G"], ["g.ring"], "out", "status",
            ["dim/body"], ["body.outerDiameter"], false, false, false, false, false, false, "real"),
        new("rootThin", "N-SCL-ROOT-THIN", "耳根不足", false, ["error"], ["error"], ["G"], ["g.root"], "dim", "lug",
            ["dim/lug"], ["lug.rootInset"], true, false, false, false, false, false, "real"),
        new("rootThinOk", "N-SCL-ROOT-THIN-OK", "", true, ["info"], ["info"], ["G"], ["g.root"], "out", "status",
            ["dim/lug"], ["lug.rootInset"], false, false, false, false, false, false, "real"),
        new("scopeConflict", "N-SCL-SCOPE-CONFLICT", "成品范围冲突", false, ["error"], ["error"], ["S"], [], "fit", ShaftKey,
            ["fit/shaft"], ["shaft.inProduct"], true, false, false, false, false, false, "real"),
        new("shaftCov", "N-SCL-SHAFT-COV", "轴未覆盖环宽", false, ["info"], ["error"], ["F"], [], "fit", ShaftKey,
            ["fit/shaft"], ["shaft.startZ"], true, true, true, false, false, false, "real"),
        new("shaftSrc", "N-SCL-SHAFT-SRC", "轴来源未记录", false, ["warn"], ["error"], ["F"], [], "fit", ShaftKey,
            ["fit/shaft"], ["shaft.diameter"], true, true, true, false, false, false, "real"),
        new("sizeOver", "N-SCL-SIZE-OVER", "成品超 100", false, ["error"], ["error"], ["S"], [], "dim", "sum",
            ["dim/body", "fit/fast", "fit/shaft"], ["body.outerDiameter", "fastener.underHeadLength", "shaft.length"],
            true, false, false, false, false, false, "real"),
        new("specDiff", "N-SCL-SPEC-DIFF", "与来源快照不一致", false, ["warn"], ["warn"], ["F"], [], "fit", "spec",
            ["fit/spec"], [], false, false, false, false, false, false, "real"),
        new("specPair", "N-SCL-SPEC-PAIR", "配套身份未记录", false, ["warn"], ["warn"], ["F"], [], "fit", "spec",
            ["fit/spec"], [], false, false, false, false, false, false, "real"),
        new("specSrc", "N-SCL-SPEC-SRC", "紧固件来源", false, ["info"], ["info", "warn"], ["F"], [], "fit", "spec",
            ["fit/spec"], [], false, false, false, false, false, false, "real"),
        new("specThread", "N-SCL-SPEC-THREAD", "有效啮合未确认", false, ["info"], ["info"], ["F"], [], "fit", "spec",
            ["fit/spec"], [], false, false, false, true, false, false, "real"),
        new("structBad", "N-SCL-STRUCT-BAD", "结构不支持", false, ["error"], [], ["G"], [], "dim", "style",
            ["dim/style"], [], true, false, false, false, false, true, "real"),
        new("supportDomain", "N-SCL-SUPPORT-DOMAIN", "超出安装支持域", false, ["warn"], ["error"], ["F"], [], "fit", "fast",
            ["dim/hole"], ["fastener.clearanceDiameter"], true, true, false, false, false, false, "real"),
        new("zThin", "N-SCL-Z-THIN", "孔到端面不足", false, ["error"], [], ["G"], ["g.z"], "dim", "body",
            ["dim/body"], ["body.width"], true, false, false, false, false, false, "real"),
        new("zThinOk", "N-SCL-Z-THIN-OK", "", true, ["info"], ["info"], ["G"], ["g.z"], "out", "status",
            ["dim/body"], ["body.width"], false, false, false, false, false, false, "real"),
    });

    /// <summary>
    /// Keyed by prototype code; if two rows shared a code, the first lookup would throw. The
    /// reverse lookup in PrototypeCode scans the list instead.
    /// </summary>
    private static readonly Lazy<Dictionary<string, SplitCollarIssueSpec>> LazyIssueMap = new(() =>
        Issues.ToDictionary(i => i.Code, StringComparer.Ordinal));

    /// <summary>
    /// Codes missing here (the paired Ok codes and range) have out/status in their own rows, which
    /// is also the fallback LocationOf returns. Other codes map to the same tab and group their
    /// issue row gives, so a change belongs in both places.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, (string Tab, string Group)>> LazyCodeLocations = new(() =>
        new Dictionary<string, (string Tab, string Group)>(StringComparer.Ordinal)
        {
            ["structBad"] = ("dim", "style"),
            ["dhNonPos"] = ("dim", "bore"),
            ["noWall"] = ("dim", "body"),
            ["gapBore"] = ("dim", "split"),
            ["qRange"] = ("dim", "lug"),
            ["lugInBore"] = ("dim", "lug"),
            ["lugDetached"] = ("dim", "lug"),
            ["holeInRing"] = ("dim", "hole"),
            ["ringThin"] = ("dim", "body"),
            ["rootThin"] = ("dim", "lug"),
            ["endThin"] = ("dim", "lug"),
            ["innerThin"] = ("dim", "hole"),
            ["zThin"] = ("dim", "body"),
            ["earThin"] = ("dim", "lug"),
            ["holeBreak"] = ("dim", "hole"),
            ["meshInvalid"] = ("out", "status"),
            ["island"] = ("out", "status"),
            ["rbMismatch"] = ("out", "rb"),
            ["rbUnk"] = ("out", "rb"),
            ["geoRule"] = ("out", "status"),
            ["internal"] = ("out", "status"),
            ["pathStatic"] = ("out", "status"),
            ["congruent"] = ("out", "rb"),
            ["sizeOver"] = ("dim", "sum"),
            ["memberOver"] = ("dim", "sum"),
            ["poseOver"] = ("out", "out"),
            ["budget"] = ("dim", "sum"),
            ["scopeConflict"] = ("fit", ShaftKey),
            ["fitNA"] = ("fit", ShaftKey),
            ["shaftSrc"] = ("fit", ShaftKey),
            ["shaftCov"] = ("fit", ShaftKey),
            ["fitClear"] = ("fit", ShaftKey),
            ["fitNear"] = ("fit", ShaftKey),
            ["fitZero"] = ("fit", ShaftKey),
            ["fitInterf"] = ("fit", ShaftKey),
            ["holeFit"] = ("fit", "fast"),
            ["supportDomain"] = ("fit", "fast"),
            ["lenShort"] = ("fit", "fast"),
            ["lenOk"] = ("fit", "fast"),
            ["bearOk"] = ("fit", "fast"),
            ["bearPartial"] = ("fit", "fast"),
            ["bearNone"] = ("fit", "fast"),
            ["relPen"] = ("fit", "fast"),
            ["relNear"] = ("fit", "fast"),
            ["relTouch"] = ("fit", "fast"),
            ["relUnres"] = ("fit", "fast"),
            ["specSrc"] = ("fit", "spec"),
            ["specDiff"] = ("fit", "spec"),
            ["specThread"] = ("fit", "spec"),
            ["specPair"] = ("fit", "spec"),
            ["halfGap"] = ("fit", "path"),
            ["planNoShaft"] = ("fit", "target"),
            ["installOk"] = ("fit", "target"),
            ["clampScope"] = ("fit", "target"),
            ["pathHit"] = ("fit", "path"),
            ["pathNear"] = ("fit", "path"),
            ["pathTouch"] = ("fit", "path"),
            ["pathUnres"] = ("fit", "path"),
            ["pathOff"] = ("fit", "path"),
            ["pathCov"] = ("fit", "path"),
            ["jNA"] = ("out", "status"),
            ["realUnverified"] = ("out", "status"),
        });

    /// <summary>问题码表。</summary>
    public static IReadOnlyList<SplitCollarIssueSpec> Issues => LazyIssues.Value;

    /// <summary>按问题码取规格（未知码返回 null）。</summary>
    public static SplitCollarIssueSpec? Issue(string code) =>
        code != null && LazyIssueMap.Value.TryGetValue(code, out var issue) ? issue : null;

    /// <summary>原型码 → 原生码。</summary>
    public static string? NativeCode(string code) => Issue(code)?.NativeCode;

    /// <summary>原生码 → 原型码。</summary>
    public static string? PrototypeCode(string nativeCode) =>
        nativeCode == null ? null : Issues.FirstOrDefault(i => i.NativeCode == nativeCode)?.Code;

    /// <summary>问题码的默认归位（页名／分组）。</summary>
    public static IReadOnlyDictionary<string, (string Tab, string Group)> CodeLocations => LazyCodeLocations.Value;

    /// <summary>问题归位：字段归位优先，其次问题码归位，最后回退状态区。</summary>
    public static (string Tab, string Group) LocationOf(string code, string field)
    {
        // A field wins only if it is a number field, because FieldPlace knows only the field
        // table. earThin with field lug.seatHalfSpan resolves to dim/lug from the field. fitNA
        // with field shaft.enabled falls through to the code map and gives fit/shaft, and an
        // unknown or null code ends at out/status.
        if (field != null && FieldPlace(field) is { } place)
        {
            return place;
        }
        if (code == null || !CodeLocations.TryGetValue(code, out var location))
        {
            return ("out", "status");
        }
        return location;
    }

    /// <summary>参数输入无法触发的问题码说明（其余为空）。</summary>
    public static string UntriggerableReason(string code) => code switch
    {
        "memberOver" => "成品包络恒包含每个打印成员的包络（成员恒计入成品），同一轴超过 100 时先报 sizeOver，memberOver 只在该轴没有 sizeOver 时才报（按轴去重）：参数输入走不到这一分支（防御性，原生照原语义保留并以单测夹具覆盖）",
        _ => "",
    };

    /// <summary>检查目标中文名。</summary>
    public static string TargetName(string target) => target switch
    {
        "install" => "核对安装方案",
        _ => "仅设计环体",
    };

    /// <summary>检查目标说明。</summary>
    public static string TargetSummary(string target) => target switch
    {
        "install" => "有限轴覆盖全部环宽、名义配合与声明的无变形路径成立、"
            + "头／杆／螺母与环体及轴无禁止穿透、名义长度与承压面成立；"
            + "必要条件失败或缺数据时阻止应用与输出",
        _ => "自身制造几何与 E03 产品范围合格即可完成、保存和普通输出（供试配）；"
            + "安装／夹紧持续标为未验证，诊断出的连接或参考冲突保留",
    };

    /// <summary>
    /// Any value other than the exact "-Z" key, including null or a Unicode minus, is shown as the
    /// +Z direction.
    /// </summary>
    public static string InstallDirectionName(string direction) => direction switch
    {
        "-Z" => "−Z（环体从轴的 +Z 端进入）",
        _ => "+Z（环体从轴的 −Z 端进入）",
    };

    /// <summary>轴来源显示名。</summary>
    public static string ShaftSourceName(string source) => source switch
    {
        "meas" => "实测轴",
        "demo" => "演示尺寸",
        "unrec" => "来源未记录",
        _ => "来源未记录／待确认",
    };

    /// <summary>轴来源说明行。</summary>
    public static string ShaftSourceSummary(string source) => source switch
    {
        "meas" => $"Ds 直接使用测量值；不叠加任何打印试件补偿",
        "demo" => "本轮演示数据（不是实测）",
        "unrec" => $"来源缺失：配合未确认",
        _ => "",
    };

    /// <summary>
    /// The explicit unrec key and any unlisted kind get different texts here. SourceKnown treats
    /// both as unknown, since it accepts only demo, meas and catalog.
    /// </summary>
    public static string SpecSourceKindName(string kind) => kind switch
    {
        "catalog" => "目录资料",
        "meas" => "用户实测／自定义",
        "demo" => "演示夹具",
        "unrec" => "未记录",
        _ => "来源未记录／待确认",
    };

    /// <summary>规格来源类型说明行。</summary>
    public static string SpecSourceKindSummary(string kind) => kind switch
    {
        "catalog" => "有版本的规格资料（须写明资料、版本与确认日期）",
        "meas" => "用户输入或测量的值（来源说明另填）",
        "demo" => "本轮几何算例用的演示配套（不是标准型号、不是实物）",
        "unrec" => "来源未记录：配套关系与实际规格未确认",
        _ => "",
    };

    /// <summary>规格来源是否可追溯（演示／实测／目录）。</summary>
    public static bool SourceKnown(string source) =>
        source == "demo" || source == "meas" || source == "catalog";

    /// <summary>
    /// Only the display differs: rad shows Δr with ΔD＝2Δr, and anything else, including dia, shows
    /// ΔD; nothing here converts a stored value.
    /// </summary>
    public static string DeltaViewName(string view) => view switch
    {
        "rad" => "单边径向 Δr（ΔD＝2Δr）",
        _ => "直径增量 ΔD",
    };

    /// <summary>
    /// A null material becomes an empty string, and PLA, PETG and ABS are shown as their keys.
    /// </summary>
    public static string MaterialName(string material) => material switch
    {
        "other" => "其它（在工艺说明里写明）",
        _ => material ?? "",
    };

    public static string ReferenceName(string key) => key switch
    {
        ShaftKey => "有限轴参考",
        "path" => "路径／尺寸／剖面辅助物",
        _ => key,
    };

    public static IReadOnlyList<string> ReferenceKeys =>
        new[] { ShaftKey, "path" };

    /// <summary>演示配套钥匙集。</summary>
    public static IReadOnlyList<string> DemoPairs =>
        new[] { DemoPairA, DemoPairB };

    // ——输出姿态——
    public const string EditPoseId = "edit";

    /// <summary>
    /// Used as the default of output.pose and as the first pose in every PosesOf list, and
    /// therefore as the fallback of PoseDef.
    /// </summary>
    public const string RecommendedPoseId = "flat";

    /// <summary>方向归类判定误差。</summary>
    public const double DirectionEps = 1e-9;

    /// <summary>
    /// Matrices are 3×3 row-major. IdentityMatrix and OutputMatrix return this same I3 array
    /// instance rather than a copy.
    /// </summary>
    private static readonly double[] I3 = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

    /// <summary>
    /// RxPlus90 maps (x, y, z) to (x, −z, y), turning the collar axis Z onto −Y. A point of the
    /// positive half at Y＝a lands at Z＝a, the lowest Z of that half (Y≥a), so its seam face ends up
    /// at the bottom.
    /// </summary>
    private static readonly double[] RxPlus90 = { 1, 0, 0, 0, 0, -1, 0, 1, 0 };

    /// <summary>
    /// RxMinus90 maps (x, y, z) to (x, z, −y). The negative half (Y≤−a) lands at Z≥a with its seam
    /// face lowest, mirroring RxPlus90 for halfPosY.
    /// </summary>
    private static readonly double[] RxMinus90 = { 1, 0, 0, 0, 0, 1, 0, -1, 0 };

    /// <summary>单位矩阵（3×3 行主序）。</summary>
    public static IReadOnlyList<double> IdentityMatrix => I3;

    /// <summary>输出姿态钥匙集（edit 不在其中）。</summary>
    public static IReadOnlyList<string> PoseKeys =>
        new[] { RecommendedPoseId, "seam", "side" };

    /// <summary>姿态钥匙 → 显示名。</summary>
    public static string PoseName(string poseId) => poseId switch
    {
        RecommendedPoseId => "轴线竖直（端面贴床）",
        "seam" => "缝面贴床（S02 半环；正、负半环各自转 ±90°）",
        "side" => "轴线水平（绕 X 转 90°，需支撑）",
        _ => poseId ?? "",
    };

    /// <summary>角色可选姿态（角色不属于当前结构时为空）。</summary>
    public static IReadOnlyList<SplitCollarPose> PosesOf(string role, SplitCollarStructure structure)
    {
        // Returns an empty list when the role is not printed in this structure, for example
        // halfPosY under S01, or any fastener.
        if (!PrintRoles(structure).Contains(role))
        {
            return Array.Empty<SplitCollarPose>();
        }
        // flat, with the identity matrix, is always first; PoseDef depends on this when it falls
        // back to poses[0].
        var poses = new List<SplitCollarPose>
        {
            new(RecommendedPoseId, PoseName(RecommendedPoseId), I3, true, false),
        };
        // Only S02 halves get the seam pose, each with its own rotation so that both seam faces
        // end up lowest; the S01 body has only flat and side.
        if (structure == SplitCollarStructure.S02)
        {
            // 缝面贴床：正、负半环各自转 ±90°
            poses.Add(new SplitCollarPose("seam", PoseName("seam"),
                role == HalfNegYRole ? RxMinus90 : RxPlus90, false, true));
        }
        // side uses RxPlus90 for every role, so the collar axis lies along −Y and DirectionOf
        // reports H.
        poses.Add(new SplitCollarPose("side", PoseName("side"), RxPlus90, false, false));
        return poses;
    }

    /// <summary>角色姿态钥匙集。</summary>
    public static IReadOnlyList<string> PoseKeysOf(string role, SplitCollarStructure structure)
    {
        // Just the ids of PosesOf, in the same order: flat, seam, side for an S02 half; flat, side
        // for the S01 body; empty for other roles.
        var keys = new List<string>();
        keys.AddRange(PosesOf(role, structure).Select(p => p.Id));
        return new List<string>(keys).AsReadOnly();
    }

    /// <summary>是否预设姿态钥匙。</summary>
    public static bool IsPose(string poseId) => poseId != null && PoseKeys.Contains(poseId);

    /// <summary>角色当前结构的一条姿态定义（未登记或角色不属于当前结构时回退推荐）。</summary>
    public static SplitCollarPose PoseDef(string role, string poseId, SplitCollarStructure structure)
    {
        // For a role outside the structure, the S01 body's list (flat, side) is used instead, and
        // an unknown pose id resolves to the first entry. For example, halfNegY with seam under
        // S01 has no poses, falls back to the S01 list, finds no seam and returns flat with the
        // identity matrix. OutputMatrix short-circuits edit to the identity before reaching here.
        var poses = PosesOf(role, structure);
        if (poses.Count == 0)
        {
            poses = PosesOf(CollarBodyRole, SplitCollarStructure.S01);
        }
        return poses.FirstOrDefault(p => p.Id == poseId) ?? poses[0];
    }

    /// <summary>实际输出姿态矩阵（edit 为单位矩阵）。</summary>
    public static IReadOnlyList<double> OutputMatrix(string role, string poseId, SplitCollarStructure structure) =>
        poseId == EditPoseId ? I3 : PoseDef(role, poseId, structure).Matrix;

    /// <summary>把输出姿态矩阵归为方向：V 竖直、H 水平、T＋角度 倾斜；无效矩阵返回 null。</summary>
    public static string? DirectionOf(IReadOnlyList<double> matrix)
    {
        // A null list throws. A list that is not nine long or holds NaN or infinity returns null
        // instead of throwing.
        ArgumentNullException.ThrowIfNull(matrix);
        if (matrix.Count != 9 || matrix.Any(v => !double.IsFinite(v)))
        {
            return null;
        }
        // Element 8 is row 2, column 2: for a rotation it is the cosine of the angle between the
        // rotated collar axis and world Z. Taking the absolute value makes pointing up and
        // pointing down the same.
        var cz = Math.Abs(matrix[8]);
        // Within DirectionEps of 1 the axis counts as vertical, as for the identity used by flat.
        // Within DirectionEps of 0 it counts as horizontal, as for RxPlus90 and RxMinus90, which
        // both have 0 there.
        if (cz >= 1.0 - DirectionEps)
        {
            return "V";
        }
        if (cz <= DirectionEps)
        {
            return "H";
        }
        // Anything in between is tilted, with an angle off vertical of acos(|m22|) in degrees;
        // |m22| 0.5 gives 60. The angle is passed with 1 to CookieCutterParameterResolver.R and
        // appended after T, and DirectionName strips that first character again.
        var degrees = Math.Acos(Math.Min(1.0, cz)) * 180.0 / Math.PI;
        return "T" + CookieCutterParameterResolver.R(degrees, 1);
    }

    /// <summary>方向值的显示文案。</summary>
    public static string DirectionName(string? direction) => direction switch
    {
        "V" => "环轴竖直",
        "H" => "环轴水平",
        null or "" => "方向未确认",
        _ => $"环轴倾斜 {direction[1..]}°",
    };

    // 3×3 行主序矩阵乘法。
    public static IReadOnlyList<double> MultiplyMatrix(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        // Throws for a null operand or any length other than nine; the values themselves are not
        // checked for finiteness.
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (a.Count != 9 || b.Count != 9)
        {
            throw new ArgumentException("矩阵必须是 3×3 行主序 9 个数。");
        }
        var r = new double[9];
        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 3; col++)
            {
                // Entry (row, col) is the dot product of row row of a with column col of b, so the
                // result is a·b, which applies b first to a column vector. For example,
                // RxPlus90·RxPlus90 gives diag(1, −1, −1), a half turn about X.
                r[(row * 3) + col] = (a[(row * 3) + 0] * b[0 + col])
                                   + (a[(row * 3) + 1] * b[3 + col])
                                   + (a[(row * 3) + 2] * b[6 + col]);
            }
        }
        return r;
    }

    // ——候选预设——
    public const string RecommendedPresetId = "P01";

    /// <summary>
    /// PresetIds is the gate used by CreatePreset. The other preset helpers answer unknown ids with
    /// empty text, null or S01 instead of throwing.
    /// </summary>
    public static IReadOnlyList<string> PresetIds => new[] { RecommendedPresetId, "P02", "P03" };

    /// <summary>候选预设显示名。</summary>
    public static string PresetName(string presetId) => presetId switch
    {
        RecommendedPresetId => "P01 单开口／8 mm 轴演示",
        "P02" => "P02 两半式／8 mm 轴演示",
        "P03" => "P03 两半式／12 mm 轴演示",
        _ => presetId ?? "",
    };

    /// <summary>
    /// The envelope figures follow from the rule. For P01, X spans −R to R＋eOut (−12 to 18, giving
    /// 30), Z is W＝12, and Y is 2R＝24 because the head (6…9), nut (−9…−6) and shank (q−Ls＝−10 to 6)
    /// stay inside ±12. P02 has ears on both sides at ±18, hence 36.
    /// </summary>
    public static string PresetSummary(string presetId) => presetId switch
    {
        RecommendedPresetId => "S01 · d0 8＋ΔD 0.20 → Dh 8.20 · D 24 · W 12 · g 1.00 · 打印 1、另备螺钉 1、" +
                               "螺母 1（演示配套 A）· 成品 30×24×12",
        "P02" => "S02 · 与 P01 同尺寸 · 两侧各 g 1.00 接缝 · 打印 2、另备螺钉 2、螺母 2（演示配套 A）· 成品 36×24×12",
        "P03" => "S02 · d0 12＋ΔD 0.30 → Dh 12.30 · D 30 · W 16 · g 1.20 · 演示配套 B · 成品 44×30×16",
        _ => "",
    };

    public static string PresetAlias(string presetId) => presetId switch
    {
        RecommendedPresetId => "单开口 开口轴环 split collar",
        "P02" => "两半式 两半轴环 clamp collar",
        "P03" => "两半式 12 mm",
        _ => "",
    };
    public static string PresetSource(string presetId) =>
        PresetIds.Contains(presetId) ? "本轮设计候选（演示尺寸）" : "";

    /// <summary>是否推荐预设。</summary>
    public static bool PresetRecommended(string presetId) => presetId == RecommendedPresetId;

    /// <summary>候选预设的结构。</summary>
    public static SplitCollarStructure PresetStructure(string presetId) =>
        presetId is "P02" or "P03" ? SplitCollarStructure.S02 : SplitCollarStructure.S01;

    /// <summary>候选预设的打印成员（由结构决定）。</summary>
    public static IReadOnlyList<string> PresetMembers(string presetId) =>
        PrintRoles(PresetStructure(presetId));

    public static IReadOnlyList<string> PresetPurchased(string presetId) =>
        PurchasedRoles(PresetStructure(presetId));

    /// <summary>
    /// Every id except P03, including unknown ids, maps to pair A.
    /// </summary>
    public static string PresetSpecPair(string presetId) => presetId == "P03" ? DemoPairB : DemoPairA;

    /// <summary>候选预设的成品包络（X/Y/Z，mm）。</summary>
    public static IReadOnlyList<double>? PresetEnvelope(string presetId) => presetId switch
    {
        RecommendedPresetId => new[] { 30.0, 24.0, 12.0 },
        "P02" => new[] { 36.0, 24.0, 12.0 },
        "P03" => new[] { 44.0, 30.0, 16.0 },
        _ => null,
    };

    /// <summary>候选预设各打印成员的包络（键＝角色）。</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<double>>? PresetMemberEnvelopes(string presetId) => presetId switch
    {
        RecommendedPresetId => new Dictionary<string, IReadOnlyList<double>> { [CollarBodyRole] = new double[] { 30, 24, 12 }, },
        "P02" => new Dictionary<string, IReadOnlyList<double>> { [HalfPosYRole] = new double[] { 36, 11.5, 12 }, [HalfNegYRole] = new double[] { 36, 11.5, 12 }, },
        "P03" => new Dictionary<string, IReadOnlyList<double>> { [HalfPosYRole] = new double[] { 44, 14.4, 16 }, [HalfNegYRole] = new double[] { 44, 14.4, 16 }, },
        _ => null,
    };
    /// <summary>
    /// Returns null for unknown ids. The per-half envelopes above also follow from the seam band: a
    /// P02 half spans Y from a＝0.5 to R＝12 (11.5), a P03 half from 0.6 to 15 (14.4), and P03's X is
    /// ±(15＋7)＝44.
    /// </summary>
    public static double? PresetVolumeEach(string presetId) => presetId switch
    {
        RecommendedPresetId => 5467.131947034,
        "P02" => 3069.656929374,
        "P03" => 5899.434991497,
        _ => null,
    };

    /// <summary>首次加载默认值（P01）。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset(RecommendedPresetId);

    /// <summary>按候选预设创建参数值（未知预设抛错）。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Unknown ids throw before any values are built.
        if (!PresetIds.Contains(presetId))
        {
            throw new ArgumentException("未登记的 E03 预设。", nameof(presetId));
        }
        // Starts from every descriptor default (P01 geometry, S01, the pair A spec, empty records)
        // and overlays the preset's differences. It then stores the preset id as text, so the
        // result always has the full key set.
        var values = CreateBase();
        foreach (var (k, v) in PresetPatch(presetId))
        {
            values[k] = v;
        }
        values["preset"] = new TemplateTextValue(presetId);
        return values;
    }

    /// <summary>预设相对基础值的差异补丁。</summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> PresetPatch(string presetId)
    {
        // Only differences from the descriptor defaults are written. P01 gives an empty patch, and
        // P02 only switches structure to S02, keeping P01 sizes. P03 switches structure and
        // rewrites every number field except process.layerHeight. An unknown id returns an empty
        // patch, but CreatePreset rejects such ids before calling here.
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        void N(string key, double value) => patch[key] = new TemplateNumberValue(value);
        if (presetId is "P02" or "P03")
        {
            patch["structure"] = new TemplateEnumValue("S02");
        }
        if (presetId == "P03")
        {
            N("bore.nominalDiameter", 12.0);
            N("bore.diameterDelta", 0.3);
            N("body.outerDiameter", 30.0);
            N("body.width", 16.0);
            // MaterialMin (1.2) supplies the P03 gap, so this preset's g follows that constant.
            N("split.freeGap", MaterialMin);
            N("lug.rootInset", 4.0);
            N("lug.outerExtension", 7.0);
            N("lug.seatHalfSpan", 7.0);
            N("fastener.radialOffset", 2.5);
            N("fastener.clearanceDiameter", 4.4);
            N("fastener.shankDiameter", 4.0);
            N("fastener.underHeadLength", 20.0);
            N("fastener.headDiameter", 8.0);
            N("fastener.headHeight", 4.0);
            N("fastener.nutAcrossFlats", 7.0);
            N("fastener.nutThickness", 3.5);
            N("shaft.diameter", 12.0);
            N("shaft.length", 40.0);
            N("shaft.startZ", -8.0);
            patch["shaft.inProduct"] = new TemplateBooleanValue(false);
            // The spec patch overwrites all 22 snapshot keys with pair B, so no pair A text from
            // the base values survives in P03.
            foreach (var kv in SpecPatch(DemoSpec(DemoPairB)))
            {
                patch[kv.Key] = kv.Value;
            }
        }
        return patch;
    }

    // ——记录——
    public const string EvidenceNotApplied = "#na";

    public const string EvidenceUnknown = "#unk";

    public const string EvidenceRawPrefix = "#raw:";

    public const string ShaftConditionAmbiguous =
        "历史启用状态无法确认：记录里的有限轴条件是未定义令牌——不能编造当时一定开启或关闭；当前开关不能补足历史条件";

    public const string ShaftConditionNoLength = "确定当时启用了有限轴，但没有保存长度／位置";

    /// <summary>记录种类（固定顺序）。</summary>
    public static IReadOnlyList<string> RecordKinds => new[] { "ck", "pr", "as", "us" };

    /// <summary>实物记录种类。</summary>
    public static IReadOnlyList<string> RealRecordKinds => new[] { "pr", "as", "us" };

    /// <summary>记录链接状态钥匙。</summary>
    public static IReadOnlyList<string> RecordLinkStates => new[] { "none", "rec" };

    /// <summary>记录状态钥匙。</summary>
    public static IReadOnlyList<string> RecordStates => new[]
    {
        "unverified", "record", "oldrule", "stale", "incomplete", "badsig", "fmtUnsup",
        "nosrc", "na",
    };

    /// <summary>记录隐藏字段后缀。</summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes => new[] { "fmt", "cond", "sig", "lk", "v" };

    /// <summary>记录显示名。</summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "as" => "实际装配／试配记录",
        "us" => "使用／保持观察",
        _ => kind,
    };

    /// <summary>
    /// Built on first read of RecordConditions. RecordKeys filters it through each condition's In
    /// method and keeps this order, and RecordCondition scans it linearly, returning null for an
    /// unknown key.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SplitCollarRecordCondition>> LazyConditions = new(() =>
        new SplitCollarRecordCondition[]
        {
            new SplitCollarRecordCondition("geo.print", "打印成员几何（各成员制造签名）", "几何身份", true, true, true, true),
            new SplitCollarRecordCondition("x.struct", "结构与成员角色", "成员", true, false, true, true),
            new SplitCollarRecordCondition("x.gap", "自由缝与必要装配关系", "装配", true, false, true, true),
            new SplitCollarRecordCondition("x.lug", "孔／耳几何（q、uBolt、h、eOut、uRoot）", "装配", true, false, true, true),
            new SplitCollarRecordCondition("x.shaft", "有限轴（采用状态；采用时的直径、长度、起点、来源、是否计入成品）", "有限轴", true, false, true, true),
            new SplitCollarRecordCondition("x.fast", "紧固件（配套身份与来源、杆径、长度、头部、螺母、有效牙区）", "紧固件", true, false, true, true),
            new SplitCollarRecordCondition("x.target", "检查目标与装入方向", "检查条件", true, false, true, false),
            new SplitCollarRecordCondition("x.env", "成品范围（轴是否计入成品）", "成品范围", true, false, false, false),
            new SplitCollarRecordCondition("x.chk", "检查条件（候选阈值与检查口径）", "检查条件", true, false, false, false),
            new SplitCollarRecordCondition("x.proc", "影响观察的工艺（工程材料、层高）", "工艺", false, false, true, true),
            new SplitCollarRecordCondition("x.out", "输出姿态", "打印条件", false, true, false, false),
            new SplitCollarRecordCondition("x.fx", "人工测试夹具", "测试条件", true, true, true, true, "只在夹具存在时"),
            new("pr.mat", "打印材料", "打印条件", false, true, false, false),
            new("pr.dev", "打印设备", "打印条件", false, true, false, false),
            new("pr.proc", "打印工艺（喷嘴、层高、方向、壁数、填充、支撑）", "打印条件", false, true, false, false),
            new("as.how", "安装方式与实测自由／安装后状态", "装配条件", false, false, true, false),
            new("us.how", "用途与试验条件（夹紧／限位、负载描述、时长）", "使用条件", false, false, false, true),
        });

    /// <summary>记录条件表。</summary>
    public static IReadOnlyList<SplitCollarRecordCondition> RecordConditions => LazyConditions.Value;

    /// <summary>种类内条件钥匙集。</summary>
    public static IReadOnlyList<string> RecordKeys(string kind) =>
        RecordConditions.Where(c => c.In(kind)).Select(c => c.Key).ToList().AsReadOnly();

    /// <summary>条件规格（未知钥匙返回 null）。</summary>
    public static SplitCollarRecordCondition? RecordCondition(string key) =>
        RecordConditions.FirstOrDefault(c => c.Key == key);

    /// <summary>记录条件短名（未登记的钥匙原样返回）。</summary>
    public static string RecordShortName(string key) => key switch
    {
        "geo.print" => "打印成员签名",
        "x.struct" => "结构与成员",
        "x.gap" => "自由缝",
        "x.lug" => "孔／耳",
        "x.shaft" => "有限轴",
        "x.fast" => "紧固件",
        "x.target" => "检查目标",
        "x.env" => "成品范围",
        "x.chk" => "检查条件",
        "x.proc" => "工艺",
        "x.out" => "输出姿态",
        "x.fx" => "夹具",
        "pr.mat" => "材料",
        "pr.dev" => "设备",
        "pr.proc" => "工艺",
        "as.how" => "方式与状态",
        "us.how" => "用途与条件",
        _ => key,
    };

    /// <summary>条件快照子钥匙集。</summary>
    public static IReadOnlyList<string> RecordSubKeys => new[]
    {
        "st", "roles", "pur", "g", "asm", "q", "uBolt", "h", "eOut", "uRoot",
        "shOn", "Ds", "L", "z0", "src", "prod", "pair", "screw", "nut",
        "ds", "Ls", "dk", "kh", "s", "mn", "thread",
        "target", "dir", "shaftProd",
        "rule", "set", "tMin", "tEar", "gMin", "near",
        "mat", "lh",
    };

    /// <summary>条件子钥匙显示名（未登记的子钥匙原样返回）。</summary>
    public static string RecordSubName(string sub) => sub switch
    {
        "st" => "结构",
        "roles" => "打印成员",
        "pur" => "另备件",
        "g" => "自由缝 g",
        "asm" => "装配关系",
        "shOn" => "有限轴",
        "Ds" => "轴径",
        "L" => "轴长",
        "z0" => "轴起点",
        "src" => "来源",
        "prod" => "计入成品",
        "pair" => "配套",
        "screw" => "螺钉规格",
        "nut" => "螺母规格",
        "ds" => "杆径",
        "Ls" => "头下长度",
        "dk" => "头径",
        "kh" => "头高",
        "s" => "对边",
        "mn" => "螺母厚",
        "thread" => "有效牙区",
        "target" => "检查目标",
        "dir" => "装入方向",
        "shaftProd" => "轴（采用/计入成品）",
        "rule" => "检查口径",
        "set" => "阈值版本",
        "tMin" => "材料下限",
        "tEar" => "耳厚下限",
        "gMin" => "最小缝",
        "near" => "近距提示",
        "mat" => "材料",
        "lh" => "层高",
        _ => sub,
    };

    /// <summary>记录状态中文名。</summary>
    public static string RecordStateName(string kind, string state) => (kind, state) switch
    {
        ("ck", "unverified") => "无软件检查记录",
        ("ck", "record") => "软件检查记录适用于当前条件",
        ("ck", "oldrule") => "软件检查记录为旧检查口径",
        ("ck", "stale") => "软件检查记录已失效",
        ("ck", "incomplete") => "软件检查记录条件不完整／待确认",
        ("ck", "badsig") => "软件检查记录一致性问题",
        ("ck", "fmtUnsup") => "软件检查记录格式不支持",
        ("ck", "nosrc") => "软件检查记录来源缺失",
        ("pr", "unverified") => "无实际打印记录",
        ("pr", "record") => "实际打印记录适用于当前打印几何与条件",
        ("pr", "stale") => "实际打印记录不适用于当前条件（历史结论保留）",
        ("pr", "incomplete") => "实际打印记录条件不完整／待确认",
        ("pr", "badsig") => "实际打印记录一致性问题",
        ("pr", "fmtUnsup") => "实际打印记录格式不支持",
        ("pr", "nosrc") => "实际打印记录来源缺失",
        ("as", "unverified") => "夹紧／安装待实物验证（无装配／试配记录）",
        ("as", "record") => "实际装配／试配记录适用于当前整件条件",
        ("as", "stale") => "实际装配／试配记录不适用于当前条件（历史结论保留）",
        ("as", "incomplete") => "实际装配／试配记录历史条件不完整",
        ("as", "badsig") => "实际装配／试配记录一致性问题",
        ("as", "fmtUnsup") => "实际装配／试配记录格式不支持",
        ("as", "nosrc") => "实际装配／试配记录来源缺失",
        ("us", "unverified") => "无使用／保持记录（夹紧／轴向保持待验证）",
        ("us", "record") => "使用／保持记录适用于当前整件条件",
        ("us", "stale") => "使用／保持记录不适用于当前条件（历史结论保留）",
        ("us", "incomplete") => "使用／保持记录历史条件不完整",
        ("us", "badsig") => "使用／保持记录一致性问题",
        ("us", "fmtUnsup") => "使用／保持记录格式不支持",
        ("us", "nosrc") => "使用／保持记录来源缺失",
        (_, "na") => "不适用",
        _ => state,
    };

    /// <summary>实物内容字段（软件检查记录没有）。</summary>
    public static IReadOnlyList<string> RecordContentKeys(string kind) =>
        kind switch
        {
            "pr" => new[] { "pr.obs" },
            "as" => new[] { "as.obs", "as.lim" },
            "us" => new[] { "us.obs", "us.lim" },
            _ => Array.Empty<string>(),
        };

    /// <summary>实物记录可修订字段（软件检查记录没有）。</summary>
    public static IReadOnlyList<string> RecordVersionFields(string kind) =>
        kind switch
        {
            "pr" => new[] { "mat", "dev", "proc", "obs" },
            "as" => new[] { "how", "obs", "lim" },
            "us" => new[] { "how", "obs", "lim" },
            _ => Array.Empty<string>(),
        };

    /// <summary>修订字段名。</summary>
    public static string RecordFieldName(string field) => field switch
    {
        "mat" => "材料",
        "dev" => "设备",
        "proc" => "工艺",
        "obs" => "观察",
        "how" => "方式与条件",
        "lim" => "限制",
        _ => field,
    };

    /// <summary>历史版本结束方式名。</summary>
    public static string RecordEndName(string endedBy) => endedBy switch
    {
        "relink" => "重新链接前的版本",
        "revise" => "内容修订前的原文",
        "unlink" => "解除链接时的版本",
        _ => endedBy,
    };

    /// <summary>记录的自由文字字段键。</summary>
    public static IReadOnlyList<string> RecordTextKeys => new[]
    {
        "pr.mat", "pr.dev", "pr.proc", "pr.obs",
        "as.how", "as.obs", "as.lim",
        "us.how", "us.obs", "us.lim",
    };
    /// <summary>
    /// Builds rec.&lt;kind&gt;.hist, for example rec.ck.hist; RecordDescriptors declares one such
    /// text parameter per record kind.
    /// </summary>
    public static string RecordHistoryKey(string kind) => "rec." + kind + ".hist";
    /// <summary>
    /// True for any key that starts with a record kind and a dot, or that equals a history key;
    /// null returns false. process.device is not a record key because the check needs the dot right
    /// after pr.
    /// </summary>
    public static bool IsRecordKey(string key) =>
        key != null && RecordKinds.Any(k => key.StartsWith(k + ".", StringComparison.Ordinal) || key == RecordHistoryKey(k));

    /// <summary>不进入记录条件的内容。</summary>
    public static IReadOnlyList<string> RecordNotIn => new[]
    {
        "实例名称、收藏、相机、视图（整体、爆炸、剖面、过程）、显隐、透明度、过程进度、选择、尺寸层",
        "目标设备选择（输出时另判）",
        "休眠字段（关闭且未计入成品的轴的尺寸与位置）",
    };

    /// <summary>
    /// For each kind in RecordKinds order, yields a link-state choice defaulting to none, that
    /// kind's free-text fields (none for ck), the five hidden fields and the history text. For as
    /// this gives as.st, as.how, as.obs, as.lim, as.fmt, as.cond, as.sig, as.lk, as.v and
    /// rec.as.hist.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> RecordDescriptors()
    {
        foreach (var kind in RecordKinds)
        {
            yield return Choice(kind + ".st", RecordName(kind), "none", RecordLinkStates);
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
            {
                // The label tail is the key text after the kind and its dot, so pr.obs gets the
                // observation label and pr.mat the material label.
                yield return Text(key, RecordName(kind) + "：" + RecordFieldName(key[(kind.Length + 1)..]), TextMaximum);
            }
            foreach (var suffix in RecordHiddenSuffixes)
            {
                var key = kind + "." + suffix;
                // fmt and v are capped at 16 characters, sig at 64, and cond and lk at
                // EvidenceSnapshotMaximum.
                yield return Text(key, RecordName(kind) + "：" + HiddenLabel(suffix),
                    suffix == "fmt" || suffix == "v" ? 16 : suffix == "sig" ? 64 : EvidenceSnapshotMaximum);
            }
            // The history text is declared with no length cap, unlike the other record fields.
            yield return Text(RecordHistoryKey(kind), RecordName(kind) + "：版本历史", null);
        }
    }

    /// <summary>记录隐藏后缀的中文标签。</summary>
    private static string HiddenLabel(string suffix) => suffix switch
    {
        "fmt" => "快照格式",
        "cond" => "链接时的条件快照",
        "sig" => "条件快照签名",
        "lk" => "链接信息",
        _ => "版本号",
    };

    /// <summary>软件检查记录格式说明。</summary>
    public const string EvidenceFormatDescription =
        "记录格式 1（E03 V1.0：打印成员几何、结构与成员、自由缝与装配关系、孔／耳、有限轴、紧固件、检查目标与" +
        "装入方向、成品范围、检查条件、工艺、输出姿态、实物内容）";

    /// <summary>记录格式短名。</summary>
    public const string EvidenceFormatShortName = "记录格式 1";

    /// <summary>记录链接来源标记（快照文本）。</summary>
    public const string RecordLinkSource = "用户在「检查与输出」页签显式链接";
}
