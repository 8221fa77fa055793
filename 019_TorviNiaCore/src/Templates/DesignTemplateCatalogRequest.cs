/*
 * Immutable filters for a catalog query; only Language has no default.
 */
namespace TorviNia.Core.Templates;

public sealed record DesignTemplateCatalogRequest(
    string Language,
    string? SearchText = null,
    string? CategoryId = null,
    TemplateSourceKind? Source = null,
    bool IncludeExperimental = true
);
