/*
 * Defines the built-in template catalog's family cards and their preset starts. Each family has an
 * alias list, a table of preset rows, a card made by copying the family's template definition with
 * a with expression, and a public preset list built row by row from the table. Cover reference
 * lists are added for families with graphics or a library. A preset's id joins category, family
 * word and row key with dots; its name and description are "literal:" text; its tags are the
 * family aliases, then the row's own words, then the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.DesignTemplates;

public sealed partial class BuiltInLocalTemplateProvider : IDesignTemplateProvider
{
    /// <summary>
    /// Static fields in one file initialize in textual order, so this card must stay above
    /// DeskPlatePresetStarts, which reads QrStandCard and its Tags. Moved below, it would still be
    /// null at that point and the type initializer would throw. Properties not listed here are
    /// copied from the desk plate definition by the with expression, so the QR card differs only in
    /// what it overrides.
    /// </summary>
    static readonly ParametricTemplateDefinition QrStandCard = DeskPlateTemplateDefinition.Definition with
    {
        Id = QrStandId,
        DisplayNameKey = "Template.Name.QrStand",
        DescriptionKey = "Template.Description.QrStand",
        CategoryIds = new[] { "text-signage", "creative-decor", "lifestyle" },
        Tags = new[] { "qr-stand", "qr", "二维码", "网址", "wifi", "铭牌" },
        IconKey = "template.generated-mesh",
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// IsQr picks both the base record and the id prefix for a preset: true builds on QrStandCard
    /// under QrStandId, false builds on the plain desk plate under "text-signage.desk-sign". Keys
    /// must stay unique across both groups, because the id is only prefix plus key. This table's
    /// Name field is not read by the projection below.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string PresetAlias, bool IsQr)[] DeskPlatePresetEntries =
    {
        ("f02-a", "F02-A", "F02-A 一体倾斜", "一体斜面牌 · 双面文字 · 1 件", false),
        ("f02-b", "F02-B", "F02-B 可换插片", "牌面 + 底座 · 插片可换 · 2 件", false),
        ("f02-c", "F02-C", "F02-C 双面三角", "三角立牌 · 正反不同内容 · 1 件", false),
        ("f02-q1", "F02-Q1", "Q1 插片二维码立牌", "牌面 + 底座 · 网址码 · 2 件", true),
        ("f02-q2", "F02-Q2", "Q2 一体二维码台卡", "一体斜面 · 菜单网址码 · 1 件", true),
        ("f02-q3", "F02-Q3", "Q3 双面三角二维码", "正面网址码 · 背面文本码 · 1 件", true),
    };

    /// <summary>
    /// Unlike the other families, the display name comes from Summary and the description from
    /// PresetAlias, both with a "literal:" prefix. The cards use "Template.Name..." keys instead.
    /// QR presets start from QrStandCard, so they inherit its categories and IconKey. Non-QR
    /// presets keep whatever the desk plate definition has. Example id: "f02-q1" becomes QrStandId
    /// + ".f02-q1".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> DeskPlatePresetStarts =
        DeskPlatePresetEntries.Select(entry => (entry.IsQr ? QrStandCard : DeskPlateTemplateDefinition.Definition) with
        {
            Id = $"{(entry.IsQr ? QrStandId : "text-signage.desk-sign")}.{entry.Key}",
            DisplayNameKey = "literal:" + entry.Summary,
            DescriptionKey = "literal:" + entry.PresetAlias,
            Tags = (entry.IsQr ? QrStandCard.Tags : DeskPlateTemplateDefinition.Definition.Tags).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface"
        }).ToArray();

    /// <summary>
    /// This array is shared unchanged as the card's Tags. Each preset gets a copy made by Concat,
    /// so the presets never add their keys to this array.
    /// </summary>
    static readonly IReadOnlyList<string> DoorSignAliases = new[]
    {
        "door-sign", "room-sign", "door-hanger", "门牌", "房间牌", "房号牌", "门号", "门把挂牌", "门把牌",
        "状态牌", "请勿打扰", "door sign", "room sign", "door hanger", "nameplate", "复古", "票券", "F03",
    };

    /// <summary>
    /// Here the Name column holds the family code and a short title together, and it is shown as it
    /// stands: the display key is "literal:" + Name with no PresetName call, and Summary becomes
    /// the description. The six rows give keys f03-a to f03-f.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] DoorSignPresetEntries =
    {
        ("f03-a", "F03-A 房间门号", "圆角 90×45 · 双孔固定孔距 76"),
        ("f03-b", "F03-B 圆形浴室牌", "圆形 D80 · 平背粘贴"),
        ("f03-c", "F03-C 拱顶绳挂牌", "拱顶 90×60 · 顶部双耳 50"),
        ("f03-d", "F03-D 门把状态牌", "闭合环 Dh40 · 下板 70×42 · 总高 88 · 双面"),
        ("f03-e", "F03-E 扇饰复古", "主板 90×32×3.2 · 四孔 74×20"),
        ("f03-f", "F03-F 阶梯票券", "90×40 · s4 · a=H/3 · 双孔 70"),
    };

    /// <summary>
    /// This card keeps the template's geometry and parameters through the with copy and replaces
    /// only identity, text keys, categories, tags and accent.
    /// </summary>
    static readonly ParametricTemplateDefinition DoorSignCard = DoorSignTemplateDefinition.Definition with
    {
        Id = DoorSignId,
        DisplayNameKey = "Template.Name.DoorSign",
        DescriptionKey = "Template.Description.DoorSign",
        CategoryIds = new[] { "text-signage", "lifestyle" },
        Tags = DoorSignAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// The id has the form "text-signage.door-sign." + key, for example
    /// "text-signage.door-sign.f03-a". Presets set CategoryIds again rather than inheriting them,
    /// so they list exactly the categories given here, whatever the base definition carries.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> DoorSignPresetStarts =
        DoorSignPresetEntries.Select(entry => DoorSignTemplateDefinition.Definition with
        {
            Id = $"text-signage.door-sign.{entry.Key}",
            DisplayNameKey = "literal:" + entry.Name,
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "text-signage", "lifestyle" },
            Tags = DoorSignAliases.Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface"
        }).ToArray();

    /// <summary>
    /// Eighteen entries that begin every storage label preset's tag list. Presets in this family
    /// add only their key, so each one has 19 tags, for example these 18 followed by "f04-c".
    /// </summary>
    static readonly IReadOnlyList<string> StorageLabelAliases = new[]
    {
        "storage-label", "label-clip", "label-holder", "收纳标签", "标签夹", "插片座", "换片座", "纸卡", "挂牌", "穿绳", "盒沿",
        "挂夹", "分类牌", "storage", "label", "clip", "holder", "F04",
    };

    /// <summary>
    /// Five rows with no Aliases column, so a row cannot add search words of its own beyond its
    /// key. Name passes through PresetName before display, and Summary is shown as written.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] StorageLabelPresetEntries =
    {
        ("f04-a", "F04-A", "圆角 60×22×2 · 线材 · 左工具图 · 平贴 1 件"),
        ("f04-b", "F04-B", "胶囊 60×22 · 顶部双孔 · 冬季衣物 · 1 件"),
        ("f04-c", "F04-C", "打印插片 60×22×1.2 · 槽 1.7 · 文具 · 2 件"),
        ("f04-cp", "F04-C-P", "纸卡 60×22×0.3 · 只打印座体 · 1 件"),
        ("f04-d", "F04-D", "边厚 3 · 净距 3.5 · 挂深 12 · 一体挂夹 1 件"),
    };

    /// <summary>
    /// This card is declared after its alias and entry tables. Static initialization is textual
    /// within this file, so StorageLabelAliases is already set when Tags reads it.
    /// </summary>
    static readonly ParametricTemplateDefinition StorageLabelCard = StorageLabelTemplateDefinition.Definition with
    {
        Id = StorageLabelId,
        DisplayNameKey = "Template.Name.StorageLabel",
        DescriptionKey = "Template.Description.StorageLabel",
        CategoryIds = new[] { "text-signage", "containers", "lifestyle" },
        Tags = StorageLabelAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// The display name passes Name through StorageLabelTemplateDefinition.PresetName rather than
    /// using it raw. Entry "f04-cp" keeps its own key even though its Name is "F04-C-P", so the id
    /// and the extra tag use "f04-cp".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> StorageLabelPresetStarts =
        StorageLabelPresetEntries.Select(entry => StorageLabelTemplateDefinition.Definition with
        {
            Id = $"text-signage.storage-label.{entry.Key}",
            DisplayNameKey = "literal:" + StorageLabelTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "text-signage", "containers", "lifestyle" },
            Tags = StorageLabelAliases.Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Aliases are one string split on single spaces. A double space or a leading or trailing space
    /// would add an empty tag, because Split(' ') keeps empty entries. Keep exactly one space
    /// between words.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] NameplatePresetEntries =
    {
        ("f01-a", "F01-A", "胶囊 70×28 · 左侧挂耳 · 爪印", "钥匙 钥匙牌 钥匙挂牌 key"),
        ("f01-b", "F01-B", "骨形 60×30 · 顶部挂耳 · 爪印", "宠物 宠物牌 狗牌 pet"),
        ("f01-c", "F01-C", "圆角 80×45 · 顶部牌内孔 · 无边框", "行李 行李牌 luggage"),
        ("f01-d", "F01-D", "心形 56×50 · 顶部挂耳", "心形 礼物 heart"),
    };

    /// <summary>
    /// Name-tag presets list only "text-signage". Unlike most families, they get no "lifestyle"
    /// category.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> NameplatePresetStarts =
        NameplatePresetEntries.Select(entry => NameplateTemplateDefinition.Definition with
        {
            Id = $"text-signage.name-tag.{entry.Key}",
            DisplayNameKey = "literal:" + NameplateTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "text-signage" },
            Tags = new[] { "姓名挂牌", "姓名牌", "挂牌" }.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Twenty-two family words, ending with the code "F05". With four row words and the key, preset
    /// f05-a gets 22 + 4 + 1 = 27 tags. Concat keeps duplicates, so words that also appear in a
    /// row's Aliases, such as "tray" in f05-d, occur twice in that preset's tags.
    /// </summary>
    static readonly IReadOnlyList<string> StorageBoxAliases = new[]
    {
        "storage-box", "organizer", "分格收纳盒", "收纳盒", "整理盒", "抽屉分格", "抽屉整理", "零件盒", "零件盘",
        "分格盒", "格子盒", "收纳格", "螺丝盒", "桌面收纳", "开放收纳盒",
        "storage box", "organizer tray", "drawer", "bin", "divider", "tray", "F05",
    };

    /// <summary>
    /// Each row's Aliases become extra tags only for that preset. The family-wide words belong in
    /// StorageBoxAliases.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] StorageBoxPresetEntries =
    {
        ("f05-a", "F05-A", "外 90×70×35 · 3 列 × 2 行", "网格 格子 常用 grid"),
        ("f05-b", "F05-B", "条格 3 格 · A1 净宽 24 锁定", "长件 固定 笔 条格 不等宽"),
        ("f05-c", "F05-C", "空间 90×80×40 · 长格净深 30 · 2×2", "电子 配件 长格 数据线 小格"),
        ("f05-d", "F05-D", "外 80×65 · 前 20 / 后 35 · 3 格", "零件盒 零件盘 螺丝 小零件 低前口 tray"),
        ("f05-e", "F05-E", "空间 90×70×40 · 口沿＋凸字计入", "抽屉 抽屉分格 放置空间 drawer 适配"),
        ("f05-f", "F05-F", "同一实例切换单格 / 3 条格", "单格 等分 整理盒 条格"),
    };

    /// <summary>
    /// Unlike the storage label card, this one does not list "text-signage": it uses containers and
    /// lifestyle only, the same two categories every storage box preset sets.
    /// </summary>
    static readonly ParametricTemplateDefinition StorageBoxCard = StorageBoxTemplateDefinition.Definition with
    {
        Id = StorageBoxId,
        DisplayNameKey = "Template.Name.StorageBox",
        DescriptionKey = "Template.Description.StorageBox",
        CategoryIds = new[] { "containers", "lifestyle" },
        Tags = StorageBoxAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Every preset in this file follows the same pattern. It copies the family definition, gives
    /// an id of "&lt;category&gt;.&lt;family&gt;.&lt;key&gt;", a literal name and summary, the
    /// family categories, and the family aliases plus row aliases plus key.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> StorageBoxPresetStarts =
        StorageBoxPresetEntries.Select(entry => StorageBoxTemplateDefinition.Definition with
        {
            Id = $"containers.storage-box.{entry.Key}",
            DisplayNameKey = "literal:" + StorageBoxTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "containers", "lifestyle" },
            Tags = StorageBoxAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Sixteen entries. Row f06-a repeats four of them (钥匙, 钥匙盘, 玄关, 浅盘), and Concat keeps repeats,
    /// so f06-a ends with 16 + 6 + 1 = 23 tags, four of them doubled.
    /// </summary>
    static readonly IReadOnlyList<string> DeskTrayAliases = new[]
    {
        "desk-tray", "桌面托盘", "托盘", "浅盘", "钥匙盘", "钥匙", "首饰盘", "小物盘", "分区盘", "零钱盘", "玄关",
        "tray", "dish", "key tray", "jewelry", "F06",
    };

    /// <summary>
    /// F06-G gives the hexagon as 72 across flats and 83.14 across corners. A regular hexagon's
    /// corner width is flat width × 2/√3, so 72 × 1.1547 ≈ 83.14. If you edit one of these numbers,
    /// update the other.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] DeskTrayPresetEntries =
    {
        ("f06-a", "F06-A", "圆角 86×66×18 · 圆润口沿 · 前缺口 · 盘底凹刻 Keys", "钥匙 钥匙盘 玄关 key keys 浅盘"),
        ("f06-b", "F06-B", "心形 76×70×18 · 外扩斜沿 10° · 花朵凹刻", "首饰 戒指 耳环 床头 心形 jewelry ring heart"),
        ("f06-c", "F06-C", "圆角 86×68×18 · 主盘＋两小格 · 主区净宽 48", "分类 随身 小物 硬币 耳机 分区"),
        ("f06-d", "F06-D", "胶囊 86×64×18 · 主盘＋长槽 · 槽净宽 20 锁定", "文具 长槽 笔 橡皮 短件 pen slot"),
        ("f06-e", "F06-E", "圆形 Ø80 · 圆润口沿 · 左右双区 50%", "圆形 零钱 硬币 双区 circle"),
        ("f06-f", "F06-F", "椭圆 88×62 · 外扩 8° · 左区净宽 26 固定", "椭圆 首饰 双区 oval"),
        ("f06-g", "F06-G", "对边 72（顶点间 83.14）· 前侧凸字 HOME", "六边形 hex 蜂巢 小盘"),
    };

    /// <summary>
    /// The card's id is DeskTrayId, while the presets build their ids from the literal
    /// "containers.desk-tray." prefix; the two are written separately, and changing one does not
    /// change the other.
    /// </summary>
    static readonly ParametricTemplateDefinition DeskTrayCard = DeskTrayTemplateDefinition.Definition with
    {
        Id = DeskTrayId,
        DisplayNameKey = "Template.Name.DeskTray",
        DescriptionKey = "Template.Description.DeskTray",
        CategoryIds = new[] { "containers", "lifestyle" },
        Tags = DeskTrayAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Seven presets, f06-a to f06-g in table order, with ids such as "containers.desk-tray.f06-g".
    /// ToArray runs the Select at once during type initialization, so each definition is built once
    /// and every later read returns the same objects.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> DeskTrayPresetStarts =
        DeskTrayPresetEntries.Select(entry => DeskTrayTemplateDefinition.Definition with
        {
            Id = $"containers.desk-tray.{entry.Key}",
            DisplayNameKey = "literal:" + DeskTrayTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "containers", "lifestyle" },
            Tags = DeskTrayAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Sixteen entries ending with "F07". The word 桌面收纳 also appears in StorageBoxAliases, so both
    /// families carry that tag.
    /// </summary>
    static readonly IReadOnlyList<string> PenHolderAliases = new[]
    {
        "pen-holder", "笔筒与多格文具架", "笔筒", "文具架", "文具收纳", "多格笔筒", "阶梯文具架", "笔架", "收纳筒",
        "桌面收纳", "化妆刷筒", "pen holder", "pencil cup", "stationery organizer", "desk organizer", "F07",
    };

    /// <summary>
    /// F07-G uses the same hexagon rule: 60 across flats × 2/√3 ≈ 69.28 across corners.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] PenHolderPresetEntries =
    {
        ("f07-a", "F07-A", "单筒 圆 Ø65 · 前缘高 82 · 圆润口沿 · 前方平面名字区", "圆笔筒 个性 名字 单筒 圆形 pen cup name"),
        ("f07-b", "F07-B", "并排 3 格 86×48 · 前缘高 80/70/60 · 光滑 · 无口沿", "三格 分类 并排 分格笔筒 尺子 剪刀"),
        ("f07-c", "F07-C", "前低后高 86×82 · 后 2 格 82 · 前 2 格 40 · 两排净深各 37.6", "阶梯 前低后高 橡皮 便签"),
        ("f07-d", "F07-D", "86×82 · 后 2 格 82 · 托盘 30 · 后内深 45 锁定 · 前壁「文具」＋工具图案", "托盘 后筒 前托盘 回形针 便签 文具 组合"),
        ("f07-e", "F07-E", "单筒 椭圆 78×56 · 前缘高 80 · 竖向细筋 · 平面标识区（图案）", "椭圆 竖筋 细筋 oval rib"),
        ("f07-f", "F07-F", "单筒 圆角矩形 64×64 r10 · 前缘高 84 · 竖筋＋圆润口沿", "方筒 圆角 方形 square"),
        ("f07-g", "F07-G", "单筒 正六边形 对边 60（顶点间 69.28）· 前平边文字 ART", "六边形 六角 hex 蜂巢"),
    };

    /// <summary>
    /// Uses the same categories as the storage box and desk tray cards, containers and lifestyle,
    /// so these families are listed under the same categories.
    /// </summary>
    static readonly ParametricTemplateDefinition PenHolderCard = PenHolderTemplateDefinition.Definition with
    {
        Id = PenHolderId,
        DisplayNameKey = "Template.Name.PenHolder",
        DescriptionKey = "Template.Description.PenHolder",
        CategoryIds = new[] { "containers", "lifestyle" },
        Tags = PenHolderAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example: f07-g gets the id "containers.pen-holder.f07-g" and 16 + 4 + 1 = 21 tags, with the
    /// four row words 六边形, 六角, hex and 蜂巢 between the family list and the key.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> PenHolderPresetStarts =
        PenHolderPresetEntries.Select(entry => PenHolderTemplateDefinition.Definition with
        {
            Id = $"containers.pen-holder.{entry.Key}",
            DisplayNameKey = "literal:" + PenHolderTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "containers", "lifestyle" },
            Tags = PenHolderAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// A collection expression with a spread. The literal id word and the display alias come first,
    /// then every alias the template class exposes, then the catalog code "F08". If FamilyAliases
    /// is empty, the list still holds these three.
    /// </summary>
    static readonly IReadOnlyList<string> LiddedBoxAliases =
        ["lidded-box", "带盖收纳盒与罐／礼品盒", .. LiddedBoxTemplateDefinition.FamilyAliases, "F08"];

    /// <summary>
    /// The gift presets use keys "f08-ga" to "f08-gd" beside "f08-a" to "f08-d". Ids stay unique
    /// only because the keys differ, so new rows need keys unused within this family.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] LiddedBoxPresetEntries =
    {
        ("f08-a", "F08-A", "外套盖 · 80×60×40 r6 · 壁底 2.4 · c0.30 · 盖顶「零件」凹字", "小物盒 外套盖 零件盒 收纳盒 带盖盒"),
        ("f08-b", "F08-B", "内塞盖 · 椭圆 72×52×30 · 融合圆钮 · 一个图案", "首饰盒 内塞盖 椭圆 圆钮 jewelry"),
        ("f08-c", "F08-C", "平推滑盖 · 70×50×30 · 入口端拉耳 · 沿宽 2 格", "滑盖 抽拉 分格 收纳盒 slide"),
        ("f08-d", "F08-D", "圆罐旋盖 · Ø64×40 · PP-F08-T1 螺距 3 · 旋合 6 · 握持筋", "旋盖 罐 圆罐 螺纹 jar screw"),
        ("f08-ga", "F08-GA", "外套盖 · 圆角正方形 70×70×32 · Happy/Birthday 两行 · 蝴蝶结＋缎带", "生日 礼品盒 方盒 Happy Birthday 蝴蝶结 缎带"),
        ("f08-gb", "F08-GB", "内塞盖 · 心形长边 70 · 宽高比 1.0 · 高 28 · For You＋心形图案", "心形 礼品盒 For You 情人节 heart"),
        ("f08-gc", "F08-GC", "圆罐旋盖 · Ø64×40 · 盖顶姓名「Lily」＋边框 · 不承诺停止相位", "纪念 圆罐 姓名 旋盖 礼品 memorial"),
        ("f08-gd", "F08-GD", "平推滑盖 · 70×50×30 · 蝴蝶结浅浮雕＋Thank You · 拉耳", "滑盖 祝福 Thank You 礼品 slide gift"),
    };

    /// <summary>
    /// The collection expression above copies FamilyAliases' elements when LiddedBoxAliases is
    /// initialized, so the card's tags hold that snapshot together with the two leading words and
    /// "F08".
    /// </summary>
    static readonly ParametricTemplateDefinition LiddedBoxCard = LiddedBoxTemplateDefinition.Definition with
    {
        Id = LiddedBoxId,
        DisplayNameKey = "Template.Name.LiddedBox",
        DescriptionKey = "Template.Description.LiddedBox",
        CategoryIds = new[] { "containers", "lifestyle" },
        Tags = LiddedBoxAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Split(' ') breaks phrases apart: f08-ga's Aliases yield "Happy" and "Birthday" as two
    /// separate tags, and "For You" in f08-gb and "Thank You" in f08-gd split the same way. There
    /// are eight presets, "containers.lidded-box.f08-a" to "containers.lidded-box.f08-gd", in table
    /// order.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> LiddedBoxPresetStarts =
        LiddedBoxPresetEntries.Select(entry => LiddedBoxTemplateDefinition.Definition with
        {
            Id = $"containers.lidded-box.{entry.Key}",
            DisplayNameKey = "literal:" + LiddedBoxTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "containers", "lifestyle" },
            Tags = LiddedBoxAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Same layout as the lidded box list: id word, display alias, spread family aliases, catalog
    /// code.
    /// </summary>
    static readonly IReadOnlyList<string> DeviceStandAliases =
        ["device-stand", "手机与平板支架", .. DeviceStandTemplateDefinition.FamilyAliases, "F09"];

    /// <summary>
    /// Five rows. f09-ct sits after f09-c and before f09-d, and "F09-CT" is the Name that
    /// PresetName receives. The Aliases strings split into four words each, except f09-b with
    /// three; 手机支架 recurs in several rows but only as a row tag.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] DeviceStandPresetEntries =
    {
        ("f09-a", "F09-A", "S01 轻量三角一体 · 竖放 · 参考设备 80×166×11 · α65° · 槽内净距 11.6", "手机支架 轻量 三角 竖放"),
        ("f09-b", "F09-B", "S01 · 竖放 · 原底边中央端口 · 示意接头 13×6×18 · 线径 4 · 护套 8×6", "充电支架 边充边用 手机支架"),
        ("f09-c", "F09-C", "S02 双侧支撑 · 横放 · 使用宽 166、高 80 · α65°", "双侧 横放 手机支架 宽支承"),
        ("f09-ct", "F09-CT", "S02 · 横放 · 示意小平板 140×205×10 · α60° · 用途未验证", "平板支架 小平板 横放 双侧"),
        ("f09-d", "F09-D", "S03 两片插接 · 竖放 · 承托板＋插接底座 · α65°", "两片插接 便携 手机支架 插片"),
    };

    /// <summary>
    /// First family filed under "stands-holders"; the card and all its presets list stands-holders
    /// and lifestyle.
    /// </summary>
    static readonly ParametricTemplateDefinition DeviceStandCard = DeviceStandTemplateDefinition.Definition with
    {
        Id = DeviceStandId,
        DisplayNameKey = "Template.Name.DeviceStand",
        DescriptionKey = "Template.Description.DeviceStand",
        CategoryIds = new[] { "stands-holders", "lifestyle" },
        Tags = DeviceStandAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Ids are "stands-holders.device-stand." followed by the key, so row f09-ct becomes
    /// "stands-holders.device-stand.f09-ct".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> DeviceStandPresetStarts =
        DeviceStandPresetEntries.Select(entry => DeviceStandTemplateDefinition.Definition with
        {
            Id = $"stands-holders.device-stand.{entry.Key}",
            DisplayNameKey = "literal:" + DeviceStandTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "stands-holders", "lifestyle" },
            Tags = DeviceStandAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// From here on, most alias lists are only the id word, the template's FamilyAliases and the
    /// catalog code.
    /// </summary>
    static readonly IReadOnlyList<string> CableOrganizerAliases =
        ["cable-organizer", .. CableOrganizerTemplateDefinition.FamilyAliases, "F10"];

    /// <summary>
    /// Four rows, f10-a to f10-d, each with four row words. The Summary is shown exactly as written
    /// after "literal:", measurements and symbols included.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] CableOrganizerPresetEntries =
    {
        ("f10-a", "F10-A", "全部等径 · 3 路 d6 · 孔净径 6.7 · 开放槽最窄 6.5 · 背胶 · 70×24×16", "背胶理线 等径 数据线整理 理线夹"),
        ("f10-b", "F10-B", "逐路不同直径 · 4 路 d3/4.5/6/8 · δ0.7 · 开放入口 d＋0.5 · 背胶 · 80×24×18", "混径 背胶理线 线缆收纳夹 数据线整理"),
        ("f10-c", "F10-C", "沿 B 的 4 路 · 两侧通孔 3.2 · 孔心距 64 · 头部参考 Ø6.4 · 80×28×18", "螺钉理线 混径 线缆固定夹 线夹"),
        ("f10-d", "F10-D", "70×24×16 · 3 孔净径 6.7 · 窄口 3.2 · 参考线径 6 · 背胶 · 夹持与反复拆装未实测", "窄口 夹持 线缆夹 理线夹"),
    };

    /// <summary>
    /// Takes CableOrganizerId as its id. Its alias list starts with "cable-organizer", the same
    /// word that names the family in the preset ids.
    /// </summary>
    static readonly ParametricTemplateDefinition CableOrganizerCard = CableOrganizerTemplateDefinition.Definition with
    {
        Id = CableOrganizerId,
        DisplayNameKey = "Template.Name.CableOrganizer",
        DescriptionKey = "Template.Description.CableOrganizer",
        CategoryIds = new[] { "stands-holders", "lifestyle" },
        Tags = CableOrganizerAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// If FamilyAliases holds n words, each preset here has (n + 2) + 4 + 1 tags, since every row
    /// has four words; for example f10-a adds 背胶理线, 等径, 数据线整理 and 理线夹, then "f10-a".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> CableOrganizerPresetStarts =
        CableOrganizerPresetEntries.Select(entry => CableOrganizerTemplateDefinition.Definition with
        {
            Id = $"stands-holders.cable-organizer.{entry.Key}",
            DisplayNameKey = "literal:" + CableOrganizerTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "stands-holders", "lifestyle" },
            Tags = CableOrganizerAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// The list is "cable-winder", the spread FamilyAliases, then "F11": n family words give n + 2
    /// entries, and an empty FamilyAliases still leaves two.
    /// </summary>
    static readonly IReadOnlyList<string> CableWinderAliases =
        ["cable-winder", .. CableWinderTemplateDefinition.FamilyAliases, "F11"];

    /// <summary>
    /// For the winders, the wound length in each summary is the total length less both reserved
    /// ends. For example, 800 − 2 × 100 = 600 and 1500 − 2 × 100 = 1300. Keep these three numbers
    /// consistent when editing a row.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] CableWinderPresetEntries =
    {
        ("f11-a", "F11-A", "双耳 · 80×44×12 · d3 · 总长 800、两端各留 100、待绕 600", "双耳绕线 数据线收纳 绕线器 线材绕线器"),
        ("f11-b", "F11-B", "卡片 · 76×50×6 · d2.5 · 总长 600、两端各留 80、待绕 440", "绕线卡 耳机线收纳 扁平 卡片 便携"),
        ("f11-c", "F11-C", "十字 · 72×72×10 · d3 · 总长 1000、两端各留 100、待绕 800", "十字绕线 绕线架 线缆收纳"),
        ("f11-d", "F11-D", "绕线盘 · 挡边 Ø64 · 鼓芯 Ø30 · 净宽 16 · 挡边 2.4×2 · d3 · 总长 1500、两端各留 100、待绕 1300", "绕线盘 线轴 线缆收纳 绕线器"),
    };

    /// <summary>
    /// Same categories as the device stand and cable organizer cards: stands-holders and lifestyle.
    /// </summary>
    static readonly ParametricTemplateDefinition CableWinderCard = CableWinderTemplateDefinition.Definition with
    {
        Id = CableWinderId,
        DisplayNameKey = "Template.Name.CableWinder",
        DescriptionKey = "Template.Description.CableWinder",
        CategoryIds = new[] { "stands-holders", "lifestyle" },
        Tags = CableWinderAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Four presets, "stands-holders.cable-winder.f11-a" to "stands-holders.cable-winder.f11-d".
    /// Row word counts vary: three for f11-c, four for f11-a and f11-d, five for f11-b.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> CableWinderPresetStarts =
        CableWinderPresetEntries.Select(entry => CableWinderTemplateDefinition.Definition with
        {
            Id = $"stands-holders.cable-winder.{entry.Key}",
            DisplayNameKey = "literal:" + CableWinderTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "stands-holders", "lifestyle" },
            Tags = CableWinderAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Built from "headphone-stand", FamilyAliases and "F12"; the first word matches the family
    /// word in the preset ids.
    /// </summary>
    static readonly IReadOnlyList<string> HeadphoneStandAliases =
        ["headphone-stand", .. HeadphoneStandTemplateDefinition.FamilyAliases, "F12"];

    /// <summary>
    /// Rows are listed B, C, A on purpose. Select keeps input order, so the preset list comes out
    /// in exactly this order and not sorted by key.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] HeadphoneStandPresetEntries =
    {
        ("f12-b", "F12-B", "桌边夹持 · 夹体＋压脚 2 件 · 样例桌厚 25 · 裸钳口 36 · q 5 · 承托离桌沿 34", "桌边耳机挂架 桌边耳机架 夹桌 桌边"),
        ("f12-c", "F12-C", "两孔壁挂 · 1 件 · 背板 45×76 厚 6 · 孔距 42 通孔 4.5 · 承托离墙 40", "壁挂耳机架 墙挂 两孔 螺钉"),
        ("f12-a", "F12-A", "桌面独立 · 1 件 · 底座 88×84 厚 6 · 承托高 80 · 只适合实测小悬垂或收纳姿态", "桌面耳机架 桌面 立式"),
    };

    /// <summary>
    /// Stands-holders and lifestyle again; the B, C, A row order does not affect the card.
    /// </summary>
    static readonly ParametricTemplateDefinition HeadphoneStandCard = HeadphoneStandTemplateDefinition.Definition with
    {
        Id = HeadphoneStandId,
        DisplayNameKey = "Template.Name.HeadphoneStand",
        DescriptionKey = "Template.Description.HeadphoneStand",
        CategoryIds = new[] { "stands-holders", "lifestyle" },
        Tags = HeadphoneStandAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Index 0 of this list is f12-b and index 2 is f12-a, so code that picks a preset by position
    /// gets table order, not key order. Example id: "stands-holders.headphone-stand.f12-b".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> HeadphoneStandPresetStarts =
        HeadphoneStandPresetEntries.Select(entry => HeadphoneStandTemplateDefinition.Definition with
        {
            Id = $"stands-holders.headphone-stand.{entry.Key}",
            DisplayNameKey = "literal:" + HeadphoneStandTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "stands-holders", "lifestyle" },
            Tags = HeadphoneStandAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Opens the kitchen-bath families: "soap-dish", FamilyAliases, "F13".
    /// </summary>
    static readonly IReadOnlyList<string> SoapDishAliases =
        ["soap-dish", .. SoapDishTemplateDefinition.FamilyAliases, "F13"];

    /// <summary>
    /// Also listed B, C, A. For F13-A the plan size is body plus spout: 56 + 8 = 64 deep at 80
    /// wide.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] SoapDishPresetEntries =
    {
        ("f13-b", "F13-B", "S02 · 皂托＋接水盘 2 件 · 装配预算 86×62×24 · 格栅 6 槽 4 / 条 3 · 定位单边间隙 0.30", "格栅皂托 接水皂盒 接水"),
        ("f13-c", "F13-C", "S03 · 皂托＋斜底外排下盘 2 件 · 含出水嘴装配预算 84×70×28 · 坡角 3° · 中线 2 个支脚", "双层皂盒 外排 可拆 排水"),
        ("f13-a", "F13-A", "S01 · 1 件 · 主体 80×56＋前出水嘴 8＝完整平面 80×64 · 总高 18 · 坡角 4°", "一体皂盒 斜排水 沥水 出水嘴"),
    };

    /// <summary>
    /// Kitchen-bath and lifestyle, the same categories every soap dish preset sets.
    /// </summary>
    static readonly ParametricTemplateDefinition SoapDishCard = SoapDishTemplateDefinition.Definition with
    {
        Id = SoapDishId,
        DisplayNameKey = "Template.Name.SoapDish",
        DescriptionKey = "Template.Description.SoapDish",
        CategoryIds = new[] { "kitchen-bath", "lifestyle" },
        Tags = SoapDishAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Three presets in B, C, A order. f13-a gets the id "kitchen-bath.soap-dish.f13-a", and its
    /// tags end with its four row words (一体皂盒, 斜排水, 沥水, 出水嘴) and the key.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> SoapDishPresetStarts =
        SoapDishPresetEntries.Select(entry => SoapDishTemplateDefinition.Definition with
        {
            Id = $"kitchen-bath.soap-dish.{entry.Key}",
            DisplayNameKey = "literal:" + SoapDishTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "kitchen-bath", "lifestyle" },
            Tags = SoapDishAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Same three-part layout as the other families: "sponge-rack", FamilyAliases, "F14".
    /// </summary>
    static readonly IReadOnlyList<string> SpongeRackAliases =
        ["sponge-rack", .. SpongeRackTemplateDefinition.FamilyAliases, "F14"];

    /// <summary>
    /// Rows run A, B, C here, unlike the soap dish and headphone stand tables. Each Aliases string
    /// gives three words, such as 螺钉, 两孔 and 壁挂固定 for f14-c.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] SpongeRackPresetEntries =
    {
        ("f14-a", "F14-A", "S01 · 1 件 · 篮体 86×33.8＋前部汇水区＋出水嘴 8 · 完整预算 86×54×55 · 坡角 4°", "台面海绵架 台面沥水 侧立沥水"),
        ("f14-b", "F14-B", "S02 · 1 件 · 挂在 8 mm 直立隔边上 · 净距 8.8 · 挂耳中心距 48 · 完整预算 86×52×72", "水槽边 挂边 悬挂沥水"),
        ("f14-c", "F14-C", "S03 · 1 件 · 背板两孔 中心距 54 · 孔 3.5 · 孔心高 65 · 完整预算 86×50×76", "螺钉 两孔 壁挂固定"),
    };

    /// <summary>
    /// Kitchen-bath and lifestyle, like the soap dish card.
    /// </summary>
    static readonly ParametricTemplateDefinition SpongeRackCard = SpongeRackTemplateDefinition.Definition with
    {
        Id = SpongeRackId,
        DisplayNameKey = "Template.Name.SpongeRack",
        DescriptionKey = "Template.Description.SpongeRack",
        CategoryIds = new[] { "kitchen-bath", "lifestyle" },
        Tags = SpongeRackAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Three presets. Each tag list is the family list, three row words and the key; for example
    /// f14-b ends with 水槽边, 挂边, 悬挂沥水 and "f14-b".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> SpongeRackPresetStarts =
        SpongeRackPresetEntries.Select(entry => SpongeRackTemplateDefinition.Definition with
        {
            Id = $"kitchen-bath.sponge-rack.{entry.Key}",
            DisplayNameKey = "literal:" + SpongeRackTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "kitchen-bath", "lifestyle" },
            Tags = SpongeRackAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// The id word "toothbrush-rack" is also the family part of every preset id below, and "F15"
    /// closes the list.
    /// </summary>
    static readonly IReadOnlyList<string> ToothbrushRackAliases =
        ["toothbrush-rack", .. ToothbrushRackTemplateDefinition.FamilyAliases, "F15"];

    /// <summary>
    /// Listed C, A, B. The resulting preset order follows this table.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] ToothbrushRackPresetEntries =
    {
        ("f15-c", "F15-C", "S03 · 2 件 · 4 孔两排孔式架体＋接水底盘 · 装配 86×60×84（已含底盘 14）", "可拆底盘 接水底盘 带底盘"),
        ("f15-a", "F15-A", "S01 · 1 件 · 4 孔两排立式孔架 · 82×56×74", "立式 孔式 孔架"),
        ("f15-b", "F15-B", "S02 · 1 件 · 3 格分隔架 · 84×42×70 · 逐位测量", "分隔 分格 逐位"),
    };

    /// <summary>
    /// Kitchen-bath and lifestyle; apart from the identity, text keys, categories, tags and accent
    /// set here, everything else comes from the toothbrush rack definition.
    /// </summary>
    static readonly ParametricTemplateDefinition ToothbrushRackCard = ToothbrushRackTemplateDefinition.Definition with
    {
        Id = ToothbrushRackId,
        DisplayNameKey = "Template.Name.ToothbrushRack",
        DescriptionKey = "Template.Description.ToothbrushRack",
        CategoryIds = new[] { "kitchen-bath", "lifestyle" },
        Tags = ToothbrushRackAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// The first element is "kitchen-bath.toothbrush-rack.f15-c", following the C, A, B table.
    /// Every row adds three words before its key.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> ToothbrushRackPresetStarts =
        ToothbrushRackPresetEntries.Select(entry => ToothbrushRackTemplateDefinition.Definition with
        {
            Id = $"kitchen-bath.toothbrush-rack.{entry.Key}",
            DisplayNameKey = "literal:" + ToothbrushRackTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "kitchen-bath", "lifestyle" },
            Tags = ToothbrushRackAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// "bag-clip", FamilyAliases, then "F16"; the catalog code is the last family tag before any
    /// row words.
    /// </summary>
    static readonly IReadOnlyList<string> BagClipAliases =
        ["bag-clip", .. BagClipTemplateDefinition.FamilyAliases, "F16"];

    /// <summary>
    /// Three rows, A to C. The number of row words differs: two for f16-a, three for f16-b, four
    /// for f16-c.
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] BagClipPresetEntries =
    {
        ("f16-a", "F16-A", "S01 · 插杆＋开缝外套 2 件 · 闭合 84×16×14 · 有效夹持 70", "插杆 开缝外套"),
        ("f16-b", "F16-B", "S02 · 底座＋滑块 2 件 · 闭合 88×26×14 · 有效夹持 72", "滑动 滑块 底座"),
        ("f16-c", "F16-C", "S03 · 一体 1 件 · 卸载 76×24×18 · 有效夹持 56 · 材料与开合未验证", "弹性 回环 一体 候选"),
    };

    /// <summary>
    /// Kitchen-bath and lifestyle, the same pair the napkin ring card uses further down.
    /// </summary>
    static readonly ParametricTemplateDefinition BagClipCard = BagClipTemplateDefinition.Definition with
    {
        Id = BagClipId,
        DisplayNameKey = "Template.Name.BagClip",
        DescriptionKey = "Template.Description.BagClip",
        CategoryIds = new[] { "kitchen-bath", "lifestyle" },
        Tags = BagClipAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example: f16-a's tags are BagClipAliases, then 插杆 and 开缝外套, then "f16-a"; its id is
    /// "kitchen-bath.bag-clip.f16-a".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> BagClipPresetStarts =
        BagClipPresetEntries.Select(entry => BagClipTemplateDefinition.Definition with
        {
            Id = $"kitchen-bath.bag-clip.{entry.Key}",
            DisplayNameKey = "literal:" + BagClipTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "kitchen-bath", "lifestyle" },
            Tags = BagClipAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Opens the home-hardware families: "light-hook", FamilyAliases, "F17".
    /// </summary>
    static readonly IReadOnlyList<string> LightHookAliases =
        ["light-hook", .. LightHookTemplateDefinition.FamilyAliases, "F17"];

    /// <summary>
    /// Three rows: f17-a and f17-b add two row words each, f17-c adds three (板边, 柜板, 板顶).
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] LightHookPresetEntries =
    {
        ("f17-a", "F17-A", "S01 · 一体 1 件 · 外形 32×21.2×54 · 钩口 14 · 胶贴另备", "粘贴 胶贴"),
        ("f17-b", "F17-B", "S02 · 一体 1 件 · 外形 40×24×62 · 两孔 Ø4.5 · 钩口 16", "螺钉 两孔"),
        ("f17-c", "F17-C", "S03 · 一体 1 件 · 外形 20×45.6×54 · 挂口 18.6 · 被动搭挂", "板边 柜板 板顶"),
    };

    /// <summary>
    /// Home-hardware and lifestyle, the categories shared with the knob pull, tube cap and shim
    /// wedge cards.
    /// </summary>
    static readonly ParametricTemplateDefinition LightHookCard = LightHookTemplateDefinition.Definition with
    {
        Id = LightHookId,
        DisplayNameKey = "Template.Name.LightHook",
        DescriptionKey = "Template.Description.LightHook",
        CategoryIds = new[] { "home-hardware", "lifestyle" },
        Tags = LightHookAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Ids are "home-hardware.light-hook." followed by the key, for example
    /// "home-hardware.light-hook.f17-c".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> LightHookPresetStarts =
        LightHookPresetEntries.Select(entry => LightHookTemplateDefinition.Definition with
        {
            Id = $"home-hardware.light-hook.{entry.Key}",
            DisplayNameKey = "literal:" + LightHookTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "home-hardware", "lifestyle" },
            Tags = LightHookAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// The id word is "furniture-knob-pull", and the preset ids below repeat that longer word
    /// rather than "knob-pull".
    /// </summary>
    static readonly IReadOnlyList<string> KnobPullAliases =
        ["furniture-knob-pull", .. KnobPullTemplateDefinition.FamilyAliases, "F18"];

    /// <summary>
    /// Three rows: f18-a and f18-b add two row words, f18-c adds three (拉手, 双孔, 孔距).
    /// </summary>
    static readonly (string Key, string Name, string Summary, string Aliases)[] KnobPullPresetEntries =
    {
        ("f18-a", "F18-A", "S01 · 一体 1 件 · 外形 32×26×32 · 头 Ø32 · 侧装螺母", "圆钮 圆形"),
        ("f18-b", "F18-B", "S02 · 一体 1 件 · 外形 32.2×28×36 · 6 瓣 · 侧装螺母", "花瓣钮 梅花"),
        ("f18-c", "F18-C", "S03 · 一体 1 件 · 外形 82×36×18 · 孔距 64 · 两组五金另备", "拉手 双孔 孔距"),
    };

    /// <summary>
    /// Home-hardware and lifestyle. The card's id comes from KnobPullId, not from the
    /// "furniture-knob-pull" word used in the preset ids.
    /// </summary>
    static readonly ParametricTemplateDefinition KnobPullCard = KnobPullTemplateDefinition.Definition with
    {
        Id = KnobPullId,
        DisplayNameKey = "Template.Name.KnobPull",
        DescriptionKey = "Template.Description.KnobPull",
        CategoryIds = new[] { "home-hardware", "lifestyle" },
        Tags = KnobPullAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example id: "home-hardware.furniture-knob-pull.f18-a", whose tags end with 圆钮, 圆形 and
    /// "f18-a".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> KnobPullPresetStarts =
        KnobPullPresetEntries.Select(entry => KnobPullTemplateDefinition.Definition with
        {
            Id = $"home-hardware.furniture-knob-pull.{entry.Key}",
            DisplayNameKey = "literal:" + KnobPullTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "home-hardware", "lifestyle" },
            Tags = KnobPullAliases.Concat(entry.Aliases.Split(' ')).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// "tube-end-cap" heads the list and also names the family in the preset ids; "F19" comes last.
    /// </summary>
    static readonly IReadOnlyList<string> TubeCapAliases =
        ["tube-end-cap", .. TubeCapTemplateDefinition.FamilyAliases, "F19"];

    /// <summary>
    /// This table has no Aliases column. Per-preset tags come from
    /// TubeCapTemplateDefinition.PresetAliases(entry.Name), so the alias text lives with the
    /// template, keyed by Name such as "F19-A".
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] TubeCapPresetEntries =
    {
        ("f19-a", "F19-A", "S01 · 一体 1 件 · 外形 29.5×29.5×18 · 管 Ø25（演示）"),
        ("f19-b", "F19-B", "S02 · 一体 1 件 · 外形 27×27×18 · 管 Ø22 内孔（演示）"),
        ("f19-c", "F19-C", "S03 · 一体 1 件 · 外形 29.5×29.5×18 · 方管 25/R4（演示）"),
        ("f19-d", "F19-D", "S04 · 一体 1 件 · 外形 27×27×18 · 方管 22/R2.5 内孔（演示）"),
    };

    /// <summary>
    /// Home-hardware and lifestyle. The card's tags hold only the family list, none of the
    /// per-preset words from PresetAliases.
    /// </summary>
    static readonly ParametricTemplateDefinition TubeCapCard = TubeCapTemplateDefinition.Definition with
    {
        Id = TubeCapId,
        DisplayNameKey = "Template.Name.TubeCap",
        DescriptionKey = "Template.Description.TubeCap",
        CategoryIds = new[] { "home-hardware", "lifestyle" },
        Tags = TubeCapAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// PresetAliases is looked up by Name, not Key. Renaming a Name here without matching it in the
    /// template class changes which extra tags the preset gets.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> TubeCapPresetStarts =
        TubeCapPresetEntries.Select(entry => TubeCapTemplateDefinition.Definition with
        {
            Id = $"home-hardware.tube-end-cap.{entry.Key}",
            DisplayNameKey = "literal:" + TubeCapTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "home-hardware", "lifestyle" },
            Tags = TubeCapAliases.Concat(TubeCapTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// "shim-wedge", FamilyAliases, "F20": the last of the home-hardware families.
    /// </summary>
    static readonly IReadOnlyList<string> ShimWedgeAliases =
        ["shim-wedge", .. ShimWedgeTemplateDefinition.FamilyAliases, "F20"];

    /// <summary>
    /// Per-preset tags come from ShimWedgeTemplateDefinition.PresetAliases, keyed by the Name
    /// column.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] ShimWedgePresetEntries =
    {
        ("f20-a", "F20-A", "S01 · 一体 1 件 · 外形 40×30×3 · 参考平底 20×20（演示）"),
        ("f20-b", "F20-B", "S02 · 一体 1 件 · 外形 60×30×8 · h0 2 → h1 8"),
        ("f20-c", "F20-C", "S03 · 一体 1 件 · 外形 40×30×4 · 6 条横槽"),
    };

    /// <summary>
    /// Home-hardware and lifestyle, like the other three hardware cards.
    /// </summary>
    static readonly ParametricTemplateDefinition ShimWedgeCard = ShimWedgeTemplateDefinition.Definition with
    {
        Id = ShimWedgeId,
        DisplayNameKey = "Template.Name.ShimWedge",
        DescriptionKey = "Template.Description.ShimWedge",
        CategoryIds = new[] { "home-hardware", "lifestyle" },
        Tags = ShimWedgeAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Unlike the engineering parts further down, the PresetAliases result is concatenated as
    /// returned, with no Split step here. Example id: "home-hardware.shim-wedge.f20-b".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> ShimWedgePresetStarts =
        ShimWedgePresetEntries.Select(entry => ShimWedgeTemplateDefinition.Definition with
        {
            Id = $"home-hardware.shim-wedge.{entry.Key}",
            DisplayNameKey = "literal:" + ShimWedgeTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "home-hardware", "lifestyle" },
            Tags = ShimWedgeAliases.Concat(ShimWedgeTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Opens the garden families: "plant-label", FamilyAliases, "F21".
    /// </summary>
    static readonly IReadOnlyList<string> PlantLabelAliases =
        ["plant-label", .. PlantLabelTemplateDefinition.FamilyAliases, "F21"];

    /// <summary>
    /// Per-preset tags come from PlantLabelTemplateDefinition.PresetAliases by Name. This table
    /// carries no alias text.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] PlantLabelPresetEntries =
    {
        ("f21-a", "F21-A", "S01 · 一体 1 件 · 外形 38×80×3 · 主行“薄荷” · 插杆 56"),
        ("f21-b", "F21-B", "S02 · 一体 1 件 · 外形约 45.5×80×3 · 右箭头 · 主行“罗勒”"),
        ("f21-c", "F21-C", "S03 · 插座连插杆＋文字插片 2 件 · 装配 44×83.4×4.9 · 插片“番茄”"),
    };

    /// <summary>
    /// Garden and lifestyle, the categories shared with the planter, plant clip and flower frog
    /// cards.
    /// </summary>
    static readonly ParametricTemplateDefinition PlantLabelCard = PlantLabelTemplateDefinition.Definition with
    {
        Id = PlantLabelId,
        DisplayNameKey = "Template.Name.PlantLabel",
        DescriptionKey = "Template.Description.PlantLabel",
        CategoryIds = new[] { "garden", "lifestyle" },
        Tags = PlantLabelAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Three presets, "garden.plant-label.f21-a" to "garden.plant-label.f21-c", whose extra tags
    /// are fetched with the Names "F21-A" to "F21-C".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> PlantLabelPresetStarts =
        PlantLabelPresetEntries.Select(entry => PlantLabelTemplateDefinition.Definition with
        {
            Id = $"garden.plant-label.{entry.Key}",
            DisplayNameKey = "literal:" + PlantLabelTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "garden", "lifestyle" },
            Tags = PlantLabelAliases.Concat(PlantLabelTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// The id word "planter" is reused as the family part of the preset ids, followed by
    /// FamilyAliases and "F22".
    /// </summary>
    static readonly IReadOnlyList<string> PlanterAliases =
        ["planter", .. PlanterTemplateDefinition.FamilyAliases, "F22"];

    /// <summary>
    /// Four rows, f22-a to f22-d. All four are built on the same PlanterTemplateDefinition; only
    /// the summary, the PresetName and PresetAliases lookups and the key differ between them.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] PlanterPresetEntries =
    {
        ("f22-a", "F22-A", "S01 · 花盆＋底托 2 件 · 装配 68.4×68.4×68.8 · 内径 58 · 3 脚 6 环孔"),
        ("f22-b", "F22-B", "S02 · 花盆＋底托 2 件 · 口部 64 / 内底 46 · 法向壁厚 2 · 环半径 12"),
        ("f22-c", "F22-C", "S03 · 花盆＋底托 2 件 · 内长宽 54×54 R3 · 4 角脚 · 3×3 孔阵"),
        ("f22-d", "F22-D", "S04 · 独立托盘 1 件 · 托内径 76 · 托内深 10 · 可核对目标花盆"),
    };

    /// <summary>
    /// Garden and lifestyle, with PlanterId as the card's id.
    /// </summary>
    static readonly ParametricTemplateDefinition PlanterCard = PlanterTemplateDefinition.Definition with
    {
        Id = PlanterId,
        DisplayNameKey = "Template.Name.Planter",
        DescriptionKey = "Template.Description.Planter",
        CategoryIds = new[] { "garden", "lifestyle" },
        Tags = PlanterAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example: f22-d gives the id "garden.planter.f22-d" and the tags PlanterAliases, then
    /// PresetAliases("F22-D"), then "f22-d".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> PlanterPresetStarts =
        PlanterPresetEntries.Select(entry => PlanterTemplateDefinition.Definition with
        {
            Id = $"garden.planter.{entry.Key}",
            DisplayNameKey = "literal:" + PlanterTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "garden", "lifestyle" },
            Tags = PlanterAliases.Concat(PlanterTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// "plant-clip", FamilyAliases, "F23": with n family words the list holds n + 2 entries.
    /// </summary>
    static readonly IReadOnlyList<string> PlantClipAliases =
        ["plant-clip", .. PlantClipTemplateDefinition.FamilyAliases, "F23"];

    /// <summary>
    /// Three rows. Each Name, "F23-A" to "F23-C", is the lookup key for both PresetName and
    /// PresetAliases.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] PlantClipPresetEntries =
    {
        ("f23-a", "F23-A", "S01 · 环主体＋闭合件 2 件 · 闭合 28×18.8×8 · 植物腔 14 · 支杆贴合 P22"),
        ("f23-b", "F23-B", "S02 · 双腔主体＋闭合件 2 件 · 闭合 33.2×18.8×8 · 两腔 14／6.8 · 支杆窗口"),
        ("f23-c", "F23-C", "S03 · 连接座 1 件 · 36×10×8 · 鞍口 14／6.8 · 两条穿带槽"),
    };

    /// <summary>
    /// Garden and lifestyle, with PlantClipId as the card's id.
    /// </summary>
    static readonly ParametricTemplateDefinition PlantClipCard = PlantClipTemplateDefinition.Definition with
    {
        Id = PlantClipId,
        DisplayNameKey = "Template.Name.PlantClip",
        DescriptionKey = "Template.Description.PlantClip",
        CategoryIds = new[] { "garden", "lifestyle" },
        Tags = PlantClipAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Ids "garden.plant-clip.f23-a" to "garden.plant-clip.f23-c", in table order.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> PlantClipPresetStarts =
        PlantClipPresetEntries.Select(entry => PlantClipTemplateDefinition.Definition with
        {
            Id = $"garden.plant-clip.{entry.Key}",
            DisplayNameKey = "literal:" + PlantClipTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "garden", "lifestyle" },
            Tags = PlantClipAliases.Concat(PlantClipTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// "flower-frog", FamilyAliases, "F24": the last of the garden families.
    /// </summary>
    static readonly IReadOnlyList<string> FlowerFrogAliases =
        ["flower-frog", .. FlowerFrogTemplateDefinition.FamilyAliases, "F24"];

    /// <summary>
    /// Four rows whose summaries all give the same 76×76×7 size, so the key and the rest of the
    /// summary are what tell the presets apart.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] FlowerFrogPresetEntries =
    {
        ("f24-a", "F24-A", "圆形 · 均布孔 · 定位盘 1 件 · 76×76×7 · 中心孔＋圆周 6 孔 ⌀6"),
        ("f24-b", "F24-B", "圆形 · 分区孔 · 定位盘 1 件 · 76×76×7 · 中心区 ⌀10＋外围区 6 孔 ⌀6"),
        ("f24-c", "F24-C", "方形 · 均布孔 · 定位盘 1 件 · 76×76×7 · 3×3 孔 ⌀6"),
        ("f24-d", "F24-D", "方形 · 分区孔 · 定位盘 1 件 · 76×76×7 · 左区 ⌀8 四孔＋右区 ⌀5 四孔"),
    };

    /// <summary>
    /// Garden and lifestyle, with FlowerFrogId as the card's id.
    /// </summary>
    static readonly ParametricTemplateDefinition FlowerFrogCard = FlowerFrogTemplateDefinition.Definition with
    {
        Id = FlowerFrogId,
        DisplayNameKey = "Template.Name.FlowerFrog",
        DescriptionKey = "Template.Description.FlowerFrog",
        CategoryIds = new[] { "garden", "lifestyle" },
        Tags = FlowerFrogAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example id: "garden.flower-frog.f24-d"; its tags end with PresetAliases("F24-D") and
    /// "f24-d".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> FlowerFrogPresetStarts =
        FlowerFrogPresetEntries.Select(entry => FlowerFrogTemplateDefinition.Definition with
        {
            Id = $"garden.flower-frog.{entry.Key}",
            DisplayNameKey = "literal:" + FlowerFrogTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "garden", "lifestyle" },
            Tags = FlowerFrogAliases.Concat(FlowerFrogTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Opens the decor families: "picture-frame", FamilyAliases, "F25".
    /// </summary>
    static readonly IReadOnlyList<string> PictureFrameAliases =
        ["picture-frame", .. PictureFrameTemplateDefinition.FamilyAliases, "F25"];

    /// <summary>
    /// F25-A and F25-B are the same frame rotated: photo 45×60 with front frame 57×72, against
    /// 60×45 with 72×57. That leaves 12 in each direction, or 6 per side.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] PictureFramePresetEntries =
    {
        ("f25-a", "F25-A", "桌面 · 4 件（前框、背板、封条、底座）· 照片 45×60 · 前框 57×72"),
        ("f25-b", "F25-B", "桌面 · 4 件（前框、背板、封条、底座）· 照片 60×45 · 前框 72×57"),
        ("f25-c", "F25-C", "壁挂 · 3 件（前框、背板、封条）· 照片 45×60 · 前框 57×72"),
    };

    /// <summary>
    /// Decor and lifestyle, the pair shared with the holiday pendant, pattern coaster, photo plaque
    /// and bookmark cards.
    /// </summary>
    static readonly ParametricTemplateDefinition PictureFrameCard = PictureFrameTemplateDefinition.Definition with
    {
        Id = PictureFrameId,
        DisplayNameKey = "Template.Name.PictureFrame",
        DescriptionKey = "Template.Description.PictureFrame",
        CategoryIds = new[] { "decor", "lifestyle" },
        Tags = PictureFrameAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Three presets. f25-a and f25-b both copy the picture frame definition without changing its
    /// parameters, so the with expression sets only their id, display text, categories, tags and
    /// accent.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> PictureFramePresetStarts =
        PictureFramePresetEntries.Select(entry => PictureFrameTemplateDefinition.Definition with
        {
            Id = $"decor.picture-frame.{entry.Key}",
            DisplayNameKey = "literal:" + PictureFrameTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "decor", "lifestyle" },
            Tags = PictureFrameAliases.Concat(PictureFrameTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// "holiday-pendant", FamilyAliases, "F26".
    /// </summary>
    static readonly IReadOnlyList<string> HolidayPendantAliases =
        ["holiday-pendant", .. HolidayPendantTemplateDefinition.FamilyAliases, "F26"];

    /// <summary>
    /// Three rows, f26-a to f26-c, looked up through the template class by the Names "F26-A" to
    /// "F26-C".
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] HolidayPendantPresetEntries =
    {
        ("f26-a", "F26-A", "实心底片 · 圆形 ⌀60 · 生日蛋糕与“安安”凹刻"),
        ("f26-b", "F26-B", "镂空连片 · 圆形 ⌀72 · 冬季六辐窗花"),
        ("f26-c", "F26-C", "实心底片 · 胶囊 72×28 · 凸字“EMMA”"),
    };

    /// <summary>
    /// Decor and lifestyle, with HolidayPendantId as the card's id.
    /// </summary>
    static readonly ParametricTemplateDefinition HolidayPendantCard = HolidayPendantTemplateDefinition.Definition with
    {
        Id = HolidayPendantId,
        DisplayNameKey = "Template.Name.HolidayPendant",
        DescriptionKey = "Template.Description.HolidayPendant",
        CategoryIds = new[] { "decor", "lifestyle" },
        Tags = HolidayPendantAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example id: "decor.holiday-pendant.f26-b", with tags HolidayPendantAliases, then
    /// PresetAliases("F26-B"), then "f26-b".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> HolidayPendantPresetStarts =
        HolidayPendantPresetEntries.Select(entry => HolidayPendantTemplateDefinition.Definition with
        {
            Id = $"decor.holiday-pendant.{entry.Key}",
            DisplayNameKey = "literal:" + HolidayPendantTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "decor", "lifestyle" },
            Tags = HolidayPendantAliases.Concat(HolidayPendantTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// "pattern-coaster", FamilyAliases, "F27".
    /// </summary>
    static readonly IReadOnlyList<string> PatternCoasterAliases =
        ["pattern-coaster", .. PatternCoasterTemplateDefinition.FamilyAliases, "F27"];

    /// <summary>
    /// Three rows, f27-a to f27-c; each Summary is shown as written after "literal:".
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] PatternCoasterPresetEntries =
    {
        ("f27-a", "F27-A", "圆形 ⌀84 · 平面 · 内区同心水波凹刻"),
        ("f27-b", "F27-B", "圆角方形 86×86 · 浅槽 · 无图案"),
        ("f27-c", "F27-C", "圆形 ⌀88 · 浅槽 · 十二珠纹边框凸起"),
    };

    /// <summary>
    /// Decor and lifestyle, with PatternCoasterId as the card's id.
    /// </summary>
    static readonly ParametricTemplateDefinition PatternCoasterCard = PatternCoasterTemplateDefinition.Definition with
    {
        Id = PatternCoasterId,
        DisplayNameKey = "Template.Name.PatternCoaster",
        DescriptionKey = "Template.Description.PatternCoaster",
        CategoryIds = new[] { "decor", "lifestyle" },
        Tags = PatternCoasterAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Ids "decor.pattern-coaster.f27-a" to "decor.pattern-coaster.f27-c", in table order.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> PatternCoasterPresetStarts =
        PatternCoasterPresetEntries.Select(entry => PatternCoasterTemplateDefinition.Definition with
        {
            Id = $"decor.pattern-coaster.{entry.Key}",
            DisplayNameKey = "literal:" + PatternCoasterTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "decor", "lifestyle" },
            Tags = PatternCoasterAliases.Concat(PatternCoasterTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// "photo-plaque", FamilyAliases, "F28".
    /// </summary>
    static readonly IReadOnlyList<string> PhotoPlaqueAliases =
        ["photo-plaque", .. PhotoPlaqueTemplateDefinition.FamilyAliases, "F28"];

    /// <summary>
    /// Four rows, f28-a to f28-d, with Names "F28-A" to "F28-D" passed to PresetName and
    /// PresetAliases.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] PhotoPlaquePresetEntries =
    {
        ("f28-a", "F28-A", "浮雕牌 · 无安装件 · panel 66×76×3.2"),
        ("f28-b", "F28-B", "平面灯片 · 无安装件 · panel 66×76×2.4"),
        ("f28-c", "F28-C", "浮雕牌 · 直槽底座 · 装配 72×80×22"),
        ("f28-d", "F28-D", "平面灯片 · 开放 U 形框座 · 装配 76.4×85×26"),
    };

    /// <summary>
    /// Decor and lifestyle, with PhotoPlaqueId as the card's id.
    /// </summary>
    static readonly ParametricTemplateDefinition PhotoPlaqueCard = PhotoPlaqueTemplateDefinition.Definition with
    {
        Id = PhotoPlaqueId,
        DisplayNameKey = "Template.Name.PhotoPlaque",
        DescriptionKey = "Template.Description.PhotoPlaque",
        CategoryIds = new[] { "decor", "lifestyle" },
        Tags = PhotoPlaqueAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example id: "decor.photo-plaque.f28-d", whose last tag is "f28-d".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> PhotoPlaquePresetStarts =
        PhotoPlaquePresetEntries.Select(entry => PhotoPlaqueTemplateDefinition.Definition with
        {
            Id = $"decor.photo-plaque.{entry.Key}",
            DisplayNameKey = "literal:" + PhotoPlaqueTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "decor", "lifestyle" },
            Tags = PhotoPlaqueAliases.Concat(PhotoPlaqueTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// The list begins with "cookie-cutter-stamp", the family word used in the preset ids, rather
    /// than the shorter CookieCutter of the class name.
    /// </summary>
    static readonly IReadOnlyList<string> CookieCutterAliases =
        ["cookie-cutter-stamp", .. CookieCutterTemplateDefinition.FamilyAliases, "F29"];

    /// <summary>
    /// Per-preset tags come from CookieCutterTemplateDefinition.PresetAliases by Name.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] CookieCutterPresetEntries =
    {
        ("f29-a", "F29-A", "S01 仅外切模 · 参数化五角星 · 切出长边 60"),
        ("f29-b", "F29-B", "S02 外切模＋压印器 · App 爪印套模"),
        ("f29-c", "F29-C", "S02 外切模＋压印器 · 圆 ⌀60 · 自绘印纹与文字"),
        ("f29-d", "F29-D", "S02 外切模＋压印器 · App 胡萝卜套模（非对称）"),
    };

    /// <summary>
    /// The display key is "CookieCutterStamp", not "CookieCutter", and the ids below use the
    /// "craft." prefix while the category is "craft-molds". Keep these strings as they are, because
    /// resource lookups and saved ids match them exactly.
    /// </summary>
    static readonly ParametricTemplateDefinition CookieCutterCard = CookieCutterTemplateDefinition.Definition with
    {
        Id = CookieCutterId,
        DisplayNameKey = "Template.Name.CookieCutterStamp",
        DescriptionKey = "Template.Description.CookieCutterStamp",
        CategoryIds = new[] { "craft-molds", "lifestyle" },
        Tags = CookieCutterAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Four presets, for example "craft.cookie-cutter-stamp.f29-c" with tags CookieCutterAliases,
    /// then PresetAliases("F29-C"), then "f29-c".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> CookieCutterPresetStarts =
        CookieCutterPresetEntries.Select(entry => CookieCutterTemplateDefinition.Definition with
        {
            Id = $"craft.cookie-cutter-stamp.{entry.Key}",
            DisplayNameKey = "literal:" + CookieCutterTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "craft-molds", "lifestyle" },
            Tags = CookieCutterAliases.Concat(CookieCutterTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// One cover reference for each library entry whose IsFixture is false, in library order.
    /// Entries marked as fixtures get no cover. Each reference is the prefix joined directly to the
    /// entry key, with no separator added here. An empty library gives an empty list.
    /// </summary>
    static readonly IReadOnlyList<DesignTemplateCoverReference> CookieCutterLibraryCovers =
        CookieCutterTemplateDefinition.Library.Where(e => !e.IsFixture)
            .Select(e => new DesignTemplateCoverReference(CookieCutterLibraryCoverPrefix + e.Key)).ToArray();

    /// <summary>
    /// "hand-stamp", FamilyAliases, "F30".
    /// </summary>
    static readonly IReadOnlyList<string> HandStampAliases =
        ["hand-stamp", .. HandStampTemplateDefinition.FamilyAliases, "F30"];

    /// <summary>
    /// From here, keys use "-p01" style suffixes and Names are "P01" to "P04". PresetName and
    /// PresetAliases receive the short Name, so the template class must recognize these exact
    /// strings.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] HandStampPresetEntries =
    {
        ("f30-p01", "P01", "圆形 ⌀36 · 阳文 · App 爪印图案 · 带柄"),
        ("f30-p02", "P02", "圆角矩形 48×24 · 阳文 · 两行文字＋边框 · 带柄"),
        ("f30-p03", "P03", "圆角方形 32×32 · 阴文 · 单字“印”＋边框 · 无柄"),
        ("f30-p04", "P04", "自绘外形约 44×32 · 阳文 · 笑脸线＋圆点＋“JS” · 带柄"),
    };

    /// <summary>
    /// Craft-molds and lifestyle, the pair shared with the cookie cutter, stencil and emboss tool
    /// cards.
    /// </summary>
    static readonly ParametricTemplateDefinition HandStampCard = HandStampTemplateDefinition.Definition with
    {
        Id = HandStampId,
        DisplayNameKey = "Template.Name.HandStamp",
        DescriptionKey = "Template.Description.HandStamp",
        CategoryIds = new[] { "craft-molds", "lifestyle" },
        Tags = HandStampAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example: the row ("f30-p03", "P03", …) gives the id "craft.hand-stamp.f30-p03", the display
    /// key "literal:" + PresetName("P03"), and tags ending with PresetAliases("P03") and "f30-p03".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> HandStampPresetStarts =
        HandStampPresetEntries.Select(entry => HandStampTemplateDefinition.Definition with
        {
            Id = $"craft.hand-stamp.{entry.Key}",
            DisplayNameKey = "literal:" + HandStampTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "craft-molds", "lifestyle" },
            Tags = HandStampAliases.Concat(HandStampTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// One cover for each graphic, in order, as prefix plus graphic key with nothing in between. No
    /// filter is applied here, unlike the cookie cutter covers.
    /// </summary>
    static readonly IReadOnlyList<DesignTemplateCoverReference> HandStampGraphicCovers =
        HandStampTemplateDefinition.Graphics
            .Select(g => new DesignTemplateCoverReference(HandStampGraphicCoverPrefix + g.Key)).ToArray();

    /// <summary>
    /// "stencil", FamilyAliases, "F31".
    /// </summary>
    static readonly IReadOnlyList<string> StencilAliases =
        ["stencil", .. StencilTemplateDefinition.FamilyAliases, "F31"];

    /// <summary>
    /// Four rows with the Names P01 to P04, the same short names as the hand stamp table. The ids
    /// stay distinct because the keys carry "f31", and the lookups go to StencilTemplateDefinition.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] StencilPresetEntries =
    {
        ("f31-p01", "P01", "圆角矩形 80×46 · 字母“ABC” · 3 座连接桥"),
        ("f31-p02", "P02", "圆角矩形 80×46 · 数字“208” · 3 座连接桥"),
        ("f31-p03", "P03", "圆角矩形 76×60 · 环形通槽＋开放折线 · 1 座连接桥"),
        ("f31-p04", "P04", "圆角矩形 80×60 · “JS→7” · 左右定位孔 ⌀4"),
    };

    /// <summary>
    /// Craft-molds and lifestyle, with StencilId as the card's id.
    /// </summary>
    static readonly ParametricTemplateDefinition StencilCard = StencilTemplateDefinition.Definition with
    {
        Id = StencilId,
        DisplayNameKey = "Template.Name.Stencil",
        DescriptionKey = "Template.Description.Stencil",
        CategoryIds = new[] { "craft-molds", "lifestyle" },
        Tags = StencilAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Ids "craft.stencil.f31-p01" to "craft.stencil.f31-p04"; each preset's tags end with
    /// PresetAliases(Name) and the key.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> StencilPresetStarts =
        StencilPresetEntries.Select(entry => StencilTemplateDefinition.Definition with
        {
            Id = $"craft.stencil.{entry.Key}",
            DisplayNameKey = "literal:" + StencilTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "craft-molds", "lifestyle" },
            Tags = StencilAliases.Concat(StencilTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// One cover for each stencil graphic: prefix plus key, no filtering.
    /// </summary>
    static readonly IReadOnlyList<DesignTemplateCoverReference> StencilGraphicCovers =
        StencilTemplateDefinition.Graphics
            .Select(g => new DesignTemplateCoverReference(StencilGraphicCoverPrefix + g.Key)).ToArray();

    /// <summary>
    /// "emboss-tool", FamilyAliases, "F32".
    /// </summary>
    static readonly IReadOnlyList<string> EmbossToolAliases =
        ["emboss-tool", .. EmbossToolTemplateDefinition.FamilyAliases, "F32"];

    /// <summary>
    /// Four rows, keys f32-p01 to f32-p04, with the Names P01 to P04 sent to
    /// EmbossToolTemplateDefinition.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] EmbossToolPresetEntries =
    {
        ("f32-p01", "P01", "平板 70×50×3 · 圆点＋箭头 · 凸高 0.8"),
        ("f32-p02", "P02", "平板 80×60×3 · 6×4 折线阵列 · 凹深 0.8"),
        ("f32-p03", "P03", "滚筒 R16×40＋叉架 · 6×12 凸点 · 凸高 1"),
        ("f32-p04", "P04", "滚筒 R16×40＋叉架 · “JS→7”＋跨缝线 · 凹深 0.8"),
    };

    /// <summary>
    /// Craft-molds and lifestyle, with EmbossToolId as the card's id.
    /// </summary>
    static readonly ParametricTemplateDefinition EmbossToolCard = EmbossToolTemplateDefinition.Definition with
    {
        Id = EmbossToolId,
        DisplayNameKey = "Template.Name.EmbossTool",
        DescriptionKey = "Template.Description.EmbossTool",
        CategoryIds = new[] { "craft-molds", "lifestyle" },
        Tags = EmbossToolAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example id: "craft.emboss-tool.f32-p04", with tags EmbossToolAliases, then
    /// PresetAliases("P04"), then "f32-p04".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> EmbossToolPresetStarts =
        EmbossToolPresetEntries.Select(entry => EmbossToolTemplateDefinition.Definition with
        {
            Id = $"craft.emboss-tool.{entry.Key}",
            DisplayNameKey = "literal:" + EmbossToolTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "craft-molds", "lifestyle" },
            Tags = EmbossToolAliases.Concat(EmbossToolTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// One cover for each emboss graphic: prefix plus key, no filtering.
    /// </summary>
    static readonly IReadOnlyList<DesignTemplateCoverReference> EmbossToolGraphicCovers =
        EmbossToolTemplateDefinition.Graphics
            .Select(g => new DesignTemplateCoverReference(EmbossToolGraphicCoverPrefix + g.Key)).ToArray();

    /// <summary>
    /// "napkin-ring", FamilyAliases, "F33".
    /// </summary>
    static readonly IReadOnlyList<string> NapkinRingAliases =
        ["napkin-ring", .. NapkinRingTemplateDefinition.FamilyAliases, "F33"];

    /// <summary>
    /// Four rows, keys f33-p01 to f33-p04, with the short Names P01 to P04.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] NapkinRingPresetEntries =
    {
        ("f33-p01", "P01", "圆孔 35 · 云朵牌头 46×22 · 姓名“Alex”凸字"),
        ("f33-p02", "P02", "椭圆孔 40×30 · 花形牌头 46×24 · “JS”＋叶片"),
        ("f33-p03", "P03", "圆孔 35 · 票券牌头 46×22 · 姓名“李明”凹字"),
        ("f33-p04", "P04", "圆孔 35 · 素环（无牌头） · 壁 3、深 14"),
    };

    /// <summary>
    /// Kitchen-bath and lifestyle, the soap dish categories, even though the card sits among the
    /// craft families in this file.
    /// </summary>
    static readonly ParametricTemplateDefinition NapkinRingCard = NapkinRingTemplateDefinition.Definition with
    {
        Id = NapkinRingId,
        DisplayNameKey = "Template.Name.NapkinRing",
        DescriptionKey = "Template.Description.NapkinRing",
        CategoryIds = new[] { "kitchen-bath", "lifestyle" },
        Tags = NapkinRingAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Ids are "kitchen-bath.napkin-ring." followed by the key, for example
    /// "kitchen-bath.napkin-ring.f33-p02".
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> NapkinRingPresetStarts =
        NapkinRingPresetEntries.Select(entry => NapkinRingTemplateDefinition.Definition with
        {
            Id = $"kitchen-bath.napkin-ring.{entry.Key}",
            DisplayNameKey = "literal:" + NapkinRingTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "kitchen-bath", "lifestyle" },
            Tags = NapkinRingAliases.Concat(NapkinRingTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// One cover for each napkin ring graphic: prefix plus key, no filtering.
    /// </summary>
    static readonly IReadOnlyList<DesignTemplateCoverReference> NapkinRingGraphicCovers =
        NapkinRingTemplateDefinition.Graphics
            .Select(g => new DesignTemplateCoverReference(NapkinRingGraphicCoverPrefix + g.Key)).ToArray();

    /// <summary>
    /// No id word is placed before the spread. The list is the template's FamilyAliases followed by
    /// "F34" only.
    /// </summary>
    static readonly IReadOnlyList<string> BookmarkAliases =
        [.. BookmarkTemplateDefinition.FamilyAliases, "F34"];

    /// <summary>
    /// Three rows, keys f34-p01 to f34-p03, with the Names P01 to P03 sent to
    /// BookmarkTemplateDefinition.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] BookmarkPresetEntries =
    {
        ("f34-p01", "P01", "薄片 22×70 · 薄厚 1.2 · “Read”浅刻 0.3"),
        ("f34-p02", "P02", "牌头 48×16＋插片宽 18 · 总长 70 · “Alex”凸字 0.6"),
        ("f34-p03", "P03", "牌头 48×16＋U 槽夹页 · 总长 70 · “Read here”凸字 0.6"),
    };

    /// <summary>
    /// Decor and lifestyle, with BookmarkId as the card's id.
    /// </summary>
    static readonly ParametricTemplateDefinition BookmarkCard = BookmarkTemplateDefinition.Definition with
    {
        Id = BookmarkId,
        DisplayNameKey = "Template.Name.Bookmark",
        DescriptionKey = "Template.Description.Bookmark",
        CategoryIds = new[] { "decor", "lifestyle" },
        Tags = BookmarkAliases,
        AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Example id: "decor.bookmark.f34-p03"; because the alias list has no leading id word, its
    /// tags start directly with the template's FamilyAliases.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> BookmarkPresetStarts =
        BookmarkPresetEntries.Select(entry => BookmarkTemplateDefinition.Definition with
        {
            Id = $"decor.bookmark.{entry.Key}",
            DisplayNameKey = "literal:" + BookmarkTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = new[] { "decor", "lifestyle" },
            Tags = BookmarkAliases.Concat(BookmarkTemplateDefinition.PresetAliases(entry.Name)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// One cover for each bookmark graphic: prefix plus key, no filtering.
    /// </summary>
    static readonly IReadOnlyList<DesignTemplateCoverReference> BookmarkGraphicCovers =
        BookmarkTemplateDefinition.Graphics
            .Select(g => new DesignTemplateCoverReference(BookmarkGraphicCoverPrefix + g.Key)).ToArray();

    /// <summary>
    /// Engineering parts use catalog codes starting with "E" rather than "F". These lists again
    /// hold only FamilyAliases plus the code.
    /// </summary>
    static readonly IReadOnlyList<string> BearingHousingAliases =
        [.. BearingHousingTemplateDefinition.FamilyAliases, "E01"];

    /// <summary>
    /// Names here are single letters "A", "B" and "C". The keys carry the family code, for example
    /// "e01-a", and they are what make the ids and key tags unique.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] BearingHousingPresetEntries =
    {
        ("e01-a", "A", "S01 立式 · 底脚 56×28×5 · 中心高 20 · 本模板候选"),
        ("e01-b", "B", "S02 法兰 · 法兰 44×36×4 · 四孔 · 本模板候选"),
        ("e01-c", "C", "S03 分体＋上盖 · 底脚 60×32×5 · 中心高 20 · 本模板候选"),
    };

    /// <summary>
    /// Categories come from the template class instead of being written here. ToArray gives the
    /// card its own array rather than the list object the template exposes.
    /// </summary>
    static readonly ParametricTemplateDefinition BearingHousingCard = BearingHousingTemplateDefinition.Definition with
    {
        Id = BearingHousingId, DisplayNameKey = "Template.Name.BearingHousing",
        DescriptionKey = "Template.Description.BearingHousing",
        CategoryIds = BearingHousingTemplateDefinition.CategoryIds.ToArray(),
        Tags = BearingHousingAliases, AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// This family reads the per-preset alias string through PresetAlias (singular) and splits it
    /// with RemoveEmptyEntries. Repeated spaces in that string therefore add no empty tags, unlike
    /// the plain Split(' ') used by the earlier families.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> BearingHousingPresetStarts =
        BearingHousingPresetEntries.Select(entry => BearingHousingTemplateDefinition.Definition with
        {
            Id = $"engineering-parts.bearing-housing.{entry.Key}",
            DisplayNameKey = "literal:" + BearingHousingTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = BearingHousingTemplateDefinition.CategoryIds.ToArray(),
            Tags = BearingHousingAliases.Concat(BearingHousingTemplateDefinition.PresetAlias(entry.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Same shape as the bearing housing: FamilyAliases plus "E02", categories from the template,
    /// and aliases split with RemoveEmptyEntries.
    /// </summary>
    static readonly IReadOnlyList<string> BushingAliases =
        [.. BushingTemplateDefinition.FamilyAliases, "E02"];

    /// <summary>
    /// Two rows. The Names "P01" and "P02" go to PresetName and PresetAlias, and the split alias
    /// words come between the family list and the key.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] BushingPresetEntries =
    {
        ("e02-p01", "P01", "S01 直套 · 净孔 8.20 · 外径 14 · 总长 20 · 演示尺寸"),
        ("e02-p02", "P02", "S02 法兰套 · 法兰 20×2 · 外径 14 · 总长 18 · 演示尺寸"),
    };

    /// <summary>
    /// CategoryIds is a new array copied from the template's categories, separate from the array
    /// each bushing preset receives.
    /// </summary>
    static readonly ParametricTemplateDefinition BushingCard = BushingTemplateDefinition.Definition with
    {
        Id = BushingId, DisplayNameKey = "Template.Name.Bushing",
        DescriptionKey = "Template.Description.Bushing",
        CategoryIds = BushingTemplateDefinition.CategoryIds.ToArray(),
        Tags = BushingAliases, AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Id example: "engineering-parts.bushing.e02-p01". The "engineering-parts" prefix is written
    /// here directly, while CategoryIds come from the template class, so changing one does not
    /// change the other.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> BushingPresetStarts =
        BushingPresetEntries.Select(entry => BushingTemplateDefinition.Definition with
        {
            Id = $"engineering-parts.bushing.{entry.Key}",
            DisplayNameKey = "literal:" + BushingTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = BushingTemplateDefinition.CategoryIds.ToArray(),
            Tags = BushingAliases.Concat(BushingTemplateDefinition.PresetAlias(entry.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();

    /// <summary>
    /// Same shape as the other engineering parts, with catalog code "E03".
    /// </summary>
    static readonly IReadOnlyList<string> SplitCollarAliases =
        [.. SplitCollarTemplateDefinition.FamilyAliases, "E03"];

    /// <summary>
    /// P02 and P03 differ only in their numbers and share the same family word. The key and the
    /// literal summary are what tell them apart in search and display.
    /// </summary>
    static readonly (string Key, string Name, string Summary)[] SplitCollarPresetEntries =
    {
        ("e03-p01", "P01", "S01 单开口 · 净孔 8.20 · 外径 24 · 环宽 12 · 演示尺寸"),
        ("e03-p02", "P02", "S02 两半式 · 净孔 8.20 · 外径 24 · 环宽 12 · 演示尺寸"),
        ("e03-p03", "P03", "S02 两半式 · 净孔 12.30 · 外径 30 · 环宽 16 · 演示尺寸"),
    };

    /// <summary>
    /// Like the bushing card, its categories are copied from
    /// SplitCollarTemplateDefinition.CategoryIds with ToArray, and its tags are SplitCollarAliases.
    /// </summary>
    static readonly ParametricTemplateDefinition SplitCollarCard = SplitCollarTemplateDefinition.Definition with
    {
        Id = SplitCollarId, DisplayNameKey = "Template.Name.SplitCollar",
        DescriptionKey = "Template.Description.SplitCollar",
        CategoryIds = SplitCollarTemplateDefinition.CategoryIds.ToArray(),
        Tags = SplitCollarAliases, AccentToken = "Pp.Brush.Brand.Surface",
    };

    /// <summary>
    /// Split collar presets follow the bushing pattern: template categories copied per preset,
    /// aliases from PresetAlias(Name) split without empty entries, then the key.
    /// </summary>
    public static readonly IReadOnlyList<ParametricTemplateDefinition> SplitCollarPresetStarts =
        SplitCollarPresetEntries.Select(entry => SplitCollarTemplateDefinition.Definition with
        {
            Id = $"engineering-parts.split-collar.{entry.Key}",
            DisplayNameKey = "literal:" + SplitCollarTemplateDefinition.PresetName(entry.Name),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = SplitCollarTemplateDefinition.CategoryIds.ToArray(),
            Tags = SplitCollarAliases.Concat(SplitCollarTemplateDefinition.PresetAlias(entry.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Concat(new[] { entry.Key }).ToArray(),
            AccentToken = "Pp.Brush.Brand.Surface",
        }).ToArray();
}
