/*
 * Holds compiled operations and a template expansion map from each string key to strings.
 */
namespace TorviNia.Core.Operations;

public sealed record CadCodeblocksCompilationResult(
    IReadOnlyList<CadOperation> Operations,
    IReadOnlyDictionary<string, IReadOnlyList<string>> TemplateExpansion);
