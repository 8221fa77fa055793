/*
 * Builds a searchable catalog of parametric design templates from a built-in provider and an
 * optional online provider. It checks each definition's identities, versions and default
 * parameters, then projects it into a display record with resolved name, description and category
 * text. The constructor validates and projects the combined definitions once.
 * RefreshProvidersAsync fetches per-provider snapshots without touching the catalog, and only
 * ApplyProviderSnapshots can swap in a new online set, replacing the shared _templates array that
 * GetTemplates, Filter and GetRequired all read. Static preset lists project fixed preset starts
 * once, and StyleOptions picks one of them by template id.
 */
using System.Text.RegularExpressions;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Content.DesignTemplates.Online;

namespace Brinelor.Desktop.Content.DesignTemplates;

public sealed partial class DesignTemplateCatalogService
{
    /// <summary>
    /// Kept apart from _providers so that ApplyProviderSnapshots can rebuild the catalog with the
    /// built-in templates first, whatever snapshot it receives.
    /// </summary>
    private readonly BuiltInLocalTemplateProvider _builtInProvider;
    /// <summary>
    /// Holds the built-in provider first and the online provider second when one was given;
    /// RefreshProvidersAsync queries them in this order, so its snapshots come back in the same
    /// order.
    /// </summary>
    private readonly IReadOnlyList<IDesignTemplateProvider> _providers;
    /// <summary>
    /// The current projected catalog. It is replaced by a new array rather than edited in place, so
    /// a list handed out earlier keeps the contents it had when it was returned.
    /// </summary>
    private IReadOnlyList<DesignTemplateDefinition> _templates;

    /// <summary>
    /// Throws if the combined definitions fail validation, so a constructed instance always starts
    /// with a catalog that passed ValidateDefinitions and could be projected.
    /// </summary>
    public DesignTemplateCatalogService(BuiltInLocalTemplateProvider builtInProvider, V3OnlineTemplateProvider? onlineProvider = null)
    {
        // Only the built-in provider is required; with a null online provider the catalog is built
        // from built-in templates alone.
        _builtInProvider = builtInProvider ?? throw new ArgumentNullException(nameof(builtInProvider));
        _providers = onlineProvider is null
            ? [_builtInProvider]
            : [_builtInProvider, onlineProvider];
        // Validation runs on the combined array, so the minimum count of 20 applies to built-in
        // plus online templates together, and an id or alias repeated across the two providers is
        // rejected.
        var definitions = onlineProvider is null
            ? _builtInProvider.Templates.ToArray()
            : [.. _builtInProvider.Templates, .. onlineProvider.Templates];
        // Validation must come before projection: Project indexes the first category id and throws
        // on a text key it cannot resolve, and ValidateDefinitions gives the clearer identity and
        // parameter errors first.
        ValidateDefinitions(definitions);
        _templates = Project(definitions);
    }

    /// <summary>
    /// Returns the same array instance until ApplyProviderSnapshots replaces it.
    /// </summary>
    public IReadOnlyList<DesignTemplateDefinition> GetTemplates() => _templates;

    /// <summary>
    /// Takes snapshots as returned by RefreshProvidersAsync and, when one qualifies, rebuilds the
    /// catalog from the built-in templates followed by that snapshot's templates. Built-in
    /// snapshots are ignored because the built-ins are always read from the provider directly.
    /// </summary>
    public IReadOnlyList<DesignTemplateDefinition> ApplyProviderSnapshots(IReadOnlyList<DesignTemplateCatalogSnapshot> snapshots)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        // Only a snapshot whose ProviderId is exactly "v3-online" and that carries exactly 29
        // templates qualifies, and LastOrDefault takes the last such one in list order. An error
        // snapshot from RefreshProvidersAsync has zero templates, so it never qualifies and the
        // current catalog is kept.
        var snapshot = snapshots.LastOrDefault(
            item => item.ProviderId == "v3-online"
                && item.Templates.Count == 29);
        // With no qualifying snapshot the existing catalog is returned unchanged and nothing is
        // rebuilt.
        if (snapshot is null) return _templates;
        ParametricTemplateDefinition[] definitions = [
            .. _builtInProvider.Templates,
            .. snapshot.Templates];
        // If validation or projection throws, the method exits before the assignment below, so
        // _templates still holds the previous catalog.
        ValidateDefinitions(definitions);
        var projected = Project(definitions);
        // Assigned only after both validation and projection succeed; from here on GetTemplates,
        // Filter and GetRequired see the new set.
        _templates = projected;
        return projected;
    }

    /// <summary>
    /// Asks each provider for its catalog in turn and returns one snapshot per provider, in
    /// provider order, even when a provider fails. It does not change _templates; pass the result
    /// to ApplyProviderSnapshots to apply it.
    /// </summary>
    public async Task<IReadOnlyList<DesignTemplateCatalogSnapshot>> RefreshProvidersAsync(
        DesignTemplateCatalogRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Sized to the provider count, because every provider adds exactly one snapshot: its
        // catalog or an error placeholder.
        var snapshots = new List<DesignTemplateCatalogSnapshot>(_providers.Count);
        foreach (var provider in _providers)
        {
            // Providers are awaited one after another, so a slow first provider delays the second.
            try { snapshots.Add(await provider.GetCatalogAsync(request, cancellationToken).ConfigureAwait(false)); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                // Any other exception, including a cancellation not caused by the caller's token,
                // becomes an empty snapshot stamped with the current UTC time and a diagnostic
                // naming the exception type. For example, an HttpRequestException gives
                // "provider-error:HttpRequestException".
                snapshots.Add(new DesignTemplateCatalogSnapshot(
                    provider.ProviderId, DateTimeOffset.UtcNow,
                    Array.Empty<ParametricTemplateDefinition>(), [$"provider-error:{exception.GetType().Name}"]));
            }
        }
        return snapshots;
    }

    /// <summary>
    /// Returns a new array of the current catalog entries that pass every requested filter; a
    /// filter whose argument is null, blank or not requested is skipped. Filters combine with AND,
    /// while the text search matches if any one field contains the text.
    /// </summary>
    public IReadOnlyList<DesignTemplateDefinition> Filter(
        string? searchText,
        string? categoryId,
        bool practicalPartsOnly,
        TemplateLifecycleState? lifecycleState = null,
        TemplateSourceKind? source = null,
        Func<DesignTemplateDefinition, string>? additionalSearchText = null)
    {
        // Trimming means "  gear " searches for "gear", and whitespace-only input counts as no
        // search.
        var search = searchText?.Trim() ?? string.Empty;
        // Reads _templates once at this point, so the whole query runs against one consistent
        // catalog even if ApplyProviderSnapshots replaces the field meanwhile.
        IEnumerable<DesignTemplateDefinition> query = _templates;
        if (practicalPartsOnly)
        {
            query = query.Where(template => template.IsPracticalPart);
        }

        // The value "all" means no category filter, as does a null or blank id.
        if (!string.IsNullOrWhiteSpace(categoryId) && categoryId != "all")
        {
            // Category ids are compared case-sensitively, and a template matches when any of its
            // category ids equals the argument, not only the first one used for its display label.
            query = query.Where(template => template.Contract.CategoryIds.Contains(categoryId, StringComparer.Ordinal));
        }

        if (lifecycleState is { } lifecycle)
        {
            query = query.Where(template => template.Contract.LifecycleState == lifecycle);
        }

        if (source is { } sourceKind)
        {
            query = query.Where(template => template.Contract.Source == sourceKind);
        }

        // Text search ignores case across name, description, id, each tag and the optional caller
        // text. The callback is invoked only when there is search text, and a missing callback
        // counts as no match.
        if (search.Length > 0)
        {
            query = query.Where(template =>
                template.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                || template.Description.Contains(search, StringComparison.OrdinalIgnoreCase)
                || template.Id.Contains(search, StringComparison.OrdinalIgnoreCase)
                || template.Contract.Tags.Any(tag => tag.Contains(search, StringComparison.OrdinalIgnoreCase))
                || (additionalSearchText?.Invoke(template).Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // The Where clauses are lazy, so materializing here runs the filters once and returns a
        // snapshot that later catalog changes do not affect.
        return query.ToArray();
    }

    /// <summary>
    /// Looks a template up by its current id or any alias in AllIds. Validation forbids the same
    /// alias on two definitions, so at most one template can match.
    /// </summary>
    public DesignTemplateDefinition GetRequired(string id)
    {
        // Null, empty or whitespace ids throw ArgumentException before any lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // The match is case-sensitive: "Text-Signage.Name-Tag" would not find
        // "text-signage.name-tag" and throws KeyNotFoundException.
        return _templates.FirstOrDefault(template => template.Contract.AllIds.Contains(id, StringComparer.Ordinal))
            ?? throw new KeyNotFoundException($"未知模板：{id}。");
    }

    /// <summary>
    /// Throws InvalidDataException on the first rule a definition breaks, so a bad catalog is
    /// rejected as a whole and never partly applied.
    /// </summary>
    private static void ValidateDefinitions(IReadOnlyList<ParametricTemplateDefinition> definitions)
    {
        // The whole list must hold at least 20 definitions.
        if (definitions.Count < 20)
        {
            throw new InvalidDataException("首期本地模板目录不得少于 20 项。");
        }

        // Catalog keys must be unique across all definitions.
        var catalogKeys = new HashSet<string>(StringComparer.Ordinal);
        // Ids and aliases share one set across every definition, so an alias equal to another
        // definition's id or alias is rejected.
        var aliases = new HashSet<string>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            // Provider id, template id and generator id must each be a stable id, all three
            // version numbers must be positive, and there must be at least one parameter. The
            // catalog-key check is last in the chain, so a key is only added to the set once the
            // other checks pass.
            if (!StableIdRegex().IsMatch(definition.ProviderId)
                || !StableIdRegex().IsMatch(definition.Id)
                || !StableIdRegex().IsMatch(definition.GeneratorId)
                || definition.Version <= 0
                || definition.GeneratorVersion <= 0
                || definition.ParameterSchemaVersion <= 0
                || definition.Parameters.Count == 0
                || !catalogKeys.Add(definition.CatalogKey))
            {
                throw new InvalidDataException($"模板定义 {definition.Id} 的身份或版本无效。");
            }

            // Each alias must also be a stable id; the duplicate test runs in the same condition,
            // so the first offending alias stops the whole validation.
            foreach (var alias in definition.AllIds)
            {
                if (!StableIdRegex().IsMatch(alias) || !aliases.Add(alias))
                {
                    throw new InvalidDataException($"模板身份或迁移别名重复：{alias}。");
                }
            }

            // Builds the default parameter set keyed by parameter id. Two parameters with the same
            // id make ToDictionary throw ArgumentException here, before TemplateParameterValidator
            // runs.
            var defaults = definition.Parameters.ToDictionary(parameter => parameter.Id, parameter => parameter.DefaultValue, StringComparer.Ordinal);
            // Checks that the definition's own defaults pass its parameter rules, so a template is
            // never listed with a default state that fails validation.
            var validation = TemplateParameterValidator.Validate(definition, defaults);
            if (!validation.IsValid)
            {
                // All issue messages are joined into one exception message, so every failing
                // default is reported at once rather than only the first.
                throw new InvalidDataException(
                    $"模板 {definition.Id} 的默认参数无效：{string.Join("；", validation.Issues.Select(issue => issue.Message))}");
            }
        }
    }

    /// <summary>
    /// Wraps each contract with display text resolved through ResolveText and a category label
    /// taken from its first category id. It indexes CategoryIds[0], so each definition needs at
    /// least one category. An unknown text key makes the whole projection throw.
    /// </summary>
    private static IReadOnlyList<DesignTemplateDefinition> Project(IReadOnlyList<ParametricTemplateDefinition> definitions)
    {
        return definitions
            .Select(contract => new DesignTemplateDefinition(
                contract,
                ResolveText(contract.DisplayNameKey),
                ResolveText(contract.DescriptionKey),
                ResolveCategory(contract.CategoryIds[0])))
            .ToArray();
    }

    /// <summary>
    /// Maps a category id to its display label; an id with no entry is returned unchanged and shown
    /// as it is.
    /// </summary>
    private static string ResolveCategory(string id) => id switch
    {
        "text-signage" => "文字与标识",
        "creative-decor" => "创意与展示",
        "containers" => "容器与收纳",
        "stands-holders" => "支架与固定",
        "kitchen-bath" => "厨房卫浴",
        "home-hardware" => "家居配件",
        "garden" => "花草园艺",
        "fastener-interfaces" => "实用零件",
        "relief" => "图片浮雕",
        "gears" => "齿轮与传动",
        "engineering-parts" => "工程零件",
        "v3-online" => "在线模板",
        _ => id
    };

    /// <summary>
    /// Turns a display key into text. A key beginning with "literal:" carries its own text, and any
    /// other key must be listed below or InvalidDataException is thrown.
    /// </summary>
    private static string ResolveText(string key)
    {
        if (key.StartsWith("literal:", StringComparison.Ordinal))
        {
            // Strips only the prefix, so "literal:Hello" yields "Hello", and "literal:" alone
            // yields an empty string.
            return key["literal:".Length..];
        }

        // Several description keys return another template definition's DescriptionKey property as
        // the text, taken as is and not passed back through this method.
        return key switch
        {
            "Template.Name.NameTag" => "姓名挂牌",
            "Template.Description.NameTag" => "生成网格类姓名挂牌，应用后可随时重新打开“姓名挂牌设置”修改文字、图案与尺寸",
            "Template.Name.DeskSign" => "桌面铭牌",
            "Template.Name.QrStand" => "二维码立牌",
            "Template.Name.DoorSign" => "门牌与房间标识",
            "Template.Description.DoorSign" => "房间名称、门号、图标说明与门把状态牌；八外形、四安装方式、双面内容与真实孔距",
            "Template.Name.StorageLabel" => "收纳标签与标签夹",
            "Template.Name.StorageBox" => "分格收纳盒",
            "Template.Description.StorageBox" => "单格、等分、网格、不等宽、长格＋小格与低前口；按外尺寸、内腔或放置空间定尺寸",
            "Template.Name.DeskTray" => "桌面托盘",
            "Template.Description.DeskTray" => "六外形、四受限分区与三种盘沿；按外尺寸或真实平底定尺寸，盘底凹刻与前侧凸字",
            "Template.Name.PenHolder" => "笔筒与多格文具架",
            "Template.Description.PenHolder" => "单筒、并排多格、前低后高与后筒＋前托盘；逐格前缘高、共用墙取较高，竖筋、圆润口沿与平面标识区",
            "Template.Name.LiddedBox" => "带盖收纳盒与罐／礼品盒",
            "Template.Description.LiddedBox" => "外套盖、内塞盖、平推滑盖与圆罐旋盖；盒体与盖子两件同源，矩形类单轴分格，多行祝福、缎带、蝴蝶结与边框",
            "Template.Name.DeviceStand" => "手机与平板支架",
            "Template.Description.DeviceStand" => "轻量三角一体、双侧支撑与两片插接便携；按带壳厚度与设备尺寸适配，可选边充边用通道与底板脚垫槽",
            "Template.Name.CableOrganizer" => "线缆固定夹",
            "Template.Description.CableOrganizer" => "1–8 路直通线孔，等孔径或逐路不同孔径；开放导线槽或受控窄口，背胶粘贴或左右两孔螺钉",
            "Template.Name.CableWinder" => "线材绕线器",
            "Template.Description.CableWinder" => "双耳、卡片、十字与绕线盘四款；按实测线径与线长沿同一条连续路径排线计长，两端侧向压入的定位卡位",
            "Template.Name.HeadphoneStand" => "耳机支架",
            "Template.Description.HeadphoneStand" => "桌边夹持、两孔壁挂与桌面独立三款同一参数体系；按实测头梁与耳机包络检查承托、净空、取放与安装过程",
            "Template.Name.SoapDish" => "沥水皂盒",
            "Template.Name.SpongeRack" => "海绵收纳架",
            "Template.Name.ToothbrushRack" => "牙刷收纳架",
            "Template.Name.BagClip" => "袋口夹",
            "Template.Description.BagClip" => "插杆式、滑动夹与弹性夹设计候选三款同一参数体系；按袋口平放宽、折法与叠层核对覆盖、配合与完整开合路径，弹性夹体材料与开合未验证",
            "Template.Name.LightHook" => "轻物挂钩",
            "Template.Description.LightHook" => "粘贴底座、螺钉固定与板边挂钩三款同一参数体系；按挂物、胶贴、两孔或板材核对钩口、最窄通道、承托与完整取放路径，实际承载、粘接与紧固未验证",
            "Template.Name.KnobPull" => "家具旋钮与拉手",
            "Template.Name.TubeCap" => "端盖与保护帽",
            "Template.Description.TubeCap" => "圆管、方管、外套式与内塞式四款同一参数体系；管件测量与设计参数分开，按真实轮廓核对净距、承托、到位与插拔过程，另有短试配片；实物保持与密封未验证",
            "Template.Name.ShimWedge" => "轻载垫块与找平楔",
            "Template.Name.PlantLabel" => "植物标签",
            "Template.Description.PlantLabel" => "直插牌、箭头牌与可换插片三款同一参数体系；真实字形凸出或凹刻，按真实材料层核对插片装入、插土与盆底；土中保持、换片、阅读与耐候未经实物验证",
            "Template.Name.Planter" => "花盆与底托",
            "Template.Name.PlantClip" => "植物支撑夹",
            "Template.Name.FlowerFrog" => "插花定位盘",
            "Template.Description.FlowerFrog" => "圆形／方形 × 均布孔／分区孔同一参数体系；带孔盘体承放在瓶口上，可选一体下定位圈与孔口倒角，按理想几何核对瓶口支撑、定位圈配合、花茎穿入与安装／取出全过程；承载、抗倾覆、抗滑与花茎保护未经实物验证",
            "Template.Name.PictureFrame" => "完整相框",
            "Template.Name.HolidayPendant" => "节日与个性挂件",
            "Template.Name.PatternCoaster" => "图案杯垫",
            "Template.Name.PhotoPlaque" => "照片纪念牌与灯片",
            "Template.Description.PhotoPlaque" => "从本地 PNG／JPEG 图片生成可打印的灰度高度／厚度实体：浮雕牌（亮高暗低）或平面灯片（暗厚亮薄），可选直槽底座或开放 U 形框座；图片只在本机读取、按内容身份保存到工程，不上传；按理想几何核对落座、配合、装入／取出过程、参考误差域与名义支承；图像层次、透光表现与保持力待实物验证",
            "Template.Name.CookieCutterStamp" => "饼干切模与压印器",
            "Template.Description.CookieCutterStamp" => "由一条目标切出轮廓生成可打印的外切模，可选生成同一来源的独立压印器；外框与印纹可来自外形库、成套图案、本地 SVG 或二维自绘",
            "Template.Name.HandStamp" => "手工印章",
            "Template.Name.Stencil" => "描画模板",
            "Template.Name.EmbossTool" => "压纹板与纹理滚轮",
            "Template.Description.EmbossTool" => EmbossToolTemplateDefinition.Definition.DescriptionKey,
            "Template.Name.NapkinRing" => "个性餐巾环",
            "Template.Description.NapkinRing" => NapkinRingTemplateDefinition.Definition.DescriptionKey,
            "Template.Name.Bookmark" => "个性书签",
            "Template.Description.Bookmark" => BookmarkTemplateDefinition.Definition.DescriptionKey,
            "Template.Name.BearingHousing" => "轴承座",
            "Template.Description.BearingHousing" => BearingHousingTemplateDefinition.Definition.DescriptionKey,
            "Template.Name.Bushing" => "衬套与带肩轴套",
            "Template.Description.Bushing" => BushingTemplateDefinition.Definition.DescriptionKey,
            "Template.Name.SplitCollar" => "分体轴环与限位环",
            "Template.Description.SplitCollar" => SplitCollarTemplateDefinition.Definition.DescriptionKey,
            "Template.Description.Stencil" => "生成一块可打印的描画模板板：板外形、描画开口（字母、数字、轮廓图案、线条通槽）、把字腔孤岛接回外板的连接桥与可选定位孔，融合成一个贯通全厚、正宽度连通的封闭实体；编辑的就是从操作者一侧看的正读内容，不镜像。偏置为真实等距，连通按正宽度判断；笔具按直立圆截面的有限分段，与有限纸面、参考障碍和放置—描画—取下过程一起按理想二维区域与板厚解析检查。模板平整度、桥条强度与寿命、笔具实际进入、实际线宽与墨水渗边未经实物验证",
            "Template.Description.HandStamp" => "生成可打印的手工印章：保底板、工作面与可选一体握柄是同一个章体；印面外形可来自参数化外形、本地 SVG 或二维自绘，图文由基础图案、两行文字、自绘线条与填充或本地 SVG 组合，可选边框，阳文或阴文；编辑的是正读印迹，镜像只在制造时做一次；SVG 与描摹参考图只在本机读取、不上传；按理想几何核对纸面接触、测试障碍与接近—保持—离开过程；实际着墨、印迹清晰度、纸张吸墨、材料弹性、握持与寿命未经实物验证",
            "Template.Description.PatternCoaster" => "圆形／圆角矩形 × 平面／浅槽 × 内区／边框 × 无／凹刻／凸起同一参数体系；一个打印本体，图案可为同心水波、珠纹、四瓣花或本地 SVG；按理想几何核对剩余底厚、边沿与图案连接，杯底参考按真实杯底核对材料关系、落位、接触支承与竖直放置过程；防滑、冷凝水与材料适用性待实物验证",
            "Template.Description.HolidayPendant" => "实心底片／镂空连片 × 生日、节日、家庭装饰、个性姓名同一参数体系；一个打印本体，图案与真实字形文字可凹刻、凸起、贯穿或作实体，连接桥跨过贯穿区；按理想几何核对连通、孔边保留材料、连接颈、剩余底厚与绳的穿入／退出；承载、绳结保持与悬挂使用未经实物验证",
            "Template.Description.PictureFrame" => "桌面／壁挂两个使用分支同一参数体系；前框真实开窗、照片空区与背板导轨分开，照片与背板从顶部插入、封条与两颗螺钉锁住入口；按理想几何核对压边覆盖、照片与背板适配、承托保持、紧固与装配换片全过程；照片保持、桌放稳定与壁挂承载未经实物验证",
            "Template.Description.PlantClip" => "环形、双孔与固定绑带孔式三款同一参数体系；真实植物腔、支杆腔或鞍口、贯通穿带槽与支杆窗口，按理想几何核对植物净空间、支杆适配、止挡、绑带回路与安装／取下全过程；夹持、抗滑、防伤茎与耐候未经实物验证",
            "Template.Description.Planter" => "直筒、锥形、方盆与独立托盘四款同一参数体系；真实盆腔、贯通排水孔与一体支脚，底托按真实截面偏置推导；落座接触、竖直放入路径、排水连通与集水容量按真实几何核对，排水、防漏与耐候未经实物验证",
            "Template.Description.ShimWedge" => "平垫、斜楔、带防滑槽三款同一参数体系；补偿高度、坡长与真实槽结构实际生效，按真实上表面核对与被支承物脚底的接触类型、接触面积与插入过程；实物防滑、承载与变形未验证",
            "Template.Description.KnobPull" => "圆钮、花瓣钮与双孔拉手三款同一参数体系；侧装六角螺母、螺钉从家具板背面穿入，按原孔、五金与板厚核对孔槽、尺寸链、承托与完整安装路径，实际紧固未验证",
            "Template.Description.ToothbrushRack" => "立式孔架、分隔架与可拆底盘三款同一参数体系；按每位实测牙刷检查整段通过、尾端承托与下定位区、刷头与取刷路径，可拆底盘款核对接水与拆洗",
            "Template.Description.SpongeRack" => "台面沥水、挂边沥水与两孔固定三款同一参数体系；按实测海绵检查侧立放置、承托与取放，导水去向、挂口与安装孔分层核对",
            "Template.Description.SoapDish" => "格栅＋接水盘、可拆双层外排与一体斜排水三款同一参数体系；按实测肥皂检查承托、排水或接水容量、落座与拆洗路径",
            "Template.Description.StorageLabel" => "贴附平标签、穿绳挂牌、可换插片座（打印插片或纸卡）与板边挂夹；文字、编号、图案与真实配合尺寸",
            "Template.Description.QrStand" => "本地编码网址、文本或 Wi-Fi 的桌面立牌，码点为实体几何，可选一体、插片或双面三角",
            "Template.Description.DeskSign" => "一体倾斜、可换插片或双面三角三种结构；文字内容，可两面显示",
            "Template.Name.OpenBox" => "开放收纳盒",
            "Template.Description.OpenBox" => "可配置壁厚与底厚的开放盒体",
            "Template.Name.StarWheel" => "星形轮",
            "Template.Description.StarWheel" => "创意星形轮廓；不是渐开线工程齿轮",
            "Template.Name.PhotoFrame" => "相框",
            "Template.Description.PhotoFrame" => "可配置边框的空相框；当前不包含照片浮雕",
            "Template.Name.HollowJar" => "中空瓶罐",
            "Template.Description.HollowJar" => "带加厚口沿的中空容器；当前无盖体和螺纹",
            "Template.Name.ThroughHoleBlock" => "通孔块",
            "Template.Description.ThroughHoleBlock" => "中心通孔与块体尺寸可编辑",
            "Template.Name.MetricClearanceHole" => "螺栓间隙孔",
            "Template.Description.MetricClearanceHole" => "M2 至 M8 与 Close/Normal/Loose 产品配合预设",
            "Template.Name.CountersinkHole" => "沉头孔块",
            "Template.Description.CountersinkHole" => "贯穿孔与 90° 公制沉头组成的可编辑接口",
            "Template.Name.CounterboreHole" => "圆柱沉孔块",
            "Template.Description.CounterboreHole" => "贯穿孔与圆柱头部沉孔组成的可编辑接口",
            "Template.Name.CaptiveNutTrap" => "六角螺母陷阱",
            "Template.Description.CaptiveNutTrap" => "按螺母对边尺寸和入口间隙生成六角孔",
            "Template.Name.HeatSetInsertBoss" => "热熔铜螺母柱",
            "Template.Description.HeatSetInsertBoss" => "按实测安装孔和外径生成；使用前需按铜螺母规格验证",
            "Template.Name.SelfTappingBoss" => "自攻螺丝柱",
            "Template.Description.SelfTappingBoss" => "导孔、外壳与可选加强筋的工程验证模板",
            "Template.Name.RoundStandoff" => "圆形隔离柱",
            "Template.Description.RoundStandoff" => "内孔、外径与高度可配置的圆形隔离柱",
            "Template.Name.HexStandoff" => "六角隔离柱",
            "Template.Description.HexStandoff" => "六角外壳与中心孔组成的隔离柱",
            "Template.Name.FlatWasher" => "平垫片",
            "Template.Description.FlatWasher" => "内径、外径和厚度可配置的垫片",
            "Template.Name.LBracket" => "L 形安装角码",
            "Template.Description.LBracket" => "双板与安装孔组成的可编辑角码",
            "Template.Name.PanelClip" => "面板卡扣与线缆夹",
            "Template.Description.PanelClip" => "面板槽与线缆孔组合的工程验证模板",
            "Template.Name.QrCode" => "可打印二维码",
            "Template.Description.QrCode" => "使用真实二维码矩阵生成带静区的水密凸起网格",
            "Template.Name.Stamp" => "镜像印章",
            "Template.Description.Stamp" => "支持阳文、阴文和明确印迹方向的轮廓印章",
            "Template.Name.CookieCutter" => "饼干切模",
            "Template.Description.CookieCutter" => "分离切割壁、压印壁和握持加强环的轮廓切模",
            "Template.Name.ChristmasOrnament" => "圣诞挂件",
            "Template.Description.ChristmasOrnament" => "带边框、实际挂孔和最小桥接门禁的轮廓挂件",
            "Template.Name.PhotoRelief" => "图片浮雕",
            "Template.Description.PhotoRelief" => "图片灰阶映射为封边水密高度场；原图不上传",
            "Template.Name.PlanarLithophane" => "平面照片灯片",
            "Template.Description.PlanarLithophane" => "按透光厚度语义将暗部映射为更厚区域",
            "Template.Name.MetricThreadRod" => "公制外螺纹杆",
            "Template.Description.MetricThreadRod" => "ISO 公制 60° 粗牙解析外螺纹；打印补偿与标准尺寸分离",
            "Template.Name.MetricHexBolt" => "公制六角螺栓",
            "Template.Description.MetricHexBolt" => "真实公制螺旋牙面与六角头组合的打印适配件",
            "Template.Name.MetricHexNut" => "公制六角螺母",
            "Template.Description.MetricHexNut" => "真实公制内螺纹刀具与六角实体组成的打印适配件",
            "Template.Name.UnifiedThreadRod" => "UNC/UNF 外螺纹杆",
            "Template.Description.UnifiedThreadRod" => "ASME Unified 60° UNC/UNF 规格的解析外螺纹",
            "Template.Name.UnifiedHexBolt" => "UNC/UNF 六角螺栓",
            "Template.Description.UnifiedHexBolt" => "Unified 英制牙型与六角头组合的打印适配件",
            "Template.Name.UnifiedHexNut" => "UNC/UNF 六角螺母",
            "Template.Description.UnifiedHexNut" => "Unified 英制内螺纹刀具与六角实体组成的打印适配件",
            "Template.Name.ThreadedKnob" => "螺纹手拧旋钮",
            "Template.Description.ThreadedKnob" => "多瓣旋钮与真实内螺纹刀具组成的实验打印件",
            "Template.Name.PrintBottleThread" => "可打印瓶口与盖",
            "Template.Description.PrintBottleThread" => "大螺距打印适配牙型；不作为 ISO/UN 密封螺纹",
            "Template.Name.InvoluteSpurGear" => "渐开线直齿轮",
            "Template.Description.InvoluteSpurGear" => "按模数、压力角、变位和齿侧间隙生成真实渐开线齿形",
            "Template.Name.MatchingRack" => "匹配齿条",
            "Template.Description.MatchingRack" => "与直齿轮共享模数、压力角和齿距的解析齿条",
            "Template.Name.InvoluteGearPair" => "渐开线齿轮对",
            "Template.Description.InvoluteGearPair" => "按解析中心距生成主动轮和从动轮双对象提案",
            _ => throw new InvalidDataException(
                $"缺少模板本地化资源：{key}。"),
        };
    }

    /// <summary>
    /// Stable ids are lowercase ASCII letters and digits in segments joined by single dots or
    /// hyphens. "text-signage.name-tag" matches, while "Text", "a..b", "a-" and ".a" do not,
    /// because of the uppercase letter, empty segments or a separator at an end.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex StableIdRegex();

    /// <summary>
    /// Each preset list below is projected once, when the type's static fields are initialized, and
    /// does not pass through ValidateDefinitions. A key that ResolveText cannot resolve would
    /// therefore surface as an exception during type initialization rather than on first use of
    /// that one list.
    /// </summary>
    public static IReadOnlyList<DesignTemplateDefinition> DoorSignQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.DoorSignPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> StorageLabelQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.StorageLabelPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> StorageBoxQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.StorageBoxPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> DeskTrayQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.DeskTrayPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> PenHolderQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.PenHolderPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> LiddedBoxQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.LiddedBoxPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> DeviceStandQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.DeviceStandPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> CableOrganizerQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.CableOrganizerPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> CableWinderQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.CableWinderPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> HeadphoneStandQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.HeadphoneStandPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> SoapDishQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.SoapDishPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> SpongeRackQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.SpongeRackPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> ToothbrushRackQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.ToothbrushRackPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> BagClipQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.BagClipPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> LightHookQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.LightHookPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> KnobPullQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.KnobPullPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> TubeCapQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.TubeCapPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> ShimWedgeQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.ShimWedgePresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> PlantLabelQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.PlantLabelPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> PlanterQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.PlanterPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> PlantClipQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.PlantClipPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> FlowerFrogQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.FlowerFrogPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> PictureFrameQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.PictureFramePresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> HolidayPendantQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.HolidayPendantPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> PatternCoasterQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.PatternCoasterPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> PhotoPlaqueQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.PhotoPlaquePresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> CookieCutterQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.CookieCutterPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> HandStampQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.HandStampPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> StencilQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.StencilPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> EmbossToolQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.EmbossToolPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> NapkinRingQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.NapkinRingPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> BookmarkQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.BookmarkPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> BearingHousingQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.BearingHousingPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> BushingQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.BushingPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> SplitCollarQuickPresets { get; } =
        Project(BuiltInLocalTemplateProvider.SplitCollarPresetStarts);

    public static IReadOnlyList<DesignTemplateDefinition> NameplateStylePresets { get; } =
        Project(BuiltInLocalTemplateProvider.NameplatePresetStarts);

    /// <summary>
    /// Desk-sign and QR-stand presets come from the same preset starts and are split by id prefix.
    /// A start id beginning with "text-signage.desk-sign." goes only here, and one beginning with
    /// neither prefix appears in neither list.
    /// </summary>
    public static IReadOnlyList<DesignTemplateDefinition> DeskPlateStylePresets { get; } =
        Project(BuiltInLocalTemplateProvider.DeskPlatePresetStarts
            .Where(start => start.Id.StartsWith("text-signage.desk-sign.", StringComparison.Ordinal))
            .ToArray());

    /// <summary>
    /// Takes the other half of the shared desk plate starts: those whose id begins with
    /// "text-signage.qr-stand.".
    /// </summary>
    public static IReadOnlyList<DesignTemplateDefinition> QrStandStylePresets { get; } =
        Project(BuiltInLocalTemplateProvider.DeskPlatePresetStarts
            .Where(start => start.Id.StartsWith("text-signage.qr-stand.", StringComparison.Ordinal))
            .ToArray());

    /// <summary>
    /// Returns the preset list for a template id, or an empty list for a null or unmatched id.
    /// </summary>
    public static IReadOnlyList<DesignTemplateDefinition> StyleOptions(string? templateId)
    {
        // Matching is exact and case-sensitive on the template id; aliases are not resolved as
        // they are in GetRequired, so an alias gets the empty list. The three engineering-parts
        // ids return an empty list explicitly rather than their projected preset lists.
        return templateId switch
        {
            "text-signage.name-tag" => NameplateStylePresets,
            "text-signage.desk-sign" => DeskPlateStylePresets,
            "text-signage.qr-stand" => QrStandStylePresets,
            "text-signage.door-sign" => DoorSignQuickPresets,
            "text-signage.storage-label" => StorageLabelQuickPresets,
            "containers.storage-box" => StorageBoxQuickPresets,
            "containers.desk-tray" => DeskTrayQuickPresets,
            "containers.pen-holder" => PenHolderQuickPresets,
            "containers.lidded-box" => LiddedBoxQuickPresets,
            "stands-holders.device-stand" => DeviceStandQuickPresets,
            "stands-holders.cable-organizer" => CableOrganizerQuickPresets,
            "stands-holders.cable-winder" => CableWinderQuickPresets,
            "stands-holders.headphone-stand" => HeadphoneStandQuickPresets,
            "kitchen-bath.soap-dish" => SoapDishQuickPresets,
            "kitchen-bath.sponge-rack" => SpongeRackQuickPresets,
            "kitchen-bath.toothbrush-rack" => ToothbrushRackQuickPresets,
            "kitchen-bath.bag-clip" => BagClipQuickPresets,
            "home-hardware.light-hook" => LightHookQuickPresets,
            "home-hardware.furniture-knob-pull" => KnobPullQuickPresets,
            "home-hardware.tube-end-cap" => TubeCapQuickPresets,
            "home-hardware.shim-wedge" => ShimWedgeQuickPresets,
            "garden.plant-label" => PlantLabelQuickPresets,
            "garden.planter" => PlanterQuickPresets,
            "garden.plant-clip" => PlantClipQuickPresets,
            "garden.flower-frog" => FlowerFrogQuickPresets,
            "decor.picture-frame" => PictureFrameQuickPresets,
            "decor.holiday-pendant" => HolidayPendantQuickPresets,
            "decor.pattern-coaster" => PatternCoasterQuickPresets,
            "decor.photo-plaque" => PhotoPlaqueQuickPresets,
            "craft.cookie-cutter-stamp" => CookieCutterQuickPresets,
            "craft.hand-stamp" => HandStampQuickPresets,
            "craft.stencil" => StencilQuickPresets,
            "craft.emboss-tool" => EmbossToolQuickPresets,
            "kitchen-bath.napkin-ring" => NapkinRingQuickPresets,
            "decor.bookmark" => BookmarkQuickPresets,
            "engineering-parts.bearing-housing" => Array.Empty<DesignTemplateDefinition>(),
            "engineering-parts.bushing" => Array.Empty<DesignTemplateDefinition>(),
            "engineering-parts.split-collar" => Array.Empty<DesignTemplateDefinition>(),
            _ => Array.Empty<DesignTemplateDefinition>(),
        };
    }
}
