/*
 * Resolves catalog template ids to the code of a packaged start, such as "F05-A", for each bundled
 * template family. Each family resolver is static. An id equal to the family's base id returns
 * that family's default start. An id made of the base id, a dot and a suffix is looked up by
 * suffix in that family's preset entry table, and the matching entry's Name is returned. Desk
 * plates and QR stands share one table split by an IsQr flag, and door signs take the start letter
 * from the id itself; the only instance state is a private CadBuiltInTemplateProvider.
 */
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
    /// The field initializer runs when the provider is constructed, so each
    /// BuiltInLocalTemplateProvider owns its own instance, and readonly keeps it fixed for that
    /// provider's lifetime.
    /// </summary>
    private readonly CadBuiltInTemplateProvider _shared = new();

    /// <summary>
    /// Ids follow a "category.slug" shape, and the resolvers build edition ids by appending a dot
    /// and a suffix to these values, so changing one changes every edition id it accepts. As public
    /// constants, their values are compiled into callers in other assemblies, which must be rebuilt
    /// to see a change.
    /// </summary>
    public const string DoorSignId = "text-signage.door-sign";

    public const string StorageLabelId = "text-signage.storage-label";

    public const string NameplateId = "text-signage.name-tag";

    public const string StorageBoxId = "containers.storage-box";

    public const string DeskTrayId = "containers.desk-tray";

    public const string PenHolderId = "containers.pen-holder";

    public const string LiddedBoxId = "containers.lidded-box";

    public const string DeviceStandId = "stands-holders.device-stand";

    public const string CableOrganizerId = "stands-holders.cable-organizer";

    public const string CableWinderId = "stands-holders.cable-winder";

    public const string HeadphoneStandId = "stands-holders.headphone-stand";

    public const string SoapDishId = "kitchen-bath.soap-dish";

    public const string SpongeRackId = "kitchen-bath.sponge-rack";

    public const string ToothbrushRackId = "kitchen-bath.toothbrush-rack";

    public const string BagClipId = "kitchen-bath.bag-clip";

    public const string LightHookId = "home-hardware.light-hook";

    public const string KnobPullId = "home-hardware.furniture-knob-pull";

    public const string TubeCapId = "home-hardware.tube-end-cap";

    public const string ShimWedgeId = "home-hardware.shim-wedge";

    public const string PlantLabelId = "garden.plant-label";

    public const string PlanterId = "garden.planter";

    public const string PlantClipId = "garden.plant-clip";

    public const string FlowerFrogId = "garden.flower-frog";

    public const string PictureFrameId = "decor.picture-frame";

    public const string HolidayPendantId = "decor.holiday-pendant";

    public const string PatternCoasterId = "decor.pattern-coaster";

    public const string PhotoPlaqueId = "decor.photo-plaque";

    public const string CookieCutterId = "craft.cookie-cutter-stamp";
    /// <summary>
    /// This prefix begins with CookieCutterId plus a dot, so an id built from it, such as the
    /// prefix plus "x", also passes a prefix test on the base id plus a dot; such a test alone
    /// cannot tell the two apart.
    /// </summary>
    public const string CookieCutterLibraryCoverPrefix = "craft.cookie-cutter-stamp.lib.";

    public const string HandStampId = "craft.hand-stamp";
    /// <summary>
    /// Like the other cover prefixes, this one ends in a dot, so a key can be appended directly to
    /// form a full id under the hand-stamp namespace.
    /// </summary>
    public const string HandStampGraphicCoverPrefix = "craft.hand-stamp.graphic.";

    public const string StencilId = "craft.stencil";
    public const string StencilGraphicCoverPrefix = "craft.stencil.graphic.";

    public const string EmbossToolId = "craft.emboss-tool";
    public const string EmbossToolGraphicCoverPrefix = "craft.emboss-tool.graphic.";

    public const string NapkinRingId = "kitchen-bath.napkin-ring";
    public const string NapkinRingGraphicCoverPrefix = "kitchen-bath.napkin-ring.graphic.";

    public const string BookmarkId = "decor.bookmark";
    public const string BookmarkGraphicCoverPrefix = "decor.bookmark.graphic.";

    public const string BearingHousingId = "engineering-parts.bearing-housing";
    /// <summary>
    /// This prefix uses a ".scene." segment where the other cover prefixes use ".graphic." or
    /// ".lib.", so code matching cover ids by segment must handle each spelling.
    /// </summary>
    public const string BearingHousingSceneCoverPrefix = "engineering-parts.bearing-housing.scene.";

    public const string BushingId = "engineering-parts.bushing";

    public const string SplitCollarId = "engineering-parts.split-collar";

    /// <summary>Resolves a desk-plate or QR-stand id to its packaged start.</summary>
    public static string? DeskPlateStart(string templateId)
    {
        // The desk-sign base id is a literal here, with no constant, and must match the same
        // literal used in the table lookup below.
        if (templateId == "text-signage.desk-sign")
            return "F02-A";
        if (templateId == QrStandId)
            return "F02-Q1";
        // Each entry's full id is rebuilt from IsQr and Key and compared to the input, so one
        // table serves both families. For example, an entry with IsQr true and Key "x" matches
        // only "text-signage.qr-stand.x". The scan is linear, and the first matching entry wins;
        // an unmatched id falls to FirstOrDefault's default entry, whose Name is returned.
        return DeskPlatePresetEntries
            .FirstOrDefault(entry => templateId == (entry.IsQr ? QrStandId : "text-signage.desk-sign") + "." + entry.Key)
            .Name;
    }

    /// <summary>Maps current and historical editable ids to a packaged start and optional alternate id.</summary>
    public static (string Start, string? Alternate)? DoorSignStart(string templateId)
    {
        // The Alternate part of the tuple is null on every path that returns a value.
        if (templateId == "text-signage.door-sign")
            return ("F03-A", null);
        // Historical ids carry a lowercase "f03-" marker after the base id, and the ordinal
        // comparison is case-sensitive, so an uppercase "F03-" marker does not match.
        if (templateId.StartsWith("text-signage.door-sign.f03-", StringComparison.Ordinal))
        {
            // Only the final character of the id is used and uppercased, so
            // "text-signage.door-sign.f03-c" yields "F03-C".
            char alternate = char.ToUpperInvariant(templateId[^1]);
            return ("F03-" + alternate, null);
        }
        // Any other id, including dotted door-sign ids without the marker, gives no start.
        return null;
    }

    /// <summary>Resolves one packaged storage-label edition.</summary>
    public static string? StorageLabelStart(string templateId)
    {
        // The base id is checked first because it has no trailing dot and would fail the prefix
        // test below.
        if (templateId == StorageLabelId)
            return "F04-A";
        // Requiring the dot keeps an id that only shares leading text, like
        // "text-signage.storage-labels", from being treated as an edition.
        if (!templateId.StartsWith(StorageLabelId + ".", StringComparison.Ordinal))
            return null;
        // The slice drops the base id and its dot, so "text-signage.storage-label.x" gives the
        // suffix "x".
        string suffix = templateId[(StorageLabelId.Length + 1)..];
        // String equality is ordinal and case-sensitive, so a suffix must match a Key's case
        // exactly.
        return StorageLabelPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged nameplate edition.</summary>
    public static string? NameplateStart(string templateId)
    {
        // Nameplates are family F01, but NameplateId ends in "name-tag", so edition ids must use
        // that slug.
        if (templateId == NameplateId)
            return "F01-A";
        if (!templateId.StartsWith(NameplateId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(NameplateId.Length + 1)..];
        return NameplatePresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged storage-box edition (current F05-A or a legacy alias).</summary>
    public static string? StorageBoxStart(string templateId)
    {
        // This follows the storage-label pattern: the exact base id first, then the dotted prefix,
        // then a suffix lookup in StorageBoxPresetEntries.
        if (templateId == StorageBoxId)
            return "F05-A";
        if (!templateId.StartsWith(StorageBoxId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(StorageBoxId.Length + 1)..];
        return StorageBoxPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged desk-tray edition (current F06-A or previous alternate id).</summary>
    public static string? DeskTrayStart(string templateId)
    {
        // Each family consults only its own table, so a suffix defined for another family resolves
        // to nothing here.
        if (templateId == DeskTrayId)
            return "F06-A";
        if (!templateId.StartsWith(DeskTrayId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(DeskTrayId.Length + 1)..];
        return DeskTrayPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged pen-holder edition (current F07-A or legacy alias).</summary>
    public static string? PenHolderStart(string templateId)
    {
        // The pen-holder default is F07-A; editions resolve only through PenHolderPresetEntries.
        if (templateId == PenHolderId)
            return "F07-A";
        if (!templateId.StartsWith(PenHolderId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(PenHolderId.Length + 1)..];
        return PenHolderPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged lidded-box edition (current F08-A or a legacy alias).</summary>
    public static string? LiddedBoxStart(string templateId)
    {
        // Lidded boxes have their own base id and table, separate from the storage-box family.
        if (templateId == LiddedBoxId)
            return "F08-A";
        if (!templateId.StartsWith(LiddedBoxId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(LiddedBoxId.Length + 1)..];
        return LiddedBoxPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged device-stand edition (current F09-A or a legacy alias).</summary>
    public static string? DeviceStandStart(string templateId)
    {
        // An id equal to DeviceStandId never reaches the table, so a table entry cannot override
        // the F09-A default.
        if (templateId == DeviceStandId)
            return "F09-A";
        if (!templateId.StartsWith(DeviceStandId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(DeviceStandId.Length + 1)..];
        return DeviceStandPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged cable-organizer edition (current F10-A or a legacy alias).</summary>
    public static string? CableOrganizerStart(string templateId)
    {
        // The "stands-holders." category is shared with the cable winder, but the full base id
        // with its dot keeps the two families apart.
        if (templateId == CableOrganizerId)
            return "F10-A";
        if (!templateId.StartsWith(CableOrganizerId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(CableOrganizerId.Length + 1)..];
        return CableOrganizerPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged cable-winder edition (current F11-A or a legacy alias).</summary>
    public static string? CableWinderStart(string templateId)
    {
        // An id that is exactly the cable-organizer id returns null here, since it has neither
        // this base id nor its dotted prefix.
        if (templateId == CableWinderId)
            return "F11-A";
        if (!templateId.StartsWith(CableWinderId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(CableWinderId.Length + 1)..];
        return CableWinderPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged headphone-stand edition (current F12-B or a legacy alias).</summary>
    public static string? HeadphoneStandStart(string templateId)
    {
        // The headphone-stand default is edition B, not A.
        if (templateId == HeadphoneStandId)
            return "F12-B";
        if (!templateId.StartsWith(HeadphoneStandId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(HeadphoneStandId.Length + 1)..];
        return HeadphoneStandPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged soap-dish edition (current F13-B or a legacy alias).</summary>
    public static string? SoapDishStart(string templateId)
    {
        // The soap-dish default is also edition B.
        if (templateId == SoapDishId)
            return "F13-B";
        if (!templateId.StartsWith(SoapDishId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(SoapDishId.Length + 1)..];
        return SoapDishPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged sponge-rack edition (current F14-A or a legacy alias).</summary>
    public static string? SpongeRackStart(string templateId)
    {
        // The sponge-rack default is F14-A; other editions come only from SpongeRackPresetEntries.
        if (templateId == SpongeRackId)
            return "F14-A";
        if (!templateId.StartsWith(SpongeRackId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(SpongeRackId.Length + 1)..];
        return SpongeRackPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged toothbrush-rack edition (current F15-C or a legacy alias).</summary>
    public static string? ToothbrushRackStart(string templateId)
    {
        // The toothbrush-rack default is edition C.
        if (templateId == ToothbrushRackId)
            return "F15-C";
        if (!templateId.StartsWith(ToothbrushRackId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(ToothbrushRackId.Length + 1)..];
        return ToothbrushRackPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged bag-clip edition (current F16-A or a legacy alias).</summary>
    public static string? BagClipStart(string templateId)
    {
        // The bag clip sits in the kitchen-bath category, but its lookup is independent of the
        // other kitchen-bath families.
        if (templateId == BagClipId)
            return "F16-A";
        if (!templateId.StartsWith(BagClipId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(BagClipId.Length + 1)..];
        return BagClipPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged light-hook edition (current F17-A or a legacy alias).</summary>
    public static string? LightHookStart(string templateId)
    {
        // The light-hook default is F17-A; a dotted suffix not found in its table yields the
        // default entry's Name.
        if (templateId == LightHookId)
            return "F17-A";
        if (!templateId.StartsWith(LightHookId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(LightHookId.Length + 1)..];
        return LightHookPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged furniture-knob edition (current F18-A or a legacy alias).</summary>
    public static string? KnobPullStart(string templateId)
    {
        // KnobPullId ends in "furniture-knob-pull", so edition ids must carry that full slug
        // before the dot.
        if (templateId == KnobPullId)
            return "F18-A";
        if (!templateId.StartsWith(KnobPullId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(KnobPullId.Length + 1)..];
        return KnobPullPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged tube-cap edition (current F19-A or a legacy alias).</summary>
    public static string? TubeCapStart(string templateId)
    {
        // The tube-cap default is F19-A, and its editions resolve through TubeCapPresetEntries.
        if (templateId == TubeCapId)
            return "F19-A";
        if (!templateId.StartsWith(TubeCapId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(TubeCapId.Length + 1)..];
        return TubeCapPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged shim-wedge edition (current F20-A or a legacy alias).</summary>
    public static string? ShimWedgeStart(string templateId)
    {
        // The shim-wedge default is F20-A; every comparison is ordinal.
        if (templateId == ShimWedgeId)
            return "F20-A";
        if (!templateId.StartsWith(ShimWedgeId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(ShimWedgeId.Length + 1)..];
        return ShimWedgePresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged plant-label edition (current F21-A or a legacy alias).</summary>
    public static string? PlantLabelStart(string templateId)
    {
        // "garden.plant-label" and "garden.planter" share leading text, but each test includes the
        // full base id, so neither family captures the other's ids.
        if (templateId == PlantLabelId)
            return "F21-A";
        if (!templateId.StartsWith(PlantLabelId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(PlantLabelId.Length + 1)..];
        return PlantLabelPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }

    /// <summary>Resolves one packaged planter edition (current F22-A or a legacy alias).</summary>
    public static string? PlanterStart(string templateId)
    {
        // The planter default is F22-A, the highest family number among these resolvers.
        if (templateId == PlanterId)
            return "F22-A";
        if (!templateId.StartsWith(PlanterId + ".", StringComparison.Ordinal))
            return null;
        string suffix = templateId[(PlanterId.Length + 1)..];
        return PlanterPresetEntries.FirstOrDefault(e => e.Key == suffix)
            .Name;
    }
}
