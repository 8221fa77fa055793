/*
 * Turns template, series, parameter and option data into display text for the current UI language,
 * and falls back to the source text when no translation applies. Each public method first decides
 * whether an item counts as built-in local content. It does so by checking the provider id, the
 * online flag and two static id sets. Foreign items are returned unchanged; the rest get a
 * localization key, and the private Lookup resolves it. Lookup treats a key that comes back
 * unchanged, or that throws KeyNotFoundException, as missing and returns the fallback. The three
 * static tables are built once at type initialization and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Stateless helpers; every method takes the localization service as a parameter, so results follow
/// whatever language that service currently serves.
/// </summary>
internal static class DesignTemplateDisplayText
{
    /// <summary>
    /// Provider id that marks built-in templates; Name, Description and ParameterSummary compare it
    /// ordinally with ==, so other casings count as foreign.
    /// </summary>
    private const string BuiltInProviderId = "builtin";

    /// <summary>
    /// Ids of local templates whose labels, help text and option choices may be localized. Matching
    /// is ordinal and case-sensitive. ParameterLabel, ParameterHelp and Choice check only this set,
    /// not PresetIds. An id present only in PresetIds can therefore get a localized name while its
    /// parameter labels stay raw.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlySet<string> LocalTemplateIds =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "containers.desk-tray",
            "containers.hollow-jar",
            "containers.lidded-box",
            "containers.open-box",
            "containers.pen-holder",
            "containers.storage-box",
            "craft.cookie-cutter-stamp",
            "craft.emboss-tool",
            "craft.hand-stamp",
            "craft.stencil",
            "creative-decor.photo-frame",
            "creative-decor.star-wheel",
            "creative.christmas-ornament",
            "creative.cookie-cutter",
            "creative.qr-code",
            "creative.stamp",
            "fastener-interfaces.captive-nut-trap",
            "fastener-interfaces.counterbore-hole",
            "fastener-interfaces.countersink-hole",
            "fastener-interfaces.flat-washer",
            "fastener-interfaces.heat-set-insert-boss",
            "fastener-interfaces.hex-standoff",
            "fastener-interfaces.l-bracket",
            "fastener-interfaces.metric-clearance-hole",
            "fastener-interfaces.panel-clip",
            "fastener-interfaces.round-standoff",
            "fastener-interfaces.self-tapping-boss",
            "fastener-interfaces.through-hole-block",
            "gears.gear-pair",
            "gears.involute-spur",
            "gears.matching-rack",
            "home-hardware.light-hook",
            "home-hardware.furniture-knob-pull",
            "home-hardware.tube-end-cap",
            "home-hardware.shim-wedge",
            "garden.plant-label",
            "garden.planter",
            "garden.plant-clip",
            "garden.flower-frog",
            "decor.picture-frame",
            "decor.holiday-pendant",
            "decor.pattern-coaster",
            "decor.photo-plaque",
            "decor.bookmark",
            "engineering-parts.bearing-housing",
            "engineering-parts.bushing",
            "engineering-parts.split-collar",
            "kitchen-bath.soap-dish",
            "kitchen-bath.sponge-rack",
            "kitchen-bath.toothbrush-rack",
            "kitchen-bath.bag-clip",
            "kitchen-bath.napkin-ring",
            "relief.photo-relief",
            "relief.planar-lithophane",
            "stands-holders.cable-organizer",
            "stands-holders.cable-winder",
            "stands-holders.device-stand",
            "stands-holders.headphone-stand",
            "text-signage.desk-sign",
            "text-signage.door-sign",
            "text-signage.name-tag",
            "text-signage.storage-label",
            "text-signage.qr-stand",
            "threads.hand-knob",
            "threads.metric-bolt",
            "threads.metric-nut",
            "threads.metric-rod",
            "threads.printable-bottle-neck",
            "threads.unified-bolt",
            "threads.unified-nut",
            "threads.unified-rod"
        };

    /// <summary>
    /// Ids of all preset starts exposed by BuiltInLocalTemplateProvider, flattened into one ordinal
    /// set. ToHashSet drops duplicate ids across the lists. Reading these collections here triggers
    /// the provider's static initialization when this class is first used. Membership decides both
    /// whether a template counts as registered local and whether PresetKey builds a preset-specific
    /// key.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlySet<string> PresetIds =
        BuiltInLocalTemplateProvider.NameplatePresetStarts
            .Concat(BuiltInLocalTemplateProvider.DeskPlatePresetStarts)
            .Concat(BuiltInLocalTemplateProvider.DoorSignPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.StorageLabelPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.StorageBoxPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.DeskTrayPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.PenHolderPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.LiddedBoxPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.DeviceStandPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.CableOrganizerPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.CableWinderPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.HeadphoneStandPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.SoapDishPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.SpongeRackPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.ToothbrushRackPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.BagClipPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.LightHookPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.KnobPullPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.TubeCapPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.ShimWedgePresetStarts)
            .Concat(BuiltInLocalTemplateProvider.PlantLabelPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.PlanterPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.PlantClipPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.FlowerFrogPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.PictureFramePresetStarts)
            .Concat(BuiltInLocalTemplateProvider.HolidayPendantPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.PatternCoasterPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.PhotoPlaquePresetStarts)
            .Concat(BuiltInLocalTemplateProvider.CookieCutterPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.HandStampPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.StencilPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.EmbossToolPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.NapkinRingPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.BookmarkPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.BearingHousingPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.BushingPresetStarts)
            .Concat(BuiltInLocalTemplateProvider.SplitCollarPresetStarts)
            .Select(static template => template.Id)
            .ToHashSet(System.StringComparer.Ordinal);

    // Known current labels only. Unknown imported sources must remain untouched.
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> ParameterLabelKeys =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["文字"] = "Template.Parameter.Text",
            ["字体"] = "Template.Parameter.Font",
            ["宽度"] = "Template.Parameter.Width",
            ["高度"] = "Template.Parameter.Height",
            ["厚度"] = "Template.Parameter.Thickness",
            ["字高"] = "Template.Parameter.TextHeight",
            ["圆角"] = "Template.Parameter.Corner",
            ["启用挂孔"] = "Template.Parameter.HoleEnabled",
            ["挂孔直径"] = "Template.Parameter.HangingHoleDiameter",
            ["挂孔横向位置"] = "Template.Parameter.HolePositionX",
            ["挂孔纵向位置"] = "Template.Parameter.HolePositionY",
            ["底深"] = "Template.Parameter.BaseDepth",
            ["立面高度"] = "Template.Parameter.FaceHeight",
            ["立面倾角"] = "Template.Parameter.FaceTilt",
            ["底座厚度"] = "Template.Parameter.BaseThickness",
            ["立面厚度"] = "Template.Parameter.FaceThickness",
            ["文字边距"] = "Template.Parameter.TextMargin",
            ["外宽"] = "Template.Parameter.OuterWidth",
            ["外深"] = "Template.Parameter.OuterDepth",
            ["壁厚"] = "Template.Parameter.WallThickness",
            ["底厚"] = "Template.Parameter.BottomThickness",
            ["分隔板数量"] = "Template.Parameter.DividerCount",
            ["分隔板厚度"] = "Template.Parameter.DividerThickness",
            ["外径"] = "Template.Parameter.OuterDiameter",
            ["星角数量"] = "Template.Parameter.StarPointCount",
            ["内径比例"] = "Template.Parameter.InnerRadiusRatio",
            ["中心孔"] = "Template.Parameter.CenterHole",
            ["外高"] = "Template.Parameter.OuterHeight",
            ["边框"] = "Template.Parameter.Border",
            ["外框圆角"] = "Template.Parameter.OuterFrameCorner",
            ["直径 X"] = "Template.Parameter.DiameterX",
            ["直径 Y"] = "Template.Parameter.DiameterY",
            ["口沿高度"] = "Template.Parameter.RimHeight",
            ["口沿增厚"] = "Template.Parameter.RimThickening",
            ["深度"] = "Template.Parameter.Depth",
            ["孔数"] = "Template.Parameter.HoleCount",
            ["孔径"] = "Template.Parameter.HoleDiameter",
            ["安装方式"] = "Template.Parameter.MountingMode",
            ["安装孔径"] = "Template.Parameter.MountingHoleDiameter",
            ["块宽"] = "Template.Parameter.BlockWidth",
            ["块深"] = "Template.Parameter.BlockDepth",
            ["块高"] = "Template.Parameter.BlockHeight",
            ["孔配合"] = "Template.Parameter.HoleFit",
            ["块厚"] = "Template.Parameter.BlockThickness",
            ["边距"] = "Template.Parameter.Margin",
            ["沉孔深度"] = "Template.Parameter.CounterboreDepth",
            ["入口间隙"] = "Template.Parameter.EntryClearance",
            ["柱外径"] = "Template.Parameter.BossOuterDiameter",
            ["柱高"] = "Template.Parameter.BossHeight",
            ["导孔"] = "Template.Parameter.PilotHole",
            ["加强筋数量"] = "Template.Parameter.RibCount",
            ["内孔"] = "Template.Parameter.InnerHole",
            ["对边"] = "Template.Parameter.AcrossFlats",
            ["内径"] = "Template.Parameter.InnerDiameter",
            ["长度"] = "Template.Parameter.Length",
            ["板厚"] = "Template.Parameter.PlateThickness",
            ["夹宽"] = "Template.Parameter.ClipWidth",
            ["夹深"] = "Template.Parameter.ClipDepth",
            ["夹持径"] = "Template.Parameter.ClampingDiameter",
            ["公称规格"] = "Template.Parameter.NominalSize",
            ["螺母规格"] = "Template.Parameter.NutSize",
            ["二维码内容"] = "Template.Parameter.QrContent",
            ["纠错级别"] = "Template.Parameter.ErrorCorrection",
            ["模块尺寸"] = "Template.Parameter.ModuleSize",
            ["静区模块"] = "Template.Parameter.QuietZone",
            ["基底厚度"] = "Template.Parameter.SubstrateThickness",
            ["特征高度"] = "Template.Parameter.FeatureHeight",
            ["反相"] = "Template.Parameter.Invert",
            ["印章轮廓"] = "Template.Parameter.StampPaths",
            ["底座边距"] = "Template.Parameter.BaseMargin",
            ["印面高度/深度"] = "Template.Parameter.StampReliefDepth",
            ["镜像印迹"] = "Template.Parameter.MirroredImprint",
            ["阴文"] = "Template.Parameter.Recessed",
            ["增加手柄"] = "Template.Parameter.HandleEnabled",
            ["切模轮廓"] = "Template.Parameter.CutterPaths",
            ["切割壁厚"] = "Template.Parameter.CuttingWallThickness",
            ["切割壁高"] = "Template.Parameter.CuttingWallHeight",
            ["握持边宽"] = "Template.Parameter.GripWidth",
            ["握持边高"] = "Template.Parameter.GripHeight",
            ["启用压印壁"] = "Template.Parameter.EmbossEnabled",
            ["压印内缩"] = "Template.Parameter.EmbossInset",
            ["压印壁高"] = "Template.Parameter.EmbossHeight",
            ["挂件轮廓"] = "Template.Parameter.OrnamentPaths",
            ["图片"] = "Template.Parameter.Image",
            ["物理宽度"] = "Template.Parameter.PhysicalWidth",
            ["物理高度"] = "Template.Parameter.PhysicalHeight",
            ["最大厚度"] = "Template.Parameter.MaximumThickness",
            ["亮度"] = "Template.Parameter.Brightness",
            ["对比度"] = "Template.Parameter.Contrast",
            ["Gamma"] = "Template.Parameter.Gamma",
            ["负浮雕"] = "Template.Parameter.NegativeRelief",
            ["平滑半径"] = "Template.Parameter.SmoothingRadius",
            ["网格精度"] = "Template.Parameter.MeshPrecision",
            ["边框采样"] = "Template.Parameter.BorderSamples",
            ["圆角半径"] = "Template.Parameter.CornerRadius",
            ["最薄厚度"] = "Template.Parameter.MinimumThickness",
            ["最厚厚度"] = "Template.Parameter.ThickestThickness",
            ["透光 Gamma"] = "Template.Parameter.TransmissionGamma",
            ["安装边采样"] = "Template.Parameter.MountingBorderSamples",
            ["螺纹规格"] = "Template.Parameter.ThreadSize",
            ["螺纹长度"] = "Template.Parameter.ThreadLength",
            ["旋钮外径"] = "Template.Parameter.KnobDiameter",
            ["旋钮高度"] = "Template.Parameter.KnobHeight",
            ["旋钮瓣数"] = "Template.Parameter.KnobLobes",
            ["左旋"] = "Template.Parameter.LeftHanded",
            ["径向补偿"] = "Template.Parameter.RadialCompensation",
            ["公称直径"] = "Template.Parameter.NominalDiameter",
            ["打印螺距"] = "Template.Parameter.PrintThreadPitch",
            ["啮合长度"] = "Template.Parameter.EngagementLength",
            ["瓶口/盖壁厚"] = "Template.Parameter.BottleWall",
            ["模数"] = "Template.Parameter.GearModule",
            ["齿数"] = "Template.Parameter.ToothCount",
            ["压力角"] = "Template.Parameter.PressureAngle",
            ["齿宽"] = "Template.Parameter.FaceWidth",
            ["基座厚度"] = "Template.Parameter.FoundationThickness",
            ["齿侧间隙"] = "Template.Parameter.Backlash",
            ["主动轮齿数"] = "Template.Parameter.DriverTeeth",
            ["从动轮齿数"] = "Template.Parameter.DrivenTeeth",
            ["六角对边"] = "Template.Parameter.HexAcrossFlats",
            ["变位系数"] = "Template.Parameter.ProfileShift",
            ["轮毂直径"] = "Template.Parameter.HubDiameter",
            ["轮毂延伸"] = "Template.Parameter.HubExtension",
            ["启用键槽"] = "Template.Parameter.KeyslotEnabled",
            ["键槽宽度"] = "Template.Parameter.KeyslotWidth",
            ["模型名称"] = "Design.Online.Runtime.Field.ModelName",
            ["源模型"] = "Design.Online.Runtime.Field.SourceModel",
            ["底模"] = "Design.Online.Runtime.Field.SourceModel",
            ["连接路径"] = "Design.Online.Runtime.Field.Path",
            ["装配零件"] = "Design.Online.Runtime.Field.Parts",
            ["仅随已批准 HTTPS 任务提交"] = "Design.Online.Runtime.Help.ModelName",
            ["提交到已批准 HTTPS 建模服务的文字"] = "Design.Online.Runtime.Help.Text",
            ["服务端允许字体"] = "Design.Online.Runtime.Help.Font",
            ["服务端稳定 SrcMeshName"] = "Design.Online.Runtime.Help.SourceModel",
            ["在 7×7 点阵上连接相邻点并覆盖全部点"] = "Design.Online.Runtime.Help.Path",
            ["按服务端稳定零件 ID 选择"] = "Design.Online.Runtime.Help.Parts",
            ["从服务端目录返回的稳定底模资源中选择"] =
                "Design.Online.Runtime.Help.SourceModel",
            ["选择 PNG/JPEG/WebP；原图仅保存在本次会话内存中。"] =
                "Template.Help.Image",
            ["可替换为受控 SVG 轮廓；默认使用内置确定性轮廓。"] =
                "Template.Help.PathSet"
        };

    /// <summary>
    /// Localized template name. Templates that are not built-in, are online, or are unknown to both
    /// id sets keep their own Name.
    /// </summary>
    internal static string Name(
        DesignTemplateDefinition template,
        IDesktopLocalizationService texts)
    {
        // All three conditions must pass; an online template from the built-in provider is still
        // treated as foreign.
        if (template.ProviderId != BuiltInProviderId
            || template.IsOnlineTemplate
            || !IsRegisteredLocal(template.Id))
        {
            // The raw name is returned without any lookup.
            return template.Name;
        }

        // A preset key takes priority over the contract's DisplayNameKey; if the chosen key has no
        // translation, Lookup returns template.Name.
        return Lookup(
            PresetKey(template.Id, "Name") ?? template.Contract.DisplayNameKey,
            template.Name,
            texts);
    }

    /// <summary>
    /// Localized description, gated exactly like Name so that a template's name and description are
    /// either both localized or both raw.
    /// </summary>
    internal static string Description(
        DesignTemplateDefinition template,
        IDesktopLocalizationService texts)
    {
        // Same gate as in Name: built-in provider, offline, and registered in one of the id sets.
        if (template.ProviderId != BuiltInProviderId
            || template.IsOnlineTemplate
            || !IsRegisteredLocal(template.Id))
        {
            // Foreign or online templates show their own description.
            return template.Description;
        }

        // Tries the preset's Description key first, then the contract's DescriptionKey, and falls
        // back to template.Description.
        return Lookup(
            PresetKey(template.Id, "Description") ?? template.Contract.DescriptionKey,
            template.Description,
            texts);
    }

    /// <summary>
    /// Short " · "-joined list of parameter labels for a template card. Unlike Name, this skips the
    /// IsRegisteredLocal check. Any offline built-in template is processed, and ParameterLabel then
    /// decides per label whether to localize.
    /// </summary>
    internal static string ParameterSummary(
        DesignTemplateDefinition template,
        IDesktopLocalizationService texts)
    {
        // Online or non-built-in templates keep their stored summary text.
        if (template.IsOnlineTemplate
            || template.ProviderId != BuiltInProviderId)
        {
            // The stored summary is shown unchanged.
            return template.ParameterSummary;
        }

        // The desk sign uses a fixed summary key instead of the generated label list; it is read
        // through the indexer directly, not Lookup.
        if (template.Id == "text-signage.desk-sign")
        {
            // Goes through the indexer directly, so a missing key follows the service's own
            // behaviour.
            return texts["Template.Summary.DeskSign"];
        }

        // The QR stand also has a fixed summary key.
        if (template.Id == "text-signage.qr-stand")
        {
            // Read through the indexer directly, like the desk-sign summary.
            return texts["Template.Summary.QrStand"];
        }

        // With no presentation ids, the first three parameters in declaration order are used.
        // Otherwise each id is resolved in the listed order, and ids with no matching parameter
        // are dropped. For example, ids [width, missing, text] yield the width and text parameters
        // in that order. A repeated id appears twice.
        var exposed = template.PresentationParameterIds.Count == 0
            ? template.Parameters.Take(3)
            : template.PresentationParameterIds
                .Select(id => template.Parameters.FirstOrDefault(parameter => parameter.Id == id))
                .Where(static parameter => parameter is not null)!
                .Cast<TemplateParameterDescriptor>();
        // Null when the generator has no template-specific UI prefix, in which case only the
        // generic parameter label is used.
        var prefix = TemplateUiPrefix(template);
        // With a prefix, the template's own field key is tried first and the generic label serves
        // as fallback. The fallback label is computed eagerly for each parameter, even when the
        // field key resolves.
        return string.Join(" · ", exposed.Select(parameter => prefix is null
            ? ParameterLabel(template.Id, parameter, texts)
            : Lookup(
                TemplateUiText.FieldKey(prefix, parameter.Id),
                ParameterLabel(template.Id, parameter, texts),
                texts)));
    }

    /// <summary>
    /// Series name from the key Design.Series.{Key}.Name; for example, key "boxes" looks up
    /// Design.Series.boxes.Name and falls back to series.Name.
    /// </summary>
    internal static string SeriesName(
        DesignSeriesEntry series,
        IDesktopLocalizationService texts)
    {
        // The series key is interpolated unchanged, so it must match the resource naming exactly.
        return Lookup($"Design.Series.{series.Key}.Name", series.Name, texts);
    }

    /// <summary>
    /// Series summary from Design.Series.{Key}.Summary, falling back to the entry's own Summary.
    /// </summary>
    internal static string SeriesSummary(
        DesignSeriesEntry series,
        IDesktopLocalizationService texts)
    {
        // Same lookup-with-fallback pattern as SeriesName.
        return Lookup($"Design.Series.{series.Key}.Summary", series.Summary, texts);
    }

    /// <summary>
    /// Badge text for preview-only series; the literal argument is used only when the resource key
    /// is missing.
    /// </summary>
    internal static string SeriesPreviewBadge(IDesktopLocalizationService texts)
    {
        // The fallback literal is shown only when the key is missing or echoed back.
        return Lookup("Design.Series.Preview", "预览（未开放）", texts);
    }

    /// <summary>
    /// Localized series category; entries without a CategoryId have no key to look up.
    /// </summary>
    internal static string SeriesCategory(
        DesignSeriesEntry series,
        IDesktopLocalizationService texts)
    {
        // A null CategoryId returns series.Category as is; otherwise
        // Design.Series.Category.{CategoryId} is tried with that text as fallback.
        return series.CategoryId is null
            ? series.Category
            : Lookup($"Design.Series.Category.{series.CategoryId}", series.Category, texts);
    }

    /// <summary>
    /// Maps a template's generator id to the resource prefix used by its dedicated design screen,
    /// so summary labels match the field names shown there.
    /// </summary>
    private static string? TemplateUiPrefix(DesignTemplateDefinition template)
    {
        // Only the contract's generator id decides the prefix; the template id plays no part.
        var generator = template.Contract.GeneratorId;
        // Right-associative ternary chain. The first generator id that compares equal wins, and an
        // id matching none of the definitions yields null.
        return generator == DeskPlateTemplateDefinition.Definition.GeneratorId
            ? "Design.DeskPlate"
            : generator == DoorSignTemplateDefinition.Definition.GeneratorId
                ? "Design.DoorSign"
                : generator == StorageLabelTemplateDefinition.Definition.GeneratorId
                    ? "Design.StorageLabel"
                    : generator == StorageBoxTemplateDefinition.Definition.GeneratorId
                        ? "Design.StorageBox"
                        : generator == DeskTrayTemplateDefinition.Definition.GeneratorId
                            ? "Design.DeskTray"
                            : generator == PenHolderTemplateDefinition.Definition.GeneratorId
                                ? "Design.PenHolder"
                                : generator == LiddedBoxTemplateDefinition.Definition.GeneratorId
                                    ? "Design.LiddedBox"
                                    : generator == DeviceStandTemplateDefinition.Definition.GeneratorId
                                        ? "Design.DeviceStand"
                                        : generator == CableOrganizerTemplateDefinition.Definition.GeneratorId
                                            ? "Design.CableOrganizer"
                                            : generator == CableWinderTemplateDefinition.Definition.GeneratorId
                                                ? "Design.CableWinder"
                                                : generator == HeadphoneStandTemplateDefinition.Definition.GeneratorId
                                                    ? "Design.HeadphoneStand"
                                                    : generator == SoapDishTemplateDefinition.Definition.GeneratorId
                                                        ? "Design.SoapDish"
                                                        : generator == SpongeRackTemplateDefinition.Definition.GeneratorId
                                                            ? "Design.SpongeRack"
                                                            : generator == ToothbrushRackTemplateDefinition.Definition.GeneratorId
                                                                ? "Design.ToothbrushRack"
                                                                : generator == BagClipTemplateDefinition.Definition.GeneratorId
                                                                    ? "Design.BagClip"
                                        : generator == LightHookTemplateDefinition.Definition.GeneratorId
                                            ? "Design.LightHook"
                                        : generator == KnobPullTemplateDefinition.Definition.GeneratorId
                                            ? "Design.KnobPull"
                                        : generator == TubeCapTemplateDefinition.Definition.GeneratorId
                                            ? "Design.TubeCap"
                                        : generator == ShimWedgeTemplateDefinition.Definition.GeneratorId
                                            ? "Design.ShimWedge"
                                        : generator == PlantLabelTemplateDefinition.Definition.GeneratorId
                                            ? "Design.PlantLabel"
                                        : generator == PlanterTemplateDefinition.Definition.GeneratorId
                                            ? "Design.Planter"
                                        : generator == PlantClipTemplateDefinition.Definition.GeneratorId
                                            ? "Design.PlantClip"
                                        : generator == FlowerFrogTemplateDefinition.Definition.GeneratorId
                                            ? "Design.FlowerFrog"
                                        : generator == PictureFrameTemplateDefinition.Definition.GeneratorId
                                            ? "Design.PictureFrame"
                                        : generator == HolidayPendantTemplateDefinition.Definition.GeneratorId
                                            ? "Design.HolidayPendant"
                                        : generator == PatternCoasterTemplateDefinition.Definition.GeneratorId
                                            ? "Design.PatternCoaster"
                                        : generator == PhotoPlaqueTemplateDefinition.Definition.GeneratorId
                                            ? "Design.PhotoPlaque"
                                        : generator == CookieCutterTemplateDefinition.Definition.GeneratorId
                                            ? "Design.CookieCutter"
                                        : generator == HandStampTemplateDefinition.Definition.GeneratorId
                                            ? "Design.HandStamp"
                                        : generator == StencilTemplateDefinition.Definition.GeneratorId
                                            ? "Design.Stencil"
                                        : generator == EmbossToolTemplateDefinition.Definition.GeneratorId
                                            ? "Design.EmbossTool"
                                        : generator == NapkinRingTemplateDefinition.Definition.GeneratorId
                                            ? "Design.NapkinRing"
                                        : generator == BookmarkTemplateDefinition.Definition.GeneratorId
                                            ? "Design.Bookmark"
                                        : generator == BearingHousingTemplateDefinition.Definition.GeneratorId
                                            ? "Design.BearingHousing"
                                        : generator == BushingTemplateDefinition.Definition.GeneratorId
                                            ? "Design.Bushing"
                                        : generator == SplitCollarTemplateDefinition.Definition.GeneratorId
                                            ? "Design.SplitCollar"
                                            : null;
    }

    /// <summary>
    /// Display label for one parameter. When the template is not in LocalTemplateIds and
    /// usesKnownSchemaText is false, the LabelKey is returned verbatim. Otherwise the LabelKey is
    /// mapped through ParameterLabelKeys.
    /// </summary>
    internal static string ParameterLabel(
        string templateId,
        TemplateParameterDescriptor descriptor,
        IDesktopLocalizationService texts,
        bool usesKnownSchemaText = false)
    {
        // usesKnownSchemaText lets callers localize labels of non-local templates whose schema
        // text is known to match the table.
        return (!usesKnownSchemaText && !LocalTemplateIds.Contains(templateId))
            ? descriptor.LabelKey
            : Label(descriptor.LabelKey, texts);
    }

    /// <summary>
    /// Help text for one parameter. A few local templates get specific or computed help, and the
    /// optional current values feed the computed cases.
    /// </summary>
    internal static string ParameterHelp(
        string templateId,
        TemplateParameterDescriptor descriptor,
        IDesktopLocalizationService texts,
        bool usesKnownSchemaText = false,
        IReadOnlyDictionary<string, TemplateParameterValue>? values = null)
    {
        // Reads a numeric parameter value. A missing id, a null values map, or any other value
        // type gives 0, so the formulas below still produce a number.
        double Number(string id) => values?.GetValueOrDefault(id) switch
        {
            TemplateNumberValue number => number.Value,
            TemplateIntegerValue number => number.Value,
            TemplateRangeValue range => range.Value,
            _ => 0
        };

        // Non-local templates skip every special case below.
        if (!LocalTemplateIds.Contains(templateId))
        {
            // Their HelpKey is returned raw unless the caller vouches for the schema text.
            return !usesKnownSchemaText ? descriptor.HelpKey : Label(descriptor.HelpKey, texts);
        }

        // Margin on the desk sign uses dedicated help text instead of its HelpKey.
        if (templateId == "text-signage.desk-sign" && descriptor.Id == "margin")
        {
            // Read through the indexer directly, not Lookup.
            return texts["Template.Help.Margin"];
        }

        // Both relief generators share one help text for the resolution parameter.
        if ((templateId == "relief.photo-relief"
             || templateId == "relief.planar-lithophane")
            && descriptor.Id == "resolution")
        {
            // Shared help key for the resolution parameter of the relief templates.
            return texts["Template.Help.Resolution"];
        }

        // The computed hints need current values; without them the code falls through to the
        // generic HelpKey label at the end.
        if (values is not null
            && templateId == "text-signage.name-tag"
            && descriptor.Id == "holeOffsetY")
        {
            // Distance left for the hole offset: half of depth minus the hole diameter, less 2.
            // For example, depth 20 and hole diameter 4 give (20 - 4) / 2 - 2 = 6.
            var holeDistance = (Number("depth") - Number("holeDiameter")) / 2 - 2;
            // Negative distances are clamped to 0, and "0.##" keeps at most two decimals, so 6
            // prints as "6" and 2.125 as "2.13".
            return texts.Format(
                "Template.Help.HoleOffset",
                Math.Max(0, holeDistance).ToString("0.##"));
        }

        // Hub diameter help for the spur gear is computed from module, tooth count and profile
        // shift.
        if (values is not null
            && templateId == "gears.involute-spur"
            && descriptor.Id == "hubDiameter")
        {
            // module × (teeth − 3.5 + 2 × shift). For example, module 2, 20 teeth and shift 0 give
            // 2 × 16.5 = 33; module 1.5, 17 teeth and shift 0.25 give 1.5 × 14 = 21.
            var ultimateDiameter = Number("module")
                                   * (Number("toothCount") - 3.5
                                      + 2 * Number("profileShift"));
            // Clamped at 0 and formatted with up to two decimals before being inserted into the
            // help text.
            return texts.Format(
                "Template.Help.HubDiameter",
                Math.Max(0, ultimateDiameter).ToString("0.##"));
        }

        // Every other local parameter maps its HelpKey through the label table, or shows it raw
        // when the table has no entry.
        return Label(descriptor.HelpKey, texts);
    }

    /// <summary>
    /// Text indexed for search. It uses the same localization decisions as the card, so users can
    /// search the names they actually see.
    /// </summary>
    internal static string SearchText(
        DesignTemplateDefinition template,
        IDesktopLocalizationService texts)
    {
        // The newline keeps the name and description apart, so a match cannot span the join.
        return Name(template, texts) + "\n" + Description(template, texts);
    }

    /// <summary>
    /// Category label from Template.Category.{id}; fallback is shown when the key is missing.
    /// </summary>
    internal static string Category(
        string id,
        string fallback,
        IDesktopLocalizationService texts)
    {
        // The id is appended unchanged, so it must match the resource naming exactly.
        return Lookup("Template.Category." + id, fallback, texts);
    }

    /// <summary>
    /// Maps a source label or help sentence to a localization key. Text with no table entry is
    /// returned unchanged, never replaced.
    /// </summary>
    private static string Label(string source, IDesktopLocalizationService texts)
    {
        // Several sources share one key, so different source texts can render the same
        // translation.
        return ParameterLabelKeys.TryGetValue(source, out var key)
            ? Lookup(key, source, texts)
            : source;
    }

    /// <summary>
    /// Preset-specific key such as Template.Preset.&lt;last segment&gt;.Name. For id "a.b-c" the
    /// segment is "b-c". Non-preset ids get null, so callers fall back to the contract key.
    /// </summary>
    private static string? PresetKey(string id, string kind)
    {
        // An id without a dot gives LastIndexOf -1, so the slice starts at 0 and uses the whole
        // id.
        return PresetIds.Contains(id)
            ? "Template.Preset." + id[(id.LastIndexOf('.') + 1)..] + "." + kind
            : null;
    }

    /// <summary>
    /// True when an id belongs to either local set; only Name and Description use this wider check.
    /// </summary>
    private static bool IsRegisteredLocal(string id)
    {
        // Either set is enough to count as registered.
        return LocalTemplateIds.Contains(id) || PresetIds.Contains(id);
    }

    /// <summary>
    /// Resolves a key and treats a missing translation as absent by returning the fallback. A
    /// missing translation shows up either as the key echoed back or as KeyNotFoundException.
    /// </summary>
    private static string Lookup(
        string key,
        string fallback,
        IDesktopLocalizationService texts)
    {
        // Only KeyNotFoundException is caught; any other exception from the service reaches the
        // caller.
        try
        {
            // The service indexer is assumed to return the translated string for known keys.
            var value = texts[key];
            // An echoed key means no translation exists, so the readable fallback is shown instead
            // of the raw key.
            return value == key ? fallback : value;
        }
        catch (System.Collections.Generic.KeyNotFoundException)
        {
            // A thrown KeyNotFoundException is also treated as a missing translation.
            return fallback;
        }
    }

    /// <summary>
    /// Display text for an option value of a parameter. Only built-in local templates are
    /// translated; everything else shows the stored value.
    /// </summary>
    internal static string Choice(
        string templateId,
        string parameterId,
        string value,
        bool isBuiltInTemplate,
        IDesktopLocalizationService texts)
    {
        // Both the caller's built-in flag and membership in LocalTemplateIds are required.
        if (!isBuiltInTemplate || !LocalTemplateIds.Contains(templateId))
        {
            // The stored option value is shown as is.
            return value;
        }

        // Matching is exact and case-sensitive on the parameter id and value pair. For example,
        // ("fit", "loose") maps to FitLoose, while ("fit", "Loose") matches nothing.
        var key = (parameterId, value) switch
        {
            ("font", "sans") => "Template.Option.Sans",
            ("font", "serif") => "Template.Option.Serif",
            ("fit", "close") => "Template.Option.FitClose",
            ("fit", "normal") => "Template.Option.FitNormal",
            ("fit", "loose") => "Template.Option.FitLoose",
            ("errorCorrection", "Low") => "Template.Option.QrLow",
            ("errorCorrection", "Medium") => "Template.Option.QrMedium",
            ("errorCorrection", "Quartile") => "Template.Option.QrQuartile",
            ("errorCorrection", "High") => "Template.Option.QrHigh",
            ("resolution", "Preview") => "Template.Option.ResolutionPreview",
            ("resolution", "Standard") => "Template.Option.ResolutionStandard",
            ("resolution", "Fine") => "Template.Option.ResolutionFine",
            _ => null
        };

        // Unknown pairs, and known pairs without a translation, show the stored value.
        return key is null ? value : Lookup(key, value, texts);
    }

    /// <summary>
    /// Label for what a template produces. It uses the indexer directly, so a missing key follows
    /// the service's own behaviour rather than a fallback.
    /// </summary>
    internal static string ResultKind(
        DesignTemplateDefinition template,
        IDesktopLocalizationService texts)
    {
        // Any result kind other than editable CAD objects or generated mesh is shown as an AI
        // proposal.
        return texts[template.Contract.ResultKind switch
        {
            TemplateResultKind.EditableCadObjects => "Template.Result.Editable",
            TemplateResultKind.GeneratedMesh => "Template.Result.Mesh",
            _ => "Template.Result.AiProposal"
        }];
    }

    /// <summary>
    /// Availability label for a template. Templates without online execution data get the
    /// offline-available text.
    /// </summary>
    internal static string Availability(
        DesignTemplateDefinition template,
        IDesktopLocalizationService texts)
    {
        // A null OnlineExecution makes the switch input null, which falls to the default arm, as
        // does any unlisted availability value.
        return texts[template.Contract.OnlineExecution?.Availability switch
        {
            OnlineTemplateAvailability.Available => "Template.Availability.Available",
            OnlineTemplateAvailability.CachedStale => "Template.Availability.CachedStale",
            OnlineTemplateAvailability.LoginRequired => "Template.Availability.LoginRequired",
            OnlineTemplateAvailability.HttpsRequired => "Template.Availability.HttpsRequired",
            OnlineTemplateAvailability.Offline => "Template.Availability.Offline",
            OnlineTemplateAvailability.Unsupported => "Template.Availability.Unsupported",
            _ => "Template.Availability.OfflineAvailable"
        }];
    }
}
