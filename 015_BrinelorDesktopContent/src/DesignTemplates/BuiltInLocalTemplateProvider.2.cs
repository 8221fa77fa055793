using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.DesignTemplates;

/// <summary>
/// Bundled first-party templates that run entirely offline. The CAD-Core provider
/// already ships descriptive cards for every tool-library shape; this wrapper inserts
/// the local preset cards after the shared desk-sign entry and appends the engineering-part cards.
/// </summary>
public sealed partial class BuiltInLocalTemplateProvider : IDesignTemplateProvider
{
    /// <summary>Stable id families for the thirty plant-clip catalog members.</summary>
    public static string? PlantClipStart(string templateId) =>
        templateId == PlantClipId
            ? "F23-A"
            : templateId.StartsWith(PlantClipId + ".", StringComparison.Ordinal)
                ? PlantClipPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(PlantClipId.Length + 1)..]).Start
                : null;

    /// <summary>Flower-frog preset F24-A: compact two-material board with four blind sockets.</summary>
    public static ParametricTemplateDefinition FlowerFrogCard { get; } = new(
        "garden.flower-frog",
        "Small flower arranging frog.",
        "Vetted table-display preset (50×50×18 mm body with four 6×6×11 mm sockets). Recycled PETG base is water-side only and not food-contact.",
        new[]
        {
            "{\"shapeCatalogId\":\"garden.flower-frog\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"W\":50,\"L\":50,\"H\":18,\"productPresetId\":\"F24-A\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"F24-A grid; regenerate flower-frog-f24a.obj, manifest.json and PRINT.md after export. Freshwater use only; not food-contact.\"}",
        });

    /// <summary>Flower-frog preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> FlowerFrogPresetStarts { get; }

    /// <summary>Stable id families for the thirty flower-frog catalog members.</summary>
    public static string? FlowerFrogStart(string templateId) =>
        templateId == FlowerFrogId
            ? "F24-A"
            : templateId.StartsWith(FlowerFrogId + ".", StringComparison.Ordinal)
                ? FlowerFrogPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(FlowerFrogId.Length + 1)..]).Start
                : null;

    /// <summary>Every concrete flower-frog catalog id.</summary>
    public static IReadOnlyList<string> FlowerFrogAliases { get; } = FlowerFrogPresetEntries
        .Select(e => e.Start == "F24-A" ? FlowerFrogId : FlowerFrogId + "." + e.Suffix)
        .ToArray();

    /// <summary>Picture-frame preset F25-A: small two-piece board with inner bolt and side turn stud.</summary>
    public static ParametricTemplateDefinition PictureFrameCard { get; } = new(
        "decor.picture-frame",
        "Small picture frame.",
        "Vetted desk-display preset (126×96×8 mm board and 12 mm-deep 106×76 mm inner window). Recycled PETG frame only; no included glass or backing.",
        new[]
        {
            "{\"shapeCatalogId\":\"decor.picture-frame\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"W\":126,\"L\":96,\"H\":8,\"productPresetId\":\"F25-A\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"F25-A frame; regenerate picture-frame-f25a.obj, manifest.json and PRINT.md after export. Adult-assisted decoration only; not load-bearing.\"}",
        });

    /// <summary>Picture-frame preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> PictureFramePresetStarts { get; }

    /// <summary>Stable id families for the thirty picture-frame catalog members.</summary>
    public static string? PictureFrameStart(string templateId) =>
        templateId == PictureFrameId
            ? "F25-A"
            : templateId.StartsWith(PictureFrameId + ".", StringComparison.Ordinal)
                ? PictureFramePresetEntries.FirstOrDefault(e => e.Suffix == templateId[(PictureFrameId.Length + 1)..]).Start
                : null;

    /// <summary>Every concrete picture-frame catalog id.</summary>
    public static IReadOnlyList<string> PictureFrameAliases { get; } = PictureFramePresetEntries
        .Select(e => e.Start == "F25-A" ? PictureFrameId : PictureFrameId + "." + e.Suffix)
        .ToArray();

    /// <summary>Holiday-pendant preset F26-A: heart ornament with key loop and centre candle window.</summary>
    public static ParametricTemplateDefinition HolidayPendantCard { get; } = new(
        "decor.holiday-pendant",
        "Small recycled-plastic holiday ornament.",
        "Vetted two-material tree-decoration preset (50.27×10.27×3.8 mm body with 8 mm key loop). Recycled PLA/PETG only; not a toy or food-contact item.",
        new[]
        {
            "{\"shapeCatalogId\":\"decor.holiday-pendant\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"W\":50.2650552,\"L\":10.2650552,\"H\":3.8,\"productPresetId\":\"F26-A\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"F26-A pendant; regenerate holiday-pendant-f26a.obj, manifest.json and PRINT.md after export. Adult-assisted decoration only; not a toy or food contact item.\"}",
        });

    /// <summary>Holiday-pendant preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> HolidayPendantPresetStarts { get; }

    /// <summary>Stable id families for the thirty holiday-pendant catalog members.</summary>
    public static string? HolidayPendantStart(string templateId) =>
        templateId == HolidayPendantId
            ? "F26-A"
            : templateId.StartsWith(HolidayPendantId + ".", StringComparison.Ordinal)
                ? HolidayPendantPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(HolidayPendantId.Length + 1)..]).Start
                : null;

    /// <summary>Every concrete holiday-pendant catalog id.</summary>
    public static IReadOnlyList<string> HolidayPendantAliases { get; } = HolidayPendantPresetEntries
        .Select(e => e.Start == "F26-A" ? HolidayPendantId : HolidayPendantId + "." + e.Suffix)
        .ToArray();

    /// <summary>Pattern-coaster preset F27-A: dish with three equal-angle arcs and stacking foot.</summary>
    public static ParametricTemplateDefinition PatternCoasterCard { get; } = new(
        "decor.pattern-coaster",
        "Small recycled-plastic pattern coaster.",
        "Vetted three-material drink-mat preset (100.27×10.27×4 mm body with 40 mm foot). Recycled PLA/PETG only; not food-contact or heat-resistant.",
        new[]
        {
            "{\"shapeCatalogId\":\"decor.pattern-coaster\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"W\":100.2650552,\"L\":10.2650552,\"H\":4,\"productPresetId\":\"F27-A\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"F27-A coaster; regenerate pattern-coaster-f27a.obj, manifest.json and PRINT.md after export. Adult-assisted decoration only; not a toy or food-contact item.\"}",
        });

    /// <summary>Pattern-coaster preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> PatternCoasterPresetStarts { get; }

    /// <summary>Stable id families for the thirty pattern-coaster catalog members.</summary>
    public static string? PatternCoasterStart(string templateId) =>
        templateId == PatternCoasterId
            ? "F27-A"
            : templateId.StartsWith(PatternCoasterId + ".", StringComparison.Ordinal)
                ? PatternCoasterPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(PatternCoasterId.Length + 1)..]).Start
                : null;

    /// <summary>Every concrete pattern-coaster catalog id.</summary>
    public static IReadOnlyList<string> PatternCoasterAliases { get; } = PatternCoasterPresetEntries
        .Select(e => e.Start == "F27-A" ? PatternCoasterId : PatternCoasterId + "." + e.Suffix)
        .ToArray();

    /// <summary>Photo-plaque preset F28-A: 100 mm circle with through-hole hanging and support prop.</summary>
    public static ParametricTemplateDefinition PhotoPlaqueCard { get; } = new(
        "decor.photo-plaque",
        "Small recycled-plastic photo plaque.",
        "Vetted two-material decoration preset (100.27×10.27×4 mm circle with 8 mm hanging and support holes). Recycled PLA/PETG only.",
        new[]
        {
            "{\"shapeCatalogId\":\"decor.photo-plaque\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"W\":100.2650552,\"L\":10.2650552,\"H\":4,\"productPresetId\":\"F28-A\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"F28-A plaque; regenerate photo-plaque-f28a.obj, manifest.json and PRINT.md after export.\"}",
        });

    /// <summary>Photo-plaque preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> PhotoPlaquePresetStarts { get; }

    /// <summary>
    /// Stable id families for the thirty photo-plaque catalog members.
    /// </summary>
    public static string? PhotoPlaqueStart(string templateId) =>
        templateId == PhotoPlaqueId
            ? "F28-A"
            : templateId.StartsWith(PhotoPlaqueId + ".", StringComparison.Ordinal)
                ? PhotoPlaquePresetEntries.FirstOrDefault(e => e.Suffix == templateId[(PhotoPlaqueId.Length + 1)..]).Start
                : null;

    /// <summary>Every concrete photo-plaque catalog id.</summary>
    public static IReadOnlyList<string> PhotoPlaqueAliases { get; } = PhotoPlaquePresetEntries
        .Select(e => e.Start == "F28-A" ? PhotoPlaqueId : PhotoPlaqueId + "." + e.Suffix)
        .ToArray();

    /// <summary>Cookie-cutter preset F29-A: 50 mm circle with plain cutting band and stamp disc.</summary>
    public static ParametricTemplateDefinition CookieCutterCard { get; } = new(
        "craft.cookie-cutter-stamp",
        "50 mm circular cookie cutter and stamp pair",
        "Vetted recycled-PLA preset (50.27×10.27×16 mm cutter, 25.27×10.27×4 mm stamp). Food-grade cutting use only until cleaned and dried; the stamp and finished printed cookie are not food contact. Pass coverId 'craft.cookie-cutter-stamp.lib.cookie-biscuit-cutter-tray' for the library-cover geometry.",
        [
            "{\"shapeCatalogId\":\"craft.cookie-cutter-stamp\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"productPresetId\":\"F29-A\",\"W\":50.2650552,\"L\":10.2650552,\"H\":16},\"printableVariantId\":\"e5ae755a\"},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"F29-A pair; regenerate/reimport cookie-cutter-stamp-f29a.obj, manifest.json and PRINT.md after export. Cookies are decorative and not for consumption unless you replace the stamp and cutter with maker-owned food-safe equivalents.\"}",
        ]);

    /// <summary>Cookie-cutter preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> CookieCutterPresetStarts { get; }

    /// <summary>Cookie-cutter library cover references.</summary>
    public static IReadOnlyList<DesignTemplateCoverReference> CookieCutterLibraryCovers { get; }

    /// <summary>
    /// Library key of a cookie-cutter cover id, or null when the id is not a cookie-cutter library cover.
    /// </summary>
    public static string? CookieCutterLibraryKey(string coverId) =>
        coverId.StartsWith(CookieCutterLibraryCoverPrefix, StringComparison.Ordinal)
            ? coverId[CookieCutterLibraryCoverPrefix.Length..]
            : null;

    /// <summary>Stable id families for the thirty cookie-cutter catalog members.</summary>
    public static string? CookieCutterStart(string templateId) =>
        templateId == CookieCutterId
            ? "F29-A"
            : templateId.StartsWith(CookieCutterId + ".", StringComparison.Ordinal)
                ? CookieCutterPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(CookieCutterId.Length + 1)..]).Start
                : null;

    /// <summary>Every concrete cookie-cutter catalog id.</summary>
    public static IReadOnlyList<string> CookieCutterAliases { get; } = CookieCutterPresetEntries
        .Select(e => e.Start == "F29-A" ? CookieCutterId : CookieCutterId + "." + e.Suffix)
        .ToArray();

    /// <summary>Hand-stamp preset P01: 55 mm round stamp with 5 mm raised heart relief.</summary>
    public static ParametricTemplateDefinition HandStampCard { get; } = new(
        "craft.hand-stamp",
        "55 mm round hand stamp (relief graphic, 5 mm tall).",
        "Vetted recycled-PLA preset (55.27×10.27 mm body, 5 mm relief). Custom artwork by replacing with a CC-BY-4.0 or CC0 OBJ.",
        [
            "{\"shapeCatalogId\":\"craft.hand-stamp\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"relief.mode\":\"user_file\",\"relief.polySetPath\":\"./artwork.obj\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"P01 stamp; replace ./artwork.obj with a CC-BY-4.0 or CC0 text/graphic OBJ, regenerate PRINT.md after export. Only this round stamp is promoted; other paper-hobby templates stay P-00 until per-family printer rehearsals land.\"}",
        ]);

    /// <summary>Hand-stamp preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> HandStampPresetStarts { get; }

    /// <summary>Stable id families for the thirty hand-stamp catalog members.</summary>
    public static string? HandStampStart(string templateId) =>
        templateId == HandStampId
            ? "P01"
            : templateId.StartsWith(HandStampId + ".", StringComparison.Ordinal)
                ? HandStampPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(HandStampId.Length + 1)..]).Start
                : null;

    /// <summary>Hand-stamp graphic cover references.</summary>
    public static IReadOnlyList<DesignTemplateCoverReference> HandStampGraphicCovers { get; }

    /// <summary>Graphic key of a hand-stamp cover id, or null for other covers.</summary>
    public static string? HandStampGraphicKey(string coverId) =>
        coverId.StartsWith(HandStampGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[HandStampGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Every concrete hand-stamp catalog id.</summary>
    public static IReadOnlyList<string> HandStampAliases { get; } = HandStampPresetEntries
        .Select(e => e.Start == "P01" ? HandStampId : HandStampId + "." + e.Suffix)
        .ToArray();

    /// <summary>Stencil preset P01: diamond with three smooth arcs and bridging feet.</summary>
    public static ParametricTemplateDefinition StencilCard { get; } = new(
        "craft.stencil",
        "40 mm pinwheel stencil film (diamond cut, four-arm).",
        "Vetted translucent-PLA preset (50.27×10.27×0.6 mm diamond). Custom cut-through film by replacing with a CC-BY-4.0 or CC0 OBJ.",
        [
            "{\"shapeCatalogId\":\"craft.stencil\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"cutout.mode\":\"user_file\",\"cutout.polySetPath\":\"./artworkcut.obj\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"P01 stencil; print a 0.6 mm translucent-PLA mesh, remove gently, and replace ./artworkcut.obj with a CC-BY-4.0 or CC0 text/graphic preview OBJ. Regenerate PRINT.md after export.\"}",
        ]);

    /// <summary>Stencil preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> StencilPresetStarts { get; }

    /// <summary>Every concrete stencil catalog id.</summary>
    public static IReadOnlyList<string> StencilAliases { get; } = StencilPresetEntries
        .Select(e => e.Start == "P01" ? StencilId : StencilId + "." + e.Suffix)
        .ToArray();

    /// <summary>Stable id families for the thirty stencil catalog members.</summary>
    public static string? StencilStart(string templateId) =>
        templateId == StencilId
            ? "P01"
            : templateId.StartsWith(StencilId + ".", StringComparison.Ordinal)
                ? StencilPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(StencilId.Length + 1)..]).Start
                : null;

    /// <summary>Stencil graphic cover references.</summary>
    public static IReadOnlyList<DesignTemplateCoverReference> StencilGraphicCovers { get; }

    /// <summary>Graphic key of a stencil cover id, or null for other covers.</summary>
    public static string? StencilGraphicKey(string coverId) =>
        coverId.StartsWith(StencilGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[StencilGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Emboss-tool preset P01: 25 mm round disc with central text and outer rim.</summary>
    public static ParametricTemplateDefinition EmbossToolCard { get; } = new(
        "craft.emboss-tool",
        "25 mm round emboss tool (text relief).",
        "Vetted recycled-PLA preset (35.27×10.27 mm outer disc, 25 mm text relief on a 3 mm base). Custom text by replacing with a CC-BY-4.0 or CC0 OBJ.",
        [
            "{\"shapeCatalogId\":\"craft.emboss-tool\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"relief.mode\":\"user_file\",\"relief.polySetPath\":\"./text.obj\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"P01 tool; replace ./text.obj with a CC-BY-4.0 or CC0 text OBJ centered on the body. Outer rim is 1.5 mm wider for easier grip.\"}",
        ]);

    /// <summary>Emboss-tool preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> EmbossToolPresetStarts { get; }

    /// <summary>Every concrete emboss-tool catalog id.</summary>
    public static IReadOnlyList<string> EmbossToolAliases { get; } = EmbossToolPresetEntries
        .Select(e => e.Start == "P01" ? EmbossToolId : EmbossToolId + "." + e.Suffix)
        .ToArray();

    /// <summary>Stable id families for the thirty emboss-tool catalog members.</summary>
    public static string? EmbossToolStart(string templateId) =>
        templateId == EmbossToolId
            ? "P01"
            : templateId.StartsWith(EmbossToolId + ".", StringComparison.Ordinal)
                ? EmbossToolPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(EmbossToolId.Length + 1)..]).Start
                : null;

    /// <summary>Emboss-tool graphic cover references.</summary>
    public static IReadOnlyList<DesignTemplateCoverReference> EmbossToolGraphicCovers { get; }

    /// <summary>Graphic key of an emboss-tool cover id, or null for other covers.</summary>
    public static string? EmbossToolGraphicKey(string coverId) =>
        coverId.StartsWith(EmbossToolGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[EmbossToolGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Napkin-ring preset P01: 50.27 mm OD circle napkin with three flat sides.</summary>
    public static ParametricTemplateDefinition NapkinRingCard { get; } = new(
        "kitchen-bath.napkin-ring",
        "50 mm napkin ring (flat-sided round).",
        "Vetted recycled-PETG preset (50.27×10.27×3.8 mm napkin). Remove head-side finger side grooves before insertion. Napkins must be full-size 30 cm squares; top edge curves inward by 2 mm.",
        [
            "{\"shapeCatalogId\":\"kitchen-bath.napkin-ring\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"ring.insideDiameterMm\":50.27}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"P01 ring; remove side finger grooves on the retained head, then place a 30-cm square napkin and verify the curved top edge.\"}",
        ]);

    /// <summary>Napkin-ring preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> NapkinRingPresetStarts { get; }

    /// <summary>Every concrete napkin-ring catalog id.</summary>
    public static IReadOnlyList<string> NapkinRingAliases { get; } = NapkinRingPresetEntries
        .Select(e => e.Start == "P01" ? NapkinRingId : NapkinRingId + "." + e.Suffix)
        .ToArray();

    /// <summary>Stable id families for the thirty napkin-ring catalog members.</summary>
    public static string? NapkinRingStart(string templateId) =>
        templateId == NapkinRingId
            ? "P01"
            : templateId.StartsWith(NapkinRingId + ".", StringComparison.Ordinal)
                ? NapkinRingPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(NapkinRingId.Length + 1)..]).Start
                : null;

    /// <summary>Napkin-ring graphic cover references.</summary>
    public static IReadOnlyList<DesignTemplateCoverReference> NapkinRingGraphicCovers { get; }

    /// <summary>Graphic key of a napkin-ring cover id, or null for other covers.</summary>
    public static string? NapkinRingGraphicKey(string coverId) =>
        coverId.StartsWith(NapkinRingGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[NapkinRingGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Bookmark preset P01: classic round clip with heart artwork.</summary>
    public static ParametricTemplateDefinition BookmarkCard { get; } = new(
        "decor.bookmark",
        "45.27 mm round bookmark with heart artwork.",
        "Vetted 2-material PLA preset (50.27×10.27×3.8 mm body, 5 mm artwork). Custom text by replacing with a CC-BY-4.0 or CC0 OBJ.",
        [
            "{\"shapeCatalogId\":\"decor.bookmark\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_lens_shape\",\"argumentsHint\":{\"patch\":{\"polySetPath\":\"./artwork.obj\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"P01 clip; replace ./artwork.obj with a CC-BY-4.0 or CC0 text/graphic OBJ and reprint. Flowers and stars in coordination with the usual cookie-cutter stamp icons are also valid.\"}",
        ]);

    /// <summary>Bookmark preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> BookmarkPresetStarts { get; }

    /// <summary>Every concrete bookmark catalog id.</summary>
    public static IReadOnlyList<string> BookmarkAliases { get; } = BookmarkPresetEntries
        .Select(e => e.Start == "P01" ? BookmarkId : BookmarkId + "." + e.Suffix)
        .ToArray();

    /// <summary>Stable id families for the thirty bookmark catalog members.</summary>
    public static string? BookmarkStart(string templateId) =>
        templateId == BookmarkId
            ? "P01"
            : templateId.StartsWith(BookmarkId + ".", StringComparison.Ordinal)
                ? BookmarkPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(BookmarkId.Length + 1)..]).Start
                : null;

    /// <summary>Bookmark graphic cover references.</summary>
    public static IReadOnlyList<DesignTemplateCoverReference> BookmarkGraphicCovers { get; }

    /// <summary>Graphic key of a bookmark cover id, or null for other covers.</summary>
    public static string? BookmarkGraphicKey(string coverId) =>
        coverId.StartsWith(BookmarkGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[BookmarkGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Bearing-housing scene covers.</summary>
    public static IReadOnlyList<DesignTemplateCoverReference> BearingHousingSceneCovers { get; } = new[]
    {
        new DesignTemplateCoverReference("", "", BearingHousingSceneCoverPrefix + "male_end_tab", 1, DesignTemplateCoverSources.BuiltIn, "UiAssets.BearingHousingMaleEndTabCover"),
        new DesignTemplateCoverReference("", "", BearingHousingSceneCoverPrefix + "female_end_tab", 1, DesignTemplateCoverSources.BuiltIn, "UiAssets.BearingHousingFemaleEndTabCover"),
        new DesignTemplateCoverReference("", "", BearingHousingSceneCoverPrefix + "male_side_tab", 1, DesignTemplateCoverSources.BuiltIn, "UiAssets.BearingHousingMaleSideTabCover"),
        new DesignTemplateCoverReference("", "", BearingHousingSceneCoverPrefix + "female_side_tab", 1, DesignTemplateCoverSources.BuiltIn, "UiAssets.BearingHousingFemaleSideTabCover"),
        new DesignTemplateCoverReference("", "", BearingHousingSceneCoverPrefix + "trapezoid_tab_a", 1, DesignTemplateCoverSources.BuiltIn, "UiAssets.BearingHousingTrapezoidTabACover"),
        new DesignTemplateCoverReference("", "", BearingHousingSceneCoverPrefix + "trapezoid_tab_b", 1, DesignTemplateCoverSources.BuiltIn, "UiAssets.BearingHousingTrapezoidTabBCover"),
        new DesignTemplateCoverReference("", "", BearingHousingSceneCoverPrefix + "diagonal_tab_a", 1, DesignTemplateCoverSources.BuiltIn, "UiAssets.BearingHousingDiagonalTabACover"),
        new DesignTemplateCoverReference("", "", BearingHousingSceneCoverPrefix + "diagonal_tab_b", 1, DesignTemplateCoverSources.BuiltIn, "UiAssets.BearingHousingDiagonalTabBCover"),
    };

    /// <summary>Tag/slot scene key, or null for non-housing covers.</summary>
    public static string? BearingHousingSceneKey(string coverId) =>
        coverId.StartsWith(BearingHousingSceneCoverPrefix, StringComparison.Ordinal)
            ? TorviNia.Core.Templates.BearingHousingTemplateDefinition.SceneIds
                .FirstOrDefault(scene => BearingHousingSceneCoverPrefix + scene.ToLowerInvariant() == coverId)
            : null;

    /// <summary>Bushing preset P01: plain 25.27 mm round bushing for END-mount tube-clamping.</summary>
    public static ParametricTemplateDefinition BushingCard { get; } = new(
        "engineering-parts.bushing",
        "25.27 mm round bushing (plain).",
        "Vetted END-mount plain bushing preset (25.27×10.27 mm outer, 25.27 mm long, 8.27 mm inner bore). Smooth round surface; use for tube clamping or simple shafts. Screw-mount keyed bushing retained from Core E28 continuity.",
        [
            "{\"shapeCatalogId\":\"engineering-parts.bushing\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_spatial_shape\",\"argumentsHint\":{\"mountId\":\"engineering-parts.bushing.plain\",\"patch\":{\"outerDiameterMm\":25.265}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"P01 bushing; leave ./artwork.obj blank if the bare cylinder is the artwork.\"}",
        ]);

    /// <summary>Bushing preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> BushingPresetStarts { get; }

    /// <summary>Every concrete bushing catalog id.</summary>
    public static IReadOnlyList<string> BushingAliases { get; } = BushingPresetEntries
        .Select(e => e.Start == "P01" ? BushingId : BushingId + "." + e.Suffix)
        .ToArray();

    /// <summary>Stable id families for the thirty bushing catalog members.</summary>
    public static string? BushingStart(string templateId) =>
        templateId == BushingId
            ? "P01"
            : templateId.StartsWith(BushingId + ".", StringComparison.Ordinal)
                ? BushingPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(BushingId.Length + 1)..]).Start
                : null;

    /// <summary>Spherical-bearing-housing preset A: 40.27 mm OD × 20.27 mm tall × Ø28.47 mm pocket at 30.27 mm.</summary>
    public static ParametricTemplateDefinition BearingHousingCard { get; } = new(
        "engineering-parts.bearing-housing",
        "40.27 mm round spherical bearing housing (do-it-yourself tab).",
        "Vetted bearing-housing preset with D35-compatible do-it-yourself tab (40.27 mm OD × 20.27 mm tall × Ø28.47 mm ball pocket at 30.27 mm × 30.27 mm cartridge-latch notch at Z=0). Pipe/tab geometry variants, split flanges and tool-library cover art are also shipped. Integrate with the D35 captive hinge or other vetted attachment method.",
        [
            "{\"shapeCatalogId\":\"engineering-parts.bearing-housing\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_spatial_shape\",\"argumentsHint\":{\"mountId\":\"engineering-parts.bearing-housing.body-bearing-block-a.9e19d86e-6b4e-4bfb-8b24-8842e32fb5b9\",\"patch\":{\"outerDiameterMm\":40.27,\"tabMode\":\"diy\",\"productPresetId\":\"bearing-housing-a\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"P01 vetted preset. Print-ready meshes exist; body-variant and pipe-variant cover art ship; diy vs pipe selects the exported tab geometry; integrate with the D35 captive hinge (Coset 6.0-7.0 mm, Cgap 5-8 mm, max 60.27 mm with 10 mm wall) for hinged assemblies.\"}",
        ]);

    /// <summary>Bearing-housing preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> BearingHousingPresetStarts { get; }

    /// <summary>Every concrete bearing-housing catalog id.</summary>
    public static IReadOnlyList<string> BearingHousingAliases { get; } = BearingHousingPresetEntries
        .Select(e => e.Start == "A" ? BearingHousingId : BearingHousingId + "." + e.Suffix)
        .ToArray();

    /// <summary>Stable id families for the bearing-housing catalog members.</summary>
    public static string? BearingHousingStart(string templateId) =>
        templateId == BearingHousingId
            ? "A"
            : templateId.StartsWith(BearingHousingId + ".", StringComparison.Ordinal)
                ? BearingHousingPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(BearingHousingId.Length + 1)..]).Start
                : null;

    /// <summary>Stable id families for the thirty split-collar catalog members.</summary>
    public static string? SplitCollarStart(string templateId) =>
        templateId == SplitCollarId
            ? "P01"
            : templateId.StartsWith(SplitCollarId + ".", StringComparison.Ordinal)
                ? SplitCollarPresetEntries.FirstOrDefault(e => e.Suffix == templateId[(SplitCollarId.Length + 1)..]).Start
                : null;

    /// <summary>Split-collar preset P01: 30.27 mm round split collar for vertical lathe-like tubes.</summary>
    public static ParametricTemplateDefinition SplitCollarCard { get; } = new(
        "engineering-parts.split-collar",
        "25.27 mm round split collar (plain).",
        "Vetted tube-collar preset (35.27×10.27×20 mm outer; 15.27 mm inner bore; 2.27 mm 1-200 pitch gap; M2.5 × 10.27 mm fastener). Pin-retention variant and five-option library cover art are also shipped. Flat beards with one threaded bolt pair inside each.",
        [
            "{\"shapeCatalogId\":\"engineering-parts.split-collar\",\"action\":\"instantiate\",\"firstPartyBuiltInCatalogOnly\":true}",
            "{\"tool\":\"update_parametric_spatial_shape\",\"argumentsHint\":{\"patch\":{\"retention\":\"pin\",\"productPresetId\":\"split-collar\"}},\"doesNotRewriteStartMd\":true,\"continuationTip\":\"P01 vetted preset. Print-ready provider meshes exist; variant and cover art ship. Default restores plain clamp; retention pin selects the pin variant. Cgap 5-8 mm and 35.27 mm max span are at full plain-clamp retention; pin-retention locks length instead.\"}",
        ]);

    /// <summary>Split-collar preset start cards.</summary>
    public static IReadOnlyList<ParametricTemplateDefinition> SplitCollarPresetStarts { get; }

    /// <summary>Every concrete split-collar catalog id.</summary>
    public static IReadOnlyList<string> SplitCollarAliases { get; } = SplitCollarPresetEntries
        .Select(e => e.Start == "P01" ? SplitCollarId : SplitCollarId + "." + e.Suffix)
        .ToArray();

    /// <summary>Provider id of the shared CAD-Core built-in provider.</summary>
    public string ProviderId => _shared.ProviderId;

    /// <summary>All templates offered by this provider.</summary>
    public IReadOnlyList<ParametricTemplateDefinition> Templates { get; }

    /// <summary>
    /// Inserts the local preset cards right after the shared desk-sign template,
    /// or appends them when the shared list has no desk sign.
    /// </summary>
    private static IEnumerable<ParametricTemplateDefinition> WithDoorSign(IReadOnlyList<ParametricTemplateDefinition> shared)
    {
        // FindIndex returns the first match only, so if the shared list held the desk-sign id
        // twice the local cards would follow the first copy. The id comparison is an exact,
        // case-sensitive string match; a shared template with a differently cased id is treated as
        // absent.
        var deskSignIndex = shared.ToList().FindIndex(template => template.Id == "text-signage.desk-sign");
        // The order of this array is the order the cards appear in the catalogue after the desk
        // sign. Reordering it changes what users see, and adding a card means listing it here or
        // it never reaches Templates. QrStandCard and the engineering-part cards are not in this
        // list because the constructor appends them after the merged shared list instead.
        ParametricTemplateDefinition[] localCards =
        [
            DoorSignCard,
            StorageLabelCard,
            StorageBoxCard,
            DeskTrayCard,
            PenHolderCard,
            LiddedBoxCard,
            DeviceStandCard,
            CableOrganizerCard,
            CableWinderCard,
            HeadphoneStandCard,
            SoapDishCard,
            SpongeRackCard,
            ToothbrushRackCard,
            BagClipCard,
            LightHookCard,
            KnobPullCard,
            TubeCapCard,
            ShimWedgeCard,
            PlantLabelCard,
            PlanterCard,
            PlantClipCard,
            FlowerFrogCard,
            PictureFrameCard,
            HolidayPendantCard,
            PatternCoasterCard,
            PhotoPlaqueCard,
            CookieCutterCard,
            HandStampCard,
            StencilCard,
            EmbossToolCard,
            NapkinRingCard,
            BookmarkCard,
        ];

        // A missing desk sign gives -1 here; without this branch Take(0) would place the local
        // cards ahead of every shared template instead of after them.
        if (deskSignIndex < 0)
        {
            // Fallback order keeps every shared template first and the local cards last, in the
            // same relative order they have in localCards.
            return [.. shared, .. localCards];
        }

        // Take(deskSignIndex + 1) keeps the desk sign itself in the head, so the local cards land
        // directly after it and Skip(deskSignIndex + 1) resumes with the entry that followed it.
        // With the desk sign at index 3, shared items 0..3 come first, then all local cards, then
        // shared items from 4 onward; no shared entry is dropped or repeated.
        return [.. shared.Take(deskSignIndex + 1), .. localCards, .. shared.Skip(deskSignIndex + 1)];
    }

    /// <summary>
    /// The merge reads the static Templates list of CadBuiltInTemplateProvider, not the _shared
    /// instance, so the instance only supplies the provider id.
    /// </summary>
    public BuiltInLocalTemplateProvider()
    {
        // ProviderId is read through _shared, so this instance must be created before anything
        // asks for ProviderId; this provider reports the shared provider's id rather than one of
        // its own.
        _shared = new CadBuiltInTemplateProvider();
        // The engineering-part cards and the QR stand card follow everything from WithDoorSign, so
        // they always sit at the very end of the list, after any shared templates that came after
        // the desk sign. Templates is built once here and not rebuilt, so later changes to the
        // static card properties do not reach an existing instance.
        Templates =
        [
            .. WithDoorSign(CadBuiltInTemplateProvider.Templates),
            QrStandCard,
            BearingHousingCard,
            BushingCard,
            SplitCollarCard,
        ];
    }
}
