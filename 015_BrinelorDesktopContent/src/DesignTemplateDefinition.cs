/*
 * Wraps a template contract with catalog display data (name, description, category name) and
 * derives everything the template catalog UI binds to. Identity, version and parameters are read
 * straight from the contract. Status flags and display text come from the contract's source,
 * lifecycle, result kind and online execution state. Presentation category, color tone and the
 * curated parameter list come from fixed tables keyed on the template Id. Every derived member is
 * an expression-bodied getter, so it is recomputed on each read from the current contract and
 * nothing is cached.
 */
using System.Collections.Generic;
using System.Linq;

using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content;

/// <summary>
/// As a positional record, equality and hashing cover all four constructor values, including the
/// whole Contract. CategoryName is kept as given and plays no part in PresentationCategoryId, which
/// comes only from the Id table below.
/// </summary>
public sealed record DesignTemplateDefinition(
    ParametricTemplateDefinition Contract,
    string Name,
    string Description,
    string CategoryName)
{
    /// <summary>
    /// Id is the key for every presentation table in this record, so an Id missing from those
    /// tables falls to their default arms.
    /// </summary>
    public string Id => Contract.Id;

    public string ProviderId => Contract.ProviderId;

    public int Version => Contract.Version;

    public IReadOnlyList<TemplateParameterDescriptor> Parameters => Contract.Parameters;

    /// <summary>
    /// Prefers the first legacy identifier when LegacyIds is non-null and non-empty, otherwise the
    /// current Id, then swaps dots for underscores. For example, Id "garden.planter" with no legacy
    /// ids gives "DesignTemplate_garden_planter".
    /// </summary>
    public string AutomationId => "DesignTemplate_" + (Contract.LegacyIds?.FirstOrDefault() ?? Id).Replace('.', '_');

    /// <summary>Stable UI automation key for catalog cards. Use this as the source of truth in
    /// parallel-execution contexts where <see cref="AutomationId"/> can collide across templates
    /// that share a legacy identifier (for example, multiple hardware templates sharing a body
    /// legacy name).</summary>
    public string StableAutomationId => ("DesignTemplateCard_" + ProviderId + "_" + Id).Replace('.', '_');

    /// <summary>
    /// Preview lookup and HasDedicatedPreview both go through DesignTemplatePreviewAssetCatalog
    /// with the same IconKey, so the two stay consistent for a given contract.
    /// </summary>
    public string PreviewImageSource => DesignTemplatePreviewAssetCatalog.Resolve(Contract.IconKey);

    /// <summary>
    /// Null when the contract has no online execution block or that block has no preview resources.
    /// Built-in and user templates therefore usually have no URL here.
    /// </summary>
    public string? OnlinePreviewImageUrl => Contract.OnlineExecution?.PreviewResources?.ThumbnailUrl;

    public bool IsOnlineTemplate => Contract.Source == TemplateSourceKind.Online;

    public bool HasDedicatedPreview => DesignTemplatePreviewAssetCatalog.HasDedicatedPreview(Contract.IconKey);

    public string PresentationCategoryId => GetPresentationCategoryId(Id);

    public string PresentationTone => GetPresentationTone(Id);

    public string ParameterSummary => BuildParameterSummary();

    public IReadOnlyList<string> PresentationParameterIds => GetPresentationParameterIds(Id);

    public bool IsExperimental => Contract.LifecycleState == TemplateLifecycleState.Experimental;

    /// <summary>
    /// True when the contract's generator matches the generator of any listed built-in definition
    /// that has its own editor. The chain of equality checks stops at the first match. A generator
    /// is only recognized if its definition is added to this chain.
    /// </summary>
    public bool IsDedicatedEditorEntry =>
        Contract.GeneratorId == DeskPlateTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == DoorSignTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == StorageLabelTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == StorageBoxTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == DeskTrayTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == PenHolderTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == LiddedBoxTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == DeviceStandTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == CableOrganizerTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == CableWinderTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == HeadphoneStandTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == SoapDishTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == SpongeRackTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == ToothbrushRackTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == BagClipTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == LightHookTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == KnobPullTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == TubeCapTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == ShimWedgeTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == PlantLabelTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == PlanterTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == PlantClipTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == FlowerFrogTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == PictureFrameTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == HolidayPendantTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == PatternCoasterTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == PhotoPlaqueTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == CookieCutterTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == HandStampTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == StencilTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == EmbossToolTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == NapkinRingTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == BookmarkTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == BearingHousingTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == BushingTemplateDefinition.Definition.GeneratorId
        || Contract.GeneratorId == SplitCollarTemplateDefinition.Definition.GeneratorId;

    /// <summary>
    /// The discard arm labels every source other than BuiltIn and Online as a user template,
    /// including any enum value added later.
    /// </summary>
    public string SourceText => Contract.Source switch
    {
        TemplateSourceKind.BuiltIn => "本地",
        TemplateSourceKind.Online => "在线模板",
        _ => "用户模板"
    };

    /// <summary>
    /// When OnlineExecution is null, the null-conditional yields null and falls to the discard arm.
    /// That arm is also what any other availability value shows.
    /// </summary>
    public string AvailabilityText => Contract.OnlineExecution?.Availability switch
    {
        OnlineTemplateAvailability.Available => "可用",
        OnlineTemplateAvailability.CachedStale => "缓存已过期",
        OnlineTemplateAvailability.LoginRequired => "登录后可用",
        OnlineTemplateAvailability.HttpsRequired => "安全连接未满足",
        OnlineTemplateAvailability.Offline => "当前离线",
        OnlineTemplateAvailability.Unsupported => "当前版本不支持",
        _ => "离线可用"
    };

    /// <summary>
    /// Local templates (no online execution block) can always be created. Online ones can be
    /// created when Available, LoginRequired or HttpsRequired. CachedStale, Offline and Unsupported
    /// block creation, although AvailabilityText still gives each of them its own text.
    /// </summary>
    public bool IsAvailableForCreation => Contract.OnlineExecution is null
        || Contract.OnlineExecution.Availability is OnlineTemplateAvailability.Available
            or OnlineTemplateAvailability.LoginRequired
            or OnlineTemplateAvailability.HttpsRequired;

    /// <summary>
    /// Unlike AutomationId, this key ignores legacy identifiers and is built only from the current
    /// Id, with dots replaced by underscores.
    /// </summary>
    public string OnlineStateAutomationId => ("DesignTemplateOnlineState_" + Id).Replace('.', '_');

    /// <summary>
    /// Compares whole category identifiers with ordinal, case-sensitive matching. A category such
    /// as "fastener-interfaces.extra" does not count, because only the exact string is looked up.
    /// </summary>
    public bool IsPracticalPart => Contract.CategoryIds.Contains("fastener-interfaces", StringComparer.Ordinal);

    /// <summary>
    /// The discard arm covers every lifecycle state other than Stable, Experimental and Deprecated.
    /// </summary>
    public string LifecycleText => Contract.LifecycleState switch
    {
        TemplateLifecycleState.Stable => "稳定",
        TemplateLifecycleState.Experimental => "工程验证中",
        TemplateLifecycleState.Deprecated => "已弃用",
        _ => "不可用"
    };

    /// <summary>
    /// Any result kind other than EditableCadObjects or GeneratedMesh gets the discard-arm text.
    /// </summary>
    public string ResultKindText => Contract.ResultKind switch
    {
        TemplateResultKind.EditableCadObjects => "本地可编辑",
        TemplateResultKind.GeneratedMesh => "生成网格",
        _ => "AI 临时方案"
    };

    /// <summary>
    /// Maps known template Ids to a catalog grouping. Both the captive-nut and insert-boss fastener
    /// Ids and the threads.* Ids map to "threads-inserts", so they share one group. Unknown Ids
    /// default to "lifestyle", the same group as the first arm.
    /// </summary>
    private static string GetPresentationCategoryId(string id) => id switch
    {
        "text-signage.name-tag" or "text-signage.qr-stand" or "text-signage.desk-sign"
            or "containers.hollow-jar" or "containers.open-box"
            or "kitchen-bath.bag-clip" or "kitchen-bath.soap-dish" or "kitchen-bath.sponge-rack"
            or "kitchen-bath.napkin-ring" or "kitchen-bath.toothbrush-rack"
            or "decor.holiday-pendant" or "decor.pattern-coaster" or "decor.picture-frame"
            or "decor.photo-plaque" or "decor.bookmark"
            or "creative-decor.star-wheel" or "creative-decor.photo-frame"
            or "craft.cookie-cutter-stamp" or "craft.emboss-tool" or "craft.hand-stamp" or "craft.stencil"
            or "stands-holders.device-stand" or "stands-holders.cable-winder"
            or "stands-holders.cable-organizer" or "stands-holders.headphone-stand"
            or "home-hardware.tube-end-cap" or "home-hardware.light-hook"
            or "home-hardware.shim-wedge" or "home-hardware.furniture-knob-pull"
            or "garden.plant-label" or "garden.flower-frog" or "garden.planter" or "garden.plant-clip"
            => "lifestyle",
        "fastener-interfaces.through-hole-block" or "fastener-interfaces.metric-clearance-hole"
            or "fastener-interfaces.countersink-hole" or "fastener-interfaces.counterbore-hole"
            => "engineering-holes",
        "fastener-interfaces.captive-nut-trap" or "fastener-interfaces.heat-set-insert-boss"
            or "fastener-interfaces.self-tapping-boss"
            => "threads-inserts",
        "fastener-interfaces.round-standoff" or "fastener-interfaces.hex-standoff"
            or "fastener-interfaces.flat-washer"
            => "standoffs-washers",
        "fastener-interfaces.panel-clip" or "fastener-interfaces.l-bracket" => "mounting",
        "creative.cookie-cutter" or "relief.photo-relief" or "creative.christmas-ornament"
            or "relief.planar-lithophane" or "creative.stamp" or "creative.qr-code"
            => "creative-decor",
        "threads.metric-bolt" or "threads.unified-rod" or "threads.unified-nut" or "threads.metric-rod"
            or "threads.metric-nut" or "threads.hand-knob" or "threads.printable-bottle-neck"
            or "threads.unified-bolt"
            => "threads-inserts",
        "gears.involute-spur" or "gears.matching-rack" or "gears.gear-pair" => "gears",
        "engineering-parts.bearing-housing" or "engineering-parts.bushing"
            or "engineering-parts.split-collar"
            => "engineering-parts",
        _ => "lifestyle"
    };

    /// <summary>
    /// Arms are checked in order, so exact Ids are matched before the prefix guards. Any Id
    /// starting with "text-signage.door-sign" becomes "teal" and any starting with
    /// "text-signage.storage-label" becomes "amber", unless it is listed exactly above. Everything
    /// else falls back to "blue".
    /// </summary>
    private static string GetPresentationTone(string id) => id switch
    {
        "text-signage.name-tag" or "fastener-interfaces.l-bracket" or "fastener-interfaces.panel-clip"
            or "home-hardware.light-hook" or "decor.picture-frame"
            => "purple",
        "text-signage.desk-sign" or "fastener-interfaces.through-hole-block"
            or "fastener-interfaces.metric-clearance-hole" or "fastener-interfaces.countersink-hole"
            or "fastener-interfaces.counterbore-hole" or "kitchen-bath.soap-dish"
            or "home-hardware.tube-end-cap" or "garden.plant-clip" or "decor.photo-plaque"
            or "craft.hand-stamp" or "decor.bookmark" or "engineering-parts.bearing-housing"
            or "engineering-parts.bushing" or "engineering-parts.split-collar"
            => "blue",
        "containers.open-box" or "fastener-interfaces.round-standoff" or "fastener-interfaces.hex-standoff"
            or "fastener-interfaces.flat-washer" or "stands-holders.cable-winder"
            or "home-hardware.furniture-knob-pull" or "garden.plant-label" or "craft.emboss-tool"
            => "green",
        "fastener-interfaces.captive-nut-trap" or "creative-decor.star-wheel"
            or "fastener-interfaces.heat-set-insert-boss" or "fastener-interfaces.self-tapping-boss"
            or "stands-holders.headphone-stand" or "craft.cookie-cutter-stamp"
            or "threads.printable-bottle-neck" or "threads.metric-bolt" or "threads.unified-rod"
            or "threads.unified-nut" or "threads.metric-rod" or "threads.metric-nut"
            or "threads.hand-knob" or "threads.unified-bolt"
            => "orange",
        "stands-holders.device-stand" or "kitchen-bath.sponge-rack" or "home-hardware.shim-wedge"
            or "garden.planter" or "decor.pattern-coaster" or "craft.stencil"
            or "text-signage.qr-stand" or "relief.photo-relief" or "relief.planar-lithophane"
            => "teal",
        "creative-decor.photo-frame" or "garden.flower-frog" or "creative.cookie-cutter"
            or "creative.christmas-ornament" or "creative.stamp" or "creative.qr-code"
            => "pink",
        "containers.hollow-jar" or "stands-holders.cable-organizer" or "kitchen-bath.toothbrush-rack"
            or "gears.involute-spur" or "gears.matching-rack" or "gears.gear-pair"
            => "indigo",
        "kitchen-bath.bag-clip" or "decor.holiday-pendant" or "kitchen-bath.napkin-ring" => "amber",
        _ when id.StartsWith("text-signage.door-sign", StringComparison.Ordinal) => "teal",
        _ when id.StartsWith("text-signage.storage-label", StringComparison.Ordinal) => "amber",
        _ => "blue"
    };

    /// <summary>
    /// Curated parameter Ids to show on each card, in display order. Dotted entries such as
    /// "bag.fold" must match a parameter's Id exactly. An Id missing from this table yields an
    /// empty list, which makes BuildParameterSummary fall back to the contract's leading
    /// parameters.
    /// </summary>
    private static IReadOnlyList<string> GetPresentationParameterIds(string id) => id switch
    {
        "text-signage.name-tag" => ["width", "depth", "thickness", "holeDiameter"],
        "text-signage.desk-sign" => ["width", "depth", "height"],
        "text-signage.qr-stand" => ["width", "height", "qrFrontTotal"],
        "containers.open-box" => ["width", "depth", "height", "wall"],
        "creative-decor.star-wheel" => ["diameter", "points", "thickness"],
        "creative-decor.photo-frame" => ["width", "height", "border"],
        "containers.hollow-jar" => ["diameterX", "diameterY", "height", "wall"],
        "fastener-interfaces.through-hole-block" => ["width", "depth", "height", "holeDiameter"],
        "fastener-interfaces.metric-clearance-hole" => ["metricSize", "fit", "depth"],
        "fastener-interfaces.countersink-hole" => ["metricSize", "fit", "depth"],
        "fastener-interfaces.counterbore-hole" => ["metricSize", "fit", "headDepth"],
        "fastener-interfaces.captive-nut-trap" => ["metricSize", "entryClearance", "blockHeight"],
        "fastener-interfaces.heat-set-insert-boss" => ["holeDiameter", "outerDiameter", "height"],
        "fastener-interfaces.self-tapping-boss" => ["pilotHole", "outerDiameter", "height"],
        "fastener-interfaces.round-standoff" => ["innerDiameter", "outerDiameter", "height"],
        "fastener-interfaces.hex-standoff" => ["innerDiameter", "acrossFlats", "height"],
        "fastener-interfaces.flat-washer" => ["innerDiameter", "outerDiameter", "thickness"],
        "fastener-interfaces.l-bracket" => ["length", "width", "holeDiameter"],
        "fastener-interfaces.panel-clip" => ["panelThickness", "clipWidth", "cableDiameter"],
        "kitchen-bath.bag-clip" => ["style", "bag.fold", "len.by"],
        "home-hardware.light-hook" => ["style", "it.k", "h.o"],
        "home-hardware.furniture-knob-pull" => ["style", "u.by", "h.L"],
        "home-hardware.tube-end-cap" => ["style", "fit.by", "k.L"],
        "home-hardware.shim-wedge" => ["style", "k.by", "k.L"],
        "garden.plant-label" => ["style", "tx.m", "s.L"],
        "garden.planter" => ["style", "p.H", "t.Ht"],
        "garden.plant-clip" => ["style", "c.Dc", "c.P"],
        "garden.flower-frog" => ["sh", "lay", "p.D"],
        "decor.picture-frame" => ["use", "ph.w", "ph.h"],
        "decor.holiday-pendant" => ["st", "b.L", "tx.s"],
        "decor.pattern-coaster" => ["sh", "sec", "pt.mode"],
        "decor.photo-plaque" => ["mode", "mt", "s.Wi"],
        "craft.hand-stamp" => ["preset", "pol", "o.src"],
        "craft.stencil" => ["preset", "o.src", "k.t"],
        "craft.emboss-tool" => ["preset", "style", "k.pol"],
        "kitchen-bath.napkin-ring" => ["preset", "style", "h.sh"],
        "decor.bookmark" => ["preset", "style", "b.L"],
        "engineering-parts.bearing-housing" => ["preset", "structure", "brg.D"],
        "engineering-parts.bushing" => ["preset", "structure", "bore.nominalDiameter"],
        "engineering-parts.split-collar" => ["preset", "structure", "bore.nominalDiameter"],
        _ => []
    };

    /// <summary>
    /// Builds the short parameter line on a catalog card from parameter label keys, not from
    /// parameter values.
    /// </summary>
    private string BuildParameterSummary()
    {
        // Reading PresentationParameterIds runs the Id lookup once, so the count check and the
        // selection below both use the same list.
        IReadOnlyList<string> selected = PresentationParameterIds;
        // With a curated list, each Id is looked up in the contract parameters. The first
        // parameter with that Id wins, and Ids with no match are dropped, so output order follows
        // the curated list. If every curated Id is missing, the result is empty and Take(3) is not
        // used. Without a curated list, the first three contract parameters are used in contract
        // order, or fewer if the contract has fewer.
        IEnumerable<TemplateParameterDescriptor> labelled = selected.Count > 0
            ? selected.Select(id => Parameters.FirstOrDefault(parameter => parameter.Id == id))
                .Where(parameter => parameter is not null)
                .Cast<TemplateParameterDescriptor>()
            : Parameters.Take(3);
        // Example: for "text-signage.desk-sign" whose contract defines width and height but no
        // depth, only the width and height label keys are joined, separated by " · ". An empty
        // selection produces an empty string.
        return string.Join(" · ", labelled.Select(parameter => parameter.LabelKey));
    }
}
