namespace TorviNia.Core.Templates;

/// <summary>
/// The result of importing a flat, scalar name→value snapshot of the editable template: the typed values, the raw
/// name→text pairs that were read, and the names that were dropped.
/// </summary>
public sealed record SplitCollarFlatImport(
    Dictionary<string, TemplateParameterValue> Values,
    Dictionary<string, string> Raw,
    IReadOnlyList<string> Dropped);
