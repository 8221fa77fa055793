using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.DesignTemplates;

/// <summary>
/// Local-only fallback for installs without a Gitea configuration. Generators stay in
/// this assembly through ordinary delegates, while the provider owns template catalog DTO
/// assembly.
/// </summary>
public sealed partial class BuiltInLocalTemplateProvider : IDesignTemplateProvider
{
    /// <summary>
    /// Returns the local templates through the same request-shaped provider boundary as
    /// the remote catalog service.
    /// </summary>
    /// <param name="request">Catalog request created by the shell.</param>
    /// <param name="cancellationToken">Cooperative cancellation token.</param>
    /// <returns>Shared built-ins followed by implemented local-only cards.</returns>
    public async Task<DesignTemplateCatalogSnapshot> GetCatalogAsync(
        DesignTemplateCatalogRequest request,
        CancellationToken cancellationToken = default)
    {
        // The shared built-ins come first, so the local cards always follow them and never replace
        // them.
        DesignTemplateCatalogSnapshot catalog = await _shared
            .GetCatalogAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // The `with` copy keeps every other snapshot field from the shared catalog and swaps only
        // the template list.
        return catalog with
        {
            Templates =
            [
                .. WithDoorSign(catalog.Templates),
                QrStandCard,
                BearingHousingCard,
                BushingCard,
                SplitCollarCard
            ]
        };
    }

    /// <summary>
    /// Builds one split-collar preset card from the shared split-collar definition.
    /// </summary>
    /// <param name="entry">Identifier suffix, preset key and description of the preset.</param>
    /// <returns>The preset card.</returns>
    private static ParametricTemplateDefinition SplitCollarPresetCard(
        (string Slug, string Preset, string Summary) entry)
    {
        // Each preset copies the shared split-collar definition, so changes there flow into every
        // preset card. Only the identity, text, categories, tags and accent differ.
        return SplitCollarTemplateDefinition.Definition with
        {
            Id = "engineering-parts.split-collar." + entry.Slug,
            DisplayNameKey = "literal:" + SplitCollarTemplateDefinition.PresetName(entry.Preset),
            DescriptionKey = "literal:" + entry.Summary,
            CategoryIds = [.. SplitCollarTemplateDefinition.CategoryIds],
            Tags =
            [
                .. SplitCollarAliases,
                .. SplitCollarTemplateDefinition.PresetAlias(entry.Preset)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries),
                entry.Slug
            ],
            AccentToken = "Pp.Brush.Brand.Surface"
        };
    }
}
