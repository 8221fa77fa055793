/*
 * Immutable record compared by value, carrying a derived entry's key, label, unit, formula and
 * source.
 */
namespace TorviNia.Core.Templates;

public sealed record BushingDerivedSpec(
    string Key,
    string Label,
    string Unit,
    string Formula,
    string Source);
