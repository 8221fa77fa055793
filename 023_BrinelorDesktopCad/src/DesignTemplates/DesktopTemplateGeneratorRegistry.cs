/*
 * Exposes the shared CAD template generator registry to the desktop workspace, building it from a
 * fastener catalog and an asset store. Count, capability lookup and generation all forward
 * unchanged to that shared instance.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Fasteners;

namespace Brinelor.Desktop.Cad.DesignTemplates;

/// <summary>Thin workspace adapter over the shared CAD template generator registry; no geometry code lives here.</summary>
public sealed class DesktopTemplateGeneratorRegistry {
    private readonly CadTemplateGeneratorRegistry _shared;

    public DesktopTemplateGeneratorRegistry(
        FastenerStandardCatalog fasteners,
        DesignTemplateAssetStore? assetStore = null) {
        // When no store is passed, a fresh empty one is created, so images registered in any other
        // store are not visible to these generators.
        _shared = new CadTemplateGeneratorRegistry(
            fasteners,
            assetStore ?? new DesignTemplateAssetStore());
    }

    public int Count => _shared.Count;

    public TemplateGenerationCapabilities GetCapabilities(ParametricTemplateDefinition definition) =>
        _shared.GetCapabilities(definition);

    public ValueTask<TemplateGenerationProposal> GenerateAsync(
        ParametricTemplateDefinition definition,
        TemplateGenerationContext context,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        CancellationToken cancellationToken = default) =>
        _shared.GenerateAsync(definition, context, parameters, cancellationToken);
}
