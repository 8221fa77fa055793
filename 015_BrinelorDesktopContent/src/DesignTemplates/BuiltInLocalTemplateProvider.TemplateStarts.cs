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
                ? PlantClipPresetEntries.FirstOrDefault(e => e.Key == templateId[(PlantClipId.Length + 1)..]).Name
                : null;

    /// <summary>Stable id families for the thirty flower-frog catalog members.</summary>
    public static string? FlowerFrogStart(string templateId) =>
        templateId == FlowerFrogId
            ? "F24-A"
            : templateId.StartsWith(FlowerFrogId + ".", StringComparison.Ordinal)
                ? FlowerFrogPresetEntries.FirstOrDefault(e => e.Key == templateId[(FlowerFrogId.Length + 1)..]).Name
                : null;

    /// <summary>Stable id families for the thirty picture-frame catalog members.</summary>
    public static string? PictureFrameStart(string templateId) =>
        templateId == PictureFrameId
            ? "F25-A"
            : templateId.StartsWith(PictureFrameId + ".", StringComparison.Ordinal)
                ? PictureFramePresetEntries.FirstOrDefault(e => e.Key == templateId[(PictureFrameId.Length + 1)..]).Name
                : null;

    /// <summary>Stable id families for the thirty holiday-pendant catalog members.</summary>
    public static string? HolidayPendantStart(string templateId) =>
        templateId == HolidayPendantId
            ? "F26-A"
            : templateId.StartsWith(HolidayPendantId + ".", StringComparison.Ordinal)
                ? HolidayPendantPresetEntries.FirstOrDefault(e => e.Key == templateId[(HolidayPendantId.Length + 1)..]).Name
                : null;

    /// <summary>Stable id families for the thirty pattern-coaster catalog members.</summary>
    public static string? PatternCoasterStart(string templateId) =>
        templateId == PatternCoasterId
            ? "F27-A"
            : templateId.StartsWith(PatternCoasterId + ".", StringComparison.Ordinal)
                ? PatternCoasterPresetEntries.FirstOrDefault(e => e.Key == templateId[(PatternCoasterId.Length + 1)..]).Name
                : null;

    /// <summary>
    /// Stable id families for the thirty photo-plaque catalog members.
    /// </summary>
    public static string? PhotoPlaqueStart(string templateId) =>
        templateId == PhotoPlaqueId
            ? "F28-A"
            : templateId.StartsWith(PhotoPlaqueId + ".", StringComparison.Ordinal)
                ? PhotoPlaquePresetEntries.FirstOrDefault(e => e.Key == templateId[(PhotoPlaqueId.Length + 1)..]).Name
                : null;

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
                ? CookieCutterPresetEntries.FirstOrDefault(e => e.Key == templateId[(CookieCutterId.Length + 1)..]).Name
                : null;

    /// <summary>Stable id families for the thirty hand-stamp catalog members.</summary>
    public static string? HandStampStart(string templateId) =>
        templateId == HandStampId
            ? "P01"
            : templateId.StartsWith(HandStampId + ".", StringComparison.Ordinal)
                ? HandStampPresetEntries.FirstOrDefault(e => e.Key == templateId[(HandStampId.Length + 1)..]).Name
                : null;

    /// <summary>Graphic key of a hand-stamp cover id, or null for other covers.</summary>
    public static string? HandStampGraphicKey(string coverId) =>
        coverId.StartsWith(HandStampGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[HandStampGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Stable id families for the thirty stencil catalog members.</summary>
    public static string? StencilStart(string templateId) =>
        templateId == StencilId
            ? "P01"
            : templateId.StartsWith(StencilId + ".", StringComparison.Ordinal)
                ? StencilPresetEntries.FirstOrDefault(e => e.Key == templateId[(StencilId.Length + 1)..]).Name
                : null;

    /// <summary>Graphic key of a stencil cover id, or null for other covers.</summary>
    public static string? StencilGraphicKey(string coverId) =>
        coverId.StartsWith(StencilGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[StencilGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Stable id families for the thirty emboss-tool catalog members.</summary>
    public static string? EmbossToolStart(string templateId) =>
        templateId == EmbossToolId
            ? "P01"
            : templateId.StartsWith(EmbossToolId + ".", StringComparison.Ordinal)
                ? EmbossToolPresetEntries.FirstOrDefault(e => e.Key == templateId[(EmbossToolId.Length + 1)..]).Name
                : null;

    /// <summary>Graphic key of an emboss-tool cover id, or null for other covers.</summary>
    public static string? EmbossToolGraphicKey(string coverId) =>
        coverId.StartsWith(EmbossToolGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[EmbossToolGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Stable id families for the thirty napkin-ring catalog members.</summary>
    public static string? NapkinRingStart(string templateId) =>
        templateId == NapkinRingId
            ? "P01"
            : templateId.StartsWith(NapkinRingId + ".", StringComparison.Ordinal)
                ? NapkinRingPresetEntries.FirstOrDefault(e => e.Key == templateId[(NapkinRingId.Length + 1)..]).Name
                : null;

    /// <summary>Graphic key of a napkin-ring cover id, or null for other covers.</summary>
    public static string? NapkinRingGraphicKey(string coverId) =>
        coverId.StartsWith(NapkinRingGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[NapkinRingGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Stable id families for the thirty bookmark catalog members.</summary>
    public static string? BookmarkStart(string templateId) =>
        templateId == BookmarkId
            ? "P01"
            : templateId.StartsWith(BookmarkId + ".", StringComparison.Ordinal)
                ? BookmarkPresetEntries.FirstOrDefault(e => e.Key == templateId[(BookmarkId.Length + 1)..]).Name
                : null;

    /// <summary>Graphic key of a bookmark cover id, or null for other covers.</summary>
    public static string? BookmarkGraphicKey(string coverId) =>
        coverId.StartsWith(BookmarkGraphicCoverPrefix, StringComparison.Ordinal)
            ? coverId[BookmarkGraphicCoverPrefix.Length..]
            : null;

    /// <summary>Bearing-housing scene covers.</summary>
    public static IReadOnlyList<DesignTemplateCoverReference> BearingHousingSceneCovers { get; } = new[]
    {
        new DesignTemplateCoverReference(BearingHousingSceneCoverPrefix + "male_end_tab"),
        new DesignTemplateCoverReference(BearingHousingSceneCoverPrefix + "female_end_tab"),
        new DesignTemplateCoverReference(BearingHousingSceneCoverPrefix + "male_side_tab"),
        new DesignTemplateCoverReference(BearingHousingSceneCoverPrefix + "female_side_tab"),
        new DesignTemplateCoverReference(BearingHousingSceneCoverPrefix + "trapezoid_tab_a"),
        new DesignTemplateCoverReference(BearingHousingSceneCoverPrefix + "trapezoid_tab_b"),
        new DesignTemplateCoverReference(BearingHousingSceneCoverPrefix + "diagonal_tab_a"),
        new DesignTemplateCoverReference(BearingHousingSceneCoverPrefix + "diagonal_tab_b"),
    };

    /// <summary>Tag/slot scene key, or null for non-housing covers.</summary>
    public static string? BearingHousingSceneKey(string coverId) =>
        coverId.StartsWith(BearingHousingSceneCoverPrefix, StringComparison.Ordinal)
            ? TorviNia.Core.Templates.BearingHousingTemplateDefinition.SceneIds
                .FirstOrDefault(scene => BearingHousingSceneCoverPrefix + scene.ToLowerInvariant() == coverId)
            : null;

    /// <summary>Stable id families for the thirty bushing catalog members.</summary>
    public static string? BushingStart(string templateId) =>
        templateId == BushingId
            ? "P01"
            : templateId.StartsWith(BushingId + ".", StringComparison.Ordinal)
                ? BushingPresetEntries.FirstOrDefault(e => e.Key == templateId[(BushingId.Length + 1)..]).Name
                : null;

    /// <summary>Stable id families for the bearing-housing catalog members.</summary>
    public static string? BearingHousingStart(string templateId) =>
        templateId == BearingHousingId
            ? "A"
            : templateId.StartsWith(BearingHousingId + ".", StringComparison.Ordinal)
                ? BearingHousingPresetEntries.FirstOrDefault(e => e.Key == templateId[(BearingHousingId.Length + 1)..]).Name
                : null;

    /// <summary>Stable id families for the thirty split-collar catalog members.</summary>
    public static string? SplitCollarStart(string templateId) =>
        templateId == SplitCollarId
            ? "P01"
            : templateId.StartsWith(SplitCollarId + ".", StringComparison.Ordinal)
                ? SplitCollarPresetEntries.FirstOrDefault(e => e.Key == templateId[(SplitCollarId.Length + 1)..]).Name
                : null;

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
