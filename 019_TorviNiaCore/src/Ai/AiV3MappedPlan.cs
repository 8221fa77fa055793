/*
 * Immutable record bundling CAD operations, named numeric parameter values and per-key string
 * lists.
 */
namespace TorviNia.Core.Ai;

using TorviNia.Core.Operations;

/// <summary>
/// Record equality compares these collections by reference, not by their contents.
/// </summary>
public sealed record AiV3MappedPlan(
    IReadOnlyList<CadOperation> Operations,
    IReadOnlyDictionary<string, double> ParameterValues,
    IReadOnlyDictionary<string, IReadOnlyList<string>> TemplateExpansion);
