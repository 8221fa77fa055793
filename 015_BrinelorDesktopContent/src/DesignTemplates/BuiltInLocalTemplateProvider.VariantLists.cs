/*
 * Builds the catalogue's multi-variant template lists by copying a base
 * ParametricTemplateDefinition once per table row with a C# `with` expression, which overrides the
 * Id, display-name and description keys, categories, tags and accent token while keeping every
 * other member of the base definition. Each Id is the family prefix plus a dot plus the row's
 * alias or key, so rows sharing a base differ mainly in Id, names and tags. Select keeps table
 * order, so each list lists variants in row order. DeskPlateVariants and TubeCapVariants are
 * expression-bodied properties that rebuild their arrays on every read; the other lists are static
 * readonly fields built once during type initialization.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.DesignTemplates;

/// <summary>
/// Brinelor CAD 的本地参数化设计模板目录。
/// </summary>
public sealed partial class BuiltInLocalTemplateProvider : IDesignTemplateProvider
{
    #region 多 variant 模板（B1+）

    /// <summary>桌面牌与二维码立牌系列：按预设派生的 variant 列表。</summary>
    private static IReadOnlyList<ParametricTemplateDefinition> DeskPlateVariants => new (string Alias, string Size, string DisplayName, string Description, bool IsQrStand)[]
    {
        ("我不惹事但也不怂", "136 × 44 × 12 mm", "桌面牌", "script lettering style, 136 × 44 × 12 mm", false),
        ("第一", "120 × 44 × 12 mm", "排第一名", "big font Chinese, 120 × 44 × 12 mm", false),
        ("马屎", "72 × 30 × 12 mm", "？？？", "monospace Chinese, 72 × 30 × 12 mm", false),
        ("PhD", "120 × 30 × 12 mm", "学位牌", "serif Roman numerals, 120 × 30 × 12 mm", false),
        ("Be yourself", "136 × 44 × 12 mm", "鼓励座右铭", "English italic cursive calligraphy, 136 × 44 × 12 mm", false),
        ("研究生宿舍注意事项以及准则和守则", "300 × 30 × 12 mm", "细长条告示", "长文本 ≤120 mm 单行截断, 300 × 30 × 12 mm", false),
        ("雷霆之力", "160 × 52 × 12 mm", "网红桌冲牌", "table font + Chinese rounded, 160 × 52 × 12 mm", false),
        ("高聚合低偶合", "80 × 44 × 12 mm", "软件架构老哥", "锁边高聚合残留黑框测试, 80 × 44 × 12 mm", false),
        ("新来的同事", "110 × 33 × 12 mm", "入职前三日", "新人心急入职装饰, 110 × 33 × 12 mm", false),
        ("品牌销售专员", "140 × 46 × 12 mm", "工牌", "双行 Chinese+English 职位机构, 140 × 46 × 12 mm", false),
        ("技术支持中心", "160 × 52 × 12 mm", "售后服务牌", "双行中英文公司名, 160 × 52 × 12 mm", false),
        ("饺子是发面的", "180 × 36 × 12 mm", "冷知识台牌", "英文双行过曝黑框, 180 × 36 × 12 mm", false),
    }.Select(entry => ((entry.IsQrStand ? QrStandCard : DeskPlateTemplateDefinition.Definition) with
    {
        Id = $"{(entry.IsQrStand ? QrStandId : "text-signage.desk-sign")}.{entry.Alias}",
        DisplayNameKey = $"literal:{entry.DisplayName}",
        DescriptionKey = $"literal:{entry.Description}",
        Tags = [.. (entry.IsQrStand ? QrStandCard.Tags : DeskPlateTemplateDefinition.Definition.Tags), entry.Alias],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>
    /// Copies DoorSignTemplateDefinition.Definition once per row, in row order. The alias becomes
    /// the Id suffix: the "PhD" row yields "text-signage.door-sign.PhD". Tags are DoorSignAliases
    /// followed by the alias. The display name and description are the row's text behind a
    /// "literal:" prefix. The sizes inside each description are plain text; nothing here parses
    /// them into parameters. Categories are replaced with exactly "text-signage" and "lifestyle".
    /// Ids stay distinct only while aliases are, since nothing here checks for duplicates.
    /// </summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_doorSignVariants = (new (string Alias, string DisplayName, string Description)[]
    {
        ("我不惹事但也不怂", "桌面牌", "script lettering style, 139.5 × 28.1 × 9.5 mm"),
        ("马屎", "？？？", "monospace Chinese, 44.1 × 28.1 × 9.5 mm"),
        ("PhD", "学位牌", "serif Roman numerals, 76.1 × 28.1 × 9.5 mm"),
        ("研究生宿舍注意事项以及准则和守则", "细长条告示", "长文本 ≤120 mm 单行截断, 255.1 × 28.1 × 9.5 mm"),
        ("雷霆之力", "网红桌冲牌", "table font + Chinese rounded, 101.1 × 28.1 × 9.5 mm"),
        ("高聚合低偶合", "软件架构老哥", "锁边高聚合残留黑框测试, 44.1 × 28.1 × 9.5 mm"),
        ("新来的同事", "入职前三日", "新人心急入职装饰, 62.1 × 46.1 × 9.5 mm"),
        ("品牌销售专员", "工牌", "双行 Chinese+English 职位机构, 93.1 × 46.1 × 9.5 mm"),
        ("技术支持中心", "售后服务牌", "双行中英文公司名, 85.1 × 46.1 × 9.5 mm"),
        ("饺子是发面的", "冷知识台牌", "英文双行过曝黑框, 258.1 × 28.1 × 9.5 mm"),
    }).Select(entry => (DoorSignTemplateDefinition.Definition with
    {
        Id = $"text-signage.door-sign.{entry.Alias}",
        DisplayNameKey = $"literal:{entry.DisplayName}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["text-signage", "lifestyle"],
        Tags = [.. DoorSignAliases, entry.Alias],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>
    /// In every row, Key and Preset hold the same string. Key feeds the Id and the last tag; for
    /// example, "narrow" becomes "text-signage.storage-label.narrow". Preset goes through
    /// StorageLabelTemplateDefinition.PresetName to get the display text. The "plate-a3" and
    /// "large" rows carry the same size text but keep separate Ids because their keys differ. Tags
    /// are StorageLabelAliases plus the key. Each variant gets the three categories listed here in
    /// place of the base definition's categories.
    /// </summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_storageLabelVariants = (new (string Key, string Preset, string Description)[]
    {
        ("plate-a3", "plate-a3", "300 × 52 × 5.8 mm"),
        ("small", "small", "150 × 52 × 5.8 mm"),
        ("medium", "medium", "200 × 52 × 5.8 mm"),
        ("large", "large", "300 × 52 × 5.8 mm"),
        ("narrow", "narrow", "200 × 16 × 5.8 mm"),
        ("square", "square", "80 × 80 × 5.8 mm"),
    }).Select(entry => (StorageLabelTemplateDefinition.Definition with
    {
        Id = $"text-signage.storage-label.{entry.Key}",
        DisplayNameKey = $"literal:{StorageLabelTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["text-signage", "containers", "lifestyle"],
        Tags = [.. StorageLabelAliases, entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>
    /// Here Key is the sample name and becomes the Id suffix, so "张三丰" gives
    /// "text-signage.name-tag.张三丰". Preset, not Key, is passed to
    /// NameplateTemplateDefinition.PresetName for the display name. Tags start with the three fixed
    /// labels, then the Keywords string split on single spaces, then Key. For example, "Chinese
    /// single-line bold" adds "Chinese", "single-line" and "bold". Split(' ') keeps empty pieces,
    /// so doubled spaces in Keywords would add empty tags. Categories are narrowed to
    /// "text-signage" alone.
    /// </summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_nameTagVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        ("子轩", "四字", "", "English double-line pinyin"),
        ("张三丰", "三字", "宋体", "Chinese single-line bold"),
        ("朝朝", "二字对称", "", "Chinese single-line bold"),
        ("Ivy S.", "中英", "", "monospace Latin grams mix"),
        ("时有", "二字楷体", "楷体", "KaiTi Chinese regular logo"),
        ("Hello", "英文单行", "Poster", "Frankruhl Poster logo"),
    }).Select(entry => (NameplateTemplateDefinition.Definition with
    {
        Id = $"text-signage.name-tag.{entry.Key}",
        DisplayNameKey = $"literal:{NameplateTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["text-signage"],
        Tags = ["姓名挂牌", "姓名牌", "挂牌", .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    #endregion

    #region 收纳类 (Containers)

    /// <summary>收纳盒 StorageBox 系列：4 标准收纳尺寸派生。</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_storageBoxVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (StorageBoxTemplateDefinition.PresetSmall, StorageBoxTemplateDefinition.PresetSmall, "70 × 50 × 55 mm", StorageBoxTemplateDefinition.PresetSmall),
        (StorageBoxTemplateDefinition.PresetTallThin, StorageBoxTemplateDefinition.PresetTallThin, "40 × 150 × 50 mm", "主卧文具盒"),
        (StorageBoxTemplateDefinition.PresetMedium, StorageBoxTemplateDefinition.PresetMedium, "131 × 100 × 84 mm", StorageBoxTemplateDefinition.PresetMedium),
        (StorageBoxTemplateDefinition.PresetStacking, StorageBoxTemplateDefinition.PresetStacking, "293 × 50.4 × 56 mm", "挂墙叠加双盒"),
    }).Select(entry => (StorageBoxTemplateDefinition.Definition with
    {
        Id = $"containers.storage-box.{entry.Key}",
        DisplayNameKey = $"literal:{StorageBoxTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["containers", "lifestyle"],
        Tags = [.. StorageBoxAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>桌面收纳盘（DeskTray）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_deskTrayVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (DeskTrayTemplateDefinition.PresetCarry, DeskTrayTemplateDefinition.PresetCarry, "200 × 40 mm", "方便携带的小盒子"),
        (DeskTrayTemplateDefinition.PresetLarge, DeskTrayTemplateDefinition.PresetLarge, "160 × 36 mm", "大手机适配大托盘"),
        (DeskTrayTemplateDefinition.PresetMedium, DeskTrayTemplateDefinition.PresetMedium, "120 × 28 mm", "百搭经典款"),
        (DeskTrayTemplateDefinition.PresetSkinny, DeskTrayTemplateDefinition.PresetSkinny, "220 × 20 mm", "超薄 톈款"),
        (DeskTrayTemplateDefinition.PresetThree, DeskTrayTemplateDefinition.PresetThree, "167 × 34 mm", "大容量三格"),
    }).Select(entry => (DeskTrayTemplateDefinition.Definition with
    {
        Id = $"containers.desk-tray.{entry.Key}",
        DisplayNameKey = $"literal:{DeskTrayTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["containers", "lifestyle"],
        Tags = [.. DeskTrayAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>笔筒（PenHolder）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_penHolderVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (PenHolderTemplateDefinition.PresetMeridian, PenHolderTemplateDefinition.PresetMeridian, "120 × 120 × 95 mm", PenHolderTemplateDefinition.PresetMeridian),
        (PenHolderTemplateDefinition.PresetCompact, PenHolderTemplateDefinition.PresetCompact, "90 × 90 × 70 mm", PenHolderTemplateDefinition.PresetCompact),
        (PenHolderTemplateDefinition.PresetOfficeBallpointsOnly, PenHolderTemplateDefinition.PresetOfficeBallpointsOnly, "87 × 87 × 84 mm", "办公笔筒 桌兜笔筒 专用笔筒"),
        (PenHolderTemplateDefinition.PresetTapered, PenHolderTemplateDefinition.PresetTapered, "76 × 76 × 115 mm", PenHolderTemplateDefinition.PresetTapered),
        (PenHolderTemplateDefinition.PresetSlim, PenHolderTemplateDefinition.PresetSlim, "60 × 60 × 136 mm", PenHolderTemplateDefinition.PresetSlim),
        (PenHolderTemplateDefinition.PresetBulky, PenHolderTemplateDefinition.PresetBulky, "200 × 165 × 136 mm", PenHolderTemplateDefinition.PresetBulky),
    }).Select(entry => (PenHolderTemplateDefinition.Definition with
    {
        Id = $"containers.pen-holder.{entry.Key}",
        DisplayNameKey = $"literal:{PenHolderTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["containers", "lifestyle"],
        Tags = [.. PenHolderAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>翻盖盒（LiddedBox）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_liddedBoxVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (LiddedBoxTemplateDefinition.PresetClassic, LiddedBoxTemplateDefinition.PresetClassic, "17 × 17.9 × 17 mm", LiddedBoxTemplateDefinition.PresetClassic),
        (LiddedBoxTemplateDefinition.PresetMedium, LiddedBoxTemplateDefinition.PresetMedium, "30 × 22.9 × 33 mm", LiddedBoxTemplateDefinition.PresetMedium),
        (LiddedBoxTemplateDefinition.PresetLarge, LiddedBoxTemplateDefinition.PresetLarge, "37 × 23.9 × 32 mm", LiddedBoxTemplateDefinition.PresetLarge),
        (LiddedBoxTemplateDefinition.PresetTallSmall, LiddedBoxTemplateDefinition.PresetTallSmall, "23 × 15.9 × 31 mm", LiddedBoxTemplateDefinition.PresetTallSmall),
        (LiddedBoxTemplateDefinition.PresetSlimDrawer, LiddedBoxTemplateDefinition.PresetSlimDrawer, "47 × 12.9 × 32 mm", "违禁品盒"),
        (LiddedBoxTemplateDefinition.PresetLuxuryTallXL, LiddedBoxTemplateDefinition.PresetLuxuryTallXL, "60 × 30.9 × 70 mm", "高级高大盒"),
    }).Select(entry => (LiddedBoxTemplateDefinition.Definition with
    {
        Id = $"containers.lidded-box.{entry.Key}",
        DisplayNameKey = $"literal:{LiddedBoxTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["containers", "lifestyle"],
        Tags = [.. LiddedBoxAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    #endregion

    #region 收纳支架类 (Holders & Containers)

    /// <summary>设备收纳架（DeviceStand）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_deviceStandVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (DeviceStandTemplateDefinition.PresetClassic, DeviceStandTemplateDefinition.PresetClassic, "101 × 136 × 51 mm", DeviceStandTemplateDefinition.PresetClassic),
        (DeviceStandTemplateDefinition.PresetInductionCooker, DeviceStandTemplateDefinition.PresetInductionCooker, "101 × 100 × 191 mm", "移动电磁炉收纳架"),
        (DeviceStandTemplateDefinition.PresetManyShelves, DeviceStandTemplateDefinition.PresetManyShelves, "20 × 280 × 72 mm", DeviceStandTemplateDefinition.PresetManyShelves),
        (DeviceStandTemplateDefinition.PresetCoffee, DeviceStandTemplateDefinition.PresetCoffee, "101 × 93 × 151 mm", "咖啡高收纳架"),
        (DeviceStandTemplateDefinition.PresetFolding, DeviceStandTemplateDefinition.PresetFolding, "101 × 103 × 127 mm", DeviceStandTemplateDefinition.PresetFolding),
    }).Select(entry => (DeviceStandTemplateDefinition.Definition with
    {
        Id = $"stands-holders.device-stand.{entry.Key}",
        DisplayNameKey = $"literal:{DeviceStandTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["stands-holders", "lifestyle"],
        Tags = [.. DeviceStandAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>线材整理器（CableOrganizer）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_cableOrganizerVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (CableOrganizerTemplateDefinition.PresetClassic, CableOrganizerTemplateDefinition.PresetClassic, "15 × 57 × 52 mm", CableOrganizerTemplateDefinition.PresetClassic),
        (CableOrganizerTemplateDefinition.PresetSlim, CableOrganizerTemplateDefinition.PresetSlim, "15 × 36 × 52 mm", CableOrganizerTemplateDefinition.PresetSlim),
        (CableOrganizerTemplateDefinition.PresetUnitWide, CableOrganizerTemplateDefinition.PresetUnitWide, "55 × 40 × 54 mm", CableOrganizerTemplateDefinition.PresetUnitWide),
        (CableOrganizerTemplateDefinition.PresetBroom, CableOrganizerTemplateDefinition.PresetBroom, "30 × 50 × 80 mm", CableOrganizerTemplateDefinition.PresetBroom),
        (CableOrganizerTemplateDefinition.PresetUnitNarrow, CableOrganizerTemplateDefinition.PresetUnitNarrow, "45 × 34 × 69 mm", CableOrganizerTemplateDefinition.PresetUnitNarrow),
    }).Select(entry => (CableOrganizerTemplateDefinition.Definition with
    {
        Id = $"stands-holders.cable-organizer.{entry.Key}",
        DisplayNameKey = $"literal:{CableOrganizerTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["stands-holders", "lifestyle"],
        Tags = [.. CableOrganizerAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>线材收纳支架（CableWinder）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_cableWinderVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (CableWinderTemplateDefinition.PresetClassic, CableWinderTemplateDefinition.PresetClassic, "56 × 59 × 25 mm", CableWinderTemplateDefinition.PresetClassic),
        (CableWinderTemplateDefinition.PresetMedium, CableWinderTemplateDefinition.PresetMedium, "64 × 90 × 25 mm", CableWinderTemplateDefinition.PresetMedium),
        (CableWinderTemplateDefinition.PresetWideShallow, CableWinderTemplateDefinition.PresetWideShallow, "100 × 54 × 25 mm", CableWinderTemplateDefinition.PresetWideShallow),
        (CableWinderTemplateDefinition.PresetNarrowTall, CableWinderTemplateDefinition.PresetNarrowTall, "58 × 84 × 25 mm", CableWinderTemplateDefinition.PresetNarrowTall),
        (CableWinderTemplateDefinition.PresetLong, CableWinderTemplateDefinition.PresetLong, "580 × 34 × 25 mm", "谱架"),
    }).Select(entry => (CableWinderTemplateDefinition.Definition with
    {
        Id = $"stands-holders.cable-winder.{entry.Key}",
        DisplayNameKey = $"literal:{CableWinderTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["stands-holders", "lifestyle"],
        Tags = [.. CableWinderAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>耳机收纳支架（HeadphoneStand）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_headphoneStandVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (HeadphoneStandTemplateDefinition.PresetClassic, HeadphoneStandTemplateDefinition.PresetClassic, "80 × 28 × 100 mm", HeadphoneStandTemplateDefinition.PresetClassic),
        (HeadphoneStandTemplateDefinition.PresetSturdy, HeadphoneStandTemplateDefinition.PresetSturdy, "80 × 35 × 100 mm", HeadphoneStandTemplateDefinition.PresetSturdy),
        (HeadphoneStandTemplateDefinition.PresetSlim, HeadphoneStandTemplateDefinition.PresetSlim, "80 × 22 × 100 mm", "耳机挂架"),
    }).Select(entry => (HeadphoneStandTemplateDefinition.Definition with
    {
        Id = $"stands-holders.headphone-stand.{entry.Key}",
        DisplayNameKey = $"literal:{HeadphoneStandTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["stands-holders", "lifestyle"],
        Tags = [.. HeadphoneStandAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>香皂碟（SoapDish）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_soapDishVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (SoapDishTemplateDefinition.PresetClassic, SoapDishTemplateDefinition.PresetClassic, "80 × 80 × 20 mm", SoapDishTemplateDefinition.PresetClassic),
        (SoapDishTemplateDefinition.PresetReliefSmall, SoapDishTemplateDefinition.PresetReliefSmall, "50 × 50 × 20 mm", SoapDishTemplateDefinition.PresetReliefSmall),
        (SoapDishTemplateDefinition.PresetReliefMedium, SoapDishTemplateDefinition.PresetReliefMedium, "65 × 65 × 20 mm", SoapDishTemplateDefinition.PresetReliefMedium),
        (SoapDishTemplateDefinition.PresetSpiderWeb, SoapDishTemplateDefinition.PresetSpiderWeb, "147 × 120 × 15 mm", SoapDishTemplateDefinition.PresetSpiderWeb),
    }).Select(entry => (SoapDishTemplateDefinition.Definition with
    {
        Id = $"kitchen-bath.soap-dish.{entry.Key}",
        DisplayNameKey = $"literal:{SoapDishTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["kitchen-bath", "lifestyle"],
        Tags = [.. SoapDishAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>洗碗海绵架（SpongeRack）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_spongeRackVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (SpongeRackTemplateDefinition.PresetClassic, SpongeRackTemplateDefinition.PresetClassic, "100 × 65 × 65 mm", SpongeRackTemplateDefinition.PresetClassic),
        (SpongeRackTemplateDefinition.PresetMedium, SpongeRackTemplateDefinition.PresetMedium, "130 × 65 × 65 mm", SpongeRackTemplateDefinition.PresetMedium),
        (SpongeRackTemplateDefinition.PresetLarge, SpongeRackTemplateDefinition.PresetLarge, "160 × 80 × 90 mm", SpongeRackTemplateDefinition.PresetLarge),
    }).Select(entry => (SpongeRackTemplateDefinition.Definition with
    {
        Id = $"kitchen-bath.sponge-rack.{entry.Key}",
        DisplayNameKey = $"literal:{SpongeRackTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["kitchen-bath", "lifestyle"],
        Tags = [.. SpongeRackAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>牙刷架（ToothbrushRack）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_toothbrushRackVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (ToothbrushRackTemplateDefinition.PresetClassic, ToothbrushRackTemplateDefinition.PresetClassic, "137 × 46 × 137 mm", ToothbrushRackTemplateDefinition.PresetClassic),
        (ToothbrushRackTemplateDefinition.PresetDoubleHeight, ToothbrushRackTemplateDefinition.PresetDoubleHeight, "137 × 46 × 175 mm", ToothbrushRackTemplateDefinition.PresetDoubleHeight),
        (ToothbrushRackTemplateDefinition.PresetSingleSlot, ToothbrushRackTemplateDefinition.PresetSingleSlot, "200 × 26 × 44.5 mm", ToothbrushRackTemplateDefinition.PresetSingleSlot),
        (ToothbrushRackTemplateDefinition.PresetThreeSlot, ToothbrushRackTemplateDefinition.PresetThreeSlot, "200 × 26 × 118 mm", ToothbrushRackTemplateDefinition.PresetThreeSlot),
    }).Select(entry => (ToothbrushRackTemplateDefinition.Definition with
    {
        Id = $"kitchen-bath.toothbrush-rack.{entry.Key}",
        DisplayNameKey = $"literal:{ToothbrushRackTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["kitchen-bath", "lifestyle"],
        Tags = [.. ToothbrushRackAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    #endregion

    #region 日用夹钩类 (Home Hardware)

    /// <summary>零食夹（BagClip）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_bagClipVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (BagClipTemplateDefinition.PresetClassic, BagClipTemplateDefinition.PresetClassic, "20 × 11 × 27 mm", BagClipTemplateDefinition.PresetClassic),
        (BagClipTemplateDefinition.PresetWide, BagClipTemplateDefinition.PresetWide, "25 × 11 × 27 mm", BagClipTemplateDefinition.PresetWide),
        (BagClipTemplateDefinition.PresetSmall, BagClipTemplateDefinition.PresetSmall, "20 × 11 × 26 mm", BagClipTemplateDefinition.PresetSmall),
    }).Select(entry => (BagClipTemplateDefinition.Definition with
    {
        Id = $"kitchen-bath.bag-clip.{entry.Key}",
        DisplayNameKey = $"literal:{BagClipTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["kitchen-bath", "lifestyle"],
        Tags = [.. BagClipAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>灯光挂架（LightHook）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_lightHookVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (LightHookTemplateDefinition.PresetClassic, LightHookTemplateDefinition.PresetClassic, "85 × 20 × 30 mm", LightHookTemplateDefinition.PresetClassic),
        (LightHookTemplateDefinition.PresetLarge, LightHookTemplateDefinition.PresetLarge, "95 × 22 × 38 mm", "灯光钩托直杆 水晶灯托"),
    }).Select(entry => (LightHookTemplateDefinition.Definition with
    {
        Id = $"home-hardware.light-hook.{entry.Key}",
        DisplayNameKey = $"literal:{LightHookTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["home-hardware", "lifestyle"],
        Tags = [.. LightHookAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>柜门把手（KnobPull）系列</summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> s_knobPullVariants = (new (string Key, string Preset, string Description, string Keywords)[]
    {
        (KnobPullTemplateDefinition.PresetClassic, KnobPullTemplateDefinition.PresetClassic, "37 × 40 × 12.7 mm", KnobPullTemplateDefinition.PresetClassic),
        (KnobPullTemplateDefinition.PresetSmall, KnobPullTemplateDefinition.PresetSmall, "小轍 38 × 40 × 12.7 mm", KnobPullTemplateDefinition.PresetSmall),
        (KnobPullTemplateDefinition.PresetMedium, KnobPullTemplateDefinition.PresetMedium, "紧凑 37 × 48 × 14 mm", KnobPullTemplateDefinition.PresetMedium),
        (KnobPullTemplateDefinition.PresetLarge, KnobPullTemplateDefinition.PresetLarge, "大柜门 70 × 80 × 14 mm", KnobPullTemplateDefinition.PresetLarge),
        (KnobPullTemplateDefinition.PresetExtraLarge, KnobPullTemplateDefinition.PresetExtraLarge, "超大 85 × 84 × 14.8 mm", KnobPullTemplateDefinition.PresetExtraLarge),
    }).Select(entry => (KnobPullTemplateDefinition.Definition with
    {
        Id = $"home-hardware.furniture-knob-pull.{entry.Key}",
        DisplayNameKey = $"literal:{KnobPullTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["home-hardware", "lifestyle"],
        Tags = [.. KnobPullAliases, .. entry.Keywords.Split(' '), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    /// <summary>管帽（TubeCap）系列</summary>
    private static IReadOnlyList<ParametricTemplateDefinition> TubeCapVariants => new (string Key, string Preset, string Description)[]
    {
        (TubeCapTemplateDefinition.PresetClassic, TubeCapTemplateDefinition.PresetClassic, "胶带固定圈"),
        (TubeCapTemplateDefinition.PresetMedium, TubeCapTemplateDefinition.PresetMedium, "管卡"),
        (TubeCapTemplateDefinition.PresetLarge, TubeCapTemplateDefinition.PresetLarge, "管帽"),
    }.Select(entry => (TubeCapTemplateDefinition.Definition with
    {
        Id = $"home-hardware.tube-end-cap.{entry.Key}",
        DisplayNameKey = $"literal:{TubeCapTemplateDefinition.PresetName(entry.Preset)}",
        DescriptionKey = $"literal:{entry.Description}",
        CategoryIds = ["home-hardware", "lifestyle"],
        Tags = [.. TubeCapAliases, .. TubeCapTemplateDefinition.PresetAliases(entry.Preset), entry.Key],
        AccentToken = "Pp.Brush.Brand.Surface",
    })).ToArray();

    #endregion
}
