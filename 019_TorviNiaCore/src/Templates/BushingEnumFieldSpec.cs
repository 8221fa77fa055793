/*
 * Immutable field record; record equality compares ParameterKeys by list reference, not by list
 * contents.
 */
namespace TorviNia.Core.Templates;

public sealed record BushingEnumFieldSpec(
    string Key,
    string Label,
    string Control,
    string Default,
    string Options,
    string Tab,
    string Contract,
    IReadOnlyList<string> ParameterKeys);
