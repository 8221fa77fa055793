/*
 * Builds the four mobile template adapters once, in a fixed order, handing the same boolean
 * kernel, text shaper and pattern source to those that take them, and exposes the list for lookup
 * by template id or by code. Each lookup returns the first adapter whose value matches by ordinal
 * string equality, or null when none does. MatchesProfile and Descriptors are static and need no
 * instance.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.StorageBox;

namespace TorviNia.Geometry.Templates.Mobile;

public sealed class CadMobileTemplateCatalog
{
    private readonly IReadOnlyList<ICadMobileTemplateAdapter> _adapters;

    public CadMobileTemplateCatalog(DeskPlateBooleanKernel kernel, ICadTemplateTextShaper shaper, ICadTemplatePatternSource patterns)
    {
        ArgumentNullException.ThrowIfNull(kernel);
        ArgumentNullException.ThrowIfNull(shaper);
        ArgumentNullException.ThrowIfNull(patterns);
        // The nameplate adapter receives only the kernel's Union method, the storage box and stand
        // adapters receive the whole kernel, and the coaster adapter takes no dependencies.
        _adapters =
        [
            new NameplateTemplateAdapter(new(kernel.Union), shaper, patterns),
            new StorageBoxTemplateAdapter(new(kernel), shaper, patterns),
            new DeviceStandTemplateAdapter(new(kernel)),
            new PatternCoasterTemplateAdapter()
        ];
    }

    public IReadOnlyList<ICadMobileTemplateAdapter> Adapters => _adapters;

    public ICadMobileTemplateAdapter? Find(string templateId) => _adapters.FirstOrDefault(a => a.TemplateId == templateId);
    public ICadMobileTemplateAdapter? FindByCode(string code) => _adapters.FirstOrDefault(a => a.Code == code);

    /// <summary>
    /// Both id lists are sorted ordinally before comparing, so order does not matter but counts do:
    /// two copies of one id against a profile listing it once give false.
    /// </summary>
    public static bool MatchesProfile(IEnumerable<ICadMobileTemplateAdapter> adapters) =>
        adapters.Select(a => a.TemplateId).OrderBy(id => id, StringComparer.Ordinal)
            .SequenceEqual(CadMobileTemplateProfile.TemplateIds.OrderBy(id => id, StringComparer.Ordinal));

    public static IReadOnlyList<CadMobileTemplateDescriptor> Descriptors { get; } =
    [
        new("F01", NameplateTemplateDefinition.Definition.Id, "姓名挂牌", NameplateTemplateDefinition.PresetIds, NameplateTemplateDefinition.PresetName),
        new("F05", "containers.storage-box", "分格收纳盒", StorageBoxTemplateDefinition.PresetIds, StorageBoxTemplateDefinition.PresetName),
        new("F09", "stands-holders.device-stand", "手机支架", DeviceStandTemplateAdapter.MobilePresetIds, DeviceStandTemplateDefinition.PresetName),
        new("F27", "decor.pattern-coaster", "普通杯垫", PatternCoasterTemplateAdapter.MobilePresetIds, PatternCoasterTemplateAdapter.MobilePresetName)
    ];
}

public sealed record CadTemplateFontOption(string Key, string DisplayName, TemplateFontIdentity Identity);
