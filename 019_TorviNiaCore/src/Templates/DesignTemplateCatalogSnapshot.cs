/*
 * Immutable catalog result pairing a provider's templates with diagnostic strings and creation
 * time.
 */
namespace TorviNia.Core.Templates;

public sealed record DesignTemplateCatalogSnapshot(
    string ProviderId,
    DateTimeOffset CreatedAt,
    IReadOnlyList<ParametricTemplateDefinition> Templates,
    IReadOnlyList<string> Diagnostics
);
