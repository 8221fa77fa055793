/*
 * Declares immutable data records with no behaviour; the adoption state carries a list of the loss
 * records, and the description splits name/value pairs into two lists.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record PatternCoasterSvgLoss(string Code, string Element, string Why, string Message);

/// <summary>
/// Record equality compares Loss by list reference, not by its entries, so two states with equal
/// contents in different lists are unequal.
/// </summary>
public sealed record PatternCoasterSvgAdoptState(
    bool Need, bool Ok, bool Had, bool Stale,
    string Key, IReadOnlyList<PatternCoasterSvgLoss> Loss);

public sealed record PatternCoasterSvgDescription(
    IReadOnlyList<(string Name, string Value)> Keep,
    IReadOnlyList<(string Name, string Value)> Drop,
    string Line);
