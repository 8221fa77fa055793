/*
 * Holds a fixed catalog of design series and the lookups built over it. CreateEntries builds one
 * read-only list through small factory helpers, each fixing the group, category and template id
 * for one kind of row. Entries keeps that list, and the preview sets and Filter read from it.
 * Preview ids come from two places: the ids the entries declare, and a comma-separated environment
 * variable that is parsed once and narrowed to the declared ones. CategoryId and GroupId turn
 * category labels and the group enum into short ids, and Filter narrows Entries by group id and by
 * case-insensitive search text.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.DesignTemplates;

/// <summary>
/// Static only: all state is fixed at type initialization, except the environment preview set,
/// which is filled on first use.
/// </summary>
public static class DesignSeriesCatalog
{
    public const string CoverPrefix = "series.";
    /// <summary>
    /// Category label given to every entry built by Open. CategoryId maps it to "text-signage", and
    /// because it is a const it can serve as a switch pattern there.
    /// </summary>
    private const string Home = "文字标识";
    /// <summary>
    /// Name of the process environment variable that holds a comma-separated list of template ids
    /// to treat as previews. It is read at most once, through EnvironmentPreview.
    /// </summary>
    public const string PreviewTemplatesVariable = "BRINELOR_DESKTOP_PREVIEW_TEMPLATES";
    public const string PreviewBadgeText = "预览（未开放）";
    /// <summary>声明为预览（未开放）的目录编号。</summary>
    public static IReadOnlySet<string> DeclaredPreviewTemplateIds =>
        Entries.Select(entry => entry.PreviewTemplateId).OfType<string>().ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The first access triggers the parse, and later accesses return the same set.
    /// </summary>
    public static IReadOnlySet<string> EnvironmentPreviewTemplateIds => EnvironmentPreview.Value;

    /// <summary>
    /// Lazy defers reading the environment until first access, so later changes to the variable are
    /// not seen. It also keeps the parse out of static initialization. The parse calls
    /// DeclaredPreviewTemplateIds and so reads Entries, which is assigned after this field because
    /// static initializers run in text order.
    /// </summary>
    private static readonly Lazy<IReadOnlySet<string>> EnvironmentPreview = new(() =>
        ParsePreviewTemplateIds(Environment.GetEnvironmentVariable(PreviewTemplatesVariable)));

    /// <summary>
    /// Turns a raw comma-separated string into the set of ids that some entry also declares as a
    /// preview. Unknown ids are dropped without error, and a null, empty or whitespace-only input
    /// gives an empty set. Ordinal comparison makes matching case-sensitive.
    /// </summary>
    public static IReadOnlySet<string> ParsePreviewTemplateIds(string? raw)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(raw)) return result;
        // DeclaredPreviewTemplateIds rebuilds its set from Entries on every access, so it is
        // fetched once here rather than once per token.
        var declared = DeclaredPreviewTemplateIds;
        // Trimming and removing empty pieces tolerate spacing and stray commas. For " x , ,x,y"
        // with only x declared, the pieces are x, x and y; the set keeps x once and discards y.
        foreach (var value in raw.Split(
            ',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (declared.Contains(value)) result.Add(value);
        return result;
    }

    /// <summary>
    /// Builds a Home-group row whose key and code are the same string and which carries no template
    /// id. It is the only helper that can set a cover.
    /// </summary>
    private static DesignSeriesEntry F(string code, string category, string name, string summary,
        string? cover = null, params string[] aliases) =>
        new(code, code, DesignSeriesGroup.Home, category, name, summary, null, cover, aliases);

    /// <summary>
    /// Builds a Home-group row in the Home category with a template id. Key and code are passed
    /// separately so two rows can share a code, as F02 and F02-QR do.
    /// </summary>
    private static DesignSeriesEntry Open(string key, string code, string name, string summary, string templateId,
        params string[] aliases) =>
        new(key, code, DesignSeriesGroup.Home, Home, name, summary, templateId, null, aliases);

    /// <summary>
    /// Builds an engineering row with no series code: the template id doubles as the key, the
    /// category label doubles as the summary, and no aliases are given.
    /// </summary>
    private static DesignSeriesEntry Legacy(string templateId, string category, string name) =>
        new(templateId, null, DesignSeriesGroup.Engineering, category, name, category, templateId, null, null);

    /// <summary>
    /// Builds an engineering row with no template id. Rows that need one set it afterwards with a
    /// with expression, as E01 to E03 do.
    /// </summary>
    private static DesignSeriesEntry E(string code, string name, string summary) =>
        new(code, code, DesignSeriesGroup.Engineering, "工程零件", name, summary, null, null, null);
    /// <summary>
    /// Builds a Fixture-group row with no template id, filed under the category that CategoryId
    /// maps to "fixtures".
    /// </summary>
    private static DesignSeriesEntry J(string code, string name, string summary) =>
        new(code, code, DesignSeriesGroup.Fixture, "工装工具", name, summary, null, null, null);

    /// <summary>
    /// Rows run from the home series F01 to F34, then the engineering series E01 to E25 followed by
    /// the legacy template rows, then fixtures J01 to J12; Filter keeps this order. From F05 on,
    /// rows call the full constructor directly, with arguments in the order key, code, group,
    /// category, name, summary, template id, cover and aliases. Their alias lists are copied by
    /// spread from each template definition's FamilyAliases.
    /// </summary>
    private static IReadOnlyList<DesignSeriesEntry> CreateEntries() =>
    [
        Open("F01", "F01", "姓名挂牌／钥匙挂牌", "8 种外形、凸字与图案、挂孔或挂耳、四种边框", "text-signage.name-tag",
            "钥匙挂牌", "钥匙牌", "姓名牌", "名字牌", "挂牌"),
        Open("F02", "F02", "桌面铭牌／二维码立牌", "一体、插片、三角；内容型文字/二维码", "text-signage.desk-sign", "桌面铭牌", "铭牌", "台牌"),
        Open("F02-QR", "F02", "二维码立牌", "F02 二维码用途：码区与静区、三结构", "text-signage.qr-stand", "二维码", "QR", "网址", "Wi-Fi"),
        Open("F03", "F03", "门牌与房间标识", "原6外形加扇饰复古/阶梯票券、门把牌", "text-signage.door-sign", "门牌", "房间标识", "门把牌"),
        Open("F04", "F04", "收纳标签与标签夹", "贴附、挂孔、插片、卡边", "text-signage.storage-label", "收纳标签", "标签夹", "插片座",
            "纸卡"),
        new("F05", "F05", DesignSeriesGroup.Home, "收纳整理", "分格收纳盒", "单格、等分、纵横格、不等宽、斜口盘",
            "containers.storage-box", null, ["收纳盒", "分格盒", "开放收纳盒", "整理盒", "抽屉分格",
                "零件盒", "零件盘", "格子盒", "螺丝盒", "桌面收纳", "storage box", "organizer", "drawer"]),
        new("F06", "F06", DesignSeriesGroup.Home, "收纳整理", "桌面托盘", "钥匙浅盘、圆角盘、分区盘",
            "containers.desk-tray", null, ["托盘", "钥匙盘", "浅盘", "首饰盘", "分区盘", "零钱盘", "小物盘",
                "tray", "key tray", "dish"]),
        new("F07", "F07", DesignSeriesGroup.Home, "收纳整理", "笔筒与多格文具架", "圆形、椭圆、多格、前低后高",
            "containers.pen-holder", null, ["笔筒", "文具架", "文具收纳", "多格笔筒", "阶梯文具架", "笔架",
                "收纳筒", "pen holder", "pencil cup", "stationery organizer"]),
        new("F08", "F08", DesignSeriesGroup.Home, "收纳整理", "带盖收纳盒与罐／礼品盒", "五礼品外形、允许盖型、祝福/低浮雕装饰",
            "containers.lidded-box", null, [.. LiddedBoxTemplateDefinition.FamilyAliases]),
        new("F09", "F09", DesignSeriesGroup.Home, "支架理线", "手机与平板支架", "轻量三角、双侧支撑、两片插接",
            "stands-holders.device-stand", null, [.. DeviceStandTemplateDefinition.FamilyAliases]),
        new("F10", "F10", DesignSeriesGroup.Home, "支架理线", "线缆固定夹", "等孔径、混合孔径、粘贴、螺钉",
            "stands-holders.cable-organizer", null, [.. CableOrganizerTemplateDefinition.FamilyAliases]),
        new("F11", "F11", DesignSeriesGroup.Home, "支架理线", "线材绕线器", "双耳、卡片、十字、绕线盘",
            "stands-holders.cable-winder", null, [.. CableWinderTemplateDefinition.FamilyAliases]),
        new("F12", "F12", DesignSeriesGroup.Home, "支架理线", "耳机支架", "桌面、桌边、壁挂",
            "stands-holders.headphone-stand", null, [.. HeadphoneStandTemplateDefinition.FamilyAliases]),
        new("F13", "F13", DesignSeriesGroup.Home, "厨房卫浴", "沥水皂盒", "斜排水、格栅+托盘、可拆双层",
            "kitchen-bath.soap-dish", null, [.. SoapDishTemplateDefinition.FamilyAliases]),
        new("F14", "F14", DesignSeriesGroup.Home, "厨房卫浴", "海绵收纳架", "台面沥水、挂边、安装孔",
            "kitchen-bath.sponge-rack", null, [.. SpongeRackTemplateDefinition.FamilyAliases]),
        new("F15", "F15", DesignSeriesGroup.Home, "厨房卫浴", "牙刷收纳架", "立式孔架、分隔架、可拆底盘",
            "kitchen-bath.toothbrush-rack", null, [.. ToothbrushRackTemplateDefinition.FamilyAliases]),
        new("F16", "F16", DesignSeriesGroup.Home, "厨房卫浴", "袋口夹", "插杆式、滑动夹、弹性夹设计候选",
            "kitchen-bath.bag-clip", null, [.. BagClipTemplateDefinition.FamilyAliases]),
        new("F17", "F17", DesignSeriesGroup.Home, "家居配件", "轻物挂钩", "粘贴底座、螺钉固定、板边挂钩",
            "home-hardware.light-hook", null, [.. LightHookTemplateDefinition.FamilyAliases]),
        new("F18", "F18", DesignSeriesGroup.Home, "家居配件", "家具旋钮与拉手", "圆钮、花瓣钮、双孔拉手",
            "home-hardware.furniture-knob-pull", null, [.. KnobPullTemplateDefinition.FamilyAliases]),
        new("F19", "F19", DesignSeriesGroup.Home, "家居配件", "端盖与保护帽", "圆管、方管、外套式、内塞式",
            "home-hardware.tube-end-cap", null, [.. TubeCapTemplateDefinition.FamilyAliases]),
        new("F20", "F20", DesignSeriesGroup.Home, "家居配件", "轻载垫块与找平楔", "平垫、斜楔、带防滑槽",
            "home-hardware.shim-wedge", null, [.. ShimWedgeTemplateDefinition.FamilyAliases]),
        new("F21", "F21", DesignSeriesGroup.Home, "花草园艺", "植物标签", "直插、箭头、可换插片",
            "garden.plant-label", null, [.. PlantLabelTemplateDefinition.FamilyAliases]),
        new("F22", "F22", DesignSeriesGroup.Home, "花草园艺", "花盆与底托", "直筒、锥形、方盆、独立托盘",
            "garden.planter", null, [.. PlanterTemplateDefinition.FamilyAliases]),
        new("F23", "F23", DesignSeriesGroup.Home, "花草园艺", "植物支撑夹", "环形、双孔、固定绑带孔式",
            "garden.plant-clip", null, [.. PlantClipTemplateDefinition.FamilyAliases]),
        new("F24", "F24", DesignSeriesGroup.Home, "花草园艺", "插花定位盘", "圆形、方形、均布孔、分区孔",
            "garden.flower-frog", null, [.. FlowerFrogTemplateDefinition.FamilyAliases]),
        new("F25", "F25", DesignSeriesGroup.Home, "装饰展示", "完整相框", "桌面、壁挂、插片式",
            "decor.picture-frame", null, [.. PictureFrameTemplateDefinition.FamilyAliases]),
        new("F26", "F26", DesignSeriesGroup.Home, "装饰展示", "节日与个性挂件", "镂空、实心、姓名、节日主题",
            "decor.holiday-pendant", null, [.. HolidayPendantTemplateDefinition.FamilyAliases]),
        new("F27", "F27", DesignSeriesGroup.Home, "装饰展示", "图案杯垫", "圆形、方形、浅槽、图案边框",
            "decor.pattern-coaster", null, [.. PatternCoasterTemplateDefinition.FamilyAliases]),
        new("F28", "F28", DesignSeriesGroup.Home, "装饰展示", "照片纪念牌与灯片", "浮雕牌、平面灯片、配框/底座",
            "decor.photo-plaque", null, [.. PhotoPlaqueTemplateDefinition.FamilyAliases]),
        new("F29", "F29", DesignSeriesGroup.Home, "手作模具", "饼干切模与压印器", "外切、分体压印；既有/仅外框/内图自绘/全自绘",
            "craft.cookie-cutter-stamp", null, [.. CookieCutterTemplateDefinition.FamilyAliases]),
        new("F30", "F30", DesignSeriesGroup.Home, "手作模具", "手工印章", "图形、文字、边框、带手柄",
            "craft.hand-stamp", null, [.. HandStampTemplateDefinition.FamilyAliases]),
        new("F31", "F31", DesignSeriesGroup.Home, "手作模具", "描画模板", "字母、数字、轮廓图案、定位孔",
            "craft.stencil", null, [.. StencilTemplateDefinition.FamilyAliases]),
        new("F32", "F32", DesignSeriesGroup.Home, "手作模具", "压纹板与纹理滚轮", "平面纹理板、重复图案、手柄滚轮",
            "craft.emboss-tool", null, [.. EmbossToolTemplateDefinition.FamilyAliases]),
        new("F33", "F33", DesignSeriesGroup.Home, "厨房卫浴", "个性餐巾环", "素环/云朵/花形/票券牌头；圆/椭圆孔",
            "kitchen-bath.napkin-ring", null, [.. NapkinRingTemplateDefinition.FamilyAliases]),
        new("F34", "F34", DesignSeriesGroup.Home, "装饰展示", "个性书签", "薄片/牌头插片/U槽夹页",
            "decor.bookmark", null, [.. BookmarkTemplateDefinition.FamilyAliases]),
        E("E01", "轴承座", "立式、法兰、分体") with
        {
            TemplateId = "engineering-parts.bearing-housing"
        },
        E("E02", "衬套与带肩轴套", "直套、法兰套") with
        {
            TemplateId = "engineering-parts.bushing"
        },
        E("E03", "分体轴环/限位环", "单开口、两半式") with
        {
            TemplateId = "engineering-parts.split-collar"
        },
        E("E04", "刚性联轴器", "一体双孔、分体夹紧"), E("E05", "阶梯轴与销轴", "圆轴、肩轴、带止挡销"),
        E("E06", "步进/直流电机安装座", "平板、角式、可调槽"), E("E07", "舵机安装框与支座", "单框、双侧支承"),
        E("E08", "型材框架连接件", "内插、端接、三通"), E("E09", "安装转接板", "两组孔系、圆周孔、长槽"),
        E("E10", "销轴铰链套件", "两片/多节、可拆销"),
        E("E11", "直线轴承座与滑块载体", "圆轴轴承座、标准滑块转接载体"), E("E12", "PCB/电子模块外壳", "底壳+盖、支柱、接口开窗"),
        E("E13", "分体穿线护口与压线座", "板孔穿线、两半压线"), E("E14", "风扇安装框与格栅", "单框、转接框、格栅"),
        E("E15", "风道转接头与法兰", "圆圆、方圆、偏心"), E("E16", "T槽滑块与螺母载体", "滑入式、端装式"),
        E("E17", "同步带轮", "直孔/轮毂/挡边"), E("E18", "惰轮与张紧器套件", "光轮、轴承轮、滑槽张紧"),
        E("E19", "内齿圈", "标准内齿、带安装边"), E("E20", "行星齿轮机构套件", "单级太阳轮/行星轮/内圈/行星架"),
        E("E21", "直齿锥齿轮对", "相交轴；齿数、模数约定、轴交角"), E("E22", "蜗杆蜗轮副", "指定正交结构；头数、齿数、旋向"),
        E("E23", "盘形凸轮与从动件", "受控升停回运动；滚子/平底型"), E("E24", "梯形丝杆与配套螺母", "指定牙型族、单/多头"),
        E("E25", "滚子链链轮", "单排、轮毂/安装盘"),
        Legacy("fastener-interfaces.through-hole-block", "孔位试块", "通孔块"),
        Legacy("fastener-interfaces.metric-clearance-hole", "孔位试块", "螺栓间隙孔"),
        Legacy("fastener-interfaces.countersink-hole", "孔位试块", "沉头孔块"),
        Legacy("fastener-interfaces.counterbore-hole", "孔位试块", "圆柱沉孔块"),
        Legacy("fastener-interfaces.captive-nut-trap", "嵌件接口", "六角螺母陷阱"),
        Legacy("fastener-interfaces.heat-set-insert-boss", "嵌件接口", "热熔铜螺母柱"),
        Legacy("fastener-interfaces.self-tapping-boss", "安装柱", "自攻螺丝柱"),
        Legacy("fastener-interfaces.round-standoff", "隔离垫片", "圆形隔离柱"),
        Legacy("fastener-interfaces.hex-standoff", "隔离垫片", "六角隔离柱"),
        Legacy("fastener-interfaces.flat-washer", "隔离垫片", "平垫片"),
        Legacy("fastener-interfaces.l-bracket", "安装结构", "L 形安装角码"),
        Legacy("fastener-interfaces.panel-clip", "安装结构", "面板卡扣与线缆夹"),
        Legacy("threads.metric-rod", "螺纹", "公制外螺纹杆"),
        Legacy("threads.metric-bolt", "螺纹", "公制六角螺栓"), Legacy("threads.metric-nut", "螺纹", "公制六角螺母"),
        Legacy("threads.unified-rod", "螺纹", "UNC/UNF 外螺纹杆"),
        Legacy("threads.unified-bolt", "螺纹", "UNC/UNF 六角螺栓"),
        Legacy("threads.unified-nut", "螺纹", "UNC/UNF 六角螺母"), Legacy("threads.hand-knob", "手拧旋钮", "螺纹手拧旋钮"),
        Legacy("threads.printable-bottle-neck", "打印适配瓶口", "可打印瓶口与盖"),
        Legacy("gears.involute-spur", "齿轮传动", "渐开线直齿轮"), Legacy("gears.matching-rack", "齿轮传动", "匹配齿条"),
        Legacy("gears.gear-pair", "齿轮传动", "渐开线齿轮对"),
        J("J01", "孔轴配合试片", "名义直径、孔/轴补偿序列、步长、标记"),
        J("J02", "螺纹配合试片", "牙型/规格、内外牙补偿序列、有效旋合长"),
        J("J03", "轴承/热熔嵌件安装试片", "嵌件实际外形、多档座孔/锥度、标记"),
        J("J04", "钻孔/木榫孔导向夹具", "工件厚、边距、孔距、导套、靠边基准"),
        J("J05", "圆料/板边找中心工具", "V形/对称靠边结构、划线槽"),
        J("J06", "角度定位尺与装配角块", "单角/多角片、角度、边长、标记"),
        J("J07", "圆弧半径比对规", "内/外圆弧、半径序列、标记、串联孔"),
        J("J08", "等距划线与轮廓描线器", "偏移距、导向边/滚轮、笔径、锁紧"),
        J("J09", "定制软钳口与定位窝", "圆/方/型材轮廓、接触余量、固定接口"),
        J("J10", "直角粘接与轻装配夹具", "工件厚、两基准面、压紧点、溢胶避让"),
        J("J11", "批头/锉刀等手工具手柄", "金属柄形状/深度、手柄轮廓、挡肩、锁紧"),
        J("J12", "螺钉长度与牙距比对规", "公/英制牙距、长度基准、沉头/非沉头")
    ];

    /// <summary>
    /// Written out by hand rather than derived from Entries, so a template id set on a new entry is
    /// not in this set until it is listed here. It holds every template id given by Open or by the
    /// direct constructor rows, plus the three engineering ids set with with. The Legacy template
    /// ids are not in it.
    /// </summary>
    public static IReadOnlySet<string> OpenTemplateIds { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "text-signage.name-tag", "text-signage.desk-sign", "text-signage.qr-stand", "text-signage.door-sign",
        "text-signage.storage-label", "containers.storage-box", "containers.desk-tray", "containers.pen-holder",
        "containers.lidded-box", "stands-holders.device-stand", "stands-holders.cable-organizer",
        "stands-holders.cable-winder", "stands-holders.headphone-stand", "kitchen-bath.soap-dish",
        "kitchen-bath.sponge-rack", "kitchen-bath.toothbrush-rack", "kitchen-bath.bag-clip",
        "home-hardware.light-hook", "home-hardware.furniture-knob-pull", "home-hardware.tube-end-cap",
        "home-hardware.shim-wedge", "garden.plant-label", "garden.planter", "garden.plant-clip", "garden.flower-frog",
        "decor.picture-frame", "decor.holiday-pendant", "decor.pattern-coaster", "decor.photo-plaque",
        "craft.cookie-cutter-stamp", "craft.hand-stamp", "craft.stencil", "craft.emboss-tool",
        "kitchen-bath.napkin-ring", "decor.bookmark",
        "engineering-parts.bearing-housing", "engineering-parts.bushing", "engineering-parts.split-collar"
    };

    /// <summary>
    /// Maps a category label to a short ASCII id. Every label used in the list has a case,
    /// including the E rows' label, which maps to "engineering-parts". Any other label gives null,
    /// so callers must handle a missing id.
    /// </summary>
    public static string? CategoryId(string category) => category switch
    {
        Home => "text-signage", "收纳整理" => "storage", "支架理线" => "stands-cables", "厨房卫浴" => "kitchen-bath",
        "家居配件" => "home-hardware", "花草园艺" => "garden", "装饰展示" => "decor", "手作模具" => "craft-molds",
        "孔位试块" => "hole-tests", "嵌件接口" => "insert-interfaces", "安装柱" => "bosses",
        "隔离垫片" => "standoffs-washers", "安装结构" => "mounting", "螺纹" => "threads", "手拧旋钮" => "hand-knobs",
        "打印适配瓶口" => "bottle-necks", "齿轮传动" => "gears", "工程零件" => "engineering-parts",
        "工装工具" => "fixtures", _ => null
    };

    /// <summary>
    /// Engineering and Fixture get their own ids, and every other enum value, Home included, falls
    /// through to "home".
    /// </summary>
    public static string GroupId(DesignSeriesGroup group) => group switch
    {
        DesignSeriesGroup.Engineering => "engineering", DesignSeriesGroup.Fixture => "fixture", _ => "home"
    };

    /// <summary>
    /// Returns a new array, in Entries order, of the rows that pass both filters. The optional
    /// callback lets a caller match on extra text that is not in SearchText.
    /// </summary>
    public static IReadOnlyList<DesignSeriesEntry> Filter(string? searchText, string? groupId,
        Func<DesignSeriesEntry, string>? additionalSearchText = null)
    {
        // A null search becomes empty, and trimming means a whitespace-only search also turns off
        // text filtering. A search of " Box " is matched as "Box".
        var search = searchText?.Trim() ?? string.Empty;
        IEnumerable<DesignSeriesEntry> result = Entries;
        // Null, blank or the literal "all" means every group. Any other value must equal the row's
        // GroupId exactly, case included.
        if (!string.IsNullOrWhiteSpace(groupId) && groupId != "all")
            result = result.Where(entry => entry.GroupId == groupId);
        // Text matches as a case-insensitive substring of SearchText or of the callback's text.
        // With no callback, ?. yields null and ?? false, so only SearchText counts.
        if (search.Length > 0)
            result = result.Where(entry => entry.SearchText.Contains(search, StringComparison.OrdinalIgnoreCase)
                                           || (additionalSearchText?.Invoke(entry).Contains(search,
                                               StringComparison.OrdinalIgnoreCase) ?? false));
        // The Where chains are lazy; ToArray runs them once, so the caller's result never re-runs
        // the callback when enumerated again.
        return result.ToArray();
    }

    /// <summary>
    /// Built once at type initialization and shared by Filter and the preview sets. Its initializer
    /// runs after those of EnvironmentPreview and OpenTemplateIds because static initializers run
    /// in text order.
    /// </summary>
    public static IReadOnlyList<DesignSeriesEntry> Entries { get; } = CreateEntries();
}
