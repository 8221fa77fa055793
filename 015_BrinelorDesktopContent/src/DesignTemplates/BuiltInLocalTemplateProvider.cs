using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.DesignTemplates;

/// <summary>
/// Desktop's bundled parametric catalog: shared CAD fallbacks plus local template cards.
/// </summary>
public sealed partial class BuiltInLocalTemplateProvider : IDesignTemplateProvider
{
    /// <summary>Stable id for <see cref="QrStandCard"/>.</summary>
    public const string QrStandId = "text-signage.qr-stand";

    /// <summary>
    /// The shared CAD provider supplies the fallback templates that sit alongside the local cards.
    /// </summary>
    private readonly CadBuiltInTemplateProvider _shared = new();

    /// <summary>
    /// Q chooses which family prefix an entry's id is built under in DeskPlateStart. The two
    /// unnamed strings are never read by that resolver.
    /// </summary>
    private static readonly (string Edition, string Start, string, string, bool Q)[] DeskPlatePresetEntries;

    public const string DoorSignId = "text-signage.door-sign";
    /// <summary>
    /// DoorSignStart never reads this table. Door-sign editions resolve by the last character of
    /// the id, not by an entry lookup.
    /// </summary>
    private static readonly (string Edition, string Start, string)[] DoorSignPresetEntries;

    public const string StorageLabelId = "text-signage.storage-label";
    private static readonly (string Edition, string Start, string)[] StorageLabelPresetEntries;

    public const string NameplateId = "text-signage.name-tag";
    /// <summary>
    /// The two unnamed strings are not read by NameplateStart. Only Edition and Start take part in
    /// resolution.
    /// </summary>
    private static readonly (string Edition, string Start, string, string)[] NameplatePresetEntries;

    public const string StorageBoxId = "containers.storage-box";
    private static readonly (string Edition, string Start, string, string)[] StorageBoxPresetEntries;

    public const string DeskTrayId = "containers.desk-tray";
    private static readonly (string Edition, string Start, string, string)[] DeskTrayPresetEntries;

    public const string PenHolderId = "containers.pen-holder";
    private static readonly (string Edition, string Start, string, string)[] PenHolderPresetEntries;

    public const string LiddedBoxId = "containers.lidded-box";
    private static readonly (string Edition, string Start, string, string)[] LiddedBoxPresetEntries;

    public const string DeviceStandId = "stands-holders.device-stand";
    private static readonly (string Edition, string Start, string, string)[] DeviceStandPresetEntries;

    public const string CableOrganizerId = "stands-holders.cable-organizer";
    private static readonly (string Edition, string Start, string, string)[] CableOrganizerPresetEntries;

    public const string CableWinderId = "stands-holders.cable-winder";
    private static readonly (string Edition, string Start, string, string)[] CableWinderPresetEntries;

    public const string HeadphoneStandId = "stands-holders.headphone-stand";
    private static readonly (string Edition, string Start, string, string)[] HeadphoneStandPresetEntries;

    public const string SoapDishId = "kitchen-bath.soap-dish";
    private static readonly (string Edition, string Start, string, string)[] SoapDishPresetEntries;

    public const string SpongeRackId = "kitchen-bath.sponge-rack";
    private static readonly (string Edition, string Start, string, string)[] SpongeRackPresetEntries;

    public const string ToothbrushRackId = "kitchen-bath.toothbrush-rack";
    private static readonly (string Edition, string Start, string, string)[] ToothbrushRackPresetEntries;

    public const string BagClipId = "kitchen-bath.bag-clip";
    private static readonly (string Edition, string Start, string, string)[] BagClipPresetEntries;

    public const string LightHookId = "home-hardware.light-hook";
    private static readonly (string Edition, string Start, string, string)[] LightHookPresetEntries;

    public const string KnobPullId = "home-hardware.furniture-knob-pull";
    private static readonly (string Edition, string Start, string, string)[] KnobPullPresetEntries;

    public const string TubeCapId = "home-hardware.tube-end-cap";
    /// <summary>
    /// Single-string entries carry one extra unnamed value, which the resolvers in this file do not
    /// read.
    /// </summary>
    private static readonly (string Edition, string Start, string)[] TubeCapPresetEntries;

    public const string ShimWedgeId = "home-hardware.shim-wedge";
    private static readonly (string Edition, string Start, string)[] ShimWedgePresetEntries;

    public const string PlantLabelId = "garden.plant-label";
    private static readonly (string Edition, string Start, string)[] PlantLabelPresetEntries;

    public const string PlanterId = "garden.planter";
    private static readonly (string Edition, string Start, string)[] PlanterPresetEntries;

    public const string PlantClipId = "garden.plant-clip";
    private static readonly (string Edition, string Start, string)[] PlantClipPresetEntries;

    public const string FlowerFrogId = "garden.flower-frog";
    private static readonly (string Edition, string Start, string)[] FlowerFrogPresetEntries;

    public const string PictureFrameId = "decor.picture-frame";
    private static readonly (string Edition, string Start, string)[] PictureFramePresetEntries;

    public const string HolidayPendantId = "decor.holiday-pendant";
    private static readonly (string Edition, string Start, string)[] HolidayPendantPresetEntries;

    public const string PatternCoasterId = "decor.pattern-coaster";
    private static readonly (string Edition, string Start, string)[] PatternCoasterPresetEntries;

    public const string PhotoPlaqueId = "decor.photo-plaque";
    private static readonly (string Edition, string Start, string)[] PhotoPlaquePresetEntries;

    public const string CookieCutterId = "craft.cookie-cutter-stamp";
    private static readonly (string Edition, string Start, string)[] CookieCutterPresetEntries;
    /// <summary>
    /// Cover prefixes end in ".", so a key appended to one forms a dotted id under the family id,
    /// in the same shape that the edition lookups parse.
    /// </summary>
    public const string CookieCutterLibraryCoverPrefix = "craft.cookie-cutter-stamp.lib.";

    public const string HandStampId = "craft.hand-stamp";
    private static readonly (string Edition, string Start, string)[] HandStampPresetEntries;
    public const string HandStampGraphicCoverPrefix = "craft.hand-stamp.graphic.";

    public const string StencilId = "craft.stencil";
    private static readonly (string Edition, string Start, string)[] StencilPresetEntries;
    public const string StencilGraphicCoverPrefix = "craft.stencil.graphic.";

    public const string EmbossToolId = "craft.emboss-tool";
    private static readonly (string Edition, string Start, string)[] EmbossToolPresetEntries;
    public const string EmbossToolGraphicCoverPrefix = "craft.emboss-tool.graphic.";

    public const string NapkinRingId = "kitchen-bath.napkin-ring";
    private static readonly (string Edition, string Start, string)[] NapkinRingPresetEntries;
    public const string NapkinRingGraphicCoverPrefix = "kitchen-bath.napkin-ring.graphic.";

    public const string BookmarkId = "decor.bookmark";
    private static readonly (string Edition, string Start, string)[] BookmarkPresetEntries;
    public const string BookmarkGraphicCoverPrefix = "decor.bookmark.graphic.";

    public const string BearingHousingId = "engineering-parts.bearing-housing";
    private static readonly (string Edition, string Start, string)[] BearingHousingPresetEntries;
    public const string BearingHousingSceneCoverPrefix = "engineering-parts.bearing-housing.scene.";

    public const string BushingId = "engineering-parts.bushing";
    private static readonly (string Edition, string Start, string)[] BushingPresetEntries;

    public const string SplitCollarId = "engineering-parts.split-collar";
    private static readonly (string Edition, string Start, string)[] SplitCollarPresetEntries;

    public static ParametricTemplateDefinition QrStandCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> DeskPlatePresetStarts { get; }

    /// <summary>Resolves a desk-plate or QR-stand id to its packaged start.</summary>
    public static string? DeskPlateStart(string templateId)
    {
        // The bare desk-sign id has no named constant here, so it and its "." + edition form below
        // must stay spelled the same. The bare id always opens F02-A.
        if (templateId == "text-signage.desk-sign")
            return "F02-A";
        // The bare QR-stand id is checked before the entry scan, so it always opens F02-Q1
        // whatever the entries hold.
        if (templateId == QrStandId)
            return "F02-Q1";
        // Each entry builds its full id from its Q flag: true gives QrStandId + "." + Edition,
        // false gives "text-signage.desk-sign." + Edition. On no match FirstOrDefault yields a
        // default tuple, so Start is null and the caller gets null instead of an exception. If two
        // entries build the same id, the first one in array order wins.
        return DeskPlatePresetEntries
            .FirstOrDefault(entry => templateId == (entry.Q ? QrStandId : "text-signage.desk-sign") + "." + entry.Edition)
            .Start;
    }

    /// <summary>
    /// Alias lists are separate from the Start resolvers, and the resolvers here never consult
    /// them.
    /// </summary>
    public static IReadOnlyList<string> DoorSignAliases { get; }

    public static ParametricTemplateDefinition DoorSignCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> DoorSignPresetStarts { get; }

    /// <summary>Maps current and historical editable ids to a packaged start and optional alternate id.</summary>
    public static (string Start, string? Alternate)? DoorSignStart(string templateId)
    {
        // The bare door-sign id always maps to F03-A with no alternate.
        if (templateId == "text-signage.door-sign")
            return ("F03-A", null);
        // Any id with this exact, case-sensitive prefix resolves without a table lookup. The
        // prefix itself is lower-case "f03-", while the returned start is upper-case.
        if (templateId.StartsWith("text-signage.door-sign.f03-", StringComparison.Ordinal))
        {
            // Only the last character is used and upper-cased, so "text-signage.door-sign.f03-b"
            // gives "F03-B". Every character between the prefix and the last one is ignored. The
            // prefix ends in "-", so the id is never empty at this point and [^1] cannot throw.
            char alternate = char.ToUpperInvariant(templateId[^1]);
            // Alternate is always null on this path, so callers must cope with a null alternate
            // even when the result is not null.
            return ("F03-" + alternate, null);
        }
        // Ids that match neither form return a null tuple rather than a fallback start.
        return null;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> StorageLabelAliases { get; }

    public static ParametricTemplateDefinition StorageLabelCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> StorageLabelPresetStarts { get; }

    /// <summary>Resolves one packaged storage-label edition.</summary>
    public static string? StorageLabelStart(string templateId)
    {
        // An exact match with the family id returns the default edition before any prefix test,
        // because the bare id has no "." suffix to look up.
        if (templateId == StorageLabelId)
            return "F04-A";
        // The prefix test includes the ".", so an id that only shares the leading text, such as
        // the family id followed by "-x", is rejected here. Ordinal comparison keeps the test
        // case-sensitive and independent of culture.
        if (!templateId.StartsWith(StorageLabelId + ".", StringComparison.Ordinal))
            return null;
        // The slice skips the family id plus one character for the dot, so
        // "text-signage.storage-label.x" gives "x". An id that ends right after the dot gives an
        // empty suffix, which matches only an entry whose Edition is empty.
        string suffix = templateId[(StorageLabelId.Length + 1)..];
        // A missing edition yields the default tuple, whose Start is null, so unknown suffixes
        // return null. If Editions are duplicated, the first entry in array order wins.
        return StorageLabelPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    public static IReadOnlyList<ParametricTemplateDefinition> NameplatePresetStarts { get; }

    /// <summary>Resolves one packaged nameplate edition.</summary>
    public static string? NameplateStart(string templateId)
    {
        // The bare name-tag id opens F01-A. Note that NameplateId is "text-signage.name-tag", so
        // the dotted editions use that text as their prefix too.
        if (templateId == NameplateId)
            return "F01-A";
        if (!templateId.StartsWith(NameplateId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(NameplateId.Length + 1)..];
        return NameplatePresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> StorageBoxAliases { get; }

    public static ParametricTemplateDefinition StorageBoxCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> StorageBoxPresetStarts { get; }

    /// <summary>Resolves one packaged storage-box edition (current F05-A or a legacy alias).</summary>
    public static string? StorageBoxStart(string templateId)
    {
        // The bare id is checked first. Each family below repeats the same three steps: exact id,
        // then "." prefix, then suffix lookup.
        if (templateId == StorageBoxId)
            return "F05-A";
        if (!templateId.StartsWith(StorageBoxId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(StorageBoxId.Length + 1)..];
        return StorageBoxPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> DeskTrayAliases { get; }

    public static ParametricTemplateDefinition DeskTrayCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> DeskTrayPresetStarts { get; }

    /// <summary>Resolves one packaged desk-tray edition (current F06-A or previous alternate id).</summary>
    public static string? DeskTrayStart(string templateId)
    {
        if (templateId == DeskTrayId)
            return "F06-A";
        if (!templateId.StartsWith(DeskTrayId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(DeskTrayId.Length + 1)..];
        return DeskTrayPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> PenHolderAliases { get; }

    public static ParametricTemplateDefinition PenHolderCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> PenHolderPresetStarts { get; }

    /// <summary>Resolves one packaged pen-holder edition (current F07-A or legacy alias).</summary>
    public static string? PenHolderStart(string templateId)
    {
        if (templateId == PenHolderId)
            return "F07-A";
        if (!templateId.StartsWith(PenHolderId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(PenHolderId.Length + 1)..];
        return PenHolderPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> LiddedBoxAliases { get; }

    public static ParametricTemplateDefinition LiddedBoxCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> LiddedBoxPresetStarts { get; }

    /// <summary>Resolves one packaged lidded-box edition (current F08-A or a legacy alias).</summary>
    public static string? LiddedBoxStart(string templateId)
    {
        if (templateId == LiddedBoxId)
            return "F08-A";
        if (!templateId.StartsWith(LiddedBoxId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(LiddedBoxId.Length + 1)..];
        return LiddedBoxPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> DeviceStandAliases { get; }

    public static ParametricTemplateDefinition DeviceStandCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> DeviceStandPresetStarts { get; }

    /// <summary>Resolves one packaged device-stand edition (current F09-A or a legacy alias).</summary>
    public static string? DeviceStandStart(string templateId)
    {
        if (templateId == DeviceStandId)
            return "F09-A";
        if (!templateId.StartsWith(DeviceStandId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(DeviceStandId.Length + 1)..];
        return DeviceStandPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> CableOrganizerAliases { get; }

    public static ParametricTemplateDefinition CableOrganizerCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> CableOrganizerPresetStarts { get; }

    /// <summary>Resolves one packaged cable-organizer edition (current F10-A or a legacy alias).</summary>
    public static string? CableOrganizerStart(string templateId)
    {
        if (templateId == CableOrganizerId)
            return "F10-A";
        if (!templateId.StartsWith(CableOrganizerId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(CableOrganizerId.Length + 1)..];
        return CableOrganizerPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> CableWinderAliases { get; }

    public static ParametricTemplateDefinition CableWinderCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> CableWinderPresetStarts { get; }

    /// <summary>Resolves one packaged cable-winder edition (current F11-A or a legacy alias).</summary>
    public static string? CableWinderStart(string templateId)
    {
        if (templateId == CableWinderId)
            return "F11-A";
        if (!templateId.StartsWith(CableWinderId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(CableWinderId.Length + 1)..];
        return CableWinderPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> HeadphoneStandAliases { get; }

    public static ParametricTemplateDefinition HeadphoneStandCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> HeadphoneStandPresetStarts { get; }

    /// <summary>Resolves one packaged headphone-stand edition (current F12-B or a legacy alias).</summary>
    public static string? HeadphoneStandStart(string templateId)
    {
        // The bare headphone-stand id opens F12-B, not an -A edition. Changing this literal
        // changes what the bare id opens.
        if (templateId == HeadphoneStandId)
            return "F12-B";
        if (!templateId.StartsWith(HeadphoneStandId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(HeadphoneStandId.Length + 1)..];
        return HeadphoneStandPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> SoapDishAliases { get; }

    public static ParametricTemplateDefinition SoapDishCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> SoapDishPresetStarts { get; }

    /// <summary>Resolves one packaged soap-dish edition (current F13-B or a legacy alias).</summary>
    public static string? SoapDishStart(string templateId)
    {
        // The bare soap-dish id opens F13-B.
        if (templateId == SoapDishId)
            return "F13-B";
        if (!templateId.StartsWith(SoapDishId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(SoapDishId.Length + 1)..];
        return SoapDishPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> SpongeRackAliases { get; }

    public static ParametricTemplateDefinition SpongeRackCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> SpongeRackPresetStarts { get; }

    /// <summary>Resolves one packaged sponge-rack edition (current F14-A or a legacy alias).</summary>
    public static string? SpongeRackStart(string templateId)
    {
        if (templateId == SpongeRackId)
            return "F14-A";
        if (!templateId.StartsWith(SpongeRackId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(SpongeRackId.Length + 1)..];
        return SpongeRackPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> ToothbrushRackAliases { get; }

    public static ParametricTemplateDefinition ToothbrushRackCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> ToothbrushRackPresetStarts { get; }

    /// <summary>Resolves one packaged toothbrush-rack edition (current F15-C or a legacy alias).</summary>
    public static string? ToothbrushRackStart(string templateId)
    {
        // The bare toothbrush-rack id opens F15-C.
        if (templateId == ToothbrushRackId)
            return "F15-C";
        if (!templateId.StartsWith(ToothbrushRackId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(ToothbrushRackId.Length + 1)..];
        return ToothbrushRackPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> BagClipAliases { get; }

    public static ParametricTemplateDefinition BagClipCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> BagClipPresetStarts { get; }

    /// <summary>Resolves one packaged bag-clip edition (current F16-A or a legacy alias).</summary>
    public static string? BagClipStart(string templateId)
    {
        if (templateId == BagClipId)
            return "F16-A";
        if (!templateId.StartsWith(BagClipId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(BagClipId.Length + 1)..];
        return BagClipPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> LightHookAliases { get; }

    public static ParametricTemplateDefinition LightHookCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> LightHookPresetStarts { get; }

    /// <summary>Resolves one packaged light-hook edition (current F17-A or a legacy alias).</summary>
    public static string? LightHookStart(string templateId)
    {
        if (templateId == LightHookId)
            return "F17-A";
        if (!templateId.StartsWith(LightHookId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(LightHookId.Length + 1)..];
        return LightHookPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> KnobPullAliases { get; }

    public static ParametricTemplateDefinition KnobPullCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> KnobPullPresetStarts { get; }

    /// <summary>Resolves one packaged furniture-knob edition (current F18-A or a legacy alias).</summary>
    public static string? KnobPullStart(string templateId)
    {
        if (templateId == KnobPullId)
            return "F18-A";
        if (!templateId.StartsWith(KnobPullId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(KnobPullId.Length + 1)..];
        return KnobPullPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> TubeCapAliases { get; }

    public static ParametricTemplateDefinition TubeCapCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> TubeCapPresetStarts { get; }

    /// <summary>Resolves one packaged tube-cap edition (current F19-A or a legacy alias).</summary>
    public static string? TubeCapStart(string templateId)
    {
        if (templateId == TubeCapId)
            return "F19-A";
        if (!templateId.StartsWith(TubeCapId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(TubeCapId.Length + 1)..];
        return TubeCapPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> ShimWedgeAliases { get; }

    public static ParametricTemplateDefinition ShimWedgeCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> ShimWedgePresetStarts { get; }

    /// <summary>Resolves one packaged shim-wedge edition (current F20-A or a legacy alias).</summary>
    public static string? ShimWedgeStart(string templateId)
    {
        if (templateId == ShimWedgeId)
            return "F20-A";
        if (!templateId.StartsWith(ShimWedgeId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(ShimWedgeId.Length + 1)..];
        return ShimWedgePresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> PlantLabelAliases { get; }

    public static ParametricTemplateDefinition PlantLabelCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> PlantLabelPresetStarts { get; }

    /// <summary>Resolves one packaged plant-label edition (current F21-A or a legacy alias).</summary>
    public static string? PlantLabelStart(string templateId)
    {
        if (templateId == PlantLabelId)
            return "F21-A";
        if (!templateId.StartsWith(PlantLabelId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(PlantLabelId.Length + 1)..];
        return PlantLabelPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> PlanterAliases { get; }

    public static ParametricTemplateDefinition PlanterCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> PlanterPresetStarts { get; }

    /// <summary>Resolves one packaged planter edition (current F22-A or a legacy alias).</summary>
    public static string? PlanterStart(string templateId)
    {
        if (templateId == PlanterId)
            return "F22-A";
        if (!templateId.StartsWith(PlanterId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(PlanterId.Length + 1)..];
        return PlanterPresetEntries.FirstOrDefault(e => e.Edition == suffix)
            .Start;
    }

    /// <summary>Extra ids that still resolve in <see cref="Resolve"/> (older saves).</summary>
    public static IReadOnlyList<string> PlantClipAliases { get; }

    public static ParametricTemplateDefinition PlantClipCard { get; }

    public static IReadOnlyList<ParametricTemplateDefinition> PlantClipPresetStarts { get; }
}
