/*
 * Bundles the fields of a toggle outcome, from the Ok flag to the Item, into one immutable record.
 */
namespace TorviNia.Core.Templates;

public sealed record CookieCutterToggleResult(
    bool Ok,
    string Why,
    string To,
    int RingCount,
    string Rule,
    CookieCutterItem Item);
