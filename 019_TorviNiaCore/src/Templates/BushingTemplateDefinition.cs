/*
 * Holds the E02 bushing template's whole catalog as static data and small lookups: version numbers
 * and thresholds, registries of derived items and issues, enum and numeric field specs, presets,
 * record conditions and output poses. EnumDescriptors, the numeric Fields and RecordDescriptors
 * are joined by Parameters into the ParametricTemplateDefinition, which is built lazily on the
 * first read of Definition. CreateBase reads every parameter default from that definition, and
 * CreatePreset lays a preset patch and the preset id over it. FieldMap and IssueMap index Fields
 * and Issues during type initialization, so those lists must stay declared above the maps. Pose
 * matrices are 3×3 row-major, and DirectionOf classifies the hole axis from them.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

/// <summary>
/// E02 轴套与带肩轴套模板定义：参数、派生项、检查项、预设、记录条件与输出姿态。
/// </summary>
public static partial class BushingTemplateDefinition
{
    /// <summary>
    /// TemplateId and GeneratorId, together with TemplateVersion and GeneratorVersion, are the
    /// identity values passed into the definition built in LazyDefinition.
    /// </summary>
    public const string TemplateId = "engineering-parts.bushing";
    public const string GeneratorId = "builtin.bushing";
    /// <summary>
    /// BushingRole is reused as the only member id in Members, as a plan.mode choice and its
    /// default, and as a search alias, so changing it changes all of these at once.
    /// </summary>
    public const string BushingRole = "bushing";
    public const int TemplateVersion = 1;
    public const int GeneratorVersion = 1;
    public const int GeometryRule = 1;
    public const int LayoutPolicyVersion = 1;
    public const int CheckRuleVersion = 1;
    public const int PrototypeCheckRule = 2;
    public const int SourceFormat = 1;
    public const int EvidenceFormat = 1;
    public const int PrototypeEvidenceFormat = 2;
    public const int FitConditionFormat = 2;
    public const string OutputsMetadataKey = "e02.outputs";
    public const string Tone = "blue";
    /// <summary>
    /// The epsilon constants are plain tolerances; SizeTol is defined as NumEps, so changing NumEps
    /// moves both.
    /// </summary>
    public const double NumEps = 1e-9;
    public const double AreaEps = 1e-9;
    /// <summary>
    /// SegTol equals the 0.005 mm chord-height bound written in GeometryRuleDescription; the number
    /// and the text are not linked and have to be edited together.
    /// </summary>
    public const double SegTol = 0.005;
    public const double SliceEps = 1e-6;
    public const double StlEps = 2e-5;
    /// <summary>
    /// Near (0.05) is also the step of both chamfer fields and the minimum and step of the
    /// layer-height field, besides being the near-distance hint quoted in RulesetDescription.
    /// </summary>
    public const double Near = 0.05;
    /// <summary>
    /// ProductLimit (100 mm) is the upper bound of the nominal bore d0 and the shaft diameter Ds in
    /// Fields; other size fields use their own maxima, up to 300.
    /// </summary>
    public const double ProductLimit = 100;
    public const double SizeTol = NumEps;
    public const string RulesetId = "E02-R1";
    public const int RulesetVersion = 1;
    /// <summary>
    /// These four minimums are the numbers spelled out in RulesetDescription (1.20, 1.20, 0.80,
    /// 1.00), and nothing ties the text to the values. With the P01 defaults the plain wall is (14
    /// − 8.2)/2 = 2.9, above WallMin 1.2.
    /// </summary>
    public const double WallMin = 1.2;
    public const double FlangeThicknessMin = 1.2;
    public const double FlangeProjectionMin = 0.8;
    public const double StraightMin = 1.0;
    public const string RulesetDescription =
        "E02 候选结构阈值 E02-R1 v1（待工艺验证）：径向最小材料 1.20、法兰最小轴向厚度 1.20、" +
        "法兰最小径向伸出 0.80、倒角后保留直孔段 1.00；近距提示 0.05（单边径向或轴向净距；当前候选提示距离，不是行业安全值）";

    /// <summary>
    /// These bound the circumferential segment count; the geometry rule text also asks for counts
    /// that are multiples of 4, and both bounds (32 and 720) are.
    /// </summary>
    public const int RingSegmentsMin = 32;
    public const int RingSegmentsMax = 720;

    public const string RoleDescription =
        "唯一打印成员：直套或法兰套（法兰与套筒为一体连续实体，同一贯通孔）";

    /// <summary>
    /// The inner profile formula here can be traced by hand: with Dh 8.2, zA 0 and cA 1, rin at z =
    /// 0 is 4.1 + max(0, 1 − 0, …) = 5.1, and it falls back to 4.1 at z = 1 where the 45° chamfer
    /// ends, so a chamfer's radial growth equals its axial length.
    /// </summary>
    public const string GeometryRuleDescription =
        "轴套＝半截面轮廓绕局部 Z 轴回转的一个闭合实体：内孔轮廓 rin(z)＝Dh/2＋max(0, cA−(z−zA), cB−(zB−z))，外轮廓 S01 为 D/2、S02 在 −tf≤z＜0 为 Df/2、0≤z≤Lb 为 D/2；" +
        "同一贯通孔穿过全长，法兰与套筒共用轮廓、一体融合。圆周按最大半径分段（弦高 ≤0.005 mm，段数取 4 的倍数）；" +
        "内孔多边形外切于净孔圆（边到轴线距离＝Dh/2），外圆多边形内接于外径圆（顶点在 D/2、Df/2）。不做自动填孔、截小或缩放。";

    public const string CheckRuleDescription =
        "E02 检查口径 1（＝设计原型口径 2，V1.1）：几何、配合、路径、产品尺寸、目标制造、J01、实物分层；" +
        "径向材料按最终净孔与倒角轮廓在全部转折点求值；法兰止挡按真实端面交集；" +
        "有限轴段与路径按解析区间；导出级回读与解析分开报告；法兰与有限孔座的到位静态关系按有限区间交集＋径向材料＋相接面位置分类（工作肩面接触／轴向分离／背面接触／材料穿透）；" +
        "装入路径层按实际执行的步骤、范围、覆盖度与未解析状态汇总；安装方案下必要孔座零重叠为必要条件失败";

    public const string SourceFormatDescription =
        "源数据格式 1（E02 V1.0：结构、尺寸来源、内孔与补偿、外径与总长、法兰、孔口倒角、配合轴与安装孔座参考、安装方案、J01 关联、工艺条件、输出姿态、四类记录）";

    // ── 派生项登记 ──
    public static IReadOnlyList<BushingDerivedSpec> Derived { get; } = new BushingDerivedSpec[]
    {
        new("d.Dh", "最终净孔 Dh", "mm", "d0＋ΔD（派生，不另存）", "解析"),
        new("d.Lb", "套筒段长度 Lb", "mm", "S01：L；S02：L−tf", "解析"),
        new("d.tw", "中段径向壁厚", "mm", "(D−Dh)/2（无倒角直段）", "解析"),
        new("d.wmin", "最小径向材料（含孔口、法兰肩位、倒角终点）", "mm", "min rout(z)−rin(z)（全部转折点两侧）", "解析"),
        new("d.p", "法兰径向伸出 p", "mm", "(Df−D)/2", "解析"),
        new("d.Lstr", "直孔段长度", "mm", "L−cA−cB", "解析"),
        new("d.Cd", "内孔直径间隙 Cd／单边 Cr", "mm", "Cd＝Dh−Ds，Cr＝Cd/2（同轴）", "解析"),
        new("d.Cb", "外圆直径间隙 Cb／单边 Cbr", "mm", "Cb＝Db−D，Cbr＝Cb/2（同轴）", "解析"),
        new("d.Lov", "轴向重叠 Loverlap", "mm", "max(0, min(zs＋Ls, zB)−max(zs, zA))", "解析"),
        new("d.Ac", "法兰接触环带面积", "mm²", "π·max(0, r_out²−r_in²)，r_in＝max(D/2, Db/2)，r_out＝min(Df/2, Dsupport/2)；工作面相接且资料已知时", "解析"),
        new("d.env", "成品包络", "mm", "打印轴套最终网格＋显式计入成品的轴（正常装配）", "最终实体"),
        new("d.out", "输出姿态包络", "mm", "真实旋转全部顶点后取包络", "最终实体"),
        new("d.vol", "材料体积", "mm³", "网格散度公式（与连续解析体积、多边形精确体积对照）", "最终实体"),
        new("d.rb", "导出级回读", "mm", "对最终网格（与 STL 字节）按水平截面回读：最小通径、最薄材料、总长、法兰厚度、同轴、连通数", "最终实体")
    };

    /// <summary>从实际链算派生项的值（不另存第二份；NaN＝未确认）。</summary>
    public static double DerivedValue(BushingChain chain, string key)
    {
        // A null chain throws ArgumentNullException; a null or unknown key is not rejected and
        // reaches the default arm.
        ArgumentNullException.ThrowIfNull(chain);
        // Each arm reads the live chain, so nothing is cached here and NaN means not confirmed.
        // d.wmin is NaN when BushingMechanics.WallMin returns null, d.Lov is NaN while the shaft
        // reference is off, and the keys in Derived that have no arm (d.Ac, d.env, d.out, d.vol,
        // d.rb) also return NaN. From the Derived formulas, P02 (L 18, tf 2) gives Lb = 16.
        return key switch
        {
            "d.Dh" => chain.Dh,
            "d.Lb" => chain.Lb,
            "d.tw" => chain.Tw,
            "d.wmin" => BushingMechanics.WallMin(chain)?.W ?? double.NaN,
            "d.p" => chain.Pf,
            "d.Lstr" => chain.Lstr,
            "d.Cd" => chain.Cd,
            "d.Cb" => chain.Cb,
            "d.Lov" => chain.Shaft.On ? BushingMechanics.ShaftOverlap(chain).Length : double.NaN,
            _ => double.NaN
        };
    }

    /// <summary>
    /// TemplateCode is the default of the hidden tpl text parameter, which is capped at 16
    /// characters.
    /// </summary>
    public const string TemplateCode = "E02";
    public const string DemoSourceNote = "演示尺寸／设计候选（不是型号、标准号或厂家尺寸）";
    /// <summary>
    /// SourceKinds also holds unrec, while SelectableSourceKinds lists the same values without it;
    /// the source.kind choice descriptor is built from the full SourceKinds list.
    /// </summary>
    public static IReadOnlyList<string> SourceKinds { get; } = ["demo", "meas", "model", "unrec"];
    public static IReadOnlyList<string> SelectableSourceKinds { get; } = ["demo", "meas", "model"];
    /// <summary>
    /// The shaft and mount source lists spell the unknown state differently (unrec versus unk), and
    /// the name and summary switches below match those exact spellings.
    /// </summary>
    public static IReadOnlyList<string> ShaftSources { get; } = ["meas", "demo", "unrec"];
    public static IReadOnlyList<string> MountSources { get; } = ["demo", "meas", "unk"];
    public static IReadOnlyList<string> DeltaViews { get; } = ["dia", "rad"];
    public static IReadOnlyList<string> FitIntents { get; } = ["clear", "press"];
    /// <summary>
    /// plan.mode stores "bushing" (BushingRole) for the design-only mode and "install" for the
    /// install plan.
    /// </summary>
    public static IReadOnlyList<string> PlanModes { get; } = [BushingRole, "install"];
    public static IReadOnlyList<string> ProcessMaterials { get; } = ["PLA", "PETG", "ABS", "other"];
    /// <summary>
    /// TextMaximum and KeyMaximum are passed as the maximum length of text descriptors;
    /// EvidenceSnapshotMaximum caps the cond and lk hidden record fields built in
    /// RecordDescriptors.
    /// </summary>
    public const int TextMaximum = 2000;
    public const int KeyMaximum = 512;
    public const int EvidenceSnapshotMaximum = 16000;
    /// <summary>
    /// FitConditionFormats accepts both formats 1 and 2, while FitConditionFormat above is 2.
    /// </summary>
    public static IReadOnlyList<int> FitConditionFormats { get; } = [1, 2];
    /// <summary>
    /// HiddenKeys and ChoiceKeys together name exactly the 21 ids yielded by EnumDescriptors, in
    /// the same order; adding a descriptor there without listing it in one of these breaks that
    /// match.
    /// </summary>
    public static IReadOnlyList<string> HiddenKeys { get; } = ["tpl", "tplVer"];
    public static IReadOnlyList<string> ChoiceKeys { get; } = [
        "structure", "preset", "source.kind", "source.note", "source.model",
        "fit.deltaView", "fit.intent", "fit.j01ProfileRef",
        "shaftRef.enabled", "shaftRef.source", "shaftRef.note", "shaftRef.inProduct",
        "mountRef.enabled", "mountRef.source", "mountRef.note",
        "plan.mode",
        "process.device", "process.material",
        "output.pose"];

    // 全部枚举参数与允许值
    public static IReadOnlyList<BushingEnumFieldSpec> EnumFields { get; } = new BushingEnumFieldSpec[]
    {
        new("structure", "结构", "款式卡", "S01", "S01 直套 / S02 法兰套（带肩轴套）", "dim",
            "切换保留共同语义输入（总长 L 始终含法兰）；法兰字段按休眠合同保存；memberId 不变",
            ["structure"]),
        new("preset", "候选预设", "款式卡", RecommendedPresetId, "P01 直套演示尺寸 / P02 法兰套演示尺寸", "dim",
            "整体赋值操作：先列出变化，确认后写入草稿；结构切换不暗中套用另一份预设", ["preset"]),
        new("source.kind", "尺寸来源", "分段", "demo", "demo 演示尺寸／设计候选 / meas 用户输入或实测 / model 只知道型号（未解析）", "dim",
            "只知道型号时不按型号名猜尺寸：来源身份不完整，不能应用", ["source.kind", "source.model"]),
        new("source.note", "来源说明", "文本", "演示说明", "任意文本", "dim",
            "随存档与输出摘要保留", ["source.note"]),
        new("fit.deltaView", "补偿表示", "分段", "dia", "dia 直径增量 ΔD / rad 单边径向 Δr（显示换算 ΔD＝2Δr）", "dim",
            "只换显示：不重复补偿、不改变 Dh、不同时存两份权威值", ["fit.deltaView"]),
        new("fit.intent", "配合意图", "分段", "clear", "clear 间隙／零间隙（本轮完整支持） / press 过盈试配候选（只计算状态）", "fit",
            "过盈只作计算状态；不声称压装、夹紧、保持或拆装已验证", ["fit.intent"]),
        new("shaftRef.enabled", "配合轴参考", "开关", "false", "true / false", "fit",
            "不启用时不参与配合判定（未评估，不是通过）", ["shaftRef.enabled", "shaftRef.note"]),
        new("shaftRef.source", "配合轴来源", "分段", "meas", "meas 实测轴 / demo 演示 / unrec 未记录", "fit",
            "来源缺失时配合未确认", ["shaftRef.source"]),
        new("shaftRef.inProduct", "轴是否计入成品", "开关", "false", "true / false", "fit",
            "默认只作环境参考；显式计入成品时角色为另备（Purchased），计入产品包络与 BOM", ["shaftRef.inProduct"]),
        new("mountRef.enabled", "安装孔座参考", "开关", "false", "true / false", "fit",
            "简单直通孔座；不启用时安装与止挡未评估", ["mountRef.enabled", "mountRef.note"]),
        new("mountRef.source", "孔座资料来源", "分段", "demo", "demo / meas / unk", "fit",
            "资料未知时外圆配合与止挡未确认", ["mountRef.source"]),
        new("plan.mode", "安装方案", "分段", BushingRole, "bushing 仅设计轴套（安装未评估） / install 安装方案（已启用参考的配合与路径为必要条件）", "fit",
            "安装方案的必要条件失败或缺资料时阻止合格应用与对应输出；切回纯轴套须显式确认并重新预检", ["plan.mode"]),
        new("fit.j01ProfileRef", "J01 配合档", "下拉", "—", "J01 孔轴配合档（依赖服务尚未接入时没有可选档位）", "fit",
            "保存身份／版本／档号；适用性按记录的条件快照逐项比对；采用补偿是另一个显式动作", ["fit.j01ProfileRef"]),
        new("process.device", "工程工艺设备", "下拉", "空（宿主打印机配置身份）", "空（宿主打印机配置身份）", "fit",
            "工程配置条件；本次输出另按目标设备的工艺身份判断", ["process.device"]),
        new("process.material", "工程材料", "下拉", "PLA", "PLA / PETG / ABS / 其它", "fit",
            "本次输出继承工程配置（没有临时覆盖入口）", ["process.material"]),
        new("output.pose", "输出姿态", "分段", RecommendedPoseId, "up 轴线竖直（推荐） / down 竖直翻转 / side 轴线水平", "out",
            "实际输出矩阵是唯一依据；孔轴方向由矩阵算出", ["output.pose"]),
        new("ck.*", "软件检查记录", "记录", "无记录", "本次软件检查结论与条件快照", "out", "只读查询：记录时→当前", []),
        new("pr.*", "实际打印记录", "记录", "无记录", "材料、设备、工艺与观察", "out", "", []),
        new("as.*", "实际装配／试配记录", "记录", "无记录", "轴与孔座的实际装入观察", "out", "", []),
        new("us.*", "使用／滑动／保持观察", "记录", "无记录", "滑动、转动、保持观察（不推导耐磨、润滑、承载或寿命）", "out", "", [])
    };

    /// <summary>
    /// Yields the non-numeric input parameters in a fixed order that becomes the head of
    /// Definition.Parameters. Defaults such as structure S01 and source.kind demo are the same as
    /// the Default column of the matching EnumFields rows.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> EnumDescriptors()
    {
        // tpl and tplVer are the two HiddenKeys; tplVer is a whole number with default 1, and
        // lining Whole up with the number descriptors in Parameters shows its range is 0 to 1000
        // with step 1.
        yield return Text("tpl", "模板代号", 16, TemplateCode);
        yield return Whole("tplVer", "模板版本", 1);
        // Choice descriptors carry their allowed values, so structure takes only S01 and S02 from
        // Structures.
        yield return Choice("structure", "结构", "S01", Structures);
        // preset is a free text parameter, not a choice, so any string of up to KeyMaximum
        // characters fits here; CreatePreset is where an unregistered preset id is rejected.
        yield return Text("preset", "候选预设", KeyMaximum, RecommendedPresetId);
        yield return Choice("source.kind", "尺寸来源", "demo", SourceKinds);
        yield return Text("source.note", "来源说明", TextMaximum, DemoSourceNote);
        // source.model, like the other Text calls given no value, defaults to an empty string.
        yield return Text("source.model", "型号字符串", TextMaximum);
        yield return Choice("fit.deltaView", "补偿表示", "dia", DeltaViews);
        yield return Choice("fit.intent", "配合意图", "clear", FitIntents);
        yield return Text("fit.j01ProfileRef", "J01 配合档", KeyMaximum);
        yield return Flag("shaftRef.enabled", "配合轴参考", false);
        yield return Choice("shaftRef.source", "配合轴来源", "meas", ShaftSources);
        yield return Text("shaftRef.note", "配合轴来源说明", TextMaximum);
        yield return Flag("shaftRef.inProduct", "轴是否计入成品", false);
        yield return Flag("mountRef.enabled", "安装孔座参考", false);
        yield return Choice("mountRef.source", "孔座资料来源", "demo", MountSources);
        yield return Text("mountRef.note", "孔座资料说明", TextMaximum);
        yield return Choice("plan.mode", "安装方案", BushingRole, PlanModes);
        yield return Text("process.device", "工程工艺设备", KeyMaximum);
        yield return Choice("process.material", "工程材料", "PLA", ProcessMaterials);
        // This iterator is reached through Parameters inside the lazy definition factory, which
        // runs on the first read of Definition, after the type's static initializers, so PoseKeys,
        // declared further down, is already filled in.
        yield return Choice("output.pose", "输出姿态", RecommendedPoseId, PoseKeys);
    }

    /// <summary>
    /// null and any unregistered value, including the unrec value SourceKinds allows, fall to the
    /// not-recorded label; SourceKindSummary returns an empty string for the same inputs.
    /// </summary>
    public static string SourceKindName(string? source) => source switch
    {
        "demo" => "演示尺寸／设计候选",
        "meas" => "用户输入或实测",
        "model" => "只知道型号（未解析）",
        _ => "来源未记录／待确认",
    };

    public static string SourceKindSummary(string? source) => source switch
    {
        "demo" => "本轮设计候选：不是型号、标准号、厂家尺寸或实测",
        "meas" => "用户输入或测量的值（来源说明另填）",
        "model" => "只有型号字符串、没有版本化资料：不按型号名猜尺寸",
        _ => "",
    };

    /// <summary>
    /// Each source type pairs a name switch with a summary switch: names fall back to the
    /// not-recorded label, summaries fall back to an empty string.
    /// </summary>
    public static string ShaftSourceName(string? source) => source switch
    {
        "meas" => "实测轴（外购／金属）",
        "demo" => "演示参考",
        "unrec" => "来源未记录",
        _ => "来源未记录／待确认",
    };

    public static string ShaftSourceSummary(string? source) => source switch
    {
        "meas" => "Ds 直接使用测量值；不叠加任何 J01 打印轴试件补偿",
        "demo" => "本轮演示数据（不是实测）",
        "unrec" => "来源缺失：配合未确认",
        _ => "",
    };

    /// <summary>
    /// Mount names match the MountSources spellings demo, meas and unk exactly; a shaft-style value
    /// such as unrec gets only the fallback label here.
    /// </summary>
    public static string MountSourceName(string? source) => source switch
    {
        "demo" => "演示孔座",
        "meas" => "用户提供的孔座资料",
        "unk" => "孔座资料未知",
        _ => "来源未记录／待确认",
    };

    public static string MountSourceSummary(string? source) => source switch
    {
        "demo" => "本轮演示数据：直通圆孔、有限厚度、支承环有外界",
        "meas" => "用户输入或实测",
        "unk" => "存在但数值不可用：外圆配合与法兰止挡未确认",
        _ => "",
    };

    /// <summary>
    /// Anything other than rad, including null, shows as the diameter view, so an unset
    /// fit.deltaView reads the same as dia. The rad view only changes display: a stored ΔD of 0.2
    /// is shown as Δr 0.1.
    /// </summary>
    public static string DeltaViewName(string? view) => view switch
    {
        "rad" => "单边径向 Δr（显示换算 ΔD＝2Δr）",
        _ => "直径增量 ΔD",
    };

    /// <summary>
    /// Only press is treated specially; null or any other value is shown as the clearance intent.
    /// </summary>
    public static string FitIntentName(string? intent) => intent switch
    {
        "press" => "过盈试配候选（只计算状态）",
        _ => "间隙／零间隙",
    };

    /// <summary>
    /// Only install names the install plan; bushing, null and unknown values all read as
    /// design-only.
    /// </summary>
    public static string PlanModeName(string? mode) => mode switch
    {
        "install" => "安装方案（已启用参考的配合与路径为必要条件）",
        _ => "仅设计轴套（安装未评估）",
    };

    /// <summary>
    /// Known materials such as PLA are returned unchanged, only other gets a longer label, and null
    /// becomes an empty string.
    /// </summary>
    public static string MaterialName(string? material) => material switch
    {
        "other" => "其它（在工艺说明里写明）",
        _ => material ?? "",
    };

    /// <summary>
    /// Covers the four ReferenceKeys; any other key is returned as given.
    /// </summary>
    public static string ReferenceName(string key) => key switch
    {
        "shaft" => "配合轴参考（有限轴段）",
        "mount" => "安装孔座参考（直通圆孔）",
        "contact" => "接触示意",
        "path" => "路径／尺寸／剖面辅助物",
        _ => key,
    };

    public static IReadOnlyList<string> ReferenceKeys { get; } = ["shaft", "mount", "contact", "path"];

    // ── 代号 ──
    public static IReadOnlyList<string> CategoryIds { get; } = ["engineering-parts", "engineering"];
    /// <summary>
    /// The search aliases mix Chinese names, the role id and two English phrases.
    /// </summary>
    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["衬套", "轴套", "带肩轴套", "法兰轴套", "法兰衬套", "直套", BushingRole, "flanged bushing", "sleeve bearing"];
    public static IReadOnlyList<double> Budget0 { get; } = [35, 35, 45];
    public static IReadOnlyList<string> Members { get; } = [BushingRole];
    public static IReadOnlyList<string> Structures { get; } = ["S01", "S02"];
    /// <summary>
    /// LayerName also knows ck, which is not in Layers.
    /// </summary>
    public static IReadOnlyList<string> Layers { get; } = ["G", "F", "P", "S", "D", "J", "R"];
    /// <summary>
    /// IsStructure is the strict test; StructureKind maps every input other than S02, null
    /// included, to S01, so it cannot validate a stored structure.
    /// </summary>
    public static bool IsStructure(string? structure) => structure is "S01" or "S02";
    public static BushingStructure StructureKind(string? structure) => structure switch
    {
        "S02" => BushingStructure.S02,
        _ => BushingStructure.S01,
    };
    /// <summary>
    /// StructureKey is the inverse for the two enum members and maps any other enum value to S01.
    /// </summary>
    public static string StructureKey(BushingStructure structure) => structure switch
    {
        BushingStructure.S02 => "S02",
        _ => "S01",
    };

    /// <summary>结构的控件显示名（代号＋中文名）。</summary>
    public static string StructureName(string structure) => StructureKind(structure) switch
    {
        BushingStructure.S02 => "S02 法兰套（带肩轴套）",
        _ => "S01 直套",
    };

    /// <summary>结构的款式卡摘要。</summary>
    public static string StructureSummary(string structure) => StructureKind(structure) switch
    {
        BushingStructure.S02 => "套筒外径 D、法兰外径 Df、法兰厚度 tf；总长 L 含 tf，套筒段 Lb＝L−tf；法兰外肩用于相对孔座的单向轴向定位（不是孔内轴的止挡）",
        _ => "外径 D、贯通净孔 Dh、总长 L；套筒段 Lb＝L；法兰字段休眠（保留原值，不参与尺寸、几何、检查或输出身份）",
    };

    /// <summary>
    /// Only the bushing role id gets a Chinese name; any other role string is echoed.
    /// </summary>
    public static string RoleName(string role) => role switch
    {
        BushingRole => "轴套",
        _ => role,
    };

    /// <summary>角色的制造体名（直套／法兰套，随结构）。</summary>
    public static string RoleBodyName(BushingStructure structure) => structure switch
    {
        BushingStructure.S02 => "法兰套",
        _ => "直套",
    };
    /// <summary>
    /// The label of layer S carries the same 100 mm figure as ProductLimit.
    /// </summary>
    public static string LayerName(string layer) => layer switch
    {
        "G" => "G 制造几何",
        "F" => "F 配合与定位",
        "P" => "P 装入路径",
        "S" => "S 产品尺寸（100 mm）",
        "D" => "D 目标制造",
        "J" => "J J01 配合档",
        "R" => "R 实物证据",
        "ck" => "软件检查记录",
        _ => layer,
    };

    /// <summary>几何规则号的中文标签。</summary>
    public static string GeometryRuleName(int rule) => rule switch
    {
        1 => "E02 规则 1（V1.0）",
        <= 0 => "未记录规则",
        _ => "未知规则 " + rule.ToString(CultureInfo.InvariantCulture),
    };

    // ── 输入字段 ──
    public static IReadOnlyList<BushingFieldSpec> Fields { get; } = new[]
    {
        new BushingFieldSpec("bore.nominalDiameter", "名义内孔 d0", "mm", 8, 0.5, ProductLimit, "Dh＝d0＋ΔD＞0；Dh＜D；径向材料 ≥1.20", 1, "毫米尺寸／距离按 1 mm（Shift 0.1）", "S01／S02", "名义直段孔径", "始终生效", "Dh≤0 或无壁", "改 d0 或 ΔD；或增大 D", "改变制造几何", "dim", "bore", "演示尺寸／用户输入", "原始名义孔径——不是输出尺寸；最终净孔 Dh＝d0＋ΔD"),
        new BushingFieldSpec("bore.diameterDelta", "直径补偿 ΔD", "mm", 0.2, -2, 2, "Dh＝d0＋ΔD＞0", 0.01, "配合补偿（精细量）", "S01／S02", "直径语义（径向视图 Δr＝ΔD/2 只是显示换算）", "始终生效", "Dh≤0", "改 ΔD", "改变制造几何", "dim", "bore", "用户设计值（候选）／J01 档位（显式采用）", "直径增量：正值扩孔、负值缩孔；负补偿不等于过盈（是否过盈由最终 Cd 决定）"),
        new BushingFieldSpec("body.outerDiameter", "外径 D", "mm", 14, 1, 150, "D＞Dh；最小径向材料 ≥1.20；S02 中 Df＞D", 1, "毫米尺寸／距离按 1 mm（Shift 0.1）", "S01／S02", "套筒外圆直径", "始终生效", "无壁或壁薄", "增大 D 或减小 Dh", "改变制造几何", "dim", "body", "演示尺寸／用户输入", "套筒最终外径目标（不再暗加外圆补偿）；S02 中是套筒段外径"),
        new BushingFieldSpec("body.totalLength", "总长 L（含法兰）", "mm", 20, 1, 150, "S02：Lb＝L−tf＞0；直孔段 L−cA−cB ≥1.00", 1, "毫米尺寸／距离按 1 mm（Shift 0.1）", "S01／S02", "S01 Z＝0…L；S02 Z＝−tf…Lb", "始终生效", "套筒段非正／直孔段不足", "增加 L 或减小 tf、倒角", "改变制造几何", "dim", "body", "演示尺寸／用户输入", "总长包含法兰厚度：S01 Lb＝L；S02 Lb＝L−tf；界面、尺寸箭头、存档、网格与清单同一语义"),
        new BushingFieldSpec("flange.outerDiameter", "法兰外径 Df", "mm", 20, 1, 150, "Df＞D；伸出 (Df−D)/2 ≥0.80；成品各轴 ≤100", 1, "毫米尺寸／距离按 1 mm（Shift 0.1）", "S02", "法兰外圆直径", "S02 生效（S01 休眠）", "无法兰肩／伸出不足／超 100", "增大 Df 或减小 D", "改变制造几何", "dim", "flange", "演示尺寸／用户输入", "法兰外肩外缘；必须大于套筒外径 D"),
        new BushingFieldSpec("flange.thickness", "法兰厚度 tf", "mm", 2, 0.1, 150, "tf ≥1.20；tf＜L", 1, "毫米尺寸／距离按 1 mm（Shift 0.1；设计包 0.1→1，依据 CLAUDE.md §9.2 与 E01 审计 J3：支持域 0.1—150 跨度大于 5）", "S02", "Z＝−tf…0", "S02 生效（S01 休眠）", "过薄／≥总长", "增大 tf 或增加 L", "改变制造几何", "dim", "flange", "演示尺寸／用户输入", "法兰真实轴向厚度（计入总长 L）"),
        new BushingFieldSpec("bore.chamferStart", "起端孔口倒角 cA（45°）", "mm", 0, 0, 2, "cA＋cB＜L 且直孔段 ≥1.00；倒角端口径向材料 ≥1.20", Near, "≤5 mm 精细特征（45° 孔口倒角）", "S01／S02", "自 zA 起", "始终生效", "端口薄／直孔段不足", "减小倒角或增大 D", "改变制造几何", "dim", "chamfer", "用户设计值（候选）", "起端 zA（S01 Z＝0，S02 法兰背面 Z＝−tf）的径向扩大量＝轴向长度；默认 0"),
        new BushingFieldSpec("bore.chamferEnd", "末端孔口倒角 cB（45°）", "mm", 0, 0, 2, "同起端", Near, "≤5 mm 精细特征（45° 孔口倒角）", "S01／S02", "自 zB 起", "始终生效", "端口薄／直孔段不足", "减小倒角或增大 D", "改变制造几何", "dim", "chamfer", "用户设计值（候选）", "末端 zB（S01 Z＝L，S02 Z＝Lb）的径向扩大量＝轴向长度；默认 0"),
        new BushingFieldSpec("shaftRef.diameter", "配合轴实际直径 Ds", "mm", 8, 0.01, ProductLimit, "Cd＝Dh−Ds；Cr＝Cd/2；只在真实轴向重叠处评估", 0.01, "实测量", "S01／S02", "轴外圆直径", "配合轴参考开启时生效", "非有限正数", "填写实测值", "改变配合与定位判断（不改打印几何）", "fit", "shaft", "参考（实测／演示）", "实测金属轴或外购轴直接使用测量值及来源；不叠加 J01 打印轴试件的补偿"),
        new BushingFieldSpec("shaftRef.length", "轴段长度 Ls", "mm", 30, 0.1, 300, "有限正数", 1, "毫米尺寸／距离按 1 mm（Shift 0.1）", "S01／S02", "轴段 [zs, zs＋Ls]", "配合轴参考开启时生效", "非有限正数", "填写轴段长度", "改变配合与定位判断（不改打印几何）", "fit", "shaft", "参考（实测／演示）", "有限参考轴（不当成无限长）"),
        new BushingFieldSpec("shaftRef.startZ", "轴段起点 zs", "mm", -5, -300, 300, "有限数", 1, "毫米尺寸／距离按 1 mm（Shift 0.1）", "S01／S02", "模板局部 Z", "配合轴参考开启时生效", "非有限", "填写起点", "改变配合与定位判断（不改打印几何）", "fit", "shaft", "参考（演示）", "轴段在模板局部 Z 上的起点；轴向重叠 Loverlap＝max(0, min(zs＋Ls, zB)−max(zs, zA))"),
        new BushingFieldSpec("mountRef.boreDiameter", "孔座孔径 Db", "mm", 14.2, 0.01, 200, "有限正数；Db＜Dsupport", 0.01, "实测量", "S01／S02", "直通圆孔直径", "安装孔座参考开启时生效", "非有限正数", "填写孔座资料", "改变配合与定位判断（不改打印几何）", "fit", "mount", "参考（演示／用户资料）", "与外径 D 比较（不能与 Dh 混用）：Cb＝Db−D、Cbr＝Cb/2"),
        new BushingFieldSpec("mountRef.thickness", "孔座厚度", "mm", 10, 0.1, 200, "有限正数", 1, "毫米尺寸／距离按 1 mm（Shift 0.1）", "S01／S02", "轴向", "安装孔座参考开启时生效", "非有限正数", "填写孔座资料", "改变配合与定位判断（不改打印几何）", "fit", "mount", "参考（演示／用户资料）", "本轮孔座占据 Z＝工作面…工作面＋厚度（有限厚度，不当成无限平面）"),
        new BushingFieldSpec("mountRef.supportOuterDiameter", "有效支承环外径 Dsupport", "mm", 30, 0.1, 300, "Dsupport＞Db", 1, "毫米尺寸／距离按 1 mm（Shift 0.1）", "S01／S02", "支承环外缘直径", "安装孔座参考开启时生效", "支承环无宽度", "核对孔座资料", "改变配合与定位判断（不改打印几何）", "fit", "mount", "参考（演示／用户资料）", "支承面有边界：有效支承环 Db…Dsupport"),
        new BushingFieldSpec("mountRef.faceZ", "孔座工作面 Z 位置", "mm", 0, -50, 50, "0＝工作肩面名义接触；＞0 轴向分离；＜0 按孔座有限厚度判断：Z＝工作面…工作面＋厚度 与法兰 Z＝−tf…0 相交才是材料穿透，顶面恰在 −tf 是背面接触（不是止挡），更低是位于法兰背面一侧的分离", 0.1, "工作面相对肩面的间隔量（间隙类）", "S01／S02", "模板局部 Z", "安装孔座参考开启时生效", "非有限", "核对安装关系", "改变配合与定位判断（不改打印几何）", "fit", "mount", "参考（演示）", "默认 0＝与法兰肩面同一平面；离开 Z＝0 时不再沿用接触结论"),
        new BushingFieldSpec("process.layerHeight", "层高", "mm", 0.2, Near, 1, "有限正数", Near, "工艺精细量", "S01／S02", "工程配置", "始终生效", "非有限正数", "改为当前工艺层高", "只改检查与 J01 条件", "fit", "proc", "工程配置（宿主当前工艺）", "只参与 J01 适用性、记录与本次输出条件；不改几何")
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so two Fields entries with the same key fail type
    /// initialization. This field must stay below Fields, because static initializers in a file run
    /// in textual order and Fields would still be null above it.
    /// </summary>
    private static readonly Dictionary<string, BushingFieldSpec> FieldMap =
        Fields.ToDictionary(f => f.Key, f => f, StringComparer.Ordinal);

    /// <summary>所有数值参数键（表格顺序）。</summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. Fields.Select(f => f.Key)];
    /// <summary>
    /// Extra step notes for three keys whose steps are 0.01, 0.01 and 0.1, matching their Step
    /// values in Fields; faceZ's note also quotes its −50 to 50 range.
    /// </summary>
    public static IReadOnlyDictionary<string, string> WideFineSteps { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["shaftRef.diameter"] = "实测量（配合轴实际直径，0.01 mm 读数）",
        ["mountRef.boreDiameter"] = "实测量（孔座孔径，0.01 mm 读数）",
        ["mountRef.faceZ"] = "工作面相对肩面的间隔量（间隙类；0.1 mm 步长，支持域 −50—50）"
    };

    /// <summary>
    /// True only for keys in Fields; enum, text and record keys such as output.pose return false.
    /// </summary>
    public static bool IsNumber(string? key) => key is not null && FieldMap.ContainsKey(key);
    /// <summary>
    /// Null-safe lookup: a null or unknown key returns null instead of throwing.
    /// </summary>
    public static BushingFieldSpec? Field(string? key) =>
        key is not null && FieldMap.TryGetValue(key, out var f) ? f : null;

    /// <summary>
    /// Keys that are not numeric fields get a step of 1.
    /// </summary>
    public static double FieldStep(string? key) => Field(key)?.Step ?? 1;
    /// <summary>
    /// Label lookup falls through three sources: a numeric field's Label, then the LabelKey of a
    /// parameter in Definition (for enum, text and record parameters the same label string that
    /// Choice, Flag and Text pass), then the key itself.
    /// </summary>
    public static string FieldLabel(string? key)
    {
        var k = key ?? "";
        // Reading Definition here builds the lazy definition on first use. A null key has become
        // an empty string, no parameter id is empty, so the last fallback returns that empty
        // string.
        return Field(k)?.Label ?? Definition.Parameters.FirstOrDefault(p => p.Id == k)?.LabelKey ?? k;
    }
    public static string FieldUnit(string key) => Field(key)?.Unit ?? "";
    /// <summary>
    /// Returns the field's Tab and Group as a nullable tuple, so LocationOf can tell a numeric
    /// field from any other key.
    /// </summary>
    public static (string Tab, string Group)? FieldPlace(string key)
    {
        var f = Field(key);
        return f is null ? null : (f.Tab, f.Group);
    }

    /// <summary>参数的依赖类别（geo 几何 / ref 参考 / chk 检查条件）。</summary>
    public static string FieldDependency(string? key)
    {
        // Classification is by key prefix only: mountRef.faceZ gives ref (layer F),
        // process.layerHeight gives chk (layer J), bore.chamferStart gives geo (layer G). Null,
        // unprefixed keys and choice keys such as fit.intent or output.pose all fall to geo.
        key ??= "";
        // Ordinal StartsWith is case-sensitive and needs the trailing dot, so keys like ShaftRef.x
        // or shaftRefX stay geo.
        if (key.StartsWith("shaftRef.", StringComparison.Ordinal) || key.StartsWith("mountRef.", StringComparison.Ordinal))
            return "ref";
        if (key.StartsWith("process.", StringComparison.Ordinal))
            return "chk";
        return "geo";
    }

    /// <summary>依赖类别对应的层代码。</summary>
    public static string DependencyLayer(string? dependency) => dependency switch
    {
        "chk" => "J",
        "ref" => "F",
        _ => "G"
    };

    /// <summary>
    /// Composes the two mappings, e.g. process.material → chk → J.
    /// </summary>
    public static string FieldLayer(string? key) => DependencyLayer(FieldDependency(key));

    // ── 模板定义 ──
    private static readonly Lazy<ParametricTemplateDefinition> LazyDefinition = new(() => new ParametricTemplateDefinition(
        "builtin",
        TemplateId,
        TemplateVersion,
        GeneratorId,
        GeneratorVersion,
        1,
        "衬套与带肩轴套",
        "在同一个模板里做两种轴套（S01 直套、S02 法兰套／带肩轴套）：生成真实闭合的回转实体与真实贯通孔，按同一条孔轴解析检查净孔、全部转折点的径向材料、同轴、法兰单向止挡与有限孔座静态关系、同轴直线装入路径，并对网格做导出级截面回读；成品、打印件与输出姿态执行 E/J 产品 100 mm 硬上限；配合轴与安装孔座是参考，不输出。全部尺寸与阈值是本轮设计候选，压装、滑动、保持、承载、磨损、润滑与寿命未经实物验证",
        CategoryIds,
        Members,
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.bushing",
        "Proprietary",
        null,
        null,
        true));

    /// <summary>
    /// The first read runs the factory, which copies Parameters into an array for the definition;
    /// Lazy&lt;T&gt; hands back the same instance on later reads.
    /// </summary>
    public static ParametricTemplateDefinition Definition => LazyDefinition.Value;

    /// <summary>
    /// Choice copies the allowed values into a fresh array and passes the label for both label
    /// arguments; its default is wrapped in TemplateEnumValue.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label,
        string value, IReadOnlyList<string> choices) => new(
            id, TemplateParameterKind.Enum, label, label,
            new TemplateEnumValue(value), null, null, null, null, 1, [.. choices], null, true);

    /// <summary>
    /// Flag wraps the bool default in TemplateBooleanValue and passes no unit, bounds or choices.
    /// </summary>
    private static TemplateParameterDescriptor Flag(string id, string label, bool value) => new(
        id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value),
        null, null, null, null, 1, null, null, true);

    /// <summary>
    /// Text puts its maximum length in the position just after the one where Choice puts its list;
    /// the record history key passes null there.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label,
        int? max, string value = "") => new(
            id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value),
            null, null, null, null, 1, null, max, false);

    /// <summary>
    /// Whole passes 0, 1000 and 1 in the positions where Parameters passes a number field's Min,
    /// Max and Step.
    /// </summary>
    private static TemplateParameterDescriptor Whole(string id, string label, int value) => new(
        id, TemplateParameterKind.WholeNumber, label, label, new TemplateIntegerValue(value),
        null, 0, 1000, 1, 0, null, null, false);

    /// <summary>
    /// The order is fixed: enum and text inputs, then every numeric field in Fields order, then the
    /// per-kind record parameters. It becomes the order of Definition.Parameters, and ids from the
    /// three sources must not collide, because CreateBase builds a dictionary with ToDictionary.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        foreach (var d in EnumDescriptors()) yield return d;
        // Each numeric field becomes a Number descriptor whose Default, Unit, Min, Max and Step
        // come straight from its BushingFieldSpec row; e.g. bore.nominalDiameter defaults to 8,
        // within 0.5 to 100 and step 1.
        foreach (var f in Fields)
            yield return new TemplateParameterDescriptor(
                f.Key, TemplateParameterKind.Number, f.Label, f.Label,
                new TemplateNumberValue(f.Default), f.Unit, f.Min, f.Max, f.Step, 4, null, null, true);
        // Record parameters come last, 39 of them from RecordDescriptors.
        foreach (var d in RecordDescriptors()) yield return d;
    }

    /// <summary>
    /// Returns a new dictionary on each call, keyed ordinally by parameter id and filled with each
    /// descriptor's DefaultValue, so callers can replace entries without touching the definition's
    /// list; duplicate ids throw here.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateBase() =>
        Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
    /// <summary>
    /// The "R" format with the invariant culture writes a double that parses back to the same value
    /// and always uses a dot, e.g. 0.2 becomes "0.2" even under a culture with a decimal comma.
    /// </summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    // ── 候选预设 ──
    public const string RecommendedPresetId = "P01";
    /// <summary>
    /// CreatePreset rejects any id not in this list.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = [RecommendedPresetId, "P02"];
    /// <summary>
    /// presetId is declared non-nullable, but a null still reaches the default arm and yields an
    /// empty string; unknown ids are echoed.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        RecommendedPresetId => "P01 直套（演示尺寸）",
        "P02" => "P02 法兰套（演示尺寸）",
        _ => presetId ?? "",
    };
    /// <summary>
    /// The summary numbers follow from the defaults: P01 Dh = 8 + 0.2 = 8.2 and wall (14 − 8.2)/2 =
    /// 2.9; P02 Lb = 18 − 2 = 16 with the default tf 2 and Df 20.
    /// </summary>
    public static string PresetSummary(string presetId) => presetId switch
    {
        RecommendedPresetId => "S01 · d0 8＋ΔD 0.20 → Dh 8.20 · D 14 · L 20 · 两端倒角 0 · 参考默认关闭 · 径向壁厚 2.90 · 外形 14×14×20",
        "P02" => "S02 · d0 8＋ΔD 0.20 → Dh 8.20 · D 14 · L 18（含 tf 2）· Df 20 · Lb 16 · 外形 20×20×18",
        _ => "",
    };
    /// <summary>
    /// Extra search words per preset; unknown ids return an empty string.
    /// </summary>
    public static string PresetAlias(string presetId) => presetId switch
    {
        RecommendedPresetId => "直套 衬套 sleeve",
        "P02" => "法兰套 带肩轴套 法兰轴套 flanged",
        _ => "",
    };
    /// <summary>参数来源说明：这一轮明确的设计候选（不是型号、标准号、厂家尺寸或实测）。</summary>
    public static string PresetSource(string presetId) =>
        PresetIds.Contains(presetId) ? "本轮设计候选（演示尺寸）" : "";
    /// <summary>
    /// Only P01 is recommended, matching the preset parameter's default.
    /// </summary>
    public static bool PresetRecommended(string presetId) => presetId == RecommendedPresetId;
    /// <summary>
    /// Unknown ids map to S01, as in StructureKind.
    /// </summary>
    public static BushingStructure PresetStructure(string presetId) => presetId switch
    {
        "P02" => BushingStructure.S02,
        _ => BushingStructure.S01,
    };
    /// <summary>
    /// Both presets have the single bushing member, so the id is not consulted.
    /// </summary>
    public static IReadOnlyList<string> PresetMembers(string presetId) => Members;
    /// <summary>
    /// The envelopes are the bounding boxes of the defaults: P01 is D × D × L = 14 × 14 × 20, P02
    /// is Df × Df × L = 20 × 20 × 18. The volume values just below are annular volumes divided by
    /// π: P01 (7² − 4.1²) × 20 = 643.8; P02 (7² − 4.1²) × 16 + (10² − 4.1²) × 2 = 515.04 + 166.38 =
    /// 681.42.
    /// </summary>
    public static IReadOnlyList<double>? PresetEnvelope(string presetId) => presetId switch
    {
        RecommendedPresetId => [14, 14, 20],
        "P02" => [20, 20, 18],
        _ => null,
    };

    /// <summary>预设材料体积理论值（mm³）。</summary>
    public static double? PresetVolumePi(string presetId) => presetId switch
    {
        RecommendedPresetId => 643.8,
        "P02" => 681.42,
        _ => null,
    };

    /// <summary>
    /// The defaults are the P01 preset, which is the base values plus preset = P01, since P01's
    /// patch is empty.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        CreatePreset(RecommendedPresetId);

    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Membership is checked against PresetIds with exact string equality, so an id with other
        // case or spacing throws ArgumentException naming presetId.
        if (!PresetIds.Contains(presetId))
            throw new ArgumentException("未登记的 E02 预设。", nameof(presetId));
        // Starts from a fresh base so that every parameter, hidden and record ones included,
        // exists before the patch is applied.
        var values = CreateBase();
        // Patch entries overwrite base values by key; for P02 this sets structure S02 and L 18
        // while every other value, the flange fields included, keeps its base default.
        foreach (var (key, value) in PresetPatch(presetId))
            values[key] = value;
        // preset is written last, as a text value because the preset parameter is a Text
        // descriptor, so the stored preset names the one just applied.
        values["preset"] = new TemplateTextValue(presetId);
        return values;
    }

    /// <summary>预设在基础值之上写入的值；P01 不改动任何值。</summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> PresetPatch(string presetId) =>
        presetId switch
        {
            "P02" => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["structure"] = new TemplateEnumValue("S02"),
                ["body.totalLength"] = new TemplateNumberValue(18)
            },
            _ => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        };

    // 实物记录、检查结果、设计控制快照
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";
    public const string EvidenceFormatDescription =
        "记录格式 1（E02 原生：轴套签名、内孔配合条件、安装参考、成品范围、检查条件、J01 关联、安装方案、输出姿态；软件检查／装配／使用记录另存有限轴参考条件：启用状态，启用时的轴段长度与起点 Z）";
    public const string EvidenceFormatShortName = "记录格式 1";
    /// <summary>
    /// ck is the software check record; RealRecordKinds drops it and keeps the three physical
    /// kinds.
    /// </summary>
    public static IReadOnlyList<string> RecordKinds { get; } = ["ck", "pr", "as", "us"];
    public static IReadOnlyList<string> RealRecordKinds { get; } = ["pr", "as", "us"];
    /// <summary>
    /// Each kind's {kind}.st choice stores one of these link states and starts at none.
    /// </summary>
    public static IReadOnlyList<string> RecordLinkStates { get; } = ["none", "rec"];
    /// <summary>
    /// RecordStateName names every one of these states under ck; under pr, as and us it has no arm
    /// for oldrule, so that state comes back as the raw string.
    /// </summary>
    public static IReadOnlyList<string> RecordStates { get; } = ["unverified", "record", "oldrule", "stale", "incomplete", "na"];
    /// <summary>
    /// Each kind gets one hidden text parameter per suffix, named {kind}.{suffix}, with the length
    /// limits set in RecordDescriptors.
    /// </summary>
    public static IReadOnlyList<string> RecordHiddenSuffixes { get; } = ["fmt", "cond", "sig", "lk", "v"];

    /// <summary>
    /// Unknown kinds are returned unchanged.
    /// </summary>
    public static string RecordName(string kind) => kind switch
    {
        "ck" => "软件检查记录",
        "pr" => "实际打印记录",
        "as" => "实际装配／试配记录",
        "us" => "使用／滑动／保持观察",
        _ => kind,
    };
    /// <summary>
    /// In rows such as pr.mat, as.shaft and us.how only the second, third or fourth flag
    /// respectively is set, the same order as RecordKinds; RecordKeys selects rows through
    /// In(kind).
    /// </summary>
    public static IReadOnlyList<BushingRecordCondition> RecordConditions { get; } = new BushingRecordCondition[]
    {
        new("geo.bushing", "轴套几何（制造签名）", "几何身份", true, true, true, true, ""),
        new("x.fit", "内孔配合条件（名义孔径、补偿、配合轴、工艺、方向）", "配合", true, false, true, true, ""),
        new("x.shaft", "有限轴参考（启用状态；启用时的轴段长度、起点 Z）", "配合", true, false, true, true, ""),
        new("x.mount", "安装参考（孔座孔径、厚度、支承环、工作面、资料来源）", "安装", true, false, true, true, ""),
        new("x.env", "成品范围（轴是否计入成品）", "成品范围", true, false, false, false, ""),
        new("x.chk", "检查条件（候选阈值与检查口径）", "检查条件", true, false, false, false, ""),
        new("x.j01", "J01 配合档关联", "配合", true, false, true, false, ""),
        new("x.plan", "安装方案", "安装", true, false, true, false, ""),
        new("x.out", "输出姿态", "打印条件", true, true, false, false, ""),
        new("x.fx", "人工测试夹具", "测试条件", true, true, true, true, "只在夹具存在时"),
        new("pr.mat", "打印材料", "打印条件", false, true, false, false, ""),
        new("pr.dev", "打印设备", "打印条件", false, true, false, false, ""),
        new("pr.proc", "打印工艺（喷嘴、层高、方向、壁数、填充、支撑）", "打印条件", false, true, false, false, ""),
        new("as.shaft", "实际轴与孔座（来源、实测尺寸）", "装配条件", false, false, true, false, ""),
        new("as.how", "装入方式（手推／压装／工具）", "装配条件", false, false, true, false, ""),
        new("us.how", "使用条件（滑动／转动、时长、负载描述）", "使用条件", false, false, false, true, ""),
    };

    /// <summary>
    /// Keys come out in RecordConditions order, filtered by BushingRecordCondition.In, as a new
    /// collection on each call.
    /// </summary>
    public static IReadOnlyList<string> RecordKeys(string kind)
    {
        var keys = new List<string>();
        keys.AddRange(RecordConditions.Where(c => c.In(kind)).Select(c => c.Key));
        return [.. keys];
    }
    /// <summary>
    /// Linear search with ordinal string equality; an unknown key returns null.
    /// </summary>
    public static BushingRecordCondition? RecordCondition(string key) => RecordConditions.FirstOrDefault(c => c.Key == key);

    /// <summary>
    /// Short labels for the keys of RecordConditions; unlisted keys echo back.
    /// </summary>
    public static string RecordShortName(string key) => key switch
    {
        "geo.bushing" => "轴套签名",
        "x.fit" => "内孔配合",
        "x.shaft" => "有限轴参考",
        "x.mount" => "安装参考",
        "x.env" => "成品范围",
        "x.chk" => "检查条件",
        "x.j01" => "J01",
        "x.plan" => "安装方案",
        "x.out" => "输出姿态",
        "x.fx" => "夹具",
        "pr.mat" => "材料",
        "pr.dev" => "设备",
        "pr.proc" => "工艺",
        "as.shaft" => "实际轴与孔座",
        "as.how" => "方式",
        "us.how" => "使用",
        _ => key,
    };
    /// <summary>
    /// Labels for sub-entries of condition snapshots; shOn, shL and shZ are the enabled state,
    /// length and start Z that the x.shaft condition records. Unknown sub-keys are returned as they
    /// are.
    /// </summary>
    public static string RecordSubName(string sub) => sub switch
    {
        "Db" => "孔座孔径", "t" => "孔座厚度", "Dsup" => "支承环外径", "fz" => "工作面 Z",
        "src" => "资料来源", "mount" => "孔座", "shaftProd" => "轴（采用/计入成品）",
        "shaft" => "配合轴来源与尺寸",
        "rule" => "检查口径", "set" => "阈值版本",
        "wall" => "径向材料下限", "flT" => "法兰厚度下限", "flP" => "法兰伸出下限", "str" => "直孔段下限", "near" => "近距提示", "iface" => "接口",
        "d0" => "名义孔径", "comp" => "补偿",
        "dev" => "工艺设备", "mat" => "材料", "lh" => "层高",
        "dir" => "方向",
        "shOn" => "轴参考", "shL" => "轴段长度", "shZ" => "轴段起点 Z",
        _ => sub,
    };
    /// <summary>
    /// The outer switch picks the kind and the inner one the state; for an unknown kind only na is
    /// translated.
    /// </summary>
    public static string RecordStateName(string kind, string state) => kind switch
    {
        "ck" => state switch
        {
            "unverified" => "无软件检查记录",
            "record" => "软件检查记录适用于当前条件",
            "oldrule" => "软件检查记录为旧检查口径",
            "stale" => "软件检查记录已失效",
            "incomplete" => "软件检查记录条件不完整／待确认",
            "na" => "不适用",
            _ => state,
        },
        "pr" => state switch
        {
            "unverified" => "无实际打印记录",
            "record" => "实际打印记录适用于当前几何与打印条件",
            "stale" => "实际打印记录不适用于当前条件（历史通过但不适用）",
            "incomplete" => "实际打印记录条件不完整／待确认",
            "na" => "不适用",
            _ => state,
        },
        "as" => state switch
        {
            "unverified" => "待实物验证（无实际装配／试配记录）",
            "record" => "实际装配／试配记录适用于当前几何与配合条件",
            "stale" => "实际装配／试配记录不适用于当前条件（历史结论保留）",
            "incomplete" => "实际装配记录历史条件不完整／待确认",
            "na" => "不适用",
            _ => state,
        },
        "us" => state switch
        {
            "unverified" => "无使用／滑动／保持记录",
            "record" => "使用记录适用于当前几何与配合",
            "stale" => "使用记录不适用于当前条件（历史结论保留）",
            "incomplete" => "历史条件不完整／待确认",
            "na" => "不适用",
            _ => state,
        },
        _ => state switch
        {
            "na" => "不适用",
            _ => state,
        },
    };
    /// <summary>
    /// The content keys are the observation and limitation texts, a subset of RecordTextKeys; ck
    /// has none.
    /// </summary>
    public static IReadOnlyList<string> RecordContentKeys(string kind) => kind switch
    {
        "pr" => ["pr.obs"],
        "as" => ["as.obs", "as.lim"],
        "us" => ["us.obs", "us.lim"],
        _ => [],
    };
    /// <summary>
    /// The version fields are each kind's RecordTextKeys suffixes, e.g. pr gives mat, dev, proc and
    /// obs for pr.mat through pr.obs.
    /// </summary>
    public static IReadOnlyList<string> RecordVersionFields(string kind) => kind switch
    {
        "pr" => ["mat", "dev", "proc", "obs"],
        "as" => ["shaft", "how", "obs", "lim"],
        "us" => ["how", "obs", "lim"],
        _ => [],
    };
    /// <summary>
    /// Names the suffixes used in RecordTextKeys; RecordDescriptors uses it to label each record
    /// text parameter.
    /// </summary>
    public static string RecordFieldName(string field) => field switch
    {
        "mat" => "材料", "dev" => "设备", "proc" => "工艺", "obs" => "观察",
        "shaft" => "实际轴与孔座", "how" => "方式", "lim" => "限制",
        _ => field,
    };
    /// <summary>
    /// null gives null, and unknown end reasons pass through unchanged.
    /// </summary>
    public static string? RecordEndName(string? endedBy) => endedBy switch
    {
        "relink" => "重新链接前的版本",
        "revise" => "内容修订前的原文",
        "unlink" => "解除链接时的版本",
        _ => endedBy,
    };

    /// <summary>
    /// RecordDescriptors picks these by their "kind." prefix, so a key added here with a matching
    /// prefix becomes a record text parameter of that kind.
    /// </summary>
    public static IReadOnlyList<string> RecordTextKeys { get; } =
        ["pr.mat", "pr.dev", "pr.proc", "pr.obs", "as.shaft", "as.how", "as.obs", "as.lim", "us.how", "us.obs", "us.lim"];
    /// <summary>
    /// e.g. pr gives rec.pr.hist.
    /// </summary>
    public static string RecordHistoryKey(string kind) => $"rec.{kind}.hist";
    public static IReadOnlyList<string> RecordNotIn { get; } = [
        "实例名称、收藏、语言、相机、视图（整体、拆分、剖面、过程、输出姿态观察）、显隐、透明度、过程进度、选择、尺寸层",
        "目标设备选择（输出时另判）",
        "休眠字段（例如直套的法兰尺寸、关闭的参考）"];

    // 四类记录：链接状态、正文字段、隐藏快照字段与版本历史。
    private static IEnumerable<TemplateParameterDescriptor> RecordDescriptors()
    {
        // For each of the four kinds this yields the link-state choice, that kind's text fields,
        // five hidden fields and one history field: 7 for ck, which has no text keys, 11 for pr,
        // 11 for as and 10 for us, 39 in all.
        foreach (var kind in RecordKinds)
        {
            // e.g. pr.st, with choices none and rec and default none.
            yield return Choice($"{kind}.st", RecordName(kind), "none", RecordLinkStates);
            // The prefix includes the dot, so pr matches pr.mat and not a key that merely begins
            // with the letters pr; the slice drops "pr." to leave mat, which RecordFieldName turns
            // into the label.
            foreach (var key in RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                yield return Text(key, RecordName(kind) + "：" + RecordFieldName(key[(kind.Length + 1)..]), TextMaximum);
            // Length caps: fmt and v 16 characters, sig 64, cond and lk EvidenceSnapshotMaximum
            // (16000).
            foreach (var suffix in RecordHiddenSuffixes)
                yield return Text(
                    $"{kind}.{suffix}",
                    RecordName(kind) + "：" + HiddenLabel(suffix),
                    suffix is "fmt" or "v" ? 16 : suffix == "sig" ? 64 : EvidenceSnapshotMaximum);
            // The history text passes null as its max argument, unlike every other record field.
            yield return Text(RecordHistoryKey(kind), RecordName(kind) + "：版本历史", null);
        }
    }

    /// <summary>
    /// v and any other suffix fall to the version label.
    /// </summary>
    private static string HiddenLabel(string suffix) => suffix switch
    {
        "fmt" => "快照格式",
        "cond" => "链接时的条件快照",
        "sig" => "条件快照散列",
        "lk" => "链接信息",
        _ => "版本号",
    };

    // ── 安装关系演示 ──
    public const string InstallSceneId = "installScene";
    public const string InstallSceneName = "安装关系演示";
    public const string InstallSceneSummary =
        "明确开启 Ds＝8 的有限参考轴；法兰套另开启孔座（Db 14.20、厚 10、支承外径 30）——不把外部件纳入成品";
    public const string InstallSceneShaftNote = "安装关系演示：Ds＝8（演示参考，不是实测）";
    /// <summary>
    /// Built anew on every read, so each caller gets its own dictionary. With startZ −5 and length
    /// 30, the overlap formula in the startZ field gives max(0, min(25, zB) − max(−5, zA)): 20 for
    /// P01 (zA 0, zB 20) and 18 for P02 (zA −2, zB 16). The source here is demo, not the meas
    /// default of shaftRef.source.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> InstallSceneShaft => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
    {
        ["shaftRef.enabled"] = new TemplateBooleanValue(true),
        ["shaftRef.diameter"] = new TemplateNumberValue(8),
        ["shaftRef.length"] = new TemplateNumberValue(30),
        ["shaftRef.startZ"] = new TemplateNumberValue(-5),
        ["shaftRef.source"] = new TemplateEnumValue("demo"),
        ["shaftRef.note"] = new TemplateTextValue(InstallSceneShaftNote)
    };

    /// <summary>
    /// With Db 14.2 against the default D 14, Cb = 0.2 and Cbr = 0.1; faceZ 0 puts the mount face
    /// on the flange shoulder plane, and the support ring spans 14.2 to 30.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> InstallSceneMount => new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
    {
        ["mountRef.enabled"] = new TemplateBooleanValue(true),
        ["mountRef.boreDiameter"] = new TemplateNumberValue(14.2),
        ["mountRef.thickness"] = new TemplateNumberValue(10),
        ["mountRef.supportOuterDiameter"] = new TemplateNumberValue(30),
        ["mountRef.faceZ"] = new TemplateNumberValue(0),
        ["mountRef.source"] = new TemplateEnumValue("demo")
    };

    /// <summary>安装关系演示的参数补丁（轴＋对应结构的孔座参考）。</summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> InstallScenePatch(BushingStructure structure)
    {
        // Starts from a copy of the shaft values, so the caller can edit the result without
        // affecting later reads.
        var patch = new Dictionary<string, TemplateParameterValue>(InstallSceneShaft, StringComparer.Ordinal);
        // Only S02 also receives the mount reference, matching InstallSceneSummary; S01 gets the
        // shaft alone.
        if (structure == BushingStructure.S02)
        {
            // Mount keys and shaft keys never coincide, so this loop only adds entries.
            foreach (var kv in InstallSceneMount) patch[kv.Key] = kv.Value;
        }
        return patch;
    }

    // ── 检查项登记 ──
    public const string BlockMemberCode = "B-BSH-MEMBER";
    public const string BlockIdentityCode = "B-BSH-IDENTITY";
    /// <summary>
    /// Every NativeCode in Issues starts with this prefix, e.g. N-BSH-WALL-THIN.
    /// </summary>
    public const string NativeCodePrefix = "N-BSH-";

    /// <summary>
    /// Rows are keyed by the short Code that IssueMap indexes and carry the N-BSH- NativeCode used
    /// to map between the two; LocationOf falls back to a row's Tab and Group. memberMissing and
    /// memberOver are the two codes UntriggerableReason explains.
    /// </summary>
    public static IReadOnlyList<BushingIssueSpec> Issues { get; } = new BushingIssueSpec[]
    {
        new("budget", "N-BSH-BUDGET", "首样板预算", ["info"], ["info"], ["S"], Array.Empty<string>(), "dim", "sum", ["dim/sum"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("chamferSum", "N-BSH-CHAMFER-SUM", "没有直孔段", ["error"], Array.Empty<string>(), ["G"], ["g.chs"], "dim", "chamfer", ["dim/chamfer"], ["bore.chamferStart", "bore.chamferEnd", "body.totalLength"], false, false, false, false, false, "real"),
        new("dhNonPos", "N-BSH-DH-NON-POS", "净孔非正", ["error"], Array.Empty<string>(), ["G"], ["g.dh"], "dim", "bore", ["dim/bore"], ["bore.diameterDelta", "bore.nominalDiameter"], false, false, false, false, false, "real"),
        new("fitClear", "N-BSH-FIT-CLEAR", "名义间隙", ["info"], ["info"], ["F"], Array.Empty<string>(), "fit", "shaft", ["fit/shaft"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("fitInterf", "N-BSH-FIT-INTERF", "名义干涉", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "shaft", ["dim/bore"], ["bore.diameterDelta"], true, true, false, false, false, "real"),
        new("fitNA", "N-BSH-FIT-NA", "配合未评估", ["info"], ["info"], ["F"], Array.Empty<string>(), "fit", "shaft", ["fit/shaft"], Array.Empty<string>(), false, false, false, true, false, "real"),
        new("fitNear", "N-BSH-FIT-NEAR", "近距", ["warn"], ["warn"], ["F"], Array.Empty<string>(), "fit", "shaft", ["fit/shaft"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("fitZero", "N-BSH-FIT-ZERO", "零间隙", ["warn"], ["warn"], ["F"], Array.Empty<string>(), "fit", "shaft", ["fit/shaft"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("flangeNarrow", "N-BSH-FLANGE-NARROW", "法兰伸出不足", ["error"], Array.Empty<string>(), ["G"], ["g.flp"], "dim", "flange", ["dim/flange"], ["flange.outerDiameter", "body.outerDiameter"], true, false, false, false, false, "real"),
        new("flangeNone", "N-BSH-FLANGE-NONE", "没有法兰肩", ["error"], Array.Empty<string>(), ["G"], ["g.fl"], "dim", "flange", ["dim/flange"], ["flange.outerDiameter", "body.outerDiameter"], false, false, false, false, false, "real"),
        new("flangeThin", "N-BSH-FLANGE-THIN", "法兰过薄", ["error"], Array.Empty<string>(), ["G"], ["g.flt"], "dim", "flange", ["dim/flange"], ["flange.thickness"], true, false, false, false, false, "real"),
        new("geoRule", "N-BSH-GEO-RULE", "规则未知", ["error"], Array.Empty<string>(), ["G"], Array.Empty<string>(), "out", "status", ["out/status"], Array.Empty<string>(), false, false, false, false, false, "constructed"),
        new("internal", "N-BSH-INTERNAL", "内部错误", ["error"], Array.Empty<string>(), ["G"], Array.Empty<string>(), "out", "status", ["out/status"], Array.Empty<string>(), false, false, false, false, false, "constructed"),
        new("island", "N-BSH-ISLAND", "分离实体", ["error"], Array.Empty<string>(), ["G"], Array.Empty<string>(), "out", "status", ["out/status"], Array.Empty<string>(), false, false, false, false, false, "constructed"),
        new("j01", "N-BSH-J01", "J01", ["info", "warn"], ["info", "warn"], ["J"], Array.Empty<string>(), "fit", "j01", ["fit/j01"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("j01Svc", "N-BSH-J01-SVC", "J01 未接入", ["info"], ["info"], ["J"], Array.Empty<string>(), "fit", "j01", ["fit/j01"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("memberMissing", "N-BSH-MEMBER-MISSING", "", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), "out", "status", Array.Empty<string>(), Array.Empty<string>(), false, false, false, false, false, "none"),
        new("memberOver", "N-BSH-MEMBER-OVER", "打印件超 100", Array.Empty<string>(), Array.Empty<string>(), ["S"], Array.Empty<string>(), "dim", "sum", Array.Empty<string>(), Array.Empty<string>(), false, false, false, false, false, "none"),
        new("meshInvalid", "N-BSH-MESH-INVALID", "网格无效", ["error"], Array.Empty<string>(), ["G"], Array.Empty<string>(), "out", "status", ["out/status"], Array.Empty<string>(), false, false, false, false, false, "constructed"),
        new("mountClear", "N-BSH-MOUNT-CLEAR", "外圆间隙", ["info"], ["info"], ["F"], Array.Empty<string>(), "fit", "mount", ["fit/mount"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("mountInterf", "N-BSH-MOUNT-INTERF", "外圆干涉", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "mount", ["dim/body"], ["body.outerDiameter"], true, true, false, false, false, "real"),
        new("mountNA", "N-BSH-MOUNT-NA", "外圆配合未评估", ["info"], ["error"], ["F"], Array.Empty<string>(), "fit", "mount", ["fit/mount"], ["mountRef.faceZ"], true, true, true, false, false, "real"),
        new("mountNear", "N-BSH-MOUNT-NEAR", "外圆近距", ["warn"], ["warn"], ["F"], Array.Empty<string>(), "fit", "mount", ["fit/mount"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("mountPress", "N-BSH-MOUNT-PRESS", "外圆过盈候选", ["warn"], Array.Empty<string>(), ["F"], Array.Empty<string>(), "fit", "mount", ["fit/mount"], ["fit.intent"], false, false, false, false, false, "real"),
        new("mountRingBad", "N-BSH-MOUNT-RING-BAD", "支承环无宽度", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "mount", ["fit/mount"], ["mountRef.supportOuterDiameter"], true, true, false, false, false, "real"),
        new("mountUnk", "N-BSH-MOUNT-UNK", "孔座资料未知", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "mount", ["fit/mount"], ["mountRef.boreDiameter"], true, true, true, false, false, "real"),
        new("mountZero", "N-BSH-MOUNT-ZERO", "外圆零间隙", ["warn"], ["warn"], ["F"], Array.Empty<string>(), "fit", "mount", ["fit/mount"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("noStop", "N-BSH-NO-STOP", "直套无止挡", ["info"], ["info"], ["F"], Array.Empty<string>(), "fit", "stop", ["fit/stop"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("noWall", "N-BSH-NO-WALL", "没有壁", ["error"], Array.Empty<string>(), ["G"], ["g.nowall"], "dim", "body", ["dim/body"], ["body.outerDiameter", "bore.diameterDelta", "bore.nominalDiameter"], false, false, false, false, false, "real"),
        new("pathHit", "N-BSH-PATH-HIT", "路径干涉", ["warn"], ["error"], ["P"], Array.Empty<string>(), "out", "path", ["out/path"], Array.Empty<string>(), true, true, false, false, false, "real"),
        new("pathNear", "N-BSH-PATH-NEAR", "路径近距", ["warn"], ["error"], ["P"], Array.Empty<string>(), "out", "path", ["out/path"], Array.Empty<string>(), true, true, false, false, false, "real"),
        new("pathPartial", "N-BSH-PATH-PARTIAL", "部分检查", ["warn"], ["error"], ["P"], Array.Empty<string>(), "out", "path", ["out/path"], Array.Empty<string>(), true, true, true, false, false, "constructed"),
        new("pathPress", "N-BSH-PATH-PRESS", "过盈区", ["warn"], ["warn"], ["P"], Array.Empty<string>(), "out", "path", ["out/path"], ["fit.intent"], false, false, false, false, false, "real"),
        new("pathUnres", "N-BSH-PATH-UNRES", "路径未确认", ["warn"], ["error"], ["P"], Array.Empty<string>(), "out", "path", ["out/path"], Array.Empty<string>(), true, true, true, false, false, "real"),
        new("planNoRef", "N-BSH-PLAN-NO-REF", "安装方案无参考", Array.Empty<string>(), ["error"], ["F"], Array.Empty<string>(), "fit", "plan", ["fit/plan"], ["plan.mode"], true, false, false, false, false, "real"),
        new("poseOver", "N-BSH-POSE-OVER", "输出姿态超 100", ["error"], Array.Empty<string>(), ["S"], Array.Empty<string>(), "out", "out", ["out/out"], ["output.pose"], true, false, false, false, false, "real"),
        new("pressCand", "N-BSH-PRESS-CAND", "过盈试配候选", ["warn"], Array.Empty<string>(), ["F"], Array.Empty<string>(), "fit", "shaft", ["fit/shaft"], ["fit.intent"], false, false, false, false, false, "real"),
        new("pressUnsupported", "N-BSH-PRESS-UNSUPPORTED", "过盈模式未实施", Array.Empty<string>(), ["error"], ["F"], Array.Empty<string>(), "fit", "shaft", ["fit/shaft"], ["fit.intent"], true, true, false, false, false, "real"),
        new("range", "N-BSH-RANGE", "字段无效", ["error"], ["error"], ["G", "F"], Array.Empty<string>(), "out", "status", ["dim/body", "fit/shaft"], ["body.outerDiameter", "shaftRef.diameter", "shaftRef.length"], false, false, false, false, false, "real"),
        new("rbMismatch", "N-BSH-RB-MISMATCH", "回读与解析不符", ["error"], Array.Empty<string>(), ["G"], Array.Empty<string>(), "out", "status", ["out/status"], Array.Empty<string>(), true, false, false, false, false, "real"),
        new("rbWallUnk", "N-BSH-RB-WALL-UNK", "导出级材料未确认", ["warn"], Array.Empty<string>(), ["G"], Array.Empty<string>(), "out", "status", ["dim/body"], ["body.outerDiameter"], false, false, true, false, true, "real"),
        new("realUnverified", "N-BSH-REAL-UNVERIFIED", "实物待验证", ["info"], ["info"], ["R"], Array.Empty<string>(), "out", "status", ["out/status"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("shaftNoOverlap", "N-BSH-SHAFT-NO-OVERLAP", "轴段不重叠", ["info"], ["error"], ["F"], Array.Empty<string>(), "fit", "shaft", ["fit/shaft"], ["shaftRef.startZ"], true, true, true, false, false, "real"),
        new("shaftPartial", "N-BSH-SHAFT-PARTIAL", "部分重叠", ["info"], ["info"], ["F"], Array.Empty<string>(), "fit", "shaft", ["fit/shaft"], ["shaftRef.startZ"], false, false, false, false, false, "real"),
        new("shaftSrc", "N-BSH-SHAFT-SRC", "轴来源未记录", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "shaft", ["fit/shaft"], Array.Empty<string>(), true, true, true, false, false, "real"),
        new("sizeOver", "N-BSH-SIZE-OVER", "成品超 100", ["error"], ["error"], ["S"], Array.Empty<string>(), "dim", "sum", ["dim/flange", "dim/body"], ["flange.outerDiameter", "body.totalLength"], true, false, false, false, false, "real"),
        new("sleeveNone", "N-BSH-SLEEVE-NONE", "套筒段非正", ["error"], Array.Empty<string>(), ["G"], ["g.lb"], "dim", "flange", ["dim/flange"], ["flange.thickness", "body.totalLength"], false, false, false, false, false, "real"),
        new("srcMissing", "N-BSH-SRC-MISSING", "来源未记录", ["error"], Array.Empty<string>(), ["G"], Array.Empty<string>(), "dim", "src", ["dim/src"], ["source.kind"], true, false, false, false, false, "real"),
        new("srcModel", "N-BSH-SRC-MODEL", "只知道型号", ["error"], Array.Empty<string>(), ["G"], Array.Empty<string>(), "dim", "src", ["dim/src"], ["source.kind"], true, false, false, false, false, "real"),
        new("stopBack", "N-BSH-STOP-BACK", "背面接触（非工作肩面）", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "stop", ["fit/mount"], ["mountRef.faceZ"], true, true, false, false, false, "real"),
        new("stopGap", "N-BSH-STOP-GAP", "止挡未接触", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "stop", ["fit/mount"], ["mountRef.faceZ"], true, true, false, false, false, "real"),
        new("stopNarrow", "N-BSH-STOP-NARROW", "支承环带过窄", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "stop", ["fit/mount"], ["mountRef.supportOuterDiameter"], true, true, false, false, false, "real"),
        new("stopNoRing", "N-BSH-STOP-NO-RING", "不与支承环相交", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "stop", ["dim/flange"], ["flange.outerDiameter"], true, true, false, false, false, "real"),
        new("stopOk", "N-BSH-STOP-OK", "单向定位", ["info"], ["info"], ["F"], Array.Empty<string>(), "fit", "stop", ["fit/mount"], ["mountRef.faceZ"], false, false, false, false, false, "real"),
        new("stopPen", "N-BSH-STOP-PEN", "法兰与孔座材料穿透", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "stop", ["fit/mount"], ["mountRef.faceZ"], true, true, false, false, false, "real"),
        new("stopScope", "N-BSH-STOP-SCOPE", "止挡范围", ["info"], ["info"], ["F"], Array.Empty<string>(), "fit", "stop", ["fit/stop"], Array.Empty<string>(), false, false, false, true, false, "real"),
        new("stopShapeOnly", "N-BSH-STOP-SHAPE-ONLY", "只有肩面", ["info"], Array.Empty<string>(), ["F"], Array.Empty<string>(), "fit", "stop", ["fit/stop"], Array.Empty<string>(), false, false, false, true, false, "real"),
        new("stopUnk", "N-BSH-STOP-UNK", "止挡未确认", ["warn"], ["error"], ["F"], Array.Empty<string>(), "fit", "stop", ["fit/stop"], Array.Empty<string>(), true, true, true, false, false, "real"),
        new("straightShort", "N-BSH-STRAIGHT-SHORT", "直孔段不足", ["error"], Array.Empty<string>(), ["G"], ["g.str"], "dim", "chamfer", ["dim/chamfer"], ["bore.chamferEnd", "bore.chamferStart", "body.totalLength"], true, false, false, false, false, "real"),
        new("structBad", "N-BSH-STRUCT-BAD", "结构不支持", ["error"], Array.Empty<string>(), ["G"], Array.Empty<string>(), "dim", "style", ["dim/style"], ["structure"], true, false, false, false, false, "real"),
        new("wallOk", "N-BSH-WALL-OK", "", ["info"], ["info"], ["G"], ["g.wall"], "dim", "body", ["dim/body"], Array.Empty<string>(), false, false, false, false, false, "real"),
        new("wallThin", "N-BSH-WALL-THIN", "径向材料不足", ["error"], Array.Empty<string>(), ["G"], ["g.wall"], "dim", "body", ["dim/body", "dim/chamfer"], ["body.outerDiameter", "bore.diameterDelta", "bore.chamferStart", "bore.chamferEnd"], true, false, false, false, false, "real")
    };

    /// <summary>
    /// Keyed by Code; a duplicate code throws during type initialization, and this field must stay
    /// below Issues for the same textual-order reason as FieldMap.
    /// </summary>
    private static readonly Dictionary<string, BushingIssueSpec> IssueMap =
        Issues.ToDictionary(i => i.Code, i => i, StringComparer.Ordinal);

    /// <summary>
    /// A null or unknown code returns null.
    /// </summary>
    public static BushingIssueSpec? Issue(string? code) =>
        code is not null && IssueMap.TryGetValue(code, out var i) ? i : null;
    /// <summary>
    /// e.g. wallThin gives N-BSH-WALL-THIN; an unknown code gives null.
    /// </summary>
    public static string? NativeCode(string? code) => Issue(code)?.NativeCode;
    /// <summary>
    /// The reverse lookup scans Issues in order and returns the Code of the first row whose
    /// NativeCode matches, or null.
    /// </summary>
    public static string? PrototypeCode(string? nativeCode) => nativeCode is null ? null
        : Issues.FirstOrDefault(i => i.NativeCode == nativeCode)?.Code;

    /// <summary>
    /// A numeric field's place wins over the issue's: a wallThin issue reported with field
    /// body.outerDiameter lands on that field's tab and group. Without a numeric field (null, or a
    /// key such as output.pose) the issue row decides, and an unknown code lands on out/status.
    /// </summary>
    public static (string Tab, string Group) LocationOf(string? code, string? field)
    {
        // The default of the nullable tuple is null, so a null field goes straight to the issue
        // lookup.
        var place = field is null ? default : FieldPlace(field);
        if (place is { } known) return known;
        var issue = Issue(code);
        return issue is null ? ("out", "status") : (issue.Tab, issue.Group);
    }

    /// <summary>不可由参数输入触发的检查项的排除理由。</summary>
    public static string UntriggerableReason(string? code) => code switch
    {
        "memberMissing" =>
            "E02 核心没有任何发出 memberMissing 的代码，只在 CODE_LOC 定位表里留有一行" +
            "（E01 外壳的成员缺失定位；E02 恒为单成员 bushing）",
        "memberOver" =>
            "打印件包络恒包含在成品包络里（轴套总计入成品），同一轴超过 100 时先报 sizeOver，" +
            "memberOver 按同轴去重不再报；E02 只有一个打印成员，参数输入走不到这一分支" +
            "（防御性，原生照原语义保留并以单测夹具覆盖）",
        _ => "",
    };

    // ── 输出姿态（方向一律从矩阵算出） ──
    public const string EditPoseId = "edit";
    public const string RecommendedPoseId = "up";
    /// <summary>
    /// The row-major identity: the up pose leaves the model as generated.
    /// </summary>
    private static readonly double[] I3 = [1, 0, 0, 0, 1, 0, 0, 0, 1];
    /// <summary>
    /// A 180° rotation about X: Y and Z change sign, so the hole axis points down and element [8]
    /// is −1.
    /// </summary>
    private static readonly double[] Rx180 = [1, 0, 0, 0, -1, 0, 0, 0, -1];
    /// <summary>
    /// A 90° rotation about X: the local Z axis (third column) maps to (0, −1, 0), so the hole lies
    /// horizontal and element [8] is 0.
    /// </summary>
    private static readonly double[] Rx90 = [1, 0, 0, 0, 0, -1, 0, 1, 0];
    /// <summary>
    /// Exposes the same I3 array instance that the up pose uses.
    /// </summary>
    public static IReadOnlyList<double> IdentityMatrix => I3;
    /// <summary>
    /// Each pose pairs an id with its matrix; only up is flagged true, matching RecommendedPoseId.
    /// </summary>
    public static IReadOnlyList<BushingPose> Poses { get; } =
    [
        new(RecommendedPoseId, "轴线竖直（S01 端面／S02 法兰背面贴床）", I3, true),
        new("down", "轴线竖直翻转（S02 套筒端面贴床，法兰在上）", Rx180, false),
        new("side", "轴线水平（外圆线接触，需支撑）", Rx90, false)
    ];

    /// <summary>
    /// Same ids and order as Poses; output.pose uses this list as its choices.
    /// </summary>
    public static IReadOnlyList<string> PoseKeys { get; } = [RecommendedPoseId, "down", "side"];

    /// <summary>结构可用的命名姿态（两种结构相同）。</summary>
    public static IReadOnlyList<BushingPose> PosesOf(BushingStructure structure) => Poses;

    /// <summary>结构可用的姿态键。</summary>
    public static IReadOnlyList<string> PoseKeysOf(BushingStructure structure) => PoseKeys;

    /// <summary>
    /// Unknown or null ids fall back to Poses[0], the up pose.
    /// </summary>
    public static BushingPose PoseDef(string poseId) =>
        Poses.FirstOrDefault(p => p.Id == poseId) ?? Poses[0];

    /// <summary>
    /// Exact, case-sensitive membership in PoseKeys.
    /// </summary>
    public static bool IsPose(string? poseId) => poseId is not null && PoseKeys.Contains(poseId);

    /// <summary>
    /// DirectionEps is the horizontal threshold; the vertical test in DirectionOf uses its own
    /// literal of the same size.
    /// </summary>
    public const double DirectionEps = 1e-9;
    /// <summary>
    /// For a rotation, element [8] is the Z component of the transformed local Z axis, i.e. the
    /// cosine between the hole axis and world Z; taking its absolute value treats up and down
    /// alike.
    /// </summary>
    public static string? DirectionOf(IReadOnlyList<double> matrix)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        // Anything other than nine finite numbers yields null, which DirectionName shows as
        // unconfirmed.
        if (matrix.Count != 9 || matrix.Any(v => !double.IsFinite(v))) return null;
        var cos = Math.Abs(matrix[8]);
        // I3 and Rx180 give |±1| = 1, so V; Rx90 gives 0, so H at the next test.
        if (cos >= 1.0 - 1e-9) return "V";
        if (cos <= DirectionEps) return "H";
        // Otherwise the tilt angle in degrees is formatted by
        // CookieCutterParameterResolver.R(angle, 1) after a T; a 30° tilt about X gives cos ≈
        // 0.866, and acos turns it back into 30. Math.Min keeps the argument within the domain of
        // Acos.
        var angle = Math.Acos(Math.Min(1.0, cos)) * 180 / Math.PI;
        return "T" + CookieCutterParameterResolver.R(angle, 1);
    }

    /// <summary>
    /// V and H are fixed, "" and null mean unconfirmed, and any other string is read as a tilt with
    /// its first character (the T) dropped, so T30 shows 30°.
    /// </summary>
    public static string DirectionName(string? direction) => direction switch
    {
        "V" => "孔轴竖直",
        "H" => "孔轴水平",
        "" or null => "方向未确认",
        _ => "孔轴倾斜 " + direction[1..] + "°",
    };

    /// <summary>姿态对应的输出矩阵（编辑态为单位矩阵）。</summary>
    public static IReadOnlyList<double> OutputMatrix(string poseId) => poseId switch
    {
        EditPoseId => IdentityMatrix,
        _ => PoseDef(poseId).Matrix,
    };

    /// <summary>3×3 行主序矩阵乘法（<paramref name="a"/> × <paramref name="b"/>）。</summary>
    public static IReadOnlyList<double> MultiplyMatrix(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Inputs that are not 3×3 throw ArgumentException instead of being read out of range.
        if (a.Count != 9 || b.Count != 9) throw new ArgumentException("矩阵必须是 3×3 行主序 9 个数。");
        var result = new double[9];
        // Row-by-column product in row-major layout, result[r, c] = Σk a[r, k] · b[k, c]; e.g.
        // Rx90 × Rx90 equals Rx180.
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
                result[r * 3 + c] = a[r * 3] * b[c] + a[r * 3 + 1] * b[3 + c] + a[r * 3 + 2] * b[6 + c];
        // Returns a new array and modifies neither input.
        return result;
    }
}
