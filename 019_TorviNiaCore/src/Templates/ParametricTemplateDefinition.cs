/*
 * Immutable description of one versioned template, with its generator, parameters, lifecycle and
 * derived lookup keys.
 */
namespace TorviNia.Core.Templates;

public sealed record ParametricTemplateDefinition(
    string ProviderId,
    string Id,
    int Version,
    string GeneratorId,
    int GeneratorVersion,
    int ParameterSchemaVersion,
    string DisplayNameKey,
    string DescriptionKey,
    IReadOnlyList<string> CategoryIds,
    IReadOnlyList<string> Tags,
    TemplateResultKind ResultKind,
    TemplateLifecycleState LifecycleState,
    TemplateSourceKind Source,
    IReadOnlyList<TemplateParameterDescriptor> Parameters,
    string AccentToken,
    string IconKey,
    string License,
    IReadOnlyList<string>? LegacyIds = null,
    OnlineTemplateExecutionDescriptor? OnlineExecution = null,
    bool GeneratesPartSet = false
)
{
    /// <summary>
    /// Provider p, id box and version 2 yield "p:box:2", which keeps versions of one template
    /// apart.
    /// </summary>
    public string CatalogKey => $"{ProviderId}:{Id}:{Version}";
    /// <summary>
    /// Id always comes first, followed by any legacy ids; a null LegacyIds yields just [Id].
    /// </summary>
    public IReadOnlyList<string> AllIds => [Id, .. (LegacyIds ?? Array.Empty<string>())];
}
